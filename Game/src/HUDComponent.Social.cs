using System;
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
	partial class HUDComponent : MenuComponent
	{
		#region recording callbacks

		/// <summary>
		/// The static recording callbacks held in HUDComponent.cs forward to the same static events
		/// as the native callbacks, so every subscribed HUD hears them.
		/// </summary>
		private static void StopRecordingError(int errorCode)
		{
			_ErrorCodeFunctionNativeCallback(errorCode);
		}

		private static void StartRecordingSucess()
		{
			_RecordingStartedSuccessfullNativeCallback();
		}

		private static void StartRecordingError()
		{
			_StartRecordingFunctionNativeCallback();
		}

		private static void StopRecordingSucess()
		{
			_StopRecordingFunctionNativeCallback();
		}

		#endregion

		#region social conflict

		/// <summary>
		/// The disconnect that follows is the account switch, so the connection-failed popup is
		/// skipped for it once.
		/// </summary>
		private void SocialComponent_WillDisconnectForSocialConflictChange()
		{
			socialWillDisconnectForSocialConflictChange = true;
		}

		/// <summary>
		/// A login that asks for a scene reload shows the transfer loading screen on the next
		/// update and tells the listeners of OnReloadSceneFromSocial.
		/// </summary>
		private void SocialComponent_OnSocialLoginStateChanged(string credentialType, bool success, bool forLogin, bool isAutoLogin, bool mustReloadScene, int responseCode)
		{
			if (success && mustReloadScene)
			{
				mustReloadSceneFromSocial = true;
				if (OnReloadSceneFromSocial != null)
					OnReloadSceneFromSocial(this, new ReloadSceneFromSocialArgs(credentialType));
			}
		}

		/// <summary>
		/// An SNS conflict switches to the account of the SNS.
		/// </summary>
		private void Social_OnSNSConflict(SocialComponent.SocialConflictObject socialConflict)
		{
			ShowSocialConflictPopup(socialConflict);
		}

		/// <summary>
		/// Shows both saves of a federation conflict. Confirming keeps the cloud save ("switch"),
		/// cancelling keeps this device's save ("cancel"); the choice goes through
		/// NativeOnResolveLoginConflict as the menu's own button does.
		/// </summary>
		public void ShowFederationConflictPopUp(string localData, string incommingData)
		{
			federationConflictMapping = new Dictionary<string, string> { { "cloud", "switch" }, { "local", "cancel" } };
			ShowLoginConflictPopup(localData, incommingData, confirmed => NativeOnResolveLoginConflict(confirmed ? "cloud" : "local"));
		}

		/// <summary>
		/// Shows both saves of an SNS conflict; confirming switches to the SNS account.
		/// </summary>
		public void ShowSocialConflictPopup(SocialComponent.SocialConflictObject socialConflict)
		{
			ShowLoginConflictPopup(socialConflict.localData, socialConflict.incommingData, confirmed =>
			{
				if (confirmed)
					Scene.GetGlobalComponent<ProfileComponent>().Social_OnSNSConflict();
			});
		}

		private void ShowLoginConflictPopup(string localData, string incommingData, Action<bool> onAnswer)
		{
			const string eventName = "ON_LOGIN_CONFLICT_RESOLVED";
			object conflictListener = null;
			conflictListener = AddEventListener(eventName, new Action<Dictionary<string, object>>(answer =>
			{
				RemoveEventListener(conflictListener);
				onAnswer((bool)answer["confirmed"]);
			}));

			DispatchEvent("SHOW_CONFIRM", new
			{
				callbackEvent = eventName,
				title = LocalizationManager.ResolveStringId("menu.ConflictTitle"),
				message = LocalizationManager.ResolveStringId("menu.ConflictMsg"),
				confirmLabel = LocalizationManager.ResolveStringId("menu.GenericLabelOK"),
				cancelLabel = LocalizationManager.ResolveStringId("menu.GenericLabelCANCEL"),
				local = BuildFederationConflictObjectFromJson(JsonValue.FromJSONString(localData).GetValue("gameData")),
				cloud = BuildFederationConflictObjectFromJson(JsonValue.FromJSONString(incommingData).GetValue("gameData"))
			});
		}

		#endregion
	}
}
