/*
 * Enumerates platform identifiers, numbered from zero in declared order, iOS first.
 */
namespace Ixtarex.Engine
{
	public enum PlatformId
	{
		iOS,
		Android,
		WindowsPhone8,
		Windows8,
		Linux
	}
}
