using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Read stream over a game asset. The native layer looks the file up in the data folder and in
    /// the zip archives pushed with PushZip, the most recently pushed first.
    /// </summary>
    public class AssetStream : TalrolinStream
    {
        /// <summary>
        /// Zip archives pushed and not yet popped, newest on top, so PopZip removes the matching
        /// search path.
        /// </summary>
        static readonly Stack<KeyValuePair<string, PathResolver.FileType>> pushedZips = new Stack<KeyValuePair<string, PathResolver.FileType>>();

        /// <summary>
        /// Held in static fields so the delegates handed to the menu engine are never collected.
        /// </summary>
        public static readonly MenuManager.PushZip PushZipDelegate = PushZipCallback;
        public static readonly MenuManager.PopZip PopZipDelegate = PopZipCallback;

        internal AssetStream(string relativePath, PathResolver.FileType fileType) : base(relativePath, fileType)
        { }

        /// <summary>
        /// Assets that need a build step on Windows are read from the built copy.
        /// </summary>
        static PathResolver.FileType GetFileType(bool needsBuildOnWin)
        {
            return needsBuildOnWin ? PathResolver.FileType.AssetBuiltWin : PathResolver.FileType.Asset;
        }

        /// <summary>
        /// Opens an asset for reading; throws FileNotFoundException when it cannot be opened.
        /// </summary>
        public static AssetStream Open(string relativePath, bool needsBuildOnWin = false)
        {
            var stream = new AssetStream(relativePath, GetFileType(needsBuildOnWin));
            if (!stream.IsOpen)
            {
                stream.Dispose();
                throw new FileNotFoundException("Asset not found: " + relativePath, relativePath);
            }
            return stream;
        }

        public static string ReadAllText(string relativePath, bool needsBuildOnWin = false)
        {
            using (var reader = new StreamReader(Open(relativePath, needsBuildOnWin), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public static string[] ReadAllLines(string relativePath, bool needsBuildOnWin = false)
        {
            var lines = new List<string>();
            using (var reader = new StreamReader(Open(relativePath, needsBuildOnWin), Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
            return lines.ToArray();
        }

        public static byte[] ReadAllBytes(string relativePath, bool needsBuildOnWin = false)
        {
            using (var stream = Open(relativePath, needsBuildOnWin))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Puts a zip archive in front of the asset search path until the matching PopZip.
        /// </summary>
        public static bool PushZip(string relativePath, bool needsBuildOnWin)
        {
            var type = GetFileType(needsBuildOnWin);
            TalrolinStream_private.PushZipSearchPathFront(relativePath, type);
            pushedZips.Push(new KeyValuePair<string, PathResolver.FileType>(relativePath, type));
            return true;
        }

        /// <summary>
        /// Removes the most recently pushed zip archive from the search path; does nothing when
        /// none is pushed.
        /// </summary>
        public static void PopZip()
        {
            if (pushedZips.Count == 0)
            {
                return;
            }
            var zip = pushedZips.Pop();
            TalrolinStream_private.RemoveZipSearchPath(zip.Key, zip.Value);
        }

        [MonoTouch.MonoPInvokeCallback(typeof(MenuManager.PushZip))]
        static bool PushZipCallback(string relativePath, bool needsBuildOnWin)
        {
            return PushZip(relativePath, needsBuildOnWin);
        }

        [MonoTouch.MonoPInvokeCallback(typeof(MenuManager.PopZip))]
        static void PopZipCallback()
        {
            PopZip();
        }
    }
}
