// Stand-in for the JsonFx.Json library (JsonFx 1.x JsonWriter / JsonWriterSettings), which no
// package registry here serves. Only the members the engine and game parts call are present.
// Writes as JsonFx does: dictionaries as objects, other enumerables as arrays, enums by name,
// DateTime as UTC "yyyy-MM-ddTHH:mm:ssZ", and any other object as its public readable properties
// (settable ones, or all of an anonymous type's) followed by its public fields.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace JsonFx.Json
{
	/// <summary>Output layout: PrettyPrint puts each member on its own line, indented by Tab.</summary>
	public class JsonWriterSettings
	{
		public bool PrettyPrint { get; set; }

		public string Tab { get; set; }

		public string NewLine { get; set; }

		public JsonWriterSettings()
		{
			Tab = "\t";
			NewLine = Environment.NewLine;
		}
	}

	/// <summary>Writes .NET values as JSON text.</summary>
	public class JsonWriter : IDisposable
	{
		readonly JsonWriterSettings settings;
		int depth;

		public JsonWriter(StringBuilder output)
			: this(output, new JsonWriterSettings())
		{
		}

		public JsonWriter(StringBuilder output, JsonWriterSettings settings)
			: this(new StringWriter(output, CultureInfo.InvariantCulture), settings)
		{
		}

		public JsonWriter(Stream output, JsonWriterSettings settings)
			: this(new StreamWriter(output, new UTF8Encoding(false)), settings)
		{
		}

		JsonWriter(TextWriter output, JsonWriterSettings settings)
		{
			TextWriter = output;
			this.settings = settings ?? new JsonWriterSettings();
		}

		/// <summary>The underlying writer; callers flush it themselves.</summary>
		public TextWriter TextWriter { get; private set; }

		public static string Serialize(object value)
		{
			var output = new StringBuilder();
			using (var writer = new JsonWriter(output))
				writer.Write(value);
			return output.ToString();
		}

		public void Write(object value)
		{
			if (value == null)
			{
				TextWriter.Write("null");
				return;
			}
			if (value is string || value is char || value is Guid)
			{
				WriteString(value.ToString());
				return;
			}
			if (value is bool)
			{
				TextWriter.Write((bool)value ? "true" : "false");
				return;
			}
			if (value is Enum)
			{
				WriteString(value.ToString());
				return;
			}
			if (value is DateTime)
			{
				DateTime date = (DateTime)value;
				if (date.Kind == DateTimeKind.Local)
					date = date.ToUniversalTime();
				WriteString(date.ToString("s", CultureInfo.InvariantCulture) + "Z");
				return;
			}
			if (value is float || value is double)
			{
				double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
				if (double.IsNaN(number) || double.IsInfinity(number))
					TextWriter.Write("null");
				else
					TextWriter.Write(value is float ? ((float)value).ToString("R", CultureInfo.InvariantCulture) : number.ToString("R", CultureInfo.InvariantCulture));
				return;
			}
			if (value.GetType().IsPrimitive || value is decimal)
			{
				TextWriter.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
				return;
			}
			IDictionary dictionary = value as IDictionary;
			if (dictionary != null)
			{
				Open('{');
				bool first = true;
				foreach (DictionaryEntry entry in dictionary)
					WriteMember(ref first, Convert.ToString(entry.Key, CultureInfo.InvariantCulture), entry.Value);
				Close('}', first);
				return;
			}
			IEnumerable items = value as IEnumerable;
			if (items != null)
			{
				Open('[');
				bool first = true;
				foreach (object item in items)
				{
					Separate(ref first);
					Write(item);
				}
				Close(']', first);
				return;
			}
			WriteObject(value);
		}

		void WriteObject(object value)
		{
			Type type = value.GetType();
			bool anonymous = type.IsDefined(typeof(CompilerGeneratedAttribute), false);
			Open('{');
			bool first = true;
			foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (!property.CanRead || property.GetIndexParameters().Length > 0 || (!property.CanWrite && !anonymous))
					continue;
				WriteMember(ref first, property.Name, property.GetValue(value, null));
			}
			foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
				WriteMember(ref first, field.Name, field.GetValue(value));
			Close('}', first);
		}

		void WriteMember(ref bool first, string name, object value)
		{
			Separate(ref first);
			WriteString(name);
			TextWriter.Write(settings.PrettyPrint ? " : " : ":");
			Write(value);
		}

		void Open(char bracket)
		{
			TextWriter.Write(bracket);
			// Depth only drives indentation here, with no limit, so a cyclic graph recurses until
			// the stack overflows; JsonFx stops at its settings' MaxDepth.
			depth++;
		}

		void Separate(ref bool first)
		{
			if (!first)
				TextWriter.Write(',');
			first = false;
			WriteLine();
		}

		void Close(char bracket, bool empty)
		{
			depth--;
			if (!empty)
				WriteLine();
			TextWriter.Write(bracket);
		}

		void WriteLine()
		{
			if (!settings.PrettyPrint)
				return;
			TextWriter.Write(settings.NewLine);
			for (int i = 0; i < depth; i++)
				TextWriter.Write(settings.Tab);
		}

		/// <summary>Quotes a string, escaping control characters, '&lt;' and all non-ASCII as JsonFx does.</summary>
		void WriteString(string value)
		{
			TextWriter.Write('"');
			foreach (char c in value)
			{
				switch (c)
				{
					case '"': TextWriter.Write("\\\""); break;
					case '\\': TextWriter.Write("\\\\"); break;
					case '\b': TextWriter.Write("\\b"); break;
					case '\f': TextWriter.Write("\\f"); break;
					case '\n': TextWriter.Write("\\n"); break;
					case '\r': TextWriter.Write("\\r"); break;
					case '\t': TextWriter.Write("\\t"); break;
					default:
						if (c < ' ' || c >= '\u007F' || c == '<')
							TextWriter.Write("\\u" + ((int)c).ToString("X4", CultureInfo.InvariantCulture));
						else
							TextWriter.Write(c);
						break;
				}
			}
			TextWriter.Write('"');
		}

		public void Dispose()
		{
			TextWriter.Flush();
			TextWriter.Dispose();
		}
	}
}
