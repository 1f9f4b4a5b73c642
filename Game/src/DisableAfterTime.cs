/*
 * Disables its own game object after Duration seconds of constant-step scene time, resetting the
 * count on start and activation; a negative Duration never disables.
 */
using Ixtarex.Engine;

namespace Game
{
	/// <summary>
	/// Disables its game object after given time passes
	/// </summary>
	[Component("Game Specific/Utils/Unspawn/Disable After Time", false)]
	public class DisableAfterTime : Component
	{
        ConstantTime currentTime = ConstantTime.Zero;

		ConstantTime duration;
		public float Duration { get { return duration.Seconds; } set { duration = ConstantTime.FromSeconds(value); } }

		public override void OnStart()
		{
			this.currentTime = ConstantTime.Zero;
			// Forces the object enabled on each start, undoing an earlier timeout.
			this.GameObject.Enabled = true;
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
			// A Duration of 0 disables on the first constant update.
			if (this.duration >= ConstantTime.Zero && this.currentTime >= this.duration)
			{
			    this.GameObject.Enabled = false;
			}
		}
	}
}
