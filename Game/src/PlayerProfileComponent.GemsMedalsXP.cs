/*
 * Tracks the player's gems, medals, PvP winning streak, XP levels, world-map feature unlocks and
 * per-battle rewards on the profile component, and raises change events when these values move.
 * Gems are never stored as one number: they are rebuilt from purchased, gifted and spent totals,
 * and every change is routed into the gifted or spent side. An XP change is turned into level-ups
 * that read reward rows from the level table, hand them to a loot chest, unlock world-map features
 * and save the profile. Newly unlocked features are then announced one per call, and the shown set
 * is saved only once all of them have been announced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Logs;
using Ixtarex.Util;
using System.Globalization;

namespace Game
{
  partial class PlayerProfileComponent : PropertyTableComponent
  {
    #region Gems

    /// <summary>
    /// Forwards subscriptions to the private gemsChanged delegate, which the reset, add and remove
    /// methods below raise with the old and new totals.
    /// </summary>
    public event EventHandler<ProgressEventArgs> GemsChanged
    {
      add { gemsChanged += value; }
      remove { gemsChanged -= value; }
    }

    /// <summary>
    /// Asks the HUD for a popup that offers to buy the missing gems, registering a one-shot
    /// listener for the answer before sending the show request. The pointcut flag is still set when
    /// there is no HUD. While a listener is registered, further calls return early, so only one
    /// popup is pending at a time.
    /// </summary>
    public void DispatchEventNoGems(int missingGems)
    {
      if(!Scene.Headless)
      {
        dispatchNotEnoughGemsPointcut = true;
      }

      if(hud == null)
        return;

      if(noGemsPopupListener != null)
        return;

      // The listener name must match resultEvent in the payload sent below, or the answer never
      // arrives and the listener is never removed.
      noGemsPopupListener = hud.AddEventListener("NOGEMS_POPUP_RESULT", new Action<Dictionary<string, object>>(answer =>
      {
        if((bool)answer["result"] == true)
        {
          hud.DispatchEvent("HIDE_WORLD_MAP", new { currentPhase = Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build });

          if(Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
          {
            hud.DispatchEvent("PUSH_MENU", new { menuId = "menu_iap" });
          }
          else
          {
            // Outside the Build phase the IAP menu cannot be pushed at once, so the menu id is
            // left on the redirection and opened after the switch to build mode.
            if(redirection != null)
            {
              redirection.FlashMenuRedirection = "menu_iap";
            }

            NativeEnterBuildMode();
          }
        }
        else
        {
          UnlockNotificationComponent unlockNotificationComponent = GetComponent<UnlockNotificationComponent>();

          unlockNotificationComponent.SetPopupBlocking(false);
        }

        // Removing the listener and clearing the field is what lets a later call open a new popup.
        hud.RemoveEventListener(noGemsPopupListener);
        noGemsPopupListener = null;
      }));

      hud.DispatchEvent("SHOW_NOGEMS_POPUP",
        new
        {
          title = LocalizationManager.ResolveStringId("menu", "NoGemsPopupTitle"),
          msg = LocalizationManager.FormatString("menu.NoGemsMsg", missingGems),
          btn = LocalizationManager.FormatString("menu.NoGemsButton"),
          numGems = missingGems,
          resultEvent = "NOGEMS_POPUP_RESULT"
        }
      );
    }

    [DoNotSerialize]
    public int Gems
    {
      get
      {
        // Derived total, e.g. 10 purchased + 5 gifted - 3 spent = 12.
        return (gemsIAP + GemsGift - GemsExpenses);
      }
      // Turns an absolute value into a delta on one side only. From 12 (10+5-3), setting 8 gives
      // delta -4, so expenses become 7 and 10+5-7 = 8; setting 15 gives delta +3, so gifts become
      // 8 and 10+8-3 = 15. The purchased count is never touched here.
      private set
      {
        int oldGems = Gems;
        int diffGems = value - oldGems;

        if(diffGems < 0)
          GemsExpenses -= diffGems;
        else
          GemsGift += diffGems;
      }
    }

    public int GemsGift { get { return gemsGift; } private set { gemsGift = value; } }
    public int GemsExpenses { get { return gemsExpenses; } private set { gemsExpenses = value; } }

    [RPC]
    public bool ResetGemsCmd()
    {
      // A rejected cheat command returns false and leaves the gems unchanged.
      if(!this.CheatCommand("ResetGemsCmd"))
        return false;

      ResetGems(0);
      return true;
    }

    [RPC]
    public bool ResetAllResourcesCmd()
    {
      if(!this.CheatCommand("ResetAllResourcesCmd"))
        return false;

      ResetGems(0);
      var cardDeck = GetComponent<CardDeckComponent>();

      if(cardDeck != null)
      {
        cardDeck.ResetMagicDust(0);
        cardDeck.ResetShadowGlue(0);
      }

      var resourcesComp = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<ResourcesComponent>();

      if(resourcesComp != null)
      {
        var values = Enum.GetValues(typeof(ResourcesComponent.ResourceType)).Cast<ResourcesComponent.ResourceType>();
        foreach(var resource in values)
        {
          resourcesComp.ResetRessource(resource, 0);
        }
      }

      VIPComponent vipComp = GetComponent<VIPComponent>();

      if(vipComp != null)
      {
        // Removing exactly the current crown count brings crowns to zero.
        vipComp.RemoveCrowns(vipComp.Crowns);
      }

      return true;
    }

    /// <summary>
    /// Clears purchased and spent gems, both here and on the profile, so the total ends up equal to
    /// qty, with a negative qty treated as 0. The inventory Gem entry is zeroed only if it exists.
    /// The event fires even when the total did not change.
    /// </summary>
    public void ResetGems(int qty)
    {
      int oldGems = Gems;
      GemsGift = qty > 0 ? qty : 0;
      GemsExpenses = 0;
      GemsIAP = 0;
      profile.ResetIAPGems();

      if(Inventory.ContainsKey("Gem"))
        Inventory["Gem"] = 0;

      if(gemsChanged != null)
      {
        ProgressEventArgs evt = new ProgressEventArgs();
        evt.OldValue = oldGems;
        evt.NewValue = Gems;

        gemsChanged(this, evt);
      }
    }

    public void AddGems(int gemsToAdd, GameObject source = null)
    {
      int oldGems = Gems;

      // test for underflow
      if(gemsToAdd < 0 && Math.Abs(gemsToAdd) >= Gems)
      {
        Gems = 0;
      }
      else
      {
        Gems += gemsToAdd;
      }

      Scene.CRM.ItemAcquired("Gem");

      if(gemsChanged != null && gemsToAdd != 0)
      {
        ProgressEventArgs evt = new ProgressEventArgs();
        evt.OldValue = oldGems;
        evt.NewValue = Gems;
        // A source object means particles will fly from it, so listeners are told to hold off on
        // their own animation.
        evt.DelayAnimation = source != null;

        gemsChanged(this, evt);
      }

      if(source != null && !Scene.Headless)
      {
        // Particles are spawned only in a scene with a head, and their amount is the change
        // actually applied after the clamp.
        if(GameplaySceneExtentions.GetGameplay(Scene).GetComponent<HUDComponent>() is var hud && hud != null)
        {
          hud.SpawnParticles(new HUDComponent.SpawnInfo()
          {
            Amount = Gems - oldGems,
            ParticleTemplate = BaseTemplate.FromFile("Templates/Resources/Gem.template") as Ixtarex.Engine.Template,
            Position = source.WorldPosition,
            SpawnInterval = 0.1f
          });
        }
      }
    }

    /// <summary>
    /// Unlike AddGems, no clamp is applied here. The analytics event is "used" while gems remain
    /// and "empty" once the total is 0 or less. A zero removal sends nothing.
    /// </summary>
    public void RemoveGems(int gemsToRemove)
    {
      int oldGems = Gems;
      Gems -= gemsToRemove;

      if(gemsToRemove != 0)
      {
        if(Gems > 0)
        {
          Scene.CRM.ItemUsed("Gem");
        }
        else
        {
          Scene.CRM.ItemEmpty("Gem");
        }

        if(gemsChanged != null)
        {
          ProgressEventArgs evt = new ProgressEventArgs();
          evt.OldValue = oldGems;
          evt.NewValue = Gems;
          evt.DelayAnimation = false;

          gemsChanged(this, evt);
        }
      }
    }

    public int GemsIAP
    {
      get { return gemsIAP; }
      // Writes only the purchased counter; unlike AddGems it raises no gemsChanged event.
      set
      {
        if(gemsIAP != value)
        {
          gemsIAP = value;
        }
      }
    }

    #endregion

    #region Medals

    public event EventHandler<ProgressEventArgs> MedalsChanged
    {
      add { medalsChanged += value; }
      remove { medalsChanged -= value; }
    }

    /// <summary>
    /// The setter acts only when the value changes. It refreshes league info before raising
    /// medalsChanged, so listeners run after the league update.
    /// </summary>
    public int NumMedals
    {
      get
      {
        return numMedals;
      }
      private set
      {
        if(numMedals != value)
        {
          var oldNumMedals = numMedals;
          numMedals = value;

          UpdateLeagueInfo();

          if(medalsChanged != null)
          {
            medalsChanged(this, new ProgressEventArgs()
            {
              OldValue = oldNumMedals,
              NewValue = numMedals
            });
          }
        }
      }
    }

    public int LifetimeMedals { get { return lifetimeMedals; } private set { lifetimeMedals = value; } }

    public int LivePvPWinningStreak { get { return livePvPWinningStreak; } private set { livePvPWinningStreak = value; } }

    /// <summary>
    /// Computed from the live streak on every read.
    /// </summary>
    public float LivePvPWinningStreakMultiplicator
    {
      get
      {
        return GetWinningStreakMultiplicator(LivePvPWinningStreak);
      }
    }

    /// <summary>
    /// Returns 1 for any streak value.
    /// </summary>
    public float GetWinningStreakMultiplicator(int winningStreak)
    {
      float multiplicator = 1;

      return multiplicator;
    }

    /// <summary>
    /// Negative values are clamped to 0.
    /// </summary>
    public void ResetLivePvPWinningStreak(int val = 0)
    {
      LivePvPWinningStreak = val;
      if(LivePvPWinningStreak < 0)
        LivePvPWinningStreak = 0;
    }

    /// <summary>
    /// A negative increment that would go below zero leaves the streak at 0.
    /// </summary>
    public void AddLivePvPWinningStreak(int inc = 1)
    {
      LivePvPWinningStreak += inc;
      if(LivePvPWinningStreak < 0)
        LivePvPWinningStreak = 0;
    }

    /// <summary>
    /// Anonymous object handed to the native UI with the streak and its multiplier.
    /// </summary>
    public object NativeGetLivePvPWinningStreak()
    {
      return new
      {
        winningStreak = LivePvPWinningStreak,
        multiplicator = LivePvPWinningStreakMultiplicator
      };
    }

    /// <summary>
    /// Only the first cost entry is converted into the button data, and an empty list gives the
    /// default CurrencyAmount.
    /// </summary>
    public object NativeGetLivePVPAttackCost()
    {
      var cost = GetLivePVPAttackCost();

      var currencyManager = GameplaySceneExtentions.GetGameplay(Scene).GetComponent<CurrencyManagerComponent>();
      object ret = currencyManager.CurrencyToFlashButton(cost.FirstOrDefault(), null);

      return ret;
    }

    [RPC]
    public bool ResetMedals(int numMedals)
    {
      // Goes through the command gate; a rejected command returns false and leaves the count
      // unchanged.
      if(!this.Command("ResetMedals", numMedals))
        return false;

      // Goes through the NumMedals setter, so the league update and the event run only if the
      // count changes.
      NumMedals = numMedals;
      return true;
    }

    public int PreviousNumMedals { get { return previousNumMedals; } set { previousNumMedals = value; } }

    [RPC]
    public bool CommandAddNumMedals(int medalsToAdd)
    {
      if(!this.CheatCommand("CommandAddNumMedals", medalsToAdd))
        return false;

      AddNumMedals(medalsToAdd);
      return true;
    }

    /// <summary>
    /// Analytics are sent only for the player's own profile. A zero or negative amount is reported
    /// as "used"; zero also leaves NumMedals unchanged, so no event is raised.
    /// </summary>
    public void AddNumMedals(int medalsToAdd)
    {
      NumMedals += medalsToAdd;

      if(!IsOpponent())
      {
        if(medalsToAdd > 0)
        {
          Scene.CRM.ItemAcquired("Medal");
        }
        else
        {
          Scene.CRM.ItemUsed("Medal");
        }
      }

    }

    [RPC]
    public bool AddLifetimeMedals(int medalsToAdd)
    {
      // Lifetime medals change only through this gated path and raise no event.
      if(!this.Command("AddLifetimeMedals", medalsToAdd))
        return false;

      LifetimeMedals += medalsToAdd;
      return true;
    }

    public int MatchmakingChannel { get { return matchmakingChannel; } set { matchmakingChannel = value; } }

    /// <summary>
    /// Stores the HUD portrait position on the XP resource. The invariant culture makes a string
    /// value such as "1.5" parse the same in every locale.
    /// </summary>
    bool NativeSetPortraitLocation(Dictionary<string, object> location)
    {
      XP.HudLocation = new Vector2(Convert.ToSingle(location["x"], CultureInfo.InvariantCulture), Convert.ToSingle(location["y"], CultureInfo.InvariantCulture));
      return true;
    }

    #endregion

    #region XP

    public XpResource XP { get { return xp; } set { xp = value; } }

    /// <summary>
    /// Forwards subscriptions to the private xpChanged delegate.
    /// </summary>
    public event EventHandler<ProgressEventArgs> XPChanged
    {
      add { xpChanged += value; }
      remove { xpChanged -= value; }
    }

    /// <summary>
    /// Handles an XP change with the levels computed from the old XP and the current XP. It returns
    /// at once if the whole level is unchanged. Otherwise each level gained adds its RewardGems, up
    /// to three reward slots and an analytics event. The rewards go into a level-up loot chest,
    /// levelChanged is raised and the profile is saved.
    /// </summary>
    void PlayerProfileComponent_XPChanged(object sender, ProgressEventArgs e)
    {
      var oldLevel = GameMath.FloorInt(GetLevelForXP(e.OldValue));
      var level = Level;

      if(level == oldLevel)
        return;

      var rewards = new List<Reward>();
      var rewardGemsWorthPerLevel = 0;

      // Going from level 8 to 10 processes levels 9 and 10 only.
      for(int i = oldLevel + 1; i <= level; ++i)
      {
        rewardGemsWorthPerLevel += Database.ForceConvert<int>(table.GetCellByFieldValue<int>("Level", i, "RewardGems"));
        //parsing the levelup params for level i
        //create a temp row
        var tempLevelupTableRow = new RewardTableComponent.RewardRow() { ID = "LevelUp-L" + i, Rewards = new List<RewardTableComponent.RewardRow.RewardDescription>() };
        //For each reward in this reward row add a new reward to the list
        for(int j = 1; j <= 3; ++j)
        {
          string strJ = j.ToString();
          var rewardtype = table.GetCellByFieldValue<int>("Level", i, "RewardType" + strJ) as string;
          if(rewardtype != null)
          {
            rewardtype = rewardtype.Trim();
          }

          if(!string.IsNullOrEmpty(rewardtype))
          {
            tempLevelupTableRow.Rewards.Add(new RewardTableComponent.RewardRow.RewardDescription(rewardtype,
                            Database.ForceConvert<int>(table.GetCellByFieldValue<int>("Level", i, "Amount" + strJ)),
                            ((table.GetCellByFieldValue<int>("Level", i, "CardRarity" + strJ)) as string).Trim(),
                            ((table.GetCellByFieldValue<int>("Level", i, "CardType" + strJ)) as string).Trim(),
                            ((table.GetCellByFieldValue<int>("Level", i, "CardID" + strJ)) as string).Trim()
                            ));
          }
        }
        //then generate a list of all rewards from parsing the levelup params
        rewards.AddRange(tempLevelupTableRow.CreateRewards(Scene, null));
      }

      bool shouldRunInAppReview = false;

      // This range includes oldLevel, so going from 19 to 21 or from 20 to 21 both reach a
      // multiple of 10 and request the rating prompt once.
      for(int i = oldLevel; i <= level; ++i)
      {
        if(i % 10 == 0)
        {
          shouldRunInAppReview = true;
          break;
        }
      }

      for(int i = oldLevel + 1; i <= level; ++i)
      {
        Scene.CRM.LevelUp(i);
      }

      if(shouldRunInAppReview)
      {
        GameRating.TryTrigger();
      }

      // Runs before the chest and the event, so features unlocked by the new level are already set
      // when listeners see the level change.
      UpdateUnlockedWorldMapFeatures();

      GetComponent<LootChestsComponent>().AddLevelUpLootChest(rewards, rewardGemsWorthPerLevel);

      if(levelChanged != null)
      {
        levelChanged(this, new LevelUpEventArgs()
        {
          OldValue = oldLevel,
          NewValue = level,
          RewardedGems = rewardGemsWorthPerLevel
        });
      }

      // Saves the profile once all level-up state has been applied.
      profile.SaveProfile(false, false);
    }

    public int Level
    {
      get
      {
        // Whole part of the fractional level derived from XP, e.g. 7.4 gives level 7.
        return GameMath.FloorInt(GetLevelForXP(XP.Count));
      }
    }

    /// <summary>
    /// Progress through the current level, e.g. 0.4 for a computed level of 7.4.
    /// </summary>
    public float LevelProgress
    {
      get
      {
        float level;
        return GameMath.Modf(GetLevelForXP(XP.Count), out level);
      }
    }

    /// <summary>
    /// One row per level, so the row count is the highest level.
    /// </summary>
    public int MaxLevel
    {
      get
      {
        return table.Rows.Length;
      }
    }

    public int GetXPForLevel(int level)
    {
      if(table == null)
        return 0;

      // Looks up the XP threshold by interpolating the table by level; with no table it returns 0.
      return (int)table.LerpCellByFieldValue("Level", level, "XP");
    }

    public int GetXPForNextLevel()
    {
      if(table == null)
        return 0;

      // XP threshold of the level after the current one; with no table it returns 0.
      return (int)table.LerpCellByFieldValue("Level", (float)Level + 1, "XP");
    }
    #endregion

    #region WorldMapFeatures

    [Scriptable]
    public event EventHandler<WorldMapFeatureUnlockedEventArgs> OnWorldMapFeatureUnlockedBuild
    {
      add { onWorldMapFeatureUnlockedBuild += value; }
      remove { onWorldMapFeatureUnlockedBuild -= value; }
    }

    [Scriptable]
    public event EventHandler<WorldMapFeatureUnlockedEventArgs> OnWorldMapFeatureUnlockedMap
    {
      add { onWorldMapFeatureUnlockedMap += value; }
      remove { onWorldMapFeatureUnlockedMap -= value; }
    }
    public WorldMapFeatures UnlockedFeatures { get { return unlockedFeatures; } set { unlockedFeatures = value; } }

    public WorldMapFeatures UnlockedFeaturesShownInBuildPhase { get { return unlockedFeaturesShownInBuildPhase; } set { unlockedFeaturesShownInBuildPhase = value; } }
    public WorldMapFeatures UnlockedFeaturesShownInWorldMap { get { return unlockedFeaturesShownInWorldMap; } set { unlockedFeaturesShownInWorldMap = value; } }

    /// <summary>
    /// Flag test against the full unlocked set, shown or not.
    /// </summary>
    public bool IsFeatureUnlocked(WorldMapFeatures feature)
    {
      return (UnlockedFeatures).HasFlag(feature);
    }

    /// <summary>
    /// Unlocks each feature whose PlayerLevel or KeepLevel threshold is met. A threshold of 0 or
    /// less disables that path, and a feature already unlocked is skipped, so the side effects
    /// below run only on the first unlock. The TLE button is updated even when the table is absent.
    /// </summary>
    public void UpdateUnlockedWorldMapFeatures()
    {
      Database.Table worldMapFeaturesTable;

      if(Database.Tables.TryGetValue("WorldMapFeatures", out worldMapFeaturesTable))
      {
        foreach(WorldMapFeatures feature in Enum.GetValues(typeof(WorldMapFeatures)))
        {
          if(feature == WorldMapFeatures.None)
            continue;

          var playerLevel = Convert.ToInt32(worldMapFeaturesTable.GetCellByFieldValue<string>("Feature", feature.ToString(), "PlayerLevel"), CultureInfo.InvariantCulture);
          var keepLevel = Convert.ToInt32(worldMapFeaturesTable.GetCellByFieldValue<string>("Feature", feature.ToString(), "KeepLevel"), CultureInfo.InvariantCulture);
          if((playerLevel > 0 && Level >= playerLevel ||
               keepLevel > 0 && KeepLevel >= keepLevel) &&
               !(UnlockedFeatures).HasFlag(feature))
          {
            UnlockedFeatures |= feature;
            
            if(feature == WorldMapFeatures.PVP)
            {
              Scene.CRM.EnableGeolocator();
            }

            if(feature == WorldMapFeatures.NeutralPVE)
            {
              // Backdating the last addition by the full interval makes the first neutral PvE due
              // as soon as the feature unlocks.
              LastNewNeutralPVEAdded = Scene.Commander.TimeStamp - TimeSpan.FromHours(NumberOfHoursBetweenNewNeutralPVE);
            }
          }
        }
      }

      if(hud != null)
      {
        hud.ShowHideHudElement("build", "btn_TLE", UnlockedFeatures.HasFlag(WorldMapFeatures.TLE));
      }
    }

    /// <summary>
    /// Starts the build-phase announcement from the saved shown set, copied into a working value
    /// that the update below extends.
    /// </summary>
    void StartUnlockedWorldMapFeaturesShownInBuildPhaseFlow()
    {
      unlockedFeaturesShownInBuildPhaseTemporary = UnlockedFeaturesShownInBuildPhase;
      UpdateUnlockedWorldMapFeaturesShownInBuildPhase();
    }

    [Scriptable]
    public void UpdateUnlockedWorldMapFeaturesShownInBuildPhase()
    {
      foreach(WorldMapFeatures feature in Enum.GetValues(typeof(WorldMapFeatures)))
      {
        if(UnlockedFeatures.HasFlag(feature) && !unlockedFeaturesShownInBuildPhaseTemporary.HasFlag(feature))
        {
          if(feature != WorldMapFeatures.TLE || ActiveTles.Any())
          {
            unlockedFeaturesShownInBuildPhaseTemporary |= feature;

            if(onWorldMapFeatureUnlockedBuild != null)
            {
              onWorldMapFeatureUnlockedBuild(this, new WorldMapFeatureUnlockedEventArgs(feature));
            }

            return;
          }
        }
      }

      // Only update when all features have been notified!
      if(unlockedFeaturesShownInBuildPhaseTemporary == UnlockedFeatures ||
         (unlockedFeaturesShownInBuildPhaseTemporary | WorldMapFeatures.TLE) == UnlockedFeatures)
      {
        SetUnlockedFeaturesShownInBuildPhase(unlockedFeaturesShownInBuildPhaseTemporary);
      }
    }

    /// <summary>
    /// Starts the world-map announcement from the saved shown set.
    /// </summary>
    void StartUnlockedWorldMapFeaturesShownInWorldMapFlow()
    {
      unlockedFeaturesShownInWorldMapTemporary = UnlockedFeaturesShownInWorldMap;
      UpdateUnlockedWorldMapFeaturesShownInWorldMap();
    }

    [Scriptable]
    public void UpdateUnlockedWorldMapFeaturesShownInWorldMap()
    {
      foreach(WorldMapFeatures feature in Enum.GetValues(typeof(WorldMapFeatures)))
      {
        if(UnlockedFeatures.HasFlag(feature) && !unlockedFeaturesShownInWorldMapTemporary.HasFlag(feature))
        {
          if(feature != WorldMapFeatures.TLE || ActiveTles.Any())
          {
            unlockedFeaturesShownInWorldMapTemporary |= feature;

            if(onWorldMapFeatureUnlockedMap != null)
            {
              onWorldMapFeatureUnlockedMap(this, new WorldMapFeatureUnlockedEventArgs(feature));
            }
            // World-map menus stay blocked from the first announcement until every feature has
            // been shown.
            blockWorldMapMenusOpening = true;

            return;
          }
        }
      }

      // Only update when all features have been notified!
      if(unlockedFeaturesShownInWorldMapTemporary == UnlockedFeatures ||
         (unlockedFeaturesShownInWorldMapTemporary | WorldMapFeatures.TLE) == UnlockedFeatures)
      {
        blockWorldMapMenusOpening = false;
        SetUnlockedFeaturesShownInWorldMap(unlockedFeaturesShownInWorldMapTemporary);
      }
    }

    /// <summary>
    /// Saves the build-phase shown set through the command gate; a rejected command returns false
    /// and changes nothing.
    /// </summary>
    [RPC]
    bool SetUnlockedFeaturesShownInBuildPhase(WorldMapFeatures unlockedFeaturesShown)
    {
      if(!this.Command("SetUnlockedFeaturesShownInBuildPhase", unlockedFeaturesShown))
        return false;

      UnlockedFeaturesShownInBuildPhase = unlockedFeaturesShown;

      return true;
    }

    /// <summary>
    /// Saves the world-map shown set through the command gate; a rejected command returns false and
    /// changes nothing.
    /// </summary>
    [RPC]
    bool SetUnlockedFeaturesShownInWorldMap(WorldMapFeatures unlockedFeaturesShown)
    {
      if(!this.Command("SetUnlockedFeaturesShownInWorldMap", unlockedFeaturesShown))
        return false;

      UnlockedFeaturesShownInWorldMap = unlockedFeaturesShown;

      return true;

    }

    /// <summary>
    /// Build-phase announcements begin only after the level-up panel is closed.
    /// </summary>
    void HUDComponent_LevelUpPanelClosed(object sender, EventArgs args)
    {
      StartUnlockedWorldMapFeaturesShownInBuildPhaseFlow();
    }

    #endregion

    #region Battle Rewards
    public GameTrackingManagerComponent.GameMode LootLocation { get { return lootLocation; } set { lootLocation = value; } }

    public List<int> LootedResources { get { return lootedResources; } private set { lootedResources = value; } }

    public List<BattleRewards> RewardsPerBattle { get { return rewardsPerBattle; } set { rewardsPerBattle = value; } }

    /// <summary>
    /// SelectMany is lazy, so the flattened rewards reflect the battle list at the time it is
    /// enumerated.
    /// </summary>
    public IEnumerable<Reward> AllBattleRewards
    {
      get
      {
        return RewardsPerBattle.SelectMany(x => x.Rewards);
      }
    }

    /// <summary>
    /// Get-or-create: the first entry with a matching ID is returned; otherwise a new entry is
    /// appended, so later calls with that ID return the same object.
    /// </summary>
    public BattleRewards GetRewardsForBattle(string battleID)
    {
      BattleRewards battle = RewardsPerBattle.FirstOrDefault(x => x.BattleID == battleID);
      if(battle == null)
      {
        battle = new BattleRewards(battleID);
        RewardsPerBattle.Add(battle);
      }

      return battle;
    }

    #endregion Rewards

    #region Attacks
    /// <summary>
    /// Resource costs already paid for an attack.
    /// </summary>
    public List<int> ResourceAttackCostPaid { get { return resourceAttackCostPaid; } private set { resourceAttackCostPaid = value; } }
    /// <summary>
    /// Currency paid while outside the build phase.
    /// </summary>
    public List<CurrencyAmount> PaidInNonBuildPhase { get { return paidInNonBuildPhase; } set { paidInNonBuildPhase = value; } }
    #endregion



  }
}
