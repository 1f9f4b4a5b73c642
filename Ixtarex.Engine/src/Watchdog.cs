/*
 * Drives a native watchdog with two timers. On first use, the static constructor registers a
 * timeout callback with native code and creates the network and game-loop timers, with ids 0 and 1
 * and a 660-second timeout each. Start begins native monitoring once, and KeepAlive reaches native
 * code only after Start. Native code reports a timeout through WatchdogTimedOut, which raises
 * OnWatchdogTimedOut with that timer's id.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JsonFx.Json;
using MonoTouch;

namespace Ixtarex.Engine
{
    public class Watchdog
    {
        /// <summary>
        /// Value-type handle that holds only the id, so every copy refers to the same native timer.
        /// </summary>
        public struct WatchdogTimer
        {
            public WatchdogTimer(int id) : this()
            {
                Id = id;
            }

            public int Id { get; private set; }

            /// <summary>
            /// Forwards to Watchdog.KeepAlive, so the call is ignored until Watchdog.Start has run.
            /// </summary>
            public void KeepAlive()
            {
                Watchdog.KeepAlive(this);
            }
        }

        public delegate void OnWatchdogTimedOutDelegate(int id);
        public static event OnWatchdogTimedOutDelegate OnWatchdogTimedOut;
        public delegate void OnWatchdogTimedOutFunction(int id);
        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable and is not
        /// garbage-collected while native code holds it.
        /// </summary>
        private static Watchdog.OnWatchdogTimedOutFunction WatchdogTimedOutDelegate = WatchdogTimedOut;

        /// <summary>
        /// Marks the static method as a native callback, as Mono's ahead-of-time compilation
        /// requires.
        /// </summary>
        [MonoPInvokeCallback(typeof(OnWatchdogTimedOutFunction))]
        private static void WatchdogTimedOut(int id)
        {
            // Local copy so that an unsubscribe between the check and the call cannot lead to a
            // null invocation.
            OnWatchdogTimedOutDelegate callback = OnWatchdogTimedOut;
            if (callback != null)
            {
                callback(id);
            }
        }

        /// <summary>
        /// 660 seconds is 11 minutes; both timers use the same value.
        /// </summary>
        private const int DefaultNetworkTimerSeconds = 660;
        private const int DefaultGameLoopTimerSeconds = 660;

        public static bool Started { get; private set; }
        public static WatchdogTimer NetworkTimer { get; private set; }
        public static WatchdogTimer GameLoopTimer { get; private set; }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Watchdog_CreateTimer_private(int id, int timeoutSeconds);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Watchdog_Start_private();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Watchdog_Stop_private();
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Watchdog_KeepAlive_private(int id);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Watchdog_SetWatchdogTimedOutCallback_private(OnWatchdogTimedOutFunction callback);

        /// <summary>
        /// A timer's index in this list equals its id, because CreateTimer takes the id from Count
        /// before adding the timer.
        /// </summary>
        private static List<WatchdogTimer> timers = new List<WatchdogTimer>();

        public static void Start()
        {
            // The guard makes Start idempotent: a second call does not restart native monitoring.
            if (!Started)
            {
                Start_private();
                Started = true;
            }
        }

        private static WatchdogTimer CreateTimer(int timeoutSeconds)
        {
            // Ids are consecutive from 0, so the first call gets 0 and the second gets 1. The
            // native timer is created before the managed entry is added, so Count is still the new
            // id.
            int id = timers.Count;
            CreateTimer_private(id, timeoutSeconds);

            WatchdogTimer timer = new WatchdogTimer(id);
            timers.Add(timer);
            return timer;
        }

        public static void KeepAlive(WatchdogTimer timer)
        {
            // Before Start the call is dropped, so early keep-alives never reach native code.
            if (Started)
            {
                KeepAlive_private(timer.Id);
            }
        }

        static Watchdog()
        {
            // The callback is registered first, before any timer is created. The static
            // constructor runs before any Watchdog member is used, so both timers exist before
            // Start.
            Watchdog_SetWatchdogTimedOutCallback_private(WatchdogTimedOutDelegate);

            NetworkTimer = CreateTimer(DefaultNetworkTimerSeconds);
            GameLoopTimer = CreateTimer(DefaultGameLoopTimerSeconds);
        }

        protected static void CreateTimer_private(int id, int timeoutSeconds)
        {
            Watchdog_CreateTimer_private(id, timeoutSeconds);
        }

        protected static void Start_private()
        {
            Watchdog_Start_private();
        }

        protected static void Stop_private()
        {
            Watchdog_Stop_private();
        }

        protected static void KeepAlive_private(int id)
        {
            Watchdog_KeepAlive_private(id);
        }

        protected static void SetWatchdogTimedOutCallback_private(OnWatchdogTimedOutFunction callback)
        {
            Watchdog_SetWatchdogTimedOutCallback_private(callback);
        }
    }
}
