// Stands in for: Mono.Android's Android.Runtime.JNINativeWrapper (wraps a marshalling delegate before it is registered with Java).
using System;

namespace Android.Runtime
{
	public static class JNINativeWrapper
	{
		/// <summary>
		/// The Java VM stand-in calls managed code directly, with its exceptions passing through
		/// unchanged, so the delegate needs no exception-translating wrapper and is returned as given.
		/// </summary>
		public static Delegate CreateDelegate(Delegate dlg)
		{
			if (dlg == null)
				throw new ArgumentNullException(nameof(dlg));
			return dlg;
		}
	}
}
