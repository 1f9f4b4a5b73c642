/*
 * Wraps a native logger handle and lets managed code register the delegate that the native engine
 * calls for log output. Subclasses set the handle through InitSelf, and it is released once, by
 * explicit Dispose or by the finalizer, whichever comes first.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
	public class Logger : IDisposable, INativeReference
	{
		#region Log level

		/// <summary>
		/// These values cross to the native log callback as integers, from Fatal as 0 through Debug
		/// as 4.
		/// </summary>
		public enum LogLevel
		{
			Fatal,
			Error,
			Warning,
			Info,
			Debug
		}
		#endregion
		
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void Logger_Destruct(IntPtr self);
		[DllImport ("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		private static extern void Logger_SetLogFunction(LogFunction logFunction);
		public delegate void LogFunction(LogLevel logLevel, string category, string log);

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
				Logger_Destruct(self);
				// Zeroing the handle keeps Logger_Destruct from running twice on the same pointer.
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
		/// Subscribers to Disposing run only on explicit Dispose, never from the finalizer; the
		/// disposed flag makes any later call do nothing.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if(disposed == false)
			{
				if(disposing)
				{
					var disposing2 = Disposing;
					if (disposing2 != null)
					{
						disposing2();
					}
				}
				
				CloseHandle();
				
				disposed = true;
			}			
		}
		
		~Logger()
		{
			Dispose2(false);
		}

		public static void SetLogFunction(LogFunction logFunction)
		{
			Logger_SetLogFunction (logFunction);		
		}
	}
}
