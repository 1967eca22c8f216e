/*
 * Checks the library's helpers against real side effects: SQLite files and encrypted files in the
 * per-test data folder, Xamarin.Forms pages and the Application, value converters, hashing and
 * passphrase encryption, Newtonsoft.Json conversions and byte-array and cloning extensions. xUnit
 * builds a new instance for each test, so the constructor's Forms.Start gives each one a fresh
 * data folder. Small model classes declared here act as table rows, a type with no table and a DO
 * subclass for cloning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SQLite;
using weldeLix.Controls.Converters;
using weldeLix.Models.DOs;
using weldeLix.Services.DatabaseConnection;
using weldeLix.Services.FileStorage;
using weldeLix.Services.InternetConnection;
using weldeLix.Services.Navigation;
using weldeLix.Tools;
using Xamarin.Forms;
using Xunit;

namespace weldeLix.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Its table is named after the class. The primary key on Id is what lets a second insert
        /// with the same Id replace the first.
        /// </summary>
        public class Row
        {
            [PrimaryKey]
            public int Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// No table is ever created for this type, so inserting it makes a bulk insert fail.
        /// </summary>
        public class Unmapped
        {
            [PrimaryKey]
            public int Id { get; set; }
        }

        public LibraryTests()
        {
            Forms.Start();
        }

        [Fact]
        public async Task DatabaseManagerKeepsRowsInASQLiteFileOfTheDataFolder()
        {
            var db = Guid.NewGuid() + ".db3";
            await DatabaseManager.CreateTableIfNotExists(db, typeof(Row));
            await DatabaseManager.InsertAsync(db, new Row { Id = 1, Name = "a" });
            // The same Id replaces the first row, so the result shows "b" rather than "a".
            await DatabaseManager.InsertAsync(db, new Row { Id = 1, Name = "b" });
            await DatabaseManager.InsertBulkAsync(db, new List<Row> { new Row { Id = 2, Name = "c" }, new Row { Id = 3, Name = "d" } });
            // Parameters bind in order, so Name becomes "e" for Id 3.
            await DatabaseManager.Execute(db, "UPDATE Row SET Name = ? WHERE Id = ?", "e", 3);

            // Sorted by Id, the names are b for 1, c for 2 and e for 3.
            Assert.Equal(new[] { "b", "c", "e" }, (await DatabaseManager.GetAllAsync<Row>(db)).OrderBy(r => r.Id).Select(r => r.Name));
            // GetQueryResult returns the scalar as text, so the count is the string "3".
            Assert.Equal("3", await DatabaseManager.GetQueryResult(db, "SELECT COUNT(*) FROM Row"));
            Assert.Equal(2, Assert.Single(await DatabaseManager.GetAsync<Row>(db, "SELECT * FROM Row WHERE Name = 'c'")).Id);
            Assert.True(File.Exists(FileManager.Instance.GetPlatformFilePath(db)));
        }

        [Fact]
        public async Task BulkInsertKeepsNothingWhenOneRowFails()
        {
            var db = Guid.NewGuid() + ".db3";
            await DatabaseManager.CreateTableIfNotExists(db, typeof(Row));

            // The second element has no table, so the whole call throws. The empty table checked
            // below shows that the first row was not kept either.
            await Assert.ThrowsAnyAsync<Exception>(() => DatabaseManager.InsertBulkAsync(db, new List<object> { new Row { Id = 1 }, new Unmapped { Id = 2 } }));

            Assert.Empty(await DatabaseManager.GetAllAsync<Row>(db));
        }

        [Fact]
        public async Task FileManagerWritesEncryptedOrPlainFilesReadsAssetsAndDeletes()
        {
            var values = new Dictionary<string, int> { { "clave", 1 } };
            // Without encrypt: false the file is encrypted, so the key "clave" must not appear in
            // the raw file text.
            await FileManager.Instance.WriteToFile(values, "secret.gd");
            await FileManager.Instance.WriteToFile(values, "plain.json", encrypt: false);

            Assert.DoesNotContain("clave", File.ReadAllText(FileManager.Instance.GetPlatformFilePath("secret.gd")));
            Assert.Equal(1, (await FileManager.Instance.ReadAsType<Dictionary<string, int>>("secret.gd"))["clave"]);
            Assert.Contains("clave", File.ReadAllText(FileManager.Instance.GetPlatformFilePath("plain.json")));
            Assert.Equal(1, (await FileManager.Instance.ReadAsType<Dictionary<string, int>>("plain.json", encrypted: false))["clave"]);

            // Assets are read from an Assets folder under the app's base directory, so the test
            // writes its asset file there first.
            var assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
            Directory.CreateDirectory(assets);
            File.WriteAllText(Path.Combine(assets, "asset.json"), "{\"clave\": 2}");
            Assert.Equal(2, (await FileManager.Instance.ReadAsTypeAssetsFile<Dictionary<string, int>>("asset.json", encrypt: false))["clave"]);

            // DeleteFile returns true when it removes the file.
            Assert.True(FileManager.Instance.DeleteFile("secret.gd"));
            Assert.False(File.Exists(FileManager.Instance.GetPlatformFilePath("secret.gd")));
        }

        [Fact]
        public void InternetConnectionManagerRaisesItsEventOnlyOnARealChange()
        {
            var manager = InternetConnectionManager.Instance;
            var (connected, type) = (manager.Connected, manager.ConnectionType);
            var changes = new List<bool>();
            InternetConnectionManager.OnConnectionChanged handler = (c, t) => changes.Add(c);
            manager.OnConnectionChangedEvent += handler;
            try
            {
                // Reporting the current state raises nothing. The first real change raises one
                // event, and repeating it raises none, which leaves exactly one recorded value.
                Forms.Connectivity(connected, type);
                Forms.Connectivity(!connected, type);
                Forms.Connectivity(!connected, type);
                Assert.Equal(new[] { !connected }, changes);
                Assert.Equal(!connected, manager.Connected);
            }
            finally
            {
                // Restores the state and detaches the handler so later tests are not affected.
                Forms.Connectivity(connected, type);
                manager.OnConnectionChangedEvent -= handler;
            }
        }

        [Fact]
        public void SetRootPageWrapsAPageInANavigationPageWithoutBar()
        {
            var page = new ContentPage();
            NavigationManager.Instance.SetRootPage(page);

            // The page is wrapped in a NavigationPage that becomes MainPage, with its bar hidden.
            // GetNavigation returns that wrapper's Navigation.
            var root = Assert.IsType<NavigationPage>(Application.Current.MainPage);
            Assert.Same(page, root.CurrentPage);
            Assert.False(NavigationPage.GetHasNavigationBar(root));
            Assert.Same(root.Navigation, NavigationManager.Instance.GetNavigation());
        }

        [Fact]
        public void ConvertersMapTheirValues()
        {
            var grid = new IntToGridVisivilityConverter();
            // Null and 0 both give a zero-width GridLength. A positive n gives n stars, so 2 gives
            // 2*.
            Assert.Equal(new GridLength(0), grid.Convert(null, null, null, CultureInfo.InvariantCulture));
            Assert.Equal(new GridLength(0), grid.Convert(0, null, null, CultureInfo.InvariantCulture));
            Assert.Equal(new GridLength(2, GridUnitType.Star), grid.Convert(2, null, null, CultureInfo.InvariantCulture));

            var negate = new NegateBooleanConverter();
            Assert.Equal(false, negate.Convert(true, null, null, CultureInfo.InvariantCulture));
            // Null is not true, so negating it gives false.
            Assert.Equal(false, negate.Convert(null, null, null, CultureInfo.InvariantCulture));
            Assert.Equal(true, negate.ConvertBack(false, null, null, CultureInfo.InvariantCulture));

            var orientation = new OrientationConverter();
            // Null maps to Vertical and false maps to Horizontal. Converting Horizontal back gives
            // the integer 1.
            Assert.Equal(StackOrientation.Vertical, orientation.Convert(null, null, null, CultureInfo.InvariantCulture));
            Assert.Equal(StackOrientation.Horizontal, orientation.Convert(false, null, null, CultureInfo.InvariantCulture));
            Assert.Equal(1, orientation.ConvertBack(StackOrientation.Horizontal, null, null, CultureInfo.InvariantCulture));
        }

        [Fact]
        public async Task SecurityHashesAndEncryptsWithAPassphrase()
        {
            Assert.Equal("2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824", Security.Sha256("hello"));

            var cipher = await Security.Encrypt("texto secreto", "clave");
            // Encrypting the same text with the same passphrase twice gives different output, yet
            // both decrypt.
            Assert.NotEqual(cipher, await Security.Encrypt("texto secreto", "clave"));
            Assert.Equal("texto secreto", await Security.Decrypt(cipher, "clave"));
            // A wrong passphrase may either throw CryptographicException or return other text.
            // Both are accepted as long as the original text is not returned.
            string wrong;
            try
            {
                wrong = await Security.Decrypt(cipher, "otra clave");
            }
            catch (CryptographicException)
            {
                wrong = null;
            }
            Assert.NotEqual("texto secreto", wrong);
        }

        public class Flags
        {
            /// <summary>
            /// The converter reads "Si" as true, and "no" or null as false. It writes true as 1 and
            /// false as 0.
            /// </summary>
            [JsonConverter(typeof(JsonBooleanConverter))]
            public bool Enabled { get; set; }

            public string UserName { get; set; }
        }

        [Fact]
        public void JsonToolsReadServerBooleansAndWriteLowercaseNames()
        {
            Assert.True(JsonConvert.DeserializeObject<Flags>("{\"Enabled\": \"Si\"}").Enabled);
            Assert.False(JsonConvert.DeserializeObject<Flags>("{\"Enabled\": \"no\"}").Enabled);
            Assert.False(JsonConvert.DeserializeObject<Flags>("{\"Enabled\": null}").Enabled);
            Assert.Equal("{\"Enabled\":1,\"UserName\":null}", JsonConvert.SerializeObject(new Flags { Enabled = true }));

            var settings = new JsonSerializerSettings { ContractResolver = new LowercaseContractResolver() };
            // The resolver lowercases the whole name, so UserName becomes username, not userName.
            Assert.Equal("{\"enabled\":0,\"username\":\"ana\"}", JsonConvert.SerializeObject(new Flags { UserName = "ana" }, settings));
        }

        [Fact]
        public void CleanByteOrderMarkDropsOnlyALeadingMark()
        {
            // The three-byte mark is dropped only at the start. The same bytes later in the array
            // are kept.
            Assert.Equal(new byte[] { 0x41 }, new byte[] { 0xEF, 0xBB, 0xBF, 0x41 }.CleanByteOrderMark());
            Assert.Equal(new byte[] { 0x41, 0xEF, 0xBB, 0xBF }, new byte[] { 0x41, 0xEF, 0xBB, 0xBF }.CleanByteOrderMark());
        }

        public class Sample : DO
        {
            public string Name { get; set; }
            public List<DO_UserAuth.Modulo> Items { get; set; }
            public Dictionary<string, DO_UserAuth.Modulo> Map { get; set; }
        }

        [Fact]
        public void DeepCloneGivesOwnListsAndDictionariesWithSharedElements()
        {
            var modulo = new DO_UserAuth.Modulo { CodigoModulo = "M1" };
            var original = new Sample { Name = "a", Items = new List<DO_UserAuth.Modulo> { modulo }, Map = new Dictionary<string, DO_UserAuth.Modulo> { { "m", modulo } } };

            // The clone gets new list and dictionary objects, but their elements are the same
            // instances as in the original.
            var copy = original.Deep_Clone<Sample>();

            Assert.Equal("a", copy.Name);
            Assert.NotSame(original.Items, copy.Items);
            Assert.NotSame(original.Map, copy.Map);
            Assert.Same(modulo, Assert.Single(copy.Items));
            Assert.Same(modulo, copy.Map["m"]);
        }
    }
}
