/*
 * Dash AI contract that exposes only a write-only current action.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
    interface IDashAi
    {
        ActionType CurrentAction { set; }
    }
}
