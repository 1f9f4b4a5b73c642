/*
 * Lets tutorial scripts drive the HUD: each scriptable command becomes a named event sent with
 * DispatchEvent, and each scriptable event subscription is forwarded to the HUD event of the same
 * meaning through AddEventListener and RemoveEventListener. Commands that must wait for the player
 * take a MethodBlock.EventOut and trigger it once the matching HUD event comes back, or at once
 * when nothing is shown. Dialogues keep their completion blocks in dialogEndedSeqEventOutById
 * under ids from dialogId. DispatchDialogEvent adds one ON_DIALOGUE_END listener per dialogue, and
 * HUDComponent_DialogEnded removes one listener for each id it handles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Game {
  partial class HUDComponent : MenuComponent {

    /// <summary>
    /// Each of message, image, screenSide and sounds may be a single value or a List&lt;object&gt;.
    /// The message count sets the number of dialogue steps, and the other three lists are padded up
    /// to that count by repeating their last entry.
    /// </summary>
    void DispatchDialogEvent(
      object message, object image, object screenSide, object sounds,
      int Duration,
      MethodBlock.EventOut end,
      UnlockNotificationComponent.PopupPriority priority) {

      // A value that is not a List<object>, including null, is wrapped as a one-element list, so a
      // lone message gives a one-step dialogue.
      var messageList = message as List<object>;
      if (messageList == null)
        messageList = new List<object> { message };
      var soundList = sounds as List<object>;
      if (soundList == null)
        soundList = new List<object> { sounds };
      // Example: messages [a, b, c] with the single sound s gives soundList [s, s, s]. Any entries
      // past the message count are kept but never read, because the loop below stops at
      // messageList.Count.
      while (soundList.Count < messageList.Count)
        soundList.Add(soundList[soundList.Count-1]);
      var imageList = image as List<object>;
      if (imageList == null)
        imageList = new List<object> { image };
      while (imageList.Count < messageList.Count)
        imageList.Add(imageList[imageList.Count-1]);
      var screenSideList = screenSide as List<object>;
      if (screenSideList == null)
        screenSideList = new List<object> { screenSide };
      while (screenSideList.Count < messageList.Count)
        screenSideList.Add(screenSideList[screenSideList.Count-1]);

      // Any text hint on screen is hidden before the dialogue is sent.
      HideTextHint();

      // Prepare the mesage sequence.
      List<Dictionary<string, object>> sequence =
          new List<Dictionary<string, object>>();
      // Each step becomes its own dictionary with keys msg, img, side and sound, using index i of
      // each list. The side value must convert to an int. A non-numeric value throws here, before
      // any id is taken or any listener is added.
      for (int i = 0; i < messageList.Count; ++i)
        sequence.Add(new Dictionary<string, object> {
          {"msg", Convert.ToString(messageList[i], CultureInfo.InvariantCulture)},
          {"img", Convert.ToString(imageList[i], CultureInfo.InvariantCulture)},
          {"side", Convert.ToInt32(screenSideList[i], CultureInfo.InvariantCulture)},
          {"sound", Convert.ToString(soundList[i], CultureInfo.InvariantCulture)}
        });

      // Register the end sequence.
      var id = dialogId++;
      // The id comes from a post-increment, so each call gets the next number. A null end block is
      // allowed, and the end handler checks for it before triggering.
      dialogEndedSeqEventOutById[id] = end;
      // A listener is added on every call, even when one is already registered. A repeated end
      // event therefore reaches the handler more than once, which is why the handler checks ids.
      AddEventListener("ON_DIALOGUE_END", new Action<Dictionary<string, object>>(this.HUDComponent_DialogEnded));

      // Add the popup to the queue if the current Hud supports it, otherwise
      // dispatch the old way.
      if (unlockNotif != null && phase.CurrentPhase == PhaseComponent.Phase.Build) {
        // In the Build phase, when unlockNotif exists, the dialogue goes into its queue at the
        // given priority. The payload is the same in both branches, and the id in it is what the
        // ON_DIALOGUE_END data must carry back.
        unlockNotif.QueueNonSerializablePopup(
            "SHOW_DIALOGUE",
            priority,
            new Dictionary<string, object> {
              {"sequence", sequence},
              {"duration", Duration},
              {"callback", "ON_DIALOGUE_END"},
              {"id", id}
            });
      } else {
        // In every other case the dialogue is sent straight away, and priority is not used.
        DispatchEvent(
            "SHOW_DIALOGUE",
            new Dictionary<string, object> {
              {"sequence", sequence},
              {"duration", Duration},
              {"callback", "ON_DIALOGUE_END"},
              {"id", id}
            });
      }

    }

    /// <summary>
    /// Runs for each ON_DIALOGUE_END event. data must contain an "id" entry that converts to an
    /// int; a missing key throws before any state changes.
    /// </summary>
    private void HUDComponent_DialogEnded(Dictionary<string, object> data) {

      int id = Convert.ToInt32(data["id"], CultureInfo.InvariantCulture);
      // Unknown or already handled ids are ignored, so a repeated end event (the handler runs
      // once per registered listener) neither triggers the block twice nor ends a later dialogue.
      if (dialogEndedSeqEventOutById.ContainsKey(id)) {
        // If the Hud supports the unlock notif and we received an end-of-dialogue
        // event, it means we are currently in the Build Phase.
        if (unlockNotif != null) {
          // unlockNotif is told for every known id that ends, whichever branch sent the dialogue.
          unlockNotif.DialogEnded();
        }
        if (dialogEndedSeqEventOutById[id] != null)
          dialogEndedSeqEventOutById[id].Trigger();
        // Removing the entry makes later end events with the same id do nothing.
        dialogEndedSeqEventOutById.Remove(id);
        // Takes away one listener registration, which balances the one added when the dialogue was
        // dispatched.
        RemoveEventListener(new Action<Dictionary<string, object>>(this.HUDComponent_DialogEnded));
      }

    }

    /// <summary>
    /// A plain auto-property that scripts can read and write. Nothing in this file reads it.
    /// </summary>
    [Scriptable]
    public int DialogIndex { get; set; }
    [Scriptable]
    public bool BattlePhaseStarted { get; set; }
    [Scriptable]
    public string SelectedBuilding { get; set; }

    /// <summary>
    /// Subscribing adds the handler as a listener for the named HUD event. Unsubscribing removes it
    /// by delegate alone, without the event name. The event accessors below all follow this same
    /// pattern.
    /// </summary>
    [Scriptable]
    public event EventHandler<EventArgs> OnBattleIntroEnds {
      add { AddEventListener("BATTLE_INTRO_ENDS", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public void ShowTutorialPopup(string Image, MethodBlock.EventOut end) {
      // methodName tells the HUD which event to raise when the popup closes.
      // ON_SHOW_TUTO_POPUP_END is the event behind ShowTutorialPopupEnded, so the subscription on
      // the next line receives it.
      DispatchEvent("SHOW_TUTO_POPUP", new { Image = Image, methodName = "ON_SHOW_TUTO_POPUP_END" });
      // Goes through the ShowTutorialPopupEnded add accessor, which means
      // AddEventListener("ON_SHOW_TUTO_POPUP_END").
      ShowTutorialPopupEnded += HUDComponent_ShowTutorialPopupEnded;
      // Only one pending block is held. A second call before the first popup ends replaces it.
      showTutorialPopupEndedSeqEventOut = end;
    }

    void HUDComponent_ShowTutorialPopupEnded(object sender, EventArgs e) {
      // Triggers whichever block was stored last, then removes one registration through the remove
      // accessor.
      showTutorialPopupEndedSeqEventOut.Trigger();
      this.ShowTutorialPopupEnded -= HUDComponent_ShowTutorialPopupEnded;
    }

    [Scriptable]
    public void ShowTextHint(string Text, int Seconds, int Side, string Image) {
      // Text, duration, side and image are sent as given, with no checks or conversion.
      DispatchEvent("SHOW_TEXT_HINT", new { Text = Text, Seconds = Seconds, Side = Side, Image = Image });
    }

    [Scriptable]
    public void HideTextHint() {
      DispatchEvent("HIDE_TEXT_HINT", null);
    }

    [Scriptable]
    public void ShowTutorialArrow(float X, float Y) {
      DispatchEvent("SHOW_TUTORIAL_ARROW", new { X = X, Y = Y });
    }

    [Scriptable]
    public void ShowArrowOnHudButton(string Element, bool Visible) {
      DispatchEvent("SHOW_ARROW_ON_HUD_BUTTON", new { Element = Element, Visible = Visible });
    }

    [Scriptable]
    public void ShowArrowOnTroopButton(int Index, bool Visible) {
      DispatchEvent("SHOW_ARROW_ON_TROOP_BUTTON", new { Index = Index, Visible = Visible });
    }

    [Scriptable]
    public void ShowArrowOnCraftCardButton(int Index, bool Visible) {
      DispatchEvent("SHOW_ARROW_ON_CRAFTCARD_BUTTON", new { Index = Index, Visible = Visible });
    }

    [Scriptable]
    public void ShowArrowOnBuildingInteractionButton(string Id, bool Visible) {
      DispatchEvent("SHOW_ARROW_ON_BUILDING_INTERACTION_BUTTON", new { Id = Id, Visible = Visible });
    }

    [Scriptable]
    public void ShowArrowOnCardKeeper_Confirm(bool Visible) {
      DispatchEvent("SHOW_ARROW_ON_CARDKEEPER_CONFIRM", new { Visible = Visible });
    }

    [Scriptable]
    public void ShowArrowOnVanguardChestShop(bool Visible) {
      DispatchEvent("SHOW_ARROW_ON_VANGUARD_CHEST_SHOP_BUTTON", new { Visible = Visible });
    }

    /// <summary>
    /// Sends the one named element with the Enabled flag. Which other elements are affected is
    /// decided on the HUD side.
    /// </summary>
    [Scriptable]
    public void DisableAllHudElementsExcept(string Exception, bool Enabled) {
      DispatchEvent("ENABLE_DISABLE_HUD_ELEMENT", new { Exception = Exception, Enabled = Enabled });
    }

    [Scriptable]
    public void HideTutorialArrow() {
      DispatchEvent("HIDE_TUTORIAL_ARROW", null);
    }

    [Scriptable]
    public void HighlightBuildingListElement(int Category, int Index) {
      DispatchEvent("HIGHLIGHT_BUILDING_LIST_ELEMENT", new { Category = Category, Index = Index });
    }

    [Scriptable]
    public event EventHandler<EventArgs> HudBuildIconClicked {
      add { AddEventListener("HUD_ELEMENT_CLICKED", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<OnRuneCategorySelectedArgs> RuneCategorySelected {
      add { AddEventListener("RUNES_CATEGORY_SELECTED", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<OnMenuEventArgs> OnMenuClosed {
      add { AddEventListener("ON_MENU_CLOSE", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<OnMenuEventArgs> OnMenuOpened {
      add { AddEventListener("ON_MENU_OPEN", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> OnVanguardHelpMenuClosed {
      add { AddEventListener("VANGUARD_HELP_MENU_CLOSED", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> OnVanguardHelpMenuOpened {
      add { AddEventListener("VANGUARD_HELP_MENU_OPENED", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<OnPopupEventArgs> OnPopupOpen {
      add { AddEventListener("ON_POPUP_OPEN", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> HudBuildMenuShowStart {
      add { AddEventListener("HUD_BUILD_MENU_SHOW_START", value); }
      remove { RemoveEventListener(value); }
    }

    /// <summary>
    /// Despite the lower-case name, this is the same accessor pattern, tied to
    /// HUD_BUILD_MENU_SHOW_COMPLETE.
    /// </summary>
    [Scriptable]
    public event EventHandler<EventArgs> hudBuildMenuShowComplete {
      add { AddEventListener("HUD_BUILD_MENU_SHOW_COMPLETE", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> hudBuildMenuHideComplete {
      add { AddEventListener("HUD_BUILD_MENU_HIDE_COMPLETE", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> HudRecruitMenuShowComplete {
      add { AddEventListener("HUD_RECRUIT_MENU_SHOW_COMPLETE", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> HudHeroMenuShowComplete {
      add { AddEventListener("HUD_HERO_MENU_SHOW_COMPLETE", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> ShowTutorialPopupEnded {
      add { AddEventListener("ON_SHOW_TUTO_POPUP_END", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public void ShowSkipTutorialButton(bool Visible) {
      // Action1 and Action2 name the events the HUD raises back. These are the event names behind
      // OnSkipTutorial and OnSkipAllTutorials.
      DispatchEvent("SHOW_SKIPTUTOBTN", new { Visible = Visible, Action1 = "ON_SKIP_TUTORIAL", Action2 = "ON_SKIP_ALL_TUTORIALS" });
    }

    [Scriptable]
    public void ActivateSkipCheat(bool Value) {
      DispatchEvent("ACTIVATE_SKIP_CHEAT", new { Value = Value });
    }

    [Scriptable]
    public event EventHandler<EventArgs> OnSkipTutorial {
      add { AddEventListener("ON_SKIP_TUTORIAL", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> OnSkipAllTutorials {
      add { AddEventListener("ON_SKIP_ALL_TUTORIALS", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public void ShowHideHudElement(string Category, string Element, bool Visible) {
      DispatchEvent("SHOW_HIDE_HUD_ELEMENT", new { Category = Category, Element = Element, Visible = Visible });
    }

    [Scriptable]
    public void LockUnlockHudElement(string Category, string Element, bool Value) {
      // The Value argument is sent under the key Enabled.
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = Category, Element = Element, Enabled = Value });
    }

    /// <summary>
    /// Sends one LOCK_UNLOCK_HUD_ELEMENT event for each of the 14 build-category elements, all with
    /// the same Enabled value.
    /// </summary>
    void LockUnlockBuildHud(bool Value) {
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_build", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_attack", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_leaderboard", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_quests", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_vip", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_options", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_ixtarex", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_feed", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_chat", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_lottery", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_tle", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_reinforce", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_skipAll", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "build", Element = "btn_lootChest", Enabled = Value });
    }

    [Scriptable]
    public void LockBuildHud() {
      // LockBuildHud sends Enabled = true and UnlockBuildHud sends false. The HUD side decides
      // what that flag means.
      LockUnlockBuildHud(true);
    }

    [Scriptable]
    public void UnlockBuildHud() {
      LockUnlockBuildHud(false);
    }

	  /// <summary>
	  /// Same as the build version, but for the 11 elements in the vanguard category.
	  /// </summary>
	  void LockUnlockVanguardBuildHud(bool Value)
    {
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "vanguard", Element = "btn_build", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "vanguard", Element = "btn_attack", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "vanguard", Element = "btn_options", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "vanguard", Element = "btn_leaderboard", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "vanguard", Element = "btn_chat", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "vanguard", Element = "btn_help", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "vanguard", Element = "mc_chest0", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "vanguard", Element = "mc_chest1", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "vanguard", Element = "mc_chest2", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "vanguard", Element = "mc_chest3", Enabled = Value });
      DispatchEvent("LOCK_UNLOCK_HUD_ELEMENT", new { Category = "vanguard", Element = "mc_getChests", Enabled = Value });
    }

    [Scriptable]
    public void LockVanguardBuildHud() {
      // Sends Enabled = true to every vanguard element. UnlockVanguardBuildHud sends false.
      LockUnlockVanguardBuildHud(true);
    }

    [Scriptable]
    public void UnlockVanguardBuildHud() {
      LockUnlockVanguardBuildHud(false);
    }

    [Scriptable]
    public void LockUnlockCraftCardButton(string Element, bool Value) {
      DispatchEvent("LOCK_UNLOCK_CRAFTCARD_BUTTON", new { Element = Element, Enabled = Value });
    }

    [Scriptable]
    public void ShowEnterName() {
      // The HUD is told to call back with ON_ENTER_NAME.
      DispatchEvent("SHOW_ENTERNAME", new { methodName = "ON_ENTER_NAME" });
    }

    /// <summary>
    /// A plain event field, not wired to AddEventListener, so it fires only when raised directly.
    /// </summary>
    [Scriptable]
    public event EventHandler<EventArgs> OnEnterName;

    /// <summary>
    /// Only sets dispatchOnEnterName; it raises no event itself.
    /// </summary>
    private void PlayerProfileComponent_OnPlayerNameSet(
        object sender,
        PlayerProfileComponent.PlayerNameSetArgs args) {

      dispatchOnEnterName = true;
    }

    [Scriptable]
    public event EventHandler<EventArgs> OnCardCrafterMenuClosed {
      add { AddEventListener("CARD_CRAFTING_MENU_CLOSED", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> OnHeroesAltarMenuOpened {
      add { AddEventListener("HUD_ALTAR_MENU_SHOW_COMPLETE", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> OnHeroesAltarMenuClosed {
      add { AddEventListener("HUD_ALTAR_MENU_HIDE_COMPLETE", value); }
      remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> OnBlacksmithUpgradeMenuOpened {
        add { AddEventListener("HUD_BLACKSMITH_MENU_SHOW_COMPLETE", value); }
        remove { RemoveEventListener(value); }
    }

    [Scriptable]
    public event EventHandler<EventArgs> OnBlacksmithUpgradeMenuClosed {
        add { AddEventListener("HUD_BLACKSMITH_MENU_HIDE_COMPLETE", value); }
        remove { RemoveEventListener(value); }
    }

	[Scriptable]
	public event EventHandler<MenuClickedEventArgs> OnBlacksmithUpgradeClicked {
		add { AddEventListener("ON_BLACKSMITH_UPGRADE_CLICKED", value); }
		remove { RemoveEventListener(value); }
	}

    [Scriptable]
    public event EventHandler<MenuClickedEventArgs> OnHeroUpgradeClicked {
        add { AddEventListener("ON_UPGRADEHERO_CLICKED", value); }
        remove { RemoveEventListener(value); }
    }

	[Scriptable]
	public event EventHandler<HudButtonDownEventArgs> OnHudButtonDown {
		add { AddEventListener("ON_HUD_BUTTON_DOWN", value); }
		remove { RemoveEventListener(value); }
	}

    [Scriptable]
    public event EventHandler<EventArgs> OnCardDeckFilled {
      add { AddEventListener("ON_CARDDECK_FILLED", value); }
      remove { RemoveEventListener(value); }
    }

    /// <summary>
    /// A plain event field, raised only by CancelDeckChanges below.
    /// </summary>
    [Scriptable]
    public event EventHandler<EventArgs> OnCardDeckCanceled;

    /// <summary>
    /// The data argument is ignored. The null check skips the call when there are no subscribers.
    /// </summary>
    private void CancelDeckChanges(Dictionary<string, object> data) {
      if (OnCardDeckCanceled != null)
        OnCardDeckCanceled(this, EventArgs.Empty);
    }

    [Scriptable]
    public event EventHandler<EventArgs> OnCardDeckConfirmed {
      add { AddEventListener("CONFIRM_DECK_MENU", value); }
      remove { RemoveEventListener(value); }
    }

    #region Tutorial Hand Drag

    [Scriptable]
    public void ShowHandDrag(
      Vector3 startPosition,
      Vector3 endPosition,
      float forwardAnimDuration,
      float backwardAnimDuration) {

      // Both world positions are turned into screen ratios through the main camera, then sent as
      // separate X and Y fields.
      Vector2 start = Scene.MainCamera.WorldToScreenRatio (startPosition);
      Vector2 end = Scene.MainCamera.WorldToScreenRatio (endPosition);

      DispatchEvent("SHOW_HAND_DRAG", new {
        start = new { X = start.X, Y = start.Y },
        end = new { X = end.X, Y = end.Y },
        forwardAnimDuration = forwardAnimDuration,
        backwardAnimDuration = backwardAnimDuration
      });
    }

    [Scriptable]
    public void ShowHandDragFromCard(
      Vector3 targetPosition,
      float forwardAnimDuration,
      float backwardAnimDuration) {

      // Only the target is converted here. The HUD supplies the start point, which is the card.
      Vector2 target = Scene.MainCamera.WorldToScreenRatio (targetPosition);

      DispatchEvent("SHOW_HAND_DRAG_FROM_CARD", new {
        target = new { X = target.X, Y = target.Y },
        forwardAnimDuration = forwardAnimDuration,
        backwardAnimDuration = backwardAnimDuration
      });
    }

    [Scriptable]
    public void HideHand() {
      DispatchEvent("HIDE_HAND", null);
    }

    #endregion

    [Scriptable]
    public void ShowMissionObjective(string objectiveText, float displayTimer) {
      DispatchEvent("SHOW_MISSION_OBJECTIVE", new {
        objectiveText = objectiveText,
        displayTimer = displayTimer
      });
    }

    [Scriptable]
    public void ShowLanguagesPopup(MethodBlock.EventOut end) {
      // If no language prompt is needed, end is triggered at once and nothing is shown, so the
      // script continues either way.
      if (LocalizationManager.IsLanguagePromptNeeded()) {
        // end is triggered when LANGUAGE_SET arrives. The registration returned by
        // AddEventListener is kept in languagePopupListener.
        this.languagePopupListener =
          this.AddEventListener("LANGUAGE_SET", new Action<object>((object p) => { end.Trigger(); }));
        DispatchEvent("SHOW_LANGUAGES_POPUP", new {
          isFirstPopup = true
        });
      }
      else {
        end.Trigger();
      }
    }

    [Scriptable]
    public void ShowAgeGate(MethodBlock.EventOut end) {
      // Shows nothing and triggers end at once.
      end.Trigger();
    }

    [Scriptable]
    public void ShowUpdateMessage(MethodBlock.EventOut end) {
      // A true result means the update message was shown, so end waits for UPDATE_GAME. A false
      // result triggers end at once.
      if (TryShowUpdateMessage()) {
        this.updatePopupListener =
          this.AddEventListener("UPDATE_GAME", new Action<Dictionary<string, object>>((data) => end.Trigger ()));
      } else {
        end.Trigger ();
      }
    }

    [Scriptable]
    public void ShowNotEnoughSpaceMessage(MethodBlock.EventOut end) {
      // end is triggered here only when TryShowNotEnoughSpaceMessage returns false. When it
      // returns true, this method registers no listener and does not trigger end.
      if (!TryShowNotEnoughSpaceMessage()) {
        end.Trigger();
      }
    }

    /// <summary>
    /// A plain event field that scripts can subscribe to. Nothing in this file raises it.
    /// </summary>
    [Scriptable]
    public event EventHandler<BuildingEventArgs> BuildingStartedBuilding;
  }
}
