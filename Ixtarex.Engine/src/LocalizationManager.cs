using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Collections.Generic;
using System.Text;

namespace Ixtarex.Engine
{
	/// <summary>
	/// The LocalizationManager singleton.
	/// This singleton is initialized by the GameApplication when the
	/// NativeCallbacks are registered.
	/// </summary>
	public class LocalizationManager
	{
		public class StringComparer : IComparer<string>
		{
			public int Compare(string x, string y)
			{
				return String.CompareOrdinal(x, y);
			}
		};

		public class ProfanityComparer : IComparer<string>
		{
			public int Compare(string x, string y)
			{
				// Any word that the searched text starts with counts as equal. This turns
				// BinarySearch into a prefix lookup: "ass" compares equal to "assignment…". The
				// ordering is not consistent, so a miss still needs the neighbour scan.
				bool contained = y.StartsWith(x);
				if (contained)
				{
					return 0;
				}
				else
				{
					int ret = String.CompareOrdinal(x, y);
					return ret;
				}
			}
		}

		#region Internal Variables

		private static readonly string LocFileExtension = ".json";

		// This dictionary stores the special turkey chars.
		private static readonly SortedDictionary<char, char> SpecialCharToNormalCharTable = new SortedDictionary<char, char>()
		{
			{ 'I', 'i'},
			{ 'i', 'i'},
			{ 'İ', 'i'},
			{ 'ı', 'i'}
		};

		#endregion
		#region Profanity Filter

		private static SortedList<string, List<string>> blacklists = new SortedList<string, List<string>>();
		private static SortedList<string, List<string>> whitelists = new SortedList<string, List<string>>();

		/// <summary>
		/// Loads profanity.json into per-language block and allow lists keyed by language code.
		/// Returns without loading anything when the file is absent, which leaves both lists empty,
		/// so FilterString then changes nothing. The lists must be sorted in the file, because the
		/// searches rely on List.BinarySearch.
		/// </summary>
		public static void ParseProfanity()
		{
			string profanityFilePath = "Menus/localization/profanity.json";
			if (!TalrolinStream.Exists(profanityFilePath))
				return;
			string input = AssetStream.ReadAllText(profanityFilePath, true);
			JsonValue root = JsonValue.FromJSONString(input);
			foreach (string lang in root.Keys())
			{
				List<string> blacklist = new List<string>();
				JsonValue forbidden = root[lang]["blacklisted"];
				foreach (JsonValue j in forbidden)
					blacklist.Add(j.AsString());
				// SortedList.Add throws on a duplicate key, so calling this twice without
				// ClearProfanity in between fails on the first language.
				blacklists.Add(lang, blacklist);

				List<string> whitelist = new List<string>();
				forbidden = root[lang]["whitelisted"];
				foreach (JsonValue j in forbidden)
					whitelist.Add(j.AsString());
				whitelists.Add(lang, whitelist);
			}
		}

		public static void ClearProfanity()
		{
			blacklists.Clear();
			whitelists.Clear();
		}

		public class WordMatch
		{
			public int ListIndex = -1;
			public int BlackWordIndex = -1;
			public int WhiteWordIndex = -1;
			public string BlackWord = "";
			public string WhiteWord = "";

			public bool IsValid
			{
				get { return ListIndex >= 0 && (BlackWordIndex >= 0 || WhiteWordIndex >= 0); }
			}

			public bool IsBlackValid
			{
				get { return BlackWordIndex >= 0; }
			}

			public bool IsWhiteValid
			{
				get { return WhiteWordIndex >= 0; }
			}

			public int LongestWord
			{
				get { return Math.Max(WhiteWord.Length, BlackWord.Length); }
			}
		}

		/// <summary>
		/// Masks black-listed words with '*' while keeping the input's original casing and accents.
		/// A match is found on a lowered copy with diacritics removed, and offsets from that copy
		/// are applied to the original. This only lines up while that copy keeps the same length as
		/// the input.
		/// </summary>
		public static string FilterString(string input)
		{
			string originalInput = input;
			input = RemoveDiacritics(input);
			input = input.ToLower();
			// The lists are parsed on every call and cleared again at the end, so each call pays
			// for reading the file. A throw in between leaves the lists filled, and the next
			// call's Add then fails.
			ParseProfanity();

			// Every start position is tried, so blocked words are caught even inside longer words
			// unless an allowed word covers them.
			for (int i = 0; i < input.Length; ++i)
			{
				string tempInput = input.Substring(i);

				WordMatch longestMatch = new WordMatch();

				// The loop indexes whitelists.Values with the same j as blacklists. Both are
				// SortedLists keyed the same way, so index j names the same language in each only
				// while every language supplies both lists.
				for (int j = 0; j < blacklists.Count; ++j)
				{
					WordMatch currentMatch = new WordMatch();
					currentMatch.ListIndex = j;
					List<string> whitelist = whitelists.Values[currentMatch.ListIndex];
					List<string> blacklist = blacklists.Values[currentMatch.ListIndex];
					currentMatch.BlackWordIndex = SearchBlackWords(tempInput, blacklist);
					currentMatch.WhiteWordIndex = SearchWhiteWords(tempInput, whitelist);

					if (currentMatch.IsBlackValid)
					{
						currentMatch.BlackWord = blacklist[currentMatch.BlackWordIndex];
					}
					if(currentMatch.IsWhiteValid)
					{
						currentMatch.WhiteWord = whitelist[currentMatch.WhiteWordIndex];
					}

					// Across languages, the match whose longer word is longest wins. Ties keep the
					// first language found.
					if (!longestMatch.IsValid)
					{
						longestMatch = currentMatch;
					}
					else if (currentMatch.IsValid && longestMatch.LongestWord < currentMatch.LongestWord)
					{
						longestMatch = currentMatch;
					}
				}

				if(longestMatch.IsValid)
				{
					// When the allowed and blocked words both match here, the longer one wins and
					// an equal length favours the allowed word. For example, with allowed
					// "classic" (7) and blocked "ass" (3) at the same start, the allowed word wins
					// and its letters are skipped.
					if(longestMatch.IsWhiteValid && longestMatch.IsBlackValid)
					{
						if(longestMatch.WhiteWord.Length < longestMatch.BlackWord.Length)
						{
							longestMatch.WhiteWordIndex = -1;
						}
						else
						{
							longestMatch.BlackWordIndex = -1;
						}
					}
					if (longestMatch.IsWhiteValid)
					{
						// Skipping the allowed word's length stops a blocked word inside it from
						// matching at a later start position.
						i += longestMatch.WhiteWord.Length - 1; // -1 because of the ++i
					}
					else if (longestMatch.IsBlackValid)
					{
						// A blocked match does not advance i, so overlapping blocked words
						// starting later are still masked.
						originalInput = Replace(originalInput, i, longestMatch.BlackWord.Length);
					}
				}

			}

			ClearProfanity();

			return originalInput;
		}

		private static int SearchWhiteWords(string tempInput, List<string> whitelist)
		{
			// A negative result is the bitwise complement of the insertion point. ~whiteIndex
			// is the insertion point, so the scan starts beside the insertion point.
			int whiteIndex = whitelist.BinarySearch(tempInput, new ProfanityComparer());
			if (whiteIndex < 0)
			{
				// check up first to avoid x being not "x" on the list
				int result = SearchSurrounding(tempInput, ~whiteIndex, whitelist, 1);
				if (result < 0)
				{
					whiteIndex = SearchSurrounding(tempInput, ~whiteIndex, whitelist, -1);
				}
				else
				{
					whiteIndex = result;
				}
			}
			whiteIndex = SearchBiggerWord(tempInput, whiteIndex, whitelist);
			return whiteIndex;
		}

		private static int SearchBlackWords(string tempInput, List<string> blacklist)
		{
			int blackIndex = blacklist.BinarySearch(tempInput, new ProfanityComparer());
			// [begin, end[
			if (blackIndex < 0)
			{
				int result = SearchSurrounding(tempInput, ~blackIndex, blacklist, 1);
				// check up first to avoid x being not "x" on the list
				if (result < 0)
				{
					blackIndex = SearchSurrounding(tempInput, ~blackIndex, blacklist, -1);
				}
				else
				{
					blackIndex = result;
				}
			}
			// check if it's not actually a prefix before that
			blackIndex = SearchBiggerWord(tempInput, blackIndex,  blacklist);
			return blackIndex;
		}

		/// <summary>
		/// Returns the first entry at binarySearchIndex+inc, moving by inc, that is wholly a prefix
		/// of input, or -1.
		/// </summary>
		private static int SearchSurrounding(string input, int binarySearchIndex, List<string> wordsList, int inc)
		{
			int retIndex = binarySearchIndex + inc;
			while (true)
			{
				if (retIndex < 0 || retIndex >= wordsList.Count)
				{
					return -1;
				}
				string matchedSubString = wordsList[retIndex];
				// doesn't check if the input length is smaller
				int numCommonStartingChars = NumberOfCommonStartingChars(input, matchedSubString);
				if (numCommonStartingChars == matchedSubString.Length)
				{
					// can return without checking the words that follow since it's done
					// in another function after
					return retIndex;
				}
				// if we found a char that doesn't match the previous func has failed
				if (numCommonStartingChars == 0)
				{
					return -1;
				}
				retIndex += inc;
			}
		}

		/// <summary>
		/// Looks forward from a match for an entry sharing more leading characters with input. The
		/// scan continues while the previous entry is at least as long as the starting word. The
		/// result must be a full prefix of input, so a longer word that only partly matches is
		/// skipped.
		/// </summary>
		private static int SearchBiggerWord(string input, int startIndex, List<string> wordsList)
		{
			if (startIndex == -1)
			{
				return startIndex;
			}
			int retIndex = startIndex + 1;
			int currentLength = wordsList[startIndex].Length;
			int commonsChars = NumberOfCommonStartingChars(input, wordsList[startIndex]);
			int maxCommonStartingChars = commonsChars;
			int bestIndex = startIndex;
			// check length to avoid accessing non-existing previous index
			while ((retIndex < wordsList.Count) && (currentLength <= wordsList[retIndex - 1].Length))
			{
				int newCommons = NumberOfCommonStartingChars(input, wordsList[retIndex]);
				if (newCommons > maxCommonStartingChars && newCommons == wordsList[retIndex].Length)
				{
					maxCommonStartingChars = newCommons;
					bestIndex = retIndex;
				}
				++retIndex;
			}
			return bestIndex;
		}

		/// <summary>
		/// Masks length characters from startIndex, clipped at the end of the string. For example,
		/// "abcdef" with (4, 5) becomes "abcd**".
		/// </summary>
		private static string Replace(string input, int startIndex, int length)
		{
			StringBuilder sb = new StringBuilder(input);
			length = Math.Min(startIndex + length, sb.Length);
			for (int i = startIndex; i < length; ++i)
			{
				sb[i] = '*';
			}
			return sb.ToString();
		}

		/// <summary>
		/// Counts the leading characters the two strings share, so ("cart", "cat") gives 2.
		/// </summary>
		private static int NumberOfCommonStartingChars(string x, string y)
		{
			int length = Math.Min(x.Length, y.Length);
			int result = 0;
			for (int i = 0; i < length; ++i)
			{
				if (x[i] == y[i])
				{
					result++;
				}
				else
				{
					return result; // so stop caring
				}
			}
			return result;
		}

		/// <summary>
		/// FormD splits accented letters into base letter and combining marks. Dropping the
		/// NonSpacingMark marks leaves the base letters, so "é" becomes "e".
		/// </summary>
		private static string RemoveDiacritics(string input)
		{
			string normalizedFormD = input.Normalize(NormalizationForm.FormD);
			int normalizedInputLength = normalizedFormD.Length;
			var sb = new StringBuilder();
			for (int i = 0; i < normalizedInputLength; ++i)
			{
				UnicodeCategory uc = CharUnicodeInfo.GetUnicodeCategory(normalizedFormD[i]);
				if (uc != UnicodeCategory.NonSpacingMark)
				{
					sb.Append(normalizedFormD[i]);
				}
			}

			input = sb.ToString().Normalize(NormalizationForm.FormC);
			input = ConvertSpecialCharsToNormalChars(input);

			return input;
		}

		// turkey 'i's ... ordering is ugly, don't touch
		private static string ConvertSpecialCharsToNormalChars(string input)
		{
			StringBuilder retinput = new StringBuilder(input);
			for (int i = 0; i < retinput.Length; ++i)
			{
				char c;
				if (SpecialCharToNormalCharTable.TryGetValue(retinput[i], out c))
				{
					retinput[i] = c;
				}
			}
			return retinput.ToString();
		}


		#endregion

		/// <summary>
		/// Engine Interface
		/// Returns the string that corresponds to the given stringID, in the current language.
		/// </summary>
		/// <param name="stringID">The ID of the string to resolve.</param>
		/// <returns></returns>
		public static string ResolveStringId(string stringID)
		{
			IntPtr p = ResolveStringId_private(stringID);
			string sp = MoreMarshal.NativeStringToString(p);

			// Native strings of 1024 bytes or more are freed here. Shorter ones are not, so they
			// are taken to live in a native buffer that the engine reuses. The string is copied
			// before that check, so the copy survives the free.
			int numBytesCopied = MoreMarshal.GetNativeStringByteCount(p);
			const int localStackBufferSize = 1024;
			if (numBytesCopied >= localStackBufferSize)
				MoreMarshal.DestroyNativeString(p);

			return sp;
		}

		/// <summary>
		/// Engine Interface
		/// Returns the string that corresponds to the given tableID (a particular
		/// file?) and stringID, in the current language.
		/// </summary>
		/// <param name="tableID">The ID of the table in which the string
		/// is to be resolved.</param>
		/// <param name="stringID">The ID of the string to resolve.</param>
		/// <returns></returns>
		public static string ResolveStringId(string tableID, string stringID)
		{
			IntPtr p = ResolveStringId_private(tableID, stringID);
			string sp = MoreMarshal.NativeStringToString(p);

			int numBytesCopied = MoreMarshal.GetNativeStringByteCount(p);
			const int localStackBufferSize = 1024;
			if (numBytesCopied >= localStackBufferSize)
				MoreMarshal.DestroyNativeString(p);

			return sp;
		}

		/// <summary>
		/// Formats a string using the values in the args array.
		/// </summary>
		/// <param name="stringId"> name of the string to get from the localization files</param>
		/// <param name="args"> object array </param>
		/// <returns></returns>
		public static string FormatString(string stringId, params object[] args)
		{
			// handle numbers
			for (int i = 0; i < args.Length; ++i)
			{
				if(args[i] is int)
				{
					args[i] = FormatNumber((int)args[i]);
				}
				else if(args[i] is float)
				{
					args[i] = FormatNumber((float)args[i]);
				}
			}
			return String.Format(ResolveStringId(stringId), args);
		}

		#region Epoch functions

		//Marmalade epoch = 1st January 1970
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1); 

		// Semantically identical to UTCTime from GameCore_Marmalade
		private static UInt64? DatetimeToCTime(DateTime dateTime)
		{
			if (dateTime >= Epoch)
			{
				TimeSpan ts = dateTime - new DateTime(1970, 1, 1);
				return Convert.ToUInt64(ts.TotalSeconds, CultureInfo.InvariantCulture);
			}
			else
				return null;
		}

		// Semantically identical to GetLocalizedTimespan from GameCore_Marmalade
		public static string GetLocalizedTimespan(TimeSpan timespan)
		{
			DateTime Epoch = new DateTime(1970, 1, 1); // epoch = 1st Jan 1970
			DateTime to = Epoch + timespan;

			return GetLocalizedTimespan(Epoch, to);
		}

		// The engine expects the DateTime parameters to be epoch-relative (based on the provided Epoch) rather than some other base date
		public static string GetLocalizedTimespan(DateTime from, DateTime to)
		{
			UInt64? fromCTime = DatetimeToCTime(from);
			UInt64? toCTime = DatetimeToCTime(to);
			// Returns an empty string when either date is before the epoch.
			if (fromCTime != null && toCTime != null)
				return GetLocalizedTimespan_private((UInt64)fromCTime, (UInt64)toCTime);
			else
				return "";
		}
		#endregion

		public static string FormatNumber(float f, int precision = 2)
		{
      return FormatFloat_private(f, precision);
		}

		#region Loc file changing
		/// <summary>
		/// Normalises a path for comparison: forward slashes, lower case, and no trailing slash.
		/// For example, "Data\\Loc\\" becomes "data/loc".
		/// </summary>
		private static string FormatString(string path)
		{
			// sanitize it
			string formattedPath = path.Replace("\\", "/");
			formattedPath = formattedPath.ToLowerInvariant();
			if (formattedPath.Length > 0 && formattedPath.LastIndexOf('/') == formattedPath.Length - 1)
			{
				formattedPath = formattedPath.Remove(formattedPath.Length - 1);
			}
			return formattedPath;
		}

		/// <summary>
		/// Compares two paths, ignoring some OS differences.
		/// </summary>
		/// <param name="path1"> the first path </param>
		/// <param name="path2"> the second path </param>
		/// <returns> true if they are equal, false otherwise </returns>
		private static bool CheckPathEquality(string path1, string path2)
		{
			string formattedPath1 = FormatString(path1);
			string formattedPath2 = FormatString(path2);
			return formattedPath1.Equals(formattedPath2);
		}

		/// <summary>
		/// Updated the string table and triggers the evt when a change from disk occurs.
		/// </summary>
		private static void OnDataChanged(System.Object sender, GameApplication.DataChangedEventArgs evtArgs)
		{
			// Only .json files directly in the localization folder trigger a reload. The file
			// name, extension included, is passed as the table ID.
			string curPath = Path.GetDirectoryName(evtArgs.FilePath);
			string curFileName = Path.GetFileName(evtArgs.FilePath);
			string curExtension = Path.GetExtension(evtArgs.FilePath);
			if (curExtension == LocFileExtension && CheckPathEquality(curPath, GetLocDataPath()))
			{
				string tableId = ReloadStringTable(curFileName);
				// Listeners are told only when the engine returns a non-empty table ID.
				if (!string.IsNullOrEmpty(tableId) && OnStringTableChanged != null)
					OnStringTableChanged.Invoke(tableId);
			}
		}
		
		/// <summary>
		/// delegate method that handles the language changed event.
		/// </summary>
		public delegate void LanguageChangedDelegate(string language);

		/// <summary>
		/// Delegate.
		/// </summary>
		/// <param name="tableId"></param>
		public delegate void StringTableChangedEvent(string tableId);

		/// <summary>
		/// Raised when the string table changes.
		/// </summary>
		public static StringTableChangedEvent OnStringTableChanged;

		/// <summary>
		/// Delegate method that handles the language changed event.
		/// </summary>
		public static LanguageChangedDelegate OnLanguageChanged;

		/// <summary>
		/// delegate to be called by the core when changing language.
		/// </summary>
		public delegate void OnLanguageChangedFunction(string language);
		/// <summary>
		/// Kept in a static field so the delegate handed to native code is not garbage collected
		/// while the engine still holds its pointer.
		/// </summary>
		private static OnLanguageChangedFunction OnLanguageChangedDelegate;

		/// <summary>
		/// Required on iOS AOT for a static method to be called back from native code.
		/// </summary>
		[MonoTouch.MonoPInvokeCallback (typeof(OnLanguageChangedFunction))]
		private static void LanguageChanged(string language)
		{
			if(OnLanguageChanged != null)
			{
				OnLanguageChanged.Invoke(language);
			}
		}
		
		/// <summary>
		/// Runs on first use of the class, so GameApplication.Instance must already exist by then.
		/// </summary>
		static LocalizationManager()
		{
			GameApplication.Instance.DataChanged += OnDataChanged;

			// initialize it
			OnLanguageChangedDelegate = new OnLanguageChangedFunction(LanguageChanged);
			SetOnLanguageChanged(OnLanguageChangedDelegate);
		}
		#endregion

		#region Binded calls

		#region Delegates
		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void LocalizationManager_SetOnLanguageChanged(OnLanguageChangedFunction onLanguageChanged);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationManager_GetLocDataPath();

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationManager_ReloadStringTable(string tableID);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void LocalizationManager_ReloadCreditsNames();

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationManager_ResolveStringId_private(string stringID);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationManager_ResolveStringId_private0(string tableID, string stringID);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationManager_GetLanguageName();

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationManager_GetLanguageName0(int i);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern int LocalizationManager_GetLanguageIndex();

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern int LocalizationManager_GetLanguageCount();

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void LocalizationManager_SetCurrentLanguage(string langID);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern void LocalizationManager_SetCurrentLanguage0(int i);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationManager_GetLocalizedTimespan_private(UInt64 from, UInt64 to);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationManager_SelectFont(string str);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationManager_SelectFont0(string str, string lang, string font);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationManager_FormatNumber(int i);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr LocalizationManager_FormatFloat_private(float f, int precision);

		[DllImport("nativeengine", CallingConvention=CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.U1)]
		private static extern bool LocalizationManager_IsLanguagePromptNeeded();
		#endregion

		#region Set Language And OnLanguageChanged
		/// <summary>
		/// Sets the new function that should be called on language changed.
		/// </summary>
		/// <param name="onLanguageChanged"></param>
		public static void SetOnLanguageChanged(OnLanguageChangedFunction onLanguageChanged)
		{
			LocalizationManager_SetOnLanguageChanged(onLanguageChanged);
		}

		#endregion

		#region Loc file changing
		/// <summary>
		/// Get the Path to the localization data folder.
		/// </summary>
		/// <returns>the Path to the localization data folder</returns>
		public static string GetLocDataPath()
		{
			return Marshal.PtrToStringAnsi(LocalizationManager_GetLocDataPath());
		}

		/// <summary>
		/// Reloads the string table for the current language, given the tableId.
		/// </summary>
		/// <param name="tableID">table ID.</param>
		public static string ReloadStringTable(string tableID)
		{
			return Marshal.PtrToStringAnsi(LocalizationManager_ReloadStringTable(tableID));
		}

		public static void ReloadCreditsNames()
		{
			LocalizationManager_ReloadCreditsNames();
		}
		#endregion
		
		#region Resolve String Id
		/// <summary>
		/// Binds the ResolveStringId (private) method.
		/// </summary>
		/// <returns>The string id (private).</returns>
		/// <param name="stringID">String ID.</param>
		protected static IntPtr ResolveStringId_private(string stringID)
		{
			return LocalizationManager_ResolveStringId_private(stringID);
		}

		/// <summary>
		/// Binds the ResolveStringId (private) method.
		/// </summary>
		/// <returns>The string id (private).</returns>
		/// <param name="tableID">table ID.</param>
		/// <param name="stringID">String ID.</param>
		protected static IntPtr ResolveStringId_private(string tableID, string stringID)
		{
			return LocalizationManager_ResolveStringId_private0(tableID, stringID);
		}
		#endregion

		#region Language
		/// <summary>
		/// Get the current language's name.
		/// </summary>
		/// <returns>The language name.</returns>
		public static string GetLanguageName()
		{
			return Marshal.PtrToStringAnsi(LocalizationManager_GetLanguageName());
		}

		/// <summary>
		/// Gets the name of the language given its index.
		/// </summary>
		/// <returns>The language name.</returns>
		/// <param name="i">The index of the language.</param>
		public static string GetLanguageName(int i)
		{
			return Marshal.PtrToStringAnsi(LocalizationManager_GetLanguageName0(i));
		}

		/// <summary>
		/// Get the current language's index.
		/// </summary>
		/// <returns>The language index.</returns>
		public static int GetLanguageIndex()
		{
			return LocalizationManager_GetLanguageIndex();
		}

		/// <summary>
		/// Get the number of supported languages.
		/// </summary>
		/// <returns>The language count.</returns>
		public static int GetLanguageCount()
		{
			return LocalizationManager_GetLanguageCount();
		}

		/// <summary>
		/// Sets the current language.
		/// </summary>
		/// <param name="langID">Lang ID.</param>
		public static void SetCurrentLanguage(string langID)
		{
			LocalizationManager_SetCurrentLanguage(langID);
		}

		/// <summary>
		/// Sets the current language.
		/// </summary>
		/// <param name="i">The index of the language to switch to.</param>
		public static void SetCurrentLanguage(int i)
		{
			LocalizationManager_SetCurrentLanguage0(i);
		}
		#endregion

		#region TimeSpan
		/// <summary>
		/// Gets the localized timespan.
		/// </summary>
		/// <param name="from"> The 1st day, expressed in seconds-since-epoch</param>
		/// <param name="to"> The 2nd day, expressed in seconds-since-epoch</param>
		protected static string GetLocalizedTimespan_private(UInt64 from, UInt64 to)
		{
			return Marshal.PtrToStringAnsi(LocalizationManager_GetLocalizedTimespan_private(from, to));
		}
		#endregion

		/// <summary>
		/// Returns the font associated to the current language.
		/// </summary>
		/// <returns>Path of the font associated to the current language</returns>
		/// <param name="str">Unused.</param>
		public static string SelectFont(string str)
		{
			return Marshal.PtrToStringAnsi(LocalizationManager_SelectFont(str));
		}

		/// <summary>
		/// Returns the font matching a given language.
		/// </summary>
		/// <returns>Path of the font associated to the current string.</returns>
		/// <param name="str">The string that needs to be translated.</param>
		/// <param name="lang">The language of the string.</param>
		/// <param name="font">The default font.</param>
		public static string SelectFont(string str, string lang, string font)
		{
			return Marshal.PtrToStringAnsi(LocalizationManager_SelectFont0(str, lang, font));
		}

		/// <summary>
		/// Converts an integer number to a String
		/// </summary>
		/// <returns>The formatted number.</returns>
		/// <param name="i">The integer.</param>
		public static string FormatNumber(int i)
		{
			return Marshal.PtrToStringAnsi(LocalizationManager_FormatNumber(i));
		}

		/// <summary>
		/// Binds the FormatFloat_private method.
		/// </summary>
		/// <param name="f">The float.</param>
		/// <param name="precision">Precision.</param>
		protected static string FormatFloat_private(float f, int precision)
		{
			return Marshal.PtrToStringAnsi(LocalizationManager_FormatFloat_private(f, precision));
		}

		/// <summary>
		/// Gets a value indicating whether language prompt is needed at startup.
		/// </summary>
		/// <returns>
		/// <c>true</c> if language prompt is needed; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsLanguagePromptNeeded()
		{
			return LocalizationManager_IsLanguagePromptNeeded();
		}

		#endregion
	}
} // namespace Ixtarex.Engine
