/*
 * Destroys its game object once Duration seconds of constant-step scene time have built up, with
 * the count reset on start and on activation.
 */
using Ixtarex.Engine;

namespace Game
{
	/// <summary>
	/// Removes no components required and pushes itself to destruction after given time passes
	/// </summary>
	[Component("Game Specific/Utils/Unspawn/Destroy After Time", false)]
	public class DestroyAfterTime : Component
	{
        ConstantTime currentTime = ConstantTime.Zero;

		ConstantTime duration;
		public float Duration { get { return duration.Seconds; } set { duration = ConstantTime.FromSeconds(value); } }

		public override void OnStart()
		{
			this.currentTime = ConstantTime.Zero;
		}
		public override void OnActivate()
		{
			this.currentTime = ConstantTime.Zero;
		}

		public override void OnConstantUpdate()
		{
			if(this.currentTime < this.duration)
			{
				this.currentTime += this.Scene.ConstantDeltaTime;
			}
			// A negative Duration never destroys, because 0 < -1 fails and 0 >= -1 is never
			// checked past the first test; a Duration of 0 destroys on the first constant update,
			// since 0 >= 0.
			if (this.duration >= ConstantTime.Zero && this.currentTime >= this.duration)
			{
				SelfDestruct();
			}
		}

		public void SelfDestruct()
		{
		    this.GameObject.Destroy();
		}
	}
}
