/*
 * Keeps a unit idle in place while it is blocked. Start snaps its pathfinding agent, if any, to
 * the unit's position, plays the idle animation and puts the blocker into waiting. Update ends the
 * action once the blocker reports it is no longer blocked, and Stop releases the wait.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
    class Block : IAction
    {
        private readonly IWaiterAi ai;
        private readonly IBlocker blocker;

        public Block(IWaiterAi ai, IBlocker blocker)
        {
            this.ai = ai;
            this.blocker = blocker;
        }

        public void Start()
        {
            ai.CurrentAction = ActionType.Idle;
			
            PathfindingAgentComponent agent = blocker.GameObject.GetComponent<PathfindingAgentComponent>();
            if (agent != null)
			    agent.SetPosition(blocker.GameObject.WorldPosition);
			
            blocker.PlayIdle();
            blocker.Wait(true);
        }

        public void Update(ConstantTime dt)
        {
            if (!blocker.IsBlocked)
                IsDone = true;
        }

        public void Stop()
        {
            blocker.Wait(false);
        }

        public bool IsDone { get; private set; }

        public bool IsBlocking
        {
            get { return true; }
        }

        public bool IsBlocked { get; set; }
    }
}
