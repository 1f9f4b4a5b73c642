/*
 * Lists drawing primitives: triangle or line lists, each plain or indexed.
 */
namespace Ixtarex.Engine
{
	public enum PrimitiveType
	{
		TriangleList,
		LineList,
		IndexedTriangleList,
		IndexedLineList
	}
}
