/*
 * Wraps a native game-definition object reached through a raw pointer. Version, ClientID and
 * Revision have no managed copy: every get and set crosses into the native library. GameName, the
 * default loading parameters and the three frame-rate limits are plain managed properties, given
 * defaults in the constructor. The five ClientID_ properties treat ClientID as colon-separated
 * fields and read or rewrite one field by index, going through the native ClientID each time. The
 * pointer is supplied by InitSelf and released at most once, either by Dispose or by the
 * finalizer.
 */
using System;
using System.Linq;

namespace Ixtarex.Engine
{
	using System.Runtime.InteropServices;
	using Ixtarex.Util;

	[KeepInHeadlessMode(true)]
	[Component( "Game Definition/Game Definition", false )]
	public class GameDefinitionComponent : Component, IDisposable, INativeReference
	{
		#region Native Object wrapping

		[DoNotSerialize]
		private IntPtr self = IntPtr.Zero;
		private bool disposed;

		[DllImport("nativeengine", EntryPoint = "GameDefinitionComponent_Destruct", CallingConvention = CallingConvention.Cdecl)]
		static extern void GameDefinitionComponent_Destruct(IntPtr self);

		/// <summary>
		/// Raised only on an explicit Dispose, never from the finalizer path.
		/// </summary>
		protected event Action Disposing;
		/// <summary>
		/// Must run before any native-backed property is used, because those properties pass this
		/// pointer straight to the native calls.
		/// </summary>
		protected void InitSelf(IntPtr _self)
		{
			self = _self;
		}

		[DoNotSerialize]
		IntPtr INativeReference.Self
		{
			get { return this.self; }
		}

		private void CloseHandle()
		{
			if (self != IntPtr.Zero)
			{
				GameDefinitionComponent_Destruct(self);
				self = IntPtr.Zero;
			}
		}

		/// <summary>
		/// SuppressFinalize stops the finalizer from running a second time after an explicit
		/// dispose.
		/// </summary>
		void IDisposable.Dispose()
		{
			this.Dispose2(true);
			GC.SuppressFinalize(this);
		}
		public void Dispose()
		{
			((IDisposable)this).Dispose();
		}

		/// <summary>
		/// disposing is true when called from Dispose and false when called from the finalizer.
		/// Disposing handlers run only in the first case, because other managed objects may already
		/// have been finalized. The disposed flag turns every later call into a no-op.
		/// </summary>
		protected virtual void Dispose2(bool disposing)
		{
			if ( ! disposed )
			{
				if ( disposing )
				{
					// The handler is copied to a local so that an unsubscribe between the null
					// check and the call cannot leave a null delegate to invoke.
					var d = this.Disposing;
					if ( d != null )
						d();
				}
				CloseHandle();
				disposed = true;
			}
		}

		~GameDefinitionComponent ()
		{
			this.Dispose2( false );
		}

		#endregion

		[DllImport("nativeengine", EntryPoint = "GameDefinitionComponent_GetVersion", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr GameDefinitionComponent_GetVersion(IntPtr self);
		[DllImport("nativeengine", EntryPoint = "GameDefinitionComponent_SetVersion", CallingConvention = CallingConvention.Cdecl)]
		static extern void GameDefinitionComponent_SetVersion(IntPtr self, string value);

		[DoNotSerialize]
		public string Version
		{
			get
			{
				var sPtr = GameDefinitionComponent_GetVersion(((INativeReference)this).Self);
				// Copies the zero-terminated ANSI string the native side returns. A null pointer
				// gives a null string.
				return Marshal.PtrToStringAnsi(sPtr);
			}
			set
			{
				GameDefinitionComponent_SetVersion(((INativeReference)this).Self, value);
			}
		}

		public string GameName { get; set; }

		[DllImport("nativeengine", EntryPoint = "GameDefinitionComponent_GetClientID", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr GameDefinitionComponent_GetClientID(IntPtr self);
		[DllImport("nativeengine", EntryPoint = "GameDefinitionComponent_SetClientID", CallingConvention = CallingConvention.Cdecl)]
		static extern void GameDefinitionComponent_SetClientID(IntPtr self, string value);

		[DoNotSerialize]
		public string ClientID
		{
			get
			{
				var sPtr = GameDefinitionComponent_GetClientID(((INativeReference)this).Self);
				return Marshal.PtrToStringAnsi(sPtr);
			}
			set
			{
				GameDefinitionComponent_SetClientID(((INativeReference)this).Self, value);
			}
		}

		[DoNotSerialize]
		public string ClientID_PID
		{
			get
			{
				return GetClientIDPart( 0 );
			}
			set
			{
				SetClientIDPart( 0, value );
			}
		}

		[DoNotSerialize]
		public string ClientID_GGI
		{
			get
			{
				return GetClientIDPart( 1 );
			}
			set
			{
				SetClientIDPart( 1, value );
			}
		}

		[DoNotSerialize]
		public string ClientID_Version
		{
			get
			{
				return GetClientIDPart( 2 );
			}
			set
			{
				SetClientIDPart( 2, value );
			}
		}

		[DoNotSerialize]
		public string ClientID_Platform
		{
			get
			{
				return GetClientIDPart( 3 );
			}
			set
			{
				SetClientIDPart( 3, value );
			}
		}

		[DoNotSerialize]
		public string ClientID_Store
		{
			get
			{
				return GetClientIDPart( 4 );
			}
			set
			{
				SetClientIDPart( 4, value );
			}
		}

		/// <summary>
		/// Expects ClientID to be non-null. A field past the end is returned as an empty string:
		/// with "a:b", index 3 gives "".
		/// </summary>
		private string GetClientIDPart(int id)
		{
			var parts = ClientID.Split(':');
			if (id>=parts.Length) return "";
			return parts[id];
		}

		/// <summary>
		/// Pads the field list with empty fields up to the index, then writes the whole ID back
		/// through the native setter. Example: ClientID "a:b", id 4, part "x" adds 4-2+1=3 empty
		/// fields, giving "a:b:::x".
		/// </summary>
		private void SetClientIDPart(int id, string part)
		{
			var parts = ClientID.Split(':');
			if (parts.Length<=id)
				parts = parts.Concat(Enumerable.Repeat("", id-parts.Length+1)).ToArray();
            parts[id] = part;
			ClientID = String.Join(":", parts);
		}

		[DllImport("nativeengine", EntryPoint = "GameDefinitionComponent_GetRevision", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr GameDefinitionComponent_GetRevision(IntPtr self);
		[DllImport("nativeengine", EntryPoint = "GameDefinitionComponent_SetRevision", CallingConvention = CallingConvention.Cdecl)]
		static extern void GameDefinitionComponent_SetRevision(IntPtr self, string value);

		[DoNotSerialize]
		public string Revision
		{
			get
			{
				var sPtr = GameDefinitionComponent_GetRevision(((INativeReference)this).Self);
				return Marshal.PtrToStringAnsi(sPtr);
			}
			set
			{
				GameDefinitionComponent_SetRevision(((INativeReference)this).Self, value);
			}
		}

		public LoadingParameters DefaultLoadingParameters { get; set; }

		public float FramerateLimit { get; set; }
		public float LoadingFramerateLimit { get; set; }
		public float HeadlessFramerateLimit { get; set; }

		public GameDefinitionComponent ()
		{
			this.GameName = "Game";
			this.DefaultLoadingParameters = LoadingParameters.Default;
			this.FramerateLimit = -1.0f;
			this.LoadingFramerateLimit = 10.0f;
			this.HeadlessFramerateLimit = 20.0f;	
		}
	}

}
