/*
 * Tracks player achievements whose definitions live in the "Achievements" table of a design
 * database, and whose saved progress lives in the Achievements list. OnStart rebuilds that list
 * from the table and, in the Build phase, binds each achievement to a property reference and
 * subscribes to many gameplay, social and HUD events. Each of those events funnels into
 * RefreshAchievement, which checks thresholds, raises unlock events, reports to Game Center and
 * updates the HUD notification badge. Claiming comes from the HUD through
 * NativeClaimAchievementRewards into the ClaimAchievement RPC, which grants XP plus the configured
 * reward. The unlock sound is deferred to OnPostUpdate and muted between a level change and the
 * level-up panel closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System.ComponentModel;
using System.Collections;
using System.Globalization;

namespace Game
{
	[Scriptable]
	[Ixtarex.Engine.Component("Game Specific/Meta/Achievement", false)]
	[KeepInHeadlessMode(true)]
	public class AchievementComponent : Ixtarex.Engine.Component
	{
		/// <summary>
		/// One achievement entry: only ID, State and OnGameCenter are held on the object, while
		/// every design value is read from the database row whose ID column matches.
		/// </summary>
		public class Achievement
		{
			[DoNotSerialize]
			Database database = Database.GetDatabase ("Design/Siege_Data.xls");

			/// <summary>
			/// Bound in OnStart during the Build phase only; while it is null, CurrentValue reports
			/// 0, so nothing can complete.
			/// </summary>
			[DoNotSerialize]
			public PropertyReference PropertyToCheck { get; set; }
			public string ID { get; set; }
			public AchievementState State { get; private set; }
			/// <summary>
			/// Each of these getters looks the row up again by ID on every access, so values follow
			/// the loaded table rather than being cached.
			/// </summary>
			public string GroupID {
				get {
					var table = database.Tables ["Achievements"];
					var row = table.GetRowByFieldValue ("ID", ID);

					return (string)row [table.GetFieldIndex ("GroupID")];
				}
			}
			public string TrackingID {
				get {
					var table = database.Tables ["Achievements"];
					var row = table.GetRowByFieldValue ("ID", ID);

					return (string)row [table.GetFieldIndex ("TrackingID")];
				}
			}
			public AchievementCategory Category {
				get {
					var table = database.Tables ["Achievements"];
					var row = table.GetRowByFieldValue ("ID", ID);

					AchievementCategory achievementCat;
					// If the cell does not parse as an AchievementCategory, TryParse leaves the
					// enum at its default value, so unknown text falls into that category.
					Enum.TryParse<AchievementCategory> ((string)row [table.GetFieldIndex ("Category")], out achievementCat);

					return achievementCat;
				}
			}
			public string Name {
				get { 
					var table = database.Tables ["Achievements"];
					var row = table.GetRowByFieldValue ("ID", ID);

					return LocalizationManager.ResolveStringId((string)row [table.GetFieldIndex ("Name")]); 
				}
			}
			public string Objective {
				get { 
					var table = database.Tables ["Achievements"];
					var row = table.GetRowByFieldValue ("ID", ID);

					// The threshold is passed as the format argument, so an objective text can
					// embed the target number.
					return LocalizationManager.FormatString((string)row [table.GetFieldIndex ("Objective")], CompletionThreshold); 
				}
			}
			public string PropertyPath {
				get { 
					var table = database.Tables ["Achievements"];
					var row = table.GetRowByFieldValue ("ID", ID);

					return (string)row [table.GetFieldIndex ("PropertyToFollow")]; 
				}
			}
			public int CompletionThreshold {
				get { 
					var table = database.Tables ["Achievements"];
					var row = table.GetRowByFieldValue ("ID", ID);

					return Convert.ToInt32 (row [table.GetFieldIndex ("CompletionThreshold")], CultureInfo.InvariantCulture); 
				}
			}
			public int XPReward {
				get { 
					var table = database.Tables ["Achievements"];
					var row = table.GetRowByFieldValue ("ID", ID);

					return Convert.ToInt32 (row [table.GetFieldIndex ("XPReward")], CultureInfo.InvariantCulture); 
				}
			}
			public string RewardType {
				get { 
					var table = database.Tables ["Achievements"];
					var row = table.GetRowByFieldValue ("ID", ID);

					return (row [table.GetFieldIndex ("RewardType")] as string).Trim (); 
				}
			}
			public int RewardAmount {
				get { 
					var table = database.Tables ["Achievements"];
					var row = table.GetRowByFieldValue ("ID", ID);

					return Convert.ToInt32 (row [table.GetFieldIndex ("RewardAmount")], CultureInfo.InvariantCulture); 
				}
			}
			/// <summary>
			/// Casts the followed property's local value to int; the property must therefore hold
			/// an int-compatible boxed value.
			/// </summary>
			public int CurrentValue { 
				get { 
					if (PropertyToCheck != null) {
						return (int)PropertyToCheck.GetLocalValue ();
					} else {
						return 0;
					}
				} 
			}
			/// <summary>
			/// An empty Platform cell means the achievement applies on every platform, as used by
			/// GetAchievementsToConsider.
			/// </summary>
			public string Platform {
				get { 
					var table = database.Tables ["Achievements"];
					var row = table.GetRowByFieldValue ("ID", ID);

					return (row [table.GetFieldIndex ("Platform")] as string).Trim (); 
				}
			}
			public bool OnGameCenter { get; set; }

			/// <summary>
			/// Starts with an empty ID and NotCompleted, with OnGameCenter explicitly false.
			/// </summary>
			public Achievement ()
			{
				ID = string.Empty;
				State = AchievementState.NotCompleted;

				OnGameCenter = false;
			}

			/// <summary>
			/// Used by OnStart for table rows with no saved entry; OnGameCenter keeps its default
			/// of false.
			/// </summary>
			public Achievement (string id)
			{
				ID = id;
				State = AchievementState.NotCompleted;
			}

			/// <summary>
			/// Returns true only on the transition into Completed. With threshold 10 and a current
			/// value of 12, a NotCompleted entry becomes Completed and returns true; later calls
			/// return false because IsCompleted is already true.
			/// </summary>
			public bool CheckForCompletion ()
			{
				if (!IsCompleted && CurrentValue >= CompletionThreshold) {
					State = AchievementState.Completed;
					return true;
				}

				return false;
			}

			/// <summary>
			/// Does not check completion itself; ClaimAchievement checks IsCompleted and !IsClaimed
			/// before calling it.
			/// </summary>
			public void SetAsClaimed ()
			{
				State = AchievementState.Claimed;
			}

			/// <summary>
			/// Claimed counts as completed, so a claimed achievement is never re-completed or
			/// unlocked again.
			/// </summary>
			public bool IsCompleted {
				get {
					return (State == AchievementState.Completed) || (State == AchievementState.Claimed);
				}
			}

			public bool IsClaimed {
				get {
					return State == AchievementState.Claimed;
				}
			}
		}

		/// <summary>
		/// Carries the achievement for both unlock and claim events; ClaimedRewards stays null for
		/// unlock events and holds the granted rewards for claim events.
		/// </summary>
		public class AchievementArgs : EventArgs
		{
			public Achievement Achievement { get; private set; }
			public List<Reward> ClaimedRewards { get; private set; }

			public AchievementArgs (Achievement achievement, List<Reward> claimedRewards = null)
			{
				Achievement = achievement;
				ClaimedRewards = claimedRewards;
			}
		}

		public event EventHandler OnAchievementMenuOpened;
		public event EventHandler<AchievementArgs> OnAchievementUnlocked;
		public event EventHandler<AchievementArgs> OnAchievementClaimed;

		/// <summary>
		/// The group order captured when the menu opens, reused by later list requests so rows do
		/// not move while the menu is showing.
		/// </summary>
		List<string> groupsOrder;

		[PassCheckSum]
		[Browsable (false)]
		public List<Achievement> Achievements { get; set; }

		[Sound]
		public string NewAchievementSound { get; set; }
		/// <summary>
		/// Set by UpdateAchievementToClaimNotification and consumed in OnPostUpdate, so several
		/// unlocks in one frame play the sound once.
		/// </summary>
		bool shouldPlayNewAchievementSound = false;

		/// <summary>
		/// True from a player level change until the level-up panel closes, suppressing the unlock
		/// sound during that window.
		/// </summary>
		bool blockAchievementSound = false;

		[DoNotSerialize]
		Database database;

		public AchievementComponent ()
		{
			Achievements = new List<Achievement> ();
			database = Database.GetDatabase ("Design/Siege_Data.xls");
		}

		public override void OnStart ()
		{
			base.OnStart ();

			if (!Enabled)
				return;

			// The Game Center result subscription is made in every phase when not headless; OnStop
			// removes it under the same condition.
			if (!Scene.Headless) {
				Scene.Social.OnGotAchievementGameCenterEvent += Social_OnGotAchievementGameCenter;
			}

			Database.Table achievementTable;

			// If the table or its ID column is missing, the saved Achievements list is left
			// untouched.
			if (database.Tables.TryGetValue ("Achievements", out achievementTable)) {

				var idIndex = achievementTable.GetFieldIndex ("ID");

				if (idIndex >= 0) {

					// Saved entries keyed by ID keep their State and OnGameCenter; ToDictionary
					// throws if two saved entries share an ID.
					var achievementsToUnlock = Achievements.ToDictionary (x => x.ID);
					var currentClassAchievements = new HashSet<string> (Achievements.Select (x => x.ID));

					// The list is rebuilt in table row order, so saved entries whose ID no longer
					// appears in the table are dropped.
					Achievements.Clear ();

					foreach (object[] achievementRow in achievementTable.Rows) {

						var id = achievementRow [idIndex] as string;
						Achievement achievement = null;

						if (id != null) {

							// A saved entry is kept even when its row has no PropertyToFollow;
							// only brand-new rows need one.
							if (!achievementsToUnlock.TryGetValue (id, out achievement)) {
								//It's completely new achievement

								var propertyToFollow = achievementRow [achievementTable.GetFieldIndex ("PropertyToFollow")] as string;

								if (!string.IsNullOrEmpty (propertyToFollow)) {
									// Guards against the same ID appearing on two table rows,
									// which would otherwise add two entries.
									if (!currentClassAchievements.Contains (id)) {
										achievement = new Achievement (id);
										currentClassAchievements.Add (id);
									}
								}
							}
						}

						if (achievement != null) {
							Achievements.Add (achievement);
						}
					}
				}
			}

			var phase = Scene.GetGlobalComponent<PhaseComponent> ().CurrentPhase;
			// Event tracking and HUD hooks are set up only in the Build phase; in other phases the
			// achievements keep no property reference.
			if (phase == PhaseComponent.Phase.Build) {

				foreach (var a in Achievements) {
					var achievement = a;

					// Takes only the first reference the path resolves to; if none is found,
					// PropertyToCheck is null and CurrentValue stays 0.
					achievement.PropertyToCheck = CreatePropertyReferences (achievement.PropertyPath).FirstOrDefault ();
				}

				Scene.AddHandler<UpgradeCompletedEventArgs> (UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_AnyUpgradeCompleted);
				Scene.AddHandler<SalvagedResourceEventArgs> (SalvageableResourceComponent.OnResourceSalvagedEvent, SalvageableResourceComponent_OnResourceSalvaged);
				Scene.AddHandler<RoutedEventArgs> (Goblin.OnGoblinRewardsCollected, Goblin_OnGoblinRewardsCollected);

				GetComponent<CardDeckComponent> ().OnCardsBurned += AchievementComponent_OnCardsBurned;
				GetComponent<SponsorComponent> ().OnNewSponsoredPlayer += AchievementComponent_OnNewSponsoredPlayer;
				var petManager = GetComponent<PetManagerComponent> ();
				petManager.OnPetBought += AchievementComponent_OnPetBought;
				petManager.OnOrbsCollected += AchievementComponent_OnOrbsCollected;

				// Only crafters active at start are hooked here; a crafter building finished later
				// is hooked in HUDComponent_BuildingFinishedBuilding.
				var cardCrafters = Scene.EnumerateActiveComponents<CardCrafterComponent> ().ToList ();
				foreach (var cardCrafter in cardCrafters) {
					
					cardCrafter.OnCardsCrafted += AchievementComponent_OnCardsCrafted;
				}

				var guildBoat = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
				if (guildBoat != null) {
					guildBoat.OnGuildInteraction += guildBoat_OnGuildInteraction;
				}

				var clan = GetComponent<ClanComponent> ();
				clan.OnClanEarnedRings += AchievementComponent_OnClanEarnedRings;
				clan.ClanRaidManager.OnRaidEnded += ClanRaidManager_OnRaidEnded;

				if (Scene.Social != null) {
					Scene.Social.OnSocialLoginStateChangeEvent += Social_OnSocialLoginStateChangeEvent;
					Scene.Social.OnSendChatMessageEvent += Social_OnSendChatMessageEvent;
				}

				GetComponent<PlayerProfileComponent> ().LevelChanged += AchievementComponent_LevelChanged;

				var hud = Scene.GetGameplay ().GetComponent<HUDComponent> ();
				if (hud != null) {
					// Lets the HUD's native calls for listing achievements and claiming rewards
					// reach this component.
					hud.OverrideNativeFunction ("NativeGetAchievementsList", new Func<bool, object> (NativeGetAchievementsList), true, false);
					hud.OverrideNativeFunction ("NativeClaimAchievementRewards", new Action<string> (NativeClaimAchievementRewards), true, false);
					hud.BuildingFinishedBuilding += HUDComponent_BuildingFinishedBuilding;
					hud.LevelUpPanelClosed += HUDComponent_LevelUpPanelClosed;
				}

				Scene.LoadedScene += Scene_LoadedScene;

			}
		}

		public override void OnPostStart ()
		{
			base.OnPostStart ();

			var phase = Scene.GetGlobalComponent<PhaseComponent> ().CurrentPhase;
			if (phase == PhaseComponent.Phase.Build) {
				// Passing true makes the first refresh resubmit completed achievements that were
				// never confirmed on Game Center.
				RefreshAchievement (true);
			}
		}

		public override void OnPostUpdate ()
		{
			base.OnPostUpdate ();

			//We need to wait until all events (maybe triggering new achievements) are processed
			if (shouldPlayNewAchievementSound) {
				// Cleared before playing so the sound fires once per request even if no sound name
				// is set.
				shouldPlayNewAchievementSound = false;
				if (!string.IsNullOrEmpty (NewAchievementSound))
					VoxManager.PlaySound (NewAchievementSound);
			}
		}

		public override void OnStop ()
		{
			base.OnStop ();

			if (!Scene.Headless) {
				Scene.Social.OnGotAchievementGameCenterEvent -= Social_OnGotAchievementGameCenter;
			}

			// Unsubscription runs whatever the phase; removing a delegate that was never added to
			// a C# event is a no-op.
			Scene.RemoveHandler<UpgradeCompletedEventArgs> (UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_AnyUpgradeCompleted);
			Scene.RemoveHandler<SalvagedResourceEventArgs> (SalvageableResourceComponent.OnResourceSalvagedEvent, SalvageableResourceComponent_OnResourceSalvaged);
			Scene.RemoveHandler<RoutedEventArgs> (Goblin.OnGoblinRewardsCollected, Goblin_OnGoblinRewardsCollected);

			GetComponent<CardDeckComponent> ().OnCardsBurned -= AchievementComponent_OnCardsBurned;
			GetComponent<SponsorComponent> ().OnNewSponsoredPlayer -= AchievementComponent_OnNewSponsoredPlayer;
			var petManager = GetComponent<PetManagerComponent> ();
			petManager.OnPetBought -= AchievementComponent_OnPetBought;
			petManager.OnOrbsCollected -= AchievementComponent_OnOrbsCollected;

			var cardCrafters = Scene.EnumerateActiveComponents<CardCrafterComponent> ().ToList ();
			foreach (var cardCrafter in cardCrafters) {

				cardCrafter.OnCardsCrafted -= AchievementComponent_OnCardsCrafted;
			}

			var guildBoat = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
			if (guildBoat != null) {
				guildBoat.OnGuildInteraction -= guildBoat_OnGuildInteraction;
			}

			var clan = GetComponent<ClanComponent> ();
			clan.OnClanEarnedRings -= AchievementComponent_OnClanEarnedRings;
			clan.ClanRaidManager.OnRaidEnded -= ClanRaidManager_OnRaidEnded;

			if (Scene.Social != null) {
				Scene.Social.OnSocialLoginStateChangeEvent -= Social_OnSocialLoginStateChangeEvent; 
				Scene.Social.OnSendChatMessageEvent -= Social_OnSendChatMessageEvent;
			}

			GetComponent<PlayerProfileComponent> ().LevelChanged -= AchievementComponent_LevelChanged;

			var hud = Scene.GetGameplay ().GetComponent<HUDComponent> ();
			if (hud != null) {
				hud.RemoveNativeFunctionOverride ("NativeGetAchievementsList");
				hud.RemoveNativeFunctionOverride ("NativeClaimAchievementRewards");
				hud.BuildingFinishedBuilding -= HUDComponent_BuildingFinishedBuilding;
				hud.LevelUpPanelClosed -= HUDComponent_LevelUpPanelClosed;
			}

			Scene.LoadedScene -= Scene_LoadedScene;
		}

		void UpgradeComponent_AnyUpgradeCompleted (object sender, UpgradeCompletedEventArgs args)
		{	
			RefreshAchievement (false);
		}

		void HUDComponent_BuildingFinishedBuilding (object sender, HUDComponent.BuildingEventArgs e)
		{
			// A newly finished building with this name carries a CardCrafterComponent whose
			// crafting must also trigger refreshes.
			if (e.BuildingName == "Building14") {
				e.Building.GetComponent<CardCrafterComponent> ().OnCardsCrafted += AchievementComponent_OnCardsCrafted;
			}

			RefreshAchievement (false);
		}

		void AchievementComponent_OnCardsCrafted (object sender, CardCraftedEventArgs args)
		{
			RefreshAchievement (false);
		}

		void AchievementComponent_OnCardsBurned (object sender, CardsBurnedEventArgs args)
		{
			RefreshAchievement (false);
		}

		void AchievementComponent_OnNewSponsoredPlayer (object sender, string e) {
			RefreshAchievement (false);
		}

		void AchievementComponent_OnPetBought (object sender, PetManagerComponent.PetBoughtArgs e) {
			RefreshAchievement (false);
		}

		void AchievementComponent_OnOrbsCollected (object sender, EventArgs e) {
			RefreshAchievement (false);
		}

		void SalvageableResourceComponent_OnResourceSalvaged (object sender, SalvagedResourceEventArgs args)
		{	
			RefreshAchievement (false);
		}

		void Goblin_OnGoblinRewardsCollected (object sender, RoutedEventArgs args)
		{
			RefreshAchievement (false);
		}

		void AchievementComponent_LevelChanged (object sender, PlayerProfileComponent.LevelUpEventArgs e)
		{
			// Also drops a sound already queued this frame, so it does not play over the level-up
			// flow.
			blockAchievementSound = true;
			shouldPlayNewAchievementSound = false;
		}


		void Social_OnSocialLoginStateChangeEvent (string credentialType, bool success, bool forLogin, bool isAutoLogin, bool mustReloadScene, int responseCode)
		{
			// Only successful logins start the connect RPCs; failed attempts, logouts and other
			// credential types are ignored.
			if (success && forLogin) {
				
				switch (credentialType) {
				case "facebook":
					FacebookConnect ();
					break;
				case "gamecenter":
					GameCenterConnect ();
					break;
				}
			}
		}

		void guildBoat_OnGuildInteraction(object sender, GuildBoatComponent.GuildInteractionArgs args) {
			// Only troop donations affect achievements; other guild interactions are ignored.
			if (args.InteractionType == GuildBoatComponent.GuildInteractionArgs.GuildInteractionType.DonatedTroop) {
				RefreshAchievement (false);
			}
		}

		void AchievementComponent_OnClanEarnedRings (object sender, ClanComponent.ClanEarnedItemsArgs args)
		{
			RefreshAchievement (false);
		}

		void ClanRaidManager_OnRaidEnded (object sender, ClanComponent.RaidManager.RaidEndedArgs e) {
			// Raids that ended with the target destroyed do not trigger a refresh.
			if (!e.WasDestroyed)
				RefreshAchievement (false);
		}

		[RPC]
		bool FacebookConnect ()
		{
			// When Command returns false the RPC returns false before setting the profile flag or
			// refreshing.
			if (!this.Command ("FacebookConnect"))
				return false;
			GetComponent<PlayerProfileComponent> ().ConnectedToFacebook = 1;
			RefreshAchievement (false);

			return true;
		}

		[RPC]
		bool GameCenterConnect ()
		{
			if (!this.Command ("GameCenterConnect"))
				return false;
			GetComponent<PlayerProfileComponent> ().ConnectedToGameCenter = 1;
			RefreshAchievement (false);

			return true;
		}

		void Social_OnSendChatMessageEvent ()
		{
			// Routes the social event through the SentChatMessage RPC, which records the flag on
			// the profile.
			SentChatMessage ();
		}

		[RPC]
		bool SentChatMessage ()
		{
			if (!this.Command ("SentChatMessage"))
				return false;
			GetComponent<PlayerProfileComponent> ().SendChatMessage = 1;
			RefreshAchievement (false);

			return true;
		}

		void HUDComponent_LevelUpPanelClosed (object sender, EventArgs e)
		{
			// Re-enables the unlock sound that AchievementComponent_LevelChanged blocked.
			blockAchievementSound = false;
		}

		IEnumerable<Achievement> GetAchievementsToConsider ()
		{
			// Returns a lazy LINQ query, so each enumeration re-reads Platform and re-tests the
			// platform for every achievement.
			return Achievements.Where (x => {
				
				PlatformId platformId = default(PlatformId);
				// An unparseable platform leaves platformId at its default, which then matches
				// only if the current platform is that default value.
				Enum.TryParse (x.Platform, out platformId);

				return string.IsNullOrEmpty (x.Platform) 
					|| (platformId == GameApplication.Instance.GetPlatformId ()); //We are on the right platform
			});
		}

		/// <summary>
		/// Checks every achievement, not just the platform-filtered ones, so Game Center receives
		/// unlocks for all of them.
		/// </summary>
		public void RefreshAchievement (bool fromOnStart)
		{
			bool newCompletedAchievements = false;
			foreach (var achievement in Achievements) {
				bool recentlyCompleted = achievement.CheckForCompletion ();
				newCompletedAchievements |= recentlyCompleted;

				if (recentlyCompleted) {
					if (OnAchievementUnlocked != null) {
						OnAchievementUnlocked (this, new AchievementArgs (achievement));
					}

					AddGameCenterAchievement (achievement.ID);
				} else if (fromOnStart && achievement.IsCompleted && !achievement.OnGameCenter) {
					AddGameCenterAchievement (achievement.ID);
				}
			}

			//Broadcast new completed achievements
			UpdateAchievementToClaimNotification (newCompletedAchievements);
		}

		void AddGameCenterAchievement (string achievementID)
		{
			if (!Scene.Headless) {
				Scene.Social.AddGameCenterAchievement (achievementID);
			}
		}


		/// <summary>
		/// The badge counts claimable achievements plus upgradable buildings capped at the flash
		/// limit. For example, 2 claimable, 7 upgradable and a limit of 3 give 2 + 3 = 5 and show
		/// "5"; a total of 0 sends an empty string.
		/// </summary>
		void UpdateAchievementToClaimNotification (bool newCompletedAchievements)
		{
			var achievementsToClaimCount = GetAchievementsToConsider().Count (x => x.IsCompleted && !x.IsClaimed);

			var hud = Scene.GetGameplay ().GetComponent<HUDComponent> ();
			if (hud != null) {

				var upgradeList = Scene.GetGameplay ().GetComponent<UpgradeListComponent> ();

				int buildingsToUpgradeCount = 0;

				if (achievementsToClaimCount > 0) {
					buildingsToUpgradeCount += achievementsToClaimCount;
				}

				if (upgradeList.NumUpgradableBuildings > upgradeList.flashUpgradableBuildingLimitCount) {
					buildingsToUpgradeCount += upgradeList.flashUpgradableBuildingLimitCount;
				} else if (upgradeList.NumUpgradableBuildings > 0) {
					buildingsToUpgradeCount += upgradeList.NumUpgradableBuildings;
				}

				hud.DispatchEvent ("UPDATE_ACHIEVEMENT_NOTIF", new Pair<string, bool> (buildingsToUpgradeCount > 0 ? buildingsToUpgradeCount.ToString () : "", newCompletedAchievements), true);
			};

			// The sound request does not depend on the HUD being present; it is only raised when
			// something new completed and sounds are not blocked.
			if (newCompletedAchievements && !blockAchievementSound) {
				shouldPlayNewAchievementSound = true;
			}
		}

		[RPC]
		bool ClaimAchievement (string id)
		{
			// An unknown ID returns false before the command is issued.
			var achievement = Achievements.FirstOrDefault (x => x.ID == id);
			if (achievement == null)
				return false;

			if (!this.Command ("ClaimAchievement", id))
				return false;

			// Claiming an incomplete or already claimed achievement grants nothing but still
			// returns true and refreshes the badge.
			if (achievement.IsCompleted && !achievement.IsClaimed) {

				achievement.SetAsClaimed ();

				Scene.CRM.UnlockAchievement (id, firstTime: true);

				var rewards = new List<Reward> ();
				// Grants two reward sets: the XP amount as "Xp" and the row's RewardAmount of
				// RewardType, both claimed immediately on the scene.
				rewards.AddRange (Reward.CreateRewards (achievement.XPReward, "Xp", "", Reward.FromType.Loot, Scene));
				rewards.AddRange (Reward.CreateRewards (achievement.RewardAmount, achievement.RewardType, "", Reward.FromType.Loot, Scene));

				foreach (var reward in rewards) {
					reward.Claim (Scene);
				}

				if (OnAchievementClaimed != null) {
					OnAchievementClaimed (this, new AchievementArgs (achievement, rewards));
				}
			}

			UpdateAchievementToClaimNotification (false);

			return true;
		}

		/// <summary>
		/// Builds the menu data: one list per category holding one display row per group, plus
		/// per-category counts of claimable achievements and their total.
		/// </summary>
		object NativeGetAchievementsList (bool opening)
		{
			//Packing the achievements following the categories
			var achievementsList = new List<object> ();
			var achievementsPacked = new List<List<object>> ();
			int totalCompletedAchievements = 0;

			var achievementsToConsider = GetAchievementsToConsider ();

			// Categories keep the order of their first appearance; achievementsPacked has one
			// bucket per category at the same index.
			var categories = achievementsToConsider.Select (x => x.Category).Distinct ().ToList ();
			achievementsPacked.AddRange (Enumerable.Range (0, categories.Count).Select (i => new List<object> ()));

			//Search for all the milestones of each achievement
			var achievementsGroupIds = achievementsToConsider.Select (x => x.GroupID).Distinct ().ToList ();
			//We use a dictionary of to filter out the different milestones
			var milestonesDictionary = achievementsGroupIds.ToDictionary (x => x, x => new List<Achievement> ());

			foreach (var ach in achievementsToConsider) {
				milestonesDictionary [ach.GroupID].Add (ach);
			}

			//Once we have them sorted, we order them by completion and taking the ones avaialble to display
			var achievementsToDisplay = new List<Achievement> ();
			foreach (string achGroupId in achievementsGroupIds) {

				// Groups with several milestones show only one. With thresholds 10, 50 and 100,
				// where 10 is claimed and 50 is completed, the first unclaimed milestone (50) is
				// shown; if all are claimed, the highest (100) is shown.
				if (milestonesDictionary [achGroupId].Count > 1) { //There are more than 1 milestone for this achievement, so we apply the filter, if only one we skip it

					milestonesDictionary [achGroupId] = milestonesDictionary [achGroupId].OrderBy (x => x.CompletionThreshold).ToList ();
					// Because Claimed implies completed, this filter keeps every milestone that is
					// not yet claimed.
					var completedAndUnclaimedMilestones = milestonesDictionary [achGroupId].Where (x => !x.IsCompleted || !x.IsClaimed).ToList ();
					if (completedAndUnclaimedMilestones.Count > 0) {
						achievementsToDisplay.Add (completedAndUnclaimedMilestones.First ());
					} else {
						achievementsToDisplay.Add (milestonesDictionary [achGroupId].Last ());
					}
				} else {
					achievementsToDisplay.Add (milestonesDictionary [achGroupId] [0]);
				}
			}

			//When opening menu we order the achievements that we pass to the HUD to set the order of the categories
			if (opening) {
				// OrderBy is stable, so claimed groups move to the end while the rest keep their
				// order, and that order is stored for later calls.
				achievementsToDisplay = achievementsToDisplay.OrderBy (x => x.State == AchievementState.Claimed).ToList ();
				this.groupsOrder = achievementsToDisplay.Select (x => x.GroupID).ToList ();
			} else if (this.groupsOrder != null) { //If not opening we order to follow same order of the HUD categories
				// A group missing from the stored order gets index -1 and sorts before every
				// stored group.
				achievementsToDisplay = achievementsToDisplay.OrderBy (x => this.groupsOrder.IndexOf (x.GroupID)).ToList ();
			}

			for (int i = 0; i < achievementsToDisplay.Count; i++) {

				var achievement = achievementsToDisplay [i];

				int index = categories.IndexOf (achievement.Category);

				// The field order here (ID, name, objective, state as int, reward type, amount,
				// current value, threshold) is the layout the HUD receives.
				achievementsPacked [index].Add (new MultiReturn<string, string, string, int, string, int, int, int> (achievement.ID, achievement.Name, 
					achievement.Objective, ((int)achievement.State), achievement.RewardType, achievement.RewardAmount, 
					achievement.CurrentValue, achievement.CompletionThreshold));
			}

			for (int i = 0; i < categories.Count; i++) {
				var completedAchievementCount = achievementsToConsider.Count (x => x.Category == categories [i] && x.IsCompleted && !x.IsClaimed);
				totalCompletedAchievements += completedAchievementCount;
				// The key is the prefix joined with the category name; the count excludes claimed
				// achievements.
				achievementsList.Add (new Pair<string, int> ("menu.Achivment" + categories [i].ToString (), completedAchievementCount));
			}

			if (opening) {
				if (OnAchievementMenuOpened != null) {
					OnAchievementMenuOpened (this, EventArgs.Empty);
				}

				var hud = Scene.GetGameplay ().GetComponent<HUDComponent> ();
				if (hud != null) {
					// Opening also registers the close listener and blocks unlock popups until
					// AchievementMenuClosed releases them.
					hud.AddEventListener ("ACHIEVEMENT_MENU_CLOSED", new Action<object> (AchievementMenuClosed));
				}

				var unlockNotification = GetComponent<UnlockNotificationComponent> ();
				if (unlockNotification != null) {
					unlockNotification.SetPopupBlocking (true);
				}
			}
			return new Triple<List<List<object>>, List<object>,int> (achievementsPacked, achievementsList, totalCompletedAchievements);
		}

		/// <summary>
		/// Undoes what an opening list request set up: removes the close listener and lifts popup
		/// blocking.
		/// </summary>
		void AchievementMenuClosed (object obj)
		{
			var hud = Scene.GetGameplay ().GetComponent<HUDComponent> ();
			if (hud != null) {
				hud.RemoveEventListener (new Action<object> (AchievementMenuClosed));
			}

			var unlockNotification = GetComponent<UnlockNotificationComponent> ();
			if (unlockNotification != null) {
				unlockNotification.SetPopupBlocking (false);
			}
		}

		public void NativeClaimAchievementRewards (string id)
		{
			ClaimAchievement (id);
		}

		public int GetCompletedAchievementCount (AchievementCategory category)
		{
			// Counts claimed achievements as completed and ignores the platform filter used by the
			// menu.
			return Achievements.Where (x => x.Category == category && x.IsCompleted).Count ();
		}

		public void Social_OnGotAchievementGameCenter (string achievementID, bool success)
		{
			// Failed Game Center submissions are ignored, so the entry stays unmarked and is
			// resent on the next start refresh.
			if (!success)
				return;
			UpdateGameCenterAchievementSuccess (achievementID);
		}

		[RPC]
		public bool UpdateGameCenterAchievementSuccess (string achievementID)
		{
			if (!this.Command ("UpdateGameCenterAchievementSuccess", achievementID))
				return false;

			var achievement = Achievements.FirstOrDefault (X => X.ID.Equals (achievementID));
			if (achievement != null) {
				// Marking OnGameCenter stops RefreshAchievement(true) from resubmitting this
				// achievement.
				achievement.OnGameCenter = true;
			}

			return true;
		}

		void Scene_LoadedScene (object sender, EventArgs e)
		{
			// After a scene loads, sessions that are already logged in run the connect RPCs again
			// so their flags and achievements are refreshed.
			if (!Scene.Headless)
			{
				if (Scene.Social.IsLoggedInFacebook ())
				{
					FacebookConnect ();
				}

				if (Scene.Social.IsLoggedInGameCenter ())
				{
					GameCenterConnect ();
				}
			}
		}
	}
}
