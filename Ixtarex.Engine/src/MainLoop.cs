using System.Runtime.InteropServices;
using System;
using System.Reflection;

namespace Ixtarex.Engine
{
	/// <summary>
	/// MainLoop is the main application environment.<br/>
	/// It initializes graphics renderer (OpenGL or DirectX, depending on the platform), Input services, Audio mixer,
	/// UI system, Asset bundles, etc.
	/// </summary>
	public class MainLoop : IDisposable, INativeReference
	{
		[DoNotSerialize]
		private IntPtr self;

		/// <summary>
		/// Set once the native handle has been released, so repeated Dispose calls and the
		/// finalizer do nothing.
		/// </summary>
		private bool disposed;
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
		private static extern void MainLoop_Destruct( IntPtr self );
		
		/// <summary>
		/// Defines how the application will control event flow, <br/>
		/// depending on the framework used (general program flow, or event based) :<br/>
		/// - NativeHostsDotNet : Game engine has flow control. OpenTK is placed in front for window handling.<br/>
		/// - DotNetHostsNative : .Net framework has flow control. OpenTK is not used, for consoles and native frameworks. <br/>
		/// - FormsHostsNative : .Net UI on windows is controling the flow. <br/>
		/// </summary>
		public enum ModeType
		{
			NativeHostsDotNet,
			DotNetHostsNative,
			FormsHostsNative,
			/// <summary>
			/// The Android activity (Java) hosts the native loop; the native side is given 3.
			/// </summary>
			JAVA,
			/// <summary>
			/// Explicit -1 keeps this value apart from the real modes, which take 0 to 3.
			/// </summary>
			NotStarted = -1,
		}
		
		/// <summary>
		/// Application main routine to initialize and execute all game systems required to run a Ixtarex game. <br/>
		/// <param name="args">Command line input parameters of the application (console input args).</param>
		/// <param name="mode">Defines event flow of the application ie. which framework is controling event processing.</param>
		/// </summary>
		public static int Start( ModeType mode, string[] args = null, bool isEditor = false)
		{
			IsEditor = isEditor;
			
			if ( args == null)
			{
				args = new string[] { Executable };
			}
			
			return Start( args.Length, args, (int) mode, MainLoop.OnStartedDelegate );
		}
        
        /// <summary>
        /// dataDir receives the engine root path and assetDir receives "Data" when the loop starts.
        /// </summary>
        public delegate void CopyDataInExternalDataFolderFunction( string dataDir, string assetDir = "", bool firstRecursion = true );
        
        /// <summary>
        /// Must be set before Start, because OnStarted reads the delegate only once, at start-up.
        /// </summary>
        public static void SetCopyDataDelegate( CopyDataInExternalDataFolderFunction func )
        {
            CopyDataDelegate = func;
        }

		public static string Executable
		{
			get
			{
				Assembly ass = Assembly.GetEntryAssembly();
				
				if ( ass != null )
				{
					return ass.Location;	
				}
				
				// The entry assembly can be null, for example when hosted from unmanaged code, so
				// a fixed text is returned in its place.
				return "<Unknown>";
			}
		}

        static CopyDataInExternalDataFolderFunction CopyDataDelegate = null;

		public delegate int OnStartedFunction( string argument );
		
		/// <summary>
		/// Held in a static field so the delegate handed to native code is never collected while
		/// native code can still call it.
		/// </summary>
		private static OnStartedFunction OnStartedDelegate = OnStarted;
		
		/// <summary>
		/// The attribute lets the method be called back from native code on ahead-of-time compiled
		/// platforms.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback(typeof(OnStartedFunction))]
		private static int OnStarted(string argument)
		{
            if (CopyDataDelegate != null)
            {
                string libDir = GetTalrolinRootPath();
                
                CopyDataDelegate(
                    libDir,
                    "Data",
                    true);
            }
            
            MainLoop.SetOnEnded(OnEndedDelegate);
            
            var args = GameApplication.Arguments.FromString(argument);
            GameApplication.Create(args);
            return 0;
		}
		
		public delegate void OnEndedFunction();
		
		/// <summary>
		/// Static for the same reason as OnStartedDelegate: native code keeps only a raw function
		/// pointer to it.
		/// </summary>
		private static OnEndedFunction OnEndedDelegate = OnEnded;
		
		[MonoTouch.MonoPInvokeCallback(typeof(OnEndedFunction))]
		private static void OnEnded()
		{
			// Paired with the GameApplication.Create call in OnStarted. It is reached only if
			// OnStarted registered this callback.
			GameApplication.Destroy();
		}
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
		private static extern int MainLoop_Start( int argc, string[] argv, int mode, OnStartedFunction onStarted );
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
		private static extern void MainLoop_SetOnEnded( OnEndedFunction onEnded );

		/// <summary>
		/// Single computing frame, like the main loop of the game.<br/>
		/// This function performs an iteration of the loop, <br/>
		/// internally the function makes sure all game systems are updated in a specific order (UI, scene graph, etc.),<br/>
		/// then all scene cameras are rendered. <br/>
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
		private static extern void MainLoop_Loop(  );
		
		/// <summary>
		/// C++ OnEnded function, which should be used to clear running stuff.<br/>
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
		private static extern void MainLoop_End(  );
		
		/// <summary>
		/// Forces main loop to interrupt and end the application. <br/>
		/// Should not be used to control general cycle flow or end actions. <br/>
		/// The application can be stopped if required, rendering the main loop flow returning to code that has called it.
		/// </summary>
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
		private static extern void MainLoop_Stop(  );
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool MainLoop_IsStarted(  );
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
		private static extern ModeType MainLoop_GetMode(  );
		
		/// <summary>
		/// Returns the current installation base path for native engine TALROLIN. <br/>
		/// </summary>	
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
		private static extern IntPtr MainLoop_GetTalrolinRootPath(  );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void MainLoop_SetIsEditor_private([MarshalAs(UnmanagedType.I1)] bool isEditor );

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
		[return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MainLoop_GetIsEditor_private(  );

		/// <summary>
		/// The value is kept on the native side and is not cached here, so every read is a native
		/// call.
		/// </summary>
		public static bool IsEditor
        {
            get
            {
                return GetIsEditor_private();
            }
            private set
            {
                SetIsEditor_private(value);
            }
        }
	
		public static bool IsStandalone
		{
			get
			{
				return !IsEditor;
			}
		}
		
		[DoNotSerialize]
		IntPtr INativeReference.Self { get { return self ; } }
        
        protected event Action Disposing;

        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        private void CloseHandle()
        {
            if ( self != IntPtr.Zero )
            {
                MainLoop_Destruct( self );
                self = IntPtr.Zero;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            (this as IDisposable).Dispose();
        }

        protected virtual void Dispose2(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    var ado = Disposing;
                    if (ado != null) ado();
                }
                
                CloseHandle();
                disposed = true;
            }
        }

        ~MainLoop()
        {
            Dispose2(false);
        }
        
        /// <summary>
		/// Application main routine to initialize and execute all game systems required to run a Ixtarex game. <br/>
		/// <param name="argc">Number of input arguments.</param>
		/// <param name="argv">Value of input arguments from command line.</param>
		/// <param name="mode">Defines event flow of the application ie. which framework is controling event processing.</param>
		/// </summary>
		public static int Start( int argc, string[] argv, int mode, OnStartedFunction onStarted )
		{
			return MainLoop_Start( argc, argv, mode, onStarted );
		}
		
		public static void SetOnEnded( OnEndedFunction onEnded )
		{

			MainLoop_SetOnEnded( onEnded );
		}
		public static void Loop(  )
		{

			MainLoop_Loop(  );
		}
		
		/// <summary>
		/// C++ OnEnded function, which should be used to clear running stuff.<br/>
		/// </summary>
		public static void End(  )
		{

			MainLoop_End(  );
		}
		
		/// <summary>
		/// Forces main loop to interrupt and end the application. <br/>
		/// Should not be used to control general cycle flow or end actions. <br/>
		/// The application can be stopped if required, rendering the main loop flow returning to code that has called it.
		/// </summary>
		public static void Stop(  )
		{

			MainLoop_Stop(  );
		}
		
		public static bool IsStarted(  )
		{
			return MainLoop_IsStarted(  );
		}
		
		/// <summary>
		/// The mode is read from native code as the enum's underlying int, so any number that has
		/// no name in ModeType passes through unchanged.
		/// </summary>
		public static ModeType GetMode(  )
		{
			return MainLoop_GetMode(  );
		}
		
		/// <summary>
		/// Returns the current installation base path for native engine TALROLIN. <br/>
		/// </summary>
		public static string GetTalrolinRootPath(  )
		{
			// A zero pointer from native code yields null.
			return Marshal.PtrToStringAnsi(MainLoop_GetTalrolinRootPath(  ));
		}
		
        protected static void SetIsEditor_private(bool isEditor )
		{

			MainLoop_SetIsEditor_private(isEditor);
		}
		
        protected static bool GetIsEditor_private(  )
		{
			return MainLoop_GetIsEditor_private();
		}
	}
}
