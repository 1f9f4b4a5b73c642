/*
 * Builds the pre-battle army preview for the menu and raises onArmyPreview with tracking details
 * about the hero, troops, donated troop, pet, card deck and opponent. Also handles the camera
 * moves toward the camps, hero altar and guild boat, and tracks the food and brick counters used
 * to respawn troops and revive buildings. Each counter has a real value (numRespawns, numBricks)
 * and a HUD value (hudRespawns, hudBricks) that are adjusted separately and shown through the same
 * HUD event. In duels it steps through deploy and bet readiness using shared flags and
 * CurrentBattlePhase, and it reports the phase change only once both sides have reported in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Game
{
    internal
    partial class AttackPhaseComponent: Component
    {
        /// <summary>
        /// This builds the army preview dictionary for the menu and raises OnArmyPreview with tracking
        /// details. In Build missions it reads the live training grounds, and otherwise it reads
        /// the ArmyManagerComponent snapshot.
        /// </summary>
        private Dictionary<string, object> NativeGetArmyPreview(int viewType, Dictionary<string, object> args) {
            // Keys that can be filled are hero, troops, troopsSlots, canRequestTroops,
            // donatedTroop, canHavePet, petTroop, deck and deckSlots. The hero, donatedTroop and
            // petTroop keys are left out entirely when their condition fails, so readers of the
            // dictionary must treat them as optional.
            var returnValue = new Dictionary<string, object>();

            // The same player object feeds the guild perk, slot and pet lookups in both branches,
            // and it is also used for the card deck and tracking sections below.
            GameObject player = Scene.GetPlayer();

            // Tracking fields gathered here are sent only when onArmyPreview has subscribers.
            // Fields that no branch sets keep their defaults.
            var viewArgs = new OnArmyPreviewArgs();

            // TROOPS
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build) //n77282
            {
                //Set the rest of the troops
                TrainingGroundComponent[] trainingGrounds = Scene.EnumerateActiveComponents<TrainingGroundComponent>().ToArray();
                // Each special ground is recognised by the component attached to it: a hero
                // podium, a guild boat or a pet den. FirstOrDefault takes the first match and
                // gives null when there is none.
                TrainingGroundComponent heroTrainingGround = trainingGrounds.FirstOrDefault(x => x.GetComponent<HeroPodiumComponent>() != null);
                TrainingGroundComponent donatedTrainingGround = trainingGrounds.FirstOrDefault(x => x.GetComponent<GuildBoatComponent>() != null);
                TrainingGroundComponent petTrainingGround = trainingGrounds.FirstOrDefault(x => x.GetComponent<AttackPetDenComponent>() != null);

                // The hero counts as present only once its podium has built at least one troop.
                // The hero entry is still produced when none is built, but heroExists is false.
                bool setHero = heroTrainingGround != null && heroTrainingGround.NumberTroopsBuilt > 0;

                //Set the hero troop
                TroopsTypeComponent.TroopInfos heroTroopInfos = heroTrainingGround != null ? troopsType.GetTroopInfos(heroTrainingGround.CurrentSoldierType) : null;
                if (heroTroopInfos != null)
                {
                    // Copies the tracking id of the equipped skin onto the object returned by
                    // GetTroopInfos. If several skins match, the last one wins. If none match,
                    // TrackingName keeps whatever value it already had.
                    foreach ( SoldierComponent.Skin skin in heroTroopInfos.Skins)
                    {
                        if (skin.SkinID == heroTrainingGround.CurrentSoldierSkin)
                        {
                            heroTroopInfos.TrackingName = skin.ItemNameTrackingId;
                        }
                    }
                    // Portrait, sounds and effects are all resolved for the currently equipped
                    // skin. The level text is built from the localization key with the troop
                    // level.
                    returnValue["hero"] = new
                    {
                        heroExists = setHero,
                        troopPortrait = heroTroopInfos.GetPortraitForSkin(heroTrainingGround.CurrentSoldierSkin),
                        troopNameStr = heroTroopInfos.NameLabel,
                        troopLevelStr = LocalizationManager.FormatString("menu.ArmyPreviewHeroLevelLabel", heroTroopInfos.Level),
                        menuSelectSFX = heroTroopInfos.GetMenuSelectSFXForSkin(heroTrainingGround.CurrentSoldierSkin),
                        menuLoopSFX = heroTroopInfos.GetMenuLoopSFXForSkin(heroTrainingGround.CurrentSoldierSkin),
                        menuForegroundVFX = heroTroopInfos.GetMenuForegroundVFXForSkin(heroTrainingGround.CurrentSoldierSkin),
                        menuBackgroundVFX = heroTroopInfos.GetMenuBackgroundVFXForSkin(heroTrainingGround.CurrentSoldierSkin)
                    };
                }

                List<object> trainedTroops = new List<object>();
                // troopTrainingGrounds decides both the slot count and the empty-slot count. For
                // example, with four grounds of which one is empty, "troops" gets three entries,
                // "troopsSlots" is 4 and EmptyTroopSlots is 1.
                TrainingGroundComponent[] troopTrainingGrounds = TrainingGroundComponent.GetTroopTrainingGrounds(trainingGrounds).ToArray();
                foreach (TrainingGroundComponent trainingGround in troopTrainingGrounds.Where(x => !x.Empty))
                {
                    TroopsTypeComponent.TroopInfos troopInfos = troopsType.GetTroopInfos(trainingGround.CurrentSoldierType);
                    trainedTroops.Add(new
                    {
                        troopPortrait = troopInfos.GetIconForSkin(trainingGround.CurrentSoldierSkin),
                        troopCount = trainingGround.NumberTroopsBuilt
                    });
                }
                returnValue["troops"] = trainedTroops;
                returnValue["troopsSlots"] = troopTrainingGrounds.Length;

                // Guild troops
                returnValue["canRequestTroops"] = player.GetComponent<ClanComponent>().HasPerk(ClanComponent.GuildPerk.PerkDonateTroops);

                // The donated troop is reported only when a guild boat ground exists and holds
                // troops.
                if (donatedTrainingGround != null && !donatedTrainingGround.Empty) {
                    TroopsTypeComponent.TroopInfos troopInfos = troopsType.GetTroopInfos(donatedTrainingGround.CurrentSoldierType);
                    returnValue["donatedTroop"] = new
                    {
                        troopPortrait = troopInfos.GetIconForSkin(donatedTrainingGround.CurrentSoldierSkin),
                        troopCount = donatedTrainingGround.NumberTroopsBuilt
                    };
                }  
                
                // Pet
                returnValue["canHavePet"] = petTrainingGround != null && petTrainingGround.GetComponent<AttackPetDenComponent>().Available;
                // canHavePet reflects den availability even when the den is empty. petTroop
                // additionally requires the den to hold a troop.
                if (petTrainingGround != null && petTrainingGround.GetComponent<AttackPetDenComponent>().Available && !petTrainingGround.Empty)
                {
                    TroopsTypeComponent.TroopInfos troopInfos = troopsType.GetTroopInfos(petTrainingGround.CurrentSoldierType);
                    returnValue["petTroop"] = new
                    {
                        troopPortrait = troopInfos.GetIconForSkin(petTrainingGround.CurrentSoldierSkin),
                        troopCount = petTrainingGround.NumberTroopsBuilt
                    };
                }

                // HeroId is the empty string unless a hero ground exists and has built a hero.
                viewArgs.HeroId = (heroTroopInfos != null && setHero) ? heroTroopInfos.TrackingName : "";
                viewArgs.EmptyTroopSlots = troopTrainingGrounds.Count(x => x.Empty);
            }
            else // Battle
            {
                // In battle, the ArmyManagerComponent snapshot replaces the live grounds, and the
                // code below expects one to be active.
                ArmyManagerComponent armyManager = Scene.EnumerateActiveComponents<ArmyManagerComponent>().FirstOrDefault();

                // Same rule as in Build mode: the hero exists only when the podium snapshot holds
                // at least one troop.
                bool setHero = armyManager.HeroPodium != null && armyManager.HeroPodium.NumberOfTroops > 0;

                //Set the hero troop
                TroopsTypeComponent.TroopInfos heroTroopInfos = armyManager.HeroPodium != null ? troopsType.GetTroopInfos(armyManager.HeroPodium.TroopType) : null;
                if (heroTroopInfos != null)
                {
                    foreach (SoldierComponent.Skin skin in heroTroopInfos.Skins)
                    {
                        if (skin.SkinID == armyManager.HeroPodium.TroopSkin)
                        {
                            heroTroopInfos.TrackingName = skin.ItemNameTrackingId;
                        }
                    }
                    returnValue["hero"] = new
                    {
                        heroExists = setHero,
                        troopPortrait = heroTroopInfos.GetPortraitForSkin(armyManager.HeroPodium.TroopSkin),
                        troopNameStr = heroTroopInfos.NameLabel,
                        troopLevelStr = LocalizationManager.FormatString("menu.ArmyPreviewHeroLevelLabel", heroTroopInfos.Level),
                        menuSelectSFX = heroTroopInfos.GetMenuSelectSFXForSkin(armyManager.HeroPodium.TroopSkin),
                        menuLoopSFX = heroTroopInfos.GetMenuLoopSFXForSkin(armyManager.HeroPodium.TroopSkin),
                        menuForegroundVFX = heroTroopInfos.GetMenuForegroundVFXForSkin(armyManager.HeroPodium.TroopSkin),
                        menuBackgroundVFX = heroTroopInfos.GetMenuBackgroundVFXForSkin(armyManager.HeroPodium.TroopSkin)
                    };
                }

                List<object> trainedTroops = new List<object>();
                // Regular troops are the non-donated snapshot entries that still hold troops. The
                // donated entry is read separately below.
                TrainingGroundInstanceData[] troopTrainingGrounds = armyManager.TrainingGrounds.Where(x => x.NumberOfTroops > 0 && !x.Donated).ToArray();
                foreach (TrainingGroundInstanceData trainingGround in troopTrainingGrounds)
                {
                    TroopsTypeComponent.TroopInfos troopInfos = troopsType.GetTroopInfos(trainingGround.TroopType);
                    trainedTroops.Add(new
                    {
                        troopPortrait = troopInfos.GetIconForSkin(trainingGround.TroopSkin),
                        troopCount = trainingGround.NumberOfTroops
                    });
                }
                returnValue["troops"] = trainedTroops;
                // Slot count comes from the profile's last known number of training grounds, not
                // from the snapshot, because emptied grounds are filtered out above.
                returnValue["troopsSlots"] = player.GetComponent<PlayerProfileComponent>().LastNumberOfTrainingGrounds;

                // Guild troops
                returnValue["canRequestTroops"] = player.GetComponent<ClanComponent>().HasPerk(ClanComponent.GuildPerk.PerkDonateTroops);

                // Only the first donated entry is shown, and only if it still has troops.
                var donatedTroop = armyManager.TrainingGrounds.FirstOrDefault(x => x.Donated);
                if (donatedTroop != null && donatedTroop.NumberOfTroops > 0)
                {
                    TroopsTypeComponent.TroopInfos troopInfos = troopsType.GetTroopInfos(donatedTroop.TroopType);
                    returnValue["donatedTroop"] = new
                    {
                        troopPortrait = troopInfos.GetIconForSkin(donatedTroop.TroopSkin),
                        troopCount = donatedTroop.NumberOfTroops
                    };
                }

                // Pet
                returnValue["canHavePet"] = player.GetComponent<PlayerProfileComponent>().LastKnownCanHavePets;
                // Unlike the Build branch, the pet entry is added whenever the den snapshot exists
                // and its troop type resolves, even with zero troops.
                if (armyManager.PetDen != null)
                {
                    TroopsTypeComponent.TroopInfos troopInfos = troopsType.GetTroopInfos(armyManager.PetDen.TroopType);
                    if(troopInfos != null)
                    {
                        returnValue["petTroop"] = new
                        {
                            troopPortrait = troopInfos.GetIconForSkin(armyManager.PetDen.TroopSkin),
                            troopCount = armyManager.PetDen.NumberOfTroops
                        };
                    }
                }

                viewArgs.HeroId = (heroTroopInfos != null && setHero) ? heroTroopInfos.TrackingName : "";
                // Example: LastNumberOfTrainingGrounds 5 with three filled non-donated entries
                // gives 2 empty slots.
                viewArgs.EmptyTroopSlots = player.GetComponent<PlayerProfileComponent>().LastNumberOfTrainingGrounds - troopTrainingGrounds.Length;
            }


            //Setting Cards
            CardDeckComponent cardDeck = player != null ? player.GetComponent<CardDeckComponent>() : null;
            List<object> deck = new List<object>();

            if (cardDeck != null)
            {
                foreach (CardDeckComponent.Card card in cardDeck.CardDeck)
                {
                    CardManagerComponent.CardInfos cardInfo = cardManager.GetCardInfos(card.CardType);
                    // Card infos are refreshed for the deck's card level before anything is read,
                    // so the name and description match that level.
                    cardInfo.UpdateInfosForLevel(Scene, cardDeck.GetCardLevel());

                    // The uses-left text is appended only when the card has more than one use.
                    deck.Add(new
                    {
                        cardType = card.CardType,
                        cardName = cardInfo.CardSpellInfos.CardNameStr,
                        cardDescription = cardInfo.NumUses > 1 ? cardInfo.CardSpellInfos.GetDescription() + LocalizationManager.FormatString("menu.Card_UsesLeft", ' ', cardInfo.NumUses) : cardInfo.CardSpellInfos.GetDescription(),
                        cardImage = cardInfo.CardSpellInfos.CardImage,
                        cardIcon = cardInfo.CardSpellInfos.CardIcon,
                        cardCategory = (int)cardInfo.CardSpellInfos.CardCategory,
                        cardRarity = (int)cardInfo.CardSpellInfos.CardRarity
                    });
                }
            }

            returnValue ["deck"] = deck;
            returnValue["deckSlots"] = cardDeck != null ? cardDeck.MaximumCardsInDeck : 0;

            // Opponent and mode details are worked out only when someone listens. args must
            // contain a "type" key because the dictionary indexer is used directly.
            if (onArmyPreview != null) {
                // Any "isRevenge" key marks a revenge, whatever its value, while "isScout" must
                // hold a boxed bool.
                viewArgs.IsRevenge = args.ContainsKey("isRevenge");

                viewArgs.IsScout = args.ContainsKey("isScout") ? (bool)args["isScout"] : false;
                string type = args["type"] as string;
                if (type == "pve") {
                    viewArgs.GameMode = GameTrackingManagerComponent.GameMode.PVE;

                    //Need this for opponent player level and keep level.
                    int mapId = (int)(float)(args["mapId"]);
                    int chapterId = (int)(float)(args["chapterId"]);
                    SinglePlayerMapsComponent singlePlayerMapsComponent = GetComponent<SinglePlayerMapsComponent>();
                    if (singlePlayerMapsComponent != null)
                    {
                        // Maps are fetched for mapId + 1 and indexed by chapterId. For example,
                        // mapId 0 and chapterId 2 reads the third map returned for 1. When
                        // chapterId is out of range, the scene and opponent fields stay unset.
                        List<SinglePlayerMapsComponent.MapInfo> maps = singlePlayerMapsComponent.GetAllMapsByChapter(mapId+1).ToList();
                        if (maps.Count > chapterId)
                        {
                            SinglePlayerMapsComponent.MapInfo selectedMap = maps[chapterId];
                            viewArgs.ScenePlayed = selectedMap.MapFile;
                            int defenderLevel = 0;
                            // A defender level that cannot be parsed leaves the opponent level at
                            // 0.
                            Int32.TryParse(selectedMap.DefenderLevel, out defenderLevel);
                            viewArgs.OpponentPlayerLevel = defenderLevel;
                            viewArgs.OpponentMedalCount = 0;
                            viewArgs.OpponentKeepLevel = 0;
                        }
                    }
                }
                else if (type == "pvp") {
                    viewArgs.GameMode = GameTrackingManagerComponent.GameMode.PVP;

                    // Revenges are stored in the logged in player's 
                    // activity feed so we can find it out.
                    if (viewArgs.IsRevenge && args.ContainsKey("activityId")) {
                        // Convert.ToInt32 with the invariant culture accepts boxed numbers or
                        // numeric strings. For example, 3.0 becomes 3.
                        int activityId = Convert.ToInt32(args["activityId"], System.Globalization.CultureInfo.InvariantCulture);
                        if (player != null) {
                            PlayerProfileComponent playerProfile = player.GetComponent<PlayerProfileComponent>();
                            if (playerProfile != null) {
                                // The index is checked against the feed size. The opponent is the
                                // attacker recorded in that activity, and the scene is the
                                // player's own build scene.
                                if (activityId >= 0 && activityId < playerProfile.ActivityFeed.Count) {
                                    viewArgs.ScenePlayed = playerProfile.BuildScene;
                                    viewArgs.OpponentKeepLevel = playerProfile.ActivityFeed[activityId].AttackerKeepLevel;
                                    viewArgs.OpponentMedalCount = playerProfile.ActivityFeed[activityId].AttackerMedals;
                                    // The level is derived from the attacker's XP and floored to a
                                    // whole level.
                                    viewArgs.OpponentPlayerLevel = GameMath.FloorInt(playerProfile.GetLevelForXP(playerProfile.ActivityFeed[activityId].AttackerXP));
                                }
                            }
                        }
                    }
                    else if (args.ContainsKey("playerId")) {
                        // If we're attacking a player then we
                        // need to look in our list of opponents for their build scene etc...
                        PlayerProfileComponent pp = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>();
                        if (pp != null) {
                            // The opponent is matched by comparing Credential with the "playerId"
                            // string. With no match, the scene and opponent fields stay unset.
                            PlayerProfileComponent.Opponent op = pp.Opponents.FirstOrDefault(x => x.Credential == (args["playerId"] as string));
                            if (op != null) {
                                viewArgs.ScenePlayed = pp.BuildScene;
                                viewArgs.OpponentKeepLevel = op.KeepLevel;
                                viewArgs.OpponentMedalCount = op.Medals;
                                viewArgs.OpponentPlayerLevel = op.PlayerLevel;
                            }
                        }
                    }
                }
                else if (type == "neutralpve") {
                    viewArgs.GameMode = GameTrackingManagerComponent.GameMode.PVE;

                    // For neutral PVE, "playerId" is both the key into CurrentNeutralPVEs and the
                    // scene name that gets recorded.
                    string playerId = args["playerId"] as string;
                    PlayerProfileComponent pp = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>();
                    if (pp != null && !string.IsNullOrEmpty(playerId) && pp.CurrentNeutralPVEs.ContainsKey(playerId)) {
                        viewArgs.ScenePlayed = playerId;
                        viewArgs.OpponentKeepLevel = pp.CurrentNeutralPVEs[playerId].KeepLevel;
                        viewArgs.OpponentMedalCount = 0;
                        viewArgs.OpponentPlayerLevel = 0;
                    }
                }
                else if (type == "randomly_generated_map")
                {
                    viewArgs.GameMode = GameTrackingManagerComponent.GameMode.RandomlyGeneratedMap;

                    // For generated maps, the scene name travels in the "playerId" key.
                    string sceneName = args["playerId"] as string;

                    if (!string.IsNullOrEmpty(sceneName))
                    {
                        viewArgs.ScenePlayed = sceneName;
                        viewArgs.OpponentKeepLevel = 0;
                        viewArgs.OpponentMedalCount = 0;
                        viewArgs.OpponentPlayerLevel = 0;
                    }
                }
                else if (type == "tle") {
                    // Plain TLE records only the game mode, with no scene or opponent data.
                    viewArgs.GameMode = GameTrackingManagerComponent.GameMode.TLE;                                       
                } 
                else if (type == "guildtle") {
                    viewArgs.GameMode = GameTrackingManagerComponent.GameMode.TLE;

                    PlayerProfileComponent pp = PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>();
                    if (pp != null)
                    {
                        PlayerProfileComponent.ActiveTleStatus currentTleStatus = null;

                        // Without a "tleId" key, or when GetTLE returns null, only the mode is
                        // recorded.
                        if ( args.ContainsKey("tleId"))
                        {
                            currentTleStatus = pp.GetTLE(args["tleId"] as string);
                        }
                        
                        if (currentTleStatus != null)
                        {
                            // The next map of the active TLE becomes the scene played. When it is
                            // null, the fields stay unset.
                            var mapToPlay = currentTleStatus.GetNextMap(Scene);

                            if(mapToPlay != null)
                            {
                                viewArgs.ScenePlayed = mapToPlay;
                                viewArgs.OpponentKeepLevel = 0;
                                viewArgs.OpponentMedalCount = 0;
                                viewArgs.OpponentPlayerLevel = 0;
                            }
                        }
                    }
                }
                else if (type == "raid")
                {
                    viewArgs.GameMode = GameTrackingManagerComponent.GameMode.GuildRaid;
                    // The raid scene comes straight from the "scene" key.
                    viewArgs.ScenePlayed = args["scene"] as string;
                }

                // Raised once per preview, with this component as the sender.
                onArmyPreview(this, viewArgs);
            }

            return returnValue;
        }

        /// <summary>
        /// Returns true when already in a Build mission, where the camera pans in place. Otherwise
        /// it returns false after arranging for build mode to open looking at the camps.
        /// </summary>
        private bool NativeMoveToCamps() {
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build) {
                if (Scene.MainCamera != null) {
                    var cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();

                    var cameraInterpolation = Scene.MainCamera.GetComponent<CameraInterpolationComponent>();
                    // The zoom sits a third of the way from the minimum to the maximum FOV. For
                    // example, a range of 30 to 60 gives 40.
                    cameraInterpolation.LookAt(MoveToCampsDuration, BattleCampsPosition, cameraControls.FovMinMax.X + (cameraControls.FovMinMax.Y - cameraControls.FovMinMax.X) / 3.0f);
                }
                return true;
            }
            else {
                // Outside Build missions, nothing happens when there is no player profile. The
                // camera look-at is registered as an override for the next transition before build
                // mode is entered.
                var playerProfile = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                if (playerProfile != null) {
                    var redirection = Scene.GetGlobalComponent<RedirectionComponent>();
                    if(redirection != null) {
                        // Uses the same one-third FOV point as the Build branch, so both paths end
                        // on the same framing.
                        var cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();

                        redirection.SetNextTransitionLookAtOverride(MoveToCampsDuration, BattleCampsPosition, cameraControls.FovMinMax.X + (cameraControls.FovMinMax.Y - cameraControls.FovMinMax.X) / 3.0f);
                    }
                    playerProfile.NativeEnterBuildMode();
                }
                return false;
            }
        }

        /// <summary>
        /// Same flow as NativeMoveToCamps, aimed at HeroAltarPosition and reusing
        /// MoveToCampsDuration.
        /// </summary>
        private bool NativeMoveToHeroAltar() {
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build) {
                if (Scene.MainCamera != null) {
                    var cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();
                    var cameraInterpolation = Scene.MainCamera.GetComponent<CameraInterpolationComponent>();
                    cameraInterpolation.LookAt(MoveToCampsDuration, HeroAltarPosition, cameraControls.FovMinMax.X + (cameraControls.FovMinMax.Y - cameraControls.FovMinMax.X) / 3.0f);
                }
                return true;
            }
            else {
                var playerProfile = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                if (playerProfile != null) {
                    var redirection = Scene.GetGlobalComponent<RedirectionComponent>();
                    if(redirection != null) {
                        var cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();

                        redirection.SetNextTransitionLookAtOverride(MoveToCampsDuration, HeroAltarPosition, cameraControls.FovMinMax.X + (cameraControls.FovMinMax.Y - cameraControls.FovMinMax.X) / 3.0f);
                    }
                    playerProfile.NativeEnterBuildMode();
                }
                return false;
            }
        }

        /// <summary>
        /// Opens the deck menu through the CardManagerComponent on this object, passing false to
        /// ShowDeckMenu.
        /// </summary>
        private void NativeMoveToBattleDeck() {
            CardManagerComponent cardManager = GetComponent<CardManagerComponent>();
            cardManager.ShowDeckMenu(false);
        }

        /// <summary>
        /// Same flow as NativeMoveToCamps, aimed at GuildBoatPosition: true means the camera panned
        /// in place, and false means build mode was entered with a look-at override.
        /// </summary>
        private bool NativeShowGuildPanel()
        {
            if (Scene.GetGlobalComponent<PhaseComponent>().CurrentMissionType == PhaseComponent.MissionType.Build)
            {
                if (Scene.MainCamera != null)
                {
                    var cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();

                    var cameraInterpolation = Scene.MainCamera.GetComponent<CameraInterpolationComponent>();
                    cameraInterpolation.LookAt(MoveToCampsDuration, GuildBoatPosition, cameraControls.FovMinMax.X + (cameraControls.FovMinMax.Y - cameraControls.FovMinMax.X) / 3.0f);
                }
                return true;
            }
            else
            {
                var playerProfile = Scene.GetPlayer() != null ? Scene.GetPlayer().GetComponent<PlayerProfileComponent>() : null;
                if (playerProfile != null)
                {
                    var redirection = Scene.GetGlobalComponent<RedirectionComponent>();
                    if (redirection != null)
                    {
                        var cameraControls = Scene.MainCamera.GetComponent<CameraControlsComponent>();

                        redirection.SetNextTransitionLookAtOverride(MoveToCampsDuration, GuildBoatPosition, cameraControls.FovMinMax.X + (cameraControls.FovMinMax.Y - cameraControls.FovMinMax.X) / 3.0f);
                    }
                    playerProfile.NativeEnterBuildMode();
                }
                return false;
            }
        }

        /// <summary>
        /// Food is counted only when FoodEnabled. The real count and the tracking total always
        /// grow. With setAsMaximum, the cap and the HUD value are seeded from the new count.
        /// Otherwise only feedback particles play and hudRespawns is left unchanged.
        /// </summary>
        public void AddRespawns(int respawns, bool setAsMaximum = false, Vector3 position = new Vector3()) {
            if (FoodEnabled) {
                numRespawns += respawns;
                trackingFoodEarned += respawns;

                if (setAsMaximum) {
                    hudRespawns = maxRespawns = numRespawns;
                    UpdateRespawnHud();
                }
                else if (!Scene.Headless && hud != null && (!IsPVPDuel || Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Attacking)) {
                    hud.SpawnParticles(new HUDComponent.SpawnInfo() { ParticleTemplate = RespawnPointFeedbackTemplate, Amount = respawns, Position = position, SpawnInterval = resources.CollectAnimSpawnInterval });
                    if (!String.IsNullOrEmpty(RespawnPointFeedbackSfx)) VoxManager.PlaySound(RespawnPointFeedbackSfx);
                }
            }
        }

        /// <summary>
        /// The parameter numRespawns shadows the field, so only the HUD counter changes here.
        /// </summary>
        public void AddHudRespawn(int numRespawns) {
            if (FoodEnabled) {
                hudRespawns += numRespawns;
                UpdateRespawnHud();
            }
        }

        private void UpdateRespawnHud() {
            // The displayed count is clamped at 0, because the HUD counter can drop below zero
            // after UseRespawn.
            if (hud != null && (!IsPVPDuel || Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Attacking)) hud.DispatchEvent("UPDATE_RESPAWN_DISPLAY", new { respawnEnabled = FoodEnabled, respawns = GameMath.Max(hudRespawns, 0) });
        }

        /// <summary>
        /// No check is made here, so callers are expected to ask CanRespawn first. The full cost is
        /// taken from both counters even when CanRespawn allowed it at a discount. For example, 3
        /// food minus a cost of 4 leaves -1.
        /// </summary>
        public void UseRespawn(int respawnCost, Vector3 position, int numTroops) {
            if (FoodEnabled) {
                numRespawns -= respawnCost;
                hudRespawns -= respawnCost;
                UpdateRespawnHud();
                trackingFoodUsed += respawnCost;
                trackingTroopsRespawned += numTroops;

                if (!Scene.Headless && hud != null && (!IsPVPDuel || Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Attacking)) {
                    hud.SpawnParticles(new HUDComponent.SpawnInfo() { ParticleTemplate = RespawnTroopFeedbackTemplate, Amount = respawnCost, Position = position, SpawnInterval = 0.0f });
                }
            }
        }

        /// <summary>
        /// Values below 0 switch the cost discount in CanRespawn off.
        /// </summary>
        public float RespawnCostTolerance
        {
            get { return respawnCostTolerance; }
            set { respawnCostTolerance = value; }
        }

        /// <summary>
        /// The full-cost test applies everywhere. Only the server, outside PVP duels, retries a
        /// failed test with a time-based discount.
        /// </summary>
        public bool CanRespawn(int respawnCost) {
            bool result = FoodEnabled && numRespawns >= respawnCost;
            if (FoodEnabled && result == false && Scene.IsServer() && (RespawnCostTolerance >= 0.0f && IsPVPDuel == false)) {
                // T goes from 0 to 1 as the battle phase goes on.
                float T = phaseTimer.Seconds / BattlePhaseLength;
                // Decreases the respawn cost tolerance.
                float costModifier = GameMath.Lerp(1, RespawnCostTolerance, 1.0f - T);
                // The discounted cost never drops below 1. For example, a cost of 8 with a
                // modifier of 0.625 needs 5 food.
                result = numRespawns >= GameMath.Max(1, GameMath.RoundInt(costModifier * respawnCost));
            }
            return result;
        }

        public bool CanAddRespawn() {
            return FoodEnabled;
        }

        /// <summary>
        /// Mirrors AddRespawns for bricks, but with no tracking totals and with feedback shown only
        /// to the defending client in a PVP duel.
        /// </summary>
        public void AddBricks(int bricks, bool setAsMaximum = false, Vector3 position = new Vector3()) {
            if (BrickEnabled) {
                numBricks += bricks;

                if (setAsMaximum) {
                    hudBricks = maxBricks = numBricks;
                    UpdateBrickHud();
                }
                else if (!Scene.Headless && hud != null && (IsPVPDuel && Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending)) {
                    hud.SpawnParticles(new HUDComponent.SpawnInfo() { ParticleTemplate = RevivePointFeedbackTemplate, Amount = bricks, Position = position, SpawnInterval = resources.CollectAnimSpawnInterval });
                    if (!String.IsNullOrEmpty(RevivePointFeedbackSfx)) VoxManager.PlaySound(RevivePointFeedbackSfx);
                }
            }
        }

        /// <summary>
        /// As in AddHudRespawn, the parameter shadows the field, so only hudBricks moves.
        /// </summary>
        public void AddHudBrick(int numBricks) {
            if (BrickEnabled) {
                hudBricks += numBricks;
                UpdateBrickHud();
            }
        }

        private void UpdateBrickHud() {
            // Bricks reuse the respawn display event, clamped at 0, and this only happens for the
            // defending side of a PVP duel.
            if (hud != null && IsPVPDuel && Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending) hud.DispatchEvent("UPDATE_RESPAWN_DISPLAY", new { respawnEnabled = FoodEnabled, respawns = GameMath.Max(hudBricks, 0) });
        }

        /// <summary>
        /// Each call changes exactly one counter: skipHud takes the cost from the real count, while
        /// otherwise only the HUD count drops and feedback plays.
        /// </summary>
        public void UseBricks(int reviveCost, Vector3 position, bool skipHud) {
            if (BrickEnabled) {
                if (skipHud) {
                    numBricks -= reviveCost;
                }
                else {
                    hudBricks -= reviveCost;
                    UpdateBrickHud();

                    if (!Scene.Headless && hud != null && (IsPVPDuel && Scene.RoomClient.ClientModeType == RoomClient.ClientModeType.Defending)) {
                        hud.SpawnParticles(new HUDComponent.SpawnInfo() { ParticleTemplate = ReviveBuildingFeedbackTemplate, Amount = reviveCost, Position = position, SpawnInterval = 0.0f });
                    }

                }

            }
        }

        /// <summary>
        /// On the defending client, a real revive is checked against the HUD count and a fake
        /// revive against the real count. Everywhere else, the real count decides.
        /// </summary>
        public bool CanRevive(int reviveCost, bool isFakeRevive) {
            if (Scene.Synchronization.IsDefendingClient) // n73104
            {
                if (isFakeRevive) {
                    return BrickEnabled && numBricks >= reviveCost;
                }
                else {
                    return BrickEnabled && hudBricks >= reviveCost;
                }
            } else {
                return BrickEnabled && numBricks >= reviveCost;
            }
        }


        public bool CanAddBricks() {
            return BrickEnabled;
        }

        //n73336
        public void StartBattlePhase(bool isAsynch = false) {
            // Deploy moves straight to Battle and resets the timer. In DuelDeploy, a normal call
            // resets the timer and each client reports by its role. An asynchronous call leaves
            // the timer alone, and the defender sends its deploy command only once the attacker is
            // ready. Other phases are ignored.
            if (CurrentBattlePhase == BattlePhase.Deploy) {
                MenuManager.ShowFlashFlatBars();
                phaseTimer = ConstantTime.Zero;
                CurrentBattlePhase = BattlePhase.Battle;
            }
            else if (CurrentBattlePhase == BattlePhase.DuelDeploy && !isAsynch) {
                phaseTimer = ConstantTime.Zero;
                if (Scene.Synchronization.IsClient) {
                    if (Scene.Synchronization.IsAttackingClient) {
                        SetAttackingPlayerReady();
                    }
                    else if (Scene.Synchronization.IsDefendingClient) {
                        SendDefendingPlayerDeployCommand();
                    }
                }
            }
            else if (CurrentBattlePhase == BattlePhase.DuelDeploy && isAsynch) {
                if (Scene.Synchronization.IsAttackingClient) {
                    SetAttackingPlayerReady();
                }
                else if (Scene.Synchronization.IsDefendingClient) {
                    // The defender records its own readiness first, so the deploy command is held
                    // back until IsAttackingPlayerReady is also set.
                    IsDefendingPlayerReady = true;
                    if (IsAttackingPlayerReady) {
                        SendDefendingPlayerDeployCommand();
                    }
                }
            }
        }

        //n74075
        public void StartBetFlow(bool isDefender = false) {
            // The sent flags let each side start its bet flow at most once, and only when
            // isDefender matches the client's role. The HUD events below are dispatched on every
            // client call, even when no flow starts.
            if (Scene.Synchronization.IsClient) {
                if (Scene.Synchronization.IsAttackingClient && isAttackerPlayerReadyForBetCommandSent == false && isDefender == false) {
                    var playerProfile = Scene.GetPlayer();
                    BetManagerComponent betManager = playerProfile != null ? playerProfile.GetComponent<BetManagerComponent>() : null;
                    if (betManager != null) {
                        betManager.StartBetFlow();
                    }
                    isAttackerPlayerReadyForBetCommandSent = true;
                }
                else if (Scene.Synchronization.IsDefendingClient && isDefendingPlayerReadyForBetCommandSent == false && isDefender == true) {
                    // The defender's bet manager is looked up with GetPlayer(true), while the
                    // attacker above uses GetPlayer().
                    var playerProfile = Scene.GetPlayer(true);
                    BetManagerComponent betManager = playerProfile != null ? playerProfile.GetComponent<BetManagerComponent>() : null;
                    if (betManager != null) {
                        betManager.StartBetFlow(true);
                    }
                    isDefendingPlayerReadyForBetCommandSent = true;
                }

                if (hud != null) {
                    hud.DispatchEvent("BATTLE_OPTION_NONE", null);
                    hud.DispatchEvent("UPDATE_BATTLE_TIMER", new { isPVPBattle = false });
                }
            }
        }
        

        /// <summary>
        /// When this.Command returns false, nothing changes and false is returned. Whichever ready
        /// call arrives second moves the phase to DuelBet, and the first one only shows the waiting
        /// hint.
        /// </summary>
        [RPC]
        public bool SetAttackerReadyForBet() {
            if (!this.Command("SetAttackerReadyForBet")) return false;

            IsAttackingPlayerReadyForBet = true;
            if (IsDefendingPlayerReadyForBet && IsAttackingPlayerReadyForBet) {
                CurrentBattlePhase = BattlePhase.DuelBet;
            }
            else if (hud != null) {
                hud.ShowTextHint(LocalizationManager.ResolveStringId("menu.WaitingForOpponentHint"), 10, 3);
            }
            return true;
        }

        [RPC]
        public bool SetDefenderReadyForBet() {
            // Defender counterpart of SetAttackerReadyForBet, gated by DefenderCommand. It only
            // sets the defender flag and checks both flags, so call order does not matter.
            if (!this.DefenderCommand("SetDefenderReadyForBet")) return false;

            IsDefendingPlayerReadyForBet = true;
            if (IsDefendingPlayerReadyForBet && IsAttackingPlayerReadyForBet) {
                CurrentBattlePhase = BattlePhase.DuelBet;
            }
            else if (hud != null) {
                hud.ShowTextHint(LocalizationManager.ResolveStringId("menu.WaitingForOpponentHint"), 10, 3);
            }

            return true;
        }


    }
}
