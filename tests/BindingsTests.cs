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
	/// <summary>The Java-library bindings (parts 003, 006, 007) run through the Java VM stand-in of stubs/Android.</summary>
	public class BindingsTests : IDisposable
	{
		const int Licensed = StrictPolicy.InterfaceConsts.Licensed;
		const int NotLicensed = StrictPolicy.InterfaceConsts.NotLicensed;
		const int Retry = StrictPolicy.InterfaceConsts.Retry;

		readonly string device = Path.Combine(Path.GetTempPath(), "bindings-tests-" + Guid.NewGuid().ToString("N"));
		readonly Activity context;

		class PrefixObfuscator : Java.Lang.Object, IObfuscator
		{
			public string Obfuscate(string original, string key) => key + "#" + original;
			public string Unobfuscate(string obfuscated, string key) =>
				obfuscated.StartsWith(key + "#") ? obfuscated.Substring(key.Length + 1) : throw new InvalidDataException(key);
		}

		public BindingsTests()
		{
			// A fresh device folder per test: preferences, hit log and expansion files start empty.
			Environment.SetEnvironmentVariable("ANDROID_DATA", Path.Combine(device, "data"));
			Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", Path.Combine(device, "sdcard"));
			context = new Activity();
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("ANDROID_DATA", null);
			Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", null);
			if (Directory.Exists(device))
				Directory.Delete(device, true);
		}

		IPolicy NewPolicy(string kind) => kind switch {
			"strict" => new StrictPolicy(),
			"server" => new ServerManagedPolicy(context, new PrefixObfuscator()),
			_ => new APKExpansionPolicy(context, new PrefixObfuscator()),
		};

		ResponseData Response(int code, string extras) =>
			ResponseData.Parse(code + "|1|" + context.PackageName + "|1|user|0" + (extras.Length > 0 ? ":" + extras : ""));

		[Theory]
		[InlineData("strict", Licensed, "", true)]
		[InlineData("strict", NotLicensed, "", false)]
		[InlineData("strict", Retry, "", false)]
		[InlineData("server", Licensed, "", true)]
		[InlineData("server", Licensed, "VT=1", false)]
		[InlineData("server", NotLicensed, "", false)]
		[InlineData("server", Retry, "", false)]   // no retries granted
		[InlineData("expansion", Licensed, "", true)]
		[InlineData("expansion", NotLicensed, "", false)]
		[InlineData("expansion", Retry, "", false)]
		public void PolicyDecidesAccessFromTheLastResponse(string kind, int code, string extras, bool allowed)
		{
			IPolicy policy = NewPolicy(kind);
			Assert.False(policy.AllowAccess());

			policy.ProcessServerResponse(code, Response(code, extras));

			Assert.Equal(allowed, policy.AllowAccess());
		}

		[Fact]
		public void ExpansionPolicyReadsTheExpansionFilesOfALicensedResponse()
		{
			var policy = new APKExpansionPolicy(context, new PrefixObfuscator());
			policy.ProcessServerResponse(Licensed, Response(0, "FILE_URL1=http%3A%2F%2Fhost%2Fmain&FILE_NAME1=main.3.obb&FILE_SIZE1=42"));

			Assert.Equal(1, policy.ExpansionURLCount);
			Assert.Equal("http://host/main", policy.GetExpansionURL(APKExpansionPolicy.MainFileUrlIndex));
			Assert.Equal("main.3.obb", policy.GetExpansionFileName(APKExpansionPolicy.MainFileUrlIndex));
			Assert.Equal(42, policy.GetExpansionFileSize(APKExpansionPolicy.MainFileUrlIndex));
			Assert.Null(policy.GetExpansionURL(APKExpansionPolicy.PatchFileUrlIndex));

			policy.ResetPolicy();
			Assert.False(policy.AllowAccess());
		}

		string HitLog => Path.Combine(device, "data", "data", context.PackageName, "files", "analytics_hits.log");

		[Fact]
		public void TrackerQueuesHitsAndDispatchHandsThemOn()
		{
			var tracker = GoogleAnalyticsTracker.Instance;
			tracker.StartNewSession("UA-1-1", context);
			tracker.TrackPageView("/city");
			tracker.TrackEvent("Battle", "Won", "Level 1", 3);
			tracker.AddTransaction(new Transaction.Builder("order-1", 4.99).SetStoreName("shop").Build());
			tracker.AddItem(new Item.Builder("order-1", "gems", 4.99, 2).Build());
			tracker.TrackTransactions();

			Assert.True(tracker.Dispatch());
			Assert.False(tracker.Dispatch());

			string[] hits = File.ReadAllLines(HitLog);
			Assert.Equal(4, hits.Length);
			Assert.StartsWith("type=page&account=UA-1-1", hits[0]);
			Assert.Contains("category=Battle&action=Won&label=Level%201&value=3", hits[1]);
			Assert.Contains("type=transaction", hits[2]);
			Assert.Contains("sku=gems", hits[3]);
			tracker.StopSession();
		}

		void WriteObb(string kind, int version, string entry, string text)
		{
			string folder = Path.Combine(device, "sdcard", "Android", "obb", context.PackageName);
			Directory.CreateDirectory(folder);
			using var zip = ZipFile.Open(Path.Combine(folder, kind + "." + version + "." + context.PackageName + ".obb"), ZipArchiveMode.Update);
			using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
			writer.Write(text);
		}

		static string Read(ZipResourceFile file, string path)
		{
			using var reader = new StreamReader(file.GetInputStream(path));
			return reader.ReadToEnd();
		}

		[Fact]
		public void ExpansionFilesAreFoundAndThePatchOverridesTheMainFile()
		{
			Assert.Null(APKExpansionSupport.GetAPKExpansionZipFile(context, 2, 3));

			WriteObb("main", 2, "Data/a.txt", "main a");
			WriteObb("main", 2, "Data/b.txt", "main b");
			WriteObb("patch", 3, "Data/b.txt", "patch b");

			ZipResourceFile mainOnly = APKExpansionSupport.GetAPKExpansionZipFile(context, 2, 0);
			Assert.Equal("main b", Read(mainOnly, "Data/b.txt"));

			ZipResourceFile files = APKExpansionSupport.GetAPKExpansionZipFile(context, 2, 3);
			Assert.Equal("main a", Read(files, "Data/a.txt"));
			Assert.Equal("patch b", Read(files, "Data/b.txt"));
			Assert.Null(files.GetInputStream("Data/missing.txt"));
		}
	}
}
