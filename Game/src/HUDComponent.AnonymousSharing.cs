/*
 * Runs the HUD side of the anonymous progress transfer, plus the HD download offer, the login
 * conflict choice, the screen recording callbacks and a set of script-callable hooks. Popups are
 * opened with DispatchEvent, which passes a callbackEvent name. The reply handler is registered
 * with AddEventListener and kept in a field, so the handler can remove itself on the first reply.
 * Calls to the sharing manager and to ProfileComponent follow one pattern: subscribe to the result
 * event, then make the request, then unsubscribe inside the handler. Obtaining a code runs from
 * the choice popup through the availability check, confirmation, disconnect and save, to the code
 * request. Using a code runs from code entry through the token request, the profile save and the
 * sharing request, and ends in an exit popup or an error popup.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Sequences;

namespace Game
{
    partial class HUDComponent : MenuComponent
    {
        #region anonymous sharing functions

        #region obtain anonymous transfer code

        /// <summary>
        /// Handles the reply to the confirmation popup opened by OnObtainAnonymousTransferCode. It
        /// expects btnClickData to hold a boxed bool under "confirmed".
        /// </summary>
        private void OnConfirmedObtainingAnonymousTransferCode(Dictionary<string, object> btnClickData)
        {
            // Without a connection the listener is removed and the method returns without
            // requesting a code.
            if(!Scene.RoomClient.InternetAvailable)
            {
                RemoveEventListener(obtainAnonymousTransferCodeContinueBtnListener);
                obtainAnonymousTransferCodeContinueBtnListener = null;
                return;
            }
            
            // The listener is removed before the answer is read, so a cancel also clears this
            // one-shot registration and a second reply cannot rerun the request.
            RemoveEventListener(obtainAnonymousTransferCodeContinueBtnListener);
            obtainAnonymousTransferCodeContinueBtnListener = null;
            
            // This is an unboxing cast. A missing key throws KeyNotFoundException, and a null or
            // non-bool value throws as well.
            if((bool)btnClickData["confirmed"])
            {
                var msg = LocalizationManager.ResolveStringId("menu.AnonSharing_ObtainedCodePopup_WaitingForCodeMsg");
                DispatchEvent("SHOW_LOADING_PENDING",
                              new { message = msg });
                                              
                // The player is disconnected and the profile saved before the code is requested.
                // DisconnectPlayerAndSave also sets the flag that marks the disconnect as
                // expected.
                DisconnectPlayerAndSave();
                
                // The handler is subscribed before the request, so a result raised during
                // RequestAnonymousTransferCode itself still arrives. The handler removes itself
                // when it runs.
                GameApplication.Instance.AnonymousSharingMgr.OnAnonymousTransferCodeResult += AnonymousTransferCodeResultHandler;
                GameApplication.Instance.AnonymousSharingMgr.RequestAnonymousTransferCode();
            }
        }

        /// <summary>
        /// Entry point for obtaining a code on this device. When the availability check fails, that
        /// check has already shown the refusal popup, so nothing more is done here.
        /// </summary>
        public void OnObtainAnonymousTransferCode(Dictionary<string, object> btnClickData)
        {
            if(CheckForAnonymousSharingAvailability(AnonymousSharingAvailabilityType.AnonymousSource))
            {
                var popupTitle = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_PopupTitle");
                var btn1Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_ConfirmTransferCodeRequest_BtnLabel");
                var btn2Txt = LocalizationManager.ResolveStringId("menu.GenericLabelCANCEL");
                var paragraph1Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_ConfirmTransferCodeRequest_Txt1");
                var paragraph2Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_ConfirmTransferCodeRequest_Txt2");
                // The two paragraphs are joined with a blank line between them, as in the other
                // sharing popups.
                var msgToDisplay = string.Format("{0}\n\n{1}", paragraph1Txt, paragraph2Txt);
                var eventName = "ON_CONFIRMED_OBTAINING_ANONYMOUS_TRANSFER_CODE";
                
                // The registration is kept in a field so that
                // OnConfirmedObtainingAnonymousTransferCode can remove it whichever button is
                // pressed.
                obtainAnonymousTransferCodeContinueBtnListener =
                    AddEventListener(eventName, (Action<Dictionary<string, object>>)OnConfirmedObtainingAnonymousTransferCode);
                    
                DispatchEvent("SHOW_CONFIRM",
                              new { callbackEvent = eventName, title = popupTitle, message = msgToDisplay,
                                    confirmLabel = btn1Txt, cancelLabel = btn2Txt });
            }
        }
        
        /// <summary>
        /// Unsubscribes first so that each request is handled once, and hides the loading indicator
        /// in every case.
        /// </summary>
        private void AnonymousTransferCodeResultHandler(Ixtarex.Engine.AnonymousSharing.TransferCodeResult transferCodeResult)
        {
            GameApplication.Instance.AnonymousSharingMgr.OnAnonymousTransferCodeResult -= AnonymousTransferCodeResultHandler;
        
            DispatchEvent("HIDE_LOADING_PENDING");
            
            if(transferCodeResult != null)
            {
                // Only Success and CodeGenerationProblem show a popup. A null result or any other
                // status ends silently once the indicator is hidden.
                switch(transferCodeResult.Outcome)
                {
                    case Ixtarex.Engine.AnonymousSharing.TransferCodeResult.Status.Success :
                        ShowObtainedAnonymousTransferCodePopup(transferCodeResult.Value);
                        break;
                    case Ixtarex.Engine.AnonymousSharing.TransferCodeResult.Status.CodeGenerationProblem :
                        ShowAnonymousSharingTransferCodeGenerationProblemMsg();
                        break;
                }
            }
        }
        #endregion
        
        #region use anonymous transfer code

        /// <summary>
        /// Entry point for entering a code. The availability check runs first because of
        /// short-circuit evaluation, so a refusal popup can appear. If sharing is allowed but
        /// unlockNotif is null, nothing is shown at all.
        /// </summary>
        public void OnAnonymousSharingActivationPopup(Dictionary<string, object> btnClickData)
        {
            if(CheckForAnonymousSharingAvailability(AnonymousSharingAvailabilityType.AnonymousTarget) && unlockNotif != null)
            {
                // The code-entry popup reports its result through
                // ON_FINISH_ANONYMOUS_TRANSFER_CODE_EDITION, which is routed to
                // OnStartAnonymousSharing.
                startAnonSharingBtnClickedListener =
                    AddEventListener("ON_FINISH_ANONYMOUS_TRANSFER_CODE_EDITION", (Action<Dictionary<string, object>>)OnStartAnonymousSharing);
                    
                DispatchEvent("SHOW_USE_ANONYMOUS_TRANSFER_CODE_POPUP");
            }
        }
        
        public void OnStartAnonymousSharing(Dictionary<string, object> btnClickData)
        {
            // A missing "code" key throws KeyNotFoundException, and a null value throws
            // NullReferenceException on ToString.
            var transferCode = btnClickData["code"].ToString();
            
            // An empty code does nothing: no loading indicator appears and no request is sent.
            if(!String.IsNullOrEmpty(transferCode))
            {
                var msg = LocalizationManager.ResolveStringId("menu.AnonSharing_UsingCodePopup_WaitingForActivationMsg");
                DispatchEvent("SHOW_LOADING_PENDING",
                              new { message = msg });
                
                // The subscription comes before the request, using the same pattern as the code
                // request.
                GameApplication.Instance.AnonymousSharingMgr.OnAccessTokenFromTransferCodeResult += AccessTokenFromTransferCodeResultHandler;
                GameApplication.Instance.AnonymousSharingMgr.RequestAccessTokenFromTransferCode(transferCode);
            }
        }
        
        /// <summary>
        /// Any status other than CodeNotFound continues the chain. The loading indicator stays up
        /// through the save and the sharing request, and only a later handler hides it.
        /// </summary>
        private void AccessTokenFromTransferCodeResultHandler(Ixtarex.Engine.AnonymousSharing.AccessTokenResult accessTokenResult)
        {
            GameApplication.Instance.AnonymousSharingMgr.OnAccessTokenFromTransferCodeResult -= AccessTokenFromTransferCodeResultHandler;
            
            // A null result stops the chain with no message and hides the loading indicator.
            if(accessTokenResult != null)
            {
                // The indicator is hidden before the invalid-code popup so the two do not overlap.
                // The return stops the flow before any save starts.
                if(accessTokenResult.Outcome == Ixtarex.Engine.AnonymousSharing.AccessTokenResult.Status.CodeNotFound)
                {
                    DispatchEvent("HIDE_LOADING_PENDING");
                    ShowAnonymousSharingInvalidTransferCodeMsg();
                    return;
                }
                
                // When this flag is set, the player is disconnected and saved right away, and the
                // save-done handler is called directly with true. The ProfileComponent preparation
                // step is skipped. In C#, removing a delegate that was never subscribed, as that
                // handler does, has no effect.
                if(m_isDisconnectingBeforeAnonymousSharing)
                {                
                    DisconnectPlayerAndSave();
                    OnAnonymousSharingProfileSaveDoneHandler(true);
                }
                else
                {
                    // The subscription is made before the preparation call, so a synchronous
                    // completion is not missed.
                    Scene.GetGlobalComponent<ProfileComponent>().OnAnonymousSharingProfileSaveDone += OnAnonymousSharingProfileSaveDoneHandler;
                    Scene.GetGlobalComponent<ProfileComponent>().AnonymousSharing_OnPrepareForAnonymousSharing();
                }
            }
            else
            {
                DispatchEvent("HIDE_LOADING_PENDING");
            }
        }
        
        /// <summary>
        /// Continues once the profile save reports back. On success the sharing request is sent
        /// with the access token held by the manager. On failure the chain stops with an error
        /// popup.
        /// </summary>
        private void OnAnonymousSharingProfileSaveDoneHandler(bool isProfileSuccessfullySaved)
        {
            Scene.GetGlobalComponent<ProfileComponent>().OnAnonymousSharingProfileSaveDone -= OnAnonymousSharingProfileSaveDoneHandler;
            
            if(isProfileSuccessfullySaved)
            {
                // This follows the same subscribe-then-request order.
                // OnAnonymousSharingEndResultHandler unsubscribes itself.
                GameApplication.Instance.AnonymousSharingMgr.OnAnonymousSharingEndResult += OnAnonymousSharingEndResultHandler;
                GameApplication.Instance.AnonymousSharingMgr.RequestAnonymousSharingWithCurrentAccessToken();
            }
            else
            {
                DispatchEvent("HIDE_LOADING_PENDING");
                
                var popupTitle = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_ProblemTitle");
                var msgToDisplay = LocalizationManager.ResolveStringId("menu.AnonSharing_FailedToSaveMsg_Txt1");
                var btn1Txt = LocalizationManager.ResolveStringId("menu.GenericLabelOK");
                // No listener is registered for this callback event here, so the OK button only
                // closes the popup as far as this code is concerned.
                var eventName = "ON_OK_BTN_CLICKED";
                
                DispatchEvent("ON_ERROR",
                              new { callbackEvent = eventName, title = popupTitle, message = msgToDisplay, buttonLabel = btn1Txt });
            }
        }
        
        /// <summary>
        /// This is the last step of the use-code flow. The loading indicator is hidden whatever the
        /// outcome. A null result or a status other than Success or Failure shows nothing.
        /// </summary>
        private void OnAnonymousSharingEndResultHandler(Ixtarex.Engine.AnonymousSharing.EndResult endResult)
        {
            GameApplication.Instance.AnonymousSharingMgr.OnAnonymousSharingEndResult -= OnAnonymousSharingEndResultHandler;

            DispatchEvent("HIDE_LOADING_PENDING");
                        
            if(endResult != null)
            {
                switch(endResult.Outcome)
                {
                    case Ixtarex.Engine.AnonymousSharing.EndResult.Status.Success :
                        ShowSuccessfulAnonymousSharingMsg();
                        break;
                    case Ixtarex.Engine.AnonymousSharing.EndResult.Status.Failure :
                        ShowAnonymousSharingProblemMsg();
                        break;
                }
            }
        }
        
        /// <summary>
        /// Builds the success popup. Paragraph 3 is a format string that takes the primary network
        /// name as {0} and the secondary one as {1}. The layout is p1, a blank line, p2, a line
        /// break, then p3.
        /// </summary>
        private void ShowSuccessfulAnonymousSharingMsg()
        {
            var popupTitle = LocalizationManager.ResolveStringId("menu.AnonSharing_SuccessfulMsg_Title");
            var paragraph1Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_SuccessfulMsg_Txt1");
            var paragraph2Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_SuccessfulMsg_Txt2");
            var paragraph3Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_SuccessfulMsg_Txt3");
            
            var primarySnsName = NativeGetLocalizedPrimarySnsName();
            var secondarySnsName = NativeGetLocalizedSecondarySnsName();
            var formattedPara3Txt = String.Format(paragraph3Txt, primarySnsName, secondarySnsName);
            var msgToDisplay = String.Format("{0}\n\n{1}\n{2}", paragraph1Txt, paragraph2Txt, formattedPara3Txt);
            var btn1Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_ExitBtnLabel");
            var eventName = "ON_EXIT_GAME_AFTER_ANONYMOUS_SHARING";
            
            // The only button exits the app, and the listener is stored so that
            // OnExitGameAfterAnonymousSharing can remove it first.
            exitAfterAnonSharingBtnListener =
                AddEventListener(eventName, (Action<Dictionary<string, object>>)OnExitGameAfterAnonymousSharing);
                
            DispatchEvent("ON_ERROR",
                          new { callbackEvent = eventName, title = popupTitle, message = msgToDisplay, buttonLabel = btn1Txt });
        }
        
        /// <summary>
        /// Removes its own listener, then exits the application through MenuManager.ExitAppAndroid.
        /// </summary>
        public void OnExitGameAfterAnonymousSharing(Dictionary<string, object> btnClickData)
        {
            RemoveEventListener(exitAfterAnonSharingBtnListener);
            exitAfterAnonSharingBtnListener = null;
            MenuManager.ExitAppAndroid();
        }
        
        /// <summary>
        /// Handles the single customer care button on every sharing error popup. It reads
        /// "confirmed" in the same way as the other reply handlers, and opens customer care only
        /// when that value is true.
        /// </summary>
        public void OnAnonymousSharingErrorCustomerCareBtnClicked(Dictionary<string, object> btnClickData)
        {
            RemoveEventListener(anonSharingErrorCustomerCareBtnListener);
            anonSharingErrorCustomerCareBtnListener = null;
            
            if((bool)btnClickData["confirmed"])
            {
                MenuManager.IGBShowCustomerCare(1);
            }
        }
        
        /// <summary>
        /// Shared popup for sharing errors. It has one button, labelled with the customer care
        /// text, whose reply goes to OnAnonymousSharingErrorCustomerCareBtnClicked. Each call
        /// overwrites the stored listener field.
        /// </summary>
        private void ShowAnonymousSharingErrorMsgInternal(string localizedMsgTitle, string localizedMsgText)
        {
            var eventName = "ON_ANON_SHARING_ERROR_SHOW_CUSTOMER_CARE";
            var msgEmptyTxt = LocalizationManager.ResolveStringId("menu.CustomerCare");

            anonSharingErrorCustomerCareBtnListener = 
                AddEventListener(eventName, (Action<Dictionary<string, object>>)OnAnonymousSharingErrorCustomerCareBtnClicked);

            DispatchEvent("SHOW_CONFIRM_SINGLEBUTTON",
                          new { callbackEvent = eventName, title = localizedMsgTitle, message = localizedMsgText, confirmLabel = msgEmptyTxt });
        }
        
        private void ShowAnonymousSharingAlreadyActivatedMsg()
        {
            var popupTitle = LocalizationManager.ResolveStringId("menu.AnonSharing_AlreadyActivatedMsg_Title");
            var paragraph1Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_AlreadyActivatedMsg_Txt1");
            var paragraph2Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_AlreadyActivatedMsg_PleaseContactCCTxt");
            var msgToDisplay = String.Format("{0}\n\n{1}", paragraph1Txt, paragraph2Txt);
            
            ShowAnonymousSharingErrorMsgInternal(popupTitle, msgToDisplay);
        }
        
        /// <summary>
        /// The indefinite form of the network name fills the title and paragraph 1, and the
        /// definite form fills paragraph 2. Paragraph 3 is used unformatted.
        /// </summary>
        private void ShowAccountAlreadyConnectedToSnsMsg(SocialComponent.ConnectedSnsIds theConnectedSnsId)
        {
            var snsIndefiniteName = GetLocalizedSnsNameFromId(theConnectedSnsId, SNSDenominationType.IndefiniteExpression);
            var snsDefiniteName = GetLocalizedSnsNameFromId(theConnectedSnsId, SNSDenominationType.DefiniteExpression);
        
            var popupTitle = LocalizationManager.ResolveStringId("menu.AnonSharing_AlreadyConnectedToSnsMsg_Title");
            var paragraph1Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_AlreadyConnectedToSnsMsg_Txt1");
            var paragraph2Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_AlreadyConnectedToSnsMsg_Txt2");
            var paragraph3Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_AlreadyConnectedToSnsMsg_PleaseContactCCTxt");
            
            var formattedPopupTitle = String.Format(popupTitle, snsIndefiniteName);
            var formattedParagraph1Txt = String.Format(paragraph1Txt, snsIndefiniteName);
            var formattedParagraph2Txt = String.Format(paragraph2Txt, snsDefiniteName);
            
            var msgToDisplay = String.Format("{0}\n\n{1}\n\n{2}", formattedParagraph1Txt, formattedParagraph2Txt, paragraph3Txt);
            ShowAnonymousSharingErrorMsgInternal(formattedPopupTitle, msgToDisplay);
        }
        
        /// <summary>
        /// How-to paragraphs 3 and 4 are format strings that receive the actual settings and
        /// obtain-code button labels. This keeps the instructions in step with the button texts.
        /// The how-to lines are separated by single line breaks and the other blocks by blank
        /// lines.
        /// </summary>
        private void ShowAnonymousSharingInvalidTransferCodeMsg()
        {
            var popupTitle = LocalizationManager.ResolveStringId("menu.AnonSharing_InvalidCodeMsg_Title");
            var paragraph1Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_InvalidCodeMsg_Txt1");
            var paragraph2Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_InvalidCodeMsg_Txt2");
            var howToParagraph1Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_HowToObtainCodeTxt1");
            var howToParagraph2Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_HowToObtainCodeTxt2");
            var howToParagraph3Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_HowToObtainCodeTxt3");
            var howToParagraph4Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_HowToObtainCodeTxt4");
            var paragraph4Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_PleaseContactCCTxt");
            
            var settingsBtnTxt = LocalizationManager.ResolveStringId("menu.AnonSharing_GameSettings_ButtonLabel");
            var codeBtnTxt = LocalizationManager.ResolveStringId("menu.AnonSharing_ChoicePopup_ObtainCodeBtnLabel");
            var formattedHowToParagraph3Txt = String.Format(howToParagraph3Txt, settingsBtnTxt);
            var formattedHowToParagraph4Txt = String.Format(howToParagraph4Txt, codeBtnTxt);
            
            var msgToDisplay = String.Format("{0}\n\n{1}\n\n{2}\n{3}\n{4}\n{5}\n\n{6}", paragraph1Txt, paragraph2Txt,
                                             howToParagraph1Txt, howToParagraph2Txt, formattedHowToParagraph3Txt, formattedHowToParagraph4Txt,
                                             paragraph4Txt);
            
            ShowAnonymousSharingErrorMsgInternal(popupTitle, msgToDisplay);
        }
        
        /// <summary>
        /// Generic failure popup. It is used for a failed sharing end result and for any unexpected
        /// availability status.
        /// </summary>
        private void ShowAnonymousSharingProblemMsg()
        {
            var popupTitle = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_ProblemTitle");
            var paragraph1Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_CannotActivateMsg_Txt1");
            var paragraph2Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_PleaseContactCCTxt");
            var msgToDisplay = String.Format("{0}\n\n{1}", paragraph1Txt, paragraph2Txt);
            
            ShowAnonymousSharingErrorMsgInternal(popupTitle, msgToDisplay);
        }

        #endregion

        /// <summary>
        /// Set once the player is disconnected for the transfer, so the connection popups ignore the
        /// expected disconnect.
        /// </summary>
        private bool IsDisconnectedForAnonymousSharing { get; set; }

        private void DisconnectPlayerAndSave()
        {
            // The flag is set before DisconnectAndSave, so any connection callback raised during
            // the save already sees the disconnect as intended.
            IsDisconnectedForAnonymousSharing = true;
            Scene.GetGlobalComponent<ProfileComponent>().DisconnectAndSave();
        }

        /// <summary>
        /// True when sharing is allowed for this device; otherwise the popup for the refusal is shown.
        /// Both the source and the target are refused for the same reasons.
        /// </summary>
        private bool CheckForAnonymousSharingAvailability(AnonymousSharingAvailabilityType availabilityType)
        {
            var availability = AnonymousSharingMgr.GetAvailability();
            // Only Allowed returns true. Every other status shows a popup and falls through to
            // return false. The default branch covers unlisted statuses with the generic problem
            // message.
            switch (availability.Outcome)
            {
                case Ixtarex.Engine.AnonymousSharing.AvailabilityResult.Status.Allowed:
                    return true;
                case Ixtarex.Engine.AnonymousSharing.AvailabilityResult.Status.DisallowedAlreadyConnectedToSns:
                    ShowAccountAlreadyConnectedToSnsMsg(availability.MainConnectedSnsId);
                    break;
                case Ixtarex.Engine.AnonymousSharing.AvailabilityResult.Status.DisallowedAnonymousSharingAlreadyActivated:
                    ShowAnonymousSharingAlreadyActivatedMsg();
                    break;
                default:
                    ShowAnonymousSharingProblemMsg();
                    break;
            }
            return false;
        }

        /// <summary>
        /// Confirm leads to obtaining a transfer code on this device, cancel to entering one.
        /// </summary>
        private void NativeShowAnonymousSharingChoicePopup()
        {
            // The lambda removes its own registration before branching, so the chosen path can
            // register its listeners cleanly. The same btnClickData is passed on to either entry
            // point.
            var eventName = "ON_ANONYMOUS_SHARING_CHOICE";
            obtainAnonymousTransferCodeBtnClickedListener = AddEventListener(eventName, (Action<Dictionary<string, object>>)(btnClickData =>
            {
                RemoveEventListener(obtainAnonymousTransferCodeBtnClickedListener);
                obtainAnonymousTransferCodeBtnClickedListener = null;
                // Confirm leads to the obtain-code path and cancel to the use-code path. Closing
                // the popup any other way that sends confirmed=false therefore also opens the code
                // entry.
                if ((bool)btnClickData["confirmed"])
                    OnObtainAnonymousTransferCode(btnClickData);
                else
                    OnAnonymousSharingActivationPopup(btnClickData);
            }));

            DispatchEvent("SHOW_CONFIRM",
                          new { callbackEvent = eventName, title = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_PopupTitle"),
                                message = LocalizationManager.ResolveStringId("menu.AnonSharing_ChoicePopup_Txt1"),
                                confirmLabel = LocalizationManager.ResolveStringId("menu.AnonSharing_ChoicePopup_ObtainCodeBtnLabel"),
                                cancelLabel = LocalizationManager.ResolveStringId("menu.AnonSharing_ChoicePopup_UseCodeBtnLabel") });
        }

        /// <summary>
        /// The code is placed on its own, after a blank line, under the explanation text. OK uses
        /// the generic ON_OK_BTN_CLICKED event, so no listener is added.
        /// </summary>
        private void ShowObtainedAnonymousTransferCodePopup(string transferCode)
        {
            var popupTitle = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_PopupTitle");
            var msgToDisplay = String.Format("{0}\n\n{1}", LocalizationManager.ResolveStringId("menu.AnonSharing_ObtainedCodePopup_Txt1"), transferCode);
            var btn1Txt = LocalizationManager.ResolveStringId("menu.GenericLabelOK");

            DispatchEvent("ON_ERROR",
                          new { callbackEvent = "ON_OK_BTN_CLICKED", title = popupTitle, message = msgToDisplay, buttonLabel = btn1Txt });
        }

        /// <summary>
        /// Shown when code generation reports CodeGenerationProblem. It uses the shared customer
        /// care popup.
        /// </summary>
        private void ShowAnonymousSharingTransferCodeGenerationProblemMsg()
        {
            var popupTitle = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_ProblemTitle");
            var paragraph1Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_CodeGenerationProblemMsg_Txt1");
            var paragraph2Txt = LocalizationManager.ResolveStringId("menu.AnonSharing_Generic_PleaseContactCCTxt");

            ShowAnonymousSharingErrorMsgInternal(popupTitle, String.Format("{0}\n\n{1}", paragraph1Txt, paragraph2Txt));
        }

        private string NativeGetLocalizedPrimarySnsName()
        {
            // The definite form is used so the name fits into the success message.
            return GetLocalizedSnsNameFromId(SocialComponent.GetPrimarySnsId(), SNSDenominationType.DefiniteExpression);
        }

        private string NativeGetLocalizedSecondarySnsName()
        {
            return GetLocalizedSnsNameFromId(SocialComponent.GetSecondarySnsId(), SNSDenominationType.DefiniteExpression);
        }

        /// <summary>
        /// One string per network and form, e.g. "menu.AnonSharing_SnsName_FACEBOOK_DefiniteExpression".
        /// </summary>
        private string GetLocalizedSnsNameFromId(SocialComponent.ConnectedSnsIds snsId, SNSDenominationType denomination)
        {
            // Concatenating the enums uses their member names. Renaming an enum member therefore
            // changes the key that is looked up, and a value with no named member produces its
            // number in the key.
            return LocalizationManager.ResolveStringId("menu.AnonSharing_SnsName_" + snsId + "_" + denomination);
        }

        /// <summary>
        /// Offers the HD data after the tutorial; a confirmation records the request as coming after
        /// the tutorial.
        /// </summary>
        public void ShowDownloadHdPopupFromTutorial()
        {
            // A cancel only removes the listener. A confirm also records the HD request origin,
            // passed as the int value of REQUESTED_AFTER_TUTORIAL.
            var eventName = "ON_DOWNLOAD_HD_POPUP_ANSWERED";
            hdDownloadPopupListener = AddEventListener(eventName, (Action<Dictionary<string, object>>)(btnClickData =>
            {
                RemoveEventListener(hdDownloadPopupListener);
                hdDownloadPopupListener = null;
                if ((bool)btnClickData["confirmed"])
                    BITrackingManager.SetHdDataRequestOrigin((int)BITrackingManager.HdDataRequestOrigin.REQUESTED_AFTER_TUTORIAL);
            }));

            DispatchEvent("SHOW_CONFIRM",
                          new { callbackEvent = eventName, title = LocalizationManager.ResolveStringId("menu.DownloadHdPopup_Title"),
                                message = LocalizationManager.ResolveStringId("menu.DownloadHdPopup_Txt1"),
                                confirmLabel = LocalizationManager.ResolveStringId("menu.GenericLabelOK"),
                                cancelLabel = LocalizationManager.ResolveStringId("menu.GenericLabelCANCEL") });
        }
        
        #endregion

        private void NativeOnResolveLoginConflict(string chooseObject)
        {
            // An unknown choice skips the ProfileComponent call, but the loading popup below is
            // still shown.
            if (federationConflictMapping.ContainsKey(chooseObject))
            {
                Scene.GetGlobalComponent<ProfileComponent>().Social_OnFederationConflict(federationConflictMapping[chooseObject]);
            }
            DispatchEvent("SHOW_LOADING_PENDING", new { message = "crm.FederationSaveTransfer" });
        }

        /// <summary>
        /// Flattens a conflicting account snapshot for the conflict popup. The save time is read
        /// from "modified" at the top level, and every other field comes from the nested "snapshot"
        /// object. Missing fields fall back to 0 or an empty string. Medals is read from
        /// "NumMedals", and PlayerLevel is read as a string.
        /// </summary>
        private object BuildFederationConflictObjectFromJson(JsonValue snapShotAccount)
        {
            JsonValue snapshot = snapShotAccount.GetValue("snapshot");
            return new
            {
                saveTime = snapShotAccount.SafeGetValue<string>("modified", ""),
                Gold = snapshot.SafeGetValue<int>("Gold", 0),
                Wood = snapshot.SafeGetValue<int>("Wood", 0),
                Stone = snapshot.SafeGetValue<int>("Stone", 0),
                Iron = snapshot.SafeGetValue<int>("Iron", 0),
                Gem = snapshot.SafeGetValue<int>("Gem", 0),
                Cards = snapshot.SafeGetValue<int>("Cards", 0),
                PlayerName = snapshot.SafeGetValue<string>("PlayerName", ""),
                Medals = snapshot.SafeGetValue<int>("NumMedals", 0),
                League = snapshot.SafeGetValue<string>("League", ""),
                Emblem = snapshot.SafeGetValue<string>("Emblem", ""),
                PlayerLevel = snapshot.SafeGetValue<string>("PlayerLevel", ""),
            };
        }


        public bool DisconnectNoActivityTimeout
        {
            get;
            set;
        }

        ////////////////////////////// camera recording support /////////////////////////

        // Callback for Recording - errors handling
        public static event RecordingManager.ErrorCodeFunction _ErrorCodeRecordingCallbackEvent;

        /// <summary>
        /// Native code can only call static methods, so this static method is marked with
        /// MonoPInvokeCallback. It forwards the error code to the static event, and the null check
        /// skips the call when nothing is subscribed.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(RecordingManager.ErrorCodeFunction))]
        private static void _ErrorCodeFunctionNativeCallback (int errorCode)
        {
            if (_ErrorCodeRecordingCallbackEvent != null)
            {
                _ErrorCodeRecordingCallbackEvent(errorCode);
            }
        }

        /// <summary>
        /// Maps a recording error code to localized text. The recording icon is hidden first. Codes
        /// -5801 to -5806 each select their own pair of strings; for example, -5805 selects the
        /// insufficient storage title and description. -5800 and any unlisted code fall to the
        /// unknown-error strings.
        /// </summary>
        private void OnErrorCodeRecording(int errorCode)
        {
            string title, message;
            // Every branch overwrites these values, because the default case exists. The empty
            // starting values only satisfy definite assignment.
            title = message = "";

            DispatchEvent("SHOW_RECORDING_ICON", new { visible = false });

            switch (errorCode)
            {
                case -5801:
                    title = LocalizationManager.ResolveStringId("menu.RecordingErrorUserDeclinedTitle");
                    message = LocalizationManager.ResolveStringId("menu.RecordingErrorUserDeclinedDesc");
                    break;
                case -5802:
                    title = LocalizationManager.ResolveStringId("menu.RecordingErrorDisabledTitle");
                    message = LocalizationManager.ResolveStringId("menu.RecordingErrorDisabledDesc");
                    break;
                case -5803:
                    title = LocalizationManager.ResolveStringId("menu.RecordingErrorFailedToStartTitle");
                    message = LocalizationManager.ResolveStringId("menu.RecordingErrorFailedToStartDesc");
                    break;
                case -5804:
                    title = LocalizationManager.ResolveStringId("menu.RecordingErrorFailedTitle");
                    message = LocalizationManager.ResolveStringId("menu.RecordingErrorFailedDesc");
                    break;
                case -5805:
                    title = LocalizationManager.ResolveStringId("menu.RecordingErrorInsufficientStorageTitle");
                    message = LocalizationManager.ResolveStringId("menu.RecordingErrorInsufficientStorageDesc");
                    break;
                case -5806:
                    title = LocalizationManager.ResolveStringId("menu.RecordingErrorInterruptedTitle");
                    message = LocalizationManager.ResolveStringId("menu.RecordingErrorInterruptedDesc");
                    break;
                case -5800:
                default:
                    title = LocalizationManager.ResolveStringId("menu.RecordingErrorUnknownTitle");
                    message = LocalizationManager.ResolveStringId("menu.RecordingErrorUnknownDesc");
                    break;
            }
            DispatchEventOnError(new { title = title, message = message }, false);
        }

        public static event RecordingManager.RecordingStartedSuccessfullFunction _RecordingStartedSuccessfullCallbackEvent;

        /// <summary>
        /// Forwards the native start-success notification to the static event, using the same
        /// pattern as the error callback.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(RecordingManager.RecordingStartedSuccessfullFunction))]
        private static void _RecordingStartedSuccessfullNativeCallback ()
        {
            if (_RecordingStartedSuccessfullCallbackEvent != null)
            {
                _RecordingStartedSuccessfullCallbackEvent();
            }
        }

        public static event RecordingManager.StartRecordingFunction _OnStartRecordingCallbackEvent;

        /// <summary>
        /// Forwards the native start-recording notification to _OnStartRecordingCallbackEvent when
        /// it has subscribers.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(RecordingManager.StartRecordingFunction))]
        private static void _StartRecordingFunctionNativeCallback()
        {
            if (_OnStartRecordingCallbackEvent != null)
            {
                _OnStartRecordingCallbackEvent();
            }
        }

        public static event RecordingManager.StopRecordingFunction _OnStopRecordingCallbackEvent;

        /// <summary>
        /// Forwards the native stop-recording notification to _OnStopRecordingCallbackEvent when it
        /// has subscribers.
        /// </summary>
        [MonoTouch.MonoPInvokeCallback(typeof(RecordingManager.StopRecordingFunction))]
        private static void _StopRecordingFunctionNativeCallback()
        {
            if (_OnStopRecordingCallbackEvent != null)
            {
                _OnStopRecordingCallbackEvent();
            }
        }

        /// <summary>
        /// Announces the start, shows the recording icon and displays a text hint. OnStopRecording
        /// hides the icon with a matching hint.
        /// </summary>
        public void OnRecordingStartedSuccessfull()
        {
            DispatchEvent("RECORD_STARTED_SUCESSFULL");
            DispatchEvent("SHOW_RECORDING_ICON", new { visible = true });
            ShowTextHint(LocalizationManager.ResolveStringId("menu.RecordingStartedSuccessfull"),
                3, 3);
        }

        public void OnStopRecording()
        {
            DispatchEvent("SHOW_RECORDING_ICON", new { visible = false });
            ShowTextHint(LocalizationManager.ResolveStringId("menu.RecordStopRecordingMessage"),
                3, 3);
        }

        /// <summary>
        /// This wrapper and those below pass straight through to RecordingManager and add no state
        /// of their own.
        /// </summary>
        public bool NativeGetRecordingKitSupported()
        {
            return RecordingManager.IsSupported();
        }

        public bool NativeGetRecordNextPvpBattleStatus()
        {
            return RecordingManager.IsRecordNextBattle();
        }

        public void NativeStartRecording()
        {
            RecordingManager.StartRecording();
        }

        public void NativeStopRecording()
        {
            RecordingManager.StopRecording();
        }

        public bool NativeIsRecording()
        {
            return RecordingManager.IsRecording();
        }

        public void NativeToggleRecordNextPvpBattle()
        {
            RecordingManager.ToggleRecordNextBattle();
        }

        public void NativeCancelLivePVPMatchmaking()
        {
            // Cancels the live room search, then clears showingOpponentPopup so the flag does not
            // stay set after cancelling.
            base.Scene.Lobby.CancelSearchRoom(true);
            showingOpponentPopup = false;
        }

        /// <summary>
        /// Members marked Scriptable are called from level scripts. Most of them only dispatch a
        /// HUD event.
        /// </summary>
        [Scriptable]
        public void PlaySound(string label)
        {
            VoxManager.PlaySound(label);
        }

        [Scriptable]
        public void ShowErrorMessage(string msg)
        {
            DispatchEvent("SHOW_ERROR_MESSAGE",
                          new { message = msg });
        }

        [Scriptable]
        public void SetTutorialUnlockedBuildings(object value)
        {
            // Accepts either a list or a single value, and a single value is wrapped in a
            // one-element list. A null value becomes a list holding one null.
            List<object> list = value as List<object>;
            if (list == null)
                list = new List<object>() { value };

            // Cast<string> throws InvalidCastException when it reaches an element that is not a
            // string. A null element stays null.
            TutorialUnlockedBuildings = list.Cast<string>().ToList();
        }

        [Scriptable]
        public void ShowConfirmMessage(string msg)
        {
            // The popup replies through "CONFIRMED", which is the same event that the Confirmed
            // accessors below subscribe to.
            DispatchEvent("SHOW_CONFIRM",
                          new { message = msg, callbackEvent = "CONFIRMED" });
        }

        [Scriptable]
        public event EventHandler<ConfirmedEventArgs> Confirmed
        {
            // Subscribing attaches the handler to the "CONFIRMED" HUD event, and unsubscribing
            // removes it by delegate.
            add { AddEventListener("CONFIRMED", value); }
            remove { RemoveEventListener(value); }
        }

        [Scriptable]
        public void Fade_IN()
        {
            DispatchEvent("FADE_IN");
        }

        [Scriptable]
        public void Fade_OUT()
        {
            DispatchEvent("FADE_OUT");
        }

        [Scriptable]
        public void RemoveForcedBuildLocation()
        {
            Scene.GetGameplay().GetComponent<BuildPhaseControlsComponent>().ForceBuildPositionAtObject = null;
        }

        [Scriptable]
        public void LoadNextLevel()
        {            
            // When a fader exists, the next level loads after the fade-out finishes. Otherwise it
            // loads at once.
            var fader = Scene.GetGlobalComponent<FaderManagerComponent>();
            if(fader != null)
            {
                fader.FadeOutWithAction(Scene.LoadNextLevel);
            }
            else
            {
                Scene.LoadNextLevel();
            }
        }

        /// <summary>
        /// Reloads the level from Scene.CurrentLevelPath without the fader, unlike LoadNextLevel.
        /// </summary>
        [Scriptable]
        public void RestartLevel()
        {
            // restar it directly
            Scene.LoadLevelFromFile(Scene.CurrentLevelPath);
        }

        [Scriptable]
        public void Blink_Resource(int resource)
        {
            DispatchEvent("BLINK_RESOURCE", new { resource = resource });
        }

        [Scriptable]
        public void Hide_All()
        {
            DispatchEvent("POP_EVERYTHING");
        }

        [Scriptable]
        public void Hide_All_Popups()
        {
            DispatchEvent("HIDE_ALL_POPUPS");
        }

        [Scriptable]
        public void Hide_Dialog()
        {
            DispatchEvent("HIDE_DIALOGUE");
        }

        [Scriptable]
        public void WillShowDialogs()
        {
            // Asks the unlock notifications to block queued popups at Tutorial priority before
            // dialogs are shown. Nothing is done if the player has no such component.
            var unlock = Scene.GetPlayer(false).GetComponent<UnlockNotificationComponent>();
            if (unlock != null)
                unlock.RequireQueuedEventBlocking(UnlockNotificationComponent.PopupPriority.Tutorial);
        }

        /// <summary>
        /// Tutorial dialogs and unlock dialogs differ only in the priority passed to
        /// DispatchDialogEvent.
        /// </summary>
        [Scriptable]
        public void ShowDialogs(object message, object image, object screenSide, object sounds, int Duration, MethodBlock.EventOut end)
        {
            DispatchDialogEvent(message, image, screenSide, sounds, Duration, end, UnlockNotificationComponent.PopupPriority.Tutorial);
        }

        [Scriptable]
        public void ShowUnlockDialogs(object message, object image, object screenSide, object sounds, int Duration, MethodBlock.EventOut end)
        {
            DispatchDialogEvent(message, image, screenSide, sounds, Duration, end, UnlockNotificationComponent.PopupPriority.Unlock);
        }
    }
}
