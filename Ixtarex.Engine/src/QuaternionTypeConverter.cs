/*
 * Parses and formats Quaternion text for the component model. A string is trimmed, split into four
 * numbers, each parsed with the invariant culture and passed to FromBaseValues. Formatting writes
 * X, Y, Z, W in that order. Inputs that are not strings, and target types other than string, go to
 * the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Converts a Quaternion to and from the text "(x, y, z, w)" (invariant culture; ',' or ';'
	/// separate the values).
	/// </summary>
	public class QuaternionTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string str = value as string;
			if (str == null)
			{
				return base.ConvertFrom(context, culture, value);
			}
			string[] tok = str.Trim('(', ')', ' ').Split(';', ',');
			if (tok.Length != 4)
			{
				throw new FormatException("A quaternion needs four values: " + str);
			}
			float[] v = new float[4];
			for (int i = 0; i < 4; i++)
			{
				v[i] = float.Parse(tok[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
			}
			return Quaternion.FromBaseValues(v[0], v[1], v[2], v[3]);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is Quaternion)
			{
				Quaternion q = (Quaternion)value;
				return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", q.X, q.Y, q.Z, q.W);
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
