/*
 * Wraps a native engine texture in a managed object. Static factories create the native texture
 * from a size, a file, an existing pointer, a single colour or a per-pixel callback. The instance
 * then exposes size, mip levels, filtering and saving through P/Invoke calls into nativeengine.
 * Two pointers are kept: Handle names the native texture that every texture call receives, while
 * self is a native object that the filter and anisotropy calls also receive and that is destroyed
 * on dispose. Handle is released only through the Disposing event, so only textures whose
 * constructor subscribed to it give their native texture back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using static glitch.video;

namespace Ixtarex.Engine
{
    public class Texture : IDisposable, INativeReference
    {
        /// <summary>
        /// Passed to the native anisotropy call when the filter is set to Anisotropic.
        /// </summary>
        private const float defaultAnisotropy = 4.0f;
        /// <summary>
        /// One wrapper per mip level, built once in the constructor from the level count at that
        /// moment and not rebuilt afterwards.
        /// </summary>
        private List<TextureLevel> levels;

        [DoNotSerialize]
        private IntPtr self;
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_Destruct(IntPtr self);

        /// <summary>
        /// Native texture pointer used by every per-texture call; Texture_Disposing sets it to zero
        /// once it has released it.
        /// </summary>
        public IntPtr Handle { get; private set; }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Texture_CreateGlitchTexture_private(string name, int width, int height, E_PIXEL_FORMAT format, [MarshalAs(UnmanagedType.U1)] bool mipMaps);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Texture_LoadGlitchTexture_private(string fileName, [MarshalAs(UnmanagedType.U1)] bool createMipmaps);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Texture_GetGlitchTexture_private(string name);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Texture_GetDebugName_private(IntPtr texture);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetDebugName_private(IntPtr texture, string value);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetWidth_private(IntPtr texture);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetHeight_private(IntPtr texture);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelWidth_private(IntPtr texture, int level);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelHeight_private(IntPtr texture, int level);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelCount_private(IntPtr texture);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelPitch_private(IntPtr texture, int level);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Texture_GetLevelSizeInBytes_private(IntPtr texture, int level);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetPixels_private(IntPtr texture, int level, IntPtr data);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_GenerateMipMaps_private(IntPtr texture);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_Release_private(IntPtr texture);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetMagFilter_private(IntPtr self, IntPtr texture, E_TEXTURE_FILTER_TYPE filterType);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern E_TEXTURE_FILTER_TYPE Texture_GetMagFilter_private(IntPtr self, IntPtr texture);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetMinFilter_private(IntPtr self, IntPtr texture, E_TEXTURE_FILTER_TYPE filterType);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern E_TEXTURE_FILTER_TYPE Texture_GetMinFilter_private(IntPtr self, IntPtr texture);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_SetAnisotropy_private(IntPtr self, IntPtr texture, float value);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern float Texture_GetAnisotropy_private(IntPtr self, IntPtr texture);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Texture_Save_private(IntPtr texture, string fileName);

        /// <summary>
        /// Wraps an existing native texture pointer. When autoRelease is true the texture is
        /// released on Dispose through the Disposing event; otherwise the caller keeps ownership of
        /// it.
        /// </summary>
        private Texture(IntPtr glitchTexture, bool autoRelease)
        {
            Handle = glitchTexture;
            if (autoRelease)
                Disposing += new Action(Texture_Disposing);

            levels = new List<TextureLevel>();
            // LevelCount is read once into i, so the native count is queried a single time; a
            // count of 3 yields wrappers for levels 0, 1 and 2.
            for (int i = LevelCount, n = 0; n < i; n++)
                levels.Add(new TextureLevel(this, n));
        }

        /// <summary>
        /// Disposing handler that releases the native texture at most once, because Handle is
        /// zeroed afterwards and a second call finds it zero.
        /// </summary>
        private void Texture_Disposing()
        {
            if (Handle != IntPtr.Zero)
            {
                Release_private(Handle);
                Handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Creates a new native texture, with mip levels when mipMaps is true, and always
        /// subscribes the release handler, so this instance owns the native texture.
        /// </summary>
        public Texture(int width, int height, PixelFormat pixelFormat = PixelFormat.A8R8G8B8, bool mipMaps = true)
        {
            Handle = CreateGlitchTexture_private("X", width, height, E_PIXEL_FORMAT.EPF_ARGB8, mipMaps);
            Disposing += new Action(Texture_Disposing);

            levels = new List<TextureLevel>();
            // Unlike the private constructor, this loop queries LevelCount from the native side on
            // each loop test.
            for (int i = 0; i < LevelCount; i++)
                levels.Add(new TextureLevel(this, i));
        }

        /// <summary>
        /// Throws FileNotFoundException when TalrolinStream reports the file missing, and
        /// GraphicsException when the native loader returns a null pointer. A loaded texture is
        /// released on Dispose.
        /// </summary>
        public static Texture FromFile(string fileName, bool createMipmaps = false)
        {
            if (!TalrolinStream.Exists(fileName))
                throw new FileNotFoundException(fileName);
            var glitchTex = LoadGlitchTexture_private(fileName, createMipmaps);
            if (glitchTex == IntPtr.Zero)
                throw new GraphicsException(string.Format("Could not load texture '{0}'", fileName));
            return new Texture(glitchTex, true);
        }

        /// <summary>
        /// Wraps a pointer the caller already holds; with autoRelease false, Dispose leaves the
        /// native texture alive and the caller must release it.
        /// </summary>
        public static Texture FromHandle(IntPtr glitchTexture, bool autoRelease)
        {
            return new Texture(glitchTexture, autoRelease);
        }

        /// <summary>
        /// Builds a 2 by 2 mipmapped texture whose top level is filled with one packed A8R8G8B8
        /// colour value.
        /// </summary>
        public static Texture FromSolidColor(Color color)
        {
            var texture = new Texture(2, 2);
            var surface = texture.Levels[0];
            var data = ((Color32)color).ToUInt(PixelFormat.A8R8G8B8);
            // Sized as two rows of level 0 counted in 32-bit words; a pitch of 8 bytes would give
            // 2 * 8 / 4 = 4 entries.
            var content = new uint[2 * surface.Stride / 4];
            // Writes the colour into each 32-bit word of level 0, up to the byte count the native
            // side reports.
            for (int i = 0; i < surface.SizeInBytes / 4; i++)
                content[i] = data;
            surface.SetPixels(content);
            // The smaller levels are derived from the filled top level.
            texture.GenerateMipMaps();
            return texture;
        }

        /// <summary>
        /// Calls generator once per pixel of level 0 with (x, y), packs each result as A8R8G8B8 and
        /// uploads the rows at the native pitch. Mip levels are generated only when mipMaps is
        /// true.
        /// </summary>
        public static Texture FromGenerator(int width, int height, Func<int, int, Color32> generator, PixelFormat pixelFormat = PixelFormat.R8G8B8A8, bool mipMaps = true)
        {
            var texture = new Texture(width, height, pixelFormat, mipMaps);
            var surface = texture.Levels[0];
            var data = new uint[height * surface.Stride / 4];
            // Row pitch in 32-bit words, so any bytes past the width in a row are skipped. A pitch
            // of 16 bytes gives stride 4, and pixel (2, 1) lands at index 1 * 4 + 2 = 6.
            var stride = surface.Stride / 4;
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    data[j * stride + i] = generator(i, j).ToUInt(PixelFormat.A8R8G8B8);
            surface.SetPixels(data);
            if (mipMaps)
                texture.GenerateMipMaps();
            return texture;
        }

        /// <summary>
        /// Builds a 512 by 16 lookup texture made of 32 side-by-side 16 by 16 blocks, passes each
        /// cell colour through correction and stores the result, with no mip levels.
        /// </summary>
        public static Texture GenerateColorTable(Func<Color, Color> correction)
        {
            var BLUE_Adjust = new byte[] { 0,   8, 16, 24, 33, 41, 49, 57,
                                          66,  74, 82, 90, 99,107,115,123,
                                         132, 140,148,156,165,173,181,189,
                                         198, 206,214,222,231,239,247,255
                                        };
            var texture = FromGenerator(512, 16,
                (x, y) =>
                {
                    // Red steps through 16 values inside each 16-pixel block and green through the
                    // 16 rows, each multiplied by 0x11 so 0..15 spans 0..255. Blue is taken per
                    // block from BLUE_Adjust. For x = 37, y = 3: R = 5 * 0x11 = 85, G = 3 * 0x11 =
                    // 51, and B is entry 2 of BLUE_Adjust.
                    var c = new Color32
                    {
                        R = (byte)((x % 16) * 0x11),
                        G = (byte)(y * 0x11),
                        B = BLUE_Adjust[x / 16],
                        A = 255
                    };
                    return (Color32)correction((Color)c);
                }, 
                PixelFormat.B8G8R8A8, 
                false
            );
            // Mip maps were not requested above, so the filter is set to sample without mip
            // levels.
            if (texture != null)
                texture.Filter = TextureFilter.LinearMipNone;
            return texture;
        }

        public void Save(string fileName)
        {
            Save_private(Handle, fileName);
        }

        public void GenerateMipMaps()
        {
            GenerateMipMaps_private(Handle);
        }

        public int LevelCount { get { return Texture_GetLevelCount_private(Handle); } }
        public int Width { get { return Texture_GetWidth_private(Handle); } }
        public int Height { get { return Texture_GetHeight_private(Handle); } }

        public IReadOnlyList<ITextureSurface> Levels { get { return levels; } }

        /// <summary>
        /// Translates between the native min and mag filter modes plus anisotropy and the
        /// TextureFilter flags.
        /// </summary>
        public TextureFilter Filter
        {
            get
            {
                var magFilter = GetMagFilter_private(Handle);
                var minFilter = GetMinFilter_private(Handle);
                // nice means minification is linear within a level, whatever the mip mode;
                // linearMipLinear means mip levels are blended; linear means minification uses no
                // mip levels at all.
                bool nice = minFilter == E_TEXTURE_FILTER_TYPE.ETFT_LINEAR_MIPMAP_LINEAR || minFilter == E_TEXTURE_FILTER_TYPE.ETFT_LINEAR_MIPMAP_NEAREST || minFilter == E_TEXTURE_FILTER_TYPE.ETFT_LINEAR;
                bool linearMipLinear = minFilter == E_TEXTURE_FILTER_TYPE.ETFT_LINEAR_MIPMAP_LINEAR || minFilter == E_TEXTURE_FILTER_TYPE.ETFT_NEAREST_MIPMAP_LINEAR;
                bool linear = minFilter == E_TEXTURE_FILTER_TYPE.ETFT_LINEAR || minFilter == E_TEXTURE_FILTER_TYPE.ETFT_NEAREST;
                // Starts from Point and adds one flag for each linear aspect found, so all-nearest
                // modes that do use mip levels read back as plain Point.
                TextureFilter result = TextureFilter.Point;
                if (nice)
                    result |= TextureFilter.MinLinearMagPointMipPoint;
                if (magFilter == E_TEXTURE_FILTER_TYPE.ETFT_LINEAR)
                    result |= TextureFilter.MinPointMagLinearMipPoint;
                if (linearMipLinear)
                    result |= TextureFilter.PointMipLinear;
                if (linear)
                    result |= TextureFilter.PointMipNone;
                // Only the exact Linear combination together with a positive anisotropy reads back
                // as Anisotropic; any other combination ignores anisotropy.
                if (result == TextureFilter.Linear && GetAnisotropy_private(Handle) > 0)
                    result = TextureFilter.Anisotropic;
                return result;
            }
            set
            {
                // Anisotropic sets linear magnification, ETFT_LINEAR_MIPMAP_LINEAR minification
                // and defaultAnisotropy; the other branch never calls the anisotropy setter.
                if (value == TextureFilter.Anisotropic)
                {
                    SetMagFilter_private(Handle, E_TEXTURE_FILTER_TYPE.ETFT_LINEAR);
                    SetMinFilter_private(Handle, E_TEXTURE_FILTER_TYPE.ETFT_LINEAR_MIPMAP_LINEAR);
                    SetAnisotropy_private(Handle, defaultAnisotropy);
                }
                else
                {
                    bool nice = (value & TextureFilter.MinLinearMagPointMipPoint) != 0;
                    bool magLinear = (value & TextureFilter.MinPointMagLinearMipPoint) != 0;
                    bool mipLinear = (value & TextureFilter.PointMipLinear) != 0;
                    bool mipNone = (value & TextureFilter.PointMipNone) != 0;
                    var magFilter = (E_TEXTURE_FILTER_TYPE)(magLinear ? 1 : 0);
                    // nice picks between two groups of min modes (5, 1, 3 when set and 4, 0, 2
                    // when not), and mipLinear takes precedence over mipNone when both are set.
                    // For example, nice with only mipNone gives 1, and no flags at all gives 2.
                    var minFilter = (E_TEXTURE_FILTER_TYPE)(nice ? mipLinear ? 5 : mipNone ? 1 : 3 : mipLinear ? 4 : mipNone ? 0 : 2);
                    SetMinFilter_private(Handle, minFilter);
                    SetMagFilter_private(Handle, magFilter);
                }
            }
        }

        [DoNotSerialize]
        IntPtr INativeReference.Self { get { return self; } }
        /// <summary>
        /// Raised only from an explicit Dispose, never from the finalizer; Texture_Disposing
        /// subscribes to it to release Handle.
        /// </summary>
        protected event Action Disposing;

        /// <summary>
        /// Stores the native object pointer that the filter calls later receive and that
        /// CloseHandle destroys.
        /// </summary>
        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        /// <summary>
        /// Destroys the native object at most once, because self is zeroed after the call.
        /// </summary>
        private void CloseHandle()
        {
            if (self != IntPtr.Zero)
            {
                Texture_Destruct(self);
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Runs full disposal and suppresses the finalizer, which would otherwise call
        /// Dispose2(false) again; the disposed flag turns repeat calls into no-ops.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Routes the public call to the explicit interface implementation so both paths share one
        /// body.
        /// </summary>
        public void Dispose()
        {
            (this as IDisposable).Dispose();
        }
        /// <summary>
        /// With disposing true, the Disposing handlers run first (releasing Handle when subscribed)
        /// and then self is destroyed. From the finalizer only self is destroyed, so an
        /// auto-released native texture is not released on that path.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Copied to a local before the null test so the invocation uses the handler
                    // list read at that moment.
                    Action action = Disposing;
                    if (action != null)
                        action();
                }
                CloseHandle();
                disposed = true;
            }
        }
        /// <summary>
        /// Finalizer path: skips the Disposing event and only destroys self.
        /// </summary>
        ~Texture()
        {
            Dispose2(false);
        }
        /// <summary>
        /// Set after the first Dispose2 so later calls, including the one from the finalizer,
        /// return at once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// This and the following *_private helpers forward their arguments unchanged to the
        /// matching native functions.
        /// </summary>
        protected static IntPtr CreateGlitchTexture_private(string name, int width, int height, E_PIXEL_FORMAT format, [MarshalAs(UnmanagedType.U1)] bool mipMaps)
        {
            return Texture_CreateGlitchTexture_private(name, width, height, format, mipMaps);
        }

        protected static IntPtr LoadGlitchTexture_private(string fileName, [MarshalAs(UnmanagedType.U1)] bool createMipmaps)
        {
            return Texture_LoadGlitchTexture_private(fileName, createMipmaps);
        }

        protected static IntPtr GetGlitchTexture_private(string name)
        {
            return Texture_GetGlitchTexture_private(name);
        }

        /// <summary>
        /// Copies the ANSI string the native side returns for the texture into a managed string.
        /// </summary>
        protected static string GetDebugName_private(IntPtr texture)
        {
            string call_result;
            call_result = null;
            call_result = Marshal.PtrToStringAnsi(Texture_GetDebugName_private(texture));
            return call_result;
        }

        protected static void SetDebugName_private(IntPtr texture, string value)
        {
            Texture_SetDebugName_private(texture, value);
        }

        protected static int GetWidth_private(IntPtr texture)
        {
            int call_result;
            call_result = 0;
            call_result = Texture_GetWidth_private(texture);
            return call_result;
        }

        protected static int GetHeight_private(IntPtr texture)
        {
            int call_result;
            call_result = 0;
            call_result = Texture_GetHeight_private(texture);
            return call_result;
        }

        protected static int GetLevelWidth_private(IntPtr texture, int level)
        {
            int call_result;
            call_result = 0;
            call_result = Texture_GetLevelWidth_private(texture, level);
            return call_result;
        }

        protected static int GetLevelHeight_private(IntPtr texture, int level)
        {
            int call_result;
            call_result = 0;
            call_result = Texture_GetLevelHeight_private(texture, level);
            return call_result;
        }

        protected static int GetLevelCount_private(IntPtr texture)
        {
            int call_result;
            call_result = 0;
            call_result = Texture_GetLevelCount_private(texture);
            return call_result;
        }

        protected static int GetLevelPitch_private(IntPtr texture, int level)
        {
            int call_result;
            call_result = 0;
            call_result = Texture_GetLevelPitch_private(texture, level);
            return call_result;
        }

        protected static int GetLevelSizeInBytes_private(IntPtr texture, int level)
        {
            int call_result;
            call_result = 0;
            call_result = Texture_GetLevelSizeInBytes_private(texture, level);
            return call_result;
        }

        protected static void SetPixels_private(IntPtr texture, int level, IntPtr data)
        {
            Texture_SetPixels_private(texture, level, data);
        }

        protected static void GenerateMipMaps_private(IntPtr texture)
        {
            Texture_GenerateMipMaps_private(texture);
        }

        protected static void Release_private(IntPtr texture)
        {
            Texture_Release_private(texture);
        }

        /// <summary>
        /// The filter and anisotropy helpers are instance methods because they also pass this
        /// object's native self pointer.
        /// </summary>
        protected void SetMagFilter_private(IntPtr texture, E_TEXTURE_FILTER_TYPE filterType)
        {
            Texture_SetMagFilter_private(((INativeReference)this).Self, texture, filterType);
        }

        protected E_TEXTURE_FILTER_TYPE GetMagFilter_private(IntPtr texture)
        {
            E_TEXTURE_FILTER_TYPE call_result;
            call_result = E_TEXTURE_FILTER_TYPE.ETFT_NEAREST;
            call_result = Texture_GetMagFilter_private(((INativeReference)this).Self, texture);
            return call_result;
        }

        protected void SetMinFilter_private(IntPtr texture, E_TEXTURE_FILTER_TYPE filterType)
        {
            Texture_SetMinFilter_private(((INativeReference)this).Self, texture, filterType);
        }

        protected E_TEXTURE_FILTER_TYPE GetMinFilter_private(IntPtr texture)
        {
            E_TEXTURE_FILTER_TYPE call_result;
            call_result = E_TEXTURE_FILTER_TYPE.ETFT_NEAREST;
            call_result = Texture_GetMinFilter_private(((INativeReference)this).Self, texture);
            return call_result;
        }

        protected void SetAnisotropy_private(IntPtr texture, float value)
        {
            Texture_SetAnisotropy_private(((INativeReference)this).Self, texture, value);
        }

        protected float GetAnisotropy_private(IntPtr texture)
        {
            float call_result;
            call_result = 0;
            call_result = Texture_GetAnisotropy_private(((INativeReference)this).Self, texture);
            return call_result;
        }

        protected static void Save_private(IntPtr texture, string fileName)
        {
            Texture_Save_private(texture, fileName);
        }

        /// <summary>
        /// View of one mip level that holds only the parent and the level index and fetches every
        /// value from the native texture on each access, so nothing is cached.
        /// </summary>
        private class TextureLevel : ITextureSurface
        {
            Texture texture;
            int level;

            public TextureLevel(Texture texture, int level)
            {
                this.texture = texture;
                this.level = level;
            }

            public int Height
            {
                get { return Texture.GetLevelHeight_private(texture.Handle,level); }
            }

            public int Width
            {
                get { return Texture.GetLevelWidth_private(texture.Handle, level); }
            }

            /// <summary>
            /// Bytes per row at this level as reported by the native pitch; the factories divide it
            /// by 4 to index 32-bit pixels.
            /// </summary>
            public int Stride
            {
                get { return Texture.GetLevelPitch_private(texture.Handle, level); }
            }

            public int SizeInBytes
            {
                get { return Texture.GetLevelSizeInBytes_private(texture.Handle, level); }
            }

            /// <summary>
            /// Wraps pixels in a PinnedPointer and passes its address for this level; the
            /// PinnedPointer is disposed as soon as the native call returns. The factories size the
            /// array from Stride before calling this.
            /// </summary>
            public void SetPixels(Array pixels)
            {
                using (var ptr = new Ixtarex.Util.PinnedPointer(pixels))
                    Texture.SetPixels_private(texture.Handle, level, (IntPtr)ptr);
            }
        }
    }
}
