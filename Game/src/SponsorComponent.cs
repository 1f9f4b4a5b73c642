/*
 * Tracks a player's sponsorship: the sponsor code they entered, the players they sponsor, their
 * own sponsor code, and rewards waiting to be claimed. Gift amounts come from spreadsheet tables
 * loaded in the constructor. On the server, OnStart hooks keep upgrades and VIP level changes so
 * that, once a sponsor is set, each newly reached level with a gift row sends a game portal
 * request. On the client it registers HUD native functions for entering a code, reading status and
 * reward lists, and claiming rewards. Setting a sponsor runs from an RPC to a portal request, then
 * the response handler, then SetSponsorCodeCmd, and OnStop undoes each subscription OnStart makes.
 */
using Ixtarex.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Logs;
namespace Game
{
    [Component("Game Specific/Meta/Sponsoring", false)]
    [KeepInHeadlessMode(true)]
    class SponsorComponent : Component
	{
        /// <summary> It's not exactly a reward : Based on the Reward component, but lacks functionalities for instant and delayed rewards //wherease this kind of reward needs to be instantly discriminated </summary>
        public class PendingReward
        {
            /// <summary>
            /// Each member's name becomes the "reason" string in the HUD pending list and the
            /// gift_reason portal argument, so renaming a member changes both.
            /// </summary>
            public enum Reasons
            {
                KeepLevel,
                VIPLevel,
            }

            public Reasons Reason { get; private set; }

            public int LevelReached { get; private set; } // Level of the VIP or the toplevel building reached

            public string PlayerName { get; private set; }

            public Reward Reward { get; private set; }


            /// <summary>
            /// Leaves every property at its default value, with Reward null.
            /// </summary>
            public PendingReward() { }

            public PendingReward(Reasons reason, int level, string playerName, Reward rwd)
            {
                Reason = reason;
                LevelReached = level;
                PlayerName = playerName;
                Reward = rwd;
            }
        }

        /// <summary>
        /// Filled only by SetSelfSponsorCodeCmd from the portal's alias; while it is null or empty,
        /// OnSponsorMenuOpen asks the portal for it.
        /// </summary>
        public string SelfSponsorCode { get; private set; }
        /// <summary>
        /// Null or empty means no sponsor. That state is what NativeCanSetSponsorCode requires and
        /// what makes GiftForLevel send nothing.
        /// </summary>
        public string Sponsor { get; private set; }
        /// <summary>
        /// Appended by AddSponsoredPlayer with no duplicate check; NativeGetSpecialStatus reports
        /// status 2 for any name found here.
        /// </summary>
        public List<string> SponsoredPlayers { get; private set; }
        /// <summary>
        /// Keyed by the id the HUD passes back to claim a reward; AddPendingReward keeps the first
        /// entry for a key and ClaimReward removes it.
        /// </summary>
        public Dictionary<string, PendingReward> PendingRewards { get; private set; }

        public int NumberOfSponsoredPlayers { get { return SponsoredPlayers.Count; } }

        public event EventHandler<string> OnNewSponsoredPlayer;
        public event EventHandler<Reward> OnSponsorRewardClaimed;

        /// <summary>
        /// Parameter table whose first row supplies MaxKeepLevel.
        /// </summary>
        Database.Table sponsorGiftParameters;
        int maxKeepLvlCol;

        private Database.Table keepGiftTable;
        private Database.Table vipGiftTable;
        /// <summary>
        /// These indexes are looked up on the keep table but also used on the VIP table, so both
        /// sheets need the same column order.
        /// </summary>
        private int levelCol;
        private int typeCol;
        private int qtyCol;

        public SponsorComponent()
        {
            // Tables and column indexes are resolved once per component; the lists start empty so
            // every later member can use them without null checks.
            var database = Database.GetDatabase("Design/Siege_Data.xls");
            keepGiftTable = database.Tables["KeepSponsorGifts"];
            vipGiftTable = database.Tables["VIPSponsorGifts"];
            levelCol = keepGiftTable.GetFieldIndex("Level");
            typeCol = keepGiftTable.GetFieldIndex("Type");
            qtyCol = keepGiftTable.GetFieldIndex("Qty");

            sponsorGiftParameters = database.Tables["SponsorGiftParameters"];
            maxKeepLvlCol = sponsorGiftParameters.GetFieldIndex("MaxKeepLvl");

            SponsoredPlayers = new List<string>();
            PendingRewards = new Dictionary<string, PendingReward>();
        }

        /// <summary>
        /// Spreadsheet numbers are stored as double and truncated, so a cell holding 10.0 gives 10.
        /// The value is read again on every access.
        /// </summary>
        int MaxKeepLevel { get { return (int)((double)sponsorGiftParameters.Columns[maxKeepLvlCol][0]); } }

        public override void OnStart()
        {
            // Each stored reward gets ParseInfos with this scene before NativeGetPendingRewardList
            // reads its Infos.
            if (PendingRewards != null)
            {
                foreach (var rwd in PendingRewards)
                {
                    rwd.Value.Reward.ParseInfos(Scene);
                }
            }

            // Only the first active keep is hooked; with no keep or no VIP component, that source
            // sends no gifts.
            if (Scene.Synchronization.IsServer)
            {
                var keepComp = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
                if (keepComp != null)
                {
                    keepComp.GetComponent<BuildingUpgradeComponent>().UpgradeConfirmed += Keep_UpgradeConfirmed;
                }

                var vipComp = Scene.GetPlayer().GetComponent<VIPComponent>();
                if (vipComp != null)
                {
                    vipComp.VIPLevelChanged += VIP_OnLevelChanged;
                }
            }

            // The string names are the functions the HUD calls. NativeGetSponsorStatus maps to
            // NativeGetSpecialStatus, and NativeClaimRewardByIndex takes a string id rather than a
            // numeric index.
            if (Scene.Synchronization.IsClient)
            {
                var hudComp = Scene.GetGameplay().GetComponent<HUDComponent>();
                if (hudComp != null)
                {
                    hudComp.OverrideNativeFunction("NativeSetSponsorCode", new Action<string>(NativeSetSponsorCode), true, false);
                    hudComp.OverrideNativeFunction("NativeGetMySponsor", new Func<string>(NativeGetMySponsor), true, false);
                    hudComp.OverrideNativeFunction("NativeGetMySponsorCode", new Func<string>(NativeGetMySponsorCode), true, false);
                    hudComp.OverrideNativeFunction("NativeGetSponsorStatus", new Func<string, int>(NativeGetSpecialStatus), true, false);
                    hudComp.OverrideNativeFunction("NativeCanSetSponsorCode", new Func<bool>(NativeCanSetSponsorCode), true, false);
                    hudComp.OverrideNativeFunction("NativeClaimRewardByIndex", new Action<string>(NativeClaimReward), true, false);
                    hudComp.OverrideNativeFunction("NativeGetPendingRewardList", new Func<object>(NativeGetPendingRewardList), true, false);
                    hudComp.OverrideNativeFunction("NativeGetPotentialRewardList", new Func<object>(NativeGetPotentialRewardList), true, false);

                    hudComp.OverrideNativeFunction("NativeGetMaxSponsorRewardGemAmount", new Func<int>(NativeGetMaxSponsorRewardGemAmount), true, false);

                    // Opening the sponsor menu is what triggers fetching or re-sending the
                    // player's own code.
                    hudComp.AddEventListener("SPONSOR_MENU_OPEN", new Action<System.Collections.Generic.Dictionary<string, object>>(OnSponsorMenuOpen));
                }
            }
        }

        /// <summary>
        /// Must unhook exactly what OnStart hooked, using the same lookups, so handlers do not
        /// outlive the component.
        /// </summary>
        public override void OnStop()
        {
            if (Scene.Synchronization.IsServer)
            {
                var keepComp = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
                if (keepComp != null)
                {
                    keepComp.GetComponent<BuildingUpgradeComponent>().UpgradeConfirmed -= Keep_UpgradeConfirmed;
                }

                var vipComp = Scene.GetPlayer().GetComponent<VIPComponent>();
                if (vipComp != null)
                {
                    vipComp.VIPLevelChanged -= VIP_OnLevelChanged;
                }
            }

            if (Scene.Synchronization.IsClient)
            {
                var hudComp = Scene.GetGameplay().GetComponent<HUDComponent>();
                if (hudComp != null)
                {
                    hudComp.RemoveNativeFunctionOverride("NativeSetSponsorCode");
                    hudComp.RemoveNativeFunctionOverride("NativeGetMySponsor");
                    hudComp.RemoveNativeFunctionOverride("NativeGetMySponsorCode");
                    hudComp.RemoveNativeFunctionOverride("NativeGetSponsorStatus");
                    hudComp.RemoveNativeFunctionOverride("NativeCanSetSponsorCode");
                    hudComp.RemoveNativeFunctionOverride("NativeClaimRewardByIndex");
                    hudComp.RemoveNativeFunctionOverride("NativeGetPendingRewardList");
                    hudComp.RemoveNativeFunctionOverride("NativeGetPotentialRewardList");

                    hudComp.RemoveNativeFunctionOverride("NativeGetMaxSponsorRewardGemAmount");

                    hudComp.RemoveEventListener(new Action<System.Collections.Generic.Dictionary<string, object>>(OnSponsorMenuOpen));
                }
            }
        }

        #region Public Functions
        /// <summary>
        /// A key that is already present is silently ignored, so the first reward stored under an
        /// id wins.
        /// </summary>
        public void AddPendingReward(string key, PendingReward pendingReward)
        {
            if (!PendingRewards.ContainsKey(key))
            {
                PendingRewards.Add(key, pendingReward);
            }
        }

        /// <summary>
        /// The event fires after the add, so handlers see the new entry and the updated
        /// NumberOfSponsoredPlayers.
        /// </summary>
        public void AddSponsoredPlayer(string sponsoredPlayerName)
        {
            SponsoredPlayers.Add(sponsoredPlayerName);

            if (OnNewSponsoredPlayer != null)
                OnNewSponsoredPlayer(this, sponsoredPlayerName);
        }

        public void NativeSetSponsorCode(string sponsor)
        {
            SetSponsorCodeRPC(sponsor);
        }

        public string NativeGetMySponsor()
        {
            return Sponsor;
        }

        /// <summary>
        /// Removes every "fed_id:" occurrence from the credential, so "fed_id:abc" yields "abc".
        /// CheatSetSelfAsSponsor also stores this value as Sponsor.
        /// </summary>
        public string NativeGetMySponsorCode()
        {
            return Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential.Replace("fed_id:", "");
        }

        /// <summary>
        /// Entries are ordered by the raw Reward.Qty ascending, while the amount shown is
        /// GetRealQuantityToReward. The player and playerVip values fetched in the loop are not
        /// used.
        /// </summary>
        public object NativeGetPendingRewardList()
        {
            var lst = new List<object>();
            foreach (var gift in PendingRewards.OrderBy(x => x.Value.Reward.Qty))
            {
                var reward = gift.Value.Reward;

                var player = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
                var playerVip = Scene.GetPlayer().GetComponent<VIPComponent>();
                // By default the type shown is the reward's name. The category checks below
                // replace it with the labels the HUD expects.
                string type = reward.Name;
                int qty = reward.GetRealQuantityToReward(Scene);
                // Random card pools map to a fixed label. A named card is looked up, with Ultimate
                // taking priority over Enhanced, so an enhanced ultimate shows as "UltimateCard".
                if (reward.Infos.Category == RewardInfos.RewardCategory.Card)
                {
                    var cardInfos = (CardRewardInfos)reward.Infos.Infos;
                    switch (cardInfos.type)
                    {
                        case CardRewardInfos.RandomType.R_All:
                        case CardRewardInfos.RandomType.R_Common:
                        case CardRewardInfos.RandomType.R_Rare:
                        case CardRewardInfos.RandomType.R_Offense:
                        case CardRewardInfos.RandomType.R_Support:
                            type = "Card";
                            break;
                        case CardRewardInfos.RandomType.R_Legendary:
                            type = "UltimateCard";
                            break;
                        case CardRewardInfos.RandomType.R_Enhanced:
                            type = "EnhancedCard";
                            break;
                        default: 
                            var cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
                            var cardInfo = cardManager.GetCardInfos(cardInfos.name);
                            if (cardInfo.CardSpellInfos.CardCategory == CardManagerComponent.CardCategory.Ultimate)
                                type = "UltimateCard";
                            else if (cardInfo.CardSpellInfos.IsEnhanced)
                                type = "EnhancedCard";
                            else type = "Card";
                            break;
                    }
                }
                else if (reward.Infos.Category == RewardInfos.RewardCategory.GateArchers)
                {
                    type = RewardInfos.RewardCategory.GateArchers.ToString();
                }
                else if ((reward.Infos.Category == RewardInfos.RewardCategory.Booster ||
                    reward.Infos.Category == RewardInfos.RewardCategory.InstantBuildCost ||
                    reward.Infos.Category == RewardInfos.RewardCategory.SkipCost))
                {
                    var booster = (BoosterRewardInfos)reward.Infos.Infos;
                    if (reward.Infos.Category == RewardInfos.RewardCategory.Booster)
                    {
                        type = "timerBonus";
                    }
                    else if (reward.Infos.Category == RewardInfos.RewardCategory.InstantBuildCost)
                    {
                        type = "instantBonus";
                    }
                    else
                    {
                        type = "gemBonus";
                    }
                }
                else if(reward.Infos.Category == RewardInfos.RewardCategory.CapacityPercentage)
                {
                    // For capacity percentage rewards the label is the resource type name instead
                    // of the reward name.
                    var cap = (ResourceRewardInfos)reward.Infos.Infos;
                    type = cap.type.ToString();
                    qty = reward.GetRealQuantityToReward(Scene);
                }
                // Each entry's id is the dictionary key; the HUD hands it back to
                // NativeClaimRewardByIndex. The description is always empty.
                lst.Add(new
                {
                    id = gift.Key,
                    sponsor = gift.Value.PlayerName,
                    reason = gift.Value.Reason.ToString(),
                    level = gift.Value.LevelReached,
                    type = type,
                    amount = qty,
                    description = ""
                });
            }
            return lst;
        }

        /// <summary>
        /// Skips the level 0 row, which is the gift granted on entering a sponsor code, and sorts
        /// by level. Rows at levels 0, 3 and 2 give entries for levels 2 then 3.
        /// </summary>
        private void PreparePotentialRewardList(List<object> lst, Database.Table table)
        {
            var potentialGift = table.Rows.Where(x => (int)((double)x[levelCol]) != 0).OrderBy(x => (double)x[levelCol]);
            foreach (var gift in potentialGift)
            {
                lst.Add(new { level = (int)((double)gift[levelCol]), value = (int)((double)gift[qtyCol]), type = (string)gift[typeCol]});
            }
        }

        /// <summary>
        /// When the code is unknown, the HUD receives ON_SELF_SPONSOR_CODE_SET later from
        /// SetSelfSponsorCodeCmd; otherwise the event is dispatched at once.
        /// </summary>
        private void OnSponsorMenuOpen(Dictionary<string, object> data)
        {
            if (string.IsNullOrEmpty(SelfSponsorCode))
            {
                GetSelfSponsorCodeRPC();
            }
            else
            {
                var hudComp = Scene.GetGameplay().GetComponent<HUDComponent>();
                if (hudComp != null)
                {
                    hudComp.DispatchEvent("ON_SELF_SPONSOR_CODE_SET", new { sponsorCode = SelfSponsorCode });
                }
            }
        }

        /// <summary>
        /// Returns at most the first four keep gifts and only the lowest-level VIP gift. The VIP
        /// table therefore needs at least one row with a nonzero level for vipGifts[0] to exist.
        /// </summary>
        public object NativeGetPotentialRewardList()
        {
            var toplevelGifts = new List<object>();
            var vipGifts = new List<object>();

            PreparePotentialRewardList(toplevelGifts, keepGiftTable);
            PreparePotentialRewardList(vipGifts, vipGiftTable);
            return new { potentialToplevelGifts = toplevelGifts.Take(4).ToList(), potentialVipGifts = vipGifts[0] };
        }

        /// <summary>
        /// A null or empty id is dropped here and never reaches the ClaimReward RPC.
        /// </summary>
        public void NativeClaimReward(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                ClaimReward(id);
            }
        }

        /// <summary>
        /// Returns 1 when the credential is this player's sponsor, 2 when it is a sponsored player,
        /// and 0 otherwise. The sponsor check runs first, so a name in both places gives 1.
        /// </summary>
        public int NativeGetSpecialStatus(string credential)
        {
            if (!string.IsNullOrEmpty(Sponsor) && Sponsor == credential)
            {
                return 1;
            }
            else if (SponsoredPlayers.Any(x => x == credential))
            {
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// True only with no sponsor and a keep below MaxKeepLevel. With a maximum of 10, level 9
        /// allows it and level 10 does not. A missing keep or upgrade component gives false.
        /// </summary>
        public bool NativeCanSetSponsorCode()
        {
            if (string.IsNullOrEmpty(Sponsor))
            {
                var keepComp = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
                if (keepComp != null)
                {
                    var upgradeComp = keepComp.GetComponent<UpgradeComponent>();
                    if (upgradeComp != null)
                    {
                        return upgradeComp.Level < MaxKeepLevel;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Considers only "Gem" rows above level 0. Enumerable.Max throws on an empty sequence, so
        /// each table needs at least one such row.
        /// </summary>
        private int MaxGemTable(Ixtarex.Engine.Database.Table table)
        {
            return table.Rows.Where(row => (int)((double)row[levelCol]) != 0 && row[typeCol] as string == "Gem").Max(row => (int)((double)row[qtyCol]));
        }
        
        public int NativeGetMaxSponsorRewardGemAmount()
        {
            return Math.Max(MaxGemTable(keepGiftTable), MaxGemTable(vipGiftTable));
        }

        #region Cheat Commands

        /// <summary>
        /// In each cheat, the body runs only when CheatCommand returns true.
        /// </summary>
        [RPC]
        public bool CheatResetSponsor()
        {
            if (!this.CheatCommand("CheatResetSponsor"))
                return false;

            // An empty sponsor stops GiftForLevel and lets NativeCanSetSponsorCode return true
            // again, subject to the keep level.
            Sponsor = "";
            return true;
        }

        [RPC]
        public bool CheatSetSelfAsSponsor()
        {
            if (!this.CheatCommand("CheatSetSelfAsSponsor"))
                return false;
            Sponsor = NativeGetMySponsorCode();
            return true;
        }

        [RPC]
        public bool CheatSendFakeGift()
        {
            if (!this.CheatCommand("CheatSendFakeGift"))
                return false;
            if (Scene.IsServer())
            {
                // Old level 1 and new level 2 make the loop run once, sending only the level 2 VIP
                // gift, and only if a sponsor is set.
                GiftForLevel(PendingReward.Reasons.VIPLevel, vipGiftTable, 1, 2);
            }
            return true;
        }

        #endregion

        #endregion

        #region RPCs
        // Can claim reward only if one is in the dictionary
        [RPC]
        bool ClaimReward(string id)
        {
            // Checked before Command, so an unknown id returns false without any command being
            // issued.
            if (!PendingRewards.ContainsKey(id))
                return false;

            if (!this.Command("ClaimReward", id))
                return false;

            // The event reads PendingRewards[id] before Remove runs. Swapping these steps would
            // make that lookup fail for the removed key.
            PendingRewards[id].Reward.Claim(Scene, GameObject);

            if (!Scene.Synchronization.IsServer && OnSponsorRewardClaimed != null)
            {
                OnSponsorRewardClaimed(this, PendingRewards[id].Reward);
            }

            PendingRewards.Remove(id);

            return true;
        }

        [RPC]
        bool SetSponsorCodeRPC(string sponsor)
        {
            if (!this.RPC("SetSponsorCodeRPC", sponsor))
                return false;

            // Need a check anyway if player already has a sponsor or if he's already in request to set one.
            if (string.IsNullOrEmpty(Sponsor) && !isRequestPending)
            {
                // The flag is set before sending and cleared only by SetSponsorCodeCmd, which
                // blocks a second request while one is in flight. The response handler is
                // subscribed per request and unsubscribes itself.
                isRequestPending = true;
                GamePortalRequest request = new GamePortalRequest("GSSetSponsor");
                request.AddArgument("sponsor", sponsor);
                Scene.GamePortal.RequestCompleted += SetSponsorCodeResponse;
                Scene.GamePortal.SendRequest(request);
            }
            
            return true;
        }


        [RPC]
        bool GetSelfSponsorCodeRPC()
        {
            if(!this.RPC("GetSelfSponsorCodeRPC"))
                return false;

            // Asks the portal only while the code is still unknown. The answer arrives through
            // GetSelfSponsorCodeResponse.
            if(string.IsNullOrEmpty(SelfSponsorCode))            
            {
                GamePortalRequest request = new GamePortalRequest("GSGetSelfSponsorCode");
                Scene.GamePortal.RequestCompleted += GetSelfSponsorCodeResponse;
                Scene.GamePortal.SendRequest(request);
            }

            return true;
        }


        /// <summary>
        /// Grants the keep table's level 0 row as a Sponsor loot chest. Nothing happens if that row
        /// or the player's LootChestsComponent is missing.
        /// </summary>
        void InitialSponsorGift()
        {
            var row = keepGiftTable.GetRowByFieldValue("Level", 0);
            if (row != null)
            {
                string type = (string)row[typeCol];
                int qty = (int)((double)row[qtyCol]);

                LootChestsComponent loot = Scene.GetPlayer().GetComponent<LootChestsComponent>();
                if (loot != null)
                {
                    var rewardList = new List<Reward>();
                    rewardList.AddRange(Reward.CreateRewards(qty, type, "", Reward.FromType.Loot, Scene, null));
                    loot.AddLootChestWithRewardList(rewardList, null, LootChestsComponent.LootChestType.Sponsor, true, true);
                }
            }
        }

        [RPC]
        bool SetSponsorCodeCmd(ServerData sponsorData)
        {
            if (!this.ServerCommand("SetSponsorCodeCmd", sponsorData))
                return false;

            string sponsor = sponsorData.Data as string;

            var hudComp = Scene.GetGameplay().GetComponent<HUDComponent>();
            // A non-empty sponsor means the portal accepted the code. An empty one, sent by
            // SetSponsorCodeResponse on failure, reports an error to the HUD.
            if (!string.IsNullOrEmpty(sponsor))
            {
                Sponsor = sponsor;

                InitialSponsorGift();

                if (hudComp != null)
                {
                    hudComp.DispatchEvent("ON_SPONSOR_CODE_SET", new { error = false });
                    // Acceptance is tracked only when a HUD component exists, because this lookup
                    // sits inside the HUD check.
                    GameTrackingManagerComponent gameTracker = Scene.GetPlayer().GetComponent<GameTrackingManagerComponent>();
                    if (gameTracker != null)
                    {
                        gameTracker.TrackAcceptInvitations();
                    }
                }
            }
            else
            {
                if (hudComp != null)
                {
                    hudComp.DispatchEvent("ON_SPONSOR_CODE_SET", new { error = true });
                }
            }
            // Cleared on both success and failure so the player can submit another code.
            isRequestPending = false;
            return true;
        }

        [RPC]
        bool SetSelfSponsorCodeCmd(ServerData sponsorData)
        {
            if (!this.ServerCommand("SetSelfSponsorCodeCmd", sponsorData))
                return false;

            // An empty alias leaves SelfSponsorCode unchanged and dispatches nothing, so the HUD
            // gets no code.
            string mySponsor = sponsorData.Data as string;

            if (!string.IsNullOrEmpty(mySponsor))
            {
                SelfSponsorCode = mySponsor;

                var hudComp = Scene.GetGameplay().GetComponent<HUDComponent>();
                if (hudComp != null)
                {
                    hudComp.DispatchEvent("ON_SELF_SPONSOR_CODE_SET", new { sponsorCode = SelfSponsorCode });
                }
            }
            return true;
        }

        #endregion

        #region Game Portal requests
        /// <summary>
        /// Guards SetSponsorCodeRPC against overlapping GSSetSponsor requests until
        /// SetSponsorCodeCmd answers.
        /// </summary>
        private bool isRequestPending = false;

        void SetSponsorCodeResponse(GamePortalRequest request)
        {
            // The handler sees every completed portal request, so it filters by name and
            // unsubscribes only after its own request arrives.
            if (request.Request == "GSSetSponsor")
            {
                string sponsor = "";
                if (request.ResponseCode == 0)
                {
                    var data = request.ResponseJson["response"]["data"];
                    if(data.Has("sponsor"))
                    {
                        sponsor = data["sponsor"].AsString();
                    }
                }

                // Runs even when the response code is non-zero or the response has no sponsor
                // field; the empty string makes SetSponsorCodeCmd report the failure to the HUD
                // and clear isRequestPending.
                this.ServerCommand("SetSponsorCodeCmd", sponsor);

                Scene.GamePortal.RequestCompleted -= SetSponsorCodeResponse;
            }
        }

        void GetSelfSponsorCodeResponse(GamePortalRequest request)
        {
            if (request.Request == "GSGetSelfSponsorCode")
            {
                if (request.ResponseCode == 0)
                {
                    // The data field holds a JSON string that is parsed a second time to read
                    // "alias". On a nonzero response code nothing is forwarded, but the handler
                    // still unsubscribes.
                    var jsonData = JsonValue.FromJSONString(request.ResponseJson["response"]["data"].AsString());
                    string mySponsor = jsonData["alias"].AsString();
                    this.ServerCommand("SetSelfSponsorCodeCmd", mySponsor);
                }

                Scene.GamePortal.RequestCompleted -= GetSelfSponsorCodeResponse;
            }
        }


        /// <summary>
        /// Sends one portal request for each level above oldLevel up to newLevel. VIP levels 2 to 5
        /// give requests for levels 3, 4 and 5. Levels with no row, an empty type or a quantity of
        /// zero or less are skipped.
        /// </summary>
        void GiftForLevel(PendingReward.Reasons reason, Database.Table giftTable, int oldLevel, int newLevel)
        {
            if (!string.IsNullOrEmpty(Sponsor))
            {
                for (int i = oldLevel + 1; i <= newLevel; ++i)
                {
                    var row = giftTable.GetRowByFieldValue("Level", i);
                    if (row != null && row.Length > 0)
                    {
                        string type = (string)row[typeCol];
                        int qty = (int)((double)row[qtyCol]);

                        if (!string.IsNullOrEmpty(type) && qty > 0)
                        {
                            GamePortalRequest request = new GamePortalRequest("GSSendSponsorshipGift");
                            request.AddArgument("sponsor", Sponsor);
                            request.AddArgument("gift_reason", reason.ToString());
                            // The player name is read from this component's own game object,
                            // unlike the Scene.GetPlayer lookups elsewhere.
                            request.AddArgument("gift_player", GetComponent<PlayerProfileComponent>().PlayerName);
                            request.AddArgument("gift_level", i.ToString());
                            request.AddArgument("gift_name", type);
                            request.AddArgument("gift_value", qty.ToString());
                            // The message is sent as a localization key rather than as text.
                            request.AddArgument("gift_msg", "menu.SponsorGiftMsg");
                            Scene.GamePortal.SendRequest(request);
                        }
                    }
                }
            }
        }

        #endregion

        #region Callbacks
        void Keep_UpgradeConfirmed(object sender, BuildingUpgradeComponent.UpgradeConfirmedEventArgs e)
        {
            // Treats the upgrade as a single step from Level - 1 to Level, so only the gift row
            // for the current keep level is sent.
            var comp = (UpgradeComponent)sender;
            GiftForLevel(PendingReward.Reasons.KeepLevel, keepGiftTable, comp.Level - 1, comp.Level);
        }

        void VIP_OnLevelChanged(object sender, VIPComponent.VIPLevelUpEventArgs args)
        {
            // Passes the old and new VIP levels straight through, so a jump of several levels
            // sends each skipped level's gift.
            GiftForLevel(PendingReward.Reasons.VIPLevel, vipGiftTable, args.OldValue, args.NewValue);
        }
        #endregion
    }
}
