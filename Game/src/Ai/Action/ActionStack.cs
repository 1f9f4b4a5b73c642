/*
 * Runs a stack of AI actions, updating from the top down and stopping at the first action that
 * reports itself as blocking; entries beneath it are flagged blocked. Each Update call first runs
 * passes until no new actions appear, then removes finished actions and reruns a pass after each
 * removal. A per-call stamp on every entry keeps any action from updating twice in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class ActionStack
    {
        public class ActionInfo
        {
            public IAction Action { get; set; }
            public int UpdateStamp { get; set; }

            public override string ToString()
            {
                return this.Action.ToString();
            }
        }

        /// <summary>
        /// Lowest index still unblocked. It starts at 0, so until a blocking action appears every
        /// entry counts as running.
        /// </summary>
        int lastUnblockedIndex;
        int currentUpdateStamp;

        public List<ActionInfo> Stack { get; private set; }

        public ActionStack()
        {
            this.Stack = new List<ActionInfo>(6);
        }

        public void Update(ConstantTime dt)
        {
            int preCount = 0;
            currentUpdateStamp++;
            // Repeats while the count changes, so an action pushed during a pass gets its first
            // update in this same call; the stamp check skips the ones already done.
            while (preCount != Stack.Count)
            {
                preCount = Stack.Count;
                UpdateActions(dt);
            }
            while (PruneActions())
                UpdateActions(dt);
        }

        public void Add(IAction action)
        {
            this.Stack.Add(new ActionInfo { Action = action });
            action.Start();
        }

        bool PruneActions()
        {
            int actionToRemove = -1;
            for (int i = 0; i < Stack.Count; i++)
            {
                if (Stack[i].Action.IsDone)
                {
                    actionToRemove = i;
                    break;
                }
            }

            if (actionToRemove > -1)
            {
                // Stops everything from the top down to the lowest finished action. With four
                // entries and index 1 done, entries 3, 2 and 1 stop and only 0 remains.
                for (int i = Stack.Count - 1; i >= actionToRemove; i--)
                    Stack[i].Action.Stop();

                Stack.RemoveRange(actionToRemove, Stack.Count - actionToRemove);
                return true;
            }
            return false;
        }

        void UpdateActions(ConstantTime dt)
        {
            for (int i = Stack.Count - 1; i >= 0 && Stack.Count > 0; i--)
            {
                var info = Stack[i];
                var action = info.Action;
                if (!action.IsDone && info.UpdateStamp != currentUpdateStamp)
                {
                    if (i < lastUnblockedIndex)
                    {
                        action.IsBlocked = false;
                        lastUnblockedIndex = i;
                    }
                    action.Update(dt);
                    info.UpdateStamp = currentUpdateStamp;

                    if (action.IsBlocking)
                    {
                        if (lastUnblockedIndex < i)
                        {
                            // Example: the index is 0 and the action at 2 blocks, so entries 0 and
                            // 1 get blocked and the index becomes 2; once 2 stops blocking, the
                            // next pass reaches 1, unblocks it and lowers the index to 1.
                            for (int j = lastUnblockedIndex; j < i && j < Stack.Count; j++)
                                Stack[j].Action.IsBlocked = true;

                            lastUnblockedIndex = GameMath.Min(i, Stack.Count);
                        }
                        break;
                    }
                    continue;
                }
                // A finished entry, or one already updated in this call, ends the descent.
                break;
            }
        }

        public void Reset()
        {
            for (int i = Stack.Count - 1; i >= 0; i--)
                Stack[i].Action.Stop();

            Stack.Clear();
            lastUnblockedIndex = 0;
        }
    }
}
