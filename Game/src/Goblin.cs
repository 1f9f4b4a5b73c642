/*
 * Runs one goblin that moves from Waiting to OnMission to PendingReward, and is destroyed after
 * its rewards are claimed or when it stands unused in Waiting. Init sets the cost, rewards and
 * standby deadline. OnStart converts any serialized Cost, adds the progress bar and IdComponent,
 * and looks up gameplay components. OnPostStart then subscribes HUD events whose names end in that
 * component id. On clients, OnUpdate polls the timers and the panel flag, and moves the state
 * through the RPC commands, which share currentState, the deadlines and the currency lists. Every
 * write to CurrentState replaces the child visual template and refreshes the idle animation clips.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Component = Ixtarex.Engine.Component;
using System.Linq;

using Ixtarex.Engine;

using Game.Components.Utils;

using Ixtarex.Util;

using JsonFx.Json;

namespace Game
{
	[KeepInHeadlessMode (true)]
	[Component ("Game Specific/Goblins/Goblin")]
	public class Goblin: Component
	{
		/// <summary>
		/// Raised by ClaimRewardsCmd after every pending reward has been claimed and before the
		/// state goes back to Waiting.
		/// </summary>
		public static readonly RoutedEvent<RoutedEventArgs> OnGoblinRewardsCollected = new RoutedEvent<RoutedEventArgs> ();
		/// <summary>
		/// Raised by SendOnMissionCmd after payment succeeds and MissionEndTime is set, just before
		/// the state becomes OnMission.
		/// </summary>
		public static readonly RoutedEvent<RoutedEventArgs> OnSendGoblinOnMission = new RoutedEvent<RoutedEventArgs> ();

		/// <summary>
		/// State of the goblin 
		/// </summary>
		public enum State
		{
			/// <summary>
			/// Waiting player to send him on a mission
			/// </summary>
			Waiting,

			/// <summary>
			/// On a mission until a few hours
			/// </summary>
			OnMission,

			/// <summary>
			/// The goblin is back, and has rewards to give to the player
			/// </summary>
			PendingReward
		}

		/// <summary>
		/// Defaults to Waiting, the first enum value; the class only writes it through the
		/// CurrentState setter.
		/// </summary>
		private Game.Goblin.State currentState;
		public event System.EventHandler OnDestruction;

		/// <summary>
		/// Animator found on the first child of the current template; it is set only for Waiting
		/// and PendingReward and cleared whenever the template is replaced, so OnMission has none
		/// and idle cycling stops.
		/// </summary>
		private EmbeddedAnimatorComponent CurrentEmbeddedAnimator = null;
		/// <summary>
		/// Indices of the current animator's clips whose names contain "idle_"; OnUpdate picks one
		/// at random each time a clip finishes.
		/// </summary>
		private List <int> IdleLoops = new List<int>();
		private System.Random randomAnimation = new System.Random ();

		private BuildPhaseControlsComponent buildPhaseControls = null;
		private ProgressBarComponent progressBar = null;

		private IdComponent selfId = null;
		private CurrencyManagerComponent currencyManager = null;
		/// <summary>
		/// Set by StartShowOptionPannel; while true, OnUpdate re-sends the panel every frame so it
		/// follows the goblin on screen, until HideOptionPanel or OnGoblinMissionStart clears it.
		/// </summary>
		private bool showOptionPanel;

		/// <summary>
		/// Matched to PendingRewards by index; GetResourceList reads DisplayedRewards[i] for every
		/// reward, so it must be at least as long.
		/// </summary>
		private List <bool> displayedRewards;

		[Browsable(false)] 
		public List <bool> DisplayedRewards
		{
			get { return this.displayedRewards; }
			private set { this.displayedRewards = value; }
		}

		/// <summary>
		/// Filled by Init or by deserialization; OnStart parses each entry before any reward is
		/// shown or claimed.
		/// </summary>
		private List <Reward> pendingRewards;

		public List <Reward> PendingRewards
		{
			get { return this.pendingRewards; }
			private set { this.pendingRewards = value; }
		}
		
		/// <summary>
		/// State of the goblin 
		/// </summary>
		[Browsable (false)]
		public Game.Goblin.State CurrentState {
			get {
				return currentState;
			}

			// The panel is hidden and the new template built before the field is stored, so
			// PickAppropriateAnimation works from its parameter and not from currentState.
			private set {
				HideOptionPanel ();
				PickAppropriateAnimation (value);
				currentState = value;
			}
		}

		/// <summary>
		/// Standby deadline: a Waiting goblin whose timestamp passes this makes MustDisappear true.
		/// </summary>
		private DateTime endTime;

		[Browsable (false)]
		public DateTime EndTime
		{
			get { return this.endTime; }
			private set { this.endTime = value; }
		}

		/// <summary>
		/// Deadline of the current mission; it stays at its default until a mission is sent, which
		/// IsAvailable relies on.
		/// </summary>
		private DateTime missionEndTime;

		[Browsable (false)]
		public DateTime MissionEndTime
		{
			get { return this.missionEndTime; }
			private set { this.missionEndTime = value; }
		}

		private string locationId;
		public string LocationId
		{
			get { return this.locationId; }
			set { this.locationId = value; }
		}

		/// <summary>
		/// Single-reward form of the cost; OnStart turns it into a CostCurrency entry when that
		/// list is empty, then sets it to null.
		/// </summary>
		private Reward reward;

		[DoNotSerialize]
		public Reward Cost
		{
			get { return this.reward; }
			private set { this.reward = value; }
		}

		/// <summary>
		/// Created empty by the constructor and appended to by Init; the option panel button shows
		/// only the first entry.
		/// </summary>
		private List <CurrencyAmount> currencyAmount;

		public List<CurrencyAmount> CostCurrency
		{
			get { return this.currencyAmount; }
			private set { this.currencyAmount = value; }
		} 

		/// <summary>
		/// Mission length in seconds before any rune boost; Duration divides it by 60 and works in
		/// minutes.
		/// </summary>
		private int baseDurationSecs;

		public int BaseDurationSecs
		{
			get { return this.baseDurationSecs; }
			set { this.baseDurationSecs = value; }
		}

		/// <summary>
		/// Seconds a Waiting goblin stays before its standby deadline passes.
		/// </summary>
		private int standByTimeSecs;

		public int StandbyTimeSecs
		{
			get { return this.standByTimeSecs; }
			set { this.standByTimeSecs = value; }
		}

		private Template waitingTemplate;

		public Template WaitingTemplate
		{
			get { return this.waitingTemplate; }
			set { this.waitingTemplate = value; }
		}

		private Template pendingRewardTemplate;

		public Template PendingRewardTemplate
		{
			get { return this.pendingRewardTemplate; }
			set { this.pendingRewardTemplate = value; }
		}

		private Template onMissionTemplate;

		public Template OnMissionTemplate
		{
			get { return this.onMissionTemplate; }
			set { this.onMissionTemplate = value; }
		}

		private Template spawnVFXTemplate;
		public Template SpawnVFXTemplate
		{
			get { return this.spawnVFXTemplate; }
			set { this.spawnVFXTemplate = value; }
		}

		private Template dissappearVFXTemplate;
		public Template DissappearVFXTemplate
		{
			get { return this.dissappearVFXTemplate; }
			set { this.dissappearVFXTemplate = value; }
		}

		private string monkeySFX;
		[Sound]
		public string MonkeySFX
		{
			get { return this.monkeySFX; }
			set { this.monkeySFX = value; }
		}

		private Vector3 bubbleOffset;

		public Vector3 BubbleOffset
		{
			get { return this.bubbleOffset; }
			set { this.bubbleOffset = value; }
		}

		public TimeSpan Duration
		{
			// Requires the player object to carry a RuneComponent. For example, 3600 seconds gives
			// 60 base minutes; if the ReduceMonkeyMissionTimer boost returns 45, the mission lasts
			// 45 minutes.
			get {
				var goblinSpeedClient = PlayerProfileSceneExtentions.GetPlayer (Scene, false).GetComponent<RuneComponent> ();
				bool boosted;
				TimeSpan duration = TimeSpan.FromMinutes (goblinSpeedClient.GetBoostedValue (RuneComponent.Type.ReduceMonkeyMissionTimer, BaseDurationSecs / 60f, out boosted));
				return duration;
			}
		}
		
		public bool IsAvailable {
			get {
				// Strict comparison: the goblin becomes available only once the timestamp is past
				// the mission end. An unsent goblin keeps the default MissionEndTime and counts as
				// available.
				return MissionEndTime < Scene.Commander.TimeStamp;
			}
		}
		
		public TimeSpan? RemainingTime {
			// Null once the timestamp passes EndTime; at exactly EndTime it returns zero. With the
			// end at 10:00:30 and now at 10:00:00, the result is 30 seconds.
			get {
				DateTime now = Scene.Commander.TimeStamp;
				DateTime endTime = EndTime;

				if (now <= endTime) {
					return endTime - now;
				}

				return null;
			}
		}
		
		public TimeSpan? MissionRemainingTime {
			// Same rule as RemainingTime, applied to the mission deadline; null is what OnUpdate
			// treats as mission over.
			get {
				DateTime now = Scene.Commander.TimeStamp;
				DateTime endTime = MissionEndTime;
				
				if (now <= endTime) {
					return endTime - now;
				}
				
				return null;
			}
		}
		
		public bool MustDisappear {
			get {
				// Applies only in Waiting: true when the standby time has run out or no cost was
				// ever set. Goblins that are on a mission or holding rewards never disappear
				// through this check.
				return ((!RemainingTime.HasValue || CostCurrency.Count == 0) && CurrentState == State.Waiting); 
			}
		}

		private void PlayParticleEffect (Template vfx, bool playSound = true)
		{
			// The effect is added to the scene root rather than to the goblin, so
			// InstantiateTemplate, which destroys the goblin's children, does not remove it. Sound
			// is skipped when headless or when no sound is set.
			Scene.Root.AddGameObject (vfx, GameObject.WorldPosition, null);
			if (!Scene.Headless && playSound && !string.IsNullOrEmpty (MonkeySFX))
				VoxManager.PlaySound (MonkeySFX, GameObject.WorldPosition);
		}

		private void PickAppropriateAnimation (State state)
		{
			// Replaces the visible child with the template for the new state.
			switch (state) {
				case State.Waiting:
					InstantiateTemplate (WaitingTemplate);
					break;
				case State.OnMission:
					InstantiateTemplate (OnMissionTemplate);
					break;
				case State.PendingReward:
					InstantiateTemplate (PendingRewardTemplate);
					break;
			}
			// Only these two states search for an animator; after an OnMission template it stays
			// null.
			if (state == State.Waiting || state == State.PendingReward) {
				// Takes the first child, which is the template just added because
				// InstantiateTemplate destroyed all earlier children; it requires the template to
				// create at least one child.
				CurrentEmbeddedAnimator = (EmbeddedAnimatorComponent)GameObject.Children.FirstOrDefault ().AllComponents.FirstOrDefault (x => x is EmbeddedAnimatorComponent);
				if (CurrentEmbeddedAnimator != null) {
					// Rebuilt for each template because clip indices belong to that animator.
					IdleLoops.Clear ();
					for (int i = 0; i < CurrentEmbeddedAnimator.ClipCount; i++) {
						string clipName = CurrentEmbeddedAnimator.GetClipName (i);
						if (clipName.Contains ("idle_")) {
							IdleLoops.Add (i);
						}
					}
				}
			}
		}

		private void InstantiateTemplate (Template template)
		{
			// Copies the children first because destroying them while enumerating
			// GameObject.Children would change the collection.
			List <GameObject> childs = GameObject.Children.ToList ();
			foreach (var child in childs) {
				child.Destroy ();
			}
			// Prevents a destroyed animator from being used; callers search for the new one after
			// this returns.
			CurrentEmbeddedAnimator = null;

			GameObject.AddGameObject (template, GameObject.WorldPosition);
		}

		public void Init ()
		{
			// With null rewards, Init only builds the visuals and sets whether the goblin is
			// enabled; cost, rewards and deadlines stay as they are.
			Init (null, null, null, 0, 0, 0);
		}

		public void Init (List <Reward> rewards, List <bool> displayed, string costType, int costAmount, int standByTime, int time)
		{
			// Uses the stored state, which is Waiting for a new goblin, to build its template and
			// idle list.
			PickAppropriateAnimation (CurrentState);

			if (rewards != null) {
				RewardInfos infos = Reward.GetInfos (Scene, costType, costAmount);
				// Translates the raw cost type and amount through RewardInfos and appends them, so
				// each call with rewards adds one more cost entry.
				CostCurrency.Add (new CurrencyAmount () { Currency = infos.GetRealName (costType), Amount = infos.GetRealQuantityToReward (costAmount, Scene) });

				this.BaseDurationSecs = time;
				this.StandbyTimeSecs = standByTime;
				this.PendingRewards = rewards;
				this.DisplayedRewards = displayed;

				// The cheat flag replaces the standby time with a one-minute window.
				if (Scene.GetGlobalComponent<ProfileComponent> ().CheatSkipTimer)
				{
					EndTime = Scene.Commander.TimeStamp + TimeSpan.FromMinutes (1);
				} else {
					// For example, a standByTime of 300 puts EndTime five minutes after the
					// current timestamp.
					EndTime = Scene.Commander.TimeStamp + TimeSpan.FromSeconds (this.StandbyTimeSecs);
				}
			
				PlayParticleEffect (SpawnVFXTemplate);
				// Starts on the appear clip; OnUpdate switches to a random idle clip once that
				// clip's Time reaches 1.
				if (CurrentEmbeddedAnimator != null)
					CurrentEmbeddedAnimator.CurrentClip = CurrentEmbeddedAnimator.GetClipIndex ("appear_01");
			}

			PhaseComponent.Phase phase = Scene.GetGlobalComponent<PhaseComponent> ().CurrentPhase;
			// The goblin is enabled only during the Build phase and disabled in every other phase.
			GameObject.Enabled = (phase == PhaseComponent.Phase.Build);
		}

		/// <summary>
		/// HUD floating element for the reward bubble, created lazily by ShowBubble and disposed by
		/// HideBubble.
		/// </summary>
		HUDComponent.FloatingElement bubble = null;

		public Goblin ( )
		{
			// Creating the list here lets Init, MustDisappear and OnStart use CostCurrency without
			// null checks.
			CostCurrency = new List<CurrencyAmount> ();
		}

		public override void OnStart ()
		{
			base.OnStart ();

			if (PendingRewards != null) {
				// Deserialized rewards must have their infos parsed before GetResourceList or
				// Claim reads names and quantities.
				PendingRewards.ForEach (x => x.ParseInfos (Scene));
			}
			if (Cost != null) {
				// The cost is converted only if no currency is set yet and it has a name; either
				// way Cost is cleared afterwards.
				if (CostCurrency.Count == 0 && ! string.IsNullOrEmpty (Cost.Name) ) {
					Cost.ParseInfos (Scene);
					CostCurrency = new List<CurrencyAmount> () { new CurrencyAmount () { Currency = Cost.GetRealName (), Amount = Cost.GetRealQuantityToReward (Scene) } };
				}
				Cost = null;
			}
			// Called before the IdComponent is added; this is allowed because Init without rewards
			// never reads selfId.
			Init ();
			progressBar = GameObject.AddComponent<ProgressBarComponent> ();
			selfId = GameObject.AddComponent<IdComponent> ();
			// Cached here for use by PayGems and the payment popups.
			buildPhaseControls = Scene.GetGameplay ().GetComponent<BuildPhaseControlsComponent> ();
			currencyManager = Scene.GetGameplay ().GetComponent<CurrencyManagerComponent> ();
		}

		public override void OnPostStart ()
		{
			base.OnPostStart ();
			var hud = Scene.GetGameplay ().GetComponent<HUDComponent> ();
			if (hud != null) {
				// Each event name carries this goblin's component id, so one HUD can serve many
				// goblins; selfId must already exist, which OnStart ensures.
				hud.AddEventListener ("ON_GOBLIN_MISSION_CONFIRM_" + selfId.ComponentId, new Action <System.Collections.Generic.Dictionary<string,object>> (OnGoblinMissionStart));
				hud.AddEventListener ("ON_GOBLIN_COLLECT_REWARD_" + selfId.ComponentId, new Action <System.Collections.Generic.Dictionary<string,object>> (OnGoblinTryCollectReward));
				hud.AddEventListener ("ON_CLAIM_WITHOUT_STORAGE_" + selfId.ComponentId, new Action <System.Collections.Generic.Dictionary<string,object>> (OnClaimWithoutStorage));
				hud.AddEventListener ("ON_GOBLIN_BUBBLE_CLICKED_" + selfId.ComponentId, new Action <System.Collections.Generic.Dictionary<string,object>> (OnGoblinBubbleClicked));
			}
		}

		public override void OnUpdate ()
		{
			base.OnUpdate ();
			// All per-frame logic runs only on clients; state changes go through the RPC command
			// methods.
			if (Scene.Synchronization.IsClient) {
				if (this.MustDisappear)
					SelfDestructCmd ();
				else {
					if (showOptionPanel) {
						// The option panel takes precedence over the reward bubble;
						// StartShowOptionPannel has already hidden the bubble.
						ShowOptionPanel ();
					} else if (CurrentState == State.PendingReward) {
						ShowBubble ();
					}
					if (CurrentEmbeddedAnimator != null) {
						// When the current clip's Time reaches 1, a random idle clip restarts from
						// zero. With IdleLoops {2, 5}, Next(0, 2) gives 0 or 1, which selects clip
						// 2 or clip 5.
						if (CurrentEmbeddedAnimator.Time >= 1 && IdleLoops.Count > 0) {
							int random = randomAnimation.Next (0, IdleLoops.Count);
							CurrentEmbeddedAnimator.CurrentClip = IdleLoops [random];
							CurrentEmbeddedAnimator.Time = 0;
						}
					}
					if (CurrentState == State.OnMission) {
						// A null remaining time means the mission deadline has passed, so the
						// goblin comes back with its rewards.
						if (!MissionRemainingTime.HasValue) {
							ReturnFromMissionCmd ();
						} else if (!progressBar.Progressing)
						{
							// The bar is started only when none is running, using the mission time
							// left at that moment.
							TimeSpan remainingTimeSpan = MissionRemainingTime.Value;
							Time remainingTime = Time.FromSeconds ((float)remainingTimeSpan.TotalSeconds);
							progressBar.ShowProgressBar (GameObject, remainingTime, "Menus/textures/SD/ParameterIcons/SIEGE_COOLDOWN_MONKEY.png");
						}
					}
				}
			}
		}

		public override void OnStop ()
		{
			base.OnStop ();
			// Removes the panel, the bubble and the HUD listeners, including the OnGoblinPaid
			// listener that ShowPayGemPopup may have added.
			HideOptionPanel ();
			HideBubble ();
			var hud = Scene.GetGameplay ().GetComponent<HUDComponent> ();
			if (hud != null) {
				hud.RemoveEventListener (new Action <System.Collections.Generic.Dictionary<string,object>> (OnGoblinMissionStart));
				hud.RemoveEventListener (new Action <System.Collections.Generic.Dictionary<string,object>> (OnGoblinTryCollectReward));
				hud.RemoveEventListener (new Action <System.Collections.Generic.Dictionary<string,object>> (OnClaimWithoutStorage));
				hud.RemoveEventListener (new Action <System.Collections.Generic.Dictionary<string,object>> (OnGoblinBubbleClicked));
				hud.RemoveEventListener (new Action <System.Collections.Generic.Dictionary<string,object>> (OnGoblinPaid));
			}
		}

		private void OnGoblinBubbleClicked (System.Collections.Generic.Dictionary<string, object> obj)
		{
			var notifsComponent = PlayerProfileSceneExtentions.GetPlayer (Scene, false)?.GetComponent <UnlockNotificationComponent> ();
			HUDComponent hud = Scene.GetGameplay ().GetComponent <HUDComponent> ();
			// Bubble taps are ignored while unlock popups are showing or while the HUD blocks taps
			// on bubbles.
			if ((notifsComponent != null && notifsComponent.ShowingPopups) || (hud != null && hud.ShouldBlockTapOnBubbles))
				return;
			StartShowOptionPannel ();
		}

		void OnGoblinMissionStart (System.Collections.Generic.Dictionary<string, object> obj)
		{
			// Handles the confirm button that GetButtonList offers in Waiting, then drops the
			// panel flag so OnUpdate stops re-sending the panel.
			NativeGoblinStartMission ();
			showOptionPanel = false;
		}

		void OnClaimWithoutStorage (System.Collections.Generic.Dictionary<string, object> obj)
		{
			// The resources-full popup returns "result"; only a true value claims the rewards
			// despite full storage.
			if (Convert.ToBoolean (obj ["result"], System.Globalization.CultureInfo.InvariantCulture)) {
				ClaimRewardsCmd ();
			}
		}
		
		void OnGoblinTryCollectReward (System.Collections.Generic.Dictionary<string, object> obj)
		{
			// Claims directly when every reward can be collected, which includes an empty reward
			// list. Otherwise it shows the resources-full popup, whose click comes back through
			// OnClaimWithoutStorage.
			if (PendingRewards.All (x => x.CanCollect (Scene)))
				ClaimRewardsCmd ();
			else {
				HUDComponent hud = Scene.GetGameplay ().GetComponent <HUDComponent> ();
				if (hud != null)
				{
					hud.DispatchEvent ("SHOW_RESOURCES_FULL_POPUP", new { clickAction = "ON_CLAIM_WITHOUT_STORAGE_" + selfId.ComponentId});
				}
			}
		}

		List <CurrencyAmount> GetMissingCurrencies ()
		{
			CurrencyManagerComponent currencyManager = Scene.GetGameplay ().GetComponent <CurrencyManagerComponent> ();
			List <CurrencyAmount> missingCurrencies;
			// Only the out list is used: an empty result means the cost can be paid now.
			currencyManager.HasCurrency (CostCurrency, out missingCurrencies);
			return missingCurrencies;
		}


		List<object> GetButtonList ()
		{
			List <object> list = new List<object> ();
			// PendingReward gets one collect button and Waiting gets the mission button priced
			// from the first cost entry; OnMission gets an empty list.
			switch (CurrentState) {
				case State.PendingReward:
					list.Add (new { label = "menu.ResourcesFullButton", function = "ON_GOBLIN_COLLECT_REWARD_" + selfId.ComponentId });
					break;
				case State.Waiting:
					CurrencyManagerComponent currencyManager = Scene.GetGameplay ().GetComponent <CurrencyManagerComponent> ();
					list.Add (new { label = Ixtarex.Engine.LocalizationManager.ResolveStringId ("menu.GuildRequestPopButton"), cost = currencyManager.CurrencyToFlashButton (CostCurrency.Count > 0 ? CostCurrency[0] : new CurrencyAmount ()), function = "ON_GOBLIN_MISSION_CONFIRM_" + selfId.ComponentId });
					break;
			}
			return list;
		}

		public void StartShowOptionPannel ()
		{
			// Besides setting the flag, this hides the bubble and registers this goblin as the
			// selection in the build phase controls.
			showOptionPanel = true;
			HideBubble ();
			BuildPhaseControlsComponent buildPhaseControls = Scene.GetGameplay ().GetComponent <BuildPhaseControlsComponent> ();
			buildPhaseControls.SelectedGoblin = this;
		}

		List<object> GetResourceList ()
		{
			List <object> list = new List<object> ();
			for (int i = 0; i < PendingRewards.Count; ++i) {
				Reward reward = PendingRewards[i];

				// A reward's icon is sent as an empty string unless its DisplayedRewards flag is
				// set or the goblin holds the rewards; the amount is always sent.
				list.Add (new { imageString = DisplayedRewards[i] || CurrentState == State.PendingReward ? reward.GetFlashName () : "", amount = reward.GetRealQuantityToReward (Scene) });
			}
			return list;
		}

		void ShowOptionPanel ()
		{
			HUDComponent hud = Scene.GetGameplay ().GetComponent <HUDComponent> ();
			if (hud != null) {
				// Anchors the panel 6 units above the goblin; the timer shows the boosted
				// Duration, not the raw base seconds.
				Vector2 screenPos = hud.Scene.MainCamera.WorldToScreenRatio (GameObject.WorldPosition + new Vector3 (0.0f, 6.0f, 0.0f));

				string durationText = DateTimeUtil.FormatTime (Time.FromSeconds ((float) Duration.TotalSeconds), true);
				List<object> resourcelist = GetResourceList ();
				hud.DispatchEvent ("SHOW_OPTIONS_PANEL", new {
					ID = selfId.ComponentId,
					show = true, x = screenPos.X,
					y = screenPos.Y,
					xOffset = BubbleOffset.X,
					yOffset = BubbleOffset.Y,
					scale = hud.GetElementScale (hud.ScaleSalvageablePopup),
					buttonList = GetButtonList (),
					otherArgs = new {
						resourcelist = resourcelist,
						state = (int)CurrentState,
						timer = durationText}});
			}
		}

		public void HideOptionPanel ()
		{
			var gameplay = Scene.GetGameplay ();
			if (gameplay != null) {
				var hud = gameplay.GetComponent<HUDComponent> ();
				if (hud != null) {
					// The HUD hides the panel by the same ID used to show it.
					hud.DispatchEvent ("SHOW_OPTIONS_PANEL", new {ID = selfId.ComponentId, show = false});
				}
				// The flag is cleared only when gameplay exists, even if the HUD is missing.
				showOptionPanel = false;
			}
		}

		private void ShowBubble ()
		{
			if (!Scene.Headless ) {
				HUDComponent hud = Scene.GetGameplay ().GetComponent <HUDComponent> ();
				// The bubble is anchored 12 units above the goblin; nothing is shown in headless
				// mode.
				Vector2 screenPosition = Scene.MainCamera.WorldToScreenRatio (GameObject.WorldPosition + new Vector3 (0.0f, 12.0f, 0.0f));
				float bubbleScale = hud.GetElementScale (hud.ScaleResourceCollectBubble);

				if (bubble == null) {
					int id = GetComponent <IdComponent> ().ComponentId;
					bubble = hud.CreateFloatingElement ("SHOW_RESOURCE_BUBBLE", id, new
						{ 
							ID = id, 
							resourceType = 23, 
							x = screenPosition.X, 
							y = screenPosition.Y, 
							scale = bubbleScale,
							showOuterGlow = true,
							showGlowPulsing = false,
							clickEventName = "ON_GOBLIN_BUBBLE_CLICKED_" + selfId.ComponentId
						});
				} else {
					// After the first frame, only the screen position and scale are updated on the
					// existing element.
					bubble.Character.ScreenPosition = screenPosition;
					bubble.Character.Scale = new Vector2 (bubbleScale, bubbleScale);
				}
			}
		}

		private void HideBubble ()
		{
			if (bubble != null) {
				bubble.Dispose ();
				bubble = null;
			}
		}

		public void CheatReturnFromMission ()
		{
			// ReturnFromMissionCmd moves the goblin to PendingReward first, so the claim passes
			// its state check.
			ReturnFromMissionCmd ();
			ClaimRewardsCmd ();
		}
		
		void OnGoblinPaid (System.Collections.Generic.Dictionary<string, object> args)
		{
			HUDComponent hud = Scene.GetGameplay ().GetComponent <HUDComponent> ();
			// A "result" of 1 is taken as confirmation; the currencies are checked again here
			// because the balance can change while the popup is open.
			if (Convert.ToInt32 (args ["result"], System.Globalization.CultureInfo.InvariantCulture) == 1) {
				bool hadEnough = false;
				GemConverterComponent gemConverter = Scene.GetGameplay ().GetComponent <GemConverterComponent> ();
				List <CurrencyAmount> missingCurrencies;
				if (currencyManager.HasCurrency (CostCurrency, out missingCurrencies)) {
					hadEnough = true;
				} else {
					if (gemConverter.CanBeConverted (missingCurrencies)) {
						List <CurrencyAmount> convertedMissingCurrencies = new List<CurrencyAmount> () { new CurrencyAmount () { Currency = "Gem", Amount = gemConverter.ConvertCurrencyToGem (missingCurrencies) }};
						if (currencyManager.HasCurrency (convertedMissingCurrencies)) {
							hadEnough = true;
						} else { 
							PlayerProfileComponent playerProfile = PlayerProfileSceneExtentions.GetPlayer (Scene, false).GetComponent <PlayerProfileComponent> ();
							// Reports the gem shortfall. For example, a converted need of 40 gems
							// with 25 held reports 15.
							playerProfile.DispatchEventNoGems (convertedMissingCurrencies [0].Amount - playerProfile.Gems);
						}
					}
				}
			
				if (hadEnough) {
					// SendOnMissionCmd performs the actual payment through PayGems.
					SendOnMissionCmd ();
				}
			}
			
			// Removed whatever the result, so each popup triggers this handler at most once.
			hud.RemoveEventListener (new Action<System.Collections.Generic.Dictionary<string, object>> (OnGoblinPaid));
		}

		void ShowPayGemPopup (List <CurrencyAmount> missingCurrencies)
		{
			HUDComponent hud = Scene.GetGameplay ().GetComponent <HUDComponent> ();
			GemConverterComponent gemConverter = Scene.GetGameplay ().GetComponent <GemConverterComponent> ();
			// When the shortfall can be converted, a one-shot ON_GOBLIN_PAID listener is added and
			// the gem price shown; missing resource counts are also passed to ResourcesComponent.
			if (gemConverter.CanBeConverted (missingCurrencies)) {
				CurrencyAmount convertedMissingCurrency = new CurrencyAmount () { Currency = "Gem", Amount = gemConverter.ConvertCurrencyToGem (missingCurrencies) };

				hud.AddEventListener ("ON_GOBLIN_PAID", new Action<System.Collections.Generic.Dictionary<string, object>> (OnGoblinPaid));
				hud.DispatchEvent ("SHOW_PAYGEMS_POPUP", new {
										title = Ixtarex.Engine.LocalizationManager.ResolveStringId ("menu.MissingResourcesTitle"),
										message = Ixtarex.Engine.LocalizationManager.FormatString ("menu.MonkeyMissingResources", convertedMissingCurrency.Amount),
										function = "ON_GOBLIN_PAID",
										button = currencyManager.CurrencyToFlashButton (convertedMissingCurrency),
										resources = currencyManager.CurrencyToFlashResources (missingCurrencies),
										canClose = true,
										showTimer = false,
										showDiscount = false
				});
				int[] missingResources = currencyManager.CurrencyToResources (missingCurrencies);
				if (missingResources.Any (x => x > 0)) {
					ResourcesComponent resourceToCRM = Scene.GetGameplay ().GetComponent <ResourcesComponent> ();
					resourceToCRM.CRMResourcesItemNotEnough (missingResources);
				}
			} else {
				// If the shortfall cannot be converted, only its first entry decides between the
				// no-gems event and the generic not-enough-resources error.
				if (missingCurrencies.First ().Currency == "Gem") {
					PlayerProfileComponent playerProfile = PlayerProfileSceneExtentions.GetPlayer (Scene, false).GetComponent <PlayerProfileComponent> ();
					playerProfile.DispatchEventNoGems (missingCurrencies.First ().Amount);
				} else {
					if (hud != null) {
						hud.ShowErrorMessage ("menu.NotEnoughResourceMsg");
						currencyManager.CRMCurrencyNotEnough (missingCurrencies);
					}
				}
			}
		}

		private void NativeGoblinStartMission ()
		{
			// Starts at once when affordable; otherwise the gem popup may start the mission later
			// through OnGoblinPaid.
			List <CurrencyAmount> missingCurrencies = GetMissingCurrencies ();
			if (missingCurrencies.Count == 0) {
				SendOnMissionCmd ();
			} else {
				ShowPayGemPopup (missingCurrencies);
			}
		}

		private bool PayGems ()
		{
			ResourcesComponent resources = Scene.GetGameplay ().GetComponent <ResourcesComponent> ();
			List <CurrencyAmount> missingCurrencies = GetMissingCurrencies ();
			List <CurrencyAmount> currenciesPayed = new List<CurrencyAmount> ();
			int gemsPayed = 0;
			// Pays the full cost when possible. Otherwise it pays what is held plus gems for the
			// rest: with a cost of 100 gold and 60 held, 40 gold is missing, 60 gold is removed
			// and the 40 is converted to gems.
			if (currencyManager.HasCurrency (CostCurrency, out missingCurrencies)) {
				currencyManager.RemoveCurrency (CostCurrency);
				currenciesPayed = CostCurrency;
			} else {
				GemConverterComponent gemConverter = Scene.GetGameplay ().GetComponent <GemConverterComponent> ();
				if (gemConverter.CanBeConverted (missingCurrencies)) {
					List <CurrencyAmount> remainingCurrencies = CurrencyAmountListExtensions.Substract (CostCurrency, missingCurrencies);
					List <CurrencyAmount> convertedMissingCurrencies = new List<CurrencyAmount> () { new CurrencyAmount () { Currency = "Gem", Amount = gemConverter.ConvertCurrencyToGem (missingCurrencies) }};
					if (currencyManager.HasCurrency (convertedMissingCurrencies)) {
						currencyManager.RemoveCurrency (remainingCurrencies);
						currenciesPayed = remainingCurrencies;
						currencyManager.RemoveCurrency (convertedMissingCurrencies);
						gemsPayed = convertedMissingCurrencies [0].Amount;
					} else {
						// When the gem balance or the conversion check fails, the method returns
						// false before removing any currency.
						return false;
					}
				} else {
					return false;
				}
			}

			if (!Scene.IsServer ()) {
				GameTrackingManagerComponent tracking = PlayerProfileSceneExtentions.GetPlayer (Scene, false).GetComponent <GameTrackingManagerComponent> ();
				if (tracking != null) {
					// Tracking gets the full cost, the currencies actually spent and the gems
					// spent; it runs only off the server.
					tracking.GoblinCurrencySpent (CostCurrency, currenciesPayed, gemsPayed, LocationId);
				}
			}
			return true;
		}
		
		[RPC]
		private bool ClaimRewardsCmd ()
		{
			// Rewards can be claimed only in PendingReward; this.Command must return true for the
			// rest to run, otherwise nothing changes.
			if (CurrentState != State.PendingReward)
				return false;
			if (!this.Command ("ClaimRewardsCmd"))
				return false;
			GameObject player = PlayerProfileSceneExtentions.GetPlayer (Scene, false);

			foreach (Reward r in PendingRewards) {
				// Each reward is claimed with this goblin's object passed to Claim.
				r.Claim (Scene, null, GameObject);
			}

			if (!Scene.IsServer ()) {
				GameTrackingManagerComponent trackingManager = PlayerProfileSceneExtentions.GetPlayer (Scene, false).GetComponent <GameTrackingManagerComponent> ();
				if (trackingManager != null) {
					trackingManager.GoblinRewardsReceived (PendingRewards);
				}
				
			}
			PlayerProfileComponent player_component = PlayerProfileSceneExtentions.GetPlayer (Scene, false)?.GetComponent <PlayerProfileComponent> ();
			if (player_component != null)
				player_component.NumberOfCollectedGoblins++;
			RaiseEvent (OnGoblinRewardsCollected, RoutedEventArgs.Empty);
			// The state is reset before destruction, which swaps the template and hides any panel
			// through the setter.
			CurrentState = State.Waiting;
			HideBubble ();
			SelfDestruct ();
			return true;
		}


		[RPC]
		private bool SendOnMissionCmd ()
		{
			// Refuses a second send while a mission is running; payment happens before any timer
			// is set, so a failed payment leaves the state unchanged.
			if (CurrentState == State.OnMission)
				return false;
			if (!this.Command ("SendOnMissionCmd"))
				return false;
			if (! PayGems ()) {
				return false;
			}

			if (Scene.GetGlobalComponent<ProfileComponent> ().CheatSkipTimer)
			{
				// The cheat flag shortens the mission to one minute instead of the boosted
				// Duration.
				MissionEndTime = Scene.Commander.TimeStamp + TimeSpan.FromMinutes (1);
			} else
			{
				MissionEndTime = Scene.Commander.TimeStamp + Duration;
			}
			RaiseEvent (OnSendGoblinOnMission, RoutedEventArgs.Empty);
			CurrentState = State.OnMission;

			PlayParticleEffect (DissappearVFXTemplate);

			return true;
		}
		
		[RPC]
		private bool ReturnFromMissionCmd ()
		{
			// Can run more than once: when the goblin is already in PendingReward it returns true
			// without repeating the effect or the tracking.
			if (!this.Command ("ReturnFromMissionCmd"))
				return false;

			if (CurrentState != State.PendingReward) {
				CurrentState = State.PendingReward;
				PlayParticleEffect (SpawnVFXTemplate);

				if (!Scene.IsServer ()) {
					GameTrackingManagerComponent trackingManager = PlayerProfileSceneExtentions.GetPlayer (Scene, false).GetComponent <GameTrackingManagerComponent> ();
					if (trackingManager != null) {
						trackingManager.GoblinInteractionEnd (LocationId);
					}
				}
			}
			return true;
		}

		[RPC]
		private bool SelfDestructCmd ()
		{
			if (!this.Command ("SelfDestructCmd"))
				return false;
			// The condition is checked again inside the command, because it may no longer hold
			// when the command runs.
			if (!MustDisappear)
				return false;
			SelfDestruct ();
			return true;
		}

		private void SelfDestruct ()
		{
			// Subscribers are told before the effect plays and the object is destroyed, with null
			// event args.
			if (OnDestruction != null) {
				OnDestruction (this, null);
			}
			PlayParticleEffect (DissappearVFXTemplate);
			GameObject.Destroy ();
		}
	}
}
