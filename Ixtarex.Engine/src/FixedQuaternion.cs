using System;
using System.ComponentModel;
using System.Globalization;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Fixed-point quaternion. Methods that build or combine rotations return unit length, except
	/// FromAngleAxis, FromBaseValues, Inverse and the general FromToRotation case, which keep
	/// whatever length their inputs give.
	/// </summary>
	public struct FixedQuaternion
	{
		#region Class variables
		public Fix X;
		public Fix Y;
		public Fix Z;
		public Fix W;
		#endregion

		#region Constants
		public static readonly FixedQuaternion Identity;
		#endregion

		#region Constructors
		static FixedQuaternion()
		{
			Identity = new FixedQuaternion(Fix.Zero, Fix.Zero, Fix.Zero, Fix.One);
			// This registers the type converter on the floating-point Quaternion type, not on this
			// struct.
			TypeDescriptor.AddAttributes(typeof(Quaternion), new TypeConverterAttribute(typeof(QuaternionTypeConverter)));
		}
		#endregion


		#region Properties
		public bool IsUnit { get { return LengthSq == Fix.One; } }
		Fix Length { get { return GameMath.Sqrt(X*X + Y*Y + Z*Z + W*W); } }
		Fix LengthSq { get { return X*X + Y*Y + Z*Z + W*W; } }
		#endregion

		#region Constructors
		FixedQuaternion(Fix x, Fix y, Fix z, Fix w) : this()
		{
			X = x;
			Y = y;
			Z = z;
			W = w;
		}
		#endregion

		#region Comparison
		/// <summary>
		/// Exact componentwise compare: q and -q describe the same rotation but compare unequal.
		/// </summary>
		public static bool operator ==(FixedQuaternion lhs, FixedQuaternion rhs)
		{
			return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Z == rhs.Z && lhs.W == rhs.W;
		}

		public static bool operator !=(FixedQuaternion lhs, FixedQuaternion rhs)
		{
			return lhs.X != rhs.X || lhs.Y != rhs.Y || lhs.Z != rhs.Z || lhs.W != rhs.W;
		}

		/// <summary>
		/// Hamilton product (apply rhs first, then lhs), renormalized so fixed-point rounding does
		/// not build up over chained rotations. A zero-length operand makes the divide in
		/// GetNormalized use zero.
		/// </summary>
		public static FixedQuaternion operator *(FixedQuaternion lhs, FixedQuaternion rhs)
		{
			return new FixedQuaternion(lhs.W * rhs.X + lhs.X * rhs.W + lhs.Y * rhs.Z - lhs.Z * rhs.Y,
										lhs.W * rhs.Y + lhs.Y * rhs.W + lhs.Z * rhs.X - lhs.X * rhs.Z,
										lhs.W * rhs.Z + lhs.Z * rhs.W + lhs.X * rhs.Y - lhs.Y * rhs.X,
										lhs.W * rhs.W - lhs.X * rhs.X - lhs.Y * rhs.Y - lhs.Z * rhs.Z).GetNormalized();
		}

		/// <summary>
		/// Computes v + 2w(q×v) + 2q×(q×v). This equals the rotation q·v·q⁻¹ only when the
		/// quaternion is unit length; there is no normalization here.
		/// </summary>
		public static FixedVector3 operator *(FixedQuaternion lhs, FixedVector3 rhs)
		{
			FixedVector3 qvector = new FixedVector3(lhs.X, lhs.Y, lhs.Z);
			FixedVector3 cross1 = qvector.Cross(rhs);
			FixedVector3 cross2 = qvector.Cross(cross1);

			cross1 *= (Fix)2 * lhs.W;
			cross2 *= (Fix)2;

			return rhs + cross1 + cross2;
		}

        public override bool Equals(object obj)
        {
            return obj != null && obj is FixedQuaternion && this == (FixedQuaternion)obj;
        }

        public bool Equals(FixedQuaternion q)
        {
            return this == q;
        }

        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash*23 + X.GetHashCode();
            hash = hash*23 + Y.GetHashCode();
            hash = hash*23 + Z.GetHashCode();
            hash = hash*23 + W.GetHashCode();
            return hash;
        }

        public override string ToString()
        {
            return "(" + X + ", " + Y + ", " + Z + ", " + W + ")";
        }

		public static explicit operator Quaternion(FixedQuaternion v)
		{
			return Quaternion.FromBaseValues((float)v.X, (float)v.Y, (float)v.Z, (float)v.W);
		}
		#endregion


		#region Public methods

		/// <summary>
		/// Create a quaternion representing the specified base values.
		/// </summary>
		/// <param name="x">The X coordinate.</param>
		/// <param name="y">The Y coordinate.</param>
		/// <param name="z">The Z coordinate.</param>
		/// <param name="w">The W coordinate.</param>
		/// <returns></returns>
		public static FixedQuaternion FromBaseValues(Fix x, Fix y, Fix z, Fix w)
		{	
			return new FixedQuaternion(x, y, z, w);
		}

		/// <summary>
		/// Create a quaternion from Euler angles in radians.
		/// </summary>
		/// <param name="v">Euler angles in radians.</param>
		public static FixedQuaternion FromEulerRad(FixedVector3 v)
		{
			return FromEuler(FixedAngle.FromRadians(v.X), FixedAngle.FromRadians(v.Y), FixedAngle.FromRadians(v.Z));
		}

		/// <summary>
		/// Create a quaternion from Euler angles in degrees.
		/// </summary>
		/// <param name="v">Euler angles in degrees.</param>
		public static FixedQuaternion FromEulerDeg(FixedVector3 v)
		{
			return FromEuler(FixedAngle.FromDegrees(v.X), FixedAngle.FromDegrees(v.Y), FixedAngle.FromDegrees(v.Z));
		}

		/// <summary>
		/// Create a quaternion from Euler angles.
		/// </summary>
		/// <param name="x">X angle (pitch)</param>
		/// <param name="y">Y angle (yaw)</param>
		/// <param name="z">Z angle (roll)</param>
		public static FixedQuaternion FromEuler(FixedAngle x, FixedAngle y, FixedAngle z)
		{
			// Quaternion components use half angles, e.g. a 90° input gives sin/cos of 45°.
			FixedAngle newX = FixedAngle.FromRadians(x.radians / (Fix)2);
			FixedAngle newY = FixedAngle.FromRadians(y.radians / (Fix)2);
			FixedAngle newZ = FixedAngle.FromRadians(z.radians / (Fix)2);
			Fix xc = GameMath.Cos(newX);
			Fix xs = GameMath.Sin(newX);
			Fix yc = GameMath.Cos(newY);
			Fix ys = GameMath.Sin(newY);
			Fix zc = GameMath.Cos(newZ);
			Fix zs = GameMath.Sin(newZ);
			Fix yc_zc = yc*zc, ys_zs = ys*zs, yc_zs = yc*zs, ys_zc = ys*zc;
			return new FixedQuaternion(xs * yc_zc - xc * ys_zs,
			                      xc * ys_zc + xs * yc_zs,
			                      xc * yc_zs - xs * ys_zc,
			                      xc * yc_zc + xs * ys_zs).GetNormalized();
		}

		/// <summary>
		/// Create a quaternion from an angle and an axis.
		/// </summary>
		/// <param name="angle">The angle.</param>
		/// <param name="axis">The axis (unit recommended).</param>
		public static FixedQuaternion FromAngleAxis(FixedAngle angle, FixedVector3 axis)
		{
			// The result is unit length only if the axis is.
			FixedAngle newAngle = FixedAngle.FromRadians(angle.radians / (Fix)2);
			Fix sina = GameMath.Sin(newAngle);
			return new FixedQuaternion(sina * axis.X, sina * axis.Y, sina * axis.Z, GameMath.Cos(newAngle));
		}

		/// <summary>
		/// Calculates the equivalent Euler angles of the quaternion.
		/// </summary>
		/// <returns>Euler angles as a FixedVector3 containing angles in radians.</returns>
		public FixedVector3 ToEulerRad()
		{
			FixedAngle x, y, z;
			ToEuler(out x, out y, out z);
			return new FixedVector3(x.radians, y.radians, z.radians);
		}

		/// <summary>
		/// Calculates the equivalent Euler angles of the quaternion.
		/// </summary>
		/// <returns>Euler angles as a FixedVector3 containing angles in degrees.</returns>
		public FixedVector3 ToEulerDeg()
		{
			FixedAngle x, y, z;
			ToEuler(out x, out y, out z);
			return new FixedVector3(x.Degrees, y.Degrees, z.Degrees);
		}

		/// <summary>
		/// Calculates the equivalent Euler angles of the quaternion.
		/// </summary>
		/// <param name="x">Angle around X axis.</param>
		/// <param name="y">Angle around Y axis.</param>
		/// <param name="z">Angle around Z axis.</param>
		public void ToEuler(out FixedAngle x, out FixedAngle y, out FixedAngle z)
		{
			// Terms of the equivalent 3x3 rotation matrix, each already doubled.
			Fix c = (Fix)2;
			Fix xx = c * X * X;
			Fix yy = c * Y * Y;
			Fix zz = c * Z * Z;
			Fix xy = c * X * Y;
			Fix xz = c * X * Z;
			Fix xw = c * X * W;
			Fix yz = c * Y * Z;
			Fix yw = c * Y * W;
			Fix zw = c * Z * W;
			Fix row0col0 = Fix.One - yy - zz;
			Fix row0col1 = xy + zw;
			// Rounding can push this term past ±1, outside the domain of Asin.
			Fix row0col2 = GameMath.Clamp(xz - yw, -Fix.One, Fix.One);
			Fix row1col0 = xy - zw;
			Fix row1col1 = Fix.One - xx - zz;
			Fix row2col0 = yz + xw;
			Fix row2col2 = Fix.One - yy - xx;

			y = FixedAngle.FromRadians(-Fix.One * GameMath.Asin(row0col2).radians);
			Fix cosY = GameMath.Cos(y);
			// When cosY is zero (pitch ±90°), X and Z rotate about the same axis. X is then fixed
			// at zero and Z is taken from the second matrix row, which avoids dividing by zero.
			if (GameMath.Abs(cosY) > Fix.Zero)
			{
				Fix mulLocal = Fix.One / cosY;
				Fix tmp1 = row2col2 * mulLocal;
				Fix tmp2 = row2col0 * mulLocal;
				x = GameMath.Atan2(tmp2, tmp1);
				tmp1 = row0col0 * mulLocal;
				tmp2 = row0col1 * mulLocal;
				z = GameMath.Atan2(tmp2, tmp1);
			}
			else
			{
				x = FixedAngle.FromRadians(Fix.Zero);
				var tmp1 = row1col1;
				var tmp2 = -Fix.One * row1col0;
				z = GameMath.Atan2(tmp2, tmp1);
			}
			x.Normalize(AngleNormalizeMode.PositiveTurn);
			y.Normalize(AngleNormalizeMode.PositiveTurn);
			z.Normalize(AngleNormalizeMode.PositiveTurn);
		}

		/// <summary>
		/// Calculates the equivalent axis-angle representation from the quaternion.
		/// </summary>
		/// <param name="angle">The resulting angle.</param>
		/// <param name="axis">The resulting axis.</param>
		public void ToAngleAxis(out FixedAngle angle, out FixedVector3 axis)
		{
			// A zero vector part has no axis. A W outside [-1, 1] has no Acos. Both fall back to a
			// zero angle about +Y.
			Fix length = GameMath.Sqrt(X * X + Y * Y + Z * Z);
			if(length == Fix.Zero || W > Fix.One || W < -Fix.One)
			{
				angle = FixedAngle.FromRadians(Fix.Zero);
				axis = new FixedVector3(Fix.Zero, Fix.One, Fix.Zero);
				return;
			}
			Fix mulLocal = Fix.One / length;

			angle = FixedAngle.FromRadians((Fix)2 * GameMath.Acos(W).radians);
			axis = new FixedVector3(X * mulLocal, Y * mulLocal, Z * mulLocal);
		}

		/// <summary>
		/// Create a Quaternion from yaw and pitch.
		/// </summary>
		/// <param name="yaw">The yaw.</param>
		/// <param name="pitch">The pitch.</param>
		/// <returns></returns>
		public static FixedQuaternion FromYawPitch(FixedAngle yaw, FixedAngle pitch)
		{
			FixedQuaternion quaternionIn1 = FromAngleAxis(-yaw, FixedVector3.Up);
			FixedQuaternion quaternionIn2 = FromAngleAxis(pitch, FixedVector3.Right);
			return quaternionIn1 * quaternionIn2;
		}

		/// <summary>
		/// Convert a quaternion to yaw and pitch
		/// </summary>
		/// <param name="yaw">The yaw angle.</param>
		/// <param name="pitch">The pitch angle.</param>
		public void ToYawPitch(out FixedAngle yaw, out FixedAngle pitch)
		{
			var euler = ToEulerDeg();

			// Yaw is negated to match FromYawPitch, which rotates by -yaw about Up.
			yaw = FixedAngle.FromDegrees(-euler.Y);
			pitch = FixedAngle.FromDegrees(euler.X);

			// A roll near 180° means the pitch went past vertical. The same facing is given with
			// pitch + 180 and 180 - yaw. E.g. euler (10, 30, 180) gives pitch 190 → -170 and yaw
			// 180 - (-30) = 210 → -150.
			if ((euler.Z > (Fix)179 && euler.Z < (Fix)181) || (euler.Z < (Fix)(-179) && euler.Z > (Fix)(-181)))
			{
				pitch = FixedAngle.FromDegrees((Fix)180) + pitch;
				yaw = FixedAngle.FromDegrees((Fix)180) - yaw;

				pitch = pitch.Normalize(AngleNormalizeMode.AroundZero);
				yaw = yaw.Normalize(AngleNormalizeMode.AroundZero);
			}
		}
		
		/// <summary>
		/// Returns the inverted Quaternion.
		/// </summary>
		/// <returns>The inverted quaternion.</returns>
		public FixedQuaternion Inverse()
		{
			// The conjugate. It equals the inverse only for a unit quaternion.
			return new FixedQuaternion(-Fix.One * X, -Fix.One * Y, -Fix.One * Z, W);
		}

		/// <summary>
		/// Spherical linear interpolation from current Quarternion to argument Quarternion.
		/// </summary>
		/// <param name="toQ">The Quaternion to interpolate to.</param>
		/// <param name="t">The unclamped interpolant parameter. Usually in the interval [0.0f; 1.0f].</param>
		public FixedQuaternion Slerp(FixedQuaternion toQ, Fix t)
		{
			return Slerp(this, toQ, t);
		}

		/// <summary>
		/// Spherical linear interpolation between two Quaternions.
		/// </summary>
		/// <param name="fromQ">The first Quaternion.</param>
		/// <param name="toQ">The second Quaternion.</param>
		/// <param name="t">The unclamped interpolant parameter. Usually in the interval [0.0f; 1.0f].</param>
		public static FixedQuaternion Slerp(FixedQuaternion fromQ, FixedQuaternion toQ, Fix t)
		{
			Fix cosOmega = fromQ.X * toQ.X + fromQ.Y * toQ.Y + fromQ.Z * toQ.Z + fromQ.W * toQ.W;

			// q and -q are the same rotation. Flipping fromQ makes the interpolation take the
			// shorter arc.
			if(cosOmega < Fix.Zero)
			{
				fromQ = new FixedQuaternion(-Fix.One * fromQ.X, -Fix.One * fromQ.Y, -Fix.One * fromQ.Z, -Fix.One * fromQ.W);
				cosOmega *= -Fix.One;
			}

			FixedAngle omega;
			Fix s1, s0;
			if(cosOmega + Fix.One > Fix.Ratio(5, 100))
			{
				// Within 0.05 of cos = 1 the sine of omega nears zero, so the linear blend below
				// is used instead of dividing by it.
				if ((Fix.One - cosOmega) >= Fix.Ratio(5,100))
				{
					omega = GameMath.Acos(cosOmega);
					Fix invSineOmega = Fix.One / GameMath.Sin(omega);
					s0 = GameMath.Sin(omega * (Fix.One - t)) * invSineOmega;
					s1 = GameMath.Sin(omega * t) * invSineOmega;
					var ret = Add(Multiply(fromQ, s0), Multiply(toQ, s1));
						// Normalising the quaternion here gives much better results but
						// might tamper with the speed too much depending on code optimization.
						return ret.GetNormalized();
				}
				else
				{
					var ret = Add(Multiply(fromQ, Fix.One-t), Multiply(toQ, t));
						return ret.GetNormalized();
				}
					}
					
					toQ = new FixedQuaternion(-Fix.One * fromQ.Y, fromQ.X, -Fix.One * fromQ.W, fromQ.Z);
					s0 = GameMath.Sin(FixedAngle.FromRadians(GameMath.PiFixed * (Fix.Ratio(1,2) - t)));
					s1 = GameMath.Sin(FixedAngle.FromRadians(GameMath.PiFixed * t));
			var v1 = Add(Multiply(s0, fromQ), Multiply(s1, toQ));
			return v1.GetNormalized();
		}

		/// <summary>
		/// Create a quaternion that rotates one unit vector to another.
		/// </summary>
		/// <param name="fromDir">The source direction (should be unit).</param>
		/// <param name="toDir">The destination direction (should be unit).</param>
		public static FixedQuaternion FromToRotation(FixedVector3 fromDir, FixedVector3 toDir)
		{
			FixedVector3 from = fromDir;
			FixedVector3 to = toDir;
			// Copies are normalized so the dot product is the cosine of the angle between them.
			from.Normalize();
			to.Normalize();
			
			Fix dot = from.Dot(to);
			if(dot >= Fix.One - Fix.Epsilon)
			{
				return Identity;
			}
			else if(dot <= -Fix.One + Fix.Epsilon)
			{
				// For opposite vectors any perpendicular axis works. X is crossed with the source,
				// and Y is used if the source lies along X.
				FixedVector3 axis = new FixedVector3(Fix.One, Fix.Zero, Fix.Zero);
				axis = axis.Cross(fromDir);
				if(axis.LengthSq == Fix.Zero)
				{
					axis.Set(Fix.Zero, Fix.One, Fix.Zero);
					axis = axis.Cross(fromDir);
				}
				axis.Normalize();
				return FromAngleAxis(FixedAngle.FromRadians(GameMath.PiFixed), axis);
			}
			else
			{
				// s = 2cos(θ/2), so cross/s has length sin(θ/2) and w = s/2. For a 90° turn: dot
				// 0, s ≈ 1.414, w ≈ 0.707.
				Fix s = GameMath.Sqrt((Fix.One + dot) * (Fix)2);
				Fix invs = Fix.One / s;

				FixedVector3 c = from.Cross(to) * invs;

				return new FixedQuaternion(
					c.X,
					c.Y,
					c.Z,
					s * Fix.Ratio(1, 2));
			}
		}

		/// <summary>
		/// Create a quaternion that rotates one unit vector to another.
		/// </summary>
		/// <param name="fromDir">The source direction (should be unit).</param>
		/// <param name="toDir">The destination direction (should be unit).</param>
		/// <param name="maxMovement">The angle of the rotation is clamped to be between that angle and zero (should be positive).</param>
		public static FixedQuaternion FromToRotation(FixedVector3 fromDir, FixedVector3 toDir, FixedAngle maxMovement)
		{
			// The angle is normalized first, so the limit is compared as a positive turn.
			maxMovement.Normalize(AngleNormalizeMode.PositiveTurn);
			Fix max = maxMovement.radians;
			FixedAngle measuredAngle = fromDir.AngleBetween(toDir);
			measuredAngle.Normalize(AngleNormalizeMode.PositiveTurn);
			if(measuredAngle.radians > max)
			{
				// The slerp fraction limits the turn. E.g. a 90° turn with a 45° limit uses t =
				// 0.5.
				return Slerp(Identity, FromToRotation(fromDir, toDir), max / measuredAngle.radians);
			}
			else
			{
				return FromToRotation(fromDir, toDir);
			}
		}

		/// <summary>
		/// Create a quaternion that rotates one unit quaternion to another.
		/// </summary>
		/// <param name="fromQ">The source direction (should be unit).</param>
		/// <param name="toQ">The destination direction (should be unit).</param>
		public static FixedQuaternion FromToRotation(FixedQuaternion fromQ, FixedQuaternion toQ)
		{
			// Only the effect on Front is compared, so any roll difference about Front is not in
			// the result.
			return FromToRotation(fromQ * FixedVector3.Front, toQ * FixedVector3.Front);
		}

		/// <summary>
		/// Create a quaternion that rotates one unit vector to another.
		/// </summary>
		/// <param name="fromQ">The source rotation (should be unit).</param>
		/// <param name="toQ">The destination rotation (should be unit).</param>
		/// <param name="maxMovement">The angle of the rotation is clamped to be between that angle and zero (should be positive).</param>
		public static FixedQuaternion FromToRotation(FixedQuaternion fromQ, FixedQuaternion toQ, FixedAngle maxMovement)
		{
			return FromToRotation(fromQ * FixedVector3.Front, toQ * FixedVector3.Front, maxMovement);
		}

		/// <summary>
		/// Precondition: non-zero length, since every component is divided by it.
		/// </summary>
		void Normalize()
		{
			Fix length = Length;
			X /= length;
			Y /= length;
			Z /= length;
			W /= length;
		}

		FixedQuaternion GetNormalized()
		{
			Fix length = Length;
			return new FixedQuaternion(X/length, Y/length, Z/length, W/length);
		}

		static FixedQuaternion Add(FixedQuaternion q1, FixedQuaternion q2)
		{
			return new FixedQuaternion(q1.X + q2.X, q1.Y + q2.Y, q1.Z + q2.Z, q1.W + q2.W);
		}

		static FixedQuaternion Multiply(FixedQuaternion q1, Fix f)
		{
			return new FixedQuaternion(f * q1.X, f * q1.Y, f * q1.Z, f * q1.W);
		}
		static FixedQuaternion Multiply(Fix f, FixedQuaternion q1)
		{
			return new FixedQuaternion(f * q1.X, f * q1.Y, f * q1.Z, f * q1.W);
		}

		/// <summary>
		/// A null string throws from Trim. Values use the invariant culture, so '.' is the decimal
		/// mark. ',' and ';' are both separators and may be mixed. On failure the output is
		/// Identity.
		/// </summary>
		public static bool TryParse(string str, out FixedQuaternion quaternion)
        {
			// (x, y, z, w) or (x; y; z; w)

			str = str.Trim('(', ')', ' ');
			var tok = str.Split(';', ',');

			// Exactly four tokens are required. "1,5" with a comma decimal would split into extra
			// tokens.
			if (tok.Length != 4)
			{
				quaternion = Identity;
				return false;
			}

			Fix newX, newY, newZ, newW;
			if (!(Fix.TryParse(tok[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out newX) &&
				Fix.TryParse(tok[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out newY) &&
				Fix.TryParse(tok[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out newZ) &&
				Fix.TryParse(tok[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out newW)))
			{
				quaternion = Identity;
				return false;
			}

			quaternion = new FixedQuaternion(newX, newY, newZ, newW);
			return true;
        }
		#endregion
	}
}
