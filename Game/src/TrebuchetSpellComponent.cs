/*
 * Runs a spell that, on its first fixed-rate tick, places trebuchets at randomly chosen
 * TrebuchetLocation points and aims them at the spell's position, then keeps the spell alive until
 * every trebuchet reports done. A colour-table post effect on the same object fades in from the
 * start and, once all trebuchets are done, fades back out before the spell object destroys itself.
 * OnConstantUpdate drives the simulation and the transition clock, while OnUpdate only copies the
 * transition value to the post effect outside headless mode. OnStop tears down the trebuchets it
 * created and resets state so the spell can run again.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Spells/Trebuchet Spell", false)]
	internal class TrebuchetSpellComponent : SpellComponent
	{
		/// <summary>
		/// Set by Initialize and cleared by OnStop, so trebuchets are spawned once per run rather
		/// than once per tick.
		/// </summary>
		private bool initialized;

		/// <summary>
		/// Looked up in OnStart on the spell's own object; when null, only the transition clock
		/// runs and nothing is drawn.
		/// </summary>
		private ColorTablePostProcess postEffect;

		public int NumTrebuchets
		{
			get;
			set;
		}

		public int NumProjectilesPerTrebuchet
		{
			get;
			set;
		}

		public float AOERadius
		{
			get;
			set;
		}

		public float ProjectileDamage
		{
			get;
			set;
		}

		public float ProjectileDamageRadius
		{
			get;
			set;
		}

		[PrePoolAttack(1, 3)]
		public Template TrebuchetTemplate
		{
			get;
			set;
		}

		[PrePoolAttack(1, 3)]
		public Template TrebuchetSpawnFX
		{
			get;
			set;
		}

		[PrePoolAttack(1, 3)]
		public Template TrebuchetUnspawnFX
		{
			get;
			set;
		}

		[PrePoolAttack(1, 1)]
		public Template CastFX
		{
			get;
			set;
		}

		public Transition PostEffectTransition
		{
			get;
			private set;
		}

		List<TrebuchetComponent> Trebuchets
		{
			get;
			set;
		}

		public TrebuchetSpellComponent()
		{
			Trebuchets = new List<TrebuchetComponent>();
			// The first transition is the fade-in; OnStart rewinds it to zero at the start of each
			// run.
			PostEffectTransition = new Transition(0.5f, 0f, 1f);
		}

		public override void OnStart()
		{
			GameObject gameplay = Scene.GetGameplay();
			postEffect = GetComponent<ColorTablePostProcess>();
			PostEffectTransition.CurrentTime = 0f;
			if (!Scene.Headless && CastFX != null)
			{
				Scene.Root.AddGameObject(CastFX, GameObject.WorldPosition);
			}
		}

		private void Initialize()
		{
			// Shuffling with a seed from the commander's random source decides which locations get
			// a trebuchet, since the first entries of the shuffled list are used.
			List<TrebuchetLocation> list = Scene.EnumerateActiveComponents<TrebuchetLocation>().Shuffle(Scene.Commander.Random.Next()).ToList();
			// Fewer trebuchets are built when there are fewer active locations than NumTrebuchets;
			// with no locations the list stays empty.
			for (int i = 0; i < NumTrebuchets && i < list.Count; i++)
			{
				// SuspendCreate holds creation open so the shot count, damage and target settings
				// are in place before FinishCreate completes the object.
				GameObject gameObject = Scene.Root.AddGameObject(TrebuchetTemplate, list[i].GameObject.WorldPosition, list[i].GameObject.LocalRotation, null, CreateOptions.SuspendCreate);
				TrebuchetComponent component = gameObject.GetComponent<TrebuchetComponent>();
				component.NumShots = NumProjectilesPerTrebuchet;
				component.ProjectileDamage = ProjectileDamage;
				component.ProjectileDamageRadius = ProjectileDamageRadius;
				component.TargetAreaCenter = GameObject.WorldPosition;
				component.TargetAreaRadius = AOERadius;
				gameObject.FinishCreate(null);
				Trebuchets.Add(component);
				if (!Scene.Headless && TrebuchetSpawnFX != null)
				{
					Scene.Root.AddGameObject(TrebuchetSpawnFX, gameObject.WorldPosition);
				}
			}
			initialized = true;
		}

		public override void OnUpdate()
		{
			base.OnUpdate();
			if (Scene.Headless)
			{
				return;
			}
			// Only the visual amount is written here; the clock itself advances in
			// OnConstantUpdate.
			if (postEffect != null && !PostEffectTransition.IsDone)
			{
				postEffect.Amount = PostEffectTransition.Value;
			}
		}

		public override void OnConstantUpdate()
		{
			if (!initialized)
			{
				Initialize();
			}
			if (!PostEffectTransition.IsDone)
			{
				PostEffectTransition.CurrentTime += Scene.ConstantDeltaTime.Seconds;
			}
			// All returns true for an empty list, so if no trebuchet was placed the fade-out
			// starts on the first tick.
			if (Trebuchets.All((TrebuchetComponent x) => x.IsDone))
			{
				// The fade-out transition is built only once: after replacement its Value1 is 0,
				// so later ticks keep advancing the same transition instead of rebuilding it.
				if (PostEffectTransition != null && PostEffectTransition.Value1 != 0f)
				{
					PostEffectTransition = new Transition(PostEffectTransition.CurrentTime, PostEffectTransition.Value, 0f, Transition.Smoothing.Linear, Transition.Smoothing.Linear, 0.5f);
				}
				// The final value is written here because OnUpdate stops writing once the
				// transition is done, and the spell is destroyed only after the fade-out finishes.
				if (PostEffectTransition.IsDone)
				{
					if (postEffect != null)
					{
						postEffect.Amount = PostEffectTransition.Value;
					}
					GameObject.Destroy();
				}
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			// Every trebuchet this spell created is destroyed with it, and the list is cleared so
			// a later start builds new ones.
			foreach (TrebuchetComponent trebuchet in Trebuchets)
			{
				if (TrebuchetUnspawnFX != null)
				{
					Scene.Root.AddGameObject(TrebuchetUnspawnFX, trebuchet.GameObject.WorldPosition);
				}
				trebuchet.GameObject.Destroy();
			}
			Trebuchets.Clear();
			initialized = false;
		}

		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			PopulationComponent component = objectTracker.GetComponent<PopulationComponent>();
			// Peasants come from the tracker's PopulationComponent when one is present and are
			// appended after the tracked objects within AOERadius.
			return objectTracker.GetAll(TrackedObject.All, castPosition, AOERadius).Concat((component != null) ? component.GetPeasants(castPosition, AOERadius) : Enumerable.Empty<GameObject>());
		}

		public override void ScalePreview(GameObject preview)
		{
			// With AOERadius 40 the preview becomes (40, 1, 40), scaling only the ground plane.
			preview.LocalScale = new Vector3(AOERadius, 1f, AOERadius);
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			return pathfinding.IsInRange(castPosition, AOERadius);
		}
	}
}
