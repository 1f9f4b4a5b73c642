/*
 * Blinks a building through a pulse-curve color overlay handed to a ColorOverlayHandlerComponent.
 * The overlay is built once, OnStart finds the handler and disables the component, and activation
 * and deactivation add and remove that same overlay.
 */
using Ixtarex.Engine;

namespace Game
{
   [Component("Game Specific/Buildings/Building Blink", false)]
    public class BuildingBlinkComponent : Component
    {
        ColorOverlayHandlerComponent handler;
        PulseCurveOverlay overlay;

        public BuildingBlinkComponent()
        {
            // The default curve goes from 1 at time 0 down to 0.4 at time 0.5, with clamp wrap
            // modes at both ends.
            Curve curveTmp;
            Curve curve = new Curve();
            curve.Add(new Vector2(0f, 1f), CurveInterpolation.Linear);
            curve.Add(new Vector2(0.5f, 0.4f), CurveInterpolation.Smooth);
            curveTmp = curve;
            curveTmp.BeforeWrapMode = CurveWrapMode.Clamp;
        curveTmp.AfterWrapMode = CurveWrapMode.Clamp;
            overlay = new PulseCurveOverlay(Color.Black, curveTmp, -1f);
        }

        public Curve Curve
        {
            get { return overlay.BlinkCurve; }
            set { overlay.BlinkCurve = value; }
        }

        public override void OnStart()
        {
            base.OnStart();

            // Looks up the handler only if none is set yet.
            if(handler == null)
                handler = GetComponent<ColorOverlayHandlerComponent>();

            // Disabled after the lookup, so the blink starts off.
            this.Enabled = false;
        }

        public override void OnActivate()
        {
            base.OnActivate();

            // Without a handler, nothing is added or removed.
            if(handler != null)
                handler.AddOverlay(overlay);
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();

            if(handler != null)
                handler.RemoveOverlay(overlay);
        }

        /// <summary>
        /// Forwards to the overlay, like Curve.
        /// </summary>
        public float TimeScale
        {
            get { return overlay.TimeScale; }
            set { overlay.TimeScale = value; }
        }
    }
}
