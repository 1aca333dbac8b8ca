using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using SQLite;

namespace Quadabex.Library
{
    /// <summary>
    /// Database access contract; SqliteConnection is what the SQLite-net repository uses for all
    /// its queries.
    /// </summary>
    public interface IDatabaseHelper
    {
        List<DataRow> RetrieveDataRowFromDB(string queryOrProc, CommandType cType = CommandType.Text, List<CmdParameter> parameters = null);

        int ExecuteNonQuery(string commandtext, CommandType cType = CommandType.Text,
            List<CmdParameter> parameters = null, bool throwOnException = true);

        /// <summary>
        /// The scalar result comes back as a string, whatever the column type.
        /// </summary>
        string ExecuteScalar(string queryOrProc, CommandType cType, List<CmdParameter> parameters = null);

        IEnumerable<string> RetrieveDataFromDataTable(DataTable dataTable, string columnName);

        bool CanConnect { get; }

        DataTable GetSchemaForTable(DbDataAdapter da);

        DataTable GetSchemaForTable(string tableName);

        /// <summary>
        /// Both flags default off; the repository's Table property passes true for both.
        /// </summary>
        DbDataAdapter GetDataAdapterForTable(string tableName, bool fillCommands = false,
            bool forBulkInsert = false);

        DataTable FillData(string commandtext);

        void BulkInsert(DataTable dt, string tableName);

        DbConnection Connection { get; }

        DbConnection PipeOpenConnection();

        SQLiteAsyncConnection SqliteConnection { get; }

        DatabaseHelper.DatabaseType DatabaseType { get; }

        void Dispose();
    }
}
