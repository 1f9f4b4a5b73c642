using System;
using System.IO;

namespace Ixtarex.Util
{
	public static class FileExtensions
	{
		/// <summary>
		/// The contents of the file, or null if it does not exist.
		/// </summary>
		public static byte[] ReadAllBytes(string path)
		{
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
				return null;
			return File.ReadAllBytes(path);
		}
	}

	public static class MorePath
	{
		/// <summary>
		/// path expressed relative to basePath, e.g. "/data/Scenes/A.scene" against "/data" gives
		/// "Scenes/A.scene". A path outside basePath gets leading "..".
		/// </summary>
		public static string GetRelative(string path, string basePath)
		{
			return Path.GetRelativePath(basePath, path);
		}
	}
}
