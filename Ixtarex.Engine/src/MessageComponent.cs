using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	public class MessageComponent : Component, IDisposable, INativeReference
	{
		public MessageComponent() 
		{
			instanceId = AssignInstanceId( this );
			Disposing += MessageComponent_Disposing;
			ConstructNative( instanceId, OnAlertMessageSecureDelegate, OnAlertErrorDelegate );			
		}

		private void MessageComponent_Disposing()
		{
			UnassignInstanceId( instanceId );
		}		

		public bool IsKairosEnabled()
		{
			return MessageComponent_IsKairosEnabled(((INativeReference)this).Self);
		}

		private static int nextInstanceId = 0;
		private static Dictionary<int, MessageComponent> instancesIdMap = new Dictionary<int, MessageComponent>();

		private static int AssignInstanceId(MessageComponent messageComponent)
		{
			int instanceId = MessageComponent.nextInstanceId;
			MessageComponent.instancesIdMap[ instanceId ] = messageComponent;
			MessageComponent.nextInstanceId ++;
			return instanceId;
		}

		private static void UnassignInstanceId(int instanceId)
		{
			MessageComponent.instancesIdMap.Remove( instanceId );
		}		

		public event Action OnAlertMessageSecureEvent;

		private static OnAlertMessageSecure OnAlertMessageSecureDelegate = new OnAlertMessageSecure(AlertMessageSecureStatic);

		#if (UNITY_IPHONE || UNITY_TVOS)
		[MonoTouch.MonoPInvokeCallback (typeof(OnAlertMessageSecure))]
		#endif
		private static void AlertMessageSecureStatic(int instance)
		{
			if ( MessageComponent.instancesIdMap.ContainsKey( instance ) )
			{
				MessageComponent.instancesIdMap[ instance ].AlertMessageSecure();
			}
		}

		private void AlertMessageSecure()
		{
			if( OnAlertMessageSecureEvent != null)
			{
				OnAlertMessageSecureEvent();
			}
		}


		public event OnAlertErrorInstance OnAlertErrorEvent;

		private static OnAlertError OnAlertErrorDelegate = new OnAlertError(AlertErrorStatic);

		#if (UNITY_IPHONE || UNITY_TVOS)
		[MonoTouch.MonoPInvokeCallback (typeof(OnAlertError))]
		#endif
		private static void AlertErrorStatic(int instance, bool isOnError)
		{
			if ( MessageComponent.instancesIdMap.ContainsKey( instance ) )
			{
				MessageComponent.instancesIdMap[ instance ].AlertError(isOnError);
			}
		}

		private void AlertError(bool isOnError)
		{
			if( OnAlertErrorEvent != null)
			{
				OnAlertErrorEvent(isOnError);
			}
		}

		#region Delegates

		public delegate void OnAlertError(int instance, bool isMaxRetries);
		public delegate void OnAlertErrorInstance(bool isOnError);

		public delegate void OnAlertMessageSecure(int instance);
		#endregion Delegates

		#region Constructor & Destructor

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void MessageComponent_Destruct(System.IntPtr self);			

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr MessageComponent_Construct(int instance, OnAlertMessageSecure onAlertMessageSecure, OnAlertError onAlertError);

		private int instanceId;

		[DoNotSerialize]
		private System.IntPtr self;

		[DoNotSerialize]
		System.IntPtr INativeReference.Self
		{
			get
			{
				return self;
			}
		}
		
		protected event Action Disposing;	

		protected void InitSelf( IntPtr _self )
		{
			self = _self;
		}		

		private void CloseHandle()
		{
			if (self != IntPtr.Zero)
			{
				MessageComponent_Destruct(self);
				self = IntPtr.Zero;
			}
		}
		
		private bool disposed;

		#region IDisposable implementation
		void IDisposable.Dispose()
		{
			Dispose2(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}
		#endregion IDisposable implementation	

		protected virtual void Dispose2(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					var Disposing = this.Disposing;

					if (Disposing != null)
					{
						Disposing();
					}
				}

				CloseHandle();
				
				disposed = true;
			}
		}

		~MessageComponent()
		{
			Dispose2 (false);
		}

		protected virtual void ConstructNative(int instance, OnAlertMessageSecure onAlertMessageSecure, OnAlertError onAlertError)
		{
			InitSelf( MessageComponent_Construct(instance, onAlertMessageSecure, onAlertError) );
		}

		#endregion Constructor & Destructor

		#region Native Methods				

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U1)]
		private static extern bool MessageComponent_IsKairosEnabled(System.IntPtr self);		
		#endregion
	}
}
