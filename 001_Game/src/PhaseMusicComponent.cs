namespace Game
{
    using Ixtarex;
    using Ixtarex.Logs;
    using Ixtarex.Util;
    using Ixtarex.Engine.Database;
    using Ixtarex.Engine.Audio;
    using Ixtarex.Engine;
    using Ixtarex.Engine.UI;
    using Ixtarex.Engine.Interaction;
    using Ixtarex.Native.Android;
    using Ixtarex.Engine.Loader;
    using Ixtarex.Engine.Loader.Condition;
    using Ixtarex.Engine.CoreComponents;
    using Ixtarex.Sequences;
    using Ixtarex.Engine.Native.iOS;
    using Ixtarex.Engine.Native.Android;
    using Ixtarex.Engine.Native;
    using Ixtarex.Engine.AppLevel;
    using Ixtarex.Engine.Animations;
    using Ixtarex.Engine.Cameras;
    using Ixtarex.Engine.Services;

    /// <summary>
    /// Holds the build and attack music sound names; starting and stopping do nothing here.
    /// </summary>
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
