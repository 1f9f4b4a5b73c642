/*
 * Lists the kinds a snap point can take: Male, Female or Both.
 */
namespace Ixtarex.Engine
{
	public enum SnapPointType
	{
		Male,
		Female,
		Both
	}
}
