/*
 * Keeps the Vox sound packs in Packs loaded and disposes emitters once they finish. The loaded set
 * is static, so it is shared by all instances. LoadPacks drops packs listed in the performance
 * profile, then unloads stale packs and loads new ones. A DataChanged handler, subscribed in
 * OnStart and removed in OnStop, reloads a changed pack that is already loaded.
 */
using Ixtarex.Sequences;
using System.Collections.Generic;
using System.Linq;
using System;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Scriptable]
    [Component("Audio/Sound Manager", false)]
    public class SoundManagerComponent : Component
    {
        /// <summary>
        /// Records only packs whose LoadPack call succeeded, so failed packs are tried again on the
        /// next LoadPacks.
        /// </summary>
        static List<string> loadedPacks = new List<string>();
        public List<string> Packs { get; private set; }

        protected override void OnCreate()
        {
            base.OnCreate();
            LoadPacks();
        }

        public override void OnStart()
        {
            GameApplication.Instance.DataChanged += Instance_DataChanged;
        }

        List<SoundEmitter> emittersToDispose = new List<SoundEmitter>();
        public void AddEmitterToBeDisposedWhenOver(SoundEmitter emitter)
        {
            emittersToDispose.Add(emitter);
        }

        public override void OnUpdate()
        {
            base.OnUpdate();

            //dispose of emitters that finished playing
            for (int i = emittersToDispose.Count - 1; i >= 0; i--)
            {
                if (!emittersToDispose[i].IsPlaying())
                {
                    emittersToDispose[i].Dispose();
                    emittersToDispose[i] = null;
                    emittersToDispose.RemoveAt(i);
                }
            }
        }

        public override void OnStop()
        {
            GameApplication.Instance.DataChanged -= Instance_DataChanged;
        }

        public void LoadPacks()
        {
            //Packs that are to be removed
            //Perf can override data!!
            string removedSoundPacksString = PerformanceProfileManager.GetString("removedSoundPacks").Trim();

            if (!string.IsNullOrEmpty(removedSoundPacksString))
            {
                // The profile value is a semicolon-separated list of pack names.
                string[] removedSoundPacks = removedSoundPacksString.Split(';');

                Packs.RemoveAll(p => removedSoundPacks.Contains(p));
            }

            //Unpacking packs that NO LONGER are on the "Packs" list
            foreach (string pack in loadedPacks)
            {
                if (!Packs.Contains(pack))
                {
                    VoxManager.UnloadPack(pack);
                }
            }

            //Filter those out of the list
            loadedPacks.RemoveAll(p => !Packs.Contains(p));

            //Loading packs that are not loaded yet
            foreach (string pack in Packs)
            {
                if (!loadedPacks.Contains(pack))
                {
                    if (VoxManager.LoadPack(pack))
                    {
                        loadedPacks.Add(pack);
                    }
                }
            }
        }

        private void Instance_DataChanged(object sender, GameApplication.DataChangedEventArgs e)
        {
            if (e.FilePath.StartsWith("Audio", StringComparison.Ordinal) &&
                e.FilePath.EndsWith(".voxpack", StringComparison.Ordinal))
            {
                // Takes the name between the last '/' and the last '.', so
                // "Audio/Packs/Ambient.voxpack" gives "Ambient".
                int start = e.FilePath.LastIndexOf('/') + 1;
                string file = e.FilePath.Substring(start, e.FilePath.LastIndexOf('.') - start);

                if (loadedPacks.Contains(file))
                {
                    VoxManager.LoadPack(file);
                }
            }
        }
    }
}
