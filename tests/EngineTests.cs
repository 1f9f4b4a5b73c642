using System;
using System.Reflection;
using Ixtarex.Engine;
using Xunit;

namespace Tests
{
	public class EngineTests
	{
		[KeepInHeadlessMode] class BareKeepComponent : Component { }
		[KeepInHeadlessMode(true)] class KeepComponent : Component { }
		[KeepInHeadlessMode(false)] class DropComponent : Component { }
		class PlainComponent : Component { }

		// Headless runs (-Headless) create only the components whose type asks to be kept.
		[Theory]
		[InlineData(typeof(BareKeepComponent), true)]
		[InlineData(typeof(KeepComponent), true)]
		[InlineData(typeof(DropComponent), false)]
		[InlineData(typeof(PlainComponent), false)]
		public void HeadlessCreatesOnlyComponentsKeptInHeadlessMode(Type type, bool created)
		{
			var createInstance = typeof(Component).Assembly.GetType("Ixtarex.Engine.ComponentAssemblies")
				.GetMethod("CreateInstance", BindingFlags.Static | BindingFlags.NonPublic);

			var headless = createInstance.Invoke(null, new object[] { null, type, true, new object[0] });
			var normal = createInstance.Invoke(null, new object[] { null, type, false, new object[0] });

			Assert.Equal(created, headless != null);
			Assert.NotNull(normal);
		}

		[Fact]
		public void ObjectPoolRecyclesFreedObjectsAndDestroysThoseBeyondMaxSize()
		{
			int created = 0;
			var destroyed = new System.Collections.Generic.List<object>();
			var pool = new ObjectPool<object>(() => { created++; return new object(); }, destroyed.Add);

			var a = pool.TakeObject();
			var b = pool.TakeObject();
			Assert.True(pool.FreeObject(a));
			Assert.False(pool.FreeObject(a));
			Assert.Same(a, pool.TakeObject());
			Assert.Equal(2, created);
			Assert.Equal(1f / 3f, pool.UsageInfo.RecyclingEfficiency, 3);

			pool.MaxSize = 0;
			Assert.True(pool.FreeObject(b));
			Assert.Equal(new[] { b }, destroyed);
			Assert.Equal(1, pool.UsedCount);
		}

		[Fact]
		public void OfflineStoreItemReadsPricesAndPromotion()
		{
			var data = new OfflineStoreData(null);
			data.Parse(JsonValue.FromJSONString(
				"{\"prices\":[{\"name\":\"Gems_1\",\"quantity\":100,\"replaced_quantity\":80,\"billing_methods\":[" +
				"{\"name\":\"crowns\",\"type\":\"virtual\",\"price\":[{\"currency\":\"Crown\",\"price\":50}],\"replaced_price\":[{\"currency\":\"Crown\",\"price\":60}]}]}," +
				"{\"name\":\"Gems_2\",\"billing_methods\":[{\"name\":\"crowns\",\"type\":\"virtual\",\"price\":[{\"currency\":\"Gold\",\"price\":7}]}]}]}"));

			OfflineStoreItem item = null;
			Assert.True(data.Find(ref item, "Gems_1"));
			Assert.Equal(100, item.Quantity);
			Assert.Equal(80, item.ReplacedQuantity);
			Assert.Equal(50.0, item.GetPrice("Crown"));
			Assert.Equal(60.0, item.GetReplacedPrice("Crown"));
			Assert.True(item.HasPromo);

			Assert.True(data.Find(ref item, "Gems_2"));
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
	}
}
