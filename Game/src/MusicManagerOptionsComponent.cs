/*
 * Holds per-scene music overrides that MusicManagerComponent reads from the gameplay object. A
 * field left null falls back to the manager's matching Default property, while an empty string
 * overrides it and, because PlayMusic plays nothing for an empty label, gives silence. ManualMode
 * turns off phase-driven switching, so that only StartMusic calls choose tracks.
 */
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Meta/Music Manager Options", false)]
    public class MusicManagerOptionsComponent : Component
    {
        #region Public Parameters
        [Sound]
        public string DeployPhaseMusic { get; set; }

        [Sound]
        public string ScoutPhaseMusic { get; set; }

        [Sound]
        public string VisitPhaseMusic { get; set; }

        [Sound]
        public string AttackPhaseMusic { get; set; }

        [Sound]
        public string RetreatPhaseMusic { get; set; }

        [Sound]
        public string RetreatLoosePhaseMusic { get; set; }

        [Sound]
        public string ResultOneStarMusic { get; set; }

        [Sound]
        public string ResultTwoStarMusic { get; set; }

        [Sound]
        public string ResultThreeStarMusic { get; set; }

        [Sound]
        public string ResultLoseMusic { get; set; }

        [Sound]
        public string BuildPhaseMusic { get; set; }

        [Sound]
        public string WorldMapMusic { get; set; }

        public bool ManualMode { get; set; }
        #endregion
    }
}
