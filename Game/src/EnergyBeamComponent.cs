/*
 * Stretches a beam between two points. SetFromTo places the object at the start and turns the
 * beam's up axis toward the end point. It then scales Y to the distance, divided by
 * BeamNativeDimensions so the model's native size maps to one unit. With ScaleDuration_ms above
 * zero the beam starts almost flat, and each tickScale call grows it to full length over that many
 * milliseconds. SetFromTo must run before tickScale, since it sets toAdjust and length.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Linq;

namespace Game
{
    [ComponentAttribute("Game Specific/Utils/Energy Beam", false)]
    class EnergyBeamComponent : Ixtarex.Engine.Component
    {
        public EnergyBeamComponent()
        {
            BeamNativeDimensions = Ixtarex.Engine.Vector3.One;
            ScaleDuration_ms = 0.0f;
            myTimer = 0f;
        }

        private float myTimer;
        private GameObject toAdjust;
        private float length;
        public float ScaleDuration_ms { get; set; }
        public Vector3 BeamNativeDimensions { get; set; }
        public GameObject BeamObject { get; set; }

        public override void OnStart()
        {
            base.OnStart();

            GameObject toSet = BeamObject != null ? BeamObject : GameObject;
            // Normalises the native size to one unit until SetFromTo gives a real length.
            toSet.LocalScale = Ixtarex.Engine.Vector3.One / BeamNativeDimensions;
        }

        public void tickScale(float deltaTime_ms)
        {
            if (ScaleDuration_ms > 0)
            {
                myTimer += deltaTime_ms;
                float scaleProgress = myTimer / ScaleDuration_ms;

                if (scaleProgress > 1)
                    scaleProgress = 1.0f;

                toAdjust.LocalScale = new Vector3(1.0f, length * scaleProgress, 1.0f) / BeamNativeDimensions;
            }
        }

        public void SetFromTo(Vector3 from, Vector3 to)
        {
            Vector3 v = to - from;
            length = v.Length;

            // Coincident points have no direction, so the beam points up with length 1.
            if (length <= 1e-6f)
            {
                v = Vector3.Up;
                length = 1.0f;
            }

            GameObject.WorldPosition = from;
            toAdjust = BeamObject != null ? BeamObject : GameObject;
            toAdjust.LocalRotation = Ixtarex.Engine.Quaternion.FromToRotation(Ixtarex.Engine.Vector3.Up, v);

            if (ScaleDuration_ms == 0)
            {
                toAdjust.LocalScale = new Vector3(1.0f, length, 1.0f) / BeamNativeDimensions;
            }
            else
            {
                // Starts at 1/10000 of the length; tickScale then grows it.
                toAdjust.LocalScale = new Vector3(1.0f, length*0.0001f, 1.0f) / BeamNativeDimensions;
            }

        }
    }
}
