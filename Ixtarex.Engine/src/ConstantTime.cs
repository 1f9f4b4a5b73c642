/*
 * Represents a duration as a whole number of milliseconds in an immutable struct. Factories build
 * it from frames (100 ms each), milliseconds, seconds, minutes and hours, and every arithmetic,
 * comparison and unit-conversion member reads that one integer. Float inputs and scale factors are
 * rounded to whole milliseconds through GameMath.RoundInt, so sub-millisecond parts are lost. An
 * explicit conversion to Time and division operators that mix both types link it to Time.
 */
using System;

namespace Ixtarex.Engine
{
	public struct ConstantTime : IComparable<ConstantTime>, IEquatable<ConstantTime>
	{
		/// <summary>
		/// Fixed frame length that FromFrames, FromMilliseconds and Frames all depend on, so
		/// changing it changes how many frames a stored duration reports.
		/// </summary>
		static readonly int MillisecondsPerFrame = 100;

		public static readonly ConstantTime Zero = FromFrames(0);
		/// <summary>
		/// The smallest nonzero step the struct names is one frame, which is 100 ms, not one
		/// millisecond.
		/// </summary>
		public static readonly ConstantTime Epsilon = FromFrames(1);

		public static ConstantTime FromFrames(int frames) {
			return new ConstantTime(frames * MillisecondsPerFrame);
		}

		public static ConstantTime FromMilliseconds(int milliseconds) {
			// Any value below one frame, negatives included, collapses to Zero. Values at or above
			// it are kept exactly, so 50 gives 0 ms while 150 gives 150 ms, not a frame multiple.
			if(milliseconds < MillisecondsPerFrame) return ConstantTime.Zero;
			return new ConstantTime(milliseconds);
		}

		public static ConstantTime FromSeconds(float seconds) {
			// Unlike FromMilliseconds there is no one-frame floor here, so 0.05 seconds becomes 50
			// ms.
			int milliseconds = GameMath.RoundInt(seconds * 1000f);
			return new ConstantTime(milliseconds);
		}

		public static ConstantTime FromMinutes(float minutes) {
			int milliseconds = GameMath.RoundInt(minutes * 60f * 1000f);
			return new ConstantTime(milliseconds);
		}

		public static ConstantTime FromHours(float hours) {
			int milliseconds = GameMath.RoundInt(hours * 60f * 60f * 1000f);
			return new ConstantTime(milliseconds);
		}

		int milliseconds;

		ConstantTime(int milliseconds) {
			this.milliseconds = milliseconds;
		}

		#region Conversions

		public static explicit operator Time (ConstantTime value) {
			return Time.FromMilliseconds(value.milliseconds);
		}

		#endregion

		public static ConstantTime operator+(ConstantTime a, ConstantTime b) {
			return new ConstantTime(a.milliseconds + b.milliseconds);
		}

		public static ConstantTime operator-(ConstantTime a, ConstantTime b) {
			return new ConstantTime(a.milliseconds - b.milliseconds);
		}

		public static ConstantTime operator*(ConstantTime a, float b) {
			// Scales and then rounds to whole milliseconds, so 300 ms times 0.5 gives 150 ms.
			int whileError = GameMath.RoundInt(b * a.milliseconds);
			return new ConstantTime(whileError);
		}

		public static ConstantTime operator*(float a, ConstantTime b) {
			int whileError = GameMath.RoundInt(a * b.milliseconds);
			return new ConstantTime(whileError);
		}

		public static ConstantTime operator/(ConstantTime a, float b) {
			int whileError = GameMath.RoundInt(a.milliseconds / b);
			return new ConstantTime(whileError);
		}

		public static float operator/(ConstantTime a, ConstantTime b) {
			// The divisor is cast first so the division is done in float, and 150 ms over 100 ms
			// yields 1.5 rather than integer 1.
			return a.milliseconds / (float)b.milliseconds;
		}

		public static float operator/(ConstantTime a, Time b) {
			return a.milliseconds / b.Milliseconds;
		}

		public static float operator/(Time a, ConstantTime b) {
			return a.Milliseconds / b.milliseconds;
		}

		public static ConstantTime operator-(ConstantTime a) {
			return new ConstantTime(-a.milliseconds);
		}

		public static bool operator>(ConstantTime a, ConstantTime b) {
			return a.milliseconds > b.milliseconds;
		}

		public static bool operator<(ConstantTime a, ConstantTime b) {
			return a.milliseconds < b.milliseconds;
		}

		public static bool operator>=(ConstantTime a, ConstantTime b) {
			return a.milliseconds >= b.milliseconds;
		}

		public static bool operator<=(ConstantTime a, ConstantTime b) {
			return a.milliseconds <= b.milliseconds;
		}

		public static bool operator==(ConstantTime a, ConstantTime b) {
			return a.milliseconds == b.milliseconds;
		}

		public static bool operator!=(ConstantTime a, ConstantTime b) {
			return a.milliseconds != b.milliseconds;
		}

		public int CompareTo(ConstantTime other) {
			// The sign of the millisecond difference gives the order, and the magnitude carries no
			// meaning beyond that.
			return milliseconds - other.milliseconds;
		}

		public override bool Equals(object other) {
			return other is ConstantTime && (this == (ConstantTime)other);
		}

		public override int GetHashCode() {
			return milliseconds.GetHashCode();
		}

		public override string ToString() {
			return milliseconds.ToString() + " ms";
		}

		public bool Equals(ConstantTime other) {
			return this == other;
		}

		#region Properties

		public float Hours { get { return milliseconds * 1f/(60f*60f*1000f); } }
		public float Minutes { get { return milliseconds * 1f/(60f*1000f); } }
		public float Seconds { get { return milliseconds * 1f/1000f; } }
		public int Milliseconds { get { return milliseconds; } }

		/// <summary>
		/// Integer division truncates toward zero, so 250 ms reports 2 frames and -250 ms reports
		/// -2.
		/// </summary>
		public int Frames { get { return milliseconds / MillisecondsPerFrame; } }

		#endregion
	}

}
