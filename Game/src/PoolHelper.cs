/*
 * Raises the minimum sizes of game object pools ahead of use. It works either on one template
 * passed directly or on every template found in a component's properties that carry a
 * phase-specific pre-pool attribute. Both paths skip headless scenes and do nothing without a
 * PhaseComponent. While scouting outside a replay, or while visiting, the change is queued through
 * EnqueuePoolSetup; otherwise it is applied to the pool at once. The attributes supply the
 * increment and the maximum used by the clamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ixtarex.Engine;

namespace Game
{
	static class PoolHelper
	{
		/// <summary>
		/// Phases in which PrePool reads PrePoolBuildAttribute; AttackPoolPhases selects
		/// PrePoolAttackAttribute.
		/// </summary>
		static readonly PhaseComponent.Phase[] BuildPoolPhases = { PhaseComponent.Phase.Build };
		static readonly PhaseComponent.Phase[] AttackPoolPhases = { PhaseComponent.Phase.Attack, PhaseComponent.Phase.Scout, };

		public static void PrePoolTemplate(Scene scene, Template template, int max, int increment)
		{
			if (scene.Headless)
			{
				return;
			}

			if (template != null)
			{
				PhaseComponent phaseComponent = scene.GetGlobalComponent<PhaseComponent>();
				if (phaseComponent != null)
				{
					if ((phaseComponent.IsScouting && !phaseComponent.IsInReplay) || phaseComponent.IsVisiting)
					{
						scene.EnqueuePoolSetup(template, increment, max);
					}
					else
					{
						var pool = scene.GetGameObjectPool(template);
						// MinSize grows by increment but stays within increment and max: with
						// MinSize 3, increment 2 and max 4, 5 is clamped to 4, and a pool at 0
						// rises to 2.
						pool.MinSize = GameMath.Clamp(pool.MinSize + increment, increment, max);
					}
				}
			}
		}

		public static void PrePool(Component component, Scene scene = null)
		{
			Scene sceneToUse = scene ?? component.Scene;
			if (sceneToUse.Headless)
			{
				return;
			}

			PhaseComponent phaseComponent = sceneToUse.GetGlobalComponent<PhaseComponent>();
			GameObject gameplayGo = sceneToUse.GetGameplay();

			// The build phase always qualifies; attack and scout phases qualify only while the
			// AttackPhaseComponent is in neither Battle nor DuelBattle.
			if (phaseComponent != null && gameplayGo != null &&
				(Array.Exists(BuildPoolPhases, phase => phase == phaseComponent.CurrentPhase) ||
				(Array.Exists(AttackPoolPhases, phase => phase == phaseComponent.CurrentPhase) &&
				(gameplayGo.GetComponent<AttackPhaseComponent>().CurrentBattlePhase != AttackPhaseComponent.BattlePhase.Battle)
				&& gameplayGo.GetComponent<AttackPhaseComponent>().CurrentBattlePhase != AttackPhaseComponent.BattlePhase.DuelBattle)))
			{
				// Reflects over the component's public properties on every call.
				foreach (PropertyInfo prop in component.GetType().GetProperties())
				{
					PrePoolAttribute attr = null;
					// The phase is checked again for each property to choose the attribute type,
					// and Build is tested first.
					if (Array.Exists(BuildPoolPhases, phase => phase == phaseComponent.CurrentPhase))
						attr = prop.GetCustomAttributes(true).OfType<PrePoolBuildAttribute>().FirstOrDefault();
					else if (Array.Exists(AttackPoolPhases, phase => phase == phaseComponent.CurrentPhase))
						attr = prop.GetCustomAttributes(true).OfType<PrePoolAttackAttribute>().FirstOrDefault();

					if (attr != null)
					{
						// A property may hold a single Template or a List<Template>; other values
						// are ignored and null list entries are skipped.
						Template templateToPrePool = prop.GetValue(component) as Template;
						if (templateToPrePool != null)
						{
							if ((phaseComponent.IsScouting && !phaseComponent.IsInReplay) || phaseComponent.IsVisiting)
							{
								sceneToUse.EnqueuePoolSetup(templateToPrePool, attr.Increment, attr.Max);
							}
							else
							{
								var pool = sceneToUse.GetGameObjectPool(templateToPrePool);
								pool.MinSize = GameMath.Clamp(pool.MinSize + attr.Increment, attr.Increment, attr.Max);
							}
						}
						else
						{
							List<Template> templatesToPrePool = prop.GetValue(component) as List<Template>;
							if (templatesToPrePool != null)
							{
								foreach (Template tpl in templatesToPrePool)
								{
									if (tpl != null)
									{
										if ((phaseComponent.IsScouting && !phaseComponent.IsInReplay) || phaseComponent.IsVisiting)
										{
											sceneToUse.EnqueuePoolSetup(tpl, attr.Increment, attr.Max);
										}
										else
										{
											var pool = sceneToUse.GetGameObjectPool(tpl);
											pool.MinSize = GameMath.Clamp(pool.MinSize + attr.Increment, attr.Increment, attr.Max);
										}
									}
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// OfType with a derived type matches only that type and its subclasses, so this base attribute
	/// on its own is never picked up by PrePool.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	class PrePoolAttribute : Attribute
	{
		public int Max { get; private set; }
		public int Increment { get; private set; }
		/// <summary>
		/// The constructor takes increment first and max second, in the same order as the derived
		/// attributes.
		/// </summary>
		public PrePoolAttribute(int increment, int max)
		{
			Increment = increment;
			Max = max;
		}
	}

	[AttributeUsage(AttributeTargets.Property)]
	class PrePoolBuildAttribute : PrePoolAttribute
	{
		public PrePoolBuildAttribute(int increment, int max)
			: base(increment, max)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Property)]
	class PrePoolAttackAttribute : PrePoolAttribute
	{
		public PrePoolAttackAttribute(int increment, int max)
			: base(increment, max)
		{
		}
	}
}
