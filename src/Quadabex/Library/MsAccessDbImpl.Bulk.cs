using System;
using System.Data;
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
            RowInserter.InsertEveryRow(_msaccessConnection, GetDataAdapterForTable(tableName, true, true).InsertCommand, dt);
        }
    }
}
