// Stands in for: Mono.Android's Android.Runtime.IJavaObject (a managed object that has a Java peer).
using System;

namespace Android.Runtime
{
	public interface IJavaObject : IDisposable
	{
		/// <summary>JNI reference of the Java peer.</summary>
		IntPtr Handle { get; }
	}
}
