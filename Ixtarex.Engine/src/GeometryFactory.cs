using System;
using glitch;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Builds indexed triangle meshes on a MeshComponent; every mesh uses 16-bit indices, so a part
	/// must stay at or below 32767 vertices or the short casts wrap.
	/// </summary>
	public static class GeometryFactory
	{		public struct GeometryVertex
		{
			[VertexPosition]
			public Vector3 Position;
			[VertexNormal]
			public Vector3 Normal;
			[VertexColor(0)]
			public Color32 Color;
		}

		/// <summary>
		/// Sphere built as a latitude/longitude grid; with the defaults 64 x 32 segments gives 65 *
		/// 33 = 2145 vertices and 64 * 32 * 6 = 12288 indices.
		/// </summary>
		public static IMeshPart<GeometryFactory.GeometryVertex> CreateSphere(this MeshComponent meshComponent,
			Vector3 center, float radius, Color32 color, Material material = null, int thetaSegments = 64, int phiSegments = 32)
		{			int num = thetaSegments;
			int num2 = phiSegments;
			// One extra column and row are kept so the seam at theta = 2pi and both poles get
			// their own vertices instead of wrapping indices.
			int num3 = (num + 1) * (num2 + 1);
			GeometryFactory.GeometryVertex[] array = new GeometryFactory.GeometryVertex[num3];
			int num4 = num * num2 * 6;
			short[] array2 = new short[num4];
			for (int i = 0; i <= num; i++)
			{
				// Longitude angle from 0 to 2pi inclusive; the last column repeats the first
				// position.
				float num5 = (float)i * 3.1415927f * 2f / (float)num;
				for (int j = 0; j <= num2; j++)
				{
					// Latitude runs from -pi/2 (bottom pole) to +pi/2 (top pole).
					float num6 = -1.5707964f + (float)j * 3.1415927f / (float)num2;
					// Vertices are stored column by column, each column holding num2 + 1 latitude
					// steps.
					int num7 = i * (num2 + 1) + j;
					float num8 = (float)Math.Cos((double)num5) * (float)Math.Cos((double)num6);
					float num9 = (float)Math.Sin((double)num6);
					float num10 = -(float)Math.Sin((double)num5) * (float)Math.Cos((double)num6);
					array[num7].Position = center + new Vector3(num8, num9, num10) * radius;
					// On a unit sphere the direction from the centre is already the unit normal,
					// so it is reused unscaled.
					array[num7].Normal = new Vector3(num8, num9, num10);
					array[num7].Color = color;
				}
			}
			// Each grid cell becomes two triangles sharing the diagonal from (k, l) to (k+1, l+1).
			for (int k = 0; k < num; k++)
			{
				for (int l = 0; l < num2; l++)
				{
					array2[(k * num2 + l) * 6] = (short)(k * (num2 + 1) + l);
					array2[(k * num2 + l) * 6 + 1] = (short)((k + 1) * (num2 + 1) + l);
					array2[(k * num2 + l) * 6 + 2] = (short)((k + 1) * (num2 + 1) + (l + 1));
					array2[(k * num2 + l) * 6 + 3] = (short)((k + 1) * (num2 + 1) + (l + 1));
					array2[(k * num2 + l) * 6 + 4] = (short)(k * (num2 + 1) + (l + 1));
					array2[(k * num2 + l) * 6 + 5] = (short)(k * (num2 + 1) + l);
				}
			}
			IMeshPart<GeometryFactory.GeometryVertex> meshPart;
			// With no material given, a temporary default colour material is created and disposed
			// right after AddPart.
			if (material == null)
			{
				using (Material tmp = Material.CreateDefault(DefaultMaterialType.Color))
				{
					meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, num3, num4, tmp);
				}
			}
			else
			{
				meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, num3, num4, material);
			}
			meshPart.SetVertices(array);
			meshPart.SetIndices(array2);
			// Six indices per cell make two triangles, so the count is indices / 3.
			meshPart.PrimitiveCount = num4 / 3;
			// Recomputed after every added part so culling sees the new geometry.
			meshComponent.UpdateBoundingBox();
			return meshPart;
		}

		/// <summary>
		/// A cylinder is a cone with equal radii at both ends.
		/// </summary>
		public static IMeshPart<GeometryFactory.GeometryVertex> CreateCylinder(this MeshComponent meshComponent, Vector3 start, Vector3 end,
			float radius, bool capped, Color32 color, Material material = null, int thetaSegments = 32, int lengthSegments = 16)
		{
			return CreateCone(meshComponent, start, end, radius, radius, capped, color, material, thetaSegments, lengthSegments);
		}

		/// <summary>
		/// Cone or truncated cone along start to end; side vertices do not repeat the seam, the
		/// index pass wraps with modulo instead.
		/// </summary>
		public static IMeshPart<GeometryFactory.GeometryVertex> CreateCone(this MeshComponent meshComponent, Vector3 start, Vector3 end,
			float startRadius, float endRadius, bool capped, Color32 color, Material material = null, int thetaSegments = 32, int lengthSegments = 6)
		{
			int num = thetaSegments;
			int num2 = lengthSegments;
			// Side grid: num columns around the axis by num2 rings along it; lengthSegments must
			// be at least 2, since the ring step divides by num2 - 1.
			int num3 = num * num2;
			int num4 = num * num2 * 6;
			int num5 = 0;
			int num6 = 0;
			int num7 = 0;
			int num8 = 0;
			// A cap is only built for a nonzero radius; each adds a ring plus one centre vertex
			// and one triangle per segment. Offsets stay 0 when absent, which the later checks
			// rely on.
			if (capped && startRadius != 0f)
			{
				num5 = num3;
				num6 = num4;
				num3 += thetaSegments + 1;
				num4 += thetaSegments * 3;
			}
			if (capped && endRadius != 0f)
			{
				num7 = num3;
				num8 = num4;
				num3 += thetaSegments + 1;
				num4 += thetaSegments * 3;
			}
			GeometryFactory.GeometryVertex[] array = new GeometryFactory.GeometryVertex[num3];
			short[] array2 = new short[num4];
			// Picks a side vector perpendicular to the axis in the XZ plane; for a vertical axis
			// the projection is zero and the X axis is used instead.
			Vector2 vector = new Vector2(end.X, end.Z) - new Vector2(start.X, start.Z);
			Vector2 vector2 = new Vector2(1f, 0f);
			if (!vector.IsZero)
			{
				vector.Normalize();
				vector2 = new Vector2(-vector.Y, vector.X);
			}
			// Local frame: local Y maps to the axis, local X to the side vector, local Z to their
			// cross product; Transform applies this frame.
			Vector3 vector3 = (end - start).GetNormalized();
			Vector3 vector4 = new Vector3(vector2.X, 0f, vector2.Y);
			Vector3 vector5 = vector3.Cross(vector4).GetNormalized();
			Vector3 xBasis = new Vector3(vector4.X, vector3.X, vector5.X);
			Vector3 yBasis = new Vector3(vector4.Y, vector3.Y, vector5.Y);
			Vector3 zBasis = new Vector3(vector4.Z, vector3.Z, vector5.Z);
			// Rings are placed at j / (num2 - 1) of this length, so the first ring is at start and
			// the last at end.
			float length = (end - start).Length;

			for (int i = 0; i < num; i++)
			{
				float num9 = (float)i * 3.1415927f * 2f / (float)num;
				for (int j = 0; j < num2; j++)
				{
					float num10 = (float)j / (float)(num2 - 1);
					// Radius is interpolated linearly between the two ends for each ring.
					float num11 = GameMath.Lerp(startRadius, endRadius, num10);
					int num12 = i * num2 + j;
					Vector3 vector6 = new Vector3((float)Math.Cos((double)num9) * num11, (float)j / (float)(num2 - 1) * length, (float)Math.Sin((double)num9) * num11);
					vector6 = GeometryFactory.Transform(vector6, xBasis, yBasis, zBasis);
					// Normal slope term from the radius change per unit length; it is zero for a
					// cylinder, giving purely radial normals.
					float num13 = (endRadius - startRadius) / length;
					float num14 = 1f / GameMath.Sqrt(1f + num13 * num13);
					Vector3 vector7 = new Vector3((float)Math.Cos((double)num9) * num14, -num13 * num14, (float)Math.Sin((double)num9) * num14);
					vector7 = GeometryFactory.Transform(vector7, xBasis, yBasis, zBasis);
					// Positions are computed about the origin in the local frame and then offset
					// by start.
					array[num12].Position = start + vector6;
					array[num12].Normal = vector7;
					array[num12].Color = color;
				}
			}
			// Start cap ring at local height 0 with a normal pointing back along the axis.
			if (num5 > 0)
			{
				float num15 = (endRadius - startRadius) / length;
				float num16 = GameMath.Sqrt(1f - num15);
				Vector3 vector8 = new Vector3(0f, -1f, 0f);
				vector8 = GeometryFactory.Transform(vector8, xBasis, yBasis, zBasis);
				for (int k = 0; k < num; k++)
				{
					float num17 = (float)k * 3.1415927f * 2f / (float)num;
					float num18 = startRadius;
					int num19 = num5 + k;
					Vector3 vector9 = new Vector3((float)Math.Cos((double)num17) * num18, 0f, (float)Math.Sin((double)num17) * num18);
					vector9 = GeometryFactory.Transform(vector9, xBasis, yBasis, zBasis);
					array[num19].Position = start + vector9;
					array[num19].Normal = vector8;
					array[num19].Color = color;
				}

				// The extra vertex after the ring is the cap centre, shared by every cap triangle.
				array[num5 + thetaSegments].Position = start;
				array[num5 + thetaSegments].Normal = vector8;
				array[num5 + thetaSegments].Color = color;
			}
			// End cap ring at local height length with a normal pointing forward along the axis.
			if (num7 > 0)
			{
				float num20 = (endRadius - startRadius) / length;
				float num21 = GameMath.Sqrt(1f - num20);
				Vector3 vector10 = new Vector3(0f, 1f, 0f);
				vector10 = GeometryFactory.Transform(vector10, xBasis, yBasis, zBasis);
				for (int l = 0; l < num; l++)
				{
					float num22 = (float)l * 3.1415927f * 2f / (float)num;
					float num23 = endRadius;
					int num24 = num7 + l;
					Vector3 vector11 = new Vector3((float)Math.Cos((double)num22) * num23, length, (float)Math.Sin((double)num22) * num23);
					vector11 = GeometryFactory.Transform(vector11, xBasis, yBasis, zBasis);
					array[num24].Position = start + vector11;
					array[num24].Normal = vector10;
					array[num24].Color = color;
				}

				array[num7 + thetaSegments].Position = end;
				array[num7 + thetaSegments].Normal = vector10;
				array[num7 + thetaSegments].Color = color;
			}
			// Side quads wrap around the axis through the modulo; along it they stop at the last
			// ring, so it is not joined back to the first ring.
			for (int m = 0; m < num; m++)
			{
				for (int n = 0; n < num2 - 1; n++)
				{
					array2[(m * num2 + n) * 6] = (short)(m * num2 + n);
					array2[(m * num2 + n) * 6 + 1] = (short)((m + 1) % num * num2 + n);
					array2[(m * num2 + n) * 6 + 2] = (short)((m + 1) % num * num2 + (n + 1) % num2);
					array2[(m * num2 + n) * 6 + 3] = (short)((m + 1) % num * num2 + (n + 1) % num2);
					array2[(m * num2 + n) * 6 + 4] = (short)(m * num2 + (n + 1) % num2);
					array2[(m * num2 + n) * 6 + 5] = (short)(m * num2 + n);
				}
			}
			int num25 = thetaSegments;
			// Cap fans: each triangle joins two neighbouring ring vertices to the centre vertex at
			// offset + thetaSegments.
			for (int num26 = 0; num26 < num; num26++)
			{
				if (num6 > 0)
				{
					array2[num6 + num26 * 3] = (short)(num5 + num26);
					array2[num6 + num26 * 3 + 1] = (short)(num5 + num25);
					array2[num6 + num26 * 3 + 2] = (short)(num5 + (num26 + 1) % num);
				}
				if (num8 > 0)
				{
					array2[num8 + num26 * 3] = (short)(num7 + num26);
					array2[num8 + num26 * 3 + 1] = (short)(num7 + num25);
					array2[num8 + num26 * 3 + 2] = (short)(num7 + (num26 + 1) % num);
				}
			}
			IMeshPart<GeometryFactory.GeometryVertex> meshPart;
			if (material == null)
			{
				using (Material tmp = Material.CreateDefault(DefaultMaterialType.Color))
				{
					meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, num3, num4, tmp);
				}
			}
			else
			{
				meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, num3, num4, material);
			}
			meshPart.SetVertices(array);
			meshPart.SetIndices(array2);
			meshPart.PrimitiveCount = num4 / 3;
			meshComponent.UpdateBoundingBox();
			return meshPart;
		}

		/// <summary>
		/// Multiplies by the matrix whose rows are the three basis vectors, mapping local
		/// coordinates into world directions.
		/// </summary>
		private static Vector3 Transform(Vector3 source, Vector3 xBasis, Vector3 yBasis, Vector3 zBasis)
		{
			float x = source.Dot(xBasis);
			float y = source.Dot(yBasis);
			float z = source.Dot(zBasis);
			return new Vector3(x, y, z);
		}

		/// <summary>
		/// Axis-aligned cube of edge length size; each face has its own four vertices so normals
		/// stay flat, giving 24 vertices and 36 indices. The segment parameters are not used.
		/// </summary>
		public static IMeshPart<GeometryFactory.GeometryVertex> CreateCube(this MeshComponent meshComponent, Vector3 center, float size,
			Color32 color, Material material = null, int thetaSegments = 32, int lengthSegments = 16)
		{
			// Two triangles per face, vertices 4f..4f+3 fanned from the first corner.
			short[] array = new short[]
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
			// Corner coordinates: min and max on each axis, half the edge from the centre.
			float num = size * -0.5f + center.X;
			float num2 = size * 0.5f + center.X;
			float num3 = size * -0.5f + center.Y;
			float num4 = size * 0.5f + center.Y;
			float num5 = size * -0.5f + center.Z;
			float num6 = size * 0.5f + center.Z;
			GeometryFactory.GeometryVertex[] array2 = new GeometryFactory.GeometryVertex[]
			{				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num3, num5),
					Normal = new Vector3(0f, 0f, -1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num4, num5),
					Normal = new Vector3(0f, 0f, -1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num4, num5),
					Normal = new Vector3(0f, 0f, -1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num3, num5),
					Normal = new Vector3(0f, 0f, -1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num3, num5),
					Normal = new Vector3(1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num4, num5),
					Normal = new Vector3(1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num4, num6),
					Normal = new Vector3(1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num3, num6),
					Normal = new Vector3(1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num3, num6),
					Normal = new Vector3(0f, 0f, 1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num4, num6),
					Normal = new Vector3(0f, 0f, 1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num4, num6),
					Normal = new Vector3(0f, 0f, 1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num3, num6),
					Normal = new Vector3(0f, 0f, 1f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num3, num6),
					Normal = new Vector3(-1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num4, num6),
					Normal = new Vector3(-1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num4, num5),
					Normal = new Vector3(-1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num3, num5),
					Normal = new Vector3(-1f, 0f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num4, num6),
					Normal = new Vector3(0f, 1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num4, num5),
					Normal = new Vector3(0f, 1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num4, num5),
					Normal = new Vector3(0f, 1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num4, num6),
					Normal = new Vector3(0f, 1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num3, num5),
					Normal = new Vector3(0f, -1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num3, num5),
					Normal = new Vector3(0f, -1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num2, num3, num6),
					Normal = new Vector3(0f, -1f, 0f),
					Color = color
				},				new GeometryFactory.GeometryVertex
				{
					Position = new Vector3(num, num3, num6),
					Normal = new Vector3(0f, -1f, 0f),
					Color = color
				}
			};
			int num7 = array2.Length;
			int num8 = array.Length;
			IMeshPart<GeometryFactory.GeometryVertex> meshPart;
			if (material == null)
			{
				using (Material tmp = Material.CreateDefault(DefaultMaterialType.Color))
				{
					meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, num7, num8, tmp);
				}
			}
			else
			{
				meshPart = meshComponent.AddPart<GeometryFactory.GeometryVertex>(PrimitiveType.IndexedTriangleList, num7, num8, material);
			}
			meshPart.SetVertices(array2);
			meshPart.SetIndices(array);
			meshPart.PrimitiveCount = num8 / 3;
			meshComponent.UpdateBoundingBox();
			return meshPart;
		}
	}
}
namespace glitch
{
	public static class video
	{
		public class IRenderTarget
		{
			/// <summary>
			/// EAT_UNKNOWN is -1, outside the counted range.
			/// </summary>
			public enum E_ATTACHMENT_TYPE
			{
				EAT_DEPTH,
				EAT_STENCIL,
				EAT_COLOR,
				EAT_DEPTH_STENCIL,
				EAT_COUNT,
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
			/// These aliases mark the range of the force-commit entries, 16 to 20 inclusive.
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
			/// Alternate names share values with the entries above, so the same number has several
			/// names.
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
			ETFT_UNKNOWN = -1
		}
	}
}
