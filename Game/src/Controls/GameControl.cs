using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
namespace Game.Controls
{
  internal abstract class GameControl
  {
    protected float ToIsHoldingProgress = 0f;
    protected bool IsHolding;
    protected AttackPhaseControlsComponent controlsManager;
    protected GamePathfindingComponent pathfinder;
    protected Scene Scene;

    private List<TouchTime> touchHistory = new List<TouchTime>(120); // Enough to hold up 60 frames at double the hold time. (30 FPS, 2 second hold time)
    public bool IsDone = true;

    protected abstract void OnUpdate();
    public abstract void OnTouchEnd();

    /// <summary>
    /// Both members read the newest entry and assume at least one touch was recorded.
    /// </summary>
    protected Vector2 LastTouch { get { return touchHistory[touchHistory.Count - 1].Position; } }
    protected Line3 TouchRay { get { return Scene.MainCamera.ScreenRatioToWorld(touchHistory[touchHistory.Count - 1].Position); } }

    public GameControl(AttackPhaseControlsComponent manager)
    {
      controlsManager = manager;
      Scene = manager.Scene;
      pathfinder = Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
    }

    public void UpdateTouch(Vector2 screenPosition)
    {
      // Calculate time we've been touching
      UpdateTouchProgress(screenPosition);
      // Do our thing.
      OnUpdate();
    }

    private void UpdateTouchProgress(Vector2 position)
    {
      // Store information
      touchHistory.Add(new TouchTime() { Position = position, Time = Scene.TotalTime });
      // It might be better to use binary search here. Since we're keeping foreknowledge of when the last time we found our buffer.
      // But, in the worst case 60 operations need to happen, which is speedy enough, I believe.
      // Remove all points which are too old.
      int removeCount = 0;
      // History is pruned by age rather than count; entries older than twice the hold time are
      // dropped from the front, which stays oldest first because points are only appended.
      while (removeCount < touchHistory.Count && (Scene.TotalTime - touchHistory[removeCount].Time) > 2f * controlsManager.HoldTime)
        removeCount++;
      touchHistory.RemoveRange(0, removeCount);

      // Calculate from each point towards the end whether it's within the hold time. We should use this to avoid most noise.
      if (touchHistory.Count > 0)
      {
        var last = touchHistory[touchHistory.Count - 1].Position;
        Time startHoldTime = touchHistory[0].Time;
        // Walks back from the newest point and stops at the first one farther than the allowed
        // distance; the hold started at the point just after it, or at the oldest kept point if
        // none moved.
        for (int i = touchHistory.Count - 2; i >= 0; i--)
        {
          if ((touchHistory[i].Position - last).Length > controlsManager.HoldMaxScreenDistance)
          {
            startHoldTime = touchHistory[i + 1].Time;
            break;
          }
        }

        // Progress is the still time over the hold time, clamped to 0..1; holding is reported only
        // once it reaches 1.
        ToIsHoldingProgress = GameMath.Clamp01((Scene.TotalTime - startHoldTime).Milliseconds / controlsManager.HoldTime.Milliseconds);
        IsHolding = ToIsHoldingProgress >= 1f;
      }
    }


    public virtual void Start()
    {
      IsDone = false;
    }
    public virtual void Stop()
    {
      IsDone = true;
    }

    struct TouchTime
    {
      public Vector2 Position;
      public Time Time;
    }
  }
}
