/*
 * A card upgrade that keeps all of its asset upgrade behaviour unchanged.
 */
using Ixtarex.Engine;

namespace Game
{
	[Component("Game Specific/Meta/Upgrade/Card Upgrade", false)]
	public class CardUpgradeComponent : AssetUpgradeComponent
	{
	}
}
