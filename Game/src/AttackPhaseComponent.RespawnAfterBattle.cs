/*
 * Prepares the attack phase when the component starts: it caches gameplay components, hooks HUD
 * callbacks and lifecycle, synchronization and death events, and decides whether the battle is a
 * live PVP duel. It also plans the troop refill after a battle. CalculateRespawnAfterBattleInfo
 * gathers building food, the current unit count and a threshold;
 * CalculateRespawnAfterBattleResults spends the food on weighted random picks kept in
 * NodesToRespawnTroopsAfterBattle; AddRespawnAfterBattle applies those picks after a victory.
 * IsValidWeightForRespawn both filters weights and assigns each one a target training ground, so
 * weight lists are re-filtered after every change. In duels, each executed commander frame may
 * forward a frame RPC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixtarex.Engine;
using JsonFx.Json;
using Game.Components.Utils;

namespace Game
{
    partial class AttackPhaseComponent : Component
    {
        /// <summary>
        /// Runs once at start and wires this component to the rest of the scene; the handlers it
        /// subscribes rely on the fields cached here.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            // The components are looked up once and kept in fields. cardManager is used right away
            // without a null check, while hud is checked before its callbacks are bound.
            var gameplayGameObject = Scene.GetGameplay();
            hud = gameplayGameObject.GetComponent<HUDComponent>();
            resources = gameplayGameObject.GetComponent<ResourcesComponent>();
            objectTracker = gameplayGameObject.GetComponent<ObjectTrackerComponent>();
            raidScoreManager = gameplayGameObject.GetComponent<RaidScoreManagerComponent>();
            troopsType = gameplayGameObject.GetComponent<TroopsTypeComponent>();
            cardManager = gameplayGameObject.GetComponent<CardManagerComponent>();
            redirection = Scene.GetGlobalComponent<RedirectionComponent>();
            cardManager.OnSpellEnded += OnSpellEnded;
            healthBarOptions = gameplayGameObject.GetComponent<HealthBarOptionsComponent>();
            Scene.Commander.ExecutingFrame += Commander_ExecutingFrame;

            GameApplication.Instance.EnterForeground += Instance_EnterForeground;
            GameApplication.Instance.EnterBackground += Instance_EnterBackground;

            // A data center id that starts with "chn" in lowercase swaps in the CHN-specific
            // limits for time in the background and total battle time.
            if (Scene.CRM.GetDataCenter().ToLower().StartsWith("chn"))
            {
                TimeAllowedInBackgroundSec = TimeAllowedInBackgroundCHNSec;
                MaximumTimeAllowedInBattleSec = MaximumTimeAllowedInBattleCHNSec;
            }

            if (Scene.LevelReplay != null)
            {
                Scene.LevelReplay.OnReplayStarted += Replay_OnReplayStarted;
            }

            if (hud != null)
            {
                hud.OnRetreat += StartRetreatPhase;
                // Each HUD native function name is bound to a method of this component, and the
                // cast fixes the delegate signature that name is registered with.
                hud.OverrideNativeFunction("NativeGetRetreatButtonHoldDuration", (Func<float>)NativeGetRetreatButtonHoldDuration);
                hud.OverrideNativeFunction("NativeUpdateRespawnCount", (Action)NativeUpdateRespawnCount);
                hud.OverrideNativeFunction("NativeUpdateReviveCount", (Action)NativeUpdateReviveCount);
                hud.OverrideNativeFunction("NativeGetArmyStatus", (Func<Dictionary<string, Object>>)NativeGetArmyStatus);
                hud.OverrideNativeFunction("NativeGetAttackPhaseIntroInfos", (Func<Dictionary<string, Object>>)NativeGetAttackPhaseIntroInfos);
                hud.OverrideNativeFunction("NativeGetScoutPhaseInfos", (Func<Dictionary<string, Object>>)NativeGetScoutPhaseInfos);
                hud.OverrideNativeFunction("NativeGetVisitHUDInfo", (Func<Dictionary<string, Object>>)NativeGetVisitHUDInfo);
                hud.OverrideNativeFunction("NativeGetReplayHUDInfo", (Func<Dictionary<string, Object>>)NativeGetReplayHUDInfo);
                hud.OverrideNativeFunction("NativeAttackFromScoutMode", (Action)NativeAttackFromScoutMode);
                hud.OverrideNativeFunction("NativeGetArmyPreview", (Func<int, Dictionary<string, Object>, Dictionary<string, Object>>)NativeGetArmyPreview);
                hud.OverrideNativeFunction("NativeMoveToCamps", (Func<bool>)NativeMoveToCamps);
                hud.OverrideNativeFunction("NativeMoveToHeroAltar", (Func<bool>)NativeMoveToHeroAltar);
                hud.OverrideNativeFunction("NativeMoveToBattleDeck", (Action)NativeMoveToBattleDeck);
                hud.OverrideNativeFunction("NativeShowGuildPanel", (Func<bool>)NativeShowGuildPanel);
                hud.OverrideNativeFunction("NativeOnBattleBriefEnds", (Action)NativeOnBattleBriefEnds);
            }

			// A duel needs all three conditions: the Attack phase, a level path exactly equal to
			// "Scenes/Vanguard.scene" (case-sensitive), and a command flow controlled by the
			// attacking client.
			isPVPDuel = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Attack && Scene.CurrentLevelPath.Equals("Scenes/Vanguard.scene") && Scene.Synchronization.CommandFlow == SynchronizationComponent.CommandFlowType.AttackingClientControlled;
            // BrickEnabled takes the value of IsPVPDuel and is set before the two HUD updates run.
            BrickEnabled = IsPVPDuel;
            UpdateRespawnHud();
            UpdateBrickHud();
            lockCameraAfterVictory = true;
            objectTracker.OnAttackerDeath += OnAttackingSoldierDeath;
            objectTracker.OnDefenderDeath += OnDefendingSoldierDeath;
            Scene.Synchronization.OnSyncOffset += OnSyncOffset;
            Scene.Synchronization.OnClientStateChanged += OnClientStateChanged;
            // The retreat, surrender and replay flags start cleared for every new battle.
            hasRetreated = false;
            hasSurrendered = false;
            isReplay = false;

            var profileComponent = Scene.GetGlobalComponent<ProfileComponent>();
            if (profileComponent != null)
            {
                // The flag is copied and then cleared on the profile, so it applies to one attack
                // only.
                AttackedFromScout = profileComponent.AttackedFromScout;
                profileComponent.AttackedFromScout = false;
            }

            if (IsPVPDuel)
            {
                var siegeDataDatabase = Database.GetDatabase("Design/Siege_Data.xls");

                Database.Table pvpTable;
                if (siegeDataDatabase.Tables.TryGetValue("LivePVP", out pvpTable))
                {
                    // The revive percentage comes from the LivePVP row whose Index is 1. If that
                    // table is missing, the value is left unchanged.
                    ReviveLifePercentage = Convert.ToInt32(pvpTable.GetCellByFieldValue<int>("Index", 1, "ReviveLifePercentage"), CultureInfo.InvariantCulture);
                }

                GameApplication.Instance.MaxDt = 0.3f;
            }
        }

        /// <summary>
        /// Sums BuildingRespawnPoint over every building in the scene, except in duels, where
        /// totalFood stays 0. It also counts the troops now in the first active army manager's
        /// training grounds. The threshold defaults to 1 and is replaced by the Threshold value in
        /// the first row of TroopRefillThreshold when that table exists.
        /// </summary>
        private void CalculateRespawnAfterBattleInfo()
        {
            totalFood = 0;

            var buildings = Scene.Root.AllComponents.OfType<BuildingComponent>();
            if (!IsPVPDuel)
            {
                foreach (var building in buildings)
                {
                    totalFood += building.BuildingRespawnPoint;
                }
            }

            numberOfUnits = 0;
            var armyManager = Scene.EnumerateActiveComponents<ArmyManagerComponent>().FirstOrDefault();
            if (armyManager != null)
                numberOfUnits = armyManager.TrainingGrounds.Sum(x => x.NumberOfTroops);

            respawnAfterBattleThreshold = 1f;

            Database.Table respawnThresholdTable;
            if (Database.GetDatabase("Design/Siege_Data.xls").Tables.TryGetValue("TroopRefillThreshold", out respawnThresholdTable))
            {
                var respawnThresholdFieldIndex = respawnThresholdTable.GetFieldIndex("Threshold");
                respawnAfterBattleThreshold = Convert.ToSingle(respawnThresholdTable.Rows.First()[respawnThresholdFieldIndex], CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Rebuilds the refill plan from scratch. Integer division sets the unit budget: 25 food at
        /// 10 per unit gives 2 units, and a per-unit cost of zero throws.
        /// </summary>
        private void CalculateRespawnAfterBattleResults()
        {
            NodesToRespawnTroopsAfterBattle.Clear();

            var armyManager = Scene.EnumerateActiveComponents<ArmyManagerComponent>().FirstOrDefault();
            if (armyManager == null)
                return;

            var foodPerUnit = FoodPerUnitRespawnAfterBattle;
            var food = FoodCount;

            int totalMaxUnits = food / foodPerUnit;

            // Each row of TroopRefillUnitWeight becomes a weight carrying UnitID and UnitCategory.
            // With no table or no rows, the method returns and leaves the plan empty.
            List<WeightObject<NodeToRespawnTroopsAfterBattle>> troopWeights = new List<WeightObject<NodeToRespawnTroopsAfterBattle>>();
            Database.Table respawnWeightTable;
            if (Database.GetDatabase("Design/Siege_Data.xls").Tables.TryGetValue("TroopRefillUnitWeight", out respawnWeightTable))
            {
                var unitIDFieldIndex = respawnWeightTable.GetFieldIndex("UnitID");
                var unitTypeFieldIndex = respawnWeightTable.GetFieldIndex("UnitCategory");
                var weightFieldIndex = respawnWeightTable.GetFieldIndex("Weight");

                foreach (var row in respawnWeightTable.Rows)
                {
                    var weight = new WeightObject<NodeToRespawnTroopsAfterBattle>();
                    weight.Weight = Convert.ToInt32(row[weightFieldIndex], CultureInfo.InvariantCulture);
                    weight.Fields.Add("UnitID", Convert.ToInt32(row[unitIDFieldIndex], CultureInfo.InvariantCulture));
                    weight.Fields.Add("UnitCategory", row[unitTypeFieldIndex] as string);
                    troopWeights.Add(weight);
                }
            }

            if (!troopWeights.Any())
                return;

            // The first pass only targets grounds that are empty, have capacity and are not
            // donated, grouped by troop type.
            var trainingGroundDataList = armyManager.TrainingGrounds.Where(x => x.NumberOfTroops == 0 && x.MaxNumberOfTroops > 0 && !x.Donated).ToList();
            var trainingGroupDatas = trainingGroundDataList.GroupBy(x => x.TroopType).ToList();
            // Filtering also gives each kept weight a new node on a random ground from the
            // matching group, so every re-filter re-rolls the targets.
            List<WeightObject<NodeToRespawnTroopsAfterBattle>> validTroopWeights = troopWeights.Where(weight => IsValidWeightForRespawn(trainingGroupDatas, weight)).ToList();

            int unitsAdded = 0;
            int totalNewUnits = totalMaxUnits - unitsAdded;
            // The chosen ground is removed after each pick, so this pass places at most one unit
            // per empty ground. It stops when the budget is spent or no weight matches.
            for (int i = 0; i < totalNewUnits && validTroopWeights.Any(); ++i)
            {
                var weight = WeightCalculator.GetWeight(Scene, validTroopWeights);
                // Nodes are matched by ground reference, so each ground has at most one node and
                // repeat picks raise its Amount.
                var existingNode = NodesToRespawnTroopsAfterBattle.SingleOrDefault(x => x.Data == weight.Value.Data);
                if (existingNode != null)
                {
                    existingNode.Amount += 1;
                }
                else
                {
                    // The weight's own node instance is stored. Later filtering assigns that
                    // weight a new node, so the stored one is not changed through the weight
                    // again.
                    NodesToRespawnTroopsAfterBattle.Add(weight.Value);
                    existingNode = NodesToRespawnTroopsAfterBattle.Last();
                }

                trainingGroundDataList.Remove(weight.Value.Data);
                trainingGroupDatas = trainingGroundDataList.GroupBy(x => x.TroopType).ToList();
                validTroopWeights = validTroopWeights.Where(valWeight => IsValidWeightForRespawn(trainingGroupDatas, valWeight)).ToList();
                ++unitsAdded;
            }

            // The second pass targets every training ground plus the hero podium; Union drops
            // duplicates and a null podium is removed. A ground stays while planned plus current
            // troops are below its max and it is not donated. For example, max 10 with 7 troops
            // and 2 planned gives 9, so it stays.
            var totalTrainingGroundDataList = armyManager.TrainingGrounds.Union(new List<TrainingGroundInstanceData> { armyManager.HeroPodium }).ToList();
            totalTrainingGroundDataList.RemoveAll(x => x == null);
            totalTrainingGroundDataList = totalTrainingGroundDataList.Where(t => GetRespawnAmount(t) + t.NumberOfTroops < t.MaxNumberOfTroops && !t.Donated).ToList();
            trainingGroupDatas = totalTrainingGroundDataList.GroupBy(x => x.TroopType).ToList();
            validTroopWeights = troopWeights.Where(weight => IsValidWeightForRespawn(trainingGroupDatas, weight)).ToList();

            // Only what the first pass left is spent here: a budget of 5 with 2 units already
            // placed allows 3 more picks.
            totalNewUnits = totalMaxUnits - unitsAdded;
            for (int i = 0; i < totalNewUnits && validTroopWeights.Any(); ++i)
            {
                var weight = WeightCalculator.GetWeight(Scene, validTroopWeights);
                var existingNode = NodesToRespawnTroopsAfterBattle.SingleOrDefault(x => x.Data == weight.Value.Data);
                if (existingNode != null)
                {
                    existingNode.Amount += 1;
                }
                else
                {
                    NodesToRespawnTroopsAfterBattle.Add(weight.Value);
                    existingNode = NodesToRespawnTroopsAfterBattle.Last();
                }

                // A ground is dropped once current plus planned reach its max, for example 7 + 3
                // >= 10, and the groups are rebuilt without it.
                if (existingNode.Amount + existingNode.Data.NumberOfTroops >= existingNode.Data.MaxNumberOfTroops)
                {
                    totalTrainingGroundDataList.Remove(weight.Value.Data);
                    trainingGroupDatas = totalTrainingGroundDataList.GroupBy(x => x.TroopType).ToList();
                }

                // The filter runs on every iteration, even when no ground was removed, so each
                // pick gets freshly rolled targets.
                validTroopWeights = validTroopWeights.Where(valWeight => IsValidWeightForRespawn(trainingGroupDatas, valWeight)).ToList();
            }
        }

        /// <summary>
        /// Adds the planned amounts to the grounds' troop counts, but only after a victory and only
        /// when an active army manager exists. It depends on CalculateRespawnAfterBattleResults
        /// having filled the plan.
        /// </summary>
        private void AddRespawnAfterBattle()
        {
            if (!resultsVictory)
                return;

            var armyManager = Scene.EnumerateActiveComponents<ArmyManagerComponent>().FirstOrDefault();
            if (armyManager == null)
                return;

            foreach (var node in NodesToRespawnTroopsAfterBattle)
            {
                node.Data.NumberOfTroops += node.Amount;
            }
        }

        private bool IsValidWeightForRespawn(List<IGrouping<int, TrainingGroundInstanceData>> trainingGroundsData, WeightObject<NodeToRespawnTroopsAfterBattle> weight)
        {
            foreach (IGrouping<int, TrainingGroundInstanceData> tgDataGroup in trainingGroundsData)
            {
                // UnitID is compared to the group key minus one, so UnitID 3 matches troop type 2.
                // A weight in the "Hero" category also matches any group whose type is a hero.
                int unitToRespawnType = (int)weight.Fields["UnitID"] - 1;
                if ((troopsType.IsHero(tgDataGroup.Key) && (string)weight.Fields["UnitCategory"] == "Hero") || tgDataGroup.Key == unitToRespawnType)
                {
                    List<TrainingGroundInstanceData> validData = tgDataGroup.ToList();
                    // The draw uses Scene.Commander.Random, so each call advances that generator,
                    // and the number and order of these calls change later draws from it.
                    var index = Scene.Commander.Random.Next(validData.Count);

                    // The first matching group wins, and the weight gets a new node with Amount 1
                    // on the chosen ground.
                    weight.Value = new NodeToRespawnTroopsAfterBattle { Data = validData[index], Amount = 1 };
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the amount already planned for this ground, or 0 when it has no node.
        /// </summary>
        private int GetRespawnAmount(TrainingGroundInstanceData data)
        {
            var node = NodesToRespawnTroopsAfterBattle.SingleOrDefault(z => z.Data == data);
            return node == null ? 0 : node.Amount;
        }

        /// <summary>
        /// When the respawned object has a HeroComponent, it becomes the current hero and the
        /// stored health ratio is reset to -1.
        /// </summary>
        private void deployNode_OnRespawnEvent(object sender, DeployNodeComponent.RespawnEventArgs e)
        {
            if (e.Respawned.GetComponent<HeroComponent>() != null)
            {
                currentHero = e.Respawned.GameObject;
                currentHealthRatio = -1;
            }
        }

        private string FormatTimer(ConstantTime time)
        {
            return DateTimeUtil.FormatTime(time);
        }

        /// <summary>
        /// Only the attacking client in a duel sends the forward-frame RPC. It does so only while
        /// the battle phase is neither None nor DuelResults, synchronization is not in Error, and
        /// the room client is not reconnecting.
        /// </summary>
        private void Commander_ExecutingFrame(object sender, CommanderComponent.Frame frame)
        {
            if (IsPVPDuel)
            {
                if (Scene.Synchronization.IsAttackingClient &&
                    CurrentBattlePhase != BattlePhase.None && CurrentBattlePhase != BattlePhase.DuelResults && Scene.Synchronization.State != SynchronizationComponent.SynchronizationState.Error && !Scene.RoomClient.Reconnecting)
                {
                    Scene.Commander.AddCommand(new RPC("PVPDuelForwardFrameRPC", Scene.Synchronization));
                }
            }
        }
    }
}
