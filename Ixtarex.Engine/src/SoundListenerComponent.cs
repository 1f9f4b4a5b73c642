/*
 * Sends the object's position and orientation to VoxManager as the audio listener, but only when
 * they change. At that point it also makes itself the scene's CurrentSoundListener, which
 * SoundComponent uses for radius triggers.
 */
namespace Ixtarex.Engine
{
    [Component("Audio/Sound Listener", false)]
    public class SoundListenerComponent : Component
    {
        public SoundListenerComponent() { }
        public override void OnStart()
        {
            base.OnStart();
        }

        Vector3 lastPosition;
        Quaternion lastRotation;

        public override void OnUpdate()
        {
            base.OnUpdate();
            if (GameObject.WorldPosition != lastPosition 
                || GameObject.WorldRotation != lastRotation)
            {
                VoxManager.UpdateListener(GameObject.WorldPosition, GameObject.WorldRotation * Vector3.Front, GameObject.WorldRotation * Vector3.Up);
                lastPosition = GameObject.WorldPosition;
                lastRotation = GameObject.WorldRotation;
                if (Scene.CurrentSoundListener != this)
                {
                    Scene.CurrentSoundListener = this;
                }
            }
        }
    }
}
