using System;
using Android.Runtime;

namespace Com.Google.Android.Vending.Licensing {
	/// <summary>
	/// Binding of the Java interface Obfuscator, which ServerManagedPolicy and APKExpansionPolicy use to hide
	/// the values they keep in the application's preferences. A managed class implements it by deriving from
	/// Java.Lang.Object: Java calls of obfuscate and unobfuscate on its peer reach the managed methods.
	/// Unobfuscate throws when the value was not made by Obfuscate with the same key.
	/// </summary>
	// Metadata.xml XPath interface reference: path="/api/package[@name='com.google.android.vending.licensing']/interface[@name='Obfuscator']"
	[Register ("com/google/android/vending/licensing/Obfuscator", "", "")]
	public partial interface IObfuscator : IJavaObject {

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/interface[@name='Obfuscator']/method[@name='obfuscate' and count(parameter)=2 and parameter[1][@type='java.lang.String'] and parameter[2][@type='java.lang.String']]"
		[Register ("obfuscate", "(Ljava/lang/String;Ljava/lang/String;)Ljava/lang/String;", "")]
		string Obfuscate (string p0, string p1);

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.vending.licensing']/interface[@name='Obfuscator']/method[@name='unobfuscate' and count(parameter)=2 and parameter[1][@type='java.lang.String'] and parameter[2][@type='java.lang.String']]"
		[Register ("unobfuscate", "(Ljava/lang/String;Ljava/lang/String;)Ljava/lang/String;", "")]
		string Unobfuscate (string p0, string p1);
	}
}
