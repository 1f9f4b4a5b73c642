/*
 * Runs the whole game through the Android activity's OnCreate, once windowed and once with
 * -Headless, with native arguments and a 60-frame limit set beforehand. A logger reads the running
 * application when the native main loop logs that it stopped, because OnEnded destroys the
 * application afterward. The test then checks the game name, the loaded level, the scene
 * components, that scene time advanced, and that no application instance remains.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Android.OS;
using Ixtarex;
using Ixtarex.Engine;
using Ixtarex.Logs;
using XaLaunchANMP;
using Xunit;

namespace Tests
{
	public class StartTests
	{
		/// <summary>
		/// Native arguments must be set before OnCreate starts the engine.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void NativeEngine_SetArguments(int argc, string[] argv);

		/// <summary>
		/// Caps the main loop at the given number of frames, so OnCreate returns inside the test.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void NativeEngine_SetFrameLimit(int frames);

		/// <summary>
		/// Looks at the running application when the native main loop reports that it stops, before
		/// OnEnded destroys it.
		/// </summary>
		class StopWatcher : ILogger
		{
			public string GameName, LevelPath;
			public string[] SceneComponents;
			public float SceneSeconds;

			public void EntryAdded(LogEntry entry)
			{
				var app = GameApplication.Instance;
				// Ignores every entry except the stop message, and any entry logged while no scene
				// exists.
				if (app == null || app.Scene == null || !entry.Message.StartsWith("main loop stopped"))
					return;
				GameName = app.GameName;
				LevelPath = app.Scene.CurrentLevelPath;
				SceneComponents = app.Scene.Root.GetChildByName("Scene Components").Components.Select(c => c.GetType().Name).ToArray();
				SceneSeconds = app.Scene.TotalTime.Seconds;
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void StartReachesTheLoadedSceneWithItsSceneComponents(bool headless)
		{
			// Relative paths such as "Scenes/New.scene" resolve from the repository root.
			Directory.SetCurrentDirectory(GameFixture.RepoRoot());
			var args = headless ? new[] { "-Headless" } : new string[0];
			var watcher = new StopWatcher();
			Log.Settings.AddLogger(watcher);
			try
			{
				NativeEngine_SetArguments(args.Length, args);
				NativeEngine_SetFrameLimit(60);
				new XamarinMainActivity().OnCreate(new Bundle());
			}
			finally
			{
				// Removing the logger in finally keeps it out of later tests, even if start-up
				// throws.
				Log.Settings.RemoveLogger(watcher);
			}

			Assert.Equal("Game", watcher.GameName);
			Assert.Equal("Scenes/New.scene", watcher.LevelPath);
			// Every scene component must appear in the list. When headless, the message, QA
			// automation and social components must be absent.
			Assert.Superset(new[] { "CommanderComponent", "SynchronizationComponent", "NetworkComponent", "RoomServerComponent", "RoomClientComponent", "CRMComponent", "GamePortalComponent", "LobbyComponent", "NotificationComponent", "MessageComponent", "QAAutomationComponent", "TimeLimitedEventsComponent", "CrossPromoComponent", "OfflineStoreComponent", "SocialComponent", "PhysicsComponent", "LevelReplayComponent" }.Where(c => !headless || c != "MessageComponent" && c != "QAAutomationComponent" && c != "SocialComponent").ToHashSet(), watcher.SceneComponents.ToHashSet());
			Assert.True(watcher.SceneSeconds > 0);
			Assert.Null(GameApplication.Instance);
		}
	}
}
