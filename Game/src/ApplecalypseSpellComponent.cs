/*
 * Runs a chain-lightning spell as a timed state machine. OnConstantUpdate counts nextStepDelay
 * down and moves through the State phases. Normally it waits DelayBeforeLightningBolt, strikes the
 * object at the cast point, then jumps to random nearby targets each ChainDelay, with damage
 * shrinking each bounce. With DoChainOnly it starts bouncing at once from a raised point.
 * chainEnds holds the current jump origins and hitObjects keeps targets from being hit twice.
 * Afterwards the colour post effect fades back and the object destroys itself. Headless scenes
 * keep the damage and stun logic but skip visuals and camera shake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Spells/Applecalypse", false)]
	[KeepInHeadlessMode(true)]
	class ApplecalypseSpellComponent : SpellComponent
	{
		/// <summary>
		/// Hides the base member with the same name; the bounce search below reads this one, which
		/// defaults to defending buildings.
		/// </summary>
		public new TrackedObject TargetObjects = TrackedObject.DefendingBuilding;
		public bool DoChainOnly;
		/// <summary>
		/// Passed to the tracker only on the first bounce round, when numBounces is 0; later rounds
		/// use no exclusion.
		/// </summary>
		public ObjectTrackerComponent.ExcludeFilter ExcludeOnFirstHit;
		public float InitialHeight;
		public float InitialRange;
		public bool IsDefensive;
		private float beamGroundOffset;
		/// <summary>
		/// Kept in step with BeamGroundOffset by its setter; it lifts beam ends and hit effects
		/// above a target's position.
		/// </summary>
		private Vector3 MinGroundOffset = 5 * Vector3.Up;
		/// <summary>
		/// A zero vector here means no bounce target is waiting for its hit.
		/// </summary>
		private Vector3 presentTargetPosition;

		private GameObject presentTarget = null;
		private ObjectTrackerComponent objectTracker;
		private ColorTablePostProcess postEffect;
		private GameObject rainObject = null;
		private GameObject rainScreenObject = null;
		private GameObject thunderScreenObject = null;

		/// <summary>
		/// Each entry records a struck object, the damage dealt and its stun overlay (null when
		/// headless or when the object has no overlay handler).
		/// </summary>
		private readonly List<Tuple<GameObject, float, IColorOverlay>> hitObjects = new List<Tuple<GameObject, float, IColorOverlay>>(8);
		/// <summary>
		/// Live beam objects. OnConstantUpdate trims them to MaxChains, oldest first.
		/// </summary>
		private readonly List<EnergyBeamComponent> chains = new List<EnergyBeamComponent>(8);
		/// <summary>
		/// Origins for the next bounce round; Direction is the incoming beam direction, zero when
		/// there is none.
		/// </summary>
		private readonly List<ChainEnd> chainEnds = new List<ChainEnd>(4);
		/// <summary>
		/// Counts down by the constant time step each tick; a phase advances only once it reaches
		/// zero or below.
		/// </summary>
		private ConstantTime nextStepDelay;
		private int numBounces;
		private State state = State.WaitLightningBolt;

		#region Parameters

		public float BeamGroundOffset
		{
			get { return beamGroundOffset; }
			// Also updates MinGroundOffset, so later beam ends use the new height.
			set
			{
				beamGroundOffset = value;
				MinGroundOffset = value * Vector3.Up;
			}
		}

		public int MaxChains { get; set; }

		[DisplayableParameter("Damage")]
		public float InitialDamage { get; set; }

		[DisplayableParameter("Bounces")]
		public int NumberOfRebounds { get; set; }

		public float ReboundRange { get; set; }

		[DisplayableParameter("ReductionPerHit")]
		public float ReductionByHit { get; set; }

		public float ChainDelay { get; set; }
		public float ChainDelayVisual { get; set; }
		public float StunDuration { get; set; }

		public float EffectEndDelay { get; set; }

		public float MaxBounceAngle { get; set; }

		public float PreviewRadius { get; set; }

		public Vector2 HitShakeDirectionalSpeed { get; set; }
		public Vector2 HitShakeDirectionalAmplitude { get; set; }
		public float HitShakeTotalTimeMs { get; set; }
		public float DelayBeforeLightningBolt { get; set; }

		[PrePoolAttack(1, 2)]
		public Template RainTemplate { get; set; }
		[PrePoolAttack(1, 2)]
		public Template RainScreenTemplate { get; set; }
		[PrePoolAttack(1, 2)]
		public Template ThunderScreenTemplate { get; set; }
		
		[PrePoolAttack(1, 2)]
		public Template LightningBoltTemplate { get; set; }
		
		[PrePoolAttack(6, 18)]
		public Template LightningChainTemplate { get; set; }
		
		[PrePoolAttack(6, 18)]
		public Template SparksTemplate { get; set; }
		[PrePoolAttack(6, 18)]
		public Template ShockwaveTemplate { get; set; }

		public Transition PostEffectTransition { get; private set; }

		public Template StunVfx { get; set; }

		public Color StunOverlayColorAdd { get; set; }

		public float StunOverlayMultiply { get; set; }

		#endregion

		#region Events

		public ApplecalypseSpellComponent() : base()
		{
			InitialDamage = 1000f;
			NumberOfRebounds = 4;
			ReboundRange = 30f;
			ReductionByHit = 0.8f;
			ChainDelay = 0.5f;
			// Copies the current ChainDelay, so a later change to ChainDelay leaves this value as
			// it was.
			ChainDelayVisual = ChainDelay;
			StunDuration = 4f;
			DelayBeforeLightningBolt = 0.5f;
			EffectEndDelay = 0.75f;
			MaxBounceAngle = 60f; // degrees
			StunOverlayColorAdd = new Color(0, 0, 0.3f, 1);
			StunOverlayMultiply = 1.2f;

			HitShakeDirectionalSpeed = new Vector2(60, 85);
			HitShakeDirectionalAmplitude = new Vector2(1.25f, 2);
			HitShakeTotalTimeMs = 300; //0.3 seconds

			PreviewRadius = 10f;
			MaxChains = 3;

			presentTargetPosition.Set(0, 0, 0);
			BeamGroundOffset = 5;
			PostEffectTransition = new Transition(0.5f, 0.0f, 1.0f, Transition.Smoothing.Linear, Transition.Smoothing.Linear);
		}

		/// <summary>
		/// Skips disposed objects and objects without health. Damage is applied only while the
		/// object is alive. The overlay fades once the object is dead, whether it was just killed
		/// or already dead.
		/// </summary>
		private void applyDamage(GameObject go,
							 float damage,
							 IColorOverlay overlay)
		{
			if (!go.IsDisposed())
			{
				HealthComponent health = go.GetComponent<HealthComponent>();
				if (health != null)
				{
					if (health.Alive)
						health.Damage(damage, IsDefensive);

					if (!health.Alive && overlay != null)
						overlay.FadeOut();
				}
			}
		}

		/// <summary>
		/// Assumes the main camera carries a CameraControlsComponent. The shake is skipped only
		/// when its object has no CameraShakeComponent. HitShakeTotalTimeMs is converted from
		/// milliseconds.
		/// </summary>
		public void shakeScreen()
		{
			CameraControlsComponent cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();
			CameraShakeComponent cameraShake = cameraControls.GameObject.GetComponent<CameraShakeComponent>();

			if (cameraShake != null)
			{
				CameraShakeComponent.CameraShake hitShake = new CameraShakeComponent.CameraShake();
				hitShake.DirectionalSpeed = HitShakeDirectionalSpeed;
				hitShake.DirectionalAmplitude = HitShakeDirectionalAmplitude;
				hitShake.TotalTime = Time.FromMilliseconds(HitShakeTotalTimeMs);
				cameraShake.Shake(hitShake);
			}
		}

		/// <summary>
		/// Resets all per-cast state so a pooled or reused component starts clean.
		/// </summary>
		public override void OnStart()
		{
			GameObject gameplay = this.Scene.GetGameplay();
			this.objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
			this.postEffect = GetComponent<ColorTablePostProcess>();
			this.PostEffectTransition.CurrentTime = 0;

			this.chainEnds.Clear();
			this.hitObjects.Clear();
			this.chains.Clear();

			// Chain-only casts skip the bolt delay and start bouncing on the first constant
			// update. The first origin is raised by InitialHeight and has no direction limit.
			if (this.DoChainOnly)
			{
				this.nextStepDelay = ConstantTime.Zero;

				Vector3 chainEnd = this.GameObject.WorldPosition + this.InitialHeight * Vector3.Up;
				this.chainEnds.Add(new ChainEnd()
				{
					Position = this.GameObject.WorldPosition + this.InitialHeight * Vector3.Up,
					Direction = Vector3.Zero,
				});

				this.state = State.DoBounces_start;

				if (!this.Scene.Headless)
					if (this.SparksTemplate != null)
						this.Scene.Root.AddGameObject(this.SparksTemplate, chainEnd);
			}
			else
			{
				this.nextStepDelay = ConstantTime.FromSeconds(this.DelayBeforeLightningBolt);
				this.state = State.WaitLightningBolt;
			}

			this.numBounces = 0;

			// The rain and screen effects are created even in headless scenes; they are removed in
			// WaitEndTransition.
			if (this.RainTemplate != null)
				this.rainObject = this.Scene.Root.AddGameObject(this.RainTemplate, this.GameObject.WorldPosition);
			if (this.RainScreenTemplate != null)
				this.rainScreenObject = this.Scene.Root.AddGameObject(this.RainScreenTemplate, new Vector3(0, 0, 0));
			if (this.ThunderScreenTemplate != null)
				this.thunderScreenObject = this.Scene.Root.AddGameObject(this.ThunderScreenTemplate, new Vector3(0, 0, 0));
		}

		public override void OnUpdate()
		{
			base.OnUpdate();
		

			if (this.Scene.Headless)
				return;

			// Pushes the transition value to the post effect while it is still running. The time
			// itself advances in OnConstantUpdate.
			if (this.postEffect != null)
			{
				if (!this.PostEffectTransition.IsDone)
				{
					this.postEffect.Amount = this.PostEffectTransition.Value;
				}
			}
		}

		public override void OnConstantUpdate()
		{
			if (!this.Scene.Headless)
			{
				// Destroys the oldest beams first until at most MaxChains remain.
				while (this.chains.Count > this.MaxChains && this.chains.Count > 0)
				{
					this.chains[0].GameObject.Destroy();
					this.chains.RemoveAt(0);
				}

				if (chains != null && chains.Count>0)
				{
					foreach (EnergyBeamComponent chain in chains)
					{
						float val = Scene.ConstantDeltaTime.Milliseconds;
						// Advances each beam's scale animation by the step in milliseconds.
						chain.tickScale(Scene.ConstantDeltaTime.Milliseconds);
					}
				}

			}


			if (!this.PostEffectTransition.IsDone)
			{
				this.PostEffectTransition.CurrentTime += this.Scene.ConstantDeltaTime.Seconds;
			}

			this.nextStepDelay -= this.Scene.ConstantDeltaTime;

			switch (this.state)
			{
				case State.WaitLightningBolt:
					if (this.nextStepDelay <= ConstantTime.Zero)
					{
						if (!this.Scene.Headless)
						{
							if (this.LightningBoltTemplate != null)
								this.Scene.Root.AddGameObject(this.LightningBoltTemplate, this.GameObject.WorldPosition);
							if (this.SparksTemplate != null)
								this.Scene.Root.AddGameObject(this.SparksTemplate, this.GameObject.WorldPosition);

							if (this.ShockwaveTemplate != null)
								this.Scene.Root.AddGameObject(this.ShockwaveTemplate, this.GameObject.WorldPosition);
							shakeScreen();
						}

						// The bolt's first chain origin is the collider centre of the struck
						// object when it has one, otherwise the cast point raised by
						// MinGroundOffset. The struck object takes the full InitialDamage.
						var target = this.objectTracker.GetObjectAt(this.GameObject.WorldPosition);
						var collider = (target != null) ? target.GetComponent<AxisBoxColliderComponent>() : null;

						if (collider != null)
							this.chainEnds.Add(new ChainEnd()
							{
								Position = collider.Center,
								Direction = Vector3.Zero,
							});
						else
							this.chainEnds.Add(new ChainEnd()
							{
								Position = this.GameObject.WorldPosition + this.MinGroundOffset,
								Direction = Vector3.Zero,
							});

						if (target != null) this.Hit(target, this.InitialDamage);
						this.state = State.DoBounces_start;
					}
					break;

				case State.DoBounces_start:
					if (this.nextStepDelay <= ConstantTime.Zero)
					{
						// Hits the target stored by the previous round, one ChainDelay after its
						// beam appeared. With the defaults (1000 damage, 0.8 reduction), hits
						// arrive at numBounces 1, 2 and 3 for 800, 640 and 512.
						if (presentTargetPosition.X != 0 || presentTargetPosition.Y != 0 || presentTargetPosition.Z != 0)
						{
							if (!this.Scene.Headless)
							{
								Vector3 end = presentTargetPosition + this.MinGroundOffset;
								if (this.SparksTemplate != null)
									this.Scene.Root.AddGameObject(this.SparksTemplate, end);

								if (this.ShockwaveTemplate != null)
									this.Scene.Root.AddGameObject(this.ShockwaveTemplate, end);
								shakeScreen();
							}

							if (this.presentTarget != null)
							{
								this.Hit(this.presentTarget, this.InitialDamage * GameMath.Pow(this.ReductionByHit, this.numBounces));
							}

							// Clears the pending marker so the same target is not hit again in the
							// next round.
							this.presentTarget = null;
							this.presentTargetPosition.Set(0, 0, 0);
						}

						// Works from a copy because new origins are added to chainEnds inside the
						// loop.
						var tmpChainEnds = new List<ChainEnd>(this.chainEnds);
						this.chainEnds.Clear();

						foreach (ChainEnd start in tmpChainEnds)
						{
							// Only the first round of a chain-only cast uses InitialRange; every
							// other round uses ReboundRange.
							var realRange = this.DoChainOnly && this.numBounces == 0 ? this.InitialRange : this.ReboundRange;
							var allTargets = objectTracker.GetAll(this.TargetObjects, start.Position, realRange, (numBounces == 0 ? this.ExcludeOnFirstHit : 0));
							// Drops objects already hit. When the origin has a direction, keeps
							// only targets whose bearing around the up axis is within
							// MaxBounceAngle degrees of it.
							var filteredTargets = allTargets.Where(x => !this.hitObjects.Any(b => b.Item1 == x)).Where(x => start.Direction.LengthSq == 0 || GameMath.Abs(Vector3.AngleAroundAxis(x.WorldPosition - start.Position, start.Direction, Vector3.Up).Degrees) <= this.MaxBounceAngle);

							// Wall towers qualify only while they hold troops. Traps, props,
							// resources, barricades and walls are dropped, while objects with no
							// building component pass.
							var hasToFilter = filteredTargets.Where(x =>
							{
								var go = x.GetComponent<BuildingComponent>();
								if (go != null && go.BuildingType == BuildingComponent.Category.WallTower)
								{
									return go.GetComponent<TowerContainerComponent>().Troops.Any();
								}
								else
								{
									return go == null || (go.BuildingType != BuildingComponent.Category.Trap && go.BuildingType != BuildingComponent.Category.Prop && go.BuildingType != BuildingComponent.Category.Resource
										&& go.BuildingType != BuildingComponent.Category.Barricade && go.BuildingType != BuildingComponent.Category.Wall);
								}
							});

							var targets = hasToFilter.ToList();

							// With NumberOfRebounds 4, targets are picked only in rounds 0 to 2,
							// so each of the three picks gets its delayed hit in rounds 1 to 3.
							if (targets.Count > 0 && this.numBounces < this.NumberOfRebounds - 1)
							{
								// Picks uniformly with the scene commander's random generator.
								GameObject target = targets[this.Scene.Commander.Random.Next(targets.Count)];

								Vector3 end = target.WorldPosition + this.MinGroundOffset;

								if (!this.Scene.Headless)
								{
									Vector3 fxEnd = end;

									if (this.LightningChainTemplate != null)
									{
										// The visual beam aims at the collider centre when there
										// is one; the next origin still uses the raised world
										// position.
										var col = target.GetComponent<AxisBoxColliderComponent>();
										if (col != null)
											fxEnd = col.Center;

										var chain = this.Scene.Root.AddGameObject(this.LightningChainTemplate, start.Position).GetComponent<EnergyBeamComponent>();
										this.chains.Add(chain);
										chain.ScaleDuration_ms = ChainDelayVisual * 1000;
										chain.SetFromTo(start.Position, fxEnd);
									}
								}

								// Each origin overwrites these two fields, so only the target
								// stored last is hit next round.
								this.presentTargetPosition = target.WorldPosition;
								this.presentTarget = target;

								this.chainEnds.Add(new ChainEnd()
								{
									Position = end,
									Direction = end - start.Position,
								});
							}
						}

						// Ends once the round count reaches NumberOfRebounds, or early when no
						// origin found a target.
						if ((++this.numBounces) >= this.NumberOfRebounds || this.chainEnds.Count == 0)
						{
							this.state = State.DoBounces_end;
						}
						else
						{
							this.nextStepDelay = ConstantTime.FromSeconds(this.ChainDelay);
						}
					}

					break;

				case State.DoBounces_end:
					if (this.nextStepDelay <= ConstantTime.Zero)
					{
						this.state = State.WaitEnd;
						// Reverses the hit order; WaitEnd then clears the list.
						this.hitObjects.Reverse();

						this.nextStepDelay = ConstantTime.FromSeconds(this.EffectEndDelay);
					}
					break;

				case State.WaitEnd:
					this.hitObjects.Clear();
					if (this.nextStepDelay <= ConstantTime.Zero)
					{
						// Restarts the transition from its current time and value, heading to 0,
						// so the post effect fades out from wherever it stands.
						this.PostEffectTransition = new Transition(this.PostEffectTransition.CurrentTime, this.PostEffectTransition.Value, 0, Transition.Smoothing.Linear, Transition.Smoothing.Linear);

						foreach (var chain in this.chains)
							chain.GameObject.Destroy();

						this.chains.Clear();

						this.state = State.WaitEndTransition;
					}
					break;

				case State.WaitEndTransition:
					// Writes the final value before self-destruction, because OnUpdate stops
					// writing once the transition is done.
					if (this.PostEffectTransition.IsDone)
					{
						if (this.postEffect != null)
						{
							this.postEffect.Amount = this.PostEffectTransition.Value;
						}

						this.GameObject.Destroy();
					}

					if (!this.Scene.Headless)
					{
						if (this.rainObject != null)
							this.rainObject.Destroy();
						if (this.rainScreenObject != null)
							this.rainScreenObject.Destroy();
						if (this.thunderScreenObject != null)
							this.thunderScreenObject.Destroy();
					}

					break;
			}
		}

		private void Hit(GameObject go, float damage)
		{
			// The stun is applied through BuildingComponent whenever any component is a stunnable
			// one that allows stunning.
			IStunnable stun = go.Components.FirstOrDefault(x => x is IStunnable) as IStunnable;
			if (stun != null && stun.CanStun)
				go.GetComponent<BuildingComponent>().Stun(ConstantTime.FromSeconds(this.StunDuration), this.StunVfx);

			var soldier = go.GetComponent<SoldierComponent>();
			// Soldiers are held for the same StunDuration.
			if (soldier != null)
				soldier.WaitFor(ConstantTime.FromSeconds(this.StunDuration));

			IColorOverlay overlay = null;
			if (!this.Scene.Headless)
			{
				var goColorOverlay = go.GetComponent<ColorOverlayHandlerComponent>();
				if (goColorOverlay != null)
				{
					overlay = new RandomBlinkOverlay(this.StunOverlayColorAdd, this.StunOverlayMultiply, this.StunDuration);
					goColorOverlay.AddOverlay(overlay);
				}
			}

			this.applyDamage(go, damage, overlay);
			// Recording the object keeps later rounds from choosing it again.
			this.hitObjects.Add(Tuple.Create(go, damage, overlay));
		}

		/// <summary>
		/// Yields only the object at the cast point, and only when it passes IsObjectValidTarget.
		/// </summary>
		public override System.Collections.Generic.IEnumerable<GameObject> GetAffectedObjects(Vector3 castPosition, ObjectTrackerComponent objectTracker)
		{
			var go = objectTracker.GetObjectAt(castPosition);
			if (this.IsObjectValidTarget(go))
				yield return go;
		}

		public override bool IsValid(Vector3 castPosition, ObjectTrackerComponent objectTracker, GamePathfindingComponent pathfinding)
		{
			var go = objectTracker.GetObjectAt(castPosition);
			return this.IsObjectValidTarget(go);
		}

		public override bool ShouldSnapTo(GameObject target)
		{
			return this.IsObjectValidTarget(target);
		}

		/// <summary>
		/// Casting needs a building. Wall towers count only with troops; other buildings must be
		/// targetable and not a trap, prop, resource, barricade or wall.
		/// </summary>
		private bool IsObjectValidTarget(GameObject go)
		{
			if (go != null)
			{
				var goBuilding = go.GetComponent<BuildingComponent>();
				if (goBuilding != null)
				{
					if (goBuilding.BuildingType == BuildingComponent.Category.WallTower)
					{
						return goBuilding.GetComponent<TowerContainerComponent>().Troops.Any();
					}
					return goBuilding.Targetable && goBuilding.BuildingType != BuildingComponent.Category.Trap && goBuilding.BuildingType != BuildingComponent.Category.Prop && goBuilding.BuildingType != BuildingComponent.Category.Resource
						&& goBuilding.BuildingType != BuildingComponent.Category.Barricade && goBuilding.BuildingType != BuildingComponent.Category.Wall;
				}
			}
			return false;
		}

		public override void ScalePreview(GameObject preview)
		{
			// PreviewRadius scales X and Z only, keeping the preview flat.
			preview.LocalScale = new Vector3(this.PreviewRadius, 1f, this.PreviewRadius);
		}

		#endregion

		#region Internals
		/// <summary>
		/// Phases in the order they run; a chain-only cast starts at DoBounces_start.
		/// </summary>
		private enum State
		{
			WaitLightningBolt, DoBounces_start, DoBounces_end, WaitEnd, WaitEndTransition
		}

		/// <summary>
		/// Position is where the next target search is centred. A zero Direction disables the
		/// bounce-angle filter.
		/// </summary>
		private struct ChainEnd
		{
			public Vector3 Position;
			public Vector3 Direction;
		}
		#endregion
	}
}
