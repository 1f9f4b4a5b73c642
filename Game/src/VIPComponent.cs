/*
 * Tracks a player's VIP progression: a VIXP total that the component's table turns into a level
 * capped at highestVIPLevelAvailable, a Crowns balance, and the perk IDs unlocked up to that
 * level. GainVIXP raises VIXPChanged, and its handler does one of two things: it runs LevelUp for
 * every level crossed, or, while the VIP tutorial has not ended, it queues that range until
 * SetTutorialEnded replays it. LevelUp reads the VIPPerks, VIPWhales and main tables to grant rune
 * gifts and a loot chest, queue popups and refresh UnlockedPerks, then raises VIPLevelChanged so
 * LastLevelUpGotten catches up. In the Build phase OnStart also registers HUD native functions
 * that build the VIP menu and badge data, and building the menu grants chests earned by VIXP above
 * the top level. Several setters are RPCs that act only after this.Command or this.CheatCommand
 * returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using Ixtarex.Logs;
using Ixtarex.Util;

using Ixtarex.Engine;
using Table = Ixtarex.Engine.Database.Table;
using Ixtarex.Sequences;

using JsonFx.Json;
using Game.Components.Utils;

namespace Game
{
	/// <summary>
	/// Kept in headless mode; outside the Build phase OnStart returns before subscribing the VIXP
	/// and level handlers, so GainVIXP still adds VIXP there but no level-up follows.
	/// </summary>
	[Component("Game Specific/Meta/VIP", false)]
	[Scriptable]
	[KeepInHeadlessMode(true)]	
	class VIPComponent : PropertyTableComponent
	{	
		/// <summary>
		/// Localization ID placed as the "title" of each perk unlock popup that LevelUp queues.
		/// </summary>
		[LocalizationString]
        public string NewPerkMsgId
		{
			get;
			set;
		}
		
		/// <summary>
		/// Changed only through AddCrowns and RemoveCrowns (ResetCrown goes through AddCrowns),
		/// each of which pushes the new balance to the HUD.
		/// </summary>
		public int Crowns
		{
			get;
			private set;
		}

		/// <summary>
		/// Raised by GainVIXP with the totals before and after the gain; in the Build phase
		/// VIPComponent_VIXPChanged listens and turns level crossings into level-ups.
		/// </summary>
		public event EventHandler<PlayerProfileComponent.ProgressEventArgs> VIXPChanged;
        public class VIPLevelUpEventArgs : PlayerProfileComponent.ProgressEventArgs
        {

        }
		/// <summary>
		/// Raised at the end of LevelUp with the old and new levels; this component's own handler
		/// uses it to record LastLevelUpGotten.
		/// </summary>
		public event EventHandler<VIPLevelUpEventArgs> VIPLevelChanged;
		/// <summary>
		/// Set only by SetTutorialEnded and cleared by ResetVIPLevel; while false, level-ups are
		/// held in QueuedLevelUpPreviousLevel and QueuedLevelUpLevel instead of being run.
		/// </summary>
		public bool TriggeredVIPTutorial
		{
			get;
			private set;
		}
		
		public PlayerProfileComponent.XpResource VIXP
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Count of top-level chests already granted; the chest arithmetic subtracts it from the
		/// chests earned so far, and reaching the top level resets it to zero.
		/// </summary>
		public int NumberOfMaxLevelChestsGiven
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Example: if the table maps the current VIXP to level 7 and highestVIPLevelAvailable is
		/// 5, Level is 5; VIXP beyond the top threshold never raises Level and only feeds the chest
		/// count.
		/// </summary>
		public int Level
		{
			get { return GameMath.Min(GetVIPLevelForVIXP(VIXP.Count), highestVIPLevelAvailable); }
		}
		
		/// <summary>
		/// Highest level whose level-up has been processed; OnPostStart compares it with Level to
		/// run level-ups that were reached but not yet processed.
		/// </summary>
		public int LastLevelUpGotten
		{
			get;
			private set;
		}
		
		/// <summary>
		/// VIXP total the level progress bar last animated to; NativeGetVIPInfo uses it as the
		/// bar's start and then stores the new value through an RPC.
		/// </summary>
		public int LastVIXPShownForLevel
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Same role as LastVIXPShownForLevel for the top-level chest bar, but counted from the top
		/// level's threshold rather than from zero.
		/// </summary>
		public int LastVIXPShownForChests
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Not assigned element by element elsewhere; UpdateUnlockedPerks clears and refills it
		/// from Level.
		/// </summary>
		public List<string> UnlockedPerks
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Defaults used when the VIPMaxLevelChest table is absent; OnStart overwrites both from
		/// its first row.
		/// </summary>
		int highestVIPLevelAvailable = 5;
		/// <summary>
		/// VIXP needed per extra chest once the top level is reached; it is the divisor in the
		/// chest arithmetic, so it must be nonzero.
		/// </summary>
		int vipMaxLevelChestVIXPRequirement = 2000;
		
		public VIPComponent()
			: base()
		{
			this.DatabasePath = "Design/Siege_Data.xls";
			
			VIXP = new PlayerProfileComponent.XpResource();
			UnlockedPerks = new List<string>();
			
			// -1 in both means no level-up is waiting for the tutorial to end; OnPostStart,
			// NativeGetVIPInfo and SetTutorialEnded all test for this value.
			QueuedLevelUpPreviousLevel = -1;
			QueuedLevelUpLevel = -1;
		}
		
		public override void OnStart()
		{
			base.OnStart();
			
			Table vipLevelUpTable;
			if (Database.Tables.TryGetValue("VIPMaxLevelChest", out vipLevelUpTable))
			{				
				// Only the first row is read, and both cells are converted with the invariant
				// culture.
				highestVIPLevelAvailable = Convert.ToInt32(vipLevelUpTable.Rows[0][vipLevelUpTable.GetFieldIndex("HighestAvailableVIPLevel")], CultureInfo.InvariantCulture);
				vipMaxLevelChestVIXPRequirement = Convert.ToInt32(vipLevelUpTable.Rows[0][vipLevelUpTable.GetFieldIndex("VIXPRequirement")], CultureInfo.InvariantCulture);
			}
				
			// Outside the Build phase the component stops here: no event handlers, no HUD hooks
			// and no tutorial countdown are set up.
			if(Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build)
				return;

			// Subscribing to its own events keeps the follow-up bookkeeping out of GainVIXP and
			// LevelUp; OnStop removes both handlers.
			VIXPChanged += VIPComponent_VIXPChanged;
			VIPLevelChanged += VIPComponent_VIPLevelChanged;
			
			HUDComponent hudc = Scene.GetGameplay().GetComponent<HUDComponent>();
			if(hudc != null)
			{
				// The HUD calls these by name; each override builds a dictionary or int on demand
				// from the current state.
				hudc.OverrideNativeFunction("NativeGetVIPInfo", new Func<object>(NativeGetVIPInfo));
				hudc.OverrideNativeFunction("NativeGetVIPLevel", new Func<object>(NativeGetVIPLevel));
				hudc.OverrideNativeFunction("NativeGetVIPBadgeDetails", new Func<object>(NativeGetVIPBadgeDetails));
				hudc.OverrideNativeFunction("NativeGetVIXPBonusForIAP", new Func<int, object>(NativeGetVIXPBonusForIAP));
				hudc.OverrideNativeFunction("NativeGetCrownBonusForIAP", new Func<int, object>(NativeGetCrownBonusForIAP));
				hudc.OverrideNativeFunction("NativeGetIconIndexForLevel", new Func<int, int>(NativeGetIconIndexForLevel));
					
				// HUD menu events are relayed to the scriptable OnVIPMenuOpened and
				// OnVIPMenuClosed events, and VIP_LEVEL_MENU_CLOSED lifts popup blocking.
				hudc.AddEventListener("VIP_MENU_OPEN", new Action<Dictionary<string, object>>(VIPMenuOpened));
				hudc.AddEventListener("VIP_MENU_CLOSED", new Action<Dictionary<string, object>>(VIPMenuClosed));
				hudc.AddEventListener("VIP_LEVEL_MENU_CLOSED", new Action<Dictionary<string, object>>(VIPLevelUpMenuClosed));
			}
			
			// A player who already holds VIXP or crowns but has not finished the tutorial gets it
			// started again; the value 2 makes OnUpdate wait: 2 becomes 1 on the first update,
			// then 0 on the second, which sets the start flag.
			if (!TriggeredVIPTutorial && (VIXP.Count > 0 || Crowns > 0))
			{
				shouldSendVIPTutorialNotCompleted = 2;
			}
		}

		public override void OnPostStart()
		{
			base.OnPostStart();

			if(Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build)
				return;
			
			// Only when nothing is queued for the tutorial; a queued range is replayed by
			// SetTutorialEnded, so the range is not run from both places.
			if(QueuedLevelUpPreviousLevel == -1 && QueuedLevelUpLevel == -1)
			{
				// Catches up on levels reached while no handler ran, e.g. LastLevelUpGotten 2 and
				// Level 4 runs LevelUp(2, 4), granting levels 3 and 4.
				if(Level > LastLevelUpGotten)
					LevelUp(LastLevelUpGotten, Level);
                else
                    UpdateUnlockedPerks(); // if we don't level up, update sooner to "check" perk progression (since the unlocked perks aren't saved, only the xp) 
			}

			UpdateMaxLevelChestNotification();
			
			UpdateHUD(false);
		}
		
		/// <summary>
		/// Countdown in updates before the tutorial start is flagged; 0 means idle.
		/// </summary>
		int shouldSendVIPTutorialNotCompleted = 0;
		/// <summary>
		/// Stays true until OnUpdate finds a subscriber for OnVIPTutorialStart, so a start
		/// requested before any script listens is delivered later rather than dropped.
		/// </summary>
		bool mustPropagateStartVIPTutorial = false;
		
		public override void OnUpdate()
		{
			base.OnUpdate();
			
			if(shouldSendVIPTutorialNotCompleted > 0)
			{
				shouldSendVIPTutorialNotCompleted--;
				if(shouldSendVIPTutorialNotCompleted == 0)
				{
					mustPropagateStartVIPTutorial = true;
				}
				
			}

            if (mustPropagateStartVIPTutorial && OnVIPTutorialStart != null)
            {				
                mustPropagateStartVIPTutorial = false;
				OnVIPTutorialStart(this, EventArgs.Empty);	
			}
		}
		
		public override void OnStop()
		{
			base.OnStop();			
			
			// Also runs when OnStart returned early outside the Build phase; removing a handler
			// that was never added leaves a C# event unchanged.
			VIXPChanged -= VIPComponent_VIXPChanged;
			VIPLevelChanged -= VIPComponent_VIPLevelChanged;
			
			HUDComponent hudc = Scene.GetGameplay().GetComponent<HUDComponent>();
			if(hudc != null)
			{
				hudc.RemoveNativeFunctionOverride("NativeGetVIPInfo");	
				hudc.RemoveNativeFunctionOverride("NativeGetVIPBadgeDetails");	
				hudc.RemoveNativeFunctionOverride("NativeGetVIXPBonusForIAP");	
				hudc.RemoveNativeFunctionOverride("NativeGetCrownBonusForIAP");		
				hudc.RemoveNativeFunctionOverride("NativeGetIconIndexForLevel");	
				hudc.RemoveNativeFunctionOverride("NativeGetVIPLevel");	
					
				hudc.RemoveEventListener(new Action<Dictionary<string, object>>(VIPMenuOpened));
				hudc.RemoveEventListener(new Action<Dictionary<string, object>>(VIPMenuClosed));
				hudc.RemoveEventListener(new Action<Dictionary<string, object>>(VIPLevelUpMenuClosed));
			}
		}
		
		void VIPComponent_VIXPChanged (object sender, PlayerProfileComponent.ProgressEventArgs e)
		{	
			// The previous level is not capped while Level is, so VIXP gained beyond the top
			// threshold never counts as a level increase.
			int previousVIPLevel = GetVIPLevelForVIXP(e.OldValue);
			int currentVIPLevel = Level;
			
			if(currentVIPLevel <= highestVIPLevelAvailable && currentVIPLevel > previousVIPLevel)
			{
				if(TriggeredVIPTutorial)
				{
					LevelUp(previousVIPLevel, currentVIPLevel);
					
					// Reaching the top level restarts chest counting from its threshold, so both
					// the granted count and the chest bar begin at zero.
					if(currentVIPLevel == highestVIPLevelAvailable)
					{
						NumberOfMaxLevelChestsGiven = 0;
						LastVIXPShownForChests = 0;
					}
				}
				else
				{
					// Keeps the start of the first queued gain across several gains: VIXP moving
					// from level 0 to 1 and later from 1 to 3 queues the single range 0 to 3.
					if(QueuedLevelUpLevel == -1)
						QueuedLevelUpPreviousLevel = previousVIPLevel;

					QueuedLevelUpLevel = currentVIPLevel;
				}
			}
			
			// Runs on every change, level-up or not, so the HUD count of owed top-level chests
			// follows each gain.
			UpdateMaxLevelChestNotification();
		}
		
		void VIPComponent_VIPLevelChanged (object sender, VIPComponent.VIPLevelUpEventArgs e)
		{
			// Reads Level rather than e.NewValue; both agree when LevelUp is called with Level as
			// its target.
			LastLevelUpGotten = Level;
		}
		
		/// <summary>
		/// Perform all actions related to a level up.
		/// Between levelUp (oldLevel, level], 
		///   grant all rewards and gifts
		///   show level up popup with all unlocked perks and rewards
		///   unlock all perks
		/// </summary>
		/// <returns>none</returns>
		void LevelUp(int oldLevel, int level)
		{						

            List<System.Tuple<string, Dictionary<string, object>>> perkInfo = new List<Tuple<string, Dictionary<string, object>>>();
            List<string> perkIcons = new List<string>();
            List<Reward> rewards = new List<Reward>();
			
			bool isMilestone = false;
			
			Table perksTable;
			if (Database.Tables.TryGetValue("VIPPerks", out perksTable))
			{
				// Perks are gathered for every level in the range in ascending order, so a jump of
				// several levels collects all of their rows.
				for(int i=oldLevel+1; i <= level; ++i)
				{
					perkInfo.AddRange(perksTable.Rows.Where(x => Convert.ToInt32(x[perksTable.GetFieldIndex("Level")], CultureInfo.InvariantCulture) == i).Select(x => {
						string perkId = x[perksTable.GetFieldIndex("PerkID")] as string;
						string perkName = x[perksTable.GetFieldIndex("PerkName")] as string;
						string perkDescription = x[perksTable.GetFieldIndex("PerkDescription")] as string;
						string perkIcon = x[perksTable.GetFieldIndex("PerkIcon")] as string;
						// Select is lazy but AddRange enumerates it at once, so icons are
						// collected here; every perk row adds its icon to the level-up popup,
						// including rows without a PerkName, which get no unlock popup of their
						// own.
						perkIcons.Add(perkIcon);
						
						if (!String.IsNullOrEmpty(perkName))
						{
							return new Tuple<string, Dictionary<string, object>>(perkId, new Dictionary<string, object>
							{
								{
									"title", NewPerkMsgId
								},
								{
								 "img", perkIcon
								},
								{
									"name", perkName
								},
								{
									"desc", perkDescription
								}
							});
						}

						// A null dictionary marks a perk that appears only in the icon list; the
						// popup loop below filters these out.
						return new Tuple<string, Dictionary<string, object>>(perkId, null);
					}));
				}
			}

			Table whalesTable;
			if (Database.Tables.TryGetValue("VIPWhales", out whalesTable))
			{
				for(int i=oldLevel+1; i <= level; ++i)
				{
					
					// Each level row has up to three reward slots, read from columns suffixed 1 to
					// 3; a slot whose RewardType is null, empty or blank is skipped.
					for(int j=1; j <= 3; ++j)
					{
						string suffix = j.ToString();
						
						string rewardType = whalesTable.GetCellByFieldValue<int>("Level", i, "RewardType" + suffix) as string;
						if(rewardType != null)
							rewardType = rewardType.Trim();
						
						if(!String.IsNullOrEmpty(rewardType))
						{
							// The ID encodes level and slot, e.g. level 4 slot 2 gives
							// "VIPLevelUp-L4-R2"; the card cells are trimmed directly, so they
							// must hold strings whenever a reward type is set.
							RewardTableComponent.RewardRow reward = new RewardTableComponent.RewardRow() { 
								ID = "VIPLevelUp-L" + i.ToString() + "-R" + suffix, 
								Rewards = new List<RewardTableComponent.RewardRow.RewardDescription>() { 
									new RewardTableComponent.RewardRow.RewardDescription( 
										rewardType, 
										Database.ForceConvert<int>(whalesTable.GetCellByFieldValue<int>("Level", i, "Amount" + suffix)), 
										(whalesTable.GetCellByFieldValue<int>("Level", i, "CardRarity" + suffix) as string).Trim(),
										(whalesTable.GetCellByFieldValue<int>("Level", i, "CardType" + suffix) as string).Trim(), 
										(whalesTable.GetCellByFieldValue<int>("Level", i, "CardID" + suffix) as string).Trim()
									)
								}
							};
							rewards.AddRange(reward.CreateRewards(Scene));
							// Any whale reward makes this a milestone, which queues the loot chest
							// menu popup after the level-up popup.
							isMilestone = true;
						}
						
					}
				}
			}
			
			// Rune gifts are claimed immediately, whereas the whale rewards collected above go
			// into a single loot chest.
			HandleGifts(oldLevel, level);
            
            // Called on every level-up, even when no whale reward was found and the list is empty.
            GetComponent<LootChestsComponent>().AddVIPLevelUpLootChest(rewards);
				
			// setup popup info
			UnlockNotificationComponent unlockNotificationComponent = GetComponent<UnlockNotificationComponent>();
			// Popups are queued only when this object has an UnlockNotificationComponent; grants,
			// the perk refresh, CRM sections and the event below happen either way.
			if (unlockNotificationComponent != null)
			{
				PlayerProfileComponent player = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
				unlockNotificationComponent.QueueSerializablePopupImmediately("SHOW_VIP_LEVEL_UP", UnlockNotificationComponent.PopupPriority.LevelUp, new Dictionary<string, object>
				{
					{
						"level",
						level
					},
					{
						"privileges", perkIcons
					},
					{
						"isMilestone", isMilestone
					},
					{
						"milestoneTitle",
						LocalizationManager.FormatString("menu.VIPLevelUpPersonal", player.PlayerName)
					},
					{
						"milestoneDescription",
						LocalizationManager.FormatString("menu.VIPLevelUp", level)
					}
				}
				);
				
				if(isMilestone)
				{
					unlockNotificationComponent.QueueSerializablePopupImmediately("SHOW_LOOTCHEST_MENU", UnlockNotificationComponent.PopupPriority.LevelUp, new Dictionary<string, object>
					{
					}
					);
					
				}
				// run the unlock popups
				Ixtarex.Util.MoreLinq.ForEach(perkInfo.Where(x => x.Item2 != null), x =>	unlockNotificationComponent.QueueUnlockSerializablePopupImmediately(x.Item1, "SHOW_COMING_SOON_POPUP", UnlockNotificationComponent.PopupPriority.Unlock, x.Item2));

			}
			
			// Rebuilt from Level rather than from the level argument; Level already reflects the
			// new VIXP because GainVIXP updates the count before raising VIXPChanged.
			UpdateUnlockedPerks();
			
			for(int i=oldLevel+1; i <= level; ++i)
			{
				// One CRM section per level crossed, e.g. going from 2 to 4 enters VIPLevel3 and
				// VIPLevel4.
				Scene.CRM.EnterSection("VIPLevel" + i);
			}
			
			// Raised last, so the handler records LastLevelUpGotten only after every grant and
			// popup above.
			if(VIPLevelChanged != null)
			{
				VIPLevelChanged(this, new VIPLevelUpEventArgs()
                {
                    OldValue = oldLevel,
                    NewValue = level
                });
			}
		}
		
		/// <summary>
		/// For each level in (oldLevel, level], looks up that level's row in table and grants every
		/// nonzero Rune_ column, claiming each reward on this object at once; the unboxing cast
		/// requires each Rune_ cell to be a boxed double, and the amount is truncated toward zero.
		/// </summary>
		private void HandleGifts(int oldLevel, int level)
		{
			int i = table.GetFieldIndex("Level");
			for(int nl = oldLevel+1; nl <= level; ++nl)
			{
				object[] rows = table.GetRowByFieldValue<int>(i, nl);

				for(int fi = 0; fi < table.Fields.Length; ++fi)
				{
					string fieldName = table.Fields[fi];
					
					if(fieldName.StartsWith("Rune_"))
					{
						int amount = (int)(double)rows[fi];
						if(amount != 0)
						{
							var rewards = Reward.CreateRewards(amount, fieldName, "", Reward.FromType.CRM, Scene, null);
							foreach(Reward r in rewards)
							{
								r.Claim(Scene, GameObject);
							}

						}
					}
				}
			}
			
		}
		
		/// <summary>
		/// Grants the loot chests earned by VIXP above the top level and not yet given. Example:
		/// top threshold 10000, requirement 2000 and VIXP 14500 give 4500 / 2000 = 2 earned; with 1
		/// already given, one chest is created. It returns false below the top level, when the
		/// count is zero or when the command is refused, each time before any state changes.
		/// </summary>
		[RPC]
		bool GiveMaxLevelChests()
		{
			if(Level < highestVIPLevelAvailable)
				return false;
			
			int startVIXP = GetVIXPForVIPLevel(highestVIPLevelAvailable);
			int possibleChests = (VIXP.Count - startVIXP) / vipMaxLevelChestVIXPRequirement;
			
			int chestsToGive = possibleChests - NumberOfMaxLevelChestsGiven;
			
			if(chestsToGive == 0)
				return false;
			
			// this.Command is consulted only once chests are owed; a false result stops before any
			// chest is created.
			if(!this.Command("GiveMaxLevelChests"))
				return false;

                
			LootChestsComponent lootChestManager = GetComponent<LootChestsComponent>();
			for (int i = 0; i < chestsToGive; i++)
                    {
				LootChestsComponent.LootChestOverride lootChestOverride = new LootChestsComponent.LootChestOverride
                    {
						OverrideTableName = "MaxVIPLevelChestRewards",
						NumberOfRewardsOverrideTableName = "NumberOfRewardsPerRandomChestVIP",
                    };
				
				// Each chest is created with the two override table names set just above.
				lootChestManager.CreateRandomLootChestImmediatelyWithOverride(lootChestOverride, 0, "BuildPhase");
			}			
			
			// Adding chestsToGive makes NumberOfMaxLevelChestsGiven equal possibleChests, so the
			// same VIXP grants no further chests.
			NumberOfMaxLevelChestsGiven += chestsToGive;
			
			UpdateMaxLevelChestNotification();
			
			return true;
		}
		
		/// <summary>
		/// Sends the HUD the number of chests owed, using the same arithmetic as
		/// GiveMaxLevelChests; below the top level nothing is sent.
		/// </summary>
		void UpdateMaxLevelChestNotification()
		{
			HUDComponent hudc = Scene.GetGameplay().GetComponent<HUDComponent>();
			if(hudc != null && Level >= highestVIPLevelAvailable)
			{
				int startVIXP = GetVIXPForVIPLevel(highestVIPLevelAvailable);
				int possibleChests = (VIXP.Count - startVIXP) / vipMaxLevelChestVIXPRequirement;
				
				int chestsToGive = possibleChests - NumberOfMaxLevelChestsGiven;
				
				hudc.DispatchEvent("UPDATE_VIP_NOTIF", new MultiReturn<int>(chestsToGive), true);
			}
		}
		
		/// <summary>
		/// Crown gains, unlike crown losses, can start the VIP tutorial.
		/// </summary>
		public void AddCrowns(int crownsToAdd)
		{
			Crowns += crownsToAdd;
			UpdateHUD(false);
			TryToTriggerVIPTutorial();
		}
		
		public void RemoveCrowns(int crownsToRemove)
		{
			Crowns -= crownsToRemove;
			UpdateHUD(false);
		}
		
		/// <summary>
		/// The count is updated before the event is raised, so handlers reading Level already see
		/// the new level while e.OldValue keeps the old total.
		/// </summary>
		public void GainVIXP(int xpToGain)
		{	
			int oldValue = VIXP.Count;
			VIXP.Count += xpToGain;	
			
			TryToTriggerVIPTutorial();
			
			if (VIXPChanged != null)
               VIXPChanged(this, new PlayerProfileComponent.ProgressEventArgs
           {
                OldValue = oldValue,
				NewValue = VIXP.Count,
				DelayAnimation = false
           });		
		}
		
		/// <summary>
		/// Crowns fills both of the first two payload slots; the shop button is clickable only in
		/// the Build phase, when the HUD allows freemium bar buttons and the RuneShop perk is
		/// unlocked.
		/// </summary>
		public void UpdateHUD(bool delayAnimation)
		{
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud != null)
			{
				PhaseComponent phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
				bool canClickShop = (phaseComponent.CurrentPhase == PhaseComponent.Phase.Build) && hud.ShouldFreemiumBarButtonsBeClickable && IsPerkUnlocked("RuneShop");

				hud.DispatchEvent("UPDATE_RESOURCES", new MultiReturn<MultiReturn<int, int, bool, bool>>(new MultiReturn<int, int, bool, bool>(Crowns, Crowns, delayAnimation, canClickShop)));
			}
		}
		
		/// <summary>
		/// Answers from the list as last rebuilt by UpdateUnlockedPerks, not from a fresh table
		/// lookup.
		/// </summary>
		public bool IsPerkUnlocked(string perkID)
		{
			return UnlockedPerks.Contains(perkID);
		}
        /// <summary>
        /// Returns 0 when the VIPPerks table is absent.
        /// </summary>
        public int GetLevelToUnlockPerk(string perkID)
        {
            Table t;
            if (Database.Tables.TryGetValue("VIPPerks", out t))
                return Convert.ToInt32(t.GetCellByFieldValue<string>("PerkID", perkID, "Level"), CultureInfo.InvariantCulture);
            return 0;
        }
		
		/// <summary>
		/// Every VIPPerks row whose Level is at or below the current Level adds its PerkID, so the
		/// list follows Level up and down, including after a VIXP reset.
		/// </summary>
		void UpdateUnlockedPerks()
		{
			UnlockedPerks.Clear();

			Table perksTable;
			if (Database.Tables.TryGetValue("VIPPerks", out perksTable))
			{	
				List<object[]> perksLeveled = perksTable.Rows.Where(x => Level >= Convert.ToInt32(x[perksTable.GetFieldIndex("Level")], CultureInfo.InvariantCulture)).ToList();
								
				foreach (object[] row in perksLeveled) {
					string id = row[perksTable.GetFieldIndex("PerkID")] as string;
					UnlockedPerks.Add(id);
				}
			}
		}

		//XP conversion functions for ease of use.
		public int GetVIPLevelForVIXP(int vixp)
		{
			if (table == null) {
				return 0;
			}
			return GameMath.FloorInt(table.LerpCellByFieldValue("XP", vixp, "Level"));
		}
		
		/// <summary>
		/// Exact lookup of a level's XP threshold; NativeGetVIPInfo also asks for
		/// highestVIPLevelAvailable + 1 when building the bar increments.
		/// </summary>
		public int GetVIXPForVIPLevel(int level)
		{
			if (table == null) {
				return 0;
			}
			return Convert.ToInt32(table.GetCellByFieldValue<int>("Level", level, "XP"), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Returns 0 without the MonkeyTimerReduction perk, else the cell for the current Level;
		/// display code multiplies this value by 100, so 0.25 shows as 25.
		/// </summary>
		public double GetMonkeyTimerReduction()
		{
			double percent = 0;

			if (IsPerkUnlocked("MonkeyTimerReduction"))
				percent = Convert.ToDouble(table.GetCellByFieldValue<int>("Level", Level, "MonkeyTimerReduction"), CultureInfo.InvariantCulture);

			return (double)percent;
		}

        /// <summary>
        /// Prepares a value for a stat bubble: "%" scales a fraction by 100 (0.25 becomes 25.0),
        /// "duration" in any letter case turns a number of seconds into a formatted time, and any
        /// other format returns the value unchanged.
        /// </summary>
        public object FormatString(object value, string format)
        {
            if (format == "%")
                return (Convert.ToDouble(value, CultureInfo.InvariantCulture)) * 100;
            else if(format.ToLower() == "duration")
                return (DateTimeUtil.FormatTime(Time.FromSeconds(Convert.ToUInt32(value, CultureInfo.InvariantCulture)), true));
            else 
                return value;
        }

		/// <summary>
		/// Without the FreeSkipTimer perk the default of 60 stands; with it, the current level's
		/// table cell replaces it.
		/// </summary>
		public int GetFreeSkipTimer()
		{
			int freeSkipTimer = 60; // 1 minute of skip time

			if (IsPerkUnlocked("FreeSkipTimer"))
				freeSkipTimer = Convert.ToInt32(table.GetCellByFieldValue<int>("Level", Level, "FreeSkipTimer"), CultureInfo.InvariantCulture);

			return freeSkipTimer;
		}


        [Scriptable]
        public event EventHandler OnVIPTutorialStart;

        [Scriptable]
        public event EventHandler OnVIPMenuOpened;

        [Scriptable]
        public event EventHandler OnVIPMenuClosed;


		
		/// <summary>
		/// Builds the current level's crown and VIXP bonus rewards without claiming them; a cell of
		/// zero or less adds nothing, so the list may be empty.
		/// </summary>
		public List<Reward> GetDailyRewardsBonus()
		{
			int crownDailyRewards = Convert.ToInt32(table.GetCellByFieldValue<int>("Level", Level, "CrownDailyRewards"), CultureInfo.InvariantCulture);
			int vixpDailyRewards = Convert.ToInt32(table.GetCellByFieldValue<int>("Level", Level, "VIXPDailyRewards"), CultureInfo.InvariantCulture);
			
			List<Reward> rewards = new List<Reward>();
			if(crownDailyRewards > 0)
				rewards.AddRange(Reward.CreateRewards(crownDailyRewards, "Crown", "", Reward.FromType.Loot, Scene, null));
			if(vixpDailyRewards > 0)
				rewards.AddRange(Reward.CreateRewards(vixpDailyRewards, "VIXP", "", Reward.FromType.Loot, Scene, null));
                       
			
			return rewards;
		}
		
		/// <summary>
		/// Percentage added to crown purchases; 0 unless the Crown perk is unlocked.
		/// </summary>
		public int GetIAPCrownBonus()
		{
			int crownBonus = 0;
			if (IsPerkUnlocked("Crown"))
				crownBonus = Convert.ToInt32(table.GetCellByFieldValue<int>("Level", Level, "BonusCrownPercentageForIAP"), CultureInfo.InvariantCulture);
			
			return crownBonus;
		}
		
		/// <summary>
		/// Percentage added to VIXP from purchases; 0 unless the VIXP perk is unlocked.
		/// </summary>
		public int GetIAPVIXPBonus()
		{
			int vixpBonus = 0;
			if (IsPerkUnlocked("VIXP"))
				vixpBonus = Convert.ToInt32(table.GetCellByFieldValue<int>("Level", Level, "BonusVIXPPercentageForIAP"), CultureInfo.InvariantCulture);
			
			return vixpBonus;
		}

		/// <summary>
		/// Finds the perk's value column and runtime type in VIPPerks, reads that column at the
		/// current Level and converts the cell to that type. Returns null when VIPPerks is absent
		/// or the cell is null.
		/// </summary>
		public object GetProgressiveData(string perkId)
		{
			Table perksTable;
			if(Database.Tables.TryGetValue("VIPPerks", out perksTable))
			{
				var progressiveTableColumnIndex = perksTable.GetFieldIndex("ProgressiveTableColumn");
				var progressiveTypeIndex = perksTable.GetFieldIndex("ProgressiveType");
				var perkIdIndex = perksTable.GetFieldIndex("PerkID");

				var progressionColumnInfo = perksTable.Rows
					.Where(p => p[perkIdIndex].ToString() == perkId)
					.Select(p => new Tuple<string, Type>(p[progressiveTableColumnIndex] as string,Type.GetType(p[progressiveTypeIndex] as string)))
					.FirstOrDefault();

				var progressiveTableCell = table.GetCellByFieldValue<int>("Level", Level, progressionColumnInfo.Item1);

				if(progressiveTableCell != null)
					return Convert.ChangeType(progressiveTableCell, progressionColumnInfo.Item2,CultureInfo.InvariantCulture);
				
			}
			return null;
		}

		/// <summary>
		/// The VIPIcon cell is unboxed as a double and truncated; 1 is returned when no row has
		/// this level.
		/// </summary>
		int NativeGetIconIndexForLevel(int level)
		{
			object[] row = table.GetRowByFieldValue<int>(table.GetFieldIndex("Level"), level);
			if(row != null)
				return (int)(double)row[table.GetFieldIndex("VIPIcon")];
			
			return 1;
		}
		
		/// <summary>
		/// Example: 150 purchased with a 20 percent bonus gives bonus floor(150 * 0.2) = 30 and
		/// total 180; the float division keeps the fraction until the floor.
		/// </summary>
		object NativeGetVIXPBonusForIAP(int originalAmount)
		{
			Dictionary<string, object> results = new Dictionary<string, object>();
			
			int percentage = GetIAPVIXPBonus();
			int bonus = (int)Math.Floor(originalAmount * (percentage / 100f));
			
			results["percentage"] = percentage;
			results["bonus"] = bonus;
			results["total"] = originalAmount + bonus;
			
			return results;
		}
		
		/// <summary>
		/// Same arithmetic as NativeGetVIXPBonusForIAP, using the crown bonus percentage.
		/// </summary>
		object NativeGetCrownBonusForIAP(int originalAmount)
		{
			Dictionary<string, object> results = new Dictionary<string, object>();
			
			int percentage = GetIAPCrownBonus();
			int bonus = (int)Math.Floor(originalAmount * (percentage / 100f));
			
			results["percentage"] = percentage;
			results["bonus"] = bonus;
			results["total"] = originalAmount + bonus;
			
			return results;
		}
		
		/// <summary>
		/// level is the capped value, while currentVIXP is the raw total, which may exceed the top
		/// threshold.
		/// </summary>
		object NativeGetVIPLevel()
		{
			Dictionary<string, object> results = new Dictionary<string, object>();
			
			results["level"] = Level;
			results["currentVIXP"] = VIXP.Count;
			
			return results;
		}
		
		/// <summary>
		/// Builds the VIP menu payload: a header, one privilege entry per unlocked or queued perk,
		/// a level bar while the last shown VIXP is below the top level and a chest bar at the top
		/// level. It also writes both LastVIXPShown values through their RPCs and ends by granting
		/// owed chests, so each call changes state.
		/// </summary>
		object NativeGetVIPInfo()
		{
			Dictionary<string, object> results = new Dictionary<string, object>();

			results["level"] = Level;
			results["header"] = LocalizationManager.FormatString("menu.VipLevelNoBreak", Level);
			
			Table perksTable;
			if (Database.Tables.TryGetValue("VIPPerks", out perksTable))
			{
				List<object> privileges = new List<object>();   
				List<string> alreadyUnlockedRewards = new List<string>();

				// While a level-up is held for the tutorial, its perks are listed as well, because
				// UnlockedPerks is not rebuilt for a queued level-up.
				if(QueuedLevelUpPreviousLevel != -1 && QueuedLevelUpLevel != -1)
				{
					foreach(object[] perk in perksTable.Rows.Where(x => {
						int perkLevel = Convert.ToInt32(x[perksTable.GetFieldIndex("Level")], CultureInfo.InvariantCulture); 
						return perkLevel > QueuedLevelUpPreviousLevel && perkLevel <= QueuedLevelUpLevel;
					}))
					{
						string perkId = perk[perksTable.GetFieldIndex("PerkID")] as string;
						alreadyUnlockedRewards.Add(perkId);
					}
				}


				// Union removes duplicates, so a perk that is both unlocked and queued appears
				// once.
				foreach (string perkId in UnlockedPerks.Union(alreadyUnlockedRewards))
				{
					//Get multi-language strings using DB Id
					string perkName = LocalizationManager.ResolveStringId(perksTable.GetCellByFieldValue<string>("PerkID", perkId, "ProgressionPerkName") as string);
					string perkIcon = perksTable.GetCellByFieldValue<string>("PerkID", perkId, "PerkIcon") as string;
					object perkProgressive = perksTable.GetCellByFieldValue<string>("PerkID", perkId, "IsProgressive");
					bool isProgressive = Convert.ToBoolean(perkProgressive, CultureInfo.InvariantCulture);
					
					string perkBubble = perksTable.GetCellByFieldValue<string>("PerkID", perkId, "PerkStatBubble") as string;
					string perkBubbleFormat = perksTable.GetCellByFieldValue<string>("PerkID", perkId, "PerkStatBubbleFormat") as string;
					
					Dictionary<string, object> perk = new Dictionary<string, object>();
					
					perk["icon"] = perkIcon;
					
					string desc;
					// Progressive perks add a second line: the perk's value at the current level,
					// passed through FormatString with the bubble format and then into the
					// bubble's localization string.
					if(isProgressive)
						desc = "<font size='30'>" + perkName + "</font><br/><font size='5'><br/></font><font size='22'>" + LocalizationManager.FormatString(perkBubble, FormatString(GetProgressiveData(perkId), perkBubbleFormat)) + "</font>";
					else
						desc = "<font size='30'>" + perkName + "</font>";
					
					perk["message"] = desc;
					
					privileges.Add(perk);
				}		
				
				results["privileges"] = privileges;
			}
			
			// The test uses the last animated VIXP, not Level, so the final climb to the top level
			// is still shown once after Level has reached it.
			int previousLevel = GetVIPLevelForVIXP(LastVIXPShownForLevel);
			if(previousLevel < highestVIPLevelAvailable)
			{
				Dictionary<string, object> progressBar = new Dictionary<string, object>();
				
				progressBar["previous"] = LastVIXPShownForLevel;
				progressBar["previousLevel"] = GetVIPLevelForVIXP(LastVIXPShownForLevel);
				
				// Capped at the top threshold so the bar stops at the last level; the stored start
				// value is the same capped number.
				int newValue = GameMath.Min(VIXP.Count, GetVIXPForVIPLevel(highestVIPLevelAvailable));
				progressBar["current"] = newValue;
				SetLastVIXPShownForLevel(newValue);
				
				List<object> increments = new List<object>{};
				// One segment per level from 0 to the top, each spanning its threshold to the
				// next; the last segment reads the threshold of the level above the top.
				for(int i=0; i<=highestVIPLevelAvailable; ++i)
				{
					increments.Add(new { 
						level = i, 
						from = GetVIXPForVIPLevel(i), 
						to = GetVIXPForVIPLevel(i + 1)
					});
				}
				
				progressBar["increments"] = increments;
				
				results["levelProgressBar"] = progressBar;
			}
			
			if(Level >= highestVIPLevelAvailable)
			{
				Dictionary<string, object> progressBar = new Dictionary<string, object>();
				
				progressBar["previous"] = LastVIXPShownForChests;
				progressBar["previousLevel"] = highestVIPLevelAvailable;
				progressBar["increment"] = vipMaxLevelChestVIXPRequirement;

				// Chest progress counts from the top threshold, e.g. VIXP 14500 over a threshold
				// of 10000 shows 4500 against an increment of 2000.
				int newValue = VIXP.Count - GetVIXPForVIPLevel(highestVIPLevelAvailable);
				progressBar["current"] = newValue;
				SetLastVIXPShownForChests(newValue);
				
				results["chestProgressBar"] = progressBar;
			}
			
			// Building the menu grants any owed chests; the result is ignored.
			GiveMaxLevelChests();
			            
			return results;
		}
		
		/// <summary>
		/// Together with QueuedLevelUpLevel, the range of a level-up waiting for the tutorial; both
		/// are -1 when none waits.
		/// </summary>
		public int QueuedLevelUpPreviousLevel
		{
			get;
			private set;
		}
		
		public int QueuedLevelUpLevel
		{
			get;
			private set;
		}
		

		/// <summary>
		/// Builds one badge per level from 1 to highestVIPLevelAvailable. Progressive perks appear
		/// on their unlock level and every later badge, each with that badge level's value;
		/// non-progressive perks appear only on their own level; the level's rune gifts are listed
		/// with unlocked false and their amount.
		/// </summary>
		object NativeGetVIPBadgeDetails()
		{
			Dictionary<string, object> finalObject = new Dictionary<string, object>();

			List<object> badges = new List<object>();
			Table perksTable;
			if (Database.Tables.TryGetValue("VIPPerks", out perksTable))
			{
				int levelIndex = perksTable.GetFieldIndex("Level");
				int perkIdIndex = perksTable.GetFieldIndex("PerkID");
				int perkNameIndex = perksTable.GetFieldIndex("PerkName");
				int perkDescriptionIndex = perksTable.GetFieldIndex("PerkDescription");
				int perkIconIndex = perksTable.GetFieldIndex("PerkIcon");
				int progressionPerkNameIndex = perksTable.GetFieldIndex("ProgressionPerkName");
				int progressionPerkDescriptionIndex = perksTable.GetFieldIndex("ProgressionPerkDescription");
				int isProgressiveIndex = perksTable.GetFieldIndex("IsProgressive");
				int progressiveTableColumnIndex = perksTable.GetFieldIndex("ProgressiveTableColumn");
				int progressiveTypeIndex = perksTable.GetFieldIndex("ProgressiveType");
				
				// Pairs each level with its VIPPerks rows; Enumerable.Range already yields levels
				// in ascending order.
				List<Tuple<int, List<object[]>>> levels = Enumerable.Range(1, highestVIPLevelAvailable).Select(x => new Tuple<int, List<object[]>>(x, perksTable.Rows.Where(y => Convert.ToInt32(y[levelIndex], CultureInfo.InvariantCulture) == x).ToList())).OrderBy(x => x.Item1).ToList();
                // Tuple items in order: unlock level, PerkID, icon, resolved name, description ID,
                // value column and value type.
                List<Tuple<int, string, string, string, string, string, Type>> progressiveInfo = perksTable.Rows.Where(p => Convert.ToBoolean(p[isProgressiveIndex], CultureInfo.InvariantCulture)).Select(p => new Tuple<int, string, string, string, string, string, Type>(Convert.ToInt32(p[levelIndex], CultureInfo.InvariantCulture), p[perkIdIndex] as string, p[perkIconIndex] as string, LocalizationManager.ResolveStringId(p[progressionPerkNameIndex] as string), p[progressionPerkDescriptionIndex] as string, p[progressiveTableColumnIndex] as string, Type.GetType(p[progressiveTypeIndex] as string))).ToList();
                // Tuple items in order: level, PerkID, icon, resolved name and resolved
                // description.
                List<Tuple<int, string, string, string, string>> nonProgressiveInfo = perksTable.Rows.Where(p => !Convert.ToBoolean(p[isProgressiveIndex], CultureInfo.InvariantCulture)).Select(p => new Tuple<int, string, string, string, string>(Convert.ToInt32(p[levelIndex], CultureInfo.InvariantCulture), p[perkIdIndex] as string, p[perkIconIndex] as string, LocalizationManager.ResolveStringId(p[progressionPerkNameIndex] as string), LocalizationManager.ResolveStringId(p[progressionPerkDescriptionIndex] as string))).ToList();

				foreach (Tuple<int, List<object[]>> level in levels.Where(x => x.Item1 != 0))
				{
					
					Dictionary<string, object> badge = new Dictionary<string, object>();
					
					List<object> privileges = new List<object>();
					
					foreach (Tuple<int, string, string, string, string, string, Type> progress in progressiveInfo) {
						//	Perk is already unlocked
						if (level.Item1 >= progress.Item1) {
							// The value is read at the badge's level, not the player's, so each
							// badge shows what that level grants; a null cell leaves the perk off
							// that badge.
							var value = table.GetCellByFieldValue<int>("Level", level.Item1, progress.Item6);
							if (value != null) {
								var convertedValue = Convert.ChangeType (value, progress.Item7, CultureInfo.InvariantCulture);
								//Special case for the % based perk, format it as so
								if (progress.Item2 == "MonkeyTimerReduction") {
									convertedValue = (double)convertedValue * 100;
								}
								privileges.Add (new { 
									unlocked = true, 
									img = progress.Item3, 
									message = "<font size='25'>" + progress.Item4 + "</font><br/><font size='20'>" + LocalizationManager.FormatString (progress.Item5, convertedValue) + "</font>"
								});
							}
						}
					}
					
					foreach(Tuple<int, string, string, string, string> perk in nonProgressiveInfo)
					{
						if (level.Item1 == perk.Item1)
							privileges.Add (new { 
								unlocked = true, 
								img = perk.Item3, 
								message = "<font size='25'>" + perk.Item4 + "</font><br/><font size='20'>" + perk.Item5 + "</font>"
							});
					}

					// Rune gifts come from the row at position level in table.Rows, not from a
					// lookup on the Level column as in HandleGifts; past the end of the rows no
					// gifts are listed.
					object[] row = level.Item1 < table.Rows.Length ? table.Rows[level.Item1] : null;
					
					if(row != null)
					{
						for(int fieldIndex = 0; fieldIndex < table.Fields.Length; ++fieldIndex)
						{
							string fieldName = table.Fields[fieldIndex];
							
							if(fieldName.StartsWith("Rune_") && (int)(double)row[fieldIndex] != 0)
							{
								RuneComponent.Type type;
								// Rune_ columns whose suffix is not a RuneComponent.Type name are
								// skipped.
								if(Enum.TryParse(fieldName.Substring("Rune_".Length), out type))
								{
									privileges.Add (new { 
										unlocked = false, 
										img = RuneComponent.Rune.GetIconPathForType(type), 
										message = "<font size='25'>" + RuneComponent.Rune.GetRuneNameForType(type) + "</font><br/><font size='20'>" + RuneComponent.Rune.GetNeutralDescForType(type) + "</font>",
										amount = (int)(double)row[fieldIndex]
									});
								}
							}
						}
					}
					
					badge["privileges"] = privileges;
					
					bool locked = level.Item1 > highestVIPLevelAvailable;
					badge["locked"] = locked;
					if(locked)
					{
						badge["header"] = LocalizationManager.FormatString("menu.VipLevelCurrent",level.Item1);
						// Levels below 10 are zero-padded in the string ID, e.g. level 7 gives
						// menu.Vip07LockedDescription.
						string stringId = "menu.Vip" + (level.Item1 < 10 ? "0" : "") + level.Item1 + "LockedDescription" ;
						badge["details"] = LocalizationManager.ResolveStringId(stringId);	
					}
					else
					{
						badge["header"] = LocalizationManager.FormatString("menu.VipLevelNoBreak",level.Item1);
						// Unlocked badges state the VIXP threshold for that level.
						badge["details"] =  LocalizationManager.FormatString("menu.VIPExpRequired", GetVIXPForVIPLevel(level.Item1));
					}
					
					badges.Add(badge);
				}
			}
			
			finalObject["badges"] = badges;
			finalObject["level"] = Level;

			return finalObject;
		}
		
		/// <summary>
		/// Clears popup blocking on the player's UnlockNotificationComponent once the level-up menu
		/// closes.
		/// </summary>
		void VIPLevelUpMenuClosed(Dictionary<string, object> data)
		{
			UnlockNotificationComponent unlockNotificationComponent = Scene.GetPlayer().GetComponent<UnlockNotificationComponent>();
			if (unlockNotificationComponent != null){
				unlockNotificationComponent.SetPopupBlocking(false);
			}
		}
		
		/// <summary>
		/// Goes through GainVIXP, so the usual events, level-ups and tutorial trigger follow.
		/// </summary>
		[RPC]
		public bool CheatGainVIXP(int vixp)
		{
			if(!this.CheatCommand("CheatGainVIXP", vixp))
				return false;
			
			GainVIXP(vixp);
			
			return true;
		}
		
		/// <summary>
		/// Gives only the VIXP still missing to reach the top threshold; at or above it no VIXP is
		/// given. Rune level-up display is suppressed during the gain.
		/// </summary>
		[RPC]
		public bool CheatReachMaxVIPLevel()
		{
			if(!this.CheatCommand("CheatReachMaxVIPLevel"))
				return false;
			
			RuneComponent runeComponent = Scene.GetPlayer().GetComponent<RuneComponent>();
			runeComponent.DontShowRuneLevelUp = true;
            
            int vixpToGive = GetVIXPForVIPLevel(highestVIPLevelAvailable) - VIXP.Count;
            if (vixpToGive > 0)
            {
				runeComponent.DontShowRuneLevelUp = true;
                GainVIXP(vixpToGive);
				runeComponent.DontShowRuneLevelUp = false;
            }
			
			return true;
		}
		
		[RPC]
		public bool CheatGiveCrowns(int crowns)
		{
			if(!this.CheatCommand("CheatGiveCrowns", crowns))
				return false;
			
			AddCrowns(crowns);
			
			return true;
		}
		
		/// <summary>
		/// Only sets the flag; OnUpdate raises OnVIPTutorialStart once a subscriber exists, and
		/// each later gain sets the flag again until SetTutorialEnded runs.
		/// </summary>
		void TryToTriggerVIPTutorial()
		{			
			if(!TriggeredVIPTutorial)
			{
				mustPropagateStartVIPTutorial = true;
			}
		}

        /// <summary>
        /// Relays the HUD's menu-open event to script subscribers of OnVIPMenuOpened.
        /// </summary>
        void VIPMenuOpened(Dictionary<string, object> data)
        {
            if (OnVIPMenuOpened != null)
                OnVIPMenuOpened(this, EventArgs.Empty);
        }

        /// <summary>
        /// Relays the HUD's menu-closed event to script subscribers of OnVIPMenuClosed.
        /// </summary>
        void VIPMenuClosed(Dictionary<string, object> data)
        {
            if (OnVIPMenuClosed != null)
                OnVIPMenuClosed(this, EventArgs.Empty);
        }
		
		/// <summary>
		/// Marks the tutorial done and replays the held level-up range once, then clears the queue
		/// so OnPostStart and NativeGetVIPInfo stop treating it as pending.
		/// </summary>
		[RPC]
		public bool SetTutorialEnded()
		{
			if(!this.Command("SetTutorialEnded"))
				return false;
			
			TriggeredVIPTutorial = true;
			
			if(QueuedLevelUpPreviousLevel != -1 && QueuedLevelUpLevel != -1)
			{
				LevelUp(QueuedLevelUpPreviousLevel, QueuedLevelUpLevel);
				
				QueuedLevelUpPreviousLevel = -1;
				QueuedLevelUpLevel = -1;	
			}
			
			return true;
		}
		
		/// <summary>
		/// The stored value changes only if the command is accepted; NativeGetVIPInfo ignores the
		/// result.
		/// </summary>
		[RPC]
		bool SetLastVIXPShownForLevel(int vixp)
		{
			if(!this.Command("SetLastVIXPShownForLevel", vixp))
				return false;
			
			LastVIXPShownForLevel = vixp;
			
			return true;
		}
		
		[RPC]
		bool SetLastVIXPShownForChests(int vixp)
		{
			if(!this.Command("SetLastVIXPShownForChests", vixp))
				return false;
			
			LastVIXPShownForChests = vixp;
			
			return true;
		}
		
		/// <summary>
		/// Clearing TriggeredVIPTutorial before GainVIXP(0) makes that call flag the tutorial start
		/// again; the zero gain raises VIXPChanged with equal totals, so no level-up runs but the
		/// chest notification is refreshed.
		/// </summary>
		[RPC]
		public bool ResetVIPLevel()
		{
			if(!this.CheatCommand("ResetVIPLevel"))
				return false;
			
			SetLastVIXPShownForChests(0);
			SetLastVIXPShownForLevel(0);
			TriggeredVIPTutorial = false;

			VIXP.Count = 0;
			GainVIXP(0);
			
			return true;
		}
		/// <summary>
		/// Unlike ResetVIPLevel this is not gated by a command. Gaining qty from zero raises
		/// VIXPChanged with an old total of 0, so when the handlers are subscribed and the tutorial
		/// is done, the level-ups from the level of 0 VIXP to the new level run again, e.g.
		/// reaching level 3 from level 0 calls LevelUp(0, 3); the perk list is then rebuilt.
		/// </summary>
		public bool ResetVIXP(int qty)
		{
			
			SetLastVIXPShownForChests(0);
			SetLastVIXPShownForLevel(0);

			VIXP.Count = 0;

			GainVIXP(qty);
			
			UpdateUnlockedPerks();
			return true;
		}

		/// <summary>
		/// Sets the balance to qty by adding the difference, e.g. 30 crowns with qty 50 adds 20, so
		/// the HUD update and tutorial trigger of AddCrowns apply even when the difference is
		/// negative.
		/// </summary>
		public bool ResetCrown(int qty)
		{
			int diff = qty - Crowns;
			AddCrowns(diff);
			return true;
		}

	}
	
}
