/*
 * Gives generic data access to one table through Dapper, for entities whose Id the code reads and
 * writes as an int. Reads run plain SELECT statements. Add and Update build INSERT and UPDATE
 * statements from the configured insert columns: on SQLite they inline literal values through
 * GetPropertyValue, and on other databases they pass the entity as Dapper @ parameters. Find
 * matches on the configured find columns, and Add and Update use it to detect rows that already
 * exist. Export writes the table page by page as JSON files into a zip, and
 * LoadExportedContentIntoDeserializedObject unpacks that zip into the shared
 * _exportedModelDeserialized bag.
 */
using Dapper;
using Quadabex.Library.Extended.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using static Quadabex.Library.DatabaseHelper;

namespace Quadabex.Library
{
    public class RepositoryBase<T> where T : IStoreBaseEntity
    {
        /// <summary>
        /// Shared by every query method; each call opens its own connection through it.
        /// </summary>
        public DatabaseHelper _dbHelper;
        protected string _tableName;
        /// <summary>
        /// Only the connection-string constructor sets this, so after the other constructor
        /// _dbHelperThreadSafe receives null here.
        /// </summary>
        protected string[] _connectionString;
        protected int _exportPageSize;
        /// <summary>
        /// Each name is used as a table column and also as an entity property name, both for Dapper
        /// @ parameters and for GetPropertyValue, so it must match in both places.
        /// </summary>
        protected string[] _insertColumnCollection;
        /// <summary>
        /// Columns that Find compares; Find throws unless every one of them has a non-null value on
        /// the entity.
        /// </summary>
        protected string[] _findColumnCollection;
        protected readonly object _lock = new object();
        /// <summary>
        /// Builds a fresh DatabaseHelper on every read, with the shared helper's database type and
        /// _connectionString, so callers do not share one instance.
        /// </summary>
        protected DatabaseHelper _dbHelperThreadSafe
        {
            get
            {
                return new DatabaseHelper(_dbHelper.DbHelper.DatabaseType, _connectionString);
            }
        }

        /// <summary>
        /// Replaced together with the bag when LoadExportedContentIntoDeserializedObject is called
        /// with reInitialize set.
        /// </summary>
        public Dictionary<int, int> _entityMapperBetweenServer = new Dictionary<int, int>();

        /// <summary>
        /// Filled by LoadExportedContentIntoDeserializedObject; a non-empty bag makes later loads
        /// without reInitialize return at once.
        /// </summary>
        public ConcurrentBag<T> _exportedModelDeserialized = new ConcurrentBag<T>();

        /// <summary>
        /// Column lists are split on commas and trimmed, so "Name, Code" becomes ["Name", "Code"].
        /// </summary>
        public RepositoryBase(DatabaseHelper databaseHelper, string entityName, string insertColumns, string findColumnCollection, int exportPageSize = 100)
        {
            _dbHelper = databaseHelper;
            _tableName = entityName;
            _insertColumnCollection = StringEx.SplitAndTrim(insertColumns, ",").ToArray();
            _findColumnCollection = StringEx.SplitAndTrim(findColumnCollection, ",").ToArray();
            _exportPageSize = exportPageSize;
        }

        public RepositoryBase(string[] connectionString, DatabaseHelper.DatabaseType databaseType, string tableName, string insertColumns, string findColumnCollection, int exportPageSize = 100)
        {
            _connectionString = connectionString;
            _dbHelper = new DatabaseHelper(databaseType, connectionString);
            _tableName = tableName;
            _insertColumnCollection = StringEx.SplitAndTrim(insertColumns, ",").ToArray();
            _findColumnCollection = StringEx.SplitAndTrim(findColumnCollection, ",").ToArray();
            _exportPageSize = exportPageSize;
        }

        /// <summary>
        /// Schema cache behind Table, built on first read.
        /// </summary>
        DataTable _dt;

        /// <summary>
        /// Clearing the cache makes the Table getter query the schema again, and the fresh table is
        /// returned.
        /// </summary>
        public DataTable GenerateNewSchema()
        {
            _dt = null;
            return Table;
        }

        public DataTable Table
        {
            get
            {
                if (_dt == null)
                {
                    // The schema comes from a data adapter for the table; both flags are passed
                    // straight through to the helper.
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
            using (var database = _dbHelper.DbHelper.PipeOpenConnection())
            {
                return database.ExecuteScalar<int>("SELECT count(*) from " + tableName);
            }
        }

        public int ExportPageSize
        {
            get
            {
                return _exportPageSize;
            }
        }

        public int TotalCount
        {
            get
            {
                return GetTotalRowCount(_tableName);
            }
        }

        public string EntityName
        {
            get
            {
                return _tableName;
            }
        }

        public IEnumerable<T> GetAll(PagingModel page)
        {
            using (var database = _dbHelper.DbHelper.PipeOpenConnection())
            {
                // The paging clause comes from the PagingModel, is given "Id" as its column and is
                // appended after the table name.
                return database.Query<T>("Select * from " + _tableName + " " + page.GetCurrentPageSqlStatement("Id"));
            }
        }

        public IQueryable<T> Get()
        {
            using (var database = _dbHelper.DbHelper.PipeOpenConnection())
            {
                // Every row is loaded before AsQueryable, so later LINQ operators run in memory
                // and not in SQL.
                return database.Query<T>("Select * from " + _tableName).AsQueryable();
            }
        }

        public IQueryable<T> Get(Expression<Func<T, Boolean>> filter)
        {
            // The filter runs in memory over the full row set that Get loaded.
            return Get().Where(filter);
        }

        public async Task<IEnumerable<T>> GetAllAsync()
        {
            using (var connection = _dbHelper.DbHelper.PipeOpenConnection())
            {
                return await connection.QueryAsync<T>("Select * from " + _tableName);
            }
        }

        public IEnumerable<T> GetAll()
        {
            using (var connection = _dbHelper.DbHelper.PipeOpenConnection())
            {
                return connection.Query<T>("Select * from " + _tableName);
            }
        }

        public T GetById(int id)
        {
            using (var connection = _dbHelper.DbHelper.PipeOpenConnection())
            {
                // The int id is formatted straight into the SQL text; FirstOrDefault gives
                // default(T) when no row matches.
                return connection.Query<T>(String.Format("Select * from {0} where Id = {1}", _tableName, id)).FirstOrDefault();
            }
        }

        /// <summary>
        /// With checkAlreadyExists false, checkExists stays null and a row is always inserted. When
        /// a match exists, that match's Id is returned, nothing is inserted and data.Id is left
        /// unchanged.
        /// </summary>
        public virtual int Add(T data, bool checkAlreadyExists)
        {
            IEnumerable<T> checkExists = null;
            if (checkAlreadyExists)
            {
                checkExists = Find(data);
            }

            if (checkExists == null || checkExists.IsEmpty())
            {
                if (_dbHelper.DbHelper.DatabaseType == DatabaseType.SqLite)
                {
                    // Values are inlined as SQL literals, in the order of _insertColumnCollection,
                    // through GetPropertyValue.
                    var sqliteInsertStatement = @"INSERT INTO " + _tableName + @"
                        (" + string.Join(",", _insertColumnCollection) + @") 
                        VALUES 
                        (" + string.Join(",", _insertColumnCollection.Select(s => GetPropertyValue(data, s, true, "'"))) + ");";

                    _dbHelper.DbHelper.ExecuteNonQuery(sqliteInsertStatement, CommandType.Text, null, true);
                    // The new Id is taken as the largest Id in the table after the insert and is
                    // written back onto the entity.
                    data.Id = _dbHelper.DbHelper.ExecuteScalar("SELECT Max(Id) FROM " + _tableName, CommandType.Text, null).ToInteger();
                    return data.Id;
                }
                else
                {
                    // This branch runs only for non-SQLite databases, so the conditional always
                    // appends the SCOPE_IDENTITY select, and the statement returns the new
                    // identity in the same batch.
                    var insertStatement = @"INSERT INTO " + _tableName + @"
                        (" + string.Join(",", _insertColumnCollection) + @") 
                        VALUES 
                        (" + string.Join(",", _insertColumnCollection.Select(s => "@" + s)) + "); " +
                            (_dbHelper.DbHelper.DatabaseType == DatabaseType.SqLite ? "select last_insert_rowid()" :
                                    "SELECT CAST(SCOPE_IDENTITY() AS BIGINT)");

                    using (var database = _dbHelper.DbHelper.PipeOpenConnection())
                    {
                        // Dapper binds each @column from the entity's properties, and Single
                        // expects exactly one identity row.
                        data.Id = database.Query<int>(insertStatement, data).Single();
                    }
                    return data.Id;
                }
            }
            else
            {
                return checkExists.First().Id;
            }
        }

        /// <summary>
        /// When Id is 0, the row is first looked up through Find: no match inserts through Add,
        /// more than one match throws, and one match supplies the Id. With empty updateColumns
        /// every insert column is set. Names in updateColumns are matched case-insensitively, so
        /// ("name") updates only Name, and names that are not insert columns are ignored.
        /// </summary>
        public virtual int Update(T data, params string[] updateColumns)
        {
            if (data.Id == 0)
            {
                var checkExists = Find(data);
                if (checkExists == null || (checkExists != null && checkExists.Count() == 0))
                {
                    // Returns the new Id at once; no UPDATE runs for a freshly inserted row.
                    return this.Add(data, false);
                }
                else if (checkExists.Count() > 1)
                {
                    throw new Exception("Cannot update record since there are more than one match on the same selection criteria");
                }
                else
                {
                    data.Id = checkExists.FirstOrDefault()?.Id ?? 0;
                }
            }

            if (_dbHelper.DbHelper.DatabaseType == DatabaseType.SqLite)
            {
                // The Id also goes through GetPropertyValue; an Int32 Id becomes a bare number,
                // such as WHERE Id = 42.
                var updateStatement = @"UPDATE " + _tableName + @" 
                        SET " + string.Join(", ", _insertColumnCollection.Where(s => updateColumns.IsEmpty() || updateColumns.Any(u => u.EqualsIgnoreCase(s))).Select(s => s + " = " + GetPropertyValue(data, s, true, "'"))) + @"
                        WHERE Id = " + GetPropertyValue(data, "Id", true, "'");

                _dbHelper.DbHelper.ExecuteNonQuery(updateStatement, CommandType.Text, null, true);
            }
            else
            {
                var updateStatement = @"UPDATE " + _tableName + @" 
                        SET " + string.Join(", ", _insertColumnCollection.Where(s => updateColumns.IsEmpty() || updateColumns.Any(u => u.EqualsIgnoreCase(s))).Select(s => s + " = @" + s)) + @"
                        WHERE Id = @Id";

                using (var database = _dbHelper.DbHelper.PipeOpenConnection())
                {
                    // The UPDATE is run through Query, and its result is discarded.
                    database.Query(updateStatement, data);
                }
            }
            return data.Id;
        }

        public virtual void Delete(string id)
        {
            using (var connection = _dbHelper.DbHelper.PipeOpenConnection())
            {
                // The id string is passed as a Dapper parameter.
                connection.Query("DELETE FROM " + _tableName + " where Id = @Id", new { Id = id });
            }
        }

        public virtual void DeleteAll()
        {
            using (var connection = _dbHelper.DbHelper.PipeOpenConnection())
            {
                connection.Query("DELETE FROM " + _tableName);
            }
        }

        public virtual void Add(IEnumerable<T> data, bool checkAlreadyExists)
        {
            // A null sequence is ignored instead of throwing.
            if (data == null)
            {
                return;
            }

            // Items are added one at a time, each with its own existence check and insert.
            foreach (var d in data)
                Add(d, checkAlreadyExists);
        }

        public virtual IEnumerable<T> Find(T data)
        {
            // Checks every find column before any SQL is built, so a partly filled entity fails
            // early.
            if (_findColumnCollection.Any(a => data.GetPropertyValue<object>(a) == null))
            {
                throw new Exception("All the specified find column should have a value");
            }

            if (_dbHelper.DbHelper.DatabaseType == DatabaseType.SqLite)
            {
                // With find columns "Code,Name", Code "A1" and Name "X", this gives ('A1' IS NULL
                // OR Code = 'A1') AND ('X' IS NULL OR Name = 'X').
                var findStatement = "Select * from " + _tableName + " where " + string.Join(" AND ", _findColumnCollection.Select(s => "(" + GetPropertyValue(data, s, true, "'") + " IS NULL OR " + s + " = " + GetPropertyValue(data, s, true, "'") + ")"));

                using (var database = _dbHelper.DbHelper.PipeOpenConnection())
                {
                    return database.Query<T>(findStatement);
                }
            }
            else
            {
                // Same shape as the SQLite text, but Dapper binds each @column from the entity.
                var findStatement = "Select * from " + _tableName + " where " + string.Join(" AND ", _findColumnCollection.Select(s => "(@" + s + " IS NULL OR " + s + " = @" + s + ")"));

                using (var database = _dbHelper.DbHelper.PipeOpenConnection())
                {
                    return database.Query<T>(findStatement, data);
                }
            }
        }

        public virtual IEnumerable<T> Where(string condition)
        {
            using (var database = _dbHelper.DbHelper.PipeOpenConnection())
            {
                // The condition text is appended verbatim after WHERE, so it must be valid SQL for
                // the target database.
                return database.Query<T>("Select * from " + _tableName + " WHERE " + condition);
            }
        }

        /// <summary>
        /// Chooses the literal by the property's CLR type name. A string such as O'Brien becomes
        /// 'O''Brien', and a null string becomes an empty quoted string. A Boolean becomes 'True'
        /// or 'False'.
        /// </summary>
        string GetPropertyValue(T data, string propertyName, bool includeTimeTrim = true, string quotesDate = "'")
        {
            switch (data.GetProperty(propertyName).PropertyType.Name)
            {
                case "String":
                    return "'" + data.GetPropertyValue<string>(propertyName)?.Replace("'", "''") + "'";

                // Numbers take the invariant form, as SQL reads them whatever the machine's culture.
                case "Double":
                    return data.GetPropertyValue<double>(propertyName).ToString(CultureInfo.InvariantCulture);

                case "Single":
                    return data.GetPropertyValue<float>(propertyName).ToString(CultureInfo.InvariantCulture);

                case "Boolean":
                    return string.Format("'{0}'", data.GetPropertyValue<bool>(propertyName));

                case "Decimal":
                    return data.GetPropertyValue<decimal>(propertyName).ToString(CultureInfo.InvariantCulture);

                case "Int32":
                    // Integers use the current culture's ToString; without grouping this gives
                    // plain digits.
                    return data.GetPropertyValue<int>(propertyName).ToString();

                case "Int64":
                    return data.GetPropertyValue<Int64>(propertyName).ToString();

                case "DateTime":
                    // Names ending in Time keep the full date and time, in the current culture's
                    // default format.
                    if (propertyName.EndsWith("Time") || propertyName.EndsWith("time"))
                    {
                        return string.Format("{0}{1}{2}", quotesDate, data.GetPropertyValue<DateTime>(propertyName), quotesDate);
                    }
                    else if ((propertyName.EndsWith("Date") || propertyName.EndsWith("date")) && includeTimeTrim == true)
                    {
                        // With trimming on, names ending in Date keep only the short date string
                        // of the current culture.
                        return quotesDate + data.GetPropertyValue<DateTime>(propertyName).ToShortDateString() + quotesDate;
                    }
                    else if ((propertyName.EndsWith("Date") || propertyName.EndsWith("date")) && includeTimeTrim == false)
                    {
                        return string.Format("{0}{1}{2}", quotesDate, data.GetPropertyValue<DateTime>(propertyName), quotesDate);
                    }

                    // A DateTime whose name ends in neither Time nor Date falls through to the
                    // generic quoted string below.
                    break;
            }
            // Also reached by every type not listed above: the value is read as a string, its
            // single quotes are doubled and it is wrapped in single quotes.
            return "'" + data.GetPropertyValue<string>(propertyName)?.Replace("'", "''") + "'";
        }


        /// <summary>
        /// Any earlier export folder for the table is deleted first. Each page goes into its own
        /// JSON file, the folder is zipped to &lt;table&gt;.zip beside it, and the folder is then
        /// removed.
        /// </summary>
        public virtual void Export(string parentFolder)
        {
            string fullPath = Path.Combine(parentFolder, _tableName);
            if (Directory.Exists(fullPath))
            {
                IoHelper.RecursiveDeleteFolder(fullPath);
            }
            IoHelper.CreateDirectory(fullPath);

            int count = 0;
            // Total rows and page count are computed once up front, and every page request reuses
            // them.
            int total = TotalCount;
            var totalPages = new PagingModel()
            {
                TotalItems = total,
                PageSize = ExportPageSize
            }.TotalPagesAvailable;

            // MaxDegreeOfParallelism 1 makes the pages run one after another; the lock still
            // guards the shared counter.
            Parallel.For(0, totalPages, new ParallelOptions { MaxDegreeOfParallelism = 1 }, (i) =>
               {
                   lock (_lock)
                   {
                       count++;
                   }
                   // Page numbers start at 1 while the loop index starts at 0.
                   var page = new PagingModel()
                   {
                       TotalItems = total,
                       PageSize = ExportPageSize,
                       Page = i + 1
                   };
                   PjUtility.Log(string.Format("Trying to read {0} of {1}", count, totalPages));
                   // File names use the zero-based index, so the first page of table Orders
                   // becomes Orders0.json.
                   string file = Path.Combine(fullPath, string.Format("{0}{1}.json", _tableName, i));
                   var data = GetAll(page);
                   // Empty pages produce no file.
                   if (data.Count() > 0)
                   {
                       PjUtility.Log("Writing data to file: " + file);
                       data.SerializeToJson(file);
                   }
               });
            // Writes the zip to the same path that PathToExportedZipFile builds.
            IoHelper.CompressFolder(fullPath, Path.Combine(parentFolder, _tableName + ".zip"));
            IoHelper.RecursiveDeleteFolder(fullPath);
        }

        public virtual void Import(string export)
        {
        }

        public IEnumerable<T> DeSerializeData(string file)
        {
            return file.DeSerializeFromJsonFile<IEnumerable<T>>();
        }

        /// <summary>
        /// Same zip location that Export writes to.
        /// </summary>
        protected string PathToExportedZipFile(string exportParentFolder)
        {
            return Path.Combine(exportParentFolder, _tableName + ".zip");
        }

        /// <summary>
        /// Same folder name that Export fills before zipping.
        /// </summary>
        protected string PathToExportedFolder(string exportParentFolder)
        {
            return Path.Combine(exportParentFolder, _tableName);
        }

        protected IEnumerable<string> ExportedFiles(string exportParentFolder)
        {
            // Lists only .json files, which is the extension Export gives its page files.
            return Directory.EnumerateFiles(PathToExportedFolder(exportParentFolder), "*.json");
        }

        /// <summary>
        /// Without reInitialize a non-empty bag is kept as is, so the zip is read only once. With
        /// reInitialize both the bag and the Id map are replaced before loading. If no zip exists,
        /// the method returns without changing anything further.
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
                if (_exportedModelDeserialized.Count > 0)
                {
                    return;
                }
            }

            if (!File.Exists(PathToExportedZipFile(exportParentFolder)))
            {
                return;
            }

            // The zip is decompressed before the table's folder is enumerated for .json files.
            IoHelperExtended.DeCompress(PathToExportedZipFile(exportParentFolder));

            foreach (var file in ExportedFiles(exportParentFolder))
            {
                foreach (var d in file.DeSerializeFromJsonFile<IEnumerable<T>>())
                {
                    // Entities from all page files go into the one bag.
                    _exportedModelDeserialized.Add(d);
                }
            }
        }
    }
}
