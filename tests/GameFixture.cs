using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Ixtarex.Engine;

namespace Tests
{
	/// <summary>
	/// A running application for the game's components, brought up as the program's `-Offline` start
	/// does it (MainLoop.OnStarted: the arguments one per line, GameApplication.Arguments.FromString,
	/// GameApplication.Create, which loads Data/ found upward from the working folder, the game
	/// definition, the scene components and queues the first level), stepped by the native main
	/// loop's own frame call, and destroyed after each test as OnEnded does. Offline, the
	/// synchronization sends frame 0 itself, so queued commands run in their frames. A test class
	/// derives from it, so xunit builds and disposes one per test.
	/// </summary>
	public abstract class GameFixture : IDisposable
	{
		static string RepoRoot([CallerFilePath] string path = "") => Path.GetDirectoryName(Path.GetDirectoryName(path));

		protected GameFixture()
		{
			GameApplication.Destroy();
			Directory.SetCurrentDirectory(RepoRoot());
			GameApplication.Create(GameApplication.Arguments.FromString(MainLoop.Executable + "\n" + Arguments));
			// The first frame loads the queued level, so the level components (the phase) are in the scene.
			Frames(1);
		}

		/// <summary>
		/// The engine's arguments, one per line.
		/// </summary>
		protected virtual string Arguments { get { return "-Offline\n"; } }

		/// <summary>
		/// Runs frames as the native main loop does (MainLoop_Loop: UpdateScene with the frame time).
		/// A level loads on a worker while frames go on; frames run on until it has loaded, as the
		/// real loop's paced frames would.
		/// </summary>
		protected void Frames(int count)
		{
			for (int i = 0; i < count; i++)
			{
				MainLoop.Loop();
				while (GameApplication.Instance.PlayMode == GameApplication.PlayModeType.Loading)
				{
					Thread.Sleep(1);
					MainLoop.Loop();
				}
			}
		}

		/// <summary>
		/// The loaded level's scene, with its scene components.
		/// </summary>
		protected Scene Scene { get { return GameApplication.Instance.Scene; } }

		/// <summary>
		/// Adds a game object to the scene as a template instance is made: build adds and sets up its
		/// components while its creation is suspended, then FinishCreate starts them together.
		/// </summary>
		protected GameObject NewObject(string name = null, Vector3? position = null, Action<GameObject> build = null)
		{
			var go = Scene.Root.AddGameObject(null, position, null, name, CreateOptions.SuspendCreate);
			if (build != null)
				build(go);
			go.FinishCreate();
			return go;
		}

		public void Dispose()
		{
			GameApplication.Destroy();
		}
	}
}
