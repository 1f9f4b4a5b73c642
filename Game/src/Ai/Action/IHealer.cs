/*
 * Exposes only the fixed duration of a healer's heal animation.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
	internal interface IHealer
	{
		ConstantTime HealAnimDurationTime { get; }
	}
}
