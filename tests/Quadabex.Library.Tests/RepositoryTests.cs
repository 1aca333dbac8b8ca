/*
 * Runs the same repository scenarios through two implementations chosen by a kind string: the
 * Dapper-based NameIdRepository and SettingsRepository, and the SQLite-net NameIdSqliteRepository
 * and SettingsSqliteRepository. The repositories are held as dynamic so one test body can call
 * either type. Each test database is a new SQLite file under a per-instance folder, and its tables
 * are created from schema scripts before any repository uses it. The scenarios cover adds with the
 * duplicate check, reads and paging, updates, bulk inserts from a DataTable, export to a zip of
 * JSON pages, import with id mapping, and behaviour under a decimal-comma culture.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using Quadabex.Library;
using Quadabex.Library.Mobile.Model;
using Xunit;

namespace Quadabex.Library.Tests
{
    /// <summary>
    /// The same jobs through the Dapper repositories and the SQLite-net ones.
    /// </summary>
    public class RepositoryTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qtest-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// Both tables are created here from schema scripts, so either repository kind starts on
        /// the same schema.
        /// </summary>
        private DatabaseHelper NewDatabase(string name = "data.db")
        {
            var helper = new DatabaseHelper(DatabaseHelper.DatabaseType.SqLite, Path.Combine(_folder, name));
            helper.DbHelper.ExecuteNonQuery(new NameIdSqliteRepository(helper, "Names").SchemaScript(0));
            helper.DbHelper.ExecuteNonQuery(new SettingsRepository(helper).SchemaScript(0));
            return helper;
        }

        /// <summary>
        /// dynamic lets one test body call the same members on either type. The calls are bound at
        /// run time, so a member missing on one type fails only in that test case.
        /// </summary>
        private dynamic Names(string kind, DatabaseHelper helper) =>
            kind == "Dapper" ? new NameIdRepository(helper, "Names") : new NameIdSqliteRepository(helper, "Names");

        private dynamic Settings(string kind, DatabaseHelper helper) =>
            kind == "Dapper" ? new SettingsRepository(helper) : new SettingsSqliteRepository(helper);

        /// <summary>
        /// The cast is needed because LINQ extension methods cannot be called on a dynamic value.
        /// </summary>
        private static List<string> NamesOf(dynamic entities) => ((IEnumerable<NameIdEntity>)entities).Select(e => e.Name).ToList();

        [Theory]
        [InlineData("Dapper")]
        [InlineData("SqliteNet")]
        public void AddReturnsNewIdsAndTheDuplicateCheckReturnsTheExistingOne(string kind)
        {
            var repository = Names(kind, NewDatabase());

            // Ids are assigned from 1 in insert order. The apostrophe in the third name checks
            // that values are quoted.
            Assert.Equal(1, repository.Add("a"));
            Assert.Equal(2, repository.Add("b"));
            Assert.Equal(3, repository.Add("O'Neil"));
            // Adding a name that already exists returns that row's Id, 2, instead of inserting, so
            // TotalCount stays at 3.
            Assert.Equal(2, repository.Add("b"));
            Assert.Equal(2, repository.Add(new NameIdEntity { Name = "b" }, true));
            Assert.Equal(3, repository.TotalCount);

            // With the duplicate check turned off, a second "b" is inserted as Id 4.
            Assert.Equal(4, repository.Add(new NameIdEntity { Name = "b" }, false));
            // In this list add with the check on, "a" already exists and is skipped while "c" is
            // added, giving five rows in all.
            repository.Add(new List<NameIdEntity> { new NameIdEntity { Name = "c" }, new NameIdEntity { Name = "a" } }, true);
            Assert.Equal(new[] { "a", "b", "O'Neil", "b", "c" }, NamesOf(repository.GetAll()));
            Assert.Equal("O'Neil", ((IEnumerable<NameIdEntity>)repository.FindById(3)).Single().Name);
        }

        [Theory]
        [InlineData("Dapper")]
        [InlineData("SqliteNet")]
        public void ReadsAndDeletes(string kind)
        {
            var repository = Names(kind, NewDatabase());
            foreach (var name in new[] { "a", "b", "c", "d", "e" }) repository.Add(name);

            Assert.Equal(new[] { "b" }, NamesOf(repository.Find(new NameIdEntity { Name = "b" })));
            // Where takes a raw SQL condition: Id > 3 matches rows 4 and 5, which are d and e.
            Assert.Equal(new[] { "d", "e" }, NamesOf(repository.Where("Id > 3")));
            Assert.Equal(5, ((IQueryable<NameIdEntity>)repository.Get()).Count());
            Expression<Func<NameIdEntity, bool>> filter = e => e.Name == "c";
            Assert.Equal(3, ((IQueryable<NameIdEntity>)repository.Get(filter)).Single().Id);
            // Page counts from 1: with PageSize 2, Page 2 skips a and b and returns c and d.
            Assert.Equal(new[] { "c", "d" }, NamesOf(repository.GetAll(new PagingModel { PageSize = 2, Page = 2 })));
            Assert.Equal("e", repository.GetById(5).Name);
            Assert.Equal(5, ((IEnumerable<NameIdEntity>)repository.GetAllAsync().Result).Count());

            // Delete takes the Id as a string, and GetById then returns null for that Id.
            repository.Delete("2");
            Assert.Null(repository.GetById(2));
            Assert.Equal(4, repository.TotalCount);
            repository.DeleteAll();
            Assert.Equal(0, repository.TotalCount);
        }

        [Fact]
        public void SqliteNetAsyncReadsFilter()
        {
            var repository = new NameIdSqliteRepository(NewDatabase(), "Names");
            repository.Add("a");
            repository.Add("b");

            Assert.Equal(2, repository.GetAsync().Result.Count());
            Assert.Equal("b", repository.GetAsync(e => e.Id == 2).Result.Single().Name);
        }

        [Theory]
        [InlineData("Dapper")]
        [InlineData("SqliteNet")]
        public void UpdateByIdOrByTheFindColumns(string kind)
        {
            var settings = Settings(kind, NewDatabase());
            var id = settings.Add("Theme", "dark");

            // An update by Id writes only the listed column Value. The row keeps the name Theme,
            // so a lookup of Colour finds nothing and returns "".
            Assert.Equal(id, settings.Update(new Mobile.Model.Settings { Id = id, Name = "Colour", Value = "blue" }, "Value"));
            Assert.Equal("blue", settings.GetValue("Theme"));
            Assert.Equal("", settings.GetValue("Colour"));

            // Updating by name finds the Theme row and returns its Id. The lookup of "THEME" shows
            // that names match without regard to case.
            Assert.Equal(id, settings.Update("Theme", "light"));
            Assert.Equal("light", settings.GetValue("THEME"));

            // An unknown name is inserted as a new row, and Update returns the new Id.
            var newId = settings.Update("Font", "mono");
            Assert.NotEqual(id, newId);
            Assert.Equal("mono", settings.GetValue("Font"));

            // With the check off, a second Font row is added. Updating Font by name then matches
            // two rows and throws.
            settings.Add(new Mobile.Model.Settings { Name = "Font", Value = "serif" }, false);
            Exception error = Assert.Throws<Exception>(() => settings.Update("Font", "sans"));
            Assert.Contains("more than one match", error.Message);
        }

        [Theory]
        [InlineData("Dapper")]
        [InlineData("SqliteNet")]
        public void SettingsAddKeepsAnExistingValue(string kind)
        {
            var settings = Settings(kind, NewDatabase());

            var id = settings.Add("Theme", "dark");
            // Adding a name that already exists returns the existing Id and keeps the stored
            // value, dark.
            Assert.Equal(id, settings.Add("Theme", "light"));
            Assert.Equal("dark", settings.GetValue("Theme"));
            Assert.Equal("", settings.GetValue("Missing"));
        }

        [Theory]
        [InlineData("Dapper")]
        [InlineData("SqliteNet")]
        public void TableSchemaAndBulkInsert(string kind)
        {
            var repository = Names(kind, NewDatabase());

            // Table returns the same cached instance on every read, while GenerateNewSchema builds
            // a new one. Rows leave the Id column null so the database assigns it.
            DataTable table = repository.Table;
            Assert.Same(table, repository.Table);
            Assert.NotSame(table, repository.GenerateNewSchema());
            table.Rows.Add(null, "O'Neil");
            table.Rows.Add(null, "Bo");
            repository.BulkInsert(table);

            Assert.Equal(new[] { "O'Neil", "Bo" }, NamesOf(repository.GetAll()));
        }

        [Theory]
        [InlineData("Dapper")]
        [InlineData("SqliteNet")]
        public void ExportWritesPagesIntoAZipAndRunsTwice(string kind)
        {
            var repository = Names(kind, NewDatabase());
            // The 250 rows are added with the duplicate check off, which gives Ids 1 to 250 in
            // order.
            repository.Add(Enumerable.Range(1, 250).Select(i => new NameIdEntity { Name = "n" + i }).ToList(), false);

            // Exporting twice checks that the second run leaves one set of entries in the zip and
            // no Names working folder.
            repository.Export(_folder);
            repository.Export(_folder);

            Assert.False(Directory.Exists(Path.Combine(_folder, "Names")));
            using var zip = ZipFile.OpenRead(Path.Combine(_folder, "Names.zip"));
            // Each page holds at most 100 rows, so 250 rows become Names0 and Names1 with 100 each
            // and Names2 with 50. Rows stay in insert order, so n250 comes last.
            Assert.Equal(new[] { "Names0.json", "Names1.json", "Names2.json" }, zip.Entries.Select(e => e.FullName).Order());
            ZipFile.ExtractToDirectory(Path.Combine(_folder, "Names.zip"), Path.Combine(_folder, "out"));
            var pages = Enumerable.Range(0, 3).Select(i => ((IEnumerable<NameIdEntity>)repository.DeSerializeData(Path.Combine(_folder, "out", $"Names{i}.json"))).ToList()).ToList();
            Assert.Equal(new[] { 100, 100, 50 }, pages.Select(p => p.Count));
            Assert.Equal("n250", pages[2].Last().Name);
        }

        [Fact]
        public void ExportOfAnEmptyTableWritesNoPage()
        {
            // An empty table still produces a zip, but the zip has no entries.
            new NameIdRepository(NewDatabase(), "Names").Export(_folder);

            using var zip = ZipFile.OpenRead(Path.Combine(_folder, "Names.zip"));
            Assert.Empty(zip.Entries);
        }

        [Fact]
        public void ImportKeepsExistingIdsAndTheMapperLinksExportedIdsToLocalOnes()
        {
            var source = new NameIdRepository(NewDatabase("source.db"), "Names");
            foreach (var name in new[] { "a", "b", "c" }) source.Add(name);
            source.Export(_folder);
            var target = new NameIdRepository(NewDatabase("target.db"), "Names");
            // The source has a=1, b=2 and c=3, while the target already holds c as its Id 1.
            target.Add("c");

            // Import skips names that are already present, so running it twice appends only a as
            // Id 2 and b as Id 3.
            target.Import(_folder);
            target.Import(_folder);

            Assert.Equal(new[] { "c", "a", "b" }, NamesOf(target.GetAll()));
            Assert.False(Directory.Exists(Path.Combine(_folder, "Names")));
            // The map links exported Ids to local Ids by name: 1 (a) maps to 2, 2 (b) maps to 3,
            // and 3 (c) maps to 1.
            target.CustomEntityMapperBuilder(_folder);
            Assert.Equal(new Dictionary<int, int> { [1] = 2, [2] = 3, [3] = 1 }, target._entityMapperBetweenServer);

            // Kept unless refreshed.
            target.Delete("2");
            // Deleting local Id 2 removes a, and re-adding a gives it Id 4. The stale map still
            // holds 1 to 2 until it is rebuilt with true, after which it holds 1 to 4.
            target.Add("a");
            target.CustomEntityMapperBuilder(_folder);
            Assert.Equal(2, target._entityMapperBetweenServer[1]);
            target.CustomEntityMapperBuilder(_folder, true);
            Assert.Equal(4, target._entityMapperBetweenServer[1]);

            // An exported name with no local row is left out of the map.
            target.Delete("4");
            // Deleting Id 4 removes a once more, so exported Id 1 drops out of the rebuilt map
            // while b and c keep their entries.
            target.CustomEntityMapperBuilder(_folder, true);
            Assert.Equal(new Dictionary<int, int> { [2] = 3, [3] = 1 }, target._entityMapperBetweenServer);
            Assert.False(Directory.Exists(Path.Combine(_folder, "Names")));
        }

        /// <summary>
        /// Entity with a date column and a floating-point column, used by the culture test.
        /// </summary>
        public class Visit : IStoreBaseEntity
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public DateTime VisitDate { get; set; }
            public double Price { get; set; }
        }

        [Fact]
        public void DatesAreFoundAgainAndNumbersStayNumbersUnderADecimalComma()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes dates as day.month.year and uses a decimal comma. The finally block
            // restores the old culture, so later tests are not affected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var helper = NewDatabase();
                helper.DbHelper.ExecuteNonQuery("CREATE TABLE Visits (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, VisitDate DATETIME, Price REAL)");
                // The last argument lists the columns the duplicate check compares. Adding the
                // same visit twice returns Id 1 both times, so the stored date is matched again
                // under this culture.
                var visits = new RepositoryBase<Visit>(helper, "Visits", "Name, VisitDate, Price", "Name, VisitDate");
                var visit = new Visit { Name = "a", VisitDate = new DateTime(2026, 12, 14), Price = 1.5 };

                Assert.Equal(1, visits.Add(visit, true));
                Assert.Equal(1, visits.Add(visit, true));
                Assert.Equal(1.5, visits.GetById(1).Price);

                var table = visits.Table;
                // The date is given as de-DE text and the price as a double. After the bulk
                // insert, SQLite reports Price as real, so it was not stored as text with a comma.
                table.Rows.Add(null, "b", "15.12.2026", 2.5);
                visits.BulkInsert(table);
                Assert.Equal("real", helper.DbHelper.ExecuteScalar("SELECT typeof(Price) FROM Visits WHERE Name = 'b'", CommandType.Text));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
