/*
 * Builds the end-of-battle debriefing data for raid and live duel battles and sends it to the HUD
 * as one named event per screen, tallies hero and spirit victories after a win, and removes this
 * component's event hooks and HUD native overrides when it stops. Both result screens pull from
 * the player profile, deploy nodes, score fields and reward lists, and pack them into nested
 * dictionaries and anonymous objects. Win detection runs from the building-destroyed and
 * defender-defeat callbacks through CheckForWin. GetBuildingsToDestroy and GetEnemiesToDefeat
 * define the remaining objectives, and CheckForWin, SetObjectiveHighlightsVisibility and
 * AchieveObjectives all rely on them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.Threading;

using JsonFx.Json;

using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using Ixtarex.Logs;


namespace Game
{
	partial class AttackPhaseComponent: Component
	{		
		#region Variables


		#endregion

		/// <summary>
		/// Sends SHOW_BATTLE_DEBRIEFING and does nothing when no HUD is attached. Loot, medals,
		/// rings and map pieces are gathered only outside friend missions and PvP duels; the army
		/// status and score data are sent in every case.
		/// </summary>
		[Scriptable()]
		public void ShowResultsScreen()
		{
			if (hud != null)
			{
				Dictionary<string, object> showResultParams = new Dictionary<string, object>();
				
				GameObject player = PlayerProfileSceneExtentions.GetPlayer(Scene) ?? null;
				PlayerProfileComponent playerProfile = (player != null) ? player.GetComponent<PlayerProfileComponent>() : null;
				// Without a profile every capacity is zero, so the storage check below drops every
				// resource loot entry. The list is indexed by ResourceType.ToInt(), so each loot
				// type's index has to fall inside it.
				List<int> maxCapacityList = (playerProfile != null) ? playerProfile.GetLastKnownResourcesCapacity() : new List<int>{ 0, 0, 0, 0 };
				
				// Loot
				if (!IsFriendMission && !IsPVPDuel)
				{
					foreach (LootInfos loot in resultLoot)
					{
						ResourcesComponent.ResourceType res = loot.LootType;
						// Keys are lowercase resource names. A later loot entry of the same type
						// overwrites an earlier one.
						string resName = resources.GetResource(res).Name.ToLowerInvariant();
						
						// A resource is listed only when the player has storage for it, so
						// hasStorage is always true in the entries that get added. For example,
						// with capacities {0, 500, 500, 500}, loot of the type at index 0 is left
						// out.
						if (maxCapacityList[res.ToInt()] > 0)
							showResultParams[resName] = new { quantity = loot.LootedResource, lootAll = loot.LootedAll, hasStorage = maxCapacityList[res.ToInt()] > 0 };
					}

					// Medals
					if (resultsMedals != null && resultsMedals != 0)
						showResultParams["medal"] = new { quantity = resultsMedals.Value, hasStorage = true };

					// Rings and Map
					ClanComponent clan = (playerProfile == null) ? null : playerProfile.GetComponent<ClanComponent>();
					if (clan != null)
					{
						// Rings are shown for any nonzero amount, but map pieces only for a
						// positive amount. Each is also gated by the clan flag.
						if (clan.CanCollectRings && resultRings != 0) showResultParams["ring"] = 		new { quantity = resultRings, hasStorage = true };
						if (clan.CanCollectMapPieces && resultMapPieces > 0) showResultParams["map"] = 	new { quantity = resultMapPieces, hasStorage = true };
					}
					
				}

				// Becomes armyStatus. Ordering by !IsHero places hero nodes first, because false
				// sorts before true.
				List<object> depNode = new List<object>();

				foreach (DeployNodeComponent deployNode in Scene.EnumerateActiveComponents<DeployNodeComponent>().OrderBy(x => !troopsType.IsHero(x.TroopType)))
				{
					int remaining = deployNode.GetRemainingUnitsCount();
					int lost = deployNode.GetUnitLostCount();
					TroopsTypeComponent.TroopInfos troopInfo = troopsType.GetTroopInfos(deployNode.TroopType);
					int nbToRespawn = 0;

					// Rebuilt for each deploy node. Entries with a positive Amount are sorted
					// largest first, and the loop takes the first one not above the lost count.
					// For example, with amounts 10, 5 and 2 and 7 units lost, it picks 5 and marks
					// that entry Chosen. If no entry fits, nothing is recovered.
					List<NodeToRespawnTroopsAfterBattle> nodeToRespawnTroopsAfterBattleList = NodesToRespawnTroopsAfterBattle.Where(x => x.Amount > 0).OrderByDescending(x => x.Amount).ToList();
					for(int i = 0; i < nodeToRespawnTroopsAfterBattleList.Count; i++)
					{
						if(lost >= nodeToRespawnTroopsAfterBattleList[i].Amount)
						{
							nbToRespawn = nodeToRespawnTroopsAfterBattleList[i].Amount;
							nodeToRespawnTroopsAfterBattleList[i].Chosen = true;							
							break;
						}
					}

					// Nodes that have neither remaining nor lost units add nothing, not even their
					// pet.
					if (remaining > 0 || lost > 0)
					{
						if(troopInfo != null)
						{
							depNode.Add(new {icon = troopInfo.GetIconForSkin(deployNode.TroopSkin), count = remaining, dead = lost, recovered = nbToRespawn});
						}
						
						// If it has a pet add it as well
						if (deployNode.PetType != -1)
						{							
							TroopsTypeComponent.TroopInfos petInfos = troopsType.GetTroopInfos(deployNode.PetType);
							// A pet counts as one alive unit while any troop of its node remains
							// and one dead unit otherwise. It has no recovered field.
							depNode.Add(new {icon = petInfos.GetIconForSkin(deployNode.PetSkin), count = remaining > 0 ? 1 : 0, dead = remaining > 0 ? 0 : 1});
						}
					}
				}

				object starValues = raidScoreManager.StarValues;
				// points, totalPoints and destroy all carry the same resultScore. timeBonus rounds
				// the remaining time up to a whole number.
				object raidScoreInfos = new { points = resultScore,
											  totalPoints = resultScore,
											  destroy = resultScore,
											  timeBonus = GameMath.CeilInt(resultsTimeLeft),
											  foodLeftBonus = resultsFoodLeft,
											  };

				// Retry is offered only after a defeat, at a fixed gem cost of 150. A victory
				// sends false and 0.
				bool retryButton = resultsVictory ? false : true;
				int retryCost = resultsVictory ? 0 : 150;
				
				object foodRefill = new { amount = FoodPerUnitRespawnAfterBattle, count = FoodCount };
				
				Dictionary<string, object> showResultParamsAll = new Dictionary<string, object>(){
					{"msg", resultsMsgId},
					{"victory", resultsVictory},
					{"score", resultScore},
					{"highScore", resultHighScore},
					{"nbStars", resultStars},
					{"loot", showResultParams},
					{"armyStatus", depNode},
					{"lootChest", got3StarsLootChest},
					{"starsThreshold", starValues},
					{"raidScoreInfos", raidScoreInfos},
					{"retryButton", retryButton},
					{"retryGemCost", retryCost},
					{"isFriend", IsFriendMission },
					{"foodRefill", foodRefill},
				};

				if (IsChallengeMission)
				{
					showResultParamsAll.Add("isChallenge", true);
					// True when this challenge map was already won before and this battle did not
					// grant the challenge reward. Progress is looked up by the current level path.
					showResultParamsAll.Add("hasAlreadyWonReward", playerProfile.ChallengeMapsProgression[Scene.CurrentLevelPath].Won && !wonChallengeReward);
				}
				
				if (IsTLE)
				{
					if (resultTLE == null)
					{
						// Progress is updated once and cached in resultTLE, so showing the screen
						// again reuses the first result instead of updating twice.
						resultTLE = playerProfile.UpdateTLEProgression(Scene.CurrentLevelPath, resultsVictory);
					}
					
					showResultParamsAll.Add("isTLE", IsTLE);
					// Merges the TLE entries into the payload. A key already present in the base
					// payload would make ToDictionary throw.
					showResultParamsAll = showResultParamsAll.Concat(resultTLE).ToDictionary(x => x.Key, x => x.Value);
				}
				
				if (IsGuildRaid)
				{
					showResultParamsAll.Add("isGuildRaid", true);
				}
				
				if (IsPVP)
				{
					showResultParamsAll.Add("isPvP", true);
				}
				
				hud.DispatchEvent("SHOW_BATTLE_DEBRIEFING", showResultParamsAll);
			}
		}
		
		/// <summary>
		/// Counts a victory for the hero used and for its spirit. Defeats change nothing.
		/// SingleOrDefault throws if more than one active hero node exists, and Single throws
		/// unless exactly one HeroInfos entry matches the node's template.
		/// </summary>
		private void ApplyStats(bool victory)
		{
			if (!victory)
				return;

			var deployNodes = Scene.EnumerateActiveComponents<DeployNodeComponent>().OrderBy(x => !troopsType.IsHero(x.TroopType)).ToList();
			GameObject player =  PlayerProfileSceneExtentions.GetPlayer(Scene, opponent: false) ?? null;
			PlayerProfileComponent playerProfile = (player != null) ? player.GetComponent<PlayerProfileComponent>() : null;
			
			var heroNode = deployNodes.SingleOrDefault(x => troopsType.IsHero(x.TroopType));
			if (heroNode != null && playerProfile != null)
			{
				var heroInfo = troopsType.HeroInfos.Single(x => x.Template == heroNode.TroopTemplate);

				// Template numbers 1 to 8 map to per-hero counters. Any other number is ignored.
				switch (heroInfo.Template.GetTemplateNumber())
				{
				case 1:
					playerProfile.HeroTemplarKnightTerenNumberOfVictory += 1;
					break;
				case 2:
					playerProfile.HeroSorceressQueenNorNumberOfVictory += 1;
					break;
				case 3:
					playerProfile.HeroBarbarianChiefSigvardNumberOfVictory += 1;
					break;
				case 4:
					playerProfile.HeroSkeletonPrinceKuhlahnNumberOfVictory += 1;
					break;
				case 5:
					playerProfile.HeroDragonHunterNumberOfVictory += 1;
					break;
				case 6:
					playerProfile.HeroCaptainMandrazoNumberOfVictory += 1;
					break;
				case 7:
					playerProfile.HeroWaterElementalAquamageSirenaNumberOfVictory += 1;
					break;
				case 8:
					playerProfile.HeroTigerGeruNumberOfVictory += 1;
					break;
				default:
					break;
				}

				// A PetType of zero or more means the hero carries a spirit. Its template number,
				// 1 to 6, selects the counter to increment.
				if (heroNode.PetType >= 0)
				{
					var petInfo = troopsType.AttackPetInfos.Single(x => x.Template == heroNode.PetTroopTemplate);

					switch (petInfo.Template.GetTemplateNumber())
					{
					case 1:
						playerProfile.SpiritRockBeastCarnachNumberOfVictory +=  1;
						break;
					case 2:
						playerProfile.SpiritStagCernaugaNumberOfVictory += 1;
						break;
					case 3:
						playerProfile.SpiritRedDrakeOrindaNumberOfVictory += 1;
						break;
					case 4:
						playerProfile.SpiritWindDragonShenlongNumberOfVictory += 1;
						break;
					case 5:
						playerProfile.SpiritLightUnicornLuxerosNumberOfVictory += 1;
						break;
					case 6:
						playerProfile.SpiritDarkBloodWolfFenrisNumberOfVictory += 1;
						break;
					default:
						break;
					}
				}
			}
		}

		/// <summary>
		/// Sends SHOW_LIVEPVP_BATTLE_DEBRIEFING. Rewards come from the client player's profile for
		/// this BattleId.
		/// </summary>
		[Scriptable()]
		public void ShowDuelResultsScreen()
		{
			if (hud != null)
			{
				Dictionary<string, object> showResultParams = new Dictionary<string, object>();
				List<object> streakBreaker = new List<object>();
				List<object> rewardsStreak = new List<object>();

				GameObject player =  PlayerProfileSceneExtentions.GetClientPlayer(Scene) ?? null;
				PlayerProfileComponent playerProfile = (player != null) ? player.GetComponent<PlayerProfileComponent>() : null;
				
				if(playerProfile != null)
				{
					BattleRewards battleReward = playerProfile.GetRewardsForBattle(BattleId);
					if(battleReward.Rewards.Count > 0)
					{
						// Streak-breaker and winning-streak rewards are left out here and reported
						// separately below. The same message filters decide which list a reward
						// lands in.
						var rewards = battleReward.Rewards.Where( x => !x.Message.Contains("StreakBreaker") && !x.Message.Contains("WinningStreak"));
						// Rewards are grouped by real name, and each group's quantities are summed
						// into a single entry.
						foreach(var rewardType in rewards.Select(x => x.GetRealName()).Distinct())
						{
							string rewardName = rewardType;
							var rewardsOfType = rewards.Where(x => x.GetRealName() == rewardType);

							// Vanguard chest item : must retrieve its icon from hud componnent vanguard chest infos
							if(rewardName.StartsWith("VanguardChest_"))
							{
								string[] splitReward = rewardName.Split('_');
								// Takes the text after the first underscore and strips "Slot". For
								// example, "VanguardChest_ChestCommonUpgradeL1Slot" gives
								// "ChestCommonUpgradeL1". If that text does not parse as a rarity,
								// the raw reward name stays as the key.
								string rarity = splitReward[1]; // split data id "VanguardChest_ChestCommonUpgradeL1Slot"
								rarity = rarity.Replace("Slot", "");
								VanguardChestsComponent.VanguardChestRarity vanguardChestRarity;
								if(System.Enum.TryParse(rarity, out vanguardChestRarity))
								{
									// The enum's integer value indexes the HUD's chest data, and
									// the key becomes the icon name.
									rewardName = hud.VanguardChestData[(int)vanguardChestRarity].Icon;
								}
							}							

							Dictionary<string, object> rewardParams = new Dictionary<string, object>();
							rewardParams.Add("quantity", rewardsOfType.Sum(x => x.GetRealQuantityToReward(Scene, PlayerProfileSceneExtentions.GetClientPlayer(Scene)) ));
							if (rewardsOfType.First().Infos.Category == RewardInfos.RewardCategory.Resource ||
								rewardsOfType.First().Infos.Category == RewardInfos.RewardCategory.CapacityPercentage)
							{
								// playerProfile is always non-null inside this block, so the
								// capacity list comes from the profile.
								List<int> capacityList = (playerProfile != null) ? playerProfile.GetLastKnownResourcesCapacity() : new List<int>{ 0, 0, 0, 0 };
								ResourceRewardInfos resourceInfos = rewardsOfType.First().Infos.Infos as ResourceRewardInfos;
								// For resource-style rewards, storage is reported only when the
								// player has capacity for that resource type. All other categories
								// count as always having storage.
								rewardParams.Add("hasStorage", capacityList[resourceInfos.type.ToInt()] > 0);
							}
							else
							{
								rewardParams.Add("hasStorage", true);
							}
							showResultParams[rewardName] = rewardParams;
						}
						
						var streak = battleReward.Rewards.Where(x => x.Message.Contains("StreakBreaker")).GroupBy(x => x.GetRealName());
						// Each reward name becomes a Key/Value pair, with Value being that name's
						// summed reward quantity.
						streakBreaker = streak.Select(x => new { Key = x.Key, Value = x.Sum(y => y.GetRealQuantityToReward(Scene, PlayerProfileSceneExtentions.GetClientPlayer(Scene)) ) }).ToList<object>();
					
						var bonus = battleReward.Rewards.Where(x => x.Message.Contains("WinningStreak")).GroupBy(x => x.GetRealName());
						rewardsStreak = bonus.Select(x => new { Key = x.Key, Value = x.Sum(y => y.GetRealQuantityToReward(Scene, PlayerProfileSceneExtentions.GetClientPlayer(Scene)) ) }).ToList<object>();	
					}
				}
				
				if (resultsMedals != null && resultsMedals != 0)
					showResultParams["vanguardMedal"] = new { quantity = resultsMedals.Value, hasStorage = true };

				// The victory flag depends on the client's role: a defending client shows the
				// defender's result, and any other client shows the attacker's.
				bool victory = IsAttackerVictory;
				if (Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending)
					victory = IsDefenderVictory;

				object starValues = raidScoreManager.StarValues;
				object raidScoreInfos = new { points = resultScore,
											  totalPoints = resultScore,
											  destroy = resultScore,
											  timeBonus = GameMath.CeilInt(resultsTimeLeft),
											  foodLeftBonus = resultsFoodLeft,
											  };
				
				
				//betting data
				List<BetManagerComponent.FlashBetReward> listRewardsToDisplay = new List<BetManagerComponent.FlashBetReward>();
				bool IsBetActive = false;
				bool IsOpponentBetActive = false;
				
				// With no profile or bet manager, the bet fields stay inactive, with an empty
				// multiplier string and no rewards.
				var betManager = playerProfile?.GetComponent<BetManagerComponent>();
				string betMultiplier = "";
				
				if ( betManager != null )
				{
					betManager.GetRewardsInfoToDisplay( listRewardsToDisplay );
					IsBetActive = betManager.IsBetActive;
					IsOpponentBetActive = betManager.GetIsOpponentBetActive();
					betMultiplier = LocalizationManager.FormatNumber(betManager.BetMultiplier);
				}

				Dictionary< string , object > showResultParamsAll = new Dictionary<string, object>{
					{"msg", resultsMsgId},
					{"victory", victory},
					{"score", resultScore},
					{"highScore", resultHighScore},
					{"nbStars", resultStars},
					{"loot", showResultParams},
					{"streakBreaker", streakBreaker},
					{"rewardsStreak", rewardsStreak},
					{"lootChest", got3StarsLootChest},
					{"starsThreshold", starValues},
					{"raidScoreInfos", raidScoreInfos},
					{"isFriend", IsFriendMission },
					{"oldWinningStreak", clientOldWinningStreak},
					{"newWinningStreak", playerProfile?.LivePvPWinningStreak ?? 0 },
					{"oldMultiplier", clientOldWinningStreakMultiplier },
					{"newMultiplier", playerProfile?.LivePvPWinningStreakMultiplicator ?? 1.0f},
					{"betMultiplier", betMultiplier},
					{"rewardsBet", listRewardsToDisplay},
					{"isBetActive", IsBetActive},
					{"isOpponenBetActive", IsOpponentBetActive},
				};
				
				// The text hint is hidden before the debriefing is shown.
				hud.HideTextHint();
				hud.DispatchEvent("SHOW_LIVEPVP_BATTLE_DEBRIEFING", showResultParamsAll);
			}
		}

		/// <summary>
		/// Skipped when there is no HUD or when DoNotShowLootChestAlert is set.
		/// </summary>
		private void ShowLootChestAlert()
		{
			if (hud != null && !DoNotShowLootChestAlert)
			{
				hud.DispatchEvent("SHOW_LOOT_CHEST_BATTLE_ALERT", null);
			}
		}
		
		/// <summary>
		/// Undoes the subscriptions and native function overrides of the battle so handlers do not
		/// fire after the component stops. Each removal has to match the name or handler that was
		/// registered.
		/// </summary>
		public override void OnStop()
		{
			base.OnStop();

			GameApplication.Instance.EnterForeground -= Instance_EnterForeground;
			GameApplication.Instance.EnterBackground -= Instance_EnterBackground;
			
			if (Scene.LevelReplay != null)
			{
				Scene.LevelReplay.OnReplayStarted -= Replay_OnReplayStarted;
			}
			
			if (hud != null)
			{
				hud.OnRetreat 						-= StartRetreatPhase;
				hud.RemoveNativeFunctionOverride("NativeGetRetreatButtonHoldDuration");
				hud.RemoveNativeFunctionOverride("NativeUpdateRespawnCount");
				hud.RemoveNativeFunctionOverride("NativeUpdateReviveCount");
				hud.RemoveNativeFunctionOverride("NativeGetArmyStatus");
				hud.RemoveNativeFunctionOverride("NativeGetAttackPhaseIntroInfos");
				hud.RemoveNativeFunctionOverride("NativeGetScoutPhaseInfos");
				hud.RemoveNativeFunctionOverride("NativeGetVisitHUDInfo");
				hud.RemoveNativeFunctionOverride("NativeGetReplayHUDInfo");
				hud.RemoveNativeFunctionOverride("NativeAttackFromScoutMode");
				hud.RemoveNativeFunctionOverride("NativeGetArmyPreview");
				hud.RemoveNativeFunctionOverride("NativeMoveToCamps");
				hud.RemoveNativeFunctionOverride("NativeMoveToHeroAltar");
				hud.RemoveNativeFunctionOverride("NativeMoveToBattleDeck");
				hud.RemoveNativeFunctionOverride("NativeShowGuildPanel");
				hud.RemoveNativeFunctionOverride("NativeOnBattleBriefEnds");
			}

			cardManager.OnSpellEnded -= OnSpellEnded;

			objectTracker.OnAttackerDeath -= OnAttackingSoldierDeath;
			objectTracker.OnDefenderDeath -= OnDefendingSoldierDeath;

			Scene.Synchronization.OnSyncOffset -= OnSyncOffset;
			Scene.Synchronization.OnClientStateChanged -= OnClientStateChanged;
			
			Scene.Commander.ExecutingFrame -= Commander_ExecutingFrame;
			
			SetObjectiveHighlightsVisibility(false);
			
			// Only deploy nodes still active at this point are unsubscribed.
			foreach (DeployNodeComponent d in Scene.EnumerateActiveComponents<DeployNodeComponent>())
			{
				d.OnRespawnEvent -= deployNode_OnRespawnEvent;
			}

			// Resets the retreat and surrender flags and sets the application's MaxDt to 0.1.
			hasRetreated = false;
			hasSurrendered = false;
			GameApplication.Instance.MaxDt = 0.1f;
		}
		
		/// <summary>
		/// Returning to the foreground during the attack phase deletes the frame id saved when the
		/// app went to the background.
		/// </summary>
		void Instance_EnterForeground(bool isEnterForeground)
		{
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack && BattleId != null)
			{
				BITrackingManager.DeleteAttackFrameIdData(BattleId);
			}
		}

		/// <summary>
		/// Going to the background during the attack phase saves the current command frame as the
		/// attack's end frame for this battle.
		/// </summary>
		void Instance_EnterBackground()
		{
			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack && BattleId != null)
			{
				BITrackingManager.SaveAttackEndFrameId(BattleId, Scene.Commander.FrameId);
			}
		}

		public void OnDefenderDefeat(GameObject defeated)
		{
			CheckForWin(defeated.WorldPosition);
		}

		/// <summary>
		/// Only buildings with a positive raid score count toward the tracking total, but every
		/// destroyed building triggers a win check.
		/// </summary>
		public void OnBuildingDestroyed(BuildingComponent building)
		{
			if (building.RaidScore > 0)
			{
				trackingBuildingDestroyed++;
			}
			CheckForWin(building.GameObject.WorldPosition);
		}
		
		void CheckForWin(Vector3 defeatEventPosition)
		{
			// The battle is won only when no objective building and no objective enemy remain
			// under the current winning condition. This runs after every building or defender
			// loss.
			int asasa = GetBuildingsToDestroy(WinningCondition).Count();
			int enemiesNo = GetEnemiesToDefeat(WinningCondition).Count();
			if (asasa == 0 &&
				enemiesNo == 0)
			{
				string messageId = !string.IsNullOrEmpty(StrIdVictoryMsg) ? StrIdVictoryMsg : "";
				StartResultPhase(true, messageId, GameTrackingManagerComponent.TrackingAttackResult.Win);

				if (Scene.MainCamera != null)
				{
					var cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();
					var cameraInterps = Scene.MainCamera.GetComponent<CameraInterpolationComponent>();

					if (cameraControls != null && cameraInterps != null)
					{
						if (lockCameraAfterVictory)
						{
							cameraControls.LockCameraControls(true);
						}

						// Zooms to a field of view one third of the way from the minimum to the
						// maximum. For example, a range of 30 to 60 gives 40.
						cameraInterps.LookAt(VictoryCameraTransitionDuration, defeatEventPosition, cameraControls.FovMinMax.X + (cameraControls.FovMinMax.Y - cameraControls.FovMinMax.X) / 3);
					}
				}
			}
		}

		void SetObjectiveHighlightsVisibility(bool visible)
		{
			var objectives = GetBuildingsToDestroy(WinningCondition).Select(x => x.GameObject).Concat(GetEnemiesToDefeat(WinningCondition).Select(x => x.GameObject));
			foreach (var o in objectives)
			{
				var h = o.GetComponent<ObjectiveHighlightComponent>();
				if (h != null)
				{
					if (visible) h.Show(); else h.Hide();
				}
			}		
		}

		/// <summary>
		/// Returns the living buildings that still stand between the attacker and a win.
		/// DestroyAllBuildings ignores barriers, props and statues and counts only targetable or
		/// shielded buildings. Any other scenario, such as DefeatTheBarbarian, has no building
		/// objectives.
		/// </summary>
		IEnumerable<BuildingComponent> GetBuildingsToDestroy(WinningScenario winningScenario)
		{
			if (winningScenario == WinningScenario.DestroyTheKeep)
				return objectTracker.AllBuildings.Where(x => x.IsMainBuilding && x.GetComponent<HealthComponent>().Alive);
			else if (winningScenario == WinningScenario.DestroyAllBuildings)
				return objectTracker.AllBuildings.Where(x => !(x.BuildingType == BuildingComponent.Category.Barrier || x.BuildingType == BuildingComponent.Category.Prop || x.BuildingType == BuildingComponent.Category.Statue) &&
															(x.Targetable || x.Shielded) && x.GetComponent<HealthComponent>().Alive);
			else if (winningScenario == WinningScenario.DestroyAllBuildingType)
				return objectTracker.AllBuildings.Where(x => x.Template == WinningBuildingType && x.GetComponent<HealthComponent>().Alive);
			else if (winningScenario == WinningScenario.DefeatTheSorceress)
				return objectTracker.AllBuildings.Where(x => x.GetComponent<SorceressTowerComponent>() != null && x.GetComponent<HealthComponent>().Alive);
			return Enumerable.Empty<BuildingComponent>();
		}

		/// <summary>
		/// Only DefeatTheBarbarian has enemy objectives: the soldier of each outpost not yet
		/// defeated. Every other scenario returns an empty sequence.
		/// </summary>
		IEnumerable<SoldierComponent> GetEnemiesToDefeat(WinningScenario winningScenario)
		{
			if (winningScenario == WinningScenario.DefeatTheBarbarian)
				return Scene.EnumerateActiveComponents<BarbarianOutpostComponent>().Where(x => !x.Defeated).Select(x => x.Barbarian.GetComponent<SoldierComponent>());
			return Enumerable.Empty<SoldierComponent>();
		}

		/// <summary>
		/// Force-completes the objectives, but only during the attack phase while deploying, duel
		/// deploying or fighting. Otherwise it does nothing.
		/// </summary>
		public void AchieveObjectives()
		{
			var phase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
			if (phase == PhaseComponent.Phase.Attack && (CurrentBattlePhase == BattlePhase.Deploy || CurrentBattlePhase == BattlePhase.DuelDeploy || CurrentBattlePhase == BattlePhase.Battle))
			{
				// Kill any remaining buildings in the objective (also HQ because it's an extra opportunity to completely destroy the
				// target and receive the troop return every time win is achieved).
				foreach (var b in GetBuildingsToDestroy(WinningCondition).ToList())
				{
					// The objectives are copied with ToList before the loop, because the queries
					// filter on Alive and each kill changes their results. Any temporary
					// invincibility is cleared before Kill.
					var h = b.GetComponent<HealthComponent>();
					h.TemporaryInvincibilityCount = 0;
					h.Kill();
				}

				foreach (var e in GetEnemiesToDefeat(WinningCondition).ToList())
				{
					var h = e.GetComponent<HealthComponent>();
					h.TemporaryInvincibilityCount = 0;
					h.Kill();
				}
			}
		}
	}
}
