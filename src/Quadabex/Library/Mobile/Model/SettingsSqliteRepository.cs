/*
 * Stores named text settings in tblSettings through RepositorySqliteNetBase, writing Name and
 * Value and using Name alone to find existing rows. Add(name, value) asks the base to check for an
 * existing row first, so adding a stored name returns that row's Id instead of inserting again.
 * Update(name, value) starts with Id 0, so the base finds the row by Name and then updates it, or
 * inserts it when none exists.
 */
using Quadabex.Library.Datastore.Repository;
using System.Linq;
using System.Text;
using static Quadabex.Library.IoHelper;

namespace Quadabex.Library.Mobile.Model
{
    public class SettingsSqliteRepository : RepositorySqliteNetBase<Settings>, IRepositoryBase<Settings>, IRepositoryBaseAppExtension
    {
        public SettingsSqliteRepository(DatabaseHelper databaseHelper) : base(databaseHelper, "tblSettings",
                            $"{nameof(Settings.Name)}, {nameof(Settings.Value)}", $"{nameof(Settings.Name)}")
        { }

        public int Add(string name, string value) => Add(new Settings { Name = name, Value = value }, true);
        public int Update(string name, string value) => Update(new Settings { Name = name, Value = value });

        /// <summary>
        /// Reads the whole table and filters in memory; names match ignoring case, and a missing
        /// setting gives an empty string.
        /// </summary>
        public string GetValue(string name) => Get(s => s.Name.EqualsIgnoreCase(name))?.FirstOrDefault()?.Value ?? "";

        public string SchemaScript(int databaseVersion)
        {
            var sb = new StringBuilder();
            // Only version zero or below produces the CREATE TABLE script; later versions get an
            // empty string.
            if (databaseVersion <= 0)
            {
                sb.Append($@"CREATE TABLE [{_tableName}] (
	                                [Id]	INTEGER NOT NULL UNIQUE,
	                                [Name]  TEXT,
                                    [Value] TEXT,
	                                PRIMARY KEY([Id] AUTOINCREMENT)
                                    );");
            }
            return sb.ToString();
        }
    }
}
