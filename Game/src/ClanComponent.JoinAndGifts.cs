/*
 * Serves the guild screens: the action menu for another player, joining and leaving, the gift
 * list, map pieces and guild data. Results go back to the HUD as events. The Native methods read
 * cached guild state (MyGuild, LastShownClan, recommendationClans, clanByName) and then either
 * dispatch HUD events at once or start a fetch such as GetGuildById with a GuildRequest flag. Each
 * [RPC] method first calls Command or CheatCommand and returns false if that call returns false.
 * On the server, those methods build a GamePortalRequest, attach GamePortal_RequestCompleted to
 * RequestCompleted and send the request. Confirmation popups register a hud listener, kept in
 * popupListener, and then dispatch SHOW_CONFIRM_SINGLEBUTTON with a tag equal to the listener's
 * event name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;
using JsonReader = JsonFx.Json.JsonReader;
using Game.Components;
using Game.Components.Utils;

namespace Game
{
    partial class ClanComponent : PropertyTableComponent
    {
        /// <summary>
        /// Builds the action menu for another player as pairs of localized label and action id,
        /// using the ids that NativePlayerStatesClicked handles. "id_visit" is added in every case.
        /// Every other entry needs a loaded MyGuild with both players among its members. Example: a
        /// viewer whose rank value exceeds an Officer target's gets visit, duel, promote to leader
        /// and demote, plus kick only when the viewer is Leader.
        /// </summary>
        public List<object> NativeGetPlayerStates(string credential)
        {
            List<object> states = new List<object>();
            string label = LocalizationManager.ResolveStringId("menu.LeaderboardsMenuVisitPlayerButton");
            states.Add(new Pair<string, string>(label, "id_visit"));

            if(MyGuild != null)
            {
                // Member AccountId values are compared with the id that follows the "fed_id:"
                // prefix, so the prefix is removed first. A credential without the prefix is used
                // as given.
                if(credential.StartsWith("fed_id:"))
                    credential = credential.Substring("fed_id:".Length);
                string myCredential = this.GameObject.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().Credential;
                // The player's own credential is stripped the same way. One without the prefix
                // becomes an empty string, and that empty string is what gets matched against
                // AccountId.
                if(myCredential.StartsWith("fed_id:"))
                    myCredential = myCredential.Substring("fed_id:".Length);
                else
                    myCredential = "";
                // Each lookup gives null for an account that is not in MyGuild.Members. The duel
                // and rank actions below need both lookups to succeed.
                ClanMember rankingMe = MyGuild.Members.FirstOrDefault(c => c.AccountId == myCredential);
                ClanMember rankingOfferior = MyGuild.Members.FirstOrDefault(c => c.AccountId == credential) as ClanMember;
                
                if (rankingMe != null && rankingOfferior != null)
                {
                    label = LocalizationManager.ResolveStringId("menu.FriendDuelButton");
                    states.Add(new Pair<string, string>(label, "id_friendDuel"));
                    
                    // Rank actions appear only when the viewer's rank has a strictly greater
                    // underlying enum value than the target's. Equal ranks get no rank actions.
                    if ((int)rankingMe.Rank > (int)rankingOfferior.Rank)
                    {
                        string labelPromoteCo = LocalizationManager.ResolveStringId("menu.GuildPomoteCoLeaderButton");
                        string labelPromoteLeader = LocalizationManager.ResolveStringId("menu.GuildPomoteLeaderButton");
                        string labelDemote = LocalizationManager.ResolveStringId("menu.GuildDemoteMemberButton");
                        string labelKick = LocalizationManager.ResolveStringId("menu.GuildKickOutButton");

                        // Ranks other than Member and Officer add nothing beyond visit and duel.
                        switch (rankingOfferior.Rank)
                        {
                            case GuildMemberRank.Member:
                                states.Add(new Pair<string, string>(labelPromoteCo, "id_promoteCoLeader"));
                                states.Add(new Pair<string, string>(labelKick, "id_kick"));
                                break;
                            case GuildMemberRank.Officer:
                                states.Add(new Pair<string, string>(labelPromoteLeader, "id_promoteLeader"));
                                states.Add(new Pair<string, string>(labelDemote, "id_demote"));
                                // Kicking an Officer is offered only to a Leader, while kicking a
                                // Member needs only the higher rank value checked above.
                                if (rankingMe.Rank == GuildMemberRank.Leader)
                                {
                                    states.Add(new Pair<string, string>(labelKick, "id_kick"));
                                }
                                break;
                        }
                    }
                }
            }

            return states;
        }

        /// <summary>
        /// Runs the action picked from NativeGetPlayerStates' list for the given player. An action
        /// id that matches no case does nothing.
        /// </summary>
        public void NativePlayerStatesClicked(string credential, string actionId)
        {
            // The prefix is removed once here. Visit and duel add it back before calling the
            // profile, while the member lookups below use the bare id.
            credential = credential.StartsWith("fed_id:") ? credential.Substring("fed_id:".Length) : credential;

            PlayerProfileComponent profile;
            switch (actionId)
            {
                case "id_visit":
                    profile = this.GameObject.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
                    profile.NativeVisitPlayer("fed_id:" + credential);
                    break;
                case "id_friendDuel":
                    profile = this.GameObject.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();
                    profile.AttackPvPOpponent("fed_id:" + credential, true, true);
                    break;
                case "id_promoteCoLeader":
                    if (hud != null)
                    {
                        // Registers a handler for this popup's event; assigning popupListener
                        // replaces whatever registration it held before. The handler serializes
                        // the reply dictionary to JSON and reads "status". On a non-empty status
                        // it shows the loading indicator and reloads the own guild through
                        // GetGuildById.
                        popupListener = hud.AddEventListener("PROMOTE_TO_GENERAL", (Dictionary<string, object> info) =>
                        {
                           JsonReader reader = new JsonReader(JsonFx.Json.JsonWriter.Serialize(info));
                           string status = reader.GetStringValue( "status");
                           if (status != "")
                           {
                               hud.DispatchEvent("SHOW_LOADING_PENDING", new Pair<string, bool>("", true));
                               GetGuildById(Id, true, true);
                           }
                        });
                        // The target's name fills the popup text. The lookup uses the bare id
                        // produced at the top of the method.
                        ClanMember rankingOfferior = MyGuild.Members.FirstOrDefault(c => c.AccountId == credential) as ClanMember;
                        // The tag passed here is the same string as the event name the handler
                        // above listens for.
                        hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", new { tag = "PROMOTE_TO_GENERAL", description = LocalizationManager.FormatString("menu.PromoteGeneralTxt", rankingOfferior.Name), title = LocalizationManager.ResolveStringId("menu.PromoteMemberTitle"), buttonText = LocalizationManager.ResolveStringId("menu.PromoteToMemberButton") });
                    }
                    break;
                case "id_promoteLeader":
                    if (hud != null)
                    {
                        // Same flow as the co-leader case, but with its own event name and
                        // promotion text key.
                        popupListener = hud.AddEventListener("PROMOTE_TO_MASTER", (Dictionary<string, object> info) =>
                        {
                            JsonReader reader = new JsonReader(JsonFx.Json.JsonWriter.Serialize(info));
                            string status = reader.GetStringValue( "status");
                            if (status != "")
                            {
                                hud.DispatchEvent("SHOW_LOADING_PENDING", new Pair<string, bool>("", true));
                                GetGuildById(Id, true, true);
                            }
                        });
                        ClanMember rankingOfferior = MyGuild.Members.FirstOrDefault(c => c.AccountId == credential) as ClanMember;
                        hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", new { tag = "PROMOTE_TO_MASTER", description = LocalizationManager.FormatString("menu.PromoteMemberTxt", rankingOfferior.Name), title = LocalizationManager.ResolveStringId("menu.PromoteMemberTitle"), buttonText = LocalizationManager.ResolveStringId("menu.PromoteToMemberButton") });
                    }
                    break;
                case "id_demote":
                    // Demote follows the same listener-plus-popup pattern, with its own tag and
                    // texts.
                    popupListener = hud.AddEventListener("DEMOTE_MEMBER", (Dictionary<string, object> info) =>
                    {
                       JsonReader reader = new JsonReader(JsonFx.Json.JsonWriter.Serialize(info));
                       string status = reader.GetStringValue( "status");
                       if (status != "")
                       {
                           hud.DispatchEvent("SHOW_LOADING_PENDING", new Pair<string, bool>("", true));
                           GetGuildById(Id, true, true);
                       }
                    });
                    ClanMember rankingOfferiorDemote = MyGuild.Members.FirstOrDefault(c => c.AccountId == credential) as ClanMember;
                    hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", new { tag = "DEMOTE_MEMBER", description = LocalizationManager.FormatString("menu.DemotedToMemberDescription", rankingOfferiorDemote.Name), title = LocalizationManager.ResolveStringId("menu.DemotedToMemberTitle"), buttonText = LocalizationManager.ResolveStringId("menu.DemotedToMemberButton") });
                    break;
                case "id_kick":
                    // Kick uses the same pattern again, with the exile texts and the kick button
                    // label.
                    popupListener = hud.AddEventListener("KICK_MEMBER", (Dictionary<string, object> info) =>
                    {
                       JsonReader reader = new JsonReader(JsonFx.Json.JsonWriter.Serialize(info));
                       string status = reader.GetStringValue( "status");
                       if (status != "")
                       {
                           hud.DispatchEvent("SHOW_LOADING_PENDING", new Pair<string, bool>("", true));
                           GetGuildById(Id, true, true);
                       }
                    });
                    ClanMember rankingOfferiorKick = MyGuild.Members.FirstOrDefault(c => c.AccountId == credential) as ClanMember;
                    hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", new { tag = "KICK_MEMBER", description = LocalizationManager.FormatString("menu.ExileMemberDescription", rankingOfferiorKick.Name), title = LocalizationManager.ResolveStringId("menu.ExileMemberTitle"), buttonText = LocalizationManager.ResolveStringId("menu.GuildKickOutButton") });
                    break;
            }
        }

        /// <summary>
        /// Attempts to join guild id, applying checks in this order: boat, pending request, medal
        /// count, then owner approval. A failed pending or medal check shows an error and sends
        /// GUILD_JOIN_RESULT false. A failed boat check only hides the loading indicator.
        /// </summary>
        public void NativeJoinGuild(string id, int medalRequirement)
        {
            if (CheckHasBoat())
            {
                // An existing pending join request blocks any new one. The message differs when
                // the pending request is for this same guild, that is, when its ConnectorId equals
                // id.
                if (PendingRequest != null)
                {
                    if (hud != null)
                    {
                        hud.DispatchEvent("GUILD_JOIN_RESULT", new MultiReturn<bool>(false));
                        if(id == PendingRequest.ConnectorId)
                            hud.DispatchEvent("SHOW_ERROR_MESSAGE", new MultiReturn<string>(LocalizationManager.ResolveStringId("menu.GuildRequestPendingTxt")));
                        else
                            hud.DispatchEvent("SHOW_ERROR_MESSAGE", new MultiReturn<string>(LocalizationManager.ResolveStringId("menu.GuildPending")));

                    }
                }
                else
                {
                    int medal = GameObject.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().NumMedals;
                    // Example: with 40 medals and a requirement of 50 the join is refused; with
                    // exactly 50 it goes on.
                    if (medal < medalRequirement)
                    {
                        if (hud != null)
                        {
                            hud.DispatchEvent("SHOW_ERROR_MESSAGE", new MultiReturn<string>(LocalizationManager.ResolveStringId("menu.GuildMedalTxt")));
                            hud.DispatchEvent("GUILD_JOIN_RESULT", new MultiReturn<bool>(false));
                        }
                    }
                    else
                    {
                        // When the last shown guild requires owner approval, a confirmation popup
                        // comes first and JoinClan runs only from its handler on a non-empty
                        // status. Otherwise JoinClan runs at once.
                        if (LastShownClan != null && LastShownClan.Membership == GuildMembership.owner_approved)
                        {
                            if (hud != null)
                            {
                                // The loading indicator is hidden so the confirmation popup is the
                                // visible state.
                                hud.DispatchEvent("HIDE_LOADING_PENDING", null);
                            }
                            popupListener = hud.AddEventListener("CONFIRM_JOIN_GUILD", (Dictionary<string, object> info) =>
                            {
                                JsonReader reader = new JsonReader(JsonFx.Json.JsonWriter.Serialize(info));
                                string status = reader.GetStringValue( "status");
                                if (status != "")
                                {
                                    JoinClan(id);
                                }
                            });
                            hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", new { tag = "CONFIRM_JOIN_GUILD", description = LocalizationManager.FormatString("menu.GuildRequestPopTxt", LocalizationManager.SelectFont(LastShownClan.Name)), title = LocalizationManager.ResolveStringId("menu.GuildRequestTitle"), buttonText = LocalizationManager.ResolveStringId("menu.GuildRequestPopButton") });
                        }
                        else
                        {
                            JoinClan(id);
                        }
                    }
                }
            }
            else
            {
                // Without a boat, this method only hides the loading indicator.
                if (hud != null)
                {
                    hud.DispatchEvent("HIDE_LOADING_PENDING", null);
                }
            }
        }
        
        
	    
	    /// <summary>
	    /// Builds the gift list reply from GetGuildGifts and sends it as GUILD_GIFT_LIST_READY. It
	    /// first calls SetTroopDonationNotificationShown with its default true, which clears
	    /// ShowDonateTroopsNotif on the guild boat when that RPC proceeds. Everything after that
	    /// runs only when hud is set.
	    /// </summary>
	    void GiftsRequestReady()
        {
            SetTroopDonationNotificationShown();
            if (hud != null)
            {
                hud.DispatchEvent("HIDE_LOADING_PENDING", null);
                if (MyGuild != null)
                {
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    List<object> resultGiftList = new List<object>();
                    IEnumerable<ClanGift> gifts = GetGuildGifts();
                    if (gifts != null)
                    {
                        foreach (var gift in gifts)
                        {
                            // A sender who has since left the guild gives null; the gift is still
                            // listed, with no level, name or rank.
                            ClanMember sender = MyGuild.Members.FirstOrDefault(a => a.AccountId == gift.From);
                            // Remaining lifetime is gift.Expires minus the commander's current
                            // timestamp. Example: a gift expiring 5400 seconds after that
                            // timestamp gives 5400 seconds, which FormatTime renders. A gift
                            // already past expiry gives a negative span.
                            TimeSpan expiresIn = gift.Expires - GameObject.Scene.Commander.TimeStamp;
                            string expires = DateTimeUtil.FormatTime(Ixtarex.Engine.Time.FromSeconds(Convert.ToSingle(expiresIn.TotalSeconds, System.Globalization.CultureInfo.InvariantCulture)), true);

                            // The HUD receives a display key rather than the raw item for cards
                            // and bonuses. Categories not matched below keep gift.Reward.Item and
                            // the stored quantity.
                            RewardInfos infos = Game.Reward.GetInfos(this.GameObject.Scene, gift.Reward.Item, gift.Reward.Qty, null);
                            string itemName = gift.Reward.Item;
                            int rewardQty = gift.Reward.Qty;
                            switch (infos.Category)
                            {
                                case RewardInfos.RewardCategory.Card:
                                    CardRewardInfos cardinfos = (CardRewardInfos)infos.Infos;
                                    // Random card types map directly to a key. A named card,
                                    // handled by the default branch, is looked up in the card
                                    // manager and classed as "UltimateCard", "EnhancedCard" or
                                    // "Card", in that order of precedence.
                                    switch(cardinfos.type)
                                    {
                                        case CardRewardInfos.RandomType.R_All:
                                        case CardRewardInfos.RandomType.R_Common:
                                        case CardRewardInfos.RandomType.R_Rare:
                                        case CardRewardInfos.RandomType.R_Offense:
                                        case CardRewardInfos.RandomType.R_Support:
                                            itemName = "Card";
                                            break;
                                        case CardRewardInfos.RandomType.R_Legendary:
                                            itemName = "UltimateCard";
                                            break;
                                        case CardRewardInfos.RandomType.R_Enhanced:
                                            itemName = "EnhancedCard";
                                            break;
                                        default:
                                            CardManagerComponent cardmgr = this.GameObject.Scene.GetGameplay().GetComponent<CardManagerComponent>();
                                            CardManagerComponent.CardInfos cardInfos = cardmgr.GetCardInfos(cardinfos.name);
                                            if (cardInfos.CardSpellInfos.CardCategory == CardManagerComponent.CardCategory.Ultimate)
                                                itemName = "UltimateCard";
                                            else if (cardInfos.CardSpellInfos.IsEnhanced)
                                                itemName = "EnhancedCard";
                                            else
                                                itemName = "Card";
                                            break;
                                    }
                                    break;
                                // For gate archers, the enum name itself is the key.
                                case RewardInfos.RewardCategory.GateArchers:
                                    {
                                        itemName = infos.Category.ToString();
                                    }
                                    break;
                                case RewardInfos.RewardCategory.Booster:
                                case RewardInfos.RewardCategory.InstantBuildCost:
                                case RewardInfos.RewardCategory.SkipCost:
                                    {
                                        // The three cost categories map to "timerBonus",
                                        // "instantBonus" and "gemBonus" respectively.
                                        BoosterRewardInfos bourysetinfos = (BoosterRewardInfos)infos.Infos;
                                        if (infos.Category == RewardInfos.RewardCategory.Booster)
                                        {
                                            itemName = "timerBonus";
                                        }
                                        else if (infos.Category == RewardInfos.RewardCategory.InstantBuildCost)
                                        {
                                            itemName = "instantBonus";
                                        }
                                        else {
                                            itemName = "gemBonus";
                                        }
                                    }
                                    break;
                                case RewardInfos.RewardCategory.CapacityPercentage:
                                    {
                                        // For capacity percentage rewards, the item is the
                                        // resource type name. The quantity is replaced by the
                                        // amount GetRealQuantityToReward computes from the stored
                                        // value and the scene.
                                        ResourceRewardInfos res = (ResourceRewardInfos)infos.Infos;
                                        itemName = res.type.ToString();
                                        rewardQty = infos.GetRealQuantityToReward(gift.Reward.Qty, this.GameObject.Scene, null);
                                    }
                                    break;

                            }
                            resultGiftList.Add(new { id = gift.Id, item = itemName, qty = rewardQty, level = sender != null ? sender.PlayerLevel : 0, name = sender != null ? sender.Name : string.Empty, rank = GetLocalizedRank(sender != null ? sender.Rank : GuildMemberRank.Not_Member), expires = expires });
                        }
                    }
                    // Exactly one of "giftList" and "giftMessage" is set in the reply.
                    if (resultGiftList.Count > 0)
                    {
                        dict["giftList"] = resultGiftList;
                    }
                    else
                    {
                        // Message id for when gift list is empty
                        dict["giftMessage"] = "menu.CargoShipDescEmpty";
                    }
                    hud.DispatchEvent("GUILD_GIFT_LIST_READY", dict);
                }
                else
                {
                    // Without a loaded guild, the reply holds only the no-guild message key.
                    hud.DispatchEvent("GUILD_GIFT_LIST_READY", new { giftMessage = "menu.CargoShipDescNoGuild" });
                }
            }
        }

	    
	    /// <summary>
	    /// Shows the loading indicator first. With a guild, it fetches the own guild flagged as a
	    /// gifts request. Without one, it builds the reply at once through GiftsRequestReady, which
	    /// hides the indicator again.
	    /// </summary>
	    void NativeGetGuildGiftData()
        {
            if (hud != null)
            {
                hud.DispatchEvent("SHOW_LOADING_PENDING", new MultiReturn<string>("menu.LoadingState"));
            }
            if (HasGuild())
            {
		        GetGuildById(Id, true, false, false, GuildRequest.GiftsRequest.ToInt());
            }
            else
            {
                GiftsRequestReady();
            }
        }


        /// <summary>
        /// Shows the loading indicator and passes the gift id to the ClaimGuildGift RPC. Nothing in
        /// this method hides the indicator again.
        /// </summary>
        void NativeClaimGuildGift(string giftId)
        {
            if (hud != null)
            {
                hud.DispatchEvent("SHOW_LOADING_PENDING", new MultiReturn<string>("menu.LoadingState"));
            }
            ClaimGuildGift(giftId);
        }
        
	    
        

        /// <summary>
        /// Returns 0 when Id is empty. With a loaded guild it returns that guild's count. Otherwise
        /// it returns the profile's LastKnownMapPieces plus MapPiecesWonDuringBattle (for example
        /// 12 + 3 = 15), or 0 when there is no profile.
        /// </summary>
        public int GetMapPieces()
        {
            if(string.IsNullOrEmpty(Id)) return 0;

		    if (MyGuild != null) {
		        return MyGuild.MapPieces;
		    }

		    GameObject player = GameObject.Scene.GetPlayer(false);
		    if (PlayerProfile != null) {
		        return PlayerProfile.LastKnownMapPieces + PlayerProfile.MapPiecesWonDuringBattle;
		    }
		    return 0;
        }
	    
        /// <summary>
        /// Passes the clan JSON to the loaded guild; does nothing when MyGuild is null.
        /// </summary>
        public void UpdateMapPieces(JsonValue clan)
        {
            if(MyGuild != null) MyGuild.UpdateMapPieces(clan, Scene);
	    }
	    
	    
	    [RPC]
	    public bool CheatGiveMapPieces(int mapPieces) {
	        if (!ComponentExtentionsCheat.CheatCommand(this, "CheatGiveMapPieces", new object[] { mapPieces })) {
	            return false;
	        }
	        if (GameObject.Scene.IsServer())
	        {
	            // Adauga MapPieces in DB
	            AddWonItemsToClan(0, mapPieces);
	        }
	        
            if (MyGuild != null) {
                MyGuild.AddMapPieces(mapPieces);
	        }
	        return true;
	    }
	    
	    
	    [RPC]
	    public bool CheatDestroyZombies() {
	        if (!ComponentExtentionsCheat.CheatCommand(this, "CheatDestroyZombies"))
	        {
	            return false;
	        }
	        if (GameObject.Scene.IsServer())
	        {
	            GamePortalRequest request = new GamePortalRequest("DBG_GuildDestroyZombies");
	            request.AddArgument("clanId", Id);
	            GameObject.Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
	            GameObject.Scene.GamePortal.SendRequest(request);
	        }
	        return true;
	    }
        
	    
        [RPC]
        public bool ClaimGuildGift(string giftId)
        {
            // The request goes to the backend only on the server. The handler is added on every
            // send, and GamePortal_RequestCompleted handles each completion once.
            if (!Ixtarex.Engine.ComponentExtentions.Command(this, "ClaimGuildGift", new object[] { giftId } ))
	        {
                return false;
            }
            if (GameObject.Scene.IsServer())
            {
                // The server sends GSClaimGuildGift with the gift id as its only argument.
                GamePortalRequest request = new GamePortalRequest("GSClaimGuildGift");
                request.AddArgument("giftId", giftId);
                GameObject.Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
                GameObject.Scene.GamePortal.SendRequest(request);
            }
            return true;
        }
	    
        
        [RPC]
	    public bool JoinClan(string id) {
            if (!HasPerk(GuildPerk.PerkBoat))
                return false;

		    if (!Ixtarex.Engine.ComponentExtentions.Command(this, "JoinClan", new object[] { id })) {
			    return false;
		    }
		    if (Scene.IsServer()) {
                // An empty Id means the player has no clan. In that case the profile is saved
                // first and then GSJoinClan is sent with the target id. A player already in a clan
                // gets HandleClanException with a small JSON naming the request, and no join
                // request is sent.
                if (string.IsNullOrEmpty(Id))
                {
                    Scene.GetGlobalComponent<ProfileComponent>().SaveProfile(false, false);
                    GamePortalRequest request = new GamePortalRequest("GSJoinClan");
                    request.AddArgument("clanId", id);
                    GameObject.Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
                    GameObject.Scene.GamePortal.SendRequest(request);
                }
                else {
                    HandleClanException("{\"request\": \"JoinClan\"}");
                }
		    } else if (Scene.Social != null) {
			    // On a side that is not the server and has Social, the leaderboard cache is
			    // cleared after the command.
			    Scene.Social.ClearLeaderboardCache();
		    }
		    return true;
	    }
        
	    
	    
	    
        /// <summary>
        /// Leaves the guild taken from MyGuild or, if none is loaded, from LastShownClan. With
        /// neither, nothing happens.
        /// </summary>
        public void NativeLeaveGuild()
        {
            // The own credential is stripped of "fed_id:". A credential without that prefix
            // becomes empty and is then compared as the account id.
            string myCredential = this.GameObject.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().Credential;
            if(myCredential.StartsWith("fed_id:"))
                myCredential = myCredential.Substring("fed_id:".Length);
            else
                myCredential = "";
            Clan currentClan = MyGuild;
            if (currentClan == null)
            {
                currentClan = LastShownClan;
            }

            if (currentClan != null)
            {
                ClanMember rankingMe = currentClan.Members.FirstOrDefault(c => c.AccountId == myCredential);
                // A leader may leave only if alone in the guild; otherwise a warning is shown.
                // A player not among its members (another guild was shown last) leaves without the warning.
                if (rankingMe != null && rankingMe.Rank == GuildMemberRank.Leader && currentClan.Members.Count > 1)
                {
                    //sory you are a leader you need to pomote co before
                    if (hud != null)
                    {
                        hud.DispatchEvent("HIDE_LOADING_PENDING", null);
                        hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", new { tag = "", description = LocalizationManager.ResolveStringId("menu.GuildLeaderWariningTxt"), title = LocalizationManager.ResolveStringId("menu.GuildPomoteLeaderButton"), buttonText = LocalizationManager.ResolveStringId("menu.GenericLabelOK") });
                    }
                }
                else
                {
                    LeaveCurrentClan();
                }
            }
        }
	    

        /// <summary>
        /// A non-empty "filter" starts a name search. Otherwise the recommended list is fetched
        /// again only when it is older than RecommendedGuildCacheInvalidationDelay seconds, and the
        /// cached recommendationClans is reused if not. Example: with a delay of 300 and a last
        /// fetch 120 seconds ago, the cached list is used.
        /// </summary>
        public void NativeGetGuildList(Dictionary<string, object> dict)
        {
            string filter = dict.ContainsKey("filter") ? dict["filter"].ToString() : "";
            if (filter != "")
            {
                SearchClanByName(filter);
            }
            else
            {
                if ((GameObject.Scene.Commander.TimeStamp - lastTimeRecommendedGuildRetrieved).TotalSeconds > RecommendedGuildCacheInvalidationDelay)
                {
                    SearchRecommendationClans();
                }
                else
                {
                    RecommendationClansReady(recommendationClans);
                }
            }
        }


        /// <summary>
        /// Looks up guild id in the recommended list first, then in the last name-search results.
        /// Its members are sent to MemberListReady; an unknown id sends nothing.
        /// </summary>
        public void NativeGetGuildMemberList(string id)
        {
            Clan myclan = recommendationClans.Find(clan => clan.Id == id);
            if (myclan == null && clanByName != null)
            {
                myclan = clanByName.Find(clan => clan.Id == id);
            }
            if (myclan != null)
            {
                MemberListReady(myclan.Members);
            }
        }

        /// <summary>
        /// Debug verb that reloads the own guild with request flag 0, but only when the player is
        /// in a guild.
        /// </summary>
        [Verb]
        public void TestGetGuildData()
        {
            if(HasGuild()) GetGuildById(Id, true, false, false, 0);
        }

        /// <summary>
        /// Reads "guildId", "isHudRequest" and "checkBoatUpgrade" from the dictionary. A missing or
        /// null key leaves its default of "", false or false. The booleans are converted with the
        /// invariant culture.
        /// </summary>
        public void NativeGetGuildData(Dictionary<string, object> id)
        {
            string guildId = "";
            if (id.ContainsKey("guildId") && id["guildId"] != null)
            {
                guildId = id.ContainsKey("guildId") ? id["guildId"].ToString() : "";
            }
            var isHudRequest = false;
            if (id.ContainsKey("isHudRequest") && id["isHudRequest"] != null)
            {
                isHudRequest = Convert.ToBoolean(id["isHudRequest"], System.Globalization.CultureInfo.InvariantCulture);
            }
            var checkBoatUpgrade = false;
            if (id.ContainsKey("checkBoatUpgrade") && id["checkBoatUpgrade"] != null)
            {
                checkBoatUpgrade = Convert.ToBoolean(id["checkBoatUpgrade"], System.Globalization.CultureInfo.InvariantCulture);
            }
            
            // The request flag is either HudRequest or 0.
            int request = isHudRequest ? GuildRequest.HudRequest.ToInt() : 0;

            if(!string.IsNullOrEmpty(guildId))
            {
		        // An explicit guild id loads that guild, with false as the second argument.
		        GetGuildById(guildId, false, false, checkBoatUpgrade, request);
            }
            else if (HasGuild())
            {
		        // For the own guild, the second argument is true only when this component's
		        // GameObject is the player object returned by GetPlayer(false).
		        GetGuildById(Id, this.GameObject.Scene.GetPlayer(false) == this.GameObject, false, checkBoatUpgrade, request);
            }
            else
            {
                // Without a guild, the reply is sent at once with a null guild. Pending requests
                // are fetched again only when they are older than MyGuildCacheInvalidationDelay
                // seconds.
                ClanInfoReady(null, isHudRequest, checkBoatUpgrade, false);
                if ((GameObject.Scene.Commander.TimeStamp - lastTimePendingRequestRetrieved).TotalSeconds > MyGuildCacheInvalidationDelay)
                {
                    GetPendingRequests(); 
                }
            }
        }

        void NativeAcceptGuildRequest(string id, string credential, bool accepted)
        {
            AcceptGuildRequest(id, credential, accepted);
        }

        /// <summary>
        /// Returns true only when the player is in a guild, that guild is loaded, and the bare
        /// account id appears in GetMemberList(). A credential without "fed_id:" becomes an empty
        /// account id.
        /// </summary>
        public bool IsFromMyGuild(string credential)
        {
            if (!HasGuild())
            {
                return false;
            }
            if (MyGuild == null)
            {
                return false;
            }
            string accountId = credential.StartsWith("fed_id:") ? credential.Substring("fed_id:".Length) : "";
            var existMe = GetMemberList().FirstOrDefault(a => a.AccountId == accountId);
            if (existMe == null)
            {
                return false;
            }
            return true;
        }

        [RPC]
	    public bool AcceptGuildRequest(string id, string credential, bool accepted)
	    {
		    if (!Ixtarex.Engine.ComponentExtentions.Command(this, "AcceptGuildRequest", new object[] { id, credential, accepted })) {
			    return false;
		    }
		    if (Scene.IsServer()) {
                GamePortalRequest request = new GamePortalRequest("GSAcceptClanRequest");
                request.AddArgument("id", id);
                request.AddArgument("userCredential", credential);
                request.AddArgument("accepted", accepted.ToString());
                GameObject.Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
                GameObject.Scene.GamePortal.SendRequest(request);
            }
		    return true;
	    }
        
	    
        /// <summary>
        /// Loads the own guild flagged as a troop donation request.
        /// </summary>
        void NativeGetTroopRequestInfo()
        {
            GetGuildById(Id, true, false, false, GuildRequest.TroopsDonationRequest.ToInt());
        }
	    
        
	    [RPC]
	    public bool SetTroopDonationNotificationShown(bool shown = true)
	    {
		    if (!Ixtarex.Engine.ComponentExtentions.Command(this, "SetTroopDonationNotificationShown", new object[] { shown })) {
			    return false;
		    }
            GuildBoatComponent guildBoat = GameObject.Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
            if (guildBoat != null)
            {
                guildBoat.ShowDonateTroopsNotif = !shown;
            }
            return true;
	    }
    }
}
