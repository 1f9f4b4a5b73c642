/*
 * Holds a character idle for a fixed duration: Start marks the AI idle, snaps any pathfinding
 * agent to the current position and enters the waiting pose, Update counts the time down by each
 * step, and Stop leaves the pose.
 */
using Ixtarex.Engine;

namespace Game.Ai.Action
{
  class Wait : IAction
  {
    public ConstantTime timer { get; private set; }
    public bool IsDone { get; private set; }
    public bool IsBlocking { get { return true; } }
    public bool IsBlocked { get; set; }

    private readonly IWaiterAi ai;
    private readonly IWaiter waiter;

    public Wait(IWaiterAi ai, IWaiter waiter, ConstantTime duration)
    {
      this.ai = ai;
      this.waiter = waiter;
      this.timer = duration;
    }

    public void Start()
    {
      ai.CurrentAction = ActionType.Idle;
      var pathfinder = waiter.GameObject.GetComponent<PathfindingAgentComponent>();
      if (pathfinder != null)
        pathfinder.SetPosition(waiter.GameObject.WorldPosition);
      waiter.PlayIdle();
      waiter.Wait(true);
    }

    public void Update(ConstantTime dt)
    {
      timer -= dt;
      if (timer <= ConstantTime.Zero)
        IsDone = true;
    }

    public void Stop()
    {
      waiter.Wait(false);
    }
  }
}
