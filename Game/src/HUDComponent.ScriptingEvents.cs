/*
 * Exposes HUD operations and game events to the scripting system through members marked
 * Scriptable. Each event keeps its handlers in a private delegate field, so the class raises it by
 * invoking that field. The popup and world-map transition methods share one pattern: store the
 * sequence's EventOut, listen for a named dismissal event, then dispatch or queue the UI request
 * carrying that same name. When the dismissal arrives, the handler unregisters itself and triggers
 * the stored EventOut. Most other methods find a component in the scene or on the player object
 * and forward the call, doing nothing when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;

namespace Game
{
    partial class HUDComponent : MenuComponent
    {
        #region Fields
        // Backing fields of the events below that declare their own add and remove.
        private EventHandler<BuildingEventArgs> buildingFinishedBuilding, buildingCanceledBuilding, buildingConfirmedBuilding;
        private EventHandler<TrainingGroundComponent.TrainingEventArgs> troopsStartedTraining, troopsFinishedTraining, troopsCanceledTraining;
        private EventHandler<BlacksmithComponent.UpgradeEventArgs> blacksmithStartedUpgrade, blacksmithCancelledUpgrade;
        private EventHandler<HeroAltarComponent.UpgradeEventArgs> heroAltarStartedUpgrade, heroAltarCancelledUpgrade;
        private EventHandler<CardCraftingEventArgs> onCardsCraftingStarted, onCardsCrafted, onCardsCollected;
        private EventHandler onDeployPhaseStart;
        /// <summary>
        /// Besides being exposed through OnTutorialStep, this field is invoked directly by
        /// TutorialStepBegin and TutorialStepEnd; null means nobody is subscribed.
        /// </summary>
        private EventHandler<TutoStepArgs> onTutorialStep;
        /// <summary>
        /// All possible scripting events for fancy simple_engine_functions integration
        /// </summary>
        [Scriptable] public event EventHandler<BuildingEventArgs> BuildingFinishedBuilding { add { buildingFinishedBuilding += value; } remove { buildingFinishedBuilding -= value; } }
        [Scriptable] public event EventHandler<BuildingEventArgs> BuildingCanceledBuilding { add { buildingCanceledBuilding += value; } remove { buildingCanceledBuilding -= value; } }
        [Scriptable] public event EventHandler<BuildingEventArgs> BuildingConfirmedBuilding { add { buildingConfirmedBuilding += value; } remove { buildingConfirmedBuilding -= value; } }
        [Scriptable] public event EventHandler<TrainingGroundComponent.TrainingEventArgs> TroopsStartedTraining { add { troopsStartedTraining += value; } remove { troopsStartedTraining -= value; } }
        [Scriptable] public event EventHandler<TrainingGroundComponent.TrainingEventArgs> TroopsFinishedTraining { add { troopsFinishedTraining += value; } remove { troopsFinishedTraining -= value; } }
        [Scriptable] public event EventHandler<TrainingGroundComponent.TrainingEventArgs> TroopsCanceledTraining { add { troopsCanceledTraining += value; } remove { troopsCanceledTraining -= value; } }
        [Scriptable] public event EventHandler<BlacksmithComponent.UpgradeEventArgs> BlacksmithStartedUpgrade { add { blacksmithStartedUpgrade += value; } remove { blacksmithStartedUpgrade -= value; } }
        [Scriptable] public event EventHandler<BlacksmithComponent.UpgradeEventArgs> BlacksmithCancelledUpgrade { add { blacksmithCancelledUpgrade += value; } remove { blacksmithCancelledUpgrade -= value; } }
        [Scriptable] public event EventHandler<HeroAltarComponent.UpgradeEventArgs> HeroAltarStartedUpgrade { add { heroAltarStartedUpgrade += value; } remove { heroAltarStartedUpgrade -= value; } }
        [Scriptable] public event EventHandler<HeroAltarComponent.UpgradeEventArgs> HeroAltarCancelledUpgrade { add { heroAltarCancelledUpgrade += value; } remove { heroAltarCancelledUpgrade -= value; } }
        
        /// <summary>
        /// Takes the first resource whose Name matches name exactly (ordinal string equality) from
        /// the gameplay object's ResourcesComponent. It then spawns numParticles of that resource's
        /// loot particle at position, spaced by spawnInterval.
        /// </summary>
        [Scriptable] 
        public void SpawnLoot(string name, Vector3 position, int numParticles, float spawnInterval)
        {
            var gameplay = Scene.GetGameplay();
            ResourcesComponent.Resource firstRes = gameplay.GetComponent<ResourcesComponent>().Resources.FirstOrDefault(x => x.Name == name);
            SpawnParticles(new SpawnInfo()
            {
                ParticleTemplate = firstRes.LootParticle,
                Amount = numParticles,
                Position = position,
                SpawnInterval = spawnInterval
            });
        }

        /// <summary>
        /// Freezes buildings as well as soldiers, soldiers first. Only components active at the
        /// moment of the call are reached.
        /// </summary>
        [Scriptable] public void FreezeAllSoldiers()
        {
            Scene.EnumerateActiveComponents<SoldierComponent>().ForEach(x=>x.ScriptedFreeze());
            Scene.EnumerateActiveComponents<BuildingComponent>().ForEach(x=>x.ScriptedFreeze());
        }

        /// <summary>
        /// Reverses FreezeAllSoldiers in the same order, again touching only components active at
        /// the moment of the call.
        /// </summary>
        [Scriptable] public void UnfreezeAllSoldiers()
        {
            Scene.EnumerateActiveComponents<SoldierComponent>().ForEach(x=>x.ScriptedUnfreeze());
            Scene.EnumerateActiveComponents<BuildingComponent>().ForEach(x=>x.ScriptedUnfreeze());
        }
        
        [Scriptable] public event EventHandler<CardCraftingEventArgs> OnCardsCraftingStarted { add { onCardsCraftingStarted += value; } remove { onCardsCraftingStarted -= value; } }
        [Scriptable] public event EventHandler<CardCraftingEventArgs> OnCardsCrafted { add { onCardsCrafted += value; } remove { onCardsCrafted -= value; } }
        [Scriptable] public event EventHandler<CardCraftingEventArgs> OnCardsCollected { add { onCardsCollected += value; } remove { onCardsCollected -= value; } }
        /// <summary>
        /// Forwards the list unchanged to the first active CardCrafterComponent, if there is one;
        /// with no crafter in the scene the call has no effect.
        /// </summary>
        [Scriptable] public void ForceNextCardsToBeCrafted(List<object> cards)
        {
            CardCrafterComponent crafter = Scene.EnumerateActiveComponents<CardCrafterComponent>().FirstOrDefault();
            if (crafter != null)
                crafter.ForceNextCardsToBeCrafted(cards);
        }
        /// <summary>
        /// Same lookup as ForceNextCardsToBeCrafted; the time in seconds is passed through
        /// unchanged, and nothing happens if no crafter is active.
        /// </summary>
        [Scriptable] public void ForceNextCardPackTime(float timeInSeconds)
        {
            CardCrafterComponent crafter = Scene.EnumerateActiveComponents<CardCrafterComponent>().FirstOrDefault();
            if (crafter != null)
                crafter.ForceNextCardPackTime(timeInSeconds);
        }
        
        /// <summary>
        /// Goes from the player object to its CardDeckComponent; a missing player or a missing deck
        /// makes this a no-op.
        /// </summary>
        [Scriptable] public void LockCardKeeperBurning(bool locked)
        {
            var player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
            var cardDeck = player != null ? player.GetComponent<CardDeckComponent>() : null;
            if (cardDeck != null)
            {
                cardDeck.LockCardKeeperBurning(locked);
            }
        }

        /// <summary>
        /// Same lookup chain as LockCardKeeperBurning, but sets the fusion lock instead.
        /// </summary>
        [Scriptable] public void LockCardKeeperFusion(bool locked)
        {
            var player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
            var cardDeck = player != null ? player.GetComponent<CardDeckComponent>() : null;
            if (cardDeck != null)
            {
                cardDeck.LockCardKeeperFusion(locked);
            }
        }
        
        [Scriptable] public event EventHandler OnDeployPhaseStart { add { onDeployPhaseStart += value; } remove { onDeployPhaseStart -= value; } }
        #endregion
        #region Public methods

        /// <summary>
        /// Answers from storedWonCurrentMap once it holds a value, so the player profile is queried
        /// at most once until that field is cleared.
        /// </summary>
        [Scriptable] public bool HasWonCurrentMap
        {
            get
            {
                if(storedWonCurrentMap.HasValue) return storedWonCurrentMap.Value;
                else
                {
                    // With no player the result is false, and that false is cached just like a
                    // real answer.
                    var player = PlayerProfileSceneExtentions.GetPlayer(Scene, false);
                    storedWonCurrentMap = player != null && player.GetComponent<PlayerProfileComponent>().HasWonPreviously(Scene.CurrentLevelPath);
                    return storedWonCurrentMap.Value;
                }
            }
        }

        /// <summary>
        /// Both of these send their event with no payload.
        /// </summary>
        [Scriptable]
        public void Hide_Hud() { DispatchEvent("HIDE_HUD", null); }
        
        [Scriptable]
        public void Pop_All() { DispatchEvent("POP_ALL", null); }
        
        /// <summary>
        /// The bool is wrapped in MultiReturn&lt;bool&gt; before it is sent as the event payload.
        /// </summary>
        [Scriptable]
        public void LockBuildMenuSlide(bool locked) { DispatchEvent("LOCK_BUILD_MENU_SLIDE", new MultiReturn<bool>(locked)); }

        /// <summary>
        /// Events for scripted tutorial segments
        /// </summary>
        public event EventHandler<TutoStepArgs> OnTutorialStep { add { onTutorialStep += value; } remove { onTutorialStep -= value; } }
        /// <summary>
        /// Builds the args with IsBegin true and raises them synchronously. When there are no
        /// subscribers the args are never created.
        /// </summary>
        [Scriptable] public void TutorialStepBegin(string StepID)
        {
            if (onTutorialStep != null)
            {
                var tutoStep = new TutoStepArgs();
                tutoStep.StepID = StepID;
                tutoStep.IsBegin = true;
                onTutorialStep(this, tutoStep);
            }
        }
        
        /// <summary>
        /// Identical to TutorialStepBegin except IsBegin is false, which is how listeners tell a
        /// step's start from its end.
        /// </summary>
        [Scriptable] public void TutorialStepEnd(string StepID)
        {
            if (onTutorialStep != null)
            {
                var tutoStep = new TutoStepArgs();
                tutoStep.StepID = StepID;
                tutoStep.IsBegin = false;
                onTutorialStep(this, tutoStep);
            }
        }
        
        /// <summary>
        /// Forwards every argument to DispatchDialogEvent at WorldMapUnlock priority.
        /// </summary>
        [Scriptable]
        public void ShowWorldMapUnlockDialogs(object message, object image, object screenSide, object sounds, int Duration, MethodBlock.EventOut end)
        {
            DispatchDialogEvent(message, image, screenSide, sounds, Duration, end, UnlockNotificationComponent.PopupPriority.WorldMapUnlock);
        }

        [Scriptable]
        public void ShowUnlockPopup(string title, string image, string unlockedName, string unlockedDescription, MethodBlock.EventOut end)
        {
            // Calling again before the popup is dismissed overwrites this field, so only the
            // latest caller's sequence is resumed.
            unlockPopupEndedSeqEventOut = end;

            // This listener name must equal the confirmEvent value in the popup data below; that
            // value is what links dismissal back to this class.
            AddEventListener("UNLOCK_POPUP_DISMISSED", new Action<object>(UnlockPopupDismissed));

            unlockNotif.QueueNonSerializablePopup("SHOW_COMING_SOON_POPUP", UnlockNotificationComponent.PopupPriority.WorldMapUnlock,
                new Dictionary<string, object>()
                {
                    { "title", title },
                    { "img", image },
                    { "name", unlockedName },
                    { "desc", unlockedDescription },
                    { "confirmEvent", "UNLOCK_POPUP_DISMISSED" }
                });
        }

        /// Separate edition of the 'ShowUnlockPopup' used for tutorial rewards as they don't need a seq out handler and trigger in World Map
        [Scriptable]
        public void ShowTutorialUnlockPopup(string title, string image, string unlockedName, string unlockedDescription, bool noRays, string animImage, MethodBlock.EventOut end)
        {
            // Uses its own field and event name, separate from ShowUnlockPopup, so both kinds of
            // popup can be pending at once without resuming each other's sequence. Compared with
            // ShowUnlockPopup it queues at Tutorial priority and adds the noRays and ani entries.
            tutorialUnlockPopupEndedSeqEventOut = end;

            AddEventListener("TUTORIAL_UNLOCK_POPUP_DISMISSED", new Action<object>(TutorialUnlockPopupDismissed));

            unlockNotif.QueueNonSerializablePopup("SHOW_COMING_SOON_POPUP", UnlockNotificationComponent.PopupPriority.Tutorial,
                new Dictionary<string, object>()
                {
                    { "title", title },
                    { "img", image },
                    { "name", unlockedName },
                    { "desc", unlockedDescription },
                    { "confirmEvent", "TUTORIAL_UNLOCK_POPUP_DISMISSED" },
                    { "noRays", noRays },
                    { "ani", animImage }
                });
        }
        /// <summary>
        /// Unregisters itself first so it runs once per popup shown. The new delegate wraps the
        /// same method on the same instance, which .NET delegate equality treats as equal to the
        /// one registered.
        /// </summary>
        void UnlockPopupDismissed(object data)
        {
            RemoveEventListener(new Action<object>(UnlockPopupDismissed));

            // The stored EventOut may be null when the script passed none; in that case dismissal
            // only removes the listener.
            if(unlockPopupEndedSeqEventOut != null) unlockPopupEndedSeqEventOut.Trigger();
        }

        void TutorialUnlockPopupDismissed(object data)
        {
            RemoveEventListener(new Action<object>(TutorialUnlockPopupDismissed));

            if (tutorialUnlockPopupEndedSeqEventOut != null) tutorialUnlockPopupEndedSeqEventOut.Trigger();
        }

        /// <summary>
        /// Packs node, id and the dismissal event name into a Triple. TransitionToNodeDismissed
        /// resumes the sequence when an event with that name arrives.
        /// </summary>
        [Scriptable]
        public void WorldMapTransitionToNode(int node, int id, MethodBlock.EventOut end)
        {
            worldMapTransitionToNodeSeqEventOut = end;

            AddEventListener("TRANSITION_TO_NODE_DISMISSED", new Action<object>(TransitionToNodeDismissed));

            DispatchEvent("WORLDMAP_TRANSITION_TO_NODE", new Triple<int, int, string>(node, id, "TRANSITION_TO_NODE_DISMISSED"));
        }

        void TransitionToNodeDismissed(object data)
        {
            // Same self-removal as the popup handlers, so the stored EventOut is triggered once
            // per transition request.
            RemoveEventListener(new Action<object>(TransitionToNodeDismissed));

            if (worldMapTransitionToNodeSeqEventOut != null) worldMapTransitionToNodeSeqEventOut.Trigger();
        }

        [Scriptable]
        public Vector3 GetBuildingPosition(string buildingName)
        {
            // Looks the building up by name among the children of Scene.Root. When it is not
            // found, a default-constructed Vector3 comes back, which matches a building sitting at
            // that default position.
            GameObject building = Scene.Root.GetChildByName(buildingName, false);
            return building != null ? building.WorldPosition : new Vector3();
        }
        
        [Scriptable]
        public Vector3 GetGameObjectPosition(GameObject gameObject)
        {
            // A null object likewise yields a default-constructed Vector3 instead of throwing.
            return gameObject != null ? gameObject.WorldPosition : new Vector3();
        }
        
        [Scriptable]
        public void ShowBoosterArrow(bool data) { DispatchEvent("SHOW_BOOSTER_ARROW", new MultiReturn<bool>(data)); }
        
        #endregion

        #region Scripting Events
        [Scriptable]
        public void OnBoosterTutorialEnd()
        {
        }
        
        [Scriptable]
        public void OnVIPTutorialEnd()
        {
            // Gets the player twice, once for the null check and once to read VIPComponent; no
            // player or no VIP component means nothing is marked.
            VIPComponent vipComponent = PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<VIPComponent>() : null;
            if (vipComponent != null)
                vipComponent.SetTutorialEnded();
        }
        
        [Scriptable]
        public void OnRuneShopTutorialEnd()
        {
            // Acts on the first active RuneTempleComponent only; with none in the scene the call
            // does nothing.
            var runeComponent = Scene.EnumerateActiveComponents<RuneTempleComponent>().FirstOrDefault();
            if (runeComponent != null)
                runeComponent.SetTutorialEnded();
        }

        [Scriptable]
        public void SetShowGemsTutorialPopup(bool show)
        {
            // Takes the PlayerProfileComponent through the same double player lookup used by
            // OnVIPTutorialEnd.
            var pp = PlayerProfileSceneExtentions.GetPlayer(Scene, false) != null ? PlayerProfileSceneExtentions.GetPlayer(Scene, false).GetComponent<PlayerProfileComponent>() : null;
            if(pp != null)
            {
                // The flag is inverted on the way through: show true sets
                // SetMissingResourcesFirstTime(false), and show false sets it to true.
                pp.SetMissingResourcesFirstTime(!show);
            }
        }
        #endregion
    }
}
