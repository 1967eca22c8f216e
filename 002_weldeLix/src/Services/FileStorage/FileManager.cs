/*
 * Reads and writes app files through the platform IFileManager service. Objects are serialized as
 * JSON and, by default, encrypted with Security using the platform default passphrase unless one
 * is passed. Writes go to the platform file path, while asset files can only be read. A file must
 * be read with the same encrypt flag and passphrase it was written with.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using weldeLix.Platform;
using weldeLix.Tools;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace weldeLix.Services.FileStorage
{
    public class FileManager
    {
        public static FileManager Instance { get; } = new FileManager();
        private readonly IFileManager _platformFileManager;

        private FileManager()
        {
            _platformFileManager =  DependencyService.Get<IFileManager>();
        }

        public async Task<string> ReadAsString(string filename, bool encrypted = true, string passphrase = null)
        {
            string readData = await _platformFileManager.ReadAsString(filename);

            if (encrypted)
            {
                // A null passphrase falls back to the platform default, so the writer and the
                // reader agree as long as both pass null.
                var pass = passphrase ?? _platformFileManager.GetPlatformDefaultPassphrase();
                return await Security.Decrypt(readData, pass);
            }

            return readData;
        }

        /// <summary>
        /// Json.NET yields default(T) when the text is empty or holds only null.
        /// </summary>
        public async Task<T> ReadAsType<T>(string filename, bool encrypted = true, string passphrase = null)
        {
            var data = await ReadAsString(filename, encrypted, passphrase);
            return JsonConvert.DeserializeObject<T>(data);
        }

        public async Task WriteToFile<T>(T objectToSerialize, string filename, bool encrypt = true, string passphrase = null)
        {
            var filepath = _platformFileManager.GetPlatformFilePath(filename);

            // A StreamWriter opened on a path replaces any existing file, so each write overwrites
            // the previous content.
            using (var stream = new StreamWriter(filepath))
            {
                var data = JsonConvert.SerializeObject(objectToSerialize);
                if (encrypt)
                {
                    var pass = passphrase ?? _platformFileManager.GetPlatformDefaultPassphrase();
                    data = await Security.Encrypt(data, pass); 
                }
                await stream.WriteLineAsync(data);
            }
        }


        /// <summary>
        /// Follows the same decrypt rules as ReadAsString, but reads from the app's bundled assets.
        /// </summary>
        public async Task<string> ReadAsStringAssetsFile(string filename, bool encrypt = true, string passphrase = null)
        {
            var content = await _platformFileManager.ReadFromAssets(filename);

            if (encrypt)
            {
                var pass = passphrase ?? _platformFileManager.GetPlatformDefaultPassphrase();
                return await Security.Decrypt(content, pass);
            }

            return content;
        }

        public async Task<T> ReadAsTypeAssetsFile<T>(string filename, bool encrypt = true, string passphrase = null)
        {
            var data = await ReadAsStringAssetsFile(filename, encrypt, passphrase);
            return JsonConvert.DeserializeObject<T>(data);
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so true means the file is gone or was
        /// never there; any exception yields false.
        /// </summary>
        public bool DeleteFile(string filename)
        {
            try
            {
                var path = _platformFileManager.GetPlatformFilePath(filename);
                File.Delete(path);
                
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Resolves a bare name to the full path that the write and delete methods use.
        /// </summary>
        public string GetPlatformFilePath(string filename)
        {
            return _platformFileManager.GetPlatformFilePath(filename);
        }
        
        public string GetPlatformAbsolutePath()
        {
            return _platformFileManager.GetPlatformAbsoluteFilePath();
        }
    }
}
