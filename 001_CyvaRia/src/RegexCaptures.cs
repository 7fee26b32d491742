using System.Text.RegularExpressions;

namespace CyvaRia
{
	/// <summary>
	/// Keeps the last match of a pattern; captures are numbered from 0, the whole match left out.
	/// </summary>
	public class RegexCaptures
	{
		private readonly Regex regex;
		private Match match;

		public RegexCaptures(string pattern, RegexOptions options) => regex = new Regex(pattern, options);

		public void Match(string text) => match = regex.Match(text);

		public bool IsMatched => match != null && match.Success;
		public int NrOfCaptures => IsMatched ? match.Groups.Count - 1 : 0;
		public string this[int index] => match.Groups[index + 1].Value;

		/// <summary>
		/// The first capture of the pattern in input, or an empty string when it does not match.
		/// </summary>
		public static string ExtractOne(string pattern, string input)
		{
			var m = Regex.Match(input, pattern);
			return m.Success ? m.Groups[1].Value : "";
		}
	}
}
