/*
 * Tests utility types the engine builds on. It covers routed events that bubble from a source node
 * up its parent links, observable lists that notify an observer before raising their events,
 * ordered sets, and the reflection helpers that templates use to create objects and set
 * properties, including writes through nested structs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Collections;
using Ixtarex.Util;
using Xunit;

namespace Tests
{
	public class UtilTests
	{
		// A route node as Component, GameObject and Scene are: a parent link and a lazily made table.
		class Node : IRoutedEventNode
		{
			/// <summary>
			/// Stays null until a handler table is asked for with create set.
			/// </summary>
			RoutedEventNodeHandlers handlers;

			public Node Parent;

			IRoutedEventNode IRoutedEventNode.Parent => Parent;

			/// <summary>
			/// With create false, a node that never had handlers returns null. The removal test
			/// checks this.
			/// </summary>
			IRoutedEventNodeHandlers IRoutedEventNode.GetRoutedEventNodeHandlers(bool create)
			{
				if (handlers == null && create)
					handlers = new RoutedEventNodeHandlers();
				return handlers;
			}
		}

		class UpgradeArgs : RoutedEventArgs
		{
			public int Level;
		}

		/// <summary>
		/// Both events share an args type. Handlers are kept per event instance, so raising
		/// UpgradeEvent never reaches the OtherEvent handler.
		/// </summary>
		static readonly RoutedEvent<UpgradeArgs> UpgradeEvent = new RoutedEvent<UpgradeArgs>();
		static readonly RoutedEvent<UpgradeArgs> OtherEvent = new RoutedEvent<UpgradeArgs>();

		[Fact]
		public void RoutedEventBubblesFromSourceToRoot()
		{
			var scene = new Node();
			var go = new Node { Parent = scene };
			var component = new Node { Parent = go };
			var calls = new List<string>();

			// The sender is the node that holds the handler, while Source stays the raising node.
			RoutedEvents.AddHandler<UpgradeArgs>(scene, UpgradeEvent, (s, a) => calls.Add("scene " + (s == scene) + " " + (a.Source == component) + " " + a.Level));
			RoutedEvents.AddHandler<UpgradeArgs>(component, UpgradeEvent, (s, a) => calls.Add("component " + (s == component)));
			RoutedEvents.AddHandler<UpgradeArgs>(scene, OtherEvent, (s, a) => calls.Add("other"));

			// The event bubbles from component through go, which has no handlers, to scene, so the
			// handlers run in that order.
			RoutedEvents.RaiseEvent(component, UpgradeEvent, new UpgradeArgs { Level = 3 });

			Assert.Equal(new[] { "component True", "scene True True 3" }, calls);
		}

		[Fact]
		public void RoutedEventHandlerRemovalAndBaseArgsHandler()
		{
			var scene = new Node();
			var go = new Node { Parent = scene };
			var count = 0;
			RoutedEventHandler<UpgradeArgs> handler = (s, a) => count++;
			// A handler written for the base args, cast as ProfanityComponent.OnStringVerified does.
			RoutedEventHandler<RoutedEventArgs> baseHandler = (s, a) => count += 10;

			RoutedEvents.AddHandler(scene, UpgradeEvent, handler);
			// The base-args handler is cast to the derived delegate type. Removing it later needs
			// this same cast instance. One raise gives 1 + 10 = 11.
			RoutedEvents.AddHandler(scene, UpgradeEvent, (RoutedEventHandler<UpgradeArgs>)baseHandler);
			RoutedEvents.RaiseEvent(go, UpgradeEvent, new UpgradeArgs());
			Assert.Equal(11, count);

			RoutedEvents.RemoveHandler(scene, UpgradeEvent, handler);
			RoutedEvents.RemoveHandler(scene, UpgradeEvent, (RoutedEventHandler<UpgradeArgs>)baseHandler);
			// Removing from a node that never had handlers creates nothing and does not fail.
			RoutedEvents.RemoveHandler(go, UpgradeEvent, handler);
			// With both handlers removed, count stays 11.
			RoutedEvents.RaiseEvent(go, UpgradeEvent, new UpgradeArgs());
			Assert.Equal(11, count);
			Assert.Null(((IRoutedEventNode)go).GetRoutedEventNodeHandlers(false));
		}

		/// <summary>
		/// Each entry records sender.Count, which shows whether the notification came before or
		/// after the list changed.
		/// </summary>
		class Observer : ICollectionObserver<string>
		{
			public List<string> Log = new List<string>();

			public void OnBeforeItemAdded(ObservableCollection<string> sender, string item, int index) => Log.Add("+? " + item + " " + index + " " + sender.Count);
			public void OnItemAdded(ObservableCollection<string> sender, string item, int index) => Log.Add("+ " + item + " " + index + " " + sender.Count);
			public void OnBeforeItemRemoved(ObservableCollection<string> sender, string item, int index) => Log.Add("-? " + item + " " + index + " " + sender.Count);
			public void OnItemRemoved(ObservableCollection<string> sender, string item, int index) => Log.Add("- " + item + " " + index + " " + sender.Count);
		}

		[Fact]
		public void ObservableListNotifiesObserverThenEvents()
		{
			var observer = new Observer();
			// Per change, the observer's before and after calls come first, then the ItemAdded or
			// ItemRemoved event.
			var list = new ObservableList<string>(observer);
			list.ItemAdded += e => observer.Log.Add("added " + e.Item + " " + e.Index);
			list.ItemRemoved += e => observer.Log.Add("removed " + e.Item + " " + e.Index);

			list.Add("a");
			list.Insert(0, "b");
			// After Insert put "b" at 0, "a" sits at index 1, and Count drops from 2 to 1.
			Assert.True(list.Remove("a"));
			// A missing item returns false and notifies nothing.
			Assert.False(list.Remove("zz"));
			list.Add("c");
			list.Clear();

			Assert.Equal(new[]
			{
				"+? a 0 0", "+ a 0 1", "added a 0",
				"+? b 0 1", "+ b 0 2", "added b 0",
				"-? a 1 2", "- a 1 1", "removed a 1",
				"+? c 1 1", "+ c 1 2", "added c 1",
				// Clear removes from the end, so every index is valid when reported.
				"-? c 1 2", "- c 1 1", "removed c 1",
				"-? b 0 1", "- b 0 0", "removed b 0",
			}, observer.Log);
		}

		[Fact]
		public void OrderedSetKeepsComparerOrderAndIgnoresDuplicates()
		{
			// The comparer orders by length. "d" is still added beside "a" despite the equal
			// length, so duplicates are decided by equality, not by the comparer. Ties keep their
			// insertion order.
			var set = new OrderedSet<string>(new[] { "ccc", "a" }, Comparer<string>.Create((x, y) => x.Length - y.Length));
			Assert.True(set.Add("bb"));
			Assert.False(set.Add("a"));
			Assert.True(set.Add("d"));
			Assert.Equal(new[] { "a", "d", "bb", "ccc" }, set);
			Assert.True(set.Remove("bb"));
			Assert.Equal(new[] { "a", "d", "ccc" }, set);
		}

		// Shapes of what templates hold: a component-like class and a nested value.
		public struct Stats
		{
			/// <summary>
			/// A field and a property inside a struct. PropertyReference has to write both back
			/// through the copy that Health returns.
			/// </summary>
			public float Max;
			public float Regen { get; set; }
		}

		public class BaseThing
		{
			/// <summary>
			/// The private setter keeps Level listed as settable in the selection below.
			/// </summary>
			public int Level { get; private set; }
			public string Hidden { get; set; }
			public Stats Health { get; set; }
		}

		public class Thing : BaseThing
		{
			/// <summary>
			/// Private constructors, reached only through SuperActivator.
			/// </summary>
			private Thing(string name) { Name = name; }
			private Thing() { Name = "made"; }

			public string Name { get; set; }
			/// <summary>
			/// Shadows the base's string Hidden with an int.
			/// </summary>
			public new int Hidden { get; set; }
			/// <summary>
			/// Excluded from the selection: ReadOnly has no setter, Global is static, and the
			/// indexer is indexed.
			/// </summary>
			public int ReadOnly => 1;
			public static int Global { get; set; }
			public int this[int i] { get => i; set { } }
			public List<int> Values { get; set; }
		}

		[Fact]
		public void TemplateLoaderCreatesAndSetsThroughReflection()
		{
			// Template.GetValidProperties' selection.
			var valid = MoreReflection.GetAllProperties(typeof(Thing))
				.Where(x => x.IsProperty && !x.IsStatic && x.IsGetPublic && x.Settable && !x.IsIndexedProperty)
				.GroupBy(x => x.Name).Select(x => x.First()).ToList();
			// Thing's own properties come before the base's. GroupBy keeps the first Hidden, which
			// is the derived int one.
			Assert.Equal(new[] { "Name", "Hidden", "Values", "Level", "Health" }, valid.Select(x => x.Name));
			// The derived "new" property wins over the hidden base one.
			Assert.Equal(typeof(int), valid[1].FieldOrPropertyType);

			// ComponentAssemblies / Template: non-public constructors, with or without arguments.
			var thing = (Thing)SuperActivator.CreateInstance(typeof(Thing), new object[] { "knight" });
			Assert.Equal("knight", thing.Name);
			Assert.Equal("made", ((Thing)SuperActivator.CreateInstance(typeof(Thing))).Name);
			Assert.IsType<List<int>>(SuperActivator.CreateInstance(typeof(List<int>)));
			// For a value type, the default value is returned.
			Assert.Equal(0, SuperActivator.CreateInstance(typeof(int)));

			// PropertySetter: values go through FieldOrPropertyInfo, private setters included.
			foreach (var p in valid.Where(x => x.Name == "Level" || x.Name == "Hidden"))
				p.SetValue(thing, 7);
			Assert.Equal(7, thing.Level);
			Assert.Equal(7, thing.Hidden);
			// Setting the derived Hidden leaves the base property at null.
			Assert.Null(((BaseThing)thing).Hidden);

			// SerializerJson / EvenMoreType: lookup by name through the hierarchy.
			Assert.Equal(typeof(Stats), typeof(Thing).GetBaseProperty("Health").FieldOrPropertyType);
			// An unknown name returns null.
			Assert.Null(typeof(Thing).GetBaseProperty("Missing"));
		}

		[Fact]
		public void PropertyReferenceWritesThroughStructs()
		{
			var thing = (Thing)SuperActivator.CreateInstance(typeof(Thing));
			var max = PropertyReference.FromNames(thing, new[] { "Health", "Max" });
			var regen = PropertyReference.FromNames(thing, new[] { "Health", "Regen" });

			// Each set rewrites the Health struct on thing, so both values persist together.
			max.SetValue(50f);
			regen.SetValue(2f);

			Assert.Equal(50f, thing.Health.Max);
			Assert.Equal(2f, thing.Health.Regen);
			Assert.Equal(50f, max.GetLocalValue());
			Assert.Equal("Health.Max", max.Name);
			Assert.Same(thing, max.Instance);
			Assert.True(max.IsResolved);
			// A path with an unknown segment gives null, not a reference.
			Assert.Null(PropertyReference.FromNames(thing, new[] { "Health", "Missing" }));

			// Values is never set on this instance. The path through it yields a reference that
			// exists but is not resolved.
			var values = PropertyReference.FromNames(thing, new[] { "Values", "Count" });
			Assert.False(values.IsResolved);
		}
	}
}
