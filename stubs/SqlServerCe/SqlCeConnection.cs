// Stand-in for SQL Server Compact's SqlCeConnection: the database named by "Data Source" is an
// SQLite file opened through System.Data.SQLite. A password is accepted and not used: nothing is encrypted.
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
	public sealed class SqlCeConnection : DbConnection
	{
		private readonly SQLiteConnection inner = new SQLiteConnection();
		private string connectionString;

		public SqlCeConnection(string connectionString)
		{
			if (connectionString != null) ConnectionString = connectionString;
		}

		internal static string SqliteConnectionString(string sqlCeConnectionString)
		{
			var ce = new DbConnectionStringBuilder { ConnectionString = sqlCeConnectionString };
			// Only Data Source is carried over and any Password is dropped. Unlike SQL Server
			// Compact, which opens an encrypted .sdf file with the password, this opens the file
			// as unencrypted SQLite.
			return new SQLiteConnectionStringBuilder { DataSource = (string)ce["Data Source"], FailIfMissing = true }.ConnectionString;
		}

		public override string ConnectionString
		{
			get { return connectionString; }
			set
			{
				inner.ConnectionString = SqliteConnectionString(value);
				connectionString = value;
			}
		}

		public override string Database => inner.Database;
		public override string DataSource => inner.DataSource;
		public override string ServerVersion => inner.ServerVersion;
		public override ConnectionState State => inner.State;

		public override void Open() => inner.Open();
		public override void Close() => inner.Close();
		public override void ChangeDatabase(string databaseName) => inner.ChangeDatabase(databaseName);
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => inner.BeginTransaction(isolationLevel);
		protected override DbCommand CreateDbCommand() => inner.CreateCommand();

		protected override void Dispose(bool disposing)
		{
			if (disposing) inner.Dispose();
			base.Dispose(disposing);
		}
	}
}
