/*
 * Holds the sound names for build-phase and attack-phase music. Both marked with the Sound
 * attribute. OnStart and OnStop have empty bodies and do not call the base implementations, so
 * this component runs no start or stop logic.
 */
namespace Game
{
    using Ixtarex;
    using Ixtarex.Logs;
    using Ixtarex.Util;
    using static Ixtarex.Engine.Database;
    using Ixtarex.Engine;
    using Ixtarex.Sequences;

    [Component("Game Specific/Meta/Phase Music", true)]
    public class PhaseMusicComponent : Component
    {
        private string buildPhaseMusic;
        private string attackPhaseMusic;

        [Sound]
        public string BuildPhaseMusic
        {
            get
            {
                return buildPhaseMusic;
            }
            set
            {
                buildPhaseMusic = value;
            }
        }

        [Sound]
        public string AttackPhaseMusic
        {
            get
            {
                return attackPhaseMusic;
            }
            set
            {
                attackPhaseMusic = value;
            }
        }

        public override void OnStart()
        {
        }

        public override void OnStop()
        {
        }
    }
}
