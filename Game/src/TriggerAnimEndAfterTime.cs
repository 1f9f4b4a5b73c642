/*
 * Counts fixed-step time from start or activation. Once Duration has elapsed, it asks the first
 * IVfxEndTrigger component on the object to end, or destroys the object if there is none. The
 * check repeats on every constant update after the duration is reached, so TriggerEnd can be
 * called more than once until the object is gone.
 */
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Utils/Trigger Anim end after time")]
    class TriggerAnimEndAfterTime : Component
    {
        ConstantTime duration;
        ConstantTime currentTime = ConstantTime.Zero;
        
        public float Duration
        {
            get { return duration.Seconds; }
            set { duration = ConstantTime.FromSeconds(value); }
        }

        public override void OnStart()
        {
            currentTime = ConstantTime.Zero;
        }

        /// <summary>
        /// Resetting on activation makes a reactivated object wait the full duration again.
        /// </summary>
        public override void OnActivate()
        {
            currentTime = ConstantTime.Zero;
        }

        public override void OnConstantUpdate()
        {
            if (currentTime < duration)
            {
                // The counter stops once it reaches the duration, so it does not keep growing.
                currentTime += Scene.ConstantDeltaTime;
            }
            
            // A negative duration never triggers, and a zero duration triggers on the first
            // constant update.
            if (duration >= ConstantTime.Zero && currentTime >= duration)
            {
                TriggerEnd();
            }
        }

        public void TriggerEnd()
        {
            var trigger = GameObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
            if (trigger != null)
                trigger.TriggerEnd();
            else
                GameObject.Destroy();
        }
    }
}
