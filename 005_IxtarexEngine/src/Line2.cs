using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	/// <summary>
	/// 2D segment from Start to End.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Line2
	{
		public Vector2 Start;
		public Vector2 End;

		public Line2(Vector2 start, Vector2 end)
		{
			Start = start;
			End = end;
		}
	}
}
