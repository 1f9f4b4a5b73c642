/*
 * Declares a waiter that can play idle, turn waiting on or off, and expose its GameObject.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	internal interface IWaiter
	{
		void PlayIdle();
		void Wait(bool wait);
		GameObject GameObject { get; }
	}
}
