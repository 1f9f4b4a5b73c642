/*
 * Builds battle analytics records for the tracking manager. DefenseTrackingInfos.FromScene reads a
 * scene, counts the built defensive buildings by tracking id and records the gate level. It picks
 * one id table for PVPDuel battles and another for every other mode. It also appends pet den
 * tracking names onto the battle record it is given, so it both returns data and changes its
 * argument. The other classes are data holders for completed battles, loot, paid attack costs,
 * upgrades and tracked items.
 */
using JsonFx.Json;
using System.Collections.Generic;
using System;
using System.Linq;
namespace Game
{
    partial class GameTrackingManagerComponent : Ixtarex.Engine.Component
    {
        public partial class DefenseTrackingInfos
        {
            /// <summary>
            /// Backing fields for the counts below. Each starts at zero and stays zero when no
            /// built building has a matching tracking id.
            /// </summary>
            int numCannonTower, numExplosiveBarrel, numFlameThrower, numMortar, numOutpost, numShockTower, numSpike, numTarPit, numMonolith;
            public int NumCannonTower { get => numCannonTower; set => numCannonTower = value; }
            public int NumExplosiveBarrel { get => numExplosiveBarrel; set => numExplosiveBarrel = value; }
            public int NumFlameThrower { get => numFlameThrower; set => numFlameThrower = value; }
            public int NumMortar { get => numMortar; set => numMortar = value; }
            public int NumOutpost { get => numOutpost; set => numOutpost = value; }
            public int NumShockTower { get => numShockTower; set => numShockTower = value; }
            public int NumSpike { get => numSpike; set => numSpike = value; }
            public int NumTarPit { get => numTarPit; set => numTarPit = value; }
            public int NumMonolith { get => numMonolith; set => numMonolith = value; }
            /// <summary>
            /// Returns a fresh count snapshot for the scene. Every count uses exact, case-sensitive
            /// string equality on ItemNameTrackingId. The PetTowers list of battle must be
            /// non-null, which the BattleCompletedTrackingInfos constructor ensures.
            /// </summary>
            public static DefenseTrackingInfos FromScene(Ixtarex.Engine.Scene scene, BattleCompletedTrackingInfos battle)
            {
                // Unbuilt buildings are dropped here, so none of the counts include them. The list
                // is built once because it is scanned once per defense type.
                var lBuildingComponents = scene.EnumerateActiveComponents<BuildingComponent>().Where(x => x.IsBuilt).ToList();
                var lRet = new DefenseTrackingInfos();

                // Takes the first built building that has a GateComponent. If there is none,
                // GateLevel falls back to 0.
                var lGate = lBuildingComponents.FirstOrDefault(x => x.GetComponent<GateComponent>() != null);
                lRet.GateLevel = lGate != null ? lGate.GetComponent<UpgradeComponent>().Level : 0;
                // In PVPDuel the vanguard table is used. Archer tower, ballista, cannon, flame
                // thrower, mortar, outpost, shock tower and monolith switch to their _VANGUARD
                // ids. Barricade, cannon tower, explosive barrel, spike and tar pit keep the same
                // ids in both tables.
                if (battle.Mode != GameMode.PVPDuel)
                {
                    // Example: a non-duel base with three built ARCHER_TOWER and one
                    // ARCHER_TOWER_VANGUARD gives NumArcherTower = 3, because the vanguard id
                    // matches no string in this branch.
                    lRet.NumArcherTower = lBuildingComponents.Count(x => x.ItemNameTrackingId == "ARCHER_TOWER");
                    lRet.NumBallista = lBuildingComponents.Count(x => x.ItemNameTrackingId == "BALLISTA");
                    lRet.NumBarricade = lBuildingComponents.Count(x => x.ItemNameTrackingId == "BARRICADE");
                    lRet.NumCannon = lBuildingComponents.Count(x => x.ItemNameTrackingId == "CANNON");
                    lRet.NumCannonTower = lBuildingComponents.Count(x => x.ItemNameTrackingId == "CANNON_TOWER");
                    lRet.NumExplosiveBarrel = lBuildingComponents.Count(x => x.ItemNameTrackingId == "EXPLOSIVE_BARREL");
                    lRet.NumFlameThrower = lBuildingComponents.Count(x => x.ItemNameTrackingId == "FLAME_THROWER");
                    lRet.NumMortar = lBuildingComponents.Count(x => x.ItemNameTrackingId == "MORTAR");
                    lRet.NumOutpost = lBuildingComponents.Count(x => x.ItemNameTrackingId == "OUTPOST");
                    lRet.NumShockTower = lBuildingComponents.Count(x => x.ItemNameTrackingId == "SHOCK_TOWER");
                    lRet.NumSpike = lBuildingComponents.Count(x => x.ItemNameTrackingId == "SPIKE");
                    lRet.NumTarPit = lBuildingComponents.Count(x => x.ItemNameTrackingId == "TAR_PIT");
                    lRet.NumMonolith = lBuildingComponents.Count(x => x.ItemNameTrackingId == "ANCIENT_MONOLITH");
                }
                else
                {
                    //vanguard defense table
                    lRet.NumArcherTower = lBuildingComponents.Count(x => x.ItemNameTrackingId == "ARCHER_TOWER_VANGUARD");
                    // In a duel the plain ids are not counted. Two CANNON and one CANNON_VANGUARD
                    // give NumCannon = 1.
                    lRet.NumBallista = lBuildingComponents.Count(x => x.ItemNameTrackingId == "BALLISTA_VANGUARD");
                    lRet.NumBarricade = lBuildingComponents.Count(x => x.ItemNameTrackingId == "BARRICADE");
                    lRet.NumCannon = lBuildingComponents.Count(x => x.ItemNameTrackingId == "CANNON_VANGUARD");
                    lRet.NumCannonTower = lBuildingComponents.Count(x => x.ItemNameTrackingId == "CANNON_TOWER");
                    lRet.NumExplosiveBarrel = lBuildingComponents.Count(x => x.ItemNameTrackingId == "EXPLOSIVE_BARREL");
                    lRet.NumFlameThrower = lBuildingComponents.Count(x => x.ItemNameTrackingId == "FLAME_THROWER_VANGUARD");
                    lRet.NumMortar = lBuildingComponents.Count(x => x.ItemNameTrackingId == "MORTAR_VANGUARD");
                    lRet.NumOutpost = lBuildingComponents.Count(x => x.ItemNameTrackingId == "OUTPOST_VANGUARD");
                    lRet.NumShockTower = lBuildingComponents.Count(x => x.ItemNameTrackingId == "SHOCK_TOWER_VANGUARD");
                    lRet.NumSpike = lBuildingComponents.Count(x => x.ItemNameTrackingId == "SPIKE");
                    lRet.NumTarPit = lBuildingComponents.Count(x => x.ItemNameTrackingId == "TAR_PIT");
                    lRet.NumMonolith = lBuildingComponents.Count(x => x.ItemNameTrackingId == "ANCIENT_MONOLITH_VANGUARD");
                }
                // The troop type lookup comes from the gameplay object and turns each den's
                // current pet type into troop infos.
                var lTroopsType = scene.GetGameplay().GetComponent<TroopsTypeComponent>();
                // Pet dens are read from active components without the IsBuilt filter used for the
                // buildings.
                var lPetDens = scene.EnumerateActiveComponents<DefensePetDenComponent>();
                foreach (var lPetDen in lPetDens)
                {
                    // A pet type with no troop infos returns null and is skipped, so it adds
                    // nothing to PetTowers.
                    var troopInfos = lTroopsType.GetTroopInfos(lPetDen.CurrentPetType);
                    if (troopInfos != null)
                    {
                        // Adds to the list without clearing it first. Two dens with the same pet
                        // add the name twice, and calling FromScene again on the same battle
                        // appends everything again.
                        battle.PetTowers.Add(troopInfos.TrackingName);
                    }
                }
                // The pet towers are not part of the returned object. They are only reported
                // through battle.PetTowers.
                return lRet;
            }

        }

        /// <summary>
        /// Summary of what a battle paid out: looted resources per slot, reward list, XP, medals
        /// and map pieces, tagged with the game mode.
        /// </summary>
        public class BattleLootCollected
        {
            public GameMode GameMode { get; set; }
            public List<int> ResourcesLooted { get; set; }
            public List<Reward> BattleRewards { get; set; }
            public int XPEarned { get; set; }
            public int MedalsEarned { get; set; }
            public int MapPieces { get; set; }
        }


        /// <summary>
        /// Records what an attack cost, which resources were missing and what was actually paid,
        /// keyed by battle id.
        /// </summary>
        public class PaidAttackCost
        {
            public List<CurrencyAmount> Cost { get; set; }
            public List<CurrencyAmount> MissingResources { get; set; }
            public List<CurrencyAmount> Paid { get; set; }

            public string BattleId { get; set; }

            /// <summary>
            /// Keeps the given list references as they are, with no copy and no null check.
            /// </summary>
            public PaidAttackCost(List<CurrencyAmount> cost, List<CurrencyAmount> missingRessources, List<CurrencyAmount> paid, string battleId)
            {
                Cost = cost;
                MissingResources = missingRessources;
                Paid = paid;
                BattleId = battleId;
            }

            /// <summary>
            /// Leaves all three lists and BattleId null until they are set.
            /// </summary>
            public PaidAttackCost()
            {

            }
        }

        /// <summary>
        /// Per-battle tracking record for both attacker and defender data. IsAttacker says which
        /// side filled it in.
        /// </summary>
        public class BattleCompletedTrackingInfos
        {
            public BattleCompletedTrackingInfos()
            {
                // Four zeroed slots, so code can add or assign by index without resizing the list
                // first.
                ResourcesStolen = new List<int>()
                {
                    0,0,0,0
                };
                // Created empty here because FromScene calls Add on it. The other lists, such as
                // CardsStatus, TroopsStatus and SuggestedBet, start null.
                PetTowers = new List<string>();

            }
            public string BattleId { get; set; }
            public TrackingAttackResult Result { get; set; }
            public int AttemptNumber { get; set; }              // atack count
            public AttackTrigger Trigger { get; set; }
            public GameMode Mode { get; set; }
            public int HeroLevel { get; set; }
            public string HeroName { get; set; }
            public HeroStatus HeroStatus { get; set; }          // Alive or Diead             
            public int MedalCount { get; set; }
            public string MissionPlayed { get; set; }
            public int AttackerKeepLevel { get; set; }
            public int AttackerXPLevel { get; set; }            // player's xp level
            public int AttackerPVEMissionsDone { get; set; }    // total missions done
            public int AttackerVIPLevel { get; set; }           // VIP level
            public int RaidScore { get; set; }
            public int StarsEarned { get; set; }                // how many stars player earned based on battle achievements(0, 1, 2, 3)
            public int BattleTime { get; set; }
            public string TleEventId { get; set; }              // are on event map and set the event ID
            public string PetName { get; set; }
            public int PetLevel { get; set; }
            /// <summary>
            /// DamageStart and DamageEnd are plain ints. Nothing in this class ties them to
            /// PercentBuildingsDestroyed.
            /// </summary>
            public int DamageStart { get; set; }
            public int DamageEnd { get; set; }
            public bool IsRecording { get; set; }               // did player recorded the battle sim
            public List<BattleCardTrackingInfos> CardsStatus { get; set; }
            public int FoodEarned { get; set; }
            public int FoodUsed { get; set; }
            public int NumOfTroopsRespawned { get; set; }
            public DefenseTrackingInfos DefenderDefense { get; set; }
            public int PercentBuildingsDestroyed { get; set; }
            public int DefenderMedalCount { get; set; }
            public int DefenderKeepLevel { get; set; }
            public int DefenderXPLevel { get; set; }
            public List<TroopTrackingInfos> TroopsStatus { get; set; }
            public int DefenderStreak { get; set; }

            public List<int> ResourcesStolen { get; set; }
            public int TimeArchers { get; set; }
            public List<string> PetTowers { get; set; }
            public List<LootChestsComponent.LootChest> LootChestsRewardsFromBattle { get; set; }
            public int LivePVPStreak { get; set; }
            public bool HasBetActive { get; set; }
            public List<Reward> SuggestedBet { get; set; }
            /// <summary>
            /// BetRewards carries the engine's DoNotSerialize attribute, unlike SuggestedBet.
            /// </summary>
            [Ixtarex.Engine.DoNotSerialize]
            public List<Reward> BetRewards { get; set; }
            public bool IsAttacker { get; set; }
            public int VanguardMedalCount { get; set; }
            public PaidAttackCost PaidAttackCost { get; set; }
            /// <summary>
            /// LootedRessources also carries DoNotSerialize. RawLootedRessources below is a plain
            /// list of ints with no such attribute.
            /// </summary>
            [Ixtarex.Engine.DoNotSerialize]
            public BattleLootCollected LootedRessources { get; set; }
            public List<int> RawLootedRessources { get; set; }
        }

        /// <summary>
        /// Holds a single flag for whether an upgrade was instant.
        /// </summary>
        class UpgradeTrackingInfos
        {
            public bool Instant { get; set; }
        }

        /// <summary>
        /// Uses public fields rather than properties. Category and Name are unsigned ids, and
        /// Quantity is a signed count.
        /// </summary>
        class TrackingItem
        {
            public UInt32 Category;
            public UInt32 Name;
            public int Quantity;
        }
    }
}
