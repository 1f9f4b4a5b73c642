/*
 * Wraps a SoundQueue as a component so scene objects can share one sequential sound queue, and
 * clears it when the component stops. The GetGlobalSoundQueue extension finds the instance on the
 * scene's gameplay object and returns null when the scene, gameplay object or component is absent.
 */
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Audio/Sound Queue", false)]
	public class SoundQueueComponent : Component
	{
		private SoundQueue queue = new SoundQueue();

		public void QueueSound(string label)
		{
			queue.QueueSound(label);
		}
		public void QueueSound(string label, Vector3 position, float refDistance = -1.0f, float maxDistance = -1.0f)
		{
			queue.QueueSound(label, position, refDistance, maxDistance);
		}

		public void PlayNextSound()
		{
			queue.PlayNextSound();
		}

		public bool IsSoundQueued(string label)
		{
			return queue.IsSoundQueued(label);
		}

		public override void OnStop()
		{
			// Clearing stops any playing emitter, so no queued sound outlives the component.
			queue.Clear();
			base.OnStop();
		}
	}

	public static class MoreSoundQueue
	{
		public static SoundQueueComponent GetGlobalSoundQueue(this Scene scene)
		{
			if (scene == null)
				return null;

			GameObject gameplay = scene.GetGameplay();
			if (gameplay == null)
				return null;

			return gameplay.GetComponent<SoundQueueComponent>();
		}
	}
}
