/*
 * Each test gets its own temporary device folder: the constructor points ANDROID_DATA and
 * EXTERNAL_STORAGE into it before creating the Activity, and Dispose clears both variables and
 * deletes the folder. The tests then drive the licensing policy, the analytics tracker and the
 * expansion zip reader, checking what they write or read under that folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using Android.App;
using Com.Android.Vending.Expansion.Zipfile;
using Com.Google.Android.Apps.Analytics;
using Com.Google.Android.Vending.Licensing;
using Xunit;

namespace Tests
{
	/// <summary>The Java-library bindings (Google Analytics, licensing, APK expansion zip) run as the README's example runs them, through the Java VM stand-in of stubs/Android.</summary>
	public class BindingsTests : IDisposable
	{
		/// <summary>
		/// The Guid suffix gives every test instance its own folder, so runs never share
		/// preferences or files.
		/// </summary>
		readonly string device = Path.Combine(Path.GetTempPath(), "bindings-tests-" + Guid.NewGuid().ToString("N"));
		readonly Activity context;

		public BindingsTests()
		{
			// A fresh device folder per test: preferences, hit log and expansion files start empty.
			Environment.SetEnvironmentVariable("ANDROID_DATA", Path.Combine(device, "data"));
			Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", Path.Combine(device, "sdcard"));
			// Created only after both variables are set.
			context = new Activity();
		}

		public void Dispose()
		{
			// Cleared so that later code in the same process no longer sees the deleted folder.
			Environment.SetEnvironmentVariable("ANDROID_DATA", null);
			Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", null);
			if (Directory.Exists(device))
				Directory.Delete(device, true);
		}

		[Fact]
		public void ARefusedLicenceResponseDeniesAccess()
		{
			var policy = new StrictPolicy();
			// The response data carries the context's own package name, so the refusal comes from
			// the NotLicensed code alone.
			policy.ProcessServerResponse(StrictPolicy.InterfaceConsts.NotLicensed, ResponseData.Parse("1|42|" + context.PackageName + "|1|user|0"));

			Assert.False(policy.AllowAccess());
		}

		[Fact]
		public void ATrackedEventIsDispatched()
		{
			var tracker = GoogleAnalyticsTracker.Instance;
			tracker.StartNewSession("UA-1-1", context);
			tracker.TrackEvent("Battle", "Won", "Level1", 3);

			Assert.True(tracker.Dispatch());
			// The hit log is expected under ANDROID_DATA, at data/<package>/files; the query
			// checks category, action, label and value in that order.
			Assert.Contains("category=Battle&action=Won&label=Level1&value=3", File.ReadAllText(Path.Combine(device, "data", "data", context.PackageName, "files", "analytics_hits.log")));
			// Instance is a static property, so the session is stopped before the test ends.
			tracker.StopSession();
		}

		[Fact]
		public void AnExpansionFileIsOpened()
		{
			string obb = Path.Combine(device, "sdcard", "Android", "obb", context.PackageName);
			Directory.CreateDirectory(obb);
			// The file name's 1 matches the main version asked for below; both usings close before
			// the read, so the archive is fully written.
			using (var zip = ZipFile.Open(Path.Combine(obb, "main.1." + context.PackageName + ".obb"), ZipArchiveMode.Create))
			using (var writer = new StreamWriter(zip.CreateEntry("Data/hello.txt").Open()))
				writer.Write("hello");

			// Main version 1, patch version 0: only the main file is looked up.
			ZipResourceFile files = APKExpansionSupport.GetAPKExpansionZipFile(context, 1, 0);

			Assert.Equal("hello", new StreamReader(files.GetInputStream("Data/hello.txt")).ReadToEnd());
		}
	}
}
