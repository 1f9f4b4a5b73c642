// Stands in for Android's part of the start: the system creates the app's activity and calls its
// OnCreate with a new Bundle. The host's own command-line arguments (e.g. -Headless, -Scene
// Scenes/New.scene) are handed to the native engine stand-in, which passes them on to the engine
// as its arguments; the console shows the engine's log. Each time the native main loop reports a
// frame or its stop, the host adds to the log what the running application holds at that moment.
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Android.OS;
using Ixtarex;
using Ixtarex.Engine;
using Ixtarex.Logs;
using XaLaunchANMP;

namespace AndroidHost
{
	static class Program
	{
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void NativeEngine_SetArguments(int argc, string[] argv);

		static void Main(string[] args)
		{
			Log.Settings.AddLogger(new ConsoleLogger());
			Log.Settings.AddLogger(new SceneReporter());
			NativeEngine_SetArguments(args.Length, args);
			new XamarinMainActivity().OnCreate(new Bundle());
			Log.Info("OnCreate returned; GameApplication.Instance is {0}", GameApplication.Instance == null ? "null: GameApplication.Destroy ran" : "still set");
		}

		/// <summary>
		/// On the native main loop's frame and stop reports, logs the game, the loaded level, its
		/// scene and level components, the scene time and the fixed steps the scene has run.
		/// </summary>
		class SceneReporter : ILogger
		{
			static readonly FieldInfo totalConstantFrames = typeof(Scene).GetField("totalConstantFrames", BindingFlags.Instance | BindingFlags.NonPublic);

			public void EntryAdded(LogEntry entry)
			{
				var app = GameApplication.Instance;
				if (app == null || app.Scene == null || !(entry.Message.StartsWith("frame ") || entry.Message.StartsWith("main loop stopped")))
					return;
				var scene = app.Scene;
				var holder = scene.Root.GetChildByName("Scene Components", false);
				var levelHolder = scene.Root.GetChildByName("Level Components", false);
				Log.Info("game {0}, level {1}{2}: scene time {3:0.000} s, {4} fixed steps of {5:0.000} s; scene components: {6}; level components: {7}",
					app.GameName, scene.CurrentLevelPath ?? "(none loaded yet)", scene.Headless ? " (headless)" : "", scene.TotalTime.Seconds,
					totalConstantFrames.GetValue(scene), scene.ConstantDeltaTime.Seconds,
					holder == null ? "none" : string.Join(", ", holder.Components.Select(c => c.GetType().Name)),
					levelHolder == null ? "none" : string.Join(", ", levelHolder.Components.Select(c => c.GetType().Name)));
			}
		}
	}
}
