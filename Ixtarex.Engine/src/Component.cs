/*
 * Base behavior attached to a GameObject, taking its owner from ConstructorOwnerStack at
 * construction and its activity from both its own Enabled flag and the owner's Active state.
 * Lifecycle runs through the internal Invoke* methods, which check private flags, bracket the work
 * in Scene Begin/End calls, and then call the static Events delegates that reach the virtual On*
 * hooks. Changes to icon, activity, lock state or template raise Changed. Property access by name,
 * setter or PathProperty converges on the PathProperty overloads, which track overridden and
 * auto-diff-ignored paths in lazily created sets. Routed events treat the owning GameObject as
 * this node's parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Ixtarex.Engine;
using Ixtarex.Logs;
using Ixtarex.Util;
using JsonFx.Json;
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
	[System.Diagnostics.DebuggerDisplay("{Path}")]
	public abstract class Component : IVolatileObject<Component>, IEngineFriendComponent, IRoutedEventNode
	{
		/// <summary>
		/// One delegate per lifecycle step, built once in the static constructor; because a nested
		/// class can reach its outer type's protected members, Create and Destroy can call the
		/// protected OnCreate and OnDestroy.
		/// </summary>
		public static class Events
		{
			static Events()
			{
				Create = GetSafeAction(c => c.OnCreate(), ComponentEventType.Create);
				Start = GetSafeAction(c => c.OnStart(), ComponentEventType.Start);
				PostStart = GetSafeAction(c => c.OnPostStart(), ComponentEventType.PostStart);
				Activate = GetSafeAction(c => c.OnActivate(), ComponentEventType.Activate);
				Deactivate = GetSafeAction(c => c.OnDeactivate(), ComponentEventType.Deactivate);
				Update = GetSafeAction(c => c.OnUpdate(), ComponentEventType.Update);
				EditorUpdate = GetSafeAction(c => c.OnEditorUpdate(), ComponentEventType.EditorUpdate);
				ConstantUpdate = GetSafeAction(c => c.OnConstantUpdate(), ComponentEventType.ConstantUpdate);
				PostUpdate = GetSafeAction(c => c.OnPostUpdate(), ComponentEventType.PostUpdate);
				Stop = GetSafeAction(c => c.OnStop(), ComponentEventType.Stop);
				Destroy = GetSafeAction(c => c.OnDestroy(), ComponentEventType.Destroy);
			}

			private static Action<Component> GetSafeAction(Action<Component> action, ComponentEventType eventType)
			{
				return action;
			}

			/// <summary>
			/// Static, so subscribers hear about the events of every component and receive the
			/// component and the event type.
			/// </summary>
			public static event Action<Component, ComponentEventType> DebugBeforeEvent;

			[System.Diagnostics.DebuggerHidden]
			private static void TryBreakBeforeEvent(Component component, ComponentEventType eventType)
			{
				if (DebugBeforeEvent != null)
				{
					DebugBeforeEvent(component, eventType);
				}
			}

			public static readonly Action<Component> Create;
			public static readonly Action<Component> Start;
			public static readonly Action<Component> PostStart;
			public static readonly Action<Component> Activate;
			public static readonly Action<Component> Deactivate;
			public static readonly Action<Component> Update;
			public static readonly Action<Component> EditorUpdate;
			public static readonly Action<Component> ConstantUpdate;
			public static readonly Action<Component> PostUpdate;
			public static readonly Action<Component> Stop;
			public static readonly Action<Component> Destroy;
		}
		
		/// <summary>
		/// The constructor peeks at this stack, so code that builds a component must push the
		/// owning GameObject first and pop it afterwards; with an empty stack Peek throws
		/// InvalidOperationException. It is static and shared across threads, and nested
		/// construction sees the innermost owner.
		/// </summary>
		internal static Stack<GameObject> ConstructorOwnerStack = new Stack<GameObject>();
		private bool enabled;
		private string icon;
		private EventHandler changed;
		private Action<Component> createEditors;
		private ValueChangedEventHandler<Component> referenceChanged;
		private string defaultName;
		private RoutedEventNodeHandlers handlers;
		private InterfaceTable interfaceTable;
		private ComponentLog log;

		/// <summary>
		/// The component constructors are called in a new execution scope, such that the following properties are available:
		/// GameObject
		/// </summary>
		protected Component()
		{
			// The name defaults to the runtime type name minus a trailing "Component";
			// HealthComponent becomes Health, while a type named just Component becomes an empty
			// name.
			defaultName = GetType().Name;
			if (defaultName.EndsWith("Component", StringComparison.Ordinal))
			{
				defaultName = Name.Substring(0, Name.Length - "Component".Length);
			}

			InitializeInterfaceTable();
			// Peek rather than Pop leaves the entry in place, so the code that pushed it stays
			// responsible for removing it.
			GameObject = ConstructorOwnerStack.Peek();
		}

		[Browsable(false)]
		public GameObject GameObject { get; private set; }

		/// <summary>
		/// Evaluated lazily: yields the own GameObject first, then each entry of GameObject.Parents
		/// in that order.
		/// </summary>
		[PassCheckSum]
		public IEnumerable<GameObject> Parents
		{
			get
			{
				GameObject currentParent = GameObject;
				yield return currentParent;

				foreach (GameObject parent in GameObject.Parents)
				{
					currentParent = parent;
					yield return currentParent;
				}
			}
		}

		/// <summary>
		/// Explicit interface members, so attaching and detaching are reachable only through
		/// IEngineFriendComponent; both forward to the owner's friend interface.
		/// </summary>
		void IEngineFriendComponent.Attach()
		{
			((IEngineFriendObject)GameObject).AttachComponent(this);
		}

		void IEngineFriendComponent.Detach()
		{
			((IEngineFriendObject)GameObject).DetachComponent(this);
		}

		/// <summary>
		/// Returns null when there is no owner, rather than throwing as Path would.
		/// </summary>
		public Scene Scene
		{
			get
			{
				if (GameObject == null)
				{
					return null;
				}
				return GameObject.Scene;
			}
		}

		[Category("000.Component")]
		public bool Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				// Only a real change recomputes activity, so setting the same value twice fires no
				// Activate or Deactivate.
				if (enabled != value)
				{
					enabled = value;

					UpdateActive();
				}
			}
		}

		[PassCheckSum]
		public string Path
		{
			get
			{
				// If GameObject.Path is P and Name is Health, the result is P:Health; this throws
				// when GameObject is null.
				return GameObject.Path + ":" + Name;
			}
		}

		/// <summary>
		/// Forwards lock changes to Changed subscribers.
		/// </summary>
		internal void OnLockedChanged()
		{
			OnChanged();
		}

		public bool IsGameSpecific
		{
			// Decided by the runtime type, so every instance of one class gives the same answer.
			get { return ComponentAssemblies.IsGameSpecific(GetType()); }
		}

		/// <summary>
		/// The URI to the icon to use for this component on screen
		/// </summary>
		[Icon]
		[Category("000.Component")]
		[Browsable(true)]
		public virtual string Icon
		{
			get
			{
				return icon;
			}
			set
			{
				// Changed is raised only when the string differs by value.
				if(icon != value)
				{
					icon = value;
					OnChanged();
				}
			}
		}
		
		public T GetComponent<T>() where T : Component
		{
			// The lookup runs on the owning GameObject, not on this component.
			return GameObject.GetComponent<T>();
		}

		public IEnumerable<T> GetComponents<T>() where T : Component
		{
			return GameObject.GetComponents<T>();
		}


		/// <summary>
		/// Lifecycle hooks default to no-ops; the engine reaches them through the Events delegates
		/// from the Invoke* methods and OnActiveChanged.
		/// </summary>
		public virtual void OnStart()
		{
		}

		public virtual void OnPostStart()
		{
		}

		public virtual void OnStop()
		{
		}

		protected virtual void OnCreate()
		{
		}

		protected virtual void OnDestroy()
		{
		}

		public virtual void OnActivate()
		{
		}

		public virtual void OnDeactivate()
		{
		}

		[CachedOverride]
		public virtual void OnEditorUpdate()
		{
		}

		[CachedOverride]
		public virtual void OnUpdate()
		{
		}

		[CachedOverride]
		public virtual void OnConstantUpdate()
		{
		}

		[CachedOverride]
		public virtual void OnPostUpdate()
		{
		}

		#region Path Fetching

		/// <summary>
		/// Creates all found property references for the reference
		/// </summary>
		/// <param name="path">The reference path to fetch</param>
		public PropertyReference[] CreatePropertyReferences(string path)
		{
			PathQuery pathQuery = new PathQuery(path);
			// Returns null, not an empty array, when the path does not go from a component to a
			// property, so callers must check for null.
			if (pathQuery.IsSupported(PathObjectType.Component, PathObjectType.Property))
			{
				return pathQuery.FindProperties(this).ToArray();
			}
			return null;
		}
		#endregion Path Fetching

		/// <summary>
		/// Raised by Icon, TemplateInstance, OnLockedChanged and activity transitions, with this
		/// component as sender.
		/// </summary>
		protected virtual void OnChanged()
		{
			if (changed != null)
			{
				changed(this, EventArgs.Empty);
			}
		}

		public event EventHandler Changed
		{
			add
			{
				// Lock-free add: if another thread swaps the list between the read and
				// CompareExchange, the loop rereads and combines again until its swap wins.
				EventHandler originalValue;
				EventHandler currentValue = changed;
				do
				{
					originalValue = currentValue;
					EventHandler newValue = (EventHandler)Delegate.Combine(originalValue, value);
					currentValue = Interlocked.CompareExchange(ref changed, newValue, originalValue);
				} while (originalValue != currentValue);
			}
			// Same retry loop for removal; removing a handler that was never added leaves the list
			// as it was.
			remove
			{
				EventHandler originalValue;
				EventHandler currentValue = changed;
				do
				{
					originalValue = currentValue;
					EventHandler newValue = (EventHandler)Delegate.Remove(originalValue, value);
					currentValue = Interlocked.CompareExchange(ref changed, newValue, originalValue);
				} while (originalValue != currentValue);
			}			
		}

		/// <summary>
		/// Asks QueryCreateEditors subscribers to build editors for this component; subclasses can
		/// change this by overriding OnQueryCreateEditors.
		/// </summary>
		protected void CreateEditors()
		{
			OnQueryCreateEditors();
		}

		protected virtual void OnQueryCreateEditors()
		{
			if (createEditors != null)
			{
				createEditors(this);
			}
		}

		/// <summary>
		/// Uses the same CompareExchange retry pattern as Changed.
		/// </summary>
		public event Action<Component> QueryCreateEditors
		{
			add
			{
				Action<Component> originalValue;
				Action<Component> currentValue = createEditors;
				do
				{
					originalValue = currentValue;
					Action<Component> newValue = (Action<Component>)Delegate.Combine(originalValue, value);
					currentValue = Interlocked.CompareExchange(ref createEditors, newValue, originalValue);
				} while (originalValue != currentValue);
			}
			remove
			{
				Action<Component> originalValue;
				Action<Component> currentValue = createEditors;
				do
				{
					originalValue = currentValue;
					Action<Component> newValue = (Action<Component>)Delegate.Remove(originalValue, value);
					currentValue = Interlocked.CompareExchange(ref createEditors, newValue, originalValue);
				} while (originalValue != currentValue);
			}
		}

		/// <summary>
		/// Subclasses may override this, and Path follows whatever it returns.
		/// </summary>
		[Browsable(true)]
		[Category("000.Component")]
		public virtual string Name
		{
			get
			{
				return defaultName;
			}
		}

		event ValueChangedEventHandler<Component> IVolatileObject<Component>.ReferenceChanged
		{
			add
			{
				referenceChanged = (ValueChangedEventHandler<Component>)Delegate.Combine(referenceChanged, value);
				
			}
			remove
			{
				referenceChanged = (ValueChangedEventHandler<Component>)Delegate.Remove(referenceChanged, value);
			}
		}

		/// <summary>
		/// Tells subscribers that this component is being replaced by newReference; the args carry
		/// both.
		/// </summary>
		void IVolatileObject<Component>.OnReferenceChanged(Component newReference)
		{
			if (referenceChanged != null)
			{
				referenceChanged(this, new ValueChangedEventArgs<Component>(this,newReference));
			}
		}

		IRoutedEventNode IRoutedEventNode.Parent
		{
			get
			{
				// Routed events move from a component up to its owning GameObject.
				return GameObject;
			}
		}

		/// <summary>
		/// Handlers are created lazily; with create false and none yet stored, this returns null so
		/// readers can skip the allocation.
		/// </summary>
		IRoutedEventNodeHandlers IRoutedEventNode.GetRoutedEventNodeHandlers(bool create)
		{
			if (handlers == null)
			{
				if (create)
				{
					handlers = new RoutedEventNodeHandlers();
				}
			}
			return handlers;
		}
		/// <summary>
		/// Adds a routed-event handler for this Component.
		/// 
		/// The current node will be checked so register only one handler to capture events on all nodes in the route
		/// </summary>
		/// <param name="routedEvent">Identifies the routed event to add as a handler for.</param>
		/// <param name="handler">The event handler to add.</param>
		public void AddHandler<T>(RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler) where T : RoutedEventArgs
		{
			RoutedEvents.AddHandler(this, routedEvent, handler);
		}

		/// <summary>
		/// Removes the specified routed event handler.
		/// 
		/// The current node will be checked so register only one handler to capture events on all nodes in the route
		/// </summary>
		/// <param name="routedEvent">Identifies the routed event for which the handler should be removed.</param>
		/// <param name="handler">The event handler to be removed.</param>
		public void RemoveHandler<T>(RoutedEvent<T> routedEvent, RoutedEventHandler<T> handler) where T : RoutedEventArgs
		{
			RoutedEvents.RemoveHandler(this, routedEvent, handler);
		}

		/// <summary>
		/// Invokes handlers attached to the requested routed event for this Component
		/// </summary>
		/// <param name="routedEvent"></param>
		/// <param name="args"></param>
		public void RaiseEvent<T>(RoutedEvent<T> routedEvent, T args)  where T : RoutedEventArgs
		{
			RoutedEvents.RaiseEvent(this, routedEvent, args);
		}

		private void InitializeInterfaceTable()
		{
			// Built from the runtime type, so each subclass gets its own table.
			interfaceTable = InterfaceTable.FromType(GetType());
		}

		/// <summary>
		/// Lifecycle flags: destroyed never resets, so a destroyed component cannot be created
		/// again; started toggles with Start and Stop, while postStarted never resets, so PostStart
		/// runs at most once per instance.
		/// </summary>
		private bool active;
		private bool started;
		private bool postStarted;
		private bool created;
		private bool destroyed;

		public InterfaceTable InterfaceTable
		{
			get { return interfaceTable; }
		}

		internal static bool HandleConstructionException(GameObject gameObject, Type type, Exception exception)
		{
			return true;
		}

		#region Logging


		[PassCheckSum]
		public ComponentLog Log
		{
			get { return null; }
		}

		/// <summary>
		/// Because of Conditional("ENABLE_LOGGER"), calls to these methods and the evaluation of
		/// their arguments are dropped by the compiler wherever that symbol is not defined at the
		/// call site.
		/// </summary>
		public class ComponentLog
		{
			public ComponentLog(Component component)
			{
				// Holds the component through a VolatileReference.
				data = new LogData(VolatileReference.Create(component));
			}

			private LogData data;

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void Debug(string message, params object[] args)
			{
				
			}

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void Debug<T>(string message, params object[] args)
			{

			}
			
			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void Server(string message, params object[] args)
			{
				
			}

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void Server<T>(string message, params object[] args)
			{
				
			}

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void LivePVP(string message, params object[] args)
			{
				
			}

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void LivePVP<T>(string message, params object[] args)
			{
				
			}

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void Info(string message, params object[] args)
			{
				
			}

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void Info<T>(string message, params object[] args)
			{
				
			}

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void Warning(string message, params object[] args)
			{
				
			}

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void Warning<T>(string message, params object[] args)
			{
				
			}

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void Error(string message, params object[] args)
			{
				
			}

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void Error<T>(string message, params object[] args)
			{
				
			}

			[System.Diagnostics.Conditional("ENABLE_LOGGER")]
			public void Fatal(string message, params object[] args)
			{
				
			}
		}
		#endregion



		/// <summary>
		/// Active needs both Enabled and the owner's Active. For example, with Enabled true and the
		/// owner inactive, active is false; once the owner is active, a rerun turns it true and
		/// fires Activate. Rerun it whenever either input changes, and it fires only on a real
		/// transition.
		/// </summary>
		internal void UpdateActive()
		{
			bool oldActive = active;
			active = enabled && GameObject.Active;
			if (oldActive != active)
			{
				OnActiveChanged();
			}
		}

		private void OnActiveChanged()
		{
			// The hook runs before the Scene is notified, and Changed comes last in both branches;
			// Scene must not be null here.
			if (active)
			{
				Events.Activate(this);
				Scene.OnComponentActiveChanged(this);
			}
			else
			{
				Events.Deactivate(this);
				Scene.OnComponentActiveChanged(this);
			}
			OnChanged();
		}

		internal void InvokeCreate()
		{
			// The finally always closes the Scene's create scope, but created is set only when
			// OnCreate returns normally, so a throwing OnCreate leaves the flag false and a later
			// call tries again.
			if (!created && !destroyed)
			{
				Scene.BeginCreate();
				try
				{
					Events.Create(this);
				}
				finally
				{
					Scene.EndCreate();
				}
				created = true;
			}
		}

		internal void InvokeDestroy()
		{
			// Runs only after a successful create; created is cleared and destroyed is set, which
			// blocks any later create or start. If OnDestroy throws, both flags stay as they were.
			if (created && !destroyed)
			{
				Scene.BeginDestroy();
				try
				{
					Events.Destroy(this);
				}
				finally
				{
					Scene.EndDestroy();
				}
				created = false;
				destroyed = true;
			}
		}

		internal void InvokeStart()
		{
			// Requires create first; since destroy clears created, a destroyed component cannot
			// start.
			if (!started && created)
			{
				Scene.BeginStart();
				try
				{
					Events.Start(this);
				}
				finally
				{
					Scene.EndStart();
				}
				started = true;
			}
		}

		internal void InvokePostStart()
		{
			// Needs a completed start, so the order is create, then start, then post-start.
			if (created && started && (!postStarted))
			{
				Scene.BeginPostStart();
				try
				{
					Events.PostStart(this);
				}
				finally
				{
					Scene.EndPostStart();
				}
				postStarted = true;
			}
		}

		internal void InvokeStop()
		{
			// Unlike the other steps, this has no Scene bracket and no created check; if OnStop
			// throws, started stays true.
			if (started)
			{
				Events.Stop(this);
				started = false;
			}
		}

		[DoNotSerialize]
		public bool Active
		{
			get { return active; }
		}

		[DoNotSerialize]
		public bool Created
		{
			get { return created; }
		}

		public void SetValue(string propertyName, object value)
		{
			// Name and setter overloads wrap a single setter in a one-step PathProperty and end in
			// the path overload.
			SetValue(EvenMoreType.GetPropertySetter(GetType(), propertyName), value);
		}

		public void SetValue(BasePropertySetter property, object value)
		{
			SetValue(new PathProperty(Enumerable.Repeat(property, 1), GetType()), value);
		}

		public void SetValue(PathProperty path, object value)
		{
			// The value is written first, then the path is recorded as overridden; the set is
			// created beforehand because it is passed by ref.
			path.SetValue(this, value);
			if (OverridenValues == null)
			{
				OverridenValues = new HashSet<PathProperty>();
			}
			TemplateInstance.AddOverridenValueFromProperty(path, ref OverridenValues);
		}

		public void SetAsOverriden(string propertyName)
		{
			SetAsOverriden(EvenMoreType.GetPropertySetter(GetType(), propertyName));
		}

		public void SetAsOverriden(BasePropertySetter property)
		{
			SetAsOverriden(new PathProperty(Enumerable.Repeat(property, 1), GetType()));
		}

		public void SetAsOverriden(PathProperty path)
		{
			// Marks the path as overridden without writing any value.
			if (OverridenValues == null)
			{
				OverridenValues = new HashSet<PathProperty>();
			}
			TemplateInstance.AddOverridenValueFromProperty(path, ref OverridenValues);
		}

		public object GetValue(string propertyName)
		{
			return GetValue(propertyName, out bool wtf);
		}

		public object GetValue(string propertyName, out bool isOverridenValue)
		{
			return GetValue(EvenMoreType.GetPropertySetter(GetType(), propertyName), out isOverridenValue);
		}

		public object GetValue(BasePropertySetter property)
		{
			return GetValue(property, out _);
		}

		public object GetValue(BasePropertySetter property, out bool isOverridenValue)
		{
			return GetValue(new PathProperty(Enumerable.Repeat(property, 1), GetType()), out isOverridenValue);
		}

		public object GetValue(PathProperty path)
		{
			return GetValue(path, out _);
		}

		public object GetValue(PathProperty path, out bool isOverridenValue)
		{
			// The flag is true only if the exact path is in OverridenValues, and false when no set
			// exists; the value itself always comes from the live getter.
			isOverridenValue = OverridenValues != null ? OverridenValues.Contains(path) : false;
			return path.GetValue(this);
		}

		public bool IsOverriden(string propertyName)
		{
			// The IsOverriden overloads read the value through GetValue just to get the flag, so
			// the property getter still runs.
			GetValue(propertyName, out var isOverriden);
			return isOverriden;
		}

		public bool IsOverriden(BasePropertySetter property)
		{
			GetValue(property, out var isOverriden);
			return isOverriden;
		}

		public bool IsOverriden(PathProperty path)
		{
			GetValue(path, out var isOverriden);
			return isOverriden;
		}

		public void SetIgnoreAutoDiff(string propertyName, bool ignores)
		{
			SetIgnoreAutoDiff(EvenMoreType.GetPropertySetter(GetType(), propertyName), ignores);
		}

		public void SetIgnoreAutoDiff(BasePropertySetter property, bool ignores)
		{
			SetIgnoreAutoDiff(new PathProperty(Enumerable.Repeat(property, 1), GetType()), ignores);
		}

		public void SetIgnoreAutoDiff(PathProperty path, bool ignores)
		{
			// A null set means nothing is ignored; removing the last path sets it back to null, so
			// IgnoresAutoDiff can return false without a lookup.
			if (ignores)
			{
				if (IgnoreAutoDiffValues == null)
				{
					IgnoreAutoDiffValues = new HashSet<PathProperty>();
				}
				IgnoreAutoDiffValues.Add(path);
			}
			else
			{
				if (IgnoreAutoDiffValues != null)
				{
					IgnoreAutoDiffValues.Remove(path);
					if (IgnoreAutoDiffValues.Count == 0)
					{
						IgnoreAutoDiffValues = null;
					}
				}
			}
		}

		public bool IgnoresAutoDiff(string propertyName)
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

		public void ResetToDefaultValue(string propertyName)
		{
			ResetToDefaultValue(EvenMoreType.GetPropertySetter(GetType(), propertyName));
		}

		public void ResetToDefaultValue(BasePropertySetter property)
		{
			ResetToDefaultValue(new PathProperty(Enumerable.Repeat(property, 1), GetType()));
		}

		public void ResetToDefaultValue(PathProperty path)
		{
			// A templated component lets its TemplateInstance restore the default; otherwise only
			// the overridden mark is dropped and the current value is kept, and an emptied set
			// returns to null.
			if (TemplateInstance != null)
			{
				TemplateInstance.ResetPropertyToDefault(this, path);
			}
			else if (OverridenValues != null)
			{
				OverridenValues.Remove(path);
				if (OverridenValues.Count == 0)
				{
					OverridenValues = null;
				}
			}
		}

		[PassCheckSum]
		public bool HasMissingLinks
		{
			get
			{
				// True only for templated components that have a missing reference held by this
				// component or a missing template in their instance.
				return IsTemplated && (TemplateInstance.MissingRefs.Any(x => x.ContainingObject == this) || TemplateInstance.ContainsMissingTemplates);
			}
		}

		[PassCheckSum]
		public bool IsTemplated
		{
			get
			{
				return TemplateInstance != null;
			}
		}

		/// <summary>
		/// Can be used to shortcut checking this.TemplateInstance.IsPartOfSubInstance(this) to simply IsTemplated
		/// </summary>
		[Browsable(false)]
		[PassCheckSum]
		public bool IsPartOfSubTemplate
		{
			get
			{
				return IsTemplated && TemplateInstance.IsPartOfSubInstance(this);
			}
		}

		public bool IsStaticComponent
		{
			get
			{
				// False for components without a template; otherwise the instance decides.
				return TemplateInstance != null && TemplateInstance.IsStaticNode(this);
			}
		}

		internal int cachedIndex = -1;

		[PassCheckSum]
		[DoNotSerialize]
		[Browsable(false)]
		public TemplateInstance TemplateInstance
		{
			get
			{
				return templateInstance;
			}
			internal set
			{
				// Setting a non-null instance also copies its Template; setting null leaves
				// Template unchanged. Either change raises Changed.
				if (templateInstance != value)
				{
					templateInstance = value;
					if (templateInstance != null)
					{
						Template = templateInstance.Template;
					}
					OnChanged();
				}
			}
		}

		[DoNotSerialize]
		[Browsable(false)]
		public BaseTemplate Template { get; private set; }

		internal string OldTemplateRid;
		private TemplateInstance templateInstance;

		public IEnumerable<TemplateInstance> GetInstanceList()
		{
			if (TemplateInstance != null)
			{
				// Untemplated components yield an empty sequence rather than null.
				return TemplateInstance.GetInstanceList(this);
			}
			return Enumerable.Empty<TemplateInstance>();
		}

		/// <summary>
		/// Both sets are null until first needed; a null set means no overridden or ignored paths.
		/// </summary>
		internal HashSet<PathProperty> OverridenValues;
		internal HashSet<PathProperty> IgnoreAutoDiffValues;
	}
}
