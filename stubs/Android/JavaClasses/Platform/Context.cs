// Stands in for: the Java classes android.content.Context and android.app.Activity, and the device they run on
// (replacements run by the Java VM stand-in). The device is a folder: its external storage is $EXTERNAL_STORAGE
// and its data partition $ANDROID_DATA (the names Android itself uses), by default under the temp folder.
using System;
using System.IO;
using System.Reflection;
using Android.Runtime;

namespace JavaClasses.Platform
{
	[JavaClass("android/content/Context")]
	internal class Context : JavaObject
	{
		[JavaMethod("<init>", "()V")]
		public Context()
		{
		}

		/// <summary>The application package: $ANDROID_PACKAGE_NAME, else the lower-cased name of the program.</summary>
		[JavaMethod("getPackageName", "()Ljava/lang/String;")]
		public string getPackageName()
		{
			string name = System.Environment.GetEnvironmentVariable("ANDROID_PACKAGE_NAME");
			if (!string.IsNullOrEmpty(name))
				return name;
			return (Assembly.GetEntryAssembly()?.GetName().Name ?? "app").ToLowerInvariant();
		}

		static string DeviceFolder(string variable, string fallback)
		{
			string path = System.Environment.GetEnvironmentVariable(variable);
			return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "android-device", fallback) : path;
		}

		public static string ExternalStorageDirectory {
			get { return DeviceFolder("EXTERNAL_STORAGE", "sdcard"); }
		}

		/// <summary>Private folder of the application, like /data/data/&lt;package&gt;.</summary>
		public string DataDir {
			get { return Path.Combine(DeviceFolder("ANDROID_DATA", "data"), "data", getPackageName()); }
		}

		/// <summary>Folder of the application's expansion files, like &lt;external storage&gt;/Android/obb/&lt;package&gt;.</summary>
		public string ObbDir {
			get { return Path.Combine(ExternalStorageDirectory, "Android", "obb", getPackageName()); }
		}

		public SharedPreferences getSharedPreferences(string name)
		{
			return new SharedPreferences(Path.Combine(DataDir, "shared_prefs", name + ".prefs"));
		}
	}

	[JavaClass("android/app/Activity")]
	internal class Activity : Context
	{
		[JavaMethod("<init>", "()V")]
		public Activity()
		{
		}

		/// <summary>Nothing to set up: the stand-in activity has no window or views.</summary>
		[JavaMethod("onCreate", "(Landroid/os/Bundle;)V")]
		public void onCreate(Bundle savedInstanceState)
		{
		}
	}

	[JavaClass("android/os/Bundle")]
	internal sealed class Bundle : JavaObject
	{
		[JavaMethod("<init>", "()V")]
		public Bundle()
		{
		}
	}

	[JavaClass("android/util/Log")]
	internal static class Log
	{
		/// <summary>Writes a debug line to the error output, as logcat shows it; returns the characters written.</summary>
		[JavaMethod("d", "(Ljava/lang/String;Ljava/lang/String;)I")]
		public static int d(string tag, string msg)
		{
			string line = "D/" + tag + ": " + msg;
			Console.Error.WriteLine(line);
			return line.Length;
		}
	}
}
