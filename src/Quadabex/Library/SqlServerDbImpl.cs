/*
 * Serves the shared data-access interface over a SQL Server connection string, holding one
 * SqlConnection that the constructor test-opens. Each method that runs a command opens that
 * connection, uses it and closes it again. Parameters are converted by AddParametersToCommand for
 * text and stored procedure commands, and UpdateCommandToParameters runs after stored procedures.
 * ExecuteScalar falls back to reading the first column through a reader when the scalar call
 * fails. BulkInsert streams a DataTable with SqlBulkCopy and empties it on success.
 */
using Dapper;
using Quadabex.Library.Extended;
using Quadabex.Library.Extended.Helpers;
using static Quadabex.Library.PjUtility.Runtime;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace Quadabex.Library
{
    /// <summary>
    /// Implements the shared data-access interface over a SQL Server connection string. Parameters
    /// are passed for stored procedures and text commands; a stored procedure's output values are
    /// copied back to the caller's list.
    /// </summary>
    public class SqlServerDbImpl : IDatabaseHelper, IDisposable
    {
        /// <summary>
        /// The connection every command method opens and closes; PipeOpenConnection makes separate
        /// ones instead.
        /// </summary>
        private SqlConnection _sqlConnection = null;
        private string _connectionString = string.Empty;

        public SqlServerDbImpl(string connectionString)
        {
            _connectionString = connectionString;
            CreateConnection(connectionString);
        }

        public DbConnection PipeOpenConnection()
        {
            // Returns a new, unopened connection that the caller owns, separate from the shared
            // one.
            return new SqlConnection(_connectionString);
        }

        private void CreateConnection(string connectionString)
        {
            SqlConnection sqlConnection = new SqlConnection(connectionString);

            // Opening once makes a wrong connection string or an unreachable server fail in the
            // constructor rather than at the first query.
            sqlConnection.Open();
            sqlConnection.Close();

            _sqlConnection = sqlConnection;
        }

        /// <summary>
        /// Logs and returns false on any failure, including when the connection is already open.
        /// </summary>
        public bool CanConnect
        {
            get
            {
                try
                {
                    _sqlConnection.Open();
                    _sqlConnection.Close();
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Log(e.ToString());
                    return false;
                }
            }
        }

        public DbConnection Connection => _sqlConnection;

        public DatabaseHelper.DatabaseType DatabaseType => DatabaseHelper.DatabaseType.SqlServer;

        /// <summary>
        /// Only the SQLite implementation supplies this connection; reading it here always throws.
        /// </summary>
        public SQLite.SQLiteAsyncConnection SqliteConnection => throw new NotSupportedException();

        public int ExecuteNonQuery(string commandtext, CommandType cType = CommandType.Text, List<CmdParameter> parameters = null, bool throwOnException = true)
        {
            int iResult = -1;

            try
            {
                // A CommandTimeout of 0 lets the command run with no time limit.
                SqlCommand cmd = new SqlCommand(commandtext, _sqlConnection) { CommandTimeout = 0 };

                // No parameters are bound for TableDirect. The other two paths bind them and throw
                // before Open if a parameter lacks a name or type.
                switch (cType)
                {
                    case CommandType.StoredProcedure:
                        cmd.CommandType = CommandType.StoredProcedure;
                        AddParametersToCommand(cmd, parameters);
                        break;

                    case CommandType.TableDirect:
                        cmd.CommandType = CommandType.TableDirect;
                        break;

                    default:
                        cmd.CommandType = CommandType.Text;
                        AddParametersToCommand(cmd, parameters);
                        break;
                }

                _sqlConnection.Open();
                iResult = cmd.ExecuteNonQuery();
                _sqlConnection.Close();

                // Output values are read after ExecuteNonQuery has completed; they remain on the
                // command's parameters after the connection is closed.
                if (cType == CommandType.StoredProcedure) UpdateCommandToParameters(cmd, parameters);
            }
            catch (Exception e)
            {
                PjUtility.Log(e.ToString());

                // With throwOnException false, the error is only logged and -1 is returned.
                if (throwOnException) throw;
            }
            finally
            {
                if (_sqlConnection.State != ConnectionState.Closed) _sqlConnection.Close();
            }
            return iResult;
        }

        public string ExecuteScalar(string queryOrProc, CommandType cType, List<CmdParameter> parameters = null)
        {
            try
            {
                SqlCommand cmd = new SqlCommand(queryOrProc, _sqlConnection) { CommandTimeout = 0 };

                switch (cType)
                {
                    case CommandType.StoredProcedure:
                        cmd.CommandType = CommandType.StoredProcedure;
                        AddParametersToCommand(cmd, parameters);
                        break;

                    case CommandType.TableDirect:
                        cmd.CommandType = CommandType.TableDirect;
                        break;

                    default:
                        cmd.CommandType = CommandType.Text;
                        AddParametersToCommand(cmd, parameters);
                        break;
                }

                _sqlConnection.Open();
                string whatToReturn = string.Empty;
                // A fallback that reads column 0 of the first row through a reader. It is used
                // when ExecuteScalar throws, and leaves the result empty when there are no rows.
                // The reader is closed when it returns, so output parameters can be read after it.
                Action readFirstColumn = () =>
                {
                    using SqlDataReader sqlResultReader = cmd.ExecuteReader();
                    if (sqlResultReader.HasRows)
                    {
                        while (sqlResultReader.Read())
                        {
                            // GetString throws when column 0 is not a string or is NULL, which
                            // reaches the outer catch and becomes the generic error.
                            whatToReturn = sqlResultReader.GetString(0);
                            PjUtility.Log(whatToReturn);
                            return;
                        }
                    }
                    return;
                };
                try
                {
                    // A null result, no rows, gives an empty string. A procedure whose ExecuteScalar
                    // throws runs again in the reader fallback, so side effects before the error
                    // happen twice.
                    whatToReturn = cmd.ExecuteScalar()?.ToString() ?? string.Empty;
                }
                catch (Exception e)
                {
                    PjUtility.Log("Failed to fetch from scalar object due to [" + e.Message + "]");
                    readFirstColumn();
                }

                // Runs after either path, so output values are copied whether ExecuteScalar or the
                // fallback produced the result.
                if (cType == CommandType.StoredProcedure) UpdateCommandToParameters(cmd, parameters);

                return whatToReturn;
            }
            catch (Exception e)
            {
                PjUtility.Log(e.ToString());
                // Every failure, including a bad query, becomes this message; the original
                // exception is not attached and is only logged.
                throw new Exception("Not able to connect to DB");
            }
            finally
            {
                if (_sqlConnection.State != ConnectionState.Closed) _sqlConnection.Close();
            }
        }

        public IEnumerable<string> RetrieveDataFromDataTable(DataTable dataTable, string columnName)
        {
            foreach (DataRow dr in dataTable.Rows)
            {
                yield return dr[columnName].ToString();
            }
        }

        public List<DataRow> RetrieveDataRowFromDB(string queryOrProc, CommandType cType = CommandType.Text, List<CmdParameter> parameters = null)
        {
            List<DataRow> rows = new List<DataRow>();

            try
            {
                SqlCommand cmd = new SqlCommand()
                {
                    Connection = _sqlConnection,
                    CommandText = queryOrProc
                };

                switch (cType)
                {
                    case CommandType.StoredProcedure:
                        cmd.CommandType = CommandType.StoredProcedure;
                        AddParametersToCommand(cmd, parameters);
                        break;

                    case CommandType.TableDirect:
                        cmd.CommandType = CommandType.TableDirect;
                        break;

                    default:
                        cmd.CommandType = CommandType.Text;
                        AddParametersToCommand(cmd, parameters);
                        break;
                }

                _sqlConnection.Open();
                // Load fills the table from the reader. The rows keep their own values, so the
                // list stays usable after the connection closes.
                SqlDataReader sqlResult = cmd.ExecuteReader();

                DataTable table = new DataTable();
                table.Load(sqlResult);

                foreach (DataRow row in table.Rows)
                {
                    rows.Add(row);
                }

                // Output values are copied only after all rows have been loaded.
                if (cType == CommandType.StoredProcedure) UpdateCommandToParameters(cmd, parameters);
            }
            catch (Exception e)
            {
                PjUtility.Log(e.ToString());
                throw;
            }
            finally
            {
                if (_sqlConnection.State != ConnectionState.Closed) _sqlConnection.Close();
            }
            return rows;
        }

        public void Dispose()
        {
            // Only an open connection is closed and set to null; a closed one stays referenced.
            if (_sqlConnection != null && _sqlConnection.State != ConnectionState.Closed)
            {
                _sqlConnection.Close();
                _sqlConnection = null;
            }
        }

        public DataTable GetSchemaForTable(DbDataAdapter da)
        {
            DataTable dt = new DataTable();

            _sqlConnection.Open();
            try
            {
                // The finally closes the connection even when FillSchema throws.
                da.FillSchema(dt, SchemaType.Source);
            }
            finally
            {
                _sqlConnection.Close();
            }

            return dt;
        }

        public DataTable GetSchemaForTable(string tableName)
        {
            return GetSchemaForTable(GetDataAdapterForTable(tableName));
        }

        public DbDataAdapter GetDataAdapterForTable(string tableName, bool fillCommands = false, bool forBulkInsert = false)
        {
            // FillSchema with SchemaType.Source only asks the server for column and key
            // information, so the unfiltered select reads no rows there.
            SqlDataAdapter da = new SqlDataAdapter($"SELECT * from {tableName}", _sqlConnection);

            if (fillCommands)
            {
                // The builder derives insert from the select and the table's key, and also update
                // and delete unless forBulkInsert is set. Update and delete need a primary key or
                // unique column.
                SqlCommandBuilder builder = new SqlCommandBuilder(da);
                da.SelectCommand.CommandTimeout = 0;
                da.InsertCommand = builder.GetInsertCommand();
                da.InsertCommand.CommandTimeout = 0;
                if (!forBulkInsert)
                {
                    da.UpdateCommand = builder.GetUpdateCommand();
                    da.DeleteCommand = builder.GetDeleteCommand();
                    da.UpdateCommand.CommandTimeout = 0;
                    da.DeleteCommand.CommandTimeout = 0;
                }
            }

            return da;
        }

        public DataTable FillData(string commandtext)
        {
            DataTable dtResult = new DataTable();
            try
            {
                SqlCommand cmd = new SqlCommand(commandtext, _sqlConnection)
                {
                    CommandTimeout = 0
                };

                SqlDataAdapter da = new SqlDataAdapter(cmd);

                _sqlConnection.Open();

                da.Fill(dtResult);

                _sqlConnection.Close();
            }
            catch (Exception sqlEx)
            {
                // Rewraps the error with the same message and the original as the inner exception.
                throw new Exception(sqlEx.Message, sqlEx);
            }
            finally
            {
                if (_sqlConnection.State != ConnectionState.Closed) _sqlConnection.Close();
            }
            return dtResult;
        }

        /// <summary>
        /// TableLock takes a bulk update lock for the copy, and UseInternalTransaction runs each
        /// batch in its own transaction. With the default batch size the whole table is one batch,
        /// so a failure rolls back all of its rows.
        /// </summary>
        public void BulkInsert(DataTable dt, string tableName)
        {
            using SqlBulkCopy bulkCopy = new SqlBulkCopy(_sqlConnection,
                SqlBulkCopyOptions.TableLock | SqlBulkCopyOptions.UseInternalTransaction,
                null);

            bulkCopy.DestinationTableName = tableName;

            // The connection is opened here because SqlBulkCopy does not open one that is passed
            // in. If WriteToServer throws, the connection is closed again and the rows are not
            // cleared.
            _sqlConnection.Open();
            try
            {
                bulkCopy.WriteToServer(dt);
            }
            finally
            {
                _sqlConnection.Close();
            }

            // The caller's table is emptied only after a successful copy.
            dt.Rows.Clear();
        }

        /// <summary>
        /// Validates each parameter just before adding it, so a missing name or type throws partway
        /// through and leaves the earlier parameters on the command. A null list adds nothing.
        /// </summary>
        private void AddParametersToCommand(SqlCommand cmd, List<CmdParameter> parameters)
        {
            if (parameters == null)
            {
                return;
            }

            foreach (CmdParameter p in parameters)
            {
                if (p.Name.IsEmpty()) throw new Exception("You have not set name for one of your command parameter");
                if (!p.SqlDbParamType.HasValue) throw new Exception("You have not set the parameter type for " + p.Name);

                SqlParameter sqlParameter = new SqlParameter
                {
                    ParameterName = p.Name
                };

                // A null Value leaves the SqlParameter's value unset rather than setting it to
                // DBNull.
                if (p.Value != null) sqlParameter.Value = p.Value;

                // The caller's type is mapped by member name; for example, a value named Int
                // becomes SqlDbType.Int, and a name with no SqlDbType member throws
                // ArgumentException.
                sqlParameter.SqlDbType = (SqlDbType)Enum.Parse(typeof(SqlDbType), p.SqlDbParamType.Value.ToString());

                // A Size of 0 or less keeps the provider's default size, and a missing direction
                // keeps Input.
                if (p.Size > 0) sqlParameter.Size = p.Size;
                if (p.ParamDirection != null) sqlParameter.Direction = p.ParamDirection.Value;
                cmd.Parameters.Add(sqlParameter);
            }
        }

        private void UpdateCommandToParameters(SqlCommand cmd, List<CmdParameter> parameters)
        {
            if (parameters == null) return;
            for (int i = 0; i < cmd.Parameters.Count; i++)
            {
                if (cmd.Parameters[i].Direction == ParameterDirection.Output || cmd.Parameters[i].Direction == ParameterDirection.InputOutput)
                {
                    if (cmd.Parameters[i].Value != null)
                    {
                        if (parameters.Any(p => p.Name == cmd.Parameters[i].ParameterName))
                            parameters.First(p => p.Name == cmd.Parameters[i].ParameterName).Value = cmd.Parameters[i].Value;
                    }
                }
            }
        }
    }
}
