using System;
using Ixtarex.Engine;

namespace Game
{
    /// <summary>
    /// The "+amount" text shown over a building when resources are collected or looted. It
    /// follows its world point on screen while rising, and removes itself after its lifetime.
    /// The HUD calls Update every frame; OnRemove tells it the text has run its lifetime.
    /// </summary>
    class ResourceCollectTextPopup
    {
        /// <summary>
        /// HUD event the text is shown on (as a floating element).
        /// </summary>
        private const string EventId = "SHOW_COLLECT_TEXT";
        private const float LifeTime = 1.5f;
        private const float RiseHeight = 4f;

        private static int nextId;

        private readonly HUDComponent hud;
        private readonly Vector3 worldPosition;
        private readonly int amount;
        private readonly string resourceType;
        private HUDComponent.FloatingElement element;
        private float time;
        private bool removed;

        public event Action OnRemove;

        /// <summary>
        /// resourceType names the resource icon to show; empty shows the amount alone.
        /// </summary>
        public ResourceCollectTextPopup(HUDComponent hud, int amount, string resourceType, Vector3 worldPosition)
        {
            this.hud = hud;
            this.amount = amount;
            this.resourceType = resourceType ?? "";
            this.worldPosition = worldPosition;

            element = hud.CreateFloatingElement(EventId, ++nextId, Data());
        }

        public void Update()
        {
            if (removed)
                return;

            time += hud.Scene.DeltaTime.Seconds;
            if (time >= LifeTime)
            {
                Remove();
                if (OnRemove != null)
                    OnRemove();
                return;
            }

            element.Data = Data();
        }

        public void Remove()
        {
            if (removed)
                return;

            removed = true;
            element.Dispose();
        }

        private object Data()
        {
            float ratio = GameMath.Clamp01(time / LifeTime);
            Vector2 screen = hud.Scene.MainCamera.WorldToScreenRatio(worldPosition + ratio * RiseHeight * Vector3.Up);
            return new { id = element != null ? element.ID : nextId, text = "+" + amount, resource = resourceType, x = screen.X, y = screen.Y, alpha = 1f - ratio };
        }
    }
}
