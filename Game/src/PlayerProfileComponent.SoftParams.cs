/*
 * Extends the player profile component with joker card purchases, one-shot flags for
 * destroyed-node animations, randomly generated maps, cheat commands, purchase and language
 * settings, and a long set of read-only counters derived from the scene. Each method marked RPC
 * follows the same order: check local preconditions, pass its own name and arguments to Command,
 * CheatCommand or DefenderCommand, and change state only when that call returns true. A false
 * result from either step leaves the profile untouched. The getters build their values on each
 * read from gameplay components (maps, troops, constructor, keep, storages) or from profile
 * collections, falling back to cached or zero values when a component or phase is absent. The
 * plain auto-properties at the end are counters and flags set from outside this code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;

using JsonFx.Json;

namespace Game
{
    partial class PlayerProfileComponent : PropertyTableComponent
    {
        /// <summary>
        /// Maps the current level to an id string by trying sources in a fixed order: campaign maps
        /// by exact path, then challenge maps, then neutral PvE maps, then an active time-limited
        /// event, then the presence of an opponent ("PVP"). The first match wins, and null means
        /// nothing matched.
        /// </summary>
        public string GetCromMissionId()
        {
            SinglePlayerMapsComponent MapAttributes = Scene.GetGameplay().GetComponent<SinglePlayerMapsComponent>();

            // A campaign map returns its configured id as stored, which may itself be null.
            var mapInfo = MapAttributes.Maps.FirstOrDefault(x => x.MapFile == Scene.CurrentLevelPath);
            if (mapInfo != null)
            {
                return mapInfo.CromMissionId;
            }

            var challengeMapInfo = MapAttributes.ChallengeMapsInfo.FirstOrDefault(x => x.MapFile == Scene.CurrentLevelPath);
            if (challengeMapInfo != null)
            {
                // A matched entry whose MapFile is null or empty gives no id here and falls
                // through to the later checks.
                if (challengeMapInfo.MapFile != null && challengeMapInfo.MapFile.Length >0 )
                {
                    string[] tab = challengeMapInfo.MapFile.Split('/');
                    if (tab.Length > 0)
                    {
                        // Takes the last path segment and keeps the text before its first dot, so
                        // a MapFile of "Maps/Challenges/Arena.scene" gives "Challenge_Arena".
                        return "Challenge_" + tab[tab.Length - 1].Split('.')[0];
                    }
                    return null;
                    
                }
            }

            var neutralPVEMapInfo = MapAttributes.NeutralPVEMapsInfo.FirstOrDefault(x => x.MapFile == Scene.CurrentLevelPath);
            if (neutralPVEMapInfo != null)
            {
                if (neutralPVEMapInfo.MapFile != null && neutralPVEMapInfo.MapFile.Length > 0)
                {
                    string[] tab = neutralPVEMapInfo.MapFile.Split('/');
                    if (tab.Length > 0)
                    {
                        // Same derivation as for challenges: "Maps/Neutral/Camp.scene" gives
                        // "NeutralPVE_Camp".
                        return "NeutralPVE_" + tab[tab.Length - 1].Split('.')[0];
                    }
                    return null;
                }
            }

            var attackPhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
            if (attackPhase.IsTLE)
            {
                // Only the event whose EventId equals CurrentTLEId counts, and it must also
                // resolve to an event definition through GetEvent.
                var tle = ActiveTles.FirstOrDefault(x => x.EventId == CurrentTLEId);
                var tleEvt = tle != null ? tle.GetEvent(Scene) : null;
                if (tle != null && tleEvt != null)
                {
                    if (tleEvt.Type == TrialOfChampionsEvent.TemplateType)
                    {
                        // Progression is zero-based and padded to two digits, so progression 0
                        // gives "EVENT_Portal01" and progression 9 gives "EVENT_Portal10". Event
                        // types other than the trial and "DRAGON" fall through to the opponent
                        // check.
                        return "EVENT_Portal" + (tle.Progression + 1).ToString("00");
                    }
                    else if (tleEvt.Type == "DRAGON")
                    {
                        return "EVENT_Boss";
                    }
                }
            }

            // The true argument asks the scene for the opposing player; finding one at all is
            // taken as a PvP battle.
            var opponent = Scene.GetPlayer(true);
            if (opponent != null)
            {
                return "PVP";
            }

            return null;
        }
        #region joker card

        /// <summary>
        /// Client-side entry point: shows a HUD error when the player cannot pay the card's cost,
        /// otherwise runs the purchase RPC, which repeats the checks itself.
        /// </summary>
        public void BuyJokerCardPrompt(string id)
        {
            var cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
            var joker = cardManager.GetJockerCardCost(id);
            if (!currencyManager.HasCurrency(joker, this.GameObject, false))
            {
                // show fail message 
                if (hud != null)
                    hud.ShowErrorMessage("menu.NotEnoughResourceMsg");
            }
            else
            {
                BuyJokerCard(id);
            }
        }

        /// <summary>
        /// Buys one joker card. It requires the card type to be among the valid jokers and the cost
        /// to be affordable, then issues the command, and only after that spends currency, adds the
        /// card and raises onBoughtJokerCard.
        /// </summary>
        [RPC]
        public bool BuyJokerCard(string id)
        {
            var cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
            if (!cardManager.GetValidJokerCards(false).Any(_ => _.CardType == id))
                return false;

            var joker = cardManager.GetJockerCardCost(id);
            if (!currencyManager.HasCurrency(joker, this.GameObject, false))
                return false;

            var attackPhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
            // A defensive card bought during a PvP duel goes through DefenderCommand instead of
            // Command; on the defending client the joker is first removed from the flash deck.
            if (attackPhase.IsPVPDuel && cardManager.GetCardInfos(id).DefensiveCard)
            {
                if (Scene.Synchronization.IsDefendingClient)
                {
                    cardManager.RemoveJokerCardFromFlashDeck();
                }

                if (!this.DefenderCommand("BuyJokerCard", id))
                    return false;
            }
            else
            {
                if (!this.Command("BuyJokerCard", id))
                    return false;
            }

            // Currency is removed only after the command succeeds, so a rejected command costs
            // nothing and adds no card.
            currencyManager.RemoveCurrency(joker, this.GameObject, false);
            cardManager.AddJokerCard(this.GameObject, id);

            if (onBoughtJokerCard != null)
            {
                var info = cardManager.GetCardInfos(id);

                // Purchase details for listeners: the amount paid, the card's tracking id, a fixed
                // amount of 1, the card's upgrade level and its type id.
                this.onBoughtJokerCard(this, new PlayerProfileComponent.JokerCardArgs()
                {
                    Paid = joker,
                    CardTrackingId = info.CardSpellInfos.ItemNameTrackingId,
                    CardAmount = 1,
                    CardLevel = info.CardUpgrade.Level,
                    CardId = id
                });
            }

            return true;
        }

        /// <summary>
        /// Sums the per-type counts, so {A: 2, B: 1} gives 3 jokers used this battle.
        /// </summary>
        public int JokerUsedThisBattle
        {
            get
            {
                return this.JokerCardTypeUsedThisBattle.Sum(x => x.Value);
            }
        }

        /// <summary>
        /// Maps each card type id to how many times it was used in the current battle; it is
        /// excluded from serialization.
        /// </summary>
        [DoNotSerialize]
        public Dictionary<string, int> JokerCardTypeUsedThisBattle { get; private set; }

        /// <summary>
        /// The joker card is offered only when the attack phase and card manager components both
        /// exist, the first-launch tutorial is done, and fewer jokers have been used than the
        /// per-battle limit. With a limit of 2 and 2 already used, it returns false.
        /// </summary>
        public bool CanShowJokerCard()
        {
            var attackPhase = Scene.GetGameplay().GetComponent<AttackPhaseComponent>();
            var cardManager = Scene.GetGameplay().GetComponent<CardManagerComponent>();
            if (attackPhase == null || cardManager == null)
                return false;

            if (!IsFirstLaunchTutorialDone())
                return false;

            if (!(JokerUsedThisBattle < cardManager.MaxNumberOfJokerCardUsePerBattle))
                return false;

            return true;
        }


        

        #endregion

        #region reset profil
        public string ResetProfileReason { get; set; }

        #endregion

        #region destroyed location

        /// <summary>
        /// Clears the one-shot HasJustBeenDestroyed flag of the opponent with this credential once
        /// its destruction animation has played. SingleOrDefault throws if two opponents share the
        /// credential, and an unknown credential or an already cleared flag returns false without
        /// sending a command.
        /// </summary>
        [RPC]
        public bool PvPNodeDestroyedAnimationShown(string credential)
        {
            var opponent = Opponents.SingleOrDefault(x => x.Credential == credential);
            if (opponent == null || !opponent.HasJustBeenDestroyed)
                return false;

            if (!this.Command("PvPNodeDestroyedAnimationShown", credential))
                return false;

            opponent.HasJustBeenDestroyed = false;
            return true;
        }

        /// <summary>
        /// Same one-shot clearing for a neutral PvE node looked up by key in CurrentNeutralPVEs; an
        /// unknown key or an already cleared flag returns false.
        /// </summary>
        [RPC]
        public bool NeutralPvENodeDestroyedAnimationShown(string key)
        {
            if (!CurrentNeutralPVEs.ContainsKey(key) || !CurrentNeutralPVEs[key].HasJustBeenDestroyed)
                return false;

            if (!this.Command("NeutralPvENodeDestroyedAnimationShown", key))
                return false;

            CurrentNeutralPVEs[key].HasJustBeenDestroyed = false;
            return true;
        }
        #endregion

        #region Procedural generation

        /// <summary>
        /// Starts map mapIndex of the first random-map event in progress, in scout or attack phase.
        /// The index is checked against the event's map count, and the chosen parameters are stored
        /// in MapGeneratorParams before the mission loads.
        /// </summary>
        [RPC]
        public bool StartRandomlyGeneratedMap(int mapIndex, bool scouting = false)
        {
            var randomMapGeneratorEvent = Scene.TimeLimitedEvents.GetInProgressEvents<RandomMapGeneratorEvent>().FirstOrDefault();
            if (randomMapGeneratorEvent == null || mapIndex >= randomMapGeneratorEvent.Maps.Count)
            {
                return false;
            }

            if (!this.Command("StartRandomlyGeneratedMap", mapIndex, scouting))
            {
                return false;
            }

            // Store MapGeneratorParams
            MapGeneratorParams = randomMapGeneratorEvent.Maps[mapIndex];

            LoadAttackMission(MapGeneratorParams.LayoutMap,
                              scouting ? PhaseComponent.Phase.Scout : PhaseComponent.Phase.Attack,
                              PhaseComponent.MissionType.RandomlyGeneratedMap,
                              GetAttackCost());

            return true;
        }

        /// <summary>
        /// Parameters edited through the cheat setter below; neither this property nor
        /// MapGeneratorParams is serialized.
        /// </summary>
        [DoNotSerialize]
        public MapGeneratorParams CustomMapGeneratorParams { get; set; }

        /// <summary>
        /// The generator parameters of the map being played, set by both start paths.
        /// </summary>
        [DoNotSerialize]
        public MapGeneratorParams MapGeneratorParams { get; set; }

        /// <summary>
        /// Builds a layout path from CustomMapGeneratorParams.MapIndex, wrapping it into layouts 01
        /// to 16: MapIndex 17 gives 17 % 16 + 1 = 2, formatted "02", which gives
        /// Scenes\PVE\PVE_Layouts\PVE_Layout_02\PVE_Layout_02.scene. The seed is kept as set.
        /// </summary>
        public void CheatStartRandomlyGeneratedMap(bool scouting = false)
        {
            string layout = ((CustomMapGeneratorParams.MapIndex % 16) + 1).ToString("00");
            string fileTolayout = @"Scenes\PVE\PVE_Layouts\PVE_Layout_" + layout + @"\PVE_Layout_" + layout + ".scene";

            CheatStartRandomlyGeneratedMap(fileTolayout, false, CustomMapGeneratorParams, scouting);
        }

        /// <summary>
        /// Serializes the parameter object to a string so the RPC overload below receives only
        /// simple arguments.
        /// </summary>
        public void CheatStartRandomlyGeneratedMap(string layout, bool generateRandomSeed, MapGeneratorParams mapGeneratorParams, bool scouting = false)
        {
            CheatStartRandomlyGeneratedMap(layout, generateRandomSeed, mapGeneratorParams.Serialize(), scouting);
        }

        /// <summary>
        /// Cheat RPC that rebuilds the parameters from their serialized form into a new object and
        /// loads the given layout as a randomly generated map.
        /// </summary>
        [RPC]
        private bool CheatStartRandomlyGeneratedMap(string layout, bool generateRandomSeed, string mapGeneratorParams, bool scouting = false)
        {
            if (!this.CheatCommand("CheatStartRandomlyGeneratedMap", layout, generateRandomSeed, mapGeneratorParams, scouting))
            {
                return false;
            }

            var mapGeneratorParamsObj = new MapGeneratorParams();
            mapGeneratorParamsObj.Deserialize(mapGeneratorParams);

            // Generate Random Seed Value
            if (generateRandomSeed)
                mapGeneratorParamsObj.Seed = Scene.Commander.Random.NextInt();

            MapGeneratorParams = mapGeneratorParamsObj;

            // Load Map
            LoadAttackMission(layout,
                              scouting ? PhaseComponent.Phase.Scout : PhaseComponent.Phase.Attack,
                              PhaseComponent.MissionType.RandomlyGeneratedMap,
                              GetAttackCost());
            return true;
        }

        /// <summary>
        /// Edits one CustomMapGeneratorParams property by name through reflection and reports the
        /// result on the HUD. The name "ResetAll" replaces the whole object with defaults;
        /// otherwise isReset sets the property to 0 and false adds 1 to it, so the named property
        /// has to be an int.
        /// </summary>
        [RPC]
        public bool CheatSetCustomMapGeneratorParamsValue(string parameter, bool isReset)
        {
            if (!this.CheatCommand("CheatSetCustomMapGeneratorParamsValue", parameter, isReset))
            {
                return false;
            }

            var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
            if (parameter == "ResetAll")
            {
                CustomMapGeneratorParams = new MapGeneratorParams();


                if (hud != null)
                    hud.ShowErrorMessage("All Params Resetted");

                return true;
            }

            PropertyInfo prop = typeof(MapGeneratorParams).GetProperty(parameter);

            if (isReset)
                prop.SetValue(CustomMapGeneratorParams, 0, null);
            else
                prop.SetValue(CustomMapGeneratorParams, ((int)prop.GetValue(CustomMapGeneratorParams, null) + 1), null);


            if (hud != null)
            {
                if (parameter == "MapIndex")
                {
                    // MapIndex is shown modulo 16, matching the wrap used when the layout path is
                    // built: a stored 18 shows as 2, which selects layout 03.
                    hud.ShowErrorMessage(String.Format(parameter.PascalToHumanReadableString() + " : {0}", ((int)prop.GetValue(CustomMapGeneratorParams, null)) % 16));
                }
                else
                {
                    hud.ShowErrorMessage(String.Format(parameter.PascalToHumanReadableString() + " : {0}", prop.GetValue(CustomMapGeneratorParams, null)));
                }
            }
            return true;
        }
        #endregion

        #region Unlock System 

        /// <summary>
        /// Cheat that sets JoinedGuild back to 0 once the cheat command succeeds.
        /// </summary>
        [RPC]
        public bool CheatResetJoinedGuild()
        {
            if (!this.CheatCommand("CheatResetJoinedGuild"))
            {
                return false;
            }

            JoinedGuild = 0;
            return true;
        }

        /// <summary>
        /// Cheat that raises XP toward MaxLevel. When XP.Count already meets the XP required for
        /// MaxLevel, nothing changes beyond the command itself.
        /// </summary>
        [RPC]
        public bool CheatReachMaxPlayerLevel()
        {
            if (!this.CheatCommand("CheatReachMaxPlayerLevel"))
            {
                return false;
            }

            int maxXP = GetXPForLevel(MaxLevel);
            int xpLeft = maxXP - XP.Count;

            if (xpLeft > 0)
            {
                GainXp(maxXP);
            }

            return true;
        }

        /// <summary>
        /// Cheat that adds amount to NumMedals. Nothing bounds amount, so a negative value lowers
        /// the count.
        /// </summary>
        [RPC]
        public bool CheatAddMedals(int amount)
        {
            if (!this.CheatCommand("CheatAddMedals", amount))
            {
                return false;
            }

            NumMedals += amount;

            return true;
        }
        #endregion

        #region Purchase Location

        /// <summary>
        /// Where the current purchase was started from, as an unserialized int set through
        /// SetPurchaseLocation.
        /// </summary>
        [DoNotSerialize]
        public int PurchaseLocation { get; set; }

        /// <summary>
        /// Stores the purchase location only once the command succeeds.
        /// </summary>
        [RPC]
        public bool SetPurchaseLocation(int val)
        {
            if (!this.Command("SetPurchaseLocation", val))
            {
                return false;
            }

            PurchaseLocation = val;
            return true;
        }

        /// <summary>
        /// Unserialized int set through SetPurchaseRedirection under the same command-then-assign
        /// rule.
        /// </summary>
        [DoNotSerialize]
        public int PurchaseRedirection { get; set; }

        [RPC]
        public bool SetPurchaseRedirection(int val)
        {
            if (!this.Command("SetPurchaseRedirection", val))
            {
                return false;
            }

            PurchaseRedirection = val;
            return true;
        }

        #endregion

        #region Language

        /// <summary>
        /// Setting the language also seeds tmpLanguage the first time, so TrySetLanguage treats the
        /// stored language as already sent and does not resend it.
        /// </summary>
        public string Language
        {
            get
            {
                return language;
            }
            private set
            {
                language = value;
                // Initialize tmp if not already
                if (string.IsNullOrEmpty(tmpLanguage))
                {
                    tmpLanguage = value;
                }
            }
        }

        /// <summary>
        /// Runs only off the server, and only when the language differs from the last one sent.
        /// tmpLanguage is updated before the RPC, so repeating the same language never sends a
        /// second command, even if the first one was rejected.
        /// </summary>
        private void TrySetLanguage(string language)
        {
            if (!Scene.IsServer() && tmpLanguage != language)
            {
                tmpLanguage = language;
                SetLanguage(language);
            }
        }

        /// <summary>
        /// Command-gated write of Language; the assignment runs only when the command succeeds.
        /// </summary>
        [RPC]
        private bool SetLanguage(string language)
        {
            if (!this.Command("SetLanguage", language))
            {
                return false;
            }

            Language = language;
            return true;
        }

        #endregion

        #region Terrain Usage

        /// <summary>
        /// During a Build mission, reads the level of the first active keep's UpgradeComponent. In
        /// any other mission type, or when no keep is found, it returns LastKnownKeepLevel, which
        /// this getter never updates.
        /// </summary>
        public int KeepLevel
        {
            get
            {
                PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
                if (phase.CurrentMissionType == PhaseComponent.MissionType.Build)
                {
                    var keep = Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault();
                    if (keep != null)
                    {
                        return keep.GameObject.GetComponent<UpgradeComponent>().Level;
                    }
                }

                return LastKnownKeepLevel;
            }
        }

        /// <summary>
        /// Unlike KeepLevel, this tests the current phase rather than the mission type, and it
        /// writes the live boat level into LastKnownGuildBoatLevel, so later reads outside Build
        /// return the last seen level.
        /// </summary>
        public int GuildBoatLevel
        {
            get
            {
                PhaseComponent phase = Scene.GetGlobalComponent<PhaseComponent>();
                if (phase.CurrentPhase == PhaseComponent.Phase.Build)
                {
                    var boat = Scene.EnumerateActiveComponents<GuildBoatComponent>().FirstOrDefault();
                    if (boat != null)
                    {
                        LastKnownGuildBoatLevel =  boat.GetComponent<UpgradeComponent>().Level;
                    }
                }
                return LastKnownGuildBoatLevel;
            }
        }

        /// <summary>
        /// Highest BuildingUpgradeComponent level among active storages of this resource type,
        /// leaving out the main building. Storages at levels 3 and 5 give 5, and no matching
        /// storage gives 0, because Max would throw on an empty sequence.
        /// </summary>
        private int MaxStorageLevel(ResourcesComponent.ResourceType ressourceType)
        {
            IEnumerable<ResourceStorageComponent> keepResourceGains 
                = Scene.EnumerateActiveComponents<ResourceStorageComponent>().Where(x => x.Type == ressourceType).Where(x => !x.GetComponent<BuildingComponent>().IsMainBuilding);

            if (keepResourceGains.Count() > 0)
            {
                return keepResourceGains.Max(storage => storage.GetComponent<BuildingUpgradeComponent>().Level);
            }
            else
            {
                return 0;
            }
        }

        public int MaxGoldStorageLevel
        {
            get
            {
                return MaxStorageLevel(ResourcesComponent.ResourceType.Gold);
            }
        }

        public int MaxWoodStorageLevel
        {
            get
            {
                return MaxStorageLevel(ResourcesComponent.ResourceType.Wood);
            }
        }

        public int MaxStoneStorageLevel
        {
            get
            {
                return MaxStorageLevel(ResourcesComponent.ResourceType.Stone);
            }
        }

        public int MaxIronStorageLevel
        {
            get
            {
                return MaxStorageLevel(ResourcesComponent.ResourceType.Iron);
            }
        }

        #endregion

        #region soft param

        /// <summary>
        /// Campaign stars, recomputed by GetStarsCountForPlayer on every read.
        /// </summary>
        public int NumberOfStarsWonInCampaign
        {
            get
            {
                return GetStarsCountForPlayer();
            }
        }


        /// <summary>
        /// Count of built buildings with this code name, taken from the gameplay
        /// ConstructorComponent. The properties below each pass one fixed code name.
        /// </summary>
        private int NumberOfBuilding(string buildingName)
        {
            return Scene.GetGameplay().GetComponent<ConstructorComponent>().GetBuiltBuildingCount(buildingName);
        }

        public int NumberOfCardCrafter
        {
            get
            {
                return NumberOfBuilding("Building14");
            }
        }

        public int NumberOfBlacksmith
        {
            get
            {
                return NumberOfBuilding("Building16");
            }
        }

        public int NumberOfHeroAltar
        {
            get
            {
                return NumberOfBuilding("Building13");
            }
        }

        public int NumberOfBarrack
        {
            get
            {
                return NumberOfBuilding("Building12");
            }
        }

        public int NumberOfGoldStorage
        {
            get
            {
                return NumberOfBuilding("Building08");
            }
        }


        /// <summary>
        /// Level of the named unit, searching soldier infos first and then hero infos. It returns 0
        /// when gameplay, the troops component or the name is missing.
        /// </summary>
        private int MaxLevelOfUnit(string unitName)
        {
            var gameplay = Scene.GetGameplay();
            if (gameplay != null)
            {
                var unitInfo = gameplay.GetComponent<TroopsTypeComponent>();
                if (unitInfo != null)
                {
                    var unit = unitInfo.SoldierInfos.FirstOrDefault(x => x.UnitCodeName == unitName);
                    if (unit != null)
                    {
                        return unit.Level;
                    }
                    var hero = unitInfo.HeroInfos.FirstOrDefault(x => x.UnitCodeName == unitName);
                    if (hero != null)
                        return hero.Level;
                }

            }
            return 0;
        }

        public int MaxFootmanLevel
        {
            get
            {
                return MaxLevelOfUnit("Unit01_Footman");
            }
        }

        /// <summary>
        /// Highest level among all heroes, or 0 when there are none; the Count check keeps Max from
        /// throwing on an empty list.
        /// </summary>
        public int MaxHeroLevel
        {
            get
            {
                var gameplay = Scene.GetGameplay();
                if (gameplay != null)
                {
                    var unitInfo = gameplay.GetComponent<TroopsTypeComponent>();
                    if (unitInfo != null && unitInfo.HeroInfos.Count() > 0)
                    {
                        return unitInfo.HeroInfos.Max(x => x.Level);
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Same rule as MaxHeroLevel, applied to attack pets.
        /// </summary>
        public int MaxPetLevel
        {
            get
            {
                var gameplay = Scene.GetGameplay();
                if (gameplay != null)
                {
                    var unitInfo = gameplay.GetComponent<TroopsTypeComponent>();
                    if (unitInfo != null && unitInfo.AttackPetInfos.Count() > 0)
                    {
                        return unitInfo.AttackPetInfos.Max(x => x.Level);
                    }
                }
                return 0;
            }
        }


        /// <summary>
        /// Counts campaign progression entries marked Won.
        /// </summary>
        public int NumberOfPvEBattlesWon
        {
            get
            {
                return SinglePlayerProgression.Values.Count(x => x.Won);
            }
        }

        /// <summary>
        /// A chapter is complete only when it has at least one map and every one of its maps has a
        /// won progression entry. A chapter with no maps counts as not complete.
        /// </summary>
        public bool IsChapterCompleted(int chapterNumber)
        {
            var chapterMaps = singlePlayerMaps.GetAllMapsByChapter(chapterNumber);
            int mapCount = chapterMaps.Count();
            if (mapCount != 0)
            {
                int wins = chapterMaps.Count(x => SinglePlayerProgression.ContainsKey(x.MapFile) && SinglePlayerProgression[x.MapFile].Won);
                return wins == mapCount;
            }
            return false;
        }

        /// <summary>
        /// Number of leading chapters completed in a row starting from chapter 1, since loop index
        /// i checks chapter i + 1. With chapters 1 and 2 complete and 3 not, it returns 2; with all
        /// complete it returns the chapter count; a later chapter completed after a gap is not
        /// counted.
        /// </summary>
        public int LastChapterPlayed
        {
            get
            {
                int i = 0;

                for (; i < singlePlayerMaps.Chapters.Count; ++i)
                {
                    if (!IsChapterCompleted(i + 1))
                    {
                        break;
                    }
                }

                return i;
            }
        }

        /// <summary>
        /// Heroes whose Locked flag is false; 0 when gameplay or the troops component is missing.
        /// </summary>
        public int UnlockedHeroCount
        {
            get
            {
                var gameplay = Scene.GetGameplay();
                if (gameplay != null)
                {
                    var unitInfo = gameplay.GetComponent<TroopsTypeComponent>();
                    if (unitInfo != null)
                    {
                        return unitInfo.HeroInfos.Count(x => !x.Locked);
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// The chapter flags report completion as 1 or 0 rather than bool, like the other numeric
        /// values in this region.
        /// </summary>
        public int CampaignChapter1Completed
        {
            get
            {
                if (IsChapterCompleted(1))
                {
                    return 1;
                }
                return 0;
            }
        }

        public int CampaignChapter2Completed
        {
            get
            {
                if (IsChapterCompleted(2))
                {
                    return 1;
                }
                return 0;
            }
        }

        public int CampaignChapter3Completed
        {
            get
            {
                if (IsChapterCompleted(3))
                {
                    return 1;
                }
                return 0;
            }
        }
        

        /// <summary>
        /// TotalLootedResources is indexed 0 to 3 as gold, wood, stone and iron.
        /// </summary>
        public int TotalGoldLooted
        {
            get { return this.TotalLootedResources[0]; }
        }

        public int TotalWoodLooted
        {
            get { return this.TotalLootedResources[1]; }
        }

        public int TotalStoneLooted
        {
            get { return this.TotalLootedResources[2]; }
        }

        public int TotalIronLooted
        {
            get { return this.TotalLootedResources[3]; }
        }

        /// <summary>
        /// Plain stored counters and flags for battles, defenses, social actions, tavern use and
        /// hero victories. Nothing in this code writes them except through their public setters.
        /// </summary>
        public int NumPvPMatches { get; set; }
        public int NumFriendlyBattles { get; set; }
        public int NumberOfPvPBattlesWon { get; set; }
        public int NumberOfPvPBattlesLost { get; set; }
        public int PvPBattleStreak { get; set; }
        public int NumberOfPvPBattlesWonWithoutLosingTroops { get; set; }
        public int NumberOf3StarsPvPBattles { get; set; }
        public int NumberOfSuccessfulDefenses { get; set; }
        public int NumberOfFailedDefenses { get; set; }
        public int NumberOfClearedObstacles { get; set; }
        public bool LastBattleWasPVP { get; set; }
        public bool LastBattleWasVictory { get; set; }

        public int ConnectedToFacebook { get; set; }
        public int ConnectedToGameCenter { get; set; }
        public int SendChatMessage { get; set; }
        public int JoinedGuild { get; set; }

        public int TavernTotalOpenedChests { get; set; }
   
        public int TavernTotalRefresh { get; set; }

        public int NumberOfCollectedGoblins { get; set; }

        public int HeroTemplarKnightTerenNumberOfVictory { get; set; }
        public int HeroSorceressQueenNorNumberOfVictory { get; set; }
        public int HeroBarbarianChiefSigvardNumberOfVictory { get; set; }
        #endregion

    }

}
