/*
 * Stores settings for the build phase: localization message ids, card point feedback templates and
 * a feedback spawn delay. Each message id is a private string exposed through a property marked
 * LocalizationString. The six feedback templates carry PrePoolBuild attributes, with the regular
 * variants tagged (5, 5) and the ultimate variants (1, 1). OnCreate hands this component to
 * PoolHelper.PrePool once base creation has finished.
 */
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Ixtarex.Engine.Component("Game Specific/Meta/Build Phase", false)]
    [Ixtarex.Engine.KeepInHeadlessMode(true)]
    public class BuildPhaseComponent : Component
    {
        #region Localized Strings
        /// <summary>
        /// Field names differ from their property names. For example, troopNoResourceMsgId backs
        /// MsgIdTroopMissingResource and upgradeNewUnlock backs UpgradeNewUnlockMsgId, so rename
        /// them in pairs.
        /// </summary>
        string troopNoResourceMsgId;
        [LocalizationString]
        public string MsgIdTroopMissingResource { get { return troopNoResourceMsgId; } set { troopNoResourceMsgId = value; } }

        string reinforceQueueMsgId;
        [LocalizationString]
        public string MsgIdReinforceQueue { get { return reinforceQueueMsgId; } set { reinforceQueueMsgId = value; } }

        string salvageMsgId;
        [LocalizationString]
        public string SalvagePopupMsgId { get { return salvageMsgId; } set { salvageMsgId = value; } }

        string salvageGemMsgId;
        [LocalizationString]
        public string SalvageGemPopupMsgId { get { return salvageGemMsgId; } set { salvageGemMsgId = value; } }

        string upgradeRequirementFailedMsgId;
        [LocalizationString]
        public string UpgradeRequirementFailedKeepMsgId { get { return upgradeRequirementFailedMsgId; } set { upgradeRequirementFailedMsgId = value; } }

        string upgradeNewUnlock;
        [LocalizationString]
        public string UpgradeNewUnlockMsgId { get { return upgradeNewUnlock; } set { upgradeNewUnlock = value; } }

        string salvageKeepLevelRequired;
        [LocalizationString]
        public string SalvageKeepLevelRequiredMsgId { get { return salvageKeepLevelRequired; } set { salvageKeepLevelRequired = value; } }
        #endregion

        /// <summary>
        /// Regular and ultimate templates are kept apart for plain card points, vanguard attack
        /// points and vanguard defence points.
        /// </summary>
        [PrePoolBuild(5, 5)]
        public Template RegularCardPointFeedbackTemplate { get; set; }

        [PrePoolBuild(1, 1)]
        public Template UltimateCardPointFeedbackTemplate { get; set; }

        [PrePoolBuild(5, 5)]
        public Template RegularVanguardCardAtkPointFeedbackTemplate { get; set; }

        [PrePoolBuild(1, 1)]
        public Template UltimateVanguardCardAtkPointFeedbackTemplate { get; set; }

        [PrePoolBuild(5, 5)]
        public Template RegularVanguardCardDefPointFeedbackTemplate { get; set; }

        [PrePoolBuild(1, 1)]
        public Template UltimateVanguardCardDefPointFeedbackTemplate { get; set; }

        /// <summary>
        /// This class never reads the delay; it only stores it.
        /// </summary>
        public float CardFeedbackSpawnDelay { get; set; }

        protected override void OnCreate()
        {
            base.OnCreate();

            // Called after base.OnCreate, with this component as the target and null as the second
            // argument.
            PoolHelper.PrePool(this, null);
        }
    }
}
