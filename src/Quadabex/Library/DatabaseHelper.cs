using System;
using System.Linq;

namespace Quadabex.Library
{
    /// <summary>
    /// Chooses and builds the concrete IDatabaseHelper for a DatabaseType; the result is exposed
    /// through DbHelper.
    /// </summary>
    public class DatabaseHelper
    {
        #region "Declaration"
        protected string _conStr;
        protected DatabaseType _type;
        #endregion

        #region "Properties"
        /// <summary>
        /// Object reference of specific 
        /// database helper implementation 
        /// to client for manupulation in CRUD 
        /// operation.
        /// </summary>
        public IDatabaseHelper DbHelper { get; protected set; }
        #endregion

        #region "Constructor"
        /// <param name="type">Type of database.</param>
        /// <param name="connectionString">Connection string should be passed in order of username, password.</param>
        public DatabaseHelper(DatabaseType type, params string[] connectionString)
        {
            _type = type;
            // The connection string must be set before InitializeDbHelper, which passes _conStr to
            // the implementation.
            SetConnectionString(connectionString);
            InitializeDbHelper();
        }
        #endregion

        #region "Methods"

        /// <param name="connectionstr">Sequence for empty username & password we can pass following, blanks,singleText</param>
        protected void SetConnectionString(params string[] connectionstr)
        {
            switch (_type)
            {
                case DatabaseType.MsAccess:
                    // MsAccess needs at least three entries (file path, user id, password); fewer
                    // throws an index error after the file check.
                    if (!IoHelper.FileExists(connectionstr[0]))
                    {
                        throw new Exception($"The specified file does not exists, please check the path: [{connectionstr[0]}]");
                    }
                    // The path, user id and password are inserted as given, so a semicolon inside
                    // any of them changes the string's meaning.
                    _conStr = $"Driver={{Microsoft Access Driver (*.mdb, *.accdb)}};Dbq={connectionstr[0]};Uid={connectionstr[1]};Pwd={connectionstr[2]}";
                    break;
                case DatabaseType.SqLite:
                case DatabaseType.SqLiteDevice:
                case DatabaseType.SqlServer:
                    // For both SQLite kinds and SqlServer only the first entry is used, as a
                    // connection string or a file path; an empty array throws here.
                    _conStr = connectionstr.First();
                    break;
            }
        }

        /// <summary>
        /// Types with no case here (Oracle, MongoDb) leave DbHelper null without any
        /// error.
        /// </summary>
        protected void InitializeDbHelper()
        {
            switch (_type)
            {
                case DatabaseType.MsAccess:
                    DbHelper = new MsAccessDbImpl(_conStr);
                    break;
                    
                case DatabaseType.SqLite:
                    DbHelper = new SqlLiteDbImpl(_conStr);
                    break;
                    
                case DatabaseType.SqLiteDevice:
                    // SqLiteDevice treats _conStr as a file path, since SqliteDeviceDbImpl builds
                    // its own "Data source" string.
                    DbHelper = new SqliteDeviceDbImpl(_conStr);
                    break;

                case DatabaseType.SqlServer:
                    DbHelper = new SqlServerDbImpl(_conStr);
                    break;
            }
        }
        #endregion

        public enum DatabaseType
        {
            MsAccess,
            Oracle,
            SqlServer,
            SqLite,
            SqLiteDevice,
            MongoDb
        }
    }
}
