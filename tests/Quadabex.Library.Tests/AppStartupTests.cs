/*
 * Runs the app's database start-up against real SQLite files in a fresh temp folder, once for each
 * of the two app repository kinds. FilePlatformHelper plays the platform's ISqlitHelper: it
 * reports file lengths and a version, and on CopyDatabase it counts the call and copies the asset
 * over the database only when ForceCopy is set. Each test starts an app on a helper and calls
 * InitializeDatabase one or more times. It then queries the file through Scalar, which opens its
 * own DatabaseHelper on the same path. ExtraModule gives a schema script per database version, so
 * the version recorded in tblSettings can be checked run by run.
 */
using System;
using System.Data;
using System.IO;
using Quadabex.Library.Mobile.DeviceDependency;
using Quadabex.Library.Mobile.Sqlite;
using Xunit;

namespace Quadabex.Library.Tests
{
    /// <summary>
    /// The app's platform helper, over real files: the database and the asset copied over it.
    /// </summary>
    public class FilePlatformHelper : ISqlitHelper
    {
        public string PlatformDatabasePath { get; set; }
        public string AssetPath { get; set; }
        public bool IsDatabaseOnCopyMode { get; set; }
        /// <summary>
        /// FileInfo.Length throws FileNotFoundException when the file does not exist.
        /// </summary>
        public long DatabaseFileLength => new FileInfo(PlatformDatabasePath).Length;
        public long DatabaseFileAssetLength => new FileInfo(AssetPath).Length;
        public bool ForceCopy { get; set; }
        public bool HasSettingsTable => true;
        public int CurrentVersion { get; set; } = 1;
        public int CopyCalls { get; private set; }

        /// <summary>
        /// Every call is counted, whether or not it copies; with ForceCopy unset the call changes
        /// no file, which lets the copy-mode test tell a forced copy from a plain call.
        /// </summary>
        public void CopyDatabase()
        {
            CopyCalls++;
            if (ForceCopy) File.Copy(AssetPath, PlatformDatabasePath, true);
        }
    }

    /// <summary>
    /// A module whose table gets a column at version 1.
    /// </summary>
    public class ExtraModule : IRepositoryBaseAppExtension
    {
        /// <summary>
        /// Any version other than 0 or 1 gets an empty script, for example version 2.
        /// </summary>
        public string SchemaScript(int dbVersion) =>
            dbVersion == 0 ? "CREATE TABLE Extra (Id INTEGER)" : dbVersion == 1 ? "ALTER TABLE Extra ADD COLUMN Name TEXT" : "";
    }

    public class AppSqliteWithModules : AppSqliteRepository
    {
        public AppSqliteWithModules(ISqlitHelper helper) : base(helper)
        {
            CollectRepository(new NameIdSqliteRepository(_dbHelper, "Names"), null, new ExtraModule());
        }
    }

    public class AppDapperWithModules : AppDapperRepository
    {
        public AppDapperWithModules(ISqlitHelper helper) : base(helper)
        {
            CollectRepository(new NameIdSqliteRepository(_dbHelper, "Names"), new ExtraModule());
        }
    }

    public class AppDatabaseProbe : AppDatabase
    {
        /// <summary>
        /// Exposes the base class's protected sqliteFileHelper, so a test can see which helper the
        /// parameterless constructor picked up.
        /// </summary>
        public ISqlitHelper Helper => sqliteFileHelper;
    }

    public class AppStartupTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and no files
        /// are shared.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qtest-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(_folder, true);

        private FilePlatformHelper Helper(string name = "app.db") =>
            new FilePlatformHelper { PlatformDatabasePath = Path.Combine(_folder, name), AssetPath = Path.Combine(_folder, "asset.db") };

        /// <summary>
        /// dynamic lets one call site reach InitializeDatabase on either class, bound at run time.
        /// </summary>
        private static dynamic App(string kind, ISqlitHelper helper) =>
            kind == "Dapper" ? new AppDapperWithModules(helper) : new AppSqliteWithModules(helper);

        private static string Scalar(ISqlitHelper helper, string sql) =>
            new DatabaseHelper(DatabaseHelper.DatabaseType.SqLite, helper.PlatformDatabasePath).DbHelper.ExecuteScalar(sql, CommandType.Text);

        [Theory]
        [InlineData("Dapper")]
        [InlineData("SqliteNet")]
        public void FirstRunCreatesEverySchemaAndLaterRunsUpgrade(string kind)
        {
            var helper = Helper();

            App(kind, helper).InitializeDatabase();

            // After the first start, version 0's scripts have run and the recorded version is 1:
            // all three tables exist and Extra has no Name column yet.
            Assert.Equal("1", Scalar(helper, "SELECT Value FROM tblSettings WHERE Name = 'DatabaseVersion'"));
            Assert.Equal("3", Scalar(helper, "SELECT count(*) FROM sqlite_master WHERE name IN ('tblSettings', 'Names', 'Extra')"));
            Assert.Equal("0", Scalar(helper, "SELECT count(*) FROM pragma_table_info('Extra') WHERE name = 'Name'"));

            // The second start runs version 1's script, which adds Name, and records 2 by updating
            // the single settings row rather than adding another.
            App(kind, helper).InitializeDatabase();

            Assert.Equal("1", Scalar(helper, "SELECT count(*) FROM pragma_table_info('Extra') WHERE name = 'Name'"));
            Assert.Equal("1", Scalar(helper, "SELECT count(*) FROM tblSettings"));
            Assert.Equal("2", Scalar(helper, "SELECT Value FROM tblSettings WHERE Name = 'DatabaseVersion'"));

            // The upgrade to version 2 has run, so a third start has nothing to do.
            App(kind, helper).InitializeDatabase();
            Assert.Equal("2", Scalar(helper, "SELECT Value FROM tblSettings WHERE Name = 'DatabaseVersion'"));
        }

        [Theory]
        [InlineData("Dapper")]
        [InlineData("SqliteNet")]
        public void CopyModeForcesTheCopyOnASizeOrVersionDifference(string kind)
        {
            Directory.CreateDirectory(_folder);
            // The asset is a database that the same app has already started once.
            App(kind, Helper("asset.db")).InitializeDatabase();
            var helper = Helper();
            helper.IsDatabaseOnCopyMode = true;
            var app = App(kind, helper);

            // With no app database yet, the first start is expected to force the copy, so the file
            // comes out at the asset's length.
            app.InitializeDatabase();
            Assert.True(helper.ForceCopy);
            Assert.Equal(helper.DatabaseFileAssetLength, helper.DatabaseFileLength);

            // The lengths now match, so the differing CurrentVersion is what must force this copy.
            helper.CurrentVersion = 2;
            app.InitializeDatabase();
            Assert.True(helper.ForceCopy);

            // Back at version 1 with equal lengths, nothing forces a copy, yet CopyDatabase is
            // still called on each of the three starts.
            helper.CurrentVersion = 1;
            app.InitializeDatabase();
            Assert.False(helper.ForceCopy);
            Assert.Equal(3, helper.CopyCalls);

            // The app's own data makes the file larger than the asset, and it is kept.
            Scalar(helper, "INSERT INTO Names (Name) VALUES (printf('%.10000c', 'x'))");
            // printf('%.10000c', 'x') gives 10000 x characters, so the file outgrows the asset
            // while the version still matches.
            app.InitializeDatabase();
            Assert.False(helper.ForceCopy);
            Assert.Equal("1", Scalar(helper, "SELECT count(*) FROM Names"));
        }

        [Fact]
        public void ParameterlessConstructorsTakeThePlatformHelperFromDependencyService()
        {
            var helper = Helper();
            // DependencyService looks up registered types through Device.PlatformServices, so a
            // PlatformServices must be set before the lookups below.
            Xamarin.Forms.Device.PlatformServices = new Xamarin.Forms.StandIn.PlatformServices();
            Xamarin.Forms.DependencyService.RegisterSingleton<ISqlitHelper>(helper);

            // Both parameterless constructors take the registered helper and start the same file
            // one after the other.
            new AppSqliteRepository().InitializeDatabase();
            new AppDapperRepository().InitializeDatabase();

            // Two starts on one file still leave version 1 here, unlike the module test, where the
            // second start records 2.
            Assert.Equal("1", Scalar(helper, "SELECT Value FROM tblSettings WHERE Name = 'DatabaseVersion'"));
            // AppDatabase's parameterless constructor is expected to take the very same registered
            // instance.
            Assert.Same(helper, new AppDatabaseProbe().Helper);
        }
    }
}
