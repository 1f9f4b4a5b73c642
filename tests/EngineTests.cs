/*
 * Tests engine services and gameplay jobs. EngineTests builds engine objects directly, without a
 * game fixture, and reaches one non-public factory through reflection. EngineJobTests and
 * HeadlessEngineJobTests derive from GameFixture: they make objects in the fixture's Scene with
 * NewObject and advance it with Frames or UpdateScene. The headless class differs only in the
 * Arguments it overrides. CounterComponent and IndexedComponent are small components that only the
 * fixture tests use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Game;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class EngineTests
	{
		/// <summary>
		/// These three types differ only in the attribute: true, false or absent. The theory
		/// expects only the first to be created in headless mode.
		/// </summary>
		[KeepInHeadlessMode(true)] class KeepComponent : Component { }
		[KeepInHeadlessMode(false)] class DropComponent : Component { }
		class PlainComponent : Component { }

		// Headless runs (-Headless) create only the components whose type asks to be kept.
		[Theory]
		[InlineData(typeof(KeepComponent), true)]
		[InlineData(typeof(DropComponent), false)]
		[InlineData(typeof(PlainComponent), false)]
		public void HeadlessCreatesOnlyComponentsKeptInHeadlessMode(Type type, bool created)
		{
			// CreateInstance is static and non-public, so it is looked up by name and flags. The
			// test's two calls differ only in the third argument, which it passes as the headless
			// flag.
			var createInstance = typeof(Component).Assembly.GetType("Ixtarex.Engine.ComponentAssemblies")
				.GetMethod("CreateInstance", BindingFlags.Static | BindingFlags.NonPublic);

			var headless = createInstance.Invoke(null, new object[] { null, type, true, new object[0] });
			var normal = createInstance.Invoke(null, new object[] { null, type, false, new object[0] });

			// A null result means the component was not created.
			Assert.Equal(created, headless != null);
			Assert.NotNull(normal);
		}

		[Fact]
		public void ObjectPoolRecyclesFreedObjectsAndDestroysThoseBeyondMaxSize()
		{
			// The factory counts creations and the destroy callback records what the pool
			// discards, so the asserts can see both.
			int created = 0;
			var destroyed = new System.Collections.Generic.List<object>();
			var pool = new ObjectPool<object>(() => { created++; return new object(); }, destroyed.Add);

			var a = pool.TakeObject();
			var b = pool.TakeObject();
			Assert.True(pool.FreeObject(a));
			// Freeing the same object twice is refused on the second call.
			Assert.False(pool.FreeObject(a));
			// The freed object comes back on the next take, so only two objects are ever created.
			Assert.Same(a, pool.TakeObject());
			Assert.Equal(2, created);
			// Three takes, one served from recycled objects, give 1/3, compared to three decimals.
			Assert.Equal(1f / 3f, pool.UsageInfo.RecyclingEfficiency, 3);

			// With MaxSize 0 the pool keeps nothing. FreeObject still returns true, but b goes to
			// the destroy callback, and only a remains in use.
			pool.MaxSize = 0;
			Assert.True(pool.FreeObject(b));
			Assert.Equal(new[] { b }, destroyed);
			Assert.Equal(1, pool.UsedCount);
		}

		[Fact]
		public void OfflineStoreItemReadsPricesAndPromotion()
		{
			var data = new OfflineStoreData(null);
			// Gems_1 has a quantity, a replaced quantity, a Crown price and a replaced Crown
			// price. Gems_2 has only a Gold price.
			data.Parse(JsonValue.FromJSONString(
				"{\"prices\":[{\"name\":\"Gems_1\",\"quantity\":100,\"replaced_quantity\":80,\"billing_methods\":[" +
				"{\"name\":\"crowns\",\"type\":\"virtual\",\"price\":[{\"currency\":\"Crown\",\"price\":50}],\"replaced_price\":[{\"currency\":\"Crown\",\"price\":60}]}]}," +
				"{\"name\":\"Gems_2\",\"billing_methods\":[{\"name\":\"crowns\",\"type\":\"virtual\",\"price\":[{\"currency\":\"Gold\",\"price\":7}]}]}]}"));

			OfflineStoreItem item = null;
			// Find fills the ref item and returns whether the name was found; the same variable is
			// reused for the second lookup.
			Assert.True(data.Find(ref item, "Gems_1"));
			Assert.Equal(100, item.Quantity);
			Assert.Equal(80, item.ReplacedQuantity);
			Assert.Equal(50.0, item.GetPrice("Crown"));
			Assert.Equal(60.0, item.GetReplacedPrice("Crown"));
			// The promo flag is true for the item with replaced values and false for the one
			// without.
			Assert.True(item.HasPromo);

			Assert.True(data.Find(ref item, "Gems_2"));
			// A currency the item has no price in yields null, not zero.
			Assert.Null(item.GetPrice("Crown"));
			Assert.Equal(7.0, item.GetPrice("Gold"));
			Assert.False(item.HasPromo);
		}

		// Objects spawned at run time with DoNotSave are left out of saved scenes.
		[Theory]
		[InlineData(CreateOptions.None, true)]
		[InlineData(CreateOptions.DoNotSave, false)]
		public void DoNotSaveClearsCanSaveOnCreation(CreateOptions options, bool canSave)
		{
			var scene = new Scene(true, false, false);
			var go = scene.Root.AddGameObject(null, null, null, "Effect", options);

			Assert.Equal(canSave, go.CanSave);
		}

		// An array read from its parent by key or index grows in the parent too.
		[Fact]
		public void AValueAddedToAnArrayReadFromItsParentIsKeptInTheParent()
		{
			var root = JsonValue.FromJSONString("{\"items\":[1],\"rows\":[[]]}");

			// Indexing a parent returns the array itself, so adding to it changes the parent's
			// text too; this holds for a keyed array and for a nested one read by index.
			root["items"].Add(new JsonValue(2));
			// The cast to object picks the Add overload that takes a plain value instead of a
			// JsonValue.
			root["rows"][0].Add((object)"a");

			Assert.Equal("{\"items\":[1,2],\"rows\":[[\"a\"]]}", root.ToString());
		}
	}

	/// <summary>
	/// A component whose gameplay action goes through the commander as the game's do: the [RPC]
	/// method queues itself with this.Command and its body runs when the frame executes it.
	/// </summary>
	[KeepInHeadlessMode(true)]
	public class CounterComponent : Component
	{
		public int Count;

		[RPC]
		public void Add(int amount)
		{
			// When Command returns false the call is only queued, so Count stays unchanged until
			// the frame runs it; the job test checks 0 first, then 3.
			if (!this.Command("Add", amount))
				return;
			Count += amount;
		}
	}

	[KeepInHeadlessMode(true)]
	public class IndexedComponent : Component
	{
		readonly List<int> values = new List<int>();

		/// <summary>
		/// The list is never filled, so this indexer throws for any index; the checksum test relies
		/// on it not being read with a made-up index.
		/// </summary>
		public int this[int index] { get { return values[index]; } }
		public string this[string key] { get { return key; } }
		public int this[int x, int y] { get { return x + y; } }
	}

	public class EngineJobTests : GameFixture
	{
		[Fact]
		public void ACommandQueuedOfflineRunsInItsFrame()
		{
			var counter = NewObject(build: go => go.AddComponent<CounterComponent>()).GetComponent<CounterComponent>();

			counter.Add(3);
			Assert.Equal(0, counter.Count);
			// Ten frames give the queued command time to run.
			Frames(10);

			Assert.Equal(3, counter.Count);
		}

		[Fact]
		public void ACRMOverrideChangesATableValue()
		{
			// The finally block replaces the override config even when the assert fails, so later
			// tests see the table unchanged.
			try
			{
				Assert.True(Scene.CRM.SetCRMData("""{"crmChanged":true,"crmetag":"1","crmconfig":"{\"game\":{\"_OverrideTables\":{\"Building5\":{\"Level@CostGold\":{\"2\":\"*2\"}}}}}"}"""));

				var building = Database.GetDatabase("Design/Siege_Data.xls").Tables["Building5"];
				// Level 2's CostGold with the "*2" override is expected to read back as 800.
				Assert.Equal(800.0, Convert.ToDouble(building.GetCellByFieldValue("Level", 2, "CostGold")));
			}
			finally
			{
				// A config without overrides drops them, as the next CRM config would.
				Scene.CRM.SetCRMData("""{"crmChanged":true,"crmetag":"2","crmconfig":"{\"game\":{\"_AdsActive\":false}}"}""");
			}
		}

		[Theory]
		[InlineData(Template.TemplateSavingFormat.Json)]
		[InlineData(Template.TemplateSavingFormat.Xml)]
		public void ATemplateLoadsAndSavesWithItsLayers(Template.TemplateSavingFormat format)
		{
			// The base layer holds Tower and a TemplateLayersComponent naming "lights". Lamp is
			// Tower's child but belongs to the "lights" layer, so saving must split them into two
			// streams.
			var template = Template.FromNamedStreams(new[] {
				Tuple.Create("", Text("""{ "Instances": [], "GameObjects": [{ "Rid": "1", "Name": "Tower" }], "Components": [{ "Rid": "2", "ComponentType": "TemplateLayersComponent", "GameObject": "1", "AdditionalLayerNames": ["lights"] }] }""")),
				Tuple.Create("lights", Text("""{ "Instances": [], "GameObjects": [{ "Rid": "3", "Name": "Lamp", "Parent": "1", "TemplateLayer": "lights" }], "Components": [] }""")),
			});

			var saved = new Dictionary<string, Stream>();
			// JSON uses the JSON serializer's settings; XML uses the template settings with the
			// format passed in.
			var settings = format == Template.TemplateSavingFormat.Json ? new SerializerJson.JsonSerializerSettings(true) : new Template.SerializerSettings(true, format);
			// The getter is called once per layer and records a fresh stream under that layer's
			// name, so the keys show which layers were written.
			settings.StreamGetter = layer => saved[layer] = new MemoryStream();
			template.Save(settings);

			Assert.Equal(new[] { "", "lights" }, saved.Keys.OrderBy(k => k));
			string baseText = new StreamReader(saved[""]).ReadToEnd(), lightsText = new StreamReader(saved["lights"]).ReadToEnd();
			Assert.Contains("Tower", baseText);
			Assert.Contains("TemplateLayersComponent", baseText);
			Assert.DoesNotContain("Lamp", baseText);
			Assert.Contains("Lamp", lightsText);
			// Reading the text moved both streams to the end; they are rewound so the reload reads
			// them from the start.
			saved[""].Position = saved["lights"].Position = 0;
			var again = Template.FromNamedStreams(saved.Select(x => Tuple.Create(x.Key, x.Value)));
			// The reload merges both layers: two game objects and the one component.
			Assert.Equal(2, again.GameObjects.Count);
			Assert.Single(again.Components);
		}

		[Fact]
		public void AFixedPointPositionSurvivesSavingATemplateAsJson()
		{
			var template = Template.FromNamedStreams(new[] {
				Tuple.Create("", Text("""{ "Instances": [], "GameObjects": [{ "Rid": "1", "Name": "Tower" }], "Components": [{ "Rid": "2", "ComponentType": "FixedTransformComponent", "GameObject": "1", "Position": { "x": 1.5, "y": 2, "z": -3 } }] }""")),
			});

			var saved = new MemoryStream();
			var settings = new SerializerJson.JsonSerializerSettings(true);
			// There is only one layer, so every layer name gets the same stream.
			settings.StreamGetter = layer => saved;
			template.Save(settings);
			saved.Position = 0;
			var again = Template.FromNamedStreams(new[] { Tuple.Create("", (Stream)saved) });
			var position = again.Components[0].Properties.Single(p => p.PropertyName == "Position");
			// The value read back is compared as fixed-point, so 1.5, 2 and -3 must survive the
			// JSON round trip exactly.
			Assert.Equal(new FixedVector3((Fix)1.5f, (Fix)2, (Fix)(-3)), position.PropertyValue);
		}

		[Fact]
		public void AWorkerWalksAroundAWall()
		{
			var pathfinding = NewObject("Gameplay", null, go => { go.AddComponent<AttackGridComponent>(); go.AddComponent<GamePathfindingComponent>(); }).GetComponent<GamePathfindingComponent>();
			// A wall across the middle of the grid (-75..75), open only below z = -50, marked as a building marks its area.
			pathfinding.SetZoneArea(new Rect(-2.5f, -50f, 5f, 125f), Game.Ai.Zone.Wall);
			// The worker starts at x -20 and targets x 20 on the far side of the wall, both at z
			// 0, so the straight line crosses it.
			var worker = NewObject(null, new Vector3(-20f, 0f, 0f), go => go.AddComponent<ReadOnlyPathfindingAgentComponent>()).GetComponent<ReadOnlyPathfindingAgentComponent>();
			worker.CostFunc = GamePathfindingComponent.SmallEmpty;
			worker.Speed = 50f;
			worker.Target = new Vector3(20f, 0f, 0f);

			// The lowest z starts at 0, so only a detour below the start lowers it.
			float lowest = 0f;
			for (int i = 0; i < 150; i++)
			{
				Frames(1);
				lowest = Math.Min(lowest, worker.GameObject.WorldPosition.Z);
			}

			// A value below -50 shows the route went round the wall's open end.
			Assert.True(lowest < -50f, "went round the wall's end, lowest z " + lowest);
			Assert.True(worker.GameObject.WorldPosition.Distance(new Vector3(20f, 0f, 0f)) < 1f, "reached " + worker.GameObject.WorldPosition);
		}

		[Fact]
		public void ALoadStartedAsALoadEndsReturnsToPlaying()
		{
			bool loaded = false;
			// The first load's completion starts a second load, and only the second sets loaded,
			// so both must finish.
			Scene.StartLoadQueuedPools(() => Scene.StartLoadQueuedPools(() => loaded = true));
			// The loop is bounded at 1000 steps and stops as soon as PlayMode leaves Loading. Each
			// step sleeps 1 ms and advances the scene by 1/30 s.
			for (int i = 0; i < 1000 && GameApplication.Instance.PlayMode == GameApplication.PlayModeType.Loading; i++)
			{
				System.Threading.Thread.Sleep(1);
				UpdateScene(1.0 / 30);
			}

			Assert.True(loaded);
			Assert.Equal(GameApplication.PlayModeType.Playing, GameApplication.Instance.PlayMode);
		}

		[Fact]
		public void AWorkerWalledInWhileStandingStepsOutBesideIt()
		{
			var pathfinding = NewObject("Gameplay", null, go => { go.AddComponent<AttackGridComponent>(); go.AddComponent<GamePathfindingComponent>(); }).GetComponent<GamePathfindingComponent>();
			var worker = NewObject(null, new Vector3(-20f, 0f, 0f), go => go.AddComponent<ReadOnlyPathfindingAgentComponent>()).GetComponent<ReadOnlyPathfindingAgentComponent>();
			worker.CostFunc = GamePathfindingComponent.SmallEmpty;
			worker.Speed = 50f;
			// Two frames let the worker settle before the wall appears under it.
			Frames(2);

			// A wall is marked over the standing worker (x -22.5..-17.5, z -2.5..2.5).
			pathfinding.SetZoneArea(new Rect(-22.5f, -2.5f, 5f, 5f), Game.Ai.Zone.Wall);
			Frames(30);

			Vector3 p = worker.GameObject.WorldPosition;
			Assert.True(p.Distance(new Vector3(-20f, 0f, 0f)) < 6f, "stepped out to a tile beside the wall, at " + p);
			// The wall spans 2.5 on each side of the start; being more than 2.4 off on x or z
			// counts as outside it.
			Assert.True(Math.Abs(p.X + 20f) > 2.4f || Math.Abs(p.Z) > 2.4f, "out of the wall, at " + p);
		}

		[Fact]
		public void ADuelServerWithoutADefenderGoesOnAndForgetsADisposedClient()
		{
			// The native stand-in opens no sockets, so the room's server runs without its network part.
			Scene.Network.Enabled = false;
			Assert.True(Scene.Synchronization.StartServer(32, 0));
			// Disposing the client at the end of the using block must remove it from AllClients.
			using (var attacker = new RoomClient("attacker", 0, Scene, RoomClient.ConnectionState.Connected) { ClientMode = RoomClient.ClientModeType.Attacking })
			{
				// Only an attacker is connected; the ping must go out without a defender.
				Scene.Synchronization.SendClientPingTimeOffset();
			}
			Assert.Empty(RoomClient.AllClients);
		}

		// Indexers keyed by a string, by two ints, or by an int over no contents hash without reading
		// made-up indices.
		[Fact]
		public void TheSceneChecksumHashesAComponentWithIndexers()
		{
			var checksum = NewObject(build: go => { go.AddComponent<SceneCheckSumComponent>(); go.AddComponent<IndexedComponent>(); }).GetComponent<SceneCheckSumComponent>();

			// Two calculations must agree; reading an indexer with a made-up index would throw or
			// differ.
			Assert.Equal(checksum.Calculate(false), checksum.Calculate(false));
		}

		// Data/Game.game lists one level, so the loaded level is the last one; the next is the first.
		[Fact]
		public void TheNextLevelAfterTheLastIsTheFirst()
		{
			var old = NewObject("Old");

			// One frame is enough for the old level's objects to leave the root.
			Scene.LoadNextLevel();
			Frames(1);

			Assert.Equal(0, Scene.CurrentLevelIndex);
			Assert.DoesNotContain(old, Scene.Root.Children);
		}

		/// <summary>
		/// The stream starts at position 0, ready for FromNamedStreams.
		/// </summary>
		static Stream Text(string text)
		{
			return new MemoryStream(Encoding.UTF8.GetBytes(text));
		}
	}

	public class HeadlessEngineJobTests : GameFixture
	{
		/// <summary>
		/// The same fixture, started with the headless argument.
		/// </summary>
		protected override string Arguments { get { return "-Headless\n"; } }

		[Fact]
		public void AHeadlessClientsCommandDoesNotRunWithoutAServer()
		{
			var counter = NewObject(build: go => go.AddComponent<CounterComponent>()).GetComponent<CounterComponent>();

			// CounterComponent is kept in headless mode, so the object exists; its queued command
			// is still never run without a server.
			counter.Add(3);
			Frames(10);

			Assert.Equal(0, counter.Count);
		}
	}
}
