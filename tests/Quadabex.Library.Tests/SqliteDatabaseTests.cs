/*
 * Tests the low-level SQLite helpers on real database files: DatabaseHelper with both the SqLite
 * and SqLiteDevice types, the reset option of SqliteDeviceDbImpl, and what failing commands do.
 * One theory takes a single file through creation, commands with and without parameters, schema
 * and adapter queries, bulk insert, adapter write-back and the SQLite-net connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Quadabex.Library;
using Xunit;

namespace Quadabex.Library.Tests
{
    public class SqliteDatabaseTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qtest-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(_folder, true);

        [Theory]
        [InlineData(DatabaseHelper.DatabaseType.SqLite)]
        [InlineData(DatabaseHelper.DatabaseType.SqLiteDevice)]
        public void HelperCreatesTheFileAndRunsEveryJob(DatabaseHelper.DatabaseType type)
        {
            Directory.CreateDirectory(_folder);
            var file = Path.Combine(_folder, "new", "data.db");
            // Only the device type needs its folder made first; with the SqLite type the missing
            // "new" folder is created by the helper.
            if (type == DatabaseHelper.DatabaseType.SqLiteDevice) Directory.CreateDirectory(Path.GetDirectoryName(file));
            var db = new DatabaseHelper(type, file).DbHelper;

            Assert.True(File.Exists(file));
            Assert.True(db.CanConnect);
            db.ExecuteNonQuery("CREATE TABLE People (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Age INTEGER)");
            Assert.Equal(1, db.ExecuteNonQuery("INSERT INTO People (Name, Age) VALUES ('Ann', 30)"));
            // ExecuteScalar returns its result as text, and it returns "" rather than null when no
            // row matches.
            Assert.Equal("30", db.ExecuteScalar("SELECT Age FROM People", CommandType.Text));
            Assert.Equal("", db.ExecuteScalar("SELECT Age FROM People WHERE Id = 99", CommandType.Text));
            var ann = new List<CmdParameter> { new CmdParameter { Name = "@name", Value = "Ann" } };
            Assert.Equal(1, db.ExecuteNonQuery("UPDATE People SET Age = 30 WHERE Name = @name", CommandType.Text, ann));
            Assert.Equal("30", db.ExecuteScalar("SELECT Age FROM People WHERE Name = @name", CommandType.Text, ann));
            // Read through a data row, Age comes back as a long, because SQLite integers are
            // 64-bit.
            Assert.Equal(30L, db.RetrieveDataRowFromDB("SELECT Age FROM People WHERE Name = @name", CommandType.Text, ann).Single()["Age"]);
            Assert.Equal("Ann", db.RetrieveDataRowFromDB("SELECT * FROM People").Single()["Name"]);
            Assert.Equal(new[] { "Ann" }, db.RetrieveDataFromDataTable(db.FillData("SELECT Name FROM People"), "Name"));

            // The schema table has the columns in table order and no rows, so it can be filled and
            // passed to BulkInsert.
            var schema = db.GetSchemaForTable("People");
            Assert.Equal(new[] { "Id", "Name", "Age" }, schema.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Empty(schema.Rows);
            // With true the adapter has update and delete commands. The call that adds a third
            // true argument returns an adapter with no UpdateCommand.
            var adapter = db.GetDataAdapterForTable("People", true);
            Assert.NotNull(adapter.UpdateCommand);
            Assert.NotNull(adapter.DeleteCommand);
            Assert.Null(db.GetDataAdapterForTable("People", true, true).UpdateCommand);
            db.ExecuteNonQuery("CREATE TABLE Notes (Text TEXT)");
            // A table with no Id column still yields its schema.
            Assert.Equal("Text", db.GetSchemaForTable("Notes").Columns.Cast<DataColumn>().Single().ColumnName);

            schema.Rows.Add(null, "O'Neil", 40);
            // A null Id lets SQLite assign the key, and DBNull for Age is stored as a missing
            // value.
            schema.Rows.Add(null, "Bo", DBNull.Value);
            db.BulkInsert(schema, "People");
            Assert.Equal(new[] { "Ann", "O'Neil", "Bo" }, db.RetrieveDataRowFromDB("SELECT Name FROM People ORDER BY Id").Select(r => (string)r["Name"]));

            // The adapter writes a changed row and a deleted row back.
            adapter.SelectCommand.CommandText = "SELECT * FROM People ORDER BY Id";
            // The reordered select makes Rows[0] the first insert and Rows[1] the first
            // bulk-inserted row, which is then deleted.
            var people = new DataTable();
            adapter.Fill(people);
            people.Rows[0]["Name"] = "Anna";
            people.Rows[1].Delete();
            adapter.Update(people);
            Assert.Equal(new[] { "Anna", "Bo" }, db.RetrieveDataRowFromDB("SELECT Name FROM People ORDER BY Id").Select(r => (string)r["Name"]));

            // The SQLite-net connection works on the same file.
            Assert.Equal(2, db.SqliteConnection.ExecuteScalarAsync<int>("SELECT count(*) FROM People").Result);
        }

        [Fact]
        public void DeviceHelperWithCreateNewStartsFromAnEmptyFile()
        {
            Directory.CreateDirectory(_folder);
            var file = Path.Combine(_folder, "device.db");
            new SqliteDeviceDbImpl(file).ExecuteNonQuery("CREATE TABLE T (Id INTEGER)");

            // The second argument true starts from an empty file, so sqlite_master counts 0 and
            // table T is gone.
            var db = new SqliteDeviceDbImpl(file, true);

            Assert.Equal("0", db.ExecuteScalar("SELECT count(*) FROM sqlite_master", CommandType.Text));
        }

        [Fact]
        public void FailedCommandsThrowOrGiveMinusOne()
        {
            var db = new DatabaseHelper(DatabaseHelper.DatabaseType.SqLite, Path.Combine(_folder, "f.db")).DbHelper;

            // With the last argument false a failing command returns -1; with the defaults it
            // throws.
            Assert.Equal(-1, db.ExecuteNonQuery("INSERT INTO Missing VALUES (1)", CommandType.Text, null, false));
            Assert.ThrowsAny<Exception>(() => db.ExecuteNonQuery("INSERT INTO Missing VALUES (1)"));
            // A failing scalar query throws with this fixed message, and CanConnect stays true
            // afterwards.
            Assert.Equal("Not able to connect to DB", Assert.ThrowsAny<Exception>(() => db.ExecuteScalar("SELECT x FROM Missing", CommandType.Text)).Message);
            Assert.True(db.CanConnect);
        }
    }
}
