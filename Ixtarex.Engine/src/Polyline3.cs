using System.Collections.Generic;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Open chain of 3D vertices.
	/// </summary>
	public class Polyline3
	{
		readonly List<Vector3> vertices;

		public Polyline3(int capacity)
		{
			vertices = new List<Vector3>(capacity);
		}

		public int NumVertices { get { return vertices.Count; } }

		public Vector3 this[int index] { get { return vertices[index]; } }

		public void AddVertex(Vector3 v)
		{
			vertices.Add(v);
		}

		/// <summary>
		/// The sum of the segment lengths.
		/// </summary>
		public float Length
		{
			get
			{
				float length = 0;
				for (int i = 1; i < vertices.Count; i++)
				{
					length += Vector3.Distance(vertices[i - 1], vertices[i]);
				}
				return length;
			}
		}

		/// <summary>
		/// The point at fraction t of the length, walking from the first vertex; t is clamped to
		/// [0, 1]. E.g. t = 0.5 on a chain of segments 1 and 3 lies 1 unit into the second one.
		/// </summary>
		public Vector3 Lerp(float t)
		{
			if (vertices.Count == 1)
			{
				return vertices[0];
			}
			float remaining = GameMath.Clamp01(t) * Length;
			for (int i = 1; i < vertices.Count; i++)
			{
				float segment = Vector3.Distance(vertices[i - 1], vertices[i]);
				if (remaining <= segment && segment > 0)
				{
					return Vector3.Lerp(vertices[i - 1], vertices[i], remaining / segment);
				}
				remaining -= segment;
			}
			return vertices[vertices.Count - 1];
		}
	}
}
