using Game.Components.Utils;
using Ixtarex.Engine;
using static Ixtarex.Engine.Database;
using Ixtarex.Sequences;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Game
{
	[Scriptable]
	[Component("Game Specific/Meta/Clan")]
	[KeepInHeadlessMode(true)]
	partial class ClanComponent : PropertyTableComponent
	{
		private DateTime lastTimeMyGuildRetrieved;
		private DateTime lastTimeRecommendedGuildRetrieved;
		private DateTime lastTimePendingRequestRetrieved;
		private Table donatorLevelTable;
		private Table clanCreationTable;
		private GamePortalComponent.RequestCompletedFunction GamePortal_RequestCompleted_Delegate;
		private GamePortalRequest lastCompletedRequest;
		private HUDComponent hud;

		[Scriptable]
		public event EventHandler FirstTimeInRaidMenu;

        [RPC]
        public bool CheatStopRaid(bool useCompletion, float completion)
        {
            if (!this.CheatCommand("CheatStopRaid", useCompletion, completion))
                return false;

            if (Scene.IsServer())
            {
                GamePortalRequest request = new GamePortalRequest("DBG_RaidClear");
                request.AddArgument("clanId", Id);
                if (useCompletion)
                {
                    request.AddArgument("completion", completion.ToString());
                }
                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
                Scene.GamePortal.SendRequest(request);
            }

            return true;
        }

		[RPC]
		public bool CheatUnlockRaidCities()
		{
			if (!this.CheatCommand("CheatUnlockRaidCities"))
				return false;

			if (Scene.IsServer())
			{
				GamePortalRequest request = new GamePortalRequest("DBG_RaidUnlockCities");
				request.AddArgument("clanId", Id);
				Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
				Scene.GamePortal.SendRequest(request);
			}

			return true;
		}

        [RPC]
        public bool CheatDestoyRaidCities()
        {
            if (!this.CheatCommand("CheatDestoyRaidCities"))
                return false;

            if (Scene.IsServer())
            {
                GamePortalRequest request = new GamePortalRequest("DBG_RaidDestroyCities");
                request.AddArgument("clanId", Id);
                Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
                Scene.GamePortal.SendRequest(request);
            }

            return true;
        }

		[RPC]
		public bool CheatClearStartRaidTimer()
		{
			if (!this.CheatCommand("CheatClearStartRaidTimer"))
				return false;

			if (Scene.IsServer())
			{
				GamePortalRequest request = new GamePortalRequest("DBG_RaidClearStartRaidTimer");
				request.AddArgument("clanId", Id);
				Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
				Scene.GamePortal.SendRequest(request);
			}

			return true;
		}

		[RPC]
		public bool CheatClearAttackRaidMissionTimer()
		{
			if (!this.CheatCommand("CheatClearAttackRaidMissionTimer"))
				return false;

			if (ClanRaidManager.HasActiveRaid)
				ClanRaidManager.ActiveRaid.ClearRaidCannotAttackUntil(Scene);

			return true;
		}

		[RPC]
		public bool CheatSetAttackRaidMissionTimer()
		{
			if (!this.CheatCommand("CheatSetAttackRaidMissionTimer"))
				return false;

			if (ClanRaidManager.HasActiveRaid)
				ClanRaidManager.ActiveRaid.UpdateRaidCannotAttackUntil(Scene); 

			return true;
		}

		[RPC]
		public bool StartRaid(string eventId, int configIndex)
		{
			if (!IsPrivilegedGuildMember())
				return false;

			if (!ClanRaidManager.CanStartRaid(eventId))
				return false;

			if (MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.GuildRaid))
				return false;

			if (!this.Command("StartRaid", eventId, configIndex))
				return false;

			if (Scene.IsServer())
			{
				ForgottenCityEvent raid = ClanRaidManager.GetRaid(eventId); 
				if (raid == null || raid.Configurations == null || configIndex < 0 || configIndex >= raid.Configurations.Count())
					return false;

				GamePortalRequest request = new GamePortalRequest("GSStartRaid");
				request.AddArgument("clanId", Id);
				request.AddArgument("raidId", eventId);
				request.AddArgument("configIndex", configIndex.ToString());
				request.AddArgument("mapCost", raid.Configurations[configIndex].Cost.Quantity.ToString());

				Scene.GamePortal.RequestCompleted += GamePortal_RequestCompleted;
				Scene.GamePortal.SendRequest(request);
			}

			return true;
		}

		[RPC]
		public bool UpdateRaidInfosCompleted(Dictionary<string, object> raidInfos, int requestResponseCode = 0)
		{
			if (!this.RPC("UpdateRaidInfosCompleted", raidInfos, requestResponseCode))
				return false;

			if (!Scene.IsServer())
			{
				ClanRaidManager.ProcessRaidDataInformation(new JsonValue(raidInfos), true);
				ClanRefreshed();
				if (OnRaidsCurrencySpent != null)
				{
					if (requestResponseCode == 0)
					{
						OnRaidsCurrencySpent(this, new RaidsCurrencySpentArgs((int)raidInfos["mapCost"]));
					}
				}
			}

			return true;
		}

		[RPC]
		public bool TriggerRaidTutorial()
		{
			if (ClanRaidManager.HasShownRaidTutorial)
				return false;

			if (!this.Command("TriggerRaidTutorial"))
				return false;

			if (!Scene.IsServer())
			{
				if (!ClanRaidManager.HasTriggeredRaidTutorialOnClient &&
					FirstTimeInRaidMenu != null)
				{
					FirstTimeInRaidMenu(this, new EventArgs());
				}
			}
			
			ClanRaidManager.HasTriggeredRaidTutorialOnClient = true;
			ClanRaidManager.HasShownRaidTutorial = true;

			return true;
		}

		[RPC]
		public bool LoadRaidReplay(int activityFeedIndex)
		{
			if (activityFeedIndex != -1 &&
				(RaidActivityFeed[activityFeedIndex].ReplayVersion != PlayerProfile.ReplayVersion ||
				RaidActivityFeed[activityFeedIndex].ProfileVersion != PlayerProfile.ProfileVersion))
			{
				return false;
			}

			if (this.Command("LoadRaidReplay", activityFeedIndex))
			{
				if (Scene.Synchronization.IsServer)
				{
					Scene.GetGlobalComponent<ProfileComponent>().LoadReplay(activityFeedIndex != -1 ? RaidActivityFeed[activityFeedIndex].ReplayKey : "",
						activityFeedIndex != -1 ? RaidActivityFeed[activityFeedIndex].credential : null); 
				}

				return true;
			}

			return false;
		}

		public bool NativeStartCrystalRaidMission(string eventId, string nodeId, bool isScout)
		{
			if (ClanRaidManager.HasActiveRaid)
			{
				TimeSpan timeToStart = ClanRaidManager.ActiveRaid.GetRaidCannotAttackUntil(Scene);
				if (isScout == false && timeToStart.TotalSeconds > 0)
				{
					Ixtarex.Engine.Time time = Ixtarex.Engine.Time.FromSeconds((float)timeToStart.TotalSeconds);
					hud.DispatchEvent("SHOW_ERROR_MESSAGE", new
					{
						Message = Ixtarex.Engine.LocalizationManager.FormatString("menu.CrystalRaid_WaitTime", Game.Components.Utils.DateTimeUtil.FormatTime(time, true)),
						RemoveLoadingPending = true
					});
					return false;
				}
			}

			PlayerProfileComponent ppc = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>();
			FaderManagerComponent _faderManager = Scene.GetGlobalComponent<FaderManagerComponent>();
			if (!MaintenanceEvent.CheckForMaintenance(Scene, MaintenanceEvent.Maintenancable.GuildRaid))
			{
				if (_faderManager != null)
				{
					_faderManager.FadeOutWithAction(delegate() { ppc.StartRaidMission(int.Parse(nodeId), isScout); });
				}
				else
				{
					ppc.StartRaidMission(int.Parse(nodeId), isScout);
				}
			}
			return true;
		}

		public bool NativeStartCrystalRaidEvent(string eventId, string sConfigIndex)
		{
			int configIndex = Convert.ToInt32(sConfigIndex, System.Globalization.CultureInfo.InvariantCulture);
			if (IsPrivilegedGuildMember() == false)
			{
				hud.DispatchEvent("SHOW_ERROR_MESSAGE", new
				{
					Message = Ixtarex.Engine.LocalizationManager.FormatString("menu.CrystalRaid_GuildMasterRequirement"),
					RemoveLoadingPending = true
				});
			}
			else if (ClanRaidManager.HasActiveRaid)
			{
				hud.DispatchEvent("SHOW_ERROR_MESSAGE", new
				{
					Message = Ixtarex.Engine.LocalizationManager.FormatString("menu.RaidAlreadyCreatedError"),
					RemoveLoadingPending = true
				});
			}
			else
			{
				ForgottenCityEvent raid = ClanRaidManager.GetRaid(eventId);
				if (raid != null)
				{
					if (raid.Configurations[configIndex].SuggestedKeepLevel > GetAverageKeepLevel())
					{
						popupListener = hud.AddEventListener("StartRaid", 
							new Action<Dictionary<string, object>>(delegate(Dictionary<string, object> eventParams) 
							{ 
								hud.DispatchEvent("SHOW_LOADING_PENDING", new
								{
									LoadingMessage = "menu.LoadingState"
								});
								StartRaid(eventId, configIndex); 
							 }));

						hud.DispatchEvent("HIDE_LOADING_PENDING", null);

						hud.DispatchEvent("SHOW_CONFIRM", new
						{
							EventName = "StartRaid",
							Title = "menu.CrystalRaidTitle",
							Message = "menu.CrystalRaidDifficultyWarningPopup",
							ShowCloseButton = true,
							ConfirmButtonLabel = "menu.GenericLabelOK",
							CancelButtonLabel = "menu.GenericLabelCANCEL"
						});
					}
					else
					{
						hud.DispatchEvent("SHOW_LOADING_PENDING", new
						{
							LoadingMessage = "menu.LoadingState"
						});

						StartRaid(eventId, configIndex);
					}
				}
				else
				{
					hud.DispatchEvent("SHOW_ERROR_MESSAGE", new
					{
						Message = Ixtarex.Engine.LocalizationManager.FormatString("menu.CrystalRaid_EndedLong"),
						RemoveLoadingPending = true
					});
				}
			}
			return true;
		}

		public void Hack_NativeSetCrystalData()
		{
			RaidDataComponent raidDataComponent = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<RaidDataComponent>();
			Ixtarex.Engine.JsonValue value = raidDataComponent != null ? raidDataComponent.RaidInfo : null;
			if (raidDataComponent != null && value != null)
			{
				if (!ClanRaidManager.HasActiveRaid)
					return;

				ForgottenCityEvent eventRef = Scene.TimeLimitedEvents.GetEventById<ForgottenCityEvent>(ClanRaidManager.ActiveRaid.EventId);
				int currentMission = PlayerProfile.CurrentRaidMissionIndex;
				List<ForgottenCityEvent.Crystal> nodes = eventRef.Configurations[ClanRaidManager.ActiveRaid.ConfigIndex].Crystals;
				RaidMissionId rMissionID = new RaidMissionId(nodes[currentMission].Mission, currentMission);

				Dictionary<string, object> hack = new Dictionary<string, object>();
				Dictionary<string, object> levelsCompleted = new Dictionary<string, object>();
				for(int i = 0; i < 999; i++)
				{
					levelsCompleted.Add(i.ToString(), i);
				}

				hack.Add("crystalHealthRatio", 0);
				hack.Add("crystalIndex", 0);
				hack.Add("crystalRegenTimer", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
				hack.Add("overallDamage", 1);
				hack.Add("overallDamageWithoutTraps", 1);
				hack.Add("levelStatus", levelsCompleted);

				value["crystals"][currentMission]["stats"] = new JsonValue(hack);
				raidDataComponent.SetHackData(rMissionID, value);

				if (hud != null)
				{
					hud.DispatchEvent("UPDATE_RAID_MAP", null);
				}
			}
		}

		private Object NativeGetCrystalRaidReward()
		{
			Dictionary<string, object> ret = new Dictionary<string, object>();
			if (ClanRaidManager.LastRaidEndedCustomParams == null)
				return ret;

			JsonValue jsonEvent = ClanRaidManager.LastRaidEndedCustomParams.FirstOrDefault();
			if (jsonEvent == null)
				return ret;

			if (!jsonEvent.Has("GiftedRaid"))
				return ret;

			JsonValue giftedRaid = jsonEvent["GiftedRaid"];
			if (!giftedRaid.Has("RaidCitiesDamage") || !giftedRaid.Has("HighestTierRaidCitiesDamage") || !giftedRaid.Has("LowestTierRaidCitiesDamage"))
				return ret;

			string uniqueRaidId = "";

			if (giftedRaid.Has("raidId") && giftedRaid.Has("configIndex") && giftedRaid.Has("raidInstance") && giftedRaid.Has("Id"))
			{
				uniqueRaidId = giftedRaid["raidId"].AsString() +
					giftedRaid["configIndex"].AsString() +
					giftedRaid["raidInstance"].AsString() +
					giftedRaid["Id"].AsString();
			}

			LootChestsComponent lootChests = GetComponent<LootChestsComponent>();
			LootChestsComponent.LootChest raidChest = lootChests.FindRaidLootChest(uniqueRaidId);
			if (raidChest == null)
				return ret;

			//doing this without first showing lootchest menu
			List<LootChestsComponent.LootChestRewardFlashData> flashRewards = lootChests.LootChestToFlash(raidChest);

			int raidCitiesDestroyPercentageInt = (int)(giftedRaid["RaidCitiesDamage"].AsFloat() * 100);
			int highestTierDefeat = giftedRaid["HighestTierRaidCitiesDamage"].AsInt();
			int lowestTierDefeat = giftedRaid["LowestTierRaidCitiesDamage"].AsInt();

			if(raidCitiesDestroyPercentageInt >= highestTierDefeat)
			{
				ret["progressTitle"] = "menu.CrystalRaid_ResultsVictoryTitle";
				ret["progressString"] = "menu.CrystalRaid_ResultsVictory";
			}
			else if (raidCitiesDestroyPercentageInt < lowestTierDefeat)
			{
				ret["progressTitle"] = "menu.CrystalRaid_ResultsCompleteDefeatTitle";
				ret["progressString"] = "menu.CrystalRaid_ResultsCompleteDefeat";
			}
			else
			{
				ret["progressTitle"] = "menu.CrystalRaid_ResultsPartialDefeatTitle";
				ret["progressString"] = "menu.CrystalRaid_ResultsPartialDefeat";
			}

			ret["image"] = "Menus/textures/SD/dragonBanner_Placeholder.png";
			ret["rings"] = raidChest.Rings;
			ret["rewards"] = flashRewards;

			ClanRaidManager.LastRaidEndedCustomParams.Remove(jsonEvent);
			return ret;
		}

		private void NativeClaimCrystalRaidReward()
		{
			LootChestsComponent lootChests = GetComponent<LootChestsComponent>();
			lootChests.ShowLootChestMenu(LootChestsComponent.LootChestType.GuildRaid);
		}

		private Object NativeGetCrystalRaidEventInfo(string eventId)
		{
			CurrencyManagerComponent currencyManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();
			ForgottenCityEvent eventRef = Scene.TimeLimitedEvents.GetEventById<ForgottenCityEvent>(eventId);
			if (eventRef != null)
			{
				List<Object> configurations = new List<Object>();

				int configIndex = 0;
				foreach (ForgottenCityEvent.Configuration fcConfiguration in eventRef.Configurations)
				{
					List<Object> rewards = new List<Object>();
					foreach (KeyValuePair<int, List<Ixtarex.Engine.TimeLimitedEvent.Reward>> fcReward in fcConfiguration.CompletionsRewards)
					{
						int cardRewards = 0;
						int ultimateCardRewards = 0;
						int enhancedCardRewards = 0;
						int vanguardATKCardRewards = 0;
						int vanguardDEFCardRewards = 0;
						int generalCardRewards = 0;
						foreach (Ixtarex.Engine.TimeLimitedEvent.Reward fcRewardInner in fcReward.Value)
						{
							RewardInfos rewardInfos = Reward.GetInfos(Scene, fcRewardInner.Item, fcRewardInner.Quantity);
							CardRewardInfos cardRewardInfos;
							if (rewardInfos.Category == RewardInfos.RewardCategory.Card)
							{
								cardRewardInfos = (CardRewardInfos)rewardInfos.Infos;
								switch(cardRewardInfos.type)
								{
									case CardRewardInfos.RandomType.R_All:
									case CardRewardInfos.RandomType.R_Common:
									case CardRewardInfos.RandomType.R_Rare:
									case CardRewardInfos.RandomType.R_Offense:
									case CardRewardInfos.RandomType.R_Support:
									cardRewards += rewardInfos.GetRealQuantityToReward(fcRewardInner.Quantity, Scene);
									break;

									case CardRewardInfos.RandomType.R_Legendary:
									ultimateCardRewards += rewardInfos.GetRealQuantityToReward(fcRewardInner.Quantity, Scene);
									break;

									case CardRewardInfos.RandomType.R_Enhanced:
									enhancedCardRewards += rewardInfos.GetRealQuantityToReward(fcRewardInner.Quantity, Scene);
									break;

									default:
									CardManagerComponent cardManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CardManagerComponent>();
									CardManagerComponent.CardInfos cardInfos = cardManager.GetCardInfos(cardRewardInfos.name);
									if (cardInfos.CardSpellInfos.CardCategory == CardManagerComponent.CardCategory.Ultimate)
									{
										ultimateCardRewards += rewardInfos.GetRealQuantityToReward(fcRewardInner.Quantity, Scene);
									}
									else if(cardInfos.CardSpellInfos.IsEnhanced)
									{
										enhancedCardRewards += rewardInfos.GetRealQuantityToReward(fcRewardInner.Quantity, Scene);
									}
									else
									{
										cardRewards += rewardInfos.GetRealQuantityToReward(fcRewardInner.Quantity, Scene);
									}
									break;
								}
							}
							else if (rewardInfos.Category == RewardInfos.RewardCategory.VanguardAtkCard)
							{
								vanguardATKCardRewards += rewardInfos.GetRealQuantityToReward(fcRewardInner.Quantity, Scene);
							}
							else if (rewardInfos.Category == RewardInfos.RewardCategory.VanguardDefCard)
							{
								vanguardDEFCardRewards += rewardInfos.GetRealQuantityToReward(fcRewardInner.Quantity, Scene);
							}
							else if (rewardInfos.Category == RewardInfos.RewardCategory.VanguardCard)
							{
								generalCardRewards += rewardInfos.GetRealQuantityToReward(fcRewardInner.Quantity, Scene);
							}
							else
							{
								switch (rewardInfos.Category)
								{
									
									case RewardInfos.RewardCategory.GateArchers: //archers show hours rather than quantity
										rewards.Add(new
										{
											id = rewardInfos.Category.ToString(),
											desc = DateTimeUtil.FormatTime(Ixtarex.Engine.Time.FromSeconds(fcRewardInner.Quantity * 3600), true)
										});
										break;
									default:
										if (rewardInfos.CanStore(rewardInfos.GetRealQuantityToReward(fcRewardInner.Quantity, Scene), Scene))
										{
											int quantity = rewardInfos.GetRealQuantityToReward(fcRewardInner.Quantity, Scene);
											if (rewardInfos.Category == RewardInfos.RewardCategory.Ring)
											{
												List<ClanMember> guildMembers = GetMemberList();
												if (guildMembers != null)
												{
													quantity /= guildMembers.Count;
												}
											}
											rewards.Add(new
											{
												id = rewardInfos.GetFlashName(fcRewardInner.Item),
												desc = quantity
											});
										}
										break;
								}
							}
						}
						if (cardRewards > 0)
						{
							rewards.Add(new
							{
								id = "Card",
								desc = cardRewards
							});
						}
						if (ultimateCardRewards > 0)
						{
							rewards.Add(new
							{
								id = "UltimateCard",
								desc = ultimateCardRewards
							});
						}
						if(enhancedCardRewards > 0)
						{
							rewards.Add(new
							{
								id = "EnhancedCard",
								desc = enhancedCardRewards
							});
						}
						if (vanguardATKCardRewards > 0)
						{
							rewards.Add(new
							{
								id = "vanguardatkcard",
								desc = vanguardATKCardRewards
							});
						}
						if (vanguardDEFCardRewards > 0)
						{
							rewards.Add(new
							{
								id = "vanguarddefcard",
								desc = vanguardDEFCardRewards
							});
						}
						if(generalCardRewards > 0)
						{
							rewards.Add(new
							{
								id = "vanguardcard",
								desc = generalCardRewards
							});
						}
					}
					List<CurrencyAmount> currencyList = new List<CurrencyAmount>();
					if (!string.IsNullOrEmpty(fcConfiguration.Cost.Item) && fcConfiguration.Cost.Quantity > 0)
					{
						currencyList.Add(new CurrencyAmount() { Currency = fcConfiguration.Cost.Item, Amount = fcConfiguration.Cost.Quantity });
					}
					configurations.Add(new
					{
						stringId = configIndex.ToString(),
						title = "menu.RaidDifficulty_" + fcConfiguration.Difficulty.ToPascalString(),
						image = "Menus/textures/SD/tle_loot_chest_closed.png",
						cost = new
						{
							currencyId = fcConfiguration.Cost.Item,
							amount = fcConfiguration.Cost.Quantity,
							canAfford = currencyManager.HasCurrency(currencyList)
						},
						rewards = new
						{
							items = rewards.Take(10).ToList() // task 610506 - Limit the number of potential rewards
						}
					});
					configIndex++;
				}
				return new
				{
					title = eventRef.Title,
					description = eventRef.Description,
					image = eventRef.Banner,
					configurations = configurations,
					mapPieces = GetMapPieces()
				};
			}
			return null;
		}

		private int NativeConfirmCrystalRaidAttackFunded(string eventId, string difficultyId)
		{
			// can not be enough funds - prior check in and around NativeStartCrystalRaid
			return 1;
		}

		private Object NativeGetCrystalRaidTimer(string eventId)
		{
			ForgottenCityEvent raidRef = Scene.TimeLimitedEvents.GetEventById<ForgottenCityEvent>(eventId);
			if (raidRef != null)
			{
				return new
				{
					raidTimerText = DateTimeUtil.FormatTime(Ixtarex.Engine.Time.FromSeconds(Convert.ToSingle(raidRef.TimeLeft.TotalSeconds, System.Globalization.CultureInfo.InvariantCulture)), true)
				};
			}
			return null;
		}

		private TimeSpan GetRemainingRegenartionCooldown(string eventId, string nodeId)
		{
			TimeSpan retVal = new TimeSpan(0);

			if (ClanRaidManager.HasActiveRaid)
			{
				ForgottenCityEvent eventRef = ClanRaidManager.ActiveRaid.GetEvent(Scene);
				if (eventRef != null)
				{
					int configIndex = ClanRaidManager.ActiveRaid.ConfigIndex;
					int crystalCount = eventRef.Configurations[configIndex].Crystals.Count();
					int citiesCount = eventRef.Configurations[configIndex].Cities.Count();
					int requestedIndex = int.Parse(nodeId);
					if (requestedIndex >= 0 && requestedIndex < crystalCount)
					{
						int cooldownInSeconds = eventRef.Configurations[configIndex].Crystals[requestedIndex].Cooldown;

						RaidDataComponent raidDataComponent = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<RaidDataComponent>();
						if (raidDataComponent != null && raidDataComponent.RaidInfo != null)
						{
							JsonValue node = raidDataComponent.GetMissionInfo("crystals", requestedIndex);
							if (node != null)
							{
								if (node.Has("overallDamage") && node.Has("crystalRegenTimer"))
								{
									string lastDamageTimeString = node.SafeGetValue("crystalRegenTimer", (string)null);
									DateTime currentTime = DateTime.Now.ToUniversalTime();
									DateTime nextRegenTime = DateTime.ParseExact(lastDamageTimeString, "yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
									nextRegenTime = nextRegenTime.AddSeconds(cooldownInSeconds);
									if (currentTime < nextRegenTime)
									{
										retVal = nextRegenTime - currentTime; 
									}
								}
							}
						}
					}
				}
			}
			return retVal;
		}
	}
}
