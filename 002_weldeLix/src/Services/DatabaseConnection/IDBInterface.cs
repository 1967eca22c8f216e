using SQLite;

namespace weldeLix.Services.DatabaseConnection
{
    /// <summary>
    /// Interfaz Creadora de objetos SQLite
    /// </summary>
    public interface IDBInterface
    {
        /// <summary>
        /// copyFromAssets selects whether the database file is copied from the app assets.
        /// </summary>
        SQLiteAsyncConnection CreateConnection(string db, bool copyFromAssets);
    }
}
