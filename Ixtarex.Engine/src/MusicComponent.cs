/*
 * Starts its Music sound through VoxManager when the component starts, if one is set. Stopping the
 * component always stops music, even if none was started.
 */
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Audio/Music", false)]
    class MusicComponent : Component
    {
        string music;
        [SoundAttribute]
        public string Music { get => music; set => music = value; }

        public override void OnStart()
        {
            base.OnStart();
            if (!string.IsNullOrEmpty(Music))
            {
                VoxManager.PlaySound(Music);
            }
        }
        public override void OnStop()
        {
            base.OnStop();
            VoxManager.StopMusic();
        }
    }
}
