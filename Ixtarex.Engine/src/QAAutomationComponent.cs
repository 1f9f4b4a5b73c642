/*
 * Wraps a native QA automation object from the "nativeengine" library, reached through a handle.
 * The constructor registers the component under a new integer id in a static map, then creates the
 * native object with that id and a static callback. When the native side calls back with a method
 * name, the call is routed through the map and invoked by reflection on a public parameterless
 * method such as GetGeneralInfo. Those methods answer by sending JSON through SetMethodInfoData.
 * While the component runs, it forwards per-frame updates, scene loads, CRM data and section
 * enter/exit to the native object. Disposal closes the handle only once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Ixtarex.Logs;
using JsonFx.Json;
using MonoTouch;

namespace Ixtarex.Engine
{
    public class QAAutomationComponent : Component, IDisposable, INativeReference
    {
        /// <summary>
        /// Grows by one for each constructed component and is never decremented, so ids are not
        /// reused.
        /// </summary>
        private static int nextInstanceId = 0;
        /// <summary>
        /// Lets the static native callback find the managed component for an id; an entry stays
        /// until UnassignInstanceId removes it.
        /// </summary>
        private static Dictionary<int, QAAutomationComponent> instancesIdMap = new Dictionary<int, QAAutomationComponent>();

        /// <summary>
        /// Key of this component in instancesIdMap and the id the native object reports back in
        /// callbacks.
        /// </summary>
        private int instanceId;

        [DoNotSerialize]
        private System.IntPtr self;
        /// <summary>
        /// Set by Dispose2 so that a second Dispose call, or the finalizer after Dispose, does
        /// nothing more.
        /// </summary>
        private bool disposed;

        public enum DLCType
        {
            Mandatory,
            Optional,
            Background,
        }

        //Native
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_Destruct(System.IntPtr self);
        /// <summary>
        /// Receives the managed id and the callback; the handle it returns becomes self.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_Construct", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr QAAutomationComponent_Construct(int instance, OnAskForInformation askForInfoCallBack);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_UpdateQAAutomation_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_UpdateQAAutomation_private(System.IntPtr self);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_StartManager_private", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_StartManager_private(System.IntPtr self);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_SetMethodInfoData", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_SetMethodInfoData(System.IntPtr self, string jsonData);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_OnShopUpdated", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_OnShopUpdated(System.IntPtr self);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_SetFirstLoadTime", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_SetFirstLoadTime(System.IntPtr self);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_DownloadStarted", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_DownloadStarted(System.IntPtr self, string dlcName, int sizeType, int dlcType);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_DownloadEnded", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_DownloadEnded(System.IntPtr self, string dlcName, [MarshalAs(UnmanagedType.U1)] bool success);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_DownloadsPaused", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_DownloadsPaused(System.IntPtr self);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_DownloadsResumed", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_DownloadsResumed(System.IntPtr self);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_EnterSection", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_EnterSection(System.IntPtr self, string location);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_ExitSection", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_ExitSection(System.IntPtr self, string location);
        [DllImport("nativeengine", EntryPoint = "QAAutomationComponent_AddLogMsg", CallingConvention = CallingConvention.Cdecl)]
        private static extern void QAAutomationComponent_AddLogMsg(System.IntPtr self, string msg);

        /// <summary>
        /// Signature the native side uses to ask a component, by id, to run a method by name.
        /// </summary>
        public delegate void OnAskForInformation(int instance, String methodName);
        /// <summary>
        /// Held in a static field so the delegate stays reachable for as long as native code may
        /// call the function pointer made from it.
        /// </summary>
        private static OnAskForInformation OnAskForInformationDelegate = new OnAskForInformation(AskForInformationStatic);

        /// <summary>
        /// Raised by PopulateNotificationList, which the native side can reach by name through
        /// AskForInformation.
        /// </summary>
        public event Action PopulateNotificationListEvent;
        public event Action PopulateActiveEventsListEvent;

        /// <summary>
        /// Raised only on the explicit Dispose path, before the native handle is closed.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// Assign unique ID for != gameobject calling the Callback
        /// </summary>
        private static int AssignInstanceId(QAAutomationComponent qaAutomationComponent)
        {
            // The first component gets id 0 and the next gets 1; the map entry is written before
            // the counter advances.
            int pId = nextInstanceId;
            instancesIdMap[pId] = qaAutomationComponent;
            nextInstanceId++;
            return pId;
        }
        /// <summary>
        /// Free UnAssignInstanceId
        /// </summary>
        private static void UnassignInstanceId(int instanceId)
        {
            instancesIdMap.Remove(instanceId);
        }
        /// <summary>
        /// Pass info for QAAutomation
        /// </summary>
        [MonoPInvokeCallback(typeof(OnAskForInformation))]
        private static void AskForInformationStatic(int instance, String methodName)
        {
            // Ignores ids that have no entry, such as ids that have already been unassigned, so
            // late native callbacks do nothing.
            if (instancesIdMap.ContainsKey(instance))
                instancesIdMap[instance].AskForInformation(methodName);
        }

        /// <summary>
        /// The id must exist before ConstructNative because the native object is given it.
        /// ConstructNative is virtual, so an override runs before any derived constructor body.
        /// </summary>
        public QAAutomationComponent()
            : base()
        {
            instanceId = AssignInstanceId(this);
            ConstructNative(instanceId,OnAskForInformationDelegate);
        }

        private void QAAutomationComponent_Disposing()
        {
            UnassignInstanceId(instanceId);
        }

        private void AskForInformation(string methodName)
        {
            // Only public methods are found. They are invoked with no arguments, so only
            // parameterless ones such as "GetOnlineData" fit. An unknown name does nothing.
            MethodInfo method = this.GetType().GetMethod(methodName);
            if(method != null)
            method.Invoke(this, null);
        }

        /// <summary>
        /// Expects a CRMComponent to be registered globally in the scene; OnStop removes the same
        /// four handlers.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            this.Scene.LoadedScene += Scene_loadedScene;
            Scene.GetGlobalComponent<CRMComponent>().OnCRMDataSet += QAAutomationComponent_OnCRMDataSet;
            Scene.GetGlobalComponent<CRMComponent>().OnEnterSection += QAAutomationComponent_OnEnterSection;
            Scene.GetGlobalComponent<CRMComponent>().OnExitSection += QAAutomationComponent_OnExitSection;
        }

        public override void OnStop()
        {
            base.OnStop();
            this.Scene.LoadedScene -= Scene_loadedScene;
            Scene.GetGlobalComponent<CRMComponent>().OnCRMDataSet -= QAAutomationComponent_OnCRMDataSet;
            Scene.GetGlobalComponent<CRMComponent>().OnEnterSection -= QAAutomationComponent_OnEnterSection;
            Scene.GetGlobalComponent<CRMComponent>().OnExitSection -= QAAutomationComponent_OnExitSection;
        }
        
        public override void OnUpdate()
        {
            // Advances the native object once per component update.
            UpdateQAAutomation_private();
        }

        void QAAutomationComponent_OnCRMDataSet(CRMComponent component)
        {
            OnShopUpdated();
        }

        void QAAutomationComponent_OnExitSection(string location)
        {
            ExitSection(location);
        }

        void QAAutomationComponent_OnEnterSection(string location)
        {
            EnterSection(location);
        }

        public void GetGeneralInfo()
        {
            // Sends, for example, { "gameName" : "<name>" }, with the name inserted as is between
            // quotes.
            SetMethodInfoData("{ \"gameName\" : \"" + GameApplication.Instance.GameName + "\"}");
        }

        public void GetTimeElapsedSinceStart()
        {
            SetMethodInfoData("{ \"time\" : " + GameApplication.Instance.ApplicationTime.Seconds + "}");
        }

        public void GetCRMConfig()
        {
            SetMethodInfoData(this.Scene.GetGlobalComponent<CRMComponent>().RawConfig.ToPrettyString());
        }

        public void GetIsInitialized()
        {
            // Stays 0 unless the scene, its CRM and IsCRMReady are all present and true; the
            // checks run left to right, so a null scene stops at the first test.
            Int32 init = 0;
            if(GameApplication.Instance.Scene != null && GameApplication.Instance.Scene.CRM != null
                && GameApplication.Instance.Scene.CRM.IsCRMReady == true)
                init = 1;
            SetMethodInfoData("{ \"init\" : " + init + "}");
        }

        public void GetOnlineData()
        {
            String datacenter = Scene.CRM.GetDataCenter();

            String environment = "gold";
            // Case is ignored, so a datacenter "MDC-east" reports "beta"; any other value reports
            // "gold".
            if (datacenter.ToLower().StartsWith("mdc"))
                environment = "beta";

            String clientid = Scene.CRM.GetClientId();

            SetMethodInfoData("{ \"datacenter\" : \"" + datacenter + "\", \"environment\" : \"" + environment + "\", \"clientId\" : \"" + clientid + "\"}");
        }

        public void GetSocialNetwork()
        {
            // Without a Scene.Social, an empty sns value is sent.
            String sns = "";
            if (Scene.Social != null)
            {
                sns = Scene.Social.GetCurrentSocialNetwork();
            }

            SetMethodInfoData("{ \"sns\" : \"" + sns + "\"}");
        }

        public void PopulateNotificationList()
        {
            // Nothing happens when no handler is subscribed.
            if (PopulateNotificationListEvent != null)
                PopulateNotificationListEvent();
        }
        public void PopulateActiveEventsList()
        {
            if (PopulateActiveEventsListEvent != null)
                PopulateActiveEventsListEvent();
        }

        public void Scene_loadedScene(object sender, EventArgs e)
        {
            // The native manager starts again on every scene load, but only while the component is
            // enabled.
            if (Enabled)
                this.StartManager_private();
        }

        [DoNotSerialize]
        System.IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Called by ConstructNative with the handle from the native constructor.
        /// </summary>
        protected void InitSelf(System.IntPtr _self)
        {
            self = _self;
        }

        private void CloseHandle()
        {
            // The zero check lets CloseHandle run more than once but destruct the native object
            // only once.
            if (self != System.IntPtr.Zero)
            {
                QAAutomationComponent_Destruct(self);
                self = System.IntPtr.Zero;
            }
        }

        /// <summary>
        /// Finalization is suppressed because Dispose2 has already released the native object.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// disposing is true from Dispose and false from the finalizer. In the finalizer path the
        /// Disposing handlers are skipped and only the native handle is closed.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    var handler = Disposing;
                    if (handler != null)
                        handler();
                }
                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was not called, and releases just the native object.
        /// </summary>
        ~QAAutomationComponent()
        {
            Dispose2(false);
        }

        /// <summary>
        /// Overridable step of construction; the default stores the handle the native constructor
        /// returns.
        /// </summary>
        protected virtual void ConstructNative(int instance, OnAskForInformation askForInfoCallBack)
        {
            InitSelf(QAAutomationComponent_Construct(instance, askForInfoCallBack));
        }

        protected void UpdateQAAutomation_private()
        {
            // Like every wrapper below, it passes the current handle, which is zero after
            // disposal.
            QAAutomationComponent_UpdateQAAutomation_private(((INativeReference)this).Self);
        }

        protected void StartManager_private()
        {
            QAAutomationComponent_StartManager_private(((INativeReference)this).Self);
        }

        public void SetMethodInfoData(string jsonData)
        {
            QAAutomationComponent_SetMethodInfoData(((INativeReference)this).Self, jsonData);
        }

        public void OnShopUpdated()
        {
            QAAutomationComponent_OnShopUpdated(((INativeReference)this).Self);
        }

        public void SetFirstLoadTime()
        {
            QAAutomationComponent_SetFirstLoadTime(((INativeReference)this).Self);
        }

        public void DownloadStarted(string dlcName, int sizeType, int dlcType)
        {
            QAAutomationComponent_DownloadStarted(((INativeReference)this).Self, dlcName, sizeType, dlcType);
        }

        public void DownloadEnded(string dlcName, [MarshalAs(UnmanagedType.U1)] bool success)
        {
            QAAutomationComponent_DownloadEnded(((INativeReference)this).Self, dlcName, success);
        }

        public void DownloadsPaused()
        {
            QAAutomationComponent_DownloadsPaused(((INativeReference)this).Self);
        }

        public void DownloadsResumed()
        {
            QAAutomationComponent_DownloadsResumed(((INativeReference)this).Self);
        }

        public void EnterSection(string location)
        {
            QAAutomationComponent_EnterSection(((INativeReference)this).Self, location);
        }

        public void ExitSection(string location)
        {
            QAAutomationComponent_ExitSection(((INativeReference)this).Self, location);
        }

        public void AddLogMsg(string msg)
        {
            QAAutomationComponent_AddLogMsg(((INativeReference)this).Self, msg);
        }
    }
}
