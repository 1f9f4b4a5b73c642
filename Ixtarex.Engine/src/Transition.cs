using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A value going from Value0 to Value1 over a length of time, after an optional delay. The
    /// owner advances CurrentTime; Value and IsDone follow from it.
    /// </summary>
    public class Transition
    {
        /// <summary>
        /// How the value leaves Value0 (first smoothing) and reaches Value1 (second smoothing).
        /// </summary>
        public enum Smoothing
        {
            Linear,
            Smooth,
        }

        public float Value0 { get; private set; }
        public float Value1 { get; private set; }
        public Smoothing Smoothing0 { get; private set; }
        public Smoothing Smoothing1 { get; private set; }
        public float Delay { get; private set; }
        public float Duration { get; private set; }
        public float CurrentTime { get; set; }

        /// <param name="time">Length of the transition in seconds, unless duration is given.</param>
        /// <param name="delay">Seconds spent at Value0 before the transition starts.</param>
        /// <param name="duration">Length of the transition in seconds; replaces time when above 0.</param>
        public Transition(float time, float Value0, float Value1, Smoothing smoothing0 = Smoothing.Linear, Smoothing smoothing1 = Smoothing.Linear, float delay = 0f, float duration = 0f)
        {
            this.Value0 = Value0;
            this.Value1 = Value1;
            Smoothing0 = smoothing0;
            Smoothing1 = smoothing1;
            Delay = Math.Max(0f, delay);
            Duration = Math.Max(0f, duration > 0f ? duration : time);
            CurrentTime = 0f;
        }

        /// <summary>
        /// Progress from 0 to 1 after the smoothing is applied.
        /// </summary>
        public float Progress
        {
            get
            {
                if (Duration <= 0f)
                    return CurrentTime >= Delay ? 1f : 0f;
                float t = GameMath.Clamp01((CurrentTime - Delay) / Duration);
                bool smoothStart = Smoothing0 == Smoothing.Smooth;
                bool smoothEnd = Smoothing1 == Smoothing.Smooth;
                if (smoothStart && smoothEnd)
                    return t * t * (3f - 2f * t);
                if (smoothStart)
                    return t * t;
                if (smoothEnd)
                    return 1f - (1f - t) * (1f - t);
                return t;
            }
        }

        public float Value
        {
            get { return Value0 + (Value1 - Value0) * Progress; }
        }

        public bool IsDone
        {
            get { return CurrentTime >= Delay + Duration; }
        }
    }
}
