/*
 * Puts DbOperations on SQLite. _connect opens a new connection on first use and makes the single
 * command that every call reuses. _disconnect disposes both and clears the connection, so the next
 * call connects afresh. The static helpers create an empty database file and build its connection
 * string.
 */
using System.Data;
using System.Data.SQLite;

namespace CyvaRia
{
	/// <summary>
	/// DbOperations on an SQLite file through System.Data.SQLite; the connection it opens it also closes.
	/// </summary>
	public class DbOperationsSqlite : DbOperations
	{
		public DbOperationsSqlite(string connectionString) : base(connectionString)
		{
		}

		protected override void _connect()
		{
			connection = new SQLiteConnection(connectionString);
			connection.Open();
			command = connection.CreateCommand();
		}

		protected override void _set_connection(IDbConnection conn)
		{
			connection = conn;
			command = connection.CreateCommand();
		}

		protected override void _disconnect()
		{
			command?.Dispose();
			connection?.Dispose();
			connection = null;
		}

		public static void CreateDB(string path) => SQLiteConnection.CreateFile(path);

		public static string BuildConnectionString(string path, bool readOnly, string password)
		{
			var sb = new SQLiteConnectionStringBuilder { DataSource = path, ReadOnly = readOnly };
			if (!string.IsNullOrEmpty(password)) sb.Password = password;
			return sb.ConnectionString;
		}
	}
}
