/*
 * Plays the configured Sound once at the object's world position when the component starts, and
 * does nothing if no sound is set.
 */
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[Component("Audio/Fire And Forget Sound", false)]
	public class FireAndForgetSoundComponent : Component
	{
		[Sound]
		public string Sound { get; set; }

		public override void OnStart()
		{
			if (!string.IsNullOrEmpty(this.Sound))
				VoxManager.PlaySound(this.Sound, this.GameObject.WorldPosition);
		}
	}
}
