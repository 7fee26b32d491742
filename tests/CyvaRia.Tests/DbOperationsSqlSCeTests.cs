/*
 * Checks DbOperationsSqlSCe over System.Data.SqlServerCe: building a connection string, creating a
 * database file, running parameterized commands, and the Verify, Compact, Upgrade and Repair
 * helpers, which report failure as false. Tests marked SqliteFact are skipped where
 * SqliteFactAttribute finds no SQLite native library beside the tests. GetVersion is checked on a
 * 32-byte header built by hand, with a signature written at byte 16.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using Xunit;

namespace CyvaRia.Tests
{
	public class DbOperationsSqlSCeTests
	{
		private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		[SqliteFact]
		public void DatabaseIsCreatedUsedAndMaintained()
		{
			string connStr = DbOperationsSqlSCe.BuildConnectionString(Path.Combine(dir, "photos.sdf"), "secret");
			Assert.True(DbOperationsSqlSCe.CreateDB(connStr));

			var db = new DbOperationsSqlSCe(connStr);
			db.Execute("create table Albums (Id int, Name nvarchar(100))");
			// The trailing arguments are bound in order to @p0 and @p1, and Execute returns the
			// affected row count, one for this insert.
			Assert.Equal(1, db.Execute("insert into Albums values (@p0, @p1)", 1, "Summer"));
			Assert.Equal("Summer", db.GetElement("select Name from Albums"));
			// A query that finds no row is expected to give an empty string, not null.
			Assert.Equal("", db.GetElement("select Name from Albums where Name is null"));
			db.Disconnect();

			Assert.True(DbOperationsSqlSCe.VerifyDB(connStr));
			string copy = DbOperationsSqlSCe.BuildConnectionString(Path.Combine(dir, "copy.sdf"));
			// CompactDB writes into the file named by the second connection string, which is then
			// opened through SqlSCeConnParam to check that the row was copied.
			Assert.True(DbOperationsSqlSCe.CompactDB(connStr, copy));
			Assert.Equal("Summer", new DbOperationsSqlSCe(new SqlSCeConnParam { database = Path.Combine(dir, "copy.sdf") }).GetElement("select Name from Albums"));
			Assert.True(DbOperationsSqlSCe.UpgradeDB(connStr, "4.0"));
			Assert.True(DbOperationsSqlSCe.RepairDB(connStr));
			// db was disconnected earlier, so this read shows it connects again on use after the
			// file was upgraded and repaired in place.
			Assert.Equal("Summer", db.GetElement("select Name from Albums"));
		}

		[SqliteFact]
		public void AClosedConnectionThatItIsHandedIsOpened()
		{
			string connStr = DbOperationsSqlSCe.BuildConnectionString(Path.Combine(dir, "photos.sdf"));
			Assert.True(DbOperationsSqlSCe.CreateDB(connStr));
			using (var conn = new SqlCeConnection(connStr))
			{
				var db = new DbOperationsSqlSCe(conn);
				Assert.Equal("1", db.GetElement("select 1"));
				// The connection was handed over closed and is open after the query, so
				// DbOperationsSqlSCe opens it and leaves it open.
				Assert.Equal(ConnectionState.Open, conn.State);
			}
		}

		[Fact]
		public void FailuresAreReportedAsFalse()
		{
			string connStr = DbOperationsSqlSCe.BuildConnectionString(Path.Combine(dir, "photos.sdf"));
			// Creating with a version works the first time; creating again on the existing file
			// fails, and upgrading to 3.5 after creating with 4.0 is expected to fail.
			Assert.True(DbOperationsSqlSCe.CreateDB(connStr, "4.0"));
			Assert.False(DbOperationsSqlSCe.CreateDB(connStr));
			Assert.False(DbOperationsSqlSCe.UpgradeDB(connStr, "3.5"));

			string notDb = Path.Combine(dir, "text.sdf");
			File.WriteAllText(notDb, "this is no database, only some text");
			// A text file with the database extension fails verification as false instead of
			// throwing.
			Assert.False(DbOperationsSqlSCe.VerifyDB(DbOperationsSqlSCe.BuildConnectionString(notDb)));
		}

		[Theory]
		[InlineData(0x73616261, "2.0")]
		[InlineData(0x002DD714, "3.0")]
		[InlineData(0x00357B9D, "3.5")]
		[InlineData(0x003D0900, "4.0")]
		[InlineData(0x12345678, "")]
		public void VersionComesFromTheSignatureAtOffset16(int signature, string version)
		{
			string path = Path.Combine(dir, "header.sdf");
			var header = new byte[32];
			// BitConverter writes the signature into bytes 16 to 19 in the machine's byte order; a
			// signature that is not listed maps to an empty string.
			BitConverter.GetBytes(signature).CopyTo(header, 16);
			File.WriteAllBytes(path, header);
			Assert.Equal(version, DbOperationsSqlSCe.GetVersion(path));
		}

		[Fact]
		public void VersionOfAMissingFileIsNull()
		{
			// A missing file gives null, which differs from the empty string for an unknown
			// signature.
			Assert.Null(DbOperationsSqlSCe.GetVersion(Path.Combine(dir, "missing.sdf")));
		}
	}
}
