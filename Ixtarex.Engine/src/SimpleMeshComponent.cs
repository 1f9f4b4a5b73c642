/*
 * A mesh component with one mesh part whose vertices are of type T. CreateMesh records the
 * primitive type and the vertex and index counts, then adds the part. It has to run before
 * SetVertices, SetIndices, Material or PrimitiveCount, because each of them works through that
 * part.
 */
using System;

namespace Ixtarex.Engine
{
    [Component("Graphics/SimpleMesh", true)]
    public class SimpleMeshComponent<T> : MeshComponent where T : struct
    {
        Material material;
        private IMeshPart<T> meshPart;

        public PrimitiveType Primitive { get; private set; }

        public int VertexCount { get; private set; }

        public int IndexCount { get; private set; }

        public SimpleMeshComponent()
            : base(IntPtr.Zero)
        {
        }

        /// <summary>
        /// An index count of 0 is the default, for callers that pass no indices.
        /// </summary>
        public void CreateMesh(PrimitiveType primitive, int vertexCount, int indexCount = 0, Material material = null)
        {
            Primitive = primitive;
            VertexCount = vertexCount;
            IndexCount = indexCount;
            meshPart = AddPart<T>(Primitive, VertexCount, IndexCount, material);
        }

        protected void SetVertices(T[] vertices)
        {
            meshPart.SetVertices(vertices);
        }

        protected void SetIndices(short[] indices)
        {
            meshPart.SetIndices(indices);
        }

        public Material Material
        {
            get
            {
                return material;
            }
            private set
            {
                // The equality check avoids reassigning the part's material when the value has not
                // changed.
                if (material != value)
                {
                    material = value;
                    meshPart.Material = material;
                }
            }
        }


        /// <summary>
        /// Reads and writes the part directly; derived classes set it to match the indices they
        /// supply.
        /// </summary>
        protected int PrimitiveCount
        {
            get
            {
                return meshPart.PrimitiveCount;
            }
            set
            {
                meshPart.PrimitiveCount = value;
            }
        }
    }
}
