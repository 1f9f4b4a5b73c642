/*
 * Binds the Java analytics Hit class as a managed type that can only wrap an existing Java
 * reference, with no members of its own.
 */
using System;
using Android.Runtime;

namespace Com.Google.Android.Apps.Analytics {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.android.apps.analytics']/class[@name='Hit']"
	[global::Android.Runtime.Register ("com/google/android/apps/analytics/Hit", DoNotGenerateAcw=true)]
	public class Hit : Java.Lang.Object {

		protected Hit (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}
	}
}
