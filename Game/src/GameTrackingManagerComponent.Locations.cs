/*
 * Turns reward lists into tracking entries and keeps the screen-tracking state (location,
 * redirection, current menu, background menu, shop snapshot) on the scene's
 * GlobalTrackingComponent. ExtractRewards sorts each reward by category into a RewardCollector.
 * Currency-like amounts go into a shared currency entry, and items go into entries keyed by
 * tracking category and name. SetLocation runs when a screen opens: it updates the shared state in
 * a fixed order and reports the location/redirection pair through BITrackingManager.
 * SetLocationOnclose rolls that state back when a screen closes. SetLastShowEventID saves the
 * element id that SetLocationOnclose later substitutes for "menu_upgradeBuilding". GetShopLocation
 * and GetShopRedirection fall back to the shop snapshot taken when a buy screen was last entered.
 */
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
	internal partial class GameTrackingManagerComponent : Component
	{
		/// <summary>
		/// mergeSimilarRewards picks between reusing the first matching entry (First...) and always
		/// adding a new one (New...). qtyRewarded picks between reward.QtyRewarded and
		/// GetRealQuantityToReward(Scene). replaceRandomCards controls whether random cards are
		/// expanded into the cards actually rolled. Categories with no case below add nothing to
		/// the collector.
		/// </summary>
		private RewardCollector ExtractRewards(IEnumerable<Reward> rewards, bool mergeSimilarRewards = true, bool replaceRandomCards = true, bool qtyRewarded = true, bool canCollectMapPieces = true)
		{
			// Fetched once, before the loop; its CardLevel is used only for entries of the plain
			// Card category.
			var cardDeckComponent = GetComponent<CardDeckComponent>();
			var rewardCollector = new RewardCollector();
			PushableReward newReward;
			PushableReward newItemReward;

			foreach (var reward in rewards)
			{
				switch (reward.Infos.Category)
				{
				case RewardInfos.RewardCategory.Reset:
					var res = reward.Infos.Infos as ResetProfileRewardInfos;
					// Both keys are resolved through the same tracking lookup as the other item
					// categories. When the name id comes back 0, the reward is skipped entirely
					// and no entry is created.
					var itemCategory = BITrackingManager.GetTrackingId("TRACKING_ITEM_CATEGORY", res.TrackingCategoryId);
					var itemName = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", res.TrackingItemId);
					if (itemName != 0u)
					{
						// With merging on, two Reset rewards with the same ids and quantities 3
						// and 2 end up as one entry with ItemAmount 5. With merging off, they
						// become two entries holding 3 and 2.
						newItemReward = mergeSimilarRewards ? rewardCollector.FirstRewardForItem(itemCategory, itemName) : rewardCollector.NewRewardForItem(itemCategory, itemName);
						newItemReward.ItemAmount += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
						newItemReward.ItemName = itemName;
						newItemReward.ItemType = itemCategory;
						newItemReward.ItemLevel = 0;
					}
					break;
				case RewardInfos.RewardCategory.Gem:
					// Gems, crowns, XP, VIP XP, dusts, glue, orbs, maps, resources and tokens all
					// share the one currency entry when merging. For example, 50 gems followed by
					// 10 crowns give a single entry with GemsEarned 50 and CrownsEarned 10.
					newReward = mergeSimilarRewards ? rewardCollector.FirstCurrencyReward() : rewardCollector.NewReward();
					newReward.GemsEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					break;
				case RewardInfos.RewardCategory.Crown:
					newReward = mergeSimilarRewards ? rewardCollector.FirstCurrencyReward() : rewardCollector.NewReward();
					newReward.CrownsEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					break;
				case RewardInfos.RewardCategory.XP:
					newReward = mergeSimilarRewards ? rewardCollector.FirstCurrencyReward() : rewardCollector.NewReward();
					newReward.XPEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					break;
				case RewardInfos.RewardCategory.VIXP:
					newReward = mergeSimilarRewards ? rewardCollector.FirstCurrencyReward() : rewardCollector.NewReward();
					newReward.VIPXPEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					break;
				case RewardInfos.RewardCategory.Medal:
					// Unlike Reset, this case does not check the ids for zero and leaves ItemLevel
					// untouched, so the entry keeps whatever level it already had.
					itemCategory = BITrackingManager.GetTrackingId("TRACKING_ITEM_CATEGORY", reward.Infos.Infos.TrackingCategoryId);
					itemName = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", reward.Infos.Infos.TrackingItemId);
					var itemReward = mergeSimilarRewards ? rewardCollector.FirstRewardForItem(itemCategory, itemName) : rewardCollector.NewRewardForItem(itemCategory, itemName);
					itemReward.ItemAmount += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					break;
				case RewardInfos.RewardCategory.VanguardDust:
					newReward = mergeSimilarRewards ? rewardCollector.FirstCurrencyReward() : rewardCollector.NewReward();
					newReward.VanguardDustEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					break;
				case RewardInfos.RewardCategory.MagicDust:
					newReward = mergeSimilarRewards ? rewardCollector.FirstCurrencyReward() : rewardCollector.NewReward();
					newReward.MagicDustEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					break;
				case RewardInfos.RewardCategory.ShadowGlue:
					newReward = mergeSimilarRewards ? rewardCollector.FirstCurrencyReward() : rewardCollector.NewReward();
					newReward.ShadowGlueEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					break;
				case RewardInfos.RewardCategory.Orb:
					var orbRewardInfos = reward.Infos.Infos as OrbRewardInfos;
					newReward = mergeSimilarRewards ? rewardCollector.FirstCurrencyReward() : rewardCollector.NewReward();
					// The entry was already obtained on the line above, so an orb name outside
					// these six literals adds nothing to it.
					switch (orbRewardInfos.OrbName)
					{
						case "RockOrb":
							newReward.RockOrbEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
							break;
						case "WaterOrb":
							newReward.WaterOrbEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
							break;
						case "FireOrb":
							newReward.FireOrbEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
							break;
						case "WindOrb":
							newReward.WindOrbEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
							break;
						case "LightOrb":
							newReward.LightOrbEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
							break;
						case "DarkOrb":
							newReward.DarkOrbEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
							break;
					}
					break;
				case RewardInfos.RewardCategory.Map:
					// When map pieces cannot be collected, no entry is fetched or created for this
					// reward.
					if (canCollectMapPieces)
					{
						newReward = mergeSimilarRewards ? rewardCollector.FirstCurrencyReward() : rewardCollector.NewReward();
						newReward.MapEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					}
					break;
				case RewardInfos.RewardCategory.Resource:
				case RewardInfos.RewardCategory.CapacityPercentage:
					// Resource and CapacityPercentage are both read as ResourceRewardInfos. Only
					// the four listed resource types add to a field.
					var resourceRewardInfos = reward.Infos.Infos as ResourceRewardInfos;
					newReward = mergeSimilarRewards ? rewardCollector.FirstCurrencyReward() : rewardCollector.NewReward();
					switch (resourceRewardInfos.type)
					{
						case ResourcesComponent.ResourceType.Gold:
							newReward.GoldEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
							break;
						case ResourcesComponent.ResourceType.Wood:
							newReward.WoodEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
							break;
						case ResourcesComponent.ResourceType.Iron:
							newReward.IronEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
							break;
						case ResourcesComponent.ResourceType.Stone:
							newReward.StoneEarned += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
							break;
					}
					break;
				case RewardInfos.RewardCategory.Card:
				case RewardInfos.RewardCategory.VanguardAtkCard:
				case RewardInfos.RewardCategory.VanguardDefCard:
				case RewardInfos.RewardCategory.VanguardCard:
					if (reward.Infos != null)
					{
						var cardRewardInfos = reward.Infos.Infos as CardRewardInfos;
						// A non-random card, or any card when replaceRandomCards is false, is
						// tracked as the configured card with the reward's quantity. Otherwise the
						// cards actually drawn are counted one by one in the else branch.
						if (cardRewardInfos.type == CardRewardInfos.RandomType.R_NotRandom || !replaceRandomCards)
						{
							itemCategory = BITrackingManager.GetTrackingId("TRACKING_ITEM_CATEGORY", cardRewardInfos.TrackingCategoryId);
							itemName = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", cardRewardInfos.TrackingItemId);
							newItemReward = mergeSimilarRewards ? rewardCollector.FirstRewardForItem(itemCategory, itemName) : rewardCollector.NewRewardForItem(itemCategory, itemName);
							newItemReward.ItemAmount += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
							// Plain cards take the deck's current CardLevel. The three vanguard
							// card categories are always recorded at level 1.
							newItemReward.ItemLevel = reward.Infos.Category == RewardInfos.RewardCategory.Card ? cardDeckComponent.CardLevel : 1;
						}
						else
						{
							var cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
							// When no drawn cards are attached, a random card reward contributes
							// nothing.
							if (reward.CardsRewarded != null)
							{
								foreach (var card in reward.CardsRewarded)
								{
									// Each drawn card is resolved to its own tracking ids. With
									// merging on, the same card drawn twice gives one entry with
									// ItemAmount 2.
									var cardInfos = cardManager.GetCardInfos(card);
									itemCategory = BITrackingManager.GetTrackingId("TRACKING_ITEM_CATEGORY", cardInfos.CardSpellInfos.ItemCategoryTrackingId);
									itemName = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", cardInfos.CardSpellInfos.ItemNameTrackingId);
									newItemReward = mergeSimilarRewards ? rewardCollector.FirstRewardForItem(itemCategory, itemName) : rewardCollector.NewRewardForItem(itemCategory, itemName);
									// Each drawn card counts as exactly 1, whatever the
									// qtyRewarded flag is.
									newItemReward.ItemAmount += 1;
									newItemReward.ItemLevel = reward.Infos.Category == RewardInfos.RewardCategory.Card ? cardDeckComponent.CardLevel : 1;
								}
							}
						}
					}
					break;
				case RewardInfos.RewardCategory.GateArchers:
					itemCategory = BITrackingManager.GetTrackingId("TRACKING_ITEM_CATEGORY", reward.Infos.Infos.TrackingCategoryId);
					itemName = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", reward.Infos.Infos.TrackingItemId);
					itemReward = mergeSimilarRewards ? rewardCollector.FirstRewardForItem(itemCategory, itemName) : rewardCollector.NewRewardForItem(itemCategory, itemName);
					itemReward.ItemAmount += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					// Gate archers are always recorded at level 0, overwriting any level already
					// on a merged entry.
					itemReward.ItemLevel = 0;
					break;
				case RewardInfos.RewardCategory.Booster:
				case RewardInfos.RewardCategory.Skip:
				case RewardInfos.RewardCategory.SkipCost:
				case RewardInfos.RewardCategory.InstantBuildCost:
					itemCategory = BITrackingManager.GetTrackingId("TRACKING_ITEM_CATEGORY", reward.Infos.Infos.TrackingCategoryId);
					itemName = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", reward.Infos.Infos.TrackingItemId);
					newItemReward = mergeSimilarRewards ? rewardCollector.FirstRewardForItem(itemCategory, itemName) : rewardCollector.NewRewardForItem(itemCategory, itemName);
					// Boosters are recorded in hours: a time of 7200 gives ItemAmount 2. Because
					// this is an assignment and not an addition, a merged entry holds the last
					// booster's hours.
					if (reward.Infos.Category == RewardInfos.RewardCategory.Booster)
					{
						var boosterRewardInfos = reward.Infos.Infos as BoosterRewardInfos;
						newItemReward.ItemAmount = boosterRewardInfos.time / 3600;
					}
					else
					{
						newItemReward.ItemAmount += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					}
					break;
				case RewardInfos.RewardCategory.Ring:
					// Ring rewards use fixed lookup keys instead of the reward's own tracking ids,
					// so with merging on all rings share one entry.
					itemCategory = BITrackingManager.GetTrackingId("TRACKING_ITEM_CATEGORY", "GUILD");
					itemName = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", "RING");
					newItemReward = mergeSimilarRewards ? rewardCollector.FirstRewardForItem(itemCategory, itemName) : rewardCollector.NewRewardForItem(itemCategory, itemName);
					newItemReward.ItemAmount += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					break;
				case RewardInfos.RewardCategory.Rune:
					itemName = BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", reward.Infos.Infos.TrackingItemId);
					if (itemName != 0u)
					{
						// Runes are keyed with category 0 and only a name. A zero name id skips
						// the reward.
						newItemReward = mergeSimilarRewards ? rewardCollector.FirstRewardForItem(0u, itemName) : rewardCollector.NewRewardForItem(0u, itemName);
						newItemReward.ItemAmount += qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene);
					}
					break;
				case RewardInfos.RewardCategory.Token:
					newReward = mergeSimilarRewards ? rewardCollector.FirstCurrencyReward() : rewardCollector.NewReward();
					// The token dictionary is created lazily, per currency entry, the first time a
					// token lands in it.
					if (newReward.TokenEarned == null)
						newReward.TokenEarned = new Dictionary<string, int>();
					var curTokenValue = 0;
					// TryGetValue leaves curTokenValue at 0 when the name is new. An existing 4
					// plus a new 3 stores 7.
					newReward.TokenEarned.TryGetValue(reward.Name, out curTokenValue);
					newReward.TokenEarned[reward.Name] = (qtyRewarded ? reward.QtyRewarded : reward.GetRealQuantityToReward(Scene)) + curTokenValue;
					break;
				}
			}
			return rewardCollector;
		}

		/// <summary>
		/// Updates the tracking state when a screen opens and reports it. The steps run in order,
		/// and later steps overwrite earlier ones: redirection is chosen, the new location is set,
		/// menu and shop are snapshotted, push and mode resets are applied, and finally the pair is
		/// reported.
		/// </summary>
		private void SetLocation(string screenName, ScreenType screenType = ScreenType.Menu, bool isWSRedirection = false, bool isDirectPurchase = false, bool pushNotificationHasButton = false)
		{
			// Screens that are not tracked leave every piece of state unchanged.
			if (!IsScreenToBeTracked(screenName)) return;

			var globalTracking = Scene.GetGlobalComponent<GlobalTrackingComponent>();

			if (screenName == "menu_iap")
			{
				BITrackingManager.TrackIapMenuLoaded();
			}

			// The building upgrade menu returns before any state changes. When it closes,
			// SetLocationOnclose substitutes the element id saved by SetLastShowEventID.
			if (screenName == "menu_upgradeBuilding") return;

			if (isWSRedirection)
			{
				globalTracking.CurrentRedirection = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "WELCOME_SCREEN");
			}

			// Forcing Popup keeps card crafting from becoming CurrentMenu at the Menu check below,
			// and matches how SetLocationOnclose treats it.
			if(screenName == "menu_cardCrafting")
			{
				screenType = ScreenType.Popup;
			}

			// The screen being left becomes the redirection. This must happen before
			// CurrentLocation is overwritten further down, or the new screen would redirect to
			// itself.
			if (screenName == "welcome_screen" || screenName == "push_notification")
			{
				globalTracking.CurrentRedirection = globalTracking.CurrentLocation;
			}
			else if (screenType == ScreenType.Element && screenName != "barrack")
			{
				globalTracking.CurrentRedirection = globalTracking.CurrentLocation;
			}
			else if (screenName == "mode_scouting")
			{
				globalTracking.CurrentRedirection = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "SCOUTINGMODE");
			}
			else if (screenName == "menu_upgradeKeep")
			{
				// menu_upgradeKeep only saves the current redirection and leaves it as it is. A
				// later barrack screen restores this saved value.
				globalTracking.RedirectionUpgradeKeep = globalTracking.CurrentRedirection;
			}
			else if (screenName == "barrack")
			{
				globalTracking.CurrentRedirection = globalTracking.RedirectionUpgradeKeep;
			}
			else if (screenName == "VillagersBusy" && globalTracking.CurrentLocation == BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_CHOOSETROOP") && globalTracking.CurrentRedirection == BITrackingManager.GetTrackingId("TRACKING_SCREEN", "WORLD_MAP"))
			{
				globalTracking.CurrentRedirection = globalTracking.CurrentLocation;
			}
			else if (screenName == "menu_crystalRaid")
			{
				globalTracking.CurrentRedirection = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "CHAPTER_MAP");
			}

			// A push notification that launched or resumed the app clears the redirection to 0,
			// overriding the earlier welcome_screen/push_notification branch.
			if (screenName == "push_notification" && (screenType == ScreenType.PushNotificationLaunch || screenType == ScreenType.PushNotificationResume))
			{
				globalTracking.CurrentRedirection = 0;
			}

			// A direct purchase reuses the redirection saved the last time the welcome screen
			// opened.
			if (isDirectPurchase)
			{
				globalTracking.CurrentRedirection = globalTracking.RedirectionWelcomeScreen;
			}

			// The save happens after all the redirection branches above, so it stores the welcome
			// screen's final redirection.
			if (screenName == "welcome_screen")
			{
				globalTracking.RedirectionWelcomeScreen = globalTracking.CurrentRedirection;
			}

			// welcomescreenDirectPurchase leaves the location and the background menu as they are;
			// only the redirection can change for it.
			if (screenName != "welcomescreenDirectPurchase")
			{
				globalTracking.CurrentLocation = GetScreenID(screenName);
				SetCurrentMenuOnBackground(screenName);
			}

			// An IAP store reached from the not-enough-resources screen is reported as coming from
			// the not-enough-gems screen.
			if (globalTracking.CurrentLocation == BITrackingManager.GetTrackingId("TRACKING_SCREEN", "IAP_STORE") && globalTracking.CurrentRedirection == BITrackingManager.GetTrackingId("TRACKING_SCREEN", "MONETIZATION_NOTENOUGHRESOURCES"))
			{
				globalTracking.CurrentRedirection = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "MONETIZATION_NOTENOUGHGEMS");
			}

			// Only Menu screens update CurrentMenu. Popups and elements leave it in place so that
			// closing them can return to it.
			if (screenType == ScreenType.Menu)
			{
				globalTracking.CurrentMenu = globalTracking.CurrentLocation;
			}

			// The shop snapshot is what GetShopLocation and GetShopRedirection fall back to for
			// later spend events.
			if (IsBuyScreen(globalTracking.CurrentLocation))
			{
				globalTracking.ShopLocation = globalTracking.CurrentLocation;
				globalTracking.ShopRedirection = globalTracking.CurrentRedirection;
			}

			// A push notification without a button puts the location back on the current menu and
			// marks the redirection as the push itself.
			if ((screenType == ScreenType.PushNotificationLaunch || screenType == ScreenType.PushNotificationResume) && !pushNotificationHasButton)
			{
				globalTracking.CurrentLocation = globalTracking.CurrentMenu;
				globalTracking.CurrentRedirection = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "PUSH_NOTIFICATION");
			}

			// This reset runs after the shop snapshot and before the report, so these screens are
			// reported with the background menu as both location and redirection.
			if (screenType == ScreenType.PushNotificationLaunch || screenName == "mode_attack" || screenName == "mode_scouting" || screenName == "element_worldmap0" || screenName == "element_worldmap1" || screenName == "element_worldmap2" || screenName == "worldMapPVP")
			{
				ResetLocationRedirectionToMenuOnBackground();
			}

			BITrackingManager.SetLocationRedirection((int)globalTracking.CurrentLocation,
				(int)globalTracking.CurrentRedirection, isWSRedirection, isDirectPurchase);
		}

		/// <summary>
		/// Rolls the tracking state back when a screen closes. It only reports to BITrackingManager
		/// when a push notification or welcome screen closes onto the IAP store.
		/// </summary>
		private void SetLocationOnclose(string screenName, ScreenType screenType = ScreenType.Menu)
		{
			var globalTracking = Scene.GetGlobalComponent<GlobalTrackingComponent>();
			// The tap counter is reset on every close, including closes of untracked screens,
			// because this runs before the tracking check.
			OnTapCount = 0;
			// The flag renames a single VillagersBusy close and is then cleared, so later
			// VillagersBusy closes keep their own name.
			if (IsOnlyOneBuildingAtTheTimePopupActive && screenName == "VillagersBusy")
			{
				screenName = "onlyOneBuildingAtTheTime";
				IsOnlyOneBuildingAtTheTimePopupActive = false;
			}
			if (!IsScreenToBeTracked(screenName)) return;

			if (screenName == "menu_upgradeBuilding")
			{
				// Uses the element id that SetLastShowEventID stored when the building screen was
				// shown. It is cleared at the end of this method.
				screenName = globalTracking.LastShowBuildingScreenID;
			}

			if (screenName == "menu_cardCrafting")
			{
				screenType = ScreenType.Popup;
			}
			
			// A Menu close, or a popup over a menu that closes itself, returns to the background
			// menu. Only screen types other than Menu, Popup and Element can reach the final
			// named-screen branch.
			if (screenType == ScreenType.Menu || (screenType == ScreenType.Popup && IsMenuCloseItself(globalTracking.CurrentMenu)))
			{
				globalTracking.CurrentLocation = globalTracking.CurrentMenuOnBackground;
				globalTracking.CurrentMenu = globalTracking.CurrentMenuOnBackground;
			}
			else if (screenType == ScreenType.Popup && !IsMenuCloseItself(globalTracking.CurrentMenu))
			{
				globalTracking.CurrentLocation = globalTracking.CurrentMenu;
			}
			else if (screenType == ScreenType.Element && screenName != "worldMapPVP")
			{
				globalTracking.CurrentLocation = globalTracking.CurrentMenu;
			}
			else if (screenType == ScreenType.Element && screenName == "worldMapPVP")
			{
				ResetLocationRedirectionToMainMenu();
			}
			else if (screenName == "menu_trainTroops" || screenName == "menu_LootChest" || screenName == "menu_iap")
			{
				ResetLocationRedirectionToMenuOnBackground();
			}

			// For push notifications, the location becomes the redirection, or the current menu
			// when the redirection is 0 (as SetLocation sets it for launch/resume pushes).
			if (screenType == ScreenType.PushNotification || screenType == ScreenType.PushNotificationLaunch || screenType == ScreenType.PushNotificationResume)
			{
				globalTracking.CurrentLocation = globalTracking.CurrentRedirection != 0 ? globalTracking.CurrentRedirection : globalTracking.CurrentMenu;
				globalTracking.CurrentRedirection = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "PUSH_NOTIFICATION");
			}
			else if (screenType == ScreenType.WelcomeScreen)
			{
				globalTracking.CurrentLocation = globalTracking.CurrentRedirection;
				globalTracking.CurrentRedirection = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "WELCOME_SCREEN");
			}

			// Only plain PushNotification and WelcomeScreen closes refresh the shop snapshot,
			// because they can land directly on a buy screen.
			if ((screenType == ScreenType.PushNotification || screenType == ScreenType.WelcomeScreen) && IsBuyScreen(globalTracking.CurrentLocation))
			{
				globalTracking.ShopLocation = globalTracking.CurrentLocation;
				globalTracking.ShopRedirection = globalTracking.CurrentRedirection;
			}

			if ((screenType == ScreenType.PushNotification || screenType == ScreenType.WelcomeScreen) && globalTracking.CurrentLocation == BITrackingManager.GetTrackingId("TRACKING_SCREEN", "IAP_STORE"))
			{
				BITrackingManager.SetLocationRedirection((int)globalTracking.CurrentLocation,
					(int)globalTracking.CurrentRedirection, false, false);
			}

			// Cleared on every tracked close, so a stale element id cannot be substituted for a
			// later building upgrade close.
			globalTracking.LastShowBuildingScreenID = "";
		}

		/// <summary>
		/// Location, redirection and menu all collapse to the background menu.
		/// CurrentMenuOnBackground itself is not changed.
		/// </summary>
		private void ResetLocationRedirectionToMenuOnBackground()
		{
			var globalTracking = Scene.GetGlobalComponent<GlobalTrackingComponent>();
			globalTracking.CurrentLocation = globalTracking.CurrentMenuOnBackground;
			globalTracking.CurrentRedirection = globalTracking.CurrentMenuOnBackground;
			globalTracking.CurrentMenu = globalTracking.CurrentMenuOnBackground;
		}

		/// <summary>
		/// Unlike the background reset, this also overwrites CurrentMenuOnBackground, so later
		/// background resets land on the world map or the vanguard screen.
		/// </summary>
		private void ResetLocationRedirectionToMainMenu()
		{
			var globalTracking = Scene.GetGlobalComponent<GlobalTrackingComponent>();
			var trackingId = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "WORLD_MAP");
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
			{
				trackingId = BITrackingManager.GetTrackingId("TRACKING_SCREEN", "VANGUARD");
			}
			globalTracking.CurrentLocation = trackingId;
			globalTracking.CurrentRedirection = trackingId;
			globalTracking.CurrentMenu = trackingId;
			globalTracking.CurrentMenuOnBackground = trackingId;
		}

		/// <summary>
		/// PVP duel attack and bet actions map to fixed screens, and vanguard chest actions map to
		/// the vanguard screen. Any other action, including other duel actions, uses the snapshot
		/// taken when a buy screen was last entered.
		/// </summary>
		private uint GetShopLocation(string spendAction, GameMode? gameMode = null)
		{
			if(gameMode != null && gameMode == GameMode.PVPDuel)
			{
				if(spendAction == "ATTACK")
				{
					return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "ATTACKBUBBLE");
				}
				if(spendAction == "PLACE_BET")
				{
					return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BATTLE");
				}
			}
			if(spendAction == "UNLOCK_VANGUARD_CHEST" || spendAction == "BUY_VANGUARD_CHEST")
			{
				return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "VANGUARD");
			}
			return globalTracking.ShopLocation;
		}

		/// <summary>
		/// Mirrors GetShopLocation: duel attack/bet and vanguard chest actions always report the
		/// world map, and everything else uses the stored shop redirection.
		/// </summary>
		private uint GetShopRedirection(string spendAction, GameMode? gameMode = null)
		{
			if(gameMode != null && gameMode == GameMode.PVPDuel)
			{
				if(spendAction == "PLACE_BET" || spendAction == "ATTACK")
				{
					return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "WORLD_MAP");
				}
			}
			if(spendAction == "UNLOCK_VANGUARD_CHEST" || spendAction == "BUY_VANGUARD_CHEST")
			{
				return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "WORLD_MAP");
			}
			return globalTracking.ShopRedirection;
		}

		/// <summary>
		/// An empty elementId falls back to eventType. The chosen id is stored for
		/// SetLocationOnclose and then tracked as an Element screen, so it goes through the same
		/// filtering and redirection rules as any other screen.
		/// </summary>
		private void SetLastShowEventID(string elementId, string eventType)
		{
			var globalTracking = Scene.GetGlobalComponent<GlobalTrackingComponent>();
			elementId = elementId != "" ? elementId : eventType;
			globalTracking.LastShowBuildingScreenID = elementId;
			SetLocation(elementId, ScreenType.Element);
		}
	}
}
