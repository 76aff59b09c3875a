// Stand-in for SQL Server's client (System.Data.SqlClient), over SQLite (Microsoft.Data.Sqlite), in process.
// It holds only the members that BraraNex calls. The connection string's Database value names the
// database file, Database + ".db"; Server and Integrated Security are not used. The SQL runs as it is written.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
        public SqlConnection(string connectionString)
            : base(new SqliteConnectionStringBuilder { DataSource = new DbConnectionStringBuilder { ConnectionString = connectionString }["Database"] + ".db" }.ToString())
        {
        }
    }

    public class SqlCommand : SqliteCommand
    {
        public SqlCommand(string commandText, SqlConnection connection)
            : base(commandText, connection)
        {
        }
    }

    public class SqlDataAdapter : IDisposable
    {
        private readonly SqlCommand command;

        public SqlDataAdapter(SqlCommand command)
        {
            this.command = command;
        }

        /// <summary>
        /// Unlike SqlDataAdapter.Fill, this never opens a closed connection itself.
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            int before = dataTable.Rows.Count;
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                dataTable.Load(reader);
            }
            return dataTable.Rows.Count - before;
        }

        public void Dispose()
        {
        }
    }
}
