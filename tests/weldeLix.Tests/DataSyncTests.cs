/*
 * Drives DataSyncManager against the local test backend, then checks the rows that land in SQLite
 * and the order of the HTTP requests the server logged. Most tests build their own manager through
 * its non-public constructor, with a Config that points at a new database file and may replace the
 * example's type lists. The first test uses the shared Instance and the example App instead. Each
 * test subscribes to OnDownloadProcessEnded through Ended before it starts a sync, and only
 * asserts after that task completes. Tests that go offline or redirect the server restore the
 * connection in a finally block so later tests see a working backend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using weldeLix.Example;
using weldeLix.Models.Requests;
using weldeLix.Services.DatabaseConnection;
using weldeLix.Services.InternetConnection;
using weldeLix.Services.Synchronization;
using weldeLix.Services.WebRequests;
using Xunit;
using static weldeLix.Services.Synchronization.DataSyncManager;

namespace weldeLix.Tests
{
    public class DataSyncTests
    {
        /// <summary>
        /// The example's configuration on a database of its own.
        /// </summary>
        class Config : ExampleSyncConfig
        {
            /// <summary>
            /// The initialiser runs once per Config instance, so every call on one config sees the
            /// same file name.
            /// </summary>
            public override string DatabaseName { get; } = Guid.NewGuid() + ".db3";
            public bool Parallel { get; set; }
            public override bool MasterDownloadParallelExecution => Parallel;
            public List<(Type, List<Type>)> Masters { get; set; }
            public List<(Type, List<Type>)> Priority { get; set; }
            public List<(Type, List<Type>)> Normal { get; set; }
            /// <summary>
            /// A null list falls back to the example's list. An empty list counts as set and
            /// replaces it, which is how the no-work test empties the priority and normal syncs.
            /// </summary>
            public override List<(Type, List<Type>)> GetMasterTypes() => Masters ?? base.GetMasterTypes();
            /// <summary>
            /// With custom masters, only the familia list type gets a count phase, so
            /// OnCountExecuted reports the familia row count.
            /// </summary>
            public override List<Type> GetMasterWithCountPhase() => Masters == null ? base.GetMasterWithCountPhase() : new List<Type> { typeof(List<DO_Familia>) };
            public override List<(Type, List<Type>)> GetPrioritySyncTypes() => Priority ?? base.GetPrioritySyncTypes();
            public override List<(Type, List<Type>)> GetSyncTypes() => Normal ?? base.GetSyncTypes();
        }

        public DataSyncTests()
        {
            Forms.Start();
        }

        /// <summary>
        /// Calls Backend.Connect first. CreateInstance bypasses the singleton Instance, so each
        /// test's manager and subscriptions stay separate. With createTables false no table is made
        /// here, which lets a test check that ConfigureSync creates them itself.
        /// </summary>
        static async Task<DataSyncManager> Configured(Config config, bool createTables = true)
        {
            await Backend.Connect();
            var sync = (DataSyncManager)Activator.CreateInstance(typeof(DataSyncManager), nonPublic: true);
            foreach (var type in createTables ? ExampleSyncConfig.Types : new Type[0])
            {
                await DatabaseManager.CreateTableIfNotExists(config.DatabaseName, type);
            }
            await sync.ConfigureSync(config);
            return sync;
        }

        /// <summary>
        /// ToTask subscribes at once, so this must be called before the sync starts or an early end
        /// event could be missed. With times = 2 the task completes on the second matching end.
        /// </summary>
        static Task<SyncProcess> Ended(DataSyncManager sync, SyncProcess process, int times = 1) =>
            sync.OnDownloadProcessEnded.Where(p => p == process).Take(times).LastAsync().ToTask().Timeout();

        /// <summary>
        /// The table is named after the type's Name, so typeof(DO_Familia) is counted in a table
        /// with that name. GetQueryResult returns a string, which is parsed here.
        /// </summary>
        static async Task<int> Rows(ExampleSyncConfig config, Type type) =>
            int.Parse(await DatabaseManager.GetQueryResult(config.DatabaseName, $"SELECT COUNT(*) FROM {type.Name}"));

        /// <summary>
        /// Copies the server's request log. Tests note Count before an action and Skip that many to
        /// see only the new requests.
        /// </summary>
        static List<string> Requests() => Backend.Server.Requests.ToList();

        /// <summary>
        /// Returns the index of the last request whose path starts with the module prefix followed
        /// by path, or -1 when there is none.
        /// </summary>
        static int Last(List<string> requests, string path) => requests.FindLastIndex(r => r.StartsWith("/almacen/v1/" + path));

        [Fact]
        public async Task TheExampleDownloadsMastersThenSyncsAndNextAsksOnlyForNewerRows()
        {
            await Backend.Connect();
            var sync = DataSyncManager.Instance;
            // Both waiters are set up before App.Synchronize so neither the end event nor the
            // first count result is lost.
            var normalEnded = Ended(sync, SyncProcess.NormalSync);
            var counts = sync.OnCountExecuted.Take(1).ToTask().Timeout();
            var before = Requests().Count;

            await App.Synchronize();
            await normalEnded;

            var config = new ExampleSyncConfig();
            // Pairs the example types in their declared order with their expected row counts. Zip
            // stops at the shorter sequence, so only the first five types are checked.
            foreach (var (type, rows) in ExampleSyncConfig.Types.Zip(new[] { 2, 5, 3, 2, 1 }, (t, n) => (t, n)))
            {
                Assert.Equal(rows, await Rows(config, type));
            }
            Assert.Equal(5, (await counts).count);
            var sent = Requests().Skip(before).ToList();
            // Every familia page must come before the producto count, and the count must come
            // before the first producto page.
            Assert.True(Last(sent, "familia/list") < Last(sent, "producto/count"));
            Assert.True(Last(sent, "producto/count") < sent.FindIndex(r => r.StartsWith("/almacen/v1/producto/list")));
            // Pedido pages start only after the last cliente page.
            Assert.True(Last(sent, "cliente/list") < sent.FindIndex(r => r.StartsWith("/almacen/v1/pedido/list")));
            Assert.NotNull(sync.MastersLastUpdate);
            Assert.NotNull(sync.SyncLastUpdate);
            Assert.NotNull(sync.PrioritySyncLastUpdate);

            before = Requests().Count;
            var again = Ended(sync, SyncProcess.NormalSync);
            Assert.Equal(SyncError.None, await sync.ExecuteManualSync());
            await again;
            // The repeated cliente request must carry the expected last_date in its body, showing
            // that the second sync sends a date filter rather than asking for everything again.
            Assert.Contains(Requests().Skip(before), r => r.StartsWith("/almacen/v1/cliente/list") && r.Contains("\"last_date\":\"2026-02-03 09:00:00.000\""));
        }

        [Fact]
        public async Task ParallelMastersExpandTheCountIntoPagesBeforeTheirDependantsAndCanBeCleaned()
        {
            // Familia has no dependencies, cliente waits on familia, and producto waits on both.
            // Parallel lets independent masters download together.
            var config = new Config
            {
                Parallel = true,
                Masters = new List<(Type, List<Type>)>
                {
                    (typeof(List<DO_Familia>), new List<Type>()),
                    (typeof(List<DO_Cliente>), new List<Type> { typeof(List<DO_Familia>) }),
                    (typeof(List<DO_Producto>), new List<Type> { typeof(List<DO_Familia>), typeof(List<DO_Cliente>) })
                }
            };
            var sync = await Configured(config);
            var ended = Ended(sync, SyncProcess.Masters);
            var counts = sync.OnCountExecuted.Take(1).ToTask().Timeout();
            var before = Requests().Count;

            Assert.Equal(SyncError.None, await sync.StartMasterDownload());
            await ended;

            // Only familia has a count phase here, so the count equals its two rows.
            Assert.Equal(2, (await counts).count);
            var sent = Requests().Skip(before).ToList();
            Assert.True(Last(sent, "familia/count") < sent.FindIndex(r => r.StartsWith("/almacen/v1/familia/list")));
            Assert.True(Last(sent, "familia/list") < sent.FindIndex(r => r.StartsWith("/almacen/v1/producto/list")));
            // Even in parallel mode, producto pages start only after both familia and cliente
            // finish.
            Assert.True(Last(sent, "cliente/list") < sent.FindIndex(r => r.StartsWith("/almacen/v1/producto/list")));
            Assert.Equal(2, await Rows(config, typeof(DO_Familia)));
            Assert.Equal(5, await Rows(config, typeof(DO_Producto)));

            // CleanMasterTables empties the master tables but keeps them, because the COUNT
            // queries still succeed and return 0.
            await sync.CleanMasterTables();
            Assert.Equal(0, await Rows(config, typeof(DO_Familia)));
            Assert.Equal(0, await Rows(config, typeof(DO_Producto)));
        }

        [Fact]
        public async Task ManualSyncCreatesItsTablesRunsPriorityThenNormalAndRefusesWhenBusyOrOffline()
        {
            var config = new Config();
            var sync = await Configured(config, createTables: false);
            var connection = DatabaseManager.GetDBConnection(config.DatabaseName);
            foreach (var table in ExampleSyncConfig.Types)
            {
                // Table creation may finish after ConfigureSync returns, so each table is polled
                // up to 20 times, 100 ms apart, before the assertion below.
                for (int i = 0; i < 20 && await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?", table.Name) == 0; i++)
                {
                    await Task.Delay(100);
                }
                Assert.Equal(1, await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?", table.Name));
            }
            var order = new List<SyncProcess>();
            // Records every process end in order, so the priority sync can be shown to end before
            // the normal one.
            sync.OnDownloadProcessEnded.Subscribe(order.Add);
            var ended = Ended(sync, SyncProcess.NormalSync);

            Assert.Equal(SyncError.None, await sync.ExecuteManualSync());
            // The first call returns before its sync ends, so an immediate second call finds it
            // still running.
            Assert.Equal(SyncError.AlreadyRunning, await sync.ExecuteManualSync());
            await ended;

            Assert.Equal(new[] { SyncProcess.PrioritySync, SyncProcess.NormalSync }, order.ToArray());
            Assert.Equal(3, await Rows(config, typeof(DO_Cliente)));
            // Saves the real connectivity so the finally block can put it back for later tests.
            var (connected, type) = (InternetConnectionManager.Instance.Connected, InternetConnectionManager.Instance.ConnectionType);
            Forms.Connectivity(false, null);
            try
            {
                Assert.Equal(SyncError.NotConnected, await sync.ExecuteManualSync());
            }
            finally
            {
                Forms.Connectivity(connected, type);
            }
        }

        [Fact]
        public async Task TimedSyncWaitsOfflineRunsWhenTheConnectionComesBackAndReArms()
        {
            var sync = await Configured(new Config());
            // Expects two normal syncs after the connection returns, showing the timer re-arms
            // after a run.
            var ended = Ended(sync, SyncProcess.NormalSync, times: 2);
            var (connected, type) = (InternetConnectionManager.Instance.Connected, InternetConnectionManager.Instance.ConnectionType);
            Forms.Connectivity(false, null);
            try
            {
                await sync.StartSync(300, 200);
                await Task.Delay(700);
                // While offline, neither sync runs; both stay Waiting.
                Assert.Equal(SyncStatus.Waiting, sync.NormalSyncStatus);
                Assert.Equal(SyncStatus.Waiting, sync.PrioritySyncStatus);
            }
            finally
            {
                Forms.Connectivity(connected, type);
            }

            await ended;
            // Stops any further re-arming once the two runs are seen.
            sync.AutomaticUpdate = false;
            // A timer armed before that still runs its sync once; it ends before the next test.
            await Task.Delay(1000);
        }

        [Fact]
        public async Task ANormalSyncWithNothingToSendLetsTheNextOneStart()
        {
            // With no priority or normal types there is nothing to send. The second call must
            // return None within the timeout, not AlreadyRunning, so the first run must have
            // released its running state.
            var sync = await Configured(new Config { Normal = new List<(Type, List<Type>)>(), Priority = new List<(Type, List<Type>)>() });

            Assert.Equal(SyncError.None, await sync.ExecuteManualSync());
            Assert.Equal(SyncError.None, await sync.ExecuteManualSync().Timeout());
        }

        [Fact]
        public async Task ExtraRequestsJoinTheNormalSyncUntilRemoved()
        {
            var sync = await Configured(new Config());
            var answers = new List<string>();
            // Stores each request's result as a string, one entry per answered extra request.
            RequestManager.OnDone done = (request, result, ended) => answers.Add((string)result);
            // Last mode makes this request run after the normal requests. The second request below
            // uses the default mode and can run before them.
            var last = await sync.AddExtraSyncRequest(new ExtraWebRequest(RequestManager.Instance.GetModuleUrl() + "aviso/count", "{}", done, null), ExtraRequestMode.Last);
            var independent = await sync.AddExtraSyncRequest(new ExtraWebRequest(RequestManager.Instance.GetModuleUrl() + "familia/count", "{}", done, null));
            var before = Requests().Count;
            var ended = Ended(sync, SyncProcess.NormalSync);

            await sync.ExecuteManualSync();
            await ended;

            var sent = Requests().Skip(before).ToList();
            Assert.Equal(2, answers.Count);
            Assert.True(Last(sent, "pedido/list") < Last(sent, "aviso/count"));
            // The independent request is sent before the first cliente page.
            Assert.True(Last(sent, "familia/count") < sent.FindIndex(r => r.StartsWith("/almacen/v1/cliente/list")));

            // Each removal returns true for a request that was registered. Afterwards no /count
            // request is sent at all.
            Assert.True(await sync.RemoveExtraSyncRequest(last));
            Assert.True(await sync.RemoveExtraSyncRequest(independent));
            before = Requests().Count;
            ended = Ended(sync, SyncProcess.NormalSync);
            await sync.ExecuteManualSync();
            await ended;
            Assert.DoesNotContain(Requests().Skip(before), r => r.Contains("/count"));
        }

        [Fact]
        public async Task AFailedRequestIsReportedAndSentAgain()
        {
            var sync = await Configured(new Config());
            // Nothing listens on the free port yet, so the first attempt fails as Unreachable and
            // is reported through OnRequestError.
            var port = weldeLixServer.Server.FreePort();
            RequestManager.Instance.ConfigureServer(new Backend.Config($"http://127.0.0.1:{port}/", "weldelix-example-key"));
            var errors = sync.OnRequestError.Take(1).ToTask().Timeout();
            var ended = Ended(sync, SyncProcess.PrioritySync);
            weldeLixServer.Server late = null;
            try
            {
                await sync.ExecuteManualSync();
                Assert.Equal(RequestManager.RequestErrorType.Unreachable, (await errors).requestErrorType);

                // A server started later on the same port, from the same data file, lets the
                // resent request succeed. The priority sync ends only after that.
                late = new weldeLixServer.Server(port, System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
                late.Start();
                await ended;
            }
            finally
            {
                // Stops the late server and reconnects to the normal backend so later tests are
                // not left pointing at the temporary port.
                late?.Stop();
                await Backend.Connect();
            }
        }

        [Fact]
        public async Task AnUndeclaredDependencyOrAPriorityTypeWaitingOnANormalOneFailsTheConfiguration()
        {
            // Producto depends on familia, but familia is not among the declared masters. The
            // error appears when the download starts, not when the manager is configured.
            // ThrowsAsync needs the exact Exception type.
            var undeclared = await Configured(new Config { Masters = new List<(Type, List<Type>)> { (typeof(List<DO_Producto>), new List<Type> { typeof(List<DO_Familia>) }) } });
            await Assert.ThrowsAsync<Exception>(() => undeclared.StartMasterDownload());

            // A priority type that depends on a type from the normal sync is rejected in the same
            // way.
            var crossed = await Configured(new Config { Priority = new List<(Type, List<Type>)> { (typeof(List<DO_Aviso>), new List<Type> { typeof(List<DO_Cliente>) }) } });
            await Assert.ThrowsAsync<Exception>(() => crossed.StartMasterDownload());
        }
    }
}
