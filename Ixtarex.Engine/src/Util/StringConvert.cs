using System;
using System.Globalization;

namespace Ixtarex.Util
{
	/// <summary>
	/// Culture-independent conversion of simple values (numbers, booleans, enums, strings) to and
	/// from text, so saved data reads the same on every device.
	/// </summary>
	public static class StringConvert
	{
		public static string ToString<T>(T value)
		{
			if (value == null)
				return string.Empty;
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Returns false, with value set to default(T), when the text is not a valid T. Enum names
		/// are matched ignoring case; a number is accepted for an enum too.
		/// </summary>
		public static bool TryParseString<T>(string text, out T value)
		{
			value = default(T);
			if (text == null)
				return false;

			var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (type == typeof(string))
			{
				value = (T)(object)text;
				return true;
			}

			text = text.Trim();
			if (type.IsEnum)
			{
				object result;
				if (!Enum.TryParse(type, text, true, out result))
					return false;
				value = (T)result;
				return true;
			}

			try
			{
				value = (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
				return true;
			}
			catch (FormatException)
			{
			}
			catch (InvalidCastException)
			{
			}
			catch (OverflowException)
			{
			}
			return false;
		}
	}
}
