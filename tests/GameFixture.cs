using System;
using System.Collections;
using System.Collections.Generic;
using Game;
using System.IO;
using System.Reflection;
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
		internal static string RepoRoot([CallerFilePath] string path = "") => Path.GetDirectoryName(Path.GetDirectoryName(path));

		protected GameFixture()
		{
			GameApplication.Destroy();
			Directory.SetCurrentDirectory(RepoRoot());
			GameApplication.Create(GameApplication.Arguments.FromString(MainLoop.Executable + "\n" + Arguments));
			// The first frame loads the queued level, so the level components (the phase) are in the scene.
			Frames(1);
			// The offline start seeds the commander's random with the clock (units draw from it, e.g. a
			// defender's first scan); the seed is set as a room's first frame sets it, in the next step.
			Scene.Commander.SetRandomSeed(0);
		}

		/// <summary>
		/// The engine's arguments, one per line.
		/// </summary>
		protected virtual string Arguments { get { return "-Offline\n"; } }

		/// <summary>
		/// Runs frames as the native main loop does: the UpdateScene that the application handed to
		/// it, with the frame time of the game's framerate limit (30 a second). It is called here
		/// without the native frame around it, so that an exception in a frame fails the test
		/// instead of ending the test host. A level loads on a worker while frames go on; frames run
		/// on until it has loaded, as the real loop's paced frames would.
		/// </summary>
		protected void Frames(int count)
		{
			for (int i = 0; i < count; i++)
			{
				UpdateScene(1.0 / 30);
				while (GameApplication.Instance.PlayMode == GameApplication.PlayModeType.Loading)
				{
					Thread.Sleep(1);
					UpdateScene(1.0 / 30);
				}
			}
		}

		protected static readonly Func<double, bool> UpdateScene = typeof(GameApplication).GetMethod("_UpdateScene", BindingFlags.Static | BindingFlags.NonPublic).CreateDelegate<Func<double, bool>>();

		/// <summary>
		/// The loaded level's scene, with its scene components.
		/// </summary>
		protected Scene Scene { get { return GameApplication.Instance.Scene; } }

		/// <summary>
		/// Adds a game object to the scene as a template instance is made: build adds and sets up its
		/// components while its creation is suspended, then FinishCreate starts them together. Inside
		/// NewBase's build, it is one of the level's objects and starts with them.
		/// </summary>
		protected GameObject NewObject(string name = null, Vector3? position = null, Action<GameObject> build = null)
		{
			var go = Scene.Root.AddGameObject(null, position, null, name, loadingLevel ? CreateOptions.None : CreateOptions.SuspendCreate);
			if (build != null)
				build(go);
			go.FinishCreate();
			return go;
		}

		/// <summary>
		/// Calls what the HUD has registered under a native function or event name, as the HUD's
		/// menus do.
		/// </summary>
		protected void CallHud(string name, params object[] args)
		{
			var functions = (IDictionary)typeof(MenuComponent).GetField("nativeEventOrFunctions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Scene.GetGameplay().GetComponent<HUDComponent>());
			foreach (Delegate handler in (List<Delegate>)functions[name].GetType().GetField("Delegates").GetValue(functions[name]))
				handler.DynamicInvoke(args);
		}

		bool loadingLevel;

		/// <summary>
		/// The local player's object and the gameplay object, with what a test's level gives the
		/// gameplay object and the level's other objects (build), created as a level load creates its
		/// objects (Scene.ExecuteLoadLevel): the scene's root is uncreated while they are added, then
		/// all are created and started together, so each finds the others when it starts. The phase
		/// is the test's to set first, as the profile sets it before a level loads.
		/// </summary>
		protected GameObject NewBase(Action<GameObject> build = null)
		{
			typeof(GameObject).GetMethod("Uncreate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Scene.Root, null);
			var player = Scene.Root.AddGameObject(null, null, null, "Player");
			player.AddComponent<PlayerProfileComponent>().XP = new PlayerProfileComponent.XpResource();
			player.AddComponent<ClanComponent>().DatabasePath = "Design/Siege_Data.xls";
			player.AddComponent<RuneComponent>();
			player.AddComponent<BoosterComponent>();
			player.AddComponent<LootChestsComponent>();
			player.AddComponent<VIPComponent>();
			player.AddComponent<PetManagerComponent>();
			player.AddComponent<SponsorComponent>();
			player.AddComponent<AchievementComponent>();
			player.AddComponent<ArmyManagerComponent>();
			player.AddComponent<BetManagerComponent>();
			player.AddComponent<VanguardComponent>().Table = "Vanguard";
			player.AddComponent<TokenComponent>().DefaultTokens = new List<string>();
			player.AddComponent<CardDeckComponent>().Table = "CardDeck";
			var gameplay = Scene.Root.AddGameObject(null, null, null, "Gameplay");
			gameplay.AddComponent<ResourcesComponent>();
			gameplay.AddComponent<AttackPhaseComponent>();
			gameplay.AddComponent<CardManagerComponent>();
			gameplay.AddComponent<AttackGridComponent>();
			gameplay.AddComponent<GamePathfindingComponent>();
			gameplay.AddComponent<ObjectTrackerComponent>();
			gameplay.AddComponent<TroopsTypeComponent>();
			gameplay.AddComponent<GemConverterComponent>().Table = "GemConverter";
			gameplay.AddComponent<CurrencyManagerComponent>();
			gameplay.AddComponent<SinglePlayerMapsComponent>().Chapters.Add(new SinglePlayerMapsComponent.ChapterInfo { ChapterNumber = 1 });
			gameplay.AddComponent<ConstructorComponent>();
			loadingLevel = true;
			if (build != null)
				build(gameplay);
			loadingLevel = false;
			Scene.Root.FinishCreate();
			return gameplay;
		}

		/// <summary>
		/// A point on the build area, given in its tiles (5 units, its default size).
		/// </summary>
		protected static Vector3 At(float x, float z)
		{
			return new Vector3(x * 5f, 0f, z * 5f);
		}

		/// <summary>
		/// A template file of one object (Rid 1) with the given components.
		/// </summary>
		protected static Template NewTemplate(string name, string components = "")
		{
			string json = "{ \"Instances\": [], \"GameObjects\": [{ \"Rid\": \"1\", \"Name\": \"" + name + "\" }], \"Components\": [" + components + "] }";
			return Template.FromStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)));
		}

		public void Dispose()
		{
			GameApplication.Destroy();
		}
	}
}
