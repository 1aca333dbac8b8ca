/*
 * Provides the name table over the SQLite-net repository base. Names are added through the base
 * Add, Ids are looked up through the base Get with a predicate, and SchemaScript returns the
 * table's creation SQL for a given database version.
 */
using Dapper;
using Quadabex.Library.Extended;
using Quadabex.Library.Extended.Helpers;
using static Quadabex.Library.PjUtility.Runtime;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using Quadabex.Library.Datastore.Repository;

namespace Quadabex.Library
{
    public class NameIdSqliteRepository : RepositorySqliteNetBase<NameIdEntity>, IRepositoryBase<NameIdEntity>, IRepositoryBaseAppExtension
    {
        public NameIdSqliteRepository(DatabaseHelper databaseHelper, string tableName)
            : base(databaseHelper, tableName, "Name", "Name", 100) { }
        public NameIdSqliteRepository(string connectionString, DatabaseHelper.DatabaseType databaseType, string tableName)
            : base(new string[] { connectionString }, databaseType, tableName, "Name", "Name", 100) { }


        /// <summary>
        /// Add a name returns id
        /// </summary>
        public int Add(string value)
        {
            return base.Add(new NameIdEntity() { Name = value }, true);
        }


        /// <summary>
        /// find by id
        /// </summary>
        public IEnumerable<NameIdEntity> FindById(int data)
        {
            return Get(f => f.Id == data);
        }


        public string SchemaScript(int dbVersion)
        {
            StringBuilder scriptBuilder = new StringBuilder();

            // Only a version of 0 or below gets the CREATE TABLE; for example, version 1 returns
            // an empty string.
            if (dbVersion <= 0)
            {
                // AUTOINCREMENT stops SQLite from reusing the Ids of deleted rows, and Name has no
                // unique constraint, so the schema allows duplicate names.
                scriptBuilder.Append($@"CREATE TABLE [{_tableName}] (
	                                [Id]	INTEGER NOT NULL UNIQUE,
	                                [Name]  TEXT,
	                                PRIMARY KEY([Id] AUTOINCREMENT)
                                    );");
            }

            return scriptBuilder.ToString();
        }
    }
}
