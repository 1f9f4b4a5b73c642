/*
 * Keeps at most one effect instance per template on an object. Add spawns the template under
 * VfxParent, the object itself or a named child and records it, or extends the existing entry's
 * duration. OnUpdate counts down timed entries and sends expired or disposed ones to Remove, which
 * lets an IVfxEndTrigger finish the effect and then calls the entry's OnStop. Death, seen through
 * an optional HealthComponent, and OnStop destroy every effect at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Utils/Vfx Handler")]
    public class VfxHandlerComponent:Component
    {
        private readonly List<Vfx> activeVfx = new List<Vfx>(4);
        HealthComponent health;
        GameObject vfxParent;
        /// <summary>
        /// Render layer applied to each newly spawned effect; changing it leaves effects already
        /// spawned as they are.
        /// </summary>
        int renderLayer = 2;

        public GameObject VfxParent { get { return vfxParent; } set { vfxParent = value; } }
        private GameObject Attachment { get { return VfxParent ?? GameObject; } }

        public int VFXRenderLayer { get { return renderLayer; } set { renderLayer = value; } }
        /// <summary>
        /// A default Time means no duration, so the effect lives until it is removed or its owner
        /// dies or stops. For an existing entry only the duration changes: 1.5 s remaining and a
        /// new 3 s give 3 s, while a new 0 keeps 1.5 s. HasDuration and OnStop keep their first
        /// values.
        /// </summary>
        public GameObject Add(Template vfx, Time duration = new Time(), Action onStop = null, string attachmentName = null)
        {
            Vfx vfxInfo = activeVfx.FirstOrDefault(x => x.Template == vfx);
            if (vfxInfo == null)
            {
                // A named child is looked up from this component's own object, even when VfxParent
                // is set.
                var parent = attachmentName == null ? Attachment : GameObject.GetChildByName(attachmentName, true);
                var vfxGo = parent.AddGameObject(vfx, parent.WorldPosition);
                vfxGo.SceneNodeUserData.SetPrimaryRenderLayer(VFXRenderLayer);
                vfxInfo = new Vfx
                {
                    Template = vfx,
                    GameObject = vfxGo,
                    Duration = duration,
                    HasDuration = duration != new Time(),
                    OnStop = onStop
                };
                activeVfx.Add(vfxInfo);
            }
            else
            {
                vfxInfo.Duration = Time.FromSeconds(GameMath.Max(vfxInfo.Duration.Seconds, duration.Seconds));
            }
            return vfxInfo.GameObject;
        }

        public void Remove(Template vfx)
        {
            // Removes only the first match from the end, which is enough because Add keeps one
            // entry per template.
            for (int i = activeVfx.Count - 1; i >= 0; i--)
            {
                if (activeVfx[i].Template == vfx)
                {
                    if (!activeVfx[i].GameObject.IsDisposed())
                    {
                        // An end trigger, such as VFXSequenceComponent, gets to play its ending;
                        // objects without one are destroyed at once.
                        var trigger = activeVfx[i].GameObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                        if (trigger != null)
                            trigger.TriggerEnd();
                        else
                            activeVfx[i].GameObject.Destroy();
                    }
                    // OnStop runs even when the effect object was already disposed.
                    if (activeVfx[i].OnStop != null)
                        activeVfx[i].OnStop();

                    activeVfx.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the live entry, so changing its Duration affects the countdown; returns null
        /// when the template is not active.
        /// </summary>
        public Vfx GetVfx(Template vfx)
        {
            for (int i = activeVfx.Count - 1; i >= 0; i--)
            {
                if (activeVfx[i].Template == vfx)
                {
                    return activeVfx[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Destroys the effects directly, skipping end triggers and OnStop callbacks.
        /// </summary>
        private void RemoveAll()
        {
            foreach (var vfx in activeVfx)
            {
                if (!vfx.GameObject.IsDisposed())
                    vfx.GameObject.Destroy();
            }
            activeVfx.Clear();
        }

        public override void OnStart()
        {
            base.OnStart();
            health = GetComponent<HealthComponent>();
            if (health != null)
                health.OnDeathEvent += health_OnDeathEvent;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            // Runs backwards because Remove deletes entries from the list.
            for (int i = activeVfx.Count - 1; i >= 0; i--)
            {
                // && binds tighter than ||, so only timed entries are decremented. Example: 0.05 s
                // left with 33 ms frames reaches -0.016 s on the second frame, and the entry is
                // removed. A disposed object is removed either way.
                if (activeVfx[i].HasDuration && (activeVfx[i].Duration -= Scene.DeltaTime) <= Time.Zero || activeVfx[i].GameObject.IsDisposed())
                    Remove(activeVfx[i].Template);
            }
        }

        public override void OnPostUpdate()
        {
            base.OnPostUpdate();
            // Resets each active effect's world rotation to identity every post-update, so the
            // parent's rotation does not turn it.
            foreach(var vfx in activeVfx)
                vfx.GameObject.WorldRotation = Quaternion.Identity;
        }

        public override void OnStop()
        {
            base.OnStop();

            if (health != null)
                health.OnDeathEvent -= health_OnDeathEvent;

            RemoveAll();
        }

        void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            RemoveAll();
        }

        /// <summary>
        /// Bookkeeping for one active effect; Duration holds the remaining time and counts down
        /// only when HasDuration is set.
        /// </summary>
        public class Vfx
        {
            public Template Template;
            public GameObject GameObject;
            public Time Duration;
            public bool HasDuration;
            public Action OnStop;
        }
    }
}
