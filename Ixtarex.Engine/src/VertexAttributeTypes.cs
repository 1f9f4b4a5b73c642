/*
 * Element types for vertex values; Count equals seven, the number of real types.
 */
using System;

namespace Ixtarex.Engine
{
	internal enum VertexAttributeTypes
	{
		Byte,
		UByte,
		Short,
		UShort,
		Int,
		UInt,
		Float,
		Count,
		Unknown = -1
	}
}
