/*
 * Serves the shared data-access interface over one SQLite database file. The constructor creates
 * the file and its folder when missing and test-opens a single ADO.NET connection kept in a field.
 * Each method that runs a command opens that connection, runs the command and closes it again,
 * with a finally that closes it on failure, so calls leave it closed. A SQLite-net async
 * connection on the same file is made on first use, and PipeOpenConnection hands out separate
 * connections from the same connection string. BulkInsert turns rows into one text batch of
 * literal INSERT statements run through ExecuteNonQuery.
 */
using Quadabex.Library.Extended;
using static Quadabex.Library.PjUtility.Runtime;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Text;

namespace Quadabex.Library
{
    public class SqlLiteDbImpl : IDatabaseHelper, IDisposable
    {
        /// <summary>
        /// Shared by every method that runs a command and left closed between calls.
        /// </summary>
        private SQLiteConnection _sqlConnection = null;

        private SQLite.SQLiteAsyncConnection _sqliteConnection = null;

        private string _dbFilePath = string.Empty;

        public DbConnection Connection => _sqlConnection;

        SQLite.SQLiteAsyncConnection IDatabaseHelper.SqliteConnection
        {
            get
            {
                // The async connection is built only on first access and reused afterwards, on
                // the same database file as the ADO.NET connection.
                if (_sqliteConnection == null) _sqliteConnection = new SQLite.SQLiteAsyncConnection(_dbFilePath, true);
                return _sqliteConnection;
            }
        }

        /// <summary>
        /// Built on each access from the file path. Pooling lets the many Open and Close pairs
        /// reuse a physical connection, and datetimeformat=CurrentCulture makes dates convert in
        /// the current culture's form.
        /// </summary>
        private string _connectionString => $"Data source={_dbFilePath};Version=3;Pooling=True;Max Pool Size=100;datetimeformat=CurrentCulture";

        public SqlLiteDbImpl(string dbPath)
        {
            _dbFilePath = dbPath;

            CreateConnection();
        }

        /// <summary>
        /// Returns a new, unopened connection that the caller owns, opens and disposes; it does not
        /// touch the shared connection.
        /// </summary>
        public DbConnection PipeOpenConnection()
        {
            return new SQLiteConnection(_connectionString);
        }

        private void CreateConnection()
        {
            SQLiteConnection sqliteConnection = new SQLiteConnection(_connectionString);

            // The folder is created before CreateFile, which makes an empty database file at the
            // path.
            if (!File.Exists(_dbFilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_dbFilePath));
                SQLiteConnection.CreateFile(_dbFilePath);
            }

            // Opening once makes a bad path or unreadable file fail in the constructor instead of
            // at the first query.
            sqliteConnection.Open();
            sqliteConnection.Close();

            _sqlConnection = sqliteConnection;
        }

        /// <summary>
        /// Logs any failure and returns false rather than throwing.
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

        public DatabaseHelper.DatabaseType DatabaseType => DatabaseHelper.DatabaseType.SqLite;

        public int ExecuteNonQuery(string commandtext, CommandType cType = CommandType.Text, List<CmdParameter> parameters = null, bool throwOnException = true)
        {
            int iResult = -1;

            try
            {
                // A timeout of 0 means no time limit, and null parameter values are sent as
                // DBNull.
                SQLiteCommand cmd = new SQLiteCommand(commandtext, _sqlConnection) { CommandTimeout = 0 };
                parameters?.ForEach(p => cmd.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value));

                // Parameters are bound for every command type. The switch only sets the type, and
                // any value other than the two named ones is treated as text.
                switch (cType)
                {
                    case CommandType.StoredProcedure:
                        cmd.CommandType = CommandType.StoredProcedure;
                        break;

                    case CommandType.TableDirect:
                        cmd.CommandType = CommandType.TableDirect;
                        break;

                    default:
                        cmd.CommandType = CommandType.Text;
                        break;
                }

                _sqlConnection.Open();
                iResult = cmd.ExecuteNonQuery();
                _sqlConnection.Close();
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());

                // When throwOnException is false, the error is only logged and -1 is returned.
                if (throwOnException) throw;
            }
            finally
            {
                // Covers a command that failed after Open, before its own Close ran.
                if (_sqlConnection.State != ConnectionState.Closed) _sqlConnection.Close();
            }
            return iResult;
        }

        public string ExecuteScalar(string queryOrProc, CommandType cType, List<CmdParameter> parameters = null)
        {
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(queryOrProc, _sqlConnection) { CommandTimeout = 0 };
                parameters?.ForEach(p => cmd.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value));

                switch (cType)
                {
                    case CommandType.StoredProcedure:
                        cmd.CommandType = CommandType.StoredProcedure;
                        break;

                    case CommandType.TableDirect:
                        cmd.CommandType = CommandType.TableDirect;
                        break;

                    default:
                        cmd.CommandType = CommandType.Text;
                        break;
                }

                _sqlConnection.Open();
                object sqlResult = cmd.ExecuteScalar();
                _sqlConnection.Close();

                // No rows gives null and a NULL value gives DBNull, and both become an empty
                // string.
                return sqlResult?.ToString() ?? string.Empty;
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
                // Any failure, including a bad query, surfaces as this one message without the
                // original exception attached; the details are only in the log.
                throw new Exception("Not able to connect to DB");
            }
            finally
            {
                if (_sqlConnection.State != ConnectionState.Closed) _sqlConnection.Close();
            }
        }

        /// <summary>
        /// Runs lazily as the result is enumerated, so a missing column throws at that point; a
        /// NULL cell yields an empty string.
        /// </summary>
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
                SQLiteCommand cmd = new SQLiteCommand()
                {
                    Connection = _sqlConnection,
                    CommandText = queryOrProc
                };
                parameters?.ForEach(p => cmd.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value));

                switch (cType)
                {
                    case CommandType.StoredProcedure:
                        cmd.CommandType = CommandType.StoredProcedure;

                        break;

                    case CommandType.TableDirect:
                        cmd.CommandType = CommandType.TableDirect;
                        break;

                    default:
                        cmd.CommandType = CommandType.Text;
                        break;
                }

                _sqlConnection.Open();
                SQLiteDataReader sqlResult = cmd.ExecuteReader();

                DataTable table = new DataTable();
                // Load reads the reader's rows into the table. The rows hold their own values, so
                // the returned list stays usable after the connection is closed.
                table.Load(sqlResult);

                foreach (DataRow row in table.Rows)
                {
                    rows.Add(row);
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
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
            // Only an open connection is closed and set to null; a closed one stays referenced and
            // usable.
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
            // The where 1 == 2 filter matches no rows, so the adapter carries the table's columns
            // without reading any data.
            SQLiteDataAdapter da = new SQLiteDataAdapter($"SELECT * from {tableName} where 1 == 2", _sqlConnection);

            if (fillCommands)
            {
                // The builder derives the insert command from the select; update and delete are
                // built as well unless forBulkInsert is set.
                SQLiteCommandBuilder builder = new SQLiteCommandBuilder(da);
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
                SQLiteCommand cmd = new SQLiteCommand(commandtext, _sqlConnection)
                {
                    CommandTimeout = 0
                };

                SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);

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

        public void BulkInsert(DataTable dt, string tableName)
        {
            // Only the adapter's generated insert text and its parameters are used. Each parameter
            // name is replaced by the row's value as a quoted literal, with single quotes doubled.
            DbDataAdapter da = GetDataAdapterForTable(tableName, true, true);
            StringBuilder insertBatchCommands = new StringBuilder();
            try
            {
                // All statements go inside one BEGIN and COMMIT and are sent as a single command
                // text. ExecuteNonQuery is called with throwOnException set, so a failure reaches
                // the catch below.
                insertBatchCommands.Append("BEGIN;");
                foreach (DataRow row in dt.Rows)
                {
                    string insertCommand = da.InsertCommand.CommandText;
                    foreach (SQLiteParameter parameter in da.InsertCommand.Parameters)
                    {
                        // Numbers are written in the invariant form, which SQLite stores as numbers;
                        // dates keep the current culture, the connection's datetimeformat.
                        var culture = row[parameter.SourceColumn] is DateTime ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture;
                        // A name followed by a comma is replaced together with its comma, so a
                        // name that is a prefix of another, like @p1 and @p10, is not replaced
                        // inside the longer one. The last parameter has no comma and is replaced
                        // as a plain name. Example: the value O'Neil becomes 'O''Neil', and a
                        // DBNull value becomes ''.
                        if (insertCommand.Contains(parameter.ParameterName + ","))
                        {
                            insertCommand = insertCommand.Replace(parameter.ParameterName + ",",
                            Convert.ToString(row[parameter.SourceColumn], culture).Replace("'", "''").SurroundWith("'") + ",");
                        }
                        else
                        {
                            insertCommand = insertCommand.Replace(parameter.ParameterName, Convert.ToString(row[parameter.SourceColumn], culture).Replace("'", "''").SurroundWith("'"));
                        }
                    }
                    // The semicolon ends each statement so the statements can be joined into one
                    // batch.
                    insertCommand += ";";

                    insertBatchCommands.Append(insertCommand);
                }

                insertBatchCommands.Append("COMMIT;");

                ExecuteNonQuery(insertBatchCommands.ToString(), CommandType.Text, null, true);

            }
            catch (Exception e)
            {
                Logger.Log("Exception: " + e.Message);
                throw;
            }
            finally
            {
                if (_sqlConnection.State != ConnectionState.Closed) _sqlConnection.Close();
            }

        }
    }
}
