/*
 * Static facade over a private singleton that caches one SQLite async connection per database
 * name. Each call resolves its connection through GetConnection, which creates the connection once
 * through the platform IDBInterface service and reuses it afterwards. The call then runs the
 * query, insert, command or table setup on that connection.
 */
using System;
using weldeLix.Platform;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;
using Xamarin.Forms;

namespace weldeLix.Services.DatabaseConnection
{
    public sealed class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Private, so callers reach connections only through the static methods.
        /// </summary>
        private static DatabaseManager Instance { get; } = new DatabaseManager();
        
        private Dictionary<string, SQLiteAsyncConnection> _connections;

        private DatabaseManager()
        {
            _connections = new Dictionary<string,SQLiteAsyncConnection>();
        }
        
        public static async Task<List<T>> GetAsync<T>(string db, string query) where T : new()
        {
            return await Instance.GetConnection(db).QueryAsync<T>(query);
        }
        
        /// <summary>
        /// InsertOrReplace overwrites a row that already has the same primary key instead of
        /// failing.
        /// </summary>
        public static async Task InsertAsync(string db, object obj)
        {
            await Instance.GetConnection(db).InsertOrReplaceAsync(obj);
        }
        
       
        /// <summary>
        /// All rows go in one transaction, which sqlite-net rolls back if any insert throws. With 3
        /// items, inserted ends at 3 even when some of them replaced existing rows.
        /// </summary>
        public static async Task InsertBulkAsync(string db, System.Collections.IList obj)
        {
            System.Console.WriteLine("Inserting: " + obj.Count);
            int inserted = 0;
            
            await Instance.GetConnection(db).RunInTransactionAsync((SQLiteConnection conn) => {
                   foreach (var r in obj)
                   {
                       conn.InsertOrReplace(r);
                       inserted++;
                   }
            });
            
            System.Console.WriteLine("Inserted" + inserted);
        }

        /// <summary>
        /// The values in binding fill the ? placeholders of the query in order.
        /// </summary>
        public static async Task Execute(string db, string query, params object[] binding)
        {
            await Instance.GetConnection(db).ExecuteAsync(query, binding);
        }

        public static async Task<List<T>> GetAllAsync<T>(string db) where T : new()
        {
            return await Instance.GetConnection(db).Table<T>().ToListAsync();
        }

        /// <summary>
        /// Returns a deferred query that runs only when awaited through a call such as ToListAsync.
        /// </summary>
        public static AsyncTableQuery<T> GetAsyncTableQuery<T>(string db) where T : new()
        {
            return Instance.GetConnection(db).Table<T>();
        }

        public static async Task<string> GetQueryResult(string db, string query)
        {
            return await Instance.GetConnection(db).ExecuteScalarAsync<string>(query);
        }

        /// <summary>
        /// sqlite-net either creates the table or adds columns missing from an existing one, and
        /// the result reports which it did.
        /// </summary>
        public static async Task<CreateTableResult> CreateTableIfNotExists(string db, Type type)
        {
            return await Instance.GetConnection(db).CreateTableAsync(type);
        }
        
        /// <summary>
        /// copyFromAssets matters only on the first request for a name; once the connection is
        /// cached, the flag is ignored.
        /// </summary>
        public static SQLiteAsyncConnection GetDBConnection(string db, bool copyFromAssets = false)
        {
            return Instance.GetConnection(db, copyFromAssets);
        }

        private SQLiteAsyncConnection GetConnection(string db, bool copyFromAssets = false)
        {
            // The dictionary is locked, so concurrent first use of the same name creates one
            // connection.
            lock (_connections)
            {
                if (!Instance._connections.TryGetValue(db,out SQLiteAsyncConnection conn))
                {
                    conn = Instance.CreateConnection(db, copyFromAssets);
                } 
                return conn;
            }
        }

        /// <summary>
        /// The caller must hold the lock on _connections, and Add throws for a name that is already
        /// cached.
        /// </summary>
        private SQLiteAsyncConnection CreateConnection(string db, bool copyFromAssets = false)
        {
            var conn = DependencyService.Get<IDBInterface>().CreateConnection(db, copyFromAssets);
            _connections.Add(db,conn);
            return conn;
        }

        public void Dispose()
        {
            foreach (var connection in _connections)
            {
                connection.Value.CloseAsync();
            }
        }
    }
}
