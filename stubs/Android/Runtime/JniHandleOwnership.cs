// Stands in for: Mono.Android's Android.Runtime.JniHandleOwnership.
namespace Android.Runtime
{
	/// <summary>What a wrapper does with a JNI reference it is given.</summary>
	public enum JniHandleOwnership
	{
		/// <summary>The reference stays with the caller; the wrapper takes its own.</summary>
		DoNotTransfer = 0,
		/// <summary>The wrapper takes over the local reference.</summary>
		TransferLocalRef = 1,
		/// <summary>The wrapper takes over the global reference.</summary>
		TransferGlobalRef = 2,
	}
}
