using System.IO;
using SQLite;
using weldeLix.Services.DatabaseConnection;
using weldeLix.Services.FileStorage;

[assembly: Xamarin.Forms.Dependency(typeof(weldeLix.Platform.DBPlatform))]

namespace weldeLix.Platform
{
    /// <summary>
    /// A database is a file of the app's data folder, copied from the assets first when asked and
    /// absent.
    /// </summary>
    public class DBPlatform : IDBInterface
    {
        public SQLiteAsyncConnection CreateConnection(string db, bool copyFromAssets)
        {
            var path = FileManager.Instance.GetPlatformFilePath(db);
            if (copyFromAssets && !File.Exists(path))
            {
                File.Copy(FilePlatform.GetAssetPath(db), path);
            }
            return new SQLiteAsyncConnection(path);
        }
    }
}
