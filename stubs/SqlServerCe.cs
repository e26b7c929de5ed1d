// Stand-in for SQL Server Compact (System.Data.SqlServerCe, Windows only): thin wrappers that
// hand the work to Mono.Data.Sqlite's connection, transaction, command, adapter and builder.
using System.Data;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection
    {
        internal readonly SqliteConnection Connection;

        public SqlCeConnection(string connectionString) { Connection = new SqliteConnection(connectionString); }

        public ConnectionState State { get { return Connection.State; } }

        public void Open() { Connection.Open(); }
    }

    public class SqlCeTransaction
    {
        internal SqliteTransaction Transaction;
    }

    public class SqlCeCommand
    {
        internal readonly SqliteCommand Command;

        public SqlCeCommand() : this(new SqliteCommand()) { }

        internal SqlCeCommand(SqliteCommand command) { Command = command; }

        public SqlCeTransaction Transaction
        {
            // Set-only in this stub, unlike SqlServerCe, whose Transaction can also be read.
            set { Command.Transaction = value == null ? null : value.Transaction; }
        }
    }

    public class SqlCeDataAdapter
    {
        internal readonly SqliteDataAdapter Adapter;

        public SqlCeDataAdapter(string selectCommand, SqlCeConnection connection) { Adapter = new SqliteDataAdapter(selectCommand, connection.Connection); }

        public SqlCeCommand InsertCommand
        {
            // Each read gives a new wrapper, unlike SqlServerCe, which returns the command last
            // set.
            get { return new SqlCeCommand(Adapter.InsertCommand); }
            set { Adapter.InsertCommand = value.Command; }
        }

        public bool AcceptChangesDuringUpdate { set { Adapter.AcceptChangesDuringUpdate = value; } }

        public DataTable FillSchema(DataTable table, SchemaType type) { return Adapter.FillSchema(table, type); }

        public int Update(DataTable table) { return Adapter.Update(table); }
    }

    public class SqlCeCommandBuilder
    {
        private readonly SqliteCommandBuilder builder;

        public SqlCeCommandBuilder(SqlCeDataAdapter adapter) { builder = new SqliteCommandBuilder(adapter.Adapter); }

        public SqlCeCommand GetInsertCommand() { return new SqlCeCommand(builder.GetInsertCommand()); }
    }
}
