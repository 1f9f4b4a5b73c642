using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Managed wrapper around one native menu character handle. It owns the handle and destroys it
    /// exactly once, on Dispose or on finalization. Every member passes the current handle straight
    /// to the native library, so members used after disposal receive a zero handle.
    /// </summary>
    public class ASCharacter : IDisposable, INativeReference
    {
        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Called whenever an ASCharacter is being disposed.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// Every import uses Cdecl to match the native exports. String parameters are marshalled
        /// with the default ANSI character set, so text outside the current code page may not
        /// survive the round trip.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "ASCharacter_Destruct",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_Destruct(IntPtr self);

        /// <summary>
        /// Native bools are one byte here, so U1 is required. The default marshalling would read a
        /// four-byte BOOL and could pick up garbage in the upper bytes.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetIsValid",
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static private extern bool ASCharacter_GetIsValid(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetIsSprite",
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static private extern bool ASCharacter_GetIsSprite(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetIsTextField",
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static private extern bool ASCharacter_GetIsTextField(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetName",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern IntPtr ASCharacter_GetName(IntPtr self);

        /// <summary>
        /// Returns a native value handle, or zero when the member is absent. Each non-zero result
        /// is wrapped in a new ASValue by the public callers.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetMember_private",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern IntPtr ASCharacter_GetMember_private(IntPtr self,
                                                                   string name);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetMember_private",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetMember_private(IntPtr self,
                                                                 string name,
                                                                 IntPtr value);

        /// <summary>
        /// The arguments are passed as a single native value built from the managed argument array.
        /// The result is zero when there is nothing to return.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "ASCharacter_InvokeMethod_private",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern IntPtr ASCharacter_InvokeMethod_private(IntPtr self,
                                                                      string methodName,
                                                                      IntPtr arguments);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_Play",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_Play(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_Stop",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_Stop(IntPtr self);

        /// <summary>
        /// Returns whether the label was found, so callers can tell a missing label from a
        /// successful jump.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "ASCharacter_GotoAndPlay",
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static private extern bool ASCharacter_GotoAndPlay(IntPtr self, string label);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GotoAndStop",
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static private extern bool ASCharacter_GotoAndStop(IntPtr self, string label);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetFrameIdFromLabel",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern int ASCharacter_GetFrameIdFromLabel(IntPtr self, string label);

        /// <summary>
        /// The "0" suffix distinguishes the frame-number overload from the label overload at the
        /// native boundary, because both share a managed name.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "ASCharacter_GotoAndPlay0",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_GotoAndPlay0(IntPtr self, int frame);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GotoAndStop0",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_GotoAndStop0(IntPtr self, int frame);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetTotalFrames",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern int ASCharacter_GetTotalFrames(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetCurrentFrame",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern int ASCharacter_GetCurrentFrame(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetIsPlaying",
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static private extern bool ASCharacter_GetIsPlaying(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetIsVisible",
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static private extern bool ASCharacter_GetIsVisible(IntPtr self);

        /// <summary>
        /// The bool argument also needs U1 so that the native side receives a single byte.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetIsVisible",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetIsVisible(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool visible);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetIsEnabled",
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static private extern bool ASCharacter_GetIsEnabled(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetIsEnabled",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetIsEnabled(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool enabled);

        /// <summary>
        /// Vector and box values cross the boundary by address. The native side reads from or
        /// writes into the caller's struct, so the managed struct layout must match the native one.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetPosition",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetPosition(IntPtr self, IntPtr position);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetPosition",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_GetPosition(IntPtr self, IntPtr ret);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetWorldPosition",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_GetWorldPosition(IntPtr self, IntPtr ret);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetRotation",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetRotation(IntPtr self, float angle);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetRotation",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern float ASCharacter_GetRotation(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetScale",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetScale(IntPtr self, IntPtr scale);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetScale",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_GetScale(IntPtr self, IntPtr ret);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetBound",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_GetBound(IntPtr self, IntPtr ret);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetWorldBound",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_GetWorldBound(IntPtr self, IntPtr ret);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetAlpha",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetAlpha(IntPtr self, float alpha);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetAlpha",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern float ASCharacter_GetAlpha(IntPtr self);

        /// <summary>
        /// Both colours are packed as 0xAARRGGBB in a single uint.
        /// </summary>
        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetCxForm",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetCxForm(IntPtr self, uint multARGB, uint addARGB);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetColorFilter",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetColorFilter(IntPtr self, int filterIndex, uint newARGB);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_GetText",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern IntPtr ASCharacter_GetText(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetText",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetText(IntPtr self, string text);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetHtml",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetHtml(IntPtr self, string html);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_SetGlyphTextureCache",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_SetGlyphTextureCache(IntPtr self, int index);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_PreloadGlyphs",
            CallingConvention = CallingConvention.Cdecl)]
        static private extern void ASCharacter_PreloadGlyphs(IntPtr self);

        [DllImport("nativeengine", EntryPoint = "ASCharacter_HasMissingGlyphs",
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        static private extern bool ASCharacter_HasMissingGlyphs(IntPtr self);

        /// <summary>
        /// The owner is kept because every ASValue created by this character is built against it.
        /// ScreenPosition also reads the owner's viewport, so the owner must outlive this wrapper.
        /// </summary>
        public ASCharacter(MenuComponent owner, IntPtr nativeSelf)
        {
            this.owner = owner;
            InitSelf(nativeSelf);
        }

        /// <summary>
        /// Converts the managed arguments to one native value and calls the named scripted method.
        /// Returns null when the native call yields no value. The caller owns the returned ASValue
        /// and must dispose it.
        /// </summary>
        public ASValue InvokeMethod(string methodName, params object[] args)
        {
            ASValue retVal = null;
            // The argument value is disposed as soon as the call returns. The native side must not
            // keep the argument handle beyond the call.
            using (ASValue argumentsAS = new ASValue(owner, (object)args))
            {
                IntPtr retValRaw = InvokeMethod_private(methodName, (argumentsAS as INativeReference).Self);
                // A zero handle maps to null rather than to a wrapper around a dead handle.
                if (retValRaw != IntPtr.Zero)
                    retVal = new ASValue(owner, retValRaw);

            }
            return retVal;
        }

        /// <summary>
        /// Calls the method and converts the result to T. The intermediate ASValue is always
        /// disposed, even after conversion. When there is no result, default(T) comes back, which
        /// is null for reference types and zero or false for value types.
        /// </summary>
        public T InvokeMethod<T>(string methodName, params object[] args)
        {
            // The using block accepts a null retVal, so a missing result needs no separate guard
            // before the default is returned.
            using (ASValue retVal = InvokeMethod(methodName, args))
                if (retVal != null)
                    return (T)retVal.GetObject(typeof(T));
            return default(T);
        }

        /// <summary>
        /// Position expressed as a fraction of the owner's viewport. For example, with a viewport
        /// minimum of (100, 50), an extent of (800, 600) and a Position of (500, 350), this gives
        /// (400/800, 300/600) = (0.5, 0.5). A zero extent on either axis yields an infinite or NaN
        /// component, since these are float divisions.
        /// </summary>
        public Vector2 ScreenPosition
        {
            get
            {
                AxisBox2 viewport = owner.Viewport;
                Vector2 position = Position;
                Vector2 extent = viewport.Extent;
                // Subtracting the minimum edge first makes the viewport's own corner map to (0,
                // 0), and its far corner to (1, 1).
                return new Vector2((position.X - viewport.MinEdge.X) / extent.X,
                                   (position.Y - viewport.MinEdge.Y) / extent.Y);
            }
            set
            {
                AxisBox2 viewport = owner.Viewport;
                Vector2 extent = viewport.Extent;
                // This is the inverse of the getter. A value of (0.5, 0.5) with the viewport above
                // sets Position to (100 + 400, 50 + 300) = (500, 350). Values outside 0..1 place
                // the character outside the viewport.
                Position = new Vector2(viewport.MinEdge.X + extent.X * value.X,
                                       viewport.MinEdge.Y + extent.Y * value.Y);
            }
        }

        /// <summary>
        /// The temporary native value is disposed after the call, so the native member must take
        /// its own copy of the value.
        /// </summary>
        public void SetMember(string name, object value)
        {
            using (ASValue valueAS = new ASValue(owner, value))
                SetMember_private(name, (valueAS as INativeReference).Self);
        }

        /// <summary>
        /// Returns null when the member does not exist. Otherwise the caller owns the returned
        /// ASValue and must dispose it.
        /// </summary>
        public ASValue GetMember(string name)
        {
            IntPtr retValRaw = GetMember_private(name);
            if (retValRaw != IntPtr.Zero)
            {
                return new ASValue(owner, retValRaw);
            }
            return null;
        }

        /// <summary>
        /// Reads and converts the member, always disposing the intermediate value. A missing member
        /// gives default(T).
        /// </summary>
        public T GetMember<T>(string name)
        {
            using (ASValue retVal = GetMember(name))
                if (retVal != null)
                    return (T)retVal.GetObject(typeof(T));
            return default(T);
        }

        // implements private INativeReference.get_Self()
        [DoNotSerialize]
        IntPtr INativeReference.Self
        {
            get { return self; }
        }

        /// <summary>
        /// Only stores the handle; it takes no ownership step of its own. Whatever handle is stored
        /// here is destroyed by CloseHandle, so it must be a handle this wrapper is allowed to
        /// destruct.
        /// </summary>
        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        /// <summary>
        /// Zeroing the handle after destruction makes repeated calls no-ops, so a second Dispose or
        /// a later finalizer cannot destroy the native object twice.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero)
            {
                ASCharacter_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Explicit dispose path. It runs the full cleanup and then suppresses the finalizer,
        /// because the handle is already released.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Passing true allows the Disposing event to run. That is only valid on this path,
            // when managed objects are still reachable.
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Public entry point that forwards to the explicit implementation, so both routes share
        /// one cleanup path.
        /// </summary>
        public void Dispose()
        {
            (this as IDisposable).Dispose();
        }

        /// <summary>
        /// Shared cleanup. With disposing = true it runs from Dispose, and with false from the
        /// finalizer. The disposed flag makes the whole method run at most once.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                // Subscribers are only notified on an explicit dispose. During finalization the
                // delegate targets may already be finalized, and code would run on the finalizer
                // thread.
                if (disposing)
                {
                    if (Disposing != null)
                        Disposing();
                }

                // The native handle is released on both paths, so a wrapper that is never disposed
                // still frees its native object when collected.
                CloseHandle();

                disposed = true;
            }
        }

        /// <summary>
        /// Safety net for wrappers that are never disposed. The native object is then freed on the
        /// finalizer thread at an unpredictable time.
        /// </summary>
        ~ASCharacter()
        {
            Dispose2(false);
        }

        /// <summary>
        /// Thin pass-through. A zero result means the member was not found.
        /// </summary>
        protected IntPtr GetMember_private(string name)
        {
            return ASCharacter_GetMember_private((this as INativeReference).Self, name);
        }

        protected void SetMember_private(string name, IntPtr value)
        {
            ASCharacter_SetMember_private((this as INativeReference).Self, name, value);
        }

        /// <summary>
        /// The arguments handle must stay alive for the duration of this call. The public
        /// InvokeMethod guarantees this by disposing only after the call returns.
        /// </summary>
        protected IntPtr InvokeMethod_private(string methodName, IntPtr arguments)
        {
            return ASCharacter_InvokeMethod_private((this as INativeReference).Self, methodName, arguments);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Plays an ASCharacter's timeline.
        /// </summary>
        public void Play()
        {
            ASCharacter_Play((this as INativeReference).Self);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Stops an ASCharacter's timeline.
        /// </summary>
        public void Stop()
        {
            ASCharacter_Stop((this as INativeReference).Self);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Starts playing an ASCharacter's timeline at the specified frame label.
        /// </summary>
        ///
        /// <param name="label" type="string">
        ///  Name of the frame to play from (e.g. <code>"frame2"</code>)
        /// </param>
        ///
        /// <returns>
        ///  Whether the specified label was found.
        /// </returns>
        public bool GotoAndPlay(string label)
        {
            return ASCharacter_GotoAndPlay((this as INativeReference).Self, label);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Starts stopping an ASCharacter's timeline at the specified frame label.
        /// </summary>
        ///
        /// <param name="label" type="string">
        ///  Name of the frame to stop at (e.g. <code>"frame2"</code>)
        /// </param>
        ///
        /// <returns>
        ///  Whether the specified label was found.
        /// </returns>
        public bool GotoAndStop(string label)
        {
            return ASCharacter_GotoAndStop((this as INativeReference).Self, label);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Gets the frame number that corresponds to the provided frame label.
        /// </summary>
        /// 
        /// <returns>
        ///  The corresponding frame number, or <code>-1</code> if a frame with the 
        ///  provided label does not exist.
        /// </returns>
        public int GetFrameIdFromLabel(string label)
        {
            // The native call reports -1 for an unknown label, per the summary above.
            return ASCharacter_GetFrameIdFromLabel((this as INativeReference).Self, label);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Starts playing an ASCharacter's timeline at the specified frame.
        /// </summary>
        ///
        /// <param name="frame" type="unsigned int">
        ///  Frame ID to play from
        /// </param>
        public void GotoAndPlay(int frame)
        {
            ASCharacter_GotoAndPlay0((this as INativeReference).Self, frame);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Starts stopping an ASCharacter's timeline at the specified frame.
        /// </summary>
        ///
        /// <param name="frame" type="unsigned int">
        ///  Frame ID to stop at
        /// </param>
        public void GotoAndStop(int frame)
        {
            ASCharacter_GotoAndStop0((this as INativeReference).Self, frame);
        }
        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  === DEPRECATED. DO NOT USE, use <shared/> AddColouringCmd instead.
        ///  Sets the color transform of an ASCharacter.
        /// </summary>
        ///
        /// <param name="multARGB" type="unsigned int">
        ///  The multiply color tag in 0xAARRGGBB. Should be <code>0xFFFFFFFF</code>
        ///  
        /// </param>
        /// <param name="addARGB" type="unsigned int">
        /// 
        ///  The add color tag in 0xAARRGGBB. Should be <code>0xFF000000</code>
        /// </param>
        /// 
        public void SetCxForm(uint multARGB, uint addARGB)
        {
            ASCharacter_SetCxForm((this as INativeReference).Self, multARGB, addARGB);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  === DEPRECATED. DO NOT USE, use <shared/> AddColouringCmd instead.
        /// 
        ///  Sets a color transform of an ASCharacter.
        /// </summary>
        ///
        /// <param name="filterIndex" type="int">
        ///  An index specifying the color transform effect.
        ///  
        ///  <param info> 
        ///   Currently only a single value is supported:
        ///    
        ///    0 = ADD_COLOR
        ///    
        ///    (The <see cref="ASCharacter.SetCxForm"/> method, is DEPRECATED. Use this one instead. It's more generic)
        ///  </param>
        /// </param>
        /// <param name="newARGB" type="unsigned int">
        ///  The new color transform in 0xAARRGGBB. Effect is defined by the color 
        ///  transform type (i.e. the filterIndex)
        /// </param>
        public void SetColorFilter(int filterIndex, uint newARGB)
        {
            ASCharacter_SetColorFilter((this as INativeReference).Self, filterIndex, newARGB);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Sets the TextField's HTML value.
        /// </summary>
        ///
        /// <param name="html" type="string">
        ///  Specify <code>String.Empty</code> to clear the TextField
        /// </param>
        public void SetHtml(string html)
        {
            ASCharacter_SetHtml((this as INativeReference).Self, html);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  === DEPRECATED. DO NOT USE. This function does nothing.
        /// </summary>
        /// 
        /// <param name="index" type="int">
        ///  === DEPRECATED. DO NOT USE. This function does nothing.
        /// </param>
        public void SetGlyphTextureCache(int index)
        {
            ASCharacter_SetGlyphTextureCache((this as INativeReference).Self, index);
        }
        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  === DEPRECATED. DO NOT USE. This function does nothing.
        /// </summary>
        public void PreloadGlyphs()
        {
            ASCharacter_PreloadGlyphs((this as INativeReference).Self);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  === DEPRECATED. DO NOT USE.
        /// </summary>
        /// 
        /// <returns>
        ///   === DEPRECATED. DO NOT USE.
        /// </returns>
        public bool HasMissingGlyphs()
        {
            return ASCharacter_HasMissingGlyphs((this as INativeReference).Self);
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Position of the character relative to the top-left corner of the screen.
        /// </summary>
        /// 
        /// <returns>
        ///  The position vector relative to the top-left corner of the viewport.
        /// </returns>
        public unsafe Vector2 WorldPosition
        {
            get
            {
                // The struct is a local on the stack, so its address stays fixed without pinning
                // while the native call writes into it.
                Vector2 ret = new Vector2();
                IntPtr retAddr = (IntPtr)(&ret);
                ASCharacter_GetWorldPosition((this as INativeReference).Self, retAddr);
                return ret;
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Scale of the character in relative horizontal and vertical coordinates
        ///  of its parent.
        /// </summary>
        /// 
        /// <value>
        ///  Relative scale as a vector of the form <code>(horizontalScale, verticalScale)</code>.
        /// </value>
        /// <returns>
        ///  Relative scale as a vector of the form <code>(horizontalScale, verticalScale)</code>.
        /// </returns>
        public unsafe Vector2 Scale
        {
            get
            {
                Vector2 ret = new Vector2();
                IntPtr retAddr = (IntPtr)(&ret);
                ASCharacter_GetScale((this as INativeReference).Self, retAddr);
                return ret;
            }
            set
            {
                // value is a by-value copy held on this setter's stack. Taking its address is
                // stable for the call, and the caller's own variable is never written.
                IntPtr scaleAddr = (IntPtr)(&value);
                ASCharacter_SetScale((this as INativeReference).Self, scaleAddr);
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///   The name property of an ASCharacter.
        /// </summary>
        /// 
        /// <returns>
        ///   The character's name.
        /// </returns>
        public string Name
        {
            // Converts a native ANSI string. A zero pointer gives null rather than an empty
            // string, because PtrToStringAnsi returns null for IntPtr.Zero. The initial "" is
            // always overwritten.
            get
            {
                IntPtr ret = new IntPtr();
                string retstring = "";
                ret = ASCharacter_GetName((this as INativeReference).Self);
                // The string is copied into managed memory here. The native buffer is not freed by
                // this wrapper, so it is owned on the native side.
                retstring = Marshal.PtrToStringAnsi(ret);
                return retstring;
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Bounds of the character relative to its parent/pivot
        /// </summary>
        /// 
        /// <returns>
        ///  Bounds as an AxisBox.
        /// </returns>
        public unsafe AxisBox2 WorldBound
        {
            get
            {
                AxisBox2 ret = new AxisBox2();
                IntPtr retAddr = (IntPtr)(&ret);
                ASCharacter_GetWorldBound((this as INativeReference).Self, retAddr);
                return ret;
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///   Whether the ASCharacter is still valid.
        /// </summary>
        /// 
        /// <returns>
        ///  Whether the character is still valid.
        /// </returns>
        public bool IsValid
        {
            // Reports whether the native character still exists. Other members do not check this
            // first, so callers that keep a wrapper across frames can test it before use.
            get
            {
                return ASCharacter_GetIsValid((this as INativeReference).Self);
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///   Whether the ASCharacter is enabled.
        /// </summary>
        /// 
        /// <returns>
        ///  Whether the character is enabled.
        /// </returns>
        public bool IsEnabled
        {
            get
            {
                return ASCharacter_GetIsEnabled((this as INativeReference).Self);
            }
            set
            {
                ASCharacter_SetIsEnabled((this as INativeReference).Self, value);
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Bounds of the bounds to it's parent/pivot point
        /// </summary>
        /// 
        /// <returns>
        ///  Bounds as an AxisBox
        /// </returns>
        public unsafe AxisBox2 Bound
        {
            get
            {
                AxisBox2 ret = new AxisBox2();
                IntPtr retAddr = (IntPtr)(&ret);
                ASCharacter_GetBound((this as INativeReference).Self, retAddr);
                return ret;
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Number of frames in ASCharacter's timeline.
        /// </summary>
        /// 
        /// <returns>
        ///  The number of frames.
        /// </returns>
        public int TotalFrames
        {
            get
            {
                return ASCharacter_GetTotalFrames((this as INativeReference).Self);
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Whether the ASCharacter refers to a TextField.
        /// </summary>
        /// 
        /// <returns>
        ///  Whether the character is a TextField.
        /// </returns>
        public bool IsTextField
        {
            get
            {
                return ASCharacter_GetIsTextField((this as INativeReference).Self);
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Alpha value of the character.
        /// </summary>
        /// 
        /// <value>
        ///  A value in the [0, 1] range specifying the transparency of the character.
        ///  <code>0</code> specifies a fully transparent character, i.e. invisible.
        ///  <code>1</code> specifies a fully opaque, or visible character.
        /// </value>
        /// <returns>
        ///  The character's alpha value.
        /// </returns>
        public float Alpha
        {
            get
            {
                // Documented range is 0 to 1. Values are passed through without clamping.
                return ASCharacter_GetAlpha((this as INativeReference).Self);
            }
            set
            {
                ASCharacter_SetAlpha((this as INativeReference).Self, value);
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Whether the ASCharacter refers to a Sprite.
        /// </summary>
        /// 
        /// <returns>
        ///  Whether the character is a sprite.
        /// </returns>
        public bool IsSprite
        {
            get
            {
                return ASCharacter_GetIsSprite((this as INativeReference).Self);
            }
        }
        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Whether an ASCharacter is visible.
        /// </summary>
        /// 
        /// <returns>
        ///  Whether the ASCharacter is visible.
        /// </returns>
        public bool IsVisible
        {
            get
            {
                return ASCharacter_GetIsVisible((this as INativeReference).Self);
            }
            set
            {
                ASCharacter_SetIsVisible((this as INativeReference).Self, value);
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Relative position of the character with regards to its pivot point, its parent or
        ///  its placeholder.
        /// </summary>
        /// 
        /// <returns>
        ///  The relative position.
        /// </returns>
        public unsafe Vector2 Position
        {
            get
            {
                Vector2 ret = new Vector2();
                IntPtr retAddr = (IntPtr)(&ret);
                ASCharacter_GetPosition((this as INativeReference).Self, retAddr);
                return ret;
            }
            set
            {
                // The same stack-address pattern as Scale: the native side reads the Vector2 copy
                // during the call only.
                IntPtr positionAddr = (IntPtr)(&value);
                ASCharacter_SetPosition((this as INativeReference).Self, positionAddr);
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Rotation, in degrees, of the character relative to its pivot point, its parent or its
        ///  placeholder.
        /// </summary>
        /// 
        /// <returns>
        ///  The relative angle.
        /// </returns>
        public float Rotation
        {
            get
            {
                return ASCharacter_GetRotation((this as INativeReference).Self);
            }
            set
            {
                ASCharacter_SetRotation((this as INativeReference).Self, value);
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Whether an ASCharacter is playing its timeline.
        /// </summary>
        /// 
        /// <returns>
        ///  Whether the ASCharacter is playing.
        /// </returns>
        public bool IsPlaying
        {
            get
            {
                return ASCharacter_GetIsPlaying((this as INativeReference).Self);
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  Returns the current frame index the ASCharacter's frame.
        /// </summary>
        public int CurrentFrame
        {
            get
            {
                return ASCharacter_GetCurrentFrame((this as INativeReference).Self);
            }
        }

        ///-----------------------------------------------------------------------------
        /// <summary>
        ///  The text being displayed by the ASCharacter. Only supported for
        ///  ASCharacters that refer to TextFields. Unsupported behavior if property
        ///  is accessed on characters that do not refer to TextFields
        ///  (e.g. Sprites, MovieClips etc.)
        /// </summary>
        public string Text
        {
            // Only meaningful for text fields, per the summary. Check IsTextField before relying
            // on the result. A zero native pointer comes back as null.
            get
            {
                IntPtr ret = new IntPtr();
                string retstring = "";
                ret = ASCharacter_GetText((this as INativeReference).Self);
                retstring = Marshal.PtrToStringAnsi(ret);
                return retstring;
            }
            set
            {
                // Passing null marshals as a null pointer, which is distinct from String.Empty.
                ASCharacter_SetText((this as INativeReference).Self, value);
            }
        }

        //---------------------------------------------------------------------
        // Fields
        //---------------------------------------------------------------------

        private MenuComponent owner;

        /// <summary>
        /// Excluded from serialization because a raw native address has no meaning outside this
        /// process.
        /// </summary>
        [DoNotSerialize]
        private IntPtr self; // opaque native handle to wrapped native instance

        /// <summary>
        /// Set only after CloseHandle, so cleanup is skipped on every later Dispose2 call.
        /// </summary>
        private bool disposed;
    }
}
