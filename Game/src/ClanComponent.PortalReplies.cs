/*
 * Turns Game Portal replies to clan requests into local clan state and passes the outcome on
 * through RPC-attributed notifiers. Each On* handler removes its GamePortal_RequestCompleted
 * subscription and reads response.data. It deserializes the Clan and Requests JSON strings,
 * rebuilds MyGuild, and copies Id, Name, Emblem, Rank and Rings from the player's own member
 * entry. It then calls a notifier such as GetClanCompleted or JoinClanCompleted with the raw JSON
 * strings; the notifier parses them again, updates state (often only off the server) and
 * dispatches HUD events. Failures pass the response header JSON to HandleClanException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JsonFx.Json;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Logs;
using GamePortalExceptions = Game.ProfileComponent.GamePortalError;

namespace Game
{
	partial class ClanComponent : PropertyTableComponent
	{
		//Merge read request handling
		void OnGetClanByIdOrEditClan(GamePortalRequest request)
		{
			// Each handler detaches the subscription made for its request; a follow-up request
			// must re-attach it before sending, as the troop request below does.
			Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;

			// response.data is read before the response code is checked, so failed replies still
			// go through all the parsing below.
			JsonValue data = request.ResponseJson["response"]["data"];

			// Only the exact text True marks the reply as the player's own clan; any other value,
			// including a lowercase true, counts as another clan.
			bool myClan = request.GetArgument("myClan") == "True";
			int requestType = 0; //no custom request

			if(request.HasArgument("customRequest"))
			{
				// customRequest carries a GuildRequest value as text, so "2" parses to 2 with the
				// invariant culture; without the argument requestType stays 0.
				requestType = Convert.ToInt32(request.GetArgument("customRequest"),System.Globalization.CultureInfo.InvariantCulture);
			}

			bool checkBoatUpgrade = false;
			if(request.HasArgument("checkBoatUpgrade"))
			{
				checkBoatUpgrade = Convert.ToBoolean(request.GetArgument("checkBoatUpgrade"),System.Globalization.CultureInfo.InvariantCulture);
			}

			// Clan and Requests are kept as raw JSON strings because these same strings are
			// forwarded to GetClanCompleted, which parses them again on its side.
			string clan = data["Clan"].ToString() ?? "";
			string requests = data.Has("Requests") ? data["Requests"].ToString() : "";

			Dictionary<string,object> clanDict = null;
			if(!string.IsNullOrEmpty(clan))
			{
				clanDict = JsonReader.Deserialize(clan) as Dictionary<string,object>;
			}

			Dictionary<string,object>[] requestsDict = null;
			if(!string.IsNullOrEmpty(requests))
			{
				// The cast yields null when Requests is not an array of objects, and the clan is
				// then built without requests.
				requestsDict = JsonReader.Deserialize(requests) as Dictionary<string,object>[];
			}

			if(clanDict != null)
			{
				// The clan's Id leaves GetGuildByIdRequestsInProgress as soon as a clan payload
				// parses, whatever the response code.
				GetGuildByIdRequestsInProgress.Remove(clanDict["Id"].ToString());
			}

			//Save clan info
			if(clanDict != null && myClan)
			{
				GameServerTrackingComponent logs = Scene.GetGlobalComponent<GameServerTrackingComponent>();

				//Detect edit clan request
				if(logs != null && request.Request == "GSEditClan" && request.ResponseCode == (int)GamePortalExceptions.Success)
				{
					// The edited clan is built separately so the log gets both the previous
					// MyGuild and the new clan before MyGuild is replaced below.
					Clan newClan = new Clan(this, clanDict);
					logs.OnClanAction(new ClanActionArgs(MyGuild,ClanActionArgs.ClanActionType.Edit,"","",newClan));
				}

				MyGuild = new Clan(this, clanDict, requestsDict, true);

				Id = MyGuild.Id;
				Name = MyGuild.Name;
				Emblem = MyGuild.Emblem;

				string playerCredential = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
				// Member AccountIds are compared without the fed_id: prefix, so a credential
				// "fed_id:123" becomes "123" and a credential without the prefix becomes an empty
				// string.
				playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "" ;
				ClanMember me = MyGuild.Members.FirstOrDefault(m => m.AccountId == playerCredential);
				// Rank and rings are taken from the player's own member entry when one matches.
				if(me != null)
				{
					Rank = me.Rank.ToInt();
					Rings = me.RingsCount;
				}

				// When the player's entry lists ReceivedTroops, a GSReceiveTroops request for this
				// clan Id follows; OnReceiveTroops clears that field on success.
				if(me != null && me.ReceivedTroops != null)
				{
					GamePortalRequest getTroopsReq = new GamePortalRequest("GSReceiveTroops");
					getTroopsReq.AddArgument("clanId",Id);

					Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
					Scene.GamePortal.SendRequest(getTroopsReq);
				}
			}

			// clanMsgs is read whenever present, independent of myClan and of the response code.
			if(data.Has("clanMsgs"))
			{
				GetClanMsgs(data["clanMsgs"].ToString());
			}

			// Set even on failure, so the first clan fetch counts as done once any reply arrives.
			FirstGetClanRequestDone = true;

			if(request.ResponseCode != (int)GamePortalExceptions.Success)
			{
				if(request.ResponseJson.Has("header"))
				{
					JsonValue jsonHeader = JsonValue.FromJSONString(request.ResponseJson["header"].ToString());
					// A kick clears the stored clan whether or not the request was for the
					// player's own clan, while a deleted-clan error clears it only when myClan is
					// set.
					if(jsonHeader.Has("exceptionLocId") && 
					  (jsonHeader["exceptionLocId"].ToString() == "gamePortalExceptions.KickedFromClanError" || 
					  (jsonHeader["exceptionLocId"].ToString() == "gamePortalExceptions.MyClanDeletedError" && myClan)))
					{
						//Delete my clan info
						MyGuild = null;
						Id = "";
						Name = "";
						Emblem = null;
						Rank = GuildMemberRank.Member.ToInt();
						Rings = 0;
						
						// The cleared membership is saved to the profile before the error is
						// handed on.
						Scene.GetGlobalComponent<ProfileComponent>().SaveProfile(false,false);
						
						HandleClanException(request.ResponseJson["header"].ToString());
					}
					// For the player's own clan a profile-version error is renamed before being
					// handled, except on HUD requests, where no HandleClanException call is made
					// at all; for other clans the header goes on unchanged.
					if(jsonHeader.Has("exceptionLocId") && 
					   jsonHeader["exceptionLocId"].ToString() == "gamePortalExceptions.ClanProfileVersionError" && 
					   requestType != ((int)GuildRequest.HudRequest) &&
					   myClan)
					{
						//Prevent displaying popup of version error of client's same clan profile 
						jsonHeader["exceptionLocId"] = new JsonValue("gamePortalExceptions.MyClanProfileVersionError");
						HandleClanException(jsonHeader.ToString());
					}
					else if(!myClan)
						HandleClanException(request.ResponseJson["header"].ToString());
				}
				else
				{
					HandleClanException("");
				}
			}

			// GetClanCompleted runs for every reply, success or not, carrying the raw strings
			// rather than the parsed dictionaries.
			GetClanCompleted(request.ResponseCode == (int)GamePortalExceptions.Success,
			                 clan,
			                 requests,
			                 myClan,
			                 requestType,
			                 request.Request == "GSEditClan",
			                 checkBoatUpgrade);

			if(request.Request == "GSEditClan")
			{
				// Edit replies report their completion here, since GetClanCompleted skips
				// ClanInfoReady when isEditClan is set.
				NotifyClientEditClanComplete(request.ResponseCode == (int)GamePortalExceptions.Success);
			}
			else if(request.Request == "GSGetClanById")
			{
			}
		}

		/// <summary>
		/// On success the clan is rebuilt from the reply, and the raw strings plus the accepted
		/// request id go to NotifyClientRequestAccepted; on failure all three stay empty.
		/// </summary>
		void OnAcceptClanRequest(GamePortalRequest request)
		{
			Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;

			string clan = "";
			string requests = "";
			string id = "";

			if(request.ResponseCode == (int)GamePortalExceptions.Success)
			{
				JsonValue data = request.ResponseJson["response"]["data"];
				
				clan = data["Clan"].ToString() ?? "";
				requests = data.Has("Requests") ? data["Requests"].ToString() : "";
				
				Dictionary<string,object> clanDict = null;
				if(!string.IsNullOrEmpty(clan))
				{
					clanDict = JsonReader.Deserialize(clan) as Dictionary<string,object>;
				}
				
				Dictionary<string,object>[] requestsDict = null;
				if(!string.IsNullOrEmpty(requests))
				{
					requestsDict = JsonReader.Deserialize(requests) as Dictionary<string,object>[];
				}

				if(clanDict != null)
				{
					MyGuild = new Clan(this, clanDict, requestsDict, true);
					
					Id = MyGuild.Id;
					Name = MyGuild.Name;
					Emblem = MyGuild.Emblem;
					
					string playerCredential = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
					playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "" ;
					ClanMember me = MyGuild.Members.FirstOrDefault(m => m.AccountId == playerCredential);
					Rank = me.Rank.ToInt();
					Rings = me.RingsCount;
				}



				id = request.GetArgument("id");
				// The id argument names the accepted request, which is then removed from MyGuild's
				// requests.
				MyGuild.RemoveRequest(id);
			}
			else
			{
				HandleClanException(request.ResponseJson["header"].ToString());
			}
			
			NotifyClientRequestAccepted(request.ResponseCode == (int)GamePortalExceptions.Success,
			                            clan,
			                            requests,
			                            id);
		}

		/// <summary>
		/// On success, clears the player's ReceivedTroops and hands any delivered troops to a guild
		/// boat; failures go to HandleClanException.
		/// </summary>
		void OnReceiveTroops(GamePortalRequest request)
		{
			Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;

			if(request.ResponseCode == (int)GamePortalExceptions.Success)
			{
				JsonValue data = request.ResponseJson["response"]["data"];
			
				string playerCredential = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
				playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "" ;

				ClanMember me = MyGuild.Members.FirstOrDefault(m => m.AccountId == playerCredential);
				if(me != null)
				{
					me.ReceivedTroops = null;
				}

				// Missing fields fall back to defaults: Type and From to null, Food and Level to
				// 0.
				string type = data.SafeGetValue<string>("Type",null);
				int amount = data.SafeGetValue<int>("Food",0);
				int level = data.SafeGetValue<int>("Level",0);
				string fromCredential = data.SafeGetValue<string>("From",null);

				ClanMember from = MyGuild.Members.FirstOrDefault(m => m.AccountId == fromCredential);

				// A missing Type means nothing was delivered; otherwise the troops go to the first
				// active guild boat, crediting the donating member by the credential sent with
				// the troops.
				if(type != null)
				{
					GuildBoatComponent boat = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
					// from.AccountId equals fromCredential whenever a member matches, so the boat
					// receives the From credential either way.
					boat.ReceiveTroops(type,amount,level,from != null ? from.AccountId : fromCredential);
				}
			}
			else
			{
				HandleClanException(request.ResponseJson["header"].ToString());
			}
		}

		void OnLeaveCurrentClan(GamePortalRequest request)
		{
			Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;
			
			if(request.ResponseCode == (int)GamePortalExceptions.Success)
			{
				// The leave is logged before MyGuild is cleared so the log entry still carries the
				// clan that was left.
				GameServerTrackingComponent logs = Scene.GetGlobalComponent<GameServerTrackingComponent>();
				if(logs != null)
				{
					logs.OnClanAction(new ClanActionArgs(MyGuild,ClanActionArgs.ClanActionType.Leave,"","",null));
				}

				Id = "";
				Name = "";
				MyGuild = null;
				Rank = GuildMemberRank.Member.ToInt();
				Rings = 0;
                
				// A running raid is stopped here as well, and the profile is then saved with the
				// cleared membership.
				ClanRaidManager.StopRaid(true);

				Scene.GetGlobalComponent<ProfileComponent>().SaveProfile(false,false);
			}
			else if(request.ResponseJson.Has("header"))
			{
				HandleClanException(request.ResponseJson["header"].ToString());
			}
			else
			{
				HandleClanException("");
			}

			// LeaveClanCompleted is called for failures too, so the HUD result event is sent for
			// them as well.
			LeaveClanCompleted(request.ResponseCode == (int)GamePortalExceptions.Success);
		}

		/// <summary>
		/// If the reply also contains a clan, the player is already a member, and that clan is
		/// installed and announced through JoinClanCompleted.
		/// </summary>
		void OnGetPendingSentRequest(GamePortalRequest request)
		{
			Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;

			JsonValue data = request.ResponseJson["response"]["data"];

			string requestJsonString = "";
			if(data.Has("request"))
			{
				requestJsonString = data["request"].ToString();
				// A null from ToString becomes an empty string, so PendingRequestReady below never
				// receives null.
				if(requestJsonString == null)
				{
					requestJsonString = "";
				}

				Dictionary<string,object> requestDict = null;
				if(!string.IsNullOrEmpty(requestJsonString))
				{
					requestDict = JsonReader.Deserialize(requestJsonString) as Dictionary<string,object>;

					if(requestDict != null)
					{
						// PendingRequest is replaced only when the request parses to an object;
						// otherwise its previous value is kept.
						PendingRequest = new ClanRequest(requestDict);
					}
				}
			}

			if(data.Has("clan"))
			{
				string clan = request.ResponseJson["response"]["data"]["clan"].ToString();
				Dictionary<string,object> clanDict = null;
				if(!string.IsNullOrEmpty(clan))
				{
					clanDict = JsonReader.Deserialize(clan) as Dictionary<string,object>;
				}
				
				if(clanDict != null)
				{
					MyGuild = new Clan(this, clanDict);
					Id = MyGuild.Id;
					Name = MyGuild.Name;
					Emblem = MyGuild.Emblem;

					string playerCredential = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
					playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "" ;
					ClanMember me = MyGuild.Members.FirstOrDefault(m => m.AccountId == playerCredential);
					Rank = me.Rank.ToInt();

					// created is false, so JoinClanCompleted takes its join branch rather than the
					// creation one.
					JoinClanCompleted(request.ResponseCode == (int)GamePortalExceptions.Success,clan,false);
				}
			}

			if(data.Has("clanMsgs"))
			{
				GetClanMsgs(data["clanMsgs"].ToString());
			}
			
			// Called in every case with the raw request JSON, which stays empty when no request
			// was found.
			PendingRequestReady(requestJsonString);
		}

		void OnResetSentRequest(GamePortalRequest request)
		{
			Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;

			// On failure nothing is cleared and no notification is sent.
			if(request.ResponseCode == (int)GamePortalExceptions.Success)
			{
				PendingRequest = null;
				NotifyClientResetSentRequest();
			}
		}

		void OnClaimGuildGift(GamePortalRequest request)
		{
			Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;

			// giftId is read before the code check so ClaimGiftRequestReady reports the id for
			// failures too.
			string id = request.GetArgument("giftId");

			if(request.ResponseCode == (int)GamePortalExceptions.Success)
			{
				OnGuildGiftClaimed(id);
			}
			else
			{
				HandleClanException(request.ResponseJson["header"].ToString());
			}

			ClaimGiftRequestReady(id,request.ResponseCode);
		}

		void OnStartRaid(GamePortalRequest request)
		{
			Scene.GamePortal.RequestCompleted -= GamePortal_RequestCompleted;

			bool success = false;

			if(request.ResponseCode == (int)GamePortalExceptions.Success)
			{
				if(!string.IsNullOrEmpty(request.ResponseString))
				{
					JsonValue data = request.ResponseJson["response"]["data"];
					// ProcessRaidDataInformation can return null, in which case success stays
					// false and no raid info is updated.
					data = ClanRaidManager.ProcessRaidDataInformation(data, true);

					if(data != null)
					{
						success = true;

						int cost = Convert.ToInt32(request.GetArgument("mapCost"), System.Globalization.CultureInfo.InvariantCulture);
						// The map cost from the request argument is added to the raid data, which
						// is serialized and parsed back into a plain dictionary for
						// UpdateRaidInfosCompleted.
						data["mapCost"] = new JsonValue(cost);

						string jsonMsg = data.ToString();

						Dictionary<string, object> parsedData = JsonReader.Deserialize(jsonMsg) as Dictionary<string, object>;
				
						UpdateRaidInfosCompleted(parsedData, request.ResponseCode);
					}
				}
			}
			else
			{
				HandleClanException(request.ResponseJson["header"].ToString());
			}

			// NotifyClientStartRaidComplete runs for every outcome, carrying the success flag.
			NotifyClientStartRaidComplete(success);
		}

		//END Merge read request handling

		//START: Write request handling

		void OnGuildGiftClaimed(string id)
		{
			if(MyGuild != null)
			{
				LootChestsComponent loot = GetComponent<LootChestsComponent>();
				// When the gift id is no longer in MyGuild.Gifts nothing happens, so a repeated
				// call for the same id grants no second chest.
				ClanGift gift = MyGuild.Gifts.FirstOrDefault(g => g.Id == id);

				if(loot != null && gift != null)
				{
					// The gift's Qty and Item become rewards placed in a Guild loot chest, and
					// that chest menu is then shown.
					List<Reward> rewards = Reward.CreateRewards(gift.Reward.Qty, gift.Reward.Item, "", Reward.FromType.Loot, Scene).ToList();
					loot.AddLootChestWithRewardList(rewards,"BuildPhase",LootChestsComponent.LootChestType.Guild,true);
					loot.ShowLootChestMenu(LootChestsComponent.LootChestType.Guild);

					MyGuild.Gifts.RemoveAll(g => g.Id == id);

					if(!Scene.IsServer())
					{
						MerchantBoatComponent boat = Scene.EnumerateActiveComponents<MerchantBoatComponent>().FirstOrDefault();
						// Off the server, the merchant boat's bubble is hidden once the last gift
						// has been claimed.
						if(MyGuild.Gifts.Count == 0 && boat != null)
						{
							boat.HideBubble();
						}
					}
				}
			}
		}

		[RPC]
		public bool ClaimGiftRequestReady(string giftId, int responseCode)
		{
			// When this.RPC returns false the method returns false at once, leaving state and HUD
			// untouched; the same guard opens each notifier below.
			if (!this.RPC("ClaimGiftRequestReady",giftId,responseCode)) return false;

			if(responseCode == (int)GamePortalExceptions.Success)
			{
				OnGuildGiftClaimed(giftId);
			}
			
			if (hud != null) 
			{
				// The loading indicator is hidden and the claim result event sent whether or not
				// the claim succeeded.
				hud.DispatchEvent("HIDE_LOADING_PENDING", null);
				hud.DispatchEvent("GUILD_GIFT_CLAIM_RESULT", null);
			}

			return true;
		}

		[RPC]
		public bool NotifyClientResetSentRequest()
		{
			if (!this.RPC("NotifyClientResetSentRequest")) return false;

			//Don't modify the server
			if(!Scene.IsServer())
			{
				PendingRequest = null;
			}

			return true;
		}

		[RPC]
		public bool LeaveClanCompleted(bool success)
		{
			if (!this.RPC("LeaveClanCompleted",success)) return false;

			//Don't modify the server
			if(!Scene.IsServer() && success)
			{
				if(OnClanAction != null)
				{
					// The Leave action is raised before MyGuild is cleared so listeners still see
					// the clan that was left.
					OnClanAction(this, new ClanActionArgs(MyGuild,ClanActionArgs.ClanActionType.Leave,"","",null));
				}

				Id = "";
				Name = "";
				MyGuild = null;
				this.ResetRings();
				ClanRaidManager.StopRaid(true);
				Rank = GuildMemberRank.Member.ToInt();
			}

			if (hud != null)
			{
				// The result and data-change events go out on failure and on the server too, not
				// only when state was cleared.
				hud.DispatchEvent("GUILD_LEAVE_RESULT", new { success });
				hud.DispatchEvent("GUILD_DATA_CHANGE", null);
			}
			
			return true;
		}

		[RPC]
		public bool GetClanCompleted(bool success, string clan, string requests, bool myClan,
		                             int requestType = 0, bool isEditClan = false, bool checkBoatUpgrade = false)
		{
			if (!this.RPC("GetClanCompleted",success,clan,requests,myClan,requestType,isEditClan,checkBoatUpgrade)) return false;

			//data arrived correctly
			if(success)
			{
				Dictionary<string,object> clanDict = null;
				if(!string.IsNullOrEmpty(clan))
				{
					clanDict = JsonReader.Deserialize(clan) as Dictionary<string,object>;
				}

				Dictionary<string,object>[] requestsDict = null;
				if(!string.IsNullOrEmpty(requests))
				{
					requestsDict = JsonReader.Deserialize(requests) as Dictionary<string,object>[];
				}

				if(clanDict != null)
				{
					// On success the clan's Id is taken off GetGuildByIdRequestsInProgress here as
					// well.
					GetGuildByIdRequestsInProgress.Remove(clanDict["Id"].ToString());
				}

				//Save clan info
				if(clanDict != null && myClan)
				{
					// lastTimeMyGuildRetrieved records the commander timestamp of this refresh of
					// the player's own clan.
					lastTimeMyGuildRetrieved = Scene.Commander.TimeStamp;

					// The old rank is kept before MyGuild is rebuilt so the promotion and demotion
					// popups below can compare old and new values.
					int previousRank = Rank;

					if(!Scene.IsServer() && OnClanAction != null && isEditClan)
					{
						// The edit event carries the freshly parsed clan first and the previous
						// MyGuild last, so it is raised before MyGuild is replaced.
						OnClanAction(this, new ClanActionArgs(new Clan(this, clanDict, requestsDict, true),ClanActionArgs.ClanActionType.Edit,"","",MyGuild));
					}

					MyGuild = new Clan(this, clanDict, requestsDict, true);

					Id = MyGuild.Id;
					Name = MyGuild.Name;
					Emblem = MyGuild.Emblem;

					FirstGetClanRequestDone = true;

					string playerCredential = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
					playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "" ;
					ClanMember me = MyGuild.Members.FirstOrDefault(m => m.AccountId == playerCredential);
					Rank = me.Rank.ToInt();
					Rings = me.RingsCount;

					// Gift and troop-donation requests get their own ready callbacks; every other
					// request type reaches ClanInfoReady, except edits.
					if(requestType == ((int)GuildRequest.GiftsRequest))
					{
						GiftsRequestReady();
					}
					else if(requestType == ((int)GuildRequest.TroopsDonationRequest))
					{
						TroopRequestReady();
					}
					else if(!isEditClan)
					{
						ClanInfoReady(MyGuild,requestType == ((int)GuildRequest.HudRequest),checkBoatUpgrade,myClan);
					}

					//Show popup for promotion/demotion
					if (hud != null)
					{
						// Ranks compare as int values: a previous value above the new one shows
						// the demotion message, a lower one the promotion popup, with the leader
						// text only when the new rank is Leader.
						if (previousRank > Rank)
						{
							hud.DispatchEvent("ON_ERROR", new { text = LocalizationManager.ResolveStringId("menu.YouAreDemotedTxt"), title = LocalizationManager.ResolveStringId("menu.YouAreDemotedTitle") });
						}
						else if (previousRank < Rank)
						{
							string key = (Rank == (int)GuildMemberRank.Leader) ?
										"menu.YouArePromotedTxt" : "menu.YouArePromotedGeneralTxt";
							hud.DispatchEvent("SHOW_GUILD_INFO_POPUP", new { title = LocalizationManager.ResolveStringId("menu.YouArePromotedGeneralTitle"),
								                                         shortText = LocalizationManager.ResolveStringId("menu.GuildCreatedShortTxt"),
								                                         text = LocalizationManager.ResolveStringId(key),
								                                         guildName = MyGuild.Name,
								                                         emblem = new { MyGuild.Emblem.Color,
								                                                        MyGuild.Emblem.Pattern,
								                                                        MyGuild.Emblem.Icon },
								                                         isError = false });
						}
					}
				}
				else if(clanDict != null && !myClan)
				{
					// Another player's clan is parsed without requests and not stored; it only
					// goes to ClanInfoReady.
					ClanInfoReady(new Clan(this, clanDict),requestType == ((int)GuildRequest.HudRequest),checkBoatUpgrade,myClan);
				}
				else
				{
					//It is possible we get an empty string if there aren't extra info to fetch
				}
			}
			else
			{
				// A failed fetch still reaches ClanInfoReady, with a null clan.
				ClanInfoReady(null,requestType == ((int)GuildRequest.HudRequest),checkBoatUpgrade,myClan);
			}

			return true;
		}

		[RPC]
		public bool SetJoinedGuildNotificationShown()
		{
			// Uses this.Command rather than this.RPC; when it returns false the flag is left
			// unchanged.
			if (!this.Command("SetJoinedGuildNotificationShown")) return false;
			
			JoinedGuildNotifShown = true;

			return true;
		}

		[RPC]
		public bool JoinClanCompleted(bool success, string clan, bool created)
		{
			if (!this.RPC("JoinClanCompleted",success,clan,created)) return false;

			//Don't modify the server
			if(!Scene.IsServer())
			{
				if(success)
				{
					Dictionary<string,object> clanDict = null;
					if(!string.IsNullOrEmpty(clan))
					{
						clanDict = JsonReader.Deserialize(clan) as Dictionary<string,object>;
					}
					
					if(clanDict != null)
					{
						MyGuild = new Clan(this, clanDict);
						Id = MyGuild.Id;
						Name = MyGuild.Name;
						Emblem = MyGuild.Emblem;
						// When a raid is active, joining sets its RaidCannotAttackUntil to the
						// current commander timestamp.
						if(ClanRaidManager.HasActiveRaid)
							ClanRaidManager.ActiveRaid.RaidCannotAttackUntil = Scene.Commander.TimeStamp;

						string playerCredential = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
						playerCredential = playerCredential.StartsWith("fed_id:") ? playerCredential.Substring("fed_id:".Length) : "" ;
						ClanMember me = MyGuild.Members.FirstOrDefault(m => m.AccountId == playerCredential);
						Rank = me.Rank.ToInt();
						Rings = me.RingsCount;
						
						// SetJoinedGuildNotificationShown sets JoinedGuildNotifShown, which this
						// check reads before showing the chat notification.
						if(hud != null && !JoinedGuildNotifShown)
						{
							hud.DispatchEvent("GUILD_SHOW_CHAT_NOTIFICATION", null);
							SetJoinedGuildNotificationShown();
						}
					}
				}

				if(hud != null)
				{
					if(created)
					{
						// Creating a clan clears PendingRequest whether or not creation succeeded.
						PendingRequest = null;
					
						if(OnClanAction != null && success)
						{
							OnClanAction(this, new ClanActionArgs(MyGuild,ClanActionArgs.ClanActionType.Create,"","",null));
						}
						hud.DispatchEvent("GUILD_CREATE_RESULT", new { success });
						hud.DispatchEvent("GUILD_DATA_CHANGE", null);
						hud.DispatchEvent("HIDE_LOADING_PENDING", null);

						if(success)
						{
							hud.DispatchEvent("SHOW_GUILD_INFO_POPUP", new { title = LocalizationManager.ResolveStringId("menu.GuildCreatedTitle"),
							                                         shortText = LocalizationManager.ResolveStringId("menu.GuildCreatedShortTxt"),
							                                         text = LocalizationManager.FormatString("menu.GuildCreatedTxt", LocalizationManager.SelectFont(MyGuild.Name)),
							                                         guildName = MyGuild.Name,
							                                         emblem = new { MyGuild.Emblem.Color,
							                                                        MyGuild.Emblem.Pattern,
							                                                        MyGuild.Emblem.Icon },
							                                         isError = false });
						}
					}
					else
					{
						// The join result is sent for failures too, while the data-change event
						// and the joined popup follow only on success, the popup also needing a
						// parsed clan.
						hud.DispatchEvent("GUILD_JOIN_RESULT", new { success });

						if(OnClanAction != null && success)
						{
							OnClanAction(this, new ClanActionArgs(MyGuild,ClanActionArgs.ClanActionType.Join,"","",null));
						}

						if(success)
						{
							hud.DispatchEvent("GUILD_DATA_CHANGE", null);

							if(MyGuild != null)
							{
								hud.DispatchEvent("SHOW_GUILD_INFO_POPUP", new { title = LocalizationManager.ResolveStringId("menu.GuildJoinedTitle"),
								                                         shortText = LocalizationManager.ResolveStringId("menu.GuildJoinedShortTxt"),
								                                         text = LocalizationManager.FormatString("menu.GuildJoinedTxt",LocalizationManager.SelectFont(MyGuild.Name)),
								                                         guildName = MyGuild.Name,
								                                         emblem = new { MyGuild.Emblem.Color,
								                                                        MyGuild.Emblem.Pattern,
								                                                        MyGuild.Emblem.Icon },
								                                         isError = false });
							}
							else
							{
							}
						}
					}
				}
			}
			return true;
		}
	}
}
