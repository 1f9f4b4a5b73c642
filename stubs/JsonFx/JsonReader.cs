// Stand-in for the JsonFx.Json library (JsonFx 1.x JsonReader / JsonReaderSettings), which no
// package registry here serves. Only the members the engine and game parts call are present.
// Untyped reading gives JsonFx's shapes: objects as Dictionary<string, object>, arrays as an array
// of the items' common type (Dictionary<string, object>[], string[], int[], ...; object[] when mixed
// or empty), whole numbers as int, long or decimal, other numbers as double, and bool, string, null.
// Typed reading maps objects onto public fields and settable properties, arrays onto arrays and
// lists, objects onto dictionaries, and converts primitives and enums.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace JsonFx.Json
{
	/// <summary>Reader settings; the parts only pass a default instance.</summary>
	public class JsonReaderSettings
	{
	}

	/// <summary>Reads JSON text into plain .NET values or into a requested type.</summary>
	public class JsonReader
	{
		readonly TextReader input;
		string source;
		int index;
		object document;
		bool documentRead;

		public JsonReader(string input)
		{
			this.source = input ?? "";
		}

		public JsonReader(Stream input, JsonReaderSettings settings)
		{
			this.input = new StreamReader(input, Encoding.UTF8, true);
		}

		public static object Deserialize(string value)
		{
			return new JsonReader(value).Deserialize();
		}

		public static T Deserialize<T>(string value)
		{
			return new JsonReader(value).Deserialize<T>();
		}

		/// <summary>Reads the next value; an empty input gives null.</summary>
		public object Deserialize()
		{
			if (source == null)
				source = input.ReadToEnd();
			SkipSpace();
			if (index >= source.Length)
				return null;
			return ReadValue();
		}

		public T Deserialize<T>()
		{
			object value = Deserialize();
			return (T)Coerce(typeof(T), value);
		}

		/// <summary>
		/// The string held under <paramref name="key"/> in the JSON object read by this reader, or ""
		/// when the text is not an object or has no such key.
		/// </summary>
		public string GetStringValue(string key)
		{
			if (!documentRead)
			{
				document = Deserialize();
				documentRead = true;
			}
			Dictionary<string, object> obj = document as Dictionary<string, object>;
			object value;
			if (obj == null || !obj.TryGetValue(key, out value) || value == null)
				return "";
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		#region Parsing

		object ReadValue()
		{
			SkipSpace();
			if (index >= source.Length)
				throw Error("Unexpected end of input");
			char c = source[index];
			switch (c)
			{
				case '{':
					return ReadObject();
				case '[':
					return ReadArray();
				case '"':
				case '\'':
					return ReadString();
			}
			if (c == '-' || c == '.' || (c >= '0' && c <= '9'))
				return ReadNumber();
			if (Match("true"))
				return true;
			if (Match("false"))
				return false;
			if (Match("null"))
				return null;
			throw Error("Unexpected character '" + c + "'");
		}

		Dictionary<string, object> ReadObject()
		{
			var result = new Dictionary<string, object>();
			index++;
			SkipSpace();
			if (Peek() == '}')
			{
				index++;
				return result;
			}
			while (true)
			{
				SkipSpace();
				char c = Peek();
				if (c != '"' && c != '\'')
					throw Error("Expected an object key");
				string key = ReadString();
				SkipSpace();
				if (Peek() != ':')
					throw Error("Expected ':'");
				index++;
				result[key] = ReadValue();
				SkipSpace();
				c = Peek();
				index++;
				if (c == '}')
					return result;
				if (c != ',')
					throw Error("Expected ',' or '}'");
			}
		}

		Array ReadArray()
		{
			var items = new List<object>();
			Type itemType = null;
			bool itemTypeSet = false;
			index++;
			SkipSpace();
			if (Peek() == ']')
				index++;
			else
			{
				while (true)
				{
					object value = ReadValue();
					items.Add(value);
					// Common item type, as JsonFx establishes it: a null forces object for value
					// types, an unrelated type forces object, a more general type widens it.
					if (value == null)
					{
						if (itemType != null && itemType.IsValueType)
							itemType = null;
						itemTypeSet = true;
					}
					else if (itemType != null && !itemType.IsAssignableFrom(value.GetType()))
					{
						if (value.GetType().IsAssignableFrom(itemType))
							itemType = value.GetType();
						else
						{
							itemType = null;
							itemTypeSet = true;
						}
					}
					else if (!itemTypeSet)
					{
						itemType = value.GetType();
						itemTypeSet = true;
					}
					SkipSpace();
					char c = Peek();
					index++;
					if (c == ']')
						break;
					if (c != ',')
						throw Error("Expected ',' or ']'");
				}
			}
			Array array = Array.CreateInstance(itemType ?? typeof(object), items.Count);
			for (int i = 0; i < items.Count; i++)
				array.SetValue(items[i], i);
			return array;
		}

		string ReadString()
		{
			char quote = source[index++];
			var sb = new StringBuilder();
			while (true)
			{
				if (index >= source.Length)
					throw Error("Unterminated string");
				char c = source[index++];
				if (c == quote)
					return sb.ToString();
				if (c != '\\')
				{
					sb.Append(c);
					continue;
				}
				if (index >= source.Length)
					throw Error("Unterminated string");
				c = source[index++];
				switch (c)
				{
					case 'b': sb.Append('\b'); break;
					case 'f': sb.Append('\f'); break;
					case 'n': sb.Append('\n'); break;
					case 'r': sb.Append('\r'); break;
					case 't': sb.Append('\t'); break;
					case 'u':
						if (index + 4 > source.Length)
							throw Error("Bad unicode escape");
						sb.Append((char)int.Parse(source.Substring(index, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
						index += 4;
						break;
					default: sb.Append(c); break;
				}
			}
		}

		object ReadNumber()
		{
			int start = index;
			bool isFloat = false;
			while (index < source.Length)
			{
				char c = source[index];
				if (c == '.' || c == 'e' || c == 'E')
					isFloat = true;
				else if (!(c == '-' || c == '+' || (c >= '0' && c <= '9')))
					break;
				index++;
			}
			string text = source.Substring(start, index - start);
			if (!isFloat)
			{
				decimal whole;
				if (decimal.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole))
				{
					if (whole >= int.MinValue && whole <= int.MaxValue)
						return (int)whole;
					if (whole >= long.MinValue && whole <= long.MaxValue)
						return (long)whole;
					return whole;
				}
			}
			double number;
			if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				throw Error("Bad number '" + text + "'");
			return number;
		}

		bool Match(string literal)
		{
			if (string.CompareOrdinal(source, index, literal, 0, literal.Length) != 0)
				return false;
			index += literal.Length;
			return true;
		}

		char Peek()
		{
			if (index >= source.Length)
				throw Error("Unexpected end of input");
			return source[index];
		}

		/// <summary>Skips white space and the comments JsonFx accepts (// and /* */).</summary>
		void SkipSpace()
		{
			while (index < source.Length)
			{
				char c = source[index];
				if (char.IsWhiteSpace(c) || c == '\uFEFF')
					index++;
				else if (c == '/' && index + 1 < source.Length && source[index + 1] == '/')
				{
					while (index < source.Length && source[index] != '\n')
						index++;
				}
				else if (c == '/' && index + 1 < source.Length && source[index + 1] == '*')
				{
					int end = source.IndexOf("*/", index + 2, StringComparison.Ordinal);
					index = end < 0 ? source.Length : end + 2;
				}
				else
					break;
			}
		}

		Exception Error(string message)
		{
			return new FormatException(message + " at position " + index);
		}

		#endregion

		#region Typed reading

		static object Coerce(Type type, object value)
		{
			if (type == typeof(object))
				return value;
			if (value == null)
				return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
			Type underlying = Nullable.GetUnderlyingType(type);
			if (underlying != null)
				type = underlying;

			if (type.IsEnum)
			{
				string name = value as string;
				return name != null ? Enum.Parse(type, name, true) : Enum.ToObject(type, value);
			}
			if (type == typeof(string))
				return value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
			if (type == typeof(DateTime) && value is string)
				return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
			if (type == typeof(Guid) && value is string)
				return new Guid((string)value);
			if (type.IsPrimitive || type == typeof(decimal))
				return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

			if (type.IsArray)
			{
				Type elementType = type.GetElementType();
				IList items = AsList(value, type);
				Array array = Array.CreateInstance(elementType, items.Count);
				for (int i = 0; i < items.Count; i++)
					array.SetValue(Coerce(elementType, items[i]), i);
				return array;
			}

			Dictionary<string, object> obj = value as Dictionary<string, object>;
			Type dictionaryType = GenericInterface(type, typeof(IDictionary<,>));
			if (dictionaryType != null)
			{
				if (obj == null)
					throw new InvalidCastException("Cannot read " + value.GetType().Name + " as " + type.Name);
				Type[] args = dictionaryType.GetGenericArguments();
				IDictionary result = (IDictionary)Activator.CreateInstance(type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(args) : type);
				foreach (KeyValuePair<string, object> pair in obj)
					result[Coerce(args[0], pair.Key)] = Coerce(args[1], pair.Value);
				return result;
			}

			Type enumerableType = type == typeof(string) ? null : GenericInterface(type, typeof(IEnumerable<>));
			if (enumerableType != null && obj == null)
			{
				Type elementType = enumerableType.GetGenericArguments()[0];
				IList result = (IList)Activator.CreateInstance(type.IsInterface ? typeof(List<>).MakeGenericType(elementType) : type);
				foreach (object item in AsList(value, type))
					result.Add(Coerce(elementType, item));
				return result;
			}

			if (type.IsInstanceOfType(value))
				return value;
			if (obj == null)
				return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

			object instance = Activator.CreateInstance(type, true);
			foreach (KeyValuePair<string, object> pair in obj)
			{
				PropertyInfo property = type.GetProperty(pair.Key, BindingFlags.Public | BindingFlags.Instance);
				if (property != null && property.GetIndexParameters().Length == 0 && property.GetSetMethod() != null)
				{
					property.SetValue(instance, Coerce(property.PropertyType, pair.Value), null);
					continue;
				}
				FieldInfo field = type.GetField(pair.Key, BindingFlags.Public | BindingFlags.Instance);
				if (field != null && !field.IsInitOnly)
					field.SetValue(instance, Coerce(field.FieldType, pair.Value));
			}
			return instance;
		}

		static IList AsList(object value, Type type)
		{
			IList list = value as Array;
			if (list == null)
				throw new InvalidCastException("Cannot read " + value.GetType().Name + " as " + type.Name);
			return list;
		}

		static Type GenericInterface(Type type, Type definition)
		{
			if (type.IsGenericType && type.GetGenericTypeDefinition() == definition)
				return type;
			foreach (Type candidate in type.GetInterfaces())
			{
				if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == definition)
					return candidate;
			}
			return null;
		}

		#endregion
	}
}
