/*
 * Reports finished battles to the BITrackingManager analytics layer, and answers a few requests
 * that come from native code. Native code calls the static MonoPInvokeCallback methods. These
 * relay either to static delegates or to the singleton Instance, whose AskForInformation finds a
 * public method by name and runs it. CheckUnsentBattleEvents walks the battle records stored on
 * the player profile. For each one it recomputes the battle time from frame ids and skips battles
 * whose id is already known. It maps the result, trigger and hero enums to tracking ids, then
 * emits the shared attacker events through TrackCommonAttack and the mode-specific events through
 * TrackPVP or TrackLivePVP. Finally it asks the profile to clear its stored list.
 */
using System;
using System.Linq;
using Ixtarex.Engine;

namespace Game
{
    partial class GameTrackingManagerComponent : Component
    {
        //-------------------------------------MANAGER STUFF-------------------------------------

        #region Native calls
        public static event Ixtarex.Engine.BITrackingManager.TrackWelcomeScreenRedirectionFunction _TrackWSRedirectionCallbackEvent
        {
            // Subscribers are kept in the static welcomeScreenRedirectionTracker delegate, which
            // the static native callback below invokes, so subscriptions are not tied to any one
            // component instance.
            add { welcomeScreenRedirectionTracker += value; }
            remove { welcomeScreenRedirectionTracker -= value; }
        }

        /// <summary>
        /// MonoTouch reverse P/Invoke callbacks must be static methods with this attribute naming
        /// the delegate type, so this method can only relay to static state rather than reach an
        /// instance directly.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(Ixtarex.Engine.BITrackingManager.TrackWelcomeScreenRedirectionFunction))]
        private static void _TrackTrackWSRedirectionNativeCallback(string menuName, string itemID, bool isDirectPurchase)
        {
            // When nothing is subscribed, the native notification is dropped and nothing is
            // tracked.
            if (welcomeScreenRedirectionTracker != null)
            {
                welcomeScreenRedirectionTracker(menuName, itemID, isDirectPurchase);
            }
        }

        /// <summary>
        /// Has the same shape as the redirection delegate. It records the menu name as the current
        /// location with the Menu screen type, passing true as the third argument and
        /// isDirectPurchase through as the fourth.
        /// </summary>
        void OnTrackWSRedirection(string menuName, string itemID, bool isDirectPurchase)
        {
            SetLocation(menuName, ScreenType.Menu, true, isDirectPurchase, false);
        }

        /// <summary>
        /// Same pattern as the redirection event: subscribers are stored in the static
        /// notificationLaunchResumeTracker delegate, which the native callback below reads.
        /// </summary>
        public static event Ixtarex.Engine.BITrackingManager.TrackNotificationLaunchResumeFunction _TrackNotificationLaunchResumeCallbackEvent
        {
            add { notificationLaunchResumeTracker += value; }
            remove { notificationLaunchResumeTracker -= value; }
        }

        [MonoTouch.MonoPInvokeCallback(typeof(Ixtarex.Engine.BITrackingManager.TrackNotificationLaunchResumeFunction))]
        private static void _TrackNotificationLaunchResumeNativeCallback(bool isLaunch, bool hasButton)
        {
            // With no subscriber the launch or resume notice is dropped.
            if (notificationLaunchResumeTracker != null)
            {
                notificationLaunchResumeTracker(isLaunch, hasButton);
            }
        }

        /// <summary>
        /// Picks the launch or resume screen type from isLaunch and always uses the fixed name
        /// "push_notification". For example, isLaunch false with hasButton true records a
        /// PushNotificationResume with the last flag true.
        /// </summary>
        void OnTrackNotificationsLaunchResume(bool isLaunch, bool hasButton)
        {
            SetLocation("push_notification", isLaunch ? ScreenType.PushNotificationLaunch : ScreenType.PushNotificationResume, false, false, hasButton);
        }

        /// <summary>
        /// Native code asks for the active player's name. If there is no Instance or no
        /// PlayerProfileComponent on it, the method returns an empty string instead.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(Ixtarex.Engine.BITrackingManager.GetPlayerNicknameActiveFunction))]
        private static string _GetPlayerActiveNickname()
        {
            if (Instance != null)
            {
                var player = Instance.GetComponent<PlayerProfileComponent>();
                if (player != null)
                {
                    return player.PlayerName;
                }
            }

            return "";
        }

        /// <summary>
        /// Static entry point for native information requests. The request is ignored when Instance
        /// is null.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(Ixtarex.Engine.BITrackingManager.OnAskForInformation))]
        private static void AskForInformationStatic(string methodName)
        {
            if (Instance != null)
            {
                Instance.AskForInformation(methodName);
            }
        }

        /// <summary>
        /// Looks up a method by name through reflection and invokes it with no arguments. A name
        /// that matches nothing does nothing. GetMethod with only a name finds public members, and
        /// it fails on overloaded names, so targets must be public, parameterless and have a single
        /// overload.
        /// </summary>
        void AskForInformation(string methodName)
        {
            System.Reflection.MethodInfo mi = GetType().GetMethod(methodName);
            if (mi != null)
            {
                mi.Invoke(this, null);
            }
        }

        /// <summary>
        /// Reached by name through AskForInformation, so renaming it breaks the native caller. It
        /// builds a small JSON object by string concatenation and hands it back through
        /// SetMethodInfoData. For example, KeepLevel 5 and Level 12 produce { "ProgressIndex01" :
        /// 5, "ProgressIndex02" : 12}.
        /// </summary>
        public void GetIAPAditionalInfo()
        {
            var player = Instance.GetComponent<PlayerProfileComponent>();
            if (player != null)
            {
                var info = "{ \"ProgressIndex01\" : " + player.KeepLevel + ", \"ProgressIndex02\" : " + player.Level + "}";
                Ixtarex.Engine.BITrackingManager.SetMethodInfoData(info);
            }
        }
        #endregion

        /// <summary>
        /// Turns a card's used flag into the tracking id for USED or UNUSED in the
        /// TRACKING_CARD_STATUS category. The card events below use it for every card slot.
        /// </summary>
        private uint GetIdCardStatus(bool used)
        {
            return Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_CARD_STATUS", used ? "USED" : "UNUSED");
        }

        /// <summary>
        /// Sends the tracking events for each stored battle record that has not been reported yet.
        /// It does nothing when the profile or its list is null. After the loop it asks the profile
        /// to clear the records if there were any.
        /// </summary>
        private void CheckUnsentBattleEvents(PlayerProfileComponent playerProfile)
        {
            //store the stats from the previous pvp battle if any
            if (playerProfile == null || playerProfile.OldBattlesTrackingInfos == null) return;

            // Each battle is wrapped in its own try block, so an exception while building one
            // battle's events skips only that battle and the loop goes on with the next.
            foreach (BattleCompletedTrackingInfos battle in playerProfile.OldBattlesTrackingInfos)
            {
                try
                {
                    //if the player didn't finish the journey, the battle ends when exiting the journey,
                    //but since the external battle events aren't calculate in journey, a new one needs to be generated before sending the event'
                    if (battle.BattleId != null)
                    {
                        // BITrackingManager keeps start and end frame ids per battle id, and the
                        // time is recomputed only when both are positive. For example, if
                        // ConstantDeltaTime.Seconds were 0.05, a start of 1000 and an end of 1900
                        // give 900 frames and a BattleTime of 45.
                        var startFrame = Ixtarex.Engine.BITrackingManager.GetAttackStartFrameId(battle.BattleId);
                        var endFrame = Ixtarex.Engine.BITrackingManager.GetAttackEndFrameId(battle.BattleId);
                        if (startFrame > 0 && endFrame > 0)
                        {
                            var diffFrame = endFrame - startFrame;
                            battle.BattleTime = GameMath.RoundInt(diffFrame * Scene.ConstantDeltaTime.Seconds);
                            // An end frame earlier than the start would give a negative time, so
                            // the result is clamped to 0.
                            if (battle.BattleTime < 0)
                                battle.BattleTime = 0;
                        }
                        // The stored frame data is deleted once read, whether or not it was
                        // usable, so later passes fall back to the BattleTime already on the
                        // record.
                        Ixtarex.Engine.BITrackingManager.DeleteAttackFrameIdData(battle.BattleId);
                    }

                    //check if the event wasn't already sent
                    if (!Ixtarex.Engine.BITrackingManager.HasBattleId(battle.BattleId, System.DateTime.Now.ToString()))
                    {
                        // All three ids stay 0 when Result matches none of the cases below.
                        uint attackerOutcome = 0;
                        uint defenderOutcome = 0;
                        uint attackResult = 0;
                        switch (battle.Result)
                        {
                            // The two attacker wins share WIN and a defender LOSE. attackResult
                            // holds the mirrored TRACKING_RESULT value: LOSE_RETREAT for
                            // WinRetreat, LOSE_KILLED for Win. In every loss case it is WIN.
                            // TrackLivePVP uses it as the other side's result.
                            case TrackingAttackResult.Win:
                            case TrackingAttackResult.WinRetreat:
                                attackerOutcome = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_RESULT", "WIN");
                                defenderOutcome = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_DEFENSE_RESULT", "LOSE");
                                if (battle.Result == TrackingAttackResult.WinRetreat)
                                    attackResult = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_RESULT", "LOSE_RETREAT");
                                else
                                    attackResult = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_RESULT", "LOSE_KILLED");
                                break;
                            // In the three loss cases, the attacker's outcome names how the loss
                            // happened, and the defender's outcome in TRACKING_DEFENSE_RESULT
                            // names the matching defensive win.
                            case TrackingAttackResult.LossKilled:
                                attackerOutcome = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_RESULT", "LOSE_KILLED");
                                defenderOutcome = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_DEFENSE_RESULT", "WIN_KILLED_ALL");
                                attackResult = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_RESULT", "WIN");
                                break;
                            case TrackingAttackResult.LossRetreat:
                                attackerOutcome = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_RESULT", "LOSE_RETREAT");
                                defenderOutcome = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_DEFENSE_RESULT", "WIN_RETREAT");
                                attackResult = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_RESULT", "WIN");
                                break;
                            case TrackingAttackResult.LossTimeExpired:
                                attackerOutcome = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_RESULT", "LOSE_TIME_EXPIRED");
                                defenderOutcome = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_DEFENSE_RESULT", "WIN_TIME_EXPIRED");
                                attackResult = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_RESULT", "WIN");
                                break;
                        }

                        // Stays 0 for any trigger other than DirectAttack, Revenge or ScoutView.
                        uint attackerBattleTrigger = 0;
                        switch (battle.Trigger)
                        {
                            case AttackTrigger.DirectAttack:
                                attackerBattleTrigger = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_BATTLE_TRIGGER", "DIRECT_ATTACK");
                                break;
                            case AttackTrigger.Revenge:
                                attackerBattleTrigger = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_BATTLE_TRIGGER", "REVENGE");
                                break;
                            case AttackTrigger.ScoutView:
                                attackerBattleTrigger = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_BATTLE_TRIGGER", "SCOUT_VIEW");
                                break;
                        }
                        uint gameMode = GetGameModeTrackingId(battle.Mode);

                        // Hero name and status are looked up only when HeroName is not empty, and
                        // both stay 0 otherwise. The status also stays 0 for values other than
                        // Alive and Killed. The hero name is looked up as given, unlike the pet
                        // name, which is uppercased.
                        uint battleHeroName = 0;
                        uint battleHeroStatus = 0;
                        if (!string.IsNullOrEmpty(battle.HeroName))
                        {
                            battleHeroName = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.HeroName);
                            switch (battle.HeroStatus)
                            {
                                case HeroStatus.Alive:
                                    battleHeroStatus = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_HERO_STATUS", "ALIVE");
                                    break;
                                case HeroStatus.Killed:
                                    battleHeroStatus = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_HERO_STATUS", "KILLED");
                                    break;
                            }
                        }

                        // Track rewards from loot chest if any
                        if (battle.LootChestsRewardsFromBattle != null)
                        {
                            // Each loot chest reward set from the battle is tracked as earned
                            // before any battle event is sent.
                            foreach (var rewards in battle.LootChestsRewardsFromBattle)
                                TrackLootChests(new LootChestsComponent.CollectRewardsArgs(rewards), GameTrackingManagerComponent.RewardStatus.Reward_Earned);
                        }

                        // Attacker/Defender Event "COMMON"
                        TrackCommonAttack(
                            battle,
                            attackerOutcome,
                            attackerBattleTrigger,
                            gameMode,
                            battleHeroName,
                            battleHeroStatus);

                        // Attacker/Defender Event "PVP"                   
                        TrackPaidAttackCost(battle);

                        // After the common attacker events and the paid attack cost, the four
                        // classic PVP modes get TrackPVP with the defender outcome. PVPDuel gets
                        // TrackLivePVP with the attacker outcome and the mirrored result. Any
                        // other mode sends only the common events and the cost.
                        if (battle.Mode == GameMode.PVP ||
                            battle.Mode == GameMode.PVPBot ||
                            battle.Mode == GameMode.PVPAgainstGuildMember ||
                            battle.Mode == GameMode.PVPFriends)
                        {
                            TrackPVP(battle, defenderOutcome);
                        }

                        else if (battle.Mode == GameMode.PVPDuel)
                        {
                            TrackLivePVP(battle, attackerOutcome, attackResult);
                        }
                    }
                }
                catch (Exception)
                {

                }
            }


            if (playerProfile.OldBattlesTrackingInfos.Count > 0)
            {
                playerProfile.CheckClearOldBattlesTrackingInfos();
            }
        }

        /// <summary>
        /// Sends events only when the record is from the attacker's side; defender records produce
        /// nothing here. Every attacker record sends ATTACKER_BATTLE_COMPLETED. Food, card and
        /// troop events follow for every mode except PVPFriends. Looted resources are tracked only
        /// outside PVPDuel.
        /// </summary>
        private void TrackCommonAttack(
            BattleCompletedTrackingInfos battle,
            uint attackResult,
            uint battleTrigger,
            uint gameMode,
            uint heroName,
            uint heroStatus)
        {
            if (battle.IsAttacker)
            {
                // An empty pet name yields 0 rather than a lookup, and a non-empty one is
                // uppercased before the lookup. IsRecording is sent as 1 or 0.
                var battleCompleted = new 
                { 
                    x1 = attackResult
                   ,x2 = battle.AttemptNumber
                   ,x3 = battle.BattleId
                   ,x4 = battleTrigger
                   ,x5 = gameMode
                   ,x6 = battle.HeroLevel
                   ,x7 = heroName
                   ,x8 = heroStatus
                   ,x9 = battle.MedalCount
                   ,x10 = battle.MissionPlayed
                   ,x11 = battle.AttackerKeepLevel
                   ,x12 = battle.AttackerXPLevel
                   ,x13 = battle.AttackerVIPLevel
                   ,x14 = battle.RaidScore
                   ,x15 = battle.StarsEarned
                   ,x16 = battle.BattleTime
                   ,x17 = battle.TleEventId
                   ,x18 = battle.PetLevel
                   ,x19 = string.IsNullOrEmpty(battle.PetName) ? 0u : Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.PetName.ToUpper())
                   ,x20 = battle.DamageStart
                   ,x21 = battle.DamageEnd
                   ,x22 = (battle.IsRecording ? 1 : 0)
                };
                Ixtarex.Engine.BITrackingManager.TrackEvent("ATTACKER_BATTLE_COMPLETED", battleCompleted);

                if (battle.Mode != GameMode.PVPFriends)
                {
                    // Cards fill five fixed slots, each a name id followed by a status id. Slots
                    // past CardsStatus.Count are 0, and any card beyond the fifth is not sent. For
                    // example, two cards fill x2 to x5 and leave x6 to x11 at 0. CardsStatus must
                    // not be null.
                    var foodAndCards = new 
                    {
                        x1 = battle.BattleId
                       ,x2 = ((battle.CardsStatus.Count > 0) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.CardsStatus[0].CardItemName) : 0)
                       ,x3 = ((battle.CardsStatus.Count > 0) ? GetIdCardStatus(battle.CardsStatus[0].CardUsed) : 0)
                       ,x4 = ((battle.CardsStatus.Count > 1) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.CardsStatus[1].CardItemName) : 0)
                       ,x5 = ((battle.CardsStatus.Count > 1) ? GetIdCardStatus(battle.CardsStatus[1].CardUsed) : 0)
                       ,x6 = ((battle.CardsStatus.Count > 2) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.CardsStatus[2].CardItemName) : 0)
                       ,x7 = ((battle.CardsStatus.Count > 2) ? GetIdCardStatus(battle.CardsStatus[2].CardUsed) : 0)
                       ,x8 = ((battle.CardsStatus.Count > 3) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.CardsStatus[3].CardItemName) : 0)
                       ,x9 = ((battle.CardsStatus.Count > 3) ? GetIdCardStatus(battle.CardsStatus[3].CardUsed) : 0)
                       ,x10 = ((battle.CardsStatus.Count > 4) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.CardsStatus[4].CardItemName) : 0)
                       ,x11 = ((battle.CardsStatus.Count > 4) ? GetIdCardStatus(battle.CardsStatus[4].CardUsed) : 0)
                       ,x12 = battle.FoodEarned
                       ,x13 = battle.FoodUsed
                       ,x14 = battle.NumOfTroopsRespawned
                    };
                    Ixtarex.Engine.BITrackingManager.TrackEvent("ATTACKER_BATTLE_FOOD_AND_CARDS", foodAndCards);

                    // Up to seven troop types are sent in three parallel groups: troop i goes to
                    // y(i+1) for remaining troops, y(i+8) for starting troops and z(i+1) for the
                    // name id. For example, three troop types fill y1 to y3, y8 to y10 and z1 to
                    // z3, and the rest are 0. TroopsStatus must not be null.
                    var troops = new 
                    { 
                        x1 = battle.BattleId

                       ,y1 = (battle.TroopsStatus.Count > 0) ? battle.TroopsStatus[0].RemainingTroops : 0
                       ,y2 = (battle.TroopsStatus.Count > 1) ? battle.TroopsStatus[1].RemainingTroops : 0
                       ,y3 = (battle.TroopsStatus.Count > 2) ? battle.TroopsStatus[2].RemainingTroops : 0
                       ,y4 = (battle.TroopsStatus.Count > 3) ? battle.TroopsStatus[3].RemainingTroops : 0
                       ,y5 = (battle.TroopsStatus.Count > 4) ? battle.TroopsStatus[4].RemainingTroops : 0
                       ,y6 = (battle.TroopsStatus.Count > 5) ? battle.TroopsStatus[5].RemainingTroops : 0
                       ,y7 = (battle.TroopsStatus.Count > 6) ? battle.TroopsStatus[6].RemainingTroops : 0
                       
                       ,y8 = (battle.TroopsStatus.Count > 0) ? battle.TroopsStatus[0].StartingTroops : 0
                       ,y9 = (battle.TroopsStatus.Count > 1) ? battle.TroopsStatus[1].StartingTroops : 0
                       ,y10 = (battle.TroopsStatus.Count > 2) ? battle.TroopsStatus[2].StartingTroops : 0
                       ,y11 = (battle.TroopsStatus.Count > 3) ? battle.TroopsStatus[3].StartingTroops : 0
                       ,y12 = (battle.TroopsStatus.Count > 4) ? battle.TroopsStatus[4].StartingTroops : 0
                       ,y13 = (battle.TroopsStatus.Count > 5) ? battle.TroopsStatus[5].StartingTroops : 0
                       ,y14 = (battle.TroopsStatus.Count > 6) ? battle.TroopsStatus[6].StartingTroops : 0

                       ,z1 = ((battle.TroopsStatus.Count > 0) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.TroopsStatus[0].TroopItemName) : 0)
                       ,z2 = ((battle.TroopsStatus.Count > 1) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.TroopsStatus[1].TroopItemName) : 0)
                       ,z3 = ((battle.TroopsStatus.Count > 2) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.TroopsStatus[2].TroopItemName) : 0)
                       ,z4 = ((battle.TroopsStatus.Count > 3) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.TroopsStatus[3].TroopItemName) : 0)
                       ,z5 = ((battle.TroopsStatus.Count > 4) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.TroopsStatus[4].TroopItemName) : 0)
                       ,z6 = ((battle.TroopsStatus.Count > 5) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.TroopsStatus[5].TroopItemName) : 0)
                       ,z7 = ((battle.TroopsStatus.Count > 6) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.TroopsStatus[6].TroopItemName) : 0)
                   };
                    Ixtarex.Engine.BITrackingManager.TrackEvent("ATTACKER_BATTLE_TROOPS", troops);

                    //do not track loot for battle Live PvP as they are computed at the end
                    if (battle.Mode != GameMode.PVPDuel)
                        TrackBattleLootCollected(battle.LootedRessources);
                }
            }
        }

        /// <summary>
        /// Called with the attacker outcome as attackResult and the mirrored result as
        /// defenseResult. The record's side picks which one is reported. Both sides send the
        /// completed event and the reward events, and only the defender also sends card and detail
        /// events.
        /// </summary>
        private void TrackLivePVP(BattleCompletedTrackingInfos battle, uint attackResult, uint defenseResult)
        {
            // Six slots each hold up to three suggested-bet rewards as pairs: slot 2i is a
            // tracking id and slot 2i+1 a quantity. A reward with a currency tracking name goes
            // into weaponSupport. Otherwise it goes into trophies if it has Infos, and into
            // neither if it has none. For example, an orb as the second reward fills
            // weaponSupport[2] and [3].
            uint[] trophies = new uint[6], weaponSupport = new uint[6];
            for (int index = 0; index < System.Math.Min(battle.SuggestedBet.Count, 3); index++)
            {
                var reward = battle.SuggestedBet[index];
                // ParseInfos must run before Infos is read below, since the category check and the
                // orb cast depend on it.
                reward.ParseInfos(Scene);
                string trackingName;
                if (reward.Infos != null && reward.Infos.Infos != null && reward.Infos.Category == RewardInfos.RewardCategory.Orb)
                {
                    // For orb rewards, the orb name is used as the currency; other rewards use
                    // GetRealName. An empty TrackingName from CurrencyAmount sends the reward down
                    // the item branch instead.
                    trackingName = new CurrencyAmount() { Currency = ((OrbRewardInfos)reward.Infos.Infos).OrbName }.TrackingName;
                }
                else
                {
                    trackingName = new CurrencyAmount() { Currency = reward.GetRealName() }.TrackingName;
                }
                if (!System.String.IsNullOrEmpty(trackingName))
                {
                    weaponSupport[index * 2] = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_CURRENCY", trackingName);
                    weaponSupport[index * 2 + 1] = (uint)reward.GetRealQuantityToReward(Scene, null);
                }
                else
                {
                    if (reward.Infos != null && reward.Infos.Infos != null)
                    {
                        trophies[index * 2] = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", reward.Infos.Infos.TrackingItemId);
                        trophies[index * 2 + 1] = (uint)reward.GetRealQuantityToReward(Scene, null);
                    }
                }
            }

            // On the defender side, a LOSE_KILLED result with surrenderDefendPvpDuel set is
            // reported as LOSE_RETREAT. The flag is cleared at the same time, so it affects only
            // one report. For example, an attacker Win passes LOSE_KILLED in here as
            // defenseResult.
            if (!battle.IsAttacker)
            {
                var winKilledResult = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_RESULT", "LOSE_KILLED");
                if (winKilledResult == defenseResult && GameApplication.Instance.surrenderDefendPvpDuel)
                {
                    GameApplication.Instance.surrenderDefendPvpDuel = false;
                    defenseResult = Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_RESULT", "LOSE_RETREAT");
                }
            }


            // Side-dependent fields: a1 is the side's own result, a16 its own streak, a18 its own
            // medal count and a19 the opponent's. The bet status shows whether HasBetActive was
            // set, and a4 to a15 copy the two reward arrays in order.
            var liveBattleCompleted = new
            {
                a1 = battle.IsAttacker ? attackResult : defenseResult
               ,a2 = battle.IsAttacker ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_BATTLE_SIDE", "ATTACKER") : Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_BATTLE_SIDE", "DEFENDER")
               ,a3 = battle.HasBetActive ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_BET_STATUS", "BET_ACCEPTED") : Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_BET_STATUS", "BET_DECLINED")
               ,a4 = trophies[0]
               ,a5 = trophies[1]
               ,a6 = trophies[2]
               ,a7 = trophies[3]
               ,a8 = trophies[4]
               ,a9 = trophies[5]
               ,a10 = weaponSupport[0]
               ,a11 = weaponSupport[1]
               ,a12 = weaponSupport[2]
               ,a13 = weaponSupport[3]
               ,a14 = weaponSupport[4]
               ,a15 = weaponSupport[5]
               ,a16 = battle.IsAttacker ? battle.LivePVPStreak : battle.DefenderStreak
               ,a17 = (battle.IsRecording ? 1 : 0)
               ,a18 = battle.IsAttacker ? battle.VanguardMedalCount : battle.DefenderMedalCount
               ,a19 = battle.IsAttacker ? battle.DefenderMedalCount : battle.VanguardMedalCount
            };
            Ixtarex.Engine.BITrackingManager.TrackEvent("LIVE_PVP_BATTLE_COMPLETED", liveBattleCompleted);

            // Defender-only events: the same five-slot card layout under c keys, then the defense
            // counts plus the local player's keep level and level. These two fall back to 0
            // without a profile. Only the first pet tower is sent, as an id, or 0 when there is
            // none.
            if (!battle.IsAttacker)
            {
                var defenderCards = new
                            {
                                c1 = battle.BattleId
                               ,c2 = ((battle.CardsStatus.Count > 0) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.CardsStatus[0].CardItemName) : 0)
                               , c3 = ((battle.CardsStatus.Count > 0) ? GetIdCardStatus(battle.CardsStatus[0].CardUsed) : 0)
                               , c4 = ((battle.CardsStatus.Count > 1) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.CardsStatus[1].CardItemName) : 0)
                               , c5 = ((battle.CardsStatus.Count > 1) ? GetIdCardStatus(battle.CardsStatus[1].CardUsed) : 0)
                               , c6 = ((battle.CardsStatus.Count > 2) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.CardsStatus[2].CardItemName) : 0)
                               , c7 = ((battle.CardsStatus.Count > 2) ? GetIdCardStatus(battle.CardsStatus[2].CardUsed) : 0)
                               , c8 = ((battle.CardsStatus.Count > 3) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.CardsStatus[3].CardItemName) : 0)
                               , c9 = ((battle.CardsStatus.Count > 3) ? GetIdCardStatus(battle.CardsStatus[3].CardUsed) : 0)
                               , c10 = ((battle.CardsStatus.Count > 4) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.CardsStatus[4].CardItemName) : 0)
                               , c11 = ((battle.CardsStatus.Count > 4) ? GetIdCardStatus(battle.CardsStatus[4].CardUsed) : 0)
                            };
                Ixtarex.Engine.BITrackingManager.TrackEvent("LIVE_PVP_DEFENDER_BATTLE_CARDS", defenderCards);

                var player = GetComponent<PlayerProfileComponent>();
                var defenderDetails = new
                            {
                                d1 = battle.BattleId
                               ,d2 = battle.DefenderDefense.NumArcherTower
                               ,d3 = battle.DefenderDefense.NumBallista
                               ,d4 = battle.DefenderDefense.NumCannon
                               ,d5 = battle.DefenderDefense.NumFlameThrower
                               ,d6 = battle.DefenderDefense.GateLevel
                               ,d7 = battle.DefenderDefense.NumMortar
                               ,d8 = battle.DefenderDefense.NumOutpost
                               ,d9 = battle.DefenderDefense.NumShockTower
                               ,d10 = battle.DefenderDefense.NumMonolith
                               ,d11 = battle.PercentBuildingsDestroyed
                               ,d12 = (player != null) ? player.LastKnownKeepLevel : 0
                               ,d13 = (player != null) ? player.Level : 0
                               ,d14 = ((battle.PetTowers.Count > 0) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.PetTowers[0]) : 0)
                            };
                Ixtarex.Engine.BITrackingManager.TrackEvent("LIVE_PVP_DEFENDER_BATTLE_DETAILS", defenderDetails);
            }

            // Looted resources and bet rewards are reported for both sides. Each runs through
            // ExtractRewards with every flag set and is recorded as received under the "LIVE_PVP"
            // or "BET" label.
            if (battle.LootedRessources != null && battle.LootedRessources.BattleRewards != null)
            {
                var rewards = ExtractRewards(battle.LootedRessources.BattleRewards, true, true, true, true);               
                RewardsAndCurrenciesReceived("LIVE_PVP", rewards, GameMode.PVPDuel, GameTrackingManagerComponent.RewardStatus.Reward_Received, null, 0u);
            }

            if (battle.BetRewards != null)
            {
                var rewards = ExtractRewards(battle.BetRewards, true, true, true, true);
                RewardsAndCurrenciesReceived("BET", rewards, GameMode.PVPDuel, GameTrackingManagerComponent.RewardStatus.Reward_Received, null, 0u);
            }
        }

        /// <summary>
        /// An attacker record sends the opponent's defense counts, destruction percentage and level
        /// data. A defender record sends a status event, except in PVPFriends. A defender record in
        /// PVPFriends sends nothing.
        /// </summary>
        private void TrackPVP(BattleCompletedTrackingInfos battle, uint defenseResult)
        {
            if (battle.IsAttacker)
            {
                // This set also includes barricade, explosive barrel, spike and tar pit counts,
                // which the live duel defender details leave out. PetTowers must not be null.
                var opponentDetails = new
                {
                    x1 = battle.BattleId
                   , x2 = battle.DefenderDefense.NumArcherTower
                   , x3 = battle.DefenderDefense.NumBallista
                   , x4 = battle.DefenderDefense.NumBarricade
                   , x5 = battle.DefenderDefense.NumCannon
                   , x6 = battle.DefenderDefense.NumExplosiveBarrel
                   , x7 = battle.DefenderDefense.NumFlameThrower
                   , x8 = battle.DefenderDefense.GateLevel
                   , x9 = battle.DefenderDefense.NumMortar
                   , x10 = battle.DefenderDefense.NumOutpost
                   , x11 = battle.DefenderDefense.NumShockTower
                   , x12 = battle.DefenderDefense.NumSpike
                   , x13 = battle.DefenderDefense.NumTarPit
                   , x14 = battle.DefenderDefense.NumMonolith
                   , x15 = battle.PercentBuildingsDestroyed
                   , x16 = battle.DefenderMedalCount
                   , x17 = battle.DefenderKeepLevel
                   , x18 = battle.DefenderXPLevel
                   , x19 = ((battle.PetTowers.Count > 0) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.PetTowers[0]) : 0)
                };
                Ixtarex.Engine.BITrackingManager.TrackEvent("ATTACKER_BATTLE_PVP_OPPONENT_DETAILS", opponentDetails);
            }
            else//defender's battle
            {
                if (battle.Mode != GameMode.PVPFriends)
                {
                    // The signed DefenderStreak is split into two non-negative fields: -3 gives b6
                    // = 3 and b8 = 0, and 4 gives b6 = 0 and b8 = 4. ResourcesStolen must have at
                    // least four entries. The HIRED_ARCHER id is sent only when TimeArchers is
                    // positive.
                    var defenderStatus = new
                    {
                        b1 = battle.MedalCount
                       , b2 = battle.AttackerKeepLevel
                       , b3 = battle.AttackerXPLevel
                       , b4 = battle.BattleId
                       , b5 = defenseResult
                       , b6 = ((battle.DefenderStreak < 0) ? GameMath.Abs(battle.DefenderStreak) : 0)
                       , b7 = battle.DefenderMedalCount
                       , b8 = ((battle.DefenderStreak > 0) ? battle.DefenderStreak : 0)
                       , b9 = battle.ResourcesStolen[0]
                       , b10 = battle.ResourcesStolen[1]
                       , b11 = battle.ResourcesStolen[2]
                       , b12 = battle.ResourcesStolen[3]
                       , b13 = battle.TimeArchers
                       , b14 = ((battle.TimeArchers > 0) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", "HIRED_ARCHER") : 0)
                       , b15 = ((battle.PetTowers.Count > 0) ? Ixtarex.Engine.BITrackingManager.GetTrackingId("TRACKING_ITEM_NAME", battle.PetTowers[0]) : 0)
                    };
                    Ixtarex.Engine.BITrackingManager.TrackEvent("DEFENDER_BATTLE_STATUS_DETAILS", defenderStatus);
                }
            }
        }

        /// <summary>
        /// Matches the army preview event handler signature and keeps the latest arguments in
        /// armyPreviewArgs, replacing any earlier ones.
        /// </summary>
        private void attackPhase_OnArmyPreview(object sender, AttackPhaseComponent.OnArmyPreviewArgs args)
        {
            armyPreviewArgs = args;
        }

        /// <summary>
        /// Stores the id in previewTleID as given, null or empty included, replacing the previous
        /// value.
        /// </summary>
        public void SetPreviewTleId(string id)
        {
            previewTleID = id;
        }
    }
}
