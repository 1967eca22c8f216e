// Stand-in for the back end that weldeLix talks to: device registration, login for both login
// types from a users list, and paged data lists and counts from its data file. It checks each
// request's signature and API token and signs every answer (sha256 of body + API key).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace weldeLixServer
{
    public class Server
    {
        readonly HttpListener listener = new HttpListener();
        readonly JObject data;
        readonly string apiKey;
        readonly HashSet<string> tokens = new HashSet<string>();

        public Server(int port, string dataFile)
        {
            Port = port;
            data = JObject.Parse(File.ReadAllText(dataFile));
            apiKey = (string)data["apiKey"];
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public int Port { get; }

        /// <summary>
        /// Registrations answered so far.
        /// </summary>
        public int Registrations { get; private set; }

        /// <summary>
        /// The body of every request, in the order they came.
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop() => listener.Close();

        void Handle(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            lock (Requests)
            {
                Requests.Add(context.Request.Url.AbsolutePath + " " + body);
            }
            Console.WriteLine("POST " + context.Request.Url.AbsolutePath + " " + body);
            try
            {
                Answer(context.Response, 200, Route(context.Request, body));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                Answer(context.Response, 500, e.Message, signed: false);
            }
        }

        string Route(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (request.Headers["signature"] != Sha256(body + apiKey))
            {
                return Error("400", "Bad signature");
            }
            if (path.Last() == "register")
            {
                var token = Guid.NewGuid().ToString();
                lock (tokens)
                {
                    tokens.Add(token);
                    Registrations++;
                }
                return new JObject { ["apitoken"] = token, ["enabled"] = "1" }.ToString();
            }
            lock (tokens)
            {
                if (!tokens.Contains(request.Headers["API-TOKEN"] ?? string.Empty))
                {
                    return Error("483", "Unknown API token");
                }
            }
            var json = JObject.Parse(body);
            if (path.Last() == "login")
            {
                return Login(json);
            }
            if (path.Length >= 2 && data["data"][path[path.Length - 2]] is JArray rows)
            {
                var lastDate = (string)json["last_date"] ?? string.Empty;
                var newer = rows.Where(r => string.CompareOrdinal((string)r["lastupdate"], lastDate) > 0).OrderBy(r => (string)r["lastupdate"]).ToList();
                if (path.Last() == "count")
                {
                    return new JObject { ["total"] = newer.Count }.ToString();
                }
                if (path.Last() == "list")
                {
                    var pageSize = (int?)json["page_size"] ?? -1;
                    var page = (int?)json["page"] ?? 1;
                    return new JArray(pageSize > 0 ? newer.Skip((page - 1) * pageSize).Take(pageSize) : newer).ToString();
                }
            }
            return Error("404", "Unknown method " + request.Url.AbsolutePath);
        }

        /// <summary>
        /// A Servicios login sends user_code and user_password; any other, user and pass.
        /// </summary>
        string Login(JObject json)
        {
            var servicios = json["user_code"] != null;
            var name = (string)(servicios ? json["user_code"] : json["user"]);
            var pass = (string)(servicios ? json["user_password"] : json["pass"]);
            var user = data["users"].FirstOrDefault(u => (string)u["user"] == name && (string)u["pass"] == pass);
            if (user == null)
            {
                return Error("401", "Wrong user or password");
            }
            var modules = user["modules"].Select(m => (string)m).ToList();
            if (servicios)
            {
                return new JObject
                {
                    ["user_uid"] = Sha256(name).Substring(0, 16),
                    ["user_code"] = name,
                    ["user_name"] = user["name"],
                    ["user_surname"] = user["surname"],
                    ["profiles_data"] = new JArray(modules.Select(m => new JObject { ["module_profile_code"] = m }))
                }.ToString();
            }
            return new JObject
            {
                ["codOperarioMaximo"] = name,
                ["nombreUsuario"] = user["name"] + " " + user["surname"],
                ["modulos"] = new JArray(modules.Select(m => new JObject { ["codigoModulo"] = m }))
            }.ToString();
        }

        static string Error(string code, string message) =>
            new JObject { ["error"] = new JObject { ["code"] = code, ["file"] = "", ["line"] = "", ["message"] = message } }.ToString();

        void Answer(HttpListenerResponse response, int status, string body, bool signed = true)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            if (signed)
            {
                response.Headers["signature"] = Sha256(body + apiKey);
            }
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        static string Sha256(string text)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}
