using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CyvaRia
{
	public static class Misc
	{
		private static Assembly EntryAssembly => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

		public static string ExePath => EntryAssembly.Location;
		public static string ExeName => Path.GetFileNameWithoutExtension(ExePath);
		public static string ExeDirectory => Path.GetDirectoryName(ExePath) + Path.DirectorySeparatorChar;
		public static string ProjectName => EntryAssembly.GetName().Name;
		public static string ProductName => EntryAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? ProjectName;

		/// <summary>
		/// The program's own folder in the user's application data; it is created when missing.
		/// </summary>
		public static string UserDirectory
		{
			get
			{
				string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ExeName) + Path.DirectorySeparatorChar;
				Directory.CreateDirectory(d);
				return d;
			}
		}

		public static string GetUserPath(string ext) => $"{UserDirectory}{ExeName}.{ext}";

		public static string GetCommonPath(string ext) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ExeName, $"{ExeName}.{ext}");

		/// <summary>
		/// Files of the folder, and of its subfolders when recursive, whose extension is in the list, in any case.
		/// </summary>
		public static IEnumerable<string> EnumerateFiles(this string folder, IEnumerable<string> extensions, bool recursive)
		{
			var exts = new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);
			return Directory.EnumerateFiles(folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
				.Where(f => exts.Contains(Path.GetExtension(f)));
		}
	}
}
