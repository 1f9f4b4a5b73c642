// Stands in for: the Java class com.google.android.vending.licensing.ResponseData of the Play licensing library
// (replacement run by the Java VM stand-in): the fields of a licence server response. Its text form here is
// "responseCode|nonce|packageName|versionCode|userId|timestamp", optionally followed by ":" and the extras
// as "KEY=value&KEY=value".
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.Runtime;
using JavaClasses.Platform;

namespace JavaClasses.Licensing
{
	[JavaClass("com/google/android/vending/licensing/ResponseData")]
	internal sealed class ResponseData : JavaObject
	{
		public int responseCode;
		public int nonce;
		public string packageName;
		public string versionCode;
		public string userId;
		public long timestamp;
		public string extra;

		[JavaMethod("parse", "(Ljava/lang/String;)Lcom/google/android/vending/licensing/ResponseData;")]
		public static ResponseData parse(string responseData)
		{
			if (responseData == null)
				throw new ArgumentNullException(nameof(responseData));
			int colon = responseData.IndexOf(':');
			string main = colon < 0 ? responseData : responseData.Substring(0, colon);
			string[] fields = main.Split('|');
			if (fields.Length < 6)
				throw new FormatException("response data needs 6 fields separated by '|': " + responseData);
			return new ResponseData {
				responseCode = int.Parse(fields[0], CultureInfo.InvariantCulture),
				nonce = int.Parse(fields[1], CultureInfo.InvariantCulture),
				packageName = fields[2],
				versionCode = fields[3],
				userId = fields[4],
				timestamp = long.Parse(fields[5], CultureInfo.InvariantCulture),
				extra = colon < 0 ? "" : responseData.Substring(colon + 1),
			};
		}

		/// <summary>The extras as a map; a key given twice keeps its last value.</summary>
		public Dictionary<string, string> Extras()
		{
			Dictionary<string, string> extras = new Dictionary<string, string>();
			foreach (string pair in (extra ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries)) {
				int eq = pair.IndexOf('=');
				if (eq > 0)
					extras[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1));
			}
			return extras;
		}
	}
}
