/*
 * Provides developer-only debug shortcuts that fire when screen regions are tapped in fixed
 * sequences. OnUpdate tracks one touch at a time and, when it is released, turns a short press
 * that did not move into a tap. RegisterTap maps each tap to one of nine screen cells and keeps
 * the last six taps. CheckTapSequence then runs the first registered cheat whose sequence appears
 * in that history. OnStart registers the cheats only for developer profiles or scenes without a
 * player, and disables the component otherwise. The destroy-everything cheat only sets a flag;
 * OnConstantUpdate keeps destroying non-objective targets each tick and completes the objectives
 * once nothing is left.
 */
namespace Game
{
    using Ixtarex.Engine;
    using Ixtarex.Util;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [Component("Game Specific/Meta/Cheats", true), KeepInHeadlessMode(true)]
    public class CheatsComponent : Component
    {
        /// <summary>
        /// A press counts as a tap only if it lasts strictly between TapMinDuration and
        /// TapMaxDuration, so presses of 0.02 s or less, or 0.4 s or more, are ignored.
        /// </summary>
        private readonly Time TapMinDuration = Time.FromSeconds(0.02f);
        private readonly Time TapMaxDuration = Time.FromSeconds(0.4f);
        /// <summary>
        /// If more than this passes between two taps, the tap history is discarded, so each tap in
        /// a sequence must follow the previous one within three seconds.
        /// </summary>
        private readonly Time MaxSequenceDuration = Time.FromSeconds(3f);
        private const int MaxTapSequence = 6;
        /// <summary>
        /// Rolling tap history with the oldest tap first; RegisterTap keeps it at no more than
        /// MaxTapSequence entries.
        /// </summary>
        private readonly List<Tap> lastTaps = new List<Tap>(MaxTapSequence);
        private readonly List<Cheat> cheats = new List<Cheat>();
        private TouchStatus currentTouch;
        private Time lastTapTime;
        /// <summary>
        /// DestroyEverything sets this flag, and OnConstantUpdate clears it once no non-objective
        /// target remains.
        /// </summary>
        private bool destroyingEverything;
        private ConstructorComponent constructor;
        /// <summary>
        /// Seeds the shuffles that pick which building to build, move or upgrade; positions are
        /// drawn from the scene commander's random source instead.
        /// </summary>
        private System.Random nonDeterministicRandom = new System.Random();

        private void ActivateCheckSum()
        {
            base.Scene.SceneCheckSum.EnableCheckSum = true;
        }

        /// <summary>
        /// Acts only during the attack phase in a deploy or battle step, including the duel
        /// variants. It disables the attack controls if they are present, starts the
        /// destroy-everything sequence and kills every active worker.
        /// </summary>
        private void Armageddon()
        {
            PhaseComponent.Phase currentPhase = base.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
            AttackPhaseComponent component = base.Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
            if ((currentPhase == PhaseComponent.Phase.Attack) && (((component.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Deploy) || (component.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelDeploy)) || ((component.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Battle) || (component.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelBattle))))
            {
                AttackPhaseControlsComponent attackControls = base.Scene.GetGameplay().GetComponent<AttackPhaseControlsComponent>();
                if (attackControls != null)
                {
                    attackControls.Enabled = false;
                }
                this.DestroyEverything();
                base.Scene.EnumerateActiveComponents<WorkerComponent>().ForEach<WorkerComponent>(x => x.Kill());
            }
        }

        [RPC]
        private bool CompleteMission()
        {
            // The mission is completed only when CheatCommand returns true; the battle phase is
            // started before the objectives are marked as achieved.
            if (ComponentExtentionsCheat.CheatCommand(this, "CompleteMission", new object[0]))
            {
                AttackPhaseComponent component = base.Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
                component.StartBattlePhase(false);
                component.AchieveObjectives();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies the same attack-phase and battle-step check as Armageddon before completing the
        /// mission, so this tap sequence has no effect outside an attack.
        /// </summary>
        private void CompleteMissionObjectives()
        {
            PhaseComponent.Phase currentPhase = base.Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase;
            AttackPhaseComponent component = base.Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
            if ((currentPhase == PhaseComponent.Phase.Attack) && (((component.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Deploy) || (component.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelDeploy)) || ((component.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.Battle) || (component.CurrentBattlePhase == AttackPhaseComponent.BattlePhase.DuelBattle))))
            {
                this.CompleteMission();
            }
        }

        [RPC]
        private bool DestroyEverything()
        {
            // Starts the battle phase and raises the flag; the actual destruction happens over
            // later ticks in OnConstantUpdate.
            if (ComponentExtentionsCheat.CheatCommand(this, "DestroyEverything", new object[0]))
            {
                AttackPhaseComponent component = base.Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
                component.StartBattlePhase(false);
                this.destroyingEverything = true;
                return true;
            }
            return false;
        }

        private void Disconnect()
        {
            base.Scene.RoomClient.Disconnect(true);
        }

        private Tap GetTapLocation(Vector2 position)
        {
            // Splits the position at 0.33 and 0.66 on each axis and numbers the cells row by row,
            // which matches the Tap enum order. For example, (0.5, 0.8) gives column 1 and row 2,
            // so 1 + 2 * 3 = 7, which is BottomCenter.
            int column = (position.X < 0.33f) ? 0 : ((position.X < 0.66f) ? 1 : 2);
            return (Tap) (column + (((position.Y < 0.33f) ? 0 : ((position.Y < 0.66f) ? 1 : 2)) * 3));
        }

        /// <summary>
        /// Tries each cheat in registration order and slides its sequence over the history. When
        /// the history is shorter than a sequence, the inner loop never runs, and with six-tap
        /// sequences and a history of at most six, only a full history can match.
        /// </summary>
        private void CheckTapSequence()
        {
            foreach (Cheat cheat in this.cheats)
            {
                for (int start = 0; start <= this.lastTaps.Count - cheat.TapSequence.Length; start++)
                {
                    bool matches = true;
                    for (int i = 0; i < cheat.TapSequence.Length; i++)
                    {
                        matches = this.lastTaps[start + i] == cheat.TapSequence[i];
                        if (!matches)
                        {
                            break;
                        }
                    }
                    if (matches)
                    {
                        // The history is cleared before the action runs so that the same taps
                        // cannot fire the cheat again on the next tap.
                        this.lastTaps.Clear();
                        cheat.CheatAction();
                        return;
                    }
                }
            }
        }

        private void BuildSomething()
        {
            // Each construction index appears once per free slot, so after the shuffle a type with
            // more room left is proportionally more likely to be chosen. Nothing is built when no
            // slot is free or no valid spot is found.
            List<int> buildableIds = this.GetBuildableBuildingsId().Shuffle<int>(this.nonDeterministicRandom.Next()).ToList<int>();
            if (buildableIds.Count > 0)
            {
                BuildingComponent building = this.constructor.Constructions[buildableIds[0]].GetComponent<BuildingComponent>();
                Vector3 position;
                if (this.GetValidPositionForBuilding(building, out position))
                {
                    this.constructor.Build(buildableIds[0], position, true);
                }
            }
        }

        private void MoveSomething()
        {
            // Picks a random built building and moves it to a random valid spot; it does nothing
            // if there is no built building or no spot is found.
            BuildingComponent building = Enumerable.FirstOrDefault<BuildingComponent>(Enumerable.Where<BuildingComponent>(base.Scene.EnumerateActiveComponents<BuildingComponent>(), x => x.IsBuilt).Shuffle<BuildingComponent>(this.nonDeterministicRandom.Next()));
            Vector3 position = new Vector3();
            if ((building != null) && this.GetValidPositionForBuilding(building, out position))
            {
                this.constructor.Move(building.GameObject, position);
            }
        }

        private void UpgradeABuildingSomething()
        {
            // Candidates are built buildings that have an upgrade component and are not traps or
            // barricades. Buildings that carry a keep component or a keep- or guild-boat-following
            // upgrade component are excluded as well.
            BuildingUpgradeComponent upgrade = base.Scene.EnumerateActiveComponents<BuildingComponent>()
                .Where(x => x.IsBuilt
                    && x.BuildingType != BuildingComponent.Category.Trap
                    && x.BuildingType != BuildingComponent.Category.Barricade
                    && x.GetComponent<KeepFollowingUpgradeComponent>() == null
                    && x.GetComponent<GuildBoatFollowingUpgradeComponent>() == null
                    && x.GetComponent<KeepComponent>() == null
                    && x.GetComponent<BuildingUpgradeComponent>() != null)
                .Select(x => x.GetComponent<BuildingUpgradeComponent>())
                .Shuffle<BuildingUpgradeComponent>(this.nonDeterministicRandom.Next())
                .FirstOrDefault();
            // This combined set of condition flags is passed to CanUpgrade, and the instant
            // upgrade happens only if that call returns true.
            UpgradeConditions conditions = UpgradeConditions.BuildPhase | UpgradeConditions.KeepLevelRequired | UpgradeConditions.BlacksmithLevelRequired | UpgradeConditions.BarrackLevelRequired | UpgradeConditions.SimultaneousUpgrade | UpgradeConditions.MaxLevelReached | UpgradeConditions.AltarLevelRequired | UpgradeConditions.ItemInInventory | UpgradeConditions.PlayerLevelRequired | UpgradeConditions.UpgradeInProgress | UpgradeConditions.GuildWarshipLevelRequired | UpgradeConditions.VIPLevelRequired | UpgradeConditions.OwnedCard;
            if ((upgrade != null) && upgrade.CanUpgrade(conditions))
            {
                upgrade.InstantUpgrade();
            }
        }

        /// <summary>
        /// Returns each qualifying construction index once per remaining slot: with count 2 and
        /// maxCount 5 the index is added three times, and once count reaches maxCount it is not
        /// added at all. An entry qualifies only if it has both components, a non-empty category
        /// other than Hidden, and a building type that is the enum default, Trap or Barricade.
        /// </summary>
        private List<int> GetBuildableBuildingsId()
        {
            List<int> buildableIds = new List<int>(50);
            for (int i = 0; i < this.constructor.Constructions.Count; i++)
            {
                GameObject construction = this.constructor.Constructions[i];
                BuildingComponent building = construction.GetComponent<BuildingComponent>();
                BuildingUpgradeComponent upgrade = construction.GetComponent<BuildingUpgradeComponent>();
                if ((building != null) && (upgrade != null) && !string.IsNullOrEmpty(building.CategoryNameId) && (building.CategoryNameId != "Hidden")
                    && ((building.BuildingType == default(BuildingComponent.Category)) || (building.BuildingType == BuildingComponent.Category.Trap) || (building.BuildingType == BuildingComponent.Category.Barricade)))
                {
                    int count, maxCount, extraCount;
                    upgrade.GetBuildingCounts(out count, out maxCount, out extraCount);
                    for (int j = 0; j < maxCount - count; j++)
                    {
                        buildableIds.Add(i);
                    }
                }
            }
            return buildableIds;
        }

        private bool GetValidPositionForBuilding(BuildingComponent building, out Vector3 position)
        {
            FastRandom rnd = base.Scene.Commander.Random;
            PlacementGridComponent placement = base.Scene.GetGameplay().GetComponent<PlacementGridComponent>();
            GridFieldBounds bounds = placement.Field.Bounds;
            // World position of the grid's minimum corner; the positions below are offset from it
            // in whole tiles.
            Vector3 placementOrigin = new Vector3(bounds.MinX * placement.TileSize, 0f, bounds.MinY * placement.TileSize);
            int numWidth = bounds.MaxX - bounds.MinX;
            int numHeight = bounds.MaxY - bounds.MinY;
            // Adds a random tile offset plus half the building's footprint. For example, with
            // TileSize 2, origin x 0, a drawn column of 3 and a building width of 2, x is 0 + 3 *
            // 2 + (2 / 2) * 2 = 8.
            Func<Vector3> randomPosition = () =>
                placementOrigin
                + new Vector3(rnd.Next(numWidth) * placement.TileSize, 0f, rnd.Next(numHeight) * placement.TileSize)
                + placement.TileSize / 2f * new Vector3(building.Size.X, 0f, building.Size.Y);
            position = randomPosition();
            int attempts = 0;
            // Keeps drawing positions until IsPositionValid accepts one. After slightly more than
            // a thousand rejected draws it returns false and leaves position at the last draw.
            while (!building.IsPositionValid(position))
            {
                position = randomPosition();
                if (attempts++ > 1000)
                {
                    return false;
                }
            }
            return true;
        }

        private void RegisterTap(Vector2 position)
        {
            // A gap longer than MaxSequenceDuration starts a new sequence.
            if ((base.Scene.TotalTime - this.lastTapTime) > this.MaxSequenceDuration)
            {
                this.lastTaps.Clear();
            }
            this.lastTapTime = base.Scene.TotalTime;
            while (this.lastTaps.Count > MaxTapSequence)
            {
                this.lastTaps.RemoveAt(0);
            }
            // Removes the oldest entries so that at most MaxTapSequence taps remain after the add
            // below; a full list of 6 loses one entry and then grows back to 6.
            if (this.lastTaps.Count >= MaxTapSequence)
            {
                this.lastTaps.RemoveRange(0, (this.lastTaps.Count - MaxTapSequence) + 1);
            }
            this.lastTaps.Add(this.GetTapLocation(position));
            // Every new tap checks all cheats again against the updated history.
            this.CheckTapSequence();
        }

        private void ShowPathfindingProcess()
        {
            GamePathfindingComponent component = base.Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
            if (component != null)
            {
                component.ShowPathfinder = !component.ShowPathfinder; 
            }
        }

        private void TogglePathfindingGrid()
        {
            GamePathfindingComponent component = base.Scene.GetGameplay().GetComponent<GamePathfindingComponent>();
            if (component != null)
            {
                component.TogglePathfindingAndIslandGrids();
            }
        }

        private void TogglePlacementOverlap()
        {
            // Works as a toggle by name: the first call creates a DebugOverlap object carrying a
            // DebugPlacementComponent, and the next call finds that object and destroys it.
            GameObject debug = base.Scene.Root.GetChildByName("DebugOverlap", false);
            if (debug == null)
            {
                GameObject placement = base.Scene.Root.AddGameObject(null, new Vector3?(), new Quaternion?(), "DebugOverlap", CreateOptions.None, null);
                placement.AddComponent<DebugPlacementComponent>(new object[0]);
            }
            else
            {
                debug.Destroy();
            }
        }

        public override void OnConstantUpdate()
        {
            base.OnConstantUpdate();
            // Runs on each tick while the flag is set. When DestroyNonObjective returns false, the
            // sequence ends: the objectives are achieved and the flag is cleared.
            if (destroyingEverything)
            {
                bool d = base.Scene.GetGameplay().GetComponent<AttackPhaseComponent>().DestroyNonObjective();
                if(!d)
                {
                    base.Scene.GetGameplay().GetComponent<AttackPhaseComponent>().AchieveObjectives();
                    destroyingEverything = false; 
                }
            }
        }

        public override void OnStart()
        {
            base.OnStart();
            // Cheats are registered only when there is no player or the player's profile is marked
            // as developer; otherwise the component disables itself.
            if (base.Scene.GetPlayer(false) == null || base.Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>().IsDeveloper)
            {
                constructor = base.Scene.GetGameplay().GetComponent<ConstructorComponent>();

                // The first three cheats share the prefix UpLeft, CenterLeft, UpLeft, CenterLeft
                // and differ only in the cell tapped twice at the end.
                cheats.Add(new Cheat(new Tap[6]
                            {
                                Tap.UpLeft,
                                Tap.CenterLeft,
                                Tap.UpLeft,
                                Tap.CenterLeft,
                                Tap.UpRight,
                                Tap.UpRight
                            }, new Action(TogglePathfindingGrid)));
                cheats.Add(new Cheat(new Tap[6]
                            {
                                Tap.UpLeft,
                                Tap.CenterLeft,
                                Tap.UpLeft,
                                Tap.CenterLeft,
                                Tap.CenterRight,
                                Tap.CenterRight
                            }, new Action(this.ShowPathfindingProcess)));
                cheats.Add(new Cheat(new Tap[6]
                        {
                            Tap.UpLeft,
                            Tap.CenterLeft,
                            Tap.UpLeft,
                            Tap.CenterLeft,
                            Tap.BottomRight,
                            Tap.BottomRight
                        }, new Action(this.TogglePlacementOverlap)));
                cheats.Add(new Cheat(new Tap[6]
                        {
                            Tap.CenterLeft,
                            Tap.CenterRight,
                            Tap.CenterLeft,
                            Tap.CenterRight,
                            Tap.CenterRight,
                            Tap.CenterCenter
                        }, new Action(this.CompleteMissionObjectives)));
                cheats.Add(new Cheat(new Tap[6]
                             {
                                Tap.CenterLeft,
                                Tap.CenterRight,
                                Tap.CenterLeft,
                                Tap.CenterRight,
                                Tap.CenterRight,
                                Tap.CenterRight
                             }, new Action(this.Armageddon)));
                // A new Tap[6] holds six default values, all UpLeft, so on Windows the disconnect
                // cheat fires when UpLeft is tapped six times in a row.
                if (Environment.OSVersion.Platform == PlatformID.Win32Windows || Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    this.cheats.Add(new Cheat(new Tap[6], new Action(this.Disconnect)));
                }
                if (Environment.OSVersion.Platform == PlatformID.Win32Windows || Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // The checksum cheat is added only on Windows and only when the room client's
                    // mode is the enum default or Slave.
                    if (base.Scene.RoomClient.ClientModeType == default(RoomClient.ClientModeType) || base.Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Slave)
                    {
                        this.cheats.Add(new Cheat(
                            new Tap[] { Tap.CenterRight, Tap.CenterLeft, Tap.CenterRight, Tap.CenterLeft, Tap.CenterLeft, Tap.CenterLeft },
                            new Action(ActivateCheckSum)));
                    }
                }
            }
            else
            {
                base.Enabled = false;
            }
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            // Headless scenes skip touch tracking entirely.
            if (!base.Scene.Headless)
            {
                Ixtarex.Engine.InputManager.touch[] touch = Ixtarex.Engine.InputManager.PressedTouches;
                if ((touch.Length == 0) && this.currentTouch.Touching)
                {
                    // On release, the start position is registered as a tap only if the finger
                    // moved less than 0.1 from where it started and the press lasted within the
                    // tap window; the touch ends in either case.
                    if ((this.currentTouch.PositionStart - this.currentTouch.LastPosition).Length < 0.1f)
                    {
                        Time count = base.Scene.TotalTime - this.currentTouch.TouchTime;
                        if ((count > this.TapMinDuration) && (count < this.TapMaxDuration))
                        {
                            this.RegisterTap(this.currentTouch.PositionStart);
                        }
                    }
                    this.currentTouch.Touching = false;
                }
                else if ((touch.Length > 0) && !this.currentTouch.Touching)
                {
                    // When a press starts, only the first reported touch is tracked, and further
                    // fingers are ignored until all of them are lifted.
                    this.currentTouch.TouchTime = base.Scene.TotalTime;
                    this.currentTouch.PositionStart = touch[0].pos;
                    this.currentTouch.LastPosition = touch[0].pos;
                    this.currentTouch.Touching = true;
                }
                else if (touch.Length > 0)
                {
                    // While the touch is held, only its latest position is kept, for the movement
                    // test on release.
                    this.currentTouch.LastPosition = touch[0].pos;
                }
            }
        }

        /// <summary>
        /// Pairs a tap sequence with the action that CheckTapSequence runs when that sequence
        /// appears in the history.
        /// </summary>
        struct Cheat
        {
            public CheatsComponent.Tap[] TapSequence;

            public Action CheatAction;

            public Cheat(CheatsComponent.Tap[] sequence, Action action)
            {
                this.TapSequence = sequence;
                this.CheatAction = action;
            }
        }


        /// <summary>
        /// The nine screen cells numbered row by row, matching the value GetTapLocation computes as
        /// column + row * 3.
        /// </summary>
        private enum Tap
        {
            UpLeft,
            UpCenter,
            UpRight,
            CenterLeft,
            CenterCenter,
            CenterRight,
            BottomLeft,
            BottomCenter,
            BottomRight
        }

        /// <summary>
        /// State of the single tracked touch, kept between OnUpdate calls.
        /// </summary>
        private struct TouchStatus
        {
            public Vector2 PositionStart;
            public Vector2 LastPosition;
            public Time TouchTime;
            public bool Touching;
        }
    }
}
