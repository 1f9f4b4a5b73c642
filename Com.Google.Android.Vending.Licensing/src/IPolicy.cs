using System;
using Android.Runtime;

namespace Com.Google.Android.Vending.Licensing {
	/// <summary>
	/// Binding of the Java interface Policy: decides from the licence responses it processed whether the
	/// application may be used. StrictPolicy, ServerManagedPolicy and APKExpansionPolicy implement it.
	/// </summary>
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.google.android.vending.licensing']/interface[@name='Policy']"
	[Register ("com/google/android/vending/licensing/Policy", "", "")]
	public partial interface IPolicy : IJavaObject {

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/interface[@name='Policy']/method[@name='allowAccess' and count(parameter)=0]"
		[Register ("allowAccess", "()Z", "")]
		bool AllowAccess ();

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/interface[@name='Policy']/method[@name='processServerResponse' and count(parameter)=2 and parameter[1][@type='int'] and parameter[2][@type='com.google.android.vending.licensing.ResponseData']]"
		[Register ("processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V", "")]
		void ProcessServerResponse (int p0, global::Com.Google.Android.Vending.Licensing.ResponseData p1);
	}
}
