/*
 * Serves the HUD's scriptable side: it answers queries about troop training, developer status,
 * maintenance and the cheat list, and it turns redirection links into menu events, camera moves or
 * purchases. RedirectionHandler is the main path: it reads "is_exit" and "raw_link" from a JSON
 * value, plays a sound and switches on the link text. Links it does not name are split on colons
 * into an id and extra parts. Build-menu links become positions by walking
 * constructor.Constructions in order with GetIndexForCategory and GetIndexForBuilding, which
 * relies on GetItemCategory. Cheat toggles go through ToggleCheat and then refresh the profile's
 * achievements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
using System.Globalization;

namespace Game
{
	partial class HUDComponent
	{
		/// <summary>
		/// True when at least one active TrainingGroundComponent reports InTraining and its object
		/// has no HeroPodiumComponent, so a training hero podium alone does not count.
		/// </summary>
		private bool TroopsInTraining
		{
			get
			{
                return base.Scene.EnumerateActiveComponents<TrainingGroundComponent>().Any(x => x.InTraining && x.GetComponent<HeroPodiumComponent>() == null);
			}
		}

        /// <summary>
        /// Shows the skip-reinforce timer popup and always returns true; the result does not depend
        /// on anything the popup does.
        /// </summary>
        private bool NativeSkipAllTroopTimers()
        {
            ShowSkipReinforceTimerPopup();
            return true;
        }

        /// <summary>
        /// Linear search in construction order for the first BuildingComponent whose BuildingCrmId
        /// equals buildingId; returns its CategoryCrmId, or null when nothing matches. Objects
        /// without a BuildingComponent are skipped.
        /// </summary>
        private String GetItemCategory(String buildingId)
        {            
            foreach (GameObject c in this.constructor.Constructions)
            {
                BuildingComponent b = c.GetComponent<BuildingComponent>();
                if (null != b)
                {
                    if ( buildingId == b.BuildingCrmId)
                    {
                        return b.CategoryCrmId;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns how many distinct non-empty categories come before the first construction of
        /// categoryId. Example: constructions in categories A, A, B, C give 0 for A, 1 for B and 2
        /// for C. A category that never appears also returns 0, the same as the first category.
        /// </summary>
        private int GetIndexForCategory(String categoryId)
        {
            HashSet<String> visited = new HashSet<String>();
            foreach (GameObject c in this.constructor.Constructions)
            {
                BuildingComponent b = c.GetComponent<BuildingComponent>();
                if (null != b)
                {
                    if (categoryId == b.CategoryCrmId)
                    {
                        return visited.Count;
                    }
                    else if (!visited.Contains(b.CategoryCrmId))
                    {
                        // Null or empty categories are not counted, so uncategorised buildings do
                        // not shift the indexes of later categories.
                        if (!String.IsNullOrEmpty(b.CategoryCrmId))
                            visited.Add(b.CategoryCrmId);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the building's position among buildings of its own category, counting only those
        /// that come before it in construction order. Example: X in A, Y in B, Z in A gives 0 for X
        /// and 1 for Z, with Y ignored. An unknown building has no category and returns 0.
        /// </summary>
        private int GetIndexForBuilding(String buildingId)
        {
            string categoryCrmId = this.GetItemCategory(buildingId);
            if (categoryCrmId != null)
            {
                int ndx = 0;
                for (int i = 0; i < this.constructor.Constructions.Count; ++i)
                {
                    GameObject c = this.constructor.Constructions[i];
                    BuildingComponent b = c.GetComponent<BuildingComponent>();
                    if (b != null)
                    {
                        // The match is tested before the count is increased, so the target
                        // building is not counted even though its category always matches.
                        if (buildingId == b.BuildingCrmId)
                        {
                            return ndx;
                        }
                        if (categoryCrmId == b.CategoryCrmId)
                        {
                            ++ndx;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Handles a redirection link held in a JSON value. An exit link only plays the cancel
        /// sound. Any other link plays the menu sound, and nothing more happens when "raw_link" is
        /// absent. Any exception thrown in the body is caught and discarded, so a malformed link
        /// simply stops partway.
        /// </summary>
        private void RedirectionHandler(JsonValue value)
        {
            try
            {
                if (value["is_exit"].AsBool())
                {
                    this.PlaySound("sfx_cancel_x_button");
                    return;
                }

                this.PlaySound("sfx_menu_button");
                String linkRaw;
                if (!value.TryGetValue(out linkRaw, "raw_link"))
                {
                    return;
                }

                // inRedirection is set before the link's events are dispatched and is cleared
                // after the switch.
                inRedirection = true;
                switch (linkRaw)
                {
                    case "build_phase_hud":
                        {
                            var phaseComponent = base.GetComponent<PhaseComponent>();
                            if (phaseComponent != null)
                            {
                                phaseComponent.SetCurrentPhase(PhaseComponent.Phase.Build);
                            }
                        }
                        break;
                    case "keep":
                        this.DispatchEvent("HIDE_WORLD_MAP");
                        break;

                    case "world_map":
                        this.DispatchEvent("SHOW_WORLD_MAP", new { chapter = -1, region = 0 });
                        break;

                    case "TLE":
                        this.DispatchEvent("SHOW_TLE_HUB_MENU");
                        break;

                    case "hero_podium":
                        {
                            // Searches every component under the scene root for the first hero
                            // podium, then opens the hero menu through the TrainingGroundComponent
                            // on that same object.
                            var podium = Scene.Root.AllComponents.OfType<HeroPodiumComponent>().FirstOrDefault();
                            if (podium != null)
                            {
                                podium.GetComponent<TrainingGroundComponent>().ShowHeroMenu();
                            }
                        }
                        break;

                    case "menu_deck":
                        var cardManager = base.GetComponent<CardManagerComponent>();
                        cardManager.ShowDeckMenu(false);
                        break;

                    case "menu_guild":					
						this.DispatchEvent("SHOW_GUILD_MENU");
                        break;

                    case "menu_rune":
                        this.DispatchEvent("SHOW_RUNE_MENU");
                        break;
					
					case "menu_age_gate":
                        {
                            this.DispatchEvent("SHOW_AGE_GATE_POPUP");
                        }
                        break;

                    case "menu_vip":
                        this.DispatchEvent("SHOW_VIP_MENU");
                        break;

                    case "menu_guild_tle":
                        {
                            // Only the first in-progress TrialOfChampionsEvent that is flagged as
                            // a guild event is used. When there is none, the link does nothing.
                            var tle = this.Scene.TimeLimitedEvents.GetInProgressEvents<TrialOfChampionsEvent>().FirstOrDefault(x => x.IsGuildTLE);
                            if (tle != null)
                                this.DispatchEvent("SHOW_TLE_MENU", new { eventId = tle.Id });
                        }
                        break;

                    case "menu_runeshop":
                        // Dispatches the same event as menu_rune but passes the redirectRuneShop
                        // flag with it.
                        this.DispatchEvent("SHOW_RUNE_MENU", new { redirectRuneShop = true });   
                        break;

                    case "menu_gatcha":
                        // Opens the menu of the first active tavern. When no tavern is active, the
                        // link does nothing.
                        var tavern = Scene.EnumerateActiveComponents<TavernComponent>().FirstOrDefault();
                        if (tavern != null)
                        {
                            tavern.ShowMenu();
                        }
                        break;

                    default:
                        {
                            // The remaining links are colon-separated: the first part is the id
                            // and the second part, if present, is supId, which otherwise stays
                            // empty. Example: "iap:Kingdom_Promo" gives the id "iap" and the supId
                            // "Kingdom_Promo".
                            String[] parts = linkRaw.Split(':');
                            String id = parts[0];
                            String supId = "";
                            if (parts.Length > 1)
                            {
                                supId = parts[1];
                            }
                            if ( id == "menu_iap" || id == "menu_vanguardiap" )
                            {
                                this.DispatchEvent("PUSH_MENU", new { name = "menu_iap" });
                                // Both ids push the same menu_iap menu. The page index is 0 for
                                // menu_iap and 1 for menu_vanguardiap, and then the product named
                                // by supId is highlighted.
                                this.DispatchEvent("SWITCH_IAPMENU_CATEGORY", new { pageIndex = (id == "menu_iap")?0:1 } );
                                this.DispatchEvent("HIGHLIGHT_IAPMENU_LIST_ELEMENT", new { productID = supId });
                            }
                            else if (parts[0] == "show_build_menu")
                            {
                                // Example: "show_build_menu:A:X" gives the category index of A and
                                // the index of building X within its category. Without a third
                                // part, the building index stays 0.
                                int catIndex = GetIndexForCategory(parts[1]);
                                int bldIndex = 0;
                                if (parts.Length > 2)
                                {
                                    bldIndex = GetIndexForBuilding(parts[2]);
                                }
                                this.DispatchEvent("SHOW_BUILD_MENU", new { categoryIndex = catIndex, buildingIndex = bldIndex });
                            }
                            else if (parts[0] == "purchase_item")
                            {
                                base.Scene.OfflineStore.BuyItem(supId, 1);
                            }
                            else if (parts[0] == "iap")
                            {
                                // A Kingdom_Promo purchase is refused with a localized error once
                                // BoostedKingdomLevelPurchased reaches 12. Every other product id
                                // goes out as IAP_BUY_ITEM.
                                if (supId == "Kingdom_Promo" && this.playerProfile.BoostedKingdomLevelPurchased >= 12)
                                {
                                    this.DispatchEventOnError(new { ErrorTitleStr = LocalizationManager.ResolveStringId("menu.KingdomBoost_Error") }, false);
                                }
                                else
                                {
                                    this.DispatchEvent("IAP_BUY_ITEM", new { productId = supId });
                                }
                            }
                            else if (parts[0] == "pve_map")
                            {
                                // The chapter is parsed with the invariant culture. Example:
                                // "pve_map:3" opens the world map with chapter 2, but only if
                                // chapter 3 is unlocked. Non-numeric text throws and ends in the
                                // outer catch.
                                int chapter = int.Parse(parts[1], CultureInfo.InvariantCulture);
                                var player = this.Scene.GetPlayer();
                                if (player != null && player.GetComponent<PlayerProfileComponent>().IsChapterUnlocked(chapter))
                                {
                                    this.DispatchEvent("SHOW_WORLD_MAP", new { chapter = chapter - 1, region = 0 });
                                }
                            }
                            else if (parts[0] == "crystal_raid" && parts.Length == 2)
                            {
                                // The compass name maps to the event's IconPosition: south 0, west
                                // 1, north 2. Any other name leaves -1 and the link does nothing.
                                int slot = -1;
                                switch (parts[1])
                                {
                                    case "south":
                                        slot = 0;
                                        break;
                                    case "west":
                                        slot = 1;
                                        break;
                                    case "north":
                                        slot = 2;
                                        break;
                                }

                                if (slot != -1)
                                {
                                    var forgottenCityTle = this.Scene.TimeLimitedEvents.GetInProgressEvents<ForgottenCityEvent>().FirstOrDefault(x => x.IconPosition == slot);
                                    if (forgottenCityTle != null)
                                    {
                                        // Without a player or a ClanComponent, nothing is
                                        // dispatched.
                                        var player = this.Scene.GetPlayer();
                                        var clanComponent = player == null ? null : player.GetComponent<ClanComponent>();
                                        if (clanComponent != null)
                                        {
                                            // When the clan's active raid belongs to this event,
                                            // the world map opens on the event with the raid's
                                            // ConfigIndex passed as cat. Otherwise the crystal
                                            // raid menu for the event opens.
                                            if (clanComponent.ClanRaidManager.HasActiveRaid && clanComponent.ClanRaidManager.ActiveRaid.EventId == forgottenCityTle.Id)
                                            {
                                                this.DispatchEvent("SHOW_WORLD_MAP", new { bld = forgottenCityTle.Id, btn = "", cat = clanComponent.ClanRaidManager.ActiveRaid.ConfigIndex.ToString() });
                                            }
                                            else
                                            {
                                                this.DispatchEvent("SHOW_CRYSTAL_RAID_MENU", new { eventId = forgottenCityTle.Id });
                                            }
                                        }
                                    }
                                }
                            }
                            else if (parts[0] == "menu_cardCrafting")
                            {
                                var crafter = this.Scene.EnumerateActiveComponents<CardCrafterComponent>().FirstOrDefault();
                                if (crafter != null)
                                {
                                    // While the crafter is crafting, the link makes it the
                                    // build-phase target and asks the camera to look at its world
                                    // position while keeping the current FOV. When it is idle, the
                                    // card crafting menu is pushed instead. With no active
                                    // crafter, nothing happens.
                                    if (crafter.Crafting)
                                    {
                                        var buildPhaseControls = this.Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>();
                                        buildPhaseControls.TargetObject = crafter.GameObject;
                                        var cameraControls = this.Scene.MainCamera.GetComponent<CameraControlsComponent>();

                                        var cameraInterpolation = this.Scene.MainCamera.GetComponent<CameraInterpolationComponent>();
                                        if (cameraInterpolation != null)
                                        {
                                            cameraInterpolation.LookAt(1f, crafter.GameObject.WorldPosition, this.Scene.MainCamera.FOV.Degrees);
                                        }
                                    }
                                    else
                                    {
                                        this.DispatchEvent("PUSH_MENU", new { name = parts[0] }); 
                                    }
                                }
                            }
                            else if (parts[0] == "game_news")
                            {
                                Ixtarex.Engine.MenuManager.IGBShowNews();
                            }
                            else if (parts[0] == "menu_achievements")
                            {
                                // Both achievements links open the same menu: display mode 1 for
                                // achievements and 0 for upgrades.
                                this.DispatchEvent("SHOW_ACHIEVEMENTS_MENU", new { initialDisplayMode = 1 });
                            }
                            else if (parts[0] == "menu_upgrades")
                            {
                                this.DispatchEvent("SHOW_ACHIEVEMENTS_MENU", new { initialDisplayMode = 0 });
                            }
                            else
                            {
                                // Any id not matched above is pushed directly as a menu name, and
                                // any extra parts are ignored.
                                this.DispatchEvent("PUSH_MENU", new { name = parts[0] });
                            }
                        }
                        break;
                }
                inRedirection = false;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// With a client-controlled command flow, the flag comes from the global ProfileComponent.
        /// Otherwise it comes from the player's PlayerProfileComponent, and the result is false
        /// when the player or that profile is missing.
        /// </summary>
        private bool NativeIsDeveloper()
        {
            if (Scene.Synchronization.CommandFlow == SynchronizationComponent.CommandFlowType.ClientControlled)
            {
                return Scene.GetGlobalComponent<ProfileComponent>().IsDev;
            }
            else
            {
                var player = Scene.GetPlayer();
                if (player == null)
                    return false;

                var profile = player.GetComponent<PlayerProfileComponent>();
                if (profile == null)
                    return false;

                return profile.IsDeveloper;
            }
        }

        private void cheatResetGacha() 
        {
            var tavern = Scene.EnumerateActiveComponents<TavernComponent>().FirstOrDefault();
            // Forwards the reset to the first active tavern and does nothing when there is none.
            if (tavern != null) tavern.cheatResetGacha();
        }

        private bool NativeIsInMaintenance(int type)
        {
            // The int is cast straight to the Maintenancable enum, so any value passes, including
            // values outside its named members.
            return MaintenanceEvent.IsInMaintenance(Scene, (MaintenanceEvent.Maintenancable)type);
        }

        /// <summary>
        /// Builds the cheat menu entries as anonymous objects with a label, an id and usually a
        /// category and a sucess flag. It returns an empty array unless playerProfile exists and
        /// IsDeveloper is set. The entries are appended in a fixed order: listed cheats, level
        /// loads, TLE entries, card entries, rune entries and vanguard entries.
        /// </summary>
        private object[] NativeGetCheats()
        {
            var dicts = new List<Object>();
            if (playerProfile != null && playerProfile.IsDeveloper)
            {
                foreach (var cheat in cheats)
                {
                    // While disconnected, every cheat is listed. While connected, only cheats
                    // marked OnlineSupported appear.
                    if (Scene.RoomClient.State != RoomClientComponent.ConnectionState.Connected || cheat.OnlineSupported)
                    {
                        // Cheats with a null or empty category are grouped under "Others".
                        dicts.Add(new { label = cheat.Label, id = cheat.ID, category = (String.IsNullOrEmpty(cheat.Category)) ? "Others" : cheat.Category });
                    }
                }

                if (Scene.RoomClient.State != RoomClientComponent.ConnectionState.Connected)
                {
                    var levels = GameApplication.Instance.GameDefinition.GetComponent<LevelsComponent>();
                    for (int i = 0; i < levels.Levels.Count; ++i)
                    {
                        // One entry per level, with ids "Load:0", "Load:1" and so on, added only
                        // while the room client is not connected. These entries carry no category.
                        dicts.Add(new { label = "Load Level: " + levels.GetLevelName(i), id = "Load:" + i });
                    }
                }

                // When any TLE is active, a reset entry is added. Each TLE that is not completed
                // also gets an attack entry and a scout entry, both keyed by its EventId and
                // labelled with its next map and its progression.
                if (this.playerProfile.ActiveTles.Count > 0)
                {
                    dicts.Add(new { label = "Reset All TLEs", id = "ResetTLEs", category = "TLE", sucess = true });
                    foreach (var activeTle in this.playerProfile.ActiveTles)
                    {
                        if (!activeTle.IsCompleted)
                        {
                            dicts.Add(new { label = "Attack TLE " + activeTle.GetNextMap(this.Scene) + " (" + activeTle.Progression + ")", category = "TLE", id = "Tle:" + activeTle.EventId, sucess = true });
                            dicts.Add(new { label = "Scout TLE " + activeTle.GetNextMap(this.Scene) + " (" + activeTle.Progression + ")", category = "TLE", id = "ScoutTle:" + activeTle.EventId, sucess = true });
                        }
                    }
                }

                CardManagerComponent app = base.GetComponent<CardManagerComponent>();
                dicts.Add(new { label = "Reset Cards", id = "ResetCards", category = "Cards", sucess = true });
                // Standard and vanguard cards both use ids of the form "CreateCard:<CardType>".
                // Only the label tells them apart, by adding "Vanguard".
                foreach (CardManagerComponent.CardInfos i in app.StandardCardInfos)
                {
                    dicts.Add(new { label = "Create a " + LocalizationManager.ResolveStringId(i.CardSpellInfos.CardNameStr), id = "CreateCard:" + i.CardType, category = "Cards", sucess = true });
                }
                foreach (CardManagerComponent.CardInfos i in app.VanguardCardInfos)
                {
                    dicts.Add(new { label = "Create a Vanguard " + LocalizationManager.ResolveStringId(i.CardSpellInfos.CardNameStr), id = "CreateCard:" + i.CardType, category = "Cards", sucess = true });
                }

                // Each rune type name yields two entries, "Rune::Add100::<name>" and
                // "Rune::Reset::<name>". All Add100 entries come first, then all Reset entries.
                string[] typeNames = System.Enum.GetNames(typeof(RuneComponent.Type));

                foreach (String runeType in typeNames)
                {
                    dicts.Add(new { label = "Add 100 " + runeType, id = "Rune::Add100::" + runeType, category = "Runes", sucess = true });
                }

                foreach (String runeType in typeNames)
                {
                    dicts.Add(new { label = "Reset " + runeType, id = "Rune::Reset::" + runeType, category = "Runes", sucess = true });
                }

                // Vanguard entries appear only in the build phase. Both mission types use the id
                // "VanguardBuild" and differ only in their label.
                if (this.phase.CurrentPhase == PhaseComponent.Phase.Build)
                {
                    if (this.phase.CurrentMissionType == PhaseComponent.MissionType.Build)
                    {
                        dicts.Add(new { label = "Go To Vanguard Build", id = "VanguardBuild", category = "Vanguard", sucess = true });
                    }
                    else if (this.phase.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
                    {
                        dicts.Add(new { label = "Go Back To Build Phase", id = "VanguardBuild", category = "Vanguard", sucess = true });
                        var tokens = playerProfile.GetComponent<TokenComponent>();
                        if (tokens != null)
                        {
                            // In a vanguard build, each possible token gets an entry with the id
                            // "Give<token>", provided the profile has a TokenComponent.
                            foreach (var possibleToken in tokens.PossibleTokens)
                            {
                                dicts.Add(new { label = String.Format("Give 1000 {0}", possibleToken), id = String.Format("Give{0}", possibleToken), category = "Vanguard", sucess = true });
                            }
                        }
                    }
                }
            }

            return dicts.ToArray();
        }

        private void NativeNotifyBuy(Dictionary<string, object> iapItem)
        {
            // Only stores the item dictionary as the pending IAP item, replacing any earlier one.
            // No purchase happens here.
            m_pendingIapItem = iapItem;
        }

        private bool NativeToggleCheat(String id)
        {
            // The achievement refresh runs after every toggle, whatever the toggle returned, and
            // then the toggle's result is passed back to the caller.
            var result = ToggleCheat(id);
            this.playerProfile.GetComponent<AchievementComponent>().RefreshAchievement(false);
            return result;
        }
    }
}
