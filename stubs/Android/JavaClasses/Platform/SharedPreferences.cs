// Stands in for: the Java interface android.content.SharedPreferences and its editor (replacement used by the
// other replacement classes). Values are kept as one "key=value" line each in a file of the application's data folder.
using System.Collections.Generic;
using System.IO;

namespace JavaClasses.Platform
{
	internal sealed class SharedPreferences
	{
		readonly string path;
		readonly Dictionary<string, string> values = new Dictionary<string, string>();

		public SharedPreferences(string path)
		{
			this.path = path;
			if (!File.Exists(path))
				return;
			foreach (string line in File.ReadAllLines(path)) {
				int eq = line.IndexOf('=');
				if (eq > 0)
					values[Unescape(line.Substring(0, eq))] = Unescape(line.Substring(eq + 1));
			}
		}

		public string getString(string key, string defValue)
		{
			return values.TryGetValue(key, out string value) ? value : defValue;
		}

		public void putString(string key, string value)
		{
			values[key] = value;
		}

		/// <summary>Writes all values to the file.</summary>
		public void commit()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			List<string> lines = new List<string>();
			foreach (KeyValuePair<string, string> pair in values)
				lines.Add(Escape(pair.Key) + "=" + Escape(pair.Value));
			File.WriteAllLines(path, lines);
		}

		static string Escape(string text)
		{
			return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("=", "\\e");
		}

		static string Unescape(string text)
		{
			System.Text.StringBuilder plain = new System.Text.StringBuilder();
			for (int i = 0; i < text.Length; i++) {
				char c = text[i];
				if (c == '\\' && i + 1 < text.Length) {
					char next = text[++i];
					plain.Append(next == 'n' ? '\n' : next == 'e' ? '=' : next);
				} else {
					plain.Append(c);
				}
			}
			return plain.ToString();
		}
	}
}
