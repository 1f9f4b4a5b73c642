/*
 * Holds one soldier unit's tuning data (costs, attack, projectile, skins, sounds and effects) and
 * runs its battle behaviour around a CharacterAi that it builds in OnStart. OnStart caches sibling
 * and gameplay components, subscribes to health, battle-phase and skin events, records the start
 * position, and registers the soldier with the object tracker on the attacking or defending side
 * when the global phase is Attack. Every constant tick either runs the pending death explosion and
 * then destroys the object, or re-issues a forced attack, counts down recloaking, recomputes
 * SpeedHandicap, ticks the modifier stacks and attack cooldown, and updates the AI. DoAttack
 * resolves a hit as a projectile or as immediate melee damage, with crits and every multiplier
 * folded in along the way. OnStop undoes the subscriptions, tracker registration and forced target
 * set up earlier.
 */
using Ixtarex.Engine;
using Random = System.Random;
using Ixtarex.Sequences;
using Ixtarex.Util;
using JsonFx.Json;
using System;
using System.Collections.Generic;
using Game.Ai.Action;
using Game.Ai;
using System.Linq;
using Util = Ixtarex.Util;
using Browsable = System.ComponentModel.BrowsableAttribute;

namespace Game
{
	[KeepInHeadlessModeAttribute(true)]
	[ComponentAttribute("Game Specific/Troops/Soldier", false)]
	[ScriptableAttribute]
	class SoldierComponent : Component, IBurnable, ITeam, IInfluencable, IAnimatedSoldier, ISlowDown, IBlocker, IWaiter, IKnockbackable, IDPS
	{
		/// <summary>
		/// One entry of Skins; GetIcon indexes this list by SkinComponent.CurrentLevel, or uses
		/// entry 0 when the object has no SkinComponent.
		/// </summary>
		public class Skin
		{
			[Util.FileNameAttribute("All", "*.*")]
			public string UnitIconOn { get; set; }
			[Util.FileNameAttribute("All", "*.*")]
			public string UnitPortraitIcon { get; set; }

			[Util.SoundAttribute] public string MenuSelectSFX { get; set; }
			[Util.SoundAttribute] public string MenuLoopSFX { get; set; }

			[Util.FileNameAttribute("All", "*.*")]
			public string MenuForegroundVFX { get; set; }

			[Util.FileNameAttribute("All", "*.*")]
			public string MenuBackgroundVFX { get; set; }

			public string SkinID { get; set; }
			public string ItemNameTrackingId { get; set; }
			/// <summary>
			/// Marks the blue variant among a unit's skins; training and tracking pick the skin by it.
			/// </summary>
			public bool Blue { get; set; }

			/// <summary>
			/// Any id other than "Default" needs the local player's VIPComponent to report a perk
			/// with the same id as unlocked; a player without that component counts as locked.
			/// </summary>
			public bool IsSkinUnlocked(Scene scene)
			{
				// Default skins are always unlocked
				if (SkinID == "Default") return true;

				var player = scene.GetPlayer(false).GetComponent<VIPComponent>();
				return player != null && player.IsPerkUnlocked(SkinID);
			}
		}

		public class UnitAbilityDescription
		{
			[FileNameAttribute("All", "*.*")]
			public string Icon { get; set; }
			[LocalizationStringAttribute]
			public string Name { get; set; }
			[LocalizationStringAttribute]
			public string Description { get; set; }
		};

		/// <summary>
		/// Editable pair that the AttackInterestModifiers setter folds into the AttackInterests
		/// dictionary, keyed by building template.
		/// </summary>
		public class AttackInterestModifier
		{
			public float AttackInterest { get; set; }
			public Template Building { get; set; }
		};

		protected bool _isDefensive;
		public virtual float MaxAttackRange { get { return AttackRange; } }
		public event EventHandler<bool> OnChangedIsDefensive;
		/// <summary>
		/// Switching sides while an object tracker is cached moves the soldier between the
		/// tracker's attacking and defending lists during the Attack phase, and then resets the
		/// AI's current action in any phase. objectTracker is null until OnStart and again after
		/// OnStop, so assignments made outside that window skip all tracker and AI work.
		/// </summary>
		public virtual bool IsDefensive
		{
			get
			{
				return _isDefensive;
			}
			set
			{
				_isDefensive = value;
				if (objectTracker != null)
				{
					var phase = Scene.GetGlobalComponent<PhaseComponent>();

					// Outside the Attack phase the soldier was never registered (OnStart registers
					// only in that phase), so no list needs changing.
					if (phase.CurrentPhase == PhaseComponent.Phase.Attack)
					{
						if (value)
						{
							objectTracker.UnregisterAttackingSoldier(GameObject);
							objectTracker.RegisterDefendingSoldier(GameObject);
						}
						else
						{
							objectTracker.UnregisterDefendingSoldier(GameObject);
							objectTracker.RegisterAttackingSoldier(GameObject);
						}
					}

					ResetAction();
				}
                
				if (!Scene.Headless)
				{
					UpdateColor();
				}
				// Raised on every assignment, including one that keeps the same value.
				IsDefensiveChanged(_isDefensive);
			}
		}

		/// <summary>
		/// Hero when a HeroComponent sits on the same object, otherwise Troop. It is passed with
		/// every damage call, projectile and death explosion below.
		/// </summary>
		public virtual DamageOrigin DamageOrigin
		{
			get { return GetComponent<HeroComponent>() != null ? DamageOrigin.Hero : DamageOrigin.Troop; }
		}


		public FormationOrdering PrimaryOrdering { get; set; }
		public string ColorTableEnemy { get; set; }
		public string ColorTablePlayer { get; set; }
		public string ItemNameTrackingId { get; set; }
		public string ItemCategoryTrackingId { get; set; }

		/// <summary>
		/// Templates whose instances take DamageModifierAmount as an extra damage factor; see
		/// GetDamageModifier.
		/// </summary>
		public List<Template> DamageModifierTargets { get; set; }
		public float DamageModifierAmount { get; set; }

		public bool HasCloak { get; set; }

		public float CloakDelay { get; set; }

		[PrePoolAttack(1, 60)]
		public Template AcidBurnVfx { get; set; }
		[PrePoolAttack(1, 60)]
		public Template BloodPactVfx { get; set; }
		[PrePoolAttack(1, 60)]
		public Template IrresistibleIllusionVfx { get; set; }
		[PrePoolAttack(1, 60)]
		public List<Template> LightShieldVFX { get; set; }

		public float WalkingRange { get; set; }
		public float PatrolDistance { get; set; }

		[DisplayableParameter("FoodCost")]
		public int UnitSize { get; set; }
		public Vector2 PhysicalSize { get; set; }
		public float SpreadDistance { get; set; }
		public Vector2 FormationOffset { get; set; }
		public float ProgressIconScale { get; set; }

		public List<Skin> Skins { get; set; }
		public List<UnitAbilityDescription> Abilities { get; set; }

		[DisplayableParameter(ParameterHandlerComponent.Selectors.TrainingCost, ParameterId = "Gold")]
		public int GoldCost { get; set; }

		[DisplayableParameter(ParameterHandlerComponent.Selectors.TrainingCost, ParameterId = "Wood")]
		public int WoodCost { get; set; }

		[DisplayableParameter(ParameterHandlerComponent.Selectors.TrainingCost, ParameterId = "Stone")]
		public int StoneCost { get; set; }

		[DisplayableParameter(ParameterHandlerComponent.Selectors.TrainingCost, ParameterId = "Iron")]
		public int IronCost { get; set; }

		[DisplayableParameter(ParameterHandlerComponent.Selectors.TrainingCost, ParameterId = "MagicDust")]
		public int MagicDustCost { get; set; }

		[DisplayableParameter(ParameterHandlerComponent.Selectors.TrainingCost, ParameterId = "Gem")]
		public int GemCost { get; set; }

		[DisplayableParameter(ParameterHandlerComponent.Selectors.TrainingTime)]
		public float TrainingTime { get; set; }

		public float AttackRange { get; set; }
		public float AttackInnerRange { get; set; }
		[DoNotSerializeAttribute]
		public ConstantTime AttackDelayTime { get; set; }

		/// <summary>
		/// Seconds view over AttackDelayTime; for example the constructor's 0.5 is stored as
		/// ConstantTime.FromSeconds(0.5).
		/// </summary>
		public float AttackDelay
		{
			get
			{
				return AttackDelayTime.Seconds;
			}
			set
			{
				AttackDelayTime = ConstantTime.FromSeconds(value);
			}
		}

		/// <summary>
		/// The constructor default is one attack variant holding a single delay of 0.
		/// </summary>
		public List<List<float>> AttackNDamageDelay { get; set; }

		[Util.SoundAttribute]
		public List<string> AttackNSfx { get; set; }

		[PrePoolAttack(1, 60)]
		public List<Template> AttackNVFX { get; set; }

		public Template DeployNodeTemplate { get; set; }

		public float Damage { get; set; }
		public float DamageRatioAtRadius { get; set; }
		public float DamageRadius { get; set; }

		public float AttackAltRange { get; set; }
		public float AttackAltDelay { get; set; }
		public float AttackAltDamage { get; set; }
		public float AttackAltDamageDelay { get; set; }

		[Util.SoundAttribute]
		public string AttackAltSfx { get; set; }

		[PrePoolAttack(1, 60)]
		public Template AttackAltVfx { get; set; }

		public Vector2 AttackAltShakeDirectionalSpeed { get; set; }
		public Vector2 AttackAltShakeDirectionalAmplitude { get; set; }
		public Time AttackAltShakeTotalTime { get; set; }

		public int NumAttacksBetweenAttackAlt { get; set; }

		public float MinMoveDelay { get; set; }
		public float MaxMoveDelay { get; set; }
		public bool CanGoBetweenBuildings { get; set; }

		/// <summary>
		/// Backing fields for properties that a SoldierVFXOverrideComponent can shadow.
		/// attackProjectileSpawnLocation is also filled lazily from
		/// AttackProjectileSpawnLocationName.
		/// </summary>
		GameObject attackProjectileSpawnLocation = null;
		Template attackProjectileVisual;
		Template attackProjectileSpawnVfx;
		Template hitMarkWood;
		Template hitMarkStone;
		Template hitMarkIron;

		/// <summary>
		/// A non-null template on the override component wins over this component's own value. The
		/// setter writes only the local field, so the override keeps priority.
		/// </summary>
		[PrePoolAttack(1, 75)]
		public Template AttackProjectileVisual
		{
			get
			{
				if (vfxOverride != null && vfxOverride.AttackProjectileVisual != null) return vfxOverride.AttackProjectileVisual;
				return attackProjectileVisual;
			}
			set { attackProjectileVisual = value; }
		}

		[PrePoolAttack(1, 60)]
		public Template AttackProjectileSpawnVfx
		{
			get
			{
				if(vfxOverride != null && vfxOverride.AttackProjectileSpawnVfx != null) return vfxOverride.AttackProjectileSpawnVfx;
				return attackProjectileSpawnVfx;
			}
			set { attackProjectileSpawnVfx = value; }
		}

		[PrePoolAttack(1, 60)]
		public Template AttackProjectileDamageFX { get; set; }
		public float AttackProjectileSpawnHeightOffset { get; set; }
		public string AttackProjectileSpawnLocationName { get; set; }
		/// <summary>
		/// Resolved on first read by looking up a child with the configured name, then cached. A
		/// failed lookup leaves it null and is retried on the next read. With no name it stays
		/// null, and DoAttack then starts the projectile visual at the raised point.
		/// </summary>
		public GameObject AttackProjectileSpawnLocation
		{
			get
			{
				if (attackProjectileSpawnLocation == null && !string.IsNullOrEmpty(AttackProjectileSpawnLocationName))
					attackProjectileSpawnLocation = GameObject.GetChildByName(AttackProjectileSpawnLocationName, true);
				return attackProjectileSpawnLocation;
			}
			set
			{
				attackProjectileSpawnLocation = value;
			}
		}
		public float AttackProjectileSpeed { get; set; }
		public float AttackProjectileHeightRatio { get; set; }
		public float AttackProjectileHeightRatioVariation { get; set; }

		public bool AttackUnits { get; set; }

		public bool CanTargetFlyingUnits { get; set; }

		public float WaterSpeedHandicap { get; set; }

		[DisplayableParameter("RespawnCost")]
		public int RespawnCost { get; set; }

		[DisplayableParameter("VanguardRespawnCost")]
		public int VanguardRespawnCost { get; set; }

		public int RespawnCostIncrement { get; set; }

		[Util.SoundAttribute]
		public List<string> AttackSounds { get; set; }
		[Util.SoundAttribute]
		public string AttackTargetSfx { get; set; }
		[Util.SoundAttribute]
		public string AttackLocationSfx { get; set; }
		[Util.SoundAttribute]
		public string FullRespawnSfx { get; set; }
		[Util.SoundAttribute]
		public string SummonSfx { get; set; }

		[PrePoolAttack(1, 60)]
		public Template DeathVFX { get; set; }

		[Util.SoundAttribute]
		public string DeathSFX { get; set; }

		[Util.SoundAttribute]
		public string DeathSFX_VO { get; set; }

		[LocalizationStringAttribute]
		public string SoldierNameId { get; set; }

		[LocalizationStringAttribute]
		public string SoldierPluralNameId { get; set; }

		[LocalizationStringAttribute]
		public string SoldierDescriptionId { get; set; }

		[LocalizationStringAttribute]
		[DisplayableParameter("MovementSpeed")]
		public string SoldierSpeedId { get; set; }

		[LocalizationStringAttribute]
		[DisplayableParameter("AttackRange")]
		public string SoldierRangeId { get; set; }
		
		[DisplayableParameter("TroopsDPS")]
		public float DPS { get; set; }

		/// <summary>
		/// Exposes AttackModifiers under the IDPS name; it is the same stack that scales damage in
		/// ApplyDamage and GetProjectile.
		/// </summary>
		public ModifierStack<AttackModifier> DPSModifier
		{
			get
			{
				return AttackModifiers;
			}
		}

		[PrePoolBuild(1, 1)]
		public Template SpawnVFX { get; set; }

		public int HealerPriority { get; set; }

		/// <summary>
		/// Each of the three hit marks follows the same rule as the projectile properties: a
		/// non-null override template wins over the local value.
		/// </summary>
		[PrePoolAttack(1, 60)]
		public Template HitMarkWood
		{
			get
			{
				if (vfxOverride != null && vfxOverride.HitMarkWood != null) return vfxOverride.HitMarkWood;
				return hitMarkWood;
			}
			set { hitMarkWood = value; }
		}
		[PrePoolAttack(1, 60)]
		public Template HitMarkStone
		{
			get
			{
				if(vfxOverride != null && vfxOverride.HitMarkStone != null) return vfxOverride.HitMarkStone;
				return hitMarkStone;
			}
			set { hitMarkStone = value; }
		}
		[PrePoolAttack(1, 60)]
		public Template HitMarkIron
		{
			get
			{
				if (vfxOverride != null && vfxOverride.HitMarkIron != null) return vfxOverride.HitMarkIron;
				return hitMarkIron;
			}
			set { hitMarkIron = value; }
		}
		public Vector2 HitMarkOffset { get; set; }
		[PrePoolAttack(1, 60)]
		public Template AttackHitVfx { get; set; }

		[PrePoolAttack(1, 100)]
		public Template BurningVfx { get; set; }

		public float DeathDamage { get; set; }
		public float DeathDamageRadius { get; set; }
		public float DeathDamageRatioAtRadius { get; set; }
		public float DeathDamageTimer { get; set; }

		public virtual float Speed { get; set; }


		public bool CriticalHitWhenCloaked { get; set; }
		public float CriticalHitChance { get; set; }

		/// <summary>
		/// Set by EnableShadowDustCriticalHit. It makes cloaked attacks critical even without
		/// CriticalHitWhenCloaked and raises the critical multiplier to at least
		/// CriticalHitWhenCloakedShadowDust.
		/// </summary>
		bool IsCriticalHitShadowDustEnable = false;
		float CriticalHitWhenCloakedShadowDust = 1;

		/// <summary>
		/// With shadow dust active the larger of the two values applies: a base of 1.5 and a dust
		/// value of 2 give 2, while a base of 3 stays 3.
		/// </summary>
		public float CriticalHitDamageMultiplier
		{
			get
			{
				if (IsCriticalHitShadowDustEnable) 
				{
                    return GameMath.Max(_CriticalHitDamageMultiplier, CriticalHitWhenCloakedShadowDust);
				}

				return _CriticalHitDamageMultiplier; 
			}

			set
			{
				_CriticalHitDamageMultiplier = value;
			}
		}

		/// <summary>
		/// Countdown to the next chance-based critical hit. The value -1 means not yet rolled, so
		/// the first DoAttack with a positive CriticalHitChance rolls it and does not crit from it.
		/// </summary>
		int numHitsBeforeCriticalHit = -1;
		[PrePoolAttack(1, 60)]
		public Template CriticalHitVfx { get; set; }

		public ForcedTarget ForcedTarget
		{
			get
			{
				return _forcedTarget;
			}
		}

		public bool CanInfluence
		{
			get
			{
				return true;
			}
		}

		public GameObject VisualObjectOverride { get; set; }

		[Browsable(false)]
		public int NodeIndex { get; set; }
		/// <summary>
		/// Recomputed each constant tick from the speed modifiers and water. It scales the attack
		/// cooldown drain and the playback speed of attack VFX animations.
		/// </summary>
		[
		DoNotSerializeAttribute,
		Browsable(false)
		]
		public float SpeedHandicap { get; private set; }

		[Browsable(false)]
		[DoNotSerializeAttribute]
		public bool Deployed
		{
			get
			{
				return AI.IsDeployed;
			}
		}
		/// <summary>
		/// Assumes AI is a SoldierAi. The as-cast yields null for any other CharacterAi, and the
		/// same assumption holds in AttackTargetImpl, PatrolTo and GetStartDeployedAction.
		/// </summary>
		public virtual bool Attacking
		{
			get
			{
				return (AI as SoldierAi).IsAttacking;
			}
		}
		public bool Moving
		{
			get
			{
				return AI.IsMoving;
			}
		}
		public bool Jumping
		{
			get
			{
				return AI.IsJumping;
			}
		}
		public bool Retreated
		{
			get
			{
				return AI.IsRetreated;
			}
		}

		public event Action<int> DoVisualAttackNEvent;
		public event Action DoVisualAttackAltEvent;
		public event Action<int> HintAttackNEvent;
		public event Action HintAttackAltEvent;
		public event Action DoIdleEvent;
		public event Action DoBattleIntroEvent;
		public event Action DoVictoryEvent;

		[DoNotSerializeAttribute]
		public GameObject ForcedAttackTarget { get; private set; }

		private bool _isCloaked;
		[Browsable(false)]
		[DoNotSerializeAttribute]
		public bool IsCloaked
		{
			get
			{
				return _isCloaked;
			}
			set
			{
				if (_isCloaked != value && OnCloakStateChanged != null)
						OnCloakStateChanged(GameObject, value);
				_isCloaked = value;
				RecloakTimer = ConstantTime.FromSeconds(-1);
			}
		}

		public bool Flying { get; set; }

		public event Action<GameObject, bool> OnCloakStateChanged;
		public bool IsSummon { get; set; }
		public bool StartsDeployed { get; set; }
		public bool WillReturnAfterBattle { get; set; }

		public bool Donated { get; set; }

		List<AttackInterestModifier> attackInterests;
		public IOutpostWatch OutpostWatch;
		public Dictionary<Template, float> AttackInterests;
		/// <summary>
		/// Rebuilds the AttackInterests lookup. Entries with a null building are skipped, and a
		/// later duplicate building overwrites an earlier one. When no usable entry remains the
		/// dictionary becomes null rather than empty. For example [(A,2),(null,5),(A,3)] gives
		/// {A:3}.
		/// </summary>
		public List<AttackInterestModifier> AttackInterestModifiers
		{
			get
			{
				return attackInterests;
			}
			set
			{
				attackInterests = value;
				if (attackInterests != null && attackInterests.Where(x => x != null && x.Building != null).Count() > 0)
				{
					if (AttackInterests == null)
						AttackInterests = new Dictionary<Template, float>();
					else
						AttackInterests.Clear();
					foreach (AttackInterestModifier interest in attackInterests)
						if (interest != null && interest.Building != null)
							AttackInterests[interest.Building] = interest.AttackInterest;
				}
				else
				{
					AttackInterests = null;
				}
			}
		}

		[Browsable(false), DoNotSerializeAttribute]
		public bool DoExhaustiveLongRangePlacementAnalysis { get; protected set; }

		private Vector3 startPosition;

		[Browsable(false), DoNotSerializeAttribute]
		public SpeedModifierStack SpeedModifiers { get; private set; }

		[DoNotSerializeAttribute]
		public ModifierStack<AttackModifier> AttackModifiers { get; private set; }

		protected AttackPhaseComponent attackPhase;
		protected ObjectTrackerComponent objectTracker;
		protected HealthComponent health;
		protected GamePathfindingComponent gamePathfinder;
		protected ProjectileManagerComponent projectileManager;

		private IdComponent id;
		protected ColorOverlayHandlerComponent overlayHandler;
		protected ColorTableHandlerComponent colorTableHandler;
		/// <summary>
		/// hitOverlay blinks once for each health decrease in OnHealthChange. tarOverlay is shown
		/// while a Frost or DefenseWaterPet slowdown added through SlowDown is active.
		/// </summary>
		private BlinkOverlay hitOverlay = new BlinkOverlay(2);
		private SimpleOverlay tarOverlay = new SimpleOverlay(Color.Black, 0.4f, 1f, 0.25f, 0.25f);
		/// <summary>
		/// A negative value means idle. Recloak sets a delay that OnConstantUpdate counts down, and
		/// the soldier cloaks once the timer drops below zero, but only when HasCloak is set.
		/// </summary>
		private ConstantTime RecloakTimer = ConstantTime.FromFrames(-1);
		protected SoldierVFXOverrideComponent vfxOverride;
		protected Random projRnd = new Random();

		/// <summary>
		/// Count of Wait(true) calls not yet matched by Wait(false); CanBeCommanded requires it to
		/// be zero.
		/// </summary>
		protected int availability = 0;
		/// <summary>
		/// Set by OnDeathFinished or TagForDestruction. It switches OnConstantUpdate to the
		/// death-damage and destroy branch.
		/// </summary>
		bool isDead = false;

		[Browsable(false)]
		[DoNotSerializeAttribute]
		public CharacterAi AI { get; protected set; }

		[Browsable(false)]
		[DoNotSerializeAttribute]
		public ConstantTime AttackCooldown { get; set; }
		[DoNotSerializeAttribute]
		public float DamageBonusMultiplier { get; set; }

		private GameObject _currentAttackVfx;
		/// <summary>
		/// Assigning a value destroys the previous attack VFX if it still exists, so at most one
		/// lingers. Assigning null just clears the previous one.
		/// </summary>
		private GameObject CurrentAttackVfx 
		{
			get
			{
				return _currentAttackVfx;
			}
			set
			{
				if (_currentAttackVfx != null && !_currentAttackVfx.IsDisposed()) _currentAttackVfx.Destroy();
				_currentAttackVfx = value;
			}
		}

		[ScriptableAttribute]
		public bool WaitOrdersToMove { get; set; }

		public bool ShouldRotateToFaceTarget { get; set; }
		
		public GameObject speedModificationVFX;
		private GameObject forcedTargetVFX;

		private readonly ForcedTarget _forcedTarget = new ForcedTarget();

		/// <summary>
		/// With these defaults the soldier is a melee troop, because no projectile visual is set.
		/// It has attack range 2, one attack variant with zero damage delay, speed 20, half speed
		/// on water, and neutral multipliers.
		/// </summary>
		public SoldierComponent()
		{
			IsDefensive = false;
			WalkingRange = 0;
			PatrolDistance = 25;
			MinMoveDelay = 0f;
			MaxMoveDelay = 0.4f;
			AttackDelay = 0.5f;
			AttackRange = 2;
			AttackInnerRange = 0;
			AttackAltRange = 10;
			AttackAltDelay = 1.0f;
			AttackAltDamage = 1000f;
			AttackAltDamageDelay = 0.7f;
			CanGoBetweenBuildings = true;
			Speed = 20;
			WaterSpeedHandicap = 0.5f;
			SpeedHandicap = 1;
			AttackProjectileHeightRatio = 0.4f;
			AttackProjectileHeightRatioVariation = 0.1f;
			RespawnCost = 1;
			RespawnCostIncrement = 2;
			AttackNDamageDelay = new List<List<float>> { new List<float> { 0 }};
			ProgressIconScale = 1.35f;
			Abilities = new List<UnitAbilityDescription>();
			DamageRadius = 0;
			DamageRatioAtRadius = 1;
			DeathDamage = 0;
			DeathDamageRadius = 0;
			DeathDamageRatioAtRadius = 1;
			AttackUnits = true;
			CloakDelay = -1;
			HitMarkOffset = new Vector2(5, 2);
			WillReturnAfterBattle = true;
			Donated = false;
			DamageBonusMultiplier = 1;
			SpeedModifiers = new SpeedModifierStack();
			AttackModifiers = new ModifierStack<AttackModifier>();
			SpreadDistance = 5f;
			UnitSize = 1;
			ShouldRotateToFaceTarget = true;
		}

		/// <summary>
		/// Runs first in OnStart, because ResetState, AI.Start and most members below dereference
		/// AI.
		/// </summary>
		protected virtual void CreateAi()
		{
			AI = new SoldierAi(this);
		}
		/// <summary>
		/// Hook run from OnPostStart after the damage bonus is computed; it does nothing in this
		/// class.
		/// </summary>
		protected virtual void SetupAi()
		{
		}

		protected override void OnCreate()
		{
			base.OnCreate();

			PoolHelper.PrePool(this);
		}

		/// <summary>
		/// The order of steps matters. The AI must exist before ResetState (which calls AI.Reset)
		/// and before IsDeployed is set and AI.Start runs. The gameplay object must provide an
		/// AttackPhaseComponent, because its events are subscribed without a null check.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();

			CreateAi();

			health = GetComponent<HealthComponent>();
			id = GetComponent<IdComponent>();
			// These handlers are searched across AllComponents. OnChangeSkin repeats the same
			// three lookups when the skin instance changes.
			colorTableHandler = GameObject.AllComponents.OfType<ColorTableHandlerComponent>().FirstOrDefault();
			if (health != null)
			{
				health.OnDeathEvent += OnDeathFinished;
				health.GetHealthBarInfosDel = GetHealthBarInfos;
				health.OnHealthChangeEvent += OnHealthChange; 
			}

			overlayHandler = GameObject.AllComponents.OfType<ColorOverlayHandlerComponent>().FirstOrDefault();

			vfxOverride = GameObject.AllComponents.OfType<SoldierVFXOverrideComponent>().FirstOrDefault();

			var gameplay = Scene.GetGameplay();
			attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
			attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;
			attackPhase.OnBattleResult += OnBattleResult;
			objectTracker = gameplay.GetComponent<ObjectTrackerComponent>();
			gamePathfinder = gameplay.GetComponent<GamePathfindingComponent>();

			projectileManager = gameplay.GetComponent<ProjectileManagerComponent>();

			var skinComponent = GetComponent<SkinComponent>();
			if (skinComponent != null) skinComponent.OnChangeTemplateInstance += OnChangeSkin;

			// Also records the current world position as startPosition, which Retreat uses as its
			// anchor.
			ResetState();
			AI.IsDeployed = StartsDeployed;
			AI.Start();

			var phase = Scene.GetGlobalComponent<PhaseComponent>();

			// Only soldiers started during the Attack phase join the tracker here. The IsDefensive
			// setter moves them between lists afterwards.
			if (phase.CurrentPhase == PhaseComponent.Phase.Attack)
			{
				RegisterSoldier();
			}
			
			UpdateColor();
		}

		protected virtual void RegisterSoldier ()
		{
			if (IsDefensive)
				objectTracker.RegisterDefendingSoldier(GameObject);
			else
				objectTracker.RegisterAttackingSoldier(GameObject);
		}

		public override void OnPostStart()
		{
			base.OnPostStart();

			UpdateDamageBonusMultiplier();

			SetupAi();
		}
		
		/// <summary>
		/// Clears all speed effects and uncloaks, which also cancels a pending recloak. It then
		/// resets the AI and snaps the pathfinding agent to the current position. Pass false to
		/// keep a position set through SetStartPosition.
		/// </summary>
		public void ResetState(bool resetStartPos = true)
		{
			SpeedModifiers.Clear();
			if (resetStartPos) startPosition = GameObject.WorldPosition;
			IsCloaked = false;
			AI.Reset();

			PathfindingAgentComponent pac = GetComponent<PathfindingAgentComponent>();
			if (pac != null)
				pac.SetPosition(GameObject.WorldPosition);
		}


		/// <summary>
		/// Returns DamageModifierAmount when the target's template is listed, and 1 otherwise. For
		/// example, with targets [Wall] and an amount of 2, only walls take double damage.
		/// </summary>
		protected float GetDamageModifier(GameObject go)
		{
			if (DamageModifierTargets != null && go != null && go.Template != null && DamageModifierTargets.Contains(go.Template))
			{
				return DamageModifierAmount;
			}

			return 1;
		}

		/// <summary>
		/// Only attacking soldiers in PVE, neutral PVE or TLE battles get a bonus. Each active
		/// PVEDamageBoost compounds multiplicatively, so boosts of 0.1 and 0.2 give 1.1 × 1.2 =
		/// 1.32. It is computed once, in OnPostStart.
		/// </summary>
		private void UpdateDamageBonusMultiplier()
		{
			DamageBonusMultiplier = 1;
            if (!IsDefensive && (attackPhase.IsPVE || attackPhase.IsNeutralPVE || attackPhase.IsTLE))
			{
				GameObject commander = Scene.GetPlayer(false);
				if (commander != null)
				{
					var commanderProfile = commander.GetComponent<PlayerProfileComponent>();
					if (commanderProfile.Bonus != null)
					{
						commanderProfile.Bonus.Where(x => x.BonusType == StatueBonusType.PVEDamageBoost && x.IsActive(Scene.Commander.TimeStamp)).ForEach(x => DamageBonusMultiplier *= 1f + x.Multiplier);
					}
				}
			}
		}

		/// <summary>
		/// A dead target ends the call with no effect. Being cloaked together with either crit
		/// source forces a crit; otherwise a crit comes from the countdown reaching exactly 0.
		/// </summary>
		public virtual void DoAttack(AttackTarget target, float damageMultiplier, bool attackCompleted)
		{
			if (!target.IsAlive)
				return;

			bool criticalHit = false;
			if (IsCloaked && (CriticalHitWhenCloaked || IsCriticalHitShadowDustEnable))
			{
				criticalHit = true;
			}
			else if (numHitsBeforeCriticalHit == 0 && CriticalHitChance > 0)
			{
				criticalHit = true;
			}

			// The countdown rolls from Random.Next(2, max(round(1/chance), 2)) and drops only on
			// completed attacks. For example, a chance of 0.25 gives Next(2, 4). With a roll of 2
			// and every attack completed, the crit lands on the third attack after the roll, and
			// the same call then re-rolls.
			if (CriticalHitChance > 0)
			{
				if (numHitsBeforeCriticalHit <= 0)
					numHitsBeforeCriticalHit = Scene.Commander.Random.Next(2, GameMath.Max(GameMath.RoundInt(1.0f / CriticalHitChance), 2));
				else if (attackCompleted)
					numHitsBeforeCriticalHit--;
			}

			// AttackSounds is indexed by the building's structure enum value; non-building targets
			// and indexes past the list's end give no sound.
			string sfx = target.Building != null && AttackSounds != null && AttackSounds.Count > (int)target.Building.BuildingStructure ? AttackSounds[(int)target.Building.BuildingStructure] : null;
			Template hitMark = target.Building != null ? GetHitMark(target.Building.BuildingStructure) : null;

			// A projectile manager plus a projectile visual makes the attack ranged, and the
			// damage travels with the projectile built by GetProjectile. Otherwise the hit is
			// melee and damage lands immediately.
			if (projectileManager != null && AttackProjectileVisual != null)
			{
				// The logic origin is always this raised point above the soldier. The named spawn
				// child only changes where the visual starts.
				var spawnHeight = GameObject.WorldPosition + (AttackProjectileSpawnHeightOffset * Vector3.Up);
				var spawnLocation = AttackProjectileSpawnLocation != null ? AttackProjectileSpawnLocation.WorldPosition : spawnHeight;

				if(!Scene.Headless && AttackProjectileSpawnVfx != null)
					Scene.Root.AddGameObject(AttackProjectileSpawnVfx, spawnLocation); 
				
				var projectile = GetProjectile(target, damageMultiplier, criticalHit, sfx, hitMark, spawnHeight, spawnLocation);
				projectileManager.ThrowProjectile(projectile);
			}
			else
			{
				// Melee attack
				var hitMarkPosition = GameObject.WorldPosition + (HitMarkOffset.X * GameObject.Front) + (HitMarkOffset.Y * Vector3.Up);

				// The damage here is Damage × multiplier × crit × target modifier, and ApplyDamage
				// then applies the bonus and attack modifiers. For example, 10 × 1 × 2 × 1 with a
				// bonus of 1.1 and modifiers at 1 deals 22.
				if (target.HealthComp != null)
					ApplyDamage(target.HealthComp, Damage * damageMultiplier * (criticalHit ? CriticalHitDamageMultiplier : 1) * GetDamageModifier(target.GameObject), hitMarkPosition);

				if (!Scene.Headless)
				{
					if (hitMark != null) Scene.Root.AddGameObject(hitMark, hitMarkPosition);
					if (AttackHitVfx != null) Scene.Root.AddGameObject(AttackHitVfx, hitMarkPosition);
					if (!string.IsNullOrEmpty(sfx)) VoxManager.PlaySound(sfx, target.GameObject.WorldPosition);
					if (criticalHit && CriticalHitVfx != null) Scene.Root.AddGameObject(CriticalHitVfx, hitMarkPosition);
				}
			}

			// Any attack breaks cloak and cancels a pending recloak, after the crit check above
			// has already used the cloak state.
			IsCloaked = false;
		}
		
		/// <summary>
		/// Every multiplier is folded into the projectile's damage here, because the ranged branch
		/// of DoAttack does not call ApplyDamage. The arc height varies by up to half the variation
		/// either way, so the defaults give 0.4 ± 0.05. A projectile damage FX takes precedence
		/// over the structure hit mark.
		/// </summary>
		protected virtual ProjectileManagerComponent.Projectile GetProjectile(AttackTarget target, float damageMultiplier, bool doCriticalHit, string impactSound, Template hitMark, Vector3 logicSpawnLocation, Vector3 visualSpawnLocation)
		{
			return new ProjectileManagerComponent.TargetProjectile(
				GameObject, 
				logicSpawnLocation, // Projectiles should start above the ground, some troops have their roots on the ground.
				AttackProjectileVisual,
				target.GameObject,
				IsDefensive,
				this.DamageOrigin,
				AttackProjectileSpeed,
				AttackProjectileHeightRatio + (AttackProjectileHeightRatioVariation * ((float) Scene.Commander.Random.NextDouble() - 0.5f)),
                Damage * damageMultiplier * DamageBonusMultiplier * AttackModifiers.Value * (doCriticalHit ? CriticalHitDamageMultiplier : 1f) * GetDamageModifier(target.GameObject),
				DamageRadius,
				DamageRatioAtRadius,
				impactSound,
				AttackProjectileDamageFX ?? hitMark,
				default(Vector3),
				visualSpawnLocation);
		}
		
		/// <summary>
		/// Does nothing in this class. DamageCone and AttackCameraShake are protected helpers that
		/// overrides can use.
		/// </summary>
		public virtual void DoAttackAlt(AttackTarget target)
		{
		}

		/// <summary>
		/// Hits enemy buildings, then enemy soldiers, within AttackAltRange whose direction lies
		/// within half the cone angle of the soldier's front. For example, a 90-degree cone reaches
		/// targets up to 45 degrees off-axis. The primary target is hit even if it falls outside
		/// the range or the cone.
		/// </summary>
		protected void DamageCone(AttackTarget target, Angle coneAngle, float damage)
		{
			IsCloaked = false;
			var targets = objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingBuilding : TrackedObject.DefendingBuilding, GameObject.WorldPosition, AttackAltRange).ToList();
			// The range query may miss the primary building, so it is added explicitly to make
			// sure it is hit.
			if (target.IsBuilding && !targets.Contains(target.GameObject)) targets.Add(target.GameObject);
			foreach (var t in targets)
			{
				if (t == target.GameObject || Vector3.AngleBetween(t.WorldPosition - GameObject.WorldPosition, GameObject.Front).Degrees <= coneAngle.Degrees / 2)
				{
					var hitMarkPosition = GameObject.WorldPosition + (HitMarkOffset.X * GameObject.Front) + (HitMarkOffset.Y * Vector3.Up);
					var healthComp = t.GetComponent<HealthComponent>();
					var id = t.GetComponent<BuildingComponent>();
					if (healthComp != null)
					{
						ApplyDamage(healthComp, damage * GetDamageModifier(t), hitMarkPosition);

						if (!Scene.Headless)
						{
							var hitMark = GetHitMark(id.BuildingStructure);
							if (hitMark != null) Scene.Root.AddGameObject(hitMark, hitMarkPosition);
						}
					}
				}
			}
			// The sound is chosen from the primary target's structure only and plays once at the
			// soldier's position, not once per victim.
			var sfx = target.Building != null && AttackSounds != null && AttackSounds.Count > (int)target.Building.BuildingStructure  ? AttackSounds[(int)target.Building.BuildingStructure] : null;
			if(!string.IsNullOrEmpty(sfx)) VoxManager.PlaySound(sfx, GameObject.WorldPosition);

			var targetsSoldiers = objectTracker.GetAll(IsDefensive ? TrackedObject.AttackingSoldier : TrackedObject.DefendingSoldier, GameObject.WorldPosition, AttackAltRange).ToList();
			// Only a live primary soldier is added. Soldier hits get no hit mark and are
			// positioned at the victim.
			if (target.IsSoldier && target.IsAlive && !targetsSoldiers.Contains(target.GameObject)) targetsSoldiers.Add(target.GameObject);
			foreach (var t in targetsSoldiers)
			{
				if (t == target.GameObject || Vector3.AngleBetween(t.WorldPosition - GameObject.WorldPosition, GameObject.Front).Degrees <= coneAngle.Degrees / 2)
				{
					ApplyDamage(t.GetComponent<HealthComponent>(), damage * GetDamageModifier(t), t.WorldPosition);
				}
			}
		}

		/// <summary>
		/// Scales direct hits by the bonus multiplier and the attack modifier stack, and passes the
		/// side and origin along. It returns whatever HealthComponent.Damage returns.
		/// </summary>
		protected virtual float ApplyDamage(HealthComponent health, float damage, Vector3? damagePosition = null, HealthComponent.BurnDamage burn = null)
		{
			return health.Damage(damage * DamageBonusMultiplier * AttackModifiers.Value, IsDefensive, this.DamageOrigin, damagePosition, burn);
		}

		/// <summary>
		/// Uses the AttackAlt shake settings and is skipped in headless mode or when the main
		/// camera has no shake component.
		/// </summary>
		protected void AttackCameraShake()
		{
			if (!Scene.Headless)
			{
				var cameraShake = Scene.MainCamera.GetComponent<CameraShakeComponent>();
				if (cameraShake != null)
				{
					var shake = new CameraShakeComponent.CameraShake();
					shake.DirectionalSpeed = AttackAltShakeDirectionalSpeed;
					shake.DirectionalAmplitude = AttackAltShakeDirectionalAmplitude;
					shake.TotalTime = AttackAltShakeTotalTime;
					cameraShake.Shake(shake);
				}
			}
		}

		public void PlayVisualAttack()
		{
			PlayVisualAttackN(0);
		}

		/// <summary>
		/// VFX and SFX are checked independently, so a null or out-of-range entry skips only that
		/// one. The VFX animators run at SpeedHandicap, so a handicap of 0.5 halves their time
		/// scale. Headless mode skips everything, including the event.
		/// </summary>
		public void PlayVisualAttackN(int n)
		{
			if (!Scene.Headless)
			{
				if (AttackNVFX != null && n >= 0 && n < AttackNVFX.Count && AttackNVFX[n] != null)
				{
					CurrentAttackVfx = Scene.Root.AddGameObject(AttackNVFX[n], GameObject.WorldPosition, GameObject.LocalRotation);
					CurrentAttackVfx.AllComponents.OfType<EmbeddedAnimatorComponent>().ForEach(x => x.TimeScale = SpeedHandicap);
				}
				if (AttackNSfx != null && n >= 0 && n < AttackNSfx.Count && !string.IsNullOrEmpty(AttackNSfx[n]))
					VoxManager.PlaySound(AttackNSfx[n]);

				if (DoVisualAttackNEvent != null)
					DoVisualAttackNEvent(n);
			}
		}

		public void PlayVisualAttackAlt()
		{
			if (!Scene.Headless)
			{
				if (AttackAltVfx != null)
				{
					CurrentAttackVfx = Scene.Root.AddGameObject(AttackAltVfx, GameObject.WorldPosition, GameObject.LocalRotation);
					CurrentAttackVfx.AllComponents.OfType<EmbeddedAnimatorComponent>().ForEach(x => x.TimeScale = SpeedHandicap);
				}
				if (!string.IsNullOrEmpty(AttackAltSfx)) VoxManager.PlaySound(AttackAltSfx, GameObject.WorldPosition);
				if (DoVisualAttackAltEvent != null)
					DoVisualAttackAltEvent();
			}
		}

		public void PlayIdle()
		{
			if (!Scene.Headless)
			{
				if (DoIdleEvent != null)
					DoIdleEvent();
			}
		}

		/// <summary>
		/// Works as a reference count: each Wait(true) needs its own Wait(false) before
		/// CanBeCommanded can return true again.
		/// </summary>
		public void Wait(bool wait)
		{
			if (wait)
				availability++;
			else
				availability--;
		}

		public void HintAttackNNext(int n)
		{
			if (HintAttackNEvent != null)
				HintAttackNEvent(n);
		}

		public void HintAttackAltNext()
		{
			if (HintAttackAltEvent != null)
				HintAttackAltEvent();
		}

		/// <summary>
		/// Also requires a positive SpeedModifiers.Value, so a stack that resolves to 0 blocks
		/// commands.
		/// </summary>
		public bool CanBeCommanded
		{
			get
			{
				return availability == 0 && SpeedModifiers.Value > 0;
			}
		}

		public void SetStartPosition(Vector3 pos)
		{
			startPosition = pos;
		}

		public Vector3 GetStartPosition()
		{
			return startPosition;
		}



		/// <summary>
		/// Stays active until DisableShadowDustCriticalHit, which also restores the dust multiplier
		/// to 1.
		/// </summary>
		public void EnableShadowDustCriticalHit(float criticalHitDamageMultiplier)
		{
			IsCriticalHitShadowDustEnable = true;
			CriticalHitWhenCloakedShadowDust = criticalHitDamageMultiplier;
		}

		public void DisableShadowDustCriticalHit()
		{
			IsCriticalHitShadowDustEnable = false;
			CriticalHitWhenCloakedShadowDust = 1;
		}

		/// <summary>
		/// Undoes OnStart. It removes the soldier from whichever tracker list matches the current
		/// IsDefensive, and it nulls objectTracker so later IsDefensive changes skip tracker work.
		/// RemoveForcedTarget also drops the death subscription on a forced target.
		/// </summary>
		public override void OnStop()
		{
			if (health != null)
			{
				health.OnDeathEvent -= OnDeathFinished;
				health.GetHealthBarInfosDel = null;
				health.OnHealthChangeEvent -= OnHealthChange;
			}
			Burning = false;
			var phase = Scene.GetGlobalComponent<PhaseComponent>();
			if(objectTracker != null)
			{
				if (IsDefensive)
				{
					objectTracker.UnregisterDefendingSoldier(GameObject);
				}
				else
				{
					objectTracker.UnregisterAttackingSoldier(GameObject);
				}
			}
			
			if (attackPhase != null)
			{
				attackPhase.OnBattlePhaseChange -= OnBattlePhaseChange;
				attackPhase.OnBattleResult -= OnBattleResult;
			}
			AI.Reset();
			SpeedModifiers.Clear();
			objectTracker = null;

			var skinComponent = GetComponent<SkinComponent>();
			if (skinComponent != null) skinComponent.OnChangeTemplateInstance -= OnChangeSkin;

			RemoveForcedTarget();

			base.OnStop();
		}

		/// <summary>
		/// Deploy phases fire the intro event. Results phases stop the AI and add one to the health
		/// component's TemporaryInvincibilityCount.
		/// </summary>
		void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
		{
			if (newPhase == AttackPhaseComponent.BattlePhase.Deploy || newPhase == AttackPhaseComponent.BattlePhase.DuelDeploy)
			{
				if (DoBattleIntroEvent != null)
					DoBattleIntroEvent();
			}
			else if (newPhase == AttackPhaseComponent.BattlePhase.Results || newPhase == AttackPhaseComponent.BattlePhase.DuelResults)
			{
				AI.Reset();

				if (health != null)
				{
					health.TemporaryInvincibilityCount += 1;
				}
			}   
		}

		/// <summary>
		/// Attackers (IsDefensive false) play victory when Victory is true, and defenders when it
		/// is false.
		/// </summary>
		void OnBattleResult(object sender, AttackPhaseComponent.OnBattleFinishedArgs e)
		{
			if (e.Victory != IsDefensive && DoVictoryEvent != null)
				DoVictoryEvent();
		}

		/// <summary>
		/// Once the soldier stops attacking, clearing CurrentAttackVfx destroys the lingering
		/// attack effect through its setter.
		/// </summary>
		public override void OnUpdate()
		{
			base.OnUpdate();
			if (Scene.Headless) return;

			if (!Attacking && CurrentAttackVfx != null) CurrentAttackVfx = null;
		}

		/// <summary>
		/// A dead soldier counts down the death-damage timer and explodes when the timer reaches
		/// zero. The timer is then pinned at zero, so the soldier is destroyed on the following
		/// tick. With no pending timer it is destroyed on the next tick.
		/// </summary>
		public override void OnConstantUpdate()
		{
			if (isDead)
			{
				if (deathDamageTimer > ConstantTime.Zero)
				{
					deathDamageTimer -= Scene.ConstantDeltaTime;
					if (deathDamageTimer <= ConstantTime.Zero)
					{
						deathDamageTimer = ConstantTime.Zero;
						// Damages everything tracked within the radius, on both sides, with the
						// death damage falloff ratio.
						objectTracker.GetAll(TrackedObject.All, GameObject.WorldPosition, DeathDamageRadius).ToList().ExplosionDamage(GameObject.WorldPosition, DeathDamage, DeathDamageRadius, DeathDamageRatioAtRadius, IsDefensive, this.DamageOrigin);
					}
				}
				else
				{
					GameObject.Destroy();
				}
			}
			else
			{
				// Re-issues the forced attack whenever the AI's target differs from it and the
				// soldier is commandable. A hero also takes a Wait, which keeps CanBeCommanded
				// false until RemoveForcedTarget releases it.
				if (ForcedAttackTarget != null && (AI.CurrentTarget == null || AI.CurrentTarget.GameObject != ForcedAttackTarget) && CanBeCommanded)
				{
					AttackTarget(ForcedAttackTarget, true, true);

					if (GetComponent<HeroComponent>() != null)
					{
						Wait(true);
					}
				}

				// The cloak returns only for soldiers with HasCloak, and only after Recloak has
				// armed a non-negative timer.
				if (HasCloak && RecloakTimer >= ConstantTime.Zero)
				{
					RecloakTimer -= Scene.ConstantDeltaTime;
					if (RecloakTimer < ConstantTime.Zero)
						IsCloaked = true;
				}

				SpeedModifiers.Update(Scene.ConstantDeltaTime);
				// For example, modifiers at 0.8 on water with the default 0.5 handicap give 0.4.
				SpeedHandicap = SpeedModifiers.Value * (gamePathfinder.IsWater(GameObject.WorldPosition) ? WaterSpeedHandicap : 1f);

				AttackModifiers.Update(Scene.ConstantDeltaTime);

				// The cooldown drains in proportion to speed, so a soldier whose handicap is 0
				// never gets its cooldown back.
				AttackCooldown -= Scene.ConstantDeltaTime * SpeedHandicap;
				AI.Update(Scene.ConstantDeltaTime);
			}
		}

		[ScriptableAttribute]
		public void GoTo(Vector3 destination, bool force = false)
		{
			if (force && ForcedAttackTarget != null)
			{
				RemoveForcedTarget();
			}

			if (ForcedAttackTarget == null)
			{
				AI.Reset();
				AI.GoToOrder(new AttackTarget(destination));
			}
		}

		/// <summary>
		/// Refused when a forced target already exists or this is a HealerComponent. obj must have
		/// a HealthComponent, whose death event clears the lock automatically.
		/// </summary>
		public bool ForceAttackTarget(GameObject obj, Template forcedAttackVFX)
		{
			if (ForcedAttackTarget == null && (this as HealerComponent) == null)
			{
				ForcedAttackTarget = obj;

				var healthComponent = obj.GetComponent<HealthComponent>();

				healthComponent.OnDeathEvent += ForcedTarget_OnDeathEvent;

				if (!Scene.Headless && forcedAttackVFX != null)
				{
					forcedTargetVFX = GameObject.AddGameObject(forcedAttackVFX);
				}
				return true;
			}

			return false;
		}

		private void ForcedTarget_OnDeathEvent(object sender, HealthComponent.DeathEventArgs args)
		{
			RemoveForcedTarget();
		}

		/// <summary>
		/// A hero's Wait(false) runs only if the AI is still on the forced target. The marker VFX
		/// plays its end sequence when it has an end trigger, and is destroyed immediately
		/// otherwise.
		/// </summary>
		void RemoveForcedTarget()
		{
			if (ForcedAttackTarget == null) return;

			if (GetComponent<HeroComponent>() != null && AI.CurrentTarget != null && AI.CurrentTarget.GameObject == ForcedAttackTarget)
			{
				Wait(false);
			}

			if (forcedTargetVFX != null)
			{
				var trigger = forcedTargetVFX.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
				if (trigger != null) trigger.TriggerEnd();
				else forcedTargetVFX.Destroy();
				forcedTargetVFX = null;
			}

			ForcedAttackTarget.GetComponent<HealthComponent>().OnDeathEvent -= ForcedTarget_OnDeathEvent;

			ForcedAttackTarget = null;
		}

		[ScriptableAttribute]
		public void AttackTarget(GameObject t, bool heroControl = false, bool force = false)
		{
			if (force && ForcedAttackTarget != null && t != ForcedAttackTarget)
			{
				RemoveForcedTarget();
			}

			if (ForcedAttackTarget == null || force)
			{
				AttackTargetImpl(t, heroControl);
			}
		}

		/// <summary>
		/// Clears the AI before issuing the attack order so earlier actions do not linger.
		/// </summary>
		protected virtual void AttackTargetImpl(GameObject t, bool heroControl = false)
		{
			AI.Reset();
			(AI as SoldierAi).AttackOrder(new AttackTarget(t), heroControl);
		}

		public virtual void PatrolTo(Vector3 destination)
		{
			AI.Reset();
			(AI as SoldierAi).PatrolTo(new AttackTarget(destination));
		}

		public virtual void WaitFor(ConstantTime duration)
		{
			AI.WaitFor(duration);
		}

		/// <summary>
		/// AI.Block runs only when the state goes from unblocked to blocked. Repeated Block(true)
		/// calls and unblocking do not notify the AI.
		/// </summary>
		public void Block(bool block)
		{
			bool wasBlocked = IsBlocked;
			IsBlocked = block;
			if (!wasBlocked && IsBlocked) AI.Block();
		}

		private bool canUseSpecialAttack = true;

		[DoNotSerializeAttribute]
		public bool CanUseSpecialAttack
		{
			get
			{
				return canUseSpecialAttack;
			}
			// Setting false asks every special-attack action on the AI stack to end. Setting true
			// restarts nothing.
			set
			{
				canUseSpecialAttack = value;
				if (canUseSpecialAttack == false)
				{
					AI.Stack.Stack.Where(x => x.Action is ISpecialAttackAction).ForEach(x => (x.Action as ISpecialAttackAction).TryToEndSpecialAttack());
				}
			}
		}

		ConstantTime deathDamageTimer;
		float _CriticalHitDamageMultiplier;

		public bool IsBlocked { get; private set; }

		public void ResetAction()
		{
			AI.ResetAction();
		}

		/// <summary>
		/// Marks the soldier dead so OnConstantUpdate stops updating the AI. With DeathDamage set,
		/// the explosion is delayed by DeathDamageTimer seconds with a minimum of 0.1, so a timer
		/// of 0 becomes 0.1.
		/// </summary>
		public void OnDeathFinished(object sender, HealthComponent.DeathEventArgs args)
		{
			Burning = false;
			AI.Reset();
			isDead = true;
			if (!Scene.Headless)
			{
				if (VisualObjectOverride != null) VisualObjectOverride.Enabled = false;
				if (!string.IsNullOrEmpty(DeathSFX)) VoxManager.PlaySound(DeathSFX, GameObject.WorldPosition);
				if (!string.IsNullOrEmpty(DeathSFX_VO)) VoxManager.PlaySound(DeathSFX_VO, GameObject.WorldPosition);
				if (DeathVFX != null)
				{
					Scene.Root.AddGameObject(DeathVFX, GameObject.WorldPosition);
				}
			}
			if (DeathDamage > 0)
			{
				deathDamageTimer = ConstantTime.FromSeconds(GameMath.Max(DeathDamageTimer, 0.1f));
			}
		}

		/// <summary>
		/// Installed as the health component's callback in OnStart. It reports the visual
		/// override's position when one is set, and it needs the IdComponent.
		/// </summary>
		public void GetHealthBarInfos(out Vector3 pos, out int componentId)
		{
			pos = VisualObjectOverride != null ? VisualObjectOverride.WorldPosition : GameObject.WorldPosition;
			componentId = id.ComponentId;
		}

		/// <summary>
		/// Only deployed soldiers retreat. The destination is startPosition plus a random offset of
		/// up to half of FormationOffset on each axis, so an offset of (10, 4) spreads ±5 sideways
		/// and ±2 front to back.
		/// </summary>
		public void Retreat()
		{
			if (Deployed)
			{
				Vector3 retreatingTo = startPosition + (FormationOffset.X * ((float)Scene.Commander.Random.NextDouble() - 0.5f) * Vector3.Right) + (FormationOffset.Y * ((float)Scene.Commander.Random.NextDouble() - 0.5f) * Vector3.Front);
				AI.RetreatTo(new AttackTarget(retreatingTo));
			}
		}

		/// <summary>
		/// Frost and DefenseWaterPet also add the tar overlay. The callback passed to the modifier
		/// stack fades that overlay out again.
		/// </summary>
		public virtual void SlowDown(SpeedModifier type, float speed, ConstantTime? duration)
		{
			if ((type == SpeedModifier.Frost || type == SpeedModifier.DefenseWaterPet) && overlayHandler != null) overlayHandler.AddOverlay(tarOverlay);
			SpeedModifiers.AddModifier(type, speed, duration, () =>
			{
				if ((type == SpeedModifier.Frost || type == SpeedModifier.DefenseWaterPet) && overlayHandler != null) overlayHandler.FadeOutOverlay(tarOverlay);
			});
		}

		public void EndSlowDown(SpeedModifier type, float speed)
		{
			SpeedModifiers.RemoveModifier(type, speed);
		}

		/// <summary>
		/// Adds a zero-speed Frost modifier without the tar overlay that SlowDown adds. The color
		/// table lasts for the same duration.
		/// </summary>
		public void Freeze(float duration, IColorTable freezeColorTable = null)
		{
			SpeedModifiers.AddModifier(SpeedModifier.Frost, 0, ConstantTime.FromSeconds(duration));
			if (freezeColorTable != null && colorTableHandler != null)
			{
				colorTableHandler.PushColorTable(freezeColorTable, Time.FromSeconds(duration), ColorTableHandlerComponent.TransitionType.Smooth);
			}
		}

		/// <summary>
		/// Has no duration, so it lasts until ScriptedUnfreeze removes the matching
		/// (ScriptedFreeze, 0) modifier.
		/// </summary>
		public void ScriptedFreeze()
		{
			SpeedModifiers.AddModifier(SpeedModifier.ScriptedFreeze, 0, null);
		}

		public void ScriptedUnfreeze()
		{
			SpeedModifiers.RemoveModifier(SpeedModifier.ScriptedFreeze, 0);
		}

		public void StartUnlimitedSpeedModification(SpeedModifier type, float speed)
		{
			SpeedModifiers.AddModifier(type, speed, null);
		}

		public void EndUnlimitedSpeedModification(SpeedModifier type, float speed)
		{
			SpeedModifiers.RemoveModifier(type, speed);
		}

		bool _burning;

		/// <summary>
		/// Write-only flag that ignores repeated values. The burn VFX is attached to the visual
		/// override or to the soldier and created at most once; setting false destroys it, as
		/// happens on death and on stop.
		/// </summary>
		public bool Burning
		{
			set
			{
				if (value == _burning)
					return;
				if (value)
				{
					if (!Scene.Headless && BurningVfx != null && burningVfxObject == null)
						burningVfxObject = (VisualObjectOverride ?? GameObject).AddGameObject(BurningVfx, GameObject.WorldPosition);
				}
				else
				{
					if (burningVfxObject != null)
					{
						burningVfxObject.Destroy();
						burningVfxObject = null;
					}
				}
				_burning = value;
			}
		}
		
		public void SpeedUp(float speed, ConstantTime? duration, SpeedModifier speedModifier = SpeedModifier.Haste)
		{
			SpeedModifiers.AddModifier(speedModifier, speed, duration);
		}

		public void EndSpeedUp(SpeedModifier type, float speed)
		{
			SpeedModifiers.RemoveModifier(type, speed);
		}
		public virtual bool CanBeKnockbacked
		{
			get { return true; }
		}

		/// <summary>
		/// Moves both the transform and the pathfinding agent so they stay in sync; it requires a
		/// PathfindingAgentComponent.
		/// </summary>
		public virtual void Knockback(Vector3 knockBackPosition)
		{
			GameObject.WorldPosition = knockBackPosition;
			GetComponent<PathfindingAgentComponent>().SetPosition(knockBackPosition);
		}

		/// <summary>
		/// Takes effect only with HasCloak, and any later IsCloaked assignment cancels it.
		/// </summary>
		public void Recloak(ConstantTime delay)
		{
			RecloakTimer = delay;
		}

		GameObject burningVfxObject;
		
		/// <summary>
		/// Every decrease in health adds a blink; heals do nothing.
		/// </summary>
		public void OnHealthChange(object sender, HealthComponent.HealthChangedEventArgs args)
		{
			if (args.NewHealth < args.PreviousHealth)
			{
				if (overlayHandler != null)
				{
					hitOverlay.AddBlink();
					overlayHandler.AddOverlay(hitOverlay);
				}
			}
		}

		public void OnDestinationReached()
		{
			if (DestinationReached != null)
				DestinationReached(this, System.EventArgs.Empty);
		}

		[ScriptableAttribute]
		public event EventHandler DestinationReached;

		public void OnTargetReached(AttackTarget target)
		{
			if (TargetReached != null)
				TargetReached(this, target.GameObject);
		}

		[ScriptableAttribute]
		public event EventHandler<GameObject> TargetReached;

		/// <summary>
		/// Structure types other than wood, stone and iron get no hit mark.
		/// </summary>
		protected Template GetHitMark(BuildingComponent.StructureType material)
		{
			if (material == BuildingComponent.StructureType.Wood) return HitMarkWood;
			else if (material == BuildingComponent.StructureType.Stone) return HitMarkStone;
			else if (material == BuildingComponent.StructureType.Iron) return HitMarkIron;
			return null;
		}
		
		/// <summary>
		/// In a PVP duel seen from the defending client the colors flip, so defenders use the
		/// player table. Otherwise defenders use the enemy table only during the Attack phase.
		/// </summary>
		protected void UpdateColor()
		{
			var colorTable = colorTableHandler ?? GetComponent<ColorTableHandlerComponent>();
			var phase = Scene.GetGlobalComponent<PhaseComponent>();
			bool isAttack = phase != null && phase.CurrentPhase == PhaseComponent.Phase.Attack;
			if (colorTable != null)
			{
				if (attackPhase != null && attackPhase.IsPVPDuel && Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending)
				{
					colorTable.DefaultColorTable = _isDefensive ? ColorTablePlayer : ColorTableEnemy;
				}
				else
				{
					colorTable.DefaultColorTable = _isDefensive && isAttack ? ColorTableEnemy : ColorTablePlayer;
				}
			}
		}

		/// <summary>
		/// Sets isDead without running OnDeathFinished, so no death effects or explosion are set
		/// up. OnConstantUpdate destroys the object unless a death-damage timer is already pending.
		/// </summary>
		public void TagForDestruction()
		{
			isDead = true;
		}

		/// <summary>
		/// Do shit here if the unit is controlled.
		/// </summary>
		public virtual void StartControl()
		{

		}

		/// <summary>
		/// Do shit here if the unit is released.
		/// </summary>
		public virtual void StopControl()
		{

		}

		/// <summary>
		/// Skins must have an entry at the SkinComponent's CurrentLevel, or at index 0 when there
		/// is no SkinComponent.
		/// </summary>
		public string GetIcon()
		{
			SkinComponent skinComponent = GetComponent<SkinComponent>();
			if (skinComponent != null)
			{
				int currentSkin = skinComponent.CurrentLevel;
				return Skins[currentSkin].UnitIconOn;
			}
			else
			{
				return Skins[0].UnitIconOn;
			}
		}

		/// <summary>
		/// Refreshes the cached handlers after the SkinComponent's template instance changes, so
		/// overlays, colors and VFX overrides come from the current components.
		/// </summary>
		protected virtual void OnChangeSkin(object sender, EventArgs e)
		{
			colorTableHandler = GameObject.AllComponents.OfType<ColorTableHandlerComponent>().FirstOrDefault();
			overlayHandler = GameObject.AllComponents.OfType<ColorOverlayHandlerComponent>().FirstOrDefault();
			vfxOverride = GameObject.AllComponents.OfType<SoldierVFXOverrideComponent>().FirstOrDefault();
		}

		protected void IsDefensiveChanged(bool newValue)
		{
			if (OnChangedIsDefensive != null)
				OnChangedIsDefensive(this, newValue);
		}

		/// <summary>
		/// Factory hooks that the AI uses to build actions; subclasses override them to supply
		/// their own.
		/// </summary>
		public virtual IAction GetAttackAction(AttackTarget target, SoldierAi ai)
		{
			return new Attack(target, ai);
		}

		public virtual IAction GetDestroyObstacleAction(AttackTarget target, SoldierAi ai)
		{
			return new DestroyObstacle(target, ai);
		}

		/// <summary>
		/// Builds a Seek action that honours this soldier's CanTargetFlyingUnits setting.
		/// </summary>
		public virtual IAction GetStartDeployedAction()
		{
			return new Seek(AI as SoldierAi, CanTargetFlyingUnits);
		}
		GameObject IWaiter.GameObject
		{
			get { return GameObject; }
		}

		/// <summary>
		/// Type of PrimaryOrdering.
		/// </summary>
		public enum FormationOrdering
		{
			SideBySide,
			FrontToBack,
		}
	}
}
