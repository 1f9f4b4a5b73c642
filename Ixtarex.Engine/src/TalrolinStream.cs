/*
 * Wraps a native file handle in a .NET Stream and adds pack downloading on top of it.
 * TalrolinStream forwards its Stream members to a TalrolinStream_private instance and pins managed
 * buffers so the native side can read or write them in place. Its static helpers merge file
 * listings from the zip listing, the auto-make listing, downloadable content and the disk.
 * CacheStream and DataStream only choose the PathResolver.FileType the native stream opens with.
 * PackManager reads group-to-pack lists from JSON and starts one shared download per pack name,
 * covering the pack file and its index. It tracks byte totals in static counters for progress,
 * mounts packs through PackConfiguration, and raises recorded group failures on the next Update
 * call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JsonFx.Json;



using System.IO;

using Ixtarex.Util;
using Ixtarex.Sequences;

using System.Runtime.InteropServices;
using MonoTouch;
using System.Threading.Tasks;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Base for file streams backed by a native handle; subclasses only pick the file type, and
    /// every read, write and seek goes to nativeStream. After Dispose the field is null, so further
    /// member access throws NullReferenceException.
    /// </summary>
    public abstract class TalrolinStream : Stream
    {
        TalrolinStream_private nativeStream;

        /// <summary>
        /// Constructing the object is what opens the file; the subclasses' Exists methods rely on
        /// IsOpen right after construction to tell whether the open worked.
        /// </summary>
        internal TalrolinStream(string relativePath, PathResolver.FileType type)
        {
            nativeStream = new TalrolinStream_private(relativePath, type);
        }

        /// <summary>
        /// The base call runs first, then the native stream is disposed and the field cleared, so a
        /// second Dispose call leaves the native stream alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (nativeStream != null)
            {
                nativeStream.Dispose();
                nativeStream = null;
            }
        }

        public bool IsOpen
        {
            get
            {
                return nativeStream.IsOpen;
            }
        }

        public override bool CanRead
        {
            get
            {
                return nativeStream.CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return nativeStream.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return nativeStream.CanWrite;
            }
        }

        public override long Length
        {
            get
            {
                return nativeStream.Length;
            }
        }

        public override long Position
        {
            get
            {
                return nativeStream.Position;
            }
            set
            {
                // The native side takes an int, so the long is cast down; Seek and SetLength
                // narrow their arguments the same way.
                nativeStream.Position = (int)value;
            }
        }

        public override void Flush()
        {
            nativeStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The buffer is pinned so the garbage collector cannot move it while the native stream
            // fills it through the raw pointer. The offset is passed separately rather than added
            // to the pointer, and the handle is freed once the native Read returns.
            GCHandle pinnedArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            IntPtr pointer = pinnedArray.AddrOfPinnedObject();
			int reval = nativeStream.Read(pointer, offset, count);
            pinnedArray.Free();
            return reval;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // SeekOrigin is passed as its integer value (Begin 0, Current 1, End 2), so the native
            // side has to use the same numbering.
            return nativeStream.Seek((int)offset, (int)origin);
        }

        public override void SetLength(long value)
        {
            nativeStream.SetLength((int)value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Same pinning as Read: the array stays fixed only for the duration of the native
            // Write call.
            GCHandle pinnedArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            IntPtr pointer = pinnedArray.AddrOfPinnedObject();
            nativeStream.Write(pointer, offset, count);
            pinnedArray.Free();
        }

        /// <summary>
        /// Overload that hands a string straight to the native stream, bypassing the pinned
        /// byte-buffer path.
        /// </summary>
        public void Write(string text)
        {
            nativeStream.Write(text);
        }

        public static bool Exists(string relativePath)
        {
            // Downloadable content is checked first; the native lookup decides only when there is
            // no DLC instance or it lacks the file.
            if ((DownloadableContent.GetInstance() != null) && DownloadableContent.GetInstance().FileExist(relativePath))
            {
                return true;
            }

            return TalrolinStream_private.Exists(relativePath);
        }

        public static string[] ListZipDir(string relativePath, bool isRecursive)
        {
            // The native call returns a comma-separated list as a native string, which is copied
            // into a managed string and then destroyed; a null pointer means no listing and yields
            // an empty array.
            IntPtr pointer = TalrolinStream_private.ListZipDir(relativePath, isRecursive);
            if (pointer != IntPtr.Zero)
            {
                string str = MoreMarshal.NativeStringToString(pointer);
                MoreMarshal.DestroyNativeString(pointer);
                return str.Split(',');
            }
            return new string[0];

        }

        /// <summary>
        /// Turns a simple wildcard pattern into an anchored regex. Backslash is escaped first so
        /// the backslashes added for the other characters are not doubled afterwards. '*' is left
        /// unescaped and becomes '.*', while '?' is escaped and so matches only a literal question
        /// mark. Example: "*.json" becomes "*\.json" after escaping and then "^.*\.json$".
        /// </summary>
        public static string ConvertPatternToRegex(string pattern)
        {
            string[] charactesrToEscape = new string[] { "\\", "+", "?", "|", "{", "[", "(", ")", "^", "$", ".", "#" };
            foreach (var c in charactesrToEscape)
                pattern = pattern.Replace(c, "\\" + c);

            return string.Format("^{0}$", pattern.Replace("*", ".*"));
        }

        /// <summary>
        /// Zip entries matching the converted pattern are always collected first, prefixed with
        /// path and '/'. If auto-make is on and returns a non-empty listing, or if downloadable
        /// content is enabled, that source is appended and the list returned at once, skipping the
        /// disk scan. Otherwise the application's absolute path and the DLC directory are scanned
        /// non-recursively. isRecursive only affects the zip listing.
        /// </summary>
        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, bool isRecursive = false)
        {
            var files = new List<string>();

            string[] zipDirs = TalrolinStream.ListZipDir(path, isRecursive);
            var regex = new System.Text.RegularExpressions.Regex(TalrolinStream.ConvertPatternToRegex(searchPattern));
            foreach (var fileToTest in zipDirs)
            {
                if (regex.IsMatch(fileToTest))
                {
                    files.Add(path + "/" + fileToTest);
                }
            }

            if (GameApplication.Instance.AutoMake)
            {
                var autoMakeFiles = TalrolinStream_private.ListDirAutoMake(path, searchPattern);
                if (!string.IsNullOrEmpty(autoMakeFiles))
                {
                    files.AddRange(autoMakeFiles.Split(','));
                    return files;
                }
            }

            if (DownloadableContent.GetInstance() != null && DownloadableContent.GetInstance().IsDLCEnabled)
            {
                files.AddRange(DownloadableContent.GetInstance().EnumerateFiles(path, searchPattern).ToList());
                return files;
            }

            var paths = new List<string>
            {
                GameApplication.GetAbsolutePath(path),
                System.IO.Path.Combine(PathResolver.GetDlcDirPath(), path)
            };

            foreach (var p in paths)
            {
                if (System.IO.Directory.Exists(p))
                {
                    // offSet is where the relative path begins inside p, so returned names keep
                    // path as their prefix. Example: p "/base/Levels" (12 chars) and path "Levels"
                    // (6) give 6, and "/base/Levels/a.json" becomes "Levels/a.json". With an empty
                    // path the offset is bumped by one to skip the separator after p.
                    var offSet = (p.Length - path.Length);
                    if (path.Length == 0)
                        offSet++;

                    // The disk scan applies the file system's own wildcard rules to searchPattern,
                    // not the regex built above.
                    var filDirect = System.IO.Directory.EnumerateFiles(p, searchPattern).ToList();
                    foreach (var file in filDirect)
                    {
                        string tempfile = file.Substring(offSet, file.Length - offSet).TrimStart('\\', '/');
                        // Names already collected are skipped, so a file found in both scanned
                        // directories is listed once.
                        if (!files.Contains(tempfile))
                        {
                            files.Add(tempfile);
                        }
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// The MonoPInvokeCallback attribute lets native code call this static method through a
        /// FileChangedFunction pointer under Mono; each reported path is passed on to the
        /// application's data-changed handler.
        /// </summary>
        [MonoPInvokeCallback(typeof(TalrolinStream_private.FileChangedFunction))]
        public static void FileChanged (string path)
        {
            GameApplication.Instance.OnDataChanged(path);
        }

        public static int GetFreeDiskSpace ()
        {
            return TalrolinStream_private.GetFreeDiskSpace ();
        }

        /// <summary>
        /// Each read asks PathResolver again. The private setter is empty, here and on CachePath
        /// and DataPath, so assigning these properties has no effect.
        /// </summary>
        public static string SavePath
        {
            get
            {
                return PathResolver.GetSavePath();
            }
            private set
            { }
        }

        public static string CachePath
        {
            get
            {
                return PathResolver.GetCachePath();
            }
            private set
            { }
        }

        public static string DataPath
        {
            get
            {
                return PathResolver.GetDataPath();
            }
            private set
            { }
        }
    }

    /// <summary>
    /// Cache-file stream whose static factories differ only in the FileType given to the native
    /// stream: Cache, CacheRead or Append. The constructor's default is Cache.
    /// </summary>
    public class CacheStream : TalrolinStream
    {
        internal CacheStream(string relativePath, PathResolver.FileType fileType = PathResolver.FileType.Cache) : base(relativePath, fileType)
        { }

        public static CacheStream Open(string relativePath)
        {
            return new CacheStream(relativePath, PathResolver.FileType.Cache);
        }

        public static CacheStream OpenRead(string relativePath)
        {
            return new CacheStream(relativePath, PathResolver.FileType.CacheRead);
        }

        public static CacheStream OpenAppend(string relativePath)
        {
            return new CacheStream(relativePath, PathResolver.FileType.Append);
        }

        /// <summary>
        /// StreamReader disposes the stream it wraps, so the native handle is released when the
        /// using block ends.
        /// </summary>
        public static new string ReadAllText(string relativePath)
        {
            using (StreamReader reader = new StreamReader(OpenRead(relativePath)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Hides the base Exists: instead of consulting downloadable content, it opens the file for
        /// reading, reports whether that open worked and closes it again at once.
        /// </summary>
        public new static bool Exists(string relativePath)
        {
            using (CacheStream input = CacheStream.OpenRead(relativePath))
            {
                return input.IsOpen;
            }
        }
    }
    /// <summary>
    /// Read-only counterpart for data files; OpenRead, ReadAllText and Exists mirror CacheStream
    /// but open with FileType.Data.
    /// </summary>
    public class DataStream : TalrolinStream
    {
        internal DataStream(string relativePath, PathResolver.FileType fileType = PathResolver.FileType.Data) : base(relativePath, fileType)
        { }

        public static new DataStream OpenRead(string relativePath)
        {
            return new DataStream(relativePath, PathResolver.FileType.Data);
        }

        public static new string ReadAllText(string relativePath)
        {
            using (StreamReader reader = new StreamReader(OpenRead(relativePath)))
            {
                return reader.ReadToEnd();
            }
        }

        public new static bool Exists(string relativePath)
        {
            using (DataStream input = DataStream.OpenRead(relativePath))
            {
                return input.IsOpen;
            }
        }
    }

    /// <summary>
    /// Outcome of a download; combined results AND each flag over their parts.
    /// </summary>
    public struct DownloadResult
    {
        public bool Success { get; set; }
        public bool IsAlreadyDownloaded { get; set; }
    }

    /// <summary>
    /// Downloads named pack groups and mounts them. groups must hold an entry for any group passed
    /// in, or the dictionary lookup throws; a value that is not a string array is treated as an
    /// empty group.
    /// </summary>
    public class PackManager
    {
        private const string PackConfigPath = "Config/packs.json";
        /// <summary>
        /// Stays null unless the config file exists at construction or UpdateGroups supplies a
        /// dictionary; the group methods use it without a null check.
        /// </summary>
        private Dictionary<string, object> groups = null;

        /// <summary>
        /// The group to download is "all", or "all_&lt;graphics&gt;_&lt;audio&gt;" built from the
        /// requested variants when data-variant DLC is on.
        /// </summary>
        public string DownloadGroupVariant
        {
            get
            {
                if (PackConfiguration.IsDataVariantDlcEnabled())
                {
                    var s = (BITrackingManager.GetRequestedGraphicsVariant());
                    var a = (BITrackingManager.GetRequestedAudioVariant());
                    return "all_" + s + "_" + a;
                }
                return "all";
            }
        }

        /// <summary>
        /// Set by DownloadGroupAsync when any pack failed and cleared by Update after raising
        /// DownloadFailed; while no handler is attached the flag stays set.
        /// </summary>
        private bool DownloadGroupFailed;

        private object downloadingTasksMutex = new object();
        private List<DownloadingPack> downloadingTasks = new List<DownloadingPack>();
        /// <summary>
        /// These counters are static, so every PackManager shares them. totalToDownloadPacksSize
        /// grows when a file starts and shrinks when a file ends short of its size.
        /// totalDownloadCompletedPacksSize grows by each successful file's size in
        /// DownloadPackAsync.
        /// </summary>
        private static object totalToDownloadPacksSizeMutex = new object();
        private static long totalToDownloadPacksSize = 0;
        private static long totalDownloadCompletedPacksSize = 0;

        public event EventHandler DownloadFailed;

        public PackManager()
        {
            if (TalrolinStream.Exists(PackManager.PackConfigPath))
            {
                this.groups = JsonFx.Json.JsonReader.Deserialize(AssetStream.ReadAllText(PackManager.PackConfigPath, false)) as Dictionary<string, object>;
            }

            DownloadGroupFailed = false;
        }

        public void UpdateGroups(Dictionary<string, object> groupsJson)
        {
            this.groups = groupsJson;
        }

        /// <summary>
        /// Progress snapshot whose numbers are already scaled into the unit stored next to each.
        /// </summary>
        public struct DownloadInfos
        {
            public enum Unit
            {
                B,
                KB,
                MB,

                // Names other versions use for the values above.
                Bytes = B,
                KiloBytes = KB,
                MegaBytes = MB
            }

            public float Downloaded;
            public Unit DownloadedUnit;
            public float DownloadTotal;
            public Unit DownloadTotalUnit;
            public float CurrentDownloadSpeed;
            public Unit CurrentDownloadSpeedUnit;

            /// <summary>
            /// Values in KB or MB get one decimal place; byte values use the default format.
            /// </summary>
            public string GetDownloaded()
            {
                return string.Format("{0:" + (DownloadedUnit != Unit.B ? ".0" : "") + "}", Downloaded);
            }

            public string GetDownloadTotal()
            {
                // '#' drops a leading zero, so a KB or MB total of 0.5 prints as ".5".
                return string.Format("{0:#" + (DownloadTotalUnit != Unit.B ? ".0" : "") + "}", DownloadTotal);
            }

            public string GetCurrentDownloadSpeed()
            {
                // Speeds in bytes print as whole numbers; larger units keep one decimal.
                return string.Format("{0:" + (CurrentDownloadSpeedUnit != Unit.B ? "#.0" : "0") + "}", CurrentDownloadSpeed);
            }

            /// <summary>
            /// Converts back to bytes with 1024-based factors and truncates to uint; for example
            /// 2.5 MB gives 2.5 × 1048576 = 2621440. DownloadedByte does the same for the
            /// downloaded amount.
            /// </summary>
            public uint DownloadTotalByte
            {
                get
                {
                    float s = DownloadTotal;
                    switch (DownloadTotalUnit)
                    {
                        case Unit.KB:
                            s *= 1024;
                            break;

                        case Unit.MB:
                            s *= 1024 * 1024;
                            break;
                    }
                    return (uint)s;
                }
            }

            public uint DownloadedByte
            {
                get
                {
                    float s = Downloaded;
                    switch (DownloadedUnit)
                    {
                        case Unit.KB:
                            s *= 1024;
                            break;

                        case Unit.MB:
                            s *= 1024 * 1024;
                            break;
                    }
                    return (uint)s;
                }
            }
        }

        /// <summary>
        /// Under the task lock it sums live speed and received bytes over both files of each
        /// in-flight pack, adds the bytes of finished packs and reads the expected total. Each
        /// value is then divided by 1000 at most twice: 2,500,000 bytes becomes 2500 KB and then
        /// 2.5 MB. When the total is zero, Downloaded and DownloadTotal stay 0 in bytes, the enum's
        /// default.
        /// </summary>
        public DownloadInfos GetDownloadInfos()
        {
            DownloadInfos infos = new DownloadInfos();

            float currentDownloadSpeed = 0;
            float downloaded = 0;
            float downloadTotal = 0;

            lock (downloadingTasksMutex)
            {
                foreach (var downloadingTask in downloadingTasks)
                {
                    if (downloadingTask.DownloadFile != null)
                    {
                        currentDownloadSpeed += (float)downloadingTask.DownloadFile.DownloadSpeed;
                        downloaded += downloadingTask.DownloadFile.DownloadedSize;
                    }

                    if (downloadingTask.DownloadFileIndex != null)
                    {
                        currentDownloadSpeed += (float)downloadingTask.DownloadFileIndex.DownloadSpeed;
                        downloaded += downloadingTask.DownloadFileIndex.DownloadedSize;
                    }
                }

                downloaded += totalDownloadCompletedPacksSize;
                downloadTotal = totalToDownloadPacksSize;
            }

            infos.CurrentDownloadSpeedUnit = DownloadInfos.Unit.B;
            if (currentDownloadSpeed > 1000)
            {
                currentDownloadSpeed = currentDownloadSpeed / 1000;
                infos.CurrentDownloadSpeedUnit = DownloadInfos.Unit.KB;
            }

            if (currentDownloadSpeed > 1000)
            {
                currentDownloadSpeed = currentDownloadSpeed / 1000;
                infos.CurrentDownloadSpeedUnit = DownloadInfos.Unit.MB;
            }

            infos.CurrentDownloadSpeed = currentDownloadSpeed;

            if (downloadTotal > 0)
            {
                infos.DownloadTotalUnit = DownloadInfos.Unit.B;
                if (downloadTotal > 1000)
                {
                    downloadTotal = downloadTotal / 1000;
                    infos.DownloadTotalUnit = DownloadInfos.Unit.KB;
                }

                if (downloadTotal > 1000)
                {
                    downloadTotal = downloadTotal / 1000;
                    infos.DownloadTotalUnit = DownloadInfos.Unit.MB;
                }

                infos.DownloadTotal = downloadTotal;

                infos.DownloadedUnit = DownloadInfos.Unit.B;
                if (downloaded > 1000)
                {
                    downloaded = downloaded / 1000;
                    infos.DownloadedUnit = DownloadInfos.Unit.KB;
                }

                if (downloaded > 1000)
                {
                    downloaded = downloaded / 1000;
                    infos.DownloadedUnit = DownloadInfos.Unit.MB;
                }

                infos.Downloaded = downloaded;
            }

            return infos;
        }



        /// <summary>
        /// Call regularly from the owning loop: it raises DownloadFailed on the caller's thread
        /// after an async group download recorded a failure, then clears the flag.
        /// </summary>
        public void Update()
        {
            if (DownloadGroupFailed && (DownloadFailed != null))
            {
                DownloadFailed(this, EventArgs.Empty);
                DownloadGroupFailed = false;
            }
        }

        /// <summary>
        /// Blocks on each pack download in turn, in reverse of the configured order, and queues
        /// packs for mounting. With DLC enabled only successfully downloaded packs are queued;
        /// otherwise every pack is, whatever the result, and DownloadPackAsync fails at once when
        /// there is no DownloadableContent. Mounting then runs, under the DLC assets lock when DLC
        /// is on, followed by refreshing data variants and resetting performance profiles.
        /// </summary>
        public void AddGroupToSearchPath(string group)
        {
            bool isDlcEnabled = (GameApplication.Instance.DownloadableContent != null) && GameApplication.Instance.DownloadableContent.IsDLCEnabled;
            string[] packs = groups[group] as string[];
            if (packs != null)
            {
                PackConfiguration.ResetPacksToMount();
                foreach (var pack in packs.Reverse())
                {
                    // Packs whose mount location is not the cache DLC directory are fetched into
                    // the local DLC directory.
                    bool isDownloadedInLocalDlcDir = PackConfiguration.GetMountLocation(pack) != PackConfiguration.MountLocation.CACHE_DLC_DIR;
                    Task<DownloadResult> task = this.DownloadPackAsync(pack, isDownloadedInLocalDlcDir);
                    task.Wait();

                    if (isDlcEnabled)
                    {
                        if (task.Result.Success)
                        {
                            PackConfiguration.AddPackToMount(pack);
                        }
                    }
                    else
                    {
                        PackConfiguration.AddPackToMount(pack);
                    }
                }

                if (isDlcEnabled)
                {
                    lock (GameApplication.Instance.DownloadableContent.localAssetsMutex)
                    {
                        PackConfiguration.TryAndMountPacks();
                    }
                }
                else
                {
                    PackConfiguration.TryAndMountPacks();
                }

                PackConfiguration.UpdateDataVariants();
                PerformanceProfileManager.Reset();

                if (isDlcEnabled)
                {
                    // Unused DLC files are removed only after the new packs are mounted; an
                    // HD-data download is tracked while a transition to HD data is in progress.
                    GameApplication.Instance.DownloadableContent.RemoveAllUnusedDlcFiles();

                    if (BITrackingManager.IsTransitioningToHdData())
                    {
                        BITrackingManager.TrackDownloadedHdData();
                    }
                }
            }
        }

        /// <summary>
        /// Downloads a pack and its index file together and succeeds only when both succeed. Calls
        /// for the same name share the DownloadingPack found under the lock, so they await the same
        /// tasks. The index name swaps the data-pack extension in packName for the index extension.
        /// Afterwards the entry leaves downloadingTasks, which moves its bytes from the live sums
        /// in GetDownloadInfos to the completed counter.
        /// </summary>
        public async Task<DownloadResult> DownloadPackAsync(string packName, bool isDownloadedInLocalDlcDir = true)
        {
            if (GameApplication.Instance.DownloadableContent == null)
            {
                return new DownloadResult { Success = false, IsAlreadyDownloaded = false };
            }
            // Don't launch 2 downloads for the same pack
            DownloadingPack downloadingPack;
            lock (downloadingTasksMutex)
            {


                downloadingPack = downloadingTasks.FirstOrDefault(t => t.Name == packName);
                if (downloadingPack == null)
                {
                    DownloadedFile downloadFile = new DownloadedFile();
                    DownloadedFile downloadFileIndex = new DownloadedFile();

                    // Only the pack file, not the index, reports its start and end to the QA
                    // automation component.
                    downloadFile.DownloadStarted += downloadedFile_DownloadStarted;
                    downloadFile.DownloadEnded += downloadedFile_DownloadEnded;

                    var downloadTask = GameApplication.Instance.DownloadableContent.DownloadAsync(packName, downloadFile, isDownloadedInLocalDlcDir);
                    var downloadIndexTask = GameApplication.Instance.DownloadableContent.DownloadAsync(packName.Replace(PathResolver.DataPackDotedExtension(),
                                                                                                    PathResolver.DataPackIndexDotedExtension()),
                                                                                                          downloadFileIndex,
                                                                                                          isDownloadedInLocalDlcDir);
                    downloadingPack = new DownloadingPack(packName,
                                                          downloadTask,
                                                          downloadIndexTask,
                                                          downloadFile,
                                                          downloadFileIndex);
                    downloadingTasks.Add(downloadingPack);
                }
            }

            // The pack file is awaited before the index, though both downloads were started
            // together above.
            DownloadResult result = await downloadingPack.DownloadTask;
            if (result.Success)
            {
                //Update downloaded size
                totalDownloadCompletedPacksSize += downloadingPack.DownloadFile.TotalSize;
            }

            DownloadResult indexResult = await downloadingPack.DownloadIndexTask;
            if (indexResult.Success)
            {
                //Update downloaded size
                totalDownloadCompletedPacksSize += downloadingPack.DownloadFileIndex.TotalSize;
            }

            lock (downloadingTasksMutex)
            {
                downloadingTasks.Remove(downloadingPack);

            }

            downloadingPack.DownloadFile.DownloadStarted -= downloadedFile_DownloadStarted;
            downloadingPack.DownloadFile.DownloadEnded -= downloadedFile_DownloadEnded;

            DownloadResult options = new DownloadResult();
            // Each flag needs both files; for example a pack already on disk with a freshly
            // fetched index gives IsAlreadyDownloaded false.
            options.Success = result.Success && indexResult.Success;
            options.IsAlreadyDownloaded = result.IsAlreadyDownloaded && indexResult.IsAlreadyDownloaded;

            return options;
        }

        private void downloadedFile_DownloadEnded(object sender, EventArgs e)
        {
            DownloadedFile downloadedFile = (DownloadedFile)sender;
            // QA is told the download completed when DownloadedSize reached TotalSize.
            GameApplication.Instance.Scene.GetGlobalComponent<QAAutomationComponent>().DownloadEnded(downloadedFile.RelPath, (downloadedFile.DownloadedSize >= downloadedFile.TotalSize));
        }
        private void downloadedFile_DownloadStarted(object sender, System.EventArgs e)
        {
            DownloadedFile downloadedFile = (DownloadedFile)sender;
            // TotalSize is narrowed to int for the QA call, and every pack is reported as
            // Mandatory.
            GameApplication.Instance.Scene.GetGlobalComponent<QAAutomationComponent>().DownloadStarted(downloadedFile.RelPath, (int)downloadedFile.TotalSize, EnumExtensions.ToInt(QAAutomationComponent.DLCType.Mandatory));
        }

        /// <summary>
        /// Starts every pack of the group before awaiting any, so the downloads run concurrently,
        /// then awaits them in list order and ANDs the results. A group whose value is not a string
        /// array yields Success and IsAlreadyDownloaded both true. The failure flag is cleared
        /// first and set at the end for Update to report.
        /// </summary>
        public async Task<DownloadResult> DownloadGroupAsync(string group)
        {
            this.DownloadGroupFailed = false;
            DownloadResult resultAll = new DownloadResult { Success = true, IsAlreadyDownloaded = true };
            string[] packsAssets = groups[group] as string[];
            if (packsAssets != null)
            {
                List<Task<DownloadResult>> tasks = new List<Task<DownloadResult>>();
                foreach (string pack in packsAssets)
                {
                    bool isDownloadedInLocalDlcDir = PackConfiguration.GetMountLocation(pack) != PackConfiguration.MountLocation.CACHE_DLC_DIR;
                    tasks.Add(DownloadPackAsync(pack, isDownloadedInLocalDlcDir));
                }

                for (int i = 0; i < tasks.Count; i++)
                {
                    Task<DownloadResult> task = tasks[i];
                    DownloadResult result = await task;

                    resultAll.Success = resultAll.Success && result.Success;
                    resultAll.IsAlreadyDownloaded = resultAll.IsAlreadyDownloaded && result.IsAlreadyDownloaded;
                }
            }
            this.DownloadGroupFailed = !resultAll.Success;
            return resultAll;
        }

        /// <summary>
        /// Cancels both files of every pack still in downloadingTasks, holding the lock so the list
        /// cannot change meanwhile.
        /// </summary>
        public void CancelAllDownloads()
        {
            lock (downloadingTasksMutex)
            {
                foreach (var downloadingTask in downloadingTasks)
                {
                    downloadingTask.Cancel();
                }
            }
        }

        /// <summary>
        /// One in-flight pack: its name, its two download tasks and their DownloadedFile progress
        /// objects. Its handlers keep the static to-download total in step with the files that
        /// start and end.
        /// </summary>
        private class DownloadingPack
        {
            public DownloadingPack(string name, Task<DownloadResult> downloadTask, Task<DownloadResult> downloadIndexTask, DownloadedFile downloadFile, DownloadedFile downloadFileIndex)
            {
                this.Name = name;
                this.DownloadTask = downloadTask;
                this.DownloadIndexTask = downloadIndexTask;
                this.DownloadFile = downloadFile;
                this.DownloadFileIndex = downloadFileIndex;

                this.DownloadFile.DownloadStarted += downloadFile_DownloadStarted;
                this.DownloadFileIndex.DownloadStarted += downloadFile_DownloadStarted;

                this.DownloadFileIndex.DownloadEnded += DownloadFile_DownloadEnded;
                this.DownloadFile.DownloadEnded += DownloadFile_DownloadEnded;
            }

            /// <summary>
            /// Removes a file's size from the pending total when a download ends short, so the
            /// progress total drops files that did not complete. The condition reads the pack
            /// file's sizes whichever file raised the event, while the amount taken off is the
            /// sender's TotalSize.
            /// </summary>
            private void DownloadFile_DownloadEnded(object sender, EventArgs e)
            {
                if (this.DownloadFile.DownloadedSize != this.DownloadFile.TotalSize)
                {
                    lock (totalToDownloadPacksSizeMutex)
                    {
                        DownloadedFile file = sender as DownloadedFile;
                        totalToDownloadPacksSize -= file.TotalSize;
                    }
                }
            }

            /// <summary>
            /// Every start adds the sender's TotalSize, so the total counts both the pack and its
            /// index file.
            /// </summary>
            private void downloadFile_DownloadStarted(object sender, EventArgs e)
            {
                lock (totalToDownloadPacksSizeMutex)
                {
                    DownloadedFile file = sender as DownloadedFile;
                    totalToDownloadPacksSize += file.TotalSize;
                }
            }

            public void Cancel()
            {
                DownloadFile.Cancel();
                DownloadFileIndex.Cancel();
            }

            public string Name { get; set; }
            public Task<DownloadResult> DownloadTask { get; private set; }
            public Task<DownloadResult> DownloadIndexTask { get; private set; }
            public DownloadedFile DownloadFile { get; private set; }
            public DownloadedFile DownloadFileIndex { get; private set; }
        }
    }
}
