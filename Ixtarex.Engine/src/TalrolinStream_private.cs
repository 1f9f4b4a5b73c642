/*
 * Wraps a native engine stream as a managed object holding one pointer. The constructor asks the
 * nativeengine library to build a stream for a path and file type, stores the returned pointer in
 * self, and then registers the shared file-changed callback on it. Each instance member passes
 * that pointer through INativeReference.Self to the matching export, while the static members (zip
 * search paths, directory listing, existence checks, free disk space) call exports that need no
 * handle. Dispose or the finalizer reaches CloseHandle, which destroys the native object and
 * zeroes the pointer, so later instance calls pass a zero handle.
 */
using System.Runtime.InteropServices;
using System;

namespace Ixtarex.Engine
{
    internal class TalrolinStream_private : IDisposable, INativeReference
    {
        /// <summary>
        /// Address of the native stream. It is zero before ConstructNative runs and after
        /// CloseHandle, and every instance call reads it through INativeReference.Self.
        /// </summary>
        [DoNotSerialize]
		private IntPtr self;

        /// <summary>
        /// Set once Dispose2 has run, so a second Dispose, or the finalizer after an explicit
        /// Dispose, does nothing.
        /// </summary>
        private bool disposed;
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void TalrolinStream_private_Destruct( IntPtr self );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern IntPtr TalrolinStream_private_Construct( string relativePath, PathResolver.FileType type );
        
        /// <summary>
        /// I1 makes the return marshal as a one-byte bool rather than the default four-byte Win32
        /// BOOL; the same attribute is used on every bool crossing this boundary.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool TalrolinStream_private_GetIsOpen( IntPtr self );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool TalrolinStream_private_GetCanRead( IntPtr self );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool TalrolinStream_private_GetCanSeek( IntPtr self );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool TalrolinStream_private_GetCanWrite( IntPtr self );
        
        /// <summary>
        /// Length and Position cross the boundary as 32-bit ints, so they are limited to the int
        /// range (at most 2,147,483,647).
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern int TalrolinStream_private_GetLength( IntPtr self );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern int TalrolinStream_private_GetPosition( IntPtr self );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void TalrolinStream_private_SetPosition( IntPtr self, int pos );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void TalrolinStream_private_Flush( IntPtr self );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern int TalrolinStream_private_Seek( IntPtr self, int pos, int seekOrigin );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void TalrolinStream_private_SetLength( IntPtr self, int length );
        
        /// <summary>
        /// The buffer is a raw unmanaged address, not a managed array, so the caller must supply
        /// memory that stays fixed for the duration of the call.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern int TalrolinStream_private_Read( IntPtr self, IntPtr buffer, int offset, int count );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void TalrolinStream_private_Write( IntPtr self, IntPtr buffer, int offset, int count );
        
        /// <summary>
        /// The string overload gets its own export name with a trailing 0, because native exports
        /// cannot share one name the way C# overloads do.
        /// </summary>
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void TalrolinStream_private_Write0( IntPtr self, string text );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool TalrolinStream_private_CopyFrom( IntPtr self, IntPtr srcStream );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern IntPtr TalrolinStream_private_AddZipSearchPath( string relativePath, PathResolver.FileType type );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool TalrolinStream_private_RemoveZipSearchPath( string relativePath, PathResolver.FileType type );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void TalrolinStream_private_PushZipSearchPathFront( string relativePath, PathResolver.FileType type );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void TalrolinStream_private_PushZipSearchPathFront0( string relativePath );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern IntPtr TalrolinStream_private_ListZipDir( string relativePath, [MarshalAs(UnmanagedType.I1)] bool isRecursive );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool TalrolinStream_private_Exists( string path );
        
        /// <summary>
        /// Signature for the callback the native stream invokes with a path string.
        /// </summary>
        public delegate void FileChangedFunction( string path );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern void TalrolinStream_private_SetFileChangedFunction( IntPtr self, FileChangedFunction function );
        
        /// <summary>
        /// The static field keeps one delegate reachable for the life of the program, so the
        /// garbage collector cannot reclaim it while native code still holds the function pointer
        /// made from it. Every instance registers this same delegate.
        /// </summary>
        private static FileChangedFunction fileChangedFunction = TalrolinStream.FileChanged;
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern IntPtr TalrolinStream_private_ListDirAutoMake( string path, string pattern );
        
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl )]
        private static extern int TalrolinStream_private_GetFreeDiskSpace();

        /// <summary>
        /// Order matters: ConstructNative must set self before SetFileChangedFunction runs, since
        /// the registration passes the new handle to native code.
        /// </summary>
        public TalrolinStream_private( string relativePath, PathResolver.FileType type )
        {
            ConstructNative( relativePath, type ) ;
        
            SetFileChangedFunction( fileChangedFunction );
        }
	
        [DoNotSerialize]
        IntPtr INativeReference.Self { get { return self ; } }
        
        protected event Action Disposing;

        protected void InitSelf(IntPtr _self)
        {
            self = _self;
        }

        /// <summary>
        /// Zeroing self after the destruct call keeps the native destructor from running twice on
        /// the same pointer.
        /// </summary>
        private void CloseHandle()
        {
            if ( self != IntPtr.Zero )
            {
                TalrolinStream_private_Destruct( self );
                self = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Finalization is suppressed only after Dispose2 has released the handle, so an object
        /// that is disposed explicitly never reaches the finalizer.
        /// </summary>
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
        /// disposing is true only on the explicit Dispose path. There the Disposing event is raised
        /// before the handle is closed, so handlers still see a live native object. The finalizer
        /// passes false and skips the event, but it still frees the native object.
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

        /// <summary>
        /// Safety net for instances that are never disposed: it frees the native object without
        /// raising Disposing.
        /// </summary>
        ~TalrolinStream_private()
        {
            Dispose2(false);
        }

        /// <summary>
        /// Virtual, so a subclass can build its native object differently. It is called from the
        /// constructor before any subclass constructor body runs.
        /// </summary>
        protected virtual void ConstructNative( string relativePath, PathResolver.FileType type )
        {

            InitSelf(TalrolinStream_private_Construct( relativePath, type ));
        }
        
        public void Flush(  )
        {

            TalrolinStream_private_Flush(((INativeReference)this).Self);
        }
        
        /// <summary>
        /// pos and seekOrigin go to native code unchanged, and the returned int is whatever the
        /// native seek reports.
        /// </summary>
        public int Seek( int pos, int seekOrigin )
        {
            return TalrolinStream_private_Seek(((INativeReference)this).Self, pos, seekOrigin);
        }
        
        public void SetLength( int length )
        {

            TalrolinStream_private_SetLength(((INativeReference)this).Self, length);
        }
        
        public int Read( IntPtr buffer, int offset, int count )
        {
            return TalrolinStream_private_Read(((INativeReference)this).Self, buffer, offset, count);
        }
        
        public void Write( IntPtr buffer, int offset, int count )
        {

            TalrolinStream_private_Write(((INativeReference)this).Self, buffer, offset, count);
        }
        
        public void Write( string text )
        {

            TalrolinStream_private_Write0(((INativeReference)this).Self, text);
        }
        
        /// <summary>
        /// srcStream is another native stream pointer, such as one read from INativeReference.Self;
        /// the bool result comes straight from native code.
        /// </summary>
        public bool CopyFrom( IntPtr srcStream )
        {
            return TalrolinStream_private_CopyFrom(((INativeReference)this).Self, srcStream);
        }
        
        /// <summary>
        /// The returned IntPtr is handed back raw and is not converted or freed here.
        /// </summary>
        public static IntPtr AddZipSearchPath( string relativePath, PathResolver.FileType type )
        {
            return TalrolinStream_private_AddZipSearchPath( relativePath, type );
        }
        
        public static bool RemoveZipSearchPath( string relativePath, PathResolver.FileType type )
        {
            return TalrolinStream_private_RemoveZipSearchPath( relativePath, type );
        }
        
        public static void PushZipSearchPathFront( string relativePath, PathResolver.FileType type )
        {

            TalrolinStream_private_PushZipSearchPathFront( relativePath, type );
        }
        
        public static void PushZipSearchPathFront( string relativePath )
        {

            TalrolinStream_private_PushZipSearchPathFront0( relativePath );
        }
        
        /// <summary>
        /// The result is left as a raw native pointer. Unlike ListDirAutoMake, no string conversion
        /// is done here.
        /// </summary>
        public static IntPtr ListZipDir( string relativePath, [MarshalAs(UnmanagedType.I1)] bool isRecursive )
        {
            return TalrolinStream_private_ListZipDir( relativePath, isRecursive );
        }
        
        public static bool Exists( string path )
        {
            return TalrolinStream_private_Exists( path );
        }

        /// <summary>
        /// Replaces the callback on this instance's native stream; the constructor already calls it
        /// with the shared static delegate.
        /// </summary>
        public void SetFileChangedFunction( FileChangedFunction function )
        {

            TalrolinStream_private_SetFileChangedFunction(((INativeReference)this).Self, function);
        }

        /// <summary>
        /// Marshal.PtrToStringAnsi turns the native char pointer into a managed string, and it
        /// yields null if native code returns a zero pointer.
        /// </summary>
        public static string ListDirAutoMake( string path, string pattern )
        {
            return Marshal.PtrToStringAnsi(TalrolinStream_private_ListDirAutoMake( path, pattern ));
        }
        
        public static int GetFreeDiskSpace(  )
        {
            return TalrolinStream_private_GetFreeDiskSpace();
        }
        
        /// <summary>
        /// Every property read is a fresh native call; no value is cached on the managed side.
        /// </summary>
        public bool IsOpen
        {
            get
            { 
                return TalrolinStream_private_GetIsOpen(((INativeReference)this).Self);
            }
        }
        
        public int Position
        {
            get
            {
                return TalrolinStream_private_GetPosition(((INativeReference)this).Self);
            }
            
            set
            {
                TalrolinStream_private_SetPosition(((INativeReference)this).Self, value);
            }
        }
        
        public int Length
        {
            get
            { 
                return TalrolinStream_private_GetLength(((INativeReference)this).Self);
            }
        }
        
        public bool CanWrite
        {
            get
            { 
                return TalrolinStream_private_GetCanWrite(((INativeReference)this).Self);
            }
        }
        
        public bool CanSeek
        {
            get
            { 
                return TalrolinStream_private_GetCanSeek(((INativeReference)this).Self);
            }
        }
        
        public bool CanRead
        {
            get
            { 
                return TalrolinStream_private_GetCanRead(((INativeReference)this).Self);
            }
        }
    }
}
