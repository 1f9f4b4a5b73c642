/*
 * Bit flags selecting render stages to run; All, as -1, sets every bit.
 */
using System;

namespace Ixtarex.Engine
{
	[Flags]
	public enum RenderFilter
	{
		ClearColor = 1,
		Scene3D = 2,
		Managers = 4,
		DrawDebug3D = 8,
		DrawDebug2D = 16,
		PostProcess = 32,
		Menus = 4,
		All = -1
	}
}
