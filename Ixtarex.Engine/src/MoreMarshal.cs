/*
 * Pairs a disposable wrapper for a native handle with static helpers that create, read, measure
 * and free strings allocated by the native engine. The instance side follows the same pattern as
 * Logger: InitSelf stores the handle, and Dispose or the finalizer destructs it once. The static
 * string helpers need no instance, and a pointer from CreateNativeString is released with
 * DestroyNativeString.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	public class MoreMarshal : IDisposable, INativeReference
	{
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MoreMarshal_Destruct(IntPtr self);
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr MoreMarshal_CreateNativeString(string data);
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void MoreMarshal_DestroyNativeString(IntPtr nativeString);
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr MoreMarshal_NativeStringToString(IntPtr nativeString);
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern int MoreMarshal_GetNativeStringByteCount(IntPtr nativeString);
		
		[DoNotSerialize]
		IntPtr INativeReference.Self { get { return self; } }
		
		#region Disposing
		protected event System.Action Disposing;
		#endregion
		
		#region Construction
		[DoNotSerialize]
		private IntPtr self;
		
		protected void InitSelf(IntPtr _self)
		{
			self = _self;
		}
		#endregion

		#region Dispose
		private void CloseHandle()
		{
			if(self != IntPtr.Zero)
			{
				MoreMarshal_Destruct(self);
				// Clearing the field makes a second CloseHandle do nothing.
				self = IntPtr.Zero;
			}
		}
		#endregion
		
		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}		
		
		// directly called by finalizers and Dispose(). Manages disposing
		private bool disposed = false;
		/// <summary>
		/// The Disposing event fires only when disposing is true, because other managed objects may
		/// already have been finalized by the time the finalizer runs.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if(disposed == false)
			{
				if(disposing)
				{
					var handlers = Disposing;
					if (handlers != null)
					{
						handlers();
					}
				}
				
				CloseHandle();
				
				disposed = true;
			}			
		}
		
		~MoreMarshal()
		{
			Dispose2(false);
		}

		/// <summary>
		/// Our version of Marshal.StringToHGlobalAnsi that opts us out of bsd allocation.
		/// Different allocation library for memory tracing and debug.
		/// </summary>
		/// <param name="data"></param>
		public static IntPtr CreateNativeString(string data)
		{
			return MoreMarshal_CreateNativeString(data);
		}

		public static void DestroyNativeString(IntPtr nativeString)
		{
			MoreMarshal_DestroyNativeString(nativeString);
		}

		public static string NativeStringToString(IntPtr nativeString)
		{
			string retData = null;
			// The native call returns a pointer, and PtrToStringAnsi copies the ANSI bytes it
			// points to into a new managed string, giving null for a zero pointer.
			retData = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(MoreMarshal_NativeStringToString(nativeString));
			return retData;
		}

		public static int GetNativeStringByteCount(IntPtr nativeString)
		{
			int retData = 0;
			retData = MoreMarshal_GetNativeStringByteCount(nativeString);
			return retData;
		}
	}
}
