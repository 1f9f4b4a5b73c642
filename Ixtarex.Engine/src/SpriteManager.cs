/*
 * Static gateway to the native sprite library, plus a cache of 2D animation sets.
 * GetAnimation2DSet reads a JSON file of sets once per path and keeps its first set. Atlases
 * assigned through Atlases are loaded lazily by the next CreateFrameTexture call and recorded in
 * loadedAtlases, so ReloadAtlases can unload every texture and load the same atlases again. Each
 * atlas is read while its zip is pushed on AssetStream, with the pop in a finally block. The
 * remaining members forward straight to native entry points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using JsonFx.Json;

namespace Ixtarex.Engine
{
    public class SpriteManager
    {
        /// <summary>
        /// Keyed by the exact path string, so two spellings of one path load twice; the shown code
        /// never removes entries.
        /// </summary>
        static Dictionary<string, Animation2DSet> Animation2DSets = new Dictionary<string, Animation2DSet>();

        /// <summary>
        /// Every entry point binds to the "nativeengine" library with the cdecl convention;
        /// DllImport resolves each function on its first call, so a missing export only fails when
        /// that method is used.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SpriteManager_LoadAtlas_private(string text, string directoryName);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SpriteManager_CreateFrameTexture_private(string path);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SpriteManager_GetFrameTexture(string key);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SpriteManager_ApplyFrameTextureToMaterial_private(System.IntPtr glitchMaterial, int frameTextureIndex);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SpriteManager_GetFrameTextureSize(int frameTextureIndex);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SpriteManager_UnloadAllTextures_private();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SpriteManager_LoadAllTextures_private();

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern float SpriteManager_GetMipmapBias();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SpriteManager_SetMipmapBias(float value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern float SpriteManager_GetDepthOffset();
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SpriteManager_SetDepthOffset(float value);
        /// <summary>
        /// The bool is marshalled as one byte (U1) instead of the default four-byte Win32 BOOL.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SpriteManager_ComposeFrameTextures(System.IntPtr renderTarget,
                                                                      System.IntPtr frameTextureIndices,
                                                                      int frameTextureIndexCount,
                                                                      [MarshalAs(UnmanagedType.U1)]
                                                                      bool center,
                                                                      float scaleToFitX,
                                                                      float scaleToFitY);

        public static Animation2DSet GetAnimation2DSet(string relativeToDataPath)
        {
            Animation2DSet set;
            if (Animation2DSets.TryGetValue(relativeToDataPath, out set))
            {
                return set;
            }

            // Only the first set of the file is cached and returned; any others are dropped. An
            // empty file caches nothing, so it is read again on the next call and null is
            // returned.
            List<Animation2DSet> sets = LoadAnimation2DSetJson(relativeToDataPath);
            if (sets != null && sets.Any())
            {
                set = sets.First();
                Animation2DSets.Add(relativeToDataPath, set);
            }

            return set;
        }

        /// <summary>
        /// Loads Animation 2D json data. Static because an Animation 2D set can be shared across any sprite-ik model.
        /// </summary>
        public static List<Animation2DSet> LoadAnimation2DSetJson(string relativeToDataPath)
        {
            var sets = new List<Animation2DSet>();
            // A null or empty path yields an empty list; a non-empty path to a missing file throws
            // FileNotFoundException.
            if (relativeToDataPath != null && relativeToDataPath.Any())
            {
                if (TalrolinStream.Exists(relativeToDataPath))
                {
                    string json = AssetStream.ReadAllText(relativeToDataPath, false);
                    var deserializeData = (Dictionary<string, object>)new JsonReader(json).Deserialize();

                    object val;
                    if (deserializeData.TryGetValue("animation_2d_set", out val))
                    {
                        // The file must hold a top-level object whose "animation_2d_set" is an
                        // array of objects; other shapes fail the casts.
                        var objects = (object[])val;
                        // Animation paths inside each set are resolved relative to the JSON file's
                        // directory.
                        string mainDir = Path.GetDirectoryName(relativeToDataPath);
                        foreach (var set in objects)
                        {
                            sets.Add(new Animation2DSet((Dictionary<string, object>)set, mainDir));
                        }
                    }
                }
                else
                {
                    throw new FileNotFoundException(relativeToDataPath);
                }
            }
            return sets;
        }

        public static void ApplyFrameTextureToMaterial(Material material, int frameTextureId)
        {
            // The managed material is reduced to its native handle for the native call.
            ApplyFrameTextureToMaterial_private(material.Handle, frameTextureId);
        }

        public static int CreateFrameTexture(string path)
        {
            // Pending atlases are loaded before the lookup so frames from newly assigned atlases
            // can be found.
            if (atlasesDirty)
            {
                // Required to handle textures that are loaded after atlas init e.g. character models are always re-initialised
                LoadAtlases(atlases);
                // Cleared only after LoadAtlases returns; if a missing atlas throws, the flag
                // stays set and the next call tries again.
                atlasesDirty = false;
            }
            return CreateFrameTexture_private(path);
        }

        private static bool atlasesDirty = false;
        private static IEnumerable<string> atlases = null;

        public static IEnumerable<string> Atlases
        {
            get
            {
                return atlases;
            }
            set
            {
                atlases = value;
                // Any non-empty assignment marks the atlases for loading; atlases already recorded
                // in loadedAtlases are skipped when that load runs.
                atlasesDirty = atlases != null && atlases.Any();
            }
        }

        // Required for reinitialisation on device reset
        private static List<string> loadedAtlases = new List<string>();

        public static List<string> LoadedAtlases
        {
            get
            {
                return loadedAtlases;
            }
        }

        private static void LoadAtlases(IEnumerable<string> atlases)
        {
            // NOTE: We must have the atlases array and it's contents in the root of the zip, we also
            // cannot take any paths with atlases
            foreach (var atlas in atlases)
            {
                // An empty or missing name throws FileNotFoundException and stops the loop;
                // atlases before it in the sequence stay loaded.
                if (string.IsNullOrEmpty(atlas) || !TalrolinStream.Exists(atlas))
                {
                    throw new FileNotFoundException(atlas);
                }
                else if (!LoadedAtlases.Contains(atlas))
                {
                    // The atlas zip is pushed so the native loader reads its "dictionary" entry
                    // from it; the finally block pops it even if loading throws, keeping the
                    // AssetStream zip stack balanced.
                    AssetStream.PushZip(atlas, true);
                    try
                    {
                        LoadAtlas_private("dictionary", Path.GetDirectoryName(atlas));
                    }
                    finally
                    {
                        AssetStream.PopZip();
                    }
                    // Recorded only after a successful load, so a failing atlas is attempted again
                    // later.
                    loadedAtlases.Add(atlas);
                }
            }
        }

        public static void ReloadAtlases()
        {
            // Textures are unloaded first, then every recorded atlas is reloaded in its original
            // load order, and only then are all textures loaded again.
            UnloadAllTextures_private();

            if (LoadedAtlases != null)
            {
                foreach (var atlas in LoadedAtlases)
                {
                    Ixtarex.Engine.AssetStream.PushZip(atlas, true);
                    try
                    {
                        LoadAtlas_private("dictionary", Path.GetDirectoryName(atlas));
                    }
                    finally
                    {
                        Ixtarex.Engine.AssetStream.PopZip();
                    }
                }
            }

            LoadAllTextures_private();
        }

        /// <summary>
        /// The protected wrappers below pass their arguments to the native functions unchanged.
        /// </summary>
        protected static void LoadAtlas_private(string text, string directoryName)
        {
            SpriteManager_LoadAtlas_private(text, directoryName);
        }

        protected static int CreateFrameTexture_private(string path)
        {
            return SpriteManager_CreateFrameTexture_private(path);
        }

        public static int GetFrameTexture(string key)
        {
            return SpriteManager_GetFrameTexture(key);
        }

        protected static void ApplyFrameTextureToMaterial_private(System.IntPtr glitchMaterial, int frameTextureIndex)
        {
            SpriteManager_ApplyFrameTextureToMaterial_private(glitchMaterial, frameTextureIndex);
        }

        public static int GetFrameTextureSize(int frameTextureIndex)
        {
            return SpriteManager_GetFrameTextureSize(frameTextureIndex);
        }

        protected static void UnloadAllTextures_private()
        {
            SpriteManager_UnloadAllTextures_private();
        }

        protected static void LoadAllTextures_private()
        {
            SpriteManager_LoadAllTextures_private();
        }

        public static float GetMipmapBias()
        {
            return SpriteManager_GetMipmapBias();
        }

        public static void SetMipmapBias(float value)
        {
            SpriteManager_SetMipmapBias(value);
        }

        public static float GetDepthOffset()
        {
            return SpriteManager_GetDepthOffset();
        }

        public static void SetDepthOffset(float value)
        {
            SpriteManager_SetDepthOffset(value);
        }

        public static void ComposeFrameTextures(System.IntPtr renderTarget,
                                                System.IntPtr frameTextureIndices,
                                                int frameTextureIndexCount,
                                                [MarshalAs(UnmanagedType.U1)] bool center,
                                                float scaleToFitX, float scaleToFitY)
        {
            SpriteManager_ComposeFrameTextures(renderTarget, frameTextureIndices, frameTextureIndexCount, center, scaleToFitX, scaleToFitY);
        }
    }
}
