/*
 * A building upgrade for statues whose item-in-inventory condition checks the player's statue
 * inventory for this object's base template. Other conditions go to the base class. On failure it
 * reports StatueEarningConditionMsg, which ItemInInventoryConditionMsg passes on to the interface.
 */
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/Meta/Statue Upgrade", false), KeepInHeadlessMode(true)]
	class StatueUpgradeComponent : BuildingUpgradeComponent, IItemInInventoryConditionMsg
	{
		public StatueUpgradeComponent()
		{
			StatueEarningConditionMsg = "menu.CompleteTrailOfChampions";
		}

		protected override bool UpgradeConditionRespected(UpgradeConditions condition, int level, Scene scene = null)
		{
			if (condition == UpgradeConditions.ItemInInventory)
			{
				GameObject player = (scene ?? Scene).GetPlayer(false);
				// When the scene has no player, the condition counts as met.
				return player == null || player.GetComponent<StatuesManagerComponent>().HasInInventory(GameObject.Template.GetTemplateFromBase());
			}
			return base.UpgradeConditionRespected(condition, level, scene);
		}

		protected override string GetConditionString(UpgradeConditions condition, int level)
		{
			if (condition == UpgradeConditions.ItemInInventory)
			{
				return ItemInInventoryConditionMsg;
			}
			return base.GetConditionString(condition, level);
		}

		public string StatueEarningConditionMsg { get; set; }

		public string ItemInInventoryConditionMsg
		{
			get
			{
				return StatueEarningConditionMsg;
			}
		}
	}
}
