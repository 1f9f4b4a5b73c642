/*
 * Checks and charges the currency cost of attacks, and moves the player profile between the build,
 * vanguard, attack, visit and PvP duel scenes. Costs come from the "Building01" table by keep
 * level, or from chapter map info for PVE. CanPayAttackCost accepts a shortfall only when the gem
 * converter can turn it into a gem price the player can meet. ConfirmAttackFunded runs the same
 * check for native UI callers but returns a status code, and may open a pay-with-gems popup whose
 * answer calls PayAttackCost, which charges AttackCostCurrency and records a tracking entry. The
 * native exit methods return to build mode through an OnShowResultScreenEnded handler, a fade-out,
 * or directly.
 */
namespace Game
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ixtarex.Engine;
    using Ixtarex.Sequences;
    using System.Globalization;
    using Ixtarex.Util;

	partial class PlayerProfileComponent : PropertyTableComponent
	{
    #region Code

        /// <summary>
        /// Checks vanguard troops and the live PvP cost before sending the command, so a player who
        /// cannot pay never issues it. After a successful command, an empty opponentCredential
        /// still makes the method fail: the server reports OpponentDisconnected and both sides
        /// return false.
        /// </summary>
        [RPC]
        public bool AttackPvPOpponentDuel(string opponentCredential)
        {
            if (!HasVanguardTroopsCheck(false)) return false;

            // The live duel cost reads the "LivePVPAttackCost" column of the keep level table
            // rather than the ordinary "AttackCost" column.
            List<CurrencyAmount> attackCost = GetLivePVPAttackCost();

            if (!CanPayAttackCost(attackCost)) return false;

            if (!this.Command("AttackPvPOpponentDuel", opponentCredential)) return false;

            // BuildScene is the default map; only a client that is not connected to a room swaps
            // it below.
            string map = BuildScene;
            if (!Scene.Synchronization.IsServer && Scene.RoomClient.State != RoomClientComponent.ConnectionState.Connected)
            {
                // I need to do this even in headless mode and in singleton mode because the map is not created yet and we cannot get a map valid for multiplayer in the game logic thread
                map = singlePlayerMaps.HackGetRandomMultiplayerMap();
            }

            if (!string.IsNullOrEmpty(opponentCredential))
            {
                // The cost list computed above is passed on with the opponent credential; nothing
                // is deducted in this method itself.
                LoadAttackMission(map, PhaseComponent.Phase.Attack, PhaseComponent.MissionType.PVPDuel, attackCost, false, opponentCredential);

                if (Scene.IsServer())
                {
                    // Only the server saves the profile after the duel mission is loaded.
                    profile.SaveProfile(false);
                }

                return true;
            }
            else
            {
                if (Scene.IsServer())
                {
                    Scene.Synchronization.SetError((int)SynchronizationComponent.ErrorModules.Player, (int)SynchronizationComponent.Errors.OpponentDisconnected, "menu.SearchingForOpponent", "menu.Error_NoOpponent");
                }
                return false;
            }
        }

        /// <summary>
        /// The maintenance check runs before the command, so nothing is sent while vanguard is
        /// under maintenance. SaveBuildPhaseInfos is called before LoadMission switches to
        /// VanguardScene, and PendingPointcut is set only after the load has been requested.
        /// </summary>
        [RPC]
        public bool GoToVanguardBuildPhase()
        {
            if (MaintenanceEvent.CheckForMaintenance(this.Scene, MaintenanceEvent.Maintenancable.Vanguard)) { return false; }
            if (!this.Command("GoToVanguardBuildPhase")) return false;

            SaveBuildPhaseInfos();
            profile.LoadMission(VanguardScene, PhaseComponent.Phase.Build, PhaseComponent.MissionType.VanguardBuild, false, "", "");

            profile.PendingPointcut = true;
            return true;
        }

        /// <summary>
        /// Finds the "Building01" row whose "Level" field equals keepLevel and reads columnName
        /// from it as a gold amount. For example, keepLevel 5 with the default column returns one
        /// Gold entry holding the level-5 AttackCost cell. If the table is absent, the result is a
        /// single entry with an empty currency and amount 0.
        /// </summary>
        List<CurrencyAmount> GetAttackCostBasedOnKeepLevel(int keepLevel, string columnName = "AttackCost")
        {
            List<CurrencyAmount> cost = new List<CurrencyAmount>()
            {
                new CurrencyAmount()
                {
                    Currency = "",
                    Amount = 0
                },
            };

            Ixtarex.Engine.Database.Table keepLevelTable;
            if (Database.Tables.TryGetValue("Building01", out keepLevelTable))
            {
                cost = new List<CurrencyAmount>()
                {
                    new CurrencyAmount()
                    {
                        Currency = "Gold",
                        Amount = Convert.ToInt32(keepLevelTable.GetCellByFieldValue<int>("Level",keepLevel, columnName),CultureInfo.InvariantCulture),
                    },
                };
            }
            return cost;
        }


        /// <summary>
        /// Uses the player's own keep level with the default "AttackCost" column.
        /// </summary>
        List<CurrencyAmount> GetAttackCost()
        {
            return GetAttackCostBasedOnKeepLevel(KeepLevel);

        }

        List<CurrencyAmount> GetLivePVPAttackCost()
        {
            return GetAttackCostBasedOnKeepLevel(KeepLevel, "LivePVPAttackCost");

        }

        /// <summary>
        /// A neutral PVE target is priced by its own KeepLevel, not the player's.
        /// </summary>
        List<CurrencyAmount> GetNeutralPVEAttackCost(NeutralPVEInfo neutralPVE )
        {
            return GetAttackCostBasedOnKeepLevel(neutralPVE.KeepLevel);

        }

        /// <summary>
        /// chapterID indexes singlePlayerMaps.Chapters, and that chapter's ChapterNumber selects
        /// its maps; missionID is a zero-based index into those maps in the order
        /// GetAllMapsByChapter returns them. For a chapter with 3 maps, missionID 3 fails the
        /// bounds check and the empty-currency, zero-amount entry is returned.
        /// </summary>
        List<CurrencyAmount> GetPVEAttackCost(int chapterID, int missionID)
        {
            List<CurrencyAmount> cost = new List<CurrencyAmount>()
            {
                new CurrencyAmount()
                {
                    Currency = "",
                    Amount = 0
                },
            };

            List<SinglePlayerMapsComponent.MapInfo> missions = singlePlayerMaps.GetAllMapsByChapter(singlePlayerMaps.Chapters[chapterID].ChapterNumber).ToList();

            if (missionID < missions.Count)
                cost = missions[missionID].AttackCost;

            return cost;
        }

        /// <summary>
        /// If the combined cost list is at least partially in gold, we need to be able to convert gems -> gold to get the right number of current gold
        /// The amounts of the cost list get replaced with numbers less than or equal to the requirement as:
        ///                                                 <  0 => no isAntranceFee required    (Hero Mall, GoToVanguardBuildPhase)
        ///                                                 == 0 => client request(probably to display)
        ///                                                 >  0 => fully funded                  (AttackPvP, StartVanguardMission)
        /// Notes:   The client doesn't know exactly what vanguard costs(could change), but should predict and display accurately. Hard checks are done in command, but should never fail.
        ///          Keep Level determines attack cost, so two opponents may have different requirements.
        ///          Combining is done just to simplify and prevent old regressions when the cost was converted to a list, not on purpose.
        /// </summary>
        public bool CanPayAttackCost(List<CurrencyAmount> cost)
        {
            // The result of Combine isn't assigned, so any change it makes lands on the list the
            // caller passed in.
            cost.Combine();
            List<CurrencyAmount> missingCurrencies;

            // An empty list is payable without asking the currency manager; otherwise HasCurrency
            // fills missingCurrencies with the shortfall used below.
            if (cost.Count == 0 || currencyManager.HasCurrency(cost, out missingCurrencies, GameObject))
                return true;

            GemConverterComponent gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();

            // If the shortfall cannot be priced in gems at all, the attack cannot be paid,
            // whatever the gem balance.
            if (!gemConverter.CanBeConverted(missingCurrencies))
            {
                return false;
            }

            // For example, if 200 gold is missing and the converter prices it at 4 gems, the
            // attack is payable when Gems is 4 or more.
            int gemCost = gemConverter.ConvertCurrencyToGem(missingCurrencies);
            return Gems >= gemCost;
        }

        /// <summary>
        /// In the kingdom (Build phase with Build mission type), live counts are copied into a
        /// four-slot list indexed by each ResourceType's ToInt value, so every value must fall in 0
        /// to 3. Elsewhere the stored LastSavedResourcesAmount list is returned as is.
        /// </summary>
        public List<int> GetLastKnownResourcesAmount()
        {
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)//In Kingdom we have the just updated values
            {
                List<int> amounts = new List<int> { 0, 0, 0, 0 };

                ResourcesComponent resources = Scene.GetGameplay().GetComponent<ResourcesComponent>();
                foreach (ResourcesComponent.ResourceType type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
                {
                    amounts[type.ToInt()] = (int)resources.GetResource(type).Count;
                }
                return amounts;
            }
            else // In Vanguard we have the last submitted amounts
            {
                return LastSavedResourcesAmount;
            }
        }

        /// <summary>
        /// Same choice as GetLastKnownResourcesAmount, but reads each resource's Capacity, or
        /// returns LastSavedResourcesCapacity outside the kingdom.
        /// </summary>
        public List<int> GetLastKnownResourcesCapacity()
        {
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)//In Kingdom we have the just updated values
            {
                List<int> capacities = new List<int> { 0, 0, 0, 0 };

                ResourcesComponent resources = Scene.GetGameplay().GetComponent<ResourcesComponent>();
                foreach (ResourcesComponent.ResourceType type in Enum.GetValues(typeof(ResourcesComponent.ResourceType)))
                {
                    capacities[type.ToInt()] = resources.GetResource(type).Capacity;
                }
                return capacities;
            }
            else //In Vanguard we have the last submitted amounts
            {
                return LastSavedResourcesCapacity;
            }
        }

        /// <summary>
        /// Charges AttackCostCurrency. When everything is owned, all of it is removed in kind.
        /// Otherwise, if the shortfall is convertible, the owned part is removed in kind and the
        /// shortfall is paid in gems. When gems are short, the method returns without charging or
        /// tracking. When the shortfall is not convertible, nothing is removed and paidCurrency
        /// stays empty.
        /// </summary>
        public void PayAttackCost()
        {
            List<CurrencyAmount> paidCurrency = new List<CurrencyAmount>();
            List<CurrencyAmount> missingCurrencies;

            if (currencyManager.HasCurrency(AttackCostCurrency, out missingCurrencies, GameObject))
            {
                currencyManager.RemoveCurrency(AttackCostCurrency, GameObject);
                paidCurrency = AttackCostCurrency;
            }
            else
            {
                GemConverterComponent gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
                if (gemConverter.CanBeConverted(missingCurrencies))
                {
                    // currencyCost is the attack cost after the shortfall is subtracted, the part
                    // the player can pay in kind. For example, a 500 gold cost with 200 missing
                    // leaves 300 gold here, and the missing 200 becomes the single "Gem" entry
                    // below.
                    List<CurrencyAmount> currencyCost = AttackCostCurrency.Substract(missingCurrencies);
                    List<CurrencyAmount> gemCost = new List<CurrencyAmount>() { new CurrencyAmount { Currency = "Gem", Amount = gemConverter.ConvertCurrencyToGem(missingCurrencies) } };

                    // Gems are checked before either removal, so neither list is taken unless both
                    // can be.
                    if (currencyManager.HasCurrency(gemCost, GameObject))
                    {
                        currencyManager.RemoveCurrency(currencyCost, GameObject);
                        currencyManager.RemoveCurrency(gemCost, GameObject);
                        paidCurrency = currencyCost.Concat(gemCost).ToList();
                    }
                    else return;
                }
            }

            AttackPhaseComponent attackPhaseComp = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();

            var battleCompletedTrackingInfos = new GameTrackingManagerComponent.BattleCompletedTrackingInfos();
            if (attackPhaseComp == null) return; //something went wrong..
            // A tracking entry is written only for a battle with a non-empty BattleId and a cost
            // with at least one non-zero amount.
            if (attackPhaseComp == null || string.IsNullOrEmpty(attackPhaseComp.BattleId) || !AttackCostCurrency.Any(x => x.Amount != 0)) return;
            battleCompletedTrackingInfos.BattleId = attackPhaseComp.BattleId;
            battleCompletedTrackingInfos.PaidAttackCost = new GameTrackingManagerComponent.PaidAttackCost(AttackCostCurrency, missingCurrencies, paidCurrency, attackPhaseComp != null ? attackPhaseComp.BattleId : "");
            // The entry is kept in OldBattlesTrackingInfos, and the application's fromBattle flag
            // is raised.
            this.OldBattlesTrackingInfos.Add(battleCompletedTrackingInfos);
            GameApplication.Instance.fromBattle = true;
        }

        /// <summary>
        /// type selects the cost source. 1 is the player's keep level cost; 2 uses id as the key
        /// into CurrentNeutralPVEs; 4 uses the active time-limited event whose EventId equals id.
        /// Types 3, 5 and any other value leave attackCost as the empty list created above. The int
        /// result is ConfirmAttackFunded's status.
        /// </summary>
        public int NativeConfirmAttackFunded(int type, string id = null)
        {
            List<CurrencyAmount> attackCost = new List<CurrencyAmount>();
            switch (type)
            {
                case 1:
                    attackCost = GetAttackCost();
                    break;
                case 2:
                    NeutralPVEInfo npve;
                    CurrentNeutralPVEs.TryGetValue(id, out npve);
                    attackCost = GetNeutralPVEAttackCost(npve);
                    break;
                case 3:

                    break;

                case 4:
                    ActiveTleStatus activeTle = ActiveTles.FirstOrDefault(x => x.EventId.Equals(id));
                    attackCost = GetTLEAttackCost(activeTle);
                    break;

                case 5:

                    break;

            }

            return ConfirmAttackFunded(attackCost);
        }

        /// <summary>
        /// Prices a story mission by chapter index and zero-based mission index, then reports the
        /// same status codes as NativeConfirmAttackFunded.
        /// </summary>
        public int NativeConfirmPVEAttackFunded(int chapterID, int missionID)
        {
            List<CurrencyAmount> attackCost = GetPVEAttackCost(chapterID, missionID);
            return ConfirmAttackFunded(attackCost);
        }

        /// <summary>
        /// Returns 1 when the cost is covered or no gem popup could be shown, 0 when the popup is
        /// open and awaiting an answer, and 2 when the shortfall cannot be converted. Unlike
        /// CanPayAttackCost, the list is not combined first.
        /// </summary>
        int ConfirmAttackFunded(List<CurrencyAmount> attackCost)
        {
            int returnStatus = 0;

            currencyManager.HasCurrency(attackCost, out var missingCurrencies, GameObject);
            if (missingCurrencies.Count == 0)//the combined cost list should always be only negative or positive so this would only be the case if everything is good to go
            {
                returnStatus = 1;
            }
            else
            {
                Action<Dictionary<string, object>> action = null;
                var gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();

                if (gemConverter.CanBeConverted(missingCurrencies))
                {
                    // The listener is registered before the popup opens so an answer cannot be
                    // missed. It removes itself on the first answer and calls PayAttackCost, which
                    // charges AttackCostCurrency, only when "pay" is true. popupListener holds one
                    // pending listener at a time.
                    popupListener = hud.AddEventListener("PAYGEM_POPUP_PROMPT", action = (args) =>
                    {
                        hud.RemoveEventListener(popupListener);
                        popupListener = null;
                        if ((bool)args["pay"])
                        {
                            PayAttackCost();
                        }
                    });

                    // When the popup is not shown, the listener is removed at once, so a later
                    // PAYGEM_POPUP_PROMPT event cannot trigger a payment.
                    if (!hud.ShowPayAttackCostPopup(missingCurrencies))
                    {
                        returnStatus = 1;
                        hud.RemoveEventListener(popupListener);
                        popupListener = null;
                    }
                    else returnStatus = 0;
                }
                else
                {
                    // When gems themselves are missing, DispatchEventNoGems gets the summed
                    // missing gem amount; otherwise a generic not-enough-resource message is
                    // shown.
                    if (missingCurrencies.Any(x => x.Currency == "Gem")) DispatchEventNoGems(missingCurrencies.Where(x => x.Currency == "Gem").Sum(x => x.Amount));
                    else hud.ShowErrorMessage("menu.NotEnoughResourceMsg");
                    returnStatus = 2; //show popup
                }
            }
            return returnStatus;
        }

        /// <summary>
        /// Returns false only when CurrentTLEId names a TrialOfChampionsEvent of the Challenges
        /// type. With no TLE id, or an id that finds no such event, battle prep stays enabled.
        /// </summary>
        bool NativeEnableBattlePrep()
        {
            if (!string.IsNullOrEmpty(CurrentTLEId))
            {
                TrialOfChampionsEvent trialEvent = Scene.TimeLimitedEvents.GetEventById<TrialOfChampionsEvent>(CurrentTLEId);
                if (trialEvent!= null && trialEvent.TrialType == TrialOfChampionsEvent.TrialTypes.Challenges)
                {
                   return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An empty credential is rejected before any command is sent. The visit loads the build
        /// scene in the Visit phase with an empty cost list.
        /// </summary>
        [RPC]
        public bool VisitPvPPlayer(string credential)
        {
            if (string.IsNullOrEmpty(credential)) return false;

            if (!this.Command("VisitPvPPlayer", credential))
            {
                return false;
            }
            string map = BuildScene;
            LoadAttackMission(map, PhaseComponent.Phase.Visit, PhaseComponent.MissionType.PvP, new List<CurrencyAmount>(), false, credential);
            return true;
        }

        /// <summary>
        /// Acts only while scouting. With CurrentRevenge at -1, the world map is opened at a
        /// chapter and level position; otherwise build mode is entered directly. The
        /// WORLD_MAP_CLOSED listener is added before the map is shown, even when there is no
        /// AttackPhaseComponent and the map is never dispatched.
        /// </summary>
        public void NativeExitScoutingMode()
        {
            if (Scene.GetGlobalComponent<PhaseComponent>().IsScouting)
            {
                if (CurrentRevenge == -1)
                {
                    hud.AddEventListener("WORLD_MAP_CLOSED", new Action<Dictionary<string, object>>(OnWorldMapClosed));

                        AttackPhaseComponent attackPhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
                    if (attackPhase != null)
                    {
                        int chapterId = -1;
                        int levelId = 0;
                        if (attackPhase.IsPVP)
                        {
                            chapterId = -1;
                            // The credential of the scene player's profile is matched against
                            // Opponents, and levelId becomes that opponent's Position, or stays 0
                            // when none matches.
                            string opponentCred = Scene.GetPlayer().GetComponent<PlayerProfileComponent>().Credential;
                            var opponent = Opponents.FirstOrDefault(x => x.Credential.Equals(opponentCred));
                            if (opponent != null)
                            {
                                levelId = opponent.Position;
                            }
                        }
                        else if (attackPhase.IsPVE)
                        {
                            // Story maps report a zero-based chapter and their index within it:
                            // the third map of chapter 2 gives (1, 2). Neutral PVE targets use
                            // chapter -1 and their Position, and TLE attacks keep (-1, 0).
                            var currMap = singlePlayerMaps.Maps.FirstOrDefault(x => Scene.CurrentLevelPath.Equals(x.MapFile));
                            if (currMap != null)
                            {
                                chapterId = currMap.ChapterNumber - 1;
                                List<SinglePlayerMapsComponent.MapInfo> maps = singlePlayerMaps.GetAllMapsByChapter(currMap.ChapterNumber).ToList();
                                levelId = maps.FindIndex(x => Scene.CurrentLevelPath.Equals(x.MapFile));
                            }
                            else if (CurrentNeutralPVEs.ContainsKey(Scene.CurrentLevelPath))
                            {
                                chapterId = -1;
                                levelId = CurrentNeutralPVEs[Scene.CurrentLevelPath].Position;
                            }
                        }
                        else if (attackPhase.IsTLE)
                        {
                        }
                        hud.DispatchEvent("SHOW_WORLD_MAP", new Pair<int, int>(chapterId, levelId));//Show World MAP
                        hud.IsCurrentlyInWorldMap = true;
                    }
                }
                else
                {
                    NativeEnterBuildMode();
                }
            }
        }

        /// <summary>
        /// Outside VanguardBuild, closing the map always enters build mode. In VanguardBuild it
        /// does so only when args holds a true "returnToKingdom"; a missing key keeps the player in
        /// vanguard.
        /// </summary>
        void OnWorldMapClosed(Dictionary<string, object> args)
        {
            bool enterBuildMode = true;
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
            {
                bool returnToKingdom = args.ContainsKey("returnToKingdom") ? Convert.ToBoolean(args["returnToKingdom"], CultureInfo.InvariantCulture) : false;
                enterBuildMode = returnToKingdom;
            }
            if (enterBuildMode) { NativeEnterBuildMode(); }
        }

        /// <summary>
        /// Without a handler, a PVP room quits the duel and any other room enters build mode. When
        /// a FaderManagerComponent exists, that step is deferred until the fade-out completes.
        /// </summary>
        public void NativeEnterBuildMode()
        {
            // A handler subscribed to OnShowResultScreenEnded takes over the return completely, and no fade or scene
            // change happens here.
            if (OnShowResultScreenEnded != null)
            {
                OnShowResultScreenEnded(this, EventArgs.Empty);  // I only call OnShowResultScreenEnded if it != null so I don't need to specify any args ( EventArgs.Empty )
            }
            else
            {
                FaderManagerComponent faderManager = Scene.GetGlobalComponent<FaderManagerComponent>();

                if (faderManager != null)
                {
                    if (Scene.RoomClient.RoomCurrentType == RoomClientComponent.RoomType.PVP)
                    {
                        faderManager.FadeOutWithAction(() => { this.QuitPVPDuel(); });
                    }
                    else
                    {
                        faderManager.FadeOutWithAction(() => { this.EnterBuildMode(); });
                    }
                }
                else
                {
                    if (Scene.RoomClient.RoomCurrentType == RoomClientComponent.RoomType.PVP)
                    {
                        QuitPVPDuel();
                    }
                    else
                    {
                        EnterBuildMode();
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors NativeEnterBuildMode, but has no PVP branch and always ends in
        /// EnterBuildModeFromReplay.
        /// </summary>
        public void NativeEnterBuildModeFromReplay()
        {
            if (OnShowResultScreenEnded != null)
            {
                OnShowResultScreenEnded(this, EventArgs.Empty);
            }
            else
            {
                FaderManagerComponent faderManager = Scene.GetGlobalComponent<FaderManagerComponent>();

                if (faderManager != null)
                {
                    faderManager.FadeOutWithAction(() => { this.EnterBuildModeFromReplay(); });
                }
                else
                {
                    EnterBuildModeFromReplay();
                }
            }
        }

        /// <summary>
        /// The phase is read after EnterBuildModeImmediately has called LoadMission, and
        /// PendingPointcut is set only when that phase is Build.
        /// </summary>
        [RPC]
        public bool EnterBuildMode()
        {
            if (!this.Command("EnterBuildMode"))
            {
                return false;
            }

            EnterBuildModeImmediately();
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
                profile.PendingPointcut = true;
            return true;
        }

        /// <summary>
        /// The leaderboard cache is cleared only on a non-server, non-headless client, before
        /// leaving the game through the lobby. The reconnecting message is hidden only when a hud
        /// exists.
        /// </summary>
        public void QuitPVPDuel()
        {
            if (!Scene.Synchronization.IsServer && !Scene.Headless)
            {
                Scene.Social.ClearLeaderboardCache();
            }
            Scene.Lobby.QuitGame();
            if(hud!=null)hud.ShowReconnectingMessage(false);
        }

        /// <summary>
        /// Sent through this.RPC instead of this.Command, and unlike EnterBuildMode it never sets
        /// PendingPointcut.
        /// </summary>
        [RPC]
        public bool EnterBuildModeFromReplay()
        {
            if (!this.RPC("EnterBuildModeFromReplay"))
            {
                return false;
            }

            EnterBuildModeImmediately();

            return true;
        }

        /// <summary>
        /// A RaidMissionId is built only when CurrentRaidMissionScene is set; otherwise null is
        /// passed, and the build scene is loaded in the Build phase with the Build mission type.
        /// </summary>
        public void EnterBuildModeImmediately()
        {
            if (!Scene.Synchronization.IsServer && !Scene.Headless)
            {
                Scene.Social.ClearLeaderboardCache();
            }

            RaidMissionId raidMissionId = null;
            if (CurrentRaidMissionScene != null)
                raidMissionId = new RaidMissionId(CurrentRaidMissionScene, CurrentRaidMissionIndex);
            profile.LoadMission(BuildScene, PhaseComponent.Phase.Build, PhaseComponent.MissionType.Build, false, "", "", raidMissionId);
        }

        /// <summary>
        /// Level, donator level, name and medals come from the profile and its ClanComponent. The
        /// league, battles, wins and ratio entries are fixed literal values set in this method.
        /// </summary>
        public object NativeGetPlayerStats()
        {
            var playerStats = new Dictionary<string, object>();

            playerStats["pLevel"] = Level;
            playerStats["donatorLevel"] = GetComponent<ClanComponent>().DonatorLevel;
            playerStats["pName"] = PlayerName;
            playerStats["medals"] = NumMedals;
            playerStats["league"] = 10; 
            playerStats["battles"] = 110;
            playerStats["wins"] = "46%";
            playerStats["ratio"] = "42%";
            return playerStats;
        }

        #endregion
    }
}
