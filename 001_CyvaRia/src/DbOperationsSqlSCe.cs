/*
 * Opens SQL Server Compact databases and runs engine maintenance on them by loading the engine
 * library at run time through reflection, not through a compile-time reference. A database's
 * format version is read from its file header by GetVersion, and that version picks and checks the
 * library copy that BuildDllPath and BuildObjectFromDll load. Connections and engine objects are
 * created from that loaded assembly. The static create, verify, compact, upgrade and repair
 * helpers each dispose their engine and report any failure through Alerts.Error, returning false
 * rather than throwing.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Win32;
using System.Reflection;

namespace CyvaRia
{
	public class DbOperationsSqlSCe : DbOperations
	{
		#region Fields

		private const string DllName = "System.Data.SqlServerCe.dll";

		#endregion

		#region Properties

		/// <summary>
		/// Holds the header version of the file opened by the last _connect; a connection passed in
		/// through _set_connection leaves it unchanged.
		/// </summary>
		public string Version { get; private set; }

		#endregion

		#region DLL utils

		/// <summary>
		/// Passes args as the single constructor argument even when it is null. The version check
		/// is skipped when version is null or empty, which happens when GetVersion returns null or
		/// "" for an unreadable or unrecognised file.
		/// </summary>
		private static object BuildObjectFromDll(string className, string version, string args = null)
		{
			var asm = Assembly.LoadFile(BuildDllPath(version));
			var type = asm.GetType($"System.Data.SqlServerCe.{className}");
			if (!string.IsNullOrEmpty(version) && version != asm.GetName().Version.ToString(2))
			{
				throw new InvalidOperationException($"The requested version {version} is different from the dll version {asm.GetName().Version.ToString(2)}");
			}

			return Activator.CreateInstance(type, new object[] { args });
		}

		/// <summary>
		/// Searches the executing assembly's folder first, then Misc.ExeDirectory, and then, only
		/// when a version is given, Misc.ExeDirectory/v{version}/amd64 or x86 depending on the OS
		/// bitness. For version "3.5" on 64-bit that last path is
		/// v3.5/amd64/System.Data.SqlServerCe.dll.
		/// </summary>
		private static string BuildDllPath(string version = null)
		{
			var result = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, DllName);

			if (File.Exists(result))
			{
				return result;
			}

			result = Path.Combine(Misc.ExeDirectory, DllName);
			if (File.Exists(result))
			{
				return result;
			}

			if (!string.IsNullOrEmpty(version))
			{
				result = Path.Combine(Misc.ExeDirectory, "v" + version, Environment.Is64BitOperatingSystem ? "amd64" : "x86", DllName);
				if (File.Exists(result))
				{
					return result;
				}
			}

			throw new FileNotFoundException($"Can not find dll, last tried path: {result}");
		}

		/// <summary>
		/// Picks by position the third entry of the array GetEnumValues returns, not by member
		/// name.
		/// </summary>
		private static object LoadRepairOptionsFromDll(string version, int index = 2)
		{
			var asm = Assembly.LoadFile(BuildDllPath(version));
			var enums = asm.GetType("System.Data.SqlServerCe.RepairOption").GetEnumValues();

			return enums.GetValue(index);
		}

		#endregion

		#region Constructors & destructor

		public DbOperationsSqlSCe()
		{
		}

		public DbOperationsSqlSCe(string connectionString) : base(connectionString)
		{
		}

		public DbOperationsSqlSCe(IConnParam cp) : base(cp)
		{
		}

		public DbOperationsSqlSCe(IDbConnection conn) : base(conn)
		{
		}

		#endregion

		#region Connection manipulation

		protected override void _connect()
		{
			// The version is read before the connection is built so the library loaded matches the
			// file, or a mismatch throws before Open.
			Version = GetVersion(SqlSCeConnParam.SdfPath(connectionString));
			connection = (IDbConnection)BuildObjectFromDll("SqlCeConnection", Version);
			connection.ConnectionString = connectionString;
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
			// Can not explicitly close sql ce connection because this could close
			// connections that were passed as parameters
		}

		#endregion

		#region Utils

		public static string BuildConnectionString(string database, string password = "")
		{
			var sqlb = new SqlSCeConnParam
			{
				database = database,
				password = password
			};

			return sqlb.ConnectionString;
		}

		/// <summary>
		/// With no version, BuildDllPath tries only its first two locations, and the library's own
		/// major.minor is passed on, so the version check always passes.
		/// </summary>
		public static bool CreateDB(string connStr)
		{
			var asm = Assembly.LoadFile(BuildDllPath());

			return CreateDB(connStr, asm.GetName().Version.ToString(2));
		}

		public static bool CreateDB(string connStr, string ver)
		{
			try
			{
				dynamic engine = BuildObjectFromDll("SqlCeEngine", ver, connStr);
				try
				{
					engine.CreateDatabase();
				}
				finally
				{
					engine.Dispose();
				}
			}
			catch (Exception e)
			{
				Alerts.Error(e);
				return false;
			}
			return true;
		}

		public static bool VerifyDB(string connStr)
		{
			try
			{
				dynamic engine = BuildObjectFromDll("SqlCeEngine", GetVersion(SqlSCeConnParam.SdfPath(connStr)), connStr);
				try
				{
					return engine.Verify();
				}
				finally
				{
					engine.Dispose();
				}
			}
			catch (Exception e)
			{
				Alerts.Error(e);
				return false;
			}
		}

		public static bool CompactDB(string connStr, string resultConnStr = null)
		{
			try
			{
				dynamic engine = BuildObjectFromDll("SqlCeEngine", GetVersion(SqlSCeConnParam.SdfPath(connStr)), connStr);
				try
				{
					engine.Compact(resultConnStr);
				}
				finally
				{
					engine.Dispose();
				}
			}
			catch (Exception e)
			{
				Alerts.Error(e);
				return false;
			}
			return true;
		}

		public static bool UpgradeDB(string connStr, string ver, string resultConnStr = null)
		{
			try
			{
				dynamic engine = BuildObjectFromDll("SqlCeEngine", ver, connStr);
				try
				{
					// A null result string selects the parameterless Upgrade overload instead of
					// passing null through.
					if (resultConnStr != null)
					{
						engine.Upgrade(resultConnStr);
					}
					else
					{
						engine.Upgrade();
					}
				}
				finally
				{
					engine.Dispose();
				}
			}
			catch (Exception e)
			{
				Alerts.Error(e);
				return false;
			}
			return true;
		}

		public static bool RepairDB(string connStr, string resultConnStr = null)
		{
			try
			{
				var sqlCeVer = GetVersion(SqlSCeConnParam.SdfPath(connStr));
				dynamic engine = BuildObjectFromDll("SqlCeEngine", sqlCeVer, connStr);
				try
				{
					dynamic repairOption = LoadRepairOptionsFromDll(sqlCeVer);

					engine.Repair(resultConnStr, repairOption);
				}
				finally
				{
					engine.Dispose();
				}
			}
			catch (Exception e)
			{
				Alerts.Error(e);
				return false;
			}
			return true;
		}

		#endregion

		// ReSharper disable once IdentifierTypo
		public static string GetVersion(string path)
		{
			// Stays "" when the header value matches none of the known values, while any I/O
			// failure returns null instead.
			var ver = "";
			try
			{
				// FileShare.ReadWrite lets the header be read while another handle has the
				// database open for writing.
				using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (var binReader = new BinaryReader(fs))
				{
					fs.Seek(16, SeekOrigin.Begin);
					// BinaryReader reads these four bytes at offset 16 as a little-endian Int32.
					int val = binReader.ReadInt32();
					if (val == 0x73616261)
					{
						ver = "2.0";
					}
					else if (val == 0x002DD714)
					{
						ver = "3.0";
					}
					else if (val == 0x00357B9D)
					{
						ver = "3.5";
					}
					else if (val == 0x003D0900)
					{
						ver = "4.0";
					}
				}
			}
			catch
			{
				return null;
			}

			return ver;
		}
	}
}
