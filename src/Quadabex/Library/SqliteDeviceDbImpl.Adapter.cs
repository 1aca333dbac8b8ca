using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Quadabex.Library
{
    public partial class SqliteDeviceDbImpl
    {
        /// <summary>
        /// The WHERE clause is never true, so the adapter reads column metadata but no rows. The
        /// table name is placed into the SQL text as is.
        /// </summary>
        public DbDataAdapter GetDataAdapterForTable(string tableName, bool fillCommands = false, bool forBulkInsert = false)
        {
            var dataAdapter = new SqliteDataAdapter($"SELECT * from {tableName} where 1 == 2", _sqlConnection);

            if (fillCommands)
            {
                var commandBuilder = new SqliteCommandBuilder(dataAdapter);
                dataAdapter.SelectCommand.CommandTimeout = 0;
                dataAdapter.InsertCommand = commandBuilder.GetInsertCommand();
                dataAdapter.InsertCommand.CommandTimeout = 0;
                if (!forBulkInsert)
                {
                    dataAdapter.UpdateCommand = commandBuilder.GetUpdateCommand();
                    dataAdapter.DeleteCommand = commandBuilder.GetDeleteCommand();
                    dataAdapter.UpdateCommand.CommandTimeout = 0;
                    dataAdapter.DeleteCommand.CommandTimeout = 0;
                }
            }

            return dataAdapter;
        }

        /// <summary>
        /// Runs the insert command once for every row of dt, the values as parameters, in one
        /// transaction.
        /// </summary>
        public void BulkInsert(DataTable dt, string tableName)
        {
            RowInserter.InsertEveryRow(_sqlConnection, GetDataAdapterForTable(tableName, true, true).InsertCommand, dt);
        }
    }

    /// <summary>
    /// The data adapter that Microsoft.Data.Sqlite does not ship, over its SqliteCommand.
    /// </summary>
    public class SqliteDataAdapter : DbDataAdapter
    {
        public SqliteDataAdapter(string selectCommandText, SqliteConnection connection)
        {
            SelectCommand = new SqliteCommand(selectCommandText, connection);
        }
    }

    /// <summary>
    /// Builds the insert, update and delete commands of a SqliteDataAdapter from its select.
    /// Update and delete find the row by its key alone, because SqliteParameter ignores
    /// SourceVersion and would compare the other columns with their changed values.
    /// </summary>
    public class SqliteCommandBuilder : DbCommandBuilder
    {
        public SqliteCommandBuilder(SqliteDataAdapter dataAdapter)
        {
            ConflictOption = ConflictOption.OverwriteChanges;
            QuotePrefix = "[";
            QuoteSuffix = "]";
            DataAdapter = dataAdapter;
        }

        /// <summary>
        /// The base class sets Size 0, which SqliteParameter takes as a length that cuts text to
        /// nothing; the type and length are left to the value instead.
        /// </summary>
        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
        {
            parameter.ResetDbType();
            parameter.Size = -1;
        }

        protected override string GetParameterName(int parameterOrdinal) => "@p" + parameterOrdinal;

        protected override string GetParameterName(string parameterName) => "@" + parameterName;

        protected override string GetParameterPlaceholder(int parameterOrdinal) => GetParameterName(parameterOrdinal);

        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
        }
    }
}
