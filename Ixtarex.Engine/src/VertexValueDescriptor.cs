/*
 * Pairs a vertex value's element type with the size of its array.
 */
using System;

namespace Ixtarex.Engine
{
	internal struct VertexValueDescriptor
	{
		public VertexAttributeTypes ValueType;

		public int ArraySize;
	}
}
