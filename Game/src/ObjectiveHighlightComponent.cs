/*
 * Shows a highlight effect spawned from HighlightTemplate at the object's world position. The
 * effect is removed by Hide, by the death of the object's HealthComponent or when the component
 * stops. Show keeps at most one effect alive, and Hide lets the effect end itself through
 * IVfxEndTrigger when it has one, otherwise destroying it.
 */
using System.Linq;

using Ixtarex.Sequences;
using Ixtarex.Util;

using Yield = Ixtarex.WaitCommand<bool>;
using Ixtarex.Engine;

namespace Game
{
    [Component("Game Specific/Meta/Objective Highlight", false)]
    class ObjectiveHighlightComponent : Component
    {
        public Template HighlightTemplate { get; set; }

        private GameObject vfxObject;
        
        private HealthComponent health;

        public override void OnStart()
        {
            base.OnStart();
            // A HealthComponent must be on the same object, because the death handler is attached
            // without a null check.
            health = GetComponent<HealthComponent>();
            health.OnDeathEvent += health_OnDeathEvent;
        }

        public override void OnStop()
        {
            base.OnStop();
            health.OnDeathEvent -= health_OnDeathEvent;
            Hide();
        }

        void health_OnDeathEvent(object sender, HealthComponent.DeathEventArgs e)
        {
            Hide();
        }

        public void Show()
        {
            if (HighlightTemplate != null && vfxObject == null)
                vfxObject = GameObject.AddGameObject(HighlightTemplate, GameObject.WorldPosition);
        }

        public void Hide()
        {
            if (vfxObject != null && !vfxObject.IsDisposed())
            {
                var vfx = vfxObject.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
                if (vfx != null) vfx.TriggerEnd();
                else vfxObject.Destroy();
            }
            // Cleared even when the effect was already disposed, so that a later Show can spawn a
            // new one.
            vfxObject = null;
        }
    }
}
