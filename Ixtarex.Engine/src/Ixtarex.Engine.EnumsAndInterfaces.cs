/*
 * Declares the engine's shared value types: enums for modes, states, formats and create options,
 * small argument and result structs, callback delegates, and the interfaces that colliders, mesh
 * parts, sounds, texture surfaces, poolable objects and native wrappers implement. None of these
 * types hold logic. They fix names, numeric values and memory layouts that other engine code
 * depends on. Several enums give one value more than one name, and some pin explicit numbers.
 * Reordering or renumbering members therefore changes what a stored or exchanged value means.
 */
using Ixtarex.Engine;
using System;
using Ixtarex.Sequences;
using JsonFx.Json;
using Ixtarex.Logs;
using Ixtarex.Util;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine {
    public enum AngleNormalizeMode {
        AroundZero,
        PositiveTurn,
        NegativeTurn,
    }

    enum Animation2DType  {

        Sequence,

        Directional,

        Still,
    }

    public enum BillboardOrientation  {

        None,

        TowardCamera,

        ParallelToCameraAxis,
    }

    /// <summary>
    /// Handlers receive GameObjectListItemArgs by value, so any change a handler makes to the
    /// struct is not seen by the caller.
    /// </summary>
    public delegate void ChildItemDelegate(GameObjectListItemArgs e);

    public enum ClientMode  { 
        Online,
        Local,
        Alpha,
        BuildMachine,
        Tunneling,
    }

    /// <summary>
    /// Explicit layout pins each field's byte offset, so the struct's shape does not depend on how
    /// the runtime would arrange it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct CollisionResult {

        [FieldOffset(0)]
        [MarshalAs(UnmanagedType.U1)]
        public bool Collided;

        /// <summary>
        /// Collided is marshalled as a single byte at offset 0, and this vector starts at offset 4,
        /// so bytes 1 to 3 are unused padding.
        /// </summary>
        [FieldOffset(4)]
        public Vector3 CollisionPoint;
    }

    public enum ComponentEventType  {

        Create,

        Start,

        PostStart,

        Activate,

        Deactivate,

        Update,

        EditorUpdate,

        ConstantUpdate,

        PostUpdate,

        Stop,

        Destroy,

        Deserialize,

        Serialize,

        Other,
    }

    public enum ComponentFailMode  {

        Ignore,

        Disable,

        Throw,

        Destroy,
    }

    public delegate void ComponentItemDelegate(ComponentListItemArgs e);

    public struct ComponentListItemArgs {
        public Component Component;
        public GameObject GameObject;
        public int Index;
    }

    /// <summary>
    /// Options are bit flags meant to be combined with |, for example Disabled | DoNotSave gives 1
    /// + 128 = 129.
    /// </summary>
    [Flags]
    public enum CreateOptions  {

        None = 0, 

        Disabled = 1, 

        EditorOnly = 2, 

        Headless = 4, 

        ForcePooled = 8, 

        ForceUnpooled = 16, 

        SuspendCreate = 32, 

        /// <summary>
        /// Set on the objects a template creates while it is being loaded: their creation waits
        /// until their components and values are in.
        /// </summary>
        LoadedFromTemplate = SuspendCreate,

        /// <summary>
        /// The created objects get CanSave cleared, so they are never saved with the scene.
        /// </summary>
        DoNotSave = 128,

        // Names other versions use for the values above.
        Default = None,
        /// <summary>
        /// These names share the numbers of SuspendCreate and DoNotSave. ToString on such a value
        /// may print any one of the names that share it.
        /// </summary>
        DeferFinishCreate = SuspendCreate,
        DoNotFinishCreate = SuspendCreate,
        SkipFinishCreate = SuspendCreate,
        DelayComponentCreate = SuspendCreate,
        AsProcedural = DoNotSave,

        // Creation is always local and synchronous, instantiates every object of the template,
        // and plays no construction animation, so these ask for nothing beyond the default.
        CreateLocally = None,
        /// <summary>
        /// All four equal zero, so OR-ing them in changes nothing. A test like (opts &amp;
        /// CreateOptions.Synchronous) != 0 is always false, while HasFlag with any of them is
        /// always true.
        /// </summary>
        Synchronous = None,
        InstantiateAll = None,
        DontApplyConstructionAnimation = None,
    }

    public enum CurveInterpolation  {

        Step,

        Linear,

        SmoothStep,

        SmootherStep,

        Cubic,

        /// <summary>
        /// Lerp and Smooth are aliases, so a key stored as Lerp compares equal to Linear (1), and
        /// Smooth equals SmoothStep (2).
        /// </summary>
        Lerp = Linear,

        Smooth = SmoothStep,
    }

    public struct CurveKey {
        public Vector2 Value;
        public CurveInterpolation Interpolation;
        public int Id;
    }

    public enum CurveWrapMode  {

        Clamp,

        Loop, 

        Mirror,
    }

    public enum DefaultMaterialType  {

        Color,

        ColorBlend,

        /// <summary>
        /// The explicit numbers give Color 0, ColorBlend 1, ColorNoDepth 3, ColorBlendNoDepth 4,
        /// Textured 5, TexturedBlend 6 and MultiTexturedBlend 15. No name covers 2 or 7 to 14.
        /// </summary>
        ColorNoDepth = 3,

        ColorBlendNoDepth,

        Textured,

        TexturedBlend,

        MultiTexturedBlend = 15,
    }

    /// <summary>
    /// Every member has an explicit number, so the declaration order does not change any value.
    /// </summary>
    public enum DepthFormat  {
        Depth16 = 117,
        Depth24 = 119,
        Depth24Stencil8 = 122,
        None = 127,
    }

    public struct GameObjectListItemArgs {
        public GameObject GameObject;
        public GameObject Parent;
        public int Index;
    }

    /// <summary>
    /// Members are single bits, combined with | even though the enum has no [Flags]. ToString on a
    /// combination such as GAME_PAUSED | GAME_IN_IAP prints the number 20 instead of names.
    /// GAME_ALL_STATES covers the low 16 bits, which include all six defined bits.
    /// </summary>
    public enum GlueGameState  {
        NONE = 0,
        GAME_LOADING = 1 << 0,
        GAME_IN_TUTORIAL = 1 << 1,
        GAME_PAUSED = 1 << 2,
        GAME_IN_ACTION_PHASE = 1 << 3,
        GAME_IN_IAP = 1 << 4,
        GAME_IN_WEB_VIEW = 1 << 5,
        GAME_ALL_STATES = 0xFFFF,
    }

    public struct GridFieldBounds {
        public int MinX;
        public int MinY;
        public int MaxX;
        public int MaxY;
    }

    /// <summary>
    /// Sequential layout keeps Position, Color and Texture in their declared order, so moving a
    /// field changes the vertex's memory layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct GridFieldVertex {
        [VertexPosition]
        public Vector3 Position;
        [VertexColor(0)]
        public Color32 Color;
        [VertexTexture(0)]
        public Vector2 Texture;
    }

    public struct IAPBuyEventArgs {
        public string type;
        public int quantity;
    }

    public struct IAPBuyRequestResponseArgs {
        public ResponseCode responseCode;
        public string errorMessage;
    }

    public struct IAPFailEventArgs {
        public int errorCode;
        public ResponseCode responseCode;
        public string transactionLimitMessage;
    }

    public interface ICollider {

        int GetPhysicsLayerMask();

        CollisionResult CollideWithLine(Line3 line);

        Vector3 Center { get; }
    }

    public interface IColorTable : IDisposable {

        Texture Texture { get; }

        string Name { get; }
    }

    public interface IColorTableComposerEntry {

        float GetWeight();

        IColorTable GetColorTable();
    }

    public interface IEngineFriendComponent {

        void Detach();

        void Attach();
    }

    public interface IEngineFriendObject {

        void DetachComponent(Component component);

        void AttachComponent(Component component);
    }

    public interface IMeshPart {

        void SetVertices(Array vertices);

        void SetIndices(short[] indices);

        int PrimitiveCount { get; set; }

        Type VertexType { get; }

        Material Material { get; set; }
    }

    /// <summary>
    /// Adds a typed overload next to the Array one, so implementations carry both
    /// SetVertices(Array) and SetVertices(T[]).
    /// </summary>
    public interface IMeshPart<T> : IMeshPart
        where T : struct {

        void SetVertices(T[] vertices);
    }

    interface INativeReference {

        IntPtr Self { get; }
    }

    public interface IPoolable {

        void Init();

        void Take();

        void Free();

        bool CanRecycle { get; }

        void Recycle();

        void Destroy();
    }

    interface IPostProcess {

        void PostProcess(Texture source, RenderTarget target);

        bool PostProcessEnabled { get; }
    }

	public interface IResource {
		string ResourceName { get; }
	}

    public interface ISound {

        void Play();

        void Stop(float fadeOut = -1.0f);

        void Pause();

        void SetPosition(Vector3 position);

        void Dispose();
    }

    public interface ITextureSurface {

        int Width { get; }

        int Height { get; }

        int Stride { get; }

        int SizeInBytes { get; }

        void SetPixels(Array pixels);
    }

    public interface IVolatileObject<T>
        where T : class {
        event ValueChangedEventHandler<T> ReferenceChanged;
        void OnReferenceChanged(T newReference);
    }

    public enum LoadingState  {
        Loading, 
        Connecting,
        Downloading,
    }

    /// <summary>
    /// Values are pinned from 0 to 5, so Connected stays 4 even though it was declared after
    /// Offline.
    /// </summary>
    public enum LoginState  {

        LoggingIn = 0, 
        LoggedIn = 1, 
        LoggedOut = 2,
        Offline = 3,
        /// <summary>
        /// Connected to the room server but not logged in yet.
        /// </summary>
        Connected = 4,
        Failed = 5,
    }

    static class Native {

        /// <summary>
        /// Each DllImport in these files names this constant, so changing it points all of them at
        /// another library.
        /// </summary>
        public const string DllName = "nativeengine";
    }

    /// <summary>
    /// RPCPacket is an alias with the same value, 2, as RPC.
    /// </summary>
    public enum NetworkPacketType  {
        Ping,
        Synchronization,
        RPC,
        Frame,

        // Name other versions use for the value above.
        RPCPacket = RPC,
    }

    public enum PathObjectType  {
        Object,
        Component,
        Property,
    }

    /// <summary>
    /// Members are declared out of numeric order. Default and RGBA8888 both equal R8G8B8A8 (22), so
    /// that one value has three names.
    /// </summary>
    public enum PixelFormat  {

        A8R8G8B8 = 26,

        R8G8B8A8 = 22, 

        B8G8R8A8 = 24, 

        Default = R8G8B8A8,

        RGBA8888 = R8G8B8A8,
    }
} //Ixtarex.Engine
