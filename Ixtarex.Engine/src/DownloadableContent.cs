/*
 * Keeps a device's downloadable assets in step with a server file list, and downloads missing or
 * outdated files when the native file system asks for them. Three hash maps (bundled originals,
 * the local DLC directory and the temporary DLC directory) are loaded once from JSON lists by
 * Init. UpdateServerFilesListAsync merges the server list into those maps and then resolves the
 * asset server address. Download and DownloadAsync compare hashes, fetch files with retries and
 * record the new hash. Each map has its own lock, and every change is written back to its JSON
 * file in the cache.
 */
using System;
using System.Collections.Generic;
using MonoTouch;
using Ixtarex.Logs;
using Ixtarex.Util;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Threading.Tasks;
using JsonFx.Json;
using System.Linq;
namespace Ixtarex.Engine
{
	public class DownloadableContent
	{

		#region Fields
		/// <summary>
		/// Name of the cache file that holds the newline-separated list of recorded paths; written
		/// only when the listFileOpen flag is set.
		/// </summary>
		private const string m_fileOpenListName = "filesOpen.txt";
		/// <summary>
		/// Number of download attempts per file: the retry loops run with i from 0 to 4 and give up
		/// after the fifth failure.
		/// </summary>
		private const int m_maxRetries = 5;

		/// <summary>
		/// Guards Init so that concurrent first calls load the JSON lists only once.
		/// </summary>
		private object initMutex = new object();
		/// <summary>
		/// Serialises AddFileOpened, which rewrites the whole opened-files list on each call.
		/// </summary>
		private object cacheStreamMutex = new object();
		private bool m_isInitialized;
		/// <summary>
		/// Set while Init runs; the download and query methods read it without taking initMutex and
		/// back off while it is true.
		/// </summary>
		private bool m_isInitializing;

		/// <summary>
		/// Hashes from the file list bundled in the data directory. They are the fallback values
		/// restored when a downloaded copy is deleted.
		/// </summary>
		private Dictionary<string, object> m_originalPackHashes = new Dictionary<string, object> ();
		/// <summary>
		/// Path-to-hash map for files in the local DLC directory, persisted to the cache. An
		/// empty-string value marks a download in progress.
		/// </summary>
		private Dictionary<string, object> m_localHashes = new Dictionary<string, object> ();
		/// <summary>
		/// Path-to-hash map for files in the temporary DLC directory, used for packs mounted from
		/// the cache.
		/// </summary>
		private Dictionary<string, object> m_tempHashes = new Dictionary<string, object> ();

		/// <summary>
		/// The "files" section of the latest server list. Only entries with a non-empty hash count
		/// as known assets.
		/// </summary>
		private Dictionary<string, object> m_serverHashes = new Dictionary<string, object> ();
		public object localAssetsMutex = new object();
		public object tempAssetsMutex = new object();
		private object serverAssetsMutex = new object();

		private bool m_downloadableContentEnabled;
		/// <summary>
		/// Current or last server-address refresh. Downloads wait on it while it runs, and callers
		/// read and replace it only under RefreshServerAddressTaskMutex.
		/// </summary>
		private Task RefreshServerAddressTask;
		private object RefreshServerAddressTaskMutex = new object();

		/// <summary>
		/// Distinct relative paths seen by Download or DownloadAsync; recorded only when
		/// m_listFileOpen is true and the file exists under the data path.
		/// </summary>
		HashSet<string> m_filesOpen;
		bool m_listFileOpen;
		#endregion

		#region Private Members

		/// <summary>
		/// Version segment of remote URLs. It stays null until UpdateServerFilesListAsync has run,
		/// and the download methods refuse to fetch while it is null.
		/// </summary>
		private string m_tag;
		private string m_dataCenter;

		/// <summary>
		/// Base URL set by RefreshServerAddressAsync; GetRemotePath prefixes every asset URL with
		/// it.
		/// </summary>
		private string m_serverAddress = "";

		#endregion


		/// <summary>
		/// Registers this object as the static instance and as the native file system's download
		/// callback. It also adds a certificate callback that accepts a server only when there are
		/// no SSL policy errors. Constructing a second object replaces the instance.
		/// </summary>
		public DownloadableContent (bool listFileOpen = false)
		{
			m_listFileOpen = listFileOpen;
			m_filesOpen = new HashSet<string> ();

			s_instance = this;
			FileSystemDLC.SetDownloadFunction (DownloadDelegate); 

			ServicePointManager.ServerCertificateValidationCallback += delegate
			(
				object sender,
				System.Security.Cryptography.X509Certificates.X509Certificate certificate,
				System.Security.Cryptography.X509Certificates.X509Chain chain,
				SslPolicyErrors sslPolicyErrors
			) {
				return sslPolicyErrors == SslPolicyErrors.None;
			};
		}
		/// <summary>
		/// Loads the three hash maps once. Cached lists are read first. The bundled list in the
		/// data directory becomes the local list when no cached one exists, and it also acts as the
		/// recovery copy when the cached list cannot be parsed. DLC is turned on only when a
		/// bundled list exists; otherwise the maps stay empty and every download call returns
		/// success without fetching.
		/// </summary>
		private void Init() {
			lock (initMutex) {
				if (!m_isInitialized && !m_isInitializing) {
					m_isInitializing = true;
					string localListJson = "";
					string tempListJson = "";
					string originalPacksListJson = "";
					string localFileListName = PathResolver.LocalFileListJsonName();
					string tempFileListName = PathResolver.TempFileListJsonName();

					if (CacheStream.Exists (localFileListName)) {
						localListJson = CacheStream.ReadAllText (localFileListName);
					}
					if (CacheStream.Exists (tempFileListName)) {
						tempListJson = CacheStream.ReadAllText (tempFileListName);
					}

					// The bundled list is the baseline: for example, a fresh install has no cached
					// list, so the local hashes start out equal to the bundled ones.
					if (DataStream.Exists (localFileListName)) {
						originalPacksListJson = DataStream.ReadAllText (localFileListName);
						if (localListJson == "") {
							localListJson = originalPacksListJson;
						}
					}

					if (originalPacksListJson != "") {
						m_downloadableContentEnabled = true;
						m_originalPackHashes = JsonReader.Deserialize(originalPacksListJson) as Dictionary<string, object>;
						
						// Try deserializing the local list in case of corruption. In case of error use the original asset list
						try {
							m_localHashes = JsonReader.Deserialize(localListJson) as Dictionary<string, object>;
						} catch (Exception) {
							m_localHashes = JsonReader.Deserialize(originalPacksListJson) as Dictionary<string, object>;
						}
						// An unreadable or missing temporary list is dropped rather than
						// recovered, because the temporary directory has no bundled baseline.
						try {
							m_tempHashes = JsonReader.Deserialize(tempListJson) as Dictionary<string, object>;
						} catch (Exception) {
							m_tempHashes = null;
						}
						if (m_tempHashes == null) {
							m_tempHashes = new Dictionary<string, object>();
						}
					}
                    // Both flags are set under initMutex, so a second caller sees m_isInitialized
                    // and skips the whole load.
                    m_isInitialized = true;
					m_isInitializing = false;
				}
			}
		}
        /// <summary>
        /// Joins the parts as a plain string with PathResolver's separator and does not check the
        /// characters.
        /// </summary>
        private static string PathCombine_NoThrow(string parentDirPath, string childPath) 
        {
			return parentDirPath + PathResolver.PathSeparator() + childPath;
		}

        // Path is relative to your dlc path
        public static string GetAbsoluteDlcPath(string relativeToDlcPath, bool isLocalDlcDir = true)
        {
            // For example, "maps/a.pak" with the local flag becomes the DLC directory path, then
            // the separator, then "maps/a.pak".
            string relativeDir;
            if (isLocalDlcDir)
            {
                relativeDir = PathResolver.GetDlcDirPath();
            }
            else
            {
                relativeDir = PathResolver.GetTempDlcDirPath();
            }
            return PathCombine_NoThrow(relativeDir, relativeToDlcPath);
		}
        // Path is relative to your dlc path. Path computed with PathConfiguration.MountLocation.DLC_DIR,
        // so you must add the temp directory name (or cache dir name) to it for MountLocation.CACHE_DIR
        public static string GetRelativeDlcPath(string relativeToDlcDirName, bool isLocalDlcDir = true)
        {
            string relativeDirName;
            if (isLocalDlcDir)
            {
                relativeDirName = PathResolver.DlcDirName();
            }
            else
            {
                relativeDirName = PathResolver.TempDlcDirName();
            }
            return PathCombine_NoThrow(relativeDirName, relativeToDlcDirName);
		}
        /// <summary>
        /// Builds the URL as address/tag/path; for example, address S, tag T and path "maps/a.pak"
        /// give "S/T/maps/a.pak".
        /// </summary>
        private string GetRemotePath(string relativeAssetPath)
        {
			return m_serverAddress + "/" + m_tag + "/" + relativeAssetPath;
		}

        // Avoids removing system files such as hashes or native libraries
        private void RemoveAllDownloadedFiles()
        {
			// Every file under the DLC directory is deleted. Each hash entry is reset to its
			// bundled value when one exists, or removed otherwise, so later checks treat the file
			// as missing.
			lock (localAssetsMutex) {

				string root = PathResolver.GetDlcDirPath();
              
                bool shouldWriteHash = false;
                foreach (String file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    File.Delete(file);
				
                    // Stripping the root leaves a leading separator (for example "/maps/a.pak"),
                    // which NormalizePath trims so that the key matches the map keys.
                    string fileRelativePath = NormalizePath(file.Replace(root, ""));
                    if (m_localHashes.ContainsKey(fileRelativePath))
                    {
                        if (m_originalPackHashes.ContainsKey(fileRelativePath))
                        {
                            m_localHashes[fileRelativePath] = m_originalPackHashes[fileRelativePath];
                        }
                        else {
                            m_localHashes.Remove(fileRelativePath);
                        }
                        shouldWriteHash = true;
                    }
                }
                if (shouldWriteHash) {
					WriteLocalHashes_Unsafe ();
				}
			}
		}
        
        private void RemoveAllTemporaryDownloadedFiles()
        {
			// Same clean-up for the temporary directory, but matching entries are simply removed
			// because there is no bundled fallback for temporary files.
			lock (tempAssetsMutex) {
				string root = PathResolver.GetTempDlcDirPath();
				bool shouldWriteHash = false;

				if (Directory.Exists(root)) {
					foreach (String file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
					{
						File.Delete (file);


						string fileRelativePath = NormalizePath (file.Replace (root, ""));
						if (m_tempHashes.ContainsKey (fileRelativePath)) {
							m_tempHashes.Remove (fileRelativePath);
							shouldWriteHash = true;
						}
					}
					if (shouldWriteHash) {
						WriteTempHashes_Unsafe ();
					}
				}
			}
		}

        
        // Call this function at startup so we don't keep unused data pack that take up 
        // a lot of space on the filesystem
        public void RemoveAllUnusedDlcFiles()
        {
			// Deletes pack files, and their index files, that are not mounted from the cache, and
			// resets their hashes to the bundled values. Packs mounted from CACHE_DLC_DIR are kept
			// along with their indexes. A final pass prunes hash entries that are neither bundled
			// nor kept. Hashes are written once at the end, and only if something changed.
			lock (localAssetsMutex) {
				
                bool shouldWriteHash = false;
                bool shouldDelete = false;
				string root = PathResolver.GetDlcDirPath();
                // contains paths relative to dlc dir that must be kept because they are
                // mounted from the cache
                List<string> paksToKeepRelativeToDlcDir = new List<string>();

				// Remove obsolete data packs 
				foreach (String file in Directory.EnumerateFiles(root,"*"+PathResolver.DataPackDotedExtension(), SearchOption.AllDirectories))
				{
					string relativePath = NormalizePath(file.Replace(root, ""));
					// The index name is derived by swapping the extension text, so a pack and its
					// index always share a base path.
					string indexFile = relativePath.Replace(PathResolver.DataPackDotedExtension(), PathResolver.DataPackIndexDotedExtension());
					if (PackConfiguration.GetMountLocation(relativePath) == PackConfiguration.MountLocation.CACHE_DLC_DIR) {
						paksToKeepRelativeToDlcDir.Add(relativePath);
						paksToKeepRelativeToDlcDir.Add(indexFile);
						continue;
					}
					File.Delete(file);
                    shouldDelete = true;
					if (m_localHashes.ContainsKey(relativePath))
					{
						if (m_originalPackHashes.ContainsKey(relativePath))
						{
							m_localHashes[relativePath] = m_originalPackHashes[relativePath];
						}
						else
						{
							m_localHashes.Remove(relativePath);
						}
						shouldWriteHash = true;
					}

                    // Same swap on the absolute path, used to delete the index that belongs to the
                    // pack just removed.
                    string indexPath = file.Replace(PathResolver.DataPackDotedExtension(), PathResolver.DataPackIndexDotedExtension());

                    if (File.Exists(indexPath)) {
                        File.Delete(indexPath);
                        shouldDelete = true;
                        if (m_localHashes.ContainsKey(indexFile))
                        {
                            if (m_originalPackHashes.ContainsKey(indexFile))
                            {
                                m_localHashes[indexFile] = m_originalPackHashes[indexFile];
                            }
                            else
                            {
                                m_localHashes.Remove(indexFile);
                            }
                            shouldWriteHash = true;
                        }
                    }
                }
                // Also remove the index
                foreach (String file in Directory.EnumerateFiles(root,"*"+PathResolver.DataPackIndexDotedExtension(), SearchOption.AllDirectories))
                {
                    // Second pass catches index files whose pack is already gone. Keeping or
                    // deleting depends on the mount location of the matching pack path.
                    string relativePath = NormalizePath(file.Replace(root, ""));
                    string dlcFile = relativePath.Replace(PathResolver.DataPackIndexDotedExtension(), PathResolver.DataPackDotedExtension());
                    if (PackConfiguration.GetMountLocation(dlcFile) == PackConfiguration.MountLocation.CACHE_DLC_DIR)
                    {
                        continue;
                    }
                    File.Delete(file);
                    shouldDelete = true;
                    if (m_localHashes.ContainsKey(relativePath))
                    {
                        if (m_originalPackHashes.ContainsKey(relativePath))
                        {
                            m_localHashes[relativePath] = m_originalPackHashes[relativePath];
                        }
                        else
                        {
                            m_localHashes.Remove(relativePath);
                        }
                        shouldWriteHash = true;
                    }
                }
                // A copy of the keys is iterated because entries are removed inside the loop.
                foreach (var path in m_localHashes.Keys.ToList())
                {
                    // Remove data packs locations that don't correspond to the
                    // original ones or are kept because they are mounted from the cache
                    if (!m_originalPackHashes.ContainsKey(path) && !paksToKeepRelativeToDlcDir.Contains(path))
                    {
                        m_localHashes.Remove(path);
                        shouldWriteHash = true;
                    }
                }

                if (shouldWriteHash)
                {
					WriteLocalHashes_Unsafe ();
				}
			}
		}

        /// <summary>
        /// Stores the raw server list in the cache, then reconciles the hash maps against it.
        /// Bundled files whose hash matches the server, or that the server does not list, are
        /// treated as valid local copies. Entries the server no longer lists are dropped. The
        /// method then stores the tag and data center and waits only for the address refresh. If
        /// the list has "enable" false, all downloaded files are wiped and no refresh starts.
        /// </summary>
        public async Task UpdateServerFilesListAsync(string fileTxt, string tag,string dataCenter)  {

            // Init must run first, so that the original and local maps are loaded before they are
            // merged.
            Init();
            Dictionary<string, object> para = new Dictionary<string, object> ();
			List<string> packsName = new List<string> ();
			lock (serverAssetsMutex) {
				using (CacheStream fs = CacheStream.Open (PathResolver.CachedServerFileListJsonName ())) {
					fs.Write (fileTxt);
				}
				Dictionary<string, object> serverFileList = new Dictionary<string, object> ();
				serverFileList = JsonReader.Deserialize(fileTxt) as Dictionary<string, object>;
				m_downloadableContentEnabled = (bool)serverFileList["enable"];
				if(!m_downloadableContentEnabled) {
					RemoveAllDownloadedFiles ();
					RemoveAllTemporaryDownloadedFiles ();
					return;
				}
				GameApplication.Instance.PackManager.UpdateGroups(serverFileList["packs"] as Dictionary<string, object>);

				m_serverHashes = serverFileList["files"] as Dictionary<string, object>;
				packsName = new List<string> (m_serverHashes.Keys);
				// For example, a bundled "a.pak" with hash h1: if the server also says h1, it goes
				// into para; if the server says h2, it is left out so that it gets downloaded; if
				// the server does not list it, it is added to both para and packsName so that it
				// survives the pruning below.
				foreach(string path in m_originalPackHashes.Keys) {
					string hash = m_originalPackHashes[path] as string;
					object serverHash;
					if(m_serverHashes.TryGetValue(path, out serverHash)) {
						if(hash == (m_serverHashes[path] as string)) {
							para.Add (path, hash);
						}
					} else {
						para.Add (path, hash);
						packsName.Add (path);
					}
				}
			}

			// The entries in para overwrite local hashes, so the bundled copy counts as current.
			// Any local key missing from packsName is then removed.
			lock (localAssetsMutex) {
				bool shouldWriteHash = false;
				foreach (string path in para.Keys) {
					string localHash = para [path] as string;
					if (m_localHashes.ContainsKey (path)) {
						string serverLocalHash = m_localHashes [path] as string;
						if (serverLocalHash != localHash) {
							m_localHashes [path] = localHash;
							shouldWriteHash = true;
						}
					} else {
						m_localHashes.Add (path, localHash);
						shouldWriteHash = true;
					}
				}
				foreach (string path in new List<string>(m_localHashes.Keys)) {
					if (!packsName.Contains (path)) {
						m_localHashes.Remove (path);
						shouldWriteHash = true;
					}
				}

				if (shouldWriteHash) {
					WriteLocalHashes_Unsafe ();
				}
			}

			// Temporary entries now covered by a bundled copy are dropped, as are those the server
			// no longer lists.
			lock (tempAssetsMutex) {
				if (m_tempHashes.Count > 0) {
					bool shouldWriteHash = false;

					foreach (string path in para.Keys) {
						if (m_tempHashes.ContainsKey (path)) {
							m_tempHashes.Remove (path);
							shouldWriteHash = true;
						}
					}

					foreach (string path in new List<string>(m_tempHashes.Keys)) {
						if (!packsName.Contains (path)) {
							m_tempHashes.Remove (path);
							shouldWriteHash = true;
						}
					}
					if (shouldWriteHash) {
						WriteTempHashes_Unsafe ();
					}
				}
			}

			m_tag = tag;
			m_dataCenter = dataCenter;
			// The new task is published under the mutex, so DownloadFile calls that start now wait
			// for the new address.
			lock (RefreshServerAddressTaskMutex) {
				RefreshServerAddressTask = RefreshServerAddressAsync ();
			}
			// Wait the server refresh (don't wait the downloads of files !
			await RefreshServerAddressTask;
		}

        /// <summary>
        /// Runs the blocking DownloadFile on a task. The given DownloadedFile, or a new one, is the
        /// task state, and it is initialised with the URL and paths before the task starts. The
        /// result is taken from the success flag captured by the closure.
        /// </summary>
        public async Task<bool> DownloadFileAsync(string remoteFilename, string localFilename, string relativePath, DownloadedFile downloadedFile = null)
        {
			var success = false;
			var task = new Task ((downloaded_file) => {
				success = DownloadFile ((DownloadedFile)downloaded_file);
			}, downloadedFile ?? new DownloadedFile());
			((DownloadedFile)task.AsyncState).Init(remoteFilename,localFilename,relativePath);
            task.Start ();
            await task;

			return success;
		}
		/// <summary>
		/// Returns false on any exception instead of throwing. A WebException also triggers a
		/// blocking address refresh, so that the caller's next retry builds its URL from the new
		/// address.
		/// </summary>
		public static bool DownloadFile(DownloadedFile downloadedFile) {

			bool success = true;

            //Check if the refresh task is running and wait the end of the task.
            //If the task fails it updates the tasks of the web client.            

			Task task = null;
			// Waits outside the lock for any refresh still running, so this attempt does not start
			// against an address that is being replaced.
			lock (GameApplication.Instance.DownloadableContent.RefreshServerAddressTaskMutex) {
				if (GameApplication.Instance.DownloadableContent.RefreshServerAddressTask != null && !GameApplication.Instance.DownloadableContent.RefreshServerAddressTask.IsCompleted) {
					task = GameApplication.Instance.DownloadableContent.RefreshServerAddressTask;
				}
			}
			if (task != null) {
				task.Wait ();
			}
            
			try {
				MoreWebClient wc = new MoreWebClient ();
				wc.DownloadFile(downloadedFile);

			} catch (System.Net.WebException) {
				GameApplication.Instance.DownloadableContent.RefreshServerAddress();
				success = false;
			} catch (Exception) {
				success = false;
			}
			return success;
		}

		/// <summary>
		/// Rewrites the whole list each time; the HashSet keeps a path from being written twice.
		/// </summary>
		private void AddFileOpened(string path)
        {
             lock (cacheStreamMutex)
            {
                m_filesOpen.Add(path);
                string fileOpenString = string.Join("\n", m_filesOpen);
                using (var cache = CacheStream.Open(m_fileOpenListName))
                {
                    cache.Write(fileOpenString);
                }
            }    
        }

        /// <summary>
        /// Succeeds only when the server lists the path with a non-empty hash, so an empty hash
        /// counts as unknown.
        /// </summary>
        private bool TryGetServerAssetHash(string path, out string hash) { 
            hash = "";
			lock (serverAssetsMutex) {
				// Try getting the server asset path
				object output;
				if (m_serverHashes.TryGetValue (path, out output)) {
					hash = output as String;
				}
			}
			return !string.IsNullOrEmpty (hash);
		}

        /// <summary>
        /// A static field holds the delegate passed to native code, so that it stays referenced for
        /// as long as the native side may call it.
        /// </summary>
        private static FileSystemDLC.DownloadFunction DownloadDelegate = new FileSystemDLC.DownloadFunction(Download_static);

        /// <summary>
        /// Static entry point for native callbacks; it forwards to the instance held by
        /// GameApplication.
        /// </summary>
        [MonoPInvokeCallback(typeof(FileSystemDLC.DownloadFunction))]
        private static Boolean Download_static(string path)
        {
            return GameApplication.Instance.DownloadableContent.Download(path);
        }
        
        /// <summary>
        /// Synchronous download used by the native file system. Returns true when DLC is disabled,
        /// when the file is already current, or when the download succeeds. Returns false while
        /// Init runs, before a tag is set, when the server does not list the path, or after all
        /// retries fail or a cancellation.
        /// </summary>
        public bool Download(string path){
            
            Init();
            // Record opened paths
            try
            {
                if ( m_listFileOpen && File.Exists(Path.Combine(GameApplication.Instance.DataPath, path)) )
                {
                    AddFileOpened(path);
                }
            }
            catch (Exception)
            {
                
            }

			if(!m_downloadableContentEnabled){
               
				return true;
			}

			//Download 

			//check if the file is in the dlc list
			// check if file is already on device

            if (!m_isInitializing && m_tag != null) {
				// Normalize the path
				path = NormalizePath (path);

				// Try getting the server asset path
				string serverAssetHash = "";
				if (TryGetServerAssetHash (path, out serverAssetHash)) {
                    // Pack and index files mounted from CACHE_DLC_DIR go to the temporary
                    // directory; every other file goes to the local DLC directory.
                    bool isDownloadedInLocalDlcPath = true;
                    if ( 
                        path.EndsWith(PathResolver.DataPackDotedExtension()) ||
                        path.EndsWith(PathResolver.DataPackIndexDotedExtension())
                        )
                    {
                        // An index is judged by the mount location of its pack, so a pack and its
                        // index always land in the same directory.
                        string pathWithoutIndex = path.Replace(PathResolver.DataPackIndexDotedExtension(), PathResolver.DataPackDotedExtension());
                        isDownloadedInLocalDlcPath = (PackConfiguration.GetMountLocation(pathWithoutIndex) != PackConfiguration.MountLocation.CACHE_DLC_DIR);
                    }
					//check if we need to downlaod
					bool needToDownload = this.needToDownload (path, serverAssetHash, isDownloadedInLocalDlcPath);
					if (needToDownload) {
						// WE NEED TO DOWNLOAD !

						// Set the asset as empty path in the local hasmap to tell that we are downloading it
						UpdateLocalAssetsDictionary (path, "", isDownloadedInLocalDlcPath);
						// The empty hash is written first, so a crash during the download leaves
						// an entry that never matches a server hash. The file is then fetched
						// again on the next request.
						string absoluteDlcPath = GetAbsoluteDlcPath(path, isDownloadedInLocalDlcPath);
						Directory.CreateDirectory(Path.GetDirectoryName(absoluteDlcPath));

						// Download with retries
						for (int i = 0; i != m_maxRetries; ++i) {
							DownloadedFile downloadedFile = new DownloadedFile();
							downloadedFile.Init(GetRemotePath(path), absoluteDlcPath, path);
							if (DownloadFile (downloadedFile)) {
								break;
							} else if (i == m_maxRetries - 1 || downloadedFile.CancellationToken.IsCancellationRequested) {
								// Error, too much retries, or download canceled
								return false;
							}

						}

                        // The real hash is recorded only after a successful download.
                        UpdateLocalAssetsDictionary (path, serverAssetHash, isDownloadedInLocalDlcPath);
					}
					return true;
				}
			}
			// Else error, asset is not known from the file list
			return false;
		}

        /// <summary>
        /// Returns false when any copy already matches the server hash: first the bundled asset,
        /// then the local DLC copy, then (for cache-mounted packs only) the temporary copy. An
        /// in-progress empty hash never matches, because a server hash is never empty here.
        /// </summary>
        private bool needToDownload(string path, string serverAssetHash, bool isDownloadedInLocalDlcDir = true)
        {
			// Check if file is already in assets (from datapack)
			object originalAssetHash;
			if (TalrolinStream.Exists (path) && m_originalPackHashes.TryGetValue (path, out originalAssetHash)) {
				string originalHash = originalAssetHash as string;
				if (originalHash == serverAssetHash) {
					return false;
				}
			}
         
			// Check the hash
			object localAssetHash;
			if (CacheStream.Exists (GetRelativeDlcPath (path))) {
				lock(localAssetsMutex) {
					if (m_localHashes.TryGetValue (path, out localAssetHash)) {
						string localHash = localAssetHash as string;
						if (localHash == serverAssetHash) {
							return false;
						}
					}
				}
			}
            
            // Check the hash
            if (!isDownloadedInLocalDlcDir && CacheStream.Exists(GetRelativeDlcPath(path, false)))
            {
                lock(tempAssetsMutex) {
                    object assetHash;
                    if (m_tempHashes.TryGetValue (path, out assetHash)) {
                        string hash = assetHash as string;
                        if (hash == serverAssetHash) {
							return false;
						}
					}
				}
			}
			return true;
		}

        /// <summary>
        /// Async version of Download for a caller-owned DownloadedFile, whose cancellation token
        /// can stop the retries. IsAlreadyDownloaded is true when no fetch was needed, including
        /// when DLC is disabled.
        /// </summary>
        public async Task<DownloadResult> DownloadAsync(string path, DownloadedFile downloadedFile, bool isDownloadedInLocalDlcDir = true)
        {
            //Init the cache the only time we ask for a path
            Init();

            // Record opened paths
            try
            {
                if (m_listFileOpen && File.Exists(Path.Combine(GameApplication.Instance.DataPath, path)))
                {
                    AddFileOpened(path);
                }
            }
            catch (Exception)
            {
                
            }

            if (!m_downloadableContentEnabled) // If no DLC List has been set, we launch as usual
            {
                return new DownloadResult() {Success = true, IsAlreadyDownloaded = true};
            }

            if (m_isInitializing || m_tag == null) {
                return new DownloadResult () {Success = false, IsAlreadyDownloaded = false};
			}

			// Normalize the path
			path = NormalizePath (path);

			// Try getting the server asset path
			string serverAssetHash = "";
			if (TryGetServerAssetHash (path, out serverAssetHash)) { 
				//check if we need to downlaod
				bool needToDownload = this.needToDownload (path, serverAssetHash, isDownloadedInLocalDlcDir);
				if (needToDownload) {
					// WE NEED TO DOWNLOAD !

					// Set the asset as empty path in the local hasmap to tell that we are downloading it
                    UpdateLocalAssetsDictionary (path, "", isDownloadedInLocalDlcDir);
					string absoluteDlcPath = GetAbsoluteDlcPath(path, isDownloadedInLocalDlcDir) ;
					Directory.CreateDirectory(Path.GetDirectoryName(absoluteDlcPath));

					// Download with retries
					for (int i = 0; i != m_maxRetries; ++i) {
					 
						// The same DownloadedFile is passed on each attempt, and DownloadFileAsync
						// initialises it again with a freshly built URL.
						bool success = await DownloadFileAsync (GetRemotePath(path), absoluteDlcPath, path, downloadedFile);
						if (success)
						{
							break;
						} else if (i == m_maxRetries - 1 || downloadedFile.CancellationToken.IsCancellationRequested) {
							// Error, too much retries, or download canceled
                            return new DownloadResult() {Success = false, IsAlreadyDownloaded = false};
						}

					}

                    UpdateLocalAssetsDictionary (path, serverAssetHash, isDownloadedInLocalDlcDir);
                    return new DownloadResult() {Success = true, IsAlreadyDownloaded = false};
                }

				return new DownloadResult() {Success = true, IsAlreadyDownloaded = true};
			}
			// Else error, asset is not known from the file list
			return new DownloadResult() {Success = false, IsAlreadyDownloaded = false};
		}
		
		/// <summary>
		/// Must be called with localAssetsMutex held; it serialises the whole map into the cache
		/// list that Init reads.
		/// </summary>
		private void WriteLocalHashes_Unsafe() {
			string jsonString = JsonWriter.Serialize (m_localHashes);
			using (CacheStream fs = CacheStream.Open (PathResolver.LocalFileListJsonName())) {
                fs.Write(jsonString);
            }
		}
        /// <summary>
        /// Must be called with tempAssetsMutex held, mirroring WriteLocalHashes_Unsafe.
        /// </summary>
        private void WriteTempHashes_Unsafe()
        {
			string jsonString = JsonWriter.Serialize (m_tempHashes);
			using (CacheStream fs = CacheStream.Open (PathResolver.TempFileListJsonName())) {
				fs.Write (jsonString);
			}
		}

        /// <summary>
        /// Sets or adds the hash in the map for the chosen directory, then writes that map's JSON
        /// at once. An empty hash marks an in-progress download, so the file on disk always
        /// reflects the latest state.
        /// </summary>
        private void UpdateLocalAssetsDictionary (string path, string serverAssetHash, bool isDownloadedInLocalDlcDir = true) {
			string hash = serverAssetHash;
            if (isDownloadedInLocalDlcDir)
            {
                lock (localAssetsMutex)
                {
                    if (m_localHashes.ContainsKey(path))
                    {
                        m_localHashes[path] = hash;
                    }
                    else {
						m_localHashes.Add(path, hash);
					}
					WriteLocalHashes_Unsafe ();
				}
            }
            else
            {
                lock(tempAssetsMutex) {
                    if (m_tempHashes.ContainsKey(path))
                    {
                        m_tempHashes[path] = hash;
                    }
                    else {
						m_tempHashes.Add(path, hash);
					}
					WriteTempHashes_Unsafe ();
				}
			}
		}

		/// <summary>
		/// Blocking refresh: it reuses a refresh that is still running, or starts a new one, and
		/// then waits for it.
		/// </summary>
		private void RefreshServerAddress() {
			Task task;
			lock (RefreshServerAddressTaskMutex) {
				if (RefreshServerAddressTask == null ||  RefreshServerAddressTask.IsCompleted) {
					RefreshServerAddressTask = RefreshServerAddressAsync ();
				}
				task = RefreshServerAddressTask;
			}
			task.Wait();
		}
		
		/// <summary>
		/// Resolves the asset server address in two requests: first a configuration lookup keyed by
		/// client id and m_dataCenter, then a locate call on the URL the first reply gives under
		/// its "pandora" key. A null reply or any exception leaves m_serverAddress unchanged.
		/// </summary>
		private async Task RefreshServerAddressAsync() {
			lock (RefreshServerAddressTaskMutex) {
				if (RefreshServerAddressTask != null && !RefreshServerAddressTask.IsCompleted) {
					return;
				}
			}
			bool error = false;
			try {
                var client_id = FileSystemDLC.GetClientId();

                MoreWebClient wc = new MoreWebClient();
				string server_jsonString = await wc.GetRequestAsync("https://config-service.example:20001/config/" + client_id + "/datacenters/" + m_dataCenter + "/urls");
                if (server_jsonString == null) {
                    error = true;
                    return;
                }
				Dictionary<string, object> server_url_obj = (Dictionary<string, object>)JsonReader.Deserialize(server_jsonString);

				string locate_jsonString = await wc.GetRequestAsync(server_url_obj["pandora"] + "/locate/asset");
                string serverAddress = locate_jsonString;
                if (serverAddress == null)
                {
                    error = true;
                }
                else
                {
                    // The address becomes https, the located host, "/assets/", then the client id;
                    // GetRemotePath appends the tag and asset path to it.
                    m_serverAddress = "https://" + serverAddress + "/assets/" + client_id;
                }
			} catch (Exception) {
				error = true;
			}
		}
        
        /// <summary>
        /// Lists the union of local and server keys that match the pattern applied to path; the
        /// pattern is turned into a regex by TalrolinStream. Keys marked as in progress are
        /// included. Returns null while Init runs or when DLC is disabled.
        /// </summary>
        public IEnumerable<string> EnumerateFiles(string path, string searchPattern) {
            if (!m_isInitializing && m_downloadableContentEnabled) {
				List<string> localAssetKeys;
				lock (localAssetsMutex) {
					localAssetKeys = m_localHashes.Keys.ToList ();
				}
				lock (serverAssetsMutex) {
					foreach (string key in m_serverHashes.Keys) {
						if (!localAssetKeys.Contains (key)) {
							localAssetKeys.Add (key);
						}
					}
				}

				Regex r = new Regex(TalrolinStream.ConvertPatternToRegex(NormalizePath("" + path + "/" + searchPattern)));
				List<string> matchingFilePaths = new List<string>();
				foreach (string key in localAssetKeys) {
					if (r.IsMatch (key)) {
						matchingFilePaths.Add (key);
					}
				}

				return matchingFilePaths;
			}
			return null;
		}

		/// <summary>
		/// True when either map holds the path with a non-empty hash. A path that is still
		/// downloading locally can still be reported through its server entry.
		/// </summary>
		public bool FileExist(string path) {
			if (!m_isInitializing && m_downloadableContentEnabled) {
				path = NormalizePath (path);
				lock (localAssetsMutex) {
					object output = null;
					if (m_localHashes.TryGetValue(path, out output) && output as string != "") {
						return true;
					}
				}
				lock (serverAssetsMutex) {
					object output = null;
					if (m_serverHashes.TryGetValue(path, out output) && output as string != "") {
						return true;
					}
				}
			}
			return false;
		}
		
		private string NormalizePath(string path) {
			// Converts backslashes and trims leading dots and slashes; for example
			// ".\\maps\\a.pak" becomes "maps/a.pak".
			return path.Replace('\\', '/').TrimStart(new char[]{'.','/','\\'});
		}

		/// <summary>
		/// Set by the constructor, so it holds the most recently constructed object.
		/// </summary>
		static DownloadableContent s_instance = null;
		public static DownloadableContent GetInstance() {
			return s_instance;
		}

        public bool IsDLCEnabled
        {
            get
            {
                return m_downloadableContentEnabled;
            }
        }
    }
}
