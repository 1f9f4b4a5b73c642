/*
 * Builds the info menu data for a den building. When the den holds a pet, the menu shows that pet
 * type's icon, and the pet's upgrade parameters are added after the building's own. The den and
 * troop-type lookups are stored in OnStart, so the menu data can only be built after start.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Collections.Generic;

namespace Game
{
	[Component("Game Specific/Meta/Den Upgrade", false), KeepInHeadlessMode(true)]
	class DenUpgradeComponent : BuildingUpgradeComponent
	{
		private DefensePetDenComponent defenseDen;
		private TroopsTypeComponent troopsType;
		
		public override void OnStart()
		{
            base.OnStart();
			defenseDen = GetComponent<DefensePetDenComponent>();
			troopsType = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
		}

		protected override object NativeGetInfoMenuData()
		{
			BuildingComponent building = GetComponent<BuildingComponent>();
			IdComponent id = GetComponent<IdComponent>();
			List<object> upgrades = GetInfoParameters(parameterHandler, true);
			string icon = building.MenuIcon;
			// A CurrentPetType of -1 means the den is empty, so the building's own icon and
			// parameters are used alone.
			if (defenseDen != null && defenseDen.CurrentPetType != -1)
			{
				TroopsTypeComponent.TroopInfos troopInfos = troopsType.GetTroopInfos(defenseDen.CurrentPetType);
				icon = troopInfos.UnitIconOn;
				// The pet's parameters come from an example instance of its template, not from a
				// live pet in the scene.
				GameObject petPrefab = troopInfos.Template.GetExampleInstance().RootObject;
				UpgradeComponent upgradeComponent = petPrefab.GetComponent<UpgradeComponent>();
				upgrades.AddRange(upgradeComponent.GetInfoParameters(parameterHandler, false));
			}
			Dictionary<string, object> menuInfos = new Dictionary<string, object>
			{
				{ "id", id.ComponentId },
				{ "name", building.DisplayNameId },
				{ "img", icon },
				{ "desc", building.DescriptionId },
				{ "canUpgrade", false },
				{ "upgrades", upgrades }
			};
			return menuInfos;
		}
	}
}
