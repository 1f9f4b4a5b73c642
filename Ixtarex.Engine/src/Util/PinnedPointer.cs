using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Util
{
	/// <summary>
	/// Pins an array (or other blittable object) so its address can be handed to native code, and
	/// unpins it on Dispose. Use it in a using block around the native call.
	/// </summary>
	public sealed class PinnedPointer : IDisposable
	{
		private GCHandle handle;

		public PinnedPointer(object target)
		{
			handle = GCHandle.Alloc(target, GCHandleType.Pinned);
		}

		/// <summary>
		/// The address of the first element of a pinned array, or of the object's data.
		/// </summary>
		public IntPtr Pointer
		{
			get
			{
				if (!handle.IsAllocated)
					throw new ObjectDisposedException("PinnedPointer");
				return handle.AddrOfPinnedObject();
			}
		}

		public static implicit operator IntPtr(PinnedPointer pinned)
		{
			return pinned.Pointer;
		}

		public void Dispose()
		{
			if (handle.IsAllocated)
				handle.Free();
		}
	}
}
