using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using SQLite;

namespace Quadabex.Library
{
    /// <summary>
    /// Database access contract; SqliteConnection is what the SQLite-net repository uses for all
    /// its queries.
    /// Each call opens and closes the shared connection itself, so callers should not open
    /// Connection beforehand.
    /// </summary>
    public interface IDatabaseHelper : IDisposable
    {
        /// <summary>
        /// Checking with Database is possible
        /// (Whether Connection is established or not)
        /// </summary>
        bool CanConnect { get; }

        /// <summary>
        /// Returns Connection established with DB 
        /// (based on type of DB , DBHelperfactory calls specific overloaded DBhelper class)        
        /// </summary>
        DbConnection Connection { get; }

        /// <summary>
        /// Creates new connection with DB.
        /// </summary>
        DbConnection PipeOpenConnection();

        /// <summary>
        /// Defines database type
        /// </summary>
        DatabaseHelper.DatabaseType DatabaseType { get; }

        /// <summary>
        /// Async SQLite-net connection; only SQLite kinds are expected to supply it.
        /// </summary>
        SQLiteAsyncConnection SqliteConnection { get; }


        /// <summary>
        /// Executes ExecuteNonQuery
        /// </summary>
        int ExecuteNonQuery(string commandtext, CommandType cType = CommandType.Text, List<CmdParameter> parameters = null, bool throwOnException = true);


        /// <summary>
        /// Executes ExecuteScalar
        /// The scalar result comes back as a string, whatever the column type.
        /// </summary>
        string ExecuteScalar(string queryOrProc, CommandType cType, List<CmdParameter> parameters = null);

        /// <summary>
        /// For Reader execution I went with only dt as for retrieving data 
        /// from DB there won't be any output parameter & would like to fill 
        /// object based on records extracted , I didn't want to go with dynamic object if not required.
        /// </summary>
        DataTable FillData(string commandtext);

        /// <summary>
        /// To extract data from the DB to table.
        /// Both flags default off; the repository's Table property passes true for both.
        /// </summary>
        DbDataAdapter GetDataAdapterForTable(string tableName, bool fillCommands = false,
            bool forBulkInsert = false);


        /// <summary>
        /// Fills only the schema (columns, keys) of the adapter's select, with no rows.
        /// </summary>
        DataTable GetSchemaForTable(DbDataAdapter da);

        DataTable GetSchemaForTable(string tableName);

        /// <summary>
        /// Gets all data in a Column Name    
        /// </summary>
        IEnumerable<string> RetrieveDataFromDataTable(DataTable dataTable, string columnName);

        /// <summary>
        /// Retrieve DataRow from database
        /// </summary>     
        List<DataRow> RetrieveDataRowFromDB(string queryOrProc, CommandType cType = CommandType.Text, List<CmdParameter> parameters = null);

        /// <summary>
        /// Inserts every row of dt into tableName.
        /// </summary>
        void BulkInsert(DataTable dt, string tableName);
    }
}
