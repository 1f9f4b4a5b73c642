/*
 * Attributes that mark synchronized members and methods, together with ServerData handles into a
 * per-scene value cache and the RPC class that records a method name, target component and
 * arguments. When an argument is added, it is wrapped in the unresolved-reference type that
 * BitStream reports for its type, and it is resolved again each time Args is read. Execute looks
 * up the target method through the synchronization component. It fills in missing parameters and
 * sets IsExecutingRPC around the reflective invoke, so the guard extensions inside the method
 * return true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Engine
{
    public class SyncAttribute : Attribute
    {
        // If true, synchronization will take place on client owning the object
        public bool ClientOwner { get; private set; }

        // Number of bits used for this attribute upon synchronization, 0 means all the bits
        public int Bits { get; set; }

        public SyncAttribute(bool clientOwner = false)
        {
            ClientOwner = clientOwner;
            Bits = 0;
        }
    }
    /// <summary>
    /// Used for methods that need to be synchronized 
    /// </summary>
    public class RPCAttribute : Attribute
    {
        public RPCAttribute()
        {
        }
    }

    public class SynchronizableAttribute : Attribute
    {
        public SynchronizableAttribute()
        {
        }
    }

    /// <summary>
    /// A handle into Scene.Synchronization.CachedServerData. An ID of -1 marks an empty slot, and
    /// any other ID is the key under which the value lives in that cache.
    /// </summary>
    public class ServerData
    {
        private Scene Scene;
        public int ID;

        public ServerData()
        {
            ID = -1;

        }

        /// <summary>
        /// Takes the next ID from the static counter shared by all scenes, so two calls in a row
        /// yield consecutive IDs such as 0 and 1. Nothing is written to the cache.
        /// </summary>
        public ServerData(Scene scene)
        {
            this.Scene = scene;
            ID = globalId;
            globalId++;
        }

        /// <summary>
        /// Takes a new ID like the scene-only constructor, then stores the value in the cache
        /// through the Data setter.
        /// </summary>
        public ServerData(Scene scene, object data)
        {
            this.Scene = scene;
            ID = globalId;
            globalId++;
            this.Data = data;
        }

        /// <summary>
        /// Reuses the given ID and overwrites any cache entry already stored under it.
        /// </summary>
        public ServerData(Scene scene, object data ,int ID)
        {
            this.Scene = scene;
            this.ID = ID;
            this.Data = data;
        }

       
        /// <summary>
        /// Refers to an existing cache entry under the given ID without writing anything.
        /// </summary>
        public ServerData(Scene scene, int id)
        {
            this.Scene = scene;
            this.ID = id;
        }

        public void DeleteCachedData()
        {
            this.Scene.Synchronization.CachedServerData.Remove(ID);
        }

        public bool IsNull
        {
            get
            {
                    return ID == -1;
            }
        }

        public object Data
        {
            get { return this.Scene.Synchronization.CachedServerData[ID]; }
            set { this.Scene.Synchronization.CachedServerData[ID] = value; }
        }

        /// <summary>
        /// Only the two generating constructors increment this, and nothing here resets it.
        /// </summary>
        static private int globalId = 0;
    }

    /// <summary>
    /// Handed to RPC methods that declare an RPCContext parameter beyond the supplied arguments,
    /// and carries the peer number passed to Execute.
    /// </summary>
    public class RPCContext
    {
        internal int peer;

        public int Peer
        {
            get { return peer; }
        }

        internal RPCContext(int peer)
        {
            this.peer = peer;
        }
    }

    public class RPC
    {

        public BitStream.UnresolvedComponent UnresolvedComponent;
        private List<object> args = new List<object>();

        private BitStream.UnresolvedComponent GetUnresolvedComponent(Component comonent)
        {
            var unresolvedGameObject = new BitStream.UnresolvedGameObject(comonent.Scene, comonent.GameObject.GetNetworkId());
            return new BitStream.UnresolvedComponent(unresolvedGameObject, comonent.GetType(), comonent.GameObject.GetComponentInstanceIndex(comonent));
        }


        public RPC(string name, Component component, params object[] args)
        {
            this.Name = name;
            this.Component = component;
            foreach (var a in args)
            {
                AddArg(a);
            }
        }
        public RPC(string name, BitStream.UnresolvedComponent unresolvedComponent, params object[] args)
        {
            this.Name = name;
            this.UnresolvedComponent = unresolvedComponent;
            foreach (var a in args)
            {
                AddArg(a);
            }
        }

        public string Name { get; set; }
        /// <summary>
        /// References are resolved again on every enumeration, so each read reflects the current
        /// state of the scene.
        /// </summary>
        public IEnumerable<Object> Args
        {
            get
            {
               return args.Select(X =>
               {
                   return X is BitStream.IUnresolvedReference ? ((BitStream.IUnresolvedReference)X).Resolve() : X;
               });
            }
        }

        public IEnumerable<object> UnresolvedArgs
        {
            get
            {
               return args.AsEnumerable();
            }
        }

        public virtual System.Type ComponentType
        {
            get
            {
                return this.UnresolvedComponent.ComponentType;
            }
        }

        /// <summary>
        /// The getter resolves the stored reference on every access. The setter wraps the component
        /// in a new reference.
        /// </summary>
        public virtual Component Component { get { return (Component)this.UnresolvedComponent.Resolve(); } set { UnresolvedComponent = new BitStream.UnresolvedComponent(value); } }


            /// <summary>
            /// Yields the supplied arguments first, then fills every remaining parameter with its
            /// declared default, or with an RPCContext. For example, a method (int a, int b = 3,
            /// RPCContext c) called with the single argument 7 and peer 2 receives 7, 3 and
            /// RPCContext(2). Without injection, c receives null.
            /// </summary>
            private IEnumerable<object> FormatArguments(MethodInfo methodInfo, bool injectPeerId = false, int peer = -1)
        {
            foreach(var arg in Args)
            {
                yield return arg;
            }

            for (var i = args.Count; i < methodInfo.GetParameters().Length; i++)
            {

                if (methodInfo.GetParameters()[i].ParameterType != typeof(RPCContext))
                    yield return methodInfo.GetParameters()[i].DefaultValue;
                else
                    yield return injectPeerId ? new RPCContext(peer) : null;
            }
        }

        /// <summary>
        /// If BitStream reports a different reference type for the argument's type, an instance of
        /// that type is created with the argument as its constructor parameter. Otherwise the
        /// argument is stored as is.
        /// </summary>
        private void AddArg(object obj)
        {
            var objType = obj.GetType();
            var referenceType = BitStream.GetUnresolvedReferenceType(objType);
            if (referenceType != objType)
                this.args.Add(Activator.CreateInstance(referenceType, obj));
            else
                this.args.Add(obj);
        }
        /// <summary>
        /// Returns false without invoking anything when the target component no longer resolves.
        /// Otherwise the sending peer is injected into any RPCContext parameter.
        /// </summary>
        public bool Execute(int peer)
        {
            if (this.Component == null)
                return false;

            var methodInfo = this.Component.Scene.Synchronization.GetRPC(this.Name, this.Component.GetType());


            return Execute(methodInfo, FormatArguments(methodInfo, true, peer));
        }

        /// <summary>
        /// Same lookup as Execute(int), but any RPCContext parameters receive null.
        /// </summary>
        public bool Execute()
        {
            if (this.Component == null)
                return false;

            var methodInfo = this.Component.Scene.Synchronization.GetRPC(this.Name, this.Component.GetType());


            return Execute(methodInfo, FormatArguments(methodInfo));
        }

        /// <summary>
        /// The flag is set before the invoke so the first guard in the called method returns true.
        /// It is cleared afterwards in case the method never consumed it.
        /// </summary>
        private bool Execute(MethodInfo methodInfo, IEnumerable<Object> args)
        {
            Scene scene = this.Component.Scene;
            scene.Synchronization.IsExecutingRPC = true;
            var result = methodInfo.Invoke(this.Component, args.ToArray());
            scene.Synchronization.IsExecutingRPC = false;

            // Methods that do not return bool always count as success, so a void method yields
            // true. A bool method yields its own return value.
            return (methodInfo.ReturnType != typeof(bool) || (bool)result);
        }
    }

    /// <summary>
    /// Adds no members of its own. Only its runtime type differs from RPC, and the Defender
    /// extension methods choose it when building calls.
    /// </summary>
    public class DefenderRPC : RPC
    {
        public DefenderRPC(string name, Component component, params object[] args) : base(name, component, args)
        { }

        public DefenderRPC(string name, BitStream.UnresolvedComponent unresolvedComponent, params object[] args) : base(name, unresolvedComponent, args)
        { }
    }
}
