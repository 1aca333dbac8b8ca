/*
 * Gets the app's SQLite database ready at startup, copying a bundled file in copy mode or else
 * creating and versioning the schema through scripts. The constructors take or resolve a platform
 * file helper, wrap its path in a DatabaseHelper and create the settings repository on it. That
 * repository is then added as the first entry in the extension list. InitializeDatabase either
 * sets ForceCopy and calls CopyDatabase, or reads the "DatabaseVersion" setting. It then runs
 * every extension's creation script, or each extension's script for the stored version, and then
 * moves the version forward by one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Quadabex.Library.Mobile.Sqlite
{
    public class AppSqliteRepository
    {
        
        #region Fields
        /// <summary>
        /// Schema extensions in the order they were collected; InitializeDatabase asks each for the
        /// script matching the stored version.
        /// </summary>
        protected List<IRepositoryBaseAppExtension> repoExtensions;
        /// <summary>
        /// Reads and writes the "DatabaseVersion" value that both startup paths rely on.
        /// </summary>
        protected Model.SettingsSqliteRepository SettingsRepository;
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
        ///     Initializes a new instance of the <see cref="AppSqliteRepository" /> class.
        /// </summary>
        public AppSqliteRepository()
        {
            // Created first because CollectRepository appends to it at the end of this
            // constructor.
            repoExtensions = new List<IRepositoryBaseAppExtension>();

            // The platform helper supplies both the database path and the copy-mode flags
            // InitializeDatabase checks.
            sqliteFileHelper = Xamarin.Forms.DependencyService.Get<DeviceDependency.ISqlitHelper>();
            _dbHelper = new DatabaseHelper(DatabaseHelper.DatabaseType.SqLite,
                sqliteFileHelper.PlatformDatabasePath);
            SettingsRepository = new Model.SettingsSqliteRepository(_dbHelper);
            CollectRepository(SettingsRepository);
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="AppSqliteRepository" /> class.
        /// </summary>
        /// <param name="sqlitHelper">The sqlit helper.</param>
        /// <param name="dbHelper"></param>
        public AppSqliteRepository(DeviceDependency.ISqlitHelper sqlitHelper, DatabaseHelper dbHelper = null)
        {
            repoExtensions = new List<IRepositoryBaseAppExtension>();

            // Falls back to the dependency service when no helper is passed in.
            sqliteFileHelper = sqlitHelper ?? Xamarin.Forms.DependencyService.Get<DeviceDependency.ISqlitHelper>();
            // A caller-supplied DatabaseHelper is shared with the settings repository rather than
            // replaced.
            _dbHelper = dbHelper != null ? dbHelper : new DatabaseHelper(DatabaseHelper.DatabaseType.SqLite,
                sqliteFileHelper.PlatformDatabasePath);
            SettingsRepository = new Model.SettingsSqliteRepository(_dbHelper);
            CollectRepository(SettingsRepository);
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Adds only the non-null entries. A null array, an empty one or one made only of nulls
        /// adds nothing. The same extension passed twice is kept twice.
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
                // In copy mode no schema script runs; this branch only sets ForceCopy before
                // CopyDatabase.
                if (sqliteFileHelper.IsDatabaseOnCopyMode)
                {
                    var szofDbFile = sqliteFileHelper.DatabaseFileLength;
                    var szOfAssetDb = sqliteFileHelper.DatabaseFileAssetLength;
                    // An empty device file, or one smaller than the bundled file, forces a copy; a
                    // larger one holds the app's data and is replaced only for an older version.
                    sqliteFileHelper.ForceCopy = szofDbFile == 0 || szofDbFile < szOfAssetDb;
                    if (!sqliteFileHelper.ForceCopy)
                    {
                        // Without a settings table the version cannot be read, so ForceCopy stays
                        // false. Any exception while reading is ignored with the same effect.
                        if (sqliteFileHelper.HasSettingsTable)
                        {
                            try
                            {
                                dbVer = SettingsRepository.GetValue("DatabaseVersion").ToInteger();
                                // Example: a stored version of 1 with CurrentVersion 2 sets
                                // ForceCopy. A stored 0 never does.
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
                    // Reached on every copy-mode start; the ForceCopy value set above travels to
                    // this call through the helper.
                    sqliteFileHelper.CopyDatabase();
                }
                else
                {
                    // An exception from the read, not a particular value, marks the database as
                    // new.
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
                        
                        // Creation runs script 0 of every extension in registration order,
                        // beginning with the settings repository, then records version "1".
                        repoExtensions.Iter(f=> _dbHelper.DbHelper.ExecuteNonQuery(f.SchemaScript(0),
                            cType: CommandType.Text));
                        
                        SettingsRepository.Add("DatabaseVersion", "1");
                    }
                    else if (dbVer >= 1)
                    {
                        // A version read as 0 without an exception falls through both branches and
                        // changes nothing. This flag guards the version bump below.
                        var upgraded = false;
                        foreach (var item in repoExtensions)
                        {
                            if(item!=null)
                            {
                                // Example: with a stored version of 3, each extension returns its
                                // script for 3; an empty result skips that extension.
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
