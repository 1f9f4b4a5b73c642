/*
 * Serves the menu layer of the HUD: a set of script-settable flags, offline store listings, small
 * platform and CRM queries, the IAP promo icon, and the start-up wiring. OnStart caches gameplay
 * components, subscribes to CRM, network, social, profile, upgrade, crafting and recording events,
 * and registers the Native* methods with the menu by name through OverrideNativeFunction. The
 * promo state (iapHUDIcon, promoIconRedirect) is written by ExtractIAPPromoHUDIcon, both at start
 * and whenever CRM data is set, and is read by NativeGetPromoIcon and NativePromoIconRedirect.
 * NativeMenuChatOpen and NativeMenuChatClose share chatTabListener, so they are meant to be called
 * as open/close pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

using Ixtarex.Engine;
using Ixtarex.Util;
using Ixtarex.Sequences;

namespace Game
{
	partial class HUDComponent : MenuComponent
	{
		[Browsable(false), DoNotSerialize, Scriptable]
		public bool DisableCancelButton
		{ get; set; }
		[Browsable(false), DoNotSerialize, Scriptable]
			public bool DisableCardCrafterCancelButton
		{ get; set; }
		[Browsable(false), DoNotSerialize, Scriptable]
		public bool DisableCloseButtonOnPopup
		{ get; set; }
		[Browsable(false), DoNotSerialize, Scriptable]
		public bool DisableInfoButtons
		{ get; set; }
		public bool CanTapFreemiumBarButtons
		{ get; set; }
		public bool CanShowReinforceAllButton
		{ get; set; }

		/// <summary>
		/// True only when bar taps are allowed and no tutorial is running. A missing
		/// TutorialOrderingComponent (OnStart stores null when the scene has none) and an empty
		/// CurrentTutorial both count as "no tutorial". Example: CanTapFreemiumBarButtons true with
		/// CurrentTutorial "" gives true; any non-empty tutorial name gives false.
		/// </summary>
		public bool ShouldFreemiumBarButtonsBeClickable
		{
			get { return CanTapFreemiumBarButtons && (null == tutorialOrdering || string.IsNullOrEmpty(tutorialOrdering.CurrentTutorial)); }
		}

		[DoNotSerialize, Scriptable]
		public bool ShouldBlockTapOnBubbles
		{ get; set; }
		[Browsable(false), DoNotSerialize, Scriptable]
		public List<string> TutorialUnlockedBuildings
		{ get; set; }

		/// <summary>
		/// Each entry is cast to string, so a non-string element throws InvalidCastException. Null
		/// and empty names pass the cast and are then dropped by the filter. A null list throws
		/// from Cast.
		/// </summary>
		[Scriptable]
		public void SetAddWallBuildingsList(List<object> wallTowerNames)
		{
			AcceptedAddWallBuilding = wallTowerNames.Cast<string>().Where(x => !string.IsNullOrEmpty(x)).ToList();
		}

		[Scriptable]
		public void ClearAddWallBuildingsList()
		{
			// Sets the list to null rather than to an empty list, so a cleared state differs from
			// an empty list passed to SetAddWallBuildingsList.
			AcceptedAddWallBuilding = null;
		}

		/// <summary>
		/// Matches the perk by the string form of the row's first column and takes the first match.
		/// The Level cell is unboxed as a double and truncated to int, so 3.0 gives 3 and 2.9 gives
		/// 2. A missing perk gives 0. Rows must really be an object[][], or the cast throws.
		/// </summary>
		int FindVIPPerk(Ixtarex.Engine.Database.Table table, string perkName)
		{
			object[] perkRow = ((object[][])table.Rows).FirstOrDefault(x => x[0].ToString() == perkName);

			if (null != perkRow)
				return (int)((double)perkRow[table.GetFieldIndex("Level")]);
			else
				return 0;
		}

		/// <summary>
		/// Returns null when the player has no VIPComponent, there is no BoosterInfoComponent, or
		/// the VIP database has no VIPPerks table. Otherwise it returns one MultiReturn (quantity
		/// 0, item, icon, affordable) for each offline item whose name starts with "Rune_", sorted
		/// by price from highest to lowest.
		/// </summary>
		IEnumerable<object> NativeOfflineGetAllItems()
		{
			var vip = null != PlayerProfileSceneExtentions.GetPlayer(Scene, false) ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<VIPComponent>() : null;
			var boosterInfo = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<BoosterInfoComponent>();


			if (vip != null && boosterInfo != null)
			{
                Ixtarex.Engine.Database.Table perkTable;
				if (vip.Database.Tables.TryGetValue("VIPPerks", out perkTable))
				{
					int yellowRuneCap = FindVIPPerk(perkTable, "YellowRunes");
					int purpleRuneCap = FindVIPPerk(perkTable, "PurpleRunes");
					int blueRuneCap = FindVIPPerk(perkTable, "BlueRunes");
					List<VIPMenuItem> offlineItemList = new List<VIPMenuItem>();


					foreach (var offlineItem in Scene.OfflineStore.Data.Items)
					{
						int quantity = 0;
						int price = 0;
						string icon = boosterInfo.GetMenuIcon(offlineItem.Name);
						bool isAffordable = true;

						if (!offlineItem.Name.StartsWith("Rune_"))
						{
							continue;
						}

						// Only the first price of the first billing method is looked at. Items
						// with no price, or priced in a currency other than Crown, keep price 0
						// and stay affordable. Example: a Crown price of 50 with 40 crowns gives
						// isAffordable false.
						if (offlineItem.BillingMethods.Count > 0 && offlineItem.BillingMethods[0].ItemPrices.Count > 0)
						{
							VIPComponent playerVIP = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<VIPComponent>();
							ResourcesComponent playerResources = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<ResourcesComponent>();
							// The price is truncated to int, so a price of 49.9 is compared and
							// sorted as 49.
							var iPrice = Tuple.Create(offlineItem.BillingMethods[0].ItemPrices[0].Currency, (int)offlineItem.BillingMethods[0].ItemPrices[0].Price);
							if (iPrice.Item1 == "Crown")
							{
								price = iPrice.Item2;
								if (!(iPrice.Item2 <= playerVIP.Crowns))
								{
									isAffordable = false;
								}
							}
						}

						offlineItemList.Add(new VIPMenuItem()
						{
							data = new MultiReturn<int, OfflineStoreItem, string, bool>(quantity, offlineItem, icon, isAffordable),
							price = price
						});
					}

					// OrderByDescending is a stable sort, so items with equal prices keep their
					// store order. Example: prices 0, 100, 50 come out as 100, 50, 0. The price is
					// used only for sorting; the caller receives only the MultiReturn data.
					return offlineItemList.OrderByDescending(x => x.price).Select(x => (object)x.data).ToList();
				}
			}
			return null;
		}

		/// <summary>
		/// Requires a client player that has a VanguardComponent. Unlike NativeOfflineGetAllItems
		/// it never returns null; when no chest matches the player's league it returns an empty
		/// list. Each entry has quantity 1.
		/// </summary>
		IEnumerable<object> NativeOfflineGetVanguardChestStore()
		{
			var vanguardComp = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<VanguardComponent>();
			var chestComp = vanguardComp.GameObject.GetComponent<VanguardChestsComponent>();
			var currencyComp = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();

			int league = vanguardComp.GetLeagueInfo().league;

			var offlineItemList = new List<VIPMenuItem>();

			foreach (var offlineItem in Scene.OfflineStore.Data.Items)
			{
				int price = 0;

				if (!offlineItem.Name.Contains("VanguardChest"))
					continue;

				// The league is the last underscore-separated part of the name, and the rarity is
				// the second part. Example: "VanguardChest_<rarity>_3" gives chestFullName
				// "VanguardChest_<rarity>" and leagueStr "3". A name such as "VanguardChest_3"
				// parses a league but has no rarity part, so the index below throws.
				var split = offlineItem.Name.Split('_');
				var chestFullName = string.Join("_", split.Take(split.Length - 1));
				var leagueStr = split.LastOrDefault();

				int chestLeague;
				if (!int.TryParse(leagueStr, out chestLeague) || chestLeague != league)
					continue; // if we can't parse the chest league or if the chest isn't in the player's league
				//we want to avoid showing chests of an incompatible league rarity

				var rarityStr = chestFullName.Split('_')[1];
				VanguardChestsComponent.VanguardChestRarity rarity;

				// Enum.TryParse is case-sensitive here and also accepts numeric strings. A rarity
				// that does not parse silently skips the item.
				if (Enum.TryParse(rarityStr, out rarity))
				{
					// The rarity's integer value is used as the index into VanguardChestData, so
					// the table order must follow the enum order.
					string icon = VanguardChestData[(int)rarity].Icon;

					var isAffordable = true;
					if (offlineItem.BillingMethods.Count > 0 && offlineItem.BillingMethods[0].ItemPrices.Count > 0)
					{
						var itemPrice = Tuple.Create(offlineItem.BillingMethods[0].ItemPrices[0].Currency, (int)offlineItem.BillingMethods[0].ItemPrices[0].Price);
						// Unlike the rune listing, affordability is checked by the currency
						// manager for whatever currency the price uses, not only for crowns.
						isAffordable = currencyComp.HasCurrency(new List<CurrencyAmount>() { new CurrencyAmount() { Currency = itemPrice.Item1, Amount = itemPrice.Item2 } }, null, false);
						price = itemPrice.Item2;
					}
					offlineItemList.Add(new VIPMenuItem()
					{
						data = new MultiReturn<int, OfflineStoreItem, string, bool>(1, offlineItem, icon, isAffordable),
						price = price
					});
				}
			}

			// Same stable descending sort by price as the rune listing; chests without a price
			// sort last with price 0.
			var toReturn = offlineItemList.OrderByDescending(x => x.price).Select(x => (object)x.data).ToList();

			return toReturn;
		}

		/// <summary>
		/// Returns an empty string, not null, when the gameplay object has no BoosterInfoComponent.
		/// </summary>
		string NativeOfflineGetIconForBooster(string boosterFullname)
		{
			var boosterInfo = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<BoosterInfoComponent>();
			if (boosterInfo != null)
				return boosterInfo.GetMenuIcon(boosterFullname);
			else
				return "";
		}

		/// <summary>
		/// Returns a Pair of the resource type name and the real quantity only for rewards in the
		/// CapacityPercentage category. An empty reward id, or any other category, gives null. The
		/// same pct is passed both to look up the reward and to compute the quantity.
		/// </summary>
		object NativeGetResourceQuantity(string resourcePct, int pct)
		{
			if (!string.IsNullOrEmpty(resourcePct))
			{
				RewardInfos rewardInfo = Reward.GetInfos(Scene, resourcePct, pct, null);

				if (rewardInfo.Category == RewardInfos.RewardCategory.CapacityPercentage)
				{
					var resourceInfos = rewardInfo.Infos as ResourceRewardInfos;
					return new Pair<string, int>(resourceInfos.type.ToString(), rewardInfo.GetRealQuantityToReward(pct, Scene, null));
				}
			}
			return null;
		}

		bool NativeAreAdsActive()
		{
			return Scene.CRM.AdsActive();
		}

		bool NativeIsGeolocationEnabled()
		{
			return Scene.CRM.IsGeolocationEnabled;
		}
		public void DispatchEvent(string eventID)
		{
			DispatchEvent(eventID, null);
		}

		/// <summary>
		/// Every event this class sends, including REFRESH_IAPMENU and the promo icon event, passes
		/// through here. The base overload with the extra true argument is chosen while the
		/// commander is executing a frame or while inRedirection is set.
		/// </summary>
		public override void DispatchEvent(string eventID, object data)
		{
			if (Scene.Commander.IsExecutingFrame || inRedirection)
				base.DispatchEvent(eventID, data, true);
			else
				base.DispatchEvent(eventID, data);
		}

		/// <summary>
		/// Each call replaces the stored listener handle, so NativeMenuChatClose removes only the
		/// listener added by the most recent open. The listener writes every tab change into the
		/// player profile. The return value is the tab that was saved when the menu opened.
		/// </summary>
		object NativeMenuChatOpen()
		{
			chatTabListener = AddEventListener("CHAT_TAB_CHANGED", new Action<Dictionary<string, object>>((data) => {
				GameObject player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);

				if (player != null)
				{
					PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();
					// The payload must contain "tabId", or the dictionary lookup throws. The value
					// is converted with the invariant culture, so a string such as "2" parses the
					// same on every locale.
					playerProfile.LastSelectedTabId = Convert.ToInt32(data["tabId"], CultureInfo.InvariantCulture);
				}
			}));

			// Unlike the listener, this line does not check for a missing player.
			int lastSelectedTab = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>().LastSelectedTabId;

			return new MultiReturn<int>(lastSelectedTab);
		}

		/// <summary>
		/// True only when the platform is iOS; every other platform hides the sponsor send buttons.
		/// </summary>
		public bool NativeShowSponsorSendButtons()
		{
			return GameApplication.Instance.GetPlatformId() == PlatformId.iOS;
		}

		public bool NativeIsLivePvPActive()
		{
			return Scene.GetGlobalComponent<ProfileComponent>().IsLivePVPUnlocked;
		}

		void NativeMenuChatClose()
		{
			RemoveEventListener(chatTabListener);
		}

		/// <summary>
		/// Returns an empty string when the CRM has no campaign of type "IAP".
		/// </summary>
		string NativeGetIAPCampaignName()
		{
			var crmInfo = Scene.CRM.GetCampaignInfoByType("IAP");

			if (crmInfo.HasValue)
				return crmInfo.Value.Name;

			return "";
		}

		/// <summary>
		/// Returns seven localization keys in a fixed position order, and the menu reads them by
		/// position. The IAP key is empty unless IAP limitations are active. The platform key is
		/// empty on any platform other than the four listed.
		/// </summary>
		object NativeGetParentalInfo()
		{
			string platformSpecificText = "";
			switch (GameApplication.Instance.GetPlatformId())
			{
				case PlatformId.iOS:
					platformSpecificText = "ParentalDisclaimer.ParentalInfoTextApple";
					break;
				case PlatformId.Android:
					platformSpecificText = "ParentalDisclaimer.ParentalInfoGoogle";
					break;
				case PlatformId.WindowsPhone8:
					platformSpecificText = "ParentalDisclaimer.ParentalInfoWindPhone";
					break;
				case PlatformId.Windows8:
					platformSpecificText = "ParentalDisclaimer.ParentalInfoWindPC";
					break;
				default:
					break;
			}
			string IAPText = "";
			if (Scene.CRM.AreIAPLimitationsActive())
			{
				IAPText = "ParentalDisclaimer.ParentalInfoIAP";
			}

			var toReturn = new MultiReturn<string, string, string, string, string, string, string>
				(
				"menu.ParentInfo",
				"ParentalDisclaimer.NameOfGame",
				"ParentalDisclaimer.VersionNumber",
				"ParentalDisclaimer.IxtarexInfo",
				"ParentalDisclaimer.ParentalInfoTitle",
				IAPText,
				platformSpecificText);
			return toReturn;
		}

		/// <summary>
		/// Gives the menu the platform enum as its integer value, so the menu must use the same
		/// numbering as PlatformId.
		/// </summary>
		int NativeGetPlatformId()
		{
			return EnumExtensions.ToInt(GameApplication.Instance.GetPlatformId());
		}

		/// <summary>
		/// The IAP menu is told to refresh first, and then the promo icon and redirect are re-read
		/// from the new raw config.
		/// </summary>
		public void CRM_SetData(CRMComponent component)
		{

			DispatchEvent("REFRESH_IAPMENU", null);
			ExtractIAPPromoHUDIcon(component.RawConfig);
		}

		/// <summary>
		/// Both fields are cleared first, so a config with no matching action, or a null config,
		/// leaves no stale icon from an earlier config. Only the first action of type
		/// show_notification_icon whose id contains "IAP" is used. Replace removes every "goto:" in
		/// the text, not only a prefix; for example "goto:shop" becomes "shop". An empty redirect
		/// leaves promoIconRedirect null, which selects the default redirection.
		/// </summary>
		void ExtractIAPPromoHUDIcon(JsonValue config)
		{
			// get the first iap notification icon
			iapHUDIcon = "";
			promoIconRedirect = null;

			if (config != null)
			{
				var pointcutActions = config["pointcut_actions"];

				foreach (var act in pointcutActions.AsEnumerable())
				{
					if (act["type"].AsString() == "show_notification_icon" && act["id"].AsString().Contains("IAP"))
					{
						iapHUDIcon = act["icon"].AsString();

						var redirect = act["redirect_content"].AsString().Replace("goto:", "");
						if (!string.IsNullOrEmpty(redirect))
						{
							promoIconRedirect = new JsonValue(new Dictionary<string, object>());
							promoIconRedirect["raw_link"] = new JsonValue(redirect);
						}
						return;
					}
				}
			}
		}

		/// <summary>
		/// Uses the redirect taken from the CRM config when there is one, and the default IAP promo
		/// redirection otherwise.
		/// </summary>
		public void NativePromoIconRedirect()
		{
			if (promoIconRedirect != null)
			{
				RedirectionHandler(promoIconRedirect);
			}
			else
			{
				RedirectionHandler(IAP_PROMO_DEFAULT_REDIRECTION);
			}
		}

		/// <summary>
		/// Both branches report under IAP_PROMO_DEFAULT_ICON_EVENT. The default path is dispatched
		/// at once with the flag set to true, while a custom icon is requested through an
		/// asynchronous resource query that is given the same event name.
		/// </summary>
		public void NativeGetPromoIcon()
		{
			// check if there is a custom iap icon in config
			if (string.IsNullOrEmpty(iapHUDIcon))
			{
				DispatchEvent(IAP_PROMO_DEFAULT_ICON_EVENT, new Pair<string, bool>(IAP_PROMO_DEFAULT_ICON_PATH, true));
			}
			else
				MenuManager.QueryResourceAsync(iapHUDIcon, IAP_PROMO_DEFAULT_ICON_EVENT);
		}

		/// <summary>
		/// The components cached first are used by the later subscriptions and by the Native*
		/// methods, so they must be set before anything can call back. Subscriptions that depend on
		/// the player are made only when a client player exists. The menu functions are registered
		/// near the end, after the event wiring.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();
			phase = Scene.GetGlobalComponent<PhaseComponent>();
			gameplay = GameplaySceneExtentions.GetGameplay(Scene);
			constructor = gameplay.GetComponent<ConstructorComponent>();
			buildControls = gameplay.GetComponent<BuildPhaseControlsComponent>();
			resources = gameplay.GetComponent<ResourcesComponent>();
			currencyManager = gameplay.GetComponent<CurrencyManagerComponent>();
			parameterHandler = gameplay.GetComponent<ParameterHandlerComponent>();
			// Either of these may be null when the scene has no such active component; tavern is
			// checked just below.
			tutorialOrdering = Scene.EnumerateActiveComponents<TutorialOrderingComponent>().FirstOrDefault();
			tavern = Scene.EnumerateActiveComponents<TavernComponent>().FirstOrDefault();

			Scene.CRM.RedirectionEvent += RedirectionHandler;
			Scene.CRM.OnCRMDataSet += CRM_SetData;

			Scene.CRM.IAPUnavailableEvent += IAP_OnItemUnavailable;
			Scene.CRM.IAPFailEvent += IAP_OnFail;
			Scene.CRM.OnIAPBuyEvent += IAP_OnBuy;
			Scene.CRM.IAPBuyRequestResponse += IAP_OnBuyRequestResponse;
			GameApplication.Instance.EnterForeground += Application_EnterForeground;
			Scene.RoomClient.InternetAvailabilityChanged += RoomClient_InternetAvailabilityChanged;

			Scene.RoomClient.ReconnectToServer += RoomClient_ReconnectToServer;

			Scene.Lobby.LobbyConnectionStateChange += Lobby_LobbyConnectionStateChange;

			if (null != tavern)
				tavern.OnChestOpened += tavern_OnChestOpened;

			// Reads the CRM config that is already loaded, so the promo icon is set even if no
			// later OnCRMDataSet event arrives.
			ExtractIAPPromoHUDIcon(Scene.CRM.RawConfig);
			// While a tutorial level is running, its level index is saved locally as the tutorial
			// progress.
			if(Scene.CurrentLevelPath.Contains("C00_"))//if there is C00 in current level path then we are in one of tutorial levels
			{
                BITrackingManager.SetLocalStorageSavedNumber("tutorialProgress", Scene.CurrentLevelIndex);
            }

			GameObject clientPlayer = PlayerProfileSceneExtentions.GetClientPlayer(Scene);
			if(null != clientPlayer)
			{
				playerProfile = clientPlayer.GetComponent<PlayerProfileComponent>();
				unlockNotif = clientPlayer.GetComponent<UnlockNotificationComponent>();

				playerProfile.OnIAPBuyComplete += IAP_OnBuyComplete;

				playerProfile.LevelChanged += playerProfile_LevelChanged;
				playerProfile.XPChanged += playerProfile_XPChanged;
				// Called with false, the player info is refreshed once before the level and XP
				// change handlers take over.
				UpdatePlayerInfos(false);

				playerProfile.GemsChanged += playerProfile_GemsChanged;
				shouldUpdateGems = true;

				playerProfile.MedalsChanged += playerProfile_MedalsChanged;

				playerProfile.OnPlayerNameSet += PlayerProfileComponent_OnPlayerNameSet;


				// Reaching the player's build scene means the tutorial is over, so both the saved
				// progress number and its tracking key are removed.
				if (Scene.CurrentLevelPath == playerProfile.BuildScene)
				{
                    BITrackingManager.RemoveLocalStorageSavedNumber("tutorialProgress");
                    BITrackingManager.RemoveTrackingKey("tutorialProgress");
                }

				// In playtest attacks the level's file name is shown as an on-screen label; for
				// example, a path ending in "Level.xml" shows "Level".
				if (phase.CurrentPhase == PhaseComponent.Phase.Attack && playerProfile.IsPlaytest)
				{
					Scene.GUI.Enabled = true; //can be disabled in simmode

					var index = Scene.GUI.AddLabel("");

					Scene.GUI.UpdateLabel(index, System.IO.Path.GetFileNameWithoutExtension(Scene.CurrentLevelPath), 0.6f, Color.White, Color.Black);
				}

				var playerVIP = clientPlayer.GetComponent<VIPComponent>();
				if (playerVIP != null)
				{
					playerVIP.VIXPChanged += vip_VIXPChanged;
					playerVIP.VIPLevelChanged += vip_VIPLevelChanged;
				}

				// The vanguard component is looked up through the profile component, not through
				// clientPlayer; medal change events are subscribed only when it exists.
				var clientVanguard = playerProfile.GetComponent<VanguardComponent>();
				if (clientVanguard != null)
				{
					clientVanguard.VanguardMedalsChanged += vanguard_MedalsChanged;
				}
			}

			Scene.AddHandler<UpgradeCompletedEventArgs>(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_AnyUpgradeCompleted);
			Scene.AddHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeStartedEvent, UpgradeComponent_AnyUpgradeStarted);
			Scene.AddHandler<UpgradeEventArgs>(UpgradeComponent.UpgradeCancelledEvent, UpgradeComponent_AnyUpgradeCancelled);
			Scene.AddHandler<BuildingUpgradeComponent.UpgradeConfirmedEventArgs>(BuildingUpgradeComponent.UpgradeConfirmedEvent, BuildingUpgradeComponent_AnyUpgradeConfirmed);

			Scene.AddHandler<TrainingGroundComponent.TrainingCompletedEventArgs>(TrainingGroundComponent.TrainingCompletedEvent, AnyTrainingCompleted);
			Scene.AddHandler<TrainingGroundComponent.TrainingStartedEventArgs>(TrainingGroundComponent.TrainingStartedEvent, AnyTrainingStarted);
			Scene.AddHandler<TrainingGroundComponent.TrainingCancelledEventArgs>(TrainingGroundComponent.TrainingCancelledEvent, AnyTrainingCancelled);

			Scene.AddHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeStartedEvent, BlacksmithComponent_AnyUpgradeStarted);
			Scene.AddHandler<BlacksmithComponent.UpgradeEventArgs>(BlacksmithComponent.AnyUpgradeCancelledEvent, BlacksmithComponent_AnyUpgradeCancelled);

			Scene.AddHandler<HeroAltarComponent.UpgradeEventArgs>(HeroAltarComponent.AnyUpgradeStartedEvent, HeroAltarComponent_AnyUpgradeStarted);
			Scene.AddHandler<HeroAltarComponent.UpgradeEventArgs>(HeroAltarComponent.AnyUpgradeCancelledEvent, HeroAltarComponent_AnyUpgradeCancelled);

			Scene.AddHandler<CardCraftingCollectedEventArgs>(CardCrafterComponent.OnCardsCollectedEvent, CardCrafterComponent_OnCardsCollected);
			Scene.AddHandler<CardCraftedEventArgs>(CardCrafterComponent.OnCardsCraftedEvent, CardCrafterComponent_OnCardsCrafted);
			Scene.AddHandler<CardCraftingStartedEventArgs>(CardCrafterComponent.OnCardsCraftingStartedEvent, CardCrafterComponent_OnCardsCraftingStarted);

			Scene.Social.OnSocialLoginStateChangeEvent += SocialComponent_OnSocialLoginStateChanged;
			Scene.Social.OnFederationConflictEvent += ShowFederationConflictPopUp;
			Scene.Social.OnSNSConflictEvent += Social_OnSNSConflict;
			// Both social flags are reset before the conflict event is subscribed, so each start
			// begins with no pending disconnect and no pending scene reload.
			socialWillDisconnectForSocialConflictChange = false;
			mustReloadSceneFromSocial = false;
			Scene.Social.WillDisconnectForSocialConflictChange += SocialComponent_WillDisconnectForSocialConflictChange;

			Scene.RoomClient.ConnectionStateWillChange += RoomClient_ConnectionStateWillChange;
			Scene.RoomClient.BadConnection += RoomClient_BadConnection;

			if(null != Scene.LevelReplay)
			{
				Scene.LevelReplay.OnReplayStarted += Replay_OnReplayStarted;
			}

			Scene.Synchronization.OnError += Synchronization_OnError;

			Scene.RoomClient.AddListener("flashEvent");
			Scene.RoomClient.ServiceData += RoomClient_ServiceData;

		

			// The attack phase component is dereferenced right away, so the gameplay object must
			// have one.
			attackPhase = gameplay.GetComponent<AttackPhaseComponent>();
			attackPhase.OnBattlePhaseChange += OnBattlePhaseChange;
			attackPhase.OnBattleFinished += attackPhase_OnBattleFinished;

			constructor.BuildingBuilding += constructor_BuildingBuilding;

			// Each name must match the name the menu calls, and the delegate type must match the
			// arguments the menu passes and the value it expects back.
			OverrideNativeFunction("NativeGoToWorldMap", new Action<bool>(NativeGoToWorldMap));
			OverrideNativeFunction("NativeFormatChatTime", new Func<uint, string>(NativeFormatChatTime));
			OverrideNativeFunction("NativeRefreshRessources", new Action(NativeRefreshRessources));
			OverrideNativeFunction("NativeRefreshRessourcesIAP", new Action(NativeRefreshRessourcesIAP));

			OverrideNativeFunction("NativePrepareLoadingMenuCapture", new Action(NativePrepareLoadingMenuCapture));
			OverrideNativeFunction("NativeGetPromoIcon", new Action(NativeGetPromoIcon));
			OverrideNativeFunction("NativePromoIconRedirect", new Action(NativePromoIconRedirect));

			OverrideNativeFunction("NativeIsGeolocationEnabled", new Func<bool>(NativeIsGeolocationEnabled));
			// The remaining functions the menu calls by name.
			OverrideNativeFunction("NativeShowSponsorSendButtons", new Func<bool>(NativeShowSponsorSendButtons));
			OverrideNativeFunction("NativeOfflineGetAllItems", new Func<IEnumerable<object>>(NativeOfflineGetAllItems));
			OverrideNativeFunction("NativeOfflineGetVanguardChestStore", new Func<IEnumerable<object>>(NativeOfflineGetVanguardChestStore));
			OverrideNativeFunction("NativeOfflineGetIconForBooster", new Func<string, string>(NativeOfflineGetIconForBooster));
			OverrideNativeFunction("NativeGetResourceQuantity", new Func<string, int, object>(NativeGetResourceQuantity));
			OverrideNativeFunction("NativeAreAdsActive", new Func<bool>(NativeAreAdsActive));
			OverrideNativeFunction("NativeMenuChatOpen", new Func<object>(NativeMenuChatOpen));
			OverrideNativeFunction("NativeMenuChatClose", new Action(NativeMenuChatClose));
			OverrideNativeFunction("NativeIsLivePvPActive", new Func<bool>(NativeIsLivePvPActive));
			OverrideNativeFunction("NativeGetIAPCampaignName", new Func<string>(NativeGetIAPCampaignName));
			OverrideNativeFunction("NativeGetParentalInfo", new Func<object>(NativeGetParentalInfo));
			OverrideNativeFunction("NativeGetPlatformId", new Func<int>(NativeGetPlatformId));
			OverrideNativeFunction("NativeReplayTimeLeft", new Func<string>(NativeReplayTimeLeft));
			OverrideNativeFunction("NativeReleaseTouchInput", new Func<int, bool>(NativeReleaseTouchInput));
			OverrideNativeFunction("NativeFlashStealAllTouches", new Func<bool>(NativeFlashStealAllTouches));
			OverrideNativeFunction("NativeGoToDeployNodes", new Func<bool>(NativeGoToDeployNodes));
			OverrideNativeFunction("NativeGoToHero", new Func<bool>(NativeGoToHero));
			OverrideNativeFunction("NativeOnResolveLoginConflict", new Action<string>(NativeOnResolveLoginConflict));
			OverrideNativeFunction("NativeGetRecordingKitSupported", new Func<bool>(NativeGetRecordingKitSupported));
			OverrideNativeFunction("NativeGetRecordNextPvpBattleStatus", new Func<bool>(NativeGetRecordNextPvpBattleStatus));
			OverrideNativeFunction("NativeStartRecording", new Action(NativeStartRecording));
			OverrideNativeFunction("NativeStopRecording", new Action(NativeStopRecording));
			OverrideNativeFunction("NativeIsRecording", new Func<bool>(NativeIsRecording));
			OverrideNativeFunction("NativeToggleRecordNextPvpBattle", new Action(NativeToggleRecordNextPvpBattle));
			OverrideNativeFunction("NativeCancelLivePVPMatchmaking", new Action(NativeCancelLivePVPMatchmaking));
			OverrideNativeFunction("NativeCreateBuilding", new Func<int, object, bool>(NativeCreateBuilding));
			OverrideNativeFunction("NativeConfirmBuildingPlacement", new Func<bool>(NativeConfirmBuildingPlacement));
			OverrideNativeFunction("NativeCancelBuildingPlacement", new Func<bool>(NativeCancelBuildingPlacement));
			OverrideNativeFunction("NativeGetItemInfos", new Func<string, int, object>(NativeGetItemInfos));
			OverrideNativeFunction("NativeGetLanguageList", new Func<object>(NativeGetLanguageList));
			OverrideNativeFunction("NativeGetBuildingsList", new Func<object>(NativeGetBuildingsList));
			OverrideNativeFunction("NativeBuildingButtonReleased", new Func<int, bool>(NativeBuildingButtonReleased));
			OverrideNativeFunction("NativeRetreatFromBattle", new Func<bool>(NativeRetreatFromBattle));
			OverrideNativeFunction("NativeSkipAllTroopTimers", new Func<bool>(NativeSkipAllTroopTimers));
			OverrideNativeFunction("NativeIsDeveloper", new Func<bool>(NativeIsDeveloper));
			OverrideNativeFunction("NativeIsInMaintenance", new Func<int, bool>(NativeIsInMaintenance));
			OverrideNativeFunction("NativeGetCheats", new Func<object[]>(NativeGetCheats));
			OverrideNativeFunction("NativeToggleCheat", new Func<string, bool>(NativeToggleCheat));
			OverrideNativeFunction("NativeNotifyBuy", new Action<Dictionary<string, object>>(NativeNotifyBuy));

			// These two menu events are handled by listeners that stay registered; no handle is
			// kept for them.
			AddEventListener("IAP_MENU_PUSHED", new Action<Dictionary<string, object>>(this.OnIAPMenuOpen));
			AddEventListener("CANCEL_DECK_MENU", new Action<Dictionary<string, object>>(this.CancelDeckChanges));

			
			// Puts the HUD into Vanguard mode at start when the mission is a vanguard build.
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
				DispatchEvent("ON_MODE_CHANGE", new MultiReturn<int>(EnumExtensions.ToInt(HudMode.Vanguard)));

			// The native recording layer receives the callback delegates, and the managed events
			// are then bound to this component's recording handlers.
			RecordingManager.SetCallsFromNativeToManaged(_ErrorCodeFunctionDelegate, _RecordingStartedSuccessfullDelegate);
			_ErrorCodeRecordingCallbackEvent += OnErrorCodeRecording;
			_RecordingStartedSuccessfullCallbackEvent += OnRecordingStartedSuccessfull;
			_OnStopRecordingCallbackEvent += OnStopRecording;
			RecordingManager.SetCallsFromNativeToManagedOnStartRecording(_StartRecordingFunctionDelegate);
			RecordingManager.SetCallsFromNativeToManagedOnStopRecording(_StopRecordingFunctionDelegate);




			// Scans every root component and takes only the first KeepComponent, if there is one;
			// its UpgradeComponent must exist, since it is used without a check.
			var keepComp = Scene.Root.AllComponents.OfType<KeepComponent>().FirstOrDefault();
			if (keepComp != null)
			{
				keepUpgrade = keepComp.GetComponent<UpgradeComponent>();
				keepUpgrade.UpgradeCompleted += keepUpgrade_UpgradeCompleted;
			}
		}
	}
}
