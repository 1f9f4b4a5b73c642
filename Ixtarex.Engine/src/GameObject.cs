/*
 * Maintains a managed game object that mirrors a native scene node, holding its children and
 * components in observable lists whose observer callbacks renumber each item's cachedIndex and,
 * while the object is rooted, forward add and remove notifications to the scene. New objects are
 * built in Create, which spawns from a pool, instantiates a template, or makes a blank object,
 * then applies name, flags, parent and transform in InitGameObject. Objects can also be built from
 * an existing native node tree, which is read into a flat pre-order buffer. Each object runs the
 * lifecycle OnCreate, OnStart, OnPostStart, then OnStop and OnDestroy, and each phase waits until
 * the parent has passed the same phase. Transforms, naming and enabling are forwarded to native
 * code through the handle in self, which Dispose releases.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

using Ixtarex.Collections;
using Ixtarex.Logs;
using Ixtarex.Sequences;
using Ixtarex.Util;

using JsonFx.Json;

#endregion

namespace Ixtarex.Engine
{
	[DebuggerDisplay("{Path}")]
	[Scriptable]
	public partial class GameObject : Ixtarex.Util.IRoutedEventNode, IVolatileObject<GameObject>, IEngineFriendObject, Ixtarex.Collections.ICollectionObserver<GameObject>, Ixtarex.Collections.ICollectionObserver<Component>, IDisposable, INativeReference
	{
		#region Event

		/// <summary>
		/// Raised by OnChanged, which the name, icon, flags, lock, active-state and template
		/// setters call only when the stored value actually changes.
		/// </summary>
		public event EventHandler Changed;

		#endregion

		#region Fields

		/// <summary>
		/// Absolute progress values reported by Create after the template, OnCreate and OnStart
		/// passes; template instantiation itself is handed the range that starts at 0 and ends at
		/// progressAfterTemplate.
		/// </summary>
		private const float progressAfterTemplate = 0.7f;
		private const float progressAfterCreate = 0.8f;
		private const float progressAfterStart = 0.9f;

		/// <summary>
		/// Created lazily by GetRoutedEventNodeHandlers, so objects that never get a routed-event
		/// handler keep this null.
		/// </summary>
		private RoutedEventNodeHandlers handlers;
		/// <summary>
		/// Capacity of the shared SceneNodeInfo buffer used by CreateFromSceneNode; a native tree
		/// reporting more entries than this makes that method throw.
		/// </summary>
		private const int MaxTreeSceneNode = 32768;
		/// <summary>
		/// Size of the per-comparer ancestor index arrays, so it bounds how many levels of ancestry
		/// a scene order comparison can hold.
		/// </summary>
		private const int MaxDepth = 1024;

		/// <summary>
		/// Shared by every CreateFromSceneNode call, allocated on first use and pinned only for the
		/// duration of one call.
		/// </summary>
		private static SceneNodeInfo[] data;

		/// <summary>
		/// Cached result of UpdateActive: created, enabled and either a scene root or under an
		/// active parent.
		/// </summary>
		private bool active = false;

		/// <summary>
		/// started, postStarted and created are gates for the lifecycle: children and late-added
		/// components check these on their parent or owner before running a phase.
		/// </summary>
		private bool started;
		private bool postStarted;
		private bool created;
		private bool destroyed;
		private bool suspendCreate;
		/// <summary>
		/// True while this object belongs to the scene's tree; only rooted objects forward child
		/// and component list changes to the scene's OnAny... handlers.
		/// </summary>
		private bool rooted;

		private TemplateInstance templateInstance;

		/// <summary>
		/// Null until the first property override is recorded, and set back to null when the last
		/// override is reset on a non-templated object.
		/// </summary>
		internal HashSet<PathProperty> OverridenValues;
		/// <summary>
		/// Null means no property is excluded; SetIgnoreAutoDiff drops the set again once it
		/// becomes empty.
		/// </summary>
		internal HashSet<PathProperty> IgnoreAutoDiffValues;

		internal string OldTemplateRid;


		#endregion

		#region Create/Destroy

		Scene scene;

		string icon;
		bool showIconInView;

		/// <summary>
		/// Read and written through Flags, SetFlag and GetFlag; the constructor starts it at
		/// CanSave only.
		/// </summary>
		FlagsType flags;

		[Flags]
		public enum FlagsType
		{
			/// <summary>
			/// If set the GameObject won't be saved automatically, but might be saved explicitly by it's parent or through other means.
			/// </summary>
			EditorOnly  = 1 << 0,
			/// <summary>
			/// Cleared by the DoNotSave create option and whenever EditorOnly is set to true.
			/// </summary>
			CanSave     = 1 << 1,
			/// <summary>
			/// Objects with this flag keep running when OnStop is called without force; OnDestroy
			/// passes force, so destruction still stops them.
			/// </summary>
			KeepOnLoad  = 1 << 2,
			SkipStop    = 1 << 3,
			/// <summary>
			/// Destroy checks this flag to return the object to its pool through
			/// GameObjectPool.Unspawn instead of disposing it.
			/// </summary>
			Pooled      = 1 << 4,
			/// <summary>
			/// Scene roots count as active and may start without a parent; the IsSceneRoot setter
			/// also marks the object rooted.
			/// </summary>
			IsSceneRoot = 1 << 5,
		}

		String name;
		ObservableList<Component> components;
		/// <summary>
		/// Constructed with this object as observer, so each insert or removal runs the
		/// ICollectionObserver&lt;GameObject&gt; callbacks below.
		/// </summary>
		ObservableList<GameObject> children;
		GameObject parent;
		bool enabled;
		bool locked;

		string renderLayers;

		#endregion

		#region Constructors

		/// <param name="position">If null, position will not be modified.</param>
		/// <param name="rotation">If null, rotation will not be modified.</param>
		/// <param name="progress">progress factor in the range [0 1] for "template instantiation", 'Init', 'OnCreate', 'OnStart' phases</param>
		internal static GameObject Create(Scene scene, BaseTemplate template = null, GameObject parent = null, string name = null,
			Vector3? position = null, Quaternion? rotation = null, CreateOptions options = CreateOptions.None, IProgress<float> progress = null)
		{
			if(scene == null)
			{
				throw new ArgumentNullException("scene");
			}

			GameObject createdObject = null;

			// Either a headless scene or the Headless option makes the object headless; headless
			// objects skip the pool path below.
			bool headless = scene.Headless || options.HasFlag(CreateOptions.Headless);
			bool forcePooled = options.HasFlag(CreateOptions.ForcePooled);
			bool forceUnpooled = options.HasFlag(CreateOptions.ForceUnpooled);
			bool suspendCreate = options.HasFlag(CreateOptions.SuspendCreate);

			// SuspendCreate leaves the new objects uncreated and unstarted; FinishCreate runs the
			// three phases later.
			bool optionsDeferCreate = suspendCreate;

			if (template == null)
			{
				// no template

				createdObject = new GameObject(scene);
				// Without a template a blank object is built with a default name when none was
				// given; it never goes through the pool.
				InitGameObject(createdObject, parent, name ?? "New Game Object", position, rotation, options, false);

				// Each phase below returns early when its gate fails, for example a parentless
				// object that is not a scene root gets created but not started.
				if(!optionsDeferCreate)
				{
					createdObject.OnCreate();
					createdObject.OnStart();
					createdObject.OnPostStart();
				}

				return createdObject;
			}
			
			// template != null

			if (options.HasFlag(CreateOptions.Headless))
			{
				// Only the explicit Headless option is rejected here; a headless scene combined
				// with ForcePooled just skips pooling because useGameObjectPool is false.
				if (forcePooled)
				{
					throw new InvalidOperationException("Can't force pooling on a headless object.");
				}
			}

			// ForcePooled and ForceUnpooled together are rejected before any pool is touched.
			if (forceUnpooled)
			{
				if (forcePooled)
				{
					throw new InvalidOperationException("ForcePool and ForceCreate options are mutually exclusive.");
				}
			}

			// With neither pooling option, an existing pool is still used when it is Mandatory;
			// otherwise the template path below runs.
			bool useGameObjectPool = !headless && !forceUnpooled;

			if (useGameObjectPool)
			{
				// An existing pool is looked up first; a new pool is created only when ForcePooled
				// asks for it.
				GameObjectPool pool = scene.TryGetGameObjectPool(template); // first try to get an already existing pool

				if (pool == null)
				{
					if(forcePooled)
					{
						pool = scene.GetGameObjectPool(template); // create a new pool
					}
				}

				// A pool that exists but is neither mandatory nor forced is ignored, and
				// createdObject stays null so the template path runs.
				bool forceUsePool = (pool != null) && (pool.Mandatory || forcePooled);

				if(forceUsePool)
				{
					// A missing position is passed to Spawn as the zero vector; InitGameObject
					// then leaves the position alone because position is null.
					createdObject = pool.Spawn(position.GetValueOrDefault(), rotation);

					// pooled is true here, so InitGameObject resets the enabled state, the
					// EditorOnly flag and, when no rotation is given, the rotation that the reused
					// object may still carry.
					InitGameObject(createdObject, parent, name, position, rotation, options, true);

					if(!optionsDeferCreate)
					{
						createdObject.OnCreate();
						createdObject.OnStart();
						createdObject.OnPostStart();
					}
				}
			}

			// Reached when no pool was used or when the pool path did not yield an object.
			if (createdObject == null)
			{
				// The template can produce several top-level objects; the first one is returned,
				// but all of them get the same parent, name and transform.
				var gos = template.Create(scene, null, headless, ChildProgress.FromParent(progress, 0, progressAfterTemplate));

				// Templates are broken right after instantiation, before InitGameObject and the
				// lifecycle calls, so those calls see the objects without TemplateInstance links.
				if (scene.AutoBreakAllTemplateInstances)
				{
					foreach (var go in gos)
					{
						go.ForceBreakAllTemplates();
					}
				}

				// Every object of the batch is set up before any of them is created, so all are
				// parented when OnCreate begins.
				foreach (var go in gos)
				{
					createdObject = createdObject ?? go;

					InitGameObject(go, parent, name, position, rotation, options, false);
				}

				// Each phase runs over the whole batch before the next phase starts, so every
				// object in the batch is created before any of them starts, and started before any
				// of them post-starts.
				if(!optionsDeferCreate)
				{
					foreach (var go in gos)
					{
						go.OnCreate();
					}

					if (progress != null) { progress.Report(progressAfterCreate); }

					foreach (var go in gos)
					{
						go.OnStart();
					}

					if (progress != null) { progress.Report(progressAfterStart); }

					foreach (var go in gos)
					{
						go.OnPostStart();
					}
				}
			}
			
			// Null only if the pool returned null and the template produced no objects.
			return createdObject;
		}

		/// <summary>
		/// Applies name, create suspension, enabled and save flags, parent and world transform to a
		/// freshly built or spawned object; a null object is ignored.
		/// </summary>
		static void InitGameObject(GameObject gameObject, GameObject parent, String name, Vector3? position, Quaternion? rotation, CreateOptions options, bool pooled)
		{
			if(gameObject == null)
			{
				return;
			}

			// A null name keeps the name the object already has, such as one from the template or
			// a pooled instance.
			if(name != null)
			{
				gameObject.Name = name;
			}

			// Stored so OnCreate returns early until FinishCreate clears it.
			bool suspendCreate = options.HasFlag(CreateOptions.SuspendCreate);
			gameObject.suspendCreate = suspendCreate;

			// enabling depends on options

			if(options.HasFlag(CreateOptions.Disabled))
			{
				// When pooled and not disabled, the object is re-enabled because a reused object
				// may have been disabled before it was unspawned.
				gameObject.Enabled = false;
			}
			else if(pooled)
			{
				gameObject.Enabled = true;
			}

			// editor only flag depends on options

			if(options.HasFlag(CreateOptions.EditorOnly))
			{
				// The EditorOnly setter also sets KeepOnLoad and clears CanSave; for a pooled
				// object without this option, setting it false clears KeepOnLoad and restores
				// CanSave.
				gameObject.EditorOnly = true;
			}
			else if(pooled)
			{
				gameObject.EditorOnly = false;
			}

			if(options.HasFlag(CreateOptions.DoNotSave))
			{
				// Runs after the EditorOnly step so that a pooled object whose EditorOnly reset
				// has just turned CanSave back on still ends up unsaveable.
				gameObject.CanSave = false;
			}

			// parenting

			if (parent != null)
			{
				// Parent is set before the transform, so the world position and rotation below are
				// applied with the object already under its final parent.
				gameObject.Parent = parent; 
			}

			// transform

			if (position != null)
			{
				// Sets the world position only when one was given, otherwise the template's or the
				// pool's position stays.
				gameObject.WorldPosition = position.GetValueOrDefault();
			}

			if (rotation != null)
			{
				gameObject.WorldRotation = rotation.GetValueOrDefault();
			}
			else
			{
				// Only pooled objects fall back to the identity rotation; template and blank
				// objects keep whatever rotation they have.
				if(pooled)
				{
					gameObject.WorldRotation = Quaternion.Identity;
				}
			}
		}

		#endregion

		#region CreateFromFile

		public static GameObject CreateFromFile(GameObject parent, String path, String name = null)
		{
			return CreateFromFile(parent.Scene, path, parent, name);
		}

		public static GameObject CreateFromFile(Scene scene, String path, GameObject parent = null, String name = null)
		{
			// A path that yields no template gives null instead of an object.
			var template = BaseTemplate.FromFile(path);
			if (template == null)
				return null;

			return Create(scene, template, parent, name);
		}

		public static GameObject CreateFromStream(GameObject parent, System.IO.Stream stream, String name = null)
		{
			return CreateFromStream(parent.Scene, stream, parent, name);
		}

		public static GameObject CreateFromStream(Scene scene, System.IO.Stream stream, GameObject parent = null, String name = null)
		{
			var template = BaseTemplate.FromStream(stream);
			if (template == null)
				return null;

			return Create(scene, template, parent, name);
		}

		#endregion
		#region AddGameObject

		/// <summary>
		/// Creates the new object as a child of this one in this object's scene, with the same
		/// pooling, template and lifecycle handling as Create.
		/// </summary>
		public GameObject AddGameObject(BaseTemplate template = null, Vector3? position = null, Quaternion? rotation = null, String name = null, CreateOptions options = CreateOptions.None, IProgress<float> progress = null)
		{
			return Create(Scene, template, this, name, position, rotation, options, progress);
		}

		[Scriptable]
		public GameObject AddGameObjectFromFile(String path, String name = null)
		{
			String arg1 = path;
			return CreateFromFile(this, arg1, name);
		}

		public GameObject AddGameObjectFromStream(System.IO.Stream stream, String name = null)
		{
			System.IO.Stream arg1 = stream;
			return CreateFromStream(this, arg1, name);
		}

		#endregion

		/// <summary>
		/// Pooled objects go back to their pool and keep their native node; other objects are
		/// disposed, which runs GameObject_Disposing and then releases the native handle.
		/// </summary>
		public void Destroy()
		{
			if (GetFlag(FlagsType.Pooled))
			{
				GameObjectPool.Unspawn(this);
			}
			else
			{
				((IDisposable)this).Dispose();
			}
		}

		/// <summary>
		/// Runs through the Disposing event during Dispose2(true) and tears the object down before
		/// the native handle is closed.
		/// </summary>
		void GameObject_Disposing()
		{
			// Disabling first makes UpdateActive set this subtree inactive before any other step
			// runs.
			Enabled = false; // discards all events
			// Detaching removes the object from its parent's children list, clears rooted and,
			// through UpdateStarted, stops the object unless it has KeepOnLoad.
			Parent = null;

			if (TemplateInstance != null)
			{
				// Each call breaks one top-level template level, so the loop repeats until
				// TemplateInstance becomes null.
				while (TemplateInstance != null)
				{
					TemplateInstance.ForceBreakTopLevelTemplate();
				}
			}

			// Forces OnStop and marks this subtree destroyed, after which OnCreate refuses to
			// create these objects again.
			OnDestroy();

			// A snapshot is taken because each child's Destroy sets its Parent to null and removes
			// it from children; reverse order removes the last child first.
			children.Reverse().ToArray().ForEach(x => x.Destroy());

			// A snapshot is taken because removing a component detaches it from the components
			// list while the loop runs.
			foreach (var component in components.Reverse().ToArray())
			{
				RemoveComponent(component);
			}
		}

		/// <summary>
		/// CloseHandle zeroes self before destructing the native object, so this reports true from
		/// that moment on.
		/// </summary>
		public bool IsDisposed()
		{
			return self == IntPtr.Zero;
		}

		#region ICollectionObserver<GameObject> implementation

		/// <summary>
		/// An insert at index shifts every later child by one, so cachedIndex is rewritten from
		/// index to the end; for example inserting at 1 into [a,b,c] gives b index 2 and c index 3.
		/// </summary>
		void ICollectionObserver<GameObject>.OnItemAdded(ObservableCollection<GameObject> sender, GameObject item, int index)
		{
			for (int i = children.Count, j = index; j < i; j++)
			{
				children[j].cachedIndex = j;
			}

			// Added events run parent first, then components, then children, so the scene sees an
			// object before its contents.
			if (rooted)
			{
				item.RaiseAllChildrenEvents(this, index, scene.OnAnyObjectAdded, scene.OnAnyComponentAdded, false);
			}
		}

		/// <summary>
		/// Removal renumbers the remaining children from index on; the removed item keeps its old
		/// cachedIndex.
		/// </summary>
		void ICollectionObserver<GameObject>.OnItemRemoved(ObservableCollection<GameObject> sender, GameObject item, int index)
		{
			for (int i = children.Count, j = index; j < i; j++)
			{
				children[j].cachedIndex = j;
			}

			if (rooted)
			{
				// Removal events run reversed, deepest objects first, and local_OnAnyObjectRemoved
				// clears rooted on each object after the scene handler has seen it.
				item.RaiseAllChildrenEvents(this, index, local_OnAnyObjectRemoved, scene.OnAnyComponentRemoved, true);
			}
		}

		void ICollectionObserver<GameObject>.OnBeforeItemAdded(ObservableCollection<GameObject> sender, GameObject item, int index)
		{
			if (rooted)
			{
				// Routed through local_OnBeforeAnyObjectAdded so each object of the incoming
				// subtree is marked rooted before the scene's handler runs for it.
				item.RaiseAllChildrenEvents(this, index, local_OnBeforeAnyObjectAdded, scene.OnBeforeAnyComponentAdded, false);
			}
		}

		void ICollectionObserver<GameObject>.OnBeforeItemRemoved(ObservableCollection<GameObject> sender, GameObject item, int index)
		{
			if (rooted)
			{
				// Reversed order lets the scene handle children and components before the object
				// that owns them.
				item.RaiseAllChildrenEvents(this, index, scene.OnBeforeAnyObjectRemoved, scene.OnBeforeAnyComponentRemoved, true);
			}
		}

		#endregion

		#region ICollectionObserver<Component> implementation

		void ICollectionObserver<Component>.OnItemAdded(ObservableCollection<Component> sender, Component item, int index)
		{
			// Renumbers the components from the insert index on so cachedIndex matches list
			// position for the component scene order comparer.
			for (int i = components.Count, j = index; j < i; j++)
			{
				components[j].cachedIndex = j;
			}

			// raise after the initial add, but before "Start" (otherwise component can invoke other components methods before they have been added)
			if (rooted)
			{
				var args = new ComponentListItemArgs
				{
					Component = item,
					GameObject = this,
					Index = index,
				};
				scene.OnAnyComponentAdded(args);
			}
		}

		void ICollectionObserver<Component>.OnItemRemoved(ObservableCollection<Component> sender, Component item, int index)
		{
			// Same renumbering as for additions, because removal shifts later components down by
			// one.
			for (int i = components.Count, j = index; j < i; j++)
			{
				components[j].cachedIndex = j;
			}

			if (rooted)
			{
				var args = new ComponentListItemArgs
				{
					Component = item,
					GameObject = this,
					Index = index,
				};
				scene.OnAnyComponentRemoved(args);
			}
		}

		void ICollectionObserver<Component>.OnBeforeItemAdded(ObservableCollection<Component> sender, Component item, int index)
		{
			if(rooted)
			{
				var args = new ComponentListItemArgs
				{
					Component = item,
					GameObject = this,
					Index = index,
				};
				scene.OnBeforeAnyComponentAdded(args);
			}
		}

		void ICollectionObserver<Component>.OnBeforeItemRemoved(ObservableCollection<Component> sender, Component item, int index)
		{
			if(rooted)
			{
				var args = new ComponentListItemArgs
				{
					Component = item,
					GameObject = this,
					Index = index,
				};
				scene.OnBeforeAnyComponentRemoved(args);
			}
		}

		#endregion

		#region public local_OnBeforeAnyObjectAdded

		/// <summary>
		/// Marks the object rooted before forwarding, so by the time the scene handler runs, later
		/// list changes on this object already reach the scene.
		/// </summary>
		internal void local_OnBeforeAnyObjectAdded(GameObjectListItemArgs e)
		{
			e.GameObject.rooted = true;
			e.GameObject.Scene.OnBeforeAnyObjectAdded(e);
		}

		#endregion

		#region public local_OnAnyObjectRemoved

		/// <summary>
		/// Forwards first and clears rooted afterwards, so the scene handler still sees the object
		/// as part of the tree.
		/// </summary>
		internal void local_OnAnyObjectRemoved (GameObjectListItemArgs e)
		{
			e.GameObject.Scene.OnAnyObjectRemoved(e);
			e.GameObject.rooted = false;
		}

		#endregion

		#region Recursively raise childrens events

		/// <summary>
		/// Finds this object's own index in its parent, or uses 0 for a parentless object, and then
		/// walks the subtree raising one event per object and component.
		/// </summary>
		public void RaiseAllChildrenEvents(ChildItemDelegate gameObjectHandler, ComponentItemDelegate componentHandler, bool reversed)
		{
			var parent = Parent;
			int index = 0;

			if (parent != null)
			{
				index = parent.children.IndexOf(this);
			}

			RaiseAllChildrenEvents(parent, index, gameObjectHandler, componentHandler, reversed);
		}

		/// <summary>
		/// Recursive worker; parent and index describe where this object sits, and each child
		/// passes itself and the child's position down.
		/// </summary>
		void RaiseAllChildrenEvents(GameObject parent, int index, ChildItemDelegate gameObjectHandler, ComponentItemDelegate componentHandler, bool reversed)
		{
			if (gameObjectHandler == null && componentHandler == null)
			{
				return;
			}

			// Forward order is pre-order: object, its components, then children. For A holding
			// component a1 and child B holding b1, forward gives A, a1, B, b1 and reversed gives
			// b1, B, a1, A.
			if (!reversed)
			{
				gameObjectHandler(new GameObjectListItemArgs {GameObject = this, Parent = parent, Index = index});
				RaiseComponentsEvents(componentHandler, reversed);
				RecurseRaiseChildrenEvents(gameObjectHandler, componentHandler, reversed);
			}
			else
			{
				RecurseRaiseChildrenEvents(gameObjectHandler, componentHandler, reversed);
				RaiseComponentsEvents(componentHandler, reversed);
				gameObjectHandler(new GameObjectListItemArgs { GameObject = this, Parent = parent, Index = index });
			}
		}

		void RecurseRaiseChildrenEvents(ChildItemDelegate gameObjectHandler, ComponentItemDelegate componentHandler, bool reversed)
		{
			var count = children.Count;
			for (var i = 0; i < count; i++)
			{
				// In reversed mode the last child is visited first; the index passed down is the
				// child's real position, not the loop counter.
				var index = reversed ? count - 1 - i : i;
				children[index].RaiseAllChildrenEvents(this, index, gameObjectHandler, componentHandler, reversed);
			}
		}

		void RaiseComponentsEvents(ComponentItemDelegate componentHandler, bool reversed)
		{
			var count = components.Count;
			for (var i = 0; i < count; i++)
			{
				var index = reversed ? count - 1 - i : i;
				componentHandler(new ComponentListItemArgs { Component = components[index], GameObject = this, Index = index });
			}
		}

		#endregion

		#region IRoutedEventNode implementation

		IRoutedEventNode IRoutedEventNode.Parent
		{
			get
			{
				// A parentless object routes events to its scene, so the chain continues past the
				// top of the object tree.
				return (IRoutedEventNode)Parent ?? Scene;
			}
		}

		IRoutedEventNodeHandlers IRoutedEventNode.GetRoutedEventNodeHandlers(bool create)
		{
			// Callers pass create false when they only read handlers, which returns null without
			// allocating a handler set.
			if (handlers == null && create)
			{
				handlers = new RoutedEventNodeHandlers();
			}

			return handlers;
		}

		/// <summary>
		/// The routing itself is done by RoutedEvents with this object as the target node.
		/// </summary>
		public void AddHandler<T>(RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler) where T : RoutedEventArgs
		{
			RoutedEvents.AddHandler<T>(this, routedEvent, handler);
		}

		public void RemoveHandler<T>(RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler) where T : RoutedEventArgs
		{
			RoutedEvents.RemoveHandler<T>(this, routedEvent, handler);
		}

		public void RaiseEvent<T>(RoutedEvent<T> routedEvent, T args) where T : RoutedEventArgs
		{
			RoutedEvents.RaiseEvent<T>(this, routedEvent, args);
		}

		#endregion

		#region Scene Order Comparers

		/// <summary>
		/// Orders objects by their position in a pre-order walk of the tree, comparing cachedIndex
		/// values level by level from the top ancestor down.
		/// </summary>
		public class GameObjectSceneOrderComparer : IComparer<GameObject>
		{
			int indicesCount1;
			int[] indices1;
			int indicesCount2;
			int[] indices2;

			/// <summary>
			/// The two arrays are reused across Compare calls, so an instance holds scratch state
			/// while a comparison runs.
			/// </summary>
			public GameObjectSceneOrderComparer()
			{
				indices1 = new int[MaxDepth];
				indices2 = new int[MaxDepth];
			}

			/// <summary>
			/// Returns the difference of the first differing child indices; 0 only for the same
			/// object.
			/// </summary>
			public int Compare(GameObject x, GameObject y)
			{
				if (x == y)
				{
					return 0;
				}

				indicesCount1 = 0;
				// indices1[0] is x's own cachedIndex and the last filled entry is its topmost
				// ancestor's.
				for (var go = x; go != null; go = go.parent)
				{
					indices1[indicesCount1] = go.cachedIndex;
					indicesCount1++;
				}

				indicesCount2 = 0;
				for (var go = y; go != null; go = go.parent)
				{
					indices2[indicesCount2] = go.cachedIndex;
					indicesCount2++;
				}

				// Walks both chains from their topmost entry downward, aligning entries by depth
				// from the top.
				for (var i1 = indicesCount1 - 1 ; i1 >= 0 ; i1--)
				{
					// Aligns y's chain with x's from the top: with indicesCount1 3 and
					// indicesCount2 2, i1 values 2,1,0 map to i2 values 1,0,-1.
					var i2 = indicesCount2 - 1 - (indicesCount1 - 1 - i1);

					// y's chain ran out while all shared levels matched, so x lies below y and
					// comes after it in pre-order.
					if (i2 < 0)
					{
						return 1;
					}

					// Example: x at child positions (0,2,0) and y at (0,1,5) differ on the second
					// level, 2 minus 1 gives 1, so x sorts after y.
					var diff = indices1[i1] - indices2[i2];
					if(diff != 0)
					{
						return diff;
					}
				}

				// All of x's levels matched y's, so x is an ancestor of y and comes before it.
				return -1;
			}
		}

		public class ComponentSceneOrderComparer : IComparer<Component>
		{
			GameObjectSceneOrderComparer gameObjectComparer;

			public ComponentSceneOrderComparer()
			{
				gameObjectComparer = new GameObjectSceneOrderComparer();
			}

			/// <summary>
			/// Orders components by their game object's scene order, then by position in that
			/// object's component list.
			/// </summary>
			public int Compare(Component x, Component y)
			{
				if (x == y)
				{
					return 0;
				}

				// trivial, reuse game object comparer
				int indicesDiff = gameObjectComparer.Compare(x.GameObject, y.GameObject);

				// if game objects are equals, compare index
				if (indicesDiff == 0)
				{
					// Same game object, so list position decides; 0 only when both are the same
					// component, which was handled above.
					indicesDiff = x.cachedIndex - y.cachedIndex;
				}

				return indicesDiff;
			}
		}

		#endregion

		#region GameObjectFlags

		/// <summary>
		/// Gives an indexer view over a game object's flags field.
		/// </summary>
		public class GameObjectFlags
		{
			GameObject gameObject;

			private GameObjectFlags(GameObject gameObject)
			{
				this.gameObject = gameObject;
			}

			public bool this[FlagsType flag]
			{
				get
				{
					return (gameObject.flags & flag) != 0;
				}
				set
				{
					// Writes the flags field directly, so unlike SetFlag it raises neither Changed
					// nor OnFlagsChanged.
					if (this[flag] != value)
					{
						if (value)
						{
							gameObject.flags |= flag;
						}
						else
						{
							gameObject.flags &= (~flag);
						}
					}
				}
			}

			public FlagsType Value
			{
				get
				{
					return gameObject.flags;
				}
			}
		}

		#endregion

		#region AddComponent

		[Browsable(false)]
		public IEnumerable<Component> Components
		{
			get
			{
				return components;
			}
		}

		[Browsable(false)]
		public int ComponentsCount
		{
			get
			{
				return components.Count;
			}
		}

		/// <summary>
		/// Resolves the type through ComponentAssemblies; an unknown name gives null and nothing is
		/// added.
		/// </summary>
		public Component AddComponent(String typeName, params Object[] args)
		{
			var type = ComponentAssemblies.GetComponentType(typeName);

			if (type != null)
			{
				return AddComponent(type, args);
			}

			return null;
		}

		/// <summary>
		/// Adds a component to a game object and calls it's 'OnStart' / 'OnPostStart' (if appropriate) methods.
		/// </summary>
		/// <param name="type">Concrete type of component to instantiate.</param>
		/// <param name="args">Arguments passed to component's constructor.</param>
		public Component AddComponent(System.Type type, params Object[] args)
		{
			// Headless if either the scene or the application arguments say so; the instance
			// factory receives this value.
			bool headless = (Scene != null && Scene.Headless) || GameApplication.Instance.Args.Headless;

			return AddComponent(type, headless, args);
		}

		/// <summary>
		/// Builds the component, attaches it, enables it, then replays whichever lifecycle phases
		/// this object has already passed, so a late component catches up to its owner.
		/// </summary>
		internal Component AddComponent(System.Type type, bool headless, Object[] args)
		{
			// A null args array is replaced with an empty one before it reaches the factory.
			var component = ComponentAssemblies.CreateInstance(this, type, headless, args ?? new object[0]);

			// component can be null if we are trying to create a component that is not available on this platform
			if (component != null)
			{
				(component as IEngineFriendComponent).Attach();

				component.Enabled = true;

				// Create, Start and PostStart are replayed in that order and only up to the phase
				// this object has reached; an uncreated owner leaves the component waiting for
				// OnCreate.
				if(created)
				{
					component.InvokeCreate();
				}

				if(started)
				{
					component.InvokeStart();
				}

				if(postStarted)
				{
					component.InvokePostStart();
				}
			}

			return component;
		}

		public T AddComponent<T>(params Object[] args) where T : Component
		{
			return AddComponent(typeof(T), args) as T;
		}

		/// <summary>
		/// Removes a component from a game object and calls it's 'OnStop' method (if appropriate).
		/// </summary>
		public void RemoveComponent(Component component)
		{
			// Detach runs in finally, so the component still leaves the object when its stop
			// handler throws; the exception then continues to the caller.
			try
			{
				component.InvokeStop();
			}
			finally
			{
				// Components implementing IDisposable are disposed before they are detached.
				if (component is IDisposable)
				{
					(component as IDisposable).Dispose();
				}
				(component as IEngineFriendComponent).Detach();
			}
		}

		public void RemoveComponent<T>() where T : Component
		{
			RemoveComponent(GetComponent<T>());
		}

		public void RemoveComponents<T>() where T : Component
		{
			// GetComponents yields lazily from the live list, so it is copied into an array before
			// removals change that list.
			foreach(var c in GetComponents<T>().ToArray())
			{
				RemoveComponent(c);
			}
		}

		#endregion

		#region Access native "Detach/AttachComponent"s from native.

		/// <summary>
		/// Called from native code; the component leaves the list first and then receives its stop
		/// call.
		/// </summary>
		void IEngineFriendObject.DetachComponent(Component component)
		{
			components.Remove(component);
			component.InvokeStop();
		}

		/// <summary>
		/// Called from native code; Start and PostStart are replayed if this object already passed
		/// them, while InvokeCreate is not called here.
		/// </summary>
		void IEngineFriendObject.AttachComponent(Component component)
		{
			components.Add(component);
			if(started)
			{
				component.InvokeStart();
			}
			if(postStarted)
			{
				component.InvokePostStart();
			}
		}

		#endregion

		public void RemoveAllComponents()
		{
			RemoveComponents<Component>();
		}


		/// <summary>
		/// Returns the first component in list order that is T or derives from it, or null when
		/// there is none.
		/// </summary>
		public T GetComponent<T>() where T : Component
		{
			for (int i = components.Count, j = 0; j < i; j++)
			{
				var comp = components[j];
				if (comp is T)
				{
					return (T)comp;
				}
			}

			return null;
		}

		/// <summary>
		/// Lazy iterator over the live list, so removing components while enumerating needs a copy
		/// first, as RemoveComponents does.
		/// </summary>
		public IEnumerable<T> GetComponents<T>() where T : Component
		{
			for (int i = components.Count, j = 0; j < i; j++)
			{
				var t = components[j] as T;
				if(t != null)
				{
					yield return t;
				}
			}
		}

		#region All/ActiveComponents

		[Browsable(false)]
		public IEnumerable<Component> AllComponents
		{
			get
			{
				// AllChildren starts with this object, so its own components come first, followed
				// by those of its descendants in pre-order; disabled objects and components are
				// included.
				foreach (var go in this.AllChildren)
				{
					for (int i = go.components.Count, j = 0; j < i; j++)
					{
						yield return go.components[j];
					}
				}
			}
		}

		[Browsable(false)]
		public IEnumerable<Component> AllActiveComponents
		{
			get
			{
				// The predicate prunes the walk, so a disabled object hides its whole subtree;
				// only enabled components of the objects reached are yielded.
				foreach (var go in this.EnumerateRecursively(o=>o.Enabled))
				{
					for (int i = go.components.Count, j = 0; j < i; j++)
					{
						var comp = go.components[j];
						if (comp.Enabled)
						{
							yield return comp;
						}
					}
				}
			}
		}

		/// <summary>
		/// Recursive variant that appends straight into the caller's collection without iterators;
		/// a disabled object contributes nothing, and neither do its descendants.
		/// </summary>
		public void CollectAllActiveComponents(ICollection<Component> collection, Func<Component, bool> predicate = null)
		{
			if (enabled)
			{
				var compCount = components.Count;
				for (int i = 0; i < compCount; i++)
				{
					var comp = components[i];

					if (comp.Enabled)
					{
						if (predicate == null || predicate(comp))
						{
							collection.Add(comp);
						}
					}
				}

				var childCount = children.Count;
				for (int i = 0; i < childCount; i++)
				{
					children[i].CollectAllActiveComponents(collection, predicate);
				}
			}
		}

		#endregion

		#region All/Children

		[Browsable(false)]
		public IEnumerable<GameObject> Children
		{
			get
			{
				return children;
			}
		}

		[Browsable(false)]
		public int ChildrenCount
		{
			get
			{
				return children.Count;
			}
		}

		/// <summary>
		/// With recursive true the search uses AllChildren, which includes this object itself, so a
		/// matching name on this object is returned first.
		/// </summary>
		public GameObject GetChildByName(String name, bool recursive = false)
		{
			return (recursive ? AllChildren : Children).FirstOrDefault(x => x.Name == name);
		}

		public IEnumerable<GameObject> GetChildrenByName(String name, bool recursive = false)
		{
			return (recursive ? AllChildren : Children).Where(x => x.Name == name);
		}

		[Browsable(false)]
		public IEnumerable<GameObject> AllChildren
		{
			get
			{
				// Pre-order walk starting at this object, driven by GetNext without a stack.
				GameObject root = this;
				for (var current = root; current != null; current = GetNext(current, root))
				{
					yield return current;
				}
			}
		}

		/// <summary>
		/// Yields nothing when this object fails the predicate; otherwise yields matching objects
		/// in pre-order and skips the subtrees of objects that fail.
		/// </summary>
		public IEnumerable<GameObject> EnumerateRecursively(Func<GameObject, bool> predicate)
		{
			if (predicate(this))
			{
				GameObject root = this;
				for (var current = root; current != null; current = GetNext(current, root, predicate))
				{
					yield return current;
				}
			}
		}

		/// <summary>
		/// Computes the pre-order successor of current inside root's subtree from cachedIndex
		/// values, so cachedIndex must match each child's list position.
		/// </summary>
		static GameObject GetNext(GameObject current, GameObject root)
		{
			// First step goes to the first child when there is one.
			if (current.children.Count > 0)
			{
				return current.children[0];
			}

			// A last child climbs to its parent until an ancestor with a following sibling is
			// found or root is reached; root's own siblings are never visited.
			while (current != root && current.cachedIndex >= current.parent.children.Count - 1)
			{
				current = current.parent;
			}

			// Example for a root holding A{A1} and B: after A1 the loop climbs to A, which is not
			// last, so B is returned; after B it climbs to root and null ends the walk.
			if (current != root)
			{
				return current.parent.children[current.cachedIndex + 1];
			}

			return null;
		}

		/// <summary>
		/// Same walk as the other GetNext, but a node that fails the predicate is skipped together
		/// with its whole subtree.
		/// </summary>
		static GameObject GetNext(GameObject current, GameObject root, Func<GameObject, bool> predicate)
		{
			if (current.children.Count > 0)
			{
				// The first child is returned when it passes; when it fails, the walk continues
				// from it to its next sibling, so its own children are never visited.
				current = current.children[0];

				if (predicate(current))
					return current;
			}

			// Only true here when root has no children, so the walk ends.
			if (current == root)
			{
				return null;
			}

			// Moves to the next sibling, climbing first when current is a last child, and repeats
			// until a node passes the predicate.
			do
			{
				// Reaching root while climbing means the subtree is exhausted.
				while (current.cachedIndex >= current.parent.children.Count - 1)
				{
					current = current.parent;
					if (current == root)
					{
						return null;
					}
				}

				current = current.parent.children[current.cachedIndex + 1];
			} while (!predicate(current));

			return current;
		}

		#endregion

		public void DebugLog(int indent = 0)
		{
			foreach (var comp in Components)
			{
			}

			foreach (var child in Children)
			{
				child.DebugLog(indent + 1);
			}
		}

		#region Properties

		[Description("Object's name.\nThe engine and some components might use the name to reference objects.")]
		[Category("000.Game Object")]
		[AllowEmpty(false)]
		public String Name
		{
			get
			{
				return name;
			}
			set
			{
				if (name != value)
				{
					name = value;
					// The native node is renamed before Changed is raised, so handlers read the
					// new name on both sides.
					OnNameChanged_private(value);
					OnChanged();
				}
			}
		}

		[Category("000.Game Object")]
		[Description("Set if the object, its children and components are enabled.\nDisabled objects will not be visible and won't get updated.")]
		public bool Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				if (enabled != value)
				{
					enabled = value;
					// The native node is updated before UpdateActive spreads the new active state
					// through the subtree.
					SetEnabled_private(value);

					UpdateActive();
				}
			}
		}

		[Category("000.Game Object")]
		[Description("Locks the object and prevent it from being edited.")]
		public bool Locked
		{
			get
			{
				return locked;
			}
			set
			{
				if (locked != value)
				{
					locked = value;
					// OnLockedChanged notifies the whole subtree, because IsLocked on descendants
					// depends on this value.
					OnLockedChanged();
				}
			}
		}

		/// <summary>
		/// An object is locked if it or any ancestor has Locked set.
		/// </summary>
		public bool IsLocked()
		{
			return locked || (Parent != null && Parent.IsLocked());
		}

		[Browsable(false)]
		public GameObject Parent
		{
			get
			{
				return parent;
			}
			set
			{
				GameObject oldParent = parent;

				// Compares the new parent's scene with this object's scene.
				if (value != null && value.Scene != scene)
				{
					throw new InvalidOperationException("Can't change GameObject's parent to a parent from a different scene.");
				}

				// Assigning the current parent or the object itself does nothing.
				if (value != oldParent && value != this)
				{
					// A new parent that is a descendant of this object is ignored without an
					// error, so the tree cannot form a cycle.
					if (value == null || !value.Parents.Contains(this))
					{
						// Detaching to null clears rooted here; attaching copies rooted from the
						// new parent just before the list insert.
						if (value == null)
						{
							rooted = false;
						}

						if (oldParent != null)
						{
							// The removal runs the old parent's observer, which renumbers its
							// children and, if rooted, raises removal events that clear rooted
							// across this subtree.
							oldParent.children.Remove(this);
						}

						parent = value;

						if (parent != null)
						{
							// Copied from the new parent before the insert, and the insert's
							// before-added events set rooted again on the whole subtree when the
							// parent is rooted.
							rooted = parent.rooted;
							parent.children.Add(this);
						}

						// call native SceneNode handling AFTER our cache is up-to-date (otherwise scene nodes raise change events with outdated parent status)
						IntPtr parentHandle = parent != null ? parent.self : IntPtr.Zero;
						OnParentChanged_private(parentHandle);

						// UpdateStarted starts or stops the object to match the new parent, then
						// UpdateActive recomputes the active state from the new parent.
						UpdateStarted();
						UpdateActive();
					}
				}
			}
		}

		[Browsable(false)]
		public IEnumerable<GameObject> Parents
		{
			get
			{
				// Yields ancestors from the direct parent up to the top; the object itself is not
				// included.
				for (var parent = this.parent; parent != null; parent = parent.parent)
				{
					yield return parent;
				}
			}
		}

		[DoNotSerialize]
		[Browsable(false)]
		public Scene Scene
		{
			get
			{
				return scene;
			}
		}

		[Icon]
		[Browsable(true)]
		[Category("000.Game Object")]
		public virtual String Icon
		{
			get
			{
				return icon;
			}
			set
			{
				if (icon != value)
				{
					icon = value;
					OnChanged();
				}
			}
		}
		
		[Description("Show Icon in View")]
		[Category("000.Game Object")]
		[Browsable(true)]
		public virtual Boolean ShowIconInView
		{
			get
			{
				return showIconInView;
			}
			set
			{
				if (showIconInView != value)
				{
					showIconInView = value;
					OnChanged();
				}
			}
		}

		#endregion

		#region Object.Of

		/// <summary>
		/// Maps a game object to itself and a component to the game object it is attached to;
		/// anything else, including null, gives null.
		/// </summary>
		public static GameObject Of(object obj)
		{
			if (obj == null)
			{
				return null;
			}

			if (obj is GameObject)
			{
				return (GameObject)obj;
			}

			if (obj is Component)
			{
				return ((Component)obj).GameObject;
			}

			return null;
		}

		#endregion

		#region Translate / Rotate

		public enum Space
		{
			World,
			Object
		}

		public void Translate(Vector3 translation, Space space = Space.World)
		{
			// In object space the offset is first rotated by the world rotation, so moving along
			// the object's own axes follows its facing.
			if (space == Space.Object)
			{
				translation = WorldRotation * translation;
			}

			WorldPosition += translation;
		}

		public void Rotate(Quaternion rotation, Space space = Space.World)
		{
			if (space == Space.Object)
			{
				// In object space the rotation is applied after the current world rotation.
				WorldRotation = WorldRotation * rotation;
				return;
			}

			// In world space the new rotation is multiplied on the left, applying it about world
			// axes after the current rotation.
			WorldRotation = rotation * WorldRotation;
		}

		#endregion

		#region public Local(Position/Rotation/Scale)

		[Category("010.Transforms")]
		[Description("Object local translation, relative to it's parent.")]
		public Vector3 LocalPosition
		{
			get
			{
				// Local transform values are read from and written to the native node on each
				// access; nothing is cached on the managed side.
				return LocalPosition_private;
			}
			set
			{
				LocalPosition_private = value;
			}
		}

		[Description("Object local rotation quaternion, relative to it's parent.")]
		[Category("010.Transforms")]
		public Quaternion LocalRotation
		{
			get
			{
				return LocalRotation_private;
			}
			set
			{
				LocalRotation_private = value;
			}
		}

		[Category("010.Transforms")]
		[Description("Object local scale, relative to it's parent.")]
		public Vector3 LocalScale
		{
			get
			{
				return LocalScale_private;
			}
			set
			{
				LocalScale_private = value;
			}
		}

		#endregion
		#region public World(Position/Rotation)

		[Description("Object translation, relative to the world.")]
		[PropagateSerialization("LocalPosition")]
		[Category("010.Transforms")]
		[DoNotSerialize]
		public Vector3 WorldPosition
		{
			get
			{
				// World values are computed by the native node from its hierarchy; the property is
				// excluded from serialization and refers to LocalPosition instead.
				return WorldPosition_private;
			}
			set
			{
				WorldPosition_private = value;
			}
		}

		[PropagateSerialization("LocalRotation")]
		[Description("Object rotation quaternion, relative to the world.")]
		[DoNotSerialize]
		[Category("010.Transforms")]
		public Quaternion WorldRotation
		{
			get
			{
				return WorldRotation_private;
			}
			set
			{
				WorldRotation_private = value;
			}
		}

		#endregion

		#region Helper properties

		[Browsable(false)]
		public Vector3 Front
		{
			get
			{
				// Front, Up and Right are the engine's unit axes rotated by the current world
				// rotation.
				return WorldRotation * Vector3.Front;
			}
		}

		[Browsable(false)]
		public Vector3 Up
		{
			get
			{
				return WorldRotation * Vector3.Up;
			}
		}

		[Browsable(false)]
		public Vector3 Right
		{
			get
			{
				return WorldRotation * Vector3.Right;
			}
		}

		#endregion

		#region Collision

		/// <summary>
		/// Collides the object with the given line (world space).
		/// </summary>
		/// <returns> If no collision returns null </returns>
		public PhysicsComponent.SceneCollisionResult CollideWithLine(Line3 line, int layerMask)
		{
			return PhysicsComponent.CollideObjectWithLine(this, line, layerMask);
		}

		/// <summary>
		/// Collides the object with the given line (world space).
		/// </summary>
		public IEnumerable<PhysicsComponent.SceneCollisionResult> CollideAllWithLine(Line3 line, int layerMask)
		{
			return PhysicsComponent.CollideAllObjectWithLine(this, line, layerMask);
		}

		#endregion

		/// <summary>
		/// Does nothing when the flag already has the requested value; otherwise writes through the
		/// Flags setter and then calls OnFlagsChanged with the old and new sets.
		/// </summary>
		public void SetFlag(FlagsType flag, bool value)
		{
			if (GetFlag(flag) != value)
			{
				// Captured before the change so OnFlagsChanged can see which bits differ.
				FlagsType oldFlags = Flags;

				if (value)
				{
					Flags |= flag;
				}
				else
				{
					Flags &= (~flag);
				}

				if (oldFlags != Flags)
				{
					OnFlagsChanged(oldFlags, Flags);
				}
			}
		}

		public bool GetFlag(FlagsType flag)
		{
			return (Flags & flag) != 0;
		}

		[DoNotSerialize]
		[Browsable(false)]
		public bool KeepOnLoad
		{
			get
			{
				return GetFlag(FlagsType.KeepOnLoad);
			}
			set
			{
				SetFlag(FlagsType.KeepOnLoad, value);
			}
		}

		[Browsable(false)]
		[DoNotSerialize]
		public bool EditorOnly
		{
			get
			{
				return GetFlag(FlagsType.EditorOnly);
			}
			// Setting EditorOnly also drives KeepOnLoad and CanSave: true gives KeepOnLoad on and
			// CanSave off, false gives KeepOnLoad off and CanSave on, overwriting any earlier
			// values of those two flags.
			set
			{
				SetFlag(FlagsType.EditorOnly, value);
				SetFlag(FlagsType.KeepOnLoad, value);
				SetFlag(FlagsType.CanSave, !value);
			}
		}

		[DoNotSerialize]
		[Browsable(false)]
		public bool CanSave
		{
			get
			{
				return GetFlag(FlagsType.CanSave);
			}
			set
			{
				SetFlag(FlagsType.CanSave, value);
			}
		}

		protected virtual void OnFlagsChanged(FlagsType oldFlags, FlagsType newFlags)
		{
			// The effective render layers depend on EditorOnly, so a change of that flag refreshes
			// them and re-batches meshes.
			if (oldFlags.HasFlag(FlagsType.EditorOnly) != newFlags.HasFlag(FlagsType.EditorOnly))
			{
				OnRenderLayersChanged();
			}

			OnChanged();
		}

		protected virtual void OnChanged()
		{
			if (Changed != null)
				Changed(this, EventArgs.Empty);
		}

		protected virtual void OnLockedChanged()
		{
			// Components and children are told directly; the children's own Locked values are not
			// changed.
			foreach(var comp in components)
			{
				comp.OnLockedChanged();
			}
			foreach(var child in children)
			{
				child.OnLockedChanged();
			}
			OnChanged();
		}

		[Browsable(false)]
		public FlagsType Flags
		{
			get
			{
				return flags;
			}
			private set
			{
				// Only a real change is stored and raises Changed.
				if (flags != value)
				{
					flags = value;

					OnChanged();
				}
			}
		}

		#region GameObject - WorldToObject
		
		/// <summary>
		/// Creates a line in object space from line in world space.
		/// </summary>
		public Line3 WorldToObject(Line3 line)
		{
			// Each end point is converted separately through the native WorldToObject.
			return new Line3(WorldToObject(line.Start), WorldToObject(line.End));
		}

		/// <summary>
		/// Creates a line in world space from line in object space.
		/// </summary>
		public Line3 ObjectToWorld(Line3 line)
		{
			return new Line3(ObjectToWorld(line.Start), ObjectToWorld(line.End));
		}

		#endregion

		#region Scene node user data (bv access)

		SceneNodeUserData sceneNodeUserData = new SceneNodeUserData();

		public SceneNodeUserData SceneNodeUserData
		{
			get
			{
				return sceneNodeUserData;
			}
		}

		/// <summary>
		/// The getter returns the effective layers stored in the native user data, which read as
		/// "EditorOnly" while that flag is set, while the setter compares against the field that
		/// holds the layers requested by the caller.
		/// </summary>
		public string RenderLayers
		{
			get
			{
				return sceneNodeUserData.RenderLayers;
			}
			set
			{
				if (renderLayers != value)
				{
					renderLayers = value;
					OnRenderLayersChanged();
				}
			}
		}

		void OnRenderLayersChanged()
		{
			// EditorOnly overrides the requested layers; the requested value is kept in
			// renderLayers and comes back once the flag is cleared.
			sceneNodeUserData.RenderLayers = EditorOnly ? "EditorOnly" : renderLayers;

			// When the scene uses static batching, every mesh component in this subtree is handed
			// back for re-batching so batches follow the new layers.
			if (this.Scene.StaticBatchingComponent != null)
			{
				var meshComponents = AllComponents.OfType<MeshComponent>();
				this.Scene.StaticBatchingComponent.RebatchMeshes(meshComponents);
			}
		}

		public StaticBatchingHintEnum StaticBatchingHint
		{
			get
			{
				return sceneNodeUserData.StaticBatchingHint;
			}
			set
			{
				// A changed hint marks all meshes in this subtree so the batching component
				// reconsiders them.
				if (sceneNodeUserData.StaticBatchingHint != value)
				{
					sceneNodeUserData.StaticBatchingHint = value;

					if (this.Scene.StaticBatchingComponent != null)
					{
						this.Scene.StaticBatchingComponent.TouchMeshes(AllComponents.OfType<MeshComponent>());
					}
				}
			}
		}

		public StaticBatchingHintEnum GetResolvedBatchingHint()
		{
			// Inherited climbs the parent chain; a top-level object whose hint is Inherited
			// resolves to Dynamic.
			if (sceneNodeUserData.StaticBatchingHint == StaticBatchingHintEnum.Inherited)
			{
				if (Parent == null)
				{
					return StaticBatchingHintEnum.Dynamic;
				}

				return Parent.GetResolvedBatchingHint();
			}

			return sceneNodeUserData.StaticBatchingHint;
		}

		#endregion

		#region IVolatileObject<GameObject> implementation

		ValueChangedEventHandler<GameObject> referenceChanged;

		/// <summary>
		/// Custom accessors store handlers in the private delegate field combined with
		/// Delegate.Combine and Delegate.Remove.
		/// </summary>
		event ValueChangedEventHandler<GameObject> IVolatileObject<GameObject>.ReferenceChanged
		{
			add
			{
				referenceChanged = (ValueChangedEventHandler<GameObject>)Delegate.Combine(referenceChanged, value);
			}
			remove
			{
				referenceChanged = (ValueChangedEventHandler<GameObject>)Delegate.Remove(referenceChanged, value);
			}
		}

		/// <summary>
		/// Raises the event with this object as the old reference and the given object as the new
		/// one.
		/// </summary>
		void IVolatileObject<GameObject>.OnReferenceChanged(GameObject newReference)
		{
			if (referenceChanged != null)
			{
				referenceChanged(this, new ValueChangedEventArgs<GameObject>(this, newReference));
			}
		}

		#endregion 

		#region Native<->Managed bindings

		[DoNotSerialize]
		IntPtr INativeReference.Self
		{
			get
			{
				return self;
			}
		}


#region Native Methods declaration

[DllImport("nativeengine", EntryPoint = "GameObject_Destruct", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_Destruct(IntPtr self);

[DllImport("nativeengine", EntryPoint = "GameObject_Construct", CallingConvention = CallingConvention.Cdecl)]
private static extern IntPtr GameObject_Construct();

[DllImport("nativeengine", EntryPoint = "GameObject_BindToExistingSceneNode", CallingConvention = CallingConvention.Cdecl)]
private static extern IntPtr GameObject_BindToExistingSceneNode(IntPtr self, IntPtr sceneNode, [MarshalAs(UnmanagedType.U1)] bool seal);

[DllImport("nativeengine", EntryPoint = "GameObject_CreateChildrenFromExistingSceneNode", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_CreateChildrenFromExistingSceneNode(IntPtr self, CreateChildFunction createChild, CreateComponentFunction createComponent, ChildIsAlreadyCreatedFunction childIsAlreadyCreated);

[DllImport("nativeengine", EntryPoint = "GameObject_BindToNewSceneNode", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_BindToNewSceneNode(IntPtr self);

[DllImport("nativeengine", EntryPoint = "GameObject_GetSceneNodes_private", CallingConvention = CallingConvention.Cdecl)]
private static extern int GameObject_GetSceneNodes_private(IntPtr self, IntPtr nodesPointer, int max);

[DllImport("nativeengine", EntryPoint = "GameObject_FindNativeSceneNode_private", CallingConvention = CallingConvention.Cdecl)]
private static extern IntPtr GameObject_FindNativeSceneNode_private(IntPtr self, string name);

[DllImport("nativeengine", EntryPoint = "GameObject_SetNativeSceneNodePropertyBool_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetNativeSceneNodePropertyBool_private(IntPtr sceneNode, string name, [MarshalAs(UnmanagedType.U1)] bool value);

[DllImport("nativeengine", EntryPoint = "GameObject_SetNativeSceneNodePropertyInt_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetNativeSceneNodePropertyInt_private(IntPtr sceneNode, string name, int value);

[DllImport("nativeengine", EntryPoint = "GameObject_SetNativeSceneNodePropertyFloat_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetNativeSceneNodePropertyFloat_private(IntPtr sceneNode, string name, float value);

[DllImport("nativeengine", EntryPoint = "GameObject_SetNativeSceneNodePropertyVector3_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetNativeSceneNodePropertyVector3_private(IntPtr sceneNode, string name, IntPtr value);

[DllImport("nativeengine", EntryPoint = "GameObject_SetNativeSceneNodePropertyQuaternion_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetNativeSceneNodePropertyQuaternion_private(IntPtr sceneNode, string name, IntPtr value);

[DllImport("nativeengine", EntryPoint = "GameObject_OnParentChanged_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_OnParentChanged_private(IntPtr self, IntPtr newParent);

[DllImport("nativeengine", EntryPoint = "GameObject_OnNameChanged_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_OnNameChanged_private(IntPtr self, string name);

[DllImport("nativeengine", EntryPoint = "GameObject_LoadBDAE", CallingConvention = CallingConvention.Cdecl)]
private static extern IntPtr GameObject_LoadBDAE(string filePath, [MarshalAs(UnmanagedType.U1)] bool lowDetail);

[DllImport("nativeengine", EntryPoint = "GameObject_GetSceneNode_private", CallingConvention = CallingConvention.Cdecl)]
private static extern IntPtr GameObject_GetSceneNode_private(IntPtr self);

[DllImport("nativeengine", EntryPoint = "GameObject_SetSceneNodeUserData", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetSceneNodeUserData(IntPtr self, IntPtr userData);

[DllImport("nativeengine", EntryPoint = "GameObject_SetLocalPosition_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetLocalPosition_private(IntPtr self, IntPtr value);

[DllImport("nativeengine", EntryPoint = "GameObject_GetLocalPosition_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_GetLocalPosition_private(IntPtr self, IntPtr ret);

[DllImport("nativeengine", EntryPoint = "GameObject_SetLocalRotation_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetLocalRotation_private(IntPtr self, IntPtr value);

[DllImport("nativeengine", EntryPoint = "GameObject_GetLocalRotation_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_GetLocalRotation_private(IntPtr self, IntPtr ret);

[DllImport("nativeengine", EntryPoint = "GameObject_SetLocalScale_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetLocalScale_private(IntPtr self, IntPtr value);

[DllImport("nativeengine", EntryPoint = "GameObject_GetLocalScale_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_GetLocalScale_private(IntPtr self, IntPtr ret);

[DllImport("nativeengine", EntryPoint = "GameObject_SetEnabled_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetEnabled_private(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool value);

[DllImport("nativeengine", EntryPoint = "GameObject_IsEnabled_private", CallingConvention = CallingConvention.Cdecl)]
[return: MarshalAs(UnmanagedType.U1)]
private static extern bool GameObject_IsEnabled_private(IntPtr self);

[DllImport("nativeengine", EntryPoint = "GameObject_SetWorldPosition_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetWorldPosition_private(IntPtr self, IntPtr value);

[DllImport("nativeengine", EntryPoint = "GameObject_GetWorldPosition_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_GetWorldPosition_private(IntPtr self, IntPtr ret);

[DllImport("nativeengine", EntryPoint = "GameObject_SetWorldRotation_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_SetWorldRotation_private(IntPtr self, IntPtr value);

[DllImport("nativeengine", EntryPoint = "GameObject_GetWorldRotation_private", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_GetWorldRotation_private(IntPtr self, IntPtr ret);

[DllImport("nativeengine", EntryPoint = "GameObject_ObjectToWorld", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_ObjectToWorld(IntPtr self, IntPtr vector3, IntPtr ret);

[DllImport("nativeengine", EntryPoint = "GameObject_WorldToObject", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_WorldToObject(IntPtr self, IntPtr vector3, IntPtr ret);

[DllImport("nativeengine", EntryPoint = "GameObject_OffsetFromCamera", CallingConvention = CallingConvention.Cdecl)]
private static extern void GameObject_OffsetFromCamera(IntPtr self, float offset);
#endregion

		/// <summary>
		/// Native object handle; IntPtr.Zero means not constructed yet or already released.
		/// </summary>
		[DoNotSerialize]
		private IntPtr self;

		/// <summary>
		/// Raised only from Dispose2 with disposing true; the constructor subscribes
		/// GameObject_Disposing to it.
		/// </summary>
		protected event System.Action Disposing;

		protected void InitSelf(IntPtr _self)
		{
			this.self = _self;
		}

		private bool disposed;

		void CloseHandle()
		{
			// The handle is cleared before GameObject_Destruct runs, so a second call, whether
			// from Dispose or the finalizer, finds zero and does nothing.
			if (self != IntPtr.Zero)
			{
				var tmp = self;
				self = IntPtr.Zero;
				GameObject_Destruct(tmp);
			}
		}

		/// <summary>
		/// Suppressing finalization afterwards stops the finalizer from running Dispose2 again for
		/// this object.
		/// </summary>
		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposed flag makes repeated calls harmless; the finalizer path skips the managed
		/// teardown and only releases the native handle.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if (!this.disposed)
			{
				// Managed teardown, such as detaching and destroying children and components, runs
				// only on explicit disposal and not from the finalizer.
				if (disposing)
				{
					var n = Disposing;
					if (n != null)
						n();
				}

				CloseHandle();
				disposed = true;
			}
		}

		/// <summary>
		/// Reached only when Dispose was never called, and releases just the native object.
		/// </summary>
		~GameObject()
		{
			Dispose2(false);
		}

		/// <summary>
		/// InitNative calls this before binding, so self is set before any other native call.
		/// </summary>
		protected virtual void ConstructNative()
		{
			InitSelf(GameObject_Construct());
		}

		public string BindToExistingSceneNode(IntPtr sceneNode, [MarshalAs(UnmanagedType.U1)] bool seal) {
			string ret = null;
			// The native call returns a pointer to a native ANSI string, which is copied into a
			// managed string here and becomes the object's name.
			ret = Marshal.PtrToStringAnsi(GameObject_BindToExistingSceneNode(((INativeReference)this).Self, sceneNode, seal));
			return ret;
		}

		public void CreateChildrenFromExistingSceneNode(CreateChildFunction createChild, CreateComponentFunction createComponent, ChildIsAlreadyCreatedFunction childIsAlreadyCreated) {
			GameObject_CreateChildrenFromExistingSceneNode(((INativeReference)this).Self, createChild, createComponent, childIsAlreadyCreated);
		}

		public void BindToNewSceneNode() {
			GameObject_BindToNewSceneNode(((INativeReference)this).Self);
		}

		protected int GetSceneNodes_private(IntPtr nodesPointer, int max) {
			return GameObject_GetSceneNodes_private(((INativeReference)this).Self, nodesPointer, max);
		}

		protected IntPtr FindNativeSceneNode_private(string name) {
			return GameObject_FindNativeSceneNode_private(((INativeReference)this).Self, name);
		}

		protected static void SetNativeSceneNodePropertyBool_private(IntPtr sceneNode, string name, [MarshalAs(UnmanagedType.U1)] bool value) {
			GameObject_SetNativeSceneNodePropertyBool_private(sceneNode, name, value);
		}

		protected static void SetNativeSceneNodePropertyInt_private(IntPtr sceneNode, string name, int value) {
			GameObject_SetNativeSceneNodePropertyInt_private(sceneNode, name, value);
		}

		protected static void SetNativeSceneNodePropertyFloat_private(IntPtr sceneNode, string name, float value) {
			GameObject_SetNativeSceneNodePropertyFloat_private(sceneNode, name, value);
		}

		protected static void SetNativeSceneNodePropertyVector3_private(IntPtr sceneNode, string name, Vector3 value) {
			unsafe {
				// The vector is passed by address of the by-value parameter, so the pointer is
				// only valid while the native call runs.
				GameObject_SetNativeSceneNodePropertyVector3_private(sceneNode, name, (IntPtr)(&value));
			}
		}

		protected static void SetNativeSceneNodePropertyQuaternion_private(IntPtr sceneNode, string name, Quaternion value) {
			unsafe {
				GameObject_SetNativeSceneNodePropertyQuaternion_private(sceneNode, name, (IntPtr)(&value));
			}
		}

		protected void OnParentChanged_private(IntPtr newParent) {
			GameObject_OnParentChanged_private(((INativeReference)this).Self, newParent);
		}

		protected void OnNameChanged_private(string name) {
			GameObject_OnNameChanged_private(((INativeReference)this).Self, name);
		}

		public static IntPtr LoadBDAE(string filePath, [MarshalAs(UnmanagedType.U1)] bool lowDetail) {
			return GameObject_LoadBDAE(filePath, lowDetail);
		}

		protected IntPtr GetSceneNode_private() {
			return GameObject_GetSceneNode_private(((INativeReference)this).Self);
		}

		public void SetSceneNodeUserData(IntPtr userData) {
			GameObject_SetSceneNodeUserData(((INativeReference)this).Self, userData);
		}

		protected void SetEnabled_private([MarshalAs(UnmanagedType.U1)] bool value) {
			GameObject_SetEnabled_private(((INativeReference)this).Self, value);
		}

		protected bool IsEnabled_private() {
			return GameObject_IsEnabled_private(((INativeReference)this).Self);
		}

		#region ObjectToWorld/WorldToObject

		public Vector3 ObjectToWorld(Vector3 vector3) {
			Vector3 ret;
			ret = default(Vector3);
			unsafe {
				// The native side writes its result through the pointer to ret; ret is zeroed
				// first so it holds a defined value before the call.
				GameObject_ObjectToWorld(((INativeReference)this).Self, (IntPtr)(&vector3), (IntPtr)(&ret));
			}
			return ret;
		}

		public Vector3 WorldToObject(Vector3 vector3) {
			Vector3 ret;
			ret = default(Vector3);
			unsafe {
				GameObject_WorldToObject(((INativeReference)this).Self, (IntPtr)(&vector3), (IntPtr)(&ret));
			}
			return ret;
		}

		#endregion

		public void OffsetFromCamera(float offset) {
			GameObject_OffsetFromCamera(((INativeReference)this).Self, offset);
		}

		#region Transform accessors

		protected Vector3 LocalPosition_private {
			get {
				Vector3 ret;
				ret = default(Vector3);
				unsafe {
					// All transform accessors follow this pattern: getters pass the address of a
					// local for native code to fill, setters pass the address of the incoming
					// value.
					GameObject_GetLocalPosition_private(((INativeReference)this).Self, (IntPtr)(&ret));
				}
				return ret;
			}
			set {
				unsafe {
					GameObject_SetLocalPosition_private(((INativeReference)this).Self, (IntPtr)(&value));
				}
			}
		}

		protected Quaternion LocalRotation_private {
			get {
				Quaternion ret;
				ret = default(Quaternion);
				unsafe {
					GameObject_GetLocalRotation_private(((INativeReference)this).Self, (IntPtr)(&ret));
				}
				return ret;
			}
			set {
				unsafe {
					GameObject_SetLocalRotation_private(((INativeReference)this).Self, (IntPtr)(&value));
				}
			}
		}

		protected Quaternion WorldRotation_private {
			get {
				Quaternion ret;
				ret = default(Quaternion);
				unsafe {
					GameObject_GetWorldRotation_private(((INativeReference)this).Self, (IntPtr)(&ret));
				}
				return ret;
			}
			set {
				unsafe {
					GameObject_SetWorldRotation_private(((INativeReference)this).Self, (IntPtr)(&value));
				}
			}
		}

		protected Vector3 WorldPosition_private {
			get {
				Vector3 ret;
				ret = default(Vector3);
				unsafe {
					GameObject_GetWorldPosition_private(((INativeReference)this).Self, (IntPtr)(&ret));
				}
				return ret;
			}
			set {
				unsafe {
					GameObject_SetWorldPosition_private(((INativeReference)this).Self, (IntPtr)(&value));
				}
			}
		}

		protected Vector3 LocalScale_private {
			get {
				Vector3 ret;
				ret = default(Vector3);
				unsafe {
					GameObject_GetLocalScale_private(((INativeReference)this).Self, (IntPtr)(&ret));
				}
				return ret;
			}
			set {
				unsafe {
					GameObject_SetLocalScale_private(((INativeReference)this).Self, (IntPtr)(&value));
				}
			}
		}

		#endregion

		[DoNotSerialize]
		[Browsable(false)]
		public TemplateInstance TemplateInstance
		{
			get
			{
				return templateInstance;
			}
			set
			{
				// Assigning an instance also copies its template into Template; SourceTemplate is
				// filled only the first time, so it keeps the first template seen, and setting
				// null leaves both as they are.
				if (templateInstance != value)
				{
					templateInstance = value;

					if (templateInstance != null)
					{
						Template = templateInstance.Template;

						if (SourceTemplate == null)
						{
							SourceTemplate = Template;
						}
					}

					OnChanged();
				}
			}
		}

		[Browsable(false)]
		[DoNotSerialize]
		public BaseTemplate Template { get; private set; }

		[Browsable(false)]
		[DoNotSerialize]
		public TemplateInstance SourceTemplateInstance
		{
			get
			{
				if (templateInstance == null)
				{
					return null;
				}

				// The lookup of the source instance for this object is left to TemplateInstance.
				return templateInstance.GetSourceInstance(this);
			}
		}

		[DoNotSerialize]
		[Browsable(false)]
		public BaseTemplate SourceTemplate { get; private set; }

		#endregion

		#region Properties accessors

		public void SetValue(String propertyName, object value)
		{
			SetValue(EvenMoreType.GetPropertySetter(GetType(), propertyName), value);
		}

		public void SetValue(BasePropertySetter property, object value)
		{
			SetValue(new PathProperty(Enumerable.Repeat(property, 1), GetType()), value);
		}

		public void SetValue(PathProperty path, object value)
		{
			// The value is applied first and then the path is recorded as overridden through the
			// template instance, which may replace the set through the ref argument.
			path.SetValue(this, value);

			if (OverridenValues == null)
			{
				OverridenValues = new HashSet<PathProperty>();
			}

			TemplateInstance.AddOverridenValueFromProperty(path, ref OverridenValues);
		}

		public void SetAsOverriden(String propertyName)
		{
			SetAsOverriden(EvenMoreType.GetPropertySetter(GetType(), propertyName));
		}

		public void SetAsOverriden(BasePropertySetter property)
		{
			SetAsOverriden(new PathProperty(Enumerable.Repeat(property, 1), GetType()));
		}

		public void SetAsOverriden(PathProperty path)
		{
			// The set is created lazily so the template instance always gets a non-null set to add
			// to.
			if (OverridenValues == null)
			{
				OverridenValues = new HashSet<PathProperty>();
			}

			TemplateInstance.AddOverridenValueFromProperty(path, ref OverridenValues);
		}

		public object GetValue(String propertyName)
		{
			bool isOverriden;
			return GetValue(propertyName, out isOverriden);
		}

		public object GetValue(String propertyName, out bool isOverridenValue)
		{
			return GetValue(EvenMoreType.GetPropertySetter(GetType(), propertyName), out isOverridenValue);
		}

		public object GetValue(BasePropertySetter property)
		{
			bool isOverriden;
			return GetValue(property, out isOverriden);
		}

		public object GetValue(BasePropertySetter property, out bool isOverriden)
		{
			return GetValue(new PathProperty(Enumerable.Repeat(property, 1), GetType()), out isOverriden);
		}

		public object GetValue(PathProperty path)
		{
			bool isOverriden;
			return GetValue(path, out isOverriden);
		}

		public object GetValue(PathProperty path, out bool isOverridenValue)
		{
			// Overridden means the exact path is in OverridenValues; the returned value is read
			// from the object either way.
			isOverridenValue = OverridenValues == null ? false : OverridenValues.Contains(path);

			return path.GetValue(this);
		}

		public bool IsOverriden(String propertyName)
		{
			bool isOverriden;
			// IsOverriden reads the value only to obtain the overridden flag and discards the
			// value itself.
			GetValue(propertyName, out isOverriden);
			return isOverriden;
		}

		public bool IsOverriden(BasePropertySetter property)
		{
			bool isOverriden;
			GetValue(new PathProperty(Enumerable.Repeat(property, 1), GetType()), out isOverriden);
			return isOverriden;
		}

		public bool IsOverriden(PathProperty path)
		{
			bool isOverriden;
			GetValue(path, out isOverriden);
			return isOverriden;
		}

		public void SetIgnoreAutoDiff(String propertyName, bool ignores)
		{
			SetIgnoreAutoDiff(EvenMoreType.GetPropertySetter(GetType(), propertyName), ignores);
		}

		public void SetIgnoreAutoDiff(BasePropertySetter property, bool ignores)
		{
			SetIgnoreAutoDiff(new PathProperty(Enumerable.Repeat(property, 1), GetType()), ignores);
		}

		public void SetIgnoreAutoDiff(PathProperty path, bool ignores)
		{
			// Adding creates the set on demand; removing the last entry drops it back to null, so
			// null and empty never both appear.
			if (ignores)
			{
				if(IgnoreAutoDiffValues == null)
				{
					IgnoreAutoDiffValues = new HashSet<PathProperty>();
				}
				IgnoreAutoDiffValues.Add(path);
			}
			else
			{
				if(IgnoreAutoDiffValues != null)
				{
					IgnoreAutoDiffValues.Remove(path);

					if(IgnoreAutoDiffValues.Count == 0)
					{
						IgnoreAutoDiffValues = null;
					}
				}
			}
		}

		public bool IgnoresAutoDiff(String propertyName)
		{
			return IgnoresAutoDiff(EvenMoreType.GetPropertySetter(GetType(), propertyName));
		}

		public bool IgnoresAutoDiff(BasePropertySetter property)
		{
			return IgnoresAutoDiff(new PathProperty(Enumerable.Repeat(property, 1), GetType()));
		}

		public bool IgnoresAutoDiff(PathProperty path)
		{
			if (IgnoreAutoDiffValues == null)
			{
				return false;
			}

			return IgnoreAutoDiffValues.Contains(path);
		}

		public void ResetToDefaultValue(String propertyName)
		{
			ResetToDefaultValue(EvenMoreType.GetPropertySetter(GetType(), propertyName));
		}

		public void ResetToDefaultValue(BasePropertySetter property)
		{
			ResetToDefaultValue(new PathProperty(Enumerable.Repeat(property, 1), GetType()));
		}

		public void ResetToDefaultValue(PathProperty path)
		{
			// Templated objects let the template instance restore the template's value; otherwise
			// only the override mark is removed and the current value stays.
			if(TemplateInstance != null)
			{
				TemplateInstance.ResetPropertyToDefault(this, path);
			}
			else
			{

				if (OverridenValues != null)
				{
					OverridenValues.Remove(path);

					if (OverridenValues.Count == 0)
					{
						OverridenValues = null;
					}
				}
			}
		}

		#endregion

		#region Template breaking / missing links

		public void ForceBreakAllTemplates()
		{
			// Breaks this object's template links and then recurses into every child, whether or
			// not the child is templated.
			if (TemplateInstance != null)
			{
				TemplateInstance.ForceBreakAllTemplates();
			}

			foreach (var child in children)
			{
				child.ForceBreakAllTemplates();
			}
		}

		public bool HasMissingLinks
		{
			get
			{
				// Missing links count only for templated objects: either a missing reference owned
				// by this object or a missing template anywhere in the instance.
				return IsTemplated && (TemplateInstance.MissingRefs.Any(x => x.ContainingObject == (object)this) || TemplateInstance.ContainsMissingTemplates);
			}
		}

		#endregion

		#region Native scene node properties

		internal IntPtr FindNativeSceneNode(string name)
		{
			return FindNativeSceneNode_private(name);
		}

		/// <summary>
		/// Picks the native setter from the declared type; the boxed value must be exactly that
		/// type for the unboxing cast, and other types are ignored.
		/// </summary>
		internal static void SetNativeSceneNodeProperty(Type type, IntPtr node, string propertyName, object value)
		{
			if (type == typeof(bool))
			{
				SetNativeSceneNodePropertyBool_private(node, propertyName, (bool)value);
			}
			else if (type == typeof(int))
			{
				SetNativeSceneNodePropertyInt_private(node, propertyName, (int)value);
			}
			else if (type == typeof(float))
			{
				SetNativeSceneNodePropertyFloat_private(node, propertyName, (float)value);
			}
			else if (type == typeof(Vector3))
			{
				SetNativeSceneNodePropertyVector3_private(node, propertyName, (Vector3)value);
			}
			else if (type == typeof(Quaternion))
			{
				SetNativeSceneNodePropertyQuaternion_private(node, propertyName, (Quaternion)value);
			}
		}

		#endregion

		#region IsTemplated / topmost template

		[Browsable(false)]
		public bool IsTemplated
		{
			get
			{
				return TemplateInstance != null;
			}
		}

		[Browsable(false)]
		public bool IsPartOfSubTemplate
		{
			get
			{
				return IsTemplated && TemplateInstance.IsPartOfSubInstance(this);
			}
		}

		[Browsable(false)]
		public bool IsRootOfSubTemplate
		{
			get
			{
				if (TemplateInstance == null)
				{
					return false;
				}

				var subTemplateInstance = TemplateInstance.GetSubInstance(this);

				return (subTemplateInstance != null) && (subTemplateInstance.IsTemplateRoot(this));
			}
		}

		[Browsable(false)]
		public bool IsRootOfBdae
		{
			get
			{
				return TemplateInstance != null && TemplateInstance.IsRootOfBdae(this);
			}
		}

		[Browsable(false)]
		public bool IsFromBdae
		{
			get
			{
				return TemplateInstance != null && TemplateInstance.IsFromBdae(this);
			}
		}

		[Browsable(false)]
		public bool IsTemplateRoot
		{
			get
			{
				return IsTemplated && TemplateInstance.IsTemplateRoot(this);
			}
		}

		[Browsable(false)]
		public bool IsAnyTemplateRoot
		{
			get
			{
				return IsTemplated && TemplateInstance.IsAnyTemplateRoot(this);
			}
		}

		[Browsable(false)]
		public bool IsSceneRoot
		{
			get
			{
				return GetFlag(FlagsType.IsSceneRoot);
			}
			internal set
			{
				SetFlag(FlagsType.IsSceneRoot, value);
				rooted = value;

				UpdateActive();
			}
		}

		[Browsable(false)]
		public bool IsStaticNode
		{
			get
			{
				return IsTemplated && TemplateInstance.IsStaticNode(this);
			}
		}

		public IEnumerable<TemplateInstance> GetInstanceList()
		{
			if (TemplateInstance != null)
			{
				return TemplateInstance.GetInstanceList(this);
			}

			return Enumerable.Empty<TemplateInstance>();
		}

		[Browsable(false)]
		public String TemplateLayer { get; set; }

		[DoNotSerialize]
		[Browsable(false)]
		public String EffectiveTemplateLayer
		{
			get
			{
				// An empty or null layer inherits the nearest ancestor's layer, so a top-level
				// object with no layer gives its own empty string.
				if (String.IsNullOrEmpty(TemplateLayer) && Parent != null)
				{
					return Parent.EffectiveTemplateLayer;
				}

				return TemplateLayer;
			}
		}

		#endregion

		#region Check (should be performed by SceneNode)

		/// <summary>
		/// -1 until the object is inserted into a parent's children list, whose observer then keeps
		/// it equal to the list position.
		/// </summary>
		private int cachedIndex = -1;

		private GameObject(Scene scene) : this(scene, IntPtr.Zero) { }

		/// <param name="scene">The scene where this GameObject will be.</param>
		/// <param name="sceneNode">A pointer to the scene node that will be used, or IntPtr.Zero to create a new one.</param>
		/// <param name="seal">True if scene node is never going to be edited, false otherwise.</param>
		private GameObject(Scene scene, IntPtr sceneNode, bool seal = false) {
			// Objects start enabled, saveable and with an empty template layer, before any native
			// work happens.
			if(scene == null)
			{
				throw new ArgumentNullException("scene");
			}

			this.scene = scene;

			enabled = true; // by default an object is enabled
			flags = FlagsType.CanSave;

			TemplateLayer = "";

			// Both lists report changes to this object through the ICollectionObserver callbacks.
			children = new ObservableList<GameObject>(this);
			components = new ObservableList<Component>(this);

			InitNative(sceneNode, seal);
		}

		/// <summary>
		/// Creates the native object, binds it to a scene node, and registers the managed teardown
		/// that runs on dispose.
		/// </summary>
		private void InitNative(IntPtr sceneNode, bool seal)
		{
			ConstructNative();

			// Binding to an existing node takes the name from that node; a new node keeps the name
			// field unset until Name is assigned.
			if (sceneNode != IntPtr.Zero)
			{
				name = BindToExistingSceneNode(sceneNode, seal);
			}
			else
			{
				BindToNewSceneNode();
			}

			// Hands the native side the handle of this object's SceneNodeUserData, which carries
			// render layers and batching hints.
			SetSceneNodeUserData(((INativeReference)sceneNodeUserData).Self);
			Disposing += () => GameObject_Disposing();
		}

		public string Path
		{
			get
			{
				// Built from the names of all ancestors, for example an object Car under World
				// gives "/World/Car".
				return (parent != null ? parent.Path : "" ) + "/" + Name;
			}
		}

		public GameObject FindObject(string path)
		{
			return FindObjects(path).FirstOrDefault();
		}

		public IEnumerable<GameObject> FindObjects(string path)
		{
			var pq = new PathQuery(path);

			// A query not supported for object-to-object lookups gives an empty result rather than
			// an error; FindComponents applies the same check for object-to-component lookups.
			if (!pq.IsSupported(PathObjectType.Object, PathObjectType.Object))
			{
				return Enumerable.Empty<GameObject>();
			}

			return pq.FindObjects(this);
		}

		public Component FindComponent(string path)
		{
			return FindComponents(path).FirstOrDefault();
		}

		public IEnumerable<Component> FindComponents(string path)
		{
			var pq = new PathQuery(path);

			if (!pq.IsSupported(PathObjectType.Object, PathObjectType.Component))
			{
				return Enumerable.Empty<Component>();
			}

			return pq.FindComponents(this);
		}

		/// <summary>
		/// Wraps an existing native node tree: the top node becomes go, nested game object nodes
		/// become children and other nodes become components.
		/// </summary>
		internal static GameObject CreateFromSceneNode(Scene scene, IntPtr sceneNode, GameObject parent, bool seal = false)
		{
			GameObject go = new GameObject(scene, sceneNode, seal);

			// if it has a parent, finish create automatically if parent was already created
			go.suspendCreate = parent == null;

			if(parent != null)
			{
				go.Parent = parent;
			}

			// The buffer is allocated once and reused by later calls.
			if (data == null)
			{
				data = new SceneNodeInfo[MaxTreeSceneNode];
			}

			unsafe
			{
				// The buffer is pinned so native code can write entries into it and the walk can
				// read them through a raw pointer.
				fixed (SceneNodeInfo* dataPointer = &data[0])
				{
					// The first entry written is go's own node, followed by its descendants in
					// pre-order.
					var dataCount = go.GetSceneNodes_private((IntPtr)dataPointer, MaxTreeSceneNode);

					// A count above the capacity means the tree did not fit, so creation is
					// aborted.
					if (dataCount > MaxTreeSceneNode)
					{
						throw new InvalidOperationException(string.Format("The harcoded limit '{0}' of object per SceneNode have been reached.", MaxTreeSceneNode));
					}

					// go is passed non-null, so the first entry is treated as go's own node and
					// only its nested nodes create new objects.
					if (dataCount > 0)
					{
						var ptr = dataPointer;
						CreateGameObjectFromSceneNode(ref go, &ptr, parent);
					}
				}
			}

			return go;
		}

		/// <summary>
		/// Reads one node of the pre-order list written by GetSceneNodes_private, where each entry
		/// is followed by the subtrees of its ChildrenCount children, and moves ptr past that
		/// subtree. When go is null the node is a game object node and a child game object of
		/// parent is created for it; otherwise the node is go's own. Game object nodes below become
		/// child game objects, other nodes become components of the game object they sit under.
		/// </summary>
		private static unsafe void CreateGameObjectFromSceneNode(ref GameObject go, SceneNodeInfo** ptr, GameObject parent)
		{
			// Copies the entry and advances the shared cursor before descending, so nested calls
			// read the following entries.
			SceneNodeInfo info = **ptr;
			(*ptr)++;

			if (go == null)
			{
				go = new GameObject(parent.Scene, info.Handle);
				go.Parent = parent;
			}

			CreateSceneNodeChildren(go, info.ChildrenCount, ptr);
		}

		private static unsafe void CreateSceneNodeChildren(GameObject go, int childrenCount, SceneNodeInfo** ptr)
		{
			for (int i = 0; i < childrenCount; i++)
			{
				SceneNodeInfo child = **ptr;
				// Game object entries are left for the recursive call to consume; other entries
				// are consumed here.
				if (child.Type == SceneNodeType.GameObject)
				{
					GameObject childObject = null;
					CreateGameObjectFromSceneNode(ref childObject, ptr, go);
				}
				else
				{
					(*ptr)++;
					// The native node handle is passed as the single constructor argument of the
					// new component.
					CreateComponentFromSceneNode(child, go);
					// Nodes under a component node still belong to the same game object.
					CreateSceneNodeChildren(go, child.ChildrenCount, ptr);
				}
			}
		}

		private static void CreateComponentFromSceneNode(SceneNodeInfo sceneNodesInfo, GameObject gameObject)
		{
			gameObject.AddComponent(ComponentTypeFromNodeType(sceneNodesInfo.Type), new object[] { sceneNodesInfo.Handle });
		}

		/// <summary>
		/// Maps native node types to component classes; any other type, including a game object
		/// node, throws.
		/// </summary>
		private static Type ComponentTypeFromNodeType(SceneNodeType nodeType)
		{
			switch (nodeType)
			{
				case SceneNodeType.EmbeddedAnimatorComponent:
					return typeof(EmbeddedAnimatorComponent);

				case SceneNodeType.MeshComponent:
					return typeof(MeshComponent);

				case SceneNodeType.PointLightComponent:
					return typeof(PointLightComponent);

				case SceneNodeType.DirectionalLightComponent:
					return typeof(DirectionalLightComponent);

				case SceneNodeType.LightComponent:
					return typeof(LightComponent);

				case SceneNodeType.CameraComponent:
					return typeof(CameraComponent);

				case SceneNodeType.BillboardComponent:
					return typeof(BillboardComponent);

				case SceneNodeType.ParticleSystemComponent:
					return typeof(ParticleSystemComponent);

				case SceneNodeType.ForceComponent:
					return typeof(ForceComponent);

				case SceneNodeType.SnapComponent:
					return typeof(SnapComponent);

				default:
					throw new InvalidOperationException("Invalid SceneNode type.");
			}
		}

		/// <summary>
		/// Sequential layout so the struct matches the entries the native side writes into the
		/// buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct SceneNodeInfo
		{
			public SceneNodeType Type;
			public int ChildrenCount;
			public IntPtr Handle;
		}

		/// <summary>
		/// The callbacks below read the top of this stack as the parent; Peek on an empty stack
		/// throws InvalidOperationException.
		/// </summary>
		private static System.Collections.Generic.Stack<GameObject> CreateChildParentStack = new Stack<GameObject>();
		public delegate void CreateChildFunction(IntPtr bindToSceneNode);
		public delegate void CreateComponentFunction(string typeName, IntPtr bindToSceneNode);
		public delegate bool ChildIsAlreadyCreatedFunction(IntPtr sceneNode);

		/// <summary>
		/// Static fields keep the callback delegates reachable for as long as native code may call
		/// them.
		/// </summary>
		private static CreateChildFunction CreateChildDelegate = new CreateChildFunction(CreateChild);
		private static CreateComponentFunction CreateComponentDelegate = new CreateComponentFunction(CreateComponent);
		private static ChildIsAlreadyCreatedFunction ChildIsAlreadyCreatedDelegate = new ChildIsAlreadyCreatedFunction(ChildIsAlreadyCreated);

		[MonoTouch.MonoPInvokeCallback(typeof(CreateChildFunction))]
		private static void CreateChild(IntPtr bindToSceneNode)
		{
			// Builds a child object for the native node under the object on top of the stack, then
			// reads its nested nodes as well.
			var parent = CreateChildParentStack.Peek();

			CreateFromSceneNode(parent.Scene, bindToSceneNode, parent);
		}

		[MonoTouch.MonoPInvokeCallback(typeof(CreateComponentFunction))]
		private static void CreateComponent(string typeName, IntPtr bindToSceneNode)
		{
			// The component type is resolved from its name; the node handle becomes the
			// constructor argument.
			CreateChildParentStack.Peek().AddComponent(typeName, new object[] { bindToSceneNode });
		}

		[MonoTouch.MonoPInvokeCallback(typeof(ChildIsAlreadyCreatedFunction))]
		private static bool ChildIsAlreadyCreated(IntPtr sceneNode)
		{
			return CreateChildParentStack.Peek().ChildHasSceneNode(sceneNode);
		}

		/// <summary>
		/// A node counts as present if a direct child is bound to it or a SceneNodeComponent
		/// reports owning it; deeper descendants are not searched.
		/// </summary>
		private bool ChildHasSceneNode(IntPtr sceneNode)
		{
			foreach (var child in children)
			{
				if (child.GetSceneNode_private() == sceneNode)
				{
					return true;
				}
			}

			foreach (var component in components.OfType<SceneNodeComponent>())
			{
				if (component.HasSceneNode(sceneNode))
				{
					return true;
				}
			}

			return false;
		}

		void UpdateActive(bool forceRootUpdate = false)
		{
			var wasActive = active;

			// An object is active only when it is created, enabled, and either a scene root or
			// under an active parent.
			active = created && enabled && (IsSceneRoot || (parent != null && parent.active));

			if (wasActive != active || forceRootUpdate)
			{
				// The walk always includes this object and descends only through enabled, created
				// objects whose active value differs, each receiving this object's new value; for
				// example disabling A sets A and its enabled children inactive and stops at
				// already inactive ones.
				foreach (var go in EnumerateRecursively(o => o == this || (o.enabled && o.created && o.active != active)))
				{
					go.active = active;
					go.OnChanged();

					for (int i = 0; i < go.components.Count; i++)
					{
						go.components[i].UpdateActive();
					}
				}
			}
		}

		void UpdateStarted()
		{
			if (!created)
			{
				return;
			}

			// After a reparent, an object that is created but not started starts and post-starts
			// when its new parent has started.
			if (!started && parent != null && parent.started)
			{
				OnStart();
				OnPostStart();
			}
			else if (started)
			{
				// A started object whose new parent is missing or not started is stopped; the stop
				// is not forced, so KeepOnLoad objects stay started.
				if (parent == null || !parent.started)
				{
					OnStop();
				}
			}
		}

		/// <summary>
		/// Each guard below makes this a no-op, so it may be called repeatedly and on any object;
		/// progress, when given, receives the running fraction of children done.
		/// </summary>
		void OnCreate(IProgress<float> progress = null)
		{
			// Objects under an uncreated parent wait; the parent's own OnCreate reaches them
			// through its children loop.
			if (parent != null && !parent.created)
			{
				return;
			}

			if (created)
			{
				return;
			}

			if (destroyed)
			{
				return;
			}

			if (suspendCreate)
			{
				return;
			}

			// Set before children are visited so their parent check passes.
			created = true;

			for (int i = 0; i < components.Count; i++)
			{
				components[i].InvokeCreate();
			}

			// Each child adds an equal share, for example 4 children report 0.25, 0.5, 0.75 and
			// 1.0; without children nothing is reported.
			var childProgress = children.Count > 0 ? 1f / children.Count : 0;
			var accumulatedChildProgress = 0f;

			for (var i = 0; i < children.Count; i++)
			{
				children[i].OnCreate();

				if (progress != null)
				{
					accumulatedChildProgress += childProgress;
					progress.Report(accumulatedChildProgress);
				}
			}

			// Children ran UpdateActive while this object was not yet active, so the forced pass
			// pushes the final state down the whole subtree even when this object's own value did
			// not change.
			UpdateActive(true);
		}

		/// <summary>
		/// Only created, not yet destroyed objects are torn down; the subtree is disabled and
		/// force-stopped before components are destroyed.
		/// </summary>
		void OnDestroy()
		{
			if(!created || destroyed)
			{
				return;
			}

			Enabled = false;

			OnStop(true);

			// destroy in reverse order

			foreach (var go in EnumerateRecursively(o => o.created && !o.destroyed).Reverse())
			{
				// The reversed pre-order visits later and deeper objects first, and each object's
				// components are destroyed from last to first.
				go.created = false;
				go.destroyed = true;

				for (int i = go.components.Count - 1; i >= 0 ; i--)
				{
					go.components[i].InvokeDestroy();
				}
			}
		}

		/// <summary>
		/// Starts this object and then its children; a parentless object starts only when it is a
		/// scene root and the scene has started.
		/// </summary>
		internal void OnStart(IProgress<float> progress = null)
		{
			bool selfIsRootAndSceneIsStarted = IsSceneRoot && scene.Started;

			if (created && !started && (selfIsRootAndSceneIsStarted || (parent != null && parent.started)))
			{
				for (int j = 0; j < components.Count; j++)
				{
					var component = components[j];
					component.InvokeStart();
				}

				// Set after the components start and before the children, since each child's
				// OnStart checks that its parent has started.
				started = true;

				var childProgress = children.Count > 0 ? 1f / children.Count : 0;
				var accumulatedChildProgress = 0f;

				for (var i = 0; i < children.Count; i++)
				{
					children[i].OnStart();

					if (progress != null)
					{
						accumulatedChildProgress += childProgress;
						progress.Report(accumulatedChildProgress);
					}
				}
			}
		}

		/// <summary>
		/// Mirrors OnStart one phase later: it requires started, and for non-roots a post-started
		/// parent.
		/// </summary>
		internal void OnPostStart(IProgress<float> progress = null)
		{
			bool selfIsRootAndSceneIsStarted = IsSceneRoot && scene.Started;

			if (created && started && !postStarted && (selfIsRootAndSceneIsStarted || (parent != null && parent.postStarted)))
			{
				for (int j = 0; j < components.Count; j++)
				{
					var component = components[j];
					component.InvokePostStart();
				}

				postStarted = true;

				var childProgress = children.Count > 0 ? 1f / children.Count : 0;
				var accumulatedChildProgress = 0f;

				for (var i = 0; i < children.Count; i++)
				{
					children[i].OnPostStart();

					if (progress != null)
					{
						accumulatedChildProgress += childProgress;
						progress.Report(accumulatedChildProgress);
					}
				}
			}
		}

		/// <summary>
		/// Stops children from last to first before this object's components, which also stop from
		/// last to first.
		/// </summary>
		internal void OnStop(bool force = false)
		{
			if (started)
			{
				// KeepOnLoad skips the stop unless forced; a KeepOnLoad child of a stopped parent
				// also stays started.
				if (!KeepOnLoad || force)
				{
					for (int i = children.Count - 1; i >= 0; i--)
					{
						children[i].OnStop(force);
					}

					// Cleared between the children and the components, so components stopping
					// already see this object as not started.
					started = false;
					postStarted = false;

					for (int i = components.Count - 1; i >= 0 ; i--)
					{
						components[i].InvokeStop();
					}
				}
			}
		}

		/// <summary>
		/// Does nothing unless creation was suspended; the three phases then share the progress
		/// range in thirds starting at 0, 0.33 and 0.66.
		/// </summary>
		public void FinishCreate(IProgress<float> progress = null)
		{
			if(suspendCreate)
			{
				suspendCreate = false;

				OnCreate(ChildProgress.FromParent(progress, 0, 0.33f));
				OnStart(ChildProgress.FromParent(progress, 0.33f, 0.33f));
				OnPostStart(ChildProgress.FromParent(progress, 0.66f, 0.33f));
			}
		}

		/// <summary>
		/// Puts a scene root back into the suspended state so FinishCreate can run its create and
		/// start phases again.
		/// </summary>
		internal void Uncreate()
		{
			if (!IsSceneRoot)
			{
				throw new InvalidOperationException("Can only suspend scene root");
			}

			if (started)
			{
				OnStop(false);
			}

			// Only this object's flags are reset here; descendants keep their own created and
			// started values.
			created = false;
			started = false;
			postStarted = false;

			suspendCreate = true;
		}

		[DoNotSerialize]
		public bool Active
		{
			get
			{
				return active;
			}
		}

		[DoNotSerialize]
		public bool Destroyed
		{
			get
			{
				return destroyed;
			}
		}

		#endregion
	}
}
