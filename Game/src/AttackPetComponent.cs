/*
 * Makes a pet soldier follow, pace and mirror the orders of a hero. Outside the Build phase,
 * OnStart picks an active hero whose IsDefensive matches the pet's and stores its GameObject as
 * the master. It then subscribes to that hero's death, and OnPostStart registers the pet with it.
 * In the Build phase the pet instead scales itself with the first active den's wiggle. Each
 * constant update derives a speed override from the master's speed, and a non-defensive pet's
 * PetAi receives move and attack orders from an offensive hero's AI; OnStop and the hero's death
 * remove these subscriptions.
 */
using System;
using System.Linq;
using Ixtarex.Engine;
using Game.Ai;
using Ixtarex.Sequences;
using Component = Ixtarex.Engine.Component;

namespace Game {
    [Component("Game Specific/Troops/Attack Pet")]
    [KeepInHeadlessMode(true)]
    class AttackPetComponent : SoldierComponent {

        public enum PetCategory {
            Earth,
            Fire,
            Water,
            Wind,
            Dark,
            Light
        }

        private float speed;

        /// <summary>
        /// A value of -1 means no override. The Speed getter uses the override only when it is
        /// positive, so zero also falls back to the stored speed.
        /// </summary>
        private float speedOverride = -1f;
        private GameObject heroGO;
        /// <summary>
        /// Holds a hero move order that was postponed because the pet was attacking. It runs once
        /// the pet is outside leash range, and a hero attack order discards it.
        /// </summary>
        private Action delayedGoTo = null;

        private Vector3 baseWiggleScale;

        public PetCategory Category { get; set; }

        /// <summary>
        /// The setter writes only the base speed, so while a master exists the override set in
        /// OnConstantUpdate takes precedence on reads.
        /// </summary>
        public override float Speed {
            get {
                if(speedOverride > 0f) {
                    return speedOverride;
                } else {
                    return speed;
                }
            }
            set {
                speed = value;
            }
        }

        // Handles sprint mechanic
        public float SprintSpeedPercentage { get; set; }
        public float SlowSpeedPercentage { get; set; }
        public float LeashRange { get; set; }
        public bool StaticDefense { get; set; }

        public override bool IsDefensive {
            get {
                return base.IsDefensive;
            }
            // With StaticDefense the base setter is bypassed. The field is set directly, the
            // action is reset if an AI exists, the colour is updated unless headless, and the
            // change event is raised.
            set {
                if(!StaticDefense) {
                    base.IsDefensive = value;
                } else {
                    this._isDefensive = value;
                    if(AI != null) {
                        ResetAction();
                    }
                    if(!Scene.Headless) {
                        UpdateColor();
                    }
                    IsDefensiveChanged(this._isDefensive);
                }
            }
        }

        public float MasterOffset { get; set; }

        public AttackPetComponent() {
            // Compared as a squared distance, so the default 5 gives a threshold of 25.
            LeashRange = 5f;
        }

        public override void OnStart() {
            if(Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build) {
                // Only the first match is taken. If none exists, heroGO stays null and the pet has
                // no master.
                HeroComponent hero = Scene.EnumerateActiveComponents<HeroComponent>().FirstOrDefault(x => x.GetComponent<SoldierComponent>().IsDefensive == IsDefensive);
                if(hero != null) {
                    heroGO = hero.GameObject;
                    hero.GetComponent<HealthComponent>().OnDeathEvent += AttackPetComponent_OnHeroDeathEvent;
                }                
            } else {
                AttackPetDenComponent den = Scene.EnumerateActiveComponents<AttackPetDenComponent>().FirstOrDefault();
                if(den != null) {
                    var wiggler = den.GetComponent<PrototypeWiggle>();
                    if(wiggler != null) {
                        wiggler.OnWiggle += wiggler_OnWiggle;
                    }
                    // The scale is captured once so each wiggle multiplies from it instead of
                    // compounding.
                    baseWiggleScale = GameObject.LocalScale;
                }
            }
            base.OnStart();
        }

        public override void OnPostStart() {
            base.OnPostStart();
            if(Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build) {
                if(heroGO != null) {
                    // This runs after base.OnPostStart and only when OnStart found a hero.
                    heroGO.GetComponent<HeroComponent>().RegisterPet(this);
                }
            }
        }
 
        public Ixtarex.Engine.GameObject Master {
            get {
                return heroGO;
            }
        }

        public Vector3 DesiredPosition {
            get {
                if(heroGO != null && !heroGO.IsDisposed()) {
                    // For example, MasterOffset 2 puts the target two units along the hero's
                    // Front. A negative offset places it behind the hero.
                    return heroGO.WorldPosition + MasterOffset * heroGO.Front;
                } else {
                    return GameObject.WorldPosition;
                }
            }
        }

        public override void OnConstantUpdate() {
            base.OnConstantUpdate();
            if(heroGO != null && !heroGO.IsDisposed() && !GameObject.IsDisposed()) {
                var heroSoldier = heroGO.GetComponent<SoldierComponent>();
                // This measures the angle between the hero's facing and the vector from the
                // desired point to the pet.
                Angle costsidedAngle = Vector3.AngleBetween(heroGO.Front, GameObject.WorldPosition - DesiredPosition);
                // True when the pet sits past the desired point along the hero's facing, within
                // 50°. The pet is then slowed.
                bool behind = costsidedAngle.Radians < Angle.FromDegrees(50).Radians;
                // True when the pet trails the desired point, beyond 130°. The pet may then
                // sprint.
                bool infront = costsidedAngle.Radians > Angle.FromDegrees(130).Radians;
                // Both units must be moving, and the pet must face within 90° of the hero.
                bool sameActionMove = this.AI.CurrentAction == ActionType.Move && heroSoldier.AI.CurrentAction == ActionType.Move && Vector3.AngleBetween(GameObject.Front, heroGO.Front).Radians < Angle.FromDegrees(90).Radians;
                if(behind) {
                    if(sameActionMove) {
                        // For example, hero speed 4 with SlowSpeedPercentage 0.5 gives 2.
                        speedOverride = heroSoldier.Speed * SlowSpeedPercentage;
                    } else {
                        speedOverride = heroSoldier.Speed;
                    }
                } else if(infront) {
                    if(sameActionMove) {
                        // For example, hero speed 4 with SprintSpeedPercentage 1.5 gives 6. Any
                        // other case simply matches the hero's speed.
                        speedOverride = heroSoldier.Speed * SprintSpeedPercentage;
                    } else {
                        speedOverride = heroSoldier.Speed;
                    }
                } else {
                    speedOverride = heroSoldier.Speed;
                }

                // Master is heroGO, so with the default leash the stored move fires once the
                // squared distance exceeds 25.
                if(delayedGoTo != null && GameObject.WorldPosition.DistanceSq(Master.WorldPosition) > LeashRange * LeashRange) {
                    delayedGoTo();
                    delayedGoTo = null;
                }
            } else {
                // Without a live master or pet, the override is cleared so Speed returns the
                // stored value.
                speedOverride = -1f;
            }
        }

        public override void OnStop() {
            base.OnStop();
            // Unsubscribes from the hero's death and AI events, then drops the master. The den
            // unsubscription looks up whichever den is active now.
            if(heroGO != null) {
                heroGO.GetComponent<HealthComponent>().OnDeathEvent -= AttackPetComponent_OnHeroDeathEvent;
                SoldierComponent heroSoldier = heroGO.GetComponent<SoldierComponent>();
                SoldierAi heroSoldierAi = heroSoldier.AI as SoldierAi;
                heroSoldierAi.OnGoTo -= Hero_OnGoTo;
                heroSoldierAi.OnAttackTarget -= Hero_OnAttackTarget;
                heroGO = null;
            }
            var den = Scene.EnumerateActiveComponents<AttackPetDenComponent>().FirstOrDefault();
            if(den != null) {
                var wiggler = den.GetComponent<PrototypeWiggle>();
                if(wiggler != null) {
                    wiggler.OnWiggle -= wiggler_OnWiggle;
                }
            }
        }

        void wiggler_OnWiggle(object sender, PrototypeWiggle.WiggleEventArgs e) {
            // For example, a base scale of 1 and e.Scale 1.1 give 1.1 on every axis.
            GameObject.LocalScale = baseWiggleScale * e.Scale;
        }

        protected override void RegisterSoldier() {
            // Only defensive pets, or pets that found a master, are registered.
            if(IsDefensive || (heroGO != null)) {
               base.RegisterSoldier();
            }
        }

        void AttackPetComponent_OnHeroDeathEvent(object sender, HealthComponent.DeathEventArgs e) {
            // The pet dies on any death event it receives. Cleanup happens only when the dead
            // object is the stored master.
            GetComponent<HealthComponent>().Kill();
            if(e.DeadGo == heroGO) {
                heroGO.GetComponent<HealthComponent>().OnDeathEvent -= AttackPetComponent_OnHeroDeathEvent;
                SoldierComponent heroSoldier = heroGO.GetComponent<SoldierComponent>();
                SoldierAi heroSoldierAi = heroSoldier.AI as SoldierAi;
                heroSoldierAi.OnGoTo -= Hero_OnGoTo;
                heroSoldierAi.OnAttackTarget -= Hero_OnAttackTarget;
                heroGO = null;
            }
        }

        protected override void CreateAi() {
            // Defensive pets keep the base AI. The others get a PetAi, which SetupAi then wires to
            // the hero.
            if(IsDefensive) {
                base.CreateAi();
            } else {
                this.AI = new Game.Ai.PetAi(this);
            }
        }

        protected override void SetupAi() {
            if(AI is Game.Ai.PetAi) {
                // Subscribes to the first non-defensive hero, chosen independently of heroGO.
                HeroComponent hero = Scene.EnumerateActiveComponents<HeroComponent>().FirstOrDefault(x => !x.GetComponent<SoldierComponent>().IsDefensive);
                if(hero != null) {
                    var heroSoldier = hero.GetComponent<SoldierComponent>();
                    var heroSoldierAi = heroSoldier.AI as SoldierAi;
                    heroSoldierAi.OnGoTo += Hero_OnGoTo;
                    heroSoldierAi.OnAttackTarget += Hero_OnAttackTarget;
                }
            }
        }

        void Hero_OnGoTo(object sender, SoldierAi.GoToArgs e) {
            if(Deployed) {
                // The order is wrapped in a closure so it can be replayed later. It runs at once
                // unless the pet is attacking, in which case OnConstantUpdate fires it past the
                // leash.
                delayedGoTo = () => {
                    AI.Reset();
                    AI.IsControlledByUser = e.IsControlledByUser;
                    ((PetAi)AI).GoTo(new AttackTarget(e.Position));
                };
                if(AI.CurrentAction != ActionType.Attack) {
                    delayedGoTo();
                    delayedGoTo = null;
                }
            }
        }
        
        void Hero_OnAttackTarget(object sender, SoldierAi.AttackTargetArgs args) {
            // Obstacle attacks are followed even when the pet is not deployed. Only primary
            // targets reset the AI and copy the user-control flag, and any pending move is
            // dropped.
            if((Deployed && (args.PrimaryTarget)) || (args.IsAttackingAnObstacle)) {
                if(args.PrimaryTarget) {
                    AI.Reset();
                    AI.IsControlledByUser = args.IsControlledByUser;
                }
                ((PetAi)AI).Attack(new AttackTarget(args.Target), false, args.HeroControl, args.IsAttackingAnObstacle);
                delayedGoTo = null;
            }
        }

        public override DamageOrigin DamageOrigin {
            get {
                // PetDen applies only when the pet is both defensive and a static defense.
                return IsDefensive && StaticDefense ? DamageOrigin.PetDen : DamageOrigin.Pet;
            }
        }
    }
}
