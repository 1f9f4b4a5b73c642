/*
 * Wraps a native portal request object, held as an unmanaged handle, so managed code can set
 * arguments, flags, session and type and read back the response. The handle comes either from the
 * native constructor or from an existing pointer, and every property and argument method forwards
 * it to a native function on each call. Native strings are copied into managed strings with
 * PtrToStringAnsi. The response text and its parsed JSON are cached on first read. The native
 * object is destroyed exactly once, through Dispose or, failing that, the finalizer.
 */
using System;
using System.Runtime.InteropServices;
using Ixtarex.Engine;

namespace Ixtarex.Engine
{
    public class GamePortalRequest : IDisposable, INativeReference
    {
        /// <summary>
        /// Frees the native object; only CloseHandle calls it, and only with a non-zero handle.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GamePortalRequest_Destruct(System.IntPtr self);

        /// <summary>
        /// Creates a new native request from the request string; the native object belongs to this
        /// wrapper and is destroyed when it is disposed.
        /// </summary>
        public GamePortalRequest(String request)
        {
            ConstructNative(request);
        }

        /// <summary>
        /// LPStr marshalling passes the request as a null-terminated ANSI copy.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr GamePortalRequest_Construct([MarshalAs(UnmanagedType.LPStr)] System.String request);

        public string ResponseString
        {
            get
            {
                // Only a non-empty value is cached, so while the native response is still empty
                // each read asks the native side again.
                if (responseStr == null || responseStr == "")
                {
                    responseStr = Response;
                }
                return responseStr;
            }
        }

        public JsonValue ResponseJson
        {
            get
            {
                // The parse runs once; later reads return the same JsonValue even if
                // ResponseString would now differ. A null parse result is not cached, so it is
                // parsed again on the next read.
                if (responseJson == null)
                {
                    responseJson = JsonValue.FromJSONString(ResponseString);
                }
                return responseJson;
            }
        }

        /// <summary>
        /// Adopts an existing native pointer instead of constructing one. The wrapper still takes
        /// ownership, since CloseHandle destroys whatever handle it holds.
        /// </summary>
        public GamePortalRequest(System.IntPtr request)
        {
            InitSelf(request);
        }

        [DoNotSerialize]
        System.IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Raised only by an explicit Dispose, before the handle is closed, so handlers can still
        /// use the native object.
        /// </summary>
        protected event System.Action Disposing;

        protected void InitSelf(System.IntPtr _self)
        {
            self = _self;
        }

        /// <summary>
        /// Zeroing self after destruction keeps a second call from destroying the same native
        /// object twice.
        /// </summary>
        private void CloseHandle()
        {
            if (self != System.IntPtr.Zero)
            {
                GamePortalRequest_Destruct(self);
                self = System.IntPtr.Zero;
            }
        }

        void IDisposable.Dispose()
        {
            // SuppressFinalize follows the cleanup so the finalizer does not run Dispose2 again
            // after the handle is gone.
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// The disposed flag turns repeat calls into no-ops. With disposing false (the finalizer
        /// path) the Disposing event is skipped, because other managed objects may already be
        /// finalized.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Copying the event to a local keeps a handler that unsubscribes between the
                    // null check and the call from causing a null invocation.
                    var handler = Disposing;
                    if (handler != null)
                    {
                        handler();
                    }
                }

                CloseHandle();
                disposed = true;
            }
        }

        // Destructor.
        ~GamePortalRequest()
        {
            // Runs only if Dispose was never called, and then only frees the native handle.
            Dispose2(false);
        }

        /// <summary>
        /// Called from the constructor, so an override runs before any derived constructor body has
        /// executed.
        /// </summary>
        protected virtual void ConstructNative(string request)
        {
            InitSelf(GamePortalRequest_Construct(request));
        }


        [DoNotSerializeAttribute]
        private System.IntPtr self = System.IntPtr.Zero;

        private bool disposed = false;

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern void GamePortalRequest_AddArgument(System.IntPtr self, [MarshalAs(UnmanagedType.LPStr)] System.String key, [MarshalAs(UnmanagedType.LPStr)] System.String value);

        /// <summary>
        /// Both AddArgument overloads pass the current handle; after disposal that handle is
        /// IntPtr.Zero.
        /// </summary>
        public void AddArgument(System.String key, System.String value)
        {
            GamePortalRequest_AddArgument(((INativeReference)this).Self, key, value);
        }

        /// <summary>
        /// The overload with the escape flag binds to a separately named native export through
        /// EntryPoint.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "GamePortalRequest_AddArgument0", CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern void GamePortalRequest_AddArgument0(System.IntPtr self, [MarshalAs(UnmanagedType.LPStr)] System.String key, [MarshalAs(UnmanagedType.LPStr)] System.String value, [MarshalAs(UnmanagedType.I1)] System.Boolean escape);

        public void AddArgument(System.String key, System.String value, System.Boolean escape)
        {
            GamePortalRequest_AddArgument0(((INativeReference)this).Self, key, value, escape);
        }

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern System.IntPtr GamePortalRequest_GetArgument(System.IntPtr self, [MarshalAs(UnmanagedType.LPStr)] System.String key);

        /// <summary>
        /// PtrToStringAnsi returns null for a null native pointer, so a missing argument can come
        /// back as null.
        /// </summary>
        public System.String GetArgument(System.String key)
        {
            System.String retVal = null;
            retVal = Marshal.PtrToStringAnsi(GamePortalRequest_GetArgument(((INativeReference)this).Self, key));
            return retVal;
        }

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern System.Boolean GamePortalRequest_HasArgument(System.IntPtr self, [MarshalAs(UnmanagedType.LPStr)] System.String key);

        public System.Boolean HasArgument(System.String key)
        {
            return GamePortalRequest_HasArgument(((INativeReference)this).Self, key);
        }

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern void GamePortalRequest_SetRequest(System.IntPtr self, [MarshalAs(UnmanagedType.LPStr)] System.String request);

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern System.IntPtr GamePortalRequest_GetRequest(System.IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GamePortalRequest_SetSendSessionRequired(System.IntPtr self, [MarshalAs(UnmanagedType.I1)] System.Boolean isSendSessionRequired);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern System.Boolean GamePortalRequest_GetSendSessionRequired(System.IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GamePortalRequest_SetReceiveSessionRequired(System.IntPtr self, [MarshalAs(UnmanagedType.I1)] System.Boolean isReceiveSessionRequired);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern System.Boolean GamePortalRequest_GetReceiveSessionRequired(System.IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GamePortalRequest_SetAccessTokenRequired(System.IntPtr self, [MarshalAs(UnmanagedType.I1)] System.Boolean isAccessTokenRequired);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern System.Boolean GamePortalRequest_GetAccessTokenRequired(System.IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GamePortalRequest_SetBackgroundRequest(System.IntPtr self, [MarshalAs(UnmanagedType.I1)] System.Boolean isbackgroundRequest);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern System.Boolean GamePortalRequest_GetBackgroundRequest(System.IntPtr self);


        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern void GamePortalRequest_SetSession(System.IntPtr self, [MarshalAs(UnmanagedType.LPStr)] System.String session);

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern System.IntPtr GamePortalRequest_GetSession(System.IntPtr self);

        /// <summary>
        /// Passed to and from native code as its underlying int, so these values must match the
        /// native enumeration.
        /// </summary>
        public enum RequestType
        {
            Unspecified = 0,
            Https = 1,
            TCP = 2,
            Embedded = 3
        }
        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern RequestType GamePortalRequest_GetType(System.IntPtr self);

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern void GamePortalRequest_SetType(System.IntPtr self, RequestType type);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GamePortalRequest_GetResponseCode(System.IntPtr self);

        [DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
        private static extern System.IntPtr GamePortalRequest_GetResponse(System.IntPtr self);


        /// <summary>
        /// These flag properties hold no managed copy; each get and set goes straight to the native
        /// object.
        /// </summary>
        public bool AccessTokenRequired
        {
            get { return GamePortalRequest_GetAccessTokenRequired(((INativeReference)this).Self); }
            set { GamePortalRequest_SetAccessTokenRequired(((INativeReference)this).Self, value); }
        }

        public System.String Request
        {
            get { return Marshal.PtrToStringAnsi(GamePortalRequest_GetRequest(((INativeReference)this).Self)); }
            set { GamePortalRequest_SetRequest(((INativeReference)this).Self, value); }
        }

        public System.String Session
        {
            get { return Marshal.PtrToStringAnsi(GamePortalRequest_GetSession(((INativeReference)this).Self)); }
            set { GamePortalRequest_SetSession(((INativeReference)this).Self, value); }
        }


        /// <summary>
        /// Read-only: it is fetched from the native object on each access.
        /// </summary>
        public int ResponseCode
        {
            get { return GamePortalRequest_GetResponseCode(((INativeReference)this).Self); }
        }

        public bool ReceiveSessionRequired
        {
            get { return GamePortalRequest_GetReceiveSessionRequired(((INativeReference)this).Self); }
            set { GamePortalRequest_SetReceiveSessionRequired(((INativeReference)this).Self, value); }
        }

        public bool SendSessionRequired
        {
            get { return GamePortalRequest_GetSendSessionRequired(((INativeReference)this).Self); }
            set { GamePortalRequest_SetSendSessionRequired(((INativeReference)this).Self, value); }
        }

        public RequestType Type
        {
            get { return GamePortalRequest_GetType(((INativeReference)this).Self); }
            set { GamePortalRequest_SetType(((INativeReference)this).Self, value); }
        }

        /// <summary>
        /// Uncached raw read; ResponseString and ResponseJson build their caches on top of it.
        /// </summary>
        public System.String Response
        {
            get { return Marshal.PtrToStringAnsi(GamePortalRequest_GetResponse(((INativeReference)this).Self)); }
        }

        public bool BackgroundRequest
        {
            get { return GamePortalRequest_GetBackgroundRequest(((INativeReference)this).Self); }
            set { GamePortalRequest_SetBackgroundRequest(((INativeReference)this).Self, value); }
        }

        /// <summary>
        /// Back ResponseJson and ResponseString. Both start null and are filled lazily, and nothing
        /// here resets them.
        /// </summary>
        private JsonValue responseJson = null;
        private string responseStr = null;

    }
}
