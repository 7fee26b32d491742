/*
 * Checks Rational.FromString on fractions and plain decimals, and its FormatException on other
 * text. Also checks the EnumerateFiles extension method, which matches extensions in any case and
 * goes into subfolders only when asked.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CyvaRia.Tests
{
	public class RationalAndFilesTests
	{
		[Theory]
		[InlineData("1/3", 0.333333)]
		[InlineData("0.5", 0.5)]
		public void RationalReadsFractionsAndPlainNumbers(string text, double value)
		{
			Assert.Equal(value, Rational.FromString(text).ToDouble(6));
		}

		[Fact]
		public void RationalRefusesOtherText()
		{
			Assert.Throws<FormatException>(() => Rational.FromString("fast"));
			// More than one slash is a format error, as is text with no number.
			Assert.Throws<FormatException>(() => Rational.FromString("1/2/3"));
		}

		[Fact]
		public void EnumerateFilesKeepsTheListedExtensionsInAnyCase()
		{
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			string sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
			foreach (string f in new[] { "a.jpg", "b.NEF", "c.txt", "sub/d.JPG", "sub/e.png" })
				File.WriteAllText(Path.Combine(dir, f), "");

			var extensions = new[] { ".JPG", ".nef" };
			// Names are sorted before comparing because the file system gives no set order; c.txt
			// and e.png are left out, and d.JPG appears only when subfolders are searched.
			Assert.Equal(new[] { "a.jpg", "b.NEF" }, dir.EnumerateFiles(extensions, false).Select(Path.GetFileName).OrderBy(x => x));
			Assert.Equal(new[] { "a.jpg", "b.NEF", "d.JPG" }, dir.EnumerateFiles(extensions, true).Select(Path.GetFileName).OrderBy(x => x));
		}
	}
}
