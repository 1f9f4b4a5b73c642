// Stands in for: the Java classes com.android.vending.expansion.zipfile.APKExpansionSupport and ZipResourceFile
// of the APK expansion zip library (replacements run by the Java VM stand-in). The expansion files of a package
// are main.<version>.<package>.obb and patch.<version>.<package>.obb in <external storage>/Android/obb/<package>;
// both are zip files, read with System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Android.Runtime;
using JavaClasses.Platform;

namespace JavaClasses.Expansion
{
	[JavaClass("com/android/vending/expansion/zipfile/APKExpansionSupport")]
	internal sealed class APKExpansionSupport : JavaObject
	{
		[JavaMethod("<init>", "()V")]
		public APKExpansionSupport()
		{
		}

		/// <summary>Paths of the expansion files that exist: main then patch; a version of 0 or less asks for no file.</summary>
		public static List<string> getAPKExpansionFiles(Context context, int mainVersion, int patchVersion)
		{
			List<string> found = new List<string>();
			string package = context.getPackageName();
			string folder = context.ObbDir;
			foreach ((string kind, int version) in new[] { ("main", mainVersion), ("patch", patchVersion) }) {
				string path = Path.Combine(folder, kind + "." + version + "." + package + ".obb");
				if (version > 0 && File.Exists(path))
					found.Add(path);
			}
			return found;
		}

		/// <summary>The expansion files as one zip resource file, the patch file's entries over the main file's; null when there is none.</summary>
		[JavaMethod("getAPKExpansionZipFile", "(Landroid/content/Context;II)Lcom/android/vending/expansion/zipfile/ZipResourceFile;")]
		public static ZipResourceFile getAPKExpansionZipFile(Context context, int mainVersion, int patchVersion)
		{
			List<string> files = getAPKExpansionFiles(context, mainVersion, patchVersion);
			if (files.Count == 0)
				return null;
			ZipResourceFile zip = new ZipResourceFile(files[0]);
			for (int i = 1; i < files.Count; i++)
				zip.addPatchFile(files[i]);
			return zip;
		}
	}

	/// <summary>The entries of one or more zip files by path; an entry of a later (patch) file replaces the earlier one.</summary>
	[JavaClass("com/android/vending/expansion/zipfile/ZipResourceFile")]
	internal sealed class ZipResourceFile : JavaObject
	{
		readonly Dictionary<string, string> entryFiles = new Dictionary<string, string>(StringComparer.Ordinal);

		public ZipResourceFile(string zipFileName)
		{
			addPatchFile(zipFileName);
		}

		public void addPatchFile(string zipFileName)
		{
			using (ZipArchive archive = ZipFile.OpenRead(zipFileName)) {
				foreach (ZipArchiveEntry entry in archive.Entries) {
					if (!entry.FullName.EndsWith("/", StringComparison.Ordinal))
						entryFiles[entry.FullName] = zipFileName;
				}
			}
		}

		/// <summary>The content of the entry at assetPath, or null when no file has it.</summary>
		[JavaMethod("getInputStream", "(Ljava/lang/String;)Ljava/io/InputStream;")]
		public Stream getInputStream(string assetPath)
		{
			if (!entryFiles.TryGetValue(assetPath, out string zipFileName))
				return null;
			using (ZipArchive archive = ZipFile.OpenRead(zipFileName))
			using (Stream entry = archive.GetEntry(assetPath).Open()) {
				MemoryStream content = new MemoryStream();
				entry.CopyTo(content);
				content.Position = 0;
				return content;
			}
		}
	}
}
