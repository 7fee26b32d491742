using System.Data.Common;

namespace CyvaRia
{
	public class SqlSCeConnParam : IConnParam
	{
		public string database;
		public string password;

		public string ConnectionString
		{
			get
			{
				var sb = new DbConnectionStringBuilder { ["Data Source"] = database };
				if (!string.IsNullOrEmpty(password)) sb["Password"] = password;
				return sb.ConnectionString;
			}
		}

		/// <summary>
		/// The database file named by a connection string, or null when it names none.
		/// </summary>
		public static string SdfPath(string connectionString)
		{
			var sb = new DbConnectionStringBuilder { ConnectionString = connectionString };
			return sb.TryGetValue("Data Source", out object path) ? (string)path : null;
		}
	}
}
