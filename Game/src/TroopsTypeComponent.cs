/*
 * Builds and keeps one catalogue entry for every soldier, hero, pet and other unit template, each
 * keyed by an int id whose numeric range tells its kind. After start it creates each template's
 * example instance and reads its SoldierComponent and AssetUpgradeComponent to fill in level,
 * requirements, cost and display data. Level and locked status are recomputed whenever an upgrade
 * completes, a building with a MultiUpgradeManagerComponent is built, a chapter is finished, a pet
 * is bought or the VIP level changes. The HUD is served through native function overrides that
 * return dictionaries for the info and upgrade menus. Upgrade requests from those menus are routed
 * to the blacksmith, vanguard blacksmith or hero altar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using static Ixtarex.Engine.Database;
using Ixtarex.Util;
using Game.Components;
using Game.Components.Utils;

namespace Game
{
    [Component("Game Specific/Meta/Troops Type", false)]
    [KeepInHeadlessMode(true)]
    class TroopsTypeComponent : Component
    {
        /// <summary>
        /// Base of each id range. Entries are numbered from the base of their kind, so the third
        /// hero gets 2048 + 2 = 2050. Ids stay distinct only while each list is shorter than the
        /// gap to the next base, for example fewer than 1024 attack pets before the defence pet
        /// range at 5120 begins.
        /// </summary>
        public enum TroopsTypeStartingId
        {
            Troop = 0,
            Hero = 2048,
            AttackPet = 4096,
            DefensePet = 5120,
            Other = 8192,
        }
        /// <summary>
        /// Cached in OnStart and used later to remove overrides. It stays null when the gameplay
        /// object has no HUDComponent.
        /// </summary>
        private HUDComponent hud;

        /// <summary>
        /// Only read in this class, never assigned here. A null list produces no entries of that
        /// kind, and NumTroops and NumHeroes then report 0.
        /// </summary>
        public List<Template> TroopTemplates { get; private set; }
        public List<Template> HeroTemplates { get; private set; }
        /// <summary>
        /// Each element yields two entries: an attack pet TroopInfos and a defence PetInfo linked
        /// to it through AttackId.
        /// </summary>
        public List<PetTemplateList> PetTemplates { get; private set; }
        public List<Template> OtherTemplates { get; private set; }

        private List<TroopInfos> troopInfos = new List<TroopInfos>();
        /// <summary>
        /// Returns whatever list the field holds at call time. InitializeTroopInfos replaces
        /// troopInfos and heroInfos with new lists, so an enumerable obtained before a forced
        /// re-initialisation still refers to the old entries.
        /// </summary>
        public IEnumerable<TroopInfos> SoldierInfos { get { return troopInfos; } }

        private List<TroopInfos> heroInfos = new List<TroopInfos>();
        public IEnumerable<TroopInfos> AttackPetInfos { get { return attackPetInfos; } }
        private List<TroopInfos> attackPetInfos = new List<TroopInfos>();
        /// <summary>
        /// Defence pets are stored as PetInfo so that each one carries the id of its linked attack
        /// pet.
        /// </summary>
        public IEnumerable<PetInfo> DefensePetInfos { get { return defensePetInfos; } }
        private List<PetInfo> defensePetInfos = new List<PetInfo>();

        public IEnumerable<TroopInfos> HeroInfos { get { return heroInfos; } }

        /// <summary>
        /// Has no public enumerator and is reached only through the id and code-name lookups and
        /// GetTroopIdByTemplate. Its locked state is never evaluated, because UpdateTroopInfo is
        /// called for it with checkLock false.
        /// </summary>
        private List<TroopInfos> otherInfos = new List<TroopInfos>();
        /// <summary>
        /// Stays false until the first InitializeTroopInfos finishes. Its negation is passed as the
        /// init flag to UpdateTroopInfo, which lets UpdateLockStatus ask for unlock popups only
        /// during that first pass.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// Counts templates rather than built entries, so it is non-zero even before
        /// InitializeTroopInfos runs.
        /// </summary>
        public int NumTroops { get { return TroopTemplates != null ? TroopTemplates.Count : 0; } }

        public int NumHeroes { get { return HeroTemplates != null ? HeroTemplates.Count : 0; } }

        /// <summary>
        /// Mutable per-unit record. InitializeTroopInfos sets Id, Template and an initial Locked of
        /// true; every other field is overwritten by UpdateTroopInfo from the template's example
        /// instance each time statuses are refreshed.
        /// </summary>
        public class TroopInfos
        {
            /// <summary>
            /// Falls in the range of its kind from TroopsTypeStartingId; soldiers start at 0.
            /// </summary>
            public int Id;

            /// <summary>
            /// Starts as true. UpdateLockStatus can clear it and can set it again only when
            /// relocking is allowed. TryUnlockFromList clears it directly.
            /// </summary>
            public bool Locked;

            // Used for locked status
            public UpgradeConditions conditionsForLocked;

            /// <summary>
            /// Evaluated lazily on each read against the example instance, so MakeExampleInstance
            /// must have been called for Template first. The text lists the conditions held in
            /// conditionsForLocked that fail for level 1.
            /// </summary>
            [PassCheckSum]
            public string LockedString
            {
                get
                {
                    SoldierComponent soldier = Template.GetExampleInstance().RootObject.GetComponent<SoldierComponent>();
                    AssetUpgradeComponent upgrade = soldier.GetComponent<AssetUpgradeComponent>();
                    return upgrade.GetFailingConditionString(conditionsForLocked, 1);
                }
            }

            /// <summary>
            /// Reads the first skin, so Skins must be set and non-empty. UpdateTroopInfo sets it
            /// from the soldier.
            /// </summary>
            public string UnitIconOn { get { return Skins[0].UnitIconOn; } }

            public string UnitPortraitIcon { get { return Skins[0].UnitPortraitIcon; } }

            /// <summary>
            /// Matches skinID exactly; a null or unknown id falls back to the first skin's icon.
            /// </summary>
            public string GetIconForSkin(string skinID)
            {
                SoldierComponent.Skin skin = Skins.FirstOrDefault(x => x.SkinID == skinID);
                if (skin != null) return skin.UnitIconOn;
                return UnitIconOn;
            }

            public string GetPortraitForSkin(string skinID)
            {
                SoldierComponent.Skin skin = Skins.FirstOrDefault(x => x.SkinID == skinID);
                if (skin != null) return skin.UnitPortraitIcon;
                return UnitPortraitIcon;
            }

            /// <summary>
            /// Unlike the icon getters, the sound and effect getters do not fall back to the first
            /// skin: an unknown skin gives an empty string.
            /// </summary>
            public string GetMenuSelectSFXForSkin(string skinID)
            {
                SoldierComponent.Skin skin = Skins.FirstOrDefault(x => x.SkinID == skinID);
                if (skin != null) return skin.MenuSelectSFX;
                return "";
            }

            public string GetMenuLoopSFXForSkin(string skinID)
            {
                SoldierComponent.Skin skin = Skins.FirstOrDefault(x => x.SkinID == skinID);
                if (skin != null) return skin.MenuLoopSFX;
                return "";
            }

            public string GetMenuForegroundVFXForSkin(string skinID)
            {
                SoldierComponent.Skin skin = Skins.FirstOrDefault(x => x.SkinID == skinID);
                if (skin != null) return skin.MenuForegroundVFX;
                return "";
            }

            public string GetMenuBackgroundVFXForSkin(string skinID)
            {
                SoldierComponent.Skin skin = Skins.FirstOrDefault(x => x.SkinID == skinID);
                if (skin != null) return skin.MenuBackgroundVFX;
                return "";
            }

            /// <summary>
            /// Set to 1 at creation for heroes, pets and others, then replaced by the soldier's own
            /// UnitSize in UpdateTroopInfo.
            /// </summary>
            public int UnitSize;

            /// <summary>
            /// Table-driven costs come first, followed by flat soldier costs for currencies the
            /// table did not price. Only positive amounts are kept.
            /// </summary>
            public List<CurrencyAmount> Cost;

            public int Level;
            /// <summary>
            /// Copied from the upgrade component's HighestLevel.
            /// </summary>
            public int HighestLevel;

            /// <summary>
            /// These requirement fields hold the prerequisites for the entry's current Level, not
            /// for the next one.
            /// </summary>
            public int KeepLevel;
            public int BarrackLevel;
            public int AltarLevel;
            public int ChapterCompleted;
            public int PlayerLevel;
            public int VIPLevel;
            public int GuildWarshipLevel;
            public int RespawnCost;
            public int VanguardRespawnCost;
            public ConstantTime TrainingTime;
            public string NameLabel;
            public string NameLabelPlural;
            public string DescriptionLabel;
            public List<SoldierComponent.Skin> Skins;
            public string UnitCodeName;

            /// <summary>
            /// Stays 1 until UpdateTroopInfo copies the soldier's value.
            /// </summary>
            public float ProgressIconScale = 1f;

            public List<SoldierComponent.UnitAbilityDescription> Abilities;

            public Template Template;
            public Template SpawnVFX;

            public string TrackingCategory;
            public string TrackingName;
        }

        /// <summary>
        /// Entry for a defence pet. Outside PvP duels its level and locked state are copied from
        /// the attack pet entry named by AttackId, which was created from the same PetTemplateList
        /// element.
        /// </summary>
        public class PetInfo : TroopInfos
        {
            public int AttackId;
            public Template WorkerTemplate;
        }

        public class PetTemplateList
        {
            public Template AttackTemplate { get; set; }
            public Template DefenseTemplate { get; set; }
            public Template WorkerTemplate { get; set; }
        }

        /// <summary>
        /// Raised by ShowTroopUpgrade after the upgrade menu is dispatched, carrying the entry's
        /// tracking name and category.
        /// </summary>
        public event EventHandler<OnShowTroopsUpgradeArgs> OnShowTroopsUpgrade;
        public class OnShowTroopsUpgradeArgs : EventArgs
        {
            public string ScreenID { get; set; }
            public string ScreenCategory { get; set; }
        }

        /// <summary>
        /// Raised by TryUnlockFromList and UpdateLockStatus only after the unit's code name has
        /// been added to the player's AlreadyUnlockedTroops.
        /// </summary>
        public event OnUnlockTroopFunction OnUnlockTroop;
        public delegate void OnUnlockTroopFunction(object sender, UnlockTroopArgs args);

        /// <summary>
        /// Every subscription made here is undone in OnStop, so the two methods must be changed
        /// together. The gameplay object is assumed to have a ConstructorComponent. The player
        /// handlers are attached only when a player object exists, which must then carry
        /// PlayerProfile, PetManager and VIP components.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            GameObject gameplay = Scene.GetGameplay();
            hud = gameplay.GetComponent<HUDComponent>();
            if (hud != null)
            {
                // The HUD calls this override with a "troopId/skinId" string.
                hud.OverrideNativeFunction("NativeShowTroopInfos", (Action<string>)NativeShowTroopInfos);
            }

            gameplay.GetComponent<ConstructorComponent>().BuildingBuilding += TroopsTypeComponent_BuildingBuilding;
            Scene.AddHandler(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_AnyUpgradeCompleted);

            GameObject player = Scene.GetPlayer(false);
            if (player != null)
            {
                player.GetComponent<PlayerProfileComponent>().OnChapterFinishedInLastBattle += TroopsTypeComponent_OnChapterFinishedInLastBattle;
                player.GetComponent<PetManagerComponent>().OnPetBought += TroopsTypeComponent_OnPetBought;
                player.GetComponent<VIPComponent>().VIPLevelChanged += TroopsTypeComponent_VIPLevelChanged;
            }
        }

        /// <summary>
        /// Forcing initialisation rebuilds the soldier and hero entries even if they were built
        /// before. Its final UpdateUpgradeStatus needs a PhaseComponent to be present in the scene.
        /// </summary>
        public override void OnPostStart()
        {
            base.OnPostStart();

            InitializeTroopInfos(true);
        }

        /// <summary>
        /// Every scene event handled below refreshes all entries the same way, with relocking off.
        /// </summary>
        private void UpgradeComponent_AnyUpgradeCompleted(object sender, UpgradeCompletedEventArgs args)
        {
            UpdateUpgradeStatus();
        }

        /// <summary>
        /// Only buildings carrying a MultiUpgradeManagerComponent can change troop requirements
        /// here, so other buildings are ignored.
        /// </summary>
        private void TroopsTypeComponent_BuildingBuilding(object sender, BuildingComponent e)
        {
            if (e.GameObject.GetComponent<MultiUpgradeManagerComponent>() != null)
            {
                UpdateUpgradeStatus();
            }
        }

        void TroopsTypeComponent_OnChapterFinishedInLastBattle(object sender, PlayerProfileComponent.ChapterFinishedArgs e)
        {
            UpdateUpgradeStatus();
        }

        void TroopsTypeComponent_OnPetBought(object sender, PetManagerComponent.PetBoughtArgs e)
        {
            UpdateUpgradeStatus();
        }

        void TroopsTypeComponent_VIPLevelChanged(object sender, VIPComponent.VIPLevelUpEventArgs e)
        {
            UpdateUpgradeStatus();
        }

        /// <summary>
        /// Recomputes level, requirements, costs and locked state for every entry except "other"
        /// units, in three passes. Defence pets must come last, because outside PvP duels they copy
        /// the Level that the attack pet pass has just set. With allowRelock true, entries already
        /// unlocked are re-evaluated and can become locked again.
        /// </summary>
        public void UpdateUpgradeStatus(bool allowRelock = false)
        {
            // Dereferenced without a null check below, so a PhaseComponent must exist. The player
            // may be missing, and every lookup through it then falls back to level 1.
            PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
            PlayerProfileComponent player = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;

            BlacksmithComponent blacksmith = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();

            //Update soldiers/pets
            foreach (var info in troopInfos.Union(attackPetInfos))
            {
                // Soldiers and attack pets take their level from the blacksmith's upgrade
                // component in the build phase, and from the player's last known levels otherwise.
                // For example, a template recorded at 5 gives level 5, and a template with no
                // record gives 1.
                int level = 1;
                if (phase.CurrentPhase == PhaseComponent.Phase.Build)
                {
                    AssetUpgradeComponent state = blacksmith != null ? blacksmith.GetUpgradeComponent(info.Template) : null;
                    level = state != null ? state.Level : 1;
                }
                else
                {
                    level = player != null && player.LastKnownTroopLevels.ContainsKey(info.Template) ? player.LastKnownTroopLevels[info.Template] : 1;
                }

                UpdateTroopInfo(info, level, false, true, allowRelock);
            }

            //Update heroes
            HeroAltarComponent altar = Scene.EnumerateActiveComponents<HeroAltarComponent>().FirstOrDefault();
            // Heroes read the altar in a Build mission and the blacksmith in a VanguardBuild
            // mission. In other build-phase mission types they stay at level 1, and outside the
            // build phase they use the player's last known levels.
            foreach (var info in HeroInfos)
            {
                int level = 1;

                if (phase.CurrentPhase == PhaseComponent.Phase.Build)
                {
                    if (phase.CurrentMissionType == PhaseComponent.MissionType.Build)
                    {
                        AssetUpgradeComponent state = altar != null ? altar.GetUpgradeComponent(info.Template) : null;
                        level = state != null ? state.Level : 1;
                    }
                    else if (phase.CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
                    {
                        AssetUpgradeComponent state = blacksmith != null ? blacksmith.GetUpgradeComponent(info.Template) : null;
                        level = state != null ? state.Level : 1;
                    }
                }
                else
                {
                    level = player != null && player.LastKnownTroopLevels.ContainsKey(info.Template) ? player.LastKnownTroopLevels[info.Template] : 1;
                }

                UpdateTroopInfo(info, level, false, true, allowRelock);
            }

            // In a PvP duel the defending player's profile supplies the levels, found with
            // GetPlayer(true).
            AttackPhaseComponent attack = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
            PlayerProfileComponent defender = Scene.GetPlayer(true) != null ? Scene.GetPlayer(true).GetComponent<PlayerProfileComponent>() : null;

            //Update pets
            foreach (var info in defensePetInfos)
            {
                // In a duel, the defence pet's level is looked up under the linked attack pet's
                // template in the defender's records, not under its own template.
                int level = 1;

                if (attack.IsPVPDuel)
                {
                    TroopInfos attackInfos = GetTroopInfos(info.AttackId);
                    level = defender != null && defender.LastKnownTroopLevels.ContainsKey(attackInfos.Template) ? defender.LastKnownTroopLevels[attackInfos.Template] : 1;

                    UpdateTroopInfo(info, level, false, true, allowRelock);
                }
                else
                {
                    TroopInfos attackInfos = GetTroopInfos(info.AttackId);
                    // Relies on the attack pet pass above having already refreshed
                    // attackInfos.Level during this same call.
                    UpdateTroopInfo(info, attackInfos.Level, false, true, allowRelock);
                }

            }
        }

        /// <summary>
        /// Matches by substring, and the first entry whose code name contains troopType decides the
        /// outcome. A locked match is unlocked, recorded and announced, and the method returns
        /// true. An already unlocked match returns false without looking at later entries. A player
        /// object must exist. Code names are empty until UpdateTroopInfo has run, and an empty name
        /// cannot contain a non-empty troopType.
        /// </summary>
        private bool TryUnlockFromList(string troopType, IEnumerable<TroopInfos> troopInfos, bool showUnlockPopup)
        {
            PlayerProfileComponent player = Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>();

            foreach (var info in troopInfos)
            {
                // partial match
                if (info.UnitCodeName.Contains(troopType))
                {
                    // Unlike UpdateLockStatus, this path does not depend on the phase, and the
                    // popup flag comes straight from the caller.
                    if (info.Locked)
                    {
                        info.Locked = false;
                        player.AlreadyUnlockedTroops.Add(info.UnitCodeName);
                        if (OnUnlockTroop != null)
                            OnUnlockTroop(this, new UnlockTroopArgs { UnlockedTroopType = info.UnitCodeName, ShowUnlockPopup = showUnlockPopup });
                        return true;
                    }
                    else
                        return false; //already unlocked
                }
            }
            return false;
        }

        //hack for script, return true if valid troop for unlock
        public bool ForceUnlock(string troopType, bool showUnlockPopup = true)
        {
            // Searches soldiers first and then heroes; pets and others are never unlocked here.
            // Returns true only when an entry was locked and is now unlocked.
            if ( TryUnlockFromList(troopType, troopInfos, showUnlockPopup))
                return true;
            return TryUnlockFromList(troopType, heroInfos, showUnlockPopup);
        }

        /// <summary>
        /// Fills one info entry from its template's example instance. The instance must already
        /// exist (see MakeExampleInstance in InitializeTroopInfos). "init" is true only on the
        /// first initialisation; it is passed on so that unlock popups show only then. Types
        /// without an AssetUpgradeComponent keep their previous Level and lock data, and Cost keeps
        /// its previous list, or gets an empty one when it had none.
        /// </summary>
        private void UpdateTroopInfo(TroopInfos info, int level, bool init, bool checkLock = true, bool allowRelock = false)
        {
            // Requires the example instance to exist already; its components are reconfigured in
            // place, and menus and LockedString read the same instance.
            SoldierComponent soldier = info.Template.GetExampleInstance().RootObject.GetComponent<SoldierComponent>();
            AssetUpgradeComponent upgrade = soldier.GetComponent<AssetUpgradeComponent>();

            // The code name comes from the object name. Code-name lookups, AlreadyUnlockedTroops
            // and the substring unlock matching all rely on it.
            info.UnitCodeName = soldier.GameObject.Name;

            if (upgrade != null)
            {
                // ApplyCurrentLevel must run before the soldier fields further down are read, so
                // that they reflect this level rather than whatever level the shared instance had
                // before.
                upgrade.Level = level;
                upgrade.ApplyCurrentLevel();

                info.Level = upgrade.Level;
                info.KeepLevel = upgrade.KeepLevelRequiredForLevel(upgrade.Level);
                info.BarrackLevel = upgrade.BarrackLevelRequiredForLevel(upgrade.Level);
                info.AltarLevel = upgrade.AltarLevelRequiredForLevel(upgrade.Level);
                info.ChapterCompleted = upgrade.ChapterCompletionRequiredForLevel(upgrade.Level);
                info.PlayerLevel = upgrade.PlayerLevelRequiredForLevel(upgrade.Level);
                info.VIPLevel = upgrade.VIPLevelRequiredForLevel(upgrade.Level);
                info.GuildWarshipLevel = upgrade.GuildWarshipLevelRequiredForLevel(upgrade.Level);
                info.HighestLevel = upgrade.HighestLevel;

                if (checkLock)
                    UpdateLockStatus(info, upgrade, init, allowRelock);

                // The cost list is rebuilt from scratch whenever an upgrade component exists, so
                // costs from a previous level do not linger.
                info.Cost = new List<CurrencyAmount>();
                Table table;
                if (upgrade.Database.Tables.TryGetValue(upgrade.Table, out table))
                {
                    foreach (string field in table.Fields.Where(x => x.StartsWith("|SoldierComponent|.") && x.EndsWith("Cost")))
                    {
                        // A field such as "|SoldierComponent|.GoldCost" loses its 19-character
                        // prefix and its 4-character "Cost" suffix, which leaves "Gold". Its value
                        // is read for the requested level, and only amounts above 0 are added.
                        string currency = field.Substring(19);
                        currency = currency.Substring(0, currency.Length - 4);
                        int cost = upgrade.GetValue<int>(field, level);
                        if (cost > 0)
                        {
                            info.Cost.Add(new CurrencyAmount { Currency = currency, Amount = cost });
                        }
                    }
                }
            }

            // These values are read after ApplyCurrentLevel, so they reflect the current level
            // whenever an upgrade component exists.
            info.UnitSize = soldier.UnitSize;
            info.RespawnCost = soldier.RespawnCost;
            info.VanguardRespawnCost = soldier.VanguardRespawnCost;
            info.TrainingTime = ConstantTime.FromSeconds(soldier.TrainingTime);
            info.NameLabel = soldier.SoldierNameId;
            info.NameLabelPlural = soldier.SoldierPluralNameId;
            info.DescriptionLabel = soldier.SoldierDescriptionId;
            info.Skins = soldier.Skins;
            info.ProgressIconScale = soldier.ProgressIconScale;
            info.Abilities = soldier.Abilities;
            info.SpawnVFX = soldier.SpawnVFX;
            info.TrackingCategory = soldier.ItemCategoryTrackingId;
            info.TrackingName = soldier.ItemNameTrackingId;

            // Flat soldier costs fill in only the currencies that the table did not price. For
            // example, a table Gold of 100 together with a GoldCost of 50 keeps only the 100,
            // while a WoodCost of 30 with no Wood in the table adds Wood 30.
            if (info.Cost == null)
                info.Cost = new List<CurrencyAmount>();
            if (soldier.GoldCost > 0 && !info.Cost.Any(x => x.Currency == "Gold"))
            {
                info.Cost.Add(new CurrencyAmount { Currency = "Gold", Amount = soldier.GoldCost });
            }
            if (soldier.WoodCost > 0 && !info.Cost.Any(x => x.Currency == "Wood"))
            {
                info.Cost.Add(new CurrencyAmount { Currency = "Wood", Amount = soldier.WoodCost });
            }
            if (soldier.StoneCost > 0 && !info.Cost.Any(x => x.Currency == "Stone"))
            {
                info.Cost.Add(new CurrencyAmount { Currency = "Stone", Amount = soldier.StoneCost });
            }
            if (soldier.IronCost > 0 && !info.Cost.Any(x => x.Currency == "Iron"))
            {
                info.Cost.Add(new CurrencyAmount { Currency = "Iron", Amount = soldier.IronCost });
            }

            if (soldier.MagicDustCost > 0 && !info.Cost.Any(x => x.Currency == "MagicDust"))
            {
                info.Cost.Add(new CurrencyAmount { Currency = "MagicDust", Amount = soldier.MagicDustCost });
            }

            if (soldier.GemCost > 0 && !info.Cost.Any(x => x.Currency == "Gem"))
            {
                info.Cost.Add(new CurrencyAmount { Currency = "Gem", Amount = soldier.GemCost });
            }
        }

        /// <summary>
        /// An entry that is already unlocked is left alone unless relock is set. Unlock
        /// notification happens only in a Build mission during the build phase, and only when the
        /// entry went from locked to unlocked during this call and the player has not recorded the
        /// unit before.
        /// </summary>
        private void UpdateLockStatus(TroopInfos info, AssetUpgradeComponent upgrade, bool init, bool relock = false)
        {
            bool initiallyLocked = info.Locked;

            //If currently locked, we need to check if we just unlocked..
            //If it's not locked, then it's already unlocked and there's nothing to do here
            if (info.Locked || relock)
            {
                //we are trying to unlock a defence pet, we want to use the same unlock condition as the linked attack troop.
                if (IsDefensePet(info.Id))
                {
                    // During initialisation defence pets are processed after attack pets, in the
                    // order troops, heroes, attack pets, defence pets. The attack entry's Locked
                    // and conditions are therefore already current when copied here.
                    PetInfo petInfo = (info as PetInfo);
                    TroopInfos attackInfos = GetTroopInfos(petInfo.AttackId);

                    if (GetComponent<AttackPhaseComponent>().IsPVPDuel)
                    {
                        PlayerProfileComponent defender = Scene.GetPlayer(true) != null ? Scene.GetPlayer(true).GetComponent<PlayerProfileComponent>() : null;
                        
                        // With no defender, Locked is left as it was. Otherwise the pet is locked
                        // unless the defender has its own code name in AlreadyUnlockedTroops.
                        if(defender != null)
                           petInfo.Locked = defender == null || !defender.AlreadyUnlockedTroops.Contains(petInfo.UnitCodeName);
                    }
                    else
                    {
                        petInfo.Locked = attackInfos.Locked;
                        petInfo.conditionsForLocked = attackInfos.conditionsForLocked;
                    }
                }
                else
                {
                    // At level 1 the entry is locked when reaching level 1 fails any listed
                    // requirement, and the failing set is kept for LockedString. Any higher level
                    // counts as unlocked with no conditions; a blacksmith level of 3, for
                    // instance, gives Locked false.
                    UpgradeConditions conditionsForLocked = UpgradeConditions.None;
                    //if level 1 then we are looking at an unlocked troop. Otherwise, we're checking that we meet the requirements
                    info.Locked = upgrade.Level == 1 ? !upgrade.CanUpgradeToLevel(UpgradeConditions.KeepLevelRequired | UpgradeConditions.BlacksmithLevelRequired
                        | UpgradeConditions.BarrackLevelRequired | UpgradeConditions.AltarLevelRequired
                        | UpgradeConditions.ChapterCompleted | UpgradeConditions.ItemInInventory | UpgradeConditions.GuildWarshipLevelRequired | UpgradeConditions.VIPLevelRequired, out conditionsForLocked, 1, false, Scene) : false;

                    info.conditionsForLocked = conditionsForLocked;
                }
            }

            //we only care about changing locked status during Pre battle. So if unlocked changed, then update player data
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build && Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
            {
                // The popup is requested only during first initialisation and never for defence
                // pets. Attack pets are plain TroopInfos, so they are not excluded.
                PlayerProfileComponent player = Scene.GetPlayer(false) != null ? Scene.GetPlayer(false).GetComponent<PlayerProfileComponent>() : null;
                bool didUnlock = initiallyLocked && !info.Locked;
                if (didUnlock && OnUnlockTroop != null && player != null && !player.AlreadyUnlockedTroops.Contains(info.UnitCodeName))
                {
                    player.AlreadyUnlockedTroops.Add(info.UnitCodeName);
                    OnUnlockTroop(this, new UnlockTroopArgs { UnlockedTroopType = info.UnitCodeName, ShowUnlockPopup = init && !(info is PetInfo) });
                }
            }
        }

        public void InitializeTroopInfos(bool force = false)
        {
            // Without force, a second call does nothing. With force, initialized is cleared, so
            // this pass counts as the first again and can request unlock popups.
            if (initialized && !force) return;

            if (force)
            {
                initialized = false;
            }

            // Only the soldier and hero lists are replaced here; the pet and other lists keep the
            // entries they already hold.
            troopInfos = new List<TroopInfos>();
            heroInfos = new List<TroopInfos>();

            if (TroopTemplates != null)
            {
                // Soldier ids start at 0 and follow template order.
                int i = 0;
                foreach (Template template in TroopTemplates)
                {
                    TroopInfos info = new TroopInfos();
                    info.Template = template;
                    info.Id = i++;
                    info.Locked = true;
                    troopInfos.Add(info);
                }
            }

            if (PetTemplates != null)
            {
                int i = 0;
                int j = 0;
                foreach (PetTemplateList tList in PetTemplates)
                {
                    TroopInfos info = new TroopInfos();
                    info.Template = tList.AttackTemplate;
                    // The nth pet template gives attack id 4096 + n and defence id 5120 + n, and
                    // AttackId links them. For the second template, n is 1: ids 4097 and 5121,
                    // with AttackId 4097.
                    info.Id = (int)TroopsTypeStartingId.AttackPet + i++;
                    info.UnitSize = 1;
                    info.Locked = true;
                    attackPetInfos.Add(info);

                    PetInfo petInfo = new PetInfo();
                    petInfo.Template = tList.DefenseTemplate;
                    petInfo.WorkerTemplate = tList.WorkerTemplate;
                    petInfo.Id = (int)TroopsTypeStartingId.DefensePet + j++;
                    petInfo.UnitSize = 1;
                    petInfo.Locked = true;
                    petInfo.AttackId = info.Id;
                    defensePetInfos.Add(petInfo);
                }
            }

            if (HeroTemplates != null)
            {
                int i = 0;
                foreach (Template template in HeroTemplates)
                {
                    TroopInfos info = new TroopInfos();
                    info.Template = template;
                    info.Id = (int)TroopsTypeStartingId.Hero + i++;
                    info.UnitSize = 1;
                    info.Locked = true;
                    heroInfos.Add(info);
                }
            }

            if (OtherTemplates != null)
            {
                int i = 0;
                foreach (Template template in OtherTemplates)
                {
                    TroopInfos info = new TroopInfos();
                    info.Template = template;
                    info.Id = (int)TroopsTypeStartingId.Other + i++;
                    info.UnitSize = 1;
                    info.Locked = true;
                    otherInfos.Add(info);
                }
            }

            foreach (var info in troopInfos.Union(heroInfos).Union(attackPetInfos).Union(defensePetInfos))
            {
                // The example instance must exist before UpdateTroopInfo reads it. Level 1 here is
                // provisional; UpdateUpgradeStatus below sets the real levels.
                info.Template.MakeExampleInstance();
                UpdateTroopInfo(info, 1, !initialized);
            }
            foreach (var info in otherInfos)
            {
                info.Template.MakeExampleInstance();
                // Other units skip lock evaluation, so they keep Locked true.
                UpdateTroopInfo(info, 1, !initialized, false);
            }

            UpdateUpgradeStatus();

            // Set last, so every UpdateTroopInfo call above received init = true on a first or
            // forced run.
            initialized = true;
        }

        public Template GetTroopTemplate(int troopId)
        {
            // Returns null for an unknown id.
            TroopInfos info = GetInfos(troopId);
            return info != null ? info.Template : null;
        }

        public int GetTroopIdByTemplate(Template template)
        {
            // Searches soldiers, heroes, attack pets and others in that order; defence pets are
            // not searched. Returns -1 when no entry uses the template.
            TroopInfos info = troopInfos.FirstOrDefault(x => x.Template == template) ??
                heroInfos.FirstOrDefault(x => x.Template == template) ??
                attackPetInfos.FirstOrDefault(x => x.Template == template) ??
                otherInfos.FirstOrDefault(x => x.Template == template);

            return info != null ? info.Id : -1;
        }

        public int GetTroopSize(int troopId)
        {
            TroopInfos info = GetInfos(troopId);
            // Returns -1 for an unknown id.
            return info != null ? info.UnitSize : -1;
        }

        public bool IsSoldier(int troopId)
        {
            // Each kind test below is a linear scan of one list by id.
            return troopInfos.Any(x => x.Id == troopId);
        }

        public bool IsHero(int troopId)
        {
            return heroInfos.Any(x => x.Id == troopId);
        }

        public bool IsPet(int troopId)
        {
            return IsAttackPet(troopId) || IsDefensePet(troopId);
        }

        public bool IsAttackPet(int troopId)
        {
            return attackPetInfos.Any(x => x.Id == troopId);
        }

        public bool IsDefensePet(int troopId)
        {
            return defensePetInfos.Any(x => x.Id == troopId);
        }

        public TroopInfos GetTroopInfos(int troopId)
        {
            return GetInfos(troopId);
        }
        /// <summary>
        /// Searches the lists in the order soldiers, heroes, attack pets, defence pets, others, and
        /// returns the first match or null.
        /// </summary>
        private TroopInfos GetInfos(int Id)
        {
            foreach (var info in troopInfos)
                if (info.Id == Id)
                    return info;

            foreach (var info in heroInfos)
                if (info.Id == Id)
                    return info;

            foreach (var info in attackPetInfos)
                if (info.Id == Id)
                    return info;

            foreach (var info in defensePetInfos)
                if (info.Id == Id)
                    return info;

            foreach (var info in otherInfos)
                if (info.Id == Id)
                    return info;

            return null;
        }

        public TroopInfos GetTroopInfos(string troopCodeName)
        {
            return GetInfos(troopCodeName);
        }
        /// <summary>
        /// Exact, case-sensitive comparison in the same list order as the id lookup. It finds
        /// nothing until UpdateTroopInfo has filled in the code names.
        /// </summary>
        private TroopInfos GetInfos(string codeName)
        {
            foreach (var info in troopInfos)
                if (info.UnitCodeName == codeName)
                    return info;

            foreach (var info in heroInfos)
                if (info.UnitCodeName == codeName)
                    return info;

            foreach (var info in attackPetInfos)
                if (info.UnitCodeName == codeName)
                    return info;

            foreach (var info in defensePetInfos)
                if (info.UnitCodeName == codeName)
                    return info;

            foreach (var info in otherInfos)
                if (info.UnitCodeName == codeName)
                    return info;

            return null;
        }

        /// <summary>
        /// Mirrors OnStart. It removes only the info-menu override registered there; the overrides
        /// registered by the menu methods are left in place.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            GameObject gameplay = Scene.GetGameplay();
            gameplay.GetComponent<ConstructorComponent>().BuildingBuilding -= TroopsTypeComponent_BuildingBuilding;
            Scene.RemoveHandler(UpgradeComponent.UpgradeCompletedEvent, UpgradeComponent_AnyUpgradeCompleted);

            if (hud != null)
            {
                hud.RemoveNativeFunctionOverride("NativeShowTroopInfos");
            }

            GameObject player = Scene.GetPlayer(false);
            if (player != null)
            {
                player.GetComponent<PlayerProfileComponent>().OnChapterFinishedInLastBattle -= TroopsTypeComponent_OnChapterFinishedInLastBattle;
                player.GetComponent<PetManagerComponent>().OnPetBought -= TroopsTypeComponent_OnPetBought;
                player.GetComponent<VIPComponent>().VIPLevelChanged -= TroopsTypeComponent_VIPLevelChanged;
            }
        }

        /// <summary>
        /// Expects "troopId/skinId" and uses only the part before the slash. A string that does not
        /// parse leaves id 0, the first soldier, so "4097/x" opens pet 4097 and "abc" opens soldier
        /// 0. The data override is registered first and the event dispatched afterwards, so the
        /// menu pulls its data through the closure, which captures this id.
        /// </summary>
        private void NativeShowTroopInfos(string troopAndSkinId)
        {
            GameObject gameplay = Scene.GetGameplay();
            HUDComponent hud = gameplay.GetComponent< HUDComponent>();
            if (gameplay == null || hud == null) return;

            var troopSkinPair = troopAndSkinId.Split('/');
            int troopId = 0;
            int.TryParse(troopSkinPair[0], out troopId);
            hud.OverrideNativeFunction("NativeGetInfoMenuData", new Func<object>(()
                =>
            {
                if (IsPet(troopId))
                    return NativeGetPetInfoMenuData(troopId);

                return NativeGetInfoMenuData(troopId);
            }));
            hud.DispatchEvent("SHOW_INFO_MENU");
        }

        /// <summary>
        /// The level shown comes from the blacksmith's asset, then from the altar's asset, and
        /// otherwise from the entry's cached Level. It is written onto the shared example instance
        /// and stays there until the next UpdateTroopInfo or menu call sets another.
        /// </summary>
        private object NativeGetInfoMenuData(int id)
        {
            GameObject gameplay = Scene.GetGameplay();
            ParameterHandlerComponent phc = gameplay.GetComponent<ParameterHandlerComponent>();

            TroopInfos infos = GetTroopInfos(id);
            if (infos == null)
                return null;

            GameObject troopObj = infos.Template.GetExampleInstance().RootObject;
            TroopsUpgradeComponent upgrade = troopObj.GetComponent<TroopsUpgradeComponent>();
            SoldierComponent soldier = troopObj.GetComponent<SoldierComponent>();

            BlacksmithComponent blacksmith = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
            BlacksmithComponent.TroopInfo troopInfo = blacksmith != null ? blacksmith.GetTroopAsset(infos) : null;
            HeroAltarComponent heroAltar = Scene.EnumerateActiveComponents<HeroAltarComponent>().FirstOrDefault();
            HeroAltarComponent.HeroInfo heroInfo = heroAltar != null ? heroAltar.GetHeroAsset(infos) : null;

            if (troopInfo != null)
                upgrade.Level = troopInfo.Asset.GetComponent<UpgradeComponent>().Level;
            else if (heroInfo != null)
                upgrade.Level = heroInfo.Asset.GetComponent<UpgradeComponent>().Level;
            else
                upgrade.Level = infos.Level;

            upgrade.ApplyCurrentLevel();
            // The damage multiplier is the product of all active booster statues: 1.2 and 1.5 give
            // 1.8, and none gives 1.0.
            soldier.DamageBonusMultiplier = Scene.EnumerateActiveComponents<BoosterStatueComponent>().Where(x => x.IsActive).Aggregate(1.0f, (total, x) => total * x.BonusMultiplier);
            object upgrades = upgrade.GetInfoParameters(phc, true);

            // canUpgrade is always false in the info menu; upgrading goes through
            // ShowTroopUpgrade.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "id", id },
                { "name", soldier.SoldierNameId },
                { "img", infos.UnitIconOn },
                { "desc", soldier.SoldierDescriptionId },
                { "canUpgrade", false },
                { "upgrades", upgrades },
            };

            return data;
        }

        /// <summary>
        /// Accepts either side of a pet pair and resolves both. An attack id finds the defence
        /// entry whose AttackId equals it, and a defence id follows its own AttackId. If either
        /// side is missing, no data is returned.
        /// </summary>
        private object NativeGetPetInfoMenuData(int id)
        {
            GameObject gameplay = Scene.GetGameplay();
            ParameterHandlerComponent phc = gameplay.GetComponent<ParameterHandlerComponent>();

            TroopInfos infos = GetTroopInfos(id);
            if (infos == null || !IsPet(id))
                return null;

            TroopInfos attackInfos = null;
            PetInfo petInfos = null;

            if (IsDefensePet(id))
            {
                petInfos = infos as PetInfo;
                attackInfos = GetTroopInfos(petInfos.AttackId);
            }
            else
            {
                attackInfos = infos;
                petInfos = defensePetInfos.FirstOrDefault(x => x.AttackId == id);
            }

            if (attackInfos == null || petInfos == null)
                return null;

            GameObject attackPet = attackInfos.Template.GetExampleInstance().RootObject;
            GameObject defensePet = petInfos.Template.GetExampleInstance().RootObject;
            TroopsUpgradeComponent attackUpgrade = attackPet.GetComponent<TroopsUpgradeComponent>();
            TroopsUpgradeComponent defenseUpgrade = defensePet.GetComponent<TroopsUpgradeComponent>();
            SoldierComponent soldier = attackPet.GetComponent<SoldierComponent>();

            BlacksmithComponent blacksmith = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
            // The blacksmith asset is looked up for the requested entry, and its level is then
            // given to both sides. Without an asset, each side shows its own cached Level.
            BlacksmithComponent.TroopInfo troopInfo = blacksmith != null ? blacksmith.GetTroopAsset(infos) : null;

            if (troopInfo != null)
            {
                attackUpgrade.Level = troopInfo.Asset.GetComponent<UpgradeComponent>().Level;
                defenseUpgrade.Level = troopInfo.Asset.GetComponent<UpgradeComponent>().Level;
            }
            else
            {
                attackUpgrade.Level = attackInfos.Level;
                defenseUpgrade.Level = petInfos.Level;
            }

            attackUpgrade.ApplyCurrentLevel();
            defenseUpgrade.ApplyCurrentLevel();

            // Booster statues apply to the attack pet's soldier only.
            soldier.DamageBonusMultiplier = Scene.EnumerateActiveComponents<BoosterStatueComponent>().Where(x => x.IsActive).Aggregate(1.0f, (total, x) => total * x.BonusMultiplier);
            object upgrades = attackUpgrade.GetInfoParameters(phc, true);
            object defenseUpgrades = defenseUpgrade.GetInfoParameters(phc, true);

            // Two tabs are built, and "selected" marks the side that was requested.
            List<object> tabs = new List<object>
            {
                new { name = "menu.SummonPetButtonOffensive", selected = IsAttackPet(id), title = attackInfos.NameLabel, img = attackInfos.UnitIconOn, desc = attackInfos.DescriptionLabel},
                new { name = "menu.SummonPetButtonDefensive", selected = IsDefensePet(id), title = petInfos.NameLabel, img = petInfos.UnitIconOn, desc = petInfos.DescriptionLabel},
            };

            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "id", id },
                { "canUpgrade", false },
                { "upgrades", upgrades },
                { "secondUpgrades", defenseUpgrades },
                { "tabs", tabs },
            };

            return data;
        }

        /// <summary>
        /// Passes the string unchanged, so it takes the same "troopId/skinId" form.
        /// </summary>
        public void ShowTroopInfo(string id)
        {
            NativeShowTroopInfos(id);
        }

        /// <summary>
        /// Registers the three callbacks the building menu uses and then opens it. The upgrade and
        /// instant-upgrade callbacks remove both of their own overrides when called, so the menu
        /// has to be reopened here before another upgrade. Unknown ids return without opening
        /// anything.
        /// </summary>
        public void ShowTroopUpgrade(int id)
        {
            GameObject gameplay = Scene.GetGameplay();
            HUDComponent hud = gameplay.GetComponent<HUDComponent>();
            if (gameplay == null || hud == null) return;

            TroopInfos info = GetTroopInfos(id);
            if (info == null)
                return;

            hud.OverrideNativeFunction("NativeUpgradeBuilding", new Func<int, bool>(NativeUpgradeTroop));
            hud.OverrideNativeFunction("NativeInstantUpgrade", new Action<int>(NativeInstantUpgrade));
            hud.OverrideNativeFunction("NativeGetBuildingUpgradeInfo", new Func<object>(() =>
            {
                if (IsPet(id))
                    return NativeGetPetUpgradeInfo(id);

                return NativeGetBuildingUpgradeInfo(id);
            }));
            hud.DispatchEvent("SHOW_BUILDING_MENU");

            if (OnShowTroopsUpgrade != null)
            {
                OnShowTroopsUpgradeArgs args = new OnShowTroopsUpgradeArgs();
                args.ScreenID = info.TrackingName;
                args.ScreenCategory = info.TrackingCategory;
                OnShowTroopsUpgrade(this, args);
            }
        }

        /// <summary>
        /// Unlike the info menu, an entry with no blacksmith or altar asset is shown at level 1
        /// rather than at its cached Level. The asset's Upgrading flag blocks a further upgrade and
        /// adds UpgradeInProgress to the conditions that form the lock text.
        /// </summary>
        object NativeGetBuildingUpgradeInfo(int id)
        {
            GameObject player = Scene.GetPlayer(false);
            GameObject gameplay = Scene.GetGameplay();
            CurrencyManagerComponent currencyManager = gameplay.GetComponent<CurrencyManagerComponent>();
            ParameterHandlerComponent phc = gameplay.GetComponent<ParameterHandlerComponent>();

            TroopInfos infos = GetTroopInfos(id);
            if (infos == null)
                return null;

            GameObject troopObj = infos.Template.GetExampleInstance().RootObject;
            TroopsUpgradeComponent upgrade = troopObj.GetComponent<TroopsUpgradeComponent>();
            SoldierComponent soldier = troopObj.GetComponent<SoldierComponent>();

            BlacksmithComponent blacksmith = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
            BlacksmithComponent.TroopInfo troopInfo = blacksmith != null ? blacksmith.GetTroopAsset(infos) : null;
            HeroAltarComponent heroAltar = Scene.EnumerateActiveComponents<HeroAltarComponent>().FirstOrDefault();
            HeroAltarComponent.HeroInfo heroInfo = heroAltar != null ? heroAltar.GetHeroAsset(infos) : null;
            bool upgrading = false;

            if (troopInfo != null)
            {
                upgrade.Level = troopInfo.Asset.GetComponent<UpgradeComponent>().Level;
                upgrading = troopInfo.Asset.GetComponent<UpgradeComponent>().Upgrading;
            }
            else if (heroInfo != null)
            {
                upgrade.Level = heroInfo.Asset.GetComponent<UpgradeComponent>().Level;
                upgrading = heroInfo.Asset.GetComponent<UpgradeComponent>().Upgrading;
            }
            else
                upgrade.Level = 1;
            upgrade.ApplyCurrentLevel();

            RuneComponent runeComponent = player != null ? player.GetComponent<RuneComponent>() : null;

            object upgrades = upgrade.GetUpgradeParameters(Scene.GetGameplay().GetComponent<ParameterHandlerComponent>());

            List<object> cost = new List<object>();
            List<CurrencyAmount> notEnough;
            // notEnough lists the currencies the player is short of. In each cost row, diff is
            // true when the currency is missing from that list, meaning the player has enough of
            // it.
            currencyManager.HasCurrency(upgrade.NextCost, out notEnough);
            int i = 0;
            foreach (var currency in upgrade.NextCost)
            {
                if (currency.Amount > 0)
                {
                    cost.Add(new { text = currency.Currency, amount = currency.Amount, diff = notEnough.FirstOrDefault(x => x.Currency == currency.Currency) == null });
                }
                ++i;
            }

            object instantCost = null;
            bool instantCostBooster = false;
            //also add Gem as an option to pay if player has enough gems
            GemConverterComponent converter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
            // The gem option appears only when the converter accepts the next cost. Its diff shows
            // whether the player's gems cover the converted amount.
            if (player != null && converter.CanBeConverted(upgrade.NextCost))
            {
                PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();
                if (playerProfile != null && converter != null)
                {
                    int instantBuildCost = converter.ConvertInstantBuildCostToGem(upgrade.NextCost, upgrade.NextUpgradeTime, upgrade.BoosterCategory, out instantCostBooster);

                    instantCost = new { text = "gem", amount = instantBuildCost, diff = playerProfile.Gems >= instantBuildCost };
                }
            }

            bool canUpgrade = false;

            UpgradeConditions conditionsNotMet;
            // Heroes are checked against altar, chapter, guild warship and VIP requirements; every
            // other entry against blacksmith, barrack and inventory requirements, with the maximum
            // level applying to both.
            if (IsHero(id))
                canUpgrade = upgrade.CanUpgrade(UpgradeConditions.MaxLevelReached | UpgradeConditions.AltarLevelRequired | UpgradeConditions.ChapterCompleted | UpgradeConditions.GuildWarshipLevelRequired | UpgradeConditions.VIPLevelRequired, out conditionsNotMet);
            else
                canUpgrade = upgrade.CanUpgrade(UpgradeConditions.BlacksmithLevelRequired | UpgradeConditions.BarrackLevelRequired | UpgradeConditions.MaxLevelReached | UpgradeConditions.ItemInInventory, out conditionsNotMet);

            canUpgrade &= !upgrading; //if we are already upgrading, we can't do antoher upgrade, needs to finish first

            if (upgrading)
                conditionsNotMet |= UpgradeConditions.UpgradeInProgress;

            // The lock text stays empty when neither the altar nor the blacksmith holds an asset
            // for this entry.
            string lockText = "";
            if (heroInfo != null)
            {
                HeroAltarComponent component = Scene.EnumerateActiveComponents<HeroAltarComponent>().FirstOrDefault();
                lockText = component.GetUnlockConditionsString(conditionsNotMet, heroInfo.Asset.GetComponent<AssetUpgradeComponent>());
            }
            else if (troopInfo != null)
            {
                BlacksmithComponent component = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
                lockText = component.GetUnlockConditionsString(conditionsNotMet, troopInfo.Asset.GetComponent<AssetUpgradeComponent>());
            }

            bool isHero = IsHero(infos.Id);
            // Runes shorten the displayed time with separate rune types for heroes and troops. A
            // boosted time of zero or less is shown as the localised instant-upgrade text.
            RuneComponent.Type type = isHero ? RuneComponent.Type.ReduceHeroUpgrade : RuneComponent.Type.ReduceTroopUpgrade;
            bool booster = false;
            ConstantTime upgradeTime = runeComponent.GetBoostedUpgradeTime(upgrade, type, out booster);

            string upgradeDuration = "";
            if (upgradeTime <= ConstantTime.Zero)
            {
                upgradeDuration = LocalizationManager.ResolveStringId("menu.InstantUpgradeTime");
            }
            else
            {
                upgradeDuration = DateTimeUtil.FormatTime(upgradeTime);
            }

            // upgradeType is 0 for heroes and 1 for everything else.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "id", infos.Id },
                { "name", infos.NameLabel },
                { "img", infos.UnitIconOn },
                { "desc", infos.DescriptionLabel},
                { "canUpgrade", canUpgrade },
                { "lockText", lockText },
                { "upgrades", upgrades },
                { "upgradeDuration", upgradeDuration},
                { "timerBooster", booster },
                { "cost", cost },
                { "instantCost", instantCost },
                { "instantBuildCostBooster", instantCostBooster },
                { "upgradeType", isHero ? 0 : 1 }
            };

            return data;
        }

        /// <summary>
        /// Resolves the pet pair the same way as the pet info menu. Cost, conditions, boosted time
        /// and lock text all come from the attack side; the defence side contributes only its
        /// upgrade parameters, under "secondUpgrades". Without a blacksmith asset, both sides are
        /// shown at level 1.
        /// </summary>
        object NativeGetPetUpgradeInfo(int id)
        {
            GameObject player = Scene.GetPlayer(false);
            GameObject gameplay = Scene.GetGameplay();
            CurrencyManagerComponent currencyManager = gameplay.GetComponent<CurrencyManagerComponent>();
            ParameterHandlerComponent phc = gameplay.GetComponent<ParameterHandlerComponent>();

            TroopInfos infos = GetTroopInfos(id);
            if (infos == null || !IsPet(id))
                return null;

            TroopInfos attackInfos = null;
            PetInfo petInfos = null;

            if (IsDefensePet(id))
            {
                petInfos = infos as PetInfo;
                attackInfos = GetTroopInfos(petInfos.AttackId);
            }
            else
            {
                attackInfos = infos;
                petInfos = defensePetInfos.FirstOrDefault(x => x.AttackId == id);
            }

            if (attackInfos == null || petInfos == null)
                return null;

            GameObject attackPet = attackInfos.Template.GetExampleInstance().RootObject;
            GameObject defensePet = petInfos.Template.GetExampleInstance().RootObject;
            TroopsUpgradeComponent attackUpgrade = attackPet.GetComponent<TroopsUpgradeComponent>();
            TroopsUpgradeComponent defenseUpgrade = defensePet.GetComponent<TroopsUpgradeComponent>();

            BlacksmithComponent blacksmith = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
            BlacksmithComponent.TroopInfo troopInfo = blacksmith != null ? blacksmith.GetTroopAsset(infos) : null;
            bool upgrading = false;

            if (troopInfo != null)
            {
                attackUpgrade.Level = troopInfo.Asset.GetComponent<UpgradeComponent>().Level;
                defenseUpgrade.Level = troopInfo.Asset.GetComponent<UpgradeComponent>().Level;
                upgrading = troopInfo.Asset.GetComponent<UpgradeComponent>().Upgrading;
            }
            else
            {
                attackUpgrade.Level = 1;
                defenseUpgrade.Level = 1;
            }

            attackUpgrade.ApplyCurrentLevel();
            defenseUpgrade.ApplyCurrentLevel();

            RuneComponent runeComponent = player != null ? player.GetComponent<RuneComponent>() : null;

            object upgrades = attackUpgrade.GetUpgradeParameters(Scene.GetGameplay().GetComponent<ParameterHandlerComponent>());
            object defenseUpgrades = defenseUpgrade.GetUpgradeParameters(Scene.GetGameplay().GetComponent<ParameterHandlerComponent>());

            List<object> cost = new List<object>();
            List<CurrencyAmount> notEnough;
            // Cost rows and the gem option are built exactly as for other troops, but from the
            // attack pet's next cost.
            currencyManager.HasCurrency(attackUpgrade.NextCost, out notEnough);
            int i = 0;
            foreach (var currency in attackUpgrade.NextCost)
            {
                if (currency.Amount > 0)
                {
                    cost.Add(new { text = currency.Currency, amount = currency.Amount, diff = notEnough.FirstOrDefault(x => x.Currency == currency.Currency) == null });
                }
                ++i;
            }

            object instantCost = null;
            bool instantCostBooster = false;
            //also add Gem as an option to pay if player has enough gems
            GemConverterComponent converter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
            if (player != null && converter.CanBeConverted(attackUpgrade.NextCost))
            {
                PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();
                if (playerProfile != null && converter != null)
                {
                    int instantBuildCost = converter.ConvertInstantBuildCostToGem(attackUpgrade.NextCost, attackUpgrade.NextUpgradeTime, attackUpgrade.BoosterCategory, out instantCostBooster);

                    instantCost = new { text = "gem", amount = instantBuildCost, diff = playerProfile.Gems >= instantBuildCost };
                }
            }

            bool canUpgrade = false;
            UpgradeConditions conditionsNotMet;
            canUpgrade = attackUpgrade.CanUpgrade(UpgradeConditions.BlacksmithLevelRequired | UpgradeConditions.BarrackLevelRequired | UpgradeConditions.MaxLevelReached | UpgradeConditions.ItemInInventory, out conditionsNotMet);

            canUpgrade &= !upgrading; //if we are already upgrading, we can't do antoher upgrade, needs to finish first

            if (upgrading)
                conditionsNotMet |= UpgradeConditions.UpgradeInProgress;

            string lockText = "";

            BlacksmithComponent component = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
            if (troopInfo != null)
                lockText = component.GetUnlockConditionsString(conditionsNotMet, troopInfo.Asset.GetComponent<AssetUpgradeComponent>());

            bool booster = false;
            // A player object is required here, since the orb counts come from its
            // PetManagerComponent.
            PetManagerComponent petManager = Scene.GetPlayer(false).GetComponent<PetManagerComponent>();

            List<object> tabs = new List<object>
            {
                new { name = "menu.SummonPetButtonOffensive", selected = IsAttackPet(id), title = attackInfos.NameLabel, img = attackInfos.UnitIconOn, desc = attackInfos.DescriptionLabel},
                new { name = "menu.SummonPetButtonDefensive", selected = IsDefensePet(id), title = petInfos.NameLabel, img = petInfos.UnitIconOn, desc = petInfos.DescriptionLabel},
            };

            // Pets use the ReduceSpiritUpgrade rune type when boosting the upgrade time.
            ConstantTime upgradeTime = runeComponent.GetBoostedUpgradeTime(attackUpgrade, RuneComponent.Type.ReduceSpiritUpgrade, out booster);
            string upgradeDuration = "";
            if (upgradeTime <= ConstantTime.Zero)
            {
                upgradeDuration = LocalizationManager.ResolveStringId("menu.InstantUpgradeTime");
            }
            else
            {
                upgradeDuration = DateTimeUtil.FormatTime(upgradeTime);
            }

            // Each orb entry is sent as a pair of moonOrb key and count.
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "id", infos.Id },
                { "canUpgrade", canUpgrade },
                { "lockText", lockText },
                { "upgrades", upgrades },
                { "secondUpgrades", defenseUpgrades },
                { "upgradeDuration", upgradeDuration },
                { "timerBooster", booster },
                { "cost", cost },
                { "instantCost", instantCost },
                { "instantBuildCostBooster", instantCostBooster },
                { "upgradeType", IsHero(infos.Id) ? 0 : 1 },
                { "orbs", petManager.Orbs.Select(x => new { moonOrb = x.Key, num = x.Value }).ToList() },
                { "tabs", tabs }
            };

            return data;
        }

        /// <summary>
        /// Removes both upgrade overrides before doing anything, so they are gone even when the id
        /// is unknown. Heroes go to the vanguard blacksmith in a VanguardBuild mission and to the
        /// altar otherwise. Every other entry, pets included, goes to the blacksmith, whose result
        /// is returned.
        /// </summary>
        bool NativeUpgradeTroop(int id)
        {
            hud.RemoveNativeFunctionOverride("NativeInstantUpgrade");
            hud.RemoveNativeFunctionOverride("NativeUpgradeBuilding");

            TroopInfos info = GetTroopInfos(id);
            if (info == null)
                return false;

            bool isHero = IsHero(id);
            if (isHero)
            {
                if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
                {
                    VanguardBlacksmithComponent blacksmith = Scene.EnumerateActiveComponents<VanguardBlacksmithComponent>().FirstOrDefault();
                    return blacksmith.NativeUpgradeTroop(true, id);
                }
                else
                {
                    HeroAltarComponent altar = Scene.EnumerateActiveComponents<HeroAltarComponent>().FirstOrDefault();
                    return altar.NativeUpgradeHero(id);
                }
            }
            else
            {
                BlacksmithComponent blacksmith = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
                return blacksmith.NativeUpgradeTroop(true, id);
            }
        }

        /// <summary>
        /// Uses the same override removal and the same routing as NativeUpgradeTroop, but calls the
        /// instant variants and returns nothing.
        /// </summary>
        void NativeInstantUpgrade(int id)
        {
            hud.RemoveNativeFunctionOverride("NativeInstantUpgrade");
            hud.RemoveNativeFunctionOverride("NativeUpgradeBuilding");

            TroopInfos info = GetTroopInfos(id);
            if (info == null)
                return;

            bool isHero = IsHero(id);
            if (isHero)
            {
                if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
                {
                    VanguardBlacksmithComponent blacksmith = Scene.EnumerateActiveComponents<VanguardBlacksmithComponent>().FirstOrDefault();
                    blacksmith.NativeInstantUpgradeTroop(true, id);
                }
                else
                {
                    HeroAltarComponent altar = Scene.EnumerateActiveComponents<HeroAltarComponent>().FirstOrDefault();
                    altar.NativeInstantUpgradeHero(id);
                }
            }
            else
            {
                BlacksmithComponent blacksmith = Scene.EnumerateActiveComponents<BlacksmithComponent>().FirstOrDefault();
                blacksmith.NativeInstantUpgradeTroop(true, id);
            }
        }
    }
}
