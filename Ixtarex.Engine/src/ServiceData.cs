/*
 * Wraps a native name-and-value pair in a managed object that takes over an existing native
 * pointer rather than creating one. GetName and GetValue copy the native strings into managed
 * ones. Disposing or finalizing the object destroys the native data once.
 */
#define UNITY3D_SUPPORT
#define UNITY3D_BUILD

using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Ixtarex.Engine
{
	public class ServiceData : IDisposable, INativeReference
	{
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void ServiceData_Destruct(IntPtr self);

		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr ServiceData_GetName(IntPtr self);
		
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr ServiceData_GetValue(IntPtr self);
		
		/// <summary>
		/// The pointer becomes owned by this instance: Dispose or the finalizer passes it to
		/// ServiceData_Destruct.
		/// </summary>
		public ServiceData(IntPtr request)
		{
			InitSelf(request);
		}

		public string GetName()
		{
			string result;
			// The copied string stays usable after the object is disposed. A zero native pointer
			// yields null.
			result = Marshal.PtrToStringAnsi(ServiceData_GetName( ((INativeReference)this).Self ));
			return result;
		}

		public string GetValue()
		{
			string result;
			result = Marshal.PtrToStringAnsi(ServiceData_GetValue( ((INativeReference)this).Self ));
			return result;
		}
		
		//----
		// INativeReference implementation
		[DoNotSerializeAttribute] private IntPtr self;
		[DoNotSerializeAttribute] IntPtr INativeReference.Self { get { return self; } }
		protected event Action Disposing;
		protected void InitSelf(IntPtr _self)
		{
			self = _self;
		}
		private void CloseHandle()
		{
			if (self != IntPtr.Zero)
			{
				ServiceData_Destruct(self);
				self = IntPtr.Zero;
			}
		}
		// IDisposable implementation
		private bool disposed;
		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}
		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}
		/// <summary>
		/// The disposed flag makes every Dispose call after the first do nothing.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if(!disposed)
			{
				if (disposing)
				{
					if(Disposing != null) Disposing();
				}
				CloseHandle();
				disposed = true;
			}
		}
		~ServiceData()
		{
			Dispose2(false);
		}
		//----
	}
}
