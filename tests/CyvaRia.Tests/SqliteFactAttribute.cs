using System;
using System.IO;
using Xunit;

namespace CyvaRia.Tests
{
	/// <summary>
	/// A test that runs SQLite through System.Data.SQLite (also under the SQL Server Compact stand-in): skipped off Windows where the package has no native
	/// library for the machine, so none is copied beside the tests (Directory.Build.targets).
	/// </summary>
	public sealed class SqliteFactAttribute : FactAttribute
	{
		public SqliteFactAttribute()
		{
			if (Path.DirectorySeparatorChar == '/' && !File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLite.Interop.dll")))
				Skip = "System.Data.SQLite 1.0.111 has no native SQLite library for this machine";
		}
	}
}
