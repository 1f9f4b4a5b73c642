/*
 * Three batching hints; Static, valued zero, is what an unset field holds.
 */
namespace Ixtarex.Engine
{
	public enum StaticBatchingHintEnum
	{
		Static,
		Dynamic,
		Inherited
	}
}
