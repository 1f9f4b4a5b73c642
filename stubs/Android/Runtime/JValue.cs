// Stands in for: Mono.Android's Android.Runtime.JValue (one argument of a JNI call, the C jvalue union).
using System;
using System.Runtime.InteropServices;

namespace Android.Runtime
{
	[StructLayout(LayoutKind.Explicit)]
	public struct JValue
	{
		[FieldOffset(0)] internal bool z;
		[FieldOffset(0)] internal int i;
		[FieldOffset(0)] internal long j;
		[FieldOffset(0)] internal double d;
		[FieldOffset(0)] internal IntPtr l;

		public JValue(bool value) : this() { z = value; }
		public JValue(int value) : this() { i = value; }
		public JValue(long value) : this() { j = value; }
		public JValue(double value) : this() { d = value; }
		public JValue(IntPtr value) : this() { l = value; }

		/// <summary>Passes the Java peer of a managed object (null becomes a null reference).</summary>
		public JValue(IJavaObject value) : this() { l = value == null ? IntPtr.Zero : value.Handle; }
	}
}
