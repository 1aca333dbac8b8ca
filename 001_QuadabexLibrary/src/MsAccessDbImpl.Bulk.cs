using System;
using System.Data;
using System.Data.Common;
using SQLite;

namespace Quadabex.Library
{
    public partial class MsAccessDbImpl
    {
        /// <summary>
        /// The SQLite-net connection exists only for the file database; this implementation throws
        /// when it is read.
        /// </summary>
        public SQLiteAsyncConnection SqliteConnection => throw new NotSupportedException();

        /// <summary>
        /// Runs the insert command of GetDataAdapterForTable once for every row of dt, in one
        /// transaction.
        /// </summary>
        public void BulkInsert(DataTable dt, string tableName)
        {
            DbCommand insertCommand = GetDataAdapterForTable(tableName, true, true).InsertCommand;
            _msaccessConnection.Open();
            try
            {
                using (var transaction = _msaccessConnection.BeginTransaction())
                {
                    insertCommand.Transaction = transaction;
                    foreach (DataRow row in dt.Rows)
                    {
                        foreach (DbParameter parameter in insertCommand.Parameters) parameter.Value = row[parameter.SourceColumn];
                        insertCommand.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
            finally
            {
                _msaccessConnection.Close();
            }
        }
    }
}
