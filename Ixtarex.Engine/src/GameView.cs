/*
 * Owns one native view object created from a window handle and exposes rendering, screen size,
 * render statistics, post-processing and screen capture by passing the stored pointer to native
 * functions. The public constructor calls the virtual ConstructNative, which stores the native
 * pointer through InitSelf, and every other call uses that pointer. Disposal, whether explicit or
 * through the finalizer, goes through Dispose2, which runs once and destroys the native object.
 * Screen and world conversions delegate to the assigned CameraComponent using the view's current
 * Size.
 */
using System;
using System.Runtime.InteropServices;

using CallingConvention=System.Runtime.InteropServices.CallingConvention;

namespace Ixtarex.Engine {

// This is a native object wrapper.
public class GameView: IDisposable, INativeReference {
    [DoNotSerialize]
    IntPtr self;

    protected event Action Disposing;

    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
    static extern void GameView_Destruct(IntPtr self);

    bool disposed;

    protected void InitSelf(IntPtr _self) {
        self = _self;
    }

    /// <summary>
    /// Zeroing the pointer after destruction keeps a second call from destroying the native object
    /// twice.
    /// </summary>
    void CloseHandle() {
        if(self == IntPtr.Zero) return;
        GameView_Destruct(self);
        self = IntPtr.Zero;
    }

    void IDisposable.Dispose()
    {
        Dispose2(true);
        System.GC.SuppressFinalize(this);
    }
    public void Dispose()
    {
        ((IDisposable)this).Dispose();
    }

    protected virtual void Dispose2(bool disposing)
    {
        if(disposed) return;
        // Subscribers are notified only on explicit Dispose, not from the finalizer, where other
        // managed objects may already have been finalized.
        if (disposing) {
            var ev = Disposing;
            if(ev != null) ev();
        }
        CloseHandle();
        disposed=true;
    }

    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr GameView_Construct(IntPtr hwnd);

    ~GameView()
    {
        Dispose2(false);
    }

    public GameView(IntPtr hwnd)
    {
        // ConstructNative is virtual, so a subclass override runs before the subclass constructor
        // body and cannot rely on that subclass's own fields being set.
        ConstructNative(hwnd);
    }


    protected virtual void ConstructNative(IntPtr hwnd)
    {
        InitSelf(GameView_Construct(hwnd));
    }

    [DoNotSerialize]
    IntPtr INativeReference.Self { get { return self; } }

    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern void GameView_Render(IntPtr self, IntPtr camera, [MarshalAs (UnmanagedType.U1)] bool drawDebug, [MarshalAs (UnmanagedType.U1)] bool drawEditorOnly);
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern void GameView_GetSize(IntPtr self, IntPtr ret);
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern Ixtarex.Engine.GameApplication.RenderStatsType GameView_GetRenderStats(IntPtr self);
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern void GameView_CaptureScreen_private(IntPtr self);
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs (UnmanagedType.U1)] static extern bool GameView_GetPostProcessEnabled(IntPtr self);
    [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)] static extern void GameView_SetPostProcessEnabled(IntPtr self, [MarshalAs (UnmanagedType.U1)] bool value);

    public CameraComponent Camera { get; set; }

    public void Render(bool drawDebug = true, bool drawEditorOnly = true)
    {
        // Rendering is skipped entirely when there is no running application or no loaded scene.
        if(GameApplication.Instance == null || GameApplication.Instance.Scene == null) return;

        // When no camera is assigned, native code receives a zero pointer instead of a camera.
        Render(Camera==null ? System.IntPtr.Zero : ((INativeReference)Camera).Self, drawDebug, drawEditorOnly);
    }

    public void Render(IntPtr camera, bool drawDebug, bool drawEditorOnly)
    {
        GameView_Render(self, camera, drawDebug, drawEditorOnly);
    }

    public unsafe Vector2 Size { get {
        Vector2 ret = new Vector2();
        // Passes the address of a stack Vector2 so the native call writes the size straight into
        // it.
        IntPtr retIntPtr = new IntPtr(&ret);
        GameView_GetSize(self, retIntPtr);
        return ret;
    } }

   public PhysicsComponent.SceneCollisionResult CollideSceneWithScreenPos(Vector2 screenPos, int layerMask = PhysicsComponent.AllLayersMask)
    {
        Line3 ray = ScreenToWorld (screenPos);
        return GameApplication.Instance.Scene.CollideWithLine(ray, layerMask);
    }

    public Line3 ScreenToWorld(Vector2 screenPosition) {
        // Without a camera this returns a default Line3 rather than throwing, and WorldToScreen
        // below likewise returns a default Vector2.
        if(Camera == null) return new Line3();
        return Camera.ScreenToWorld(screenPosition, Size);
    }

    public Vector2 WorldToScreen(Vector3 worldPosition) {
        if(Camera == null) return new Vector2();
        return Camera.WorldToScreen(worldPosition, Size);
    }

    public GameApplication.RenderStatsType RenderStats {
      get {
        return GameView_GetRenderStats (self);
      }
    }

    protected void CaptureScreen_private() {
        GameView_CaptureScreen_private (self);
    }

    public bool PostProcessEnabled {
      get {
        return GameView_GetPostProcessEnabled (self);
      }

      set {
        GameView_SetPostProcessEnabled (self, value);
      }
    }

    public string CaptureScreen() {
        CaptureScreen_private ();
        // The returned name is fixed and is the same whatever the native capture did.
        return "screencapture.png";
    }
}
}
