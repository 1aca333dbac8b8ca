/*
 * Keeps a Microsoft.Data.Sqlite connection to one database file, built from "Data source=<path>;"
 * and opened once in the constructor. That first open creates the file if it does not exist, after
 * first deleting any existing file when createNew is set. Each query method opens the shared
 * connection just for its call and closes it in finally, so it is closed between calls.
 * Separately, a SQLite-net async connection to the same file is created on first access through
 * IDatabaseHelper for the repository's queries. It is independent of the ADO.NET connection and
 * Dispose does not close it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using static Quadabex.Library.PjUtility.Runtime;
using SQLite;

namespace Quadabex.Library
{
    public partial class SqliteDeviceDbImpl : IDatabaseHelper
    {       
        #region "Declaration"
        private SqliteConnection _sqlConnection;
        /// <summary>
        /// Created on first read of IDatabaseHelper.SqliteConnection and reused afterwards.
        /// </summary>
        private SQLiteAsyncConnection _sqliteConnection;
        private string _dbFilePath;
        /// <summary>
        /// Set only by the two-argument constructor, so it is false otherwise.
        /// </summary>
        private bool _createNew;
        /// <summary>
        /// Recomputed from _dbFilePath on every read. For example, a path of app.db gives "Data
        /// source=app.db;".
        /// </summary>
        private string _connectionString => $"Data source={_dbFilePath};";
        #endregion
     
        #region "Properties"
        public DbConnection Connection
        {
            get { return _sqlConnection; }
        }
      
        #endregion
         
        #region "Constructor" 
        public SqliteDeviceDbImpl(string dbPath)
        {
            _dbFilePath = dbPath;
            
            // With _createNew false, an existing file is kept, and a missing one is created by the
            // open in CreateConnection.
            CreateConnection();
        }

        public SqliteDeviceDbImpl(string dbPath, bool createNew)
        {
            _dbFilePath = dbPath;
            _createNew = createNew;
            CreateConnection();
        }
        #endregion
                      
        public DbConnection PipeOpenConnection()
        {
            // A new, unopened connection owned by the caller. Dispose here does not track it.
            return new SqliteConnection(_connectionString);
        }
        
        private void CreateConnection()
        {
            var sqlConnection = new SqliteConnection(_connectionString);

            // Delete previous existing database file. 
            if (_createNew && File.Exists(_dbFilePath))
            {
                // A pooled connection would keep the deleted file open and be handed out again.
                SqliteConnection.ClearPool(sqlConnection);
                // The pool is cleared first, so that no pooled handle still holds the old file
                // when it is deleted.
                File.Delete(_dbFilePath);
            }

            // Opening after the delete creates a fresh, empty file. A path in a missing or
            // unwritable directory throws here, and so from the constructor.
            sqlConnection.Open();
            sqlConnection.Close();
            _sqlConnection = sqlConnection;
        }
            
        public bool CanConnect
        {
            get
            {
                try
                {
                    // Any exception on the open/close probe is logged and reported as false.
                    _sqlConnection.Open();
                    _sqlConnection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.ToString());
                    return false;
                }
            }
        }

        public DatabaseHelper.DatabaseType DatabaseType
        {
            get
            {
                return DatabaseHelper.DatabaseType.SqLite;
            }
        }
  
        /// <summary>
        /// An explicit interface implementation, so it is reachable only through an IDatabaseHelper
        /// reference. The second argument, true, is SQLite-net's storeDateTimeAsTicks flag.
        /// </summary>
        SQLiteAsyncConnection IDatabaseHelper.SqliteConnection
        {
            get
            {
                if (_sqliteConnection == null) //Lazy initializer
                {
                    _sqliteConnection = new SQLiteAsyncConnection(_dbFilePath, true);
                }

                return _sqliteConnection;
            }
        }      
        
        public int ExecuteNonQuery(string commandtext, CommandType cType = CommandType.Text, List<CmdParameter> parameters =null, bool throwOnException=true)
        {
            // Stays -1 when the call fails and throwOnException is false.
            int rowCount = -1;

            try
            {
                var command = new SqliteCommand(commandtext, _sqlConnection) { CommandTimeout = 0 };
                // Microsoft.Data.Sqlite binds parameters by name, so each p.Name must match a
                // placeholder in the SQL, such as @id.
                parameters?.ForEach(p => command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value));

                switch (cType)
                {
                    case CommandType.StoredProcedure:
                        // SqliteCommand accepts only CommandType.Text. Setting StoredProcedure or
                        // TableDirect throws, and the catch below handles that.
                        command.CommandType = CommandType.StoredProcedure;
                        break;
                    case CommandType.TableDirect:
                        command.CommandType = CommandType.TableDirect;
                        break;
                    default:
                        command.CommandType = CommandType.Text;
                        break;
                }

                _sqlConnection.Open();

                rowCount = command.ExecuteNonQuery();

                //It is safe for now not to take transaction as there will be one by one row manupulation will be carried out
                _sqlConnection.Close();            
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());

                if (throwOnException)
                {
                    throw;
                }
            }
            finally
            {
                if (_sqlConnection.State != ConnectionState.Closed)
                {
                    _sqlConnection.Close();
                }
            }

            return rowCount;
        }     
            
        public string ExecuteScalar(string queryOrProc, CommandType cType, List<CmdParameter> parameters = null)
        {
            try
            {
                var command = new SqliteCommand(queryOrProc, _sqlConnection) { CommandTimeout = 0 };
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

                _sqlConnection.Open();       
                var strOutput = command.ExecuteScalar();
                _sqlConnection.Close();
                // Both a missing row (null) and a NULL value (DBNull) become an empty string. A
                // number such as 42 comes back as "42".
                return strOutput?.ToString() ?? string.Empty;                
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                // Every failure, SQL errors included, reaches the caller as this generic message.
                // The details go only to the log.
                throw new Exception("Not able to connect to DB");
            }
            finally
            {
                if (_sqlConnection.State != ConnectionState.Closed)
                {
                    _sqlConnection.Close();
                }
            }
        }

        public IEnumerable<string> RetrieveDataFromDataTable(DataTable dataTable, string columnName)
        {
            foreach (DataRow dr in dataTable.Rows)
            {
                // Lazy; a missing column throws only when the result is enumerated.
                yield return dr[columnName].ToString();
            }
        }

        public List<DataRow> RetrieveDataRowFromDB(string queryOrProc, CommandType cType = CommandType.Text,
            List<CmdParameter> parameters = null)
        {
            var retList = new List<DataRow>();

            var dt = new DataTable();
            try
            {
                var command = new SqliteCommand
                {
                    Connection = _sqlConnection,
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

                _sqlConnection.Open();

                // The using block disposes the reader before the connection is closed. The rows
                // stay in dt after that.
                using (var dr = command.ExecuteReader())
                {                    
                    dt.Load(dr);

                    foreach (DataRow r in dt.Rows)
                    {
                        retList.Add(r);
                    }
                }

                _sqlConnection.Close();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                // Logs and rethrows the original exception unchanged.
                throw;
            }
            finally
            {
                if (_sqlConnection.State != ConnectionState.Closed)
                {
                    _sqlConnection.Close();
                }
            }


            return retList;
        }
                    
        public void Dispose()
        {        
            // Normally the connection is already closed here, because every method closes it in
            // finally. In that case the field is kept as it is.
            if (_sqlConnection != null && _sqlConnection.State != ConnectionState.Closed)
            {
                _sqlConnection.Close();
                _sqlConnection = null;
            }        
        }

        public DataTable GetSchemaForTable(DbDataAdapter da)
        {
            var dt = new DataTable();

            _sqlConnection.Open();
            try
            {
                // Fills column names, types and key information only, with no rows. The finally
                // block closes the connection even if FillSchema throws.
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
            // Relies on GetDataAdapterForTable being declared in another part of this partial
            // class. Only the select is needed, so a table without a key works too.
            DbDataAdapter dataAdapter = GetDataAdapterForTable(tableName);

            return GetSchemaForTable(dataAdapter);
        }

        public DataTable FillData(string commandtext)
        {
            var dt = new DataTable();
            try
            {
                // Takes no parameters, so commandtext must be complete SQL. It uses the same
                // no-limit timeout as the other commands.
                var command = new SqliteCommand(commandtext, _sqlConnection) { CommandTimeout = 0 };

                _sqlConnection.Open();

                using (var dr = command.ExecuteReader())
                {                    
                    dt.Load(dr);
                }

                _sqlConnection.Close();
            }
            catch (Exception ex)
            {
                // Rethrows with the same message and keeps the original as the inner exception,
                // without logging.
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                if (_sqlConnection.State != ConnectionState.Closed)
                {
                    _sqlConnection.Close();
                }
            }

            return dt;
        }
    }
}
