/*
 * Integration tests that drive RequestManager and RegistrationManager against a local backend and
 * check how answers, failures, blocking and registration behave. Send turns the callback-style
 * request into one awaitable result, and List builds the paged list requests most tests use.
 * Nearly every test first awaits Backend.Connect, and tests that add handlers to the shared
 * RequestManager.Instance remove them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using weldeLix.Models;
using weldeLix.Models.Requests;
using weldeLix.Services.Registration;
using weldeLix.Services.Synchronization;
using weldeLix.Services.WebRequests;
using Xunit;

namespace weldeLix.Tests
{
    public class WebRequestTests
    {
        /// <summary>
        /// Producto has the fields of a producto list answer, so it parses strictly; SoloId has
        /// only Id, which makes strict parsing fail in AnswersParseStrictlyUnlessFieldsAreIgnored.
        /// </summary>
        public class Producto
        {
            public int Id { get; set; }
            public int FamiliaId { get; set; }
            public string Nombre { get; set; }
            public string LastUpdate { get; set; }
        }

        public class SoloId
        {
            public int Id { get; set; }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test.
        /// </summary>
        public WebRequestTests()
        {
            Forms.Start();
        }

        /// <summary>
        /// For example, ModuleUrl("producto") gives the module URL plus "producto/list", and
        /// ModuleUrl("producto", "count") ends in "producto/count".
        /// </summary>
        static string ModuleUrl(string type, string method = "list") => RequestManager.Instance.GetModuleUrl() + type + "/" + method;

        /// <summary>
        /// Sends a request through RequestManager and waits for its end: the answers of every page
        /// it got, or the error it failed with.
        /// </summary>
        static async Task<(List<object> pages, RequestManager.RequestErrorType? error, string message)> Send(WebRequest request)
        {
            var pages = new List<object>();
            // The source completes once: null when the last page arrives, or the error type on
            // failure. TrySetResult keeps a later callback from throwing on an already completed
            // source.
            var done = new TaskCompletionSource<RequestManager.RequestErrorType?>();
            string message = null;
            // OnOK runs once per page, and pages keep their arrival order; ended marks the last
            // page.
            request.OnOK = (r, result, ended) =>
            {
                pages.Add(result);
                if (ended)
                {
                    done.TrySetResult(null);
                }
            };
            request.OnFailed = (error, r, result, given) =>
            {
                message = given;
                done.TrySetResult(error);
            };
            // Awaiting CreateRequest does not give the answers, which arrive through the callbacks
            // above, so the wait is on done.Task.
            await RequestManager.Instance.CreateRequest(request);
            var failed = await done.Task.Timeout();
            return (pages, failed, message);
        }

        /// <summary>
        /// Each request gets a new Guid as its ID, which other requests can name in
        /// BlockingRequests. The default pageSize of -1 is passed on unchanged.
        /// </summary>
        static SyncWebRequestSimple List(string type, Type returnType, int pageSize = -1)
        {
            var request = new SyncWebRequestSimple();
            request.SetRequestData(Guid.NewGuid().ToString(), ModuleUrl(type), "", pageSize, 1, returnType, new List<string>(), DataSyncManager.SyncProcess.Masters);
            return request;
        }

        [Fact]
        public async Task PagedAnswersComeUntilAPageIsNotFull()
        {
            await Backend.Connect();

            // Five productos with a page size of 2 come as pages of 2, 2 and 1; the short third
            // page is the last.
            var (pages, error, _) = await Send(List("producto", typeof(List<Producto>), pageSize: 2));

            Assert.Null(error);
            Assert.Equal(new[] { 2, 2, 1 }, pages.Select(p => ((List<Producto>)p).Count));
            Assert.Equal("Arandela M4", ((List<Producto>)pages.Last()).Single().Nombre);
        }

        [Fact]
        public async Task AnswersParseStrictlyUnlessFieldsAreIgnored()
        {
            await Backend.Connect();

            // Strict parsing of producto records into SoloId ends in ParseError.
            Assert.Equal(RequestManager.RequestErrorType.ParseError, (await Send(List("producto", typeof(List<SoloId>)))).error);
            var lenient = List("producto", typeof(List<SoloId>));
            // With IgnoreFields the same answer parses, and all five records come in one page.
            lenient.IgnoreFields = true;
            Assert.Equal(5, ((List<SoloId>)(await Send(lenient)).pages.Single()).Count);
            // With typeof(string) the raw body comes back; removing "\r" makes the check
            // independent of line endings.
            var raw = new BasicWebRequest(ModuleUrl("producto", "count"), "{}", typeof(string));
            Assert.Equal("{\n  \"total\": 5\n}", ((string)(await Send(raw)).pages.Single()).Replace("\r", ""));
        }

        [Fact]
        public async Task FailuresAreToldApart()
        {
            await Backend.Connect();
            // Four failures and their types: an unknown module "nada", a body that is not JSON, an
            // unsigned answer, and a free port where nothing listens.
            Assert.Equal(RequestManager.RequestErrorType.ServerHandledError, (await Send(new BasicWebRequest(ModuleUrl("nada"), "{}", typeof(string)))).error);
            Assert.Equal(RequestManager.RequestErrorType.InternalServerError, (await Send(new BasicWebRequest(ModuleUrl("producto"), "no es JSON", typeof(string)))).error);
            Assert.Equal(RequestManager.RequestErrorType.WithoutSignature, (await Send(new BasicWebRequest(Backend.Fixed(200, "[]", signed: false), "{}", typeof(string)))).error);
            Assert.Equal(RequestManager.RequestErrorType.Unreachable, (await Send(new BasicWebRequest($"http://127.0.0.1:{weldeLixServer.Server.FreePort()}/", "{}", typeof(string)))).error);

            // With another key, the server refuses the request and its answer fails our check.
            await Backend.Connect("otra-clave");
            Assert.Equal(RequestManager.RequestErrorType.BadSignature, (await Send(new BasicWebRequest(ModuleUrl("producto"), "{}", typeof(string)))).error);
            // Connecting again with the default key lets the rest of this test sign correctly.
            await Backend.Connect();

            // A signed answer that the engine can't take, such as an empty object read as a server
            // error without its error, still ends the request.
            Assert.Equal(RequestManager.RequestErrorType.UnhandledException, (await Send(new BasicWebRequest(Backend.Fixed(200, "{}", signed: true), "{}", typeof(string)))).error);
        }

        [Fact]
        public async Task ARequestWaitsForTheRequestsItNamesAndRemovalTakesItsWaiters()
        {
            await Backend.Connect();
            var clientes = List("cliente", typeof(string));
            var pedidos = List("pedido", typeof(string));
            // Naming clientes' ID makes pedidos wait until clientes ends.
            pedidos.BlockingRequests.Add(clientes.ID);
            var statuses = new List<RequestManager.RequestStatus>();
            // The handler records only pedidos' statuses and must be removed afterwards because
            // Instance is shared.
            RequestManager.RequestFunc changed = r => { if (r == pedidos) statuses.Add(r.Status); };
            RequestManager.Instance.OnRequestStatusChanged += changed;

            // pedidos is sent first, yet its status goes Blocked and then Sent.
            await Task.WhenAll(Send(pedidos), Send(clientes));
            RequestManager.Instance.OnRequestStatusChanged -= changed;

            Assert.Equal(new[] { RequestManager.RequestStatus.Blocked, RequestManager.RequestStatus.Sent }, statuses.ToArray());
            var order = Backend.Server.Requests.Where(r => r.Contains("/cliente/") || r.Contains("/pedido/")).ToList();
            // The server log can hold requests from earlier tests, so the last call to each path
            // is compared.
            Assert.True(order.FindLastIndex(r => r.Contains("/cliente/")) < order.FindLastIndex(r => r.Contains("/pedido/")));

            // The 3000 ms delay keeps slow open, so first waits on slow and second waits on first.
            var slow = new BasicWebRequest(Backend.Fixed(200, "[]", signed: true, delayMilliseconds: 3000), "{}", typeof(string));
            var first = new BasicWebRequest(ModuleUrl("cliente"), "{}", typeof(string)) { BlockingRequests = new List<string> { slow.ID } };
            var second = new BasicWebRequest(ModuleUrl("pedido"), "{}", typeof(string)) { BlockingRequests = new List<string> { first.ID } };
            var deleted = new List<WebRequest>();
            RequestManager.RequestFunc onDeleted = r => deleted.Add(r);
            RequestManager.Instance.OnDeleteRequest += onDeleted;
            await RequestManager.Instance.CreateRequest(slow);
            await RequestManager.Instance.CreateRequest(first);
            await RequestManager.Instance.CreateRequest(second);
            // After 300 ms slow is still pending, so second must still be Blocked.
            await Task.Delay(300);
            Assert.Equal(RequestManager.RequestStatus.Blocked, RequestManager.Instance.GetRequest(second.ID).Status);

            // Removing first also removes second, which waits on it; the chain and the
            // OnDeleteRequest calls list both in that order, while slow stays.
            var (removed, chain) = await RequestManager.Instance.TryDeleteRequest(first.ID);
            RequestManager.Instance.OnDeleteRequest -= onDeleted;

            Assert.True(removed);
            Assert.Equal(new[] { first, second }, chain);
            Assert.Equal(new[] { first, second }, deleted);
            Assert.Contains(slow, RequestManager.Instance.GetRequests());
            Assert.Null(RequestManager.Instance.GetRequest(first.ID));
        }

        [Fact]
        public async Task AnUnknownTokenRegistersAgainAndTheRequestGoesAgain()
        {
            await Backend.Connect();
            // A second server that this client has never registered with, so it does not know the
            // client's token.
            var otherServer = Backend.StartServer();
            var url = $"http://127.0.0.1:{otherServer.Port}/";
            // The manager is pointed at the new server, so its first request carries an unknown
            // token.
            RequestManager.Instance.ConfigureServer(new Backend.Config(url, "weldelix-example-key"));
            try
            {
                var (pages, error, _) = await Send(new BasicWebRequest(url + "almacen/v1/familia/count", "{}", typeof(string)));

                Assert.Null(error);
                Assert.Contains("\"total\": 2", (string)pages.Single());
                // Exactly one registration shows that the client registered again and the request
                // went again with success.
                Assert.Equal(1, otherServer.Registrations);
            }
            finally
            {
                // Stopping in finally frees the server even when an assertion fails.
                otherServer.Stop();
            }
        }

        [Fact]
        public async Task RegistrationIsKeptEncryptedAndReadOnTheNextStart()
        {
            await Backend.Connect();
            Backend.FirstStart();
            await Backend.Connect();
            var token = await RegistrationManager.Instance.GetApiToken();
            // The registration count before the restart, to show later that none was added.
            var before = Backend.Server.Registrations;

            // A new RegistrationManager built through its non-public constructor acts as the next
            // start, apart from the shared Instance.
            var restarted = (RegistrationManager)Activator.CreateInstance(typeof(RegistrationManager), nonPublic: true);
            var registered = new TaskCompletionSource<bool>();
            // Register returns null here, and the success callback sets the source to true.
            Assert.Null(await restarted.Register(() => registered.TrySetResult(true), (e, r, m) => registered.TrySetResult(false)));

            Assert.True(await registered.Task.Timeout());
            Assert.Equal(token, await restarted.GetApiToken());
            // The token comes from the stored file, so the server sees no new registration.
            Assert.Equal(before, Backend.Server.Registrations);
            // The stored file must not hold the token as plain text.
            Assert.DoesNotContain(token, System.IO.File.ReadAllText(Services.FileStorage.FileManager.Instance.GetPlatformFilePath("reg.gd")));
        }
    }
}
