using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Ixtarex.Util;

namespace Game
{
	/// <summary>
	/// A barracks slot (also the hero podium and the attack pet den): it holds troops of one type,
	/// up to MaximumSize food. Training queues troops for their cost and trains them in
	/// TrainingTime each on the commander clock; the queue completes by itself in the build
	/// phase or early by skipping the timer. Cancelling refunds the queue, switching the troop
	/// type refunds the troops held. Each step raises a routed event that bubbles to the scene.
	/// </summary>
	[KeepInHeadlessMode(true)]
	[Component("Game Specific/Buildings/Training Ground")]
	class TrainingGroundComponent : Component
	{
		public class TrainingEventArgs : RoutedEventArgs
		{
		}

		public class OverflowingTroopsDestroyedEventArgs : TrainingEventArgs
		{
		}

		public class TrainingStartedEventArgs : TrainingEventArgs
		{
			public TrainingGroundComponent TrainingGround { get; set; }
			public string UnitName { get; set; }
			public bool IsHero { get; set; }
			public List<CurrencyAmount> Cost { get; set; }
			public List<CurrencyAmount> Paid { get; set; }
			public int GemsPaid { get; set; }
			/// <summary>
			/// Troops held when the training started.
			/// </summary>
			public int CurrentNumberOfTroops { get; set; }
			public int NumberOfTroopsToTrain { get; set; }
			public bool SwitchTroops { get; set; }
			public bool ReinforceAll { get; set; }
			public int NewSkinIndex { get; set; }
		}

		public class TrainingCompletedEventArgs : TrainingEventArgs
		{
			public TrainingGroundComponent TrainingGround { get; set; }
			public string UnitName { get; set; }
			public bool IsHero { get; set; }
			public TimerSkippingInfos TimerSkipping { get; set; }
			public bool SkipAll { get; set; }
		}

		public class TrainingCancelledEventArgs : TrainingEventArgs
		{
			public TrainingGroundComponent TrainingGround { get; set; }
			public string UnitName { get; set; }
			public bool IsHero { get; set; }
			public bool UseBlue { get; set; }
			/// <summary>
			/// Share of the training time already elapsed, 0 to 1.
			/// </summary>
			public float CompletionPercentage { get; set; }
			public List<CurrencyAmount> Refund { get; set; }
			public int NumberOfTroopsAtTrainingStart { get; set; }
			public bool SwitchTroops { get; set; }
			public bool ReinforceAll { get; set; }
		}

		public static readonly RoutedEvent<TrainingStartedEventArgs> TrainingStartedEvent = new RoutedEvent<TrainingStartedEventArgs>();
		public static readonly RoutedEvent<TrainingCompletedEventArgs> TrainingCompletedEvent = new RoutedEvent<TrainingCompletedEventArgs>();
		public static readonly RoutedEvent<TrainingCancelledEventArgs> TrainingCancelledEvent = new RoutedEvent<TrainingCancelledEventArgs>();
		/// <summary>
		/// Raised with the refund when switching the troop type gives back the troops held.
		/// </summary>
		public static readonly RoutedEvent<TrainingCancelledEventArgs> TroopsRefundedEvent = new RoutedEvent<TrainingCancelledEventArgs>();
		/// <summary>
		/// Raised when only the skin of the troops held changes.
		/// </summary>
		public static readonly RoutedEvent<TrainingStartedEventArgs> SkinSwitchedEvent = new RoutedEvent<TrainingStartedEventArgs>();
		public static readonly RoutedEvent<TrainingEventArgs> TroopsClearedEvent = new RoutedEvent<TrainingEventArgs>();
		public static readonly RoutedEvent<OverflowingTroopsDestroyedEventArgs> OverflowingTroopsDestroyedEvent = new RoutedEvent<OverflowingTroopsDestroyedEventArgs>();

		private static readonly string[] BoosterCategories = new[] { "Troops", "AllBattleUnits" };

		/// <summary>
		/// The troop objects shown at the ground in the build phase.
		/// </summary>
		protected readonly List<GameObject> troops = new List<GameObject>();
		protected bool spawnVfxPlayed;
		protected float spawnVfxTimer;

		private TroopsTypeComponent troopsType;
		private bool troopsGrabbed;
		private object hudTrainListener;
		private TimerSkippingInfos completingTimerSkipping;

		public TrainingGroundComponent()
		{
			NodeIndex = -1;
			CurrentSoldierType = -1;
			CurrentSoldierSkin = "Default";
			CurrentSoldierLevel = 1;
			MaximumSize = 20;
			SpawnVfxDelay = 0.5f;
			TrainingStartTimeStamp = DateTime.MinValue;
			LastBuildAction = GameTrackingManagerComponent.BuildAction.TRAIN_TROOPS;
		}

		/// <summary>
		/// The slot of this ground; the troops it trains and the deploy node that takes them
		/// carry the same index.
		/// </summary>
		public int NodeIndex { get; set; }

		/// <summary>
		/// Capacity in food: a troop takes its UnitSize.
		/// </summary>
		public int MaximumSize { get; set; }

		/// <summary>
		/// Where the troops held are shown.
		/// </summary>
		public GameObject TroopContainer { get; set; }

		public float SpawnVfxDelay { get; set; }

		public bool DisableUserInteraction { get; set; }

		[DoNotSerialize]
		public bool ShowNotificationIcon { get; set; }

		// Saved state.
		public int CurrentSoldierType { get; set; }
		public string CurrentSoldierSkin { get; set; }
		public int CurrentSoldierLevel { get; set; }
		public int NumberTroopsBuilt { get; set; }
		public int NumberOfTroopsToBuild { get; set; }
		public DateTime TrainingStartTimeStamp { get; set; }
		public float TrainingDurationSeconds { get; set; }
		public List<CurrencyAmount> TrainingQueueCost { get; set; }
		public GameTrackingManagerComponent.BuildAction LastBuildAction { get; set; }

		public bool InTraining
		{
			get { return NumberOfTroopsToBuild > 0; }
		}

		public bool IsSummoning
		{
			get { return InTraining; }
		}

		public bool Empty
		{
			get { return NumberTroopsBuilt <= 0; }
		}

		public bool HasTroop
		{
			get { return CurrentSoldierType != -1 && NumberTroopsBuilt > 0; }
		}

		/// <summary>
		/// How many troops of the current type fit; a ground without a type holds none.
		/// </summary>
		public int MaximumNumberOfTroops
		{
			get
			{
				var infos = CurrentInfos;
				return infos != null ? CapacityFor(infos) : 0;
			}
		}

		public bool Full
		{
			get { return CurrentSoldierType != -1 && NumberTroopsBuilt >= MaximumNumberOfTroops; }
		}

		public bool QueueFull
		{
			get { return CurrentSoldierType != -1 && NumberTroopsBuilt + NumberOfTroopsToBuild >= MaximumNumberOfTroops; }
		}

		public bool CanReinforce
		{
			get
			{
				var infos = CurrentInfos;
				return infos != null && !infos.Locked && !InTraining && !Full;
			}
		}

		public ConstantTime TrainingTimeRemaining
		{
			get
			{
				if (!InTraining)
					return ConstantTime.Zero;
				var elapsed = (float)(Scene.Commander.TimeStamp - TrainingStartTimeStamp).TotalSeconds;
				return ConstantTime.FromSeconds(TrainingDurationSeconds - elapsed);
			}
		}

		/// <summary>
		/// What the troops missing to fill the ground cost.
		/// </summary>
		public List<CurrencyAmount> ReinforceCost
		{
			get
			{
				var infos = CurrentInfos;
				return infos != null ? infos.Cost.Multiply(MissingTroops) : new List<CurrencyAmount>();
			}
		}

		public ConstantTime ReinforceTime
		{
			get
			{
				var infos = CurrentInfos;
				return infos != null ? ConstantTime.FromSeconds(infos.TrainingTime.Seconds * MissingTroops) : ConstantTime.Zero;
			}
		}

		/// <summary>
		/// The gems that skipping the running training costs.
		/// </summary>
		public CurrencyAmount TroopQueueCost
		{
			get
			{
				if (!InTraining)
					return new CurrencyAmount { Currency = "Gem", Amount = 0 };
				var gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
				return new CurrencyAmount { Currency = "Gem", Amount = gemConverter.ConvertTimeToGemWithCostReductionBooster(TrainingTimeRemaining, BoosterType.Training, BoosterCategories, ConvertionType.Training) };
			}
		}

		private int MissingTroops
		{
			get { return Math.Max(0, MaximumNumberOfTroops - NumberTroopsBuilt - NumberOfTroopsToBuild); }
		}

		private TroopsTypeComponent.TroopInfos CurrentInfos
		{
			get { return CurrentSoldierType != -1 && TroopsType != null ? TroopsType.GetTroopInfos(CurrentSoldierType) : null; }
		}

		private TroopsTypeComponent TroopsType
		{
			get
			{
				if (troopsType == null && Scene.GetGameplay() != null)
					troopsType = Scene.GetGameplay().GetComponent<TroopsTypeComponent>();
				return troopsType;
			}
		}

		private bool IsHeroGround
		{
			get { return GetComponent<HeroPodiumComponent>() != null; }
		}

		/// <summary>
		/// The grounds that train ordinary troops: not the hero podium, the pet den or the guild
		/// camp.
		/// </summary>
		public static IEnumerable<TrainingGroundComponent> GetTroopTrainingGrounds(IEnumerable<TrainingGroundComponent> trainingGrounds)
		{
			return trainingGrounds.Where(x => x.GetComponent<HeroPodiumComponent>() == null
				&& x.GetComponent<AttackPetDenComponent>() == null
				&& x.GetComponent<GuildBoatComponent>() == null
				&& !(x is GuildTrainingGroundComponent));
		}

		public static IEnumerable<TrainingGroundComponent> GetTroopTrainingGrounds(Scene scene)
		{
			return GetTroopTrainingGrounds(scene.EnumerateActiveComponents<TrainingGroundComponent>());
		}

		public override void OnStart()
		{
			base.OnStart();

			spawnVfxTimer = SpawnVfxDelay;

			if (!Scene.Headless)
			{
				var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
				if (hud != null)
					hudTrainListener = hud.OverrideNativeFunction("NativeTrainTroops", new Func<int, int, string, bool>(NativeTrainTroops), false, false);
			}
		}

		public override void OnStop()
		{
			base.OnStop();

			if (hudTrainListener != null)
			{
				var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
				if (hud != null)
					hud.RemoveNativeFunctionOverride(hudTrainListener);
				hudTrainListener = null;
			}
			troops.Clear();
			troopsGrabbed = false;
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			if (!troopsGrabbed)
			{
				troopsGrabbed = true;
				GrabTroops();
			}

			if (Scene.Headless)
				return;

			if (!spawnVfxPlayed && !IsSummoning && troops.Count > 0 && Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase == PhaseComponent.Phase.Build)
			{
				if ((spawnVfxTimer -= Scene.DeltaTime.Seconds) <= 0f)
					StartSpawnEffect();
			}
		}

		/// <summary>
		/// The queue completes by itself only in the build phase; an overdue one waits for it.
		/// Troops beyond the capacity (after the ground shrank) are removed.
		/// </summary>
		public override void OnConstantUpdate()
		{
			base.OnConstantUpdate();

			if (Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build)
				return;

			if (InTraining && TrainingTimeRemaining <= ConstantTime.Zero)
				CompleteTraining(new TimerSkippingInfos(TimerSkippingMethod.NotSkipped, ConstantTime.Zero), false);

			if (!InTraining && CurrentSoldierType != -1 && NumberTroopsBuilt > MaximumNumberOfTroops)
			{
				int destroyed = NumberTroopsBuilt - MaximumNumberOfTroops;
				NumberTroopsBuilt = MaximumNumberOfTroops;
				RemoveShownTroops(destroyed);
				RaiseEvent(OverflowingTroopsDestroyedEvent, new OverflowingTroopsDestroyedEventArgs());
			}
		}

		/// <summary>
		/// Collects the troop objects of this slot and shows them at the ground.
		/// </summary>
		public virtual void GrabTroops()
		{
			troops.Clear();
			troops.AddRange(Scene.EnumerateActiveComponents<SoldierComponent>()
				.Where(x => !x.IsDefensive && x.NodeIndex == NodeIndex && x.NodeIndex != -1)
				.Select(x => x.GameObject));
			PlaceTroops();
		}

		public void StartSpawnEffect()
		{
			spawnVfxPlayed = true;
			spawnVfxTimer = SpawnVfxDelay;

			var infos = CurrentInfos;
			if (Scene.Headless || infos == null || infos.SpawnVFX == null)
				return;

			foreach (var troop in troops)
				Scene.Root.AddGameObject(infos.SpawnVFX, troop.WorldPosition);
		}

		/// <summary>
		/// Starts training enough troops of the given type to fill the ground, paying their
		/// cost (the part the player lacks in gems). A different type first gives back the troops
		/// held, refunded; a hero of the same type in another skin only switches the skin.
		/// </summary>
		[RPC]
		public bool TrainTroops(int troopType, string skin, bool reinforceAll)
		{
			if (InTraining || DisableUserInteraction)
				return false;

			var infos = TroopsType.GetTroopInfos(troopType);
			if (infos == null || infos.Locked)
				return false;

			if (troopType == CurrentSoldierType && skin != CurrentSoldierSkin && Full)
				return SwitchSkin(skin);

			bool switchTroops = CurrentSoldierType != -1 && troopType != CurrentSoldierType && NumberTroopsBuilt > 0;
			int count = CapacityFor(infos);
			if (!switchTroops && troopType == CurrentSoldierType)
				count -= NumberTroopsBuilt;
			if (count <= 0)
				return false;

			var cost = infos.Cost.Multiply(count);
			List<CurrencyAmount> paid;
			int gemsPaid;
			if (!CanPay(cost, out paid, out gemsPaid))
				return false;

			if (!this.Command("TrainTroops", troopType, skin, reinforceAll))
				return false;

			Pay(paid, gemsPaid);

			if (switchTroops)
				RefundTroopsHeld();

			int troopsAtStart = troopType == CurrentSoldierType ? NumberTroopsBuilt : 0;

			CurrentSoldierType = troopType;
			CurrentSoldierSkin = skin ?? "Default";
			CurrentSoldierLevel = infos.Level;
			NumberOfTroopsToBuild = count;
			TrainingStartTimeStamp = Scene.Commander.TimeStamp;
			TrainingDurationSeconds = infos.TrainingTime.Seconds * count;
			TrainingQueueCost = paid;
			LastBuildAction = reinforceAll ? GameTrackingManagerComponent.BuildAction.REINFORCE_ALL_TROOPS
				: switchTroops ? (IsHeroGround ? GameTrackingManagerComponent.BuildAction.SWITCH_HERO : GameTrackingManagerComponent.BuildAction.SWITCH_TROOPS)
				: troopsAtStart == 0 ? (IsHeroGround ? GameTrackingManagerComponent.BuildAction.SUMMON_HERO : GameTrackingManagerComponent.BuildAction.TRAIN_TROOPS)
				: GameTrackingManagerComponent.BuildAction.ADD_TROOPS;

			RaiseEvent(TrainingStartedEvent, new TrainingStartedEventArgs
			{
				TrainingGround = this,
				UnitName = infos.UnitCodeName,
				IsHero = TroopsType.IsHero(troopType),
				Cost = cost,
				Paid = paid,
				GemsPaid = gemsPaid,
				CurrentNumberOfTroops = troopsAtStart,
				NumberOfTroopsToTrain = count,
				SwitchTroops = switchTroops,
				ReinforceAll = reinforceAll,
				NewSkinIndex = SkinIndex(infos, CurrentSoldierSkin)
			});

			return true;
		}

		/// <summary>
		/// Adds troops at once, without cost. forcedSoldierType and forcedSoldierLevel replace the
		/// current type and level when given. The ground never holds more than it fits.
		/// </summary>
		public virtual void TrainTroopsNow(int numOfTroopsToTrain, bool skipTimer = false, bool skipAll = false, int gemCost = 0, int forcedSoldierType = -1, int forcedSoldierLevel = -1)
		{
			if (forcedSoldierType != -1 && forcedSoldierType != CurrentSoldierType)
			{
				ClearTroops(false);
				CurrentSoldierType = forcedSoldierType;
			}

			var infos = CurrentInfos;
			if (infos == null)
				return;

			if (forcedSoldierLevel != -1)
				CurrentSoldierLevel = forcedSoldierLevel;

			int added = Math.Max(0, Math.Min(numOfTroopsToTrain, MaximumNumberOfTroops - NumberTroopsBuilt));
			NumberTroopsBuilt += added;
			SpawnShownTroops(infos, added);

			RaiseEvent(TrainingCompletedEvent, new TrainingCompletedEventArgs
			{
				TrainingGround = this,
				UnitName = infos.UnitCodeName,
				IsHero = TroopsType.IsHero(CurrentSoldierType),
				TimerSkipping = completingTimerSkipping ?? (skipTimer ? new TimerSkippingInfos(TimerSkippingMethod.Gems, ConstantTime.Zero, gemCost) : new TimerSkippingInfos(TimerSkippingMethod.NotSkipped, ConstantTime.Zero)),
				SkipAll = skipAll
			});
		}

		/// <summary>
		/// Removes the troops held. keepSoldierType false also forgets the troop type.
		/// </summary>
		public void ClearTroops(bool keepSoldierType = true)
		{
			RemoveShownTroops(troops.Count);
			NumberTroopsBuilt = 0;
			if (!keepSoldierType)
			{
				CurrentSoldierType = -1;
				CurrentSoldierSkin = "Default";
			}

			RaiseEvent(TroopsClearedEvent, new TrainingEventArgs());
		}

		/// <summary>
		/// Asks the player to confirm; the training is cancelled only on a confirming answer.
		/// </summary>
		public void CancelTrainingPrompt()
		{
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud == null)
				return;

			object popupListener = null;
			popupListener = hud.AddEventListener("CANCEL_TRAINING_PROMPT", (Action<Dictionary<string, object>>)(answer =>
			{
				if ((bool)answer["confirmed"])
					CancelTraining();
				hud.RemoveEventListener(popupListener);
			}));

			hud.DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON", new
			{
				userData = (object)"CANCEL_TRAINING_PROMPT",
				text = LocalizationManager.ResolveStringId("menu.CancelTrainingDesc"),
				title = LocalizationManager.ResolveStringId("menu.CancelTrainingTitle")
			});
		}

		/// <summary>
		/// Gives back the whole cost of the queue, even beyond the storage limits, and empties
		/// the queue; the troops already held stay.
		/// </summary>
		[RPC]
		public bool CancelTraining()
		{
			if (!InTraining)
				return false;

			if (!this.Command("CancelTraining"))
				return false;

			var infos = CurrentInfos;
			var refund = Refund(TrainingQueueCost);
			float completion = TrainingDurationSeconds > 0f ? GameMath.Clamp01(1f - TrainingTimeRemaining.Seconds / TrainingDurationSeconds) : 1f;

			RaiseEvent(TrainingCancelledEvent, new TrainingCancelledEventArgs
			{
				TrainingGround = this,
				UnitName = infos != null ? infos.UnitCodeName : "",
				IsHero = TroopsType.IsHero(CurrentSoldierType),
				UseBlue = IsBlueSkin(infos, CurrentSoldierSkin),
				CompletionPercentage = completion,
				Refund = refund,
				NumberOfTroopsAtTrainingStart = NumberTroopsBuilt,
				ReinforceAll = LastBuildAction == GameTrackingManagerComponent.BuildAction.REINFORCE_ALL_TROOPS
			});

			NumberOfTroopsToBuild = 0;
			TrainingDurationSeconds = 0f;
			TrainingQueueCost = null;
			TrainingStartTimeStamp = DateTime.MinValue;
			if (NumberTroopsBuilt == 0)
			{
				CurrentSoldierType = -1;
				CurrentSoldierSkin = "Default";
			}
			return true;
		}

		/// <summary>
		/// When no popup is shown, the skip is carried out directly.
		/// </summary>
		public void SkipTimerPrompt()
		{
			HUDComponent hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud == null || !InTraining)
				return;

			object popupListener = null;
			popupListener = hud.AddEventListener("SKIP_TIMER_PROMPT", (Action<Dictionary<string, object>>)(answer =>
			{
				if ((bool)answer["result"])
					SkipTimerCommand();
				hud.RemoveEventListener(popupListener);
			}));

			if (hud.ShowSkipTimerPopup(TrainingTimeRemaining, "menu.TroopsLabel", "menu.TrainWord", HUDComponent.SkipTimerType.TrainTroops, BoosterCategories, "menu.SkipTimer") == false)
			{
				hud.RemoveEventListener(popupListener);
				SkipTimerCommand();
			}
		}

		/// <summary>
		/// Pays the gem value of the remaining time and completes the training. When gems are
		/// short, nothing is removed and the no-gems event carries the missing amount.
		/// </summary>
		[RPC]
		public bool SkipTimerCommand()
		{
			if (!InTraining)
				return false;

			if (!this.Command("SkipTimerCommand"))
				return false;

			int gemCost = TroopQueueCost.Amount;
			if (!HasGems(gemCost))
				return false;

			Scene.GetPlayer().GetComponent<PlayerProfileComponent>().RemoveGems(gemCost);
			CompleteTraining(new TimerSkippingInfos(TimerSkippingMethod.Gems, TrainingTimeRemaining, gemCost), false);
			return true;
		}

		/// <summary>
		/// Completes the training at no cost (boosters and rewards).
		/// </summary>
		public void SkipTimerFree()
		{
			if (!InTraining)
				return;

			CompleteTraining(new TimerSkippingInfos(TimerSkippingMethod.SkipGift, TrainingTimeRemaining, 0), false);
		}

		/// <summary>
		/// Fills the ground at once for the gem value of the missing troops' cost and time (or of
		/// the remaining time when training). Returns false when gems are short.
		/// </summary>
		public bool ReinforceImmediatelyWithGems()
		{
			var infos = CurrentInfos;
			if (infos == null || Full)
				return false;

			var gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
			int gemCost = InTraining ? TroopQueueCost.Amount : gemConverter.ConvertInstantTrainCostToGem(ReinforceCost, ReinforceTime, BoosterCategories);

			if (!HasGems(gemCost))
				return false;
			Scene.GetPlayer().GetComponent<PlayerProfileComponent>().RemoveGems(gemCost);

			if (InTraining)
				CompleteTraining(new TimerSkippingInfos(TimerSkippingMethod.InstantGems, TrainingTimeRemaining, gemCost), false);
			if (!Full)
				TrainTroopsNow(MaximumNumberOfTroops - NumberTroopsBuilt, true, false, InTraining ? 0 : gemCost);
			return true;
		}

		/// <summary>
		/// True when the ground is full of troops of at least this level.
		/// </summary>
		public bool IsTrainingGroundFull(int troopLevel)
		{
			return Full && CurrentSoldierLevel >= troopLevel;
		}

		/// <summary>
		/// Cheat: fills the ground with troops of the given type.
		/// </summary>
		public void DebugAddTroops(int troopType)
		{
			if (InTraining)
				CompleteTraining(new TimerSkippingInfos(TimerSkippingMethod.SkipGift, TrainingTimeRemaining, 0), false);

			var infos = TroopsType.GetTroopInfos(troopType);
			if (infos == null)
				return;

			TrainTroopsNow(CapacityFor(infos), true, false, 0, troopType);
		}

		public void ShowTrainingMenu()
		{
			ShowMenu("SHOW_TRAINING_MENU");
		}

		public void ShowHeroMenu()
		{
			ShowMenu("SHOW_HEROES_SUMMONING_MENU");
		}

		public void ShowPetMenu()
		{
			ShowMenu("SHOW_PETS_SUMMONING_MENU");
		}

		private void ShowMenu(string eventName)
		{
			ShowNotificationIcon = false;

			var hud = Scene.GetGameplay().GetComponent<HUDComponent>();
			if (hud == null)
				return;

			hud.DispatchEvent(eventName, new
			{
				show = true,
				objectID = GetComponent<IdComponent>().ComponentId,
				troopType = CurrentSoldierType,
				skin = CurrentSoldierSkin,
				troops = NumberTroopsBuilt,
				maxTroops = MaximumNumberOfTroops,
				inTraining = InTraining,
				timeRemaining = TrainingTimeRemaining.Seconds
			});
		}

		/// <summary>
		/// The menu's answer. Every ground registers it, so each one answers only for its own
		/// component id.
		/// </summary>
		private bool NativeTrainTroops(int objectId, int troopType, string skin)
		{
			if (objectId != GetComponent<IdComponent>().ComponentId)
				return false;

			return TrainTroops(troopType, skin, false);
		}

		[RPC]
		private bool SwitchSkin(string skin)
		{
			if (!this.Command("SwitchSkin", skin))
				return false;

			var infos = CurrentInfos;
			CurrentSoldierSkin = skin;
			foreach (var troop in troops)
			{
				var skinComponent = troop.GetComponent<SkinComponent>();
				if (skinComponent != null)
					skinComponent.CurrentSkin = skin;
			}

			RaiseEvent(SkinSwitchedEvent, new TrainingStartedEventArgs
			{
				TrainingGround = this,
				UnitName = infos.UnitCodeName,
				IsHero = TroopsType.IsHero(CurrentSoldierType),
				CurrentNumberOfTroops = NumberTroopsBuilt,
				NewSkinIndex = SkinIndex(infos, skin)
			});
			return true;
		}

		private void CompleteTraining(TimerSkippingInfos timerSkipping, bool skipAll)
		{
			int count = NumberOfTroopsToBuild;

			NumberOfTroopsToBuild = 0;
			TrainingDurationSeconds = 0f;
			TrainingQueueCost = null;
			TrainingStartTimeStamp = DateTime.MinValue;

			// The completed event reports how the timer ended, with the time that was left.
			completingTimerSkipping = timerSkipping;
			TrainTroopsNow(count, timerSkipping.Skipped, skipAll, timerSkipping.Cost);
			completingTimerSkipping = null;
			spawnVfxPlayed = false;
		}

		/// <summary>
		/// Gives back what the troops held cost and removes them, before training another type.
		/// </summary>
		private void RefundTroopsHeld()
		{
			var infos = CurrentInfos;
			var refund = infos != null ? Refund(infos.Cost.Multiply(NumberTroopsBuilt)) : new List<CurrencyAmount>();

			RaiseEvent(TroopsRefundedEvent, new TrainingCancelledEventArgs
			{
				TrainingGround = this,
				UnitName = infos != null ? infos.UnitCodeName : "",
				IsHero = TroopsType.IsHero(CurrentSoldierType),
				UseBlue = IsBlueSkin(infos, CurrentSoldierSkin),
				CompletionPercentage = 1f,
				Refund = refund,
				NumberOfTroopsAtTrainingStart = NumberTroopsBuilt,
				SwitchTroops = true
			});

			ClearTroops(false);
		}

		private List<CurrencyAmount> Refund(List<CurrencyAmount> amount)
		{
			if (amount == null || amount.Count == 0)
				return new List<CurrencyAmount>();

			var currencyManager = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
			return currencyManager.AddCurrency(amount.Copy());
		}

		/// <summary>
		/// The whole price when the player has it; otherwise the part the player has, plus the
		/// missing part in gems when it can be converted and the gems are there.
		/// </summary>
		private bool CanPay(List<CurrencyAmount> cost, out List<CurrencyAmount> paid, out int gemsPaid)
		{
			paid = cost;
			gemsPaid = 0;

			var currencyManager = Scene.GetGameplay().GetComponent<CurrencyManagerComponent>();
			List<CurrencyAmount> missing;
			if (currencyManager.HasCurrency(cost, out missing))
				return true;

			var gemConverter = Scene.GetGameplay().GetComponent<GemConverterComponent>();
			if (!gemConverter.CanBeConverted(missing))
				return false;

			gemsPaid = gemConverter.ConvertCurrencyToGem(missing);
			paid = cost.Substract(missing);
			return HasGems(gemsPaid);
		}

		/// <summary>
		/// False, with the no-gems event carrying the missing amount, when the player has fewer gems.
		/// </summary>
		private bool HasGems(int gemCost)
		{
			var playerProfile = Scene.GetPlayer().GetComponent<PlayerProfileComponent>();
			if (playerProfile.Gems >= gemCost)
				return true;
			playerProfile.DispatchEventNoGems(gemCost - playerProfile.Gems);
			return false;
		}

		private void Pay(List<CurrencyAmount> paid, int gemsPaid)
		{
			Scene.GetGameplay().GetComponent<CurrencyManagerComponent>().RemoveCurrency(paid);
			if (gemsPaid > 0)
				Scene.GetPlayer().GetComponent<PlayerProfileComponent>().RemoveGems(gemsPaid);
		}

		/// <summary>
		/// How many troops of this kind fit: each takes its UnitSize of food.
		/// </summary>
		private int CapacityFor(TroopsTypeComponent.TroopInfos infos)
		{
			return infos.UnitSize > 0 ? MaximumSize / infos.UnitSize : MaximumSize;
		}

		private void SpawnShownTroops(TroopsTypeComponent.TroopInfos infos, int count)
		{
			if (infos.Template == null || Scene.GetGlobalComponent<PhaseComponent>().CurrentPhase != PhaseComponent.Phase.Build)
				return;

			for (int i = 0; i < count; i++)
			{
				GameObject go = Scene.Root.AddGameObject(infos.Template, options: CreateOptions.SuspendCreate);

				var soldier = go.GetComponent<SoldierComponent>();
				if (soldier != null)
				{
					soldier.NodeIndex = NodeIndex;
					soldier.Donated = this is GuildTrainingGroundComponent;
				}

				var skin = go.GetComponent<SkinComponent>();
				if (skin != null)
					skin.CurrentSkin = CurrentSoldierSkin;

				var upgrade = go.GetComponent<UpgradeComponent>();
				if (upgrade != null)
					upgrade.Level = CurrentSoldierLevel;

				go.FinishCreate();
				troops.Add(go);
			}
			PlaceTroops();
		}

		private void RemoveShownTroops(int count)
		{
			for (int i = 0; i < count && troops.Count > 0; i++)
			{
				var troop = troops[troops.Count - 1];
				troops.RemoveAt(troops.Count - 1);
				troop.Destroy();
			}
		}

		/// <summary>
		/// Lines the troops up in rows of four around the container (or the ground itself).
		/// </summary>
		private void PlaceTroops()
		{
			Vector3 center = TroopContainer != null ? TroopContainer.WorldPosition : GameObject.WorldPosition;
			for (int i = 0; i < troops.Count; i++)
			{
				int row = i / 4;
				float column = (i % 4) - 1.5f;
				troops[i].WorldPosition = center + new Vector3(column, 0f, row - 1.5f);
			}
		}

		private static int SkinIndex(TroopsTypeComponent.TroopInfos infos, string skin)
		{
			return infos != null && infos.Skins != null ? infos.Skins.FindIndex(x => x.SkinID == skin) : -1;
		}

		private static bool IsBlueSkin(TroopsTypeComponent.TroopInfos infos, string skin)
		{
			if (infos == null || infos.Skins == null)
				return false;
			var found = infos.Skins.FirstOrDefault(x => x.SkinID == skin);
			return found != null && found.Blue;
		}
	}
}
