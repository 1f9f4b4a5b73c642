/*
 * A chain lightning spell: after an optional delay it strikes the object at its own position, then
 * repeatedly jumps from every current chain end to one random, not yet hit target within range and
 * angle. Each struck object is stunned at once, but its damage is only recorded in hitObjects and
 * shrinks with each bounce. OnStart resets the lists and picks the first state. OnConstantUpdate
 * runs the state machine and advances the post-effect timer, while OnUpdate only copies the
 * timer's value into the color post effect. WaitEnd deals the recorded damage staggered by
 * ChainDelay, then the beams go, and the object destroys itself once the post effect has faded
 * back.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	[KeepInHeadlessMode]
	[Component("Game Specific/Spells/Chain Lightning")]
	class ChainLightningComponent : SpellComponent
	{
		#region State
		/// <summary>
		/// States are visited strictly in declaration order; DoChainOnly casts start at DoBounces.
		/// </summary>
		private enum State
		{
			WaitLightningBolt,
			DoBounces,
			WaitEnd,
			WaitEndTransition,
		}

		private State state = State.WaitLightningBolt;
		/// <summary>
		/// Chain ends sit 5 units above an object's world position, so the next bounce's search and
		/// angle start from there rather than the ground.
		/// </summary>
		private readonly Vector3 MinGroundOffset = 5.0f * Vector3.Up;
		/// <summary>
		/// Per struck object: the object, the damage still owed to it, and its stun overlay, which
		/// is null when headless or when the object has no overlay handler.
		/// </summary>
		private readonly List<Tuple<GameObject, float, IColorOverlay>> hitObjects = new List<Tuple<GameObject, float, IColorOverlay>>(8);

		/// <summary>
		/// Beam objects spawned by bounces; they are all destroyed together when WaitEnd finishes.
		/// </summary>
		private readonly List<EnergyBeamComponent> chains = new List<EnergyBeamComponent>(8);
		/// <summary>
		/// The current frontier of the chain; every bounce step replaces it with the ends that
		/// found a new target.
		/// </summary>
		private readonly List<ChainEnd> chainEnds = new List<ChainEnd>(4);
		private ObjectTrackerComponent objectTracker;
		private ColorTablePostProcess postEffect;
		/// <summary>
		/// Counts down once per constant tick and may go negative; every state tests it with &lt;=
		/// Zero.
		/// </summary>
		private ConstantTime nextStepDelay;
		/// <summary>
		/// Completed bounce steps; picks the first-bounce range and filter and is the exponent of
		/// the damage falloff.
		/// </summary>
		private int numBounces;
		#endregion

		#region Parameter
		[DisplayableParameter("Damage")]
		public float InitialDamage { get; set; }

		[DisplayableParameter("Bounces")]
		public int NumberOfRebounds { get; set; }
		public float ReboundRange { get; set; }

		[DisplayableParameter("ReductionPerHit")]
		public float ReductionByHit { get; set; }
		public float ChainDelay { get; set; }
		public float StunDuration { get; set; }
		public float EffectEndDelay { get; set; }
		public float MaxBounceAngle { get; set; }
		public float PreviewRadius { get; set; }

		public bool DoChainOnly;

		public TrackedObject TargetObjects = TrackedObject.DefendingSoldierOrBuilding;

		public ObjectTrackerComponent.ExcludeFilter ExcludeOnFirstHit;

		public float InitialHeight;
		public float InitialRange;
		public bool IsDefensive;
		public DamageOrigin DamageOrigin { get; set; }

		public Vector2 HitShakeDirectionalSpeed { get; set; }

		public Vector2 HitShakeDirectionalAmplitude { get; set; }

		public float HitShakeTotalTimeMs { get; set; }

		public float DelayBeforeLightningBolt { get; set; }

		[PrePoolAttack(1, 2)]
		public Template LightningBoltTemplate { get; set; }

		[PrePoolAttack(6, 18)]
		public Template LightningChainTemplate { get; set; }

		[PrePoolAttack(6, 18)]
		public Template SparksTemplate { get; set; }

		public Transition PostEffectTransition { get; private set; }

		public Template StunVfx { get; set; }

		public Color StunOverlayColorAdd { get; set; }

		public float StunOverlayMultiply { get; set; }
		#endregion

		#region Tunning
		public ChainLightningComponent()
		{
			InitialDamage = 1000.0f;
			NumberOfRebounds = 4;
			ReboundRange = 30.0f;
			// Bounce n deals InitialDamage * ReductionByHit^n, e.g. 1000, 800, 640, 512 for n = 0
			// to 3.
			ReductionByHit = 0.8f;
			ChainDelay = 0.15f;
			StunDuration = 4.0f;
			DelayBeforeLightningBolt = 0.5f;
			EffectEndDelay = 0.75f;
			MaxBounceAngle = 60.0f;
			StunOverlayColorAdd = new Color(0.0f, 0.0f, 0.3f, 1.0f);
			StunOverlayMultiply = 1.2f;
			HitShakeDirectionalSpeed = new Vector2(60.0f, 85.0f);
			HitShakeDirectionalAmplitude = new Vector2(1.25f, 2.0f);
			HitShakeTotalTimeMs = 300.0f;
			PreviewRadius = 10.0f;
			DamageOrigin = DamageOrigin.Card;
			PostEffectTransition = new Transition(0.5f, 0.0f, 1.0f);
		}
		#endregion

		/// <summary>
		/// Clears all per-cast state, so the component can start again cleanly.
		/// </summary>
		public override void OnStart()
		{
			var gameplay = Scene.GetGameplay();

			objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();

			postEffect = GetComponent<ColorTablePostProcess>();
			PostEffectTransition.CurrentTime = 0.0f;

			chainEnds.Clear();
			hitObjects.Clear();
			chains.Clear();

			if(DoChainOnly)
			{
				nextStepDelay = ConstantTime.Zero;

				var pos = GameObject.WorldPosition + InitialHeight * Vector3.Up;
				// A zero Direction switches off the angle limit for the first bounce, because the
				// filter skips ends with zero LengthSq.
				chainEnds.Add(new ChainEnd { Position = GameObject.WorldPosition + InitialHeight * Vector3.Up, Direction = Vector3.Zero });

				state = State.DoBounces;

				if(!Scene.Headless && SparksTemplate != null)
				{
					Scene.Root.AddGameObject(SparksTemplate, pos);
				}
			}
			else
			{
				nextStepDelay = ConstantTime.FromSeconds(DelayBeforeLightningBolt);

				state = State.WaitLightningBolt;
			}

			numBounces = 0;
		}

		/// <summary>
		/// While the transition runs, its value is pushed to the post effect; once it is done,
		/// WaitEndTransition writes the final value itself.
		/// </summary>
		public override void OnUpdate()
		{
			base.OnUpdate();

			if(Scene.Headless)
			{
				return;
			}

			if(postEffect != null && !PostEffectTransition.IsDone)
			{
				postEffect.Amount = PostEffectTransition.Value;
			}
		}

		public override void OnConstantUpdate()
		{
			// The transition timer advances even when headless, because WaitEndTransition waits on
			// IsDone before destroying the object.
			if(!PostEffectTransition.IsDone)
			{
				PostEffectTransition.CurrentTime += Scene.ConstantDeltaTime.Seconds;
			}

			nextStepDelay -= Scene.ConstantDeltaTime;

			switch(state)
			{
				case State.WaitLightningBolt:
					if(nextStepDelay <= ConstantTime.Zero)
					{
						if(!Scene.Headless)
						{
							if(LightningBoltTemplate != null)
							{
								Scene.Root.AddGameObject(LightningBoltTemplate, GameObject.WorldPosition);
							}

							if(SparksTemplate != null)
							{
								Scene.Root.AddGameObject(SparksTemplate, GameObject.WorldPosition);
							}

							var camControl = Scene.MainCamera.GetComponent<CameraControlsComponent>();

							var camShake = camControl.GameObject.GetComponent<CameraShakeComponent>();
							if(camShake != null)
							{
								var camShakeParams = new CameraShakeComponent.CameraShake();
								camShakeParams.DirectionalSpeed = HitShakeDirectionalSpeed;
								camShakeParams.DirectionalAmplitude = HitShakeDirectionalAmplitude;
								camShakeParams.TotalTime = Time.FromMilliseconds(HitShakeTotalTimeMs);

								camShake.Shake(camShakeParams);
							}
						}

						// A chain end is added even when nothing is at the cast position, so
						// bouncing still proceeds from that spot; only a real object is hit.
						var obj = objectTracker.GetObjectAt(GameObject.WorldPosition);
						var colli = obj?.GetComponent<AxisBoxColliderComponent>();
						if(colli != null)
							chainEnds.Add(new ChainEnd { Position = colli.Center, Direction = Vector3.Zero });
						else
							chainEnds.Add(new ChainEnd { Position = GameObject.WorldPosition + MinGroundOffset, Direction = Vector3.Zero });

						if(obj != null)
							Hit(obj, InitialDamage);

						state = State.DoBounces;

						nextStepDelay = ConstantTime.FromSeconds(ChainDelay);
					}
					break;
				case State.DoBounces:
					if(nextStepDelay <= ConstantTime.Zero)
					{
						// The ends are copied because chainEnds is refilled inside the loop below.
						var oldEnds = new List<ChainEnd>(chainEnds);
						chainEnds.Clear();

						foreach(var start in oldEnds)
						{
							// InitialRange applies only to the first bounce of a chain-only cast;
							// every other step uses ReboundRange.
							var range = (DoChainOnly && numBounces == 0) ? InitialRange : ReboundRange;

							var allObjs = objectTracker.GetAll(TargetObjects, start.Position, range,
																				(numBounces == 0 ? ExcludeOnFirstHit : ObjectTrackerComponent.ExcludeFilter.None));

							// Traps, resources and barricades are dropped, as are targets more
							// than MaxBounceAngle degrees around the up axis from the previous
							// travel direction, and anything already hit. Each Hit runs before the
							// next end's query, so two ends cannot take the same target in one
							// step.
							var objs = allObjs.Where(x => x.GetComponent<BuildingComponent>() == null
																		 || (x.GetComponent<BuildingComponent>().BuildingType != BuildingComponent.Category.Trap
																			&& x.GetComponent<BuildingComponent>().BuildingType != BuildingComponent.Category.Resource
																			&& x.GetComponent<BuildingComponent>().BuildingType != BuildingComponent.Category.Barricade))
																		 .Where(x => start.Direction.LengthSq == 0 || GameMath.Abs(Vector3.AngleAroundAxis(x.WorldPosition - start.Position, start.Direction, Vector3.Up).Degrees) <= MaxBounceAngle)
																		 .Where(x => !hitObjects.Any(b => b.Item1 == x)).ToList();


							if(objs.Count > 0)
							{
								var obj = objs[Scene.Commander.Random.Next(objs.Count)];
								var pos = obj.WorldPosition + MinGroundOffset;

								if(!Scene.Headless)
								{
									//Visuals
									Vector3 endPos = pos;

									if(LightningChainTemplate != null)
									{
										var collider = obj.GetComponent<AxisBoxColliderComponent>();

										if(collider != null)
											endPos = collider.Center;

										var chain = Scene.Root.AddGameObject(LightningChainTemplate, start.Position).GetComponent<EnergyBeamComponent>();
										chains.Add(chain);
										chain.SetFromTo(start.Position, endPos);
									}

									if(SparksTemplate != null)
									{
										Scene.Root.AddGameObject(SparksTemplate, endPos);
									}
								}

								// With MaxBounceAngle 60, the next jump must stay within 60
								// degrees either side of this travel direction.
								chainEnds.Add(new ChainEnd { Position = pos, Direction = pos - start.Position });

								Hit(obj, InitialDamage * GameMath.Pow(ReductionByHit, numBounces));
							}
						}

						// Bouncing stops after NumberOfRebounds steps or as soon as no end found a
						// target. The reversal puts the first hit object at the highest index for
						// WaitEnd.
						if(++numBounces >= NumberOfRebounds || chainEnds.Count == 0)
						{
							state = State.WaitEnd;
							hitObjects.Reverse();
							nextStepDelay = ConstantTime.FromSeconds(EffectEndDelay);
						}
						else
						{
							nextStepDelay = ConstantTime.FromSeconds(ChainDelay);
						}
					}
					break;
				case State.WaitEnd:
					// Entry i is applied once the remaining delay drops to i * ChainDelay or
					// below. With three hits, 0.75 s and 0.15 s, the first hit takes its damage at
					// 0.3 s remaining, the second at 0.15 s and the last at 0, matching the hit
					// order. Entries with i * ChainDelay >= 0.75 apply on the first tick.
					for(int i = hitObjects.Count - 1; i >= 0; i--)
					{
						if(i * ChainDelay < nextStepDelay.Seconds)
						{
							continue;
						}

						// Every handled entry is removed, even a disposed object that takes no
						// damage. An overlay fades once its target is dead, whether this damage
						// killed it or not.
						if(!hitObjects[i].Item1.IsDisposed())
						{
							var hc = hitObjects[i].Item1.GetComponent<HealthComponent>();
							if(hc != null)
							{
								if(hc.Alive)
									hc.Damage(hitObjects[i].Item2, IsDefensive, DamageOrigin);

								if(!hc.Alive && hitObjects[i].Item3 != null)
									hitObjects[i].Item3.FadeOut();
							}
						}

						hitObjects.RemoveAt(i);
					}

					// The last entry (index 0) is handled at the same tick that this condition
					// becomes true, so no damage is still owed when the beams go.
					if(nextStepDelay <= ConstantTime.Zero)
					{
						// The fade-out starts from the current value and heads to 0, so it does
						// not jump if the fade-in was not finished.
						PostEffectTransition = new Transition(PostEffectTransition.CurrentTime, PostEffectTransition.Value, 0.0f);

						foreach(var chain in chains)
						{
							chain.GameObject.Destroy();
						}
						chains.Clear();
						state = State.WaitEndTransition;
					}
					break;
				case State.WaitEndTransition:
					// OnUpdate stops writing once IsDone, so the final value is applied here
					// before the object is removed.
					if(PostEffectTransition.IsDone)
					{
						if(postEffect != null)
						{
							postEffect.Amount = PostEffectTransition.Value;
						}

						GameObject.Destroy();
					}
					break;
			}
		}

		/// <summary>
		/// Stun and the soldier wait both last StunDuration. The damage is not dealt here; it is
		/// stored with the overlay for WaitEnd.
		/// </summary>
		private void Hit(GameObject go, float damage)
		{
			var stunnable = go.Components.FirstOrDefault(x => x is IStunnable) as IStunnable;
			if(stunnable != null && stunnable.CanStun)
				go.GetComponent<BuildingComponent>().Stun(ConstantTime.FromSeconds(StunDuration), StunVfx);

			var ai = go.GetComponent<SoldierComponent>();
			if(ai != null)
				ai.WaitFor(ConstantTime.FromSeconds(StunDuration));

			IColorOverlay colorOverlay = null;
			if(!Scene.Headless)
			{
				var overlays = go.GetComponent<ColorOverlayHandlerComponent>();
				if(overlays != null)
				{
					colorOverlay = new RandomBlinkOverlay(StunOverlayColorAdd, StunOverlayMultiply, StunDuration);
					overlays.AddOverlay(colorOverlay);
				}
			}

			hitObjects.Add(new Tuple<GameObject, float, IColorOverlay>(go, damage, colorOverlay));
		}

		/// <summary>
		/// The preview is scaled to PreviewRadius on both horizontal axes, with a height of 1.
		/// </summary>
		public override void ScalePreview(GameObject preview)
		{
			preview.LocalScale = new Vector3(PreviewRadius, 1f, PreviewRadius);
		}

		/// <summary>
		/// Yields at most one object: the object at the cast position, if it is a valid target.
		/// </summary>
		public override IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			var go = objectTracker.GetObjectAt(castPosition);

			if(IsObjectValidTarget(go))
				yield return go;
		}


		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			var obj = objectTracker.GetObjectAt(castPosition);
			return IsObjectValidTarget(obj);
		}

		public override bool ShouldSnapTo(GameObject target)
		{
			return IsObjectValidTarget(target);
		}

		/// <summary>
		/// Valid targets are targetable buildings other than traps, resources and barricades; null
		/// gives false.
		/// </summary>
		private bool IsObjectValidTarget(GameObject go)
		{
			if(go != null)
			{
				var building = go.GetComponent<BuildingComponent>();
				return building != null && building.Targetable
							 && building.BuildingType != BuildingComponent.Category.Trap
							 && building.BuildingType != BuildingComponent.Category.Resource
							 && building.BuildingType != BuildingComponent.Category.Barricade;
			}
			return false;
		}

		/// <summary>
		/// A zero Direction marks an end that has no travel direction yet, so no angle limit is
		/// applied from it.
		/// </summary>
		struct ChainEnd
		{
			public Vector3 Position;
			public Vector3 Direction;
		}
	}
}
