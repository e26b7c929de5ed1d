using System;
using System.Data;
using System.Data.SqlServerCe;

namespace EvtMgrs
{
	/// <summary>
	/// The class caches rows in local memory using an instance of the DataTable class
	/// and inserts them into the database on demand
	/// </summary>
    internal class GraphicsCacheObject
    {
        DataTable dataTable;

        private readonly string selectCommand = String.Empty;
        /// <summary>
        /// Handled table in memory
        /// </summary>
        private readonly string tableName = String.Empty;

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tableName">Table name that will be handled</param>
        /// <param name="conn">Connection</param>
        public GraphicsCacheObject(string tableName, SqlCeConnection conn)
        {
            this.tableName = tableName;
            // Quoting lets table names with spaces or brackets be used in the query.
            selectCommand = @"SELECT * FROM " + QuoteIdentifier(tableName);

            try
            {
                SqlCeDataAdapter adapter = new SqlCeDataAdapter(selectCommand, conn);
                
                dataTable = new DataTable();
                // Only the schema is loaded, so the table starts empty but has the columns and
                // types needed for new rows.
                adapter.FillSchema(dataTable, SchemaType.Source);
                LANDETROLog.LogInfo("Created cache object for table {0}", this.tableName);
            }
            catch (Exception e)
            {
                // On failure dataTable may stay null, and every later call then does nothing,
                // returns null or returns false.
                LANDETROLog.LogError("ERROR: unexpected error initializing cache object for table {2} {0}, {1}", e.Message, e.InnerException != null ? e.InnerException.Message : String.Empty, tableName);
            }

        }

        #endregion

        #region Public methods

		/// <summary>
		/// Adds row to the internal memory table, which will be saved to database using SaveData method
		/// </summary>
		/// <param name="row">Row that will be saved</param>
        public void AddRowToTable(DataRow row)
        {
            try
            {
                lock (this)
                {
                    if (dataTable != null)
                    {
                        // The row must come from CreateNewRow on the current table; a row made for
                        // a table replaced by SaveData is rejected and only logged.
                        dataTable.Rows.Add(row);
                    }
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error adding row to table {2} {0}, {1}", e.Message, e.InnerException != null ? e.InnerException.Message : String.Empty, tableName);
            }
        }

        /// <summary>
		/// Create new row
		/// </summary>
		/// <returns>New row</returns>
        public DataRow CreateNewRow()
        {
            try
            {
                lock (this)
                {
                    if (dataTable != null)
                    {
                        DataRow newRow = dataTable.NewRow();
                        return newRow;
                    }
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("ERROR: unexpected error creating row from table {2} {0}, {1}", e.Message, e.InnerException != null ? e.InnerException.Message : String.Empty, tableName);
            }
            return null;
        }


        /// <summary>
        /// Saves nonempty table to database
        /// </summary>
        /// <param name="conn">Connection</param>
        /// <param name="tx">Transaction</param>
		/// <returns>True if success</returns>
        public bool SaveData( SqlCeConnection conn, SqlCeTransaction tx )
        {
            if(conn == null)
            {
                return false;
            }

            try
            {
                lock (this)
                {
                    if (dataTable == null)
                    {
                        LANDETROLog.LogError("SaveData - null table.");
                        return false;
                    }

                    if (dataTable.Rows.Count > 0)
                    {
                        SqlCeDataAdapter adapter = new SqlCeDataAdapter(selectCommand, conn);

                        SqlCeCommandBuilder cb = new SqlCeCommandBuilder(adapter);
                        // The insert command joins the caller's transaction, so a rollback of tx
                        // discards the inserted rows.
                        adapter.InsertCommand = cb.GetInsertCommand();
                        adapter.InsertCommand.Transaction = tx;
                        // Rows stay added until the whole table is saved, so a retry after a
                        // failed row and a rollback of tx inserts them all again.
                        adapter.AcceptChangesDuringUpdate = false;

                        // execute the insert
                        adapter.Update(dataTable);

                        // re-create the cache object to clear out the data
                        dataTable = new DataTable();
                        adapter.FillSchema(dataTable, SchemaType.Source);
                    }
                    // An empty table counts as success without touching the database.
                    return true;
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("Error saving data for table {0}, exception - Type: {1}, Message: {2}, Inner exception {3}", tableName, e.GetType(), e.Message, e.InnerException != null ? e.InnerException.Message : String.Empty);
            }
            return false;
            
        }

        /// <summary>
        /// Gets command for inserting rows
        /// </summary>
        /// <param name="conn">Connection</param>
        /// <param name="tx">Transaction</param>
        /// <returns>Created command</returns>
        public SqlCeCommand GetInsertCommand(SqlCeConnection conn, SqlCeTransaction tx)
        {
            // Returns an empty command when there are no rows and null when the table could not be
            // set up.
            SqlCeCommand command = new SqlCeCommand();

            lock (this)
            {
                if (dataTable == null)
                {
                    LANDETROLog.LogInfo("SaveData - null table.");
                    return null;
                }

                if (dataTable.Rows.Count > 0)
                {
                    LANDETROLog.LogInfo("cacheObject - SaveData - this.dataTable.Rows.Count > 0");
                    SqlCeDataAdapter adapter = new SqlCeDataAdapter(selectCommand, conn);

                    SqlCeCommandBuilder builder = new SqlCeCommandBuilder(adapter);
                    adapter.InsertCommand = builder.GetInsertCommand();
                    adapter.InsertCommand.Transaction = tx;

                    command = adapter.InsertCommand;
                }
            }
            return command;
        }

        #endregion

        /// <summary>
        /// Quotes a table name for use in a SQL statement
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            // A closing bracket is doubled inside the brackets; a null name becomes "[]".
            return "[" + (name ?? String.Empty).Replace("]", "]]") + "]";
        }

    }
}
