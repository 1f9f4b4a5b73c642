using System;
using System.IO;
using System.Runtime.CompilerServices;
using Ixtarex.Engine;

namespace Tests
{
	/// <summary>
	/// A running application for the game's components, brought up as the program's start does it
	/// (MainLoop.OnStarted: the arguments one per line, GameApplication.Arguments.FromString,
	/// GameApplication.Create, which loads Data/ found upward from the working folder, the game
	/// definition, the scene components and the first level) and destroyed after each test as
	/// OnEnded does. A test class derives from it, so xunit builds and disposes one per test.
	/// </summary>
	public abstract class GameFixture : IDisposable
	{
		static string RepoRoot([CallerFilePath] string path = "") => Path.GetDirectoryName(Path.GetDirectoryName(path));

		protected GameFixture()
		{
			GameApplication.Destroy();
			Directory.SetCurrentDirectory(RepoRoot());
			GameApplication.Create(GameApplication.Arguments.FromString(MainLoop.Executable + "\n-Headless\n"));
			// The start only queues the first level; load it as the first frame does, so the level
			// components (the phase) are in the scene.
			Scene.ProcessQueuedLoadingSynchronously();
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
