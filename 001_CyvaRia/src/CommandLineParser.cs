/*
 * Splits a command-line string into named flags and one trailing argument. The constructor first
 * tries a pattern that expects a leading program path ending in .exe, then falls back to one
 * without it. Each flag capture goes through AddArg, which separates the name from an optional
 * value. Lookups apply the same lowercasing when the parser is case-insensitive.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CyvaRia
{
	public class CommandLineParser
	{
		public bool IsValid { get; private set; } = true;

		private readonly bool isCaseSensitive;
		private readonly Regex argMatch = new Regex(@"^\s*[\-\/]?([^\s=]+)\s*(?:=\s*(.+?))?\s*$");

		public Dictionary<string,string> Flags { get; } = new Dictionary<string, string>();
		public string Argument { get; private set; } = "";

		public CommandLineParser(string args, bool caseSensitive = true)
		{
			isCaseSensitive = caseSensitive;
			if (args == null || args.Length <= 1) return;

			Regex arg = new Regex(@"^\s*[\-\/]");
			// Example: prog.exe -v /out=x.txt "file name" yields flag v with "", flag out with
			// "x.txt", and Argument file name with the quotes removed. Flag names may contain only
			// letters, digits and underscore, and each flag must be followed by whitespace.
			Regex rx = new Regex(@"^\s*""?.+?\.exe""?(?:\s+|$)(?:[\-\/]([_a-z0-9]+(?:=\S+)?)\s+)*\s*""?(.*?)""?\s*$", RegexOptions.IgnoreCase);
			Match m = rx.Match(args);
			if (m.Success && m.Groups.Count >= 3)
			{
				foreach (Capture f in m.Groups[1].Captures) AddArg(f.Value);
				// A single trailing item that begins with - or / is stored as a flag instead of
				// the argument.
				if (arg.IsMatch(m.Groups[2].Value)) AddArg(m.Groups[2].Value);
				else Argument = m.Groups[2].Value;
			}
			else
			{
				rx = new Regex(@"^\s*(?:[\-\/]([_a-z0-9]+(?:=\S+)?)\s+)*\s*""?(.*?)""?\s*$", RegexOptions.IgnoreCase);
				m = rx.Match(args);
				if (m.Success && m.Groups.Count >= 3)
				{
					foreach (Capture f in m.Groups[1].Captures) AddArg(f.Value);
					if (arg.IsMatch(m.Groups[2].Value)) AddArg(m.Groups[2].Value);
					else Argument = m.Groups[2].Value;
				}
				else IsValid = false;
			}
		}
		private void AddArg(string arg)
		{
			Match m = argMatch.Match(arg);
			if (m.Success)
				Flags[isCaseSensitive ? m.Groups[1].Value : m.Groups[1].Value.ToLowerInvariant()] = m.Groups[2].Value;
			else Flags[isCaseSensitive ? arg : arg.ToLowerInvariant()] = "";
		}

		public bool HasFlag(string f) => Flags.ContainsKey(isCaseSensitive ? f : f.ToLowerInvariant());
		/// <summary>
		/// Returns null for an absent flag and "" for a flag given without a value.
		/// </summary>
		public string this[string f] => Flags.TryGetValue(isCaseSensitive ? f : f.ToLowerInvariant(), out string s) ? s : null;
	}
}
