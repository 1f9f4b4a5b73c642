/*
 * Plays a pulsing scale animation over a sequence of cycles on ObjectsToWiggle, or on its own
 * GameObject when that list is null. It starts disabled. Activating it resets the timer and cycle
 * index and records the starting scale. Each update then grows and shrinks the targets toward
 * MaxScale[cycleId] times that scale and raises OnWiggle with the applied scale. After the last
 * cycle it disables itself, and deactivation restores the starting scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
    [Component("Game Specific/Buildings/Prototype Wiggle")]
    public class PrototypeWiggle : Component
    {
        public class WiggleEventArgs : EventArgs
        {
            public Vector3 Scale { get; set; }

            public WiggleEventArgs(Vector3 scale)
            {
                Scale = scale;
            }
        }

        public event EventHandler<WiggleEventArgs> OnWiggle = null;
        public List<float> CycleTime { get; set; }
        public List<float> MaxScale { get; set; }
        public List<GameObject> ObjectsToWiggle { get; set; }

        /// <summary>
        /// Cumulative end time of the current cycle: with CycleTime [0.5, 1.0], the first cycle
        /// ends at 0.5s and the second at 1.5s.
        /// </summary>
        float nextCycleTime;

        Vector3 startScale = Vector3.One;
        float timer = 0.0f;
        int cycleId;

        IEnumerable<GameObject> GetWiggleTargets()
        {
            return ObjectsToWiggle ?? Enumerable.Repeat(GameObject, 1);
        }

        public override void OnStart()
        {
            base.OnStart();

            // The first non-null target's scale is the base for every target; CycleTime needs at
            // least one entry, since index 0 is read here.
            startScale = GetWiggleTargets().First(x => x != null).LocalScale;

            cycleId = 0;
            nextCycleTime = CycleTime[0];

            // The wiggle runs only after the component is activated.
            Enabled = false;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            timer += Scene.DeltaTime.Seconds;

            if (timer >= nextCycleTime)
            {
                // Moving to the next cycle extends the end time by that cycle's length; once the
                // last cycle ends, the component disables itself without applying a scale.
                if (cycleId < CycleTime.Count - 1)
                {
                    cycleId++;
                    nextCycleTime += CycleTime[cycleId];
                }
                else
                {
                    Enabled = false;
                    return;
                }
            }

            // t = 1 max
            // t = 0 min
            var t = timer % CycleTime[cycleId] / CycleTime[cycleId];

            // t is the timer modulo the current cycle length, divided by that length, which puts
            // it in [0,1); values above 0.5 are mirrored, so t rises and then falls within each
            // cycle.
            if (t > 0.5f)
            {
                t = (1.0f - t);
            }

            // Maps t to 0..1 with the peak at mid-cycle; for example, t=0.125 gives
            // sqrt(0.25)=0.5, so the growth is fast early on.
            t = GameMath.Sqrt(t * 2.0f);

            // MaxScale is indexed like CycleTime, so it needs at least as many entries.
            var scale = GameMath.Lerp(startScale, MaxScale[cycleId] * startScale, t);
            GetWiggleTargets().Where(x => x != null).ForEach(x =>
                {
                    x.LocalScale = scale;
                });

            if (OnWiggle != null)
            {
                OnWiggle(this, new WiggleEventArgs(scale));
            }
        }

        public override void OnActivate()
        {
            base.OnActivate();

            timer = 0;
            cycleId = 0;

            if (CycleTime != null)
                nextCycleTime = CycleTime[0];

            startScale = GetWiggleTargets().First(x => x != null).LocalScale;

            // Mesh components stay on the static batching ignore list while active, and
            // OnDeactivate takes them off it.
            if (Scene.StaticBatchingComponent != null)
            {
                Scene.StaticBatchingComponent.AddToIgnoreList(GameObject.AllComponents.OfType<MeshComponent>(), true);
            }
        }

        public override void OnDeactivate()
        {
            if (Scene.StaticBatchingComponent != null)
            {
                Scene.StaticBatchingComponent.RemoveFromIgnoreList(GameObject.AllComponents.OfType<MeshComponent>());
            }

            // Restores every target to the recorded scale and reports it through OnWiggle.
            GetWiggleTargets().Where(x => x != null).ForEach(x => x.LocalScale = startScale);
            if (OnWiggle != null)
            {
                OnWiggle(this, new WiggleEventArgs(startScale));
            }

            base.OnDeactivate();
        }
    }
}
