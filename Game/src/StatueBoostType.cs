/*
 * Lists the kinds of statue boost; one member is defined.
 */
namespace Game
{
	internal enum StatueBoostType
	{
		DamageAndHealthBoost
	}
}
