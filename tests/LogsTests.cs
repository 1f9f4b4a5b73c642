/*
 * Tests drive the static Log as a whole: loggers registered in Log.Settings, the category filter
 * set from a string or from the start arguments, levels enabled one at a time, and the Warning
 * event. Every test changes this shared static state and restores it in a finally block. The
 * assembly attribute below turns off parallel runs, so no test sees another's loggers or filter.
 */
using System.IO;
using System.Linq;
using Android.OS;
using Ixtarex;
using Ixtarex.Logs;
using XaLaunchANMP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class LogsTests
	{
		[Fact]
		public void EntryPassingTheLevelFilterReachesEveryLoggerWithItsCategory()
		{
			var memory = new MemoryLogger();
			string seen = null;
			// The handler is held in a variable so that the same delegate can be removed in the
			// finally block.
			System.Action<LogEntry> onWarning = e => seen = e.Message;
			Log.Settings.AddLogger(memory);
			Log.Settings.Events.Warning += onWarning;
			try
			{
				Log.DisableAllLogCategoryFilter();
				// Both spellings are accepted, so the filter text is matched without regard to
				// case. With Warning and Error enabled, the Info call below never reaches the
				// logger.
				Log.SetLogCategoryFilter("warning ERROR");
				Log.Warning("unit {0} lost", (LogCategory)"Battle", 7);
				Log.Info("filtered out");
				// Nothing fills the placeholder. The assertion expects a logged notice that quotes
				// the text, not an exception from the call.
				Log.Error("bad {0}");

				var entries = memory.Entries.ToList();
				Assert.Equal(new[] { "unit 7 lost", "Format exception while logging 'bad {0}'" }, entries.Select(e => e.Message));
				Assert.Equal("Battle", entries[0].Category);
				Assert.Equal("unit 7 lost", seen);
			}
			finally
			{
				Log.Settings.Events.Warning -= onWarning;
				Log.Settings.RemoveLogger(memory);
				Log.EnableAllLogCategoryFilter();
			}
		}

		[Fact]
		public void AStreamLoggerWritesTextThatReadsBackAsUtf8()
		{
			var stream = new MemoryStream();
			var logger = new StreamLogger(stream);
			Log.Settings.AddLogger(logger);
			try
			{
				Log.DisableAllLogCategoryFilter();
				Log.SetLogCategoryFilter("warning");
				Log.Warning("Grüße, château");

				Assert.Contains("Grüße, château", new StreamReader(new MemoryStream(stream.ToArray())).ReadToEnd());
			}
			finally
			{
				Log.Settings.RemoveLogger(logger);
				Log.EnableAllLogCategoryFilter();
			}
		}

		[Fact]
		public void FilterRules()
		{
			var memory = new MemoryLogger();
			Log.Settings.AddLogger(memory);
			try
			{
				Log.DisableAllLogCategoryFilter();
				Log.SetLogCategoryFilter("debug");
				Log.EnableLogCategory(LogLevel.Info);
				Log.DisableLogCategory(LogLevel.Debug);
				Log.Debug("dropped");
				Log.Info("kept");
				// A format error lowers Debug to Warning, which is not enabled.
				Log.EnableLogCategory(LogLevel.Debug);
				Log.Debug("{oops}");
				Assert.Equal(new[] { "kept" }, memory.Entries.Select(e => e.Message));
				Assert.Equal(LogLevel.Warning, Log.GetLogLevelFromString("WARNING"));
				Assert.Equal(LogLevel.None, Log.GetLogLevelFromString("nonsense"));
			}
			finally
			{
				Log.Settings.RemoveLogger(memory);
				Log.EnableAllLogCategoryFilter();
			}
		}

		[Fact]
		public void TheStartsLogCategoryFilterKeepsOnlyItsCategories()
		{
			Directory.SetCurrentDirectory(GameFixture.RepoRoot());
			var memory = new MemoryLogger();
			var args = new[] { "-Headless", "-LogCategoryFilter", "Warning" };
			Log.DisableAllLogCategoryFilter();   // as a new process starts here: no category enabled
			Log.Settings.AddLogger(memory);
			try
			{
				// The arguments and a frame limit are set before OnCreate. The start then reads
				// -LogCategoryFilter from them and leaves only Warning enabled.
				StartTests.NativeEngine_SetArguments(args.Length, args);
				StartTests.NativeEngine_SetFrameLimit(2);
				new XamarinMainActivity().OnCreate(new Bundle());
				Log.Info("dropped");
				Log.Warning("kept");

				Assert.Equal("kept", memory.Entries.Last().Message);
				// Every entry must be a Warning, including any that the start itself wrote.
				Assert.All(memory.Entries, e => Assert.Equal(LogLevel.Warning, e.Level));
			}
			finally
			{
				Log.Settings.RemoveLogger(memory);
				Log.EnableAllLogCategoryFilter();
			}
		}
	}
}
