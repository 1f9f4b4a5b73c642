/*
 * Checks the engine's math types against worked values: Fix fixed-point rounding, parsing and
 * printing, GameMath roots and trigonometry, angle normalization, quaternion rotations, seeded
 * FastRandom, Curve wrapping, MathExpression parsing and Color32 packing. Float results go through
 * the two Near helpers with a tolerance, because they are not exact. Fixed-point results are
 * compared on their raw integer.
 */
using System;
using System.Globalization;
using System.Linq;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class MathTests
	{
		static void Near(float expected, float actual, float tolerance = 1e-4f)
		{
			Assert.True(Math.Abs(expected - actual) <= tolerance, "expected " + expected + ", got " + actual);
		}

		static void Near(Vector3 expected, Vector3 actual)
		{
			Near(expected.X, actual.X);
			Near(expected.Y, actual.Y);
			Near(expected.Z, actual.Z);
		}

		// Fixed point: 16 fractional bits, products and quotients rounded to nearest, halves away
		// from zero, so results are the same on every machine and symmetric in sign.
		[Theory]
		[InlineData(1, 3, 21845)]
		[InlineData(2, 3, 43691)]
		[InlineData(-2, 3, -43691)]
		[InlineData(1, 2, 32768)]
		public void FixRatioRoundsToNearestStep(int numerator, int denominator, long raw)
		{
			// Raw is the value times 65536. 1/3 gives 21845.33, which rounds to 21845. 2/3 gives
			// 43690.67, which rounds to 43691, and -2/3 mirrors it to -43691. Dividing two Fix
			// values must land on the same step.
			Assert.Equal(raw, Fix.Ratio(numerator, denominator).Raw);
			Assert.Equal(Fix.Ratio(numerator, denominator), (Fix)numerator / (Fix)denominator);
		}

		[Fact]
		public void FixProductRoundsHalfAwayFromZero()
		{
			Fix half = Fix.Ratio(1, 2);
			// Half of one step is 0.5 raw unit, rounded away from zero to 1, or to -1 when
			// negative. A quarter step is 0.25, which rounds to 0.
			Assert.Equal(1, (half * Fix.Epsilon).Raw);
			Assert.Equal(-1, (-half * Fix.Epsilon).Raw);
			Assert.Equal(0, (Fix.Ratio(1, 4) * Fix.Epsilon).Raw);
			Assert.Equal((Fix)6, (Fix)2 * (Fix)3);
			Assert.Throws<DivideByZeroException>(() => Fix.One / Fix.Zero);
		}

		[Theory]
		[InlineData("1.5", 98304)]
		[InlineData("-0.25", -16384)]
		[InlineData("0.00001", 1)]
		public void FixParsesInvariantAndPrintsExactly(string text, long raw)
		{
			Fix value = Fix.Parse(text, CultureInfo.InvariantCulture);
			// 1.5 × 65536 = 98304 and -0.25 × 65536 = -16384. 0.00001 × 65536 ≈ 0.66, which rounds
			// to the smallest step, 1.
			Assert.Equal(raw, value.Raw);
			Fix parsed;
			Assert.True(Fix.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed));
			Assert.Equal(value, parsed);
			Assert.Equal(value, (Fix)(float)value);
		}

		[Fact]
		public void FixSqrtAndTrigAreAccurateToAFewSteps()
		{
			// √2 × 65536 ≈ 92681.9, which rounds to 92682.
			Assert.Equal(92682, GameMath.Sqrt((Fix)2).Raw);
			Assert.Equal((Fix)3, GameMath.Sqrt((Fix)9));
			Assert.Throws<ArgumentOutOfRangeException>(() => GameMath.Sqrt(-Fix.One));

			// A tolerance of 3e-5 allows about two steps of 1/65536 ≈ 1.5e-5.
			Near(0.5f, (float)GameMath.Sin(FixedAngle.FromDegrees((Fix)30)), 3e-5f);
			Near(-1f, (float)GameMath.Cos(FixedAngle.FromDegrees((Fix)180)), 3e-5f);
			Near(-0.7071068f, (float)GameMath.Sin(FixedAngle.FromDegrees((Fix)(-135))), 3e-5f);
			Near(135f, (float)GameMath.Atan2(Fix.One, -Fix.One).Degrees, 0.01f);
			Near(-45f, (float)GameMath.Atan2(-Fix.One, Fix.One).Degrees, 0.01f);
			Near(180f, (float)GameMath.Atan2(Fix.Zero, -Fix.One).Degrees, 0.01f);
			Near(60f, (float)GameMath.Acos(Fix.Ratio(1, 2)).Degrees, 0.01f);
		}

		[Theory]
		[InlineData(270f, AngleNormalizeMode.AroundZero, -90f)]
		[InlineData(-180f, AngleNormalizeMode.AroundZero, 180f)]
		[InlineData(-90f, AngleNormalizeMode.PositiveTurn, 270f)]
		[InlineData(720f, AngleNormalizeMode.PositiveTurn, 0f)]
		[InlineData(90f, AngleNormalizeMode.NegativeTurn, -270f)]
		public void AngleNormalizeWraps(float degrees, AngleNormalizeMode mode, float expected)
		{
			// The cases show that AroundZero maps -180 to 180, PositiveTurn maps 720 to 0, and
			// NegativeTurn turns 90 into -270.
			Near(expected, Angle.FromDegrees(degrees).Normalize(mode).Degrees, 1e-3f);
			Near(expected, (float)FixedAngle.FromDegrees((Fix)degrees).Normalize(mode).Degrees, 0.01f);
		}

		[Fact]
		public void QuaternionRotatesVectors()
		{
			Quaternion yaw = Quaternion.FromAngleAxis(Angle.FromDegrees(90), Vector3.Up);
			Near(Vector3.Right, yaw * Vector3.Front);
			// A 90° turn about Up carries Front to Right. Three turns make 270°, which carries it
			// to Left.
			Near(Vector3.Left, (yaw * yaw * yaw) * Vector3.Front);
			Near(Vector3.Back, Quaternion.FromToRotation(Vector3.Front, Vector3.Back) * Vector3.Front);
			Near(new Vector3(0, 0, 2), Quaternion.FromToRotation(Vector3.Up, Vector3.Front) * new Vector3(0, 2, 0));

			Vector3 halfway = Quaternion.Slerp(Quaternion.Identity, yaw, 0.5f) * Vector3.Front;
			// Halfway to the 90° yaw is a 45° turn, so Front ends at (√0.5, 0, √0.5).
			Near(new Vector3((float)Math.Sqrt(0.5), 0, (float)Math.Sqrt(0.5)), halfway);
			Near(90f, Vector3.AngleAroundAxis(Vector3.Front, Vector3.Right, Vector3.Up).Degrees, 1e-3f);

			FixedQuaternion fixedYaw = FixedQuaternion.FromAngleAxis(FixedAngle.FromDegrees((Fix)90), FixedVector3.Up);
			Near(Vector3.Right, (Vector3)(fixedYaw * FixedVector3.Front));
		}

		// The fixed-point 2D directions point as the engine's other vectors do.
		[Fact]
		public void FixedVector2DirectionsMatchTheOtherVectors()
		{
			Assert.Equal(new FixedVector2(FixedVector3.Right), FixedVector2.Right);
			Assert.Equal((FixedVector2)new Vector2(Vector3.Left.X, Vector3.Left.Y), FixedVector2.Left);
			Assert.Equal(new FixedVector2(FixedVector3.Up), FixedVector2.Up);
		}

		[Theory]
		[InlineData(30f, 20f)]
		[InlineData(-120f, -45f)]
		public void YawPitchRoundTrips(float yawDegrees, float pitchDegrees)
		{
			Angle yaw, pitch;
			Quaternion.FromYawPitch(Angle.FromDegrees(yawDegrees), Angle.FromDegrees(pitchDegrees)).ToYawPitch(out yaw, out pitch);
			Near(yawDegrees, yaw.Normalize(AngleNormalizeMode.AroundZero).Degrees, 1e-2f);
			Near(pitchDegrees, pitch.Normalize(AngleNormalizeMode.AroundZero).Degrees, 1e-2f);
		}

		[Fact]
		public void YawPitchIgnoresASmallNegativeRoll()
		{
			Angle yaw, pitch;
			Quaternion.FromEulerDeg(new Vector3(20f, 30f, -10f)).ToYawPitch(out yaw, out pitch);
			// The expected values show the Euler X read back as pitch and Y read back as yaw with
			// its sign reversed. The -10° roll leaves both within 0.01°.
			Near(-30f, yaw.Normalize(AngleNormalizeMode.AroundZero).Degrees, 1e-2f);
			Near(20f, pitch.Normalize(AngleNormalizeMode.AroundZero).Degrees, 1e-2f);

			FixedAngle fixedYaw, fixedPitch;
			FixedQuaternion.FromEulerDeg(new FixedVector3((Fix)20, (Fix)30, (Fix)(-10))).ToYawPitch(out fixedYaw, out fixedPitch);
			Near(-30f, (float)fixedYaw.Normalize(AngleNormalizeMode.AroundZero).Degrees, 1e-2f);
			Near(20f, (float)fixedPitch.Normalize(AngleNormalizeMode.AroundZero).Degrees, 1e-2f);
		}

		[Fact]
		public void FastRandomRepeatsItsSequenceForASeed()
		{
			var a = new FastRandom(1234);
			var b = new FastRandom(1234);
			var other = new FastRandom(1235);
			int[] first = Enumerable.Range(0, 50).Select(i => a.Next()).ToArray();
			Assert.Equal(first, Enumerable.Range(0, 50).Select(i => b.Next()).ToArray());
			Assert.NotEqual(first, Enumerable.Range(0, 50).Select(i => other.Next()).ToArray());
			// SequenceId counts the draws made: 50 after the 50 calls above.
			Assert.Equal(50, a.SequenceId);

			for (int i = 0; i < 1000; i++)
			{
				// The upper bound is exclusive, so (-3, 4) yields -3 through 3. An empty range
				// such as (7, 7) returns 7.
				int v = a.Next(-3, 4);
				Assert.InRange(v, -3, 3);
				Assert.InRange(a.NextDouble(), 0.0, 0.9999999999);
			}
			Assert.Equal(7, a.Next(7, 7));
		}

		[Theory]
		[InlineData(CurveWrapMode.Clamp, 1.5f, 1f)]
		[InlineData(CurveWrapMode.Loop, 1.25f, 0.25f)]
		[InlineData(CurveWrapMode.Mirror, 1.25f, 0.75f)]
		public void CurveInterpolatesAndWraps(CurveWrapMode wrap, float x, float expected)
		{
			// Keys (1,1) and (0,0) give 0.5 at x = 0.5. Past x = 1, AfterWrapMode decides the
			// result: Clamp holds 1, Loop restarts at 0.25, and Mirror reflects to 0.75.
			var curve = new Curve { { new Vector2(1, 1), CurveInterpolation.Linear }, { Vector2.Zero, CurveInterpolation.Linear } };
			curve.AfterWrapMode = wrap;
			Near(0.5f, curve.Evaluate(0.5f));
			Near(expected, curve.Evaluate(x));

			var smooth = new Curve { { Vector2.Zero, CurveInterpolation.Smooth }, { Vector2.One, CurveInterpolation.Smooth } };
			// The expected value equals 3t² − 2t³ at t = 0.25, which is 0.1875 − 0.03125 =
			// 0.15625.
			Near(0.15625f, smooth.Evaluate(0.25f));
		}

		[Theory]
		[InlineData("Background + 2", true, 12f)]
		[InlineData("(1 + 2) * -2.5", true, -7.5f)]
		[InlineData("2 + 3 * 4", true, 14f)]
		[InlineData("Unknown", false, 0f)]
		[InlineData("2 +", false, 0f)]
		public void MathExpressionEvaluates(string text, bool ok, float expected)
		{
			float value;
			// The resolver gives every name the value 10 but reports only Background as known, so
			// Background + 2 is 12. An unknown name or a dangling operator fails and leaves 0.
			Assert.Equal(ok, MathExpression.ParseAndEvaluate(text, (string name, out float v) =>
			{
				v = 10;
				return name == "Background";
			}, out value));
			Near(expected, value);
		}

		[Theory]
		[InlineData(PixelFormat.A8R8G8B8, 0x40102030u)]
		[InlineData(PixelFormat.R8G8B8A8, 0x10203040u)]
		[InlineData(PixelFormat.B8G8R8A8, 0x30201040u)]
		public void Color32PacksInFormatOrder(PixelFormat format, uint expected)
		{
			var c = new Color32 { R = 0x10, G = 0x20, B = 0x30, A = 0x40 };
			// With R 0x10, G 0x20, B 0x30 and A 0x40, A8R8G8B8 puts A in the highest byte, giving
			// 0x40102030.
			Assert.Equal(expected, c.ToUInt(format));
			Assert.Equal(c.ToUInt(format), ((Color32)(Color)c).ToUInt(format));
		}
	}
}
