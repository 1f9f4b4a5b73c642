/*
 * A troops upgrade for pets whose item-in-inventory condition holds only when the player has
 * unlocked the pet named for the target level. Other conditions are passed to the base class. A
 * failed check reports ItemNameRequiredFailedConditionId, which defaults to
 * menu.UpgradePetNotUnlocked.
 */
using System.Collections.Generic;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	[Component("Game Specific/Meta/Upgrade/Pet Upgrade", false), KeepInHeadlessMode(true)]
	class PetUpgradeComponent : TroopsUpgradeComponent
	{
		public PetUpgradeComponent()
		{
			BoosterCategory = new List<string>() { "ReduceSpiritUpgrade" };
			ItemNameRequiredFailedConditionId = "menu.UpgradePetNotUnlocked";
		}

		[LocalizationString, PassCheckSum]
		public string ItemNameRequiredFailedConditionId { get; set; }

		protected override bool UpgradeConditionRespected(UpgradeConditions condition, int level, Scene scene = null)
		{
			Scene s = scene != null ? scene : Scene;
			if (condition == UpgradeConditions.ItemInInventory)
			{
				// If there is no scene or no player, the manager is null and any named pet
				// requirement fails.
				PetManagerComponent petMgr = s != null && s.GetPlayer(false) != null ? s.GetPlayer(false).GetComponent<PetManagerComponent>() : null;

				// For the level right after the current one, NextItemNameRequired is used; any
				// other level looks up its own name. A null or empty name means no pet is
				// required, so the condition holds.
				string requiredPetName = level == Level + 1 ? NextItemNameRequired : ItemNameRequiredForLevel(level);
				if (!string.IsNullOrEmpty(requiredPetName))
				{
					return petMgr != null ? petMgr.IsPetUnlocked(requiredPetName) : false;
				}
				return true;
			}
			return base.UpgradeConditionRespected(condition, level, scene);
		}

		protected override string GetConditionString(UpgradeConditions condition, int level)
		{
			if (condition == UpgradeConditions.ItemInInventory)
			{
				return ItemNameRequiredFailedConditionId;
			}
			return base.GetConditionString(condition, level);
		}
	}
}
