/*
 * Wraps a native performance-profile object held through a raw pointer, and also exposes static
 * queries about the current device's profile and its graphics and audio variants. An instance owns
 * the pointer set through InitSelf. It releases that pointer at most once through the native
 * destructor, either from Dispose or from the finalizer. Handlers on the protected Disposing event
 * run only on an explicit Dispose, before the handle is closed. The static methods never touch
 * instance state and forward directly to native exports.
 */
using System;
using System.Runtime.InteropServices;
using Ixtarex.Engine;

namespace Ixtarex.Engine
{
    public class PerformanceProfileTraits : IDisposable, INativeReference
    {
        /// <summary>
        /// Identifiers for graphics variants. Number of graphics variants is COUNT constant below.
        /// </summary>
        public enum GraphicsVariantId
        {
            /// <summary>
            /// LEAN is 0 and DETAILED is 1. COUNT (2) marks the end of the range, and MIN_VALUE
            /// aliases LEAN.
            /// </summary>
            LEAN,
            DETAILED,
            COUNT,
            MIN_VALUE = LEAN
        }

        /// <summary>
        /// Identifiers for audio variants. Number of audio variants is COUNT constant below.
        /// </summary>
        public enum AudioVariantId
        {
            NO_OPTIONAL_AUDIO = 0,
            WITH_OPTIONAL_AUDIO = 1,
            COUNT = 2, /**< same number as the number of enums above, add new elements above this constant */
            MIN_VALUE = NO_OPTIONAL_AUDIO
        }

        /// <summary>
        /// The members number from MINIMAL 0 through WP8_HIGH_OPT 14, with COUNT at 15. The native
        /// result is read directly as this enum's integer, so each member must keep its position.
        /// </summary>
        public enum PerformanceProfile
        {
            MINIMAL,
            MINIMAL_WIN32,
            GENERATION1,
            GENERATION2,
            GENERATION2_5,
            GENERATION3,
            GENERATION4,
            GENERATION4_5,
            GENERATION5,
            GENERATION5_5,
            GENERATION6,
            WP8_LOW,
            WP8_MEDIUM,
            WP8_HIGH,
            WP8_HIGH_OPT,
            COUNT, /**< same number as the number of enums above, add new elements above this constant */
            MIN_VALUE = MINIMAL /**< The minimum valid profile */
        };

        [DoNotSerialize]
        private IntPtr self;

        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void PerformanceProfileTraits_Destruct(IntPtr self);

        /// <summary>
        /// Holds the combined Disposing handlers. It is null when nobody is subscribed.
        /// </summary>
        private Action disposingHandlers;

        protected event Action Disposing
        {
            // Lock-free subscribe: read the current delegate and build the combined one. The swap
            // happens only if no other thread changed the field in between; otherwise the loop
            // retries with the newer value.
            add
            {
                Action comparand, updated;
                var d = disposingHandlers;
                do {
                    comparand = d;
                    updated = comparand + value;
                    d = System.Threading.Interlocked.CompareExchange(ref disposingHandlers, updated, comparand);
                } while((object)d != (object)comparand);
            }

            remove
            {
                Action comparand, updated;
                var d = disposingHandlers;
                do {
                    comparand = d;
                    // Delegate subtraction leaves the list unchanged if the handler is absent, and
                    // gives null when the last handler is removed.
                    updated = comparand - value;
                    d = System.Threading.Interlocked.CompareExchange(ref disposingHandlers, updated, comparand);
                } while((object)d != (object)comparand);
            }
        }

        [DoNotSerialize]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Overwrites self without destructing any pointer already held, so only the most recently
        /// set pointer is released.
        /// </summary>
        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        private void CloseHandle()
        {
                // The zero check and the reset together stop the same pointer from being
                // destructed twice.
                if (self != IntPtr.Zero) {
                    PerformanceProfileTraits_Destruct(self);
                    self = IntPtr.Zero;

                }
        }

        /// <summary>
        /// SuppressFinalize comes after cleanup, so the finalizer never repeats work that Dispose
        /// has already done.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true/* disposing */);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Routes through the explicit interface method, so both ways of disposing share one path.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        private bool disposed;

        protected virtual void Dispose2(bool disposing)
        {
            // The disposed flag turns every call after the first into a no-op.
            if(!disposed) {
                if(disposing) {
                    // Copying to a local first means a concurrent unsubscribe cannot null the
                    // field between the check and the call.
                    var handlers = disposingHandlers;
                    if(handlers != null) handlers();
                }

                // Runs on both the Dispose and the finalizer paths, so the native object is freed
                // even when Dispose is never called.
                CloseHandle();

                disposed = true;
            }
        }

        /// <summary>
        /// Passing false skips the Disposing handlers, since other managed objects may already be
        /// finalized, but the native handle is still closed.
        /// </summary>
        ~PerformanceProfileTraits()
        {
            Dispose2(false);
        }

        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern PerformanceProfileTraits.PerformanceProfile PerformanceProfileTraits_FindPerformanceProfileForCurrentDevice();
        public static PerformanceProfileTraits.PerformanceProfile FindPerformanceProfileForCurrentDevice()
        {
            return PerformanceProfileTraits_FindPerformanceProfileForCurrentDevice();
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool PerformanceProfileTraits_IsDeviceSupportingDetailedGraphics();
        public static bool IsDeviceSupportingDetailedGraphics()
        {
            return PerformanceProfileTraits_IsDeviceSupportingDetailedGraphics();
        }
        /// <summary>
        /// Takes a plain Int32, so callers cast the enum: (int)GraphicsVariantId.DETAILED passes 1.
        /// </summary>
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PerformanceProfileTraits_GetGraphicsVariantFromId(Int32 whichGraphicsVariantId);
        public static string GetGraphicsVariantFromId(Int32 whichGraphicsVariantId)
        {
            return Marshal.PtrToStringAnsi(PerformanceProfileTraits_GetGraphicsVariantFromId(whichGraphicsVariantId));
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PerformanceProfileTraits_GetAudioVariantFromId(Int32 whichAudioVariantId);
        public static string GetAudioVariantFromId(Int32 whichAudioVariantId)
        {
            return Marshal.PtrToStringAnsi(PerformanceProfileTraits_GetAudioVariantFromId(whichAudioVariantId));
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void PerformanceProfileTraits_ForcePerformanceProfile(string perfProfile);
        public static void ForcePerformanceProfile(string perfProfile)
        {
            PerformanceProfileTraits_ForcePerformanceProfile(perfProfile);
        }
        [DllImport(Native.DllName, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PerformanceProfileTraits_GetDescriptionForPerfProfile(string perfProfileName);
        public static string GetDescriptionForPerfProfile(string perfProfileName)
        {
            return Marshal.PtrToStringAnsi(PerformanceProfileTraits_GetDescriptionForPerfProfile(perfProfileName));
        }
    }
}
