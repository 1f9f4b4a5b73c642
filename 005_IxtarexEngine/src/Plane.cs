namespace Ixtarex.Engine
{
    /// <summary>
    /// The plane of points p with Normal·p + D = 0. The normal is kept as given, not normalised.
    /// </summary>
    public class Plane
    {
        public Vector3 Normal { get; private set; }
        public float D { get; private set; }

        /// <summary>
        /// The ground plane y = 0.
        /// </summary>
        public static readonly Plane XZ = new Plane(new Vector3(0, 1, 0), 0);

        public Plane(Vector3 normal, float d)
        {
            Normal = normal;
            D = d;
        }

        public static Plane FromPointNormal(Vector3 point, Vector3 normal)
        {
            return new Plane(normal, -Dot(normal, point));
        }

        /// <summary>
        /// The plane through three points; its normal is (p1 - p0) x (p2 - p0).
        /// </summary>
        public static Plane FromPoints(Vector3 p0, Vector3 p1, Vector3 p2)
        {
            float ux = p1.X - p0.X, uy = p1.Y - p0.Y, uz = p1.Z - p0.Z;
            float vx = p2.X - p0.X, vy = p2.Y - p0.Y, vz = p2.Z - p0.Z;
            var normal = new Vector3(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
            return FromPointNormal(p0, normal);
        }

        /// <summary>
        /// Where the infinite line through line.Start and line.End meets the plane; a vector of NaN
        /// when the line runs parallel to it.
        /// </summary>
        public Vector3 IntersectWithLine(Line3 line)
        {
            var start = line.Start;
            var end = line.End;
            var direction = new Vector3(end.X - start.X, end.Y - start.Y, end.Z - start.Z);
            float denominator = Dot(Normal, direction);
            if (denominator == 0)
                return new Vector3(float.NaN, float.NaN, float.NaN);

            float t = -(Dot(Normal, start) + D) / denominator;
            return new Vector3(start.X + t * direction.X, start.Y + t * direction.Y, start.Z + t * direction.Z);
        }

        static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
    }
}
