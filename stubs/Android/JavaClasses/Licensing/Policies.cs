// Stands in for: the Java classes com.google.android.vending.licensing.StrictPolicy, ServerManagedPolicy,
// APKExpansionPolicy and PreferenceObfuscator of the Play licensing library (replacements run by the Java VM
// stand-in). A policy decides allowAccess from the last licence response it processed. No licence server is
// stood in here: a policy only judges the responses it is given.
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.Runtime;
using JavaClasses.Platform;

namespace JavaClasses.Licensing
{
	internal static class PolicyCodes
	{
		public const int LICENSED = 0x100;
		public const int NOT_LICENSED = 0x231;
		public const int RETRY = 0x123;
	}

	/// <summary>Allows access only while the last response was LICENSED; nothing is kept between runs.</summary>
	[JavaClass("com/google/android/vending/licensing/StrictPolicy")]
	internal sealed class StrictPolicy : JavaObject
	{
		int lastResponse = PolicyCodes.RETRY;

		[JavaMethod("<init>", "()V")]
		public StrictPolicy()
		{
		}

		[JavaMethod("processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V")]
		public void processServerResponse(int response, ResponseData rawData)
		{
			lastResponse = response;
		}

		[JavaMethod("allowAccess", "()Z")]
		public bool allowAccess()
		{
			return lastResponse == PolicyCodes.LICENSED;
		}
	}

	/// <summary>Preferences whose values are stored obfuscated by an Obfuscator (any Java object with obfuscate/unobfuscate).</summary>
	internal sealed class PreferenceObfuscator
	{
		const string ObfuscateSignature = "(Ljava/lang/String;Ljava/lang/String;)Ljava/lang/String;";

		readonly SharedPreferences preferences;
		readonly object obfuscator;

		public PreferenceObfuscator(SharedPreferences preferences, object obfuscator)
		{
			this.preferences = preferences;
			this.obfuscator = obfuscator ?? throw new ArgumentNullException(nameof(obfuscator));
		}

		public void putString(string key, string value)
		{
			preferences.putString(key, (string) JavaVM.Call(obfuscator, "obfuscate", ObfuscateSignature, value, key));
		}

		/// <summary>The stored value, or defValue when there is none or it does not unobfuscate (a tampered value).</summary>
		public string getString(string key, string defValue)
		{
			string stored = preferences.getString(key, null);
			if (stored == null)
				return defValue;
			try {
				return (string) JavaVM.Call(obfuscator, "unobfuscate", ObfuscateSignature, stored, key);
			} catch (Exception) {
				return defValue;
			}
		}

		public void commit()
		{
			preferences.commit();
		}
	}

	/// <summary>
	/// The rules that ServerManagedPolicy and APKExpansionPolicy share. A LICENSED response is valid until its
	/// validity timestamp (extra VT, else one minute); after a RETRY response access stays allowed for a minute
	/// of grace, then while the retry period (extra GT) lasts or the retries (extra GR) are not used up;
	/// NOT_LICENSED, and a policy that has processed no response yet, deny. The state is kept in the
	/// application's preferences, obfuscated.
	/// </summary>
	internal abstract class ServerPolicy : JavaObject
	{
		protected const long MillisPerMinute = 60 * 1000;

		PreferenceObfuscator preferences;
		int lastResponse;
		long lastResponseTime;
		long validityTimestamp;
		long retryUntil;
		long maxRetries;
		long retryCount;

		protected void Load(Context context, object obfuscator, string preferencesName)
		{
			preferences = new PreferenceObfuscator(context.getSharedPreferences(preferencesName), obfuscator);
			lastResponse = (int) Read("lastResponse", PolicyCodes.RETRY);
			validityTimestamp = Read("validityTimestamp", 0);
			retryUntil = Read("retryUntil", 0);
			maxRetries = Read("maxRetries", 0);
			retryCount = Read("retryCount", 0);
		}

		long Read(string key, long defValue)
		{
			return long.TryParse(preferences.getString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : defValue;
		}

		void Write(string key, long value)
		{
			preferences.putString(key, value.ToString(CultureInfo.InvariantCulture));
		}

		protected static long Now()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		}

		static long Extra(Dictionary<string, string> extras, string key, long defValue)
		{
			return extras.TryGetValue(key, out string text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : defValue;
		}

		[JavaMethod("processServerResponse", "(ILcom/google/android/vending/licensing/ResponseData;)V")]
		public void processServerResponse(int response, ResponseData rawData)
		{
			long now = Now();
			retryCount = response == PolicyCodes.RETRY ? retryCount + 1 : 0;
			if (response == PolicyCodes.LICENSED) {
				Dictionary<string, string> extras = rawData?.Extras() ?? new Dictionary<string, string>();
				validityTimestamp = Extra(extras, "VT", now + MillisPerMinute);
				retryUntil = Extra(extras, "GT", 0);
				maxRetries = Extra(extras, "GR", 0);
				ProcessExtras(extras);
			} else if (response == PolicyCodes.NOT_LICENSED) {
				validityTimestamp = 0;
				retryUntil = 0;
				maxRetries = 0;
			}
			lastResponse = response;
			lastResponseTime = now;
			Save();
		}

		protected virtual void ProcessExtras(Dictionary<string, string> extras)
		{
		}

		protected void Save()
		{
			Write("lastResponse", lastResponse);
			Write("validityTimestamp", validityTimestamp);
			Write("retryUntil", retryUntil);
			Write("maxRetries", maxRetries);
			Write("retryCount", retryCount);
			preferences.commit();
		}

		[JavaMethod("allowAccess", "()Z")]
		public bool allowAccess()
		{
			long now = Now();
			if (lastResponse == PolicyCodes.LICENSED)
				return now <= validityTimestamp;
			// A RETRY allows access for a minute only within the granted retry time or count.
			if (lastResponse == PolicyCodes.RETRY && now < lastResponseTime + MillisPerMinute)
				return now <= retryUntil || retryCount <= maxRetries;
			return false;
		}

		/// <summary>Forgets every response: back to the state before the first check.</summary>
		protected void Reset()
		{
			lastResponse = PolicyCodes.RETRY;
			lastResponseTime = 0;
			validityTimestamp = 0;
			retryUntil = 0;
			maxRetries = 0;
			retryCount = 0;
			Save();
		}

		[JavaMethod("getMaxRetries", "()J")] public long getMaxRetries() { return maxRetries; }
		[JavaMethod("getRetryCount", "()J")] public long getRetryCount() { return retryCount; }
		[JavaMethod("getRetryUntil", "()J")] public long getRetryUntil() { return retryUntil; }
		[JavaMethod("getValidityTimestamp", "()J")] public long getValidityTimestamp() { return validityTimestamp; }
	}

	[JavaClass("com/google/android/vending/licensing/ServerManagedPolicy")]
	internal sealed class ServerManagedPolicy : ServerPolicy
	{
		[JavaMethod("<init>", "(Landroid/content/Context;Lcom/google/android/vending/licensing/Obfuscator;)V")]
		public ServerManagedPolicy(Context context, object obfuscator)
		{
			Load(context, obfuscator, "com.google.android.vending.licensing.ServerManagedPolicy");
		}
	}

	/// <summary>
	/// ServerManagedPolicy's rules, plus the expansion files that a LICENSED response names in its extras
	/// FILE_URLn, FILE_NAMEn and FILE_SIZEn (n = 1 for the main file, 2 for the patch file).
	/// </summary>
	[JavaClass("com/google/android/vending/licensing/APKExpansionPolicy")]
	internal sealed class APKExpansionPolicy : ServerPolicy
	{
		public const int MAIN_FILE_URL_INDEX = 0;
		public const int PATCH_FILE_URL_INDEX = 1;

		readonly List<string> urls = new List<string>();
		readonly List<string> fileNames = new List<string>();
		readonly List<long> fileSizes = new List<long>();

		[JavaMethod("<init>", "(Landroid/content/Context;Lcom/google/android/vending/licensing/Obfuscator;)V")]
		public APKExpansionPolicy(Context context, object obfuscator)
		{
			Load(context, obfuscator, "com.google.android.vending.licensing.APKExpansionPolicy");
		}

		protected override void ProcessExtras(Dictionary<string, string> extras)
		{
			for (int index = 0; extras.TryGetValue("FILE_URL" + (index + 1), out string url); index++) {
				setExpansionURL(index, url);
				setExpansionFileName(index, extras.TryGetValue("FILE_NAME" + (index + 1), out string name) ? name : null);
				setExpansionFileSize(index, extras.TryGetValue("FILE_SIZE" + (index + 1), out string size) ? long.Parse(size, CultureInfo.InvariantCulture) : -1);
			}
		}

		[JavaMethod("resetPolicy", "()V")]
		public void resetPolicy()
		{
			Reset();
		}

		[JavaMethod("getExpansionURLCount", "()I")]
		public int getExpansionURLCount()
		{
			return urls.Count;
		}

		[JavaMethod("getExpansionURL", "(I)Ljava/lang/String;")]
		public string getExpansionURL(int index)
		{
			return index < urls.Count ? urls[index] : null;
		}

		[JavaMethod("setExpansionURL", "(ILjava/lang/String;)V")]
		public void setExpansionURL(int index, string url)
		{
			Set(urls, index, url, null);
		}

		[JavaMethod("getExpansionFileName", "(I)Ljava/lang/String;")]
		public string getExpansionFileName(int index)
		{
			return index < fileNames.Count ? fileNames[index] : null;
		}

		[JavaMethod("setExpansionFileName", "(ILjava/lang/String;)V")]
		public void setExpansionFileName(int index, string name)
		{
			Set(fileNames, index, name, null);
		}

		/// <summary>Size in bytes of an expansion file; -1 when not known.</summary>
		[JavaMethod("getExpansionFileSize", "(I)J")]
		public long getExpansionFileSize(int index)
		{
			return index < fileSizes.Count ? fileSizes[index] : -1;
		}

		[JavaMethod("setExpansionFileSize", "(IJ)V")]
		public void setExpansionFileSize(int index, long size)
		{
			Set(fileSizes, index, size, -1);
		}

		static void Set<T>(List<T> list, int index, T value, T missing)
		{
			while (list.Count <= index)
				list.Add(missing);
			list[index] = value;
		}
	}
}
