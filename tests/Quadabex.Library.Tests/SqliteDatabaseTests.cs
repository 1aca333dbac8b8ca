using System;
using System.Data;
using System.IO;
using Quadabex.Library;
using Xunit;

namespace Quadabex.Library.Tests
{
    public class SqliteDatabaseTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qtest-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public void SqLiteCreatesTheFileInANewFolderAndRunsCommands()
        {
            var file = Path.Combine(_folder, "new", "data.db");
            var db = new DatabaseHelper(DatabaseHelper.DatabaseType.SqLite, file).DbHelper;

            Assert.True(File.Exists(file));
            Assert.True(db.CanConnect);
            db.ExecuteNonQuery("CREATE TABLE People (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT)");
            Assert.Equal(1, db.ExecuteNonQuery("INSERT INTO People (Name) VALUES ('Ann')"));
            Assert.Equal("1", db.ExecuteScalar("SELECT count(*) FROM People", CommandType.Text));
        }
    }
}
