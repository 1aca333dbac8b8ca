/*
 * Provides a generic table repository over a SQLite connection reached through a DatabaseHelper,
 * building SQL text from the table name and two comma-separated column lists given at
 * construction. The insert columns drive the INSERT and UPDATE statements. The find columns drive
 * the duplicate lookup in Find, which Add and Update both use to decide between inserting a row
 * and reusing an existing one. Reads map Select * results to entity objects, and the synchronous
 * members block on the async connection calls. Export writes the table page by page to JSON files
 * and zips them, and LoadExportedContentIntoDeserializedObject reads such a zip back into a shared
 * bag.
 */
using Quadabex.Library.Extended.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Quadabex.Library.Datastore.Repository
{
    /// <summary>
    /// T must expose a settable Id, which Add, Update and Delete treat as the table's key column.
    /// </summary>
    public class RepositorySqliteNetBase<T> where T : IStoreBaseEntity, new()
    {
        protected string _tableName;
        protected string[] _connectionString;
        /// <summary>
        /// Builds a fresh DatabaseHelper on every read, reusing the current helper's database type
        /// with the stored connection strings; with the first constructor _connectionString is
        /// never set, so the new helper gets null.
        /// </summary>
        protected DatabaseHelper _dbHelperThreadSafe => new DatabaseHelper(_dbHelper.DbHelper.DatabaseType, _connectionString);

        /// <summary>
        /// Column names in the order their values are bound to the ? placeholders of INSERT and
        /// UPDATE.
        /// </summary>
        protected string[] _insertColumnCollection;
        /// <summary>
        /// Columns that together identify a duplicate row; Find requires all of them to have a
        /// value.
        /// </summary>
        protected string[] _findColumnCollection;
        protected readonly object _lock = new object();
        protected int _exportPageSize;

        public DatabaseHelper _dbHelper;
        /// <summary>
        /// Replaced with an empty dictionary whenever exported content is reloaded with
        /// reInitialize.
        /// </summary>
        public Dictionary<int, int> _entityMapperBetweenServer = new Dictionary<int, int>();
        /// <summary>
        /// Filled from exported JSON files; once it holds items, a later load is skipped unless
        /// reInitialize is true.
        /// </summary>
        public ConcurrentBag<T> _exportedModelDeserialized = new ConcurrentBag<T>();

        /// <summary>
        /// Uses an existing helper; the column lists are split on commas and trimmed, so "Name,
        /// Value" becomes Name and Value.
        /// </summary>
        public RepositorySqliteNetBase(DatabaseHelper databaseHelper, string entityName, string insertColumns, string findColumnCollection, int exportPageSize = 100)
        {
            _dbHelper = databaseHelper;
            _tableName = entityName;
            _insertColumnCollection = StringEx.SplitAndTrim(insertColumns, ",").ToArray();
            _findColumnCollection = StringEx.SplitAndTrim(findColumnCollection, ",").ToArray();
            _exportPageSize = exportPageSize;
        }

        /// <summary>
        /// Creates its own helper from the database type and connection strings, and keeps the
        /// strings for _dbHelperThreadSafe.
        /// </summary>
        public RepositorySqliteNetBase(string[] connectionString, DatabaseHelper.DatabaseType databaseType, string tableName,
            string insertColumns, string findColumnCollection, int exportPageSize = 100)
        {
            _connectionString = connectionString;
            _dbHelper = new DatabaseHelper(databaseType, connectionString);

            _tableName = tableName;
            _insertColumnCollection = StringEx.SplitAndTrim(insertColumns, ",").ToArray();
            _findColumnCollection = StringEx.SplitAndTrim(findColumnCollection, ",").ToArray();
            _exportPageSize = exportPageSize;
        }

        /// <summary>
        /// Clearing the cache forces Table to read the schema again from the database.
        /// </summary>
        public DataTable GenerateNewSchema()
        {
            _dt = null;
            return Table;
        }

        /// <summary>
        /// It is focused on a single table only, SELECT * from Table
        /// If you need more than one table, please use override call, GetSchemaForTable(DbDataAdapter)
        /// </summary>
        public DataTable Table
        {
            get
            {
                // The schema is fetched once and cached in _dt until GenerateNewSchema clears it.
                if (_dt == null)
                {
                    _dt = _dbHelper.DbHelper.GetSchemaForTable(_dbHelper.DbHelper.GetDataAdapterForTable(_tableName, true, true));
                }
                return _dt;
            }
        }

        public void BulkInsert(DataTable dt)
        {
            _dbHelper.DbHelper.BulkInsert(dt, _tableName);
        }

        protected int GetTotalRowCount(string tableName)
        {
            // Runs the async scalar query on the thread pool and blocks on Result, so a failure
            // surfaces as an AggregateException.
            return Task.Run(() => _dbHelper.DbHelper.SqliteConnection.ExecuteScalarAsync<int>($"SELECT count(*) from {tableName}")).Result;
        }
        public int TotalCount => GetTotalRowCount(_tableName);

        public int ExportPageSize => _exportPageSize;

        public string EntityName => _tableName;

        private DataTable _dt;

        public IEnumerable<T> GetAll()
        {
            // Loads every row of the table into memory.
            return Task.Run(() => _dbHelper.DbHelper.SqliteConnection.QueryAsync<T>($"Select * from {_tableName}")).Result;
        }

        public async Task<IEnumerable<T>> GetAllAsync() => await _dbHelper.DbHelper.SqliteConnection.QueryAsync<T>($"Select * from {_tableName}");

        /// <summary>
        /// The paging clause comes from the PagingModel, keyed on the Id column.
        /// </summary>
        public IEnumerable<T> GetAll(PagingModel page)
            => Task.Run(() => _dbHelper.DbHelper.SqliteConnection.QueryAsync<T>($"Select * from {_tableName} {page.GetCurrentPageSqlStatement("Id")}")).Result;

        /// <summary>
        /// Returns default(T) when no row has that Id.
        /// </summary>
        public T GetById(int id) => Task.Run(() => _dbHelper.DbHelper.SqliteConnection.QueryAsync<T>($"Select * from {_tableName} where Id = {id}")).Result.FirstOrDefault();

        public async Task<IEnumerable<T>> GetAsync() => await _dbHelper.DbHelper.SqliteConnection.QueryAsync<T>($"Select * from {_tableName}");

        /// <summary>
        /// Materialises the whole table first; the returned IQueryable runs over the in-memory
        /// list.
        /// </summary>
        public IQueryable<T> Get() => Task.Run(() => _dbHelper.DbHelper.SqliteConnection.QueryAsync<T>($"Select * from {_tableName}")).Result.AsQueryable();

        /// <summary>
        /// The filter runs in memory after all rows are loaded, not in SQL.
        /// </summary>
        public IQueryable<T> Get(Expression<Func<T, bool>> filter) => Get().Where(filter);

        public async Task<IEnumerable<T>> GetAsync(Expression<Func<T, bool>> filter) => (await GetAsync()).AsQueryable().Where(filter);

        /// <summary>
        /// Returns the Id of the new row, or of the first existing match when the check finds one;
        /// with checkAlreadyExists false the row is always inserted.
        /// </summary>
        public virtual int Add(T data, bool checkAlreadyExists)
        {
            string insertQry;
            IEnumerable<T> exists = null;

            if (checkAlreadyExists) exists = Find(data);
            if (exists == null || exists.IsEmpty())
            {
                // With insert columns Name and Value this builds INSERT INTO tblSettings
                // (Name,Value) VALUES (?, ?).
                insertQry = $"INSERT INTO {_tableName} (" +
                            $"{string.Join(",", _insertColumnCollection)}) " +
                            $"VALUES ({string.Join(", ", _insertColumnCollection.Select(s => "?"))})";
                // ExecuteAsync returns the number of rows changed, so the new row's id is read
                // after the insert.
                Task.Run(() => _dbHelper.DbHelper.SqliteConnection.ExecuteAsync(insertQry,
                    TransformFromObject(data, _insertColumnCollection))).Wait();
                // The new Id is taken as the largest Id in the table and written back into data.
                data.Id = Task.Run(() => _dbHelper.DbHelper.SqliteConnection.ExecuteScalarAsync<int>($"SELECT Max(Id) FROM {_tableName}")).Result;
                return data.Id;
            }
            return exists.First().Id;
        }

        /// <summary>
        /// Reads the object's property values and returns them in the order of colCollection, so
        /// each value lines up with its ? placeholder.
        /// </summary>
        private object[] TransformFromObject(object obj, string[] colCollection)
        {
            var dict = obj.GetPropertyValuesV2();
            var objList = new List<object>();
            foreach (var item in colCollection)
            {
                objList.Add(dict[item]);
            }
            return objList.ToArray();
        }

        /// <summary>
        /// An Id of 0 means the row is located through Find: no match inserts it via Add, one match
        /// supplies its Id, and more than one throws. updateColumns narrows the SET list, matched
        /// ignoring case; when it is empty, every insert column is written.
        /// </summary>
        public virtual int Update(T data, params string[] updateColumns)
        {
            if (data.Id == 0)
            {
                var exists = Find(data);
                if (exists == null || (exists != null && exists.Count() == 0)) return Add(data, false);
                if (exists.Count() > 1)
                    throw new Exception("Cannot update record since there are more than one match on the same selection criteria");
                data.Id = exists.FirstOrDefault()?.Id ?? 0;
            }
            // SET columns keep the order of _insertColumnCollection, not of updateColumns, and
            // names outside the insert columns are dropped; with updateColumns "value" and Id 5
            // the statement is UPDATE tblSettings SET Value = ?  WHERE Id = ?.
            var updateQry = $"UPDATE {_tableName} " +
                            $"SET {string.Join(", ", _insertColumnCollection.Where(s => updateColumns.IsEmpty() || updateColumns.Any(u => u.EqualsIgnoreCase(s))).Select(s => $"{s} = ?"))}  WHERE Id = ?";
            // The same filter keeps the values aligned with the SET placeholders, and the Id is
            // appended last as text for the WHERE placeholder, giving parameters Value and "5" in
            // the example above.
            var transformedObj = TransformFromObject(data, _insertColumnCollection.Where(s => updateColumns.IsEmpty() || updateColumns.Any(u => u.EqualsIgnoreCase(s))).ToArray()).AddEx(data.Id.ToString()).ToArray();
            Task.Run(() =>
                _dbHelper.DbHelper.SqliteConnection.QueryAsync<T>(updateQry, transformedObj))
                .Wait();
            return data.Id;
        }

        /// <summary>
        /// The id is bound as a parameter rather than placed in the SQL text.
        /// </summary>
        public virtual void Delete(string id) => Task.Run(() =>
            _dbHelper.DbHelper.SqliteConnection.QueryAsync<T>($"DELETE FROM {_tableName} where Id = ?", id)).Wait();

        /// <summary>
        /// Removes every row of the table.
        /// </summary>
        public virtual void DeleteAll() => Task.Run(() =>
            _dbHelper.DbHelper.SqliteConnection.QueryAsync<T>($"DELETE FROM {_tableName}")).Wait();

        public virtual void Add(IEnumerable<T> data, bool checkAlreadyExists)
        {
            // A null sequence is ignored; each item goes through the single-row Add, so duplicates
            // are checked item by item.
            if (data == null) return;
            foreach (var item in data)
            {
                Add(item, checkAlreadyExists);
            }
        }

        public virtual IEnumerable<T> Find(T data)
        {
            // Only a string property can make GetPropertyValue return null, so this throws when a
            // string find column is null and other types always pass; the quoted text serves only
            // this test, while the query binds raw values from TransformFromObject.
            if (_findColumnCollection.Any(a => GetPropertyValue(data, a) == null)) throw new Exception("All the specified find column should have a value");

            // Each find column becomes an equality test, joined with AND, for example where (Name
            // = ?).
            var findQry = $"Select * from {_tableName} where {string.Join(" AND ", _findColumnCollection.Select(s => $"({s} = ?)"))}";
            return Task.Run(() =>
                _dbHelper.DbHelper.SqliteConnection.QueryAsync<T>(findQry, TransformFromObject(data, _findColumnCollection))).Result;
        }

        /// <summary>
        /// The condition text is appended after WHERE as given, so it must be valid SQL for this
        /// table.
        /// </summary>
        public virtual IEnumerable<T> Where(string condition) =>
            Task.Run(() => _dbHelper.DbHelper.SqliteConnection.QueryAsync<T>(
                $"Select * from {_tableName} WHERE {condition}")).Result;

        /// <summary>
        /// Formats a property as SQL literal text, with the format chosen by the property's CLR
        /// type name.
        /// </summary>
        private string GetPropertyValue(T data, string propertyName, bool includeTimeTrim = true, string quotesDate = "'")
        {
            var type = ObjectEx.GetProperty(data, propertyName).PropertyType.Name;
            switch (type)
            {
                // Single quotes are doubled before the value is wrapped, so it's becomes 'it''s'.
                case "String":
                    // A null string gives null, which is what Find's null test looks for.
                    return data.GetPropertyValue<string>(propertyName)?.Replace("'", "''").SurroundWith("'");
                case "Double":
                    return data.GetPropertyValue<double>(propertyName).ToString();
                case "Single":
                    return data.GetPropertyValue<float>(propertyName).ToString();
                // Booleans are quoted, giving 'True' or 'False'.
                case "Boolean":
                    return $"'{data.GetPropertyValue<bool>(propertyName)}'";
                case "Decimal":
                    return data.GetPropertyValue<decimal>(propertyName).ToString();
                case "Int32":
                    return data.GetPropertyValue<int>(propertyName).ToString();
                case "Int64":
                    return data.GetPropertyValue<long>(propertyName).ToString();
                case "DateTime":
                    // Names ending in Time keep the full value, and names ending in Date keep only
                    // the short date when includeTimeTrim is true; any other DateTime name breaks
                    // out to the quoted fallback at the end.
                    if (propertyName.EndsWith("Time") || propertyName.EndsWith("time"))
                        return $"{quotesDate}{data.GetPropertyValue<DateTime>(propertyName)}{quotesDate}";
                    else if ((propertyName.EndsWith("Date") || propertyName.EndsWith("date")) && includeTimeTrim)
                        return quotesDate + data.GetPropertyValue<DateTime>(propertyName).ToShortDateString() + quotesDate;
                    else if ((propertyName.EndsWith("Date") || propertyName.EndsWith("date")) && !includeTimeTrim)
                        return $"{quotesDate}{data.GetPropertyValue<DateTime>(propertyName)}{quotesDate}";
                    else break;
                // Any other type is read as a string and wrapped in single quotes.
                default:
                    return "'" + data.GetPropertyValue<string>(propertyName) + "'";
            }
            return "'" + data.GetPropertyValue<string>(propertyName) + "'";
        }

        /// <summary>
        /// Clears any earlier export folder, writes the rows page by page as JSON files, zips the
        /// folder to a zip named after the table beside it, then deletes the folder.
        /// </summary>
        public virtual void Export(string parentFolder)
        {
            var exportRoot = Path.Combine(parentFolder, _tableName);
            if (Directory.Exists(exportRoot)) IoHelper.RecursiveDeleteFolder(exportRoot);
            IoHelper.CreateDirectory(exportRoot);
            var total = TotalCount;
            var pager = new PagingModel() { TotalItems = total, PageSize = ExportPageSize };
            var totalPages = pager.TotalPagesAvailable;
            var count = 0;
            // With MaxDegreeOfParallelism 1 the pages run one at a time; the lock guards only the
            // progress counter.
            Parallel.For(0, totalPages, new ParallelOptions { MaxDegreeOfParallelism = 1 }, i =>
            {
                lock (_lock) { count++; }
                // Parallel.For counts from 0 but PagingModel pages start at 1, so the file ending
                // in 0.json holds page 1.
                var pageT = new PagingModel() { TotalItems = total, PageSize = ExportPageSize, Page = (i + 1) };
                PjUtility.Log($"Trying to read {count} of {totalPages}");
                var fileName = Path.Combine(exportRoot, $"{_tableName}{i}.json");
                var data = GetAll(pageT);
                // Empty pages produce no file.
                if (data.Count() > 0)
                {
                    PjUtility.Log($"Writing data to file: {fileName}");
                    data.SerializeToJson(fileName);
                }
            });
            // Deleting the folder after zipping leaves only the zip in parentFolder.
            IoHelper.CompressFolder(exportRoot, Path.Combine(parentFolder, $"{_tableName}.zip"));
            IoHelper.RecursiveDeleteFolder(exportRoot);
        }

        public virtual void Import(string export)
        {

        }

        /// <summary>
        /// Reads one exported JSON file back into a sequence of entities.
        /// </summary>
        public IEnumerable<T> DeSerializeData(string file)
        {
            return SerializationHelper.DeSerializeFromJsonFile<IEnumerable<T>>(file, false);
        }

        /// <summary>
        /// These paths match the names Export uses for its zip and its working folder.
        /// </summary>
        protected string PathToExportedZipFile(string exportParentFolder) => Path.Combine(exportParentFolder, $"{_tableName}.zip");
        protected string PathToExportedFolder(string exportParentFolder) => Path.Combine(exportParentFolder, _tableName);
        protected IEnumerable<string> ExportedFiles(string exportParentFolder) => Directory.EnumerateFiles(PathToExportedFolder(exportParentFolder), "*.json");

        /// <summary>
        /// Without reInitialize, a bag that already holds items is kept and nothing is read; with
        /// it, the bag and the mapper start empty. A missing zip leaves the bag unchanged.
        /// </summary>
        protected void LoadExportedContentIntoDeserializedObject(string exportParentFolder, bool reInitialize = false)
        {
            if (reInitialize)
            {
                _exportedModelDeserialized = new ConcurrentBag<T>();
                _entityMapperBetweenServer = new Dictionary<int, int>();
            }
            else
            {
                if (_exportedModelDeserialized.Count > 0) return;
            }

            if (!File.Exists(PathToExportedZipFile(exportParentFolder))) return;

            IoHelperExtended.DeCompress(PathToExportedZipFile(exportParentFolder));
            // Items from every JSON file in the table's export folder are added to the same bag.
            foreach (var file in ExportedFiles(exportParentFolder))
            {
                SerializationHelper.DeSerializeFromJsonFile<IEnumerable<T>>(file, false).Iter(m => _exportedModelDeserialized.Add(m));
            }
        }
    }
}
