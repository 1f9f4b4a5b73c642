/*
 * Builds notification requests and hands them to a native notification component through P/Invoke.
 * NotificationSchedule keeps its fields in a string-keyed dictionary and serializes it with JsonFx
 * into the JSON text that ScheduleLocalNotification passes to native code. NotificationComponent
 * holds a native handle set through InitSelf and passes it as the first argument of every native
 * call. It releases that handle once, through Dispose or the finalizer, which share one guarded
 * cleanup path.
 */
using System;
using System.Runtime.InteropServices;
using JsonFx.Json;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Each property reads and writes one fixed dictionary entry, so the serialized JSON holds
    /// exactly the six keys the constructor seeds.
    /// </summary>
    public class NotificationSchedule
    {
        /// <summary>
        /// Seeds every key so the getters never miss an entry; without these assignments, reading
        /// Type before setting it would throw KeyNotFoundException. An untouched schedule
        /// serializes with empty strings and zeros.
        /// </summary>
        public NotificationSchedule()
        {
            m_value = new Dictionary<string, object>();
            Type = "";
            Category = "";
            Message = "";
            Action = "";
            DelaySeconds = 0;
            IconBadgeNumber = 0;
        }

        Dictionary<string, object> m_value;

        // notification type 
        public string Type
        {
            set { m_value["type"] = value; }
            // The cast sees only what the matching setter stored: a string, or null if null was
            // assigned.
            get { return (string)m_value["type"]; }
        }

        // used for testing the user opt-in for specific notifications
        public string Category
        {
            set { m_value["category"] = value; }
            get { return (string)m_value["category"]; }
        }

        public string Message
        {
            set { m_value["message"] = value; }
            get { return (string)m_value["message"]; }
        }

        public string Action
        {
            set { m_value["action"] = value; }
            get { return (string)m_value["action"]; }
        }

        // when to fire the notification
        public int DelaySeconds
        {
            // Stored under the JSON key "delay", which is the name native code receives, not the
            // property name.
            set { m_value["delay"] = value; }
            get { return (int)m_value["delay"]; }
        }

        public int IconBadgeNumber
        {
            set { m_value["icon_badge_number"] = value; }
            get { return (int)m_value["icon_badge_number"]; }
        }

        public override string ToString()
        {
            // Serializes the whole dictionary. For example, Type "daily" and DelaySeconds 3600
            // give a JSON object containing "type":"daily" and "delay":3600, with the other four
            // keys at their defaults.
            return JsonWriter.Serialize(m_value);
        }
    }

    [KeepInHeadlessMode(true)]
    public class NotificationComponent : Component, IDisposable, Ixtarex.Engine.INativeReference
    {

        /// <summary>
        /// Native object handle. IntPtr.Zero means none has been set yet or it has already been
        /// destroyed, and CloseHandle tests for it so the object is not destroyed twice.
        /// </summary>
        [DoNotSerialize]
        IntPtr self = IntPtr.Zero;

        // by expecting an event, we avoid object to be destroyed from the C# side only
        protected event Action Disposing;
        /// <summary>
        /// Set at the end of Dispose2 so that later Dispose or finalizer calls return at once.
        /// </summary>
        bool disposed = false;

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotificationComponent_Destruct(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotificationComponent_ScheduleLocalNotification(IntPtr self, string jsonVal);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotificationComponent_CancelLocalNotification(IntPtr self, string type);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotificationComponent_CancelAllLocalNotification(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotificationComponent_ShowAllPendingNotifications(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotificationComponent_AddNotification(IntPtr self, string jsonVal);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool NotificationComponent_IsNotificationCategoryAllowed(IntPtr self, string category);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotificationComponent_DisableNotificationCategory(IntPtr self, string category);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotificationComponent_EnableNotificationCategory(IntPtr self, string category);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotificationComponent_SetShowNotificationsEnabled(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool enbled);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotificationComponent_RegisterForRemoteNotifications(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int NotificationComponent_GetIconBadgeNumber(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void NotificationComponent_SetIconBadgeNumber(IntPtr self, int i);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr NotificationComponent_ToPrettyString(IntPtr self);

        public override void OnStart()
        {
            base.OnStart();
        }

        /// <summary>
        /// Turns the schedule into JSON through NotificationSchedule.ToString and forwards the text
        /// to the string overload. A null schedule throws NullReferenceException before any native
        /// call is made.
        /// </summary>
        public void ScheduleLocalNotification(NotificationSchedule message)
        {
            ScheduleLocalNotification(message.ToString());
        }

        /// <summary>
        /// Explicit interface implementation: the handle is reachable only through an
        /// INativeReference cast, which is why each wrapper below casts this before calling native
        /// code.
        /// </summary>
        [DoNotSerialize]
        IntPtr Ixtarex.Engine.INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Stores the handle without checking it. Until this runs, every native wrapper passes
        /// IntPtr.Zero.
        /// </summary>
        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        // dispose C++ object
        private void CloseHandle()
        {
            // Zeroing the handle after Destruct makes a repeated call a no-op.
            if (self != IntPtr.Zero)
            {
                NotificationComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }


        #region IDisposable implementation

        /// <summary>
        /// Runs cleanup on the managed path (disposing true), so the Disposing event fires before
        /// the handle is released.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            // take this object off the finalization queue and prevent finalization code from running a second time.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Routes through the explicit interface method so both entry points share the same
        /// SuppressFinalize call.
        /// </summary>
        public void Dispose()
        {
            (this as IDisposable).Dispose();
        }

        #endregion

        /// <summary>
        /// Shared cleanup path: disposing is true when called from Dispose and false when called
        /// from the finalizer.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (disposed) return;

            // Subscribers are notified only on explicit disposal. During finalization other
            // managed objects may already be finalized, so the event is skipped.
            if (disposing)
            {
                // Copying the event to a local keeps it from changing between the null check and
                // the call.
                Action callback = Disposing;
                if (callback != null)
                {
                    callback();
                }
            }
            // Runs on both paths, so the native object is destroyed even without Dispose once the
            // finalizer runs.
            CloseHandle();
            disposed = true;
        }
        //    release managed and unmanaged resources in Dispose2
        ~NotificationComponent()
        {
            // Passing false skips the Disposing event; only the native handle is released.
            Dispose2(false);
        }


        public void ScheduleLocalNotification(string jsonVal)
        {
            // This and each wrapper below pass the current handle as the first argument; after
            // disposal that handle is IntPtr.Zero.
            NotificationComponent_ScheduleLocalNotification(((Ixtarex.Engine.INativeReference)this).Self, jsonVal);
        }

        public void CancelLocalNotification(string type)
        {
            NotificationComponent_CancelLocalNotification(((Ixtarex.Engine.INativeReference)this).Self, type);
        }

        public void CancelAllLocalNotification()
        {
            NotificationComponent_CancelAllLocalNotification(((Ixtarex.Engine.INativeReference)this).Self);
        }

        public void ShowAllPendingNotifications()
        {
            NotificationComponent_ShowAllPendingNotifications(((Ixtarex.Engine.INativeReference)this).Self);
        }

        public void AddNotification(string jsonVal)
        {
            NotificationComponent_AddNotification(((Ixtarex.Engine.INativeReference)this).Self, jsonVal);
        }

        public bool IsNotificationCategoryAllowed(string category)
        {
            // The native answer comes back as one byte and is converted to bool.
            return NotificationComponent_IsNotificationCategoryAllowed(((Ixtarex.Engine.INativeReference)this).Self, category);
        }

        public void DisableNotificationCategory(string category)
        {
            NotificationComponent_DisableNotificationCategory(((Ixtarex.Engine.INativeReference)this).Self, category);
        }

        public void EnableNotificationCategory(string category)
        {
            NotificationComponent_EnableNotificationCategory(((Ixtarex.Engine.INativeReference)this).Self, category);
        }

        public void SetShowNotificationsEnabled([MarshalAs(UnmanagedType.U1)] bool enbled)
        {
            NotificationComponent_SetShowNotificationsEnabled(((Ixtarex.Engine.INativeReference)this).Self, enbled);
        }

        public void RegisterForRemoteNotifications()
        {
            NotificationComponent_RegisterForRemoteNotifications(((Ixtarex.Engine.INativeReference)this).Self);
        }

        public int GetIconBadgeNumber()
        {
            return NotificationComponent_GetIconBadgeNumber(((Ixtarex.Engine.INativeReference)this).Self);
        }

        public void SetIconBadgeNumber(int i)
        {
            NotificationComponent_SetIconBadgeNumber(((Ixtarex.Engine.INativeReference)this).Self, i);
        }

        public string ToPrettyString()
        {
            // Marshal.PtrToStringAnsi copies the returned native ANSI string into a new managed
            // string, and a zero pointer yields null.
            return Marshal.PtrToStringAnsi(NotificationComponent_ToPrettyString(((Ixtarex.Engine.INativeReference)this).Self));
        }
        
    }
}
