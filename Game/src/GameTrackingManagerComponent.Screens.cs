/*
 * Maps UI screen names to numeric business-intelligence screen IDs, decides which screen names are
 * worth tracking at all, and sorts those IDs into buy screens and other screens. Every ID comes
 * from BITrackingManager.GetTrackingId with the "TRACKING_SCREEN" category and a screen key, so
 * all three methods depend on that lookup resolving the same key to the same number.
 * IsScreenToBeTracked and GetScreenID both lowercase the name before comparing, so callers may
 * pass any casing. GetScreenID also reads the scene's global PhaseComponent, so the ID for the
 * main menu depends on the current mission type. IsBuyScreen works on the numeric ID, so it is
 * meant to take the result of GetScreenID.
 */
using System;
using Ixtarex.Engine;

namespace Game
{
    partial class GameTrackingManagerComponent : Ixtarex.Engine.Component
    {
        /// <summary>
        /// Turns a screen name into its tracking ID through one long if/else chain, where each
        /// branch picks a screen key and asks BITrackingManager for that key's ID in the
        /// "TRACKING_SCREEN" category. Several names share one key: "menu_upgradetroops" and
        /// "workshop", "barricades" and "barricade", "gate" and "wall", "giantroll" and
        /// "gianttroll", "spike" and "spike_trap", and the three "spiritNN" names. All literals
        /// differ, so the order of the branches changes only how many comparisons run, not the
        /// result. A name with no branch returns 0, which callers can treat as "no ID".
        /// </summary>
        private uint GetScreenID(string screenName)
        {
            // Lowercasing lets names in any casing hit the all-lowercase literals below, so
            // "Menu_IAP" becomes "menu_iap" and maps to IAP_STORE. The parameter is reassigned, so
            // every later comparison sees the lowercased value. Calling ToLower on a null name
            // throws here, while IsScreenToBeTracked returns false for null, so a null name must
            // be screened out before this method is called.
            screenName = screenName.ToLower();

            // "menu_main" is the only name whose key depends on game state and not on the name
            // alone. The mission type is read on every call, so the same screen can report
            // different IDs at different moments.
            if (screenName == "menu_main")
            {
                // Fetches the PhaseComponent from the scene's global components on each call and
                // compares its current mission type. VanguardBuild selects the VANGUARD key and
                // any other mission type selects WORLD_MAP. If no global PhaseComponent is
                // present, the behavior of this line depends on what GetGlobalComponent returns,
                // which this code does not handle.
                if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.VanguardBuild)
                {
                    // The returned value is whatever BITrackingManager has registered for the
                    // VANGUARD key. This method adds no offset or check of its own, so it is only
                    // as reliable as that registry.
                    return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "VANGUARD");
                }
                else
                    return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "WORLD_MAP");
            }
            else if (screenName == "menu_iap")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "IAP_STORE");
            else if (screenName == "menu_activityfeed")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "ACTIVITY_FEED");
            else if (screenName == "goblinpanel")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "MONKEY_MISSION");
            else if (screenName == "menu_tle")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "TIME_LIMITED_EVENT");
            else if (screenName == "menu_achievements")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "CHECKLIST");
            else if (screenName == "menu_guild")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_WARSHIP");
            else if (screenName == "menu_lottery")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "LOTTERY");
            else if (screenName == "entername")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "ENTER_NAME");
            else if (screenName == "element_attackpanel")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "ATTACKBUBBLE");
            else if (screenName == "menu_deck")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_CARDCOLLECTION");
            else if(screenName == "menu_traintroops")
                 return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_CHOOSETROOP");
            else if (screenName == "menu_cardcrafting")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_CRAFTCARD");
            else if (screenName ==  "menu_rewards")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_DAILYREWARD");
            else if (screenName == "menu_replacetroops")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_REINFORCETROOP");
            else if (screenName == "menu_changetroops")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_ADD_CHANGE_TROOPS");
            else if (screenName == "reinforceall")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "REINFORCE_ALL_TROOPS");
            else if (screenName == "menu_rune")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BOOSTER_SHOP");
            else if (screenName == "menu_archers")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "HIRE_ARCHERS");
            else if (screenName == "salvagepanel")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_RESOURCEOBJECTS");
            else if (screenName == "menu_upgradehero")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_SKIPHERO");
            else if (screenName == "menu_trainhero")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_SUMMONHERO");
            else if (screenName == "menu_challenges")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "CHALLENGEBUBBLE");
            else if (screenName == "mode_attack")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "MAINGAMEPLAYSCENE");
            else if (screenName == "extracardspace")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "INCREASE_CARD_STORAGE");
            else if (screenName == "element_worldmap0") //Chapter map 1
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "CHAPTERMAP_01");
            else if (screenName == "element_worldmap1") //Chapter map 2
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "CHAPTERMAP_02");
            else if (screenName == "element_worldmap2") //Chapter map 3
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "CHAPTERMAP_03");
            else if (screenName == "worldmappvp")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "CHAPTER_MAP");
            else if (screenName == "menu_lootchest")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "CHESTOPENING");
            else if (screenName == "menu_leaderboards")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "LEADERBOARDS");
            else if (screenName == "nogems")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "MONETIZATION_NOTENOUGHGEMS");
            else if (screenName == "villagersbusy")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "MONETIZATION_NOTENOUGHRESOURCES");
            else if (screenName == "skiptimer")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "MONETIZATION_SKIPTIMER");
            else if (screenName == "push_notification")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "PUSH_NOTIFICATION");
            else if (screenName == "mode_scouting")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "SCOUTINGMODE");
            else if (screenName == "element_buildingselector") //Shop
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "SHOP");
            else if (screenName == "welcome_screen") //Welcome
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "WELCOME_SCREEN");
            else if (screenName == "menu_upgradekeep")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_KEEP");
            else if (screenName == "archer_tower")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_ARCHERTOWERS");
            else if (screenName == "ballista")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_BALLISTAS");
            else if (screenName == "barrack")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_BARRACK");
            else if (screenName == "battle_camp")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_BATTLECAMPS");
            else if (screenName == "cannons")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_CANNONS");
            else if (screenName == "cannon_tower")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_CANNONTOWERS");
            else if (screenName == "card_crafter")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_CARDCRAFTER");
            else if (screenName == "card_keeper")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_CARDKEEPER");
            else if (screenName == "flamethrower")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_FLAMETHROWERS");
            else if (screenName == "gold_storage")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_GOLDSTORAGE");
            else if (screenName == "heroes_altar")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_HEROALTAR");
            else if (screenName == "iron_mine")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_IRONMINE");
            else if (screenName == "iron_storage")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_IRONSTORAGE");
            else if (screenName == "mortar")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_MORTARS");
            else if (screenName == "outpost")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_OUTPOSTS");
            else if (screenName == "sawmill")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SAWMILL");
            else if (screenName == "shock_tower")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SHOCKTOWERS");
            else if (screenName == "stone_mine")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_STONEMINE");
            else if (screenName == "stone_storage")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_STONESTORAGE");
            else if (screenName == "menu_upgradetroops" || screenName == "workshop")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_WORKSHOP");
            else if (screenName == "wood_storage")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_WOODSTORAGE");
            else if (screenName == "farm")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_FARMS");
            else if (screenName == "archer")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_ARCHERS");
            else if (screenName == "barricades" || screenName == "barricade")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_BARRICADES");
            else if (screenName == "explosive_barrel")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_EXPLOSIVEBARRELS");
            else if (screenName == "footman")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_FOOTMEN");
            else if (screenName == "gate" || screenName == "wall")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_GATES");
            else if (screenName == "giantroll" || screenName == "gianttroll")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_GIANTTROLLS");
            else if (screenName == "knight")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_KNIGHTS");
            else if (screenName == "rogue")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_ROGUES");
            else if (screenName == "sheep")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SHEEPS");
            else if (screenName == "healer")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_HEALERS");
            else if (screenName == "spike" || screenName == "spike_trap")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SPIKES");
            else if (screenName == "tar_pit")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_TARPITS");
            else if (screenName == "warmachine")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_WARMACHINES");
            else if (screenName == "monolith")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_MONOLITH");
            else if (screenName == "gargoyle")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_GARGOYLE");
            else if(screenName == "spirit01" || screenName == "spirit02" || screenName == "spirit03")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRITS");
            else if(screenName == "spirit_den")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRIT_DEN");
            else if(screenName == "menu_summonpet")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_SUMMON_SPIRIT");
            else if(screenName == "spirit_shrine")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRIT_SHRINE");
            else if(screenName == "menu_crystalraid")
                return BITrackingManager.GetTrackingId("TRACKING_SCREEN", "RAIDS");
            
            else
                return 0;
        }

        /// <summary>
        /// Acts as a filter for screen names: it returns true only when the lowercased name is one
        /// of the literals in the list below, and false for null or any other name. Passing this
        /// filter does not guarantee a non-zero ID from GetScreenID.
        /// "welcome_screen_direct_purchase" and "menu_upgradebuilding" pass here, but GetScreenID
        /// has no branch for either and returns 0. Going the other way, every name GetScreenID maps
        /// is accepted here except "menu_main"'s two keys, which depend on the same "menu_main"
        /// name, and a few mapped names absent from this list.
        /// </summary>
        private bool IsScreenToBeTracked(string screenName)
        {
            // The null check comes before ToLower so that a missing name yields false and no
            // exception is thrown. Because of this, this method is the safe first step before
            // GetScreenID, which does not guard against null.
            if (screenName == null)
                return false;

            // Lowercases the parameter in the same way GetScreenID does, so the two methods agree
            // on casing. For example, "Barricade" becomes "barricade" and is accepted below.
            screenName = screenName.ToLower();

            // One long OR chain that tests membership by plain string equality. It stops at the
            // first equal literal, so names near the top cost fewer comparisons. Names are matched
            // whole, with no prefix or pattern matching: "spirit04" is rejected even though
            // "spirit01" to "spirit03" are accepted. An empty string matches none of the literals
            // and yields false.
            if (screenName == "welcome_screen_direct_purchase"
                || screenName == "spirit01"
                || screenName == "spirit02"
                || screenName == "spirit03"
                || screenName == "menu_summonpet"
                || screenName == "menu_crystalraid"
                || screenName == "spirit_den"
                || screenName == "spirit_shrine"
                || screenName == "goblinpanel"
                || screenName == "menu_activityfeed"
                || screenName == "menu_main"
                || screenName == "menu_iap"
                || screenName == "menu_leaderboards"
                || screenName == "menu_tle"
                || screenName == "menu_upgradekeep"
                || screenName == "element_attackpanel"
                || screenName == "menu_deck"
                || screenName == "menu_traintroops"
                || screenName == "menu_cardcrafting"
                || screenName == "menu_rewards"
                || screenName == "menu_changetroops"
                || screenName == "reinforceall"
                || screenName == "salvagepanel"
                || screenName == "menu_upgradehero"
                || screenName == "menu_trainhero"
                || screenName == "menu_challenges"
                || screenName == "menu_achievements"
                || screenName == "menu_replacetroops"
                || screenName == "menu_changetroops"
                || screenName == "menu_rune"
                || screenName == "menu_archers"
                || screenName == "entername"
                || screenName == "extracardspace"
                || screenName == "element_worldmap0"
                || screenName == "element_worldmap1"
                || screenName == "element_worldmap2"
                || screenName == "worldmappvp"
                || screenName == "menu_lootchest"
                || screenName == "menu_leaderboards"
                || screenName == "element_buildingselector"
                || screenName == "menu_tle"
                || screenName == "mode_attack"
                || screenName == "mode_scouting"
                || screenName == "nogems"
                || screenName == "villagersbusy"
                || screenName == "skiptimer"
                || screenName == "push_notification"
                || screenName == "welcome_screen"
                || screenName == "menu_upgradebuilding"
                || screenName == "menu_upgradetroops"
                || screenName == "archer_tower"
                || screenName == "ballista"
                || screenName == "barrack"
                || screenName == "battle_camp"
                || screenName == "cannons"
                || screenName == "cannon_tower"
                || screenName == "card_crafter"
                || screenName == "card_keeper"
                || screenName == "flamethrower"
                || screenName == "gold_storage"
                || screenName == "heroes_altar"
                || screenName == "iron_mine"
                || screenName == "iron_storage"
                || screenName == "mortar"
                || screenName == "outpost"
                || screenName == "sawmill"
                || screenName == "shock_tower"
                || screenName == "stone_mine"
                || screenName == "stone_storage"
                || screenName == "workshop"
                || screenName == "wood_storage"
                || screenName == "farm"
                || screenName == "archer"
                || screenName == "barricade"
                || screenName == "barricades"
                || screenName == "explosive_barrel"
                || screenName == "footman"
                || screenName == "gate"
                || screenName == "wall"
                || screenName == "giantroll"
                || screenName == "gianttroll"
                || screenName == "knight"
                || screenName == "rogue"
                || screenName == "sheep"
                || screenName == "healer"
                || screenName == "spike"
                || screenName == "spike_trap"
                || screenName == "tar_pit"
                || screenName == "warmachine"
                || screenName == "monolith"
                || screenName == "menu_guild"
                || screenName == "menu_lottery"
                || screenName == "gargoyle")
            {
                // Reached only when the name equals one of the listed literals.
                return true;
            }
            else
            {
                // Returned for every name not in the list, including the empty string.
                return false;
            }
        }

        /// <summary>
        /// Decides whether a numeric screen ID belongs to the group of buy screens by comparing it
        /// against IDs fetched fresh from BITrackingManager for a fixed set of keys. It takes an ID
        /// and not a name, so it is meant for the value GetScreenID returns. Screens such as
        /// WORLD_MAP, VANGUARD, IAP_STORE, CHECKLIST, LEADERBOARDS, CHESTOPENING, the chapter maps,
        /// MAINGAMEPLAYSCENE, BUILDING_DAILYREWARD, BUILDING_REINFORCETROOP and CHALLENGEBUBBLE are
        /// absent from the key list, so their IDs yield false. The method is public, and unlike the
        /// two private helpers it reads no scene state.
        /// </summary>
        public bool IsBuyScreen(uint screenID)
        {
            // The negated AND of "not equal" tests is the same as an OR of "equal" tests, so the
            // result is true when screenID equals the ID of any listed key, or when it equals
            // BUILDING_CARDCOLLECTION through the final OR. Evaluation short-circuits. For
            // example, an ID equal to LOTTERY makes the sixth test false, so the AND stops there
            // and the negation returns true after six lookups. An ID matching no key runs every
            // lookup, then the BUILDING_CARDCOLLECTION comparison, and returns false only if that
            // comparison also fails. Each call repeats all these lookups.
            return !(screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "ACTIVITY_FEED")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRITS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRIT_DEN")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SPIRIT_SHRINE")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "MONKEY_MISSION")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "LOTTERY")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BOOSTER_SHOP")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "ENTER_NAME")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_WARSHIP")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "INCREASE_CARD_STORAGE")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "ATTACKBUBBLE")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_ADD_CHANGE_TROOPS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "TIME_LIMITED_EVENT")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "MONETIZATION_SKIPTIMER")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "REINFORCE_ALL_TROOPS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "MONETIZATION_NOTENOUGHRESOURCES")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_RESOURCEOBJECTS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "SCOUTINGMODE")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_CHOOSETROOP")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "SHOP")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_CRAFTCARD")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "HIRE_ARCHERS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_KEEP")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_ARCHERTOWERS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_BALLISTAS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_BARRACK")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_BATTLECAMPS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_CANNONS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_CANNONTOWERS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_CARDCRAFTER")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_CARDKEEPER")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_FLAMETHROWERS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_GOLDSTORAGE")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_HEROALTAR")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_IRONMINE")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_IRONSTORAGE")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_MORTARS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_OUTPOSTS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SAWMILL")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SHOCKTOWERS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_STONEMINE")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_STONESTORAGE")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_WORKSHOP")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_WOODSTORAGE")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_FARMS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_ARCHERS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_BARRICADES")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_EXPLOSIVEBARRELS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_FOOTMEN")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_GATES")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_GIANTTROLLS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_KNIGHTS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_ROGUES")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SHEEPS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_HEALERS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_SPIKES")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_TARPITS")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_WARMACHINES")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_MONOLITH")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_WARSHIP")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_SUMMONHERO")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_SKIPHERO")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_UPGRADE_GARGOYLE")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_SUMMON_SPIRIT")
                 && screenID != BITrackingManager.GetTrackingId("TRACKING_SCREEN", "RAIDS"))
                 || screenID == BITrackingManager.GetTrackingId("TRACKING_SCREEN", "BUILDING_CARDCOLLECTION")
                 ;
        }
    }
}
