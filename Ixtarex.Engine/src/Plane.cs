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
            return new Plane(normal, -normal.Dot(point));
        }

        /// <summary>
        /// The plane through three points; its normal is (p1 - p0) x (p2 - p0).
        /// </summary>
        public static Plane FromPoints(Vector3 p0, Vector3 p1, Vector3 p2)
        {
            return FromPointNormal(p0, (p1 - p0).Cross(p2 - p0));
        }

        /// <summary>
        /// Where the infinite line through line.Start and line.End meets the plane; a vector of NaN
        /// when the line runs parallel to it.
        /// </summary>
        public Vector3 IntersectWithLine(Line3 line)
        {
            var direction = line.End - line.Start;
            float denominator = Normal.Dot(direction);
            if (denominator == 0)
                return new Vector3(float.NaN, float.NaN, float.NaN);

            float t = -(Normal.Dot(line.Start) + D) / denominator;
            return line.Start + t * direction;
        }
    }
}
