/*
 * Wraps a render target from the native "nativeengine" library as a disposable managed object. The
 * public constructor maps the depth format to an attachment kind, asks the native side for a
 * target and keeps the returned Handle. A zero Handle marks the shared screen target, and for it
 * the texture getters return null and the viewport setters do nothing. Size, viewport and textures
 * go through thin static wrappers around the P/Invoke entry points. Disposal runs once: it
 * releases Handle, raises Disposing only on explicit disposal, then destructs the separate self
 * pointer set by InitSelf.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    public class RenderTarget :  IDisposable, INativeReference
    {
        /// <summary>
        /// Built through the private constructor, so its Handle stays zero and IsScreenTarget is
        /// true; ScreenRenderTarget always returns this one instance.
        /// </summary>
        private static RenderTarget m_sInstance = new RenderTarget();

        /// <summary>
        /// DepthTexture casts these numbers straight to E_ATTACHMENT_TYPE to pick the native
        /// attachment it asks for.
        /// </summary>
        enum AttachmentType
        {
            None = -1,

            Depth = 0,
            DepthStencil = 3,
            Color = 2,
        }        
        private AttachmentType depthType;
        /// <summary>
        /// Copied from the constructor's depthHasTexture argument; DepthTexture returns null unless
        /// it is true.
        /// </summary>
        private bool hasDepthTexture;

        #region DllImports
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void RenderTarget_Destruct(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr RenderTarget_CreateGlitchRenderTarget_private(int width, int height, int colorFormat, int depthFormat, [MarshalAsAttribute(UnmanagedType.U1)] bool depthAsTexture);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr RenderTarget_GetDebugName_private(IntPtr target);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void RenderTarget_SetDebugName_private(IntPtr target, string value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 RenderTarget_GetWidth_private(IntPtr target);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 RenderTarget_GetHeight_private(IntPtr target);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void RenderTarget_Release_private(IntPtr target);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void RenderTarget_GetViewport_private(IntPtr target, IntPtr ret);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void RenderTarget_SetViewport_private(IntPtr target, IntPtr rect);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr RenderTarget_GetScreenId_private();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr RenderTarget_GetTexture_private(IntPtr target, glitch.video.IRenderTarget.E_ATTACHMENT_TYPE type);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern void RenderTarget_BlitTexture_private(IntPtr self, IntPtr target, IntPtr texture, IntPtr material);
        #endregion
        public RenderTarget(int width, int height, PixelFormat pixelFormat = PixelFormat.R8G8B8A8, DepthFormat depthFormat = DepthFormat.Depth24Stencil8, bool depthHasTexture = false)
        {
            hasDepthTexture = depthHasTexture;

            // Depth16 and Depth24 have no stencil and use Depth; Depth24Stencil8 uses
            // DepthStencil; any other format leaves None (-1).
            if (depthFormat == DepthFormat.Depth16 || depthFormat == DepthFormat.Depth24)
            {
                depthType = AttachmentType.Depth;
            }
            else if (depthFormat == DepthFormat.Depth24Stencil8)
            {
                depthType = AttachmentType.DepthStencil;
            }
            else
            {
                depthType = AttachmentType.None;
            }

            // A zero result must throw, because a zero Handle would otherwise make this object
            // behave as the screen target.
            Handle = CreateGlitchRenderTarget_private(width, height, (int)pixelFormat, (int)depthFormat, depthHasTexture);
            if (Handle == IntPtr.Zero)
            {
                throw new GraphicsException("Error while creating render target");
            }
        }

        /// <summary>
        /// Zeroing Handle after release keeps a second call from releasing twice; afterwards
        /// IsScreenTarget reports true.
        /// </summary>
        private void OnDispose(bool disposing)
        {
            if (Handle != IntPtr.Zero)
            {
                Release_private(Handle);
                Handle = IntPtr.Zero;
            }
        }

        public static RenderTarget ScreenRenderTarget
        {
            get { return m_sInstance; }
        }

        RenderTarget()
        {
            this.Handle = IntPtr.Zero;
        }

        public Texture ColorTexture
        {
            get
            {
                if (IsScreenTarget)
                    return null;

                return Texture.FromHandle(GetTexture_private(Handle, glitch.video.IRenderTarget.E_ATTACHMENT_TYPE.EAT_COLOR), false);
            }
        }

        public Texture DepthTexture
        {
            get
            {
                // Null for the screen target, or when the target was created without a depth
                // texture.
                if (IsScreenTarget || !hasDepthTexture)
                    return null;

                return Texture.FromHandle(GetTexture_private(Handle, (glitch.video.IRenderTarget.E_ATTACHMENT_TYPE)depthType), false); ;

            }
        }

        public AxisBox2 Viewport
        {
            // Unlike the setter, the getter has no screen check and passes Handle as it is, zero
            // included.
            get { return GetViewport_private(Handle); }
            set
            {
                if (IsScreenTarget)
                    return;

                SetViewport_private(Handle, value);
            }
        }

        public void SetFullViewport()
        {
            if (IsScreenTarget)
                return;

            // Example: a 1280x720 target gets a box from (0,0) to (1280,720), covering the whole
            // surface.
            SetViewport_private(Handle, AxisBox2.FromPoints(Vector2.Zero, new Vector2(Width, Height)));
        }

        public void BlitTexture(Texture texture, Material material)
        {
            // Passes only handles; BlitTexture_private adds this object's self pointer as the
            // first native argument.
            BlitTexture_private(Handle, texture.Handle, material.Handle);
        }

        public bool HasDepthTexture
        {
            get
            {
                return hasDepthTexture;
            }
        }

        public int Width { get { return GetWidth_private(Handle); } }
        public int Height { get { return GetHeight_private(Handle); } }

        /// <summary>
        /// True for the shared screen instance and also for any target whose handle has been
        /// released.
        /// </summary>
        public bool IsScreenTarget { get { return Handle == IntPtr.Zero; } }
        public IntPtr Handle
        {
            get;
            private set;
        }

        [DoNotSerialize]
        IntPtr INativeReference.Self { get { return self; } }

        protected event Action Disposing;
        /// <summary>
        /// Sets the pointer that CloseHandle destructs and INativeReference.Self exposes; this
        /// class assigns self nowhere else.
        /// </summary>
        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        private void CloseHandle()
        {
            if (self != IntPtr.Zero)
            {
                RenderTarget_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Suppressing finalization is safe here because Dispose2 has already done the native
        /// cleanup the finalizer would repeat.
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
        /// The disposed flag makes repeated calls no-ops. Disposing is raised only when disposing
        /// is true, so a finalizer run never calls managed handlers, and self is destructed after
        /// Handle is released.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                OnDispose(disposing);

                if (disposing)
                {
                    Action handler = this.Disposing;
                    if (handler != null)
                    {
                        handler();
                    }
                }

                CloseHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// Passes false so that only native cleanup runs and no Disposing handlers are invoked
        /// during finalization.
        /// </summary>
        ~RenderTarget()
        {
            Dispose2(false);
        }

        [DoNotSerializeAttribute]
        private IntPtr self;

        /// <summary>
        /// Set at the end of Dispose2; later Dispose calls and the finalizer check it and do
        /// nothing.
        /// </summary>
        private bool disposed;

        #region Private methods

        #region RenderTarget
        protected static IntPtr CreateGlitchRenderTarget_private(int width, int height, int colorFormat, int depthFormat, [MarshalAsAttribute(UnmanagedType.U1)] bool depthAsTexture)
        {
            return RenderTarget_CreateGlitchRenderTarget_private(width, height, colorFormat, depthFormat, depthAsTexture);
        }
        #endregion
        #region DebugName
        protected static string GetDebugName_private(IntPtr target)
        {
            string result = null;
            // PtrToStringAnsi copies the native null-terminated string into a managed string and
            // gives null for a zero pointer.
            result = Marshal.PtrToStringAnsi(RenderTarget_GetDebugName_private(target));
            return result;
        }
        protected static void SetDebugName_private(IntPtr target, string value)
        {
            RenderTarget_SetDebugName_private(target, value);
        }
        #endregion
        protected static int GetWidth_private(IntPtr target)
        {
            return RenderTarget_GetWidth_private(target);
        }
        protected static int GetHeight_private(IntPtr target)
        {
            return RenderTarget_GetHeight_private(target);
        }

        protected static void Release_private(IntPtr target)
        {
            RenderTarget_Release_private(target);
        }

        /// <summary>
        /// The native call writes the viewport straight into the stack local through its address,
        /// so AxisBox2 must be an unmanaged struct whose layout matches the native rectangle.
        /// </summary>
        protected static unsafe AxisBox2 GetViewport_private(IntPtr target)
        {
            AxisBox2 result = default(AxisBox2);
            void* ptrToReturn = &result;
            RenderTarget_GetViewport_private(target, (IntPtr)ptrToReturn);
            return result;
        }

        protected unsafe static void SetViewport_private(IntPtr target, AxisBox2 rect)
        {
            // rect is a by-value copy on this method's stack, so the pointer stays valid only for
            // the duration of the native call.
            void* inrect = &rect;
            RenderTarget_SetViewport_private(target, (IntPtr)inrect);
        }

        protected static IntPtr GetScreenId_private()
        {
            return RenderTarget_GetScreenId_private();
        }
        protected static IntPtr GetTexture_private(IntPtr target, glitch.video.IRenderTarget.E_ATTACHMENT_TYPE type)
        {
            return RenderTarget_GetTexture_private(target, type);
        }

        #region BlitTexture

        protected void BlitTexture_private(IntPtr target, IntPtr texture, IntPtr material)
        {
            // The first argument is self, not Handle, so blits reach the native object stored by
            // InitSelf while the target parameter carries the render target handle.
            RenderTarget_BlitTexture_private(this.self, target, texture, material);
        }
        #endregion
        #endregion
    }
}
