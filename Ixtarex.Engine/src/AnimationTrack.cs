/*
 * Turns a time into a value and writes it to every property matched by PropertyName. The time is
 * mapped through Curve to a fraction, which then interpolates between Values.Min and Values.Max.
 * Properties are looked up on the owning component lazily, on the first Update after PropertyName
 * changes.
 */
using System.Collections.Generic;
using Ixtarex.Util;


namespace Ixtarex.Engine
{
    public class AnimationTrack
    {
        private IEnumerable<PropertyReference> properties;
        private string propertyName;
        /// <summary>
        /// Set whenever PropertyName changes, so the next Update resolves the properties again.
        /// </summary>
        private bool dirty;

        public AnimationTrack()
        {
            // Goes through the setter: the field starts as null, so assigning "" differs, marks
            // the track dirty, and makes the first Update resolve the name.
            PropertyName = "";
            // The default curve runs from (0,0) to (1,1) with cubic interpolation at both points.
            Curve = new Curve() {
                {Vector2.Zero, CurveInterpolation.Cubic },
                {Vector2.One,  CurveInterpolation.Cubic }};

            Values = new Range<float>(0.0f, 1.0f);

            properties = null;
        }

        public void Update(AnimationComponent component, Time time)
        {
            if (dirty)
                ParsePropertyName(component);

            if (properties != null)
            {
                float t = Curve.Evaluate(time.Seconds);
                // With Values 10..20 and a curve result of 0.5, every matched property is set to
                // 15.
                float value = GameMath.Lerp(Values.Min, Values.Max, t);

                foreach (var p in properties)
                    p.SetValue(value);
            }
        }

        void ParsePropertyName(AnimationComponent component)
        {
            if (!dirty)
                return;

            dirty = false;
            // References are created by the component passed into Update, so the names resolve
            // against that component.
            properties = component.CreatePropertyReferences(PropertyName);
        }

        public string PropertyName
        {
            get { return propertyName; }
            set
            {
                if (propertyName != value)
                {
                    propertyName = value;
                    dirty = true;
                }
            }
        }

        public Curve Curve  { get; set; }
        public Range<float> Values { get; set; }
    }
}
