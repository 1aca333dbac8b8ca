/*
 * Prepares the app's SQLite database on startup, either by copying a bundled database file to the
 * device or by creating and upgrading its schema through scripts. Each constructor resolves a
 * platform file helper, builds a DatabaseHelper on its database path, creates the settings
 * repository on that helper and registers it as the first schema extension. InitializeDatabase
 * then takes one of two paths. In copy mode it decides whether the bundled file must replace the
 * device file and calls CopyDatabase. Otherwise it reads the stored "DatabaseVersion" setting and
 * runs the registered extensions' schema scripts for that version.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

#endregion

namespace Quadabex.Library.Mobile.Sqlite
{
    public class AppDapperRepository
    {
       

        #region Fields
        /// <summary>
        /// Extensions whose schema scripts InitializeDatabase runs, in registration order; only
        /// CollectRepository adds to it, and it skips nulls.
        /// </summary>
        protected List<IRepositoryBaseAppExtension> repoExtensions;
        /// <summary>
        /// Stores the "DatabaseVersion" setting that decides which schema script each extension
        /// returns.
        /// </summary>
        protected Model.SettingsRepository SettingsRepository;
        #region File System

        public DatabaseHelper _dbHelper;

        /// <summary>
        ///     The sqlite platform file helper
        /// </summary>
        protected DeviceDependency.ISqlitHelper sqliteFileHelper;

        #endregion File System
        #endregion Fields

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="AppDapperRepository" /> class.
        /// </summary>
        public AppDapperRepository()
        {
            // Must exist before CollectRepository appends the settings repository below.
            repoExtensions = new List<IRepositoryBaseAppExtension>();

            // Resolved from the Xamarin.Forms dependency service; its PlatformDatabasePath is
            // where the DatabaseHelper opens the database.
            sqliteFileHelper = Xamarin.Forms.DependencyService.Get<DeviceDependency.ISqlitHelper>();
            _dbHelper = new DatabaseHelper(DatabaseHelper.DatabaseType.SqLite,
                sqliteFileHelper.PlatformDatabasePath);
            SettingsRepository = new Model.SettingsRepository(_dbHelper);
            CollectRepository(SettingsRepository);
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="AppDapperRepository" /> class.
        /// </summary>
        /// <param name="sqlitHelper">The sqlit helper.</param>
        /// <param name="dbHelper"></param>
        public AppDapperRepository(DeviceDependency.ISqlitHelper sqlitHelper, DatabaseHelper dbHelper = null)
        {
            repoExtensions = new List<IRepositoryBaseAppExtension>();

            // A null helper falls back to the dependency service, so passing nulls behaves like
            // the parameterless constructor.
            sqliteFileHelper = sqlitHelper ?? Xamarin.Forms.DependencyService.Get<DeviceDependency.ISqlitHelper>();
            // A supplied DatabaseHelper is used as-is, so the settings repository and the schema
            // scripts work on the caller's instance.
            _dbHelper = dbHelper != null ? dbHelper : new DatabaseHelper(DatabaseHelper.DatabaseType.SqLite,
                sqliteFileHelper.PlatformDatabasePath);
            SettingsRepository = new Model.SettingsRepository(_dbHelper);
            CollectRepository(SettingsRepository);
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Appends every non-null extension. A null array, an empty array or one holding only nulls
        /// leaves the list unchanged. Duplicates are not removed, so an extension passed twice has
        /// its script run twice.
        /// </summary>
        protected void CollectRepository(params IRepositoryBaseAppExtension[] repositoryBaseAppExtensions)
        {
            if (repositoryBaseAppExtensions != null && repositoryBaseAppExtensions.Any())
            {
                if (repositoryBaseAppExtensions.Any(f => f != null))
                {
                    repoExtensions.AddRange(repositoryBaseAppExtensions.Where(f => f != null));
                }
            }
        }
        /// <summary>
        ///     Initializes the database.
        /// </summary>
        public virtual void InitializeDatabase()
        {
            
            {
                var dbVer = 0;
                // Copy mode only decides ForceCopy and hands over to the helper; no schema script
                // runs on this path.
                if (sqliteFileHelper.IsDatabaseOnCopyMode)
                {
                    var szofDbFile = sqliteFileHelper.DatabaseFileLength;
                    var szOfAssetDb = sqliteFileHelper.DatabaseFileAssetLength;
                    // An empty device file, or one smaller than the bundled asset, forces a copy; a
                    // larger one holds the app's data and is replaced only for an older version.
                    sqliteFileHelper.ForceCopy = szofDbFile == 0 || szofDbFile < szOfAssetDb;
                    if (!sqliteFileHelper.ForceCopy)
                    {
                        // The version is read only when the settings table exists. A failed read
                        // is swallowed, which leaves ForceCopy false and keeps the device file.
                        if (sqliteFileHelper.HasSettingsTable)
                        {
                            try
                            {
                                dbVer = SettingsRepository.GetValue("DatabaseVersion").ToInteger();
                                // Example: a stored version of 2 with CurrentVersion 3 forces the
                                // copy. A stored 0 never forces one.
                                if (dbVer != 0 && dbVer < sqliteFileHelper.CurrentVersion)
                                {
                                    sqliteFileHelper.ForceCopy = true;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // Called whether or not a copy was forced; ForceCopy is how the decision above
                    // reaches this call.
                    sqliteFileHelper.CopyDatabase();
                }
                else
                {
                    // A failed version read is treated as a database without a schema, which sends
                    // it down the create path.
                    var dbVerFail = false;
                    try
                    {
                        dbVer = SettingsRepository.GetValue("DatabaseVersion").ToInteger();
                    }
                    catch (Exception)
                    {
                        dbVerFail = true;
                    }

                    if (dbVerFail)
                    {
                        
                        // Runs each extension's version-0 script in registration order, so the
                        // settings repository's script runs first, before "1" is recorded.
                        repoExtensions.Iter(f=> _dbHelper.DbHelper.ExecuteNonQuery(f.SchemaScript(0),
                            cType: CommandType.Text));
                        
                        SettingsRepository.Add("DatabaseVersion", "1");
                    }
                    else if (dbVer >= 1)
                    {
                        // A read that succeeds with 0 matches neither branch, so nothing runs.
                        // True only when at least one extension returned a script.
                        var upgraded = false;
                        foreach (var item in repoExtensions)
                        {
                            if(item!=null)
                            {
                                // Example: with a stored version of 2, each extension returns its
                                // script for 2. An empty script means that extension has nothing
                                // to change at this version.
                                var schemaScript = item.SchemaScript(dbVer);
                                 if (schemaScript.HasValue())
                                {
                                    _dbHelper.DbHelper.ExecuteNonQuery(schemaScript,
                                        cType: CommandType.Text);
                                    upgraded = true;
                                }
                            }
                        }
                        // The scripts bring the schema to the next version, so they run only once.
                        if (upgraded) SettingsRepository.Update("DatabaseVersion", (dbVer + 1).ToString());
                    }
                }
            }
        }

        #endregion Methods
    }
}
