/*
 * Hosts a menu loaded from a .swf file in a native engine object and lets managed delegates stand
 * in for the menu's native functions and event listeners. Registrations are kept per instance by
 * name and pushed to the native side once a menu is loaded. A static map from numeric IDs lets the
 * single static callback route each native call back to the owning instance's delegates. Assigning
 * File drives the unload and load cycle, which first removes and then reapplies every
 * registration. Events can be dispatched at once or queued and flushed in OnUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Ixtarex.Util;
using MonoTouch;
using Ixtarex.Sequences;
using Ixtarex.Logs;
using System.IO;
namespace Ixtarex.Engine
{
    /// <summary>
    /// UI component that hosts a native menu loaded from a .swf file and bridges native functions and events
    /// to managed delegates.
    /// </summary>
    [ComponentAttribute ("UI/Menu", false)]
    [Scriptable]
    public class MenuComponent : Component, IDisposable, INativeReference
    {

        /// <summary>
        /// Qualifier put in front of each overridden function name; ApplyNativeEventOrFunction
        /// splits the joined result on dots into package, class and function.
        /// </summary>
        public string NativeClass
        {
            get { return nativeClass; }
            set { nativeClass = value; }
        }
        string nativeClass = "natives.Natives";

        string @file;
        /// <summary>
        /// Events queued by DispatchEvent with queue set; OnUpdate drains them in FIFO order and
        /// OnMenuUnloading discards them.
        /// </summary>
        Queue<Tuple<string, object>> eventsToDispatch = new Queue<Tuple<string, object>>();
        /// <summary>
        /// This instance's registrations keyed by function or event name; each name has one entry,
        /// which can hold several delegates.
        /// </summary>
        Dictionary<string, NativeEventOrFunction> nativeEventOrFunctions = new Dictionary<string, NativeEventOrFunction>();

        /// <summary>
        /// One named native function or event, together with the managed delegates that answer it.
        /// </summary>
        class NativeEventOrFunction
        {
            public enum NativeType
            {
                Function,
                Event,
            };
            public NativeType Type;

            /// <summary>
            /// Taken from the static counter shared by all instances, so IDs stay unique across
            /// every MenuComponent; native code passes it back to OnInvokeDelegate.
            /// </summary>
            public int FuncID;
            /// <summary>
            /// Invoked in list order on each native call; for functions the last non-null result is
            /// the one returned.
            /// </summary>
            public List<Delegate> Delegates = new List<Delegate>();

            public string Name;

            /// <summary>
            /// Used as the event sender and as the owner of the ASValue wrappers built during a
            /// callback.
            /// </summary>
            public MenuComponent Owner;
        };


        public delegate IntPtr OnInvokeDelegateFunction(int delegateHandle, IntPtr argument);
        /// <summary>
        /// Held in a static field so the delegate marshaled to native code stays reachable and is
        /// not collected while native code keeps its function pointer.
        /// </summary>
        private static OnInvokeDelegateFunction OnInvokeDelegateDelegate = OnInvokeDelegate;

        /// <summary>
        /// Static entry point for every native call into a managed delegate. The instance is found
        /// through the shared ID map, so one static callback serves all instances.
        /// </summary>
        [MonoPInvokeCallback(typeof(OnInvokeDelegateFunction))]
        static IntPtr OnInvokeDelegate(int funcID, IntPtr argument)
        {
            NativeEventOrFunction nativeEventOrFunction;
            // IDs are only in the static map while applied to a loaded menu; any other ID yields a
            // null result.
            if (!allNativeEventOrFunctions.TryGetValue(funcID, out nativeEventOrFunction))
            {
                return IntPtr.Zero;
            }

            object ret = null;
            // Wraps the native argument pointer for the duration of the call only; the converted
            // managed values outlive it.
            using (ASValue argumentValue = new ASValue(nativeEventOrFunction.Owner, argument))
            {
                // go through array of delegates for DynamicInvoke
                foreach (Delegate method in nativeEventOrFunction.Delegates.ToArray())
                {
                    // The parameter types of the target method decide how each native argument is
                    // converted.
                    var parameterTypes = Array.ConvertAll(method.Method.GetParameters(), X => X.ParameterType);

                    // magic construct for EventHandler
                    object[] arguments = null;
                    // Event delegates with an (object, EventArgs-derived) signature get the owner
                    // as sender and the first element of the native argument array as event args.
                    // Everything else gets the array converted element by element to its parameter
                    // types.
                    if ((nativeEventOrFunction.Type == NativeEventOrFunction.NativeType.Event)
                        && (parameterTypes.Length == 2)
                        && parameterTypes[0] == typeof(object)
                        && typeof(EventArgs).IsAssignableFrom(parameterTypes[1]))
                    {
                        // event handlers get the owner as sender; the event args type is taken
                        //  from the delegate's Invoke signature
                        parameterTypes[1] = method.GetType().GetMethod("Invoke").GetParameters()[1].ParameterType;

                        arguments = new object[2];
                        arguments[0] = nativeEventOrFunction.Owner;
                        using (var arrayElement = argumentValue.GetArrayElement(0))
                        {
                            arguments[1] = arrayElement.GetObject(parameterTypes[1]);
                        };
                    }
                    else
                    {
                        // else pass args given by the user
                        arguments = argumentValue.GetObjectArray(parameterTypes);
                    }

                    // DynamicInvoke wraps any exception thrown by the delegate in a
                    // TargetInvocationException, which propagates back toward native code.
                    var r = method.DynamicInvoke(arguments);
                    if (r != null)
                    {
                        ret = r;
                    }
                }
            }

            // One ASValue per owner is reused for return values and its native pointer handed
            // back, so a returned value stays valid only until the next call that returns
            // something, or until the menu unloads and OnMenuUnloading disposes it.
            if (ret != null)
            {
                if (nativeEventOrFunction.Owner.DelegateReturn == null)
                {
                    nativeEventOrFunction.Owner.DelegateReturn = new ASValue(nativeEventOrFunction.Owner, IntPtr.Zero);
                }
                nativeEventOrFunction.Owner.DelegateReturn.SetObject(ret);
                return ((INativeReference)nativeEventOrFunction.Owner.DelegateReturn).Self;
            }
            return IntPtr.Zero;
        }
			

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuComponent_Destruct(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MenuComponent_Construct();

        /// <summary>
        /// Lazily created return buffer for OnInvokeDelegate; disposed and cleared in
        /// OnMenuUnloading.
        /// </summary>
        ASValue DelegateReturn;

				
        /// <summary>
        /// Initializes a new instance of the <see cref="MenuComponent"/> class.
        /// </summary>
        public MenuComponent()
        {
					
            // The native object must exist before anything that reads Self; Loaded and the
            // registration methods all pass it to native code.
            ConstructNative();

            // Installs the static callback; the call is repeated for every instance but always
            // passes the same static delegate.
            SetOnInvokeDelegate(OnInvokeDelegateDelegate);
					
            // Disposing fires only on explicit disposal and unloads the menu through the File
            // setter.
            Disposing += new Action(MenuComponent_Disposing);
					
            // reload menu file when "data" folder changes
            GameApplication.Instance.DataChanged += new GameApplication.DataChangedDelegate(Game_DataChanged);
					
            // override some native functions

            OverrideNativeFunction("NativeLoadScene", new Func<string, bool>(NativeLoadScene));
						
            OverrideNativeFunction("NativeLoadSceneByIndex", new Func<int, bool>(NativeLoadSceneByIndex));

            OverrideNativeFunction("NativeLoadNextScene", new Func<bool>(NativeLoadNextScene));

            OverrideNativeFunction("NativeGetScenes", new Func<object>(NativeGetScenes));

            OverrideNativeFunction("NativeGetVersion", new Func<object>(NativeGetVersion));

            OverrideNativeFunction("isLoginBusy", new Func<bool>(NativeIsLoginBusy));

            OverrideNativeFunction("isConnectedToFacebook", new Func<bool>(NativeIsConnectedToFacebook));

            OverrideNativeFunction("NativeFacebookLogIn", new Action(NativeFacebookLogIn));
            OverrideNativeFunction("NativeFacebookLogOut", new Action(NativeFacebookLogOut));
            OverrideNativeFunction("isConnectedToGameCenter", new Func<bool>(NativeIsConnectedToGameCenter));
            OverrideNativeFunction("NativeIsHQVersion", new Func<bool>(NativeIsHQVersion));
        }
			
        /// <summary>
        /// Registered at start and removed at stop, so pointcut calls from the menu reach this
        /// instance only while it runs.
        /// </summary>
        public override void OnStart()
        {
            OverrideNativeFunction("NativePointcut", new Func<string, object, bool>(NativePointcut));
        }

        public override void OnStop()
        {
            base.OnStop();

            // A new delegate for the same method on the same instance compares equal to the one
            // registered in OnStart, so the removal finds it.
            RemoveNativeFunctionOverride(new Func<string, object, bool>(NativePointcut));
        }

			
        void Game_DataChanged(object sender, GameApplication.DataChangedEventArgs e)
        {
            // Only a change to the exact path of the current menu triggers a reload; every other
            // data change is ignored.
            if (e.FilePath != File)
            {
                return;
            }

            Reload();
        }
			

        private void MenuComponent_Disposing()
        {
            // Setting an empty name unloads the current menu and removes all registrations, before
            // the native handle is destroyed in Dispose2.
            File = "";
            // Removal works with a fresh delegate, because delegates with the same target and
            // method compare equal.
            GameApplication.Instance.DataChanged -= new GameApplication.DataChangedDelegate(Game_DataChanged);
        }


        void Reload()
        {
            // Entries must be copied before the unload, since clearing File empties the name map
            // through OnMenuUnloading.
            var f = File;
            // remember delegates that we added via api
            var temporaryEventOrFunctions = nativeEventOrFunctions.Values.ToArray();

            File = "";

            // re-add delegates that we added via api so that they don't get lost on reloading

            foreach (var nativeEventOrFunction in temporaryEventOrFunctions)
            {
                // The entries keep their original FuncIDs and delegates; they are only back in the
                // name map and not yet applied, which OnMenuLoaded does when File is set again.
                nativeEventOrFunctions.Add(nativeEventOrFunction.Name, nativeEventOrFunction);
            }
            
            File = f;
        }

        protected virtual void OnMenuLoading()
        {

        }

        /// <summary>
        /// Pushes every stored registration to the freshly loaded native menu; this covers entries
        /// made while no menu was loaded and those restored by Reload.
        /// </summary>
        protected virtual void OnMenuLoaded()
        {
            foreach (var nativeEventOrFunction in nativeEventOrFunctions.Values)
            {
                ApplyNativeEventOrFunction(nativeEventOrFunction);
            }
        }

        public override void OnUpdate()
        {
            // Dispatched with queue false, so an event is sent straight to native code and cannot
            // be queued again.
            while (eventsToDispatch.Count > 0)
            {
                var eventData = eventsToDispatch.Dequeue();
                DispatchEvent(eventData.Item1, eventData.Item2, false);
            }
        }

        protected virtual void OnMenuUnloading()
        {
            // Queued events belong to the menu being unloaded and are dropped, not delivered to
            // the next one.
            eventsToDispatch.Clear();

            if (DelegateReturn != null)
            {
                DelegateReturn.Dispose();
                DelegateReturn = null;
            }

            // Iterates a copy because each removal changes the name map. This removes the entries
            // from the static ID map and unregisters native event listeners.
            foreach (var nativeEventOrFunction in nativeEventOrFunctions.Values.ToArray())
            {
                RemoveNativeEventOrFunction(nativeEventOrFunction);
            }
        }

        protected virtual void OnMenuUnloaded()
        {
            
        }

        

        /// <summary>
        /// Assigning a different name unloads the old menu and loads the new one, each wrapped in
        /// its virtual hooks; assigning the same name does nothing.
        /// </summary>
        [FileName("GameSWF", "*.swf")]
        public string File
        {
            get { return file; }
            set
            {
                if (file != value)
                {
                    // Null and empty both mean no menu, so neither is unloaded or loaded.
                    if (!string.IsNullOrEmpty(file))
                    {
                        OnMenuUnloading();
                        Unload_private();
                        OnMenuUnloaded();
                    }

                    // The field is updated before the existence check, so when the new file is
                    // missing the old menu is already unloaded and File still reports the new name
                    // when the exception is thrown.
                    file = value;

                    if (!string.IsNullOrEmpty(file))
                    {
                        if (!TalrolinStream.Exists(file))
                        {
                            throw new FileNotFoundException(file);
                        }

                        OnMenuLoading();
                        LoadFromFile_private(file);
                        OnMenuLoaded();
                    }
                }
            }
        }

        public override void OnActivate()
        {
            Activate_private();
        }
        public override void OnDeactivate()
        {
            Deactivate_private();
        }


        /// <summary>
        /// Events are silently dropped unless a menu is loaded and the component is active. When
        /// queued, the data is converted only later, in OnUpdate.
        /// </summary>
        public void DispatchEvent(string eventID, object data, bool queue)
        {
            if (Loaded && Active)
            {
                if (queue)
                {
                    eventsToDispatch.Enqueue(new Tuple<string, object>(eventID, data));
                }
                else
                {
                    // The data wrapper is disposed right after the native dispatch, so native code
                    // must finish with it during the call.
                    using (var dataValue = new ASValue(this, data))
                    {
                        DispatchEventFromASValue_private(eventID, ((INativeReference)dataValue).Self);
                    }
                }
            }
        }

        [Scriptable]
        public virtual void DispatchEvent(string eventID, object data)
        {
            // Events sent while the application is in loading play mode are deferred to the next
            // OnUpdate instead of being dispatched immediately.
            DispatchEvent(eventID, data, GameApplication.Instance.PlayMode == GameApplication.PlayModeType.Loading);
        }

        /// <summary>
        /// Starts at 1 and is only ever incremented, and it is shared by all instances, so FuncIDs
        /// are not reused.
        /// </summary>
        private static int nextFuncID = 1;
        /// <summary>
        /// Registrations currently applied to a loaded menu, across all instances, keyed by FuncID;
        /// OnInvokeDelegate looks up every native callback here.
        /// </summary>
        private static Dictionary<int, NativeEventOrFunction> allNativeEventOrFunctions = new Dictionary<int, NativeEventOrFunction>();

        /// <summary>
        /// Overrides the native function.
        /// </summary>
        /// <returns>The native function override.</returns>
        /// <param name="funcName">Func name.</param>
        /// <param name="del">Del.</param>
        /// <param name="removePreviousOverrides">If set to <c>true</c> remove previous overrides.</param>
        /// <param name="replaceOnlyMatchingDelegate">If set to <c>true</c> replace only matching delegate.</param>
        public object OverrideNativeFunction(string funcName, Delegate del, bool removePreviousOverrides = true, bool replaceOnlyMatchingDelegate = false)
        {
            // With the defaults, the new delegate replaces all earlier delegates for this name;
            // with removePreviousOverrides false, it is added next to them.
            RegisterNativeEventOrFunction(NativeEventOrFunction.NativeType.Function, funcName, del, removePreviousOverrides, replaceOnlyMatchingDelegate);

            // The delegate itself is returned as the key for RemoveNativeFunctionOverride(object).
            return del;
        }

        public void RemoveNativeFunctionOverride(string funcName)
        {
            RemoveNativeEventOrFunction(funcName);
        }

        public void RemoveNativeFunctionOverride(object key)
        {
            // The key must be a Delegate, otherwise the cast throws InvalidCastException.
            RemoveNativeEventOrFunction((Delegate)key);
        }


        /// <summary>
        /// Adds the event listener.
        /// </summary>
        /// <returns>The event listener.</returns>
        /// <param name="eventName">Event name.</param>
        /// <param name="del">Del.</param>
        public object AddEventListener(string eventName, Delegate del)
        {
            // Listeners accumulate: several delegates can listen to one event name, and each is
            // invoked in order.
            RegisterNativeEventOrFunction(NativeEventOrFunction.NativeType.Event, eventName, del, false, false);

            return del;
        }

        public void RemoveEventListener(object key)
        {
            RemoveEventListener((Delegate)key);
        }

        public void RemoveEventListener(Delegate del)
        {
            RemoveNativeEventOrFunction(del);
        }

        /// <summary>
        /// Creates the entry for a new name and applies it at once if a menu is loaded; otherwise
        /// OnMenuLoaded applies it later. An existing entry keeps its original Type even when
        /// registered through the other API.
        /// </summary>
        void RegisterNativeEventOrFunction(NativeEventOrFunction.NativeType type, string funcName, Delegate del, bool removePreviousOverrides, bool replaceOnlyMatchingDelegate)
        {
            NativeEventOrFunction function;
            if (!nativeEventOrFunctions.TryGetValue(funcName, out function))
            {
                // add new
                function = new NativeEventOrFunction { Type = type, Name = funcName, FuncID = nextFuncID, Owner = this };
                ++nextFuncID;
                nativeEventOrFunctions[funcName] = function;
                if (Loaded)
                {
                    ApplyNativeEventOrFunction(function);
                }
            }

            // replace delegate?
            if (removePreviousOverrides)
            {
                if (replaceOnlyMatchingDelegate)
                {
                    // Matches on delegate target only; SingleOrDefault throws
                    // InvalidOperationException if more than one stored delegate shares that
                    // target.
                    var matchingDelegate = function.Delegates.SingleOrDefault(x => x.Target == del.Target);
                    if (null != matchingDelegate)
                    {
                        function.Delegates.Remove(matchingDelegate);
                    }
                }
                else
                {
                    function.Delegates.Clear();
                }
            }

            // add
            function.Delegates.Add(del);
        }

        /// <summary>
        /// Makes the entry reachable from native callbacks and hooks it into the loaded menu.
        /// </summary>
        void ApplyNativeEventOrFunction(NativeEventOrFunction nativeEventOrFunction)
        {
            allNativeEventOrFunctions[nativeEventOrFunction.FuncID] = nativeEventOrFunction;
            // override native function
            if (nativeEventOrFunction.Type == NativeEventOrFunction.NativeType.Function)
            {
                // Example: NativeClass "natives.Natives" and name "NativeLoadScene" give three
                // parts, so package "natives", class "Natives", function "NativeLoadScene". With
                // NativeClass "Natives" there are two parts, so the package is "" and the class is
                // "Natives".
                var name = string.Join(".", NativeClass, nativeEventOrFunction.Name);
                var nameParts = name.Split('.');
                var packageName = "";
                var className = "";
                var funcName = nameParts[nameParts.Length - 1];

                if (nameParts.Length >= 3)
                {
                    packageName = nameParts[0];
                    // Every part between the first and the last forms the class name, so "a.b.c.f"
                    // gives package "a" and class "b.c".
                    className = string.Join(".", nameParts.Skip(1).Take(nameParts.Length - 2).ToArray());
                }
                else
                {
                    packageName = "";
                    className = nameParts[0];
                }

                OverrideNativeFunction_private(packageName, className, funcName, nativeEventOrFunction.FuncID);
            }
            // add event listener
            else if (nativeEventOrFunction.Type == NativeEventOrFunction.NativeType.Event)
            {
                AddEventListener_private(nativeEventOrFunction.Name, nativeEventOrFunction.FuncID);
            }
        }

        /// <summary>
        /// Scans the static map of every instance, so only entries applied to a loaded menu are
        /// visited. An entry left with no delegates is removed completely.
        /// </summary>
        void RemoveNativeEventOrFunction(Delegate del)
        {
            List<NativeEventOrFunction> toRemove = new List<NativeEventOrFunction>();
            foreach (var kv in allNativeEventOrFunctions)
            {
                var nativeFunction = kv.Value;
                nativeFunction.Delegates.Remove(del);
                // Any() returning false means no delegate is left for this name, whether the
                // removed one was the last or the list was already empty.
                if (!nativeFunction.Delegates.Any())
                {
                    toRemove.Add(nativeFunction);
                }
            }

            foreach (var nativeFunction in toRemove)
            {
                RemoveNativeEventOrFunction(nativeFunction);
            }
        }

        void RemoveNativeEventOrFunction(string name)
        {
            // remove all callbacks for function or event
            NativeEventOrFunction function;
            if (nativeEventOrFunctions.TryGetValue(name, out function))
            {
                RemoveNativeEventOrFunction(function);
            }
        }

        /// <summary>
        /// Function overrides have no native removal call here. Once the ID leaves the static map,
        /// OnInvokeDelegate returns a null result for that function.
        /// </summary>
        void RemoveNativeEventOrFunction(NativeEventOrFunction nativeEventOrFunction)
        {
            nativeEventOrFunctions.Remove(nativeEventOrFunction.Name);
            allNativeEventOrFunctions.Remove(nativeEventOrFunction.FuncID);

            // Only event listeners are unregistered from native code, and only while a menu is
            // loaded to hold them.
            if (Loaded)
            {
                if (nativeEventOrFunction.Type == NativeEventOrFunction.NativeType.Event)
                {
                    RemoveEventListener_private(nativeEventOrFunction.Name);
                }
            }
        }

        /// <summary>
        /// Sets the on invoke delegate.
        /// </summary>
        /// <param name="onInvokeDelegate">On invoke delegate.</param>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuComponent_SetOnInvokeDelegate(OnInvokeDelegateFunction onInvokeDelegate);


        /// <summary>
        /// Invokes the static method.
        /// </summary>
        /// <returns>The static method.</returns>
        /// <param name="packageName">Package name.</param>
        /// <param name="className">Class name.</param>
        /// <param name="methodName">Method name.</param>
        /// <param name="args">Arguments.</param>
        public ASValue InvokeStaticMethod(string packageName, string className, string methodName, params object[] args)
        {
            // The argument wrapper is released after the call; a non-null result gets its own
            // ASValue, which the caller must dispose.
            using (var argsValue = new ASValue(this, args))
            {
                var resultHandle = InvokeStaticMethod_private(packageName, className, methodName, ((INativeReference)argsValue).Self);
                if (IntPtr.Zero != resultHandle)
                {
                    return new ASValue(this, resultHandle);
                }
            }

            // Returned when native code reports no result with a zero handle.
            return null;
        }

        /// <summary>
        /// Invokes the static method.
        /// </summary>
        /// <returns>The static method.</returns>
        /// <param name="packageName">Package name.</param>
        /// <param name="className">Class name.</param>
        /// <param name="methodName">Method name.</param>
        /// <param name="args">Arguments.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public T InvokeStaticMethod<T>(string packageName, string className, string methodName, params object[] args)
        {
            // The intermediate ASValue is disposed after conversion; a using block on null is
            // allowed, and that case yields default(T).
            using (var res = InvokeStaticMethod(packageName, className, methodName, args))
            {
                if (null != res)
                {
                    return (T)res.GetObject(typeof(T));
                }
                else
                {
                    return default(T);
                }
            }
        }


        /// <summary>
        /// Reports success without checking the result of the scene load.
        /// </summary>
        bool NativeLoadScene(string scene)
        {
            Scene.LoadLevelFromFile(scene);
            return true;
        }
			

        bool NativeLoadSceneByIndex(int sceneIndex)
        {
            Scene.LoadLevelFromIndex(sceneIndex);
            return true;
        }
			

        bool NativeLoadNextScene()
        {
            Scene.LoadNextLevel();
            return true;
        }


        /// <summary>
        /// Returns an anonymous object whose Scenes property holds the level list of the game
        /// definition's LevelsComponent.
        /// </summary>
        object NativeGetScenes()
        {

            return new { Scenes = GameApplication.Instance.GameDefinition.GetComponent<LevelsComponent>().Levels };
        }
			
			
        /// <summary>
        /// Returns false unless data is a string-keyed dictionary with a string "section". An
        /// unknown location is ignored but still returns true.
        /// </summary>
        bool NativePointcut(string location, object data)
        {
            Dictionary<string, object> dataAsDictionary = data as Dictionary<string, object>;
            if (null == dataAsDictionary)
            {
                return false;
            }
				
            if ((!dataAsDictionary.ContainsKey("section"))||(!(dataAsDictionary["section"] is string)))
            {
                return false;
            }
    
            switch (location)
            {
                case "enter_section":
							
                    Scene.CRM.EnterSectionCommand((string)dataAsDictionary["section"]);
                    break;
							
                case "exit_section":
							
                    Scene.CRM.ExitSectionCommand((string)dataAsDictionary["section"]);
                    break;
            }
				
            return true;
        }

        object NativeGetVersion()
        {
				
            GameDefinitionComponent gameDefinition = GameApplication.Instance.GameDefinition.GetComponent<GameDefinitionComponent>();
				
            // Anonymous object with Version, Revision and ClientID taken from the game definition
            // component.
            return new { Version = gameDefinition.Version, Revision = gameDefinition.Revision, ClientID = gameDefinition.ClientID };
        }

        bool NativeIsLoginBusy()
        {
            return Scene.Social.IsLoginBusy();
        }

        bool NativeIsConnectedToFacebook()
        {
            return Scene.Social.IsLoggedInFacebook();
        }

        bool NativeIsConnectedToGameCenter()
        {
            return Scene.Social.IsLoggedInGameCenter();
        }

        void NativeFacebookLogIn()
        {
            Scene.Social.LoginFacebook();
        }

        void NativeFacebookLogOut()
        {
            Scene.Social.LogoutFacebook();
        }

        bool NativeIsHQVersion()
        {
            return GameApplication.Instance.Args.HQVersion;
        }

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuComponent_LoadFromFile_private(IntPtr self, string fileName);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuComponent_RecycleLoadingMenu_private(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuComponent_Unload_private(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuComponent_Activate_private(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuComponent_Deactivate_private(IntPtr self);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuComponent_DispatchEventFromJson_private(IntPtr self, string eventID, string dataJson);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuComponent_DispatchEventFromASValue_private(IntPtr self, string eventID, IntPtr data);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MenuComponent_OverrideNativeFunction_private(IntPtr self, string packageName, string className, string funcName, int delegateHandle);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MenuComponent_AddEventListener_private(IntPtr self, string eventName, int delegateHandle);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MenuComponent_RemoveEventListener_private(IntPtr self, string eventName);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MenuComponent_InvokeStaticMethod_private(IntPtr self, string packageName, string className, string methodName, IntPtr args);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool MenuComponent_GetLoaded(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MenuComponent_GetRenderPriority(IntPtr self);
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuComponent_SetRenderPriority(IntPtr self, int value);

        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MenuComponent_GetViewport(IntPtr self, IntPtr ret);

        /// <summary>
        /// Explicit interface implementation, so callers reach the native pointer through a cast to
        /// INativeReference, as this class does internally.
        /// </summary>
        [DoNotSerialize]
        IntPtr INativeReference.Self
        {
            get
            {
                return self;
            }
        }


				
        [DoNotSerialize]
        IntPtr self;

        /// <summary>
        /// Raised once, on the first explicit Dispose, before the native handle is destroyed.
        /// </summary>
        protected event Action Disposing;
				
        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        /// <summary>
        /// Zeroing the handle after destruction means the native object is destructed only once.
        /// </summary>
        void CloseHandle()
        {
            if (self != IntPtr.Zero)
            {
                MenuComponent_Destruct(self);
                self = IntPtr.Zero;
            }
        }
				
        /// <summary>
        /// Suppressing finalization after a full dispose stops the finalizer from running Dispose2
        /// again.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose2(true);
            System.GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }
				
        bool disposed = false;
				
        /// <summary>
        /// The disposed flag makes repeated calls no-ops. Managed handlers run only when disposing
        /// is true, while the native handle is closed in both the Dispose and the finalizer paths.
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The handlers are copied to a local before the null check and the invocation.
                    var disposingHandlers = Disposing;
                    if (disposingHandlers != null)
                    {
                        disposingHandlers();
                    }
                }
                CloseHandle();
                disposed = true;
            }
        }
				
        /// <summary>
        /// The finalizer path skips the Disposing handlers, so the menu is not unloaded through
        /// File; only the native object is destroyed.
        /// </summary>
        ~MenuComponent()
        {
            Dispose2(false);
        }

        /// <summary>
        /// Construct this instance.
        /// </summary>
        protected virtual void ConstructNative()
        {
					
            // Virtual so a subclass can build a different native object; it runs from the base
            // constructor, before subclass constructors.
            InitSelf(MenuComponent_Construct());
        }
				
        /// <summary>
        /// Loads the file.
        /// </summary>
        /// <param name="fileName">File name.</param>

        protected void LoadFromFile_private(string fileName)
        {
					
            MenuComponent_LoadFromFile_private(((INativeReference)this).Self, fileName);
        }
				
        /// <summary>
        /// Recycles the loading menu.
        /// </summary>

        protected void RecycleLoadingMenu_private()
        {
					
            MenuComponent_RecycleLoadingMenu_private(((INativeReference)this).Self);
        }
				
        /// <summary>
        /// Unload this instance.
        /// </summary>

        protected void Unload_private()
        {
					
            MenuComponent_Unload_private(((INativeReference)this).Self);
        }

        /// <summary>
        /// Public and static: it replaces the callback for every instance, not just this one.
        /// </summary>
        public static void SetOnInvokeDelegate(OnInvokeDelegateFunction onInvokeDelegate)
        {
            MenuComponent_SetOnInvokeDelegate(onInvokeDelegate);
        }

        
        protected void Activate_private()
        {
            MenuComponent_Activate_private(((INativeReference)this).Self);
        }

        
        protected void Deactivate_private()
        {
            MenuComponent_Deactivate_private(((INativeReference)this).Self);
        }

        
        protected void DispatchEventFromJson_private(string eventID, string dataJson)
        {
            MenuComponent_DispatchEventFromJson_private(((INativeReference)this).Self, eventID, dataJson);
        }

        
        protected void DispatchEventFromASValue_private(string eventID, IntPtr data)
        {
            MenuComponent_DispatchEventFromASValue_private(((INativeReference)this).Self, eventID, data);
        }

        
        protected bool OverrideNativeFunction_private(string packageName, string className, string funcName, int delegateHandle)
        {
            return MenuComponent_OverrideNativeFunction_private(((INativeReference)this).Self, packageName, className, funcName, delegateHandle);
        }

        
        protected bool AddEventListener_private(string eventName, int delegateHandle)
        {
            return MenuComponent_AddEventListener_private(((INativeReference)this).Self, eventName, delegateHandle);
        }

        
        protected bool RemoveEventListener_private(string eventName)
        {
            return MenuComponent_RemoveEventListener_private(((INativeReference)this).Self, eventName);
        }

        
        protected IntPtr InvokeStaticMethod_private(string packageName, string className, string methodName, IntPtr args)
        {
            return MenuComponent_InvokeStaticMethod_private(((INativeReference)this).Self, packageName, className, methodName, args);
        }

        
        /// <summary>
        /// Queried from native code on each access rather than cached, so it reflects the native
        /// load state at that moment.
        /// </summary>
        public bool Loaded
        {
            get
            {
                return MenuComponent_GetLoaded(((INativeReference)this).Self);
            }
        }
        
        public unsafe AxisBox2 Viewport
        {
            get
            {
                AxisBox2 __ret = default(AxisBox2);
                // The native side writes the viewport straight into this stack-allocated struct
                // through its address.
                IntPtr __retPtr = new IntPtr(&__ret);
                MenuComponent_GetViewport(((INativeReference)this).Self, __retPtr);
                return __ret;
            }
        }
        
        /// <summary>
        /// Read from and written to native code on each access; this class does not store the
        /// value.
        /// </summary>
        public int RenderPriority
        {
            get
            {
                return MenuComponent_GetRenderPriority(((INativeReference)this).Self);
            }
            set
            {
                MenuComponent_SetRenderPriority(((INativeReference)this).Self, value);
            }
        }
    }
}
