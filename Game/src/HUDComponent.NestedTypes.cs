/*
 * Nested enums, event-argument classes, data holders and static fields that the HUD component
 * shares with its other parts. FloatingElement links an event ID and a numeric id to a data value.
 * Each change to that value is sent to the owning HUD through DispatchEvent. The element can also
 * hold a character taken from the HUD's floating element manager and disposes it along with
 * itself. The static recording delegates are each created once, when the type is initialised.
 */
using Ixtarex.Engine;
using Ixtarex.Util;
using Ixtarex.Sequences;
using System;
using Ixtarex.Logs;
using MethodBlock = Ixtarex.Sequences.MethodBlock;

namespace Game
{
    partial class HUDComponent : MenuComponent
    {
        /// <summary>
        /// Members have no explicit values, so they number from 0 in the order written; reordering
        /// or inserting members changes the numbers of every later member.
        /// </summary>
        public enum HudItem
        {
            Gold,
            Wood,
            Stone,
            Iron,
            Xp,
            RespawnAdd,
            RespawnRemove,
            ReviveAdd,
            ReviveRemove,
            Gems,
            Card,
            UltimateCard,
            YellowRunes,
            PurpleRunes,
            BlueRunes,
            VanguardCardAtk,
            VanguardCardDef,
            UltimateVanguardCardAtk,
            UltimateVanguardCardDef
        }

        /// <summary>
        /// Implicitly numbered from 0 in the order written (Build is 0, Vanguard is 7), so the
        /// order of members matters wherever a mode is stored or compared as a number.
        /// </summary>
        public enum HudMode
        {
            Build,
            Attack,
            Scout,
            Battle,
            Visit,
            Replay,
            Defence,
            Vanguard
        }

        public enum HdDownloadActionId
        {
            HdDownloadLater,
            HdDownloadNow,
        }

        //Particle Effect Spawning
        public class SpawnInfo
        {
            public float Timer { get; set; }
            public Template ParticleTemplate { get; set; }
            public int Amount { get; set; }
            public Vector3 Position { get; set; }
            public float SpawnInterval { get; set; }
        }

        public class BuildingEventArgs : EventArgs
        {
            public GameObject Building { get; set; }
            public string BuildingName { get; set; }
            public TimerSkippingInfos TimerSkippingInfos { get; set; }
        }

        public class KeepLevelChangedArgs : EventArgs
        {
            public UpgradeComponent Upgrade { get; set; }
        }

        public class ReloadSceneFromSocialArgs : EventArgs
        {
            public string CredentialType;
            /// <summary>
            /// Sets the credential type once at construction, but the field is public and can still
            /// be changed afterwards.
            /// </summary>
            public ReloadSceneFromSocialArgs(string credentialType)
            {
                CredentialType = credentialType;
            }
        }

        public class VanguardChestHUDData
        {
            public string Icon { get; set; }
            public string TitleId { get; set; }
            public string DescriptionId { get; set; }
            public string LootChestModel { get; set; }
            public string LootChestEffect { get; set; }
            public string LootChestSound { get; set; }
        }

        private class VIPMenuItem
        {
            public object data;
            public int price;
        }

        /// <summary>
        /// The data is pushed to the HUD under EventID whenever it changes. Dispose sends the same
        /// event a (ID, false) pair and then disposes the character, if one was found.
        /// </summary>
        public class FloatingElement : IDisposable
        {
            private object data;

            public string EventID { get; private set; }
            public int ID { get; private set; }

            public object Data
            {
                get { return this.data; }
                set
                {
                    // Both operands are typed object, so != compares references: assigning a newly
                    // boxed 5 over an old boxed 5 still dispatches, while assigning the same
                    // instance does not.
                    if (this.data != value)
                    {
                        this.data = value;
                        this.DispatchEventToHUD();
                    }
                }
            }
            public ASCharacter Character { get; private set; }
            public HUDComponent HUD { get; private set; }

            internal FloatingElement(string eventID, int id, object data, HUDComponent hud)
            {
                this.EventID = eventID;
                this.ID      = id;
                this.HUD     = hud;

                // Set through the property so the initial value reaches the HUD at once; HUD must
                // already be set above, or the dispatch would dereference null. A null initial
                // value equals the unset field, so nothing is sent.
                this.Data    = data;

                // If no manager exists for this event ID, Character stays null and Dispose skips
                // disposing it.
                var manager = this.HUD.GetFloatingElementManager(eventID);
                if (manager != null)
                    this.Character = manager.InvokeMethod<ASCharacter>("getItem", id);
            }

            private void DispatchEventToHUD()
            {
                this.HUD.DispatchEvent(this.EventID, this.Data);
            }

            public void Dispose()
            {
                // The false flag in the pair is sent on the same event ID that carries data
                // updates, under this element's ID.
                this.HUD.DispatchEvent(this.EventID, new Pair<int, bool>(this.ID, false));
                if (this.Character != null)
                    this.Character.Dispose();
            }
        }

        /// <summary>
        /// Gives typed access to the same underlying field, so the change check and the dispatch
        /// still go through the base setter.
        /// </summary>
        public class FloatingElement<T>: FloatingElement
        {
            internal FloatingElement(string eventID, int id, T data, HUDComponent hud)
                : base(eventID, id, data, hud) { }

            /// <summary>
            /// Hides the base property rather than overriding it, so code holding a base-typed
            /// reference gets the untyped object. The getter's cast fails if the stored value is
            /// not a T, for example null when T is a value type.
            /// </summary>
            public new T Data
            {
                set { base.Data = value; }
                get { return (T)base.Data; }
            }
        }

        public class MenuClickedEventArgs : EventArgs
        {
            public int index { get; set; }
        }

        public class HudButtonDownEventArgs : EventArgs
        {
            public string button { get; set; }
        }

        public class OnMenuEventArgs : EventArgs
        {
            public string menu { get; set; }
        }

        public class OnPopupEventArgs : EventArgs
        {
            public string name { get; set; }
            public string isVillagersBusyPopup { get; set; }
        }

        public class OnRuneCategorySelectedArgs : EventArgs
        {
            public int categoryId { get; set; }
        }

        public class ConfirmedEventArgs : EventArgs
        {
            public bool confirmed { get; set; }
        }

        public class TutoStepArgs
        {
            public string StepID { get; set; }
            public bool IsBegin { get; set; }
        }


        /// <summary>
        /// Static and not readonly, so it can be reassigned at run time, and any reassignment
        /// affects every instance.
        /// </summary>
        private static int OBTAINED_ANONYMOUS_TRANSFER_CODE_POPUP_IMPLEMENTATION = 1;
        private static readonly string IAP_PROMO_DEFAULT_ICON_PATH = "Menus/textures/SD/promo_star.png";
        private static readonly string IAP_PROMO_DEFAULT_ICON_EVENT = "ON_PROMO_ICON_DOWNLOADED";
        /// <summary>
        /// Parsed once, during type initialisation.
        /// </summary>
        private static readonly JsonValue IAP_PROMO_DEFAULT_REDIRECTION = JsonValue.FromJSONString("{\"raw_link\" : \"menu_iap\"}");

        /// <summary>
        /// Being a struct, a Cheat is copied on assignment, so changing a copy does not change the
        /// original.
        /// </summary>
        private struct Cheat
        {
            public string Label;

            // Activeid for enable the cheat
            public string ID;

            // Is the option supported with online 
            public bool OnlineSupported;
            public string Category;
        }

        enum AnonymousSharingAvailabilityType
        {
            AnonymousSource,
            AnonymousTarget
        }

        /// <summary>
        /// Static, so the flag is shared by all HUD instances and starts as true.
        /// </summary>
        private static bool m_isDisconnectingBeforeAnonymousSharing = true;
        /// <summary>
        /// Each delegate is stored in a static field, so it stays reachable for as long as the type
        /// is loaded.
        /// </summary>
        private static RecordingManager.ErrorCodeFunction _ErrorCodeFunctionDelegate = new RecordingManager.ErrorCodeFunction(_ErrorCodeFunctionNativeCallback);
        private static RecordingManager.RecordingStartedSuccessfullFunction _RecordingStartedSuccessfullDelegate = new RecordingManager.RecordingStartedSuccessfullFunction(_RecordingStartedSuccessfullNativeCallback);
        private static RecordingManager.StartRecordingFunction _StartRecordingFunctionDelegate = new RecordingManager.StartRecordingFunction(_StartRecordingFunctionNativeCallback);
        private static RecordingManager.StopRecordingFunction _StopRecordingFunctionDelegate = new RecordingManager.StopRecordingFunction(_StopRecordingFunctionNativeCallback);
    }
}
