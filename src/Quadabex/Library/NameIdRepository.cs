/*
 * Looks up and adds rows of a name table through the repository base, and maps Ids in a zipped
 * export to the Ids of local rows with the same name. CustomEntityMapperBuilder and Import both
 * return early when the zip is missing. Otherwise they decompress it, deserialize each exported
 * JSON file as a list of name entities, and delete the expanded folder afterwards. The mapper
 * fills the Id map held by the base class, while Import adds every exported row locally.
 */
using Dapper;
using Quadabex.Library.Extended;
using Quadabex.Library.Extended.Helpers;
using static Quadabex.Library.PjUtility.Runtime;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Quadabex.Library
{
    public class NameIdRepository : RepositoryBase<NameIdEntity>, IRepositoryBase<NameIdEntity>
    {
        public NameIdRepository(DatabaseHelper databaseHelper, string tableName)
            : base(databaseHelper, tableName, "Name", "Name", 100) { }
        public NameIdRepository(string connectionString, DatabaseHelper.DatabaseType databaseType, string tableName)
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
            // The table name is written into the SQL text, while the id is bound as a Dapper
            // parameter.
            return _dbHelper.DbHelper.Connection.Query<NameIdEntity>($"Select * from {EntityName} where Id = @id", new { id = data });
        }


        public void CustomEntityMapperBuilder(string serializedFilesPath, bool refresh = false)
        {
            if (!File.Exists(PathToExportedZipFile(serializedFilesPath))) return;

            // Without refresh, a map that already has entries is kept and the export is not read.
            // With refresh the map is replaced by an empty one first.
            if (!refresh && _entityMapperBetweenServer.Count > 0)
            {
                return;
            }

            if (refresh)
            {
                _entityMapperBetweenServer = new Dictionary<int, int>();
            }

            IoHelperExtended.DeCompress(PathToExportedZipFile(serializedFilesPath));

            foreach (var file in ExportedFiles(serializedFilesPath))
            {
                Logger.Log("Expanding exported file to get the inter links:" + file);
                var expanded = SerializationHelper.DeSerializeFromJsonFile<IEnumerable<NameIdEntity>>(file);

                // Dapper expands the bound list into an IN list, so one query per file fetches
                // every local row whose name appears in that file.
                IEnumerable<NameIdEntity> dataStore = _dbHelper.DbHelper.Connection.Query<NameIdEntity>($"Select * from {_tableName} WHERE [Name] in @names", new { names = expanded.Select(s => s.Name).ToList() });

                expanded.Iter(d =>
                {
                    // An exported name with no local row is left out of the map.
                    var local = dataStore.Where(e => e.Name == d.Name).FirstOrDefault();
                    // Example: an exported row with Id 7 named X and a local row with Id 3 named X
                    // give the entry 7 to 3. When several local rows share a name, the first one
                    // found is used.
                    if (local != null) _entityMapperBetweenServer.AddOrUpdate(d.Id, local.Id);
                });
            }

            // This runs only after every file is read, so if reading a file throws, the expanded
            // folder stays on disk.
            IoHelper.RecursiveDeleteFolder(PathToExportedFolder(serializedFilesPath));
        }

        public override void Import(string parentFolder)
        {
            if (!File.Exists(PathToExportedZipFile(parentFolder))) return;

            IoHelperExtended.DeCompress(PathToExportedZipFile(parentFolder));

            foreach (var file in ExportedFiles(parentFolder))
            {
                var values = SerializationHelper.DeSerializeFromJsonFile<IEnumerable<NameIdEntity>>(file);
                values.Iter(item =>
                {
                    Add(item, true);
                });
            }

            IoHelper.RecursiveDeleteFolder(PathToExportedFolder(parentFolder));
        }
    }
}
