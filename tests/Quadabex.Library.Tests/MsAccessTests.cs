/*
 * Runs DatabaseHelper's MS Access path through ODBC against a file that is built as SQLite under
 * an .mdb name, then opened as MsAccess with user admin and an empty password. The cases cover
 * plain and parameterized commands, scalars and row reads, and a bulk insert through the data
 * adapter. They also check that a missing file is refused before any driver call and that the
 * SqlServer type reaches the SQL Server client. Each test gets its own temp folder and file.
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
    /// <summary>
    /// MS Access through ODBC, on the stand-in driver that stubs/msaccess-odbc/install.sh registers.
    /// </summary>
    public class MsAccessTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qtest-" + Guid.NewGuid().ToString("N"));
        private readonly IDatabaseHelper _db;

        public MsAccessTests()
        {
            Directory.CreateDirectory(_folder);
            var file = Path.Combine(_folder, "access.mdb");
            // The stand-in driver's file is an SQLite file.
            new DatabaseHelper(DatabaseHelper.DatabaseType.SqLiteDevice, file).DbHelper.ExecuteNonQuery(
                "CREATE TABLE People (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Age INTEGER)");
            _db = new DatabaseHelper(DatabaseHelper.DatabaseType.MsAccess, file, "admin", "").DbHelper;
        }

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public void CommandsAndReadsRunThroughOdbc()
        {
            Assert.True(_db.CanConnect);
            Assert.Equal(1, _db.ExecuteNonQuery("INSERT INTO People (Name, Age) VALUES ('Ann', 30)"));
            // Scalars come back as strings, so the integer 30 reads as "30".
            Assert.Equal("30", _db.ExecuteScalar("SELECT Age FROM People WHERE Name = 'Ann'", CommandType.Text));
            // No row: the scalar is null and the reader fallback finds nothing either.
            Assert.Equal("", _db.ExecuteScalar("SELECT Age FROM People WHERE Name = 'Zed'", CommandType.Text));
            Assert.Equal("Ann", _db.RetrieveDataRowFromDB("SELECT * FROM People").Single()["Name"]);
            Assert.Equal(new[] { "Ann" }, _db.RetrieveDataFromDataTable(_db.FillData("SELECT Name FROM People"), "Name"));
            var ann = new List<CmdParameter> { new CmdParameter { Name = "name", Value = "Ann" } };
            // ODBC binds parameters by position to each ?, so the given name plays no part in
            // matching.
            Assert.Equal(1, _db.ExecuteNonQuery("UPDATE People SET Age = 30 WHERE Name = ?", CommandType.Text, ann));
            Assert.Equal("30", _db.ExecuteScalar("SELECT Age FROM People WHERE Name = ?", CommandType.Text, ann));
            Assert.Single(_db.RetrieveDataRowFromDB("SELECT * FROM People WHERE Name = ?", CommandType.Text, ann));
            // A statement run through ExecuteScalar runs once.
            Assert.Equal("", _db.ExecuteScalar("INSERT INTO People (Name, Age) VALUES ('Cy', 20)", CommandType.Text));
            // A count of 1 for Cy confirms the single run.
            Assert.Equal("1", _db.ExecuteScalar("SELECT count(*) FROM People WHERE Name = 'Cy'", CommandType.Text));
        }

        [Fact]
        public void BulkInsertWritesEveryRowThroughTheAdapter()
        {
            var schema = _db.GetSchemaForTable("People");
            // Rows below are added with a null Id, and ordering by Id then gives their insertion
            // order.
            Assert.True(schema.Columns["Id"].AutoIncrement);
            // The quote in O'Neil must come back unchanged after the insert.
            schema.Rows.Add(null, "O'Neil", 40);
            schema.Rows.Add(null, "Bo", 50);
            _db.BulkInsert(schema, "People");
            Assert.Equal(new[] { "O'Neil", "Bo" }, _db.RetrieveDataRowFromDB("SELECT Name FROM People ORDER BY Id").Select(r => (string)r["Name"]));
            Assert.NotNull(_db.GetDataAdapterForTable("People", true).UpdateCommand);
            // A table with one column and no key still yields its schema.
            _db.ExecuteNonQuery("CREATE TABLE Notes (Text TEXT)");
            Assert.Equal("Text", _db.GetSchemaForTable("Notes").Columns.Cast<DataColumn>().Single().ColumnName);
        }

        [Fact]
        public void AMissingFileIsRefusedBeforeTheDriverIsAsked()
        {
            // Assert.Throws requires exactly Exception, not a subtype, and the check on the file
            // happens inside the constructor.
            var error = Assert.Throws<Exception>(() => new DatabaseHelper(DatabaseHelper.DatabaseType.MsAccess, Path.Combine(_folder, "none.accdb"), "", ""));
            Assert.StartsWith("The specified file does not exists", error.Message);
        }

        /// <summary>
        /// Nothing listens on port 1 of loopback; Pooling=false keeps the attempt from reusing a
        /// pooled connection, and Connect Timeout=3 bounds the wait.
        /// </summary>
        [Fact]
        public void SqlServerIsJoinedToDatabaseHelper()
        {
            // No SQL Server runs here: the implementation opens its connection in the constructor,
            // so reaching it shows as the client's error for a closed port on this machine.
            Assert.Throws<System.Data.SqlClient.SqlException>(() => new DatabaseHelper(DatabaseHelper.DatabaseType.SqlServer,
                "Data Source=tcp:127.0.0.1,1;Connect Timeout=3;User Id=sa;Password=none;Pooling=false"));
        }
    }
}
