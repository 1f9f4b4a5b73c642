/*
 * Ends an attack battle and builds the data for the attack intro screen. Unit deaths and spell
 * ends call IsDefeated, and a loss goes to StartResultPhase, which stores the result fields and
 * switches CurrentBattlePhase to Results or DuelResults. Retreat and Surrender are RPC entry
 * points that must first pass Command or DefenderCommand; they then order each live attacking
 * soldier to retreat. When no opponent player object exists, the intro and the opponent name and
 * level come from the single-player map tables, matched on Scene.CurrentLevelPath.
 */
using Ixtarex.Engine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
	partial class AttackPhaseComponent : Component
	{
		// Result phase
		public void StartResultPhase(bool victory, string msgId, GameTrackingManagerComponent.TrackingAttackResult trackResult)
		{
			// Once either results phase is reached, later calls return at once, so the first
			// reported outcome is kept. Without this guard, a spell end and a death that both
			// detect defeat would overwrite the stored results and play the sounds twice.
			if (CurrentBattlePhase == BattlePhase.Results || CurrentBattlePhase == BattlePhase.DuelResults)
				return;

			MenuManager.HideFlashFlatBars();

			// Both branches store the same five result fields. Only the non-duel branch plays
			// sounds and tags the replay, and the duel branch sets DuelResults instead of Results.
			if (IsPVPDuel)
			{
				resultsVictory = victory;
				resultsTimeLeft = phaseTimer.Seconds;
				resultsFoodLeft = numRespawns;
				resultsMsgId = msgId;
				trackingResult = trackResult;

				CurrentBattlePhase = BattlePhase.DuelResults;
			}
			else
			{
				resultsVictory = victory;
				resultsTimeLeft = phaseTimer.Seconds;
				resultsFoodLeft = numRespawns;
				resultsMsgId = msgId;
				trackingResult = trackResult;

				CurrentBattlePhase = BattlePhase.Results;

				// Two sounds can play on one result. A victory plays BattleWonSfx and then
				// VictorySfx, and each is skipped only when its own id is empty.
				if (victory && !string.IsNullOrEmpty(BattleWonSfx))
					VoxManager.PlaySound(BattleWonSfx);
				else if (!victory && !string.IsNullOrEmpty(BattleLostSfx))
					VoxManager.PlaySound(BattleLostSfx);
				
				string voiceSfx = resultsVictory ? VictorySfx : DefeatSfx;
				if (!string.IsNullOrEmpty(voiceSfx))
				{
					VoxManager.PlaySound(voiceSfx);
				}

				// The replay tag is added only while the replay is recording, so it marks the
				// frame where the battle ended.
				if( Scene.LevelReplay != null && Scene.LevelReplay.ReplayMode == ReplayComponent.ReplayModeType.Record )
					Scene.LevelReplay.AddTagAtCurrentFrame( BattleEndReplayTag );
			}
		}

		/// <summary>
		/// StartRetreatPhase has the standard event-handler signature. In a duel the defending
		/// client goes through Surrender, which is gated by DefenderCommand; every other client
		/// uses Retreat, which is gated by Command.
		/// </summary>
		void StartRetreatPhase( object sender, EventArgs args )
		{
			MenuManager.HideFlashFlatBars();

			if( IsPVPDuel && Scene.Synchronization.IsDefendingClient)
			{
				Surrender();
			}
			else
			{
				Retreat();
			}
		}

		[RPC]
		public bool Retreat()
		{
			// When Command("Retreat") returns false, the method returns false and changes no
			// state.
			if (!this.Command("Retreat"))
			{
				return false;
			}

			// After a duel has reached DuelResults, the call still returns true but leaves the
			// phase and the soldiers as they are.
			if (CurrentBattlePhase != BattlePhase.DuelResults)
			{
				CurrentBattlePhase = BattlePhase.Retreat;

				// Disposed entries are skipped. Every other entry must carry a SoldierComponent,
				// because the result of GetComponent is used without a check.
				foreach (GameObject go in objectTracker.AttackingSoldiers)
				{
					if (!go.IsDisposed())
					{
						SoldierComponent soldier = go.GetComponent<SoldierComponent>();
						soldier.Retreat();
					}
				}

				// The retreat sound is skipped on a headless scene, but the phase change and the
				// soldier orders still happen.
				if (!Scene.Headless)
				{
					if (!string.IsNullOrEmpty(RetreatSfx))
					{
						VoxManager.PlaySound(RetreatSfx);
					}
				}
			}

			return true;
		}

		[RPC]
		public bool Surrender()
		{
			if (!this.DefenderCommand("Surrender"))
			{
				return false;
			}

			// The phase changes only during DuelDeploy or DuelBattle. In any other phase the call
			// returns true with no effect. Surrender then retreats the attacking soldiers, just as
			// Retreat does.
			if (CurrentBattlePhase == BattlePhase.DuelDeploy || CurrentBattlePhase == BattlePhase.DuelBattle)
			{
				CurrentBattlePhase = BattlePhase.Surrender;

				foreach( GameObject go in objectTracker.AttackingSoldiers )
				{
					if( !go.IsDisposed() )
					{
						SoldierComponent soldier = go.GetComponent<SoldierComponent>();
						soldier.Retreat();
					}
				}

				if( !Scene.Headless)
				{
					if (!string.IsNullOrEmpty(RetreatSfx))
					{
						VoxManager.PlaySound(RetreatSfx);
					}
				}
			}

			return true;
		}

		// Event triggers
		void OnSpellEnded()
		{
			// Both branches do the same thing: a defeat after a spell ends is recorded as a loss
			// by death (LossKilled).
			if (IsPVPDuel)
			{
				if (IsDefeated())
				{
					StartResultPhase(false, StrIdLossDeathMsg, GameTrackingManagerComponent.TrackingAttackResult.LossKilled);
				}
			}
			else
			{
				if (IsDefeated())
					StartResultPhase(false, StrIdLossDeathMsg, GameTrackingManagerComponent.TrackingAttackResult.LossKilled);			
			}
			
		}

		/// <summary>
		/// The battle is lost when no respawn is possible and no usable soldier remains. Living
		/// soldiers count as none when none of them is deployed and every deployable node is
		/// shielded. Example: three soldiers, none deployed, two nodes that can deploy and are both
		/// shielded, and no respawn, so the result is defeated.
		/// </summary>
		bool IsDefeated()
		{
			bool canRespawn = CanRespawnSoldier();
			bool hasSoldier = HasSoldierAlive();
			
			if (hasSoldier)
			{
				bool noDeployed = objectTracker.AttackingSoldiers.All( x => !x.GetComponent<SoldierComponent>().Deployed );
				List<DeployNodeComponent> activeNodes = Scene.EnumerateActiveComponents<DeployNodeComponent>().Where( x => x.CanDeploy ).ToList();
				// An empty node list gives false on purpose. All on an empty list would return
				// true, which would wrongly treat undeployed soldiers as unusable when no node can
				// deploy.
				bool shieldedNodes = activeNodes.Count > 0 ? activeNodes.All( x => x.IsNodeShielded ) : false;

				if (noDeployed && shieldedNodes)
					hasSoldier = false;
			}			

			return !canRespawn && !hasSoldier;
		}

		bool CanRespawnSoldier()
		{
			// Respawn needs food to be enabled and at least one active node that has respawn
			// enabled and whose RespawnCost passes CanRespawn.
			return FoodEnabled && Scene.EnumerateActiveComponents<DeployNodeComponent>().Any( x => x.IsRespawnEnabled && CanRespawn( x.RespawnCost ) );
		}

		bool HasSoldierAlive()
		{
			// When MinNumUnitsAliveToWin is above 1, the count must exceed it. Otherwise any
			// soldier counts. Example: with a minimum of 3, four soldiers are needed; with a
			// minimum of 1 or 0, one soldier is enough.
			return objectTracker.AttackingSoldiers.Count() > (MinNumUnitsAliveToWin > 1 ? MinNumUnitsAliveToWin : 0);
		}

		void OnAttackingSoldierDeath(GameObject deadSoldier)
		{
			// Listeners are told about the death before any defeat check runs.
			if (OnAttackingUnitDeath != null)
				OnAttackingUnitDeath( this, EventArgs.Empty );
			if(deadSoldier.GetComponent<HeroComponent>() != null)
			{
				// A hero death clears the tracked hero and pushes 0% hero life to the HUD.
				currentHero = null;
				currentHealthRatio = -1.0f; // reset
				if(hud!=null)
				{
					hud.DispatchEvent("UPDATE_HERO_LIFE_PERCENTAGE",new Dictionary<string, object>() {
						{"hpLeft", 0f},
						{"hpLeftString", LocalizationManager.FormatString("menu.PercentageFormat", 0)}
					});
				}
			}
			// Defeat is checked first, so the sound cues below play only while the battle goes on.
			// Both defeat branches record the same LossKilled result.
			if(IsPVPDuel && IsDefeated())
			{
				StartResultPhase(false, StrIdLossDeathMsg, GameTrackingManagerComponent.TrackingAttackResult.LossKilled);
			}else if(IsDefeated())
			{
				StartResultPhase(false, StrIdLossDeathMsg, GameTrackingManagerComponent.TrackingAttackResult.LossKilled);
			}
			else if (deadSoldier.GetComponent<HeroComponent>() != null)
			{
				VoxManager.PlaySound(HeroKilledArmyAliveSfx);
			}
			else if (objectTracker.AttackingSoldiers.Count() == 0)
			{
				VoxManager.PlaySound(RespawnArmySfx);
			}
			else if (!CanDeployAnyTroop() && !deadSoldier.GetComponent<SoldierComponent>().IsSummon && objectTracker.AttackingSoldiers.Count() == 1 && objectTracker.AttackingSoldiers.Any( x => x.GetComponent<HeroComponent>() != null ))
			{
				VoxManager.PlaySound(ArmyKilledHeroAliveSfx);
			}
		}
		void OnDefendingSoldierDeath(GameObject deadSoldier )
		{
			if (onDefendingUnitDeath != null)
				onDefendingUnitDeath( this, EventArgs.Empty );
		}

		// Accessors
		public bool HasWon(out int numStars)
		{
			// numStars stays 0 unless a results phase is active, the client won, and
			// raidScoreManager exists to compute it.
			numStars = 0;
			if ((currentBattlePhase == BattlePhase.Results || currentBattlePhase == BattlePhase.DuelResults) && IsClientVictory)
			{
				if (raidScoreManager != null)
				{
					raidScoreManager.CalculateFinalScore(IsClientVictory, out numStars);
				}
			}

			return (currentBattlePhase == BattlePhase.Results || currentBattlePhase == BattlePhase.DuelResults) && IsClientVictory;
		}

		string GetObjectiveString()
		{
			string objective = "";

			// Any other winning condition returns an empty objective.
			switch (WinningCondition)
			{
			case WinningScenario.DestroyAllBuildings:
				objective = LocalizationManager.ResolveStringId(DestroyAllBuildingsObjectiveMsg);
				break;
			case WinningScenario.DestroyAllBuildingType:
				// Only buildings whose template matches WinningBuildingType are counted. With
				// none, the objective stays empty.
				IEnumerable<BuildingComponent> buildingsOfType = Scene.EnumerateActiveComponents<BuildingComponent>().Where( x => x.Template != null && x.Template == WinningBuildingType );
				int count = buildingsOfType.Count();
				if( count > 0 )
				{
					string name = buildingsOfType.First().GameObject.Name;
					// The message id is built from the first match's object name and a plural tag.
					// For example, a count of 2 gives "Plural" and a count of 1 gives "Singular".
					objective = LocalizationManager.ResolveStringId( String.Format(DestroyBuildingTypeObjectiveMsg, name, count > 1 ? "Plural" : "Singular" ) );
				}
				break;
			case WinningScenario.DestroyTheKeep:
				BuildingComponent townhall = Scene.EnumerateActiveComponents<BuildingComponent>().FirstOrDefault( x => x.IsMainBuilding );
				// If there is no main building or it has no display id, an empty name is passed
				// into the format.
				string buildingName = townhall != null && townhall.DisplayNameId != null ? LocalizationManager.ResolveStringId( townhall.DisplayNameId ) : "";
				objective = LocalizationManager.FormatString(DestroyTheMainBuildingObjectiveMsg, buildingName);
				break;
			case WinningScenario.DefeatTheSorceress:
				objective = LocalizationManager.ResolveStringId( DefeatTheSorceressObjectiveMsg );
				break;
			case WinningScenario.DefeatTheBarbarian:
				objective = LocalizationManager.ResolveStringId( DefeatTheBarbarianObjectiveMsg );
				break;
			default:
				break;
			}

			return objective;
		}

		public string GetPVPDuelObjectiveString()
		{
			// The defending client gets a fixed duel hint and the attacking client gets the normal
			// objective. A client that is neither gets an empty string.
			if (Scene.Synchronization.IsDefendingClient)
			{
				return LocalizationManager.FormatString("menu.DuelObjectifDefendingClient");
			}
			else if (Scene.Synchronization.IsAttackingClient)
			{
				return GetObjectiveString();
			}
			return "";
		}

		public string GetOpponentName()
		{
			// A player object from GetPlayer() supplies the name directly. Otherwise the four map
			// tables are searched by level path, and the first match in the order map,
			// time-limited map, challenge map, PvE map decides the name.
			GameObject opponent = Scene.GetPlayer();
			if(opponent!=null)
			{
				PlayerProfileComponent pp = opponent.GetComponent<PlayerProfileComponent>();
				return pp.PlayerName;
			}
			else
			{
				SinglePlayerMapsComponent spMaps = Scene.GetGameplay().GetComponent<SinglePlayerMapsComponent>();
				SinglePlayerMapsComponent.MapInfo mapInfo = spMaps.Maps.FirstOrDefault( x => x.MapFile == Scene.CurrentLevelPath );
				SinglePlayerMapsComponent.TleMapInfo tleInfo = spMaps.TleMapInfos.FirstOrDefault( x => x.TleMapFile == Scene.CurrentLevelPath );
				SinglePlayerMapsComponent.ChallengeMapInfo challengeInfo = spMaps.ChallengeMapsInfo.FirstOrDefault( x => x.MapFile == Scene.CurrentLevelPath );
				SinglePlayerMapsComponent.NeutralPVEMapInfo pveInfo = spMaps.NeutralPVEMapsInfo.FirstOrDefault( x => x.MapFile == Scene.CurrentLevelPath );
				
				if (mapInfo != null)
				{
					return LocalizationManager.ResolveStringId(mapInfo.DefenderName);
				}
				else if (tleInfo != null)
				{
					GameObject player = Scene.GetPlayer(false);
					PlayerProfileComponent playerProfile = player != null ? player.GetComponent<PlayerProfileComponent>() : null;
					if(playerProfile != null)
					{
						// The first active status whose event resolves is used. Its Progression
						// must be a valid tier index, and the tier must have a non-empty
						// OpponentName.
						PlayerProfileComponent.ActiveTleStatus activeTleStatus = playerProfile.ActiveTles.FirstOrDefault(s => s.GetEvent(Scene) != null);
						TrialOfChampionsEvent tle = activeTleStatus != null ? activeTleStatus.GetEvent(Scene) : null;

						if (tle != null && activeTleStatus.Progression < tle.Tiers.Count && !string.IsNullOrEmpty(tle.Tiers[activeTleStatus.Progression].OpponentName))
						{
							return tle.Tiers[activeTleStatus.Progression].OpponentName;
						}
					}

					ClanComponent pc = player != null ? player.GetComponent<ClanComponent>() : null; 
					// Raid mission indices cover the crystals first, then the cities. With 3
					// crystals and 2 cities, index 1 gives Crystals[1], index 4 gives Cities[1],
					// and index 5 falls through to the map's DefenderName.
					if(IsGuildRaid && pc!=null && pc.ClanRaidManager.HasActiveRaid)
					{
						ForgottenCityEvent fce = Scene.TimeLimitedEvents.GetEventById<ForgottenCityEvent>(pc.ClanRaidManager.ActiveRaid.EventId);
						int levelIndex = player.GetComponent<PlayerProfileComponent>().CurrentRaidMissionIndex;
						if (fce != null)
						{
							int eIndex = pc.ClanRaidManager.ActiveRaid.ConfigIndex;
							int crystalsNbr = fce.Configurations[eIndex].Crystals.Count;
							int citiesNbr = fce.Configurations[eIndex].Cities.Count;
							if (levelIndex >= 0 && levelIndex < crystalsNbr)
							{
								return fce.Configurations[eIndex].Crystals[levelIndex].OpponentName;
							}
							else if (levelIndex-crystalsNbr >= 0 && levelIndex-crystalsNbr < citiesNbr)
							{
								return fce.Configurations[eIndex].Cities[levelIndex-crystalsNbr].OpponentName;
							}
						}
					}

					// This is reached when neither the event tier nor the raid yields a name.
					return LocalizationManager.ResolveStringId(tleInfo.DefenderName);
				}
				else if (challengeInfo != null)
				{
					return LocalizationManager.ResolveStringId(challengeInfo.DefenderName);
				}
				else if (pveInfo != null)
				{
					return LocalizationManager.ResolveStringId(pveInfo.DefenderName);
				}
				else
				{
					return "";
				}
			}

		}

		public string GetOpponentLevel()
		{
			GameObject opponent = Scene.GetPlayer();
			if(opponent!=null)
			{
				PlayerProfileComponent pp = opponent.GetComponent<PlayerProfileComponent>();
				return pp.Level.ToString();
			}
			else
			{
				SinglePlayerMapsComponent spMaps = Scene.GetGameplay().GetComponent<SinglePlayerMapsComponent>();
				SinglePlayerMapsComponent.MapInfo mapInfo = spMaps.Maps.FirstOrDefault( x => x.MapFile == Scene.CurrentLevelPath );
				SinglePlayerMapsComponent.TleMapInfo tleInfo = spMaps.TleMapInfos.FirstOrDefault( x => x.TleMapFile == Scene.CurrentLevelPath );
				SinglePlayerMapsComponent.ChallengeMapInfo challengeInfo = spMaps.ChallengeMapsInfo.FirstOrDefault( x => x.MapFile == Scene.CurrentLevelPath );
				SinglePlayerMapsComponent.NeutralPVEMapInfo pveInfo = spMaps.NeutralPVEMapsInfo.FirstOrDefault( x => x.MapFile == Scene.CurrentLevelPath );
				
				if (mapInfo != null)
				{
					return mapInfo.DefenderLevel;
				}
				else if (tleInfo != null)
				{
					return LocalizationManager.ResolveStringId(tleInfo.DefenderLevel);
				}
				else if (challengeInfo != null)
				{
					return challengeInfo.DefenderLevel;
				}
				else if (pveInfo != null)
				{
					return pveInfo.DefenderLevel;
				}
				else
				{
					return "";
				}
			}
		}

		Dictionary<string, object> NativeGetAttackPhaseIntroInfos()
		{
			// Each entry is an anonymous object or nested dictionary read by the intro screen. The
			// attacker comes from GetPlayer(false) and the defender from GetPlayer(). A missing
			// attacker gets placeholder values.
			Dictionary<string, object> dictAttackPhaseIntro = new Dictionary<string, object>();

			GameObject attacker = Scene.GetPlayer(false);
			GameObject defender = Scene.GetPlayer();

			if (attacker != null)
			{
				PlayerProfileComponent ppc = attacker.GetComponent<PlayerProfileComponent>();
				VIPComponent attvip = attacker.GetComponent<VIPComponent>();
				dictAttackPhaseIntro["attacker"] = new
				{
					id = ppc.PlayerName,
					level = ppc.Level,
					vipLevel = attvip.Level,
					winningStreak = ppc.LivePvPWinningStreak,
					winningStreakMultiplicator = ppc.LivePvPWinningStreakMultiplicator,
					hasBets = attacker.GetComponent<BetManagerComponent>().IsBetActive
				};
			}
			else
			{
				dictAttackPhaseIntro["attacker"] = new
				{
					id = "No Player",
					level = "1",
					vipLevel = 0,
					winningStreak = 1.0f,
					hasBets = false
				};
			}
			if (defender != null)
		   {
				PlayerProfileComponent pp = attacker.GetComponent<PlayerProfileComponent>();
			   PlayerProfileComponent opp = defender.GetComponent<PlayerProfileComponent>();
				ClanComponent clanComponent = attacker.GetComponent<ClanComponent>();
				
				var emblemInfos = new Dictionary<string, object>();

				// Duels compute the medal gain and loss from VanguardComponent, using the client
				// and opposing players. Other battles use the profile medals against the
				// defender's profile.
				if (IsPVPDuel)
				{
					VanguardComponent playerVC = Scene.GetClientPlayer().GetComponent<VanguardComponent>();
					VanguardComponent oppVC = Scene.GetClientOpposingPlayer().GetComponent<VanguardComponent>();
					// At the maximum medal count, fixed text replaces the numeric gain. The
					// minimum check below does the same for the loss.
					if (playerVC.NumVanguardMedals >= playerVC.MaximumNumberOfMedals)
					{
						emblemInfos["victory"] = LocalizationManager.ResolveStringId("menu.VictoryMax");
					}
					else
					{
						emblemInfos["victory"] = LocalizationManager.FormatString("menu.VictoryScore", playerVC.CalculateMedalVariation(true, oppVC));
					}
					if (playerVC.NumVanguardMedals <= playerVC.MinimumNumberOfMedals)
					{
						emblemInfos["defeat"] = LocalizationManager.ResolveStringId("menu.DefeatMin");
					}
					else
					{
						// The loss variation is passed through Abs so the screen shows a positive
						// number.
						emblemInfos["defeat"] = LocalizationManager.FormatString("menu.DefeatScore", GameMath.Abs(playerVC.CalculateMedalVariation(false, oppVC)));
					}
				}
				else
				{
					if(pp.NumMedals >= pp.MaximumNumberOfMedals)
					{
						emblemInfos["victory"] = LocalizationManager.ResolveStringId("menu.VictoryMax");
					}
					else
					{
						emblemInfos["victory"] = LocalizationManager.FormatString("menu.VictoryScore", pp.CalculateMedalVariation(true, opp, false));
					}
					if(pp.NumMedals <= pp.MinimumNumberOfMedals)
					{
						emblemInfos["defeat"] = LocalizationManager.ResolveStringId("menu.DefeatMin");
					}
					else
					{
						emblemInfos["defeat"] = LocalizationManager.FormatString("menu.DefeatScore", GameMath.Abs(pp.CalculateMedalVariation(false, opp, false)));
					}
				}

				dictAttackPhaseIntro["medals"] = emblemInfos;
				dictAttackPhaseIntro["medalGuildBonus"] = clanComponent != null ? clanComponent.GetPVPMedalBonus() : 0;

				
				
				ClanComponent oppClanComponent = defender.GetComponent<ClanComponent>();
				VIPComponent defvip = defender.GetComponent<VIPComponent>();
				// A defender in a guild also gets the guild name and emblem. This branch never
				// swaps sides, even in a duel.
				if (oppClanComponent != null && oppClanComponent.HasGuild())
				{
					if (attacker != null)
					{
						dictAttackPhaseIntro["defender"] = new
						{
							id = opp.PlayerName,
							level = opp.Level,
							medalCount = opp.NumMedals,
							guildName = oppClanComponent.Name,
							guildEmblem = new
							{
								bg_color = oppClanComponent.Emblem.Color,
								icon = oppClanComponent.Emblem.Icon,
								icon_color = oppClanComponent.Emblem.Pattern
							},
							vipLevel = defvip.Level,
							winningStreak = opp.LivePvPWinningStreak,
							winningStreakMultiplicator = opp.LivePvPWinningStreakMultiplicator,
							hasBets = defender.GetComponent<BetManagerComponent>().IsBetActive
						};
					}
				}
				else 
				{
					// On the defending client in a duel, the sides are swapped. "defender" is
					// built from the attacker object's data, and "attacker" is overwritten with
					// the defender object's data, replacing the entry set earlier.
					if (IsPVPDuel && Scene.Synchronization.IsDefendingClient)
					{
						VIPComponent vipComp = attacker.GetComponent<VIPComponent>();
						dictAttackPhaseIntro["defender"] = new
						{
							id = pp.PlayerName,
							level = pp.Level,
							medalCount = pp.NumMedals,
							vipLevel = vipComp.Level,
							winningStreak = pp.LivePvPWinningStreak,
							winningStreakMultiplicator = pp.LivePvPWinningStreakMultiplicator,
							hasBets = attacker.GetComponent<BetManagerComponent>().IsBetActive
						};

						dictAttackPhaseIntro["attacker"] = new
						{
							id = opp.PlayerName,
							level = opp.Level,
							vipLevel = defvip.Level,
							winningStreak = opp.LivePvPWinningStreak,
							winningStreakMultiplicator = opp.LivePvPWinningStreakMultiplicator,
							hasBets = defender.GetComponent<BetManagerComponent>().IsBetActive
						};
					}
					else
					{
						dictAttackPhaseIntro ["defender"] = new
						{
							id = opp.PlayerName,
							level = opp.Level,
							medalCount = opp.NumMedals,
							vipLevel = defvip.Level,
							winningStreak = opp.LivePvPWinningStreak,
							winningStreakMultiplicator = opp.LivePvPWinningStreakMultiplicator,
							hasBets = defender.GetComponent<BetManagerComponent>().IsBetActive
						};
					}

				}
			}
			else
			{
				// Without a defender object, the name and level come from the map-table lookups.
				dictAttackPhaseIntro["defender"] = new
				{
					id = GetOpponentName(),
					level = GetOpponentLevel(),
					vipLevel = 0,
					winningStreak = 1.0f,
					hasBets = false
				};
			}

			dictAttackPhaseIntro["isDuel"] = IsPVPDuel;
			dictAttackPhaseIntro["isFriend"] = IsFriendMission;
			
			dictAttackPhaseIntro["objective"] = GetObjectiveString();

			// In a duel, the duel objective replaces the one computed just above.
			if(IsPVPDuel)
			{
				dictAttackPhaseIntro["objective"] = GetPVPDuelObjectiveString();
			}

			dictAttackPhaseIntro["displayIntro"] = ShowMissionIntro;

			// Emblem score values used in the attack phase intro
			dictAttackPhaseIntro["victoryScore"] = LocalizationManager.FormatString("menu.VictoryScore", 50);
			// Both values are fixed numbers passed to the format, separate from the computed
			// "medals" entries.
			dictAttackPhaseIntro["defeatScore"] = LocalizationManager.FormatString("menu.DefeatScore", 25);
			dictAttackPhaseIntro["isRecording"] = RecordingManager.IsRecording();
			// This is true for every non-duel battle. In a duel it is true only when the attacker
			// object is the client player.
			dictAttackPhaseIntro["isClientAttacker"] = !IsPVPDuel || (attacker != null && attacker == Scene.GetClientPlayer());

			return dictAttackPhaseIntro;
		}

		void NativeOnBattleBriefEnds()
		{
			// Only duels with a HUD react here. Phase None also shows the waiting hint, and every
			// phase except DuelDeploy sends BATTLE_OPTION_NONE.
			if(IsPVPDuel)
			{
				if(hud != null)
				{
                    if (CurrentBattlePhase == BattlePhase.None)
						hud.ShowTextHint(LocalizationManager.ResolveStringId("menu.WaitingForOpponentHint"), 60, 3, null, true);
					if (CurrentBattlePhase == BattlePhase.DuelDeploy)
						hud.DispatchEvent("BATTLE_OPTION_ATTACK");
					else
						hud.DispatchEvent("BATTLE_OPTION_NONE");
				}
			}
		}
	}
}
