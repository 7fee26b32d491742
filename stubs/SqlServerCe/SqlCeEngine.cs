// Stand-in for SQL Server Compact's SqlCeEngine: the same maintenance calls, done on an SQLite file
// through System.Data.SQLite. SQLite has one file format and no row-level repair, so Upgrade and Repair
// rebuild the file (in place, or into the file of the second connection string) as Compact does.
using System.Data.SQLite;
using System.IO;

namespace System.Data.SqlServerCe
{
	public enum RepairOption { DeleteCorruptedRows, RecoverCorruptedRows, RecoverAllPossibleRows, RecoverAllOrFail }

	public sealed class SqlCeEngine : IDisposable
	{
		private readonly string connectionString;

		public SqlCeEngine(string connectionString)
		{
			this.connectionString = SqlCeConnection.SqliteConnectionString(connectionString);
		}

		public void CreateDatabase()
		{
			string path = new SQLiteConnectionStringBuilder(connectionString).DataSource;
			if (File.Exists(path)) throw new IOException("The database file already exists: " + path);
			SQLiteConnection.CreateFile(path);
		}

		public bool Verify() => (string)Run("pragma integrity_check", null) == "ok";

		public void Compact(string destConnectionString) => Rebuild(destConnectionString);

		public void Upgrade() => Rebuild(null);

		public void Upgrade(string destConnectionString) => Rebuild(destConnectionString);

		public void Repair(string destConnectionString, RepairOption option) => Rebuild(destConnectionString);

		private void Rebuild(string destConnectionString)
		{
			if (string.IsNullOrEmpty(destConnectionString)) Run("vacuum", null);
			else Run("vacuum into @dest", new SQLiteConnectionStringBuilder(SqlCeConnection.SqliteConnectionString(destConnectionString)).DataSource);
		}

		private object Run(string sql, string dest)
		{
			using (var conn = new SQLiteConnection(connectionString))
			using (var cmd = conn.CreateCommand())
			{
				conn.Open();
				cmd.CommandText = sql;
				if (dest != null) cmd.Parameters.AddWithValue("@dest", dest);
				return cmd.ExecuteScalar();
			}
		}

		public void Dispose()
		{
		}
	}
}
