/*
 * Keeps the local player's clan state in step with server notifications, the HUD and guild
 * seasons. Notification handlers add or remove members, join requests and troop requests on the
 * cached MyGuild, then ask the UI to redraw unless the scene is headless. OnStart binds the HUD's
 * native functions and subscribes to season events, and OnStop undoes both. OnConstantUpdate runs
 * every tick: it sends the one-time fetch of the player's own guild, flushes pending won items and
 * deferred saves, and spots a finished season. That season is rolled over by InitSeasonEvent once
 * fresh time-limited events arrive.
 */
using Ixtarex.Engine;
using static Ixtarex.Engine.Database;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	internal partial class ClanComponent : PropertyTableComponent
	{
		/// <summary>
		/// Lists of clans shown in the UI. Only the field declarations appear here.
		/// </summary>
		private List<Clan> recommendationClans = null;

		private List<Clan> clanByName = null;

		/// <summary>
		/// The player's own guild as last fetched. It is null until GetGuildById fills it, and it
		/// is set back to null when the player is removed.
		/// </summary>
		private Clan MyGuild = null;

		private ClanRequest PendingRequest = null;

		/// <summary>
		/// Set when a finished season has triggered a CRM refresh. It is cleared in
		/// TimeLimitedEvents_OnReceiveEvents, so OnConstantUpdate asks for only one refresh until
		/// new events come back.
		/// </summary>
		private bool isRefreshingSeasons = false;

		private Clan LastShownClan = null;
		/// <summary>
		/// Rings and map pieces waiting to be added to the clan. OnConstantUpdate adds them and
		/// then zeroes both counters.
		/// </summary>
		private int wonRings = 0;

		private int wonMapPieces = 0;

		public bool HasMyGuild() {
			return !(MyGuild == null);
		}

		public void AddClanRequest(Dictionary<string, object> data) {
			// The incoming name has its "fed_id:" prefix removed before it is compared, so a
			// repeated notification for the same requester is ignored. Requests are only recorded
			// while the player's guild is loaded.
			if (data != null && MyGuild != null && !MyGuild.PendingRequests.Any(t => t.RequesterCredential.Equals(((string)data["name"]).Replace("fed_id:", "")))) {
				if (MyGuild != null) {
					MyGuild.PendingRequests.Add(new ClanRequest(data));
					if (!Scene.Headless) {
						this.ClanRefreshed();
					}
				}
			}
		}

		public void UpdateJoinRequests(Dictionary<string, object> data) {
			if (data != null && MyGuild != null) {
				// Drops the answered request by name and redraws the clan UI.
				MyGuild.RemoveRequest((string)data["name"]);
				if (!Scene.Headless) {
					this.ClanRefreshed();
				}
			}
		}
		public void RefreshTroopsRequests(JsonValue data)
		{
			if (GetMemberList() != null)
			{
				// Finds the member by AccountId. A notification for someone not in the loaded
				// member list is ignored.
				ClanMember m = GetMemberList().FirstOrDefault(x => x.AccountId == data["name"].AsString());
				if (m != null)
				{
					// A fresh TroopRequest replaces any earlier one, so only the latest food
					// amount, type and added value are kept.
					m.RequestTroops = new ClanMember.TroopRequest();
					m.RequestTroops.Food =  data["troopsFood"].AsInt();
					m.RequestTroops.Type =  data["troopsType"].AsString();
					m.RequestTroops.Added = data["added"].AsString();
					if (!Scene.Headless)
					{
						this.ClanRefreshed();
					}
				}
			}
		}
		public void AddNewGuildMember(JsonValue data) {
			// The incoming name is compared with the player's own credential, minus its "fed_id:"
			// prefix. Another player's name is treated as a new member. The player's own name
			// means the player has just joined this clan.
			if(data["name"].AsString() !=  PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<PlayerProfileComponent>().Credential.Replace("fed_id:", "")){
				if (GetMemberList() != null && !GetMemberList().Any(t => t.AccountId == data["name"].AsString())) {
					// Builds the member's info in the nested shape the ClanMember constructor is
					// given: a "UserInfo" entry holding name, player level (as a string), keep
					// level (as an int) and join date.
					Dictionary<string, object> userInfo = new Dictionary<string, object>();
					userInfo["PlayerName"] = data["displayName"].AsString();
					userInfo["PlayerLevel"] = data["playerLevel"].AsString();
					userInfo["KeepLevel"] = data["keepLevel"].AsInt();
					userInfo["JoinDate"] = data["date"].AsString();
					GetMemberList().Add(new ClanMember(data["name"].AsString(), new Dictionary<string, object>() {{"UserInfo", userInfo}}));
					if (!Scene.Headless) {
						this.ClanRefreshed();
					}
				}
			}
			else{
				// Stores the new clanId before fetching, so later refreshes that read Id target
				// this clan.
				Id = data["clanId"].AsString();
				GetGuildById(Id, true, true, false, 0);
			}
			
			
		}

		public void RemoveGuildMember(JsonValue data) {
			// Here the match is on AccountId rather than Credential. If the local player is the
			// one removed, the cached guild is dropped and no UI refresh is sent.
			if (PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<PlayerProfileComponent>().AccountId == data["name"].AsString()) {
				MyGuild = null;
			}
			else if (GetMemberList() != null) {
				// Removes every entry with that AccountId, so duplicates are cleared too.
				GetMemberList().RemoveAll(x => x.AccountId == data["name"].AsString());
				if (!Scene.Headless) {
					this.ClanRefreshed();
				}
			}
		}

		public void TryRefreshCurrentGuild()
		{
			// Refreshes only a guild that is already loaded. Before the first fetch this call does
			// nothing.
			if (MyGuild != null)
			{
				GetGuildById(Id, true, true, false, 0);
			}
		}

		/// <summary>
		/// Fills an analytics dictionary with clan and season figures. Dictionary.Add throws on a
		/// key that is already present, so the caller must pass a dictionary without these keys.
		/// </summary>
		public void GetClanTrackers(Dictionary<string, object> data) {
			if (HasPreviousSeason) {
				GuildSeason season = PreviousSeason.GetEvent(Scene);
				if (season != null) data.Add("PreviousSeasonGuildRank", season.CurrentRank);
			}
			
			if (MyGuild != null) {
				data.Add("ClanMemberCount", MyGuild.MemberCount);
				var myCredential = PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<PlayerProfileComponent>().Credential;
				// Only a credential that starts with "fed_id:" yields an id. Any other credential
				// becomes an empty string, no member matches, and GuildRank is left out.
				myCredential = myCredential.StartsWith("fed_id:") ? myCredential.Substring("fed_id:".Length): "";
				var member = MyGuild.Members.FirstOrDefault(t => t.AccountId == myCredential);
				if (member != null) {
					string stringRank = member.Rank.ToString();
					// Keeps only the text after the last dot of the rank's string form. For
					// example "X.Officer" becomes "Officer", and text without a dot is used whole.
					int index = stringRank.LastIndexOf(".");
					if (index < 0) data.Add("GuildRank", stringRank);
					else data.Add("GuildRank", stringRank.Substring(index + 1));
				}
				
			}
			else if (FirstGetClanRequestDone) {
				data.Add("GuildRank", GuildMemberRank.Not_Member.ToString());
				data.Add("ClanMemberCount", 0);
			}
			
			// Keeps donation dates from the last 31 days, then counts those from the last 7. For
			// example, donations 3, 10 and 40 days ago leave two entries: one in the last week and
			// two in the last month.
			GuildDonationsDates = GuildDonationsDates.Where(x => x > Scene.Commander.TimeStamp - TimeSpan.FromDays(31)).ToList();
			data.Add("GuildDonationsLastWeek", GuildDonationsDates.Where(x => x > Scene.Commander.TimeStamp - TimeSpan.FromDays(7)).Count());
			data.Add("GuildDonationsLastMonth", GuildDonationsDates.Count);
			GuildDonationsDates.RemoveAll(x => x < Scene.Commander.TimeStamp - TimeSpan.FromDays(32));
			
			if (HasCurrentSeason) {
				GuildSeason season = ActiveSeason.GetEvent(Scene);

				if (season != null) {
					data.Add("CurrentSeasonGuildRank", season.CurrentRank);
				}
				else data.Add("CurrentSeasonGuildRank", 0);
			}
			else data.Add("CurrentSeasonGuildRank", 0);

			// Averages only seasons that ended with a positive rank, as counted in
			// ClanComponent_OnSeasonEnded. For example, TotalRank 7 over 2 seasons gives 3.5,
			// thanks to the float division.
			if (TotalSeasons > 0) {
				data.Add("GuildAverageRank", TotalRank / (float)TotalSeasons);
			}
		}

		public ClanComponent() {
			// Both cache delays start at 300.
			MyGuildCacheInvalidationDelay = 300;
			RecommendedGuildCacheInvalidationDelay = 300;
			DonatorXP = new PlayerProfileComponent.XpResource();
			// Collections are created here so later code can add to them without null checks.
			SeenRequests = new List<string>();
			GuildDonationsDates = new List<DateTime>();
			ClanRaidManager = new RaidManager();
			RaidActivityFeed = new List<RaidActivity>();
			NumberOfCompletedRaids = new Dictionary<ForgottenCityEvent.DifficultyEnum, int>();
		}

		public int ClanMaxMemberCount {
			get {
				// The GuildManagement table is looked up in OnStart. Without it the limit reads as
				// 0.
				if (clanCreationTable == null) {
					return 0;
				}
				// Only the first row of the MaxMembers column is used.
				return clanCreationTable.GetColumnForField<int>("MaxMembers")[0];
			}
		}

		public List<CurrencyAmount> ClanCreationCost {
			get {
				List<CurrencyAmount> amounts = new List<CurrencyAmount>();
				// Picks a single currency: the first one with a positive first-row cost, checked
				// in the order Gold, Wood, Stone, Iron. Gems are the fallback even when their cost
				// is 0. The list is empty only when the table is missing.
				if (clanCreationTable != null) {
					int[] possibleCurrencyCost = clanCreationTable.GetColumnForField<int>("CreateCostGold");
					int[] possibleWoodCost = clanCreationTable.GetColumnForField<int>("CreateCostWood");
					int[] possibleStoneCost = clanCreationTable.GetColumnForField<int>("CreateCostStone");
					int[] possibleIronCost = clanCreationTable.GetColumnForField<int>("CreateCostIron");
					int[] possibleGemCost = clanCreationTable.GetColumnForField<int>("CreateCostGems");
					if (possibleCurrencyCost[0] > 0) {
						amounts.Add(new CurrencyAmount() {Currency = "Gold", Amount = possibleCurrencyCost[0]});
					}
					else if (possibleWoodCost[0] > 0) {
						amounts.Add(new CurrencyAmount() {Currency = "Wood", Amount = possibleWoodCost[0]});
					}
					else if (possibleStoneCost[0] > 0) {
						amounts.Add(new CurrencyAmount() {Currency = "Stone", Amount = possibleStoneCost[0]});
					}
					else if (possibleIronCost[0] > 0) {
						amounts.Add(new CurrencyAmount() {Currency = "Iron", Amount = possibleIronCost[0]});
					}
					else {
						amounts.Add(new CurrencyAmount() {Currency = "Gem", Amount = possibleGemCost[0]});
					}
				}
				return amounts;
			}
		}

		public int[] MedalRequirementTier {
			get {
				if (clanCreationTable == null) {
					return new int[0];
				}
				// Returns the whole MedalRequirement column, one tier per table row, or an empty
				// array when the table is missing.
				return clanCreationTable.GetColumnForField<int>("MedalRequirement");
			}
		}

		protected override void OnCreate() {
			base.OnCreate();
			// Gives the raid manager its back-reference before OnStart and OnConstantUpdate call
			// into it.
			ClanRaidManager.ClanComponent = this;
		}

		private List<string> GetGuildByIdRequestsInProgress = new List<string>();
		private object popupListener = null;

		/// <summary>
		/// Lets OnConstantUpdate send the own-guild fetch only once. It is cleared when that
		/// request goes out.
		/// </summary>
		private bool sendMyGuildRequest = true;

		/// <summary>
		/// Set on the server when a new season starts. The next OnConstantUpdate tick uses it to
		/// save the profile and reset clan rings.
		/// </summary>
		private bool shouldResetRingsAndSaveClan = false;

		public override void OnStart() {
			// TryGetValue leaves a table null when it is missing. The creation properties above
			// check for that.
			Database.Tables.TryGetValue("DonatorLevel", out donatorLevelTable);
			Database.Tables.TryGetValue("GuildManagement", out clanCreationTable);
			OnSeasonChangesReceived += new EventHandler<SeasonArgs>(ClanComponent_OnSeasonChangesReceived);
			OnSeasonEnded += new EventHandler<SeasonArgs>(ClanComponent_OnSeasonEnded);
			// PlayerProfile stays null when the scene has no player, and later uses check for
			// that.
			PlayerProfile = PlayerProfileSceneExtentions.GetPlayer(Scene) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<PlayerProfileComponent>() : null;
			// Rewards in the stored activity feed are parsed again against the current scene.
			if (RaidActivityFeed != null) {
				RaidActivityFeed.ForEach(y => 
					y.Rewards.ForEach(x => {
						x.ParseInfos(Scene);
					}));
			}
			if (raidActivity != null) {
				raidActivity.Rewards.ForEach(x => {
					x.ParseInfos(Scene);
				});
			}
			// Native functions are bound only when this component sits on the local player's
			// object.
			if (PlayerProfileSceneExtentions.GetPlayer(Scene) == GameObject) {
				this.hud = GameplaySceneExtentions.GetGameplay(this.Scene).GetComponent<HUDComponent>();

				// Clan-menu functions are bound only in the Build phase. The crystal raid
				// functions below are bound whenever a HUD exists.
				if (this.hud != null && this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build) {
					hud.OverrideNativeFunction("NativeGetGuildList", new Action<Dictionary<string, object>>(NativeGetGuildList), true, false);
					hud.OverrideNativeFunction("NativeGetGuildMemberList", new Action<string>(NativeGetGuildMemberList), true, false);
					hud.OverrideNativeFunction("NativeGetGuildData", new Action<Dictionary<string, object>>(NativeGetGuildData), true, false);
					hud.OverrideNativeFunction("NativeJoinGuild", new Action<string, int>(NativeJoinGuild), true, false);
					hud.OverrideNativeFunction("NativeCreateGuild", new Action<Dictionary<string, object>>(NativeCreateGuild), true, false);
					hud.OverrideNativeFunction("NativeLeaveGuild", new Action(NativeLeaveGuild), true, false);
					hud.OverrideNativeFunction("NativeGetGuildCreationData", new Func<object>(NativeGetGuildCreationData), true, false);
					hud.OverrideNativeFunction("NativeEditGuildInfo", new Action<Dictionary<string, object>>(NativeEditGuildInfo), true, false);
					hud.OverrideNativeFunction("NativeAcceptGuildRequest", new Action<string, string, bool>(NativeAcceptGuildRequest), true, false);
					hud.OverrideNativeFunction("NativeGetPlayerStates", new Func<string, List<object>>(NativeGetPlayerStates), true, false);
					hud.OverrideNativeFunction("NativePlayerStatesClicked", new Action<string, string>(NativePlayerStatesClicked), true, false);
					hud.OverrideNativeFunction("NativeGetTroopRequestInfo", new Action(NativeGetTroopRequestInfo), true, false);
					hud.OverrideNativeFunction("NativeGetSeason", new Func<bool, object>(NativeGetSeason), true, false);
					hud.OverrideNativeFunction("NativeGetSeasonTimer", new Func<string>(NativeGetSeasonTimer), true, false);
					hud.OverrideNativeFunction("NativeGetSeasonRewards", new Func<bool, object>(NativeGetSeasonRewards), true, false);
					hud.OverrideNativeFunction("NativeGetSeasonStatus", new Func<string, object>(NativeGetSeasonStatus), true, false);
					hud.OverrideNativeFunction("NativeClaimSeasonRewards", new Action<string>(NativeClaimSeasonRewards), true, false);
					hud.OverrideNativeFunction("NativeGuildStatusChange", new Action<Dictionary<string, object>>(NativeGuildStatusChange), true, false);
					hud.OverrideNativeFunction("NativePromoteToLeader", new Action<string>(NativePromoteToLeader), true, false);
					hud.OverrideNativeFunction("NativePromoteMember", new Action<string>(NativePromoteMember), true, false);
					hud.OverrideNativeFunction("NativeDemoteMember", new Action<string>(NativeDemoteMember), true, false);
					hud.OverrideNativeFunction("NativeCanDonateTroops", new Func<bool>(NativeCanDonateTroops), true, false);
					
					hud.OverrideNativeFunction("NativeGetGuildGiftData", new Action(NativeGetGuildGiftData), true, false);
					hud.OverrideNativeFunction("NativeClaimGuildGift", new Action<string>(NativeClaimGuildGift), true, false);
				}


				if (this.hud != null) {
					hud.OverrideNativeFunction("NativeStartCrystalRaidEvent", new Func<string, string, bool>(NativeStartCrystalRaidEvent), true, false);
					hud.OverrideNativeFunction("NativeGetCrystalRaidList", new Func<object>(NativeGetCrystalRaidList), true, false);
					hud.OverrideNativeFunction("NativeGetCrystalRaidReward", new Func<object>(NativeGetCrystalRaidReward), true, false);
					hud.OverrideNativeFunction("NativeClaimCrystalRaidReward", new Action(NativeClaimCrystalRaidReward), true, false);
					hud.OverrideNativeFunction("NativeGetCrystalRaidEventInfo", new Func<string, object>(NativeGetCrystalRaidEventInfo), true, false);
					hud.OverrideNativeFunction("NativeConfirmCrystalRaidAttackFunded", new Func<string, string, int>(NativeConfirmCrystalRaidAttackFunded), true, false);
					hud.OverrideNativeFunction("NativeGetCrystalRaidTimer", new Func<string, object>(NativeGetCrystalRaidTimer), true, false);
					hud.OverrideNativeFunction("NativeGetCrystalRaidMapInfo", new Func<string, string, object>(NativeGetCrystalRaidMapInfo), true, false);
					hud.OverrideNativeFunction("NativeGetCrystalRaidNodeTimer", new Func<string, string, object>(NativeGetCrystalRaidNodeTimer), true, false);
					hud.OverrideNativeFunction("NativeStartCrystalRaidMission", new Func<string, string, bool, bool>(NativeStartCrystalRaidMission), true, false);
					hud.OverrideNativeFunction("NativeGetCrystalRaidActivityById", new Func<int, object>(NativeGetCrystalRaidActivityById), true, false);
					hud.OverrideNativeFunction("NativeCrystalRaidActivityReplay", new Action<int>(NativeCrystalRaidActivityReplay), true, false);
					hud.OverrideNativeFunction("NativeGetCrystalRaidActivityFeed", new Func<object>(NativeGetCrystalRaidActivityFeed), true, false);
					hud.OverrideNativeFunction("NativeGetCrystalRaidEndTimer", new Func<string, object>(NativeGetCrystalRaidEndTimer), true, false);
					hud.OverrideNativeFunction("NativeGetCrystalRaidAttackTimer", new Func<string, object>(NativeGetCrystalRaidAttackTimer), true, false);

				}
			}
			// Season and raid tracking run only in the Build phase. The subscription lets later
			// event lists call InitSeasonEvent again.
			if (this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build) {
				InitSeasonEvent();
				ClanRaidManager.TrackRaidEvents();
				Scene.TimeLimitedEvents.OnReceiveEvents += TimeLimitedEvents_OnReceiveEvents;
			}
		}

		public override void OnConstantUpdate() {
			base.OnConstantUpdate();
			//check if it's time to update your own Guild

			ClanRaidManager.OnConstantUpdate();
			// On the first Build-phase tick without a guild: if a clan Id is known, the guild is
			// fetched once. Otherwise the player is marked as having no clan, which
			// GetClanTrackers reports as Not_Member.
			if (MyGuild == null && this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && sendMyGuildRequest) {
				if (Id != null) {
					sendMyGuildRequest = false;
					this.GetGuildById(Id, true, false, false, 0);
				}
				else {
					FirstGetClanRequestDone = true;
				}
			}
			else if (MyGuild != null) {
				// Raid events are tracked again only when the raid manager flags pending changes.
				if (ClanRaidManager.HasPendingRaidChanges) {
					ClanRaidManager.TrackRaidEvents();
				}
			}

			if (HasGuild() && PlayerProfile != null) {
				// The JoinedGuild flag is set once, and achievements are refreshed only when it
				// changes.
				if (!(PlayerProfile.JoinedGuild == 1)) {
					PlayerProfile.JoinedGuild = 1;
					PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<AchievementComponent>().RefreshAchievement(false);
				}
			}


			// Pending won rings and map pieces are added together. The profile is saved only in
			// the Build phase, but the counters are zeroed in every phase.
			if (wonRings > 0 || wonMapPieces > 0) {
				AddWonItemsToClan(wonRings, wonMapPieces);
				if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build) {
					Scene.GetGlobalComponent<ProfileComponent>().SaveProfile(false, false);
				}
				wonRings = 0;
				wonMapPieces = 0;
			}

			if (this.shouldResetRingsAndSaveClan) {
				// The flag is cleared first, so the forced save and ring reset happen once per
				// request.
				this.shouldResetRingsAndSaveClan = false;
				this.Scene.GetGlobalComponent<ProfileComponent>().ForceSaveRequired();
				this.Scene.GetGlobalComponent<ProfileComponent>().SaveProfile(false, false);
				ResetClanRings();
			}

			if (!isRefreshingSeasons && this.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build) {
				// When the active season's end time has passed, asks for fresh CRM data once. The
				// season rollover itself happens in InitSeasonEvent after the events arrive.
				if (HasCurrentSeason && ActiveSeason.IsFinished(Scene)) {
					Scene.GetGlobalComponent<ProfileComponent>().RefreshCRMData(null, null);
					isRefreshingSeasons = true;
				}
			}
		}

		public override void OnStop() {
			// Unsubscribing with a new delegate works because C# delegate equality compares target
			// and method.
			OnSeasonChangesReceived -= new EventHandler<SeasonArgs>(ClanComponent_OnSeasonChangesReceived);
			OnSeasonEnded -= new EventHandler<SeasonArgs>(ClanComponent_OnSeasonEnded);

			if (this.hud != null) {
				hud.RemoveNativeFunctionOverride("NativeGetGuildList");
				hud.RemoveNativeFunctionOverride("NativeGetGuildMemberList");
				hud.RemoveNativeFunctionOverride("NativeGetGuildData");
				hud.RemoveNativeFunctionOverride("NativeJoinGuild");
				hud.RemoveNativeFunctionOverride("NativeCreateGuild");
				hud.RemoveNativeFunctionOverride("NativeLeaveGuild");
				hud.RemoveNativeFunctionOverride("NativeGetGuildCreationData");
				hud.RemoveNativeFunctionOverride("NativeEditGuildInfo");
				hud.RemoveNativeFunctionOverride("NativeAcceptGuildRequest");
				hud.RemoveNativeFunctionOverride("NativeGetPlayerStates");
				hud.RemoveNativeFunctionOverride("NativePlayerStatesClicked");
				hud.RemoveNativeFunctionOverride("NativeGetTroopRequestInfo");
				hud.RemoveNativeFunctionOverride("NativeGetSeason");
				hud.RemoveNativeFunctionOverride("NativeGetSeasonTimer");
				hud.RemoveNativeFunctionOverride("NativeGetSeasonRewards");
				hud.RemoveNativeFunctionOverride("NativeGetSeasonStatus");
				hud.RemoveNativeFunctionOverride("NativeClaimSeasonRewards");
				hud.RemoveNativeFunctionOverride("NativeGuildStatusChange");
				hud.RemoveNativeFunctionOverride("NativePromoteToLeader");
				hud.RemoveNativeFunctionOverride("NativePromoteMember");
				hud.RemoveNativeFunctionOverride("NativeDemoteMember");
				hud.RemoveNativeFunctionOverride("NativeCanDonateTroops");
				hud.RemoveNativeFunctionOverride("NativeGetGuildGiftData");
				hud.RemoveNativeFunctionOverride("NativeClaimGuildGift");
				
				hud.RemoveNativeFunctionOverride("NativeGetCrystalRaidReward");
				hud.RemoveNativeFunctionOverride("NativeClaimCrystalRaidReward");
				hud.RemoveNativeFunctionOverride("NativeEnterWorldMap");
				hud.RemoveNativeFunctionOverride("NativeGetCrystalRaidEventInfo");
				hud.RemoveNativeFunctionOverride("NativeStartCrystalRaidEvent");
				hud.RemoveNativeFunctionOverride("NativeConfirmCrystalRaidAttackFunded");
				hud.RemoveNativeFunctionOverride("NativeGetCrystalRaidTimer");
				hud.RemoveNativeFunctionOverride("NativeGetCrystalRaidMapInfo");
				hud.RemoveNativeFunctionOverride("NativeGetCrystalRaidNodeTimer");
				hud.RemoveNativeFunctionOverride("NativeStartCrystalRaidMission");
				hud.RemoveNativeFunctionOverride("NativeGetCrystalRaidList");
				hud.RemoveNativeFunctionOverride("NativeGetCrystalRaidActivityById");
				hud.RemoveNativeFunctionOverride("NativeCrystalRaidActivityReplay");
				hud.RemoveNativeFunctionOverride("NativeGetCrystalRaidActivityFeed");
				hud.RemoveNativeFunctionOverride("NativeGetCrystalRaidEndTimer");
				hud.RemoveNativeFunctionOverride("NativeGetCrystalRaidAttackTimer");
				
			}
			// Removing a handler that was never added leaves a C# event unchanged, so this runs in
			// every phase.
			Scene.TimeLimitedEvents.OnReceiveEvents -= TimeLimitedEvents_OnReceiveEvents;
		}

		private void TimeLimitedEvents_OnReceiveEvents(object sender, EventArgs arg) {
			// Rolls seasons forward only in the Build phase. The refresh flag is cleared in every
			// phase, so a later finished season can ask for CRM data again.
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build) {
				InitSeasonEvent();
				ClanRaidManager.TrackRaidEvents();
			}
			isRefreshingSeasons = false;
		}

		/* Seasons */
		private void ClanComponent_OnSeasonChangesReceived(object sender, SeasonArgs e) {
			PlayerProfileComponent profile = GetComponent<PlayerProfileComponent>();
			// Only a new season that the player qualifies for, by being in a guild or holding
			// enough medals, shows the season popup and clears rings.
			if ((HasGuild() || profile.NumMedals >= e.Season.MedalsRequired) && e.IsNew) {
				UnlockNotificationComponent unlockNotification = PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<UnlockNotificationComponent>();
				if (unlockNotification != null) {
					unlockNotification.QueueNonSerializablePopupImmediately("SHOW_MENU_SEASON_STATUS", UnlockNotificationComponent.PopupPriority.Other, new Dictionary<string, object>() {
						{"seasonId", e.Season.EventId}
					});
				}
				if (SceneExtentions.IsServer(Scene)) {
					// Only the server marks the clan for the deferred save and ring reset in
					// OnConstantUpdate.
					shouldResetRingsAndSaveClan = true;
				}
				Rings = 0;
				// Sets the retrieval time to DateTime.MinValue, the earliest possible value.
				this.lastTimeMyGuildRetrieved = DateTime.MinValue;
			}
		}

		private void ClanComponent_OnSeasonEnded(object sender, SeasonArgs e) {
			GuildSeason season = e.Season.GetEvent(Scene);
			if (season != null) {
				// Only a season with a positive guild rank counts toward the average rank used in
				// GetClanTrackers.
				if (season.CurrentRank > 0) {
					TotalSeasons += 1;
					TotalRank += season.CurrentRank;
				}
				// The end-of-season popup needs a guild or PvP rank, plus guild membership or
				// medals at the end-of-season threshold.
				if (season.CurrentPVPRank > 0 || season.CurrentRank > 0) {
					PlayerProfileComponent profile = PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<PlayerProfileComponent>();
					if (HasGuild() || profile.NumMedals >= profile.EndOfSeasonMedalThreshold) {
						UnlockNotificationComponent unlockNotification = PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<UnlockNotificationComponent>();
						if (unlockNotification != null) {
							unlockNotification.QueueNonSerializablePopupImmediately("SHOW_MENU_SEASON_STATUS", UnlockNotificationComponent.PopupPriority.Other, new Dictionary<string, object>() {
								{"seasonId", e.Season.EventId}
							});
						}
					}
				}
			}
		}
		/* end Seasons */

		/* guild ui */
		private void NativeGuildStatusChange(Dictionary<string, object> data) {
			// The id is converted with the invariant culture, so a numeric value from the UI
			// parses the same in any locale. Settings changes re-fetch the guild, while
			// RemovedFromClan and Disband do nothing here.
			switch (Convert.ToInt32(data["id"], System.Globalization.CultureInfo.InvariantCulture)) {
				case (int)ClanStatusEnum.Approval:
				case (int)ClanStatusEnum.Privacy:
				case (int)ClanStatusEnum.HelpRequiredSlider:
				case (int)ClanStatusEnum.HelpRequiredText:
				case (int)ClanStatusEnum.ExclusiveRegionSlider:
				case (int)ClanStatusEnum.ClanDescription:
					GetGuildById(Id, true, true, false, 0);
					break;

				case (int)ClanStatusEnum.RemovedFromClan:
					break;

				case (int)ClanStatusEnum.Disband:
					break;
			}
		}

		/// <summary>
		/// These handlers pass the HUD's user string straight through.
		/// </summary>
		private void NativePromoteToLeader(string user) {
			PromoteToLeader(user);
		}

		private void NativePromoteMember(string user) {
			PromoteMember(user);
		}

		private void NativeDemoteMember(string user) {
			DemoteMember(user);
		}
		/* end guild ui */

		/* Native Functions */
		public object NativeGetGuildCreationData() {
			// Relies on the GuildManagement table being loaded, because indexing [0] needs
			// ClanCreationCost to have an entry.
			CurrencyManagerComponent currencyManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();
			var clanCreationCost = currencyManager.CurrencyToFlashButton(ClanCreationCost[0], null);

			var approvalOptions = new[] {"menu.GuildAnyoneOptionText", "menu.GuildRequestOptionText"};

			// An anonymous object is returned for the HUD: the cost as a button value, two
			// approval option text keys, and the medal tiers.
			var returnData = new {ClanCreationCost = clanCreationCost, ApprovalOptions = approvalOptions, MedalRequirementTier = MedalRequirementTier};

			return returnData;
		}
		/* end Native Functions */

		public void InitSeasonEvent() {
			// A finished season is closed before any new one is taken on. Medals above the
			// end-of-season threshold are banked first. For example, threshold 500 and 620 medals:
			// the season records 620, 120 go to lifetime medals, and ResetMedals receives 500.
			if (HasCurrentSeason && ActiveSeason.IsFinished(Scene)) {
				if (PlayerProfile != null) {
					int medalsRequested = PlayerProfile.EndOfSeasonMedalThreshold;
					if (PlayerProfile.NumMedals > medalsRequested) {
						ActiveSeason.NumMedals = PlayerProfile.NumMedals;

						int extraMedals = PlayerProfile.NumMedals - medalsRequested;
						PlayerProfile.AddLifetimeMedals(extraMedals);
						PlayerProfile.ResetMedals(medalsRequested);
					}
				}
				// The season moves to PreviousSeason before OnSeasonEnded fires, so handlers read
				// it from there, and HasCurrentSeason no longer holds it.
				PreviousSeason = ActiveSeason;
				ActiveSeason = null;
				if (OnSeasonEnded != null) OnSeasonEnded(this, new SeasonArgs() {IsNew = false, Season = PreviousSeason});
			}

			// Claiming is tried on every call until ClaimedRewards turns true.
			if (HasPreviousSeason && PreviousSeason.ClaimedRewards == false) {
				ClaimSeasonRewards(PreviousSeason.EventId);
			}

			// Only the first in-progress GuildSeason is used.
			GuildSeason season = Scene.TimeLimitedEvents.GetInProgressEvents<GuildSeason>().FirstOrDefault();
			if (season != null) {
				bool triggerEvent = true;
				bool isNew = false;
				// For the same event, a changed revision is copied and reported, and an unchanged
				// one raises nothing. The leaderboard id is refreshed either way.
				if (HasCurrentSeason && ActiveSeason.EventId == season.Id) {
					if (ActiveSeason.Revision != season.Revision) {
						ActiveSeason.Revision = season.Revision;
					}
					else {
						triggerEvent = false;
					}
					ActiveSeason.LeaderboardId = season.LeaderboardId;
				}
				else {
					// A different or first event replaces ActiveSeason and is reported as new,
					// which shows the popup and clears rings in
					// ClanComponent_OnSeasonChangesReceived.
					ActiveSeason = new SeasonStatus(season);
					isNew = true;
				}
				if (triggerEvent) {
					if (OnSeasonChangesReceived != null) OnSeasonChangesReceived(this, new SeasonArgs() {Season = ActiveSeason, IsNew = isNew});
				}
			}
		}
	}
}
