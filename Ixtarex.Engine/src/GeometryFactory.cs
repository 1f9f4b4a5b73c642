/*
 * Builds sphere, cone, cylinder and cube meshes as colored vertex arrays and 16-bit index arrays,
 * and appends each as an indexed triangle list part to a MeshComponent through extension methods.
 * Each builder fills positions, unit normals and one color. It writes two triangles per grid quad,
 * or fan triangles for caps, then creates the part with the given material or a temporary default
 * color material. It uploads both arrays, sets the triangle count and refreshes the component's
 * bounding box. Cone and cylinder orient a local frame, whose y axis runs from start to end, with
 * the Transform helper. The glitch namespace below declares constant enums for render-target
 * attachments, material types, pixel formats and texture filters.
 */
using System;
using glitch;

namespace Ixtarex.Engine
{
	public static class GeometryFactory
	{		public struct GeometryVertex
		{
			/// <summary>
			/// The attributes mark the position, normal and channel-0 color fields of the vertex
			/// layout.
			/// </summary>
			[VertexPosition]
			public Vector3 Position;
			[VertexNormal]
			public Vector3 Normal;
			[VertexColor(0)]
			public Color32 Color;
		}

		/// <summary>
		/// Extension method, called as meshComponent.CreateSphere(...). The grid is thetaSegments
		/// longitude columns by phiSegments latitude bands. Indices are shorts, so vertexCount must
		/// stay at or below 32768; the defaults give 2145.
		/// </summary>
		public static IMeshPart<GeometryFactory.GeometryVertex> CreateSphere(this MeshComponent meshComponent,
			Vector3 center, float radius, Color32 color, Material material = null, int thetaSegments = 64, int phiSegments = 32)
		{
			// One extra column and row close the grid: column thetaSegments repeats column 0 at
			// longitude 2π, and rows 0 and phiSegments each collapse to a pole. With the defaults
			// this is 65 × 33 = 2145 vertices.
			int vertexCount = (thetaSegments + 1) * (phiSegments + 1);
			GeometryFactory.GeometryVertex[] vertices = new GeometryFactory.GeometryVertex[vertexCount];
			// Six indices per quad, forming two triangles; the defaults give 64 × 32 × 6 = 12288
			// indices, or 4096 triangles.
			int indexCount = thetaSegments * phiSegments * 6;
			short[] indices = new short[indexCount];
			for (int i = 0; i <= thetaSegments; i++)
			{
				// Longitude runs from 0 to 2π over the columns; with 64 segments one step is about
				// 0.098 radians.
				float longitude = i * 3.1415927f * 2f / thetaSegments;
				for (int j = 0; j <= phiSegments; j++)
				{
					// Latitude runs from -π/2 at j = 0 (bottom pole, y = -1) to +π/2 at j =
					// phiSegments (top pole).
					float latitude = -1.5707964f + j * 3.1415927f / phiSegments;
					// Vertices are stored column by column, each column holding phiSegments + 1
					// latitude steps.
					int vertexIndex = i * (phiSegments + 1) + j;
					// Unit direction on the sphere: at longitude 0 and latitude 0 it is (1, 0, 0),
					// and the minus on z makes longitude π/2 point along -z.
					float x = (float)Math.Cos((double)longitude) * (float)Math.Cos((double)latitude);
					float y = (float)Math.Sin((double)latitude);
					float z = -(float)Math.Sin((double)longitude) * (float)Math.Cos((double)latitude);
					vertices[vertexIndex].Position = center + new Vector3(x, y, z) * radius;
					// The unscaled direction is the outward unit normal, so normals stay correct
					// for any radius or center.
					vertices[vertexIndex].Normal = new Vector3(x, y, z);
					vertices[vertexIndex].Color = color;
				}
			}
			// Each quad spans columns k and k+1 and rows l and l+1. Column thetaSegments
			// duplicates column 0, so no wrap-around index is needed.
			for (int k = 0; k < thetaSegments; k++)
			{
				for (int l = 0; l < phiSegments; l++)
				{
					// First triangle is (k,l), (k+1,l), (k+1,l+1), with vertex index = column ×
					// (phiSegments + 1) + row, as in the vertex loop. For k = 0 and l = 0 with
					// phiSegments 32 it is 0, 33, 34.
					indices[(k * phiSegments + l) * 6] = (short)(k * (phiSegments + 1) + l);
					indices[(k * phiSegments + l) * 6 + 1] = (short)((k + 1) * (phiSegments + 1) + l);
					indices[(k * phiSegments + l) * 6 + 2] = (short)((k + 1) * (phiSegments + 1) + (l + 1));
					// Second triangle is (k+1,l+1), (k,l+1), (k,l), closing the quad with the same
					// winding; for k = 0 and l = 0 it is 34, 1, 0.
					indices[(k * phiSegments + l) * 6 + 3] = (short)((k + 1) * (phiSegments + 1) + (l + 1));
					indices[(k * phiSegments + l) * 6 + 4] = (short)(k * (phiSegments + 1) + (l + 1));
					indices[(k * phiSegments + l) * 6 + 5] = (short)(k * (phiSegments + 1) + l);
				}
			}
			IMeshPart<GeometryFactory.GeometryVertex> meshPart;
			// Without a material, a default color material is created for the AddPart call and
			// disposed when the using block ends.
			if (material == null)
			{
				using (Material tmp = Material.CreateDefault(DefaultMaterialType.Color))
				{
					meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, vertexCount, indexCount, tmp);
				}
			}
			else
			{
				meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, vertexCount, indexCount, material);
			}
			meshPart.SetVertices(vertices);
			meshPart.SetIndices(indices);
			// Triangle count, since each triangle uses three consecutive indices of the list.
			meshPart.PrimitiveCount = indexCount / 3;
			// Called after the vertices are set, so the bounds are recomputed with the new
			// geometry in place.
			meshComponent.UpdateBoundingBox();
			return meshPart;
		}

		public static IMeshPart<GeometryFactory.GeometryVertex> CreateCylinder(this MeshComponent meshComponent, Vector3 start, Vector3 end,
			float radius, bool capped, Color32 color, Material material = null, int thetaSegments = 32, int lengthSegments = 16)
		{
			// Passes the same radius for both ends and forwards its own lengthSegments default of
			// 16, not CreateCone's default of 6.
			return CreateCone(meshComponent, start, end, radius, radius, capped, color, material, thetaSegments, lengthSegments);
		}

		/// <summary>
		/// Builds the side as thetaSegments columns of lengthSegments rings and adds optional fan
		/// caps. Start and end must differ, because the axis is normalized and the slope divides by
		/// the length. With the defaults and both caps this gives 32 × 6 + 2 × 33 = 258 vertices
		/// and 32 × 6 × 6 + 2 × 96 = 1344 indices.
		/// </summary>
		public static IMeshPart<GeometryFactory.GeometryVertex> CreateCone(this MeshComponent meshComponent, Vector3 start, Vector3 end,
			float startRadius, float endRadius, bool capped, Color32 color, Material material = null, int thetaSegments = 32, int lengthSegments = 6)
		{
			// Side grid: thetaSegments columns around the axis by lengthSegments rings along it;
			// lengthSegments must be at least 2, since the ring step divides by lengthSegments - 1.
			int vertexCount = thetaSegments * lengthSegments;
			// Sized for thetaSegments × lengthSegments quads, but the index loop fills only
			// lengthSegments - 1 per column. The six slots left in each column stay 0, which gives
			// triangles that repeat vertex 0.
			int indexCount = thetaSegments * lengthSegments * 6;
			int startCapVertexOffset = 0;
			int startCapIndexOffset = 0;
			int endCapVertexOffset = 0;
			int endCapIndexOffset = 0;
			// A cap is built only for a nonzero radius, since a zero-radius end is a single point.
			// Caps are appended after the side, so their offsets are positive for positive segment
			// counts, and later code uses offset > 0 to test whether a cap exists.
			if (capped && startRadius != 0f)
			{
				startCapVertexOffset = vertexCount;
				startCapIndexOffset = indexCount;
				// A ring of thetaSegments rim vertices plus one center vertex, with one fan
				// triangle per segment.
				vertexCount += thetaSegments + 1;
				indexCount += thetaSegments * 3;
			}
			if (capped && endRadius != 0f)
			{
				endCapVertexOffset = vertexCount;
				endCapIndexOffset = indexCount;
				vertexCount += thetaSegments + 1;
				indexCount += thetaSegments * 3;
			}
			GeometryFactory.GeometryVertex[] vertices = new GeometryFactory.GeometryVertex[vertexCount];
			short[] indices = new short[indexCount];
			// Side is chosen in the XZ plane, perpendicular to the horizontal projection of the
			// axis, which also makes it perpendicular to the axis itself.
			Vector2 flatAxis = new Vector2(end.X, end.Z) - new Vector2(start.X, start.Z);
			Vector2 flatSide = new Vector2(1f, 0f);
			// A vertical axis, where start and end share X and Z, has no horizontal direction, so
			// side falls back to (1, 0), which is world +X.
			if (!flatAxis.IsZero)
			{
				flatAxis.Normalize();
				flatSide = new Vector2(-flatAxis.Y, flatAxis.X);
			}
			Vector3 axis = (end - start).GetNormalized();
			Vector3 side = new Vector3(flatSide.X, 0f, flatSide.Y);
			// side, axis and axisCrossSide form an orthonormal frame: side and axis are unit
			// length and perpendicular, and the cross product is normalized. For start (0,0,0) and
			// end (0,2,0) they are (1,0,0), (0,1,0) and (0,0,-1).
			Vector3 axisCrossSide = axis.Cross(side).GetNormalized();
			// These rows hold the X, Y and Z components of side, axis and axisCrossSide. Transform
			// therefore maps local (x, y, z) to x·side + y·axis + z·axisCrossSide, so local y runs
			// along the cone.
			Vector3 xBasis = new Vector3(side.X, axis.X, axisCrossSide.X);
			Vector3 yBasis = new Vector3(side.Y, axis.Y, axisCrossSide.Y);
			Vector3 zBasis = new Vector3(side.Z, axis.Z, axisCrossSide.Z);
			// Rings are placed at j / (lengthSegments - 1) of this length, so the first ring is at
			// start and the last at end.
			float length = (end - start).Length;

			for (int i = 0; i < thetaSegments; i++)
			{
				float angle = i * 3.1415927f * 2f / thetaSegments;
				for (int j = 0; j < lengthSegments; j++)
				{
					// ringFraction goes from 0 at j = 0 to 1 at the last ring; with lengthSegments
					// 6, ring 3 sits at 0.6. The ring radius is interpolated between the two radii
					// by this fraction.
					float ringFraction = j / (float)(lengthSegments - 1);
					float ringRadius = GameMath.Lerp(startRadius, endRadius, ringFraction);
					int vertexIndex = i * lengthSegments + j;
					// Local point on ring j is a circle of ringRadius in the local XZ plane,
					// raised by ringFraction × length along local y. It is then turned into the
					// world frame and offset by start.
					Vector3 position = new Vector3((float)Math.Cos((double)angle) * ringRadius, j / (float)(lengthSegments - 1) * length, (float)Math.Sin((double)angle) * ringRadius);
					position = GeometryFactory.Transform(position, xBasis, yBasis, zBasis);
					// Radius change per unit length, against which the side normal tilts. For
					// startRadius 1, endRadius 0 and length 1: slope is -1, normalScale ≈ 0.7071,
					// and the local normal is (0.7071·cos, 0.7071, 0.7071·sin), leaning toward the
					// end. For a cylinder the slope is 0 and the normal is purely radial.
					float slope = (endRadius - startRadius) / length;
					// Divides by the length of (1, -slope) so the normal has unit length.
					float normalScale = 1f / GameMath.Sqrt(1f + slope * slope);
					Vector3 normal = new Vector3((float)Math.Cos((double)angle) * normalScale, -slope * normalScale, (float)Math.Sin((double)angle) * normalScale);
					normal = GeometryFactory.Transform(normal, xBasis, yBasis, zBasis);
					vertices[vertexIndex].Position = start + position;
					vertices[vertexIndex].Normal = normal;
					vertices[vertexIndex].Color = color;
				}
			}
			if (startCapVertexOffset > 0)
			{
				float slope = (endRadius - startRadius) / length;
				float slopeRoot = GameMath.Sqrt(1f - slope);
				// The start cap faces away from the cone, along -axis.
				Vector3 capNormal = new Vector3(0f, -1f, 0f);
				capNormal = GeometryFactory.Transform(capNormal, xBasis, yBasis, zBasis);
				for (int k = 0; k < thetaSegments; k++)
				{
					float angle = k * 3.1415927f * 2f / thetaSegments;
					float ringRadius = startRadius;
					int vertexIndex = startCapVertexOffset + k;
					Vector3 position = new Vector3((float)Math.Cos((double)angle) * ringRadius, 0f, (float)Math.Sin((double)angle) * ringRadius);
					position = GeometryFactory.Transform(position, xBasis, yBasis, zBasis);
					vertices[vertexIndex].Position = start + position;
					vertices[vertexIndex].Normal = capNormal;
					vertices[vertexIndex].Color = color;
				}

				// The last vertex of the cap block is the fan center at start; capCenterOffset
				// below points to it.
				vertices[startCapVertexOffset + thetaSegments].Position = start;
				vertices[startCapVertexOffset + thetaSegments].Normal = capNormal;
				vertices[startCapVertexOffset + thetaSegments].Color = color;
			}
			if (endCapVertexOffset > 0)
			{
				float slope = (endRadius - startRadius) / length;
				float slopeRoot = GameMath.Sqrt(1f - slope);
				// The end cap faces along +axis, and its rim sits at local y = length, which is at
				// end.
				Vector3 capNormal = new Vector3(0f, 1f, 0f);
				capNormal = GeometryFactory.Transform(capNormal, xBasis, yBasis, zBasis);
				for (int l = 0; l < thetaSegments; l++)
				{
					float angle = l * 3.1415927f * 2f / thetaSegments;
					float ringRadius = endRadius;
					int vertexIndex = endCapVertexOffset + l;
					Vector3 position = new Vector3((float)Math.Cos((double)angle) * ringRadius, length, (float)Math.Sin((double)angle) * ringRadius);
					position = GeometryFactory.Transform(position, xBasis, yBasis, zBasis);
					vertices[vertexIndex].Position = start + position;
					vertices[vertexIndex].Normal = capNormal;
					vertices[vertexIndex].Color = color;
				}

				vertices[endCapVertexOffset + thetaSegments].Position = end;
				vertices[endCapVertexOffset + thetaSegments].Normal = capNormal;
				vertices[endCapVertexOffset + thetaSegments].Color = color;
			}
			// Side quads wrap around the axis through the modulo; along it they stop at the last
			// ring, so it is not joined back to the first ring.
			for (int m = 0; m < thetaSegments; m++)
			{
				for (int n = 0; n < lengthSegments - 1; n++)
				{
					indices[(m * lengthSegments + n) * 6] = (short)(m * lengthSegments + n);
					// The modulo wraps column thetaSegments - 1 back to column 0, because unlike
					// the sphere the side has no duplicate seam column. Vertex index is column ×
					// lengthSegments + ring.
					indices[(m * lengthSegments + n) * 6 + 1] = (short)((m + 1) % thetaSegments * lengthSegments + n);
					indices[(m * lengthSegments + n) * 6 + 2] = (short)((m + 1) % thetaSegments * lengthSegments + (n + 1) % lengthSegments);
					indices[(m * lengthSegments + n) * 6 + 3] = (short)((m + 1) % thetaSegments * lengthSegments + (n + 1) % lengthSegments);
					indices[(m * lengthSegments + n) * 6 + 4] = (short)(m * lengthSegments + (n + 1) % lengthSegments);
					indices[(m * lengthSegments + n) * 6 + 5] = (short)(m * lengthSegments + n);
				}
			}
			// Each cap block holds thetaSegments rim vertices followed by its center, so the
			// center is at offset + thetaSegments.
			int capCenterOffset = thetaSegments;
			for (int segment = 0; segment < thetaSegments; segment++)
			{
				if (startCapIndexOffset > 0)
				{
					// Fan triangle is rim k, center, rim k+1, with the last rim vertex wrapping
					// back to the first; the end cap uses the same order.
					indices[startCapIndexOffset + segment * 3] = (short)(startCapVertexOffset + segment);
					indices[startCapIndexOffset + segment * 3 + 1] = (short)(startCapVertexOffset + capCenterOffset);
					indices[startCapIndexOffset + segment * 3 + 2] = (short)(startCapVertexOffset + (segment + 1) % thetaSegments);
				}
				if (endCapIndexOffset > 0)
				{
					indices[endCapIndexOffset + segment * 3] = (short)(endCapVertexOffset + segment);
					indices[endCapIndexOffset + segment * 3 + 1] = (short)(endCapVertexOffset + capCenterOffset);
					indices[endCapIndexOffset + segment * 3 + 2] = (short)(endCapVertexOffset + (segment + 1) % thetaSegments);
				}
			}
			IMeshPart<GeometryFactory.GeometryVertex> meshPart;
			if (material == null)
			{
				using (Material tmp = Material.CreateDefault(DefaultMaterialType.Color))
				{
					meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, vertexCount, indexCount, tmp);
				}
			}
			else
			{
				meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, vertexCount, indexCount, material);
			}
			meshPart.SetVertices(vertices);
			meshPart.SetIndices(indices);
			meshPart.PrimitiveCount = indexCount / 3;
			meshComponent.UpdateBoundingBox();
			return meshPart;
		}

		/// <summary>
		/// Returns (source·xBasis, source·yBasis, source·zBasis). With the rows built in CreateCone
		/// this equals source.X·side + source.Y·axis + source.Z·axisCrossSide, which rotates local
		/// directions into world ones without any translation.
		/// </summary>
		private static Vector3 Transform(Vector3 source, Vector3 xBasis, Vector3 yBasis, Vector3 zBasis)
		{
			float x = source.Dot(xBasis);
			float y = source.Dot(yBasis);
			float z = source.Dot(zBasis);
			return new Vector3(x, y, z);
		}

		/// <summary>
		/// Axis-aligned cube of edge length size around center. It is built from 24 vertices, four
		/// per face, so each face carries its own flat normal and faces share no corners.
		/// </summary>
		public static IMeshPart<GeometryFactory.GeometryVertex> CreateCube(this MeshComponent meshComponent, Vector3 center, float size,
			Color32 color, Material material = null, int thetaSegments = 32, int lengthSegments = 16)
		{
			// Face f uses vertices 4f to 4f+3 as the two triangles (4f, 4f+1, 4f+2) and (4f, 4f+2,
			// 4f+3); the 36 indices give 12 triangles.
			short[] indices = new short[]
			{
				0,
				1,
				2,
				0,
				2,
				3,
				4,
				5,
				6,
				4,
				6,
				7,
				8,
				9,
				10,
				8,
				10,
				11,
				12,
				13,
				14,
				12,
				14,
				15,
				16,
				17,
				18,
				16,
				18,
				19,
				20,
				21,
				22,
				20,
				22,
				23
			};
			// Half an edge on each side of center, so size 2 at the origin spans -1 to 1 on every
			// axis.
			float minX = size * -0.5f + center.X;
			float maxX = size * 0.5f + center.X;
			float minY = size * -0.5f + center.Y;
			float maxY = size * 0.5f + center.Y;
			float minZ = size * -0.5f + center.Z;
			float maxZ = size * 0.5f + center.Z;
			// Faces in order are -Z, +X, +Z, -X, +Y, -Y, each listing its four corners in turn
			// around the face.
			GeometryFactory.GeometryVertex[] vertices = new GeometryFactory.GeometryVertex[]
			{				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, minY, minZ),
					Normal = new Vector3(0f, 0f, -1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, maxY, minZ),
					Normal = new Vector3(0f, 0f, -1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, maxY, minZ),
					Normal = new Vector3(0f, 0f, -1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, minY, minZ),
					Normal = new Vector3(0f, 0f, -1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, minY, minZ),
					Normal = new Vector3(1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, maxY, minZ),
					Normal = new Vector3(1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, maxY, maxZ),
					Normal = new Vector3(1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, minY, maxZ),
					Normal = new Vector3(1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, minY, maxZ),
					Normal = new Vector3(0f, 0f, 1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, maxY, maxZ),
					Normal = new Vector3(0f, 0f, 1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, maxY, maxZ),
					Normal = new Vector3(0f, 0f, 1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, minY, maxZ),
					Normal = new Vector3(0f, 0f, 1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, minY, maxZ),
					Normal = new Vector3(-1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, maxY, maxZ),
					Normal = new Vector3(-1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, maxY, minZ),
					Normal = new Vector3(-1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, minY, minZ),
					Normal = new Vector3(-1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, maxY, maxZ),
					Normal = new Vector3(0f, 1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, maxY, minZ),
					Normal = new Vector3(0f, 1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, maxY, minZ),
					Normal = new Vector3(0f, 1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, maxY, maxZ),
					Normal = new Vector3(0f, 1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, minY, minZ),
					Normal = new Vector3(0f, -1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, minY, minZ),
					Normal = new Vector3(0f, -1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(maxX, minY, maxZ),
					Normal = new Vector3(0f, -1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(minX, minY, maxZ),
					Normal = new Vector3(0f, -1f, 0f),
					Color = color
				}
			};
			int vertexCount = vertices.Length;
			int indexCount = indices.Length;
			IMeshPart<GeometryFactory.GeometryVertex> meshPart;
			if (material == null)
			{
				using (Material tmp = Material.CreateDefault(DefaultMaterialType.Color))
				{
					meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, vertexCount, indexCount, tmp);
				}
			}
			else
			{
				meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, vertexCount, indexCount, material);
			}
			meshPart.SetVertices(vertices);
			meshPart.SetIndices(indices);
			meshPart.PrimitiveCount = indexCount / 3;
			meshComponent.UpdateBoundingBox();
			return meshPart;
		}
	}
}
namespace glitch
{
	/// <summary>
	/// Constant tables only. Values follow declaration order unless set explicitly, and several
	/// members share a value with an earlier one.
	/// </summary>
	public static class video
	{
		public class IRenderTarget
		{
			public enum E_ATTACHMENT_TYPE
			{
				EAT_DEPTH,
				EAT_STENCIL,
				EAT_COLOR,
				EAT_DEPTH_STENCIL,
				EAT_COUNT,
				/// <summary>
				/// EAT_COUNT is 4, the number of members declared before it.
				/// </summary>
				EAT_UNKNOWN = -1
			}
		}

		public enum E_MATERIAL_TYPE
		{
			EMT_UNLIT_NON_TEXTURED_SOLID,
			EMT_UNLIT_NON_TEXTURED_BLEND,
			EMT_UNLIT_NON_TEXTURED_BLEND_MATERIAL_COLOR,
			EMT_UNLIT_NON_TEXTURED_SOLID_NO_DEPTH,
			EMT_UNLIT_NON_TEXTURED_BLEND_NO_DEPTH,
			EMT_UNLIT_TEXTURED_SOLID,
			EMT_UNLIT_TEXTURED_BLEND,
			EMT_UNLIT_TEXTURED_BLEND_NO_DEPTH,
			EMT_UNLIT_TEXTURED_ADDITIVE_BLEND_NO_DEPTH_NO_CULLING,
			EMT_UNLIT_TEXTURED_BLEND_TEXTURE_ALPHA_NO_CULLING,
			EMT_UNLIT_TEXTURED_BLEND_TEXTURE_ALPHA_NO_CULLING_NO_DEPTH,
			EMT_UNLIT_TEXTURED_SOLID_NO_DEPTH,
			EMT_UNLIT_TEXTURED_SOLID_ON_FAR,
			EMT_UNLIT_CUBE_MAP_SOLID_ON_FAR,
			EMT_UNLIT_TEXTURED_BLEND_COLOR_FILTER,
			EMT_UNLIT_MULTI_TEXTURED_BLEND,
			EMT_FORCE_COMMIT_TEXTURE_1D,
			EMT_FORCE_COMMIT_TEXTURE_2D,
			EMT_FORCE_COMMIT_TEXTURE_3D,
			EMT_FORCE_COMMIT_TEXTURE_CUBE_MAP,
			EMT_FORCE_COMMIT_TEXTURE_RECT,
			EMT_INVALID,
			EMT_MISSING_VERTEX_ATTRIBUTE_BINDINGS,
			EMT_COUNT,
			/// <summary>
			/// These equal EMT_FORCE_COMMIT_TEXTURE_1D (16) and EMT_FORCE_COMMIT_TEXTURE_RECT (20).
			/// EMT_DATA_COUNT is also 16, the number of members before that range.
			/// </summary>
			EMT_FIRST_FORCE_COMMIT_TEXTURE = 16,
			EMT_LAST_FORCE_COMMIT_TEXTURE = 20,
			EMT_DATA_COUNT = 16,
			EMT_UNKNOWN = -1
		}

		public enum E_PIXEL_FORMAT
		{
			EPF_A8,
			EPF_L8,
			EPF_L16,
			EPF_L32F,
			EPF_LA8,
			EPF_R8,
			EPF_R16F,
			EPF_R32F,
			EPF_RG8,
			EPF_RG16F,
			EPF_RG32F,
			EPF_RGB565,
			EPF_RGB8,
			EPF_RGB8_SRGB,
			EPF_BGR8,
			EPF_RGB16F,
			EPF_RGB32F,
			EPF_RGBA4,
			EPF_ARGB4,
			EPF_BGRA4,
			EPF_RGB5_A1,
			EPF_A1_RGB5,
			EPF_RGBA8,
			EPF_RGBA8_SRGB,
			EPF_BGRA8,
			EPF_BGRX8,
			EPF_ARGB8,
			EPF_ABGR8,
			EPF_A2_BGR10,
			EPF_RGBA32I,
			EPF_RGBA16F,
			EPF_RGBA32F,
			EPF_COMPRESSED_RGB_S3TC_DXT1,
			EPF_COMPRESSED_RGBA_S3TC_DXT1,
			EPF_COMPRESSED_RGBA_S3TC_DXT3,
			EPF_COMPRESSED_RGBA_S3TC_DXT5,
			EPF_COMPRESSED_SRGB_S3TC_DXT1,
			EPF_COMPRESSED_SRGB_ALPHA_S3TC_DXT1,
			EPF_COMPRESSED_SRGB_ALPHA_S3TC_DXT3,
			EPF_COMPRESSED_SRGB_ALPHA_S3TC_DXT5,
			EPF_COMPRESSED_RGB_PVRTC_2BPP,
			EPF_COMPRESSED_RGBA_PVRTC_2BPP,
			EPF_COMPRESSED_RGB_PVRTC_4BPP,
			EPF_COMPRESSED_RGBA_PVRTC_4BPP,
			EPF_COMPRESSED_SRGB_PVRTC_2BPP,
			EPF_COMPRESSED_SRGB_ALPHA_PVRTC_2BPP,
			EPF_COMPRESSED_SRGB_PVRTC_4BPP,
			EPF_COMPRESSED_SRGB_ALPHA_PVRTC_4BPP,
			EPF_COMPRESSED_RGBA_PVRTC2_2BPP,
			EPF_COMPRESSED_RGBA_PVRTC2_4BPP,
			EPF_COMPRESSED_SRGB_ALPHA_PVRTC2_2BPP,
			EPF_COMPRESSED_SRGB_ALPHA_PVRTC2_4BPP,
			EPF_COMPRESSED_ETC1_RGB8,
			EPF_COMPRESSED_ETC1_SRGB8,
			EPF_COMPRESSED_ETC2_RGB8,
			EPF_COMPRESSED_ETC2_SRGB8,
			EPF_COMPRESSED_ETC2_EAC_RGBA8,
			EPF_COMPRESSED_ETC2_EAC_SRGBA8,
			EPF_COMPRESSED_ETC2_RGB8_PUNCHTHROUGH_ALPHA1,
			EPF_COMPRESSED_ETC2_SRGB8_PUNCHTHROUGH_ALPHA1,
			EPF_COMPRESSED_EAC_R11,
			EPF_COMPRESSED_EAC_SIGNED_R11,
			EPF_COMPRESSED_EAC_RG11,
			EPF_COMPRESSED_EAC_SIGNED_RG11,
			EPF_COMPRESSED_ATC_RGB,
			EPF_COMPRESSED_ATC_RGBA_EXPLICIT_ALPHA,
			EPF_COMPRESSED_ATC_RGBA_INTERPOLATED_ALPHA,
			EPF_COMPRESSED_3DC_X,
			EPF_COMPRESSED_3DC_XY,
			EPF_COMPRESSED_RGBA_ASTC_4X4,
			EPF_COMPRESSED_RGBA_ASTC_5X4,
			EPF_COMPRESSED_RGBA_ASTC_5X5,
			EPF_COMPRESSED_RGBA_ASTC_6X5,
			EPF_COMPRESSED_RGBA_ASTC_6X6,
			EPF_COMPRESSED_RGBA_ASTC_8X5,
			EPF_COMPRESSED_RGBA_ASTC_8X6,
			EPF_COMPRESSED_RGBA_ASTC_8X8,
			EPF_COMPRESSED_RGBA_ASTC_10X5,
			EPF_COMPRESSED_RGBA_ASTC_10X6,
			EPF_COMPRESSED_RGBA_ASTC_10X8,
			EPF_COMPRESSED_RGBA_ASTC_10X10,
			EPF_COMPRESSED_RGBA_ASTC_12X10,
			EPF_COMPRESSED_RGBA_ASTC_12X12,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_4X4,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_5X4,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_5X5,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_6X5,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_6X6,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_8X5,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_8X6,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_8X8,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_10X5,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_10X6,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_10X8,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_10X10,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_12X10,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_12X12,
			EPF_COMPRESSED_RGBA_ASTC_3X3X3,
			EPF_COMPRESSED_RGBA_ASTC_4X3X3,
			EPF_COMPRESSED_RGBA_ASTC_4X4X3,
			EPF_COMPRESSED_RGBA_ASTC_4X4X4,
			EPF_COMPRESSED_RGBA_ASTC_5X4X4,
			EPF_COMPRESSED_RGBA_ASTC_5X5X4,
			EPF_COMPRESSED_RGBA_ASTC_5X5X5,
			EPF_COMPRESSED_RGBA_ASTC_6X5X5,
			EPF_COMPRESSED_RGBA_ASTC_6X6X5,
			EPF_COMPRESSED_RGBA_ASTC_6X6X6,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_3X3X3,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_4X3X3,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_4X4X3,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_4X4X4,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_5X4X4,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_5X5X4,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_5X5X5,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_6X5X5,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_6X6X5,
			EPF_COMPRESSED_SRGB8_ALPHA8_ASTC_6X6X6,
			EPF_DEPTH16,
			EPF_DEPTH16_NONLINEAR,
			EPF_DEPTH24,
			EPF_DEPTH32,
			EPF_DEPTH32F,
			EPF_DEPTH24_STENCIL8,
			EPF_STENCIL8_DEPTH24,
			EPF_STENCIL1,
			EPF_STENCIL4,
			EPF_STENCIL8,
			EPF_UNKNOWN,
			EPF_COUNT,
			/// <summary>
			/// From here members reuse earlier values under other spellings: EPF_L8A8 equals
			/// EPF_LA8 (4) and EPF_LF equals EPF_L32F (3). Members without a value continue from
			/// the previous explicit one, so EPF_R8G8B8_SRGB is 13, the same as EPF_RGB8_SRGB.
			/// </summary>
			EPF_L8A8 = 4,
			EPF_LF = 3,
			EPF_R5G6B5 = 11,
			EPF_R8G8B8 = 12,
			EPF_R8G8B8_SRGB,
			EPF_B8G8R8 = 14,
			EPF_R4G4B4A4 = 17,
			EPF_A4R4G4B4,
			EPF_B4G4R4A4,
			EPF_R5G5B5A1,
			EPF_A1R5G5B5,
			EPF_R8G8B8A8 = 22,
			EPF_R8G8B8A8_SRGB,
			EPF_B8G8R8A8,
			EPF_B8G8R8X8,
			EPF_A8R8G8B8,
			EPF_A8B8G8R8,
			EPF_A2B10G10R10,
			/// <summary>
			/// 117 is the value of EPF_DEPTH16, the first depth or stencil member.
			/// </summary>
			EPF_FIRST_DEPTH_STENCIL_FORMAT = 117
		}

		public enum E_TEXTURE_FILTER_TYPE
		{
			ETFT_NEAREST,
			ETFT_LINEAR,
			ETFT_NEAREST_MIPMAP_NEAREST,
			ETFT_LINEAR_MIPMAP_NEAREST,
			ETFT_NEAREST_MIPMAP_LINEAR,
			ETFT_LINEAR_MIPMAP_LINEAR,
			ETFT_COUNT,
			/// <summary>
			/// ETFT_COUNT is 6, and ETFT_UNKNOWN uses -1, outside that range.
			/// </summary>
			ETFT_UNKNOWN = -1
		}
	}
}
