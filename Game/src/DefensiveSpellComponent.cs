using Ixtarex.Engine;
using System;
using System.Linq;

namespace Game
{
    /// <summary>
    /// A spell that counters incoming attacks.
    /// </summary>
    [Component("", true)]
    [KeepInHeadlessMode]
    abstract class DefensiveSpellComponent : SpellComponent
    {
        /// <summary>
        /// Determines how the spell will be shown to the attacker.
        /// Specific can make the attacker attack a building instead, but might not make him retreat.
        /// Generic must be used if some attacker might not be informed (eg. a drone can't be warned by ground defenses).
        /// </summary>
        public enum AttackerFeedbackType
        {
            Specific,
            Generic,
            None,
        }

        /// <summary>
        /// The <see cref="AttackerFeedbackType"/> of the spell.
        /// </summary>
        public AttackerFeedbackType FeedbackType { get; set; }

        /// <summary>
        /// The feedback spawned for each specific attacker that attacks this defender.
        /// </summary>
        public Template SpecificFeedbackVFX { get; set; }

        /// <summary>
        /// The feedback spawned for each generic.
        /// </summary>
        public Template GenericFeedbackVFX { get; set; }

        /// <summary>
        /// An optional feedback spawned directly at the position of the defense.
        /// </summary>
        public Template IdleDefenderFeedbackVFX { get; set; }
        public GameObject IdleLoadingFeedbackVFX = null;


        /// <summary>
        /// If true, when done loading, the "IdleDefenderFeedbackVFX" GameObject 
        /// created by LoadingDefenseComponent will not be disposed at OnStop().
        /// </summary>
        public bool KeepIdleDefenderFeedbackVFX { get; set; }

        /// <summary>
        /// The VFX spawned when this defensive spell goes into battle phase.
        /// </summary>
        [PrePoolAttack(1, 1)]
        public Template TriggerPreview { get; set; }

        /// <summary>
        /// The feedback spawned for this defense.
        /// </summary>
        protected GameObject feedbackVFX, idleFeedbackVFX;

        /// <summary>
        /// A function to compute the cost of the pathfinding based on the state of the target location.
        /// </summary>
        public static Func<int, int> ValidPositionCostFunc = (z) =>
        {
            if (z == 1
            || z == 512
            || z == 8192)

                return -1;

            return 0;
        };

        /// <summary>
        /// <para>True if the spell should stay activated when starting the battle phase.</para>
        /// <para>All defensive buildings are defensive spells as well and they are level spells.</para>
        /// </summary>
        public bool SurvivePhase { get; set; }

        public virtual void ScaleTriggerPreview(GameObject preview)
        {
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            PoolHelper.PrePool(this);
        }

        public override void OnStart()
        {
            base.OnStart();

            // This subscription is removed in OnStop, so a stopped spell no longer reacts to phase
            // changes.
            GameplaySceneExtentions.GetGameplay(Scene).
                GetComponent<AttackPhaseComponent>().OnBattlePhaseChange += OnBattlePhaseChange;
            var cachedFeedback = FeedbackType;

            // The host always gets the specific feedback, whatever FeedbackType is set to. Only
            // the host spawns the idle defender effect.
            if (Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Normal)
            {
                cachedFeedback = AttackerFeedbackType.Specific;

                if (IdleDefenderFeedbackVFX != null)
                {
                    idleFeedbackVFX = Scene.Root.AddGameObject(IdleDefenderFeedbackVFX, GameObject.WorldPosition);
                    // When the idle effect is kept, its reference is dropped here.
                    // StopDefenderIdleVFX then never ends that instance.
                    if (KeepIdleDefenderFeedbackVFX)
                        idleFeedbackVFX = null;
                }
            }

            Template template = null;
            switch (cachedFeedback)
            {
                case AttackerFeedbackType.Specific:
                    {
                        template = SpecificFeedbackVFX;
                        break;
                    }
                case AttackerFeedbackType.Generic:
                    {
                        template = GenericFeedbackVFX;
                        break;
                    }
                case AttackerFeedbackType.None:
                    {
                        break;
                    }
            }

            if (template != null)
                feedbackVFX = Scene.Root.AddGameObject(template, GameObject.WorldPosition);
        }

        public override void OnStop()
        {
            base.OnStop();

            GameplaySceneExtentions.GetGameplay(Scene).
                GetComponent<AttackPhaseComponent>().OnBattlePhaseChange -= OnBattlePhaseChange;

            if (feedbackVFX != null)
            {
                // TriggerEnd is preferred so the effect can play out its ending. It is destroyed
                // outright only when it has no end trigger.
                IVfxEndTrigger vfx = feedbackVFX.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (vfx != null)
                    vfx.TriggerEnd();
                else
                    feedbackVFX.Destroy();

                feedbackVFX = null;
            }

            StopDefenderIdleVFX();
        }

        public void StopDefenderIdleVFX()
        {
            IVfxEndTrigger vfx;

            if (idleFeedbackVFX != null)
            {
                vfx = idleFeedbackVFX.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (vfx != null)
                    vfx.TriggerEnd();
                else
                    idleFeedbackVFX.Destroy();

                idleFeedbackVFX = null;
            }

            // This effect is set from outside through the public field and is ended here together
            // with the idle effect.
            if (IdleLoadingFeedbackVFX != null)
            {
                vfx = IdleLoadingFeedbackVFX.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (vfx != null)
                    vfx.TriggerEnd();
                else
                    IdleLoadingFeedbackVFX.Destroy();

                IdleLoadingFeedbackVFX = null;
            }
        }

        private void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
        {
            // Only the DuelDeploy phase removes the spell, and only when SurvivePhase is false.
            // Every other phase change is ignored.
            if (newPhase == AttackPhaseComponent.BattlePhase.DuelDeploy && !SurvivePhase)
            {
                GameObject.Destroy();
                // The idle effects are stopped explicitly after destroying the object, so they are
                // ended here as well.
                StopDefenderIdleVFX();
            }
        }
    }
}
