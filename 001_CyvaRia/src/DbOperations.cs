using System;
using System.Data;

namespace CyvaRia
{
	/// <summary>
	/// Runs SQL on one connection; a derived class opens, takes over and closes it in its own way.
	/// The connection is opened on first use.
	/// </summary>
	public abstract class DbOperations
	{
		protected string connectionString;
		protected IDbConnection connection;
		protected IDbCommand command;

		protected DbOperations()
		{
		}

		protected DbOperations(string connectionString)
		{
			this.connectionString = connectionString;
		}

		protected DbOperations(IConnParam cp) : this(cp.ConnectionString)
		{
		}

		protected DbOperations(IDbConnection conn)
		{
			_set_connection(conn);
		}

		protected abstract void _connect();
		protected abstract void _set_connection(IDbConnection conn);
		protected abstract void _disconnect();

		private IDbCommand Prepare(string sql, object[] values)
		{
			if (connection == null) _connect();
			else if (connection.State != ConnectionState.Open) connection.Open();
			command.CommandText = sql;
			command.Parameters.Clear();
			for (int i = 0; i < values.Length; i++)
			{
				var p = command.CreateParameter();
				p.ParameterName = "@p" + i;
				p.Value = values[i] ?? DBNull.Value;
				command.Parameters.Add(p);
			}
			return command;
		}

		/// <summary>
		/// Runs the statement; the values are bound in order to the parameters @p0, @p1, ...
		/// </summary>
		public int Execute(string sql, params object[] values) => Prepare(sql, values).ExecuteNonQuery();

		/// <summary>
		/// The first value of the result as text, empty when there is none.
		/// </summary>
		public string GetElement(string sql)
		{
			object o = Prepare(sql, new object[0]).ExecuteScalar();
			return o == null || o is DBNull ? "" : Convert.ToString(o);
		}

		public void Disconnect() => _disconnect();
	}
}
