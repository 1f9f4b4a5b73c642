using System.ComponentModel;
using System.Linq;
using Game.Ai;
using Game.Ai.Action;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Troops/Pet Attack Wind Dragon", false)]
    [KeepInHeadlessMode(true)]
    class PetAttackWindDragonComponent : AttackPetComponent, ITornadoAttacker
    {
        private WindTornadoComponent currentTornado;

        #region Basic Tornado Parameters
        /// <summary>
        ///  The radius of the tornado
        /// </summary>
        public float TornadoRadius { get; set; }

        /// <summary>
        /// How long the tornado lasts
        /// </summary>
        public float TornadoDuration { get; set; }

        /// <summary>
        /// The delay between two damage instances dealt by the same tornado
        /// to the same target
        /// </summary>
        public float DamageInterval { get; set; }
        #endregion

        #region GaleProtection Parameters
        /// <summary>
        /// The origin of the protection gale 
        /// </summary>
        public DamageOrigin GaleProtectionOrigin { get; set; }

        /// <summary>
        /// The percentage of reducing the damage received from Tornado | Gale Protection Origin
        /// </summary>
        public float GaleProtectionPercentage { get; set; }

        /// <summary>
        /// The effect played on the wind dragon and all the troops when the protection gale is active
        /// </summary>
        [PrePoolAttack(2, 2)]
        public Template GaleVFX { get; set; }
        #endregion

        #region Tornado Gale Protection
        /// <summary>
        /// The radius of the area where the protection gale is applied
        /// </summary>
        public float TornadoGaleProtectionRadius { get; set; }

        /// <summary>
        /// The duration of the protection gale from one tornado
        /// </summary>
        public float TornadoGaleProtectionDuration { get; set; }

        /// <summary>
        /// The percentage of reducing the damage received from Tornado | Gale Protection Origin
        /// </summary>
        public float TornadoGaleProtectionPercentage { get; set; }
        #endregion

        /// <summary>
        /// The tornado object that is created when the wind dragon opens its wings
        /// </summary>
        [PrePoolAttack(2, 2)]
        public Template WindTornadoTemplate { get; set; }

        /// <summary>
        /// Parameter of interest for this pet 
        /// </summary>
        [DisplayableParameter("WindDragonPassiveStrength")]
        public int GaleProtectionInfo { get; set; }


        public PetAttackWindDragonComponent()
        {
            // The default protection covers damage from tower troops and shock towers; the flags
            // are combined, so one modifier applies to both.
            GaleProtectionOrigin  = DamageOrigin.TowerTroop | DamageOrigin.ShockTower;
        }

        public override void OnPostStart()
        {
            base.OnPostStart();
            if (Master != null)
            {
                // The pet and its master receive the same reduction. This happens only when the
                // pet has a master.
                this.health.DamageOriginModifiers.AddModifier(GaleProtectionOrigin, GaleProtectionPercentage);
                this.Master.GetComponent<HealthComponent>().DamageOriginModifiers.AddModifier(GaleProtectionOrigin, GaleProtectionPercentage);
                // The gale effect is shown only outside headless mode and only when a template is
                // set.
                if (!Scene.Headless && GaleVFX != null)
                {
                    this.GetComponent<VfxHandlerComponent>().Add(GaleVFX);
                    this.Master.GetComponent<VfxHandlerComponent>().Add(GaleVFX);
                }
            }
            
            
        }

        public override void OnStop()
        {
            base.OnStop();
            if (Master != null)
            {
                // The modifier is removed with the same origin and percentage that were used to
                // add it. If either property changes while the pet is active, removal will not
                // match the added modifier.
                this.health.DamageOriginModifiers.RemoveModifier(GaleProtectionOrigin, GaleProtectionPercentage);
                this.Master.GetComponent<HealthComponent>().DamageOriginModifiers.RemoveModifier(GaleProtectionOrigin, GaleProtectionPercentage);
                if (!Scene.Headless && GaleVFX != null)
                {
                    this.GetComponent<VfxHandlerComponent>().Remove(GaleVFX);
                    this.Master.GetComponent<VfxHandlerComponent>().Remove(GaleVFX);
                }
            }
        }

        #region Tornado Delegates
        public override IAction GetAttackAction(AttackTarget target, SoldierAi ai)
        {
            // Ordinary attacks and obstacle clearing use the same tornado action; the flag tells
            // the action which of the two it is doing.
            return new TornadoAttack(target, ai, false);
        }

        public override IAction GetDestroyObstacleAction(AttackTarget target, SoldierAi ai)
        {
            return new TornadoAttack(target, ai, true);
        }

        public void StartTornado(AttackTarget target)
        {
            if (this.WindTornadoTemplate != null)
            {
                // All tornado settings are copied from the pet before FinishCreate, so the tornado
                // starts with this pet's values; later changes to the pet do not reach an existing
                // tornado.
                this.currentTornado = this.Scene.Root.AddGameObject(this.WindTornadoTemplate, target.Position).GetComponent<WindTornadoComponent>();
                this.currentTornado.TornadoRadius = this.TornadoRadius;
                this.currentTornado.TornadoDuration = this.TornadoDuration;
                this.currentTornado.TornadoDamage = this.Damage;
                this.currentTornado.TornadoDamageInterval = this.DamageInterval;
                this.currentTornado.TornadoGaleProtectionOrigin = this.GaleProtectionOrigin;
                this.currentTornado.TornadoGaleProtectionRadius = this.TornadoGaleProtectionRadius;
                this.currentTornado.TornadoGaleProtectionDuration = this.TornadoGaleProtectionDuration;
                this.currentTornado.TornadoGaleProtectionPercentage = this.TornadoGaleProtectionPercentage;
                currentTornado.IsDefensive = IsDefensive;
                currentTornado.DamageOrigin = DamageOrigin;
                currentTornado.PetCaster = this;
                currentTornado.NormalGaleVFX = GaleVFX;
                this.currentTornado.GameObject.FinishCreate();
            }
        }

        public void UpdateTornado(AttackTarget target)
        {
            if (this.currentTornado != null)
            {
                // The tornado follows a target only while it is alive, but its timer is reset on
                // every update, so it stays active at the last position while the attack
                // continues.
                if (target.IsAlive)
                {
                    this.currentTornado.UpdatePosition(target.Position);
                }
                this.currentTornado.ResetTornadoTimer();
            }
        }

        public void ReleaseTornado()
        {
            // Releasing only drops the reference; the tornado object keeps running and ends on its
            // own timer.
            this.currentTornado = null;
        }
        #endregion
    }
}
