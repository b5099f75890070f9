// Stand-in for System.Data.OleDb (stubs/OleDb): only the members that this project calls, handing
// on to Npgsql. A stored procedure "[dbo].[Name]" is the PostgreSQL function dbo.Name, called with
// the input parameters in the order they were added; output parameters take the values of the
// row it returns, in their order.
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Npgsql;

namespace System.Data.OleDb
{
    /// <summary>
    /// Has only two of the library's OleDbType members, with the library's values; code that uses
    /// any other member will not compile against this stub.
    /// </summary>
    public enum OleDbType
    {
        Integer = 3,
        VarChar = 200
    }

    public sealed class OleDbConnection : IDisposable
    {
        internal readonly NpgsqlConnection Inner;

        public OleDbConnection(string connectionString)
        {
            Inner = new NpgsqlConnection(ToNpgsql(connectionString));
        }

        public ConnectionState State { get { return Inner.State; } }

        public void Open() { Inner.Open(); }

        public void Close() { Inner.Close(); }

        public void Dispose() { Inner.Dispose(); }

        public OleDbCommand CreateCommand() { return new OleDbCommand(this); }

        /// <summary>
        /// SQL Server's "Data Source=host,port;Initial Catalog;User ID;Password" becomes Npgsql's;
        /// the other keys (Provider, Network Library and so on) are left out.
        /// </summary>
        internal static string ToNpgsql(string oleDbConnectionString)
        {
            var source = new DbConnectionStringBuilder { ConnectionString = oleDbConnectionString };
            var target = new NpgsqlConnectionStringBuilder();
            object value;
            if (source.TryGetValue("Data Source", out value))
            {
                string[] hostPort = value.ToString().Split(',');
                target.Host = hostPort[0].Trim();
                if (hostPort.Length > 1)
                    target.Port = int.Parse(hostPort[1].Trim());
            }
            if (source.TryGetValue("Initial Catalog", out value))
                target.Database = value.ToString();
            if (source.TryGetValue("User ID", out value))
                target.Username = value.ToString();
            if (source.TryGetValue("Password", out value))
                target.Password = value.ToString();
            return target.ConnectionString;
        }
    }

    public sealed class OleDbParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
        public OleDbType? OleDbType { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }

    public sealed class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter this[string name]
        {
            // A name that is not in the collection makes First throw InvalidOperationException in
            // this stub, whereas the library's indexer throws IndexOutOfRangeException.
            get { return this.First(p => string.Equals(p.ParameterName, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public OleDbParameter AddWithValue(string name, object value)
        {
            var parameter = new OleDbParameter { ParameterName = name, Value = value };
            Add(parameter);
            return parameter;
        }

        public OleDbParameter Add(string name, OleDbType type)
        {
            var parameter = new OleDbParameter { ParameterName = name, OleDbType = type };
            Add(parameter);
            return parameter;
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        private readonly OleDbConnection _connection;

        internal OleDbCommand(OleDbConnection connection)
        {
            _connection = connection;
        }

        public CommandType CommandType { get; set; }
        public string CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public int ExecuteNonQuery()
        {
            var outputs = Parameters.Where(p => p.Direction != ParameterDirection.Input).ToList();
            using (NpgsqlCommand command = Build())
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                if (outputs.Count > 0 && reader.Read())
                {
                    for (int i = 0; i < outputs.Count && i < reader.FieldCount; i++)
                    {
                        object value = reader.GetValue(i);
                        outputs[i].Value = (value is DBNull || outputs[i].OleDbType != OleDb.OleDbType.Integer)
                            ? value
                            : Convert.ToInt32(value);
                    }
                }
                return reader.RecordsAffected;
            }
        }

        public DbDataReader ExecuteReader(CommandBehavior behavior)
        {
            using (NpgsqlCommand command = Build())
            {
                return command.ExecuteReader(behavior);
            }
        }

        /// <summary>
        /// Does nothing in this stub, whereas the library's OleDbCommand releases its resources
        /// here.
        /// </summary>
        public void Dispose() { }

        private NpgsqlCommand Build()
        {
            var command = new NpgsqlCommand { Connection = _connection.Inner };
            if (CommandType != CommandType.StoredProcedure)
            {
                command.CommandText = CommandText;
                return command;
            }
            var names = new List<string>();
            foreach (OleDbParameter parameter in Parameters.Where(p => p.Direction == ParameterDirection.Input))
            {
                string name = "p" + names.Count;
                names.Add("@" + name);
                command.Parameters.AddWithValue(name, ToNpgsqlValue(parameter.Value));
            }
            command.CommandText = string.Format("SELECT * FROM {0}({1})",
                CommandText.Replace("[", string.Empty).Replace("]", string.Empty), string.Join(", ", names));
            return command;
        }

        /// <summary>PostgreSQL has no unsigned types: uint goes as bigint.</summary>
        private static object ToNpgsqlValue(object value)
        {
            if (value is uint)
                return (long)(uint)value;
            return value ?? DBNull.Value;
        }
    }
}
