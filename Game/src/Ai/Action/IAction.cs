/*
 * Lifecycle contract for AI actions: start, timed update, stop, plus completion and blocking
 * flags.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
    interface IAction
    {
        void Start();
        void Update(ConstantTime dt);
        void Stop();
        bool IsDone { get; }
        bool IsBlocking { get; }
        bool IsBlocked { set; }
    }
}
