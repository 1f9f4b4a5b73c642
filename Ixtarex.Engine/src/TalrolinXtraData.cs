/*
 * Loads a property file through the native engine and reads named values from it as bool, int,
 * float or a raw native string. FromFile is the only way in: it calls the private constructor,
 * which stores the pointer the native side returns for the path. Each getter passes that pointer
 * and a property name to a nativeengine export. Dispose or the finalizer releases the native
 * object once through CloseHandle.
 */
using System.Runtime.InteropServices;
using System;

namespace Ixtarex.Engine
{
    /// <summary>
    /// General container for resource properties loaded from file in generic manner.<br/>
    /// Includes services to visualize content, also skinning properties and callbacks. <br/>
    /// </summary>
    public class TalrolinXtraData : IDisposable, INativeReference
    {
        /// <summary>
        /// Native object address. It is zero after CloseHandle, and each getter forwards it as is.
        /// </summary>
        [DoNotSerialize]
		private IntPtr self;

        private bool disposed;
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void TalrolinXtraData_Destruct( IntPtr self );
        
        /// <summary>
        /// The path is marshalled as a plain string; the native side resolves it.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern IntPtr TalrolinXtraData_Construct( string path );
        
        /// <summary>
        /// One-byte bool return, matching the native side rather than the four-byte default.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool TalrolinXtraData_GetPropertyAsBool( IntPtr self, string name );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern int TalrolinXtraData_GetPropertyAsInt( IntPtr self, string name );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern float TalrolinXtraData_GetPropertyAsFloat( IntPtr self, string name );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern IntPtr TalrolinXtraData_GetPropertyAsNativeString( IntPtr self, string name );
        
        /// <summary>
        /// Default factory method. <br/>
        /// <param name="path"> Relative path to Xtra Data file, useable like UI.bundle/screens/MyComplexButton.json .</param>
        /// </summary>	
        public static TalrolinXtraData FromFile(string path)
        {
            return new TalrolinXtraData( path );
        }
        
        /// <summary>
        /// Private, so outside code must go through FromFile.
        /// </summary>
        private TalrolinXtraData(string path)
        {
            ConstructNative( path ) ;
        }
	
        [DoNotSerialize]
        IntPtr INativeReference.Self { get { return self ; } }
        
        protected event Action Disposing;

        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        /// <summary>
        /// Zeroing self after destruct ensures the native object is freed only once.
        /// </summary>
        private void CloseHandle()
        {
            if ( self != IntPtr.Zero )
            {
                TalrolinXtraData_Destruct( self );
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

        /// <summary>
        /// The Disposing event is raised only on an explicit Dispose, before the handle is closed.
        /// The handle itself is released on both paths.
        /// </summary>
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

        ~TalrolinXtraData()
        {
            Dispose2(false);
        }

        /// <summary>
        /// Virtual hook called from the constructor. It sets self from the native construct call.
        /// </summary>
        protected virtual void ConstructNative( string path )
        {

            InitSelf(TalrolinXtraData_Construct( path ));
        }
        
        public bool GetPropertyAsBool( string name )
        {
            return TalrolinXtraData_GetPropertyAsBool(((INativeReference)this).Self, name);
        }
        
        public int GetPropertyAsInt( string name )
        {
            return TalrolinXtraData_GetPropertyAsInt(((INativeReference)this).Self, name);
        }
        
        public float GetPropertyAsFloat( string name )
        {
            return TalrolinXtraData_GetPropertyAsFloat(((INativeReference)this).Self, name);
        }
        
        /// <summary>
        /// Returns the native char pointer without conversion; the caller decides how to read it.
        /// </summary>
        public IntPtr GetPropertyAsNativeString( string name )
        {
            return TalrolinXtraData_GetPropertyAsNativeString(((INativeReference)this).Self, name);
        }
    }
}
