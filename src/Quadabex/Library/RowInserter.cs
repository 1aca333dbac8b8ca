using System.Data;
using System.Data.Common;

namespace Quadabex.Library
{
    /// <summary>
    /// The BulkInsert of the helpers whose insert command comes from a command builder.
    /// </summary>
    internal static class RowInserter
    {
        /// <summary>
        /// Runs insertCommand once for every row of dt, each parameter taking its source column's
        /// value, in one transaction on the connection, which is closed again afterwards.
        /// </summary>
        internal static void InsertEveryRow(DbConnection connection, DbCommand insertCommand, DataTable dt)
        {
            connection.Open();
            try
            {
                using (var transaction = connection.BeginTransaction())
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
                connection.Close();
            }
        }
    }
}
