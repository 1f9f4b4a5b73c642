/*
 * Turns reward, inventory and UI-navigation notifications into BI tracking events. Collected loot
 * chests are split into CC gift rewards, which trigger a CC-message inventory snapshot, and other
 * rewards, which go through RewardsAndCurrenciesReceived. That method sends items as
 * REWARD_RECEIVED events five at a time and hands currencies to CurrenciesReceived, which sends
 * CURRENCY_INCOMES events four at a time. Menu, popup, element, mode and tap handlers read names
 * from argument dictionaries and update the current and previous location and redirection kept in
 * the shared globalTracking object. Inventory and reward sends check ShouldQueueTrackingEvent
 * first; when it says so, they add a closure to queuedTracking that repeats the same call later.
 */
#define MISC_UI_TRACKING

using System;
using System.Collections.Generic;
using System.Linq;
using JsonFx.Json;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Util;
using Ixtarex.Sequences;
using System.Globalization;

namespace Game
{
	internal partial class GameTrackingManagerComponent : Component
	{
		#region Events

		/// <summary>
		/// Public face of the static notificationTracker delegate; the handlers added here are the
		/// ones the native callback below invokes.
		/// </summary>
		public static event BITrackingManager.TrackNotificationFunction _TrackNotificationCallbackEvent
		{
			add { notificationTracker += value; }
			remove { notificationTracker -= value; }
		}

		#endregion

		#region Events handlers

		/// <summary>
		/// The attribute lets native code call this static method through a function pointer on
		/// ahead-of-time compiled platforms. The method only forwards to notificationTracker, and
		/// the null check covers the case where nothing has subscribed yet.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback( typeof( BITrackingManager.TrackNotificationFunction ) )]
		static void _TrackNotificationNativeCallback( bool isOpened, string elementName )
		{
			if ( null != notificationTracker )
				notificationTracker( isOpened, elementName );
		}

		private void OnTrackNotifications( bool isOpened, string elementName )
		{
			// Only the exact name "push_notification" counts as a push notification; every other
			// name is tracked as a popup. An open moves the tracked location to that element, and
			// a close goes through the on-close path.
			ScreenType screenType = elementName == "push_notification" ? ScreenType.PushNotification : ScreenType.Popup;
			if ( isOpened )
				SetLocation( elementName, screenType );
			else
				SetLocationOnclose( elementName, screenType );
		}
		#endregion

		#region Private members
		public string WelcomeScreenRedirect { get { return welcomeScreenRedirect; } private set { welcomeScreenRedirect = value; } }

		private int OnTapCount { get { return onTapCount; } set { onTapCount = value; } }

		/// <summary>
		/// Raised by OnPopupOpened when the villagers-busy popup is shown.
		/// </summary>
		private bool IsOnlyOneBuildingAtTheTimePopupActive { get { return isOnlyOneBuildingAtTheTimePopupActive; } set { isOnlyOneBuildingAtTheTimePopupActive = value; } }

		private void SetCurrentMenuOnBackground( string screenName )
		{
			// Only these main-menu, attack, scouting and world-map screens are recorded as the
			// menu behind overlays; any other screen name leaves CurrentMenuOnBackground
			// unchanged.
			if ( screenName == "menu_main" || screenName == "mode_attack" || screenName == "mode_scouting"
				|| screenName == "element_worldmap0" || screenName == "element_worldmap1" || screenName == "element_worldmap2" || screenName == "worldMapPVP" )
			{
				globalTracking.CurrentMenuOnBackground = GetScreenID( screenName );
			}
		}

		#endregion

		#region Private callbacks WatchDog
		void Scene_loadedScene( object sender, EventArgs e )
		{
			// Unsubscribes first, so this handler runs once per subscription even if another scene
			// loads later.
			Scene.LoadedScene -= Scene_loadedScene;

			BITrackingManager.OnSceneLoaded();

			// Clears the redirection and then sets the main menu as the current location, because
			// a freshly loaded scene starts there.
			ResetLocationRedirectionToMainMenu();
			SetLocation( "menu_main", ScreenType.Menu );

			if ( ( globalTracking != null ) && globalTracking.WasReloadSceneFromSocial )
			{
				// dupa connect la FB/GS, revino in meniul principal (ca apare o noua scena)
				PlayerNameSetAfterSocialConflict();
				globalTracking.WasReloadSceneFromSocial = false;
				globalTracking.WasReloadSceneFromSocialGameCenter = false;
			}
			// Connectivity is reported only outside the build phase. PVPDuel counts as
			// multiplayer, and every other mode counts as single player.
			if ( CurrentGameMode != GameTrackingManagerComponent.GameMode.BuildPhase )
			{
				if ( CurrentGameMode != GameTrackingManagerComponent.GameMode.PVPDuel )
					BITrackingManager.TrackSinglePlayerConnectivity( true );
				else
					BITrackingManager.TrackMultiPlayerConnectivity( true );
			}
		}
		#endregion

		/// <summary>
		/// Parses a space-separated "id revision milestone" string. For "evt 3 7" it returns Id
		/// "evt", Revision 3 and Milestone 7. Null or blank input, or fewer than three parts, gives
		/// an empty Id with zeros. Extra parts are ignored, and a number that fails to parse stays
		/// 0.
		/// </summary>
		TLETrackingInfo ExtractTLEInfo( string trackinDetail )
		{
			string TLEId = "";
			int TLERev = 0;
			int TLEMilestone = 0;
			if ( !string.IsNullOrWhiteSpace( trackinDetail ) )
			{
				string[] splitInfos = trackinDetail.Split( new char[] { ' ' } );
				if ( splitInfos.Length >= 3 )
				{
					int.TryParse( splitInfos[1], NumberStyles.Any, CultureInfo.InvariantCulture, out TLERev );
					int.TryParse( splitInfos[2], NumberStyles.Any, CultureInfo.InvariantCulture, out TLEMilestone );
					TLEId = splitInfos[0];
				}
			}
			return new TLETrackingInfo() { Id = TLEId, Milestone = TLEMilestone, Revision = TLERev };
		}

		/// <summary>
		/// Handles one collected chest. When the status is received, CC gift rewards are recorded
		/// and then followed by a CC-message inventory snapshot. All other rewards become reward
		/// and currency events, tagged with a source derived from the chest type. The build-phase
		/// interaction is tracked in every case, even for a chest with no rewards.
		/// </summary>
		void TrackLootChests( LootChestsComponent.CollectRewardsArgs args, RewardStatus rewardStatus = RewardStatus.Reward_Received )
		{
			if ( rewardStatus == RewardStatus.Reward_Received )
			{
				List<Reward> rewardCCGift = new List<Reward>( args.LootChest.Rewards.Values.Where( x => x != null && x.From == Reward.FromType.CCGift ) );
				if ( rewardCCGift.Count > 0 )
				{
					ExtractCCMessage( rewardCCGift );
					SendInventoryStatus( InventoryTriggerType.CCMessage );
				}
			}

			// Gift rewards go through the CC message path above, so they are left out here to
			// avoid counting them twice. Like the filter above, this one skips null
			// entries.
			Reward[] nonGiftRewards = args.LootChest.Rewards.Values.Where( x => x != null && ! ( x.From == Reward.FromType.CCGift ) ).ToArray();
			if ( nonGiftRewards.Length > 0 )
			{
				RewardCollector rewardCollector = ExtractRewards( nonGiftRewards, true, ( rewardStatus == RewardStatus.Reward_Received ), ( rewardStatus == RewardStatus.Reward_Received ), true );

				GameMode gameMode = GameMode.BuildPhase;
				// Origin holds the name of the game mode the chest came from. When it is not a
				// valid GameMode name, Enum.TryParse sets the out value to the enum's default.
				Enum.TryParse<GameMode>( args.LootChest.Origin, out gameMode );
				
				string source = "";
				switch ( args.LootChest.ChestType )
				{
					case LootChestsComponent.LootChestType.LevelUp: 
						source = "LEVEL_UP"; 
						break;
					case LootChestsComponent.LootChestType.Gift: 
						// A gift chest counts as ADS if any of its rewards came from ads, gift
						// rewards included; otherwise it counts as GIFTING.
						if ( args.LootChest.Rewards.Values.Any(x => x != null && x.From == Reward.FromType.Ads ) )
						{
							source = "ADS";
						}
						else
						{
							source = "GIFTING";
						}
						break;
					case LootChestsComponent.LootChestType.WarshipUpgradeRewards: 
						source = "WARSHIP_UPGRADE_REWARDS"; 
						break;
					case LootChestsComponent.LootChestType.Tavern: 
						source = "LOTTERY_GACHA"; 
						break;
					case LootChestsComponent.LootChestType.Season: 
						source = "SEASON"; 
						break;
					case LootChestsComponent.LootChestType.GuildRaid:
						source = "GUILD_RAID";
						break;
					case LootChestsComponent.LootChestType.Sponsor:
						source = "SPONSOR";
						break;
					// Chest types not listed here fall back to the generic LOOT_CHEST source.
					default: 
						source = "LOOT_CHEST"; 
						break;
				}

				TLETrackingInfo tleTrackingInfo = ExtractTLEInfo( args.LootChest.TrackingDetails );
				// The TLE id is forwarded only when the parsed info reports itself valid;
				// otherwise an empty string is sent.
				RewardsAndCurrenciesReceived( source, rewardCollector, gameMode, rewardStatus, tleTrackingInfo.IsValid ? tleTrackingInfo.Id : "" );
			}

			// send pending BuildPhase resource updates
			TrackBuildPhaseInteraction( rewardStatus == RewardStatus.Reward_Received ? BuildAction.CLAIM_LOOT_CHEST : BuildAction.EARN_LOOT_CHEST, ActionStatus.INSTANT, TimerType.NORMAL );
		}

		/// <summary>
		/// Tracks every collected chest with the default Reward_Received status.
		/// </summary>
		void LootChestsComponent_OnCollectRewards( object sender, LootChestsComponent.CollectRewardsArgs args )
		{
			TrackLootChests( args );
		}

		void LootChestsComponent_OnAddRingsFromLootChest( object sender, LootChestsComponent.LootChest chest )
		{
			// Only CC gifts in the ring category are handled here; the chest's other rewards are
			// left to the collect-rewards path.
			List<Reward> rewardCCGift = new List<Reward>( chest.Rewards.Values.Where( x => x != null && x.From == Reward.FromType.CCGift && x.Infos.Category == RewardInfos.RewardCategory.Ring ) );
			if ( rewardCCGift.Count > 0 )
			{
				ExtractCCMessage( rewardCCGift );
				SendInventoryStatus( InventoryTriggerType.CCMessage );
			}
		}

		/// <summary>
		/// Runs the client/server balance comparison once per pending request. It returns at once
		/// unless PendingBalancesComparison is set. Otherwise it fills a fresh InventoryBalanceData
		/// from globalTracking and sends a ServerClientDifference snapshot when that data differs
		/// from ClientBalancesData. It then clears the flag whether or not they differed. With no
		/// globalTracking it does nothing.
		/// </summary>
		void CompareClientVsServerData()
		{
			GlobalTrackingComponent.InventoryBalanceData balancesData = new GlobalTrackingComponent.InventoryBalanceData();
			if ( globalTracking != null )
			{
				if ( !globalTracking.PendingBalancesComparison )
					return;
				globalTracking.SetBalancesData( ref balancesData );

				if ( ! balancesData.Equals( globalTracking.ClientBalancesData ) )
				{
					SendInventoryStatus( InventoryTriggerType.ServerClientDifference );
				}

				globalTracking.PendingBalancesComparison = false;
			}
		}

		void SendInventoryStatus( InventoryTriggerType trigger, int forceCash = 0, int credentialType = 0, string credentialUID = "" )
		{
			// When tracking is held back, the call is replayed later through queuedTracking with
			// the same arguments, and the timestamp below is left untouched.
			if ( ShouldQueueTrackingEvent() )
			{
				queuedTracking.Add( () => SendInventoryStatus( trigger, forceCash, credentialType, credentialUID ) );
				return;
			}

			GlobalTrackingComponent globalTrackingComponent = Scene.GetGlobalComponent<GlobalTrackingComponent>();
			// The timestamp is updated on every send, not just on profile changes. So a
			// ProfileChange arriving within three seconds of any earlier inventory status is
			// discarded, even if that earlier one was itself dropped. For example, with
			// ProfileChange sends at 0 s, 2 s and 4 s, the second is dropped since 2 < 3, and the
			// third is dropped too since 4 - 2 < 3.
			var elapsedTimePreviousMessage = ( DateTime.Now - globalTrackingComponent.TimeStampLastInventoryStatusProfileChangeTrackingSent );
			globalTrackingComponent.TimeStampLastInventoryStatusProfileChangeTrackingSent = DateTime.Now;
			if ( trigger == InventoryTriggerType.ProfileChange && elapsedTimePreviousMessage.TotalSeconds < 3.0 )
				return; // drop this message

			PlayerProfileComponent playerProfileComponent = GetComponent<PlayerProfileComponent>();
			if ( null == playerProfileComponent )
				return;

			CardDeckComponent cardDeckComponent = GetComponent<CardDeckComponent>();
			if ( null == cardDeckComponent )
				return;

			uint trackingId = 0;
			// Maps the trigger to its tracking id; a trigger not listed keeps the id 0.
			switch ( trigger )
			{
				case InventoryTriggerType.FirstLaunch: trackingId = BITrackingManager.GetTrackingId( "TRACKING_INVENTORY_TRIGGER", "FRESH_INSTALL" ); break;
				case InventoryTriggerType.GameLaunch: trackingId = BITrackingManager.GetTrackingId( "TRACKING_INVENTORY_TRIGGER", "GAME_LAUNCH" ); break;
				case InventoryTriggerType.ProfileChange: trackingId = BITrackingManager.GetTrackingId( "TRACKING_INVENTORY_TRIGGER", "PROFILE_CHANGE" ); break;
				case InventoryTriggerType.CCMessage: trackingId = BITrackingManager.GetTrackingId( "TRACKING_INVENTORY_TRIGGER", "CC_MESSAGE" ); break;
				case InventoryTriggerType.SNSLogin: trackingId = BITrackingManager.GetTrackingId( "TRACKING_INVENTORY_TRIGGER", "CONNECT_TO_SNS" ); break;
				case InventoryTriggerType.ServerClientDifference: trackingId = BITrackingManager.GetTrackingId( "TRACKING_INVENTORY_TRIGGER", "SERVER_CLIENT_DIFFERENCE" ); break;
			}

			// Empty or whitespace-only player names are reported as "N/A".
			string playerName = ( !String.IsNullOrEmpty( playerProfileComponent.PlayerName ) && !String.IsNullOrWhiteSpace( playerProfileComponent.PlayerName ) ) ? playerProfileComponent.PlayerName : "N/A";

			// The list is indexed by the integer value of each ResourceType, so it must hold
			// entries at the gold, wood, stone and iron positions.
			List<int> resourcesHistory = playerProfileComponent.GetLastKnownResourcesAmount();
			VIPComponent vipComponentForPlayer = ( Scene.GetPlayer() != null ) ? Scene.GetPlayer().GetComponent<VIPComponent>() : null;
			LootChestsComponent lootChestsComponent = playerProfileComponent.GetComponent<LootChestsComponent>();

			BITrackingManager.TrackEvent( "INVENTORY_STATUS", new
			{
				languageId = BITrackingManager.GetLanguageId(),
				gems = playerProfileComponent.Gems,
				playerName = playerName,
				trigger = trackingId,
				keepLevel = playerProfileComponent.KeepLevel,
				level = playerProfileComponent.Level,
				vipLevel = vipComponentForPlayer != null ? vipComponentForPlayer.Level : 0,
				gold = resourcesHistory[ ( int ) ResourcesComponent.ResourceType.Gold ],
				wood = resourcesHistory[ ( int ) ResourcesComponent.ResourceType.Wood ],
				stone = resourcesHistory[ ( int ) ResourcesComponent.ResourceType.Stone ],
				iron = resourcesHistory[ ( int ) ResourcesComponent.ResourceType.Iron ],
				xp = playerProfileComponent.XP.Count,
				vipXp = vipComponentForPlayer != null ? vipComponentForPlayer.VIXP.Count : 0,
				cardInventory = globalTracking.GetCardInventory(),
				chests = lootChestsComponent != null ? lootChestsComponent.Chests.Count : 0
			} );
		}

		/// <summary>
		/// Sends one CURRENCY_INCOMES event with up to four currency slots; unused slots carry 0
		/// for id, amount and currency. The status name is upper-cased before lookup, so
		/// Reward_Received is looked up as "REWARD_RECEIVED". The IAP content id is filled only
		/// when the source is exactly "IAP".
		/// </summary>
		public void CurrenciesReceived( string source, List<CurrencyAmount> currencies, RewardStatus rewardStatus = RewardStatus.Reward_Received, GameMode? gameMode = null, string tleId = null, uint incomeCriteria = 0 )
		{
			// Takes a snapshot of name and amount pairs, so the slots below index one fixed list.
			List<Tuple<string, int>> currenciesCopy = currencies.Select( x => new Tuple<string, int>( x.TrackingName, x.Amount ) ).ToList();
			BITrackingManager.TrackEvent( "CURRENCY_INCOMES", new
			{
				gameMode = GetGameModeTrackingId( gameMode ?? CurrentGameMode ),
				currency1 = currenciesCopy.Count > 0 ? BITrackingManager.GetTrackingId( "TRACKING_CURRENCY", currenciesCopy[ 0 ].Item1 ) : 0,
				amount1 = currenciesCopy.Count > 0 ? currenciesCopy[ 0 ].Item2 : 0,
				balance1 = GetCurrencyBalance( currenciesCopy, 0 ),
				currency2 = currenciesCopy.Count > 1 ? BITrackingManager.GetTrackingId( "TRACKING_CURRENCY", currenciesCopy[ 1 ].Item1 ) : 0,
				amount2 = currenciesCopy.Count > 1 ? currenciesCopy[ 1 ].Item2 : 0,
				balance2 = GetCurrencyBalance( currenciesCopy, 1 ),
				currency3 = currenciesCopy.Count > 2 ? BITrackingManager.GetTrackingId( "TRACKING_CURRENCY", currenciesCopy[ 2 ].Item1 ) : 0,
				amount3 = currenciesCopy.Count > 2 ? currenciesCopy[ 2 ].Item2 : 0,
				balance3 = GetCurrencyBalance( currenciesCopy, 2 ),
				currency4 = currenciesCopy.Count > 3 ? BITrackingManager.GetTrackingId( "TRACKING_CURRENCY", currenciesCopy[ 3 ].Item1 ) : 0,
				amount4 = currenciesCopy.Count > 3 ? currenciesCopy[ 3 ].Item2 : 0,
				balance4 = GetCurrencyBalance( currenciesCopy, 3 ),
				source = BITrackingManager.GetTrackingId( "TRACKING_SOURCE", source ),
				rewardStatus = BITrackingManager.GetTrackingId( "TRACKING_REWARD_STATUS", rewardStatus.ToString().ToUpper() ),
				iapContentId = source == "IAP" ? BITrackingManager.GetLastIAPContentID() : "0",
				incomeCriteria = incomeCriteria,
				tleId = tleId ?? string.Empty
			} );

			// Longer lists go out in batches of four by recursing on the rest. Six currencies give
			// one event for the first four and a second event holding the last two in slots 1 and
			// 2. The recursive call passes the source, status and game mode along with the
			// remainder.
			if ( currencies.Count > 4 )
			{
				CurrenciesReceived( source, currencies.GetRange( 4, currenciesCopy.Count - 4 ), rewardStatus, gameMode );
			}

		}

		/// <summary>
		/// Turns a RewardCollector into REWARD_RECEIVED events for items and CURRENCY_INCOMES
		/// events for currencies. While the room client reports no internet, nothing is sent or
		/// queued, because that check comes before the queue check.
		/// </summary>
		void RewardsAndCurrenciesReceived( string source, RewardCollector rewards = null, GameMode? gameMode = null, RewardStatus rewardStatus = RewardStatus.Reward_Received, string tleId = null, uint incomeCriteria = 0 )
		{
			if ( !Scene.RoomClient.InternetAvailable )
				return;

			if ( ShouldQueueTrackingEvent() )
			{
				queuedTracking.Add( () => RewardsAndCurrenciesReceived( source, rewards, gameMode, rewardStatus, tleId, incomeCriteria ) );
				return;
			}

			VIPComponent vipComponentForPlayer = ( Scene.GetPlayer() != null ) ? Scene.GetPlayer().GetComponent<VIPComponent>() : null;
			PlayerProfileComponent playerProfileComponent = GetComponent<PlayerProfileComponent>();
			if ( null == playerProfileComponent )
				return;

			// Real items come first. Medals, XP and VIP points from the first currency reward are
			// then appended as extra items, in that order, whenever they are non-zero.
			List<TrackingItem> listOfItems = rewards.Where( x => x.IsItem ).Select( x => x.GetTrackingItem() ).ToList();

			PushableReward firstCurrencyReward = rewards.FirstCurrencyReward();
			if ( firstCurrencyReward.MedalEarned != 0 )
			{
				listOfItems.Add( new TrackingItem() { Name = BITrackingManager.GetTrackingId( "TRACKING_ITEM_NAME", "MEDAL" ), Quantity = rewards.FirstCurrencyReward().MedalEarned } );
			}

			if ( firstCurrencyReward.XPEarned != 0 )
			{
				listOfItems.Add( new TrackingItem() { Name = BITrackingManager.GetTrackingId( "TRACKING_ITEM_NAME", "XP" ), Quantity = rewards.FirstCurrencyReward().XPEarned } );
			}

			if ( firstCurrencyReward.VIPXPEarned != 0 )
			{
				listOfItems.Add( new TrackingItem() { Name = BITrackingManager.GetTrackingId( "TRACKING_ITEM_NAME", "VIP_POINTS" ), Quantity = rewards.FirstCurrencyReward().VIPXPEarned } );
			}

			// Number of REWARD_RECEIVED events, at five items each: 1 for the first five, plus one
			// for each further five, rounded up. Twelve items give 1 + ceil(7 / 5) = 3 events
			// holding 5, 5 and 2 items; zero items give no events.
			int count = ((listOfItems != null) && (listOfItems.Count > 0)) ? 1 : 0;
			if ( (listOfItems != null) && (listOfItems.Count > 5) )
			{
				int nrItemsMinusFirst = listOfItems.Count - 5;
				count += GameMath.CeilInt( nrItemsMinusFirst / 5.0f );
			}

			int itemsCounter = 0;
			for ( int i = 0; i < count; ++i )
			{
				// New arrays are made for each event, so the slots after the last item stay at 0
				// names and 0 quantities.
				uint[] itemNames = new uint[ 5 ];
				int[] itemQuantities = new int[ 5 ];

				//build the arguments
				if ( null != listOfItems )
				{
					for ( int j = 0; ( ( j < 5 ) && ( itemsCounter < listOfItems.Count ) ); ++j )
					{
						itemNames[ j ] = listOfItems[ itemsCounter ].Name;
						itemQuantities[ j ] = listOfItems[ itemsCounter ].Quantity;
						++itemsCounter;
					}
				}

				// A batch in which no quantity is positive is not sent.
				if ( itemQuantities.Where( x => x > 0 ).Count() > 0 )
				{
					BITrackingManager.TrackEvent( "REWARD_RECEIVED", new
					{
						gameMode = GetGameModeTrackingId( gameMode ?? CurrentGameMode ),
						item1 = itemNames[ 0 ],
						item2 = itemNames[ 1 ],
						item3 = itemNames[ 2 ],
						item4 = itemNames[ 3 ],
						item5 = itemNames[ 4 ],
						quantity1 = itemQuantities[ 0 ],
						quantity2 = itemQuantities[ 1 ],
						quantity3 = itemQuantities[ 2 ],
						quantity4 = itemQuantities[ 3 ],
						quantity5 = itemQuantities[ 4 ],
						source = BITrackingManager.GetTrackingId( "TRACKING_SOURCE", source ),
						rewardStatus = BITrackingManager.GetTrackingId( "TRACKING_REWARD_STATUS", rewardStatus.ToString().ToUpper() ),
						keepLevel = playerProfileComponent.KeepLevel,
						level = playerProfileComponent.Level,
						vipLevel = vipComponentForPlayer != null ? vipComponentForPlayer.Level : 0
					} );
				}
			}

			// Only positive amounts are collected, in a fixed order: Gem through ShadowGlue, then
			// tokens. That order decides which currencies land in the first CURRENCY_INCOMES event
			// and which spill into later ones.
			List<CurrencyAmount> currencyReceived = new List<CurrencyAmount>();

			if ( firstCurrencyReward.GemsEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "Gem", Amount = firstCurrencyReward.GemsEarned } );

			if ( firstCurrencyReward.GoldEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "Gold", Amount = firstCurrencyReward.GoldEarned } );

			if ( firstCurrencyReward.WoodEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "Wood", Amount = firstCurrencyReward.WoodEarned } );

			if ( firstCurrencyReward.StoneEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "Stone", Amount = firstCurrencyReward.StoneEarned } );

			if ( firstCurrencyReward.IronEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "Iron", Amount = firstCurrencyReward.IronEarned } );

			if ( firstCurrencyReward.MagicDustEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "MagicDust", Amount = firstCurrencyReward.MagicDustEarned } );

			if ( firstCurrencyReward.CrownsEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "Crown", Amount = firstCurrencyReward.CrownsEarned } );

			if ( firstCurrencyReward.RockOrbEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "RockOrb", Amount = firstCurrencyReward.RockOrbEarned } );

			if ( firstCurrencyReward.WaterOrbEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "WaterOrb", Amount = firstCurrencyReward.WaterOrbEarned } );

			if ( firstCurrencyReward.FireOrbEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "FireOrb", Amount = firstCurrencyReward.FireOrbEarned } );

			if ( firstCurrencyReward.WindOrbEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "WindOrb", Amount = firstCurrencyReward.WindOrbEarned } );

			if ( firstCurrencyReward.LightOrbEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "LightOrb", Amount = firstCurrencyReward.LightOrbEarned } );

			if ( firstCurrencyReward.DarkOrbEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "DarkOrb", Amount = firstCurrencyReward.DarkOrbEarned } );

			if ( firstCurrencyReward.VanguardDustEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "VanguardDust", Amount = firstCurrencyReward.VanguardDustEarned } );

			if ( firstCurrencyReward.MapEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "Map", Amount = firstCurrencyReward.MapEarned } );

			if ( firstCurrencyReward.ShadowGlueEarned > 0 )
				currencyReceived.Add( new CurrencyAmount { Currency = "ShadowGlue", Amount = firstCurrencyReward.ShadowGlueEarned } );

			if ( ( firstCurrencyReward.TokenEarned != null ) && ( firstCurrencyReward.TokenEarned.Count > 0 ) )
			{
				// Each token entry becomes a separate currency, named by its key.
				firstCurrencyReward.TokenEarned.ForEach( x => currencyReceived.Add( new CurrencyAmount { Currency = x.Key, Amount = x.Value } ) );
			}

			if ( currencyReceived.Count > 0 )
			{
				CurrenciesReceived( source, currencyReceived, rewardStatus, gameMode, tleId, incomeCriteria );
			}
		}

		/// <summary>
		/// Called from native code. A ServerClientDifference trigger without forceImmediate is not
		/// sent now; it is stored in globalTracking.PendingInventoryEvent, replacing any earlier
		/// pending one. Any other trigger, or a forced one, is sent straight away.
		/// </summary>
		void OnTrackInventoryFromNative( int triggerType, int forceCash, int credentialType, string credentialUID, bool forceImmediate )
		{
			if ( (triggerType == (int)InventoryTriggerType.ServerClientDifference ) && !forceImmediate )
			{
				PendingInventoryEventArgs pendingEvent = new PendingInventoryEventArgs();
				pendingEvent.Init( (InventoryTriggerType)triggerType, forceCash, credentialType, credentialUID );
				globalTracking.PendingInventoryEvent = pendingEvent;
			}
			else
			{
				SendInventoryStatus( (InventoryTriggerType)triggerType, forceCash, credentialType, credentialUID );
			}
		}

		/// <summary>
		/// Menu handlers act only when the "menu" key is present; a value that is not a string
		/// reaches SetLocation as null.
		/// </summary>
		void OnMenuOpened( Dictionary<string, object> args )
		{
			if ( args.ContainsKey( "menu" ) )
			{
				SetLocation( args[ "menu" ] as string, ScreenType.Menu );
			}
		}
		void OnMenuClosed( Dictionary<string, object> args )
		{
			if ( args.ContainsKey( "menu" ) )
			{
				SetLocationOnclose( args[ "menu" ] as string, ScreenType.Menu );
			}
		}

		/// <summary>
		/// The villagers-busy flag renames the popup to "onlyOneBuildingAtTheTime" and raises
		/// IsOnlyOneBuildingAtTheTimePopupActive. The flag must be a boxed bool that is true; any
		/// other value reads as null or false and is ignored.
		/// </summary>
		void OnPopupOpened( Dictionary<string, object> args )
		{
			if ( args.ContainsKey( "name" ) )
			{
				string screenName = args[ "name" ] as string;
				if ( args.ContainsKey( "isVillagersBusyPopup" ) )
				{
					bool? isVillagersBusyPopup = ( args[ "isVillagersBusyPopup" ] as bool? );
					if ( isVillagersBusyPopup != null && (bool)isVillagersBusyPopup )
					{
						screenName = "onlyOneBuildingAtTheTime";
						IsOnlyOneBuildingAtTheTimePopupActive = true;
					}
				}
				SetLocation( screenName, ScreenType.Popup );
			}
		}
		/// <summary>
		/// Closing uses the name exactly as sent, so a renamed villagers-busy popup is closed under
		/// its original name.
		/// </summary>
		void OnPopupClosed( Dictionary<string, object> args )
		{
			if ( args.ContainsKey( "name" ) )
			{
				SetLocationOnclose( args[ "name" ] as string, ScreenType.Popup );
			}
		}

		/// <summary>
		/// Element handlers act only when the "element" key is present, with the same null result
		/// for values that are not strings.
		/// </summary>
		void OnElementOpen( Dictionary<string, object> args )
		{
			if ( args.ContainsKey( "element" ) )
			{
				SetLocation( args[ "element" ] as string, ScreenType.Element );
			}
		}
		void OnElementClose( Dictionary<string, object> args )
		{
			if ( args.ContainsKey( "element" ) )
			{
				SetLocationOnclose( args[ "element" ] as string, ScreenType.Element );
			}
		}

		void OnIAPMenuOpen( Dictionary<string, object> args )
		{
			BITrackingManager.TrackIapMenuCalled();
		}

		void OnModeChange( Dictionary<string, object> args )
		{
			if ( args.ContainsKey( "mode" ) )
			{
				// The value must arrive as a boxed float, because unboxing it straight to int
				// would throw; it is unboxed to float and then truncated. Mode 1 maps to attack
				// and mode 2 to scouting, and all other values are ignored.
				int mode = ( int ) ( float ) args[ "mode" ];
				if ( mode == 1 ) // attack
				{
					SetLocation( "mode_attack", ScreenType.Menu );
				}
				else if ( mode == 2 ) //scout
				{
					SetLocation( "mode_scouting", ScreenType.Menu );
				}
				else
				{
					return; // do nothing for other values of mode
				}
			}
		}

		/// <summary>
		/// Moves the navigation state one step: the current redirection and location become the
		/// previous ones, then the current location becomes the redirection. The order matters,
		/// because PreviousRedirection must copy CurrentRedirection before it is overwritten. The
		/// "btn_free" element also saves the location and redirection from before the tap as the
		/// shop's.
		/// </summary>
		public void OnTapToOpen( Dictionary<string, object> args )
		{
			if ( args.ContainsKey( "element" ) && ( args[ "element" ] as string ) == "btn_free" )
			{
				globalTracking.ShopLocation = globalTracking.CurrentLocation;
				globalTracking.ShopRedirection = globalTracking.CurrentRedirection;
			}
			globalTracking.PreviousRedirection = globalTracking.CurrentRedirection;
			globalTracking.PreviousLocation = globalTracking.CurrentLocation;
			globalTracking.CurrentRedirection = globalTracking.CurrentLocation;
		}
		/// <summary>
		/// Does the same one-step shift as OnTapToOpen, without saving the shop location.
		/// </summary>
		public void OnTapToClose( Dictionary<string, object> args )
		{
			globalTracking.PreviousRedirection = globalTracking.CurrentRedirection;
			globalTracking.PreviousLocation = globalTracking.CurrentLocation;
			globalTracking.CurrentRedirection = globalTracking.CurrentLocation;
		}

		void OnLeaderboardFriends( Dictionary<string, object> args )
		{
			BITrackingManager.TrackFriendsToLoad();
		}
		void OnLeaderboardFriendsLoaded( Dictionary<string, object> args )
		{
			BITrackingManager.TrackFriendsLoaded();
		}

		/// <summary>
		/// Picks the screen id to record. It uses ScreenID1 when both ids are set and ScreenID1 is
		/// not empty, otherwise ScreenID2, and an empty string when ScreenID2 is null;
		/// "SPIRIT_SHRINE" in ScreenID2 always wins. For example, ("A","B") gives "A", ("","B")
		/// gives "B", ("A",null) gives "", and ("A","SPIRIT_SHRINE") gives "SPIRIT_SHRINE".
		/// </summary>
		void BuildingUpgradeComponent_OnShowBuildingUpgrade( object sender, BuildingUpgradeComponent.OnShowBuildingUpgradeArgs args )
		{
			string screenIDvariable = "";

			if ( null != args.ScreenID1 && null != args.ScreenID2 )
			{
				screenIDvariable = args.ScreenID1 != "" ? args.ScreenID1 : args.ScreenID2;
			}
			else
			{
				if ( null != args.ScreenID2 )
					screenIDvariable = args.ScreenID2;
			}

			if ( ( null != args.ScreenID2 ) && ( "SPIRIT_SHRINE" == args.ScreenID2 ) )
			{
				screenIDvariable = args.ScreenID2;
			}

			SetLastShowEventID( screenIDvariable, args.ScreenCategory != null ? args.ScreenCategory : "" );
		}

		/// <summary>
		/// A null id or category becomes an empty string before it is recorded.
		/// </summary>
		void TroopsTypeComponent_OnShowTroopsUpgrade( object sender, TroopsTypeComponent.OnShowTroopsUpgradeArgs args )
		{
			SetLastShowEventID( args.ScreenID != null ? args.ScreenID : "", args.ScreenCategory != null ? args.ScreenCategory : "" );
		}
	};
};
