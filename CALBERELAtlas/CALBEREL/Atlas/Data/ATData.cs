/*
 * Holds the server's database registry and its table creation. The host registers each connection
 * string under an id with ATDataServices.SetConnectionString. Later code looks the entry up with
 * GetDBConnection and reads SqlConnection to get an opened connection. ATMSSQLDataServices turns
 * column, constraint and index descriptions into CREATE TABLE and CREATE INDEX statements, run on
 * a connection the caller supplies. ATServerInfo and ATGeneralSettingsManager are process-wide
 * settings objects that keep their defaults until the host sets them.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;

namespace CALBEREL.Atlas.Data
{
    /// <summary>A configured database: opens connections on its connection string.</summary>
    public class ATDataConnection
    {
        public ATDataConnection(string a_id, string a_connectionString)
        {
            Id = a_id;
            ConnectionString = a_connectionString;
        }

        public string Id { get; }
        public string ConnectionString { get; }

        /// <summary>A new, opened connection; the caller disposes it.</summary>
        public SqlConnection SqlConnection
        {
            get
            {
                // Every read of this property opens a new connection, so read it once per unit of
                // work and dispose the result; an exception from Open reaches the caller.
                var connection = new SqlConnection(ConnectionString);
                connection.Open();
                return connection;
            }
        }

        /// <summary>Marks a span of data access (for the server's statistics); dispose it at the end.</summary>
        public IDisposable StartDataAccess(bool a_write) => new DataAccess();

        private sealed class DataAccess : IDisposable
        {
            public void Dispose() { }
        }
    }

    public class ATServerInfo
    {
        public string ServerInternalLanguage { get; set; } = "en";
    }

    /// <summary>The server's databases by id ("Main", ...), set by the host.</summary>
    public static class ATDataServices
    {
        /// <summary>
        /// Ids compare case-insensitively, so "main" and "Main" name the same entry. The concurrent
        /// dictionary lets the host set entries while other threads look them up.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ATDataConnection> s_connections =
            new ConcurrentDictionary<string, ATDataConnection>(StringComparer.OrdinalIgnoreCase);

        public static ATServerInfo ServerInfo { get; set; } = new ATServerInfo();

        public static void SetConnectionString(string a_id, string a_connectionString)
        {
            // Setting an id again replaces its ATDataConnection; callers that already hold the old
            // object keep its connection string.
            s_connections[a_id] = new ATDataConnection(a_id, a_connectionString);
        }

        public static ATDataConnection GetDBConnection(string a_id)
        {
            if (s_connections.TryGetValue(a_id, out ATDataConnection connection)) { return connection; }
            // An unregistered id throws instead of returning null, so callers need no null check.
            throw new InvalidOperationException("No database configured for '" + a_id + "'");
        }

        public static ATServerInfo GetServerInfo(int a_serverId) => ServerInfo;
    }

    /// <summary>The server's general settings.</summary>
    public class ATGeneralSettingsManager
    {
        /// <summary>
        /// Created once at type initialization, so every reader sees the same object and the same
        /// settings.
        /// </summary>
        public static ATGeneralSettingsManager Instance { get; } = new ATGeneralSettingsManager();

        public string XmppDomain { get; set; } = string.Empty;
        public bool IsFederationActivated { get; set; }
    }

    [Serializable]
    public class ATDataTableCreationException : Exception
    {
        public ATDataTableCreationException(string a_tableName, Exception a_inner)
            : base("Table '" + a_tableName + "' could not be created", a_inner) { }
    }
}

namespace CALBEREL.Atlas.Data.MSSQL
{
    using System.Linq;
    using System.Text;

    public class ATMSSQLColumnInfo
    {
        public ATMSSQLColumnInfo(string a_name, string a_type)
        {
            m_name = a_name;
            m_type = a_type;
        }

        public string m_name;
        public string m_type;
    }

    /// <summary>A table constraint, written as given after "CONSTRAINT name".</summary>
    public class ATMSSQLConstraintInfo
    {
        public ATMSSQLConstraintInfo(string a_name, string a_definition)
        {
            Name = a_name;
            Definition = a_definition;
        }

        public string Name { get; }
        public string Definition { get; }
    }

    public class ATMSSQLIndexInfo
    {
        public ATMSSQLIndexInfo(string a_name, bool a_unique, params string[] a_columns)
        {
            Name = a_name;
            Unique = a_unique;
            Columns = a_columns;
        }

        public string Name { get; }
        public bool Unique { get; }
        public string[] Columns { get; }
    }

    public static class ATMSSQLDataServices
    {
        /// <summary>Creates a table with its columns, constraints and indexes.</summary>
        public static void CreateDatabaseTable(SqlConnection a_connection, string a_tableName, ATMSSQLColumnInfo[] a_columns,
            ATMSSQLConstraintInfo[] a_constraints, ATMSSQLIndexInfo[] a_indexes)
        {
            // Example: table T with columns (Id, "int") and (Name, "nvarchar(10)") and no
            // constraints gives CREATE TABLE [T] ([Id] int, [Name] nvarchar(10)). Names are
            // bracket-quoted, but column types and constraint definitions go in exactly as
            // written.
            var sql = new StringBuilder("CREATE TABLE " + Quote(a_tableName) + " (");
            sql.Append(string.Join(", ", a_columns.Select(c => Quote(c.m_name) + " " + c.m_type)));
            // A null constraint array is treated as empty, and so is a null index array below.
            foreach (ATMSSQLConstraintInfo constraint in a_constraints ?? new ATMSSQLConstraintInfo[0])
            {
                sql.Append(", CONSTRAINT " + Quote(constraint.Name) + " " + constraint.Definition);
            }
            sql.Append(")");
            Execute(a_connection, sql.ToString());
            // Each index is its own statement, run after the table exists; if one fails, the table
            // and any earlier indexes remain.
            foreach (ATMSSQLIndexInfo index in a_indexes ?? new ATMSSQLIndexInfo[0])
            {
                Execute(a_connection, "CREATE " + (index.Unique ? "UNIQUE " : string.Empty) + "INDEX " + Quote(index.Name) + " ON " +
                    Quote(a_tableName) + " (" + string.Join(", ", index.Columns.Select(Quote)) + ")");
            }
        }

        /// <summary>
        /// A closing bracket inside the name is doubled so it stays part of the identifier: a]b
        /// becomes [a]]b].
        /// </summary>
        private static string Quote(string a_name) => "[" + a_name.Replace("]", "]]") + "]";

        private static void Execute(SqlConnection a_connection, string a_sql)
        {
            using (var command = new SqlCommand(a_sql, a_connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
