/*
 * Parses a fraction or a plain number with invariant culture, so a dot is the decimal point
 * whatever the user's culture, and gives the quotient rounded: "1/3" with 4 digits gives 0.3333.
 */
using System;
using System.Globalization;

namespace CyvaRia
{
	/// <summary>
	/// A number written as a fraction ("1/200") or plainly ("0.5", "2"), as ExifTool prints exposure times.
	/// </summary>
	public class Rational
	{
		private readonly double numerator;
		private readonly double denominator;

		private Rational(double numerator, double denominator)
		{
			this.numerator = numerator;
			this.denominator = denominator;
		}

		public static Rational FromString(string text)
		{
			string[] parts = text.Split('/');
			// "1/2/3" is refused; a text without a slash takes denominator 1.
			if (parts.Length > 2) throw new FormatException("Not a rational number: " + text);
			return new Rational(double.Parse(parts[0], CultureInfo.InvariantCulture),
				parts.Length == 2 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 1);
		}

		public double ToDouble(int digits) => Math.Round(numerator / denominator, digits);
	}
}
