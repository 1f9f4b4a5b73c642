/*
 * Plays queued sounds one after another. The entry at the head of the queue owns an emitter, and
 * when that emitter reports Stopped, the entry is removed and the next one is started. Each
 * QueueSound call enqueues and then calls UpdateQueue, which starts the head only if it has no
 * emitter yet, so a sound queued behind a playing one waits. PlayNextSound skips the current head,
 * and Clear stops every emitter, unhooks its handler and empties the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
	public class SoundQueue : IDisposable
	{
		public class SoundInfos
		{
			public string Label { get; private set; }
			public Vector3? Position { get; private set; }
			public float? RefDistance { get; private set; }
			public float? MaxDistance { get; private set; }
			/// <summary>
			/// Set while the entry's sound is playing; null before it starts and after StopSound.
			/// </summary>
			public SoundEmitter Emitter { get; set; }

			public SoundInfos(string label, Vector3? position = null, float? refDistance = null, float? maxDistance = null)
			{
				this.Label = label;
				this.Position = position;
				this.RefDistance = refDistance;
				this.MaxDistance = maxDistance;
				this.Emitter = null;
			}
		}

		private Queue<SoundInfos> queue = new Queue<SoundInfos>();

		public void QueueSound(string label)
		{
			queue.Enqueue(new SoundInfos(label));

			UpdateQueue();
		}
		/// <summary>
		/// Default distances of -1 are passed unchanged to the emitter.
		/// </summary>
		public void QueueSound(string label, Vector3 position, float refDistance = -1.0f, float maxDistance = -1.0f)
		{
			queue.Enqueue(new SoundInfos(label, position, refDistance, maxDistance));

			UpdateQueue();
		}

		public bool IsSoundQueued(string label)
		{
			// Matches the sound currently playing at the head as well as those still waiting.
			return queue.FirstOrDefault(x => x.Label == label) != null;
		}

		void IDisposable.Dispose()
		{
			Clear();
		}

		public void Clear()
		{
			foreach (SoundInfos infos in queue)
			{
				if (infos.Emitter != null)
				{
					infos.Emitter.StateChanged -= Emitter_StateChanged;

					infos.Emitter.Stop();
					infos.Emitter = null;
				}
			}

			queue.Clear();
		}

		private void UpdateQueue()
		{
			if (queue.Count > 0)
			{
				SoundInfos infos = queue.Peek();
				if (infos.Emitter == null)
				{
					// If the head fails to play, PlayNextSound removes it and re-enters
					// UpdateQueue, so a run of unplayable sounds is skipped until one plays or the
					// queue is empty.
					if (!PlaySound(infos))
						PlayNextSound();
				}
			}
		}

		private bool PlaySound(SoundInfos infos)
		{
			// An entry queued without a position plays at the origin with both distances at -1.
			Vector3 position = infos.Position.HasValue ? infos.Position.Value : Vector3.Zero;
			float refDistance = infos.RefDistance.HasValue ? infos.RefDistance.Value : -1.0f;
			float maxDistance = infos.MaxDistance.HasValue ? infos.MaxDistance.Value : -1.0f;

			SoundEmitter emitter = VoxManager.CreateEmitter(infos.Label, position, refDistance, maxDistance);
			infos.Emitter = emitter;

			emitter.StateChanged += Emitter_StateChanged;

			// The handler is hooked before Play, so a state change that Play raises right away is
			// still seen.
			emitter.Play();

			// A Stopped raised during Play has already advanced the queue.
			return infos.Emitter == null || emitter.IsValid();
		}

		private void Emitter_StateChanged(object sender, SoundEmitter.SoundEmitterStateChangeEventArgs e)
		{
			SoundEmitter emitter = sender as SoundEmitter;
			if (emitter != null)
			{
				if (e.State == SoundEmitter.SoundEmitterStateType.Stopped)
				{
					// The stopped emitter is matched back to its entry; StopSound dequeues that
					// entry only if it is the head.
					StopSound(queue.FirstOrDefault(x => x.Emitter == emitter));

					UpdateQueue();
				}
			}
		}

		public void PlayNextSound()
		{
			if (queue.Count > 0)
			{
				// Drops the head whether or not it is playing, then starts the new head.
				StopSound(queue.Peek());

				UpdateQueue();
			}
		}

		private void StopSound(SoundInfos infos)
		{
			if (infos == null)
				return;

			if (infos.Emitter != null)
			{
				// Unhooking before Stop keeps a Stopped event from re-entering
				// Emitter_StateChanged and advancing the queue a second time.
				infos.Emitter.StateChanged -= Emitter_StateChanged;

				infos.Emitter.Stop();

				infos.Emitter = null;
			}

			// If emitter is null it has maybe been played too late, if it's the current sound stop it.
			if (queue.Count > 0 && queue.Peek() == infos)
			{
				queue.Dequeue();
			}
		}
	}
}
