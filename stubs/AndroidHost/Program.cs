// Stands in for Android's part of the start: the system creates the app's activity and calls its
// OnCreate with a new Bundle. The host's own command-line arguments (e.g. -Headless, -Scene
// Scenes/New.scene) are handed to the native engine stand-in, which passes them on to the engine
// as its arguments; the console shows the engine's log.
using System.Runtime.InteropServices;
using Android.OS;
using Ixtarex;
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
			NativeEngine_SetArguments(args.Length, args);
			new XamarinMainActivity().OnCreate(new Bundle());
		}
	}
}
