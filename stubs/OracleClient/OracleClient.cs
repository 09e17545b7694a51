// Stand-in for Oracle's ODP.NET client: only the members of Oracle.ManagedDataAccess.Client that
// src/lib.cs calls, handing the work on to PostgreSQL through Npgsql, since no Oracle server can be
// had on these machines. stubs/postgres.sh starts that PostgreSQL and loads the database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{

public enum OracleDbType
{
	Int32,
	Date
}

public class OracleConnection
{
	internal NpgsqlConnection session;
	public string ConnectionString { get; set; }

	public ConnectionState State {
		get { return (session == null) ? ConnectionState.Closed : session.State; }
	}

	public string ServerVersion {
		get { return session.ServerVersion; }
	}

	private string Part(string pattern)
	{
		return Regex.Match(ConnectionString, pattern, RegexOptions.IgnoreCase).Groups[1].Value.Trim();
	}

	// The service name is the PostgreSQL database; the pool settings have no PostgreSQL meaning.
	public void Open()
	{
		if (session == null)
		{
			var builder = new NpgsqlConnectionStringBuilder();
			builder.Host = Part(@"HOST\s*=\s*([^)]*)");
			builder.Port = int.Parse(Part(@"PORT\s*=\s*([^)]*)"));
			builder.Database = Part(@"SERVICE_NAME\s*=\s*([^)]*)");
			builder.Username = Part(@"User Id\s*=\s*([^;]*)");
			builder.Password = Part(@"Password\s*=\s*([^;]*)");
			session = new NpgsqlConnection(builder.ConnectionString);
		}
		session.Open();
	}

	public void Close()
	{
		if (session != null) session.Close();
	}

	public void Dispose()
	{
		if (session != null) session.Dispose();
	}

	// Commands on the connection run in its open transaction by themselves.
	public OracleTransaction BeginTransaction()
	{
		return new OracleTransaction(session.BeginTransaction());
	}
}

public class OracleTransaction : IDisposable
{
	private NpgsqlTransaction transaction;

	internal OracleTransaction(NpgsqlTransaction atransaction)
	{
		transaction = atransaction;
	}

	public void Commit()
	{
		transaction.Commit();
	}

	public void Dispose()
	{
		transaction.Dispose();
	}
}

public class OracleParameter
{
	public object Value { get; set; }
	internal ParameterDirection Direction = ParameterDirection.Input;
}

public class OracleParameterCollection
{
	internal Dictionary<string, OracleParameter> items = new Dictionary<string, OracleParameter>(StringComparer.OrdinalIgnoreCase);

	public OracleParameter Add(string name, object value)
	{
		var parameter = new OracleParameter();
		parameter.Value = value;
		items.Add(name, parameter);
		return parameter;
	}

	public OracleParameter Add(string name, OracleDbType type)
	{
		return Add(name, (object)DBNull.Value);
	}

	public OracleParameter Add(string name, OracleDbType type, ParameterDirection direction)
	{
		var parameter = Add(name, type);
		parameter.Direction = direction;
		return parameter;
	}

	public void Clear()
	{
		items.Clear();
	}

	public int Count {
		get { return items.Count; }
	}

	public OracleParameter this[string name] {
		get { return items[name]; }
	}
}

public class OracleCommand : IDisposable
{
	// Oracle's "returning ID into :NEWID" is PostgreSQL's "returning ID", its value put into NEWID.
	private static Regex returningInto = new Regex(@"returning\s+(\w+)\s+into\s+:(\w+)", RegexOptions.IgnoreCase);

	public OracleConnection Connection { get; set; }
	public string CommandText { get; set; }
	public CommandType CommandType { get; set; }
	public bool BindByName { get; set; }
	public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

	public OracleCommand() { }

	public OracleCommand(string commandText, OracleConnection connection)
	{
		CommandText = commandText;
		Connection = connection;
	}

	// The values are read here, when the command runs, since src/lib.cs sets them after Add.
	private NpgsqlCommand Prepare(out string returnParameter)
	{
		var match = returningInto.Match(CommandText);
		returnParameter = match.Success ? match.Groups[2].Value : null;
		var command = new NpgsqlCommand(returningInto.Replace(CommandText, "returning $1"), Connection.session);
		foreach (var parameter in Parameters.items)
			if (parameter.Value.Direction == ParameterDirection.Input)
				command.Parameters.AddWithValue(parameter.Key, parameter.Value.Value ?? DBNull.Value);
		return command;
	}

	public int ExecuteNonQuery()
	{
		using (var command = Prepare(out string returnParameter))
		{
			if (returnParameter == null) return command.ExecuteNonQuery();
			Parameters[returnParameter].Value = command.ExecuteScalar();
			return (Parameters[returnParameter].Value == null) ? 0 : 1;
		}
	}

	// The rows are read into memory and PostgreSQL's reader is closed at once: src/lib.cs runs
	// other commands on the connection while its reader is still open, as Oracle allows.
	public OracleDataReader ExecuteReader()
	{
		using (var command = Prepare(out _))
		using (var reader = command.ExecuteReader())
			return new OracleDataReader(reader);
	}

	// Each run's PostgreSQL command is disposed when it ends, so there is nothing left to release.
	public void Dispose() { }
}

public class OracleDataReader : IDisposable
{
	private List<object[]> rows = new List<object[]>();
	private Dictionary<string, int> columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
	private int current = -1;

	internal OracleDataReader(NpgsqlDataReader reader)
	{
		for (int i = 0; i < reader.FieldCount; i++) columns[reader.GetName(i)] = i;
		while (reader.Read())
		{
			var row = new object[reader.FieldCount];
			reader.GetValues(row);
			rows.Add(row);
		}
	}

	public bool Read()
	{
		return ++current < rows.Count;
	}

	public object this[string column] {
		get { return rows[current][columns[column]]; }
	}

	public void Close() { }

	public void Dispose() { }
}
}
