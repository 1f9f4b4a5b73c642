/*
 * Keeps this component's upgrade level equal to the building upgrade level of the first active
 * guild boat. OnStart copies the boat's current level and subscribes to its UpgradeCompleted
 * event, and each completion copies the new level again. OnStop looks the boat up again to
 * unsubscribe. InfoPrompt points the HUD's info-menu data callback at this component and then
 * opens the menu, which lists the boat's upgrade parameters rather than this component's.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Linq;
using System.Collections.Generic;

namespace Game
{
	public class GuildBoatFollowingUpgradeComponent : UpgradeComponent
	{
		public override void OnStart()
		{
			base.OnStart();

			GuildBoatComponent boatComponent = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();

			if(boatComponent != null)
			{
				BuildingUpgradeComponent boatUpgradeComponent = boatComponent.GetComponent<BuildingUpgradeComponent>();
				if(boatUpgradeComponent != null)
				{
					boatUpgradeComponent.UpgradeCompleted += GuildBoatUpgradeCompleted;

					AdaptLevelToGuildBoatLevel(boatUpgradeComponent.Level);
				}
			}
		}

		public override void OnStop()
		{
			GuildBoatComponent boatComponent = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();

			if(boatComponent != null)
			{
				BuildingUpgradeComponent boatUpgradeComponent = boatComponent.GetComponent<BuildingUpgradeComponent>();
				if(boatUpgradeComponent != null)
				{
					boatUpgradeComponent.UpgradeCompleted -= GuildBoatUpgradeCompleted;
				}
			}

			base.OnStop();
		}

		void GuildBoatUpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
		{
			// The level is read from the event's Source, not from the sender; a source that is not
			// an UpgradeComponent is ignored.
			UpgradeComponent upgradeComponent = args.Source as UpgradeComponent;

			if(upgradeComponent != null)
			{
				AdaptLevelToGuildBoatLevel(upgradeComponent.Level);
			}
		}

		private void AdaptLevelToGuildBoatLevel(int guildBoatLevel)
		{
            base.Level = guildBoatLevel;
		}
        public void InfoPrompt()
        {
            GameObject gameplay = Scene.GetGameplay();
            var hud = gameplay.GetComponent<HUDComponent>();
            if (hud == null) return;
            // The HUD's NativeGetInfoMenuData callback is replaced before SHOW_INFO_MENU is
            // dispatched, so the menu reads this component's data when it opens. If there is no
            // HUD, nothing happens.
            hud.OverrideNativeFunction("NativeGetInfoMenuData", new System.Func<object>(NativeGetInfoMenuData), true, false);
            hud.DispatchEvent("SHOW_INFO_MENU", null);
        }

		protected override object NativeGetInfoMenuData()
		{
			BuildingComponent building = GetComponent<BuildingComponent>();
			IdComponent id = GetComponent<IdComponent>();
			// With no active guild boat no upgrades are listed; the displayed upgrades are the boat's,
			// not this component's.
			GuildBoatComponent boated = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
			object upgrades = boated != null ? boated.GetComponent<UpgradeComponent>().GetInfoParameters(parameterHandler, false) : null;
			Dictionary<string, object> menuInfos = new Dictionary<string, object>
			{
				{ "id", id.ComponentId },
				{ "name", building.DisplayNameId },
				{ "img", building.MenuIcon },
				{ "desc", building.DescriptionId },
				{ "canUpgrade", false },
				{ "upgrades", upgrades }
			};
			return menuInfos;
		}
	}
}
