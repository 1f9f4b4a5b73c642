// Stand-in for the JsonFx.Json library (JsonFx 1.x JsonReader / JsonReaderSettings), which no
// package registry here serves. Only the members the engine and game parts call are present.
// The text is parsed by System.Text.Json (comments and trailing commas allowed).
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
using System.Text.Json;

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

		/// <summary>Reads the value; an empty input gives null.</summary>
		public object Deserialize()
		{
			if (source == null)
				source = input.ReadToEnd();
			if (string.IsNullOrWhiteSpace(source))
				return null;
			using (JsonDocument parsed = JsonDocument.Parse(source, Options))
				return ReadValue(parsed.RootElement);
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

		static readonly JsonDocumentOptions Options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

		/// <summary>JsonFx's shape of a value parsed by System.Text.Json.</summary>
		static object ReadValue(JsonElement element)
		{
			switch (element.ValueKind)
			{
				case JsonValueKind.Object:
					var result = new Dictionary<string, object>();
					foreach (JsonProperty property in element.EnumerateObject())
						result[property.Name] = ReadValue(property.Value);
					return result;
				case JsonValueKind.Array:
					return ReadArray(element);
				case JsonValueKind.String:
					return element.GetString();
				case JsonValueKind.Number:
					return ReadNumber(element.GetRawText());
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}

		static Array ReadArray(JsonElement element)
		{
			var items = new List<object>();
			Type itemType = null;
			bool itemTypeSet = false;
			foreach (JsonElement item in element.EnumerateArray())
			{
				object value = ReadValue(item);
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
			}
			Array array = Array.CreateInstance(itemType ?? typeof(object), items.Count);
			for (int i = 0; i < items.Count; i++)
				array.SetValue(items[i], i);
			return array;
		}

		/// <summary>A whole number as int, long or decimal, any other as double.</summary>
		static object ReadNumber(string text)
		{
			decimal whole;
			if (text.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && decimal.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole))
			{
				if (whole >= int.MinValue && whole <= int.MaxValue)
					return (int)whole;
				if (whole >= long.MinValue && whole <= long.MaxValue)
					return (long)whole;
				return whole;
			}
			return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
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
