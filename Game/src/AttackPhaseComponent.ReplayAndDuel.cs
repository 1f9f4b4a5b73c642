/*
 * Builds the data a Flash GUI shows for the scout phase, for visiting a base and for watching a
 * replay, and runs the live PVP duel handshake between the server, an attacking client and a
 * defending client. The GUI builders read profile, clan and VIP components from the two player
 * objects and pack them into dictionaries of anonymous objects. In the duel, a
 * SetAttackingPlayerReady RPC can lead the defending client to send its queued deploy commands.
 * Running those commands makes the attacking client announce the battle start, which the server
 * passes on to the defender so it can align its frames. Each side reports its result frame to the
 * server, and the server ends the duel on the clients through ForceBattleEnd; CurrentBattlePhase
 * and the Scene.Synchronization fields are the state all these steps share.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    internal partial class AttackPhaseComponent : Component
    {
        #region Battle End conditions
        /// <summary>
        /// Pairs a training ground's instance data with an amount; Chosen carries the
        /// DoNotSerialize attribute, unlike Data and Amount.
        /// </summary>
        public class NodeToRespawnTroopsAfterBattle
        {
            TrainingGroundInstanceData data;
            int amount;
            bool chosen;
            public TrainingGroundInstanceData Data { get => data; set => data = value; }
            public int Amount { get => amount; set => amount = value; }
            [DoNotSerialize]
            public bool Chosen { get => chosen; set => chosen = value; }
        }

        /// <summary>
        /// Holds how much of one resource type was looted and whether all of it was taken.
        /// </summary>
        private class LootInfos
        {
            int lootedResource;
            bool lootedAll;
            ResourcesComponent.ResourceType lootType;
            public int LootedResource { get => lootedResource; set => lootedResource = value; }
            public bool LootedAll { get => lootedAll; set => lootedAll = value; }
            public ResourcesComponent.ResourceType LootType { get => lootType; set => lootType = value; }
        }

        /// <summary>
        /// Event data for the end of a battle: the outcome plus the rings and map pieces won.
        /// </summary>
        public class OnBattleFinishedArgs : EventArgs
        {
            bool victory;
            int ringsWon;
            int mapPiecesWon;
            public bool Victory { get => victory; set => victory = value; }
            public int RingsWon { get => ringsWon; set => ringsWon = value; }
            public int MapPiecesWon { get => mapPiecesWon; set => mapPiecesWon = value; }
        }
        #endregion

        public partial class OnArmyPreviewArgs : EventArgs
        {
            /// <summary>
            /// Of these fields, only isRevenge, isScout and gameMode are exposed through properties
            /// in this part of the class.
            /// </summary>
            bool isRevenge;
            bool isScout;
            GameTrackingManagerComponent.GameMode gameMode;
            string missionDone;
            int difficulty;
            int attemptsUsed;
            int attemptsRemaining;
            string premium;
            int extraPremium;

            public bool IsRevenge { get => isRevenge; set => isRevenge = value; }
            public bool IsScout { get => isScout; set => isScout = value; }
            public GameTrackingManagerComponent.GameMode GameMode { get => gameMode; set => gameMode = value; }
        }

        /// <summary>
        /// Static, so every AttackPhaseComponent shares it; Replay_OnReplayStarted sets it to true
        /// for any replay without the DesyncReplay tag.
        /// </summary>
        public static bool isReplay = false;

        /// <summary>
        /// Info used by Flash GUI
        /// </summary>
        private Dictionary<string, object> NativeGetScoutPhaseInfos()
        {
            // When a defender exists the dictionary gets "medals", "medalGuildBonus" and a full
            // "opponent"; otherwise only a name-and-level "opponent". The "cost",
            // "backButtonLabel", "isFriend" and "extraData" keys are added in both cases.
            Dictionary<string, object> infos = new Dictionary<string, object>();

            // The boolean picks which side's player object is fetched; the result for true is the
            // one treated as the defender throughout this method.
            GameObject player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
            GameObject defender = PlayerProfileSceneExtentions.GetPlayer(Scene, true);

            // Opponent profile or name
            if (defender != null)
            {
                PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();
                PlayerProfileComponent defenderProfile = defender.GetComponent<PlayerProfileComponent>();
                ClanComponent playerClan = player.GetComponent<ClanComponent>();

                // medals
                Dictionary<string, object> medalsObj = new Dictionary<string, object>();
                // At or above the medal cap the victory entry shows a fixed string in place of a
                // gain, so a computed variation is never displayed once NumMedals reaches
                // MaximumNumberOfMedals.
                if (playerProfile.NumMedals >= playerProfile.MaximumNumberOfMedals)
                {
                    medalsObj["victory"] = LocalizationManager.ResolveStringId("menu.VictoryMax");
                }
                else
                {
                    // Passing true asks CalculateMedalVariation for the amount gained by winning
                    // against this defender.
                    medalsObj["victory"] = LocalizationManager.FormatString("menu.VictoryScore", playerProfile.CalculateMedalVariation(true, defenderProfile, false));
                }
                if (playerProfile.NumMedals <= playerProfile.MinimumNumberOfMedals)
                {
                    medalsObj["defeat"] = LocalizationManager.ResolveStringId("menu.DefeatMin");
                }
                else
                {
                    // The loss variation goes through Abs so the defeat text shows a magnitude: a
                    // variation of -12 is displayed as 12.
                    medalsObj["defeat"] = LocalizationManager.FormatString("menu.DefeatScore", GameMath.Abs(playerProfile.CalculateMedalVariation(false, defenderProfile, false)));
                }
                infos["medals"] = medalsObj;
                // Falls back to 0 when the player has no ClanComponent.
                infos["medalGuildBonus"] = playerClan != null ? playerClan.GetPVPMedalBonus() : 0;


                ClanComponent defenderClan = defender.GetComponent<ClanComponent>();
                VIPComponent vip = defender.GetComponent<VIPComponent>();
                // Guild name and emblem are included only when the defender has a clan that
                // HasGuild reports; otherwise the opponent object has no Guild or Emblem members.
                // VipLevel is read from the VIPComponent in both shapes.
                if (defenderClan != null && defenderClan.HasGuild())
                {

                    infos["opponent"] = new { Name = defenderProfile.PlayerName, Level = defenderProfile.Level, Medals = defenderProfile.NumMedals, Guild = defenderClan.Name, Emblem = new { Color = defenderClan.Emblem.Color, Icon = defenderClan.Emblem.Icon, Pattern = defenderClan.Emblem.Pattern }, VipLevel = vip.Level };
                }
                else
                    infos["opponent"] = new { Name = defenderProfile.PlayerName, Level = defenderProfile.Level, Medals = defenderProfile.NumMedals, VipLevel = vip.Level };
            }
            else
            {
                // Without a defender object, only a name and level are sent, and no medals or VIP
                // level.
                infos["opponent"] = new { Name = GetOpponentName(), Level = GetOpponentLevel() };
            }


            // cost in premium
            List<CurrencyAmount> cost = new List<CurrencyAmount>();
            // With no player the cost list stays empty, and a default CurrencyAmount is passed on.
            // Otherwise only the first entry of AttackCostCurrency is shown.
            if (player != null)
            {
                PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();
                cost = playerProfile.AttackCostCurrency;
            }
            CurrencyManagerComponent currencyManager = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
            infos["cost"] = currencyManager.CurrencyToFlashButton(cost.Count > 0 ? cost[0] : new CurrencyAmount(), player);
            // A CurrentRevenge of -1 means no revenge is in progress and selects the ordinary
            // return label.
            infos["backButtonLabel"] = player != null && player.GetComponent<PlayerProfileComponent>().CurrentRevenge != -1 ? "menu.ScoutPhaseRevengeReturnButtonLabel" : "menu.ScoutPhaseReturnButtonLabel";
            infos["isFriend"] = IsFriendMission;

            Dictionary<string, dynamic> extraData = new Dictionary<string, dynamic>();
            extraData["isScout"] = true;
            // The same revenge id is sent below as "activityId" when it is not -1.
            int revenge = player != null ? player.GetComponent<PlayerProfileComponent>().CurrentRevenge : -1;
            if (revenge != -1)
            {
                extraData["isRevenge"] = true;
                extraData["activityId"] = revenge;
            }
            // The branches are tested in order and only the first match sets "type". PVP counts
            // only when a defender object exists, so a PVP mission without one falls through to
            // the later checks. IsPVE is tested last.
            if (IsPVP && defender != null)
            {
                extraData["type"] = "pvp";
                extraData["playerId"] = defender.GetComponent<PlayerProfileComponent>().Credential;
            }
            else if (IsNeutralPVE)
            {
                extraData["type"] = "neutralpve";
                // Neutral PVE, like randomly generated maps, sends the current level path under
                // "playerId".
                extraData["playerId"] = Scene.CurrentLevelPath;
            }
            else if (IsGuildTLE)
            {
                extraData["type"] = "tle";
            }
            else if (IsRandomlyGeneratedMap)
            {
                extraData["type"] = "randomly_generated_map";
                extraData["playerId"] = Scene.CurrentLevelPath;
            }
            else if (IsTLE)
            {
                extraData["type"] = "tle";
            }
            else if (IsGuildRaid)
            {
                extraData["type"] = "raid";
                extraData["scene"] = player.GetComponent<PlayerProfileComponent>().CurrentRaidMissionScene;
            }
            else if (IsPVE)
            {
                extraData["type"] = "pve";
                SinglePlayerMapsComponent maps = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<SinglePlayerMapsComponent>();
                // Only when the current level path matches a known map are "mapId" and "chapterId"
                // added.
                SinglePlayerMapsComponent.MapInfo mapInfo = maps.Maps.FirstOrDefault(x => x.MapFile == Scene.CurrentLevelPath);
                if (mapInfo != null)
                {
                    // "mapId" receives the chapter's index in Chapters, and "chapterId" the map's
                    // index within that chapter's map list. For example, the third map of the
                    // second chapter gives mapId 1 and chapterId 2.
                    int chapter = maps.Chapters.IndexOf(maps.Chapters.FirstOrDefault(x => x.ChapterNumber == mapInfo.ChapterNumber));
                    List<SinglePlayerMapsComponent.MapInfo> chapterMaps = maps.GetAllMapsByChapter(maps.Chapters[chapter].ChapterNumber).ToList();
                    extraData["mapId"] = chapter;
                    extraData["chapterId"] = chapterMaps.IndexOf(mapInfo);
                }
            }
            infos["extraData"] = extraData;
            return infos;
        }

        private Dictionary<string, object> NativeGetVisitHUDInfo()
        {
            // Builds the same "opponent" entry as the scout phase, without medals, cost or extra
            // data.
            Dictionary<string, object> infos = new Dictionary<string, object>();

            GameObject defender = PlayerProfileSceneExtentions.GetPlayer(Scene, true);

            // Opponent profile or name
            if (defender != null)
            {
                PlayerProfileComponent defenderProfile = defender.GetComponent<PlayerProfileComponent>();
                ClanComponent defenderClan = defender.GetComponent<ClanComponent>();
                VIPComponent vip = defender.GetComponent<VIPComponent>();
                if (defenderClan != null && defenderClan.HasGuild())
                {
                    infos["opponent"] = new { Name = defenderProfile.PlayerName, Level = defenderProfile.Level, Medals = defenderProfile.NumMedals, Guild = defenderClan.Name, Emblem = new { Color = defenderClan.Emblem.Color, Icon = defenderClan.Emblem.Icon, Pattern = defenderClan.Emblem.Pattern }, VipLevel = vip.Level };
                }
                else
                    infos["opponent"] = new { Name = defenderProfile.PlayerName, Level = defenderProfile.Level, Medals = defenderProfile.NumMedals, VipLevel = vip.Level };
            }
            else
            {
                infos["opponent"] = new { Name = GetOpponentName(), Level = GetOpponentLevel() };
            }

            return infos;
        }

        private Dictionary<string, object> NativeGetReplayHUDInfo()
        {
            // Describes the attacking side under the "opponent" key; unlike the other two
            // builders, it has no VipLevel.
            Dictionary<string, object> infos = new Dictionary<string, object>();

            GameObject attacker = PlayerProfileSceneExtentions.GetPlayer(Scene, false);

            // Attacker profile or name
            if (attacker != null)
            {
                PlayerProfileComponent attackerProfile = attacker.GetComponent<PlayerProfileComponent>();
                ClanComponent attackerClan = attacker.GetComponent<ClanComponent>();
                if (attackerClan != null && attackerClan.HasGuild())
                {
                    infos["opponent"] = new { Name = attackerProfile.PlayerName, Level = attackerProfile.Level, Medals = attackerProfile.NumMedals, Guild = attackerClan.Name, Emblem = new { Color = attackerClan.Emblem.Color, Icon = attackerClan.Emblem.Icon, Pattern = attackerClan.Emblem.Pattern } };
                }
                else
                    infos["opponent"] = new { Name = attackerProfile.PlayerName, Level = attackerProfile.Level, Medals = attackerProfile.NumMedals };
            }
            else
            {
                infos["opponent"] = new { Name = GetOpponentName(), Level = GetOpponentLevel() };
            }

            return infos;
        }

        private void UpdateScoutingAttackOverlay()
        {
            // Only when hideTroopsScout is set are the attacking soldiers' hero glow, particle
            // systems and meshes turned off; nothing in this method turns them back on.
            if (hideTroopsScout)
            {
                objectTracker.AttackingSoldiers
                .ForEach
                (
                    x =>
                    {
                        if (x.GetComponent<HeroComponent>() != null)
                            x.GetComponent<HeroComponent>().HideHeroGlow(true);

                        x.AllComponents
                            .OfType<ParticleSystemComponent>()
                            .ForEach(y => y.Enabled = false);

                        x.AllComponents
                            .OfType<MeshComponent>()
                            .ForEach(y => y.Enabled = false);
                    }
                );
            }
        }

        /// <summary>
        /// Replays tagged DesyncReplay skip all of the setup below.
        /// </summary>
        private void Replay_OnReplayStarted(object sender)
        {
            ReplayComponent replayComponent = (ReplayComponent)sender;
            bool desyncReplay = (replayComponent).GetReplay().HasTag("DesyncReplay");

            if (!desyncReplay)
            {
                // Suppresses the post-victory camera lock and the result screen, and sets both the
                // instance and the static replay flags.
                lockCameraAfterVictory = false;
                DoNotShowResultScreen = true;
                isInReplay = true;
                isReplay = true;

                // Each tag frame is its first tagged frame, or -1 when the tag is absent.
                int battleIntroTagFrame = Scene.LevelReplay.HasTag(BattleIntroReplayTag) ? Scene.LevelReplay.GetTaggedFrames(BattleIntroReplayTag).First() : -1;
                int battleStartTagFrame = Scene.LevelReplay.HasTag(BattleStartReplayTag) ? Scene.LevelReplay.GetTaggedFrames(BattleStartReplayTag).First() : -1;

                // Seeks to a point NumberOfSecondsBeforeStartingTheReplay ahead of the battle
                // start tag, but never earlier than the intro tag. With 2 s at 1/30 s per frame
                // the offset is 60 frames. A start tag at 500 with an intro at 100 seeks to 440;
                // with an intro at 470 it seeks to 470. With neither tag, Max(-61, -1) gives -1.
                int seekOffsetInFrames = (int)(NumberOfSecondsBeforeStartingTheReplay / Scene.ConstantDeltaTime.Seconds);
                int seekStartFrame = GameMath.Max(battleStartTagFrame - seekOffsetInFrames, battleIntroTagFrame);
                Scene.Commander.Seek(seekStartFrame);
            }
        }

        /// <summary>
        /// In Play mode, returns the time until the battle end tag when that tag exists, else the
        /// replay's own TimeLeft; in any other mode it returns zero. For example, an end tag at
        /// 900, a current frame of 840 and 1/30 s per frame give 60 frames, or 2 s. The difference
        /// is clamped at 0 once the tag is passed.
        /// </summary>
        public Time ReplayTimeLeft()
        {
            var r = Scene.LevelReplay;
            if (r.ReplayMode == ReplayComponent.ReplayModeType.Play)
            {
                if (r.HasTag(BattleEndReplayTag))
                {
                    int battleEndTagFrame = r.GetTaggedFrames(BattleEndReplayTag).First();

                    return GameMath.Max(battleEndTagFrame - Scene.Commander.FrameId, 0) * (Time)Scene.ConstantDeltaTime;
                }
                else
                    return (Ixtarex.Engine.Time)Scene.LevelReplay.TimeLeft;
            }
            else
                return Time.Zero;
        }

        /// <summary>
        /// Reads the mission id from the object returned for false, or returns null when there is
        /// none.
        /// </summary>
        private string GetCromMissionId()
        {
            GameObject defender = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
            if (defender == null) return null;
            return defender.GetComponent<PlayerProfileComponent>().GetCromMissionId();
        }

        /// <summary>
        /// Returns true at the first active deploy node that CanRespawn, and false when no active
        /// node can.
        /// </summary>
        bool CanDeployAnyTroop()
        {
            foreach (DeployNodeComponent dn in Scene.EnumerateActiveComponents<DeployNodeComponent>())
            {
                if (dn.CanRespawn) return true;
            }
            return false;
        }

        #region PVPChallengeDuel

        /// <summary>
        /// On clients, stores the defending player's offset and the ping. The defending client then
        /// sets its duel delay to that offset plus offset. Any other client allows duel updates and
        /// forwards a frame RPC. Every instance, the server included, then records the battle start
        /// time and enters the Fade phase.
        /// </summary>
        private void OnSyncOffset(object sender, float syncPlayerOffset, float offset, float currentPing)
        {
            if (Scene.Synchronization.IsClient)
            {
                Scene.Synchronization.SynchronizationDefendingPlayerOffset = syncPlayerOffset;
                Scene.Synchronization.SynchronizationPing = currentPing;
                if (Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending)
                {
                    Scene.Synchronization.PVPDuelSyncDelay=Scene.Synchronization.SynchronizationDefendingPlayerOffset + offset;
                }
                else
                {
                    Scene.Synchronization.SyncPVPDuelCanUpdate = true;
                    Scene.Synchronization.PVPDuelForwardFrameRPC();
                }
            }
            battleStartTimeStamp = DateTime.Now;
            CurrentBattlePhase = BattlePhase.Fade;
        }

        /// <summary>
        /// Only clients react, and only to Disconnected and Connected. A disconnect before
        /// DuelResults shows a 10 s hint, and on the attacking client it also stops duel sync
        /// updates. A reconnect shows a 5 s hint unless the results are already showing.
        /// </summary>
        private void OnClientStateChanged(object sender, string credential, RoomClient.ConnectionState state)
        {
            if (Scene.Synchronization.IsClient)
            {
                if (state == RoomClient.ConnectionState.Disconnected && CurrentBattlePhase != BattlePhase.DuelResults)
                {
                    if (hud != null)
                    {
                        hud.ShowTextHint(LocalizationManager.ResolveStringId("menu.OpponentReconnecting"), 10, (int)HUDComponent.HUDTextHintColor.RED, null, true);
                    }

                    if (Scene.Synchronization.IsAttackingClient)
                    {
                        Scene.Synchronization.SyncPVPDuelCanUpdate = false;
                    }
                }
                else if (state == RoomClient.ConnectionState.Connected)
                {
                    if (hud != null && CurrentBattlePhase != BattlePhase.DuelResults)
                    {
                        hud.ShowTextHint(LocalizationManager.ResolveStringId("menu.OpponentReconnected"), 5, (int)HUDComponent.HUDTextHintColor.RED, null, true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs at most once, on the defending client, guarded by isDefendingPlayerCommandSent. It
        /// wraps the queued PendingDefendingClientRPC list in a DefenderRPC that calls
        /// DefendingPlayerDeployCommand, sends it reliably, and only then clears the queue.
        /// </summary>
        public void SendDefendingPlayerDeployCommand()
        {
            if (Scene.Synchronization.IsClient && Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending && !isDefendingPlayerCommandSent)
            {
                RPCPacket pendingTroopPlacement = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
                pendingTroopPlacement.BitStream.Write(new DefenderRPC("DefendingPlayerDeployCommand", this, Scene.Synchronization.PendingDefendingClientRPC));

                Scene.Synchronization.SendPacket(pendingTroopPlacement, null, NetworkComponent.PacketType.Reliable, SynchronizationComponent.Protocol.UDP);
                Scene.Synchronization.PendingDefendingClientRPC.Clear();
                CurrentBattlePhase = BattlePhase.DuelWaitingBattle;
                if (hud != null)
                {
                    hud.ShowTextHint(LocalizationManager.ResolveStringId("menu.WaitingForOpponentHint"), 10, (int)HUDComponent.HUDTextHintColor.RED, null, true);
                }
                // Set last, so later calls from SetAttackingPlayerReady or elsewhere send nothing.
                isDefendingPlayerCommandSent = true;
            }
        }

        /// <summary>
        /// Returns false without changing any state when DefenderCommand returns false.
        /// </summary>
        [RPC]
        public bool DefendingPlayerDeployCommand(List<DefenderRPC> PendingDefendingClientRPC)
        {
            if (!this.DefenderCommand("DefendingPlayerDeployCommand", PendingDefendingClientRPC))
                return false;
            if (Scene.Synchronization.IsDefendingClient)
            {
                // The defending client restores numBricks from previousNumBricks before the queued
                // commands run.
                numBricks = previousNumBricks;
            }
            // The queued RPCs execute in list order.
            foreach (RPC rpc in PendingDefendingClientRPC)
            {
                rpc.Execute();
            }
            if (hud != null)
                hud.ShowTextHint(LocalizationManager.ResolveStringId("menu.BeginBattle"), 1, (int)HUDComponent.HUDTextHintColor.RED, null, true);
            CurrentBattlePhase = BattlePhase.DuelBattle;
            // Only the attacking client announces the start, and it does so after its copy of the
            // deploy commands has run.
            if (Scene.Synchronization.IsAttackingClient)
            {
                SendAttackingPlayerBattleStart();
            }
            return true;
        }

        /// <summary>
        /// Sends the attacker's UTC time and current frame. Returns whether a packet was sent,
        /// which happens only on the attacking client.
        /// </summary>
        bool SendAttackingPlayerBattleStart()
        {
            if (Scene.Synchronization.IsAttackingClient)
            {
                RPCPacket RPCPacket = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
                RPCPacket.BitStream.Write(new RPC("AttackingPlayerBattleStart", this, DateTime.UtcNow, Scene.Commander.FrameId));
                Scene.Synchronization.SendPacket(RPCPacket, null, NetworkComponent.PacketType.Reliable, SynchronizationComponent.Protocol.UDP);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The server forwards the message unchanged to the defending client, if one exists. The
        /// defending client uses it to align its frame with the attacker's. Attacking clients do
        /// nothing with it.
        /// </summary>
        [RPC]
        public void AttackingPlayerBattleStart(DateTime time, int frameId)
        {
            if (Scene.Synchronization.IsServer)
            {
                // With no client in Defender mode the entry is empty and its value is null.
                RoomClient defender = RoomClient.AllClients.FirstOrDefault(C => C.Value.ClientMode == RoomClient.ClientModeType.Defending).Value;

                if (defender != null)
                {
                    RPCPacket propagateRPC = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
                    propagateRPC.BitStream.Write(new RPC("AttackingPlayerBattleStart", this, time, frameId));
                    Scene.Synchronization.SendPacket(propagateRPC, defender, NetworkComponent.PacketType.Reliable, SynchronizationComponent.Protocol.UDP);
                }
            }
            else if (Scene.Synchronization.IsDefendingClient)
            {
                // frameDiff counts the frames by which the attacker is ahead. For example, 400
                // against 370 at 1/30 s per frame gives 1.0 s. With an offset of 1.5 s, the
                // defender waits 0.5 s with updates paused. With an offset of 0.45 s, the 0.55 s
                // excess floors to 16 frames, and the defender seeks to 386.
                int frameDiff =  frameId - Scene.Commander.FrameId;
                float syncTimeDiff = frameDiff * Scene.ConstantDeltaTime.Seconds;

                if (syncTimeDiff < Scene.Synchronization.SynchronizationDefendingPlayerOffset)
                {
                    Scene.Synchronization.PVPDuelSyncDelay = Scene.Synchronization.SynchronizationDefendingPlayerOffset - syncTimeDiff;
                    Scene.Synchronization.SyncPVPDuelCanUpdate = false;
                }
                else
                {
                    syncTimeDiff -= Scene.Synchronization.SynchronizationDefendingPlayerOffset;
                    int correctionFrames = GameMath.FloorInt(Time.FromSeconds(syncTimeDiff) / Scene.ConstantDeltaTime);
                    Scene.Commander.Seek(Scene.Commander.FrameId + correctionFrames);

                }
            }
        }

        /// <summary>
        /// After the Command guard passes, the defending client marks the attacker ready and sends
        /// its deploy command if it is ready too. Any other instance shows the waiting hint, marks
        /// the attacker ready and enters DuelWaitingBattle.
        /// </summary>
        [RPC]
        public bool SetAttackingPlayerReady()
        {
            if (!this.Command("SetAttackingPlayerReady"))
                return false;
            if (Scene.Synchronization.IsDefendingClient)
            {
                IsAttackingPlayerReady = true;
                if (IsDefendingPlayerReady)
                {
                    SendDefendingPlayerDeployCommand();
                }
            }
            else
            {
                if (hud != null)
                {
                    hud.ShowTextHint(LocalizationManager.ResolveStringId("menu.WaitingForOpponentHint"), 10, (int)HUDComponent.HUDTextHintColor.RED, null, true);
                }
                IsAttackingPlayerReady = true;
                CurrentBattlePhase = BattlePhase.DuelWaitingBattle;
            }
            return true;
        }

        /// <summary>
        /// Server only. Outside DuelBattle and DuelResults, the players-left error replaces any
        /// result. Otherwise the results are calculated once: if resultsCalculated is already true,
        /// attackerWins is ignored and the earlier resultsVictory is sent.
        /// </summary>
        public void SendForceBattleEnd(bool attackerWins, RoomClient client = null, bool fromDisconnect = false, int frameId = -1)
        {
            if (Scene.IsServer())
            {
                if ((CurrentBattlePhase != BattlePhase.DuelBattle) && (CurrentBattlePhase != BattlePhase.DuelResults))
                {
                    Scene.Synchronization.DesyncReleaseProfile(SynchronizationComponent.LivePVPErrors.PlayersLeft, "menu.Error_OpponentLeftBeforeLoading", "menu.Error_OpponentLeftTitle");
                }
                else
                {
                    if (!resultsCalculated)
                    {
                        resultsVictory = attackerWins;
                        CalculateDuelBattleResults();
                    }
                    CurrentBattlePhase = BattlePhase.DuelResults;
                    RPCPacket forceBattleEndPacket = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
                    forceBattleEndPacket.BitStream.Write(new RPC("ForceBattleEnd", this, resultsVictory, fromDisconnect, frameId));
                    Scene.Synchronization.SendPacket(forceBattleEndPacket, client, NetworkComponent.PacketType.Reliable, SynchronizationComponent.Protocol.UDP);
                }
            }
        }

        /// <summary>
        /// The server ignores this message. A positive frameId only stores the pending frame and
        /// winner, and none of the end-of-battle steps below run. A frameId of 0 or the default -1
        /// ends the duel at once.
        /// </summary>
        [RPC]
        public bool ForceBattleEnd(bool attackerWins, bool fromDisconnect, int frameId)
        {
            if (Scene.IsServer())
                return false;

            if (frameId > 0)
            {
                pendingShowResultFrameId = frameId;
                pendingResultAttackerWins = attackerWins;
            }
            else
            {
                if (fromDisconnect)
                {
                    if (hud != null)
                    {
                        hud.ShowTextHint("menu.Error_OpponentLeftTitle", 3, (int)HUDComponent.HUDTextHintColor.RED, null, true);
                    }
                }

                resultsVictory = attackerWins;
                CurrentBattlePhase = BattlePhase.DuelResults;
                // Shows the results for 3 s and lets sync updates resume. It frees the command
                // flow, drops past frames, clears the room host and marks the live PVP as over.
                phaseTimer = ConstantTime.FromSeconds(3);
                Scene.Synchronization.SyncPVPDuelCanUpdate = true;
                canDisplayDuelResult = true;
                Scene.Synchronization.CommandFlow = SynchronizationComponent.CommandFlowType.Free;
                Scene.Commander.PastFrames.Clear();
                Scene.RoomClient.ClearHost();
                if (Scene.GetGlobalComponent<ProfileComponent>() != null)
                {
                    Scene.GetGlobalComponent<ProfileComponent>().IsLivePVPOver = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Sent only by the attacking client, with its current frame and the outcome it observed.
        /// </summary>
        public void SendAttackingPlayerDone(bool attackerWins)
        {
            if (Scene.Synchronization.IsAttackingClient)
            {
                RPCPacket attackerDone = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
                attackerDone.BitStream.Write(new RPC("AttackingPlayerDone", this, Scene.Commander.FrameId, attackerWins));
                Scene.Synchronization.SendPacket(attackerDone, null, NetworkComponent.PacketType.Reliable, SynchronizationComponent.Protocol.UDP);
            }
        }

        /// <summary>
        /// The server keeps the attacker's reported frame and outcome, and each new report
        /// overwrites the previous one.
        /// </summary>
        [RPC]
        public void AttackingPlayerDone(int frameId, bool attackerWins)
        {
            if (Scene.IsServer())
            {
                attackerResultFrameID = frameId;
                attackerResultAttackerWins = attackerWins;
            }
        }

        /// <summary>
        /// Sent only by the defending client, with its current frame and the outcome it observed.
        /// </summary>
        public void SendDefendingPlayerDone(bool attackerWins)
        {
            if (Scene.Synchronization.IsDefendingClient)
            {
                RPCPacket defenderDone = NetworkPacket.CreatePacket(Scene, NetworkPacketType.RPC) as RPCPacket;
                defenderDone.BitStream.Write(new RPC("DefendingPlayerDone", this, Scene.Commander.FrameId, attackerWins));
                Scene.Synchronization.SendPacket(defenderDone, null, NetworkComponent.PacketType.Reliable, SynchronizationComponent.Protocol.UDP);
            }
        }

        /// <summary>
        /// The server keeps the defender's reported frame and outcome, alongside the attacker's.
        /// </summary>
        [RPC]
        public void DefendingPlayerDone(int frameId, bool attackerWins)
        {
            if (Scene.IsServer())
            {
                defenderResultFrameID = frameId;
                defenderResultAttackerWins = attackerWins;
            }
        }
        #endregion


    }

}
