/*
 * Sends clan requests to the game portal and builds the troop-request data shown on the HUD. Each
 * RPC method first passes through this.Command, this.RPC or this.CheatCommand and stops when that
 * returns false. On the server it then builds a GamePortalRequest, subscribes
 * GamePortal_RequestCompleted to the portal's RequestCompleted event and sends the request. The
 * completion handler skips a request it has already handled, picks a handler by request name, and
 * that handler removes one subscription and reads the response. Clan creation runs in two steps:
 * the cost is checked before sending, and payment happens only after the portal confirms the new
 * clan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JsonFx.Json;
using Ixtarex.Engine;
using Ixtarex.Util;
using Game.Components.Utils;
using System.Globalization;

namespace Game
{
    partial class ClanComponent : PropertyTableComponent
    {
        /// <summary>
        /// Builds the dictionary for the "GUILD_TROOP_REQUEST_DATA_READY" HUD event: donator level
        /// and progress, boat capacity, request cooldown, members' open requests and one selectable
        /// entry per unit type. Does nothing without a HUD, and sends null data when there is no
        /// guild.
        /// </summary>
        public void TroopRequestReady()
        {
            // Marks the donation notification as shown on every call, even when there is no HUD to
            // show it.
            SetTroopDonationNotificationShown(true);

            if (hud != null)
            {
                if (MyGuild != null)
                {
                    var iconBase = "";
                    var data = new Dictionary<string, object>();
                    var playerProfile = PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<PlayerProfileComponent>();
                    var troopsTypeComponent = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<TroopsTypeComponent>();
                    // BoatComponent is null when no active GuildBoatComponent exists, so every use
                    // below checks it first.
                    var BoatComponent = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();

                    data["troopDonationLevel"] = Ixtarex.Engine.LocalizationManager.FormatString("menu.GuildDonateLevelTitle", DonatorLevel);

                    var DonatorXPCount = DonatorXP.Count;
                    var nextDonatorXPCount = NextDonatorLevelXP;
                    // Capacity comes from the boat's TrainingGroundComponent; without a boat it is
                    // 0, so in the size checks below only unit types with UnitSize 0 or less pass.
                    var maxUnitSize = BoatComponent != null ? BoatComponent.GetComponent<TrainingGroundComponent>().MaximumSize : 0;
                    
                    // Stays empty when the player has no open request; otherwise it holds the
                    // requested unit code name, or AnyTroopRequestId when the requested type
                    // matches no known unit.
                    var typeOnBoat = "";

                    data["troopDonationLevelProgress"] = Ixtarex.Engine.LocalizationManager.FormatString("menu.RessourceTooltipDonatorXP", DonatorXPCount, nextDonatorXPCount);
                    data["troopDonationLevelDescription"] = "menu.GuildDonateLevelTxt";
                    data["warshipFoodCapacity"] = Ixtarex.Engine.LocalizationManager.FormatString("menu.GuildFoodCapacityTxt", maxUnitSize);
                    // The wait timer's TimeSpan is turned into float seconds and then into engine
                    // Time so that DateTimeUtil can format it.
                    data["donationCooldownTime"] = Ixtarex.Engine.LocalizationManager.FormatString("menu.TroopRequestTimeTxt", DateTimeUtil.FormatTime(Ixtarex.Engine.Time.FromSeconds(Convert.ToSingle(GetTroopsRequestWaitTimer().TotalSeconds, CultureInfo.InvariantCulture)), true));

                    var donationList = new List<object>();

                    var memberList = GetMemberList();

                    var playerCredential = playerProfile.Credential;
                    // Keeps only the text after the "fed_id:" prefix, so "fed_id:abc" becomes
                    // "abc"; any other credential becomes "", which matches only a member whose
                    // AccountId is empty.
                    playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "";

                    // The player's own member entry, looked up whether or not it has an open
                    // request.
                    var ourRequest = memberList != null ? memberList.FirstOrDefault(m => m.AccountId == playerCredential) : null;
                    if (memberList != null)
                    {
                        // Only members with an open troop request go into the donation list.
                        foreach (var member in memberList.Where(m => m.RequestTroops != null))
                        {
                            // The requested type is matched to a SoldierInfo by UnitCodeName; when
                            // nothing matches, the entry uses the random-request label and the
                            // empty iconBase.
                            var troopsInfo = troopsTypeComponent.SoldierInfos.FirstOrDefault(t => member.RequestTroops.Type == t.UnitCodeName);
                            donationList.Add(new
                            {
                                id = member.AccountId,
                                username = member.Name,
                                troopRequested = troopsInfo != null ? Ixtarex.Engine.LocalizationManager.FormatString("menu.GuildRequestTroopType", Ixtarex.Engine.LocalizationManager.FormatString(troopsInfo.NameLabelPlural)) : Ixtarex.Engine.LocalizationManager.ResolveStringId("menu.GuildRequestRadom"),
                                troopIconOn = troopsInfo != null ? troopsInfo.UnitIconOn : iconBase
                            });
                        }

                        // currentRequestedTroop is set only when the player's own entry was found;
                        // -1 means the requested type matched no unit, and that case is treated as
                        // an any-troop request.
                        if (ourRequest != null)
                        {
                            var troopsInfo = troopsTypeComponent.SoldierInfos.FirstOrDefault(t => ourRequest.RequestTroops.Type == t.UnitCodeName);
                            if (troopsInfo != null)
                            {
                                data["currentRequestedTroop"] = troopsInfo.Id;
                                typeOnBoat = ourRequest.RequestTroops.Type;
                            }
                            else
                            {
                                data["currentRequestedTroop"] = -1;
                                typeOnBoat = GuildBoatComponent.AnyTroopRequestId;
                            }
                        }
                    }
                    data["donationList"] = donationList;
                    // Requesting is allowed only when a boat exists and its cooldown has run down
                    // to zero or below.
                    data["canRequest"] = BoatComponent != null && BoatComponent.TroopsRequestCooldown <= TimeSpan.Zero;

                    var requestSelect = new List<object>();
                    foreach (var troopsInfo in troopsTypeComponent.SoldierInfos)
                    {
                        bool canRequest = false;
                        // With no open request, any unit type that fits in the boat's capacity can
                        // be picked.
                        if (string.IsNullOrEmpty(typeOnBoat))
                        {
                            if (troopsInfo.UnitSize <= maxUnitSize)
                                canRequest = true;
                        }
                        else
                        {
                            // With an open request, the same type stays selectable; other types
                            // need a boat that reports CanRequestTroops and a UnitSize that fits.
                            if (typeOnBoat == troopsInfo.UnitCodeName)
                                canRequest = true;
                            else if (BoatComponent != null && BoatComponent.CanRequestTroops && troopsInfo.UnitSize <= maxUnitSize)
                                canRequest = true;
                        }

                        // amount uses integer division: capacity 20 and UnitSize 3 give 6 units.
                        requestSelect.Add(new { id = troopsInfo.Id, pic = troopsInfo.UnitIconOn, amount = maxUnitSize / troopsInfo.UnitSize, canDonate = canRequest });
                    }

                    // The surprise-me entry uses id -1. Its canDonate simplifies to: no open
                    // request, or a boat that reports CanRequestTroops, or an open request that is
                    // already AnyTroopRequestId.
                    requestSelect.Add(new { id = -1, pic = "Menus/textures/SD/surprise_me.png", amount = -1, canDonate = !(!string.IsNullOrEmpty(typeOnBoat) && (BoatComponent == null || !BoatComponent.CanRequestTroops)) || typeOnBoat == GuildBoatComponent.AnyTroopRequestId });
                    data["requestList"] = requestSelect;

                    hud.DispatchEvent("GUILD_TROOP_REQUEST_DATA_READY", data);
                }
                else
                {
                    // No clan to get info for.
                    hud.DispatchEvent("GUILD_TROOP_REQUEST_DATA_READY", null);
                }
            }
        }

        /// <summary>
        /// On the server, sends GSLeaveCurrentClan, whose completion goes to OnLeaveCurrentClan. On
        /// a client, only clears the leaderboard cache. Returns true once the command gate passes.
        /// </summary>
        [RPC]
        public bool LeaveCurrentClan()
        {
            if (!this.Command("LeaveCurrentClan"))
                return false;

            if (Scene.IsServer())
            {
                var request = new GamePortalRequest("GSLeaveCurrentClan");

                // Subscribes before sending so the completion reaches the handler. Each send adds
                // one subscription, and each completion handler removes one.
                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
                Scene.GamePortal.SendRequest(request);
            }
            else
            {
                if (Scene.Social != null)
                {
                    Scene.Social.ClearLeaderboardCache();
                }
            }

            return true;
        }

        /// <summary>
        /// Rejects a null id, and on a client rejects an id whose request is still in progress. For
        /// the player's own clan, a cached MyGuild younger than MyGuildCacheInvalidationDelay
        /// seconds is served locally unless the call is forced; for example, with a delay of 30 and
        /// data fetched 10 seconds ago, no request is sent. Returns true only when a request was
        /// issued.
        /// </summary>
        [RPC]
        public bool GetGuildById(string id, bool myClan, bool forceGetGuild = false, bool checkBoatUpgrade = false, int customRequestType = 0)
        {
            if (id == null)
            {
                return false;
            }
            else if (!Scene.IsServer() && GetGuildByIdRequestsInProgress.Contains(id))
            {
                return false;
            }
            else if (myClan && (Scene.Commander.TimeStamp - lastTimeMyGuildRetrieved).TotalSeconds < MyGuildCacheInvalidationDelay && !forceGetGuild && MyGuild != null)
            {
                // customRequestType chooses the callback: 0 or HudRequest goes to ClanInfoReady,
                // GiftsRequest goes to GiftsRequestReady, and any other value goes to
                // TroopRequestReady. The method returns false because nothing was sent.
                if (customRequestType == 0 || customRequestType == (int)GuildRequest.HudRequest)
                {
                    ClanInfoReady(MyGuild, false, checkBoatUpgrade, true);
                }
                else if (customRequestType == (int)GuildRequest.GiftsRequest)
                {
                    GiftsRequestReady();
                }
                else
                {
                    TroopRequestReady();
                }
                return false;
            }
            else if (this.Command("GetGuildById", id, myClan, forceGetGuild, checkBoatUpgrade, customRequestType))
            {
                // The id is recorded on both sides; on a client this blocks a repeat call for the
                // same id at the check above until the id is removed from the set.
                GetGuildByIdRequestsInProgress.Add(id);
                if (Scene.IsServer())
                {
                    var request = new GamePortalRequest("GSGetClanById");
                    request.AddArgument("clanId", id);
                    // Booleans are sent as bool.ToString text, "True" or "False", and integers as
                    // their decimal strings.
                    request.AddArgument("myClan", myClan.ToString());
                    request.AddArgument("customRequest", customRequestType.ToString());
                    request.AddArgument("boatUpgradeReady", checkBoatUpgrade.ToString());
                    request.AddArgument("memberLimit", ClanMaxMemberCount.ToString());

                    Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
                    Scene.GamePortal.SendRequest(request);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Cheat-only. On the server, sends GSResetSentRequest, whose completion goes to
        /// OnResetSentRequest.
        /// </summary>
        [RPC]
        public void DeletePendingRequestsCommand()
        {
            if (!this.CheatCommand("DeletePendingRequestsCommand"))
                return;

            if (Scene.IsServer())
            {
                var request = new GamePortalRequest("GSResetSentRequest");

                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
                Scene.GamePortal.SendRequest(request);
            }
        }

        [Verb]
        public void TestCreateClan()
        {
            // Creates a test clan named after this component's Name, with fixed description,
            // requirement and emblem values.
            SendClanCreationRequestToGamePortal(Name, "This is a test clan", false, 0, 0, 1, 2, 3);
        }

        [RPC]
        public bool GetPendingRequests()
        {
            // Throttles the call: it returns false when the last retrieval happened less than
            // MyGuildCacheInvalidationDelay seconds ago.
            if ((Scene.Commander.TimeStamp - lastTimePendingRequestRetrieved).TotalSeconds < MyGuildCacheInvalidationDelay)
                return false;

            if (!this.Command("GetPendingRequests"))
                return false;

            if (Scene.IsServer())
            {
                var request = new GamePortalRequest("GSGetPendingSentRequest");

                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
                Scene.GamePortal.SendRequest(request);
            }
            // The timestamp is updated only after the command gate passes, on both client and
            // server.
            lastTimePendingRequestRetrieved = Scene.Commander.TimeStamp;
            return true;
        }

        [RPC]
        public bool SendClanCreationRequestToGamePortal(string clanName, string clanDescription, bool ownerApproved, int minimumKeepLevel, int minimumMedalCount, int emblemColor, int emblemPattern, int emblemIcon)
        {
            // Requires the boat perk and enough currency, counting gems, to pay the creation cost;
            // no payment is made here.
            if (!HasPerk(GuildPerk.PerkBoat) || !CanPayClanCreationCost())
                return false;

            if (!this.Command("SendClanCreationRequestToGamePortal", clanName, clanDescription, ownerApproved, minimumKeepLevel, minimumMedalCount, emblemColor, emblemPattern, emblemIcon))
                return false;

            if (Scene.IsServer())
            {
                // Saves the profile before sending. The cost is paid only later, when
                // OnCreateClanOrJoinClan sees a successful GSCreateClan and calls
                // ClanCreationServerOKForPayment.
                Scene.GetGlobalComponent<ProfileComponent>().SaveProfile(false);
                GamePortalRequest request = new GamePortalRequest("GSCreateClan");

                request.AddArgument("name", clanName);
                request.AddArgument("description", clanDescription);
                // owner_approved is added only when true; when false, the argument is left out
                // rather than sent as "false".
                if (ownerApproved)
                {
                    request.AddArgument("owner_approved", "true");
                }
                request.AddArgument("minimumKeepLevel", minimumKeepLevel.ToString());
                request.AddArgument("minimumMedalCount", minimumMedalCount.ToString());
                request.AddArgument("emblemColor", emblemColor.ToString());
                request.AddArgument("emblemPattern", emblemPattern.ToString());
                request.AddArgument("emblemIcon", emblemIcon.ToString());
                request.AddArgument("MemberLimit", ClanMaxMemberCount.ToString());

                //Subscribe to this particular request
                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;

                //Send actual request to portal server
                Scene.GamePortal.SendRequest(request);
            }

            return true;
        }

        /// <summary>
        /// After the RPC gate, reports the edit result to the HUD as GUILD_EDIT_RESULT.
        /// </summary>
        [RPC]
        bool NotifyClientEditClanComplete(bool result)
        {
            if (!this.RPC("NotifyClientEditClanComplete", result))
                return false;

            if (hud != null)
            {
                hud.DispatchEvent("GUILD_EDIT_RESULT", new { result = result });
            }

            return true;
        }

        [RPC]
        bool NotifyClientStartRaidComplete(bool success)
        {
            // After the RPC gate, a success shows the raid and, if a tracking manager exists,
            // tracks the join using the active raid's event id and revision; a failure only hides
            // the loading indicator.
            if (!this.RPC("NotifyClientStartRaidComplete", success))
                return false;

            if (hud != null)
            {
                if (success)
                {
                    hud.DispatchEvent("CRYSTAL_RAID_READY");
                    var gameTrackingManager = PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<GameTrackingManagerComponent>();
                    if (gameTrackingManager != null)
                    {
                        gameTrackingManager.TrackRaidJoined(ClanRaidManager.ActiveRaid.EventId, ClanRaidManager.ActiveRaid.Revision, false);
                    }
                }
                else
                {
                    hud.DispatchEvent("HIDE_LOADING_PENDING");
                }
            }

            return true;
        }

        [RPC]
        public bool EditClan(string clanDescription, bool ownerApproved, int minimumKeepLevel, int minimumMedalCount, int emblemColor, int emblemPattern, int emblemIcon, string pinnedChatMessage)
        {
            // Sends the same fields as creation plus the pinned chat message, this clan's Id and
            // myClan "True". Its completion is handled together with GSGetClanById. On a client,
            // only clears the leaderboard cache.
            if (!this.Command("EditClan", clanDescription, ownerApproved, minimumKeepLevel, minimumMedalCount, emblemColor, emblemPattern, emblemIcon, pinnedChatMessage))
                return false;

            if (Scene.IsServer())
            {
                GamePortalRequest request = new GamePortalRequest("GSEditClan");

                request.AddArgument("description", clanDescription);
                if (ownerApproved)
                {
                    request.AddArgument("owner_approved", "true");
                }
                request.AddArgument("minimumKeepLevel", minimumKeepLevel.ToString());
                request.AddArgument("minimumMedalCount", minimumMedalCount.ToString());
                request.AddArgument("emblemColor", emblemColor.ToString());
                request.AddArgument("emblemPattern", emblemPattern.ToString());
                request.AddArgument("emblemIcon", emblemIcon.ToString());
                request.AddArgument("pinnedChatMessage", pinnedChatMessage);
                request.AddArgument("clanId", Id);
                request.AddArgument("myClan", "True");

                //Subscribe to this particular request
                Scene.GamePortal.RequestCompleted += this.GamePortal_RequestCompleted;

                //Send actual request to portal server
                Scene.GamePortal.SendRequest(request);
            }
            else
            {
                if (Scene.Social != null)
                {
                    Scene.Social.ClearLeaderboardCache();
                }
            }

            return true;
        }

        [RPC]
        private bool ClanCreationServerOKForPayment()
        {
            // Runs once the portal has confirmed a new clan; after the RPC gate it charges the
            // creation cost.
            if (!this.RPC("ClanCreationServerOKForPayment"))
                return false;

            // Player created a clan, now withdraw the resource/currency from his inventory.
            this.PayClanCreationCost();

            return true;
        }

        [RPC]
        private bool PayClanCreationCost()
        {
            if (!this.Command("PayClanCreationCost"))
                return false;

            var currencyManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();
            var resources = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<ResourcesComponent>();
            var gemConverter = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<GemConverterComponent>();

            // The resource type is parsed case-insensitively from the first cost entry's Currency;
            // Enum.Parse throws when the name matches no ResourceType.
            var currencyType = (ResourcesComponent.ResourceType)Enum.Parse(typeof(ResourcesComponent.ResourceType), ClanCreationCost[0].Currency, true);
            int gemsToConsume = 0;

            List<CurrencyAmount> currencies;
            int[] resValues;
            // resValues holds the required amount for each resource type, indexed by the numeric
            // value of the type.
            currencyManager.ExtractResourceCurrency(ClanCreationCost, out currencies, out resValues);

            // The full amount of the cost's resource type that is required, reported in the event
            // below.
            int missingResource = resValues[currencyType.ToInt()];
            int requestedResource = 0;

            // When the whole cost is held, it is removed directly and the full amount counts as
            // taken from stock.
            if (currencyManager.HasCurrency(ClanCreationCost))
            {
                currencyManager.RemoveCurrency(ClanCreationCost);
                requestedResource = missingResource;
            }
            else
            {
                // The array has four slots and the loop runs over resValues.Length, so resValues
                // must have no more than four entries.
                var missingResources = new int[4];

                for (int resType = 0; resType < resValues.Length; ++resType)
                {
                    var resourceType = (ResourcesComponent.ResourceType)resType;
                    // Shortfall per type, never negative; resValues is then reduced to what is
                    // held. For example, needing 1000 while holding 700 gives a shortfall of 300
                    // and leaves 700 to take.
                    missingResources[resType] = GameMath.Max(resValues[resType] - resources.GetResource(resourceType).Count, 0);
                    resValues[resType] -= missingResources[resType];
                }

                // The combined shortfall is priced in gems, and requestedResource becomes the part
                // of the main resource that is taken from stock.
                gemsToConsume = gemConverter.ConvertResourceToGem(missingResources);
                requestedResource = resValues[currencyType.ToInt()];

                if (PlayerProfile.Gems >= gemsToConsume)
                {
                    PlayerProfile.RemoveGems(gemsToConsume);
                    resources.RemoveResources(resValues);
                }
                else
                {
                    // With too few gems, the no-gems event reports the gem shortfall and nothing
                    // is removed.
                    PlayerProfile.DispatchEventNoGems(gemsToConsume - PlayerProfile.Gems);
                    return false;
                }
            }

            // Resets the donation notification flag after a successful payment.
            SetTroopDonationNotificationShown(false);

            // Event arguments: resource type, full required amount, amount taken from stock, and
            // gems spent (0 when paid in full).
            if (OnClanCurrencySpent != null)
                OnClanCurrencySpent(this, new ClanCurrencySpentArgs(currencyType, missingResource, requestedResource, gemsToConsume));

            return true;
        }

        /// <summary>
        /// Repeats PayClanCreationCost's shortfall calculation without changing any balance, and
        /// asks the currency manager whether the player holds the needed "Gem" amount.
        /// </summary>
        private bool CanPayClanCreationCost()
        {
            var currencyManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();
            var resources = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<ResourcesComponent>();
            var gemConverter = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<GemConverterComponent>();

            if (currencyManager.HasCurrency(ClanCreationCost))
            {
                return true;
            }
            else
            {
                List<CurrencyAmount> currencies = null;
                int[] resValues;
                currencyManager.ExtractResourceCurrency(ClanCreationCost, out currencies, out resValues);

                var missingResources = new int[4];

                for (int resType = 0; resType < resValues.Length; ++resType)
                {
                    var resourceType = (ResourcesComponent.ResourceType)resType;
                    missingResources[resType] = GameMath.Max(resValues[resType] - resources.GetResource(resourceType).Count, 0);
                    resValues[resType] -= missingResources[resType];
                }

                var gemsToConsume = gemConverter.ConvertResourceToGem(missingResources);

                if (currencyManager.HasCurrency(new List<CurrencyAmount> { new CurrencyAmount { Currency = "Gem", Amount = gemsToConsume } }))
                {
                    return true;
                }

               return false;
            }
        }

        /// <summary>
        /// Routes a completed portal request by name to its handler. A name that matches no branch
        /// only updates lastCompletedRequest and leaves the subscription in place.
        /// </summary>
        private void GamePortal_RequestCompleted(GamePortalRequest request)
        {
            // The handler is subscribed once per request in flight, so one completion calls it
            // once per subscription with the same request; only the first call handles it.
            if (request == lastCompletedRequest)
                return;
            // Compared by reference, so only a repeat delivery of the same request object is
            // skipped.
            lastCompletedRequest = request;

            if (request.Request == "GSCreateClan" || request.Request == "GSJoinClan")
            {
                OnCreateClanOrJoinClan(request);
            }
            else if (request.Request == "GSSearchClans" || request.Request == "GSSearchClanByName")
            {
                OnSearchClansOrSearchClanByName(request);
            }
            else if (request.Request == "GSGetClanById" || request.Request == "GSEditClan")
            {
                OnGetClanByIdOrEditClan(request);
            }
            else if (request.Request == "GSAcceptClanRequest")
            {
                OnAcceptClanRequest(request);
            }
            else if (request.Request == "GSReceiveTroops")
            {
                OnReceiveTroops(request);
            }
            else if (request.Request == "GSLeaveCurrentClan")
            {
                OnLeaveCurrentClan(request);
            }
            else if (request.Request == "GSGetPendingSentRequest")
            {
                OnGetPendingSentRequest(request);
            }
            else if (request.Request == "GSResetSentRequest")
            {
                OnResetSentRequest(request);
            }
            else if (request.Request == "GSClaimGuildGift")
            {
                OnClaimGuildGift(request);
            }
            else if (request.Request == "GSStartRaid")
            {
                OnStartRaid(request);
            }
            else if (request.Request == "DBG_RaidClear" || request.Request == "DBG_RaidUnlockCities" || request.Request == "DBG_RaidDestroyCities" || request.Request == "DBG_RaidClearStartRaidTimer")
            {
                OnRaidInfoUpdate(request);
            }
            else if (request.Request == "DBG_GuildDestroyZombies")
            {
                OnGuildInfoUpdate(request);
            }
        }

        /// <summary>
        /// Removes one subscription and, on response code 0, passes the response JSON text to
        /// clients through GuildInfoUpdate.
        /// </summary>
        private void OnGuildInfoUpdate(GamePortalRequest request)
        {
            Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;
            if (request.ResponseCode == 0)
            {
                GuildInfoUpdate(request.ResponseJson["response"].ToString());
            }
        }

        /// <summary>
        /// Removes one subscription and, on response code 0, passes the response JSON text to
        /// clients through RaidInfoUpdate.
        /// </summary>
        private void OnRaidInfoUpdate(GamePortalRequest request)
        {
            Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;
            if (request.ResponseCode == 0)
            {
                RaidInfoUpdate(request.ResponseJson["response"].ToString());
            }
        }

        [RPC]
        public bool RaidInfoUpdate(string response)
        {
            // After the RPC gate, a client parses the text and applies data.RaidData only when
            // both the RaidDataComponent and that key exist; the server does nothing more.
            if (!this.RPC("RaidInfoUpdate", response))
                return false;

            if (!Scene.IsServer())
            {
                var responseJson = JsonValue.FromJSONString(response);
                var data = responseJson["data"];
                var raidData = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<RaidDataComponent>();
                if (raidData != null && data.Has("RaidData"))
                {
                    raidData.SetData(data["RaidData"]);
                }
            }

            return true;
        }

        [RPC]
        public bool GuildInfoUpdate(string response)
        {
            // After the RPC gate, a client refreshes its current guild; the server does nothing
            // more.
            if (!this.RPC("GuildInfoUpdate", response))
                return false;

            if (!Scene.IsServer())
            {
                TryRefreshCurrentGuild();
            }

            return true;
        }

        private void OnCreateClanOrJoinClan(GamePortalRequest request)
        {
            // Removes the subscription made when this request was sent.
            Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;

            var clanJson = "";
            // On response code 0, the data holds either "clan", meaning the player is now a
            // member, or "request", meaning a join request is waiting for approval.
            if (request.ResponseCode == 0)
            {
                var data = request.ResponseJson["response"]["data"];
                if (data.Has("clan"))
                {
                    clanJson = request.ResponseJson["response"]["data"]["clan"].ToString();

                    Dictionary<string, object> clanData = null;
                    if (!string.IsNullOrEmpty(clanJson))
                    {
                        clanData = JsonReader.Deserialize(clanJson) as Dictionary<string, object>;
                    }

                    if (clanData != null)
                    {
                        // The new Clan becomes MyGuild, and its Id, Name and Emblem are copied
                        // onto this component.
                        MyGuild = new Clan(this, clanData, null, false);
                        Id = MyGuild.Id;
                        Name = MyGuild.Name;
                        Emblem = MyGuild.Emblem;

                        // If a raid is active, its RaidCannotAttackUntil is set to the current
                        // timestamp.
                        if (ClanRaidManager.HasActiveRaid)
                            ClanRaidManager.ActiveRaid.RaidCannotAttackUntil = Scene.Commander.TimeStamp;

                        var playerCredential = PlayerProfileSceneExtentions.GetPlayer(Scene).GetComponent<PlayerProfileComponent>().Credential;
                        if (!string.IsNullOrEmpty(playerCredential))
                        {
                            // Same "fed_id:" prefix rule as in TroopRequestReady; the player's
                            // Rank and Rings are read from the matching member entry.
                            playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "";
                            var ourMember = MyGuild.Members.FirstOrDefault(m => m.AccountId == playerCredential);
                            Rank = ourMember.Rank.ToInt();
                            Rings = ourMember.RingsCount;
                        }
                        else
                        {
                            // Without a credential, Rank and Rings are both set to 0.
                            Rings = Rank = 0;
                        }
                    }

                    // Joining as a member clears any pending join request and saves the profile.
                    PendingRequest = null;
                    Scene.GetGlobalComponent<ProfileComponent>().SaveProfile(false);
                }
                else if (data.Has("request"))
                {
                    var requestJson = data["request"].ToString();
                    PendingRequestReady(requestJson);
                }

                // For a creation, payment and tracking run whenever the response code is 0,
                // whether or not the data held "clan".
                if (request.Request == "GSCreateClan")
                {
                    PendingRequest = null;
                    ClanCreationServerOKForPayment();

                    var tracking = Scene.GetGlobalComponent<GameServerTrackingComponent>();
                    if (tracking != null)
                    {
                        tracking.OnClanAction(new ClanActionArgs(MyGuild, ClanActionArgs.ClanActionType.Create, "", "", null));
                    }
                }

                if (request.Request == "GSJoinClan")
                {
                    var tracking = Scene.GetGlobalComponent<GameServerTrackingComponent>();
                    if (tracking != null)
                    {
                        tracking.OnClanAction(new ClanActionArgs(MyGuild, ClanActionArgs.ClanActionType.Join, "", "", null));
                    }
                }
            }
            else
            {
                // On a non-zero response code, the response header goes to HandleClanException and
                // clanJson stays empty.
                HandleClanException(request.ResponseJson["header"].ToString());
            }

            // Always runs: success means response code 0, and clanJson is empty unless a clan was
            // returned.
            JoinClanCompleted(request.ResponseCode == 0, clanJson, request.Request == "GSCreateClan");
        }

        private void OnSearchClansOrSearchClanByName(GamePortalRequest request)
        {
            // Removes one subscription; the last flag tells the callback whether the search was by
            // name.
            Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;

            var clansJson = request.ResponseJson["response"]["data"].ToString();
            if (request.ResponseCode != 0)
            {
                // On failure, the callback gets false and "[]", an empty JSON list, instead of the
                // response data.
                SearchClansFinished(request.ResponseCode == 0, "[]", request.Request == "GSSearchClanByName");
            }
            else
            {
                SearchClansFinished(request.ResponseCode == 0, clansJson, request.Request == "GSSearchClanByName");
            }
        }
    }
}
