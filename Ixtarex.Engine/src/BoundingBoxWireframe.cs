/*
 * Draws an editor-only wireframe box. BoxWireframe builds the twelve edges of the cube from -1 to
 * 1 and fits it to Min and Max by moving and scaling its GameObject. BoundingBoxWireframe
 * recomputes Min and Max on each editor update from the world bounds of another object's
 * hierarchy. Changing Color rebuilds the mesh, while changing Min or Max only moves and rescales
 * it.
 */
using System;
using System.Linq;

namespace Ixtarex.Engine
{
	[Component("Graphics/Box Wireframe",false)]
	public class BoxWireframe : MeshComponent
	{
		Vector3 min, max;
		Color32 color;

		public BoxWireframe() : this(Engine.Color.Yellow)
		{
		}

		public BoxWireframe(Color32 color)
		{
			GameObject.Name = "Editor.SelectionBox";
			GameObject.EditorOnly = true;
			Color = color;
		}

		private struct Vertex
		{
			[VertexPosition]
			public Vector3 Position;
			[VertexColor(0)]
			public Color32 Color;
		}

		void UpdateMesh()
		{
			// Corner i takes x from bit 2, y from bit 1 and z from bit 0 of i, with 0 meaning -1,
			// so corner 5 (binary 101) is (1, -1, 1).
			var vertices = new Vertex[]
				{
					new Vertex() { Position = new Vector3(-1, -1, -1), Color = color },
					new Vertex() { Position = new Vector3(-1, -1, 1), Color = color },
					new Vertex() { Position = new Vector3(-1, 1, -1), Color = color },
					new Vertex() { Position = new Vector3(-1, 1, 1), Color = color },
					new Vertex() { Position = new Vector3(1, -1, -1), Color = color },
					new Vertex() { Position = new Vector3(1, -1, 1), Color = color },
					new Vertex() { Position = new Vector3(1, 1, -1), Color = color },
					new Vertex() { Position = new Vector3(1, 1, 1), Color = color },
				};
			// Each pair joins corners whose indices differ in one bit, so the first four pairs are
			// the z edges, the next four the y edges and the last four the x edges.
			var indices = new short[]
				{
					0, 1,
					2, 3,
					4, 5,
					6, 7,
					0, 2,
					1, 3,
					4, 6,
					5, 7,
					0, 4,
					1, 5,
					2, 6,
					3, 7,
				};

			// The parts of an earlier colour are replaced, as the other mesh builders do.
			ClearParts();

			using (var material = Material.CreateDefault(DefaultMaterialType.Color))
			{
				var part = AddPart<Vertex>(PrimitiveType.IndexedLineList, 8, 2*12, material);

				part.SetVertices(vertices);
				part.SetIndices(indices);
				part.PrimitiveCount = 12;
			}
			
			using (var material = Material.CreateDefault(DefaultMaterialType.ColorBlendNoDepth))
			{
				var fuscVertex = color;
				// The second copy of the edges uses alpha 64 and a blend material without depth
				// testing, so a faint outline is drawn even where the box is hidden.
				fuscVertex.A = 64;
				for (int i = 0; i < vertices.Length; i++)
					vertices[i].Color = fuscVertex;

				var part = AddPart<Vertex>(PrimitiveType.IndexedLineList, 8, 2 * 12, material);
				part.SetVertices(vertices);
				part.SetIndices(indices);
				part.PrimitiveCount = 12;
			}
			// This binds to MeshComponent's native UpdateBoundingBox, not to the same-named method
			// of BoundingBoxWireframe, which hides it rather than overriding it.
			UpdateBoundingBox();
		}

		public Vector3 Min
		{
			get
			{
				return min;
			}
			set
			{
				if (min != value)
				{
					min = value;
					UpdateSize();
				}
			}
		}

		public Vector3 Max
		{
			get
			{
				return max;
			}
			set
			{
				if (max != value)
				{
					max = value;
					UpdateSize();
				}
			}
		}

		public override void OnEditorUpdate()
		{
			UpdateSize();
		}

		void UpdateSize()
		{
			// The mesh spans -1 to 1, so the half-extent is the scale: Min (0,0,0) and Max (2,4,6)
			// give position (1,2,3) and scale (1,2,3).
			var center = (Max + Min) * 0.5f;
			var size = (Max - Min) * 0.5f;
			GameObject.LocalPosition = center;
			GameObject.LocalScale = size;
		}

		public Color32 Color
		{
			get
			{
				return color;
			}
			set
			{
				if (!color.Equals(value))
				{
					color = value;
					UpdateMesh();
				}
			}
		}
	}

	public class BoundingBoxWireframe:BoxWireframe
	{
		GameObject BoundingBoxGameObject;

		public BoundingBoxWireframe(Color32 color, GameObject boundingBoxGameObject) : base(color)
		{
			BoundingBoxGameObject = boundingBoxGameObject;
			UpdateBoundingBox();
		}
		public void UpdateBoundingBox()
		{
			// The constructor marks this wireframe's own object editor-only, so it is left out
			// like any other editor-only or disabled object.
			var meshes = from o in BoundingBoxGameObject.EnumerateRecursively((o) => !o.EditorOnly && o.Enabled)
						from m in o.Components.OfType<SceneNodeComponent>()
						 select m.WorldBoundingBox;
			var bb = meshes.Aggregate(AxisBox3.Empty, AxisBox3.Union);

			if (!bb.IsEmpty)
			{
				Min = bb.MinEdge;
				Max = bb.MaxEdge;
			}
			else
			{
				// With no bounds found, a unit box is centred on the object: position (3,0,0)
				// gives Min (2.5,-0.5,-0.5) and Max (3.5,0.5,0.5), and Max is derived from the Min
				// just set.
				Min = BoundingBoxGameObject.WorldPosition + new Vector3(-.5f,-.5f,-.5f);
				Max = Min + new Vector3(1, 1, 1);
			}
		}
		public override void OnEditorUpdate()
		{
			UpdateBoundingBox();
			base.OnEditorUpdate();
		}

	}

}
