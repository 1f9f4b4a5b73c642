using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Rotation quaternion of four floats, laid out as the native engine expects (x, y, z, w).
	/// The float twin of FixedQuaternion, with the same conventions.
	/// </summary>
	[DebuggerDisplayAttribute("({X}, {Y}, {Z}, {W})")]
	[StructLayout(LayoutKind.Sequential)]
	public struct Quaternion
	{
		public float X;
		public float Y;
		public float Z;
		public float W;

		public static readonly Quaternion Identity = new Quaternion(0, 0, 0, 1);

		Quaternion(float x, float y, float z, float w)
		{
			X = x;
			Y = y;
			Z = z;
			W = w;
		}

		float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z + W * W); } }

		/// <summary>
		/// Exact componentwise compare: q and -q describe the same rotation but compare unequal.
		/// </summary>
		public static bool operator ==(Quaternion lhs, Quaternion rhs) { return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Z == rhs.Z && lhs.W == rhs.W; }
		public static bool operator !=(Quaternion lhs, Quaternion rhs) { return !(lhs == rhs); }

		/// <summary>
		/// Hamilton product: the result applies rhs first, then lhs.
		/// </summary>
		public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
		{
			return new Quaternion(lhs.W * rhs.X + lhs.X * rhs.W + lhs.Y * rhs.Z - lhs.Z * rhs.Y,
								lhs.W * rhs.Y + lhs.Y * rhs.W + lhs.Z * rhs.X - lhs.X * rhs.Z,
								lhs.W * rhs.Z + lhs.Z * rhs.W + lhs.X * rhs.Y - lhs.Y * rhs.X,
								lhs.W * rhs.W - lhs.X * rhs.X - lhs.Y * rhs.Y - lhs.Z * rhs.Z);
		}

		/// <summary>
		/// Rotates the vector: v + 2w(q×v) + 2q×(q×v), which is q·v·q⁻¹ for a unit quaternion.
		/// </summary>
		public static Vector3 operator *(Quaternion lhs, Vector3 rhs)
		{
			Vector3 qvector = new Vector3(lhs.X, lhs.Y, lhs.Z);
			Vector3 cross1 = qvector.Cross(rhs);
			Vector3 cross2 = qvector.Cross(cross1);
			return rhs + cross1 * (2 * lhs.W) + cross2 * 2;
		}

		public override bool Equals(object obj) { return obj is Quaternion && this == (Quaternion)obj; }

		public override int GetHashCode()
		{
			int hash = 17;
			hash = hash * 23 + X.GetHashCode();
			hash = hash * 23 + Y.GetHashCode();
			hash = hash * 23 + Z.GetHashCode();
			hash = hash * 23 + W.GetHashCode();
			return hash;
		}

		public override string ToString() { return "(" + X + ", " + Y + ", " + Z + ", " + W + ")"; }

		public static Quaternion FromBaseValues(float x, float y, float z, float w)
		{
			return new Quaternion(x, y, z, w);
		}

		/// <summary>
		/// Rotation of angle about axis; a positive angle about Up turns Front to Right. Unit length
		/// only if the axis is.
		/// </summary>
		public static Quaternion FromAngleAxis(Angle angle, Vector3 axis)
		{
			float half = angle.Radians / 2;
			float sina = (float)Math.Sin(half);
			return new Quaternion(sina * axis.X, sina * axis.Y, sina * axis.Z, (float)Math.Cos(half));
		}

		/// <summary>
		/// Euler angles in degrees: X pitch, Y yaw, Z roll, as FixedQuaternion.FromEuler.
		/// </summary>
		public static Quaternion FromEulerDeg(Vector3 v)
		{
			double hx = v.X * Math.PI / 360, hy = v.Y * Math.PI / 360, hz = v.Z * Math.PI / 360;
			double xc = Math.Cos(hx), xs = Math.Sin(hx);
			double yc = Math.Cos(hy), ys = Math.Sin(hy);
			double zc = Math.Cos(hz), zs = Math.Sin(hz);
			double yc_zc = yc * zc, ys_zs = ys * zs, yc_zs = yc * zs, ys_zc = ys * zc;
			return new Quaternion((float)(xs * yc_zc - xc * ys_zs),
								(float)(xc * ys_zc + xs * yc_zs),
								(float)(xc * yc_zs - xs * ys_zc),
								(float)(xc * yc_zc + xs * ys_zs)).GetNormalized();
		}

		/// <summary>
		/// Euler angles in degrees, the inverse of FromEulerDeg.
		/// </summary>
		Vector3 ToEulerDeg()
		{
			// Terms of the equivalent rotation matrix, each already doubled.
			float xx = 2 * X * X, yy = 2 * Y * Y, zz = 2 * Z * Z;
			float xy = 2 * X * Y, xz = 2 * X * Z, xw = 2 * X * W;
			float yz = 2 * Y * Z, yw = 2 * Y * W, zw = 2 * Z * W;
			float row0col0 = 1 - yy - zz;
			float row0col1 = xy + zw;
			float row0col2 = GameMath.Clamp(xz - yw, -1f, 1f);
			float row1col0 = xy - zw;
			float row1col1 = 1 - xx - zz;
			float row2col0 = yz + xw;
			float row2col2 = 1 - yy - xx;

			double y = -Math.Asin(row0col2);
			double x, z;
			double cosY = Math.Cos(y);
			// At pitch ±90 degrees X and Z turn about the same axis: X is fixed at zero.
			if (Math.Abs(cosY) > 1e-6)
			{
				x = Math.Atan2(row2col0 / cosY, row2col2 / cosY);
				z = Math.Atan2(row0col1 / cosY, row0col0 / cosY);
			}
			else
			{
				x = 0;
				z = Math.Atan2(-row1col0, row1col1);
			}
			return new Vector3(Angle.FromRadians((float)x).Normalize(AngleNormalizeMode.PositiveTurn).Degrees,
							Angle.FromRadians((float)y).Normalize(AngleNormalizeMode.PositiveTurn).Degrees,
							Angle.FromRadians((float)z).Normalize(AngleNormalizeMode.PositiveTurn).Degrees);
		}

		/// <summary>
		/// Pitch about Right, then yaw about Up (by -yaw, so a positive yaw turns Front to Left).
		/// </summary>
		public static Quaternion FromYawPitch(Angle yaw, Angle pitch)
		{
			return FromAngleAxis(-yaw, Vector3.Up) * FromAngleAxis(pitch, Vector3.Right);
		}

		/// <summary>
		/// The inverse of FromYawPitch, for rotations without roll.
		/// </summary>
		public void ToYawPitch(out Angle yaw, out Angle pitch)
		{
			Vector3 euler = ToEulerDeg();
			yaw = Angle.FromDegrees(-euler.Y);
			pitch = Angle.FromDegrees(euler.X);
			// A roll near 180 degrees means the pitch went past vertical: the same facing is
			// pitch + 180 and 180 - yaw.
			if ((euler.Z > 179 && euler.Z < 181) || (euler.Z < -179 && euler.Z > -181))
			{
				pitch = (Angle.FromDegrees(180) + pitch).Normalize(AngleNormalizeMode.AroundZero);
				yaw = (Angle.FromDegrees(180) - yaw).Normalize(AngleNormalizeMode.AroundZero);
			}
		}

		/// <summary>
		/// Spherical interpolation along the shorter arc; t is not clamped.
		/// </summary>
		public static Quaternion Slerp(Quaternion fromQ, Quaternion toQ, float t)
		{
			float cosOmega = fromQ.X * toQ.X + fromQ.Y * toQ.Y + fromQ.Z * toQ.Z + fromQ.W * toQ.W;
			// q and -q are the same rotation: flipping takes the shorter arc.
			if (cosOmega < 0)
			{
				fromQ = new Quaternion(-fromQ.X, -fromQ.Y, -fromQ.Z, -fromQ.W);
				cosOmega = -cosOmega;
			}
			float s0, s1;
			if (1 - cosOmega > 0.0001f)
			{
				double omega = Math.Acos(Math.Min(cosOmega, 1f));
				double sinOmega = Math.Sin(omega);
				s0 = (float)(Math.Sin(omega * (1 - t)) / sinOmega);
				s1 = (float)(Math.Sin(omega * t) / sinOmega);
			}
			else
			{
				// Nearly equal rotations: sin(omega) nears zero, a linear blend is used.
				s0 = 1 - t;
				s1 = t;
			}
			return new Quaternion(s0 * fromQ.X + s1 * toQ.X, s0 * fromQ.Y + s1 * toQ.Y,
								s0 * fromQ.Z + s1 * toQ.Z, s0 * fromQ.W + s1 * toQ.W).GetNormalized();
		}

		/// <summary>
		/// The shortest rotation that turns the direction fromDir into toDir (any lengths).
		/// </summary>
		public static Quaternion FromToRotation(Vector3 fromDir, Vector3 toDir)
		{
			Vector3 from = fromDir.GetNormalized();
			Vector3 to = toDir.GetNormalized();
			float dot = from.Dot(to);
			if (dot >= 1 - 1e-6f)
			{
				return Identity;
			}
			if (dot <= -1 + 1e-6f)
			{
				// Opposite vectors: any perpendicular axis works. X is crossed with the source,
				// and Y is used if the source lies along X.
				Vector3 axis = new Vector3(1, 0, 0).Cross(from);
				if (axis.LengthSq < 1e-12f)
				{
					axis = new Vector3(0, 1, 0).Cross(from);
				}
				return FromAngleAxis(Angle.FromRadians((float)Math.PI), axis.GetNormalized());
			}
			// s = 2cos(θ/2), so cross/s has length sin(θ/2) and w = s/2.
			float s = (float)Math.Sqrt((1 + dot) * 2);
			Vector3 c = from.Cross(to) / s;
			return new Quaternion(c.X, c.Y, c.Z, s / 2).GetNormalized();
		}

		Quaternion GetNormalized()
		{
			float length = Length;
			return new Quaternion(X / length, Y / length, Z / length, W / length);
		}
	}
}
