/*
 * Turns a finished battle into recorded results. CalculateBattleResults works out score, stars,
 * rings, loot and stolen resources, then updates the attacking profile and, for friendly and PvP
 * battles, the defending profile and both activity feeds. CalculateDuelBattleResults does the same
 * bookkeeping for a live duel through rewards, bets, vanguard medals and winning streaks. Both
 * methods store their outcome in shared fields such as resultScore, resultStars, resultRings and
 * resultsMedals, set resultsCalculated, raise onBattleResult and send ON_BATTLE_FINISHED to the
 * HUD. ShowResults later reads those same fields, and UpdateOpponentDetails refreshes the
 * attacker's stored entry for the current opponent from the live scene.
 */
using JsonFx.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Game
{
	partial class AttackPhaseComponent
	: Component
	{
		/// <summary>
		/// Computes score, stars and rings, builds the loot list per resource type, and removes the
		/// stolen share from resources when the distributor asks for it. It then branches: friendly
		/// missions only log activity records for both sides, while other battles update XP, loot
		/// chests, map pieces, trackers, medals and activity feeds. It ends with ApplyStats and the
		/// result notifications.
		/// </summary>
		private void CalculateBattleResults()
		{
			// Without a score manager, resultScore, resultStars and resultRings keep whatever
			// values they already held.
			if(raidScoreManager != null)
			{
				// resultStars is filled through the out parameter together with the score; the XP,
				// chest, medal and activity steps below all key off it.
				resultScore = raidScoreManager.CalculateFinalScore(resultsVictory, out resultStars);
				resultRings = raidScoreManager.CalculateRingsCollected(resultsVictory, numRespawns);
			}
			// Reset on every call; it only becomes non-zero on a 3-star PvP result for a player
			// whose clan has an Id.
			resultMapPieces = 0;

			// Starts true and turns false as soon as any resource type still has a lootable
			// amount; the flag is handed to OnSceneResults.
			bool lootablesAreAtZero = true;
			// Rings and map pieces are computed at the same time.
			// Map pieces computation: compute this battle's earning only if the attacker won.				
			
			// We need to calculate how much resources will get stolen from the attacking player profile.
			ResourceDistributorComponent resourceDistributor = this.GetComponent<ResourceDistributorComponent>();
			
			// The code treats GetPlayer(false) as the attacking player and GetPlayer(true) as the
			// opponent, whose profile receives the defence activity.
			GameObject player = this.Scene.GetPlayer(false);
			PlayerProfileComponent playerProfile = player != null ? player.GetComponent<PlayerProfileComponent>() : null;
			ClanComponent playerClan = player != null ? player.GetComponent<ClanComponent>() : null;

			PvPStarChestRewardComponent pvpStarChestReward = (player == null) ? null : (player.GetComponent<PvPStarChestRewardComponent>());

			// Four slots indexed by the ResourceType value; they stay zero on a loss, when
			// resources is null, or when there is no distributor. In PvP this list becomes the
			// defender record's LootedResources.
			List<int> totalProdStorResources = new List<int>() { 0, 0, 0, 0 };

			// resultLoot is rebuilt only when a resources component exists.
			if (resources != null)
			{
				resultLoot = new List<LootInfos>();

				int[] stolenStorageResources = new int[resources.ResourcesCount];
				int[] stolenProductionResources = new int[resources.ResourcesCount];

				// Without a clan, each type gets a zero bonus, so the loot sum below is unchanged.
				List<int> playerClanResourceBonus = (playerClan != null) ? playerClan.GetPVPLootBonus() : new List<int>() { 0, 0, 0, 0 };
				
				for (int i = 0; i < resources.ResourcesCount; i++)
				{
					ResourcesComponent.ResourceType resourceType = (ResourcesComponent.ResourceType)i;

					// Win: all stealable resources will be stolen from the attacker and given to the victorious player.
					// Loss: no resources are given from the attacker to the victorious player.
					stolenStorageResources[i] = resultsVictory ? resources.GetLootedStealableStorageResources(resourceType) : 0;
					stolenProductionResources[i] = resultsVictory ? resources.GetLootedStealableProductionResources(resourceType) : 0;
					// Resources which are not stealable can never be stolen.
					if (resourceDistributor != null)
					{
						// Clamped at zero. For example, 500 stealable storage gold with 200
						// unstealable leaves 300 to remove, while 100 stealable with 200
						// unstealable leaves 0 rather than a negative amount.
						stolenStorageResources[i] = GameMath.Max(stolenStorageResources[i] - resourceDistributor.GetPvPUnstealableStorageResource(resourceType), 0);
						stolenProductionResources[i] = GameMath.Max(stolenProductionResources[i] - resourceDistributor.GetPvPUnstealableProductionResource(resourceType), 0);
						// Combined amount stolen for this type; for example, 300 from storage plus
						// 50 from production gives 350.
						totalProdStorResources[i] = stolenStorageResources[i] + stolenProductionResources[i];
					}

					int lootableResources = resources.GetLootableResources(resourceType);

					// On a win the loot is the sum of four sources; on a loss it stays 0, so a
					// lost battle adds no LootInfos entry.
					int lootedResources = 0;
					if(resultsVictory)
					{
						// Looted from defender (in PvP or Challenge loot mode)
						lootedResources += resources.GetLootedStealableResources(resourceType);
						// Looted from enemy buildings/NIs
						lootedResources += resources.GetLootedResources(resourceType);
						// Looted from player clan bonus
						lootedResources += playerClanResourceBonus[i];
						// Looted from guild member
						lootedResources += resourceDistributor != null ? resourceDistributor.GetLootBonus(resourceType) : 0;
					}

					if(lootedResources > 0)
					{
						LootInfos info = new LootInfos();
						info.LootedResource = lootedResources;
						// LootedAll compares the full sum, bonuses included, against the lootable
						// amount. For example, 1000 lootable with 900 looted plus a 100 clan bonus
						// counts as looted all.
						info.LootedAll = (lootedResources == lootableResources);
						info.LootType = resourceType;
						resultLoot.Add(info);
					}

					if (resources.GetLootableResources(resourceType) > 0)
						lootablesAreAtZero = false;
				}

				// The stolen amounts are deducted only when the distributor asks for it; otherwise
				// they are used for reporting alone.
				if (resourceDistributor != null && resourceDistributor.ShouldSaveStolenResources())
				{
					resources.RemoveResources(stolenStorageResources);
					resources.RemoveProductionResources(stolenProductionResources);
				}
			}

			// Update pvp rewardsharing component
			resultsMedals = null;
			// Reset so that non-PvP battles report zero stars here; the PvP branch overwrites the
			// value with resultStars.
			if (pvpStarChestReward != null)
				pvpStarChestReward.PvPStarsGainedDuringBattle = 0;

			// Runs before either profile branch, so anything it changes is already in place when
			// the profiles are updated.
			CalculateRespawnAfterBattleResults();

			// Friendly missions grant no rings, star XP, loot or medals. They only increment the
			// friendly-battle counter, call OnSceneResults with all-zero loot and stolen lists and
			// no chest list, and write an activity record for each side.
			if (playerProfile != null && IsFriendMission)
			{
				resultRings = 0;
				playerProfile.NumFriendlyBattles++;

				// Update the player profile defending the battle.
				GameObject opponent = this.Scene.GetPlayer(true);
				PlayerProfileComponent opponentProfile = opponent != null ? opponent.GetComponent<PlayerProfileComponent>() : null;
				List<int> pvpResourcesLooted = new List<int>() { 0, 0, 0, 0 };
				List<int> stolenResources = new List<int>() { 0, 0, 0, 0 };
				playerProfile.OnSceneResults(this.Scene.CurrentLevelPath, resultsVictory, resultScore, resultStars, pvpResourcesLooted, lootablesAreAtZero, stolenResources, null);

				activity.AttackerXP = playerProfile.XP.Count;
				activity.AttackerMedals = playerProfile.NumMedals;
				activity.DefenseSuccessful = !resultsVictory;
				// A CurrentRevenge value of -1 means no revenge is in progress; any other value
				// indexes ActivityFeed, as in the revenge-completion step below.
				activity.AttackWasARevenge = (playerProfile.CurrentRevenge != -1);
				activity.AttackWasFriendly = (false || true);
				activity.Medals = opponentProfile.NumMedals;
				
				foreach(DeployNodeComponent node in this.Scene.EnumerateActiveComponents<DeployNodeComponent>())
				{
					node.UpdateUnitReference();
				}
				
				

				// activity is the defender's record, so stars are stored only when the defence
				// failed, that is, when the attacker won.
				if (!activity.DefenseSuccessful)
				{
					activity.Stars = resultStars;
				}

				activity.ProfileVersion = playerProfile.ProfileVersion;
				activity.ReplayVersion = playerProfile.ReplayVersion;
				if (BattleId != null)
				{
					activity.ReplayKey = BattleId.ToString();
				}
				else
				{
					// Without a BattleId a fresh GUID is generated here; the attacker's record
					// copies it in its own else branch, so both records share one replay key.
					activity.ReplayKey = System.Guid.NewGuid().ToString();
				}

				opponentProfile.AddActivity(activity);

				if (playerProfile.CurrentRevenge != -1)
				{
					playerProfile.ActivityFeed[playerProfile.CurrentRevenge].RevengeCompleted = true;
				}


				// attackActivity is the attacker's record and mirrors activity from the other
				// side: it holds the opponent's XP and medals, and DefenseSuccessful equals the
				// attacker's victory.
				attackActivity.AttackerXP = opponentProfile.XP.Count;
				attackActivity.AttackerMedals = opponentProfile.NumMedals;
				attackActivity.DefenseSuccessful = resultsVictory;
				attackActivity.AttackWasARevenge = (playerProfile.CurrentRevenge != -1);
				attackActivity.AttackWasFriendly = (false || true);
				attackActivity.Medals = playerProfile.NumMedals;

				foreach(DeployNodeComponent node in this.Scene.EnumerateActiveComponents<DeployNodeComponent>())
				{
					node.UpdateUnitReference();
				}

				if (attackActivity.DefenseSuccessful)
				{
					attackActivity.Stars = resultStars;
				}

				attackActivity.ProfileVersion = playerProfile.ProfileVersion;
				attackActivity.ReplayVersion = playerProfile.ReplayVersion;
				if (BattleId != null)
				{
					attackActivity.ReplayKey = BattleId.ToString();
				}
				else
				{
					attackActivity.ReplayKey = activity.ReplayKey;
				}

				playerProfile.AddAttackActivity(attackActivity);
			}
			else if (playerProfile != null)
			{
				// Outside friendly missions, every battle fought during a revenge bumps that feed
				// entry's attempt count, whatever the result.
				if (playerProfile.CurrentRevenge != -1)
				{
					playerProfile.ActivityFeed[playerProfile.CurrentRevenge].Attempts++;
				}
				ProfileComponent globalProfile = this.Scene.GetGlobalComponent<ProfileComponent>();
				globalProfile.ExitBattle = true;

				playerProfile.LastBattleWasVictory = resultsVictory;

				// Challenge missions grant no star XP.
				if (!IsChallengeMission)
				{
					int deltaStar = 0;
					// In PvE, deltaStar is the star count already earned on this mission, so only
					// newly gained stars pay XP; outside PvE every star pays.
					if (IsPVE)
						deltaStar = playerProfile.GetStarsCountForMission(this.Scene.CurrentLevelPath);
					
					if (resultStars > deltaStar)
					{
						int xpGained = 0;
						// This sums the XP for each star index from deltaStar up to the last star
						// won. For example, with 1 star held before, a 3-star result adds
						// XPRewardForStars[1] + XPRewardForStars[2].
						for (int i = deltaStar; i < resultStars; i++)
						{
							xpGained += raidScoreManager.XPRewardForStars[i];
						}
						playerProfile.XPWonDuringBattle += xpGained;
					}
				}
				// before updating profile we need to calculate the rewards for sharing PVP rewards
				GameObject opponent = this.Scene.GetPlayer(true);
				PlayerProfileComponent opponentProfile = opponent != null ? opponent.GetComponent<PlayerProfileComponent>() : null;
				// Filled from resultLoot only when a level path exists; otherwise the PvP attack
				// record gets zeros.
				List<int> pvpResourcesLooted = new List<int>() { 0, 0, 0, 0 };
				
				// Update the player profile.
				if (!string.IsNullOrEmpty(this.Scene.CurrentLevelPath))
				{
					// Collects the chests created during this update; the list is passed to
					// OnSceneResults at the end of this block.
					List<LootChestsComponent.LootChest> chests = new List<LootChestsComponent.LootChest>();
					if (IsPVE)
					{
						// resultHighScore is the player's best on this mission in PvE, or the
						// opponent's HighestRaidScore in PvP. Both are read before this battle's
						// score is recorded.
						resultHighScore = playerProfile.GetHighScoreForMission(this.Scene.CurrentLevelPath);
					}
					else if (IsPVP)
					{
						resultHighScore = opponentProfile != null ? opponentProfile.HighestRaidScore : 0;
					}

					foreach (LootInfos info in resultLoot)
					{
						// Each LootInfos entry writes the slot given by its type index; types with
						// no loot keep 0.
						pvpResourcesLooted[(int)info.LootType] = info.LootedResource;
					}

					if (resultStars == 3)
					{
						// Only a 3-star clear of a PvE map whose stored star count is not yet 3
						// grants a chest. The stored count is read before OnSceneResults records
						// this battle.
						if (IsPVE && !IsChallengeMission && playerProfile.GetStarsCountForMission(this.Scene.CurrentLevelPath) != 3)
						{
							int tier = 0;
							string lootSource = "";
							
							SinglePlayerMapsComponent mapsComponent = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<SinglePlayerMapsComponent>();
							SinglePlayerMapsComponent.MapInfo mapInfo = mapsComponent.Maps.FirstOrDefault(x => x.MapFile == Scene.CurrentLevelPath);
							SinglePlayerMapsComponent.NeutralPVEMapInfo neutralMapInfo = mapsComponent.NeutralPVEMapsInfo.FirstOrDefault(x => x.MapFile == Scene.CurrentLevelPath);
							
							// Regular maps are checked before neutral maps; if neither lists this
							// level, tier stays 0 and no chest is created.
							if(mapInfo != null)
							{
								tier = mapInfo.LootChestTier;
								lootSource = "PVE";
							}
							else if(neutralMapInfo != null)
							{
								tier = neutralMapInfo.LootChestTier;
								lootSource = "NeutralPve";
							}
							
							if(tier != 0)
							{
								player.GetComponent<LootChestsComponent>().CreateRandomLootChestImmediatelyWithTier(tier, lootSource, chests);
								got3StarsLootChest = true;
							}
						}
						else if (IsPVP)
						{
							string keepLevel = "PVP";
							// The opponent's keep level drives both the loot percentage and the
							// chest; it falls back to 1 when there is no opponent profile.
							int pvpLootMulitplier = (opponentProfile != null) ? opponentProfile.KeepLevel : 1;
							if (opponent != null)
							{
								ClanComponent opponentClan = opponent.GetComponent<ClanComponent>();
								// An opponent in a guild changes the source label passed to the
								// chest.
								if(opponentClan != null && opponentClan.HasGuild())
								{
									keepLevel = "PVP_AGAINST_GUILD_MEMBERS";
								}								
							}
							
							// add 1-3 random map pieces if won the battle with 3 stars and add them to the player and its clan
							if (playerClan != null && !string.IsNullOrEmpty(playerClan.Id))
							{
								resultMapPieces = player.GetComponent<LootChestsComponent>().CreateRandomNumberOfMapPieces();
								playerClan.AddMapPieces(resultMapPieces);
							}

							double percentOfLoot = playerProfile.GetPvPResourcePercentage(pvpLootMulitplier);
							// Rings are scaled by the same percentage and truncated; for example,
							// 45 rings at 0.5 give 22.
							resultRings = (int)(resultRings * percentOfLoot);
							player.GetComponent<LootChestsComponent>().CreateRandomLootChestImmediatelyWithKeepLevel(pvpLootMulitplier, keepLevel, chests, percentOfLoot);
							got3StarsLootChest = true;
						}
						// Written for every 3-star result; outside the PvP clan case
						// resultMapPieces is still 0.
						playerProfile.MapPiecesWonDuringBattle = resultMapPieces;
					}
					
					if(IsPVE)
					{
						if (resultsVictory)
						{
							playerProfile.PVEVictoryCount++;
							// Win and loss streak trackers are kept exclusive: registering one
							// always clears the other.
							playerProfile.GetTracker(PlayerProfileComponent.TrackerId.PVEConsecutiveLoss).Clear();
							playerProfile.GetTracker(PlayerProfileComponent.TrackerId.PVEConsecutiveWin).Register(1);
						}
						else
						{
							playerProfile.PVEDefeatCount++;
							playerProfile.GetTracker(PlayerProfileComponent.TrackerId.PVEConsecutiveWin).Clear();
							playerProfile.GetTracker(PlayerProfileComponent.TrackerId.PVEConsecutiveLoss).Register(1);
						}
					}
					
					// Check for Challenge loot chest.
					if (IsChallengeMission && !playerProfile.ChallengeMapsProgression[this.Scene.CurrentLevelPath].Won && resultsVictory)
					{
						SinglePlayerMapsComponent mapsComponent = this.GetComponent<SinglePlayerMapsComponent>();
						SinglePlayerMapsComponent.ChallengeMapInfo mapInfo = mapsComponent.ChallengeMapsInfo.FirstOrDefault(x => x.MapFile == this.Scene.CurrentLevelPath);
						if (mapInfo != null)
						{
							player.GetComponent<LootChestsComponent>().CreateRandomLootChestImmediatelyWithTier(mapInfo.LootChestTier, "Challenge", chests);
							wonChallengeReward = true;
						}
					}
					
					// Calculate Clan Raid stats
					if (IsGuildRaid && playerClan != null && playerClan.ClanRaidManager.HasActiveRaid)
					{
						// Raid stats are calculated for the player's current raid mission, then
						// the clan's raid activity is filled with the attacker's data and the
						// command timestamp. A missing BattleId gets its own new GUID.
						RaidMissionId raidMissionId = new RaidMissionId(playerProfile.CurrentRaidMissionScene, playerProfile.CurrentRaidMissionIndex);
						playerClan.ClanRaidManager.ActiveRaid.CalculateStats(Scene, raidMissionId, false);


						playerClan.raidActivity.AttackerXP = playerProfile.XP.Count;
						playerClan.raidActivity.AttackerMedals = playerProfile.NumMedals;
						playerClan.raidActivity.ProfileVersion = playerProfile.ProfileVersion;
						playerClan.raidActivity.ReplayVersion = playerProfile.ReplayVersion;
						playerClan.raidActivity.AttackEndDate = Scene.Commander.TimeStamp;
						if (BattleId != null)
						{
							playerClan.raidActivity.ReplayKey = BattleId.ToString();
						}
						else
						{
							playerClan.raidActivity.ReplayKey = System.Guid.NewGuid().ToString();
						}
					}


					playerProfile.LastBattleWasPVP = IsPVP;
					
					// Called last in this block, so the PvE star and chest checks above still see
					// the state from before the battle.
					playerProfile.OnSceneResults(this.Scene.CurrentLevelPath, resultsVictory, resultScore, resultStars, pvpResourcesLooted, lootablesAreAtZero, totalProdStorResources, chests);
				}
				
				if (IsPVP && opponentProfile != null)
				{						
					// Both medal variations are computed before either profile adds its own, so
					// neither calculation sees the other's new medal count.
					int playerMedalVariation = playerProfile.CalculateMedalVariation(IsAttackerVictory, opponentProfile, true);
					int opponentMedalVariation = opponentProfile.CalculateMedalVariation(IsDefenderVictory, playerProfile, false);
					
					playerProfile.NumPvPMatches++;
					playerProfile.AddNumMedals(playerMedalVariation);
	
					opponentProfile.NumPvPMatches ++;
					opponentProfile.AddNumMedals(opponentMedalVariation);

					resultsMedals = playerMedalVariation;

					if (pvpStarChestReward != null)
						pvpStarChestReward.PvPStarsGainedDuringBattle = resultStars;
					

					// The defender's stored raid score is only ever raised, never lowered.
					opponentProfile.HighestRaidScore = Math.Max(opponentProfile.HighestRaidScore, resultScore);
					if (resultsVictory)
					{
						playerProfile.NumberOfPvPBattlesWon += 1;
						opponentProfile.NumberOfFailedDefenses += 1;
						playerProfile.GetTracker(PlayerProfileComponent.TrackerId.PVPAttackConsecutiveWin).Register(1);
						playerProfile.GetTracker(PlayerProfileComponent.TrackerId.PVPAttackConsecutiveLoss).Clear();
						opponentProfile.GetTracker(PlayerProfileComponent.TrackerId.PVPDefenseConsecutiveLoss).Register(1);
						opponentProfile.GetTracker(PlayerProfileComponent.TrackerId.PVPDefenseConsecutiveWin).Clear();
					}
					else
					{
						playerProfile.NumberOfPvPBattlesLost += 1;
						opponentProfile.NumberOfSuccessfulDefenses += 1;
						playerProfile.GetTracker(PlayerProfileComponent.TrackerId.PVPAttackConsecutiveWin).Clear();
						playerProfile.GetTracker(PlayerProfileComponent.TrackerId.PVPAttackConsecutiveLoss).Register(1);
						opponentProfile.GetTracker(PlayerProfileComponent.TrackerId.PVPDefenseConsecutiveLoss).Clear();
						opponentProfile.GetTracker(PlayerProfileComponent.TrackerId.PVPDefenseConsecutiveWin).Register(1);
					}
					// The MedalsLost tracker registers each side's signed variation, whether
					// medals were gained or lost.
					playerProfile.GetTracker(PlayerProfileComponent.TrackerId.MedalsLost).Register(playerMedalVariation);
					opponentProfile.GetTracker(PlayerProfileComponent.TrackerId.MedalsLost).Register(opponentMedalVariation);

					if (resultStars == 3)
					{
						playerProfile.NumberOf3StarsPvPBattles += 1;
					}

					// All() is true when no active deploy node lost a unit, and also when there
					// are no deploy nodes at all.
					bool playerKilledNoSoldier = this.Scene.EnumerateActiveComponents<DeployNodeComponent>().All(x => x.GetUnitLostCount() == 0);

					if (resultsVictory && IsPVP && playerKilledNoSoldier)
					{
						playerProfile.NumberOfPvPBattlesWonWithoutLosingTroops += 1;
					}
					
					activity.AttackerXP = playerProfile.XP.Count;
					activity.AttackerMedals = playerProfile.NumMedals;
					activity.DefenseSuccessful = !resultsVictory;
					activity.AttackWasARevenge = (playerProfile.CurrentRevenge != -1);

					if (!activity.DefenseSuccessful)
					{
						// The defender record gets the stolen totals, while the attacker record
						// below gets the per-type looted list.
						activity.LootedResources = totalProdStorResources;
						activity.Stars = resultStars;
					} 
					// On a successful defense, the defender gets a reward.
					else
					{
						// On a successful defence, the reward id from raidScoreManager is expanded
						// into rewards of DefenseRewardType for the defender's record.
						int rewardId = raidScoreManager.CalculateDefenderReward();
						activity.Rewards.AddRange(Reward.CreateRewards(rewardId, DefenseRewardType, "", Reward.FromType.Loot, Scene));
					}
					
					activity.Medals = opponentMedalVariation;
					activity.ProfileVersion = playerProfile.ProfileVersion;
					activity.ReplayVersion = playerProfile.ReplayVersion;
					if (BattleId != null)
					{
						activity.ReplayKey = BattleId.ToString();
					}
					else
					{
						activity.ReplayKey = System.Guid.NewGuid().ToString();
					}

					opponentProfile.AddActivity(activity);
					
					if (playerProfile.CurrentRevenge != -1)
					{
						// Marks the revenge entry in the attacker's own feed as completed, whether
						// the attack was won or lost.
						playerProfile.ActivityFeed[playerProfile.CurrentRevenge].RevengeCompleted = true;
					}


					attackActivity.AttackerXP = opponentProfile.XP.Count;
					attackActivity.AttackerMedals = opponentProfile.NumMedals;
					attackActivity.DefenseSuccessful = resultsVictory;
					attackActivity.AttackWasARevenge = (playerProfile.CurrentRevenge != -1);

					foreach(DeployNodeComponent node in this.Scene.EnumerateActiveComponents<DeployNodeComponent>())
					{
						node.UpdateUnitReference();
					}
					

					if (attackActivity.DefenseSuccessful)
					{
						attackActivity.LootedResources = pvpResourcesLooted;
						attackActivity.Stars = resultStars;
					} 

					attackActivity.Medals = playerMedalVariation;
					attackActivity.ProfileVersion = playerProfile.ProfileVersion;
					attackActivity.ReplayVersion = playerProfile.ReplayVersion;
					if (BattleId != null)
					{
						attackActivity.ReplayKey = BattleId.ToString();
					}
					else
					{
						attackActivity.ReplayKey = activity.ReplayKey;
					}

					playerProfile.AddAttackActivity(attackActivity);							
				}
								
				// Rings are kept only on a victory in PvP or guild TLE, with a clan that can
				// collect them. Every other outcome zeroes resultRings, which ShowResults then
				// reports.
				if(resultsVictory && playerClan != null && playerClan.CanCollectRings && (IsPVP || IsGuildTLE))
				{
					playerClan.AddRings(resultRings, false, false);
				}
				else
				{
					resultRings = 0;
				}
				
				if(IsTLE)
				{
					// Each component implementing ITLEData saves its data before the TLE
					// progression is updated.
					foreach(ITLEData tleData in Scene.Root.AllComponents.Where(x=> x is ITLEData))
					{
						tleData.SaveTLEData();
					}
					resultTLE = playerProfile.UpdateTLEProgression(this.Scene.CurrentLevelPath, resultsVictory);
				}
				
				// Calculate the percentage of army lost
				int armyToatltLost = 0;
				int totalCount = 0;
				foreach (DeployNodeComponent depNode in this.Scene.EnumerateActiveComponents<DeployNodeComponent>())
				{
					int unitLost = depNode.GetUnitLostCount();
					int unitRemainingCount = depNode.GetRemainingUnitsCount();
					
					armyToatltLost += unitLost;
					totalCount += unitLost + unitRemainingCount;
				}

				playerProfile.PctArmyLost = ((float)armyToatltLost) / totalCount;
			}

			// Runs for every non-duel battle, including when no player profile was found.
			ApplyStats(resultsVictory);
			// Set before the notifications, so handlers already see the completed results.
			resultsCalculated = true;

			if (onBattleResult != null)
				onBattleResult(this, new OnBattleFinishedArgs { Victory = resultsVictory });
			
			
			if (hud != null)
			{
				hud.DispatchEvent("ON_BATTLE_FINISHED", null);
			}				
		}

		/// <summary>
		/// Live duel results. Each side's BattleRewards for this BattleId gets the distributor's
		/// rewards, bet managers and vanguard medals are updated for both sides, and then winning
		/// streaks, streak rewards, counters and trackers move toward the winner.
		/// </summary>
		private void CalculateDuelBattleResults()
		{
			// Calculate the battle result for a Live PVP Duel

			GameObject player = Scene.GetPlayer(false);
			PlayerProfileComponent playerProfile = player != null ? player.GetComponent<PlayerProfileComponent>() : null;
			
			GameObject opponent = Scene.GetPlayer(true);
			PlayerProfileComponent opponentProfile = opponent != null ? opponent.GetComponent<PlayerProfileComponent>() : null;

			LivePVPRewardsDistributorComponent livePVPRewardDistributor = GetComponent<LivePVPRewardsDistributorComponent>();

			BattleRewards battleRewards, opponentBattleRewards;
			
			// Battle rewards are added only when both profiles exist.
			if(playerProfile != null && opponentProfile != null)
			{
				battleRewards = playerProfile.GetRewardsForBattle(BattleId);
				// The attacker's rewards use IsAttackerVictory and the defender's use
				// IsDefenderVictory, with the same resultStars for both.
				battleRewards.Rewards.AddRange(livePVPRewardDistributor.GetRewardsForPlayer(player, IsAttackerVictory, resultStars));
				
				opponentBattleRewards = opponentProfile.GetRewardsForBattle(BattleId);
				opponentBattleRewards.Rewards.AddRange(livePVPRewardDistributor.GetRewardsForPlayer(opponent, IsDefenderVictory, resultStars));
			}

			resultsCalculated = true;
			
			BetManagerComponent playerBetManager = player != null ? player.GetComponent<BetManagerComponent>() : null;
			BetManagerComponent opponenBetManager = opponent != null ? opponent.GetComponent<BetManagerComponent>() : null;
			
			if(playerBetManager != null && opponenBetManager != null)
			{
				playerBetManager.OnAttackResults(IsAttackerVictory);
				opponenBetManager.OnAttackResults(IsDefenderVictory);
			}
			
			
			VanguardComponent playerVanguard = player != null ? player.GetComponent<VanguardComponent>() : null;
			VanguardComponent opponentVanguard = opponent != null ? opponent.GetComponent<VanguardComponent>() : null;
			
			if(playerVanguard != null && opponentVanguard != null)
			{
				int playerMedalVariation = playerVanguard.CalculateMedalVariation(resultsVictory, opponentVanguard);
				// Both medal variations are computed before either is added; the opponent's uses
				// the negated result.
				int opponentMedalVariation = opponentVanguard.CalculateMedalVariation(!resultsVictory, playerVanguard);
				
				playerVanguard.AddVanguardMedals(playerMedalVariation);
				
				opponentVanguard.AddVanguardMedals(opponentMedalVariation);
				
				// On a non-headless instance, resultsMedals holds the variation for whichever side
				// is the local client.
				if(!Scene.Headless)
				{
					if (player == Scene.GetClientPlayer())
						resultsMedals = playerMedalVariation;
					else
						resultsMedals = opponentMedalVariation;
				}
			}

			
			if(!Scene.Headless)
			{
				if (Scene.GetClientPlayer() == player)
				{
					// The client's streak and multiplier are captured before the streak changes
					// below, defaulting to 0 and 1.0 when there is no profile.
					clientOldWinningStreak = playerProfile != null ? playerProfile.LivePvPWinningStreak : 0;
					clientOldWinningStreakMultiplier = playerProfile != null ? playerProfile.LivePvPWinningStreakMultiplicator : 1.0f;
				}
				else
				{
					clientOldWinningStreak = opponentProfile != null ? opponentProfile.LivePvPWinningStreak : 0;
					clientOldWinningStreakMultiplier = opponentProfile != null ? opponentProfile.LivePvPWinningStreakMultiplicator : 1.0f;
				}
			}
			
			if (resultsVictory)
			{
				// The winner's streak is increased before GetWinningStreakReward reads
				// LivePvPWinningStreak, so the reward uses the updated count.
				playerProfile.AddLivePvPWinningStreak(1);
				
				playerProfile.NumberOfLivePvPWon ++;
				opponentProfile.NumberOfLivePvPLost ++;
				
				battleRewards = playerProfile.GetRewardsForBattle(BattleId);
				battleRewards.Rewards.AddRange(livePVPRewardDistributor.GetWinningStreakReward(playerProfile.LivePvPWinningStreak, player));
				
				// The loser's streak is checked against the streak-breaker minimum before
				// ResetLivePvPWinningStreak runs; swapping these steps would read the reset value.
				if(opponentProfile.LivePvPWinningStreak >= livePVPRewardDistributor.GetMinWinningStreakForStreakBreakerRewards())
				{
					battleRewards.Rewards.AddRange(livePVPRewardDistributor.GetStreakBreakerRewards(player));
				}
				
				
				opponentProfile.ResetLivePvPWinningStreak(0);	
				
				playerProfile.GetTracker(PlayerProfileComponent.TrackerId.LivePVPAttackConsecutiveWin).Register(1);
				playerProfile.GetTracker(PlayerProfileComponent.TrackerId.LivePVPAttackConsecutiveLoss).Clear();
				opponentProfile.GetTracker(PlayerProfileComponent.TrackerId.LivePVPDefenseConsecutiveLoss).Register(1);
				opponentProfile.GetTracker(PlayerProfileComponent.TrackerId.LivePVPDefenseConsecutiveWin).Clear();

				playerProfile.NumberOfLivePvPAttackWon++;
				opponentProfile.NumberOfLivePvPDefenseLost++;

			}
			else // Defender won
			{
			
				opponentProfile.AddLivePvPWinningStreak(1);
				
				playerProfile.NumberOfLivePvPLost ++;
				opponentProfile.NumberOfLivePvPWon ++;
				
				opponentBattleRewards = opponentProfile.GetRewardsForBattle(BattleId);
				opponentBattleRewards.Rewards.AddRange(livePVPRewardDistributor.GetWinningStreakReward(opponentProfile.LivePvPWinningStreak, opponent));

				// Same ordering as the attacker-win case: the attacker's streak is read for the
				// breaker reward before it is reset.
				if(playerProfile.LivePvPWinningStreak >= livePVPRewardDistributor.GetMinWinningStreakForStreakBreakerRewards())
				{
					opponentBattleRewards.Rewards.AddRange(livePVPRewardDistributor.GetStreakBreakerRewards(opponent));
				}
				
				playerProfile.ResetLivePvPWinningStreak(0);				
			
				playerProfile.GetTracker(PlayerProfileComponent.TrackerId.LivePVPAttackConsecutiveWin).Clear();
				playerProfile.GetTracker(PlayerProfileComponent.TrackerId.LivePVPAttackConsecutiveLoss).Register(1);
				opponentProfile.GetTracker(PlayerProfileComponent.TrackerId.LivePVPDefenseConsecutiveLoss).Clear();
				opponentProfile.GetTracker(PlayerProfileComponent.TrackerId.LivePVPDefenseConsecutiveWin).Register(1);

				playerProfile.NumberOfLivePvPAttackLost++;
				opponentProfile.NumberOfLivePvPDefenseWon++;
			}
			
			// Records the current battle in the attacker profile with its score and stars.
			playerProfile.TrackCurrentBattle(Scene.CurrentLevelPath, resultScore, resultStars, null, null, null);
			
			if (onBattleResult != null)
				onBattleResult(this, new OnBattleFinishedArgs { Victory = resultsVictory });
				
			// The server disables disconnect notifications and saves the profile once results
			// exist.
			if(Scene.Synchronization.IsServer)
			{
				Scene.Synchronization.IsDisconnectNotificationDisabled = true;
				Scene.GetGlobalComponent<ProfileComponent>().SaveProfile(false, true);
			}
			
			if(Scene.Synchronization.IsDefendingClient)
			{
				// The defending client switches to replay command flow and clears the commander's
				// stored past frames.
				Scene.Synchronization.CommandFlow = SynchronizationComponent.CommandFlowType.REPLAY;
				
				Scene.Commander.PastFrames.Clear();
			}
			
			if (hud != null)
			{
				hud.DispatchEvent("ON_BATTLE_FINISHED", null);
				RecordingManager.TryStopRecordBattle();
			}
		}

		// Updates the stored opponent entry with the newest data: level, keep level, medals, name and lootable resources.
		// Skipped for duels.
		public void UpdateOpponentDetails()
		{
			// The opponent's entry is found by credential in the local player's Opponents list.
			// Nothing changes when no entry matches or when no keep is active in the scene.
			ResourcesComponent gameplayResourcesComponent = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<ResourcesComponent>();
			GameObject tempPlayer = PlayerProfileSceneExtentions.GetPlayer(Scene,true);
			if (tempPlayer != null && !IsPVPDuel)
			{
				PlayerProfileComponent player =tempPlayer.GetComponent<PlayerProfileComponent>();
				string credential = player.Credential;
				PlayerProfileComponent profile = PlayerProfileSceneExtentions.GetPlayer(Scene,false).GetComponent<PlayerProfileComponent>();
				 
				 
				PlayerProfileComponent.Opponent opponent = profile.Opponents.FirstOrDefault(x=>x.Credential == credential);
				if(opponent != null)
				{
					KeepComponent keepComponent = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
					if(keepComponent != null)
					{
						opponent.PlayerLevel = player.Level;
						// The keep level is the UpgradeComponent level of the first active keep
						// found.
						opponent.KeepLevel = keepComponent.GameObject.GetComponent<UpgradeComponent>().Level;
						opponent.Medals = player.NumMedals;
						opponent.Name = player.PlayerName;
						if(opponent.LootableResources == null)
						{
							// The list is created once if missing, then cleared and refilled in
							// enum order with one lootable amount per resource type.
							opponent.LootableResources = new List<int>(ResourcesComponent.ResourceType.Gold.Count());
						}
						opponent.LootableResources.Clear();
						foreach (ResourcesComponent.ResourceType resourceType in ResourcesComponent.ResourceType.Gold.GetAllItems<ResourcesComponent.ResourceType>())
						{
							opponent.LootableResources.Add(gameplayResourcesComponent.GetLootableResources(resourceType));
						}
					}
				}
			}
		}


		/// <summary>
		/// Raises onBattleFinished with the victory flag, rings and map pieces computed earlier.
		/// Unless DoNotShowResultScreen is set, it then opens the duel screen for PvP duels and the
		/// normal results screen otherwise.
		/// </summary>
		private void ShowResults()
		{
			if (onBattleFinished != null)
			{
				OnBattleFinishedArgs args = new OnBattleFinishedArgs();
				args.Victory = resultsVictory;
				args.RingsWon = resultRings;
				args.MapPiecesWon = resultMapPieces;
				onBattleFinished(this, args);
			}

			if (!DoNotShowResultScreen)
			{
				if (IsPVPDuel)
				{
					ShowDuelResultsScreen();
				}
				else
				{
					ShowResultsScreen();
				}
			}
		}

	}
}
