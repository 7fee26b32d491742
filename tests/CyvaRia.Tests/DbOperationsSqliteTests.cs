/*
 * Checks DbOperationsSqlite against a new SQLite file: a table is created, and a row is inserted
 * through positional parameters and read back. A connection string built with the read-only
 * argument true makes a write throw SQLiteException. The path is built per test instance, so each
 * test gets its own folder.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Xunit;

namespace CyvaRia.Tests
{
	public class DbOperationsSqliteTests
	{
		private readonly string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName, "photos.db");

		[SqliteFact]
		public void DatabaseIsCreatedWrittenAndReadBack()
		{
			DbOperationsSqlite.CreateDB(path);
			var db = new DbOperationsSqlite(DbOperationsSqlite.BuildConnectionString(path, false, ""));
			db.Execute("create table Albums (Id integer, Name text)");
			Assert.Equal(1, db.Execute("insert into Albums values (@p0, @p1)", 1, "Summer"));
			Assert.Equal("Summer", db.GetElement("select Name from Albums where Id = 1"));
			db.Disconnect();
		}

		[SqliteFact]
		public void AReadOnlyConnectionRefusesAWrite()
		{
			DbOperationsSqlite.CreateDB(path);
			var db = new DbOperationsSqlite(DbOperationsSqlite.BuildConnectionString(path, true, ""));
			Assert.Throws<SQLiteException>(() => db.Execute("create table Albums (Id integer)"));
			db.Disconnect();
		}
	}
}
