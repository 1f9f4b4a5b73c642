/*
 * Evaluates arithmetic text by recursive descent over one shared Parser holding the text, the read
 * position and the name resolver. ParseAndEvaluate starts at Expression, which adds and subtracts
 * Terms; Term multiplies and divides Factors; Factor reads unary minus, parenthesised
 * sub-expressions, numbers and names. Each level consumes text by moving pos forward, so deeper
 * levels bind tighter.
 */
using System;
using System.Globalization;

namespace Ixtarex.Engine
{
	/// <summary>
	/// Evaluates arithmetic text such as "Background + 2" or "(3 - 1) * 2.5": numbers (invariant
	/// culture), names given to a resolver, + - * /, unary minus and parentheses, with the usual
	/// precedence.
	/// </summary>
	public static class MathExpression
	{
		public delegate bool ValueResolver(string name, out float value);

		/// <summary>
		/// False, with value 0, when the text does not parse or a name does not resolve.
		/// </summary>
		public static bool ParseAndEvaluate(string text, ValueResolver resolver, out float value)
		{
			var parser = new Parser { text = text ?? string.Empty, resolver = resolver };
			if (parser.Expression(out value))
			{
				parser.SkipSpaces();
				// Trailing text such as "2 3" leaves pos short of the end, so the parse fails even
				// though "2" evaluated.
				if (parser.pos == parser.text.Length)
				{
					return true;
				}
			}
			// Clears any partial result that Expression left in value before failing.
			value = 0;
			return false;
		}

		class Parser
		{
			public string text;
			public int pos;
			public ValueResolver resolver;

			public void SkipSpaces()
			{
				while (pos < text.Length && char.IsWhiteSpace(text[pos]))
				{
					pos++;
				}
			}

			bool Accept(char c)
			{
				SkipSpaces();
				if (pos < text.Length && text[pos] == c)
				{
					pos++;
					return true;
				}
				return false;
			}

			public bool Expression(out float value)
			{
				if (!Term(out value))
				{
					return false;
				}
				while (true)
				{
					float rhs;
					if (Accept('+'))
					{
						// Operators fold left to right: "1 - 2 - 3" gives (1 - 2) - 3 = -4.
						if (!Term(out rhs)) return false;
						value += rhs;
					}
					else if (Accept('-'))
					{
						if (!Term(out rhs)) return false;
						value -= rhs;
					}
					else
					{
						return true;
					}
				}
			}

			bool Term(out float value)
			{
				if (!Factor(out value))
				{
					return false;
				}
				while (true)
				{
					float rhs;
					if (Accept('*'))
					{
						if (!Factor(out rhs)) return false;
						value *= rhs;
					}
					else if (Accept('/'))
					{
						if (!Factor(out rhs)) return false;
						// A zero divisor follows float rules: "1 / 0" gives infinity rather than
						// failing.
						value /= rhs;
					}
					else
					{
						return true;
					}
				}
			}

			bool Factor(out float value)
			{
				value = 0;
				// Unary minus wraps only the next Factor, so "-2 * 3" negates 2 before Term
				// multiplies, and "--2" gives 2.
				if (Accept('-'))
				{
					if (!Factor(out value)) return false;
					value = -value;
					return true;
				}
				if (Accept('('))
				{
					return Expression(out value) && Accept(')');
				}
				SkipSpaces();
				int start = pos;
				// Digits and dots are scanned as one run, so "1.2.3" reaches float.TryParse whole
				// and fails there.
				if (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
				{
					while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
					{
						pos++;
					}
					return float.TryParse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
				}
				while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
				{
					pos++;
				}
				// A name is an unbroken run of letters, digits and underscores; an empty run, or
				// no resolver, fails the factor.
				if (pos == start || resolver == null)
				{
					return false;
				}
				return resolver(text.Substring(start, pos - start), out value);
			}
		}
	}
}
