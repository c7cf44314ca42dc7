// Stand-in for the System.Data.SqlClient namespace, built on Npgsql: SQL Server cannot run on
// these machines, so the MYCS database is PostgreSQL (src/Database/MYCS.sql). Only the members
// TelviNix calls are here. The given T-SQL passes through unchanged except for the few T-SQL forms
// the code uses, which are rewritten for PostgreSQL; stored procedures are PostgreSQL functions of
// the same name. SQL Server's bit is smallint there: bool parameters go as 0/1 and smallint
// columns read back as bool.
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace System.Data.SqlClient
{
    public class SqlException : Exception
    {
        internal SqlException(Exception inner) : base(inner.Message, inner)
        {
        }

        internal static T Wrap<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (NpgsqlException e)
            {
                throw new SqlException(e);
            }
        }
    }

    public class SqlConnection : IDisposable
    {
        static SqlConnection()
        {
            // DateTime stays timestamp without time zone, as SQL Server's datetime.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        internal NpgsqlConnection Npgsql { get; private set; }
        private string _connectionString;

        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString
        {
            get => _connectionString;
            set
            {
                _connectionString = value;
                Npgsql = new NpgsqlConnection(Translate(value));
            }
        }

        public ConnectionState State => Npgsql?.State ?? ConnectionState.Closed;

        public void Open() => SqlException.Wrap(() => { Npgsql.Open(); return 0; });

        public void Close() => Npgsql?.Close();

        public void Dispose() => Npgsql?.Dispose();

        /// <summary>
        /// Data Source is the host and Initial Catalog the database. Integrated Security means the
        /// operating-system user: on this machine, peer authentication through the local socket
        /// (unless PGUSER is set, when Npgsql takes PGUSER/PGPASSWORD over TCP).
        /// </summary>
        internal static string Translate(string sqlServer)
        {
            var given = new DbConnectionStringBuilder { ConnectionString = sqlServer };
            var pg = new NpgsqlConnectionStringBuilder();
            string host = given.TryGetValue("Data Source", out object ds) ? (string)ds : "localhost";
            if (given.TryGetValue("Initial Catalog", out object db))
            {
                pg.Database = (string)db;
            }
            bool integrated = given.TryGetValue("Integrated Security", out object integ) && string.Equals((string)integ, "True", StringComparison.OrdinalIgnoreCase);
            string socketDir = Environment.GetEnvironmentVariable("PGHOST") ?? "/var/run/postgresql";
            if (integrated && Environment.GetEnvironmentVariable("PGUSER") == null && host is "localhost" or "." or "(local)" && Directory.Exists(socketDir))
            {
                pg.Host = socketDir;
                pg.Username = Environment.UserName;
            }
            else
            {
                pg.Host = host;
            }
            if (given.TryGetValue("Connect Timeout", out object timeout))
            {
                pg.Timeout = int.Parse((string)timeout);
            }
            if (given.TryGetValue("Max Pool Size", out object pool))
            {
                pg.MaxPoolSize = int.Parse((string)pool);
            }
            return pg.ConnectionString;
        }
    }

    public class SqlParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
        internal SqlDbType? DbType { get; }

        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public SqlParameter(string parameterName, SqlDbType dbType, int size)
        {
            ParameterName = parameterName;
            DbType = dbType;
        }

        internal NpgsqlParameter ToNpgsql()
        {
            object value = Value switch
            {
                null => DBNull.Value,
                bool b => (short)(b ? 1 : 0),
                _ => Value
            };
            var p = new NpgsqlParameter(ParameterName.TrimStart('@'), value);
            if (DbType == SqlDbType.NVarChar)
            {
                p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Text;
            }
            else if (DbType == SqlDbType.Int)
            {
                p.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Integer;
            }
            return p;
        }
    }

    public class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        private readonly List<SqlParameter> _items = new List<SqlParameter>();

        public SqlParameter Add(SqlParameter parameter)
        {
            _items.Add(parameter);
            return parameter;
        }

        public SqlParameter AddWithValue(string parameterName, object value) => Add(new SqlParameter(parameterName, value));

        public void AddRange(SqlParameter[] parameters) => _items.AddRange(parameters);

        public IEnumerator<SqlParameter> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SqlCommand : IDisposable
    {
        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public UpdateRowSource UpdatedRowSource { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlCommand()
        {
        }

        public SqlCommand(string commandText, SqlConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public SqlDataReader ExecuteReader() => SqlException.Wrap(() => new SqlDataReader(Build().ExecuteReader()));

        public object ExecuteScalar() => SqlDataReader.FromBit(SqlException.Wrap(() => Build().ExecuteScalar()));

        /// <summary>
        /// A procedure's functions return the number of rows they changed, which is what SQL
        /// Server reports for a procedure.
        /// </summary>
        public int ExecuteNonQuery()
        {
            if (CommandType == CommandType.StoredProcedure)
            {
                return ExecuteScalar() is int rows ? rows : -1;
            }
            return SqlException.Wrap(() => Build().ExecuteNonQuery());
        }

        public void Dispose()
        {
        }

        private NpgsqlCommand Build()
        {
            var cmd = new NpgsqlCommand(Rewrite(), Connection.Npgsql);
            foreach (SqlParameter p in Parameters)
            {
                cmd.Parameters.Add(p.ToNpgsql());
            }
            return cmd;
        }

        private string Rewrite()
        {
            if (CommandType == CommandType.StoredProcedure)
            {
                var args = Parameters.Select(p => p.ParameterName.TrimStart('@') + " => " + p.ParameterName);
                return "SELECT * FROM " + CommandText.Trim('[', ']') + "(" + string.Join(", ", args) + ")";
            }
            return TranslateSql(CommandText);
        }

        internal static string TranslateSql(string sql)
        {
            Match exec = Regex.Match(sql, @"^\s*exec\s+(\w+)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (exec.Success)
            {
                return "SELECT * FROM " + exec.Groups[1].Value + "(" + exec.Groups[2].Value.Trim() + ")";
            }
            sql = sql.Replace("[MYCS].[dbo].", "");
            sql = Regex.Replace(sql, @"\[(\w+)\]", "$1");
            sql = Regex.Replace(sql, @"OUTPUT\s+inserted\.(\w+)\s+(VALUES\s*\(.*\))", "$2 RETURNING $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"TOP\s+(\d+)\s+WITH\s+TIES\s+(.*?ORDER\s+BY\s+[\w.]+(\s+(ASC|DESC))?)", "$2 FETCH FIRST $1 ROWS WITH TIES", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return Regex.Replace(sql, @"COUNT\(\*\)", "CAST(COUNT(*) AS int)", RegexOptions.IgnoreCase);
        }
    }

    public class SqlDataReader : IDisposable
    {
        private readonly NpgsqlDataReader _reader;

        internal SqlDataReader(NpgsqlDataReader reader)
        {
            _reader = reader;
        }

        public bool HasRows => _reader.HasRows;

        public bool Read() => SqlException.Wrap(() => _reader.Read());

        public object this[string name] => GetValue(_reader.GetOrdinal(name));

        public object this[int ordinal] => GetValue(ordinal);

        public object GetValue(int ordinal) => FromBit(_reader.GetValue(ordinal));

        internal static object FromBit(object value) => value is short bit ? bit != 0 : value;

        public bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);

        public int GetInt32(int ordinal) => _reader.GetInt32(ordinal);

        public string GetString(int ordinal) => _reader.GetString(ordinal);

        public void Close() => _reader.Close();

        public void Dispose() => _reader.Dispose();
    }
}
