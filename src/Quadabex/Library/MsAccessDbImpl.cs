/*
 * Keeps one ODBC connection to an Access database file and runs all queries through it. The
 * constructor builds the connection from the given string and opens and closes it once, so a bad
 * path, driver or string throws while constructing. Each query method builds an OdbcCommand on
 * that shared connection, opens it only for that call and closes it again in a finally block, so
 * the connection sits closed between calls and each method expects it closed when it starts.
 * PipeOpenConnection is the exception: it hands the caller a separate connection with the same
 * settings. Failures are logged through Logger, then rethrown, wrapped or swallowed depending on
 * the method.
 */
using static Quadabex.Library.PjUtility.Runtime;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using SQLite;

namespace Quadabex.Library
{
    public partial class MsAccessDbImpl : IDatabaseHelper
    { 
        #region "Declaration"
        /// <summary>
        /// Shared by every command; kept closed between calls. Dispose sets it to null only when it
        /// finds it open.
        /// </summary>
        private OdbcConnection _msaccessConnection;
        /// <summary>
        /// Kept so PipeOpenConnection can build independent connections with the same settings as
        /// the shared one.
        /// </summary>
        private readonly string _connectionString;        
        #endregion
     
        #region "Properties"
        public bool CanConnect
        {
            get
            {
                // Probes by opening and closing the shared connection. Any exception is logged and
                // becomes false instead of propagating.
                try
                {
                    _msaccessConnection.Open();
                    _msaccessConnection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.ToString());
                    return false;
                }
            }
        }

        public DbConnection Connection
        {
            get { return _msaccessConnection; }
        }

        public DatabaseHelper.DatabaseType DatabaseType
        {
            get
            {
                return DatabaseHelper.DatabaseType.MsAccess;
            }
        }
        #endregion
         
        #region "Constructor"       
        public MsAccessDbImpl(string connectionString)
        {
            _connectionString = connectionString;
            // Because CreateConnection opens the connection, an unusable connection string fails
            // here and the exception passes out of the constructor to whoever created the helper.
            CreateConnection(connectionString);
        }
        #endregion
                
        public DbConnection PipeOpenConnection()
        {
            // Returns a new, unopened connection that the caller must open and dispose. Dispose on
            // this class never touches it.
            return new OdbcConnection(_connectionString);
        }
                 
        private void CreateConnection(string connectionString)
        {
            _msaccessConnection = new OdbcConnection(connectionString);
            _msaccessConnection.Open();
            _msaccessConnection.Close();
        }

        /// <summary>
        /// Acts only when the connection is not closed. Since every method closes it in finally, it
        /// is normally closed here, and then the field is left as it is.
        /// </summary>
        public void Dispose()
        {        
            if (_msaccessConnection != null && _msaccessConnection.State != ConnectionState.Closed)
            {
                _msaccessConnection.Close();
                _msaccessConnection = null;
            }        
        }
     
        public int ExecuteNonQuery(string commandtext, CommandType cType = CommandType.Text, List<CmdParameter> parameters = null, bool throwOnException = true)
        {
            // Stays -1 when the command fails and throwOnException is false. Callers can then tell
            // a failure from a statement that affected zero rows.
            int rowCount = -1;

            try
            {
                // A CommandTimeout of 0 means the command may run with no time limit.
                var command = new OdbcCommand(commandtext, _msaccessConnection) { CommandTimeout = 0 };
                // ODBC binds the values to the ? placeholders by position, in the list's order.
                parameters?.ForEach(p => command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value));

                // Any value other than StoredProcedure or TableDirect, including Text, ends up as
                // Text.
                switch (cType)
                {
                    case CommandType.StoredProcedure:
                        command.CommandType = CommandType.StoredProcedure;
                        break;
                    case CommandType.TableDirect:
                        command.CommandType = CommandType.TableDirect;
                        break;
                    default:
                        command.CommandType = CommandType.Text;
                        break;
                }

                _msaccessConnection.Open();

                rowCount = command.ExecuteNonQuery();

                _msaccessConnection.Close();

            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());

                if (throwOnException)
                {
                    // A bare throw keeps the original stack trace. The finally block still runs
                    // and closes the connection.
                    throw;
                }
            }
            finally
            {
                // Covers the case where Open succeeded but ExecuteNonQuery threw, so the shared
                // connection is not left open for the next call.
                if (_msaccessConnection.State != ConnectionState.Closed)
                {
                    _msaccessConnection.Close();
                }
            }

            return rowCount;
        }
             
        public string ExecuteScalar(string queryOrProc, CommandType cType, List<CmdParameter> parameters = null)
        {
            try
            {
                var strOutput = string.Empty;

                var command = new OdbcCommand(queryOrProc, _msaccessConnection) { CommandTimeout = 0 };
                parameters?.ForEach(p => command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value));

                switch (cType)
                {
                    case CommandType.StoredProcedure:
                        command.CommandType = CommandType.StoredProcedure;
                        break;
                    case CommandType.TableDirect:
                        command.CommandType = CommandType.TableDirect;
                        break;
                    default:
                        command.CommandType = CommandType.Text;
                        break;
                }

                _msaccessConnection.Open();

                try
                {
                    // An empty result, or a statement that returns no rows, gives null and so an
                    // empty string; only a failing ExecuteScalar goes to the reader fallback below.
                    strOutput = command.ExecuteScalar()?.ToString() ?? string.Empty;
                }
                catch (Exception ex)
                {
                    // The fallback runs the same command again as a reader on the still-open
                    // connection and takes column 0 of the first row only, because the loop breaks
                    // after one read. GetString throws if that column is not text, and the outer
                    // catch then handles it.
                    Logger.Log($"Failed to fetch from scalar object due to [{ex.Message}]");

                    var reader = command.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            strOutput = reader.GetString(0);
                            Logger.Log(strOutput);
                            break;
                        }
                    }
                }

                return strOutput;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                // Every failure, including SQL errors and the fallback's own errors, reaches the
                // caller as this same generic message. The original detail is kept only in the
                // log.
                throw new Exception("Not able to connect to DB");
            }
            finally
            {
                if (_msaccessConnection.State != ConnectionState.Closed)
                {
                    _msaccessConnection.Close();
                }
            }
        }             
     
        public DataTable FillData(string commandtext)
        {
            var dt = new DataTable();

            try
            {
                // Open is called before Fill, so Fill uses the already open connection and leaves
                // closing to the lines below and the finally block.
                var da = new OdbcDataAdapter(new OdbcCommand(commandtext, _msaccessConnection) { CommandTimeout = 0 });

                _msaccessConnection.Open();
                da.Fill(dt);
                _msaccessConnection.Close();
            }
            catch (Exception ex)
            {
                // Wraps the error with the same message and keeps the original as the inner
                // exception. Nothing is logged here.
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                if (_msaccessConnection.State != ConnectionState.Closed)
                {
                    _msaccessConnection.Close();
                }
            }

            return dt;
        }

        public DbDataAdapter GetDataAdapterForTable(string tableName, bool fillCommands = false, bool forBulkInsert = false)
        {
            // The table name goes into the SQL text as given, not as a parameter.
            var dataAdapter = new OdbcDataAdapter($"SELECT * from {tableName}", _msaccessConnection);

            if (fillCommands)
            {
                // The builder derives commands from the SELECT's metadata. Update and delete
                // commands need a key column and throw without one. Insert does not need a key, so
                // the forBulkInsert flag makes inserts into keyless tables possible.
                var commandBuilder = new OdbcCommandBuilder(dataAdapter);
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
        /// With SchemaType.Source, FillSchema fills an empty table with the source's columns, types
        /// and key information, but no rows.
        /// </summary>
        public DataTable GetSchemaForTable(DbDataAdapter da)
        {
            var dt = new DataTable();

            // The connection is closed in a finally block, so a FillSchema failure does not leave
            // it open.
            _msaccessConnection.Open();
            try
            {
                da.FillSchema(dt, SchemaType.Source);
            }
            finally
            {
                _msaccessConnection.Close();
            }

            return dt;
        }

        public DataTable GetSchemaForTable(string tableName)
        {
            // Only the select is needed to read the schema, so no commands are built and a keyless
            // table works too.
            DbDataAdapter dataAdapter = GetDataAdapterForTable(tableName);

            return GetSchemaForTable(dataAdapter);
        }

        /// <summary>
        /// Runs lazily, only when enumerated. A missing column throws at that point. A database
        /// NULL (DBNull) yields an empty string.
        /// </summary>
        public IEnumerable<string> RetrieveDataFromDataTable(DataTable dataTable, string columnName)
        {
            foreach (DataRow dr in dataTable.Rows)
            {
                yield return dr[columnName].ToString();
            }
        }

        public List<DataRow> RetrieveDataRowFromDB(string queryOrProc, CommandType cType = CommandType.Text,
            List<CmdParameter> parameters = null)
        {
            var retList = new List<DataRow>();
            try
            {                
                // Unlike the other commands here, no CommandTimeout is set, so the provider's
                // default applies.
                var command = new OdbcCommand
                {
                    Connection = _msaccessConnection,
                    CommandText = queryOrProc
                };
                parameters?.ForEach(p => command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value));

                switch (cType)
                {
                    case CommandType.StoredProcedure:
                        command.CommandType = CommandType.StoredProcedure;
                        break;
                    case CommandType.TableDirect:
                        command.CommandType = CommandType.TableDirect;
                        break;
                    default:
                        command.CommandType = CommandType.Text;
                        break;
                }

                _msaccessConnection.Open();
                var dr = command.ExecuteReader();
                var dt = new DataTable();
                // Load reads every row before the method returns. The returned rows still belong
                // to this DataTable.
                dt.Load(dr);

                foreach (DataRow r in dt.Rows)
                {
                    retList.Add(r);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                // Logs and rethrows the original exception unwrapped, unlike FillData and
                // ExecuteScalar.
                throw;
            }
            finally
            {
                if (_msaccessConnection.State != ConnectionState.Closed)
                {
                    _msaccessConnection.Close();
                }
            }
            return retList;
        }
    }
}
