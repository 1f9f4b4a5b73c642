/*
 * Lets the player pick an attack loadout from a menu before a battle starts, and then rebuilds the
 * attacking army and card deck from that choice. OnStart hooks a HUD native query, and OnPostStart
 * decides whether the menu is needed and subscribes to the battle phase change. ShowSelectMenu
 * builds tables for keep levels 1 to numberOfCards by creating building, troop and card templates
 * and reading their upgrade data, pauses the scene and sends everything to the HUD. The HUD
 * answers through OnUseAttackPreset, which stores the choice as lastLayout, spawns troops, hero,
 * pet and cards for the chosen keep level, places them in deploy zones and restores the time
 * speed. The tables built by ShowSelectMenu are instance fields that OnUseAttackPreset reads, so
 * the menu must run before its callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using System.Globalization;
using System.Linq;
using Ixtarex.Engine;
using System.Runtime.CompilerServices;
using Ixtarex.Util;
using JsonFx.Json;

namespace Game
{
    [Component("Game Specific/Meta/Attack Preset Manager", false)]
    public class AttackPresetManagerComponent : Component
    {
        /// <summary>
        /// Static, so it outlives this component: random cards are put into the starting layout
        /// only the first time an eligible attack starts.
        /// </summary>
        private static bool layoutInitialized = false;

        /// <summary>
        /// Static, so it is shared by every instance and kept between attacks; it starts as the
        /// shared DefaultLayout object and is replaced by each confirmed menu choice.
        /// </summary>
        private static Preset lastLayout = Preset.DefaultLayout;
        /// <summary>
        /// Scene time speed saved when the menu pauses the scene, and written back when the choice
        /// is applied.
        /// </summary>
        private float previousSpeed = 1f;

        /// <summary>
        /// One complete loadout: six troop slots with their levels, a hero, a pet and its level,
        /// five deck cards, a friend card and the keep level used to look up quantities and levels.
        /// </summary>
        private class Preset
        {
            public int[] Troops { get; set; }
            public int[] TroopLevels { get; set; }
            public int Hero { get; set; }
            public int Pet { get; set; }
            public int PetLevel { get; set; }
            public string[] Cards { get; set; }
            public string FriendCard { get; set; }
            public int KeepLevel { get; set; }
            public string LayoutName { get; set; }

            /// <summary>
            /// Stores the arrays it is given as they are, so a caller that changes an array
            /// afterwards also changes this preset.
            /// </summary>
            public Preset(string layoutName, int[] troops, int[] troopLevels, int hero, int pet, int petLevel, string[] cards, string friendCard, int keepLevel)
            {
                Troops = troops;
                TroopLevels = troopLevels;
                Hero = hero;
                Pet = pet;
                PetLevel = petLevel;
                Cards = cards;
                FriendCard = friendCard;
                KeepLevel = keepLevel;
                LayoutName = layoutName;
            }

            /// <summary>
            /// Builds a preset from a component placed in the scene, packing its six troop slots,
            /// six slot levels and five card slots into arrays in slot order.
            /// </summary>
            public Preset(AttackPresetComponent preset) : this(preset.LayoutName, new[] { preset.TroopSlot1, preset.TroopSlot2, preset.TroopSlot3, preset.TroopSlot4, preset.TroopSlot5, preset.TroopSlot6 }, new[] { preset.TroopSlot1Level, preset.TroopSlot2Level, preset.TroopSlot3Level, preset.TroopSlot4Level, preset.TroopSlot5Level, preset.TroopSlot6Level }, preset.HeroSlot, preset.PetSlot, preset.PetSlotLevel, new String[] { preset.CardSlot1, preset.CardSlot2, preset.CardSlot3, preset.CardSlot4, preset.CardSlot5 }, preset.FriendCardSlot, preset.KeepLevel) { }

            /// <summary>
            /// The layout used before any choice is made: -1 marks an empty troop, hero or pet
            /// slot, and pet level and keep level start at 1.
            /// </summary>
            public static Preset DefaultLayout = new Preset("Default layout", new[] { -1, -1, -1, -1, -1, -1 }, new[] { -1, -1, -1, -1, -1, -1 }, -1, -1, 1, new[] { "", "", "", "", "" }, "", 1);
        }

        /// <summary>
        /// Building and keep templates that ShowSelectMenu creates briefly to read their per-level
        /// upgrade values.
        /// </summary>
        public Template TrainingGroundTemplate { get; set; }
        public Template BlacksmithTemplate { get; set; }
        public Template AltarTemplate { get; set; }
        public Template BarrackTemplate { get; set; }
        public Template CardCrafterTemplate { get; set; }
        public Template CardKeeperTemplate { get; set; }
        public Template KeepTemplate { get; set; }
        /// <summary>
        /// When set, the menu uses the Vanguard rules: 10 keep levels and fixed barrack, card
        /// crafter, deck size and camp values instead of values read from templates.
        /// </summary>
        public bool Vanguard { get; set; }

        /// <summary>
        /// Per-unit tables indexed by keep level minus one, each numberOfCards long; a quantity of
        /// 0 means the unit cannot be fielded at that keep level.
        /// </summary>
        private class UnitSpawnInfos
        {
            public int[] QuantityPerKeepLevel;
            public int[] LevelPerKeepLevel;
            public string UnitIcon;
        }
        /// <summary>
        /// Filled by ShowSelectMenu and keyed by the troop id, so a later entry with the same id
        /// replaces an earlier one; OnUseAttackPreset looks these up by the ids the HUD returns.
        /// </summary>
        Dictionary<int, UnitSpawnInfos> unitSpawnInfos = new Dictionary<int, UnitSpawnInfos>();
        Dictionary<int, UnitSpawnInfos> heroSpawnInfos = new Dictionary<int, UnitSpawnInfos>();
        Dictionary<int, UnitSpawnInfos> petSpawnInfos = new Dictionary<int, UnitSpawnInfos>();

        /// <summary>
        /// Per-card table of card level by keep level minus one, together with the icon shown in
        /// the menu.
        /// </summary>
        private class CardSpawnInfos
        {
            public int[] LevelPerKeepLevel;
            public string CardIcon;
        }
        /// <summary>
        /// Keyed by card type name; OnUseAttackPreset indexes these with the names returned by the
        /// menu.
        /// </summary>
        Dictionary<string, CardSpawnInfos> cardSpawnInfos = new Dictionary<string, CardSpawnInfos>();
        Dictionary<string, CardSpawnInfos> friendCardSpawnInfos = new Dictionary<string, CardSpawnInfos>();

        public override void OnStart()
        {
            base.OnStart();
            
            // Lets the HUD ask whether the loadout editor is on; the answer follows the player
            // profile's DisableTroopCheck flag.
            var hudComponent = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (hudComponent != null)
                hudComponent.OverrideNativeFunction("NativeIsLoadoutEditorEnabled", (Func<bool>)NativeIsLoadoutEditorEnabled, true);
        }

        public override void OnPostStart()
        {
            base.OnPostStart();

            var phaseComponent = Scene.GetGlobalComponent<PhaseComponent>();
            // The menu only applies to a real attack: scouting and visiting are excluded, and any
            // other phase turns this component off.
            if (phaseComponent.CurrentPhase == PhaseComponent.Phase.Attack && !phaseComponent.IsScouting && !phaseComponent.IsVisiting)
            {
                // The menu is only offered offline, when the room client is not connected, and
                // when there are no attacking troops yet or the troop check is disabled.
                if (ShouldShowSelectMenu() && Scene.RoomClient.State != RoomClientComponent.ConnectionState.Connected)
                {
                    // The menu opens when the battle intro phase begins; ShowSelectMenu removes
                    // this handler, so it opens at most once per subscription.
                    Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattlePhaseChange += OnBattlePhaseChange;

                    // Runs once per process, because layoutInitialized is static; the default
                    // layout gets five random non-legendary cards.
                    if (!layoutInitialized)
                    {
                        SetupRandomCards(lastLayout, false);
                        layoutInitialized = true;
                    }
                }
            }
            else
            {
                Enabled = false;
            }
        }

        /// <summary>
        /// Ignores every phase except BattleIntro.
        /// </summary>
        private void OnBattlePhaseChange(AttackPhaseComponent.BattlePhase newPhase)
        {
            if(newPhase == AttackPhaseComponent.BattlePhase.BattleIntro)
                ShowSelectMenu();
        }

        private bool ShouldShowSelectMenu()
        {
            // Counts as having troops when any non-defensive soldier is in the scene or any
            // ArmyManagerComponent is active.
            bool hasTroops = Scene.Root.AllComponents.OfType<SoldierComponent>().Any(x => !x.IsDefensive) || Scene.EnumerateActiveComponents<ArmyManagerComponent>().Any();
            bool shouldShowSelectMenu = false;

            GameObject player = Scene.GetPlayer();
            if (player != null)
            {
                var profileComponent = player.GetComponent<PlayerProfileComponent>();
                if (profileComponent != null)
                {
                    shouldShowSelectMenu = profileComponent.DisableTroopCheck;
                }
            }

            // For example, no troops and DisableTroopCheck false gives true; troops present and
            // DisableTroopCheck false gives false.
            return !hasTroops || shouldShowSelectMenu;
        }

        /// <summary>
        /// Returns false when there is no player or no profile component.
        /// </summary>
        bool NativeIsLoadoutEditorEnabled()
        {
            GameObject player = Scene.GetPlayer();
            if (player != null)
            {
                var profileComponent = player.GetComponent<PlayerProfileComponent>();
                if (profileComponent != null)
                {
                    return profileComponent.DisableTroopCheck;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds every table the menu needs, pauses the scene and asks the HUD to show the menu.
        /// Nothing happens if the gameplay object or the HUD is missing.
        /// </summary>
        private void ShowSelectMenu()
        {
            Scene.GetGameplay().GetComponent<AttackPhaseComponent>().OnBattlePhaseChange -= OnBattlePhaseChange;

            var gamePlayScene = Scene.GetGameplay();

            if (gamePlayScene != null)
            {
                HUDComponent hudComponent = gamePlayScene.GetComponent<HUDComponent>();

                if (hudComponent != null)
                {
                    // Creates a template instance with building state set to not built before
                    // creation finishes. Each instance is only read for upgrade values and is
                    // destroyed straight after.
                    Func<Template, GameObject> spawn = (Template t) => {
                        GameObject go = Scene.Root.AddGameObject(t, null, null, null, CreateOptions.DeferFinishCreate);
                        var buildingComponent = go.GetComponent<BuildingComponent>();
                        if (buildingComponent != null)
                        {
                            buildingComponent.IsBuilt = false;
                        }
                        go.FinishCreate();
                        return go;
                    };

                    // Also the number of keep levels covered by every table below, so each array
                    // is indexed by keep level minus one.
                    int numberOfCards = Vanguard ? 10 : 20;

                    int[] trainingGroundSizePerKeepLevel = new int[numberOfCards];
                    var obj = spawn(TrainingGroundTemplate);
                    var upgradeComponent = obj.GetComponent<BuildingUpgradeComponent>();
                    var keepLevelsRequired = new Dictionary<int, int>();
                    // Maps each building level, starting at 1, to the keep level it requires.
                    for (int i = 1; i <= upgradeComponent.HighestLevel; ++i)
                    {
                        keepLevelsRequired[i] = upgradeComponent.GetValue<int>("KeepLevelRequired", i, 1);
                    }
                    // The building level for keep level i is the highest building level whose
                    // required keep level is at most i, or 0 if none qualifies. With requirements
                    // {1:1, 2:3, 3:5}, keep level 4 gives building level 2.
                    for (int i = 1; i <= numberOfCards; ++i)
                    {
                        var levels = keepLevelsRequired.Where(x => x.Value <= i).ToArray();
                        var trainingGroundLevel = levels.Length > 0 ? levels.Max(x => x.Key) : 0;
                        // A training ground that is not unlocked gives size 0, which later makes
                        // every troop quantity 0.
                        trainingGroundSizePerKeepLevel[i - 1] = trainingGroundLevel > 0 ? upgradeComponent.GetValue<int>("TrainingGround.MaximumSize", trainingGroundLevel, 1) : 0;
                    }
                    obj.Destroy();

                    // Blacksmith level per keep level, found the same way; it limits troop and pet
                    // upgrade levels below.
                    int[] blacksmithLevelPerKeepLevel = new int[numberOfCards];
                    obj = spawn(BlacksmithTemplate);
                    upgradeComponent = obj.GetComponent<BuildingUpgradeComponent>();
                    keepLevelsRequired = new Dictionary<int, int>();
                    for (int i = 1; i <= upgradeComponent.HighestLevel; ++i)
                    {
                        keepLevelsRequired[i] = upgradeComponent.GetValue<int>("KeepLevelRequired", i, 1);
                    }
                    for (int i = 1; i <= numberOfCards; ++i)
                    {
                        var levels = keepLevelsRequired.Where(x => x.Value <= i).ToArray();
                        var blacksmithLevel = levels.Length > 0 ? levels.Max(x => x.Key) : 0;
                        blacksmithLevelPerKeepLevel[i - 1] = blacksmithLevel;
                    }
                    obj.Destroy();

                    // Altar level per keep level, found the same way; it limits hero upgrade
                    // levels below.
                    int[] altarLevelPerKeepLevel = new int[numberOfCards];
                    obj = spawn(AltarTemplate);
                    upgradeComponent = obj.GetComponent<BuildingUpgradeComponent>();
                    keepLevelsRequired = new Dictionary<int, int>();
                    for (int i = 1; i <= upgradeComponent.HighestLevel; ++i)
                    {
                        keepLevelsRequired[i] = upgradeComponent.GetValue<int>("KeepLevelRequired", i, 1);
                    }
                    for (int i = 1; i <= numberOfCards; ++i)
                    {
                        var levels = keepLevelsRequired.Where(x => x.Value <= i).ToArray();
                        var altarLevel = levels.Length > 0 ? levels.Max(x => x.Key) : 0;
                        altarLevelPerKeepLevel[i - 1] = altarLevel;
                    }
                    obj.Destroy();

                    // Barrack level per keep level; in Vanguard it is 1 for every keep level.
                    int[] barrackLevelPerKeepLevel = new int[numberOfCards];
                    if (Vanguard)
                    {
                        barrackLevelPerKeepLevel = Enumerable.Repeat(1, numberOfCards).ToArray();
                    }
                    else
                    {
                        obj = spawn(BarrackTemplate);
                        upgradeComponent = obj.GetComponent<BuildingUpgradeComponent>();
                        keepLevelsRequired = new Dictionary<int, int>();
                        for (int i = 1; i <= upgradeComponent.HighestLevel; ++i)
                        {
                            keepLevelsRequired[i] = upgradeComponent.GetValue<int>("KeepLevelRequired", i, 1);
                        }
                        for (int i = 1; i <= numberOfCards; ++i)
                        {
                            var levels = keepLevelsRequired.Where(x => x.Value <= i).ToArray();
                            var barrackLevel = levels.Length > 0 ? levels.Max(x => x.Key) : 0;
                            barrackLevelPerKeepLevel[i - 1] = barrackLevel;
                        }
                        obj.Destroy();
                    }

                    // Card crafter level per keep level; in Vanguard it equals the keep level, so
                    // keep level 7 gives 7.
                    int[] cardCrafterLevelPerKeepLevel = new int[numberOfCards];
                    if (Vanguard)
                    {
                        // Enumerable.Range(1, 10) gives 1 through 10, one value per keep level.
                        cardCrafterLevelPerKeepLevel = Enumerable.Range(1, numberOfCards).ToArray();
                    }
                    else
                    {
                        obj = spawn(CardCrafterTemplate);
                        upgradeComponent = obj.GetComponent<BuildingUpgradeComponent>();
                        keepLevelsRequired = new Dictionary<int, int>();
                        for (int i = 1; i <= upgradeComponent.HighestLevel; ++i)
                        {
                            keepLevelsRequired[i] = upgradeComponent.GetValue<int>("KeepLevelRequired", i, 1);
                        }
                        for (int i = 1; i <= numberOfCards; ++i)
                        {
                            var levels = keepLevelsRequired.Where(x => x.Value <= i).ToArray();
                            var cardCrafterLevel = levels.Length > 0 ? levels.Max(x => x.Key) : 0;
                            cardCrafterLevelPerKeepLevel[i - 1] = cardCrafterLevel;
                        }
                        obj.Destroy();
                    }

                    // Maximum deck size per keep level; in Vanguard the deck always holds 5 cards.
                    int[] cardsInDeckPerKeepLevel = new int[numberOfCards];
                    if (Vanguard)
                    {
                        cardsInDeckPerKeepLevel = Enumerable.Repeat(5, numberOfCards).ToArray();
                    }
                    else
                    {
                        obj = spawn(CardKeeperTemplate);
                        upgradeComponent = obj.GetComponent<BuildingUpgradeComponent>();
                        keepLevelsRequired = new Dictionary<int, int>();
                        for (int i = 1; i <= upgradeComponent.HighestLevel; ++i)
                            keepLevelsRequired[i] = upgradeComponent.GetValue<int>("KeepLevelRequired", i, 1);
                        for (int i = 1; i <= numberOfCards; ++i)
                        {
                            var levels = keepLevelsRequired.Where(x => x.Value <= i).ToArray();
                            var cardKeeperLevel = levels.Length > 0 ? levels.Max(x => x.Key) : 0;
                            // Reads the deck size at the card keeper level found for this keep
                            // level, which can be 0 when no card keeper level is unlocked yet.
                            cardsInDeckPerKeepLevel[i - 1] = upgradeComponent.GetValue<int>("CardKeeper.MaximumCardsInDeck", cardKeeperLevel, 1);
                        }
                        obj.Destroy();
                    }

                    // Camps available per keep level; in Vanguard it is always 6.
                    int[] availableCampsPerKeepLevel = new int[numberOfCards];

                    if (Vanguard)
                    {
                        availableCampsPerKeepLevel = Enumerable.Repeat(6, numberOfCards).ToArray();
                    }
                    else
                    {
                        // The keep's own level stands for the keep level, so its value is read at
                        // each keep upgrade level directly. Entries past HighestLevel stay 0.
                        obj = spawn(KeepTemplate);
                        upgradeComponent = obj.GetComponent<BuildingUpgradeComponent>();
                        for (int i = 1; i <= upgradeComponent.HighestLevel; ++i)
                            availableCampsPerKeepLevel[i - 1] = upgradeComponent.GetValue<int>("Keep.AvailableCamps", i, 1);
                        obj.Destroy();
                    }

                    var troopsTypeComponent = gamePlayScene.GetComponent<TroopsTypeComponent>();
                    if (troopsTypeComponent != null)
                    {
                        // Soldiers, heroes and attack pets go through the same loop; the
                        // components on each created template decide which of the three tables
                        // gets the result.
                        foreach (var dic in troopsTypeComponent.SoldierInfos.Concat(troopsTypeComponent.HeroInfos).Concat(troopsTypeComponent.AttackPetInfos))
                        {
                            UnitSpawnInfos info = new UnitSpawnInfos();

                            info.LevelPerKeepLevel = new int[numberOfCards];
                            info.QuantityPerKeepLevel = new int[numberOfCards];
                            info.UnitIcon = dic.UnitIconOn;

                            // The unit template is created in the scene only to read its
                            // TroopsUpgradeComponent, then destroyed at the end of the loop body.
                            obj = Scene.Root.AddGameObject(dic.Template);
                            var troopUpgrade = obj.GetComponent<TroopsUpgradeComponent>();


                            bool isHero = obj.GetComponent<HeroComponent>() != null;
                            bool isPet = obj.GetComponent<AttackPetComponent>() != null;
                            var keepLevelRequired = new Dictionary<int, int>();
                            // Despite its name, this maps each unit level to the altar level it
                            // needs for a hero, or to the blacksmith level it needs for any other
                            // unit, pets included.
                            for (int i = 1; i <= troopUpgrade.HighestLevel; ++i)
                            {
                                keepLevelRequired[i] = troopUpgrade.GetValue<int>(isHero ? "AltarLevelRequired" : "BlacksmithLevelRequired", i, 1);
                            }
                            var barracksLevelRequired = new Dictionary<int, int>();

                            // Only ordinary troops have a barrack requirement; heroes and pets
                            // skip it.
                            if (!(isHero || isPet))
                            {
                                for (int i = 1; i <= troopUpgrade.HighestLevel; ++i)
                                {
                                    barracksLevelRequired[i] = troopUpgrade.GetValue<int>("BarrackLevelRequired", i, 1);
                                }
                            }

                            for (int i = 1; i <= numberOfCards; ++i)
                            {
                                if (Vanguard)
                                {
                                    // In vanguard all troops are available all the time, quantity must be set to fill camp size, but different troops take different amount of room in the camps so we must adapt quantity accordingly
                                    info.LevelPerKeepLevel[i - 1] = i;
                                    info.QuantityPerKeepLevel[i - 1] = (isHero || isPet) ? 1 : trainingGroundSizePerKeepLevel[i - 1] / dic.UnitSize;
                                }
                                else
                                {
                                    // A troop is locked while the barrack level is below the
                                    // requirement of its first upgrade level; it is listed at
                                    // level 1 with quantity 0.
                                    if (!(isHero || isPet) && barrackLevelPerKeepLevel[i - 1] < barracksLevelRequired[1])
                                    {
                                        info.LevelPerKeepLevel[i - 1] = 1;
                                        info.QuantityPerKeepLevel[i - 1] = 0;
                                        continue;
                                    }

                                    // Unit levels whose altar or blacksmith requirement is met by
                                    // the building level at this keep level.
                                    var levels = keepLevelRequired.Where(x => x.Value <= (isHero ? altarLevelPerKeepLevel[i - 1] : blacksmithLevelPerKeepLevel[i - 1])).ToArray();
                                    // Pets always use their highest level once any level is
                                    // allowed. Other units use the highest allowed level, or fall
                                    // back to 1 when none is allowed.
                                    info.LevelPerKeepLevel[i - 1] = isPet ? troopUpgrade.HighestLevel : levels.Length > 0 ? levels.Max(x => x.Key) : 1;
                                    // Troop counts use integer division of camp space: a training
                                    // ground of size 20 and a unit size of 3 give 6 units. Heroes
                                    // and pets count as 1, and no allowed level gives 0.
                                    info.QuantityPerKeepLevel[i - 1] = (levels.Length > 0 ? ((isHero || isPet) ? 1: trainingGroundSizePerKeepLevel[i - 1] / dic.UnitSize) : 0);
                                }
                            }

                            if (isHero)
                                heroSpawnInfos[dic.Id] = info;
                            else if (isPet)
                                petSpawnInfos[dic.Id] = info;
                            else
                                unitSpawnInfos[dic.Id] = info;

                            obj.Destroy();
                        }
                    }

                    var cardManagerComponent = gamePlayScene.GetComponent<CardManagerComponent>();
                    if (cardManagerComponent != null)
                    {
                        // Vanguard offers only its non-defensive cards; otherwise the standard
                        // card list is used.
                        var cardInfos = Vanguard ? cardManagerComponent.VanguardCardInfos.Where(x => !x.DefensiveCard) : cardManagerComponent.StandardCardInfos;
                        foreach (var cardInfoTmp in cardInfos)
                        {
                            var cardInfo = cardInfoTmp;
                            CardSpawnInfos info = new CardSpawnInfos();
                            info.CardIcon = cardInfo.CardSpellInfos.CardImage;
                            info.LevelPerKeepLevel = new int[numberOfCards];

                            // Cards that can be upgraded follow the card crafter level for each
                            // keep level; all other cards stay at level 1.
                            var cardUpgradeComponent = cardInfo.CardSpellInfos.GetComponent<CardUpgradeComponent>();
                            if (cardUpgradeComponent != null)
                            {
                                for (int i = 1; i <= numberOfCards; ++i)
                                    info.LevelPerKeepLevel[i - 1] = cardCrafterLevelPerKeepLevel[i - 1];
                            }
                            else
                            {
                                for (int i = 1; i <= numberOfCards; ++i)
                                    info.LevelPerKeepLevel[i - 1] = 1;
                            }
                            cardSpawnInfos[cardInfo.CardType] = info;
                        }

                        // Friend cards get the same level rule, stored in their own table.
                        foreach (var cardInfoTmp in cardManagerComponent.FriendCardInfos)
                        {
                            var cardInfo = cardInfoTmp;
                            CardSpawnInfos info = new CardSpawnInfos();
                            info.CardIcon = cardInfo.CardSpellInfos.CardImage;
                            info.LevelPerKeepLevel = new int[numberOfCards];

                            var cardUpgradeComponent = cardInfo.CardSpellInfos.GetComponent<CardUpgradeComponent>();
                            if (cardUpgradeComponent != null)
                            {
                                for (int i = 1; i <= numberOfCards; ++i)
                                    info.LevelPerKeepLevel[i - 1] = cardCrafterLevelPerKeepLevel[i - 1];
                            }
                            else
                            {
                                for (int i = 1; i <= numberOfCards; ++i)
                                    info.LevelPerKeepLevel[i - 1] = 1;
                            }
                            friendCardSpawnInfos[cardInfo.CardType] = info;
                        }
                    }

                    // Every list sent to the HUD starts with an empty entry, id -1 or an empty
                    // key, which matches the values OnUseAttackPreset skips as an empty slot.
                    var jsonTroopSpawnInfos = new List<object>();
                    jsonTroopSpawnInfos.Add(new Pair<int, string>(-1, ""));
                    // Troops are sorted by the first keep level index at which their quantity is
                    // not 0, so early unlocks come first and troops that are never available come
                    // last.
                    foreach(var it in unitSpawnInfos.ToList().OrderBy(x => {
                        for (int i = 0; i < x.Value.QuantityPerKeepLevel.Length; ++i)
                        {
                            if (x.Value.QuantityPerKeepLevel[i] != 0)
                                return i;
                        }
                        return x.Value.QuantityPerKeepLevel.Length;
                    }))
                    {
                        jsonTroopSpawnInfos.Add(new MultiReturn<int, string, List<int>, List<int>>(it.Key, it.Value.UnitIcon, it.Value.QuantityPerKeepLevel.ToList(), it.Value.LevelPerKeepLevel.ToList()));
                    }

                    var jsonHeroSpawnInfos = new List<object>();
                    jsonHeroSpawnInfos.Add(new Pair<int, string>(-1, ""));
                    // Heroes and pets are sent without quantities, because a single one is always
                    // spawned.
                    foreach(var it in heroSpawnInfos)
                    {
                        jsonHeroSpawnInfos.Add(new Triple<int, string, List<int>>(it.Key, it.Value.UnitIcon, it.Value.LevelPerKeepLevel.ToList()));
                    }

                    var jsonPetSpawnInfos = new List<object>();
                    jsonPetSpawnInfos.Add(new Pair<int, string>(-1, ""));
                    foreach (var it in petSpawnInfos)
                    {
                        jsonPetSpawnInfos.Add(new Triple<int, string, List<int>>(it.Key, it.Value.UnitIcon, it.Value.LevelPerKeepLevel.ToList()));
                    }

                    // Cards list their type name, icon and level per keep level, after the empty
                    // entry.
                    var jsonCardSpawnInfos = new List<object>();
                    jsonCardSpawnInfos.Add(new Pair<string, string>("", ""));
                    foreach(var it in cardSpawnInfos)
                    {
                        jsonCardSpawnInfos.Add(new Triple<string, string, List<int>>(it.Key, it.Value.CardIcon, it.Value.LevelPerKeepLevel.ToList()));
                    }

                    var jsonFriendCardSpawnInfos = new List<object>();
                    jsonFriendCardSpawnInfos.Add(new Pair<string, string>("", ""));
                    foreach (var it in friendCardSpawnInfos)
                    {
                        jsonFriendCardSpawnInfos.Add(new Triple<string, string, List<int>>(it.Key, it.Value.CardIcon, it.Value.LevelPerKeepLevel.ToList()));
                    }

                    // The last used layout is always the first preset, followed by one preset for
                    // each AttackPresetComponent in the scene.
                    var jsonPresets = new List<object>();
                    foreach (Preset it in Enumerable.Repeat(lastLayout, 1).Concat(Scene.Root.AllComponents.OfType<AttackPresetComponent>().Select(x => new Preset(x))))
                    {
                        // Pet id and pet level travel together as a pair; all other preset fields
                        // are sent as separate values.
                        jsonPresets.Add(new MultiReturn<string, List<int>, List<int>, int, Pair<int, int>, List<string>, string, int>(it.LayoutName, it.Troops.ToList(), it.TroopLevels.ToList(), it.Hero, new Pair<int, int>(it.Pet, it.PetLevel), it.Cards.ToList(), it.FriendCard, it.KeepLevel));
                    }

                    // Pauses the scene while the menu is open; OnUseAttackPreset restores the
                    // saved speed.
                    previousSpeed = Scene.TimeSpeed;
                    Scene.TimeSpeed = 0;

                    // The listener must be in place before the dispatch; the first value of the
                    // payload tells the HUD which event to raise when the player confirms.
                    hudComponent.AddEventListener("OnUseAttackPreset", (Action<Dictionary<string, object>>)OnUseAttackPreset);
                    hudComponent.DispatchEvent("ON_SHOW_ATTACK_PRESET_MENU", new MultiReturn<string, List<object>, List<object>, List<object>, List<object>, List<object>, int, int[], int[], List<object>>("OnUseAttackPreset", jsonTroopSpawnInfos, jsonHeroSpawnInfos, jsonPetSpawnInfos, jsonCardSpawnInfos, jsonFriendCardSpawnInfos, numberOfCards, cardsInDeckPerKeepLevel, availableCampsPerKeepLevel, jsonPresets));
                }
            }
        }

        /// <summary>
        /// Applies the HUD's choice: rebuilds the army and deck from the tables made by
        /// ShowSelectMenu at the chosen keep level, then unpauses the scene.
        /// </summary>
        private void OnUseAttackPreset(Dictionary<string, object> result)
        {
            var baseComponent = Scene.GetGameplay();
            if (baseComponent != null)
            {
                var hudComponent = baseComponent.GetComponent<HUDComponent>();
                var troopsTypeComponent = baseComponent.GetComponent<TroopsTypeComponent>();
                var cardManagerComponent = baseComponent.GetComponent<CardManagerComponent>();
                var siegeData = Database.GetDatabase("Design/Siege_Data.xls");

                // Without all three components nothing is spawned, but the time speed is still
                // restored at the end.
                if(hudComponent != null && troopsTypeComponent != null && cardManagerComponent != null)
                {
                    // Removed first so that this choice is applied only once.
                    hudComponent.RemoveEventListener((Action<Dictionary<string, object>>)OnUseAttackPreset);

                    // Numbers arrive from the HUD as floats; troop ids and levels are rounded,
                    // while the other numbers are truncated by the int cast.
                    int[] troops = (result["troops"] as object[]).Select(x => GameMath.RoundInt((float)(x as Dictionary<string, object>)["id"])).ToArray();
                    int[] troopLevels = (result["troops"] as object[]).Select(x => GameMath.RoundInt((float)(x as Dictionary<string, object>)["level"])).ToArray();
                    int hero = (int)(float)result["hero"];
                    int pet = -1;
                    int petLevel = 1;
                    // The pet can come as a dictionary with an id and a level, or as a bare id
                    // that keeps level 1; with no pet key, -1 leaves the pet slot empty.
                    if(result.ContainsKey("pet")){
                        if(result["pet"] is Dictionary<string, object>){
                            var dic = result["pet"] as Dictionary<string, object>;
                            pet = (int)(float)dic["id"];
                            petLevel = (int)(float)dic["level"];
                        }else{
                            pet = (int)(float)result["pet"];
                        }
                    }
                    string[] cards = (result["cards"] as object[]).Cast<string>().ToArray();
                    string friendCard = result["friendCard"] as string;
                    int keepLevel = (int)(float)result["keepLevel"];

                    // Stored so that the next time the menu opens, this choice is offered as the
                    // first preset.
                    lastLayout = new Preset("Last layout", troops, troopLevels, hero, pet, petLevel, cards, friendCard, keepLevel);

                    // Attacking soldiers already in the scene are destroyed so they are not added
                    // on top of the new army.
                    var placedSoldiers = Scene.Root.AllComponents.OfType<SoldierComponent>().Where(x => !x.IsDefensive).ToList();
                    foreach(var s in placedSoldiers)
                    {
                        s.GameObject.Destroy();
                    }

                    // Slot index i becomes each soldier's NodeIndex, and -1 marks an empty slot.
                    for (int i = 0; i < troops.Length; ++i)
                    {
                        int tid = troops[i];
                        if (tid == -1)
                            continue;

                        var info = troopsTypeComponent.GetTroopInfos(tid);
                       
                        // The quantity comes from the table for the chosen keep level, not from
                        // the menu; keepLevel is 1-based, so keep level 3 reads index 2.
                        int t = unitSpawnInfos[tid].QuantityPerKeepLevel[keepLevel - 1];

                        for (int j = 0; j < t; ++j) {
                            var go = Scene.Root.AddGameObject(info.Template, null, null, null, CreateOptions.DeferFinishCreate);
                            var component = go.GetComponent<SoldierComponent>();
                            component.NodeIndex = i;
                            var troopUpgrade = go.GetComponent<TroopsUpgradeComponent>();
                            troopUpgrade.Level = troopLevels[i];
                            go.FinishCreate();
                        }
                    }

                    // The hero's level is taken from the table for the keep level, not from the
                    // menu, and a level of 0 spawns no hero.
                    if (hero != -1)
                    {
                        var info = troopsTypeComponent.GetTroopInfos(hero);

                        int t = heroSpawnInfos[hero].LevelPerKeepLevel[keepLevel - 1];
                        if (t > 0)
                        {
                            var go = Scene.Root.AddGameObject(info.Template, null, null, null, CreateOptions.DeferFinishCreate);
                            var component = go.GetComponent<SoldierComponent>();
                            // Hero and pet both use troops.Length, one past the last troop slot,
                            // as their node index.
                            component.NodeIndex = troops.Length;
                            var troopUpgrade = go.GetComponent<TroopsUpgradeComponent>();
                            troopUpgrade.Level = t;

                            Database.Table petTable;
                            // Pet respawn time is read from the Building27 table row whose
                            // KeepLevelRequired equals the chosen keep level, if that table
                            // exists.
                            if (siegeData.Tables.TryGetValue("Building27", out petTable))
                            {
                                go.GetComponent<HeroComponent>().PetRespawnTime = Convert.ToSingle(petTable.GetCellByFieldValue<int>("KeepLevelRequired",keepLevel, "AttackPetDen.PetRespawnTime"), CultureInfo.InvariantCulture);
                            }
                            go.FinishCreate();
                        }
                    }

                    if(pet != -1)
                    {
                        var info = troopsTypeComponent.GetTroopInfos(pet);

                        // Unlike the hero, the pet uses the level returned by the menu.
                        if (petLevel > 0)
                        {
                            var go = Scene.Root.AddGameObject(info.Template, null, null, null, CreateOptions.DeferFinishCreate);
                            var component = go.GetComponent<SoldierComponent>();
                            component.NodeIndex = troops.Length;
                            var troopUpgrade = go.GetComponent<TroopsUpgradeComponent>();
                            troopUpgrade.Level = petLevel;
                            go.FinishCreate();
                        }
                    }

                    // Defaults to one camp when the Building01 table is missing.
                    int numberOfUnlockedCamps = 1;
                    bool deployZoneSelectorInLevel = false;

                    Database.Table keepTable;
                    // Camps are looked up in the Building01 row whose Level equals the chosen keep
                    // level.
                    if (siegeData.Tables.TryGetValue("Building01", out keepTable))
                    {
                        numberOfUnlockedCamps = Convert.ToInt32(keepTable.GetCellByFieldValue<int>("Level", keepLevel, "Keep.AvailableCamps"), CultureInfo.InvariantCulture);
                    }
                    
                    // Each active selector builds its deploy zone for the unlocked camp count; the
                    // flag records that at least one exists.
                    foreach (var it in Scene.EnumerateActiveComponents<DeployZoneSelector>())
                    {
                        it.CreateDeployZone(numberOfUnlockedCamps, false);
                        deployZoneSelectorInLevel = true;
                    }
                    
                    var temporaryNodes = Scene.Root.AllComponents.OfType<DeployNodeComponent>().ToArray();
                    
                    // Without a selector, each deploy node collects and places the troops itself.
                    if (!deployZoneSelectorInLevel)
                    {
                        temporaryNodes.ForEach(x => x.GrabAndPlaceTroops(true));
                    }
                    
                    // Troops already on a node have their NodeIndex set back to -1.
                    foreach (var node in temporaryNodes)
                    {
                        node.Troops.ForEach(x => x.GetComponent<SoldierComponent>().NodeIndex = -1);
                    }
                    
                    // The deck is rebuilt from scratch; empty card slots are skipped.
                    cardManagerComponent.RemoveAllCards(true);
                    for (int i = 0; i < cards.Length; ++i)
                    {
                        string cardName = cards[i];
                        if (string.IsNullOrEmpty(cardName))
                            continue;

                        var info = cardSpawnInfos[cardName];

                        // A level of 0 or below is raised to 1, so every chosen deck card is
                        // added.
                        int t = info.LevelPerKeepLevel[keepLevel - 1];
                        if (t <= 0)
                            t = 1;

                        cardManagerComponent.AddCard(cardName, t, true, true);
                    }

					// The friend card is added only when its level at this keep level is above 0.
					if (!string.IsNullOrEmpty(friendCard))
					{
					    var info = friendCardSpawnInfos[friendCard];
					    var t = info.LevelPerKeepLevel[keepLevel - 1];
					    if (t > 0)
					    {
					        cardManagerComponent.AddCard(friendCard, info.LevelPerKeepLevel[keepLevel - 1], true, true);
					    }
					}
                }
            }
            // Runs even if the components were missing, so the scene is never left paused.
            Scene.TimeSpeed = previousSpeed;
        }

        /// <summary>
        /// Fills each card slot of the preset with a random card from the current pool, leaving out
        /// legendary cards unless allowLegendary is set.
        /// </summary>
        private void SetupRandomCards(Preset preset, bool allowLegendary)
        {
            // The seed is the whole number of seconds since the Unix epoch, so starts within the
            // same second draw the same cards.
            var rnd = new System.Random((int)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds));
            var cardManagerComponent = Scene.GetGameplay().GetComponent<CardManagerComponent>();
            if (cardManagerComponent != null)
            {
                var cardInfos = Vanguard ? cardManagerComponent.VanguardCardInfos.Where(x => !x.DefensiveCard) : cardManagerComponent.StandardCardInfos;
                var availableCards = cardInfos.Where(x => allowLegendary || x.CardSpellInfos.CardRarity != CardManagerComponent.CardRarity.Legendary).ToList();

                // The loop count comes from lastLayout.Cards while the writes go to preset.Cards;
                // the only caller passes lastLayout, so both are the same array.
                for (int i = 0; i < lastLayout.Cards.Length; ++i)
                {
                    int index = rnd.Next(availableCards.Count);
                    preset.Cards[i] = availableCards[index].CardType;
                    // Cards are drawn without repeats until one remains, after which that last
                    // card can fill all of the remaining slots.
                    if (availableCards.Count > 1)
                        availableCards.RemoveAt(index);
                }
            }
        }
    }
}
