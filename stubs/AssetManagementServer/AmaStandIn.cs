// Stand-in for the asset-management server (AMA) that RemoteUpdateService and the
// PellaRen.AssetManagement.Client library call: device activation (by key, or by store and
// terminal id at <activationUrl>ActivateMiddleware), the command channel
// (check, list, status reports), ecosystem events, and a blob store for payloads and uploads.
// It listens on loopback only and keeps everything it is sent, in memory and under its data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AssetManagementServer
{
    public class AmaStandIn : IDisposable
    {
        private readonly object _sync = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _activationKeys;
        /// <summary>The "storeId:terminalId" pairs that activate at ActivateMiddleware.</summary>
        private readonly HashSet<string> _storeTerminals;
        private readonly string _dataDirectory;
        private Thread _thread;

        /// <summary>registrationId to password, as handed out by activation.</summary>
        private readonly Dictionary<string, string> _registrations = new Dictionary<string, string>();
        private readonly List<JObject> _pendingCommands = new List<JObject>();

        public AmaStandIn(string prefix, string dataDirectory, IEnumerable<string> activationKeys, IEnumerable<string> storeTerminals = null)
        {
            var uri = new Uri(prefix);
            if (!uri.IsLoopback)
            {
                throw new ArgumentException("The stand-in listens on loopback only: " + prefix);
            }

            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _dataDirectory = Directory.CreateDirectory(dataDirectory).FullName;
            Directory.CreateDirectory(BlobDirectory);
            _activationKeys = new HashSet<string>(activationKeys ?? Enumerable.Empty<string>());
            _storeTerminals = new HashSet<string>(storeTerminals ?? Enumerable.Empty<string>());
            _listener.Prefixes.Add(Prefix);
        }

        public string Prefix { get; }

        public string BlobDirectory => Path.Combine(_dataDirectory, "blob");

        /// <summary>Status reports: command id, eventTypeId, and the body as sent.</summary>
        public List<JObject> CommandEvents { get; } = new List<JObject>();

        public List<JObject> EcosystemEvents { get; } = new List<JObject>();

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "AmaStandIn" };
            _thread.Start();
        }

        /// <summary>Queues a command (the JSON the server lists to a device) for the next device that asks.</summary>
        public void AddCommand(JObject command)
        {
            lock (_sync)
            {
                _pendingCommands.Add(command);
            }
        }

        public IReadOnlyList<JObject> GetCommandEvents(string commandId)
        {
            lock (_sync)
            {
                return CommandEvents.Where(e => (string)e["commandId"] == commandId).ToList();
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Log("error: " + ex.Message);
                    TryRespond(context.Response, 500, "text/plain", ex.Message);
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var body = ReadBody(request);
            Log(request.HttpMethod + " " + request.Url.PathAndQuery);

            var segments = path.Trim('/').Split('/');
            var method = request.HttpMethod;

            if (method == "POST" && segments[0] == "activation")
            {
                Activate(context.Response, Encoding.UTF8.GetString(body), segments.Length > 1 && segments[1] == "ActivateMiddleware");
            }
            else if (segments[0] == "blob" && segments.Length > 1)
            {
                Blob(context, string.Join("/", segments.Skip(1)), body);
            }
            else if (method == "POST" && segments[0] == "admin" && segments.Length > 1 && segments[1] == "commands")
            {
                var token = JToken.Parse(Encoding.UTF8.GetString(body));
                foreach (var command in token is JArray array ? array.OfType<JObject>() : new[] { (JObject)token })
                {
                    AddCommand(command);
                }
                Respond(context.Response, 200, "application/json", "{}");
            }
            else if (method == "GET" && segments[0] == "admin" && segments.Length > 1 && segments[1] == "state")
            {
                string state;
                lock (_sync)
                {
                    state = JsonConvert.SerializeObject(new
                    {
                        registrations = _registrations.Keys,
                        pendingCommands = _pendingCommands,
                        commandEvents = CommandEvents,
                        ecosystemEvents = EcosystemEvents,
                        blobs = Directory.GetFiles(BlobDirectory).Select(Path.GetFileName)
                    }, Formatting.Indented);
                }
                Respond(context.Response, 200, "application/json", state);
            }
            else if (segments.Length >= 2 && segments[0] == "cmd" && segments[1] == "commands")
            {
                Commands(context, segments, body);
            }
            else if (method == "POST" && segments.Length >= 2 && segments[0] == "eco" && segments[1] == "events")
            {
                if (!Authorized(request, out _))
                {
                    Respond(context.Response, 401, "text/plain", "Unauthorized");
                    return;
                }
                var evnt = JObject.Parse(Encoding.UTF8.GetString(body));
                Keep("events.jsonl", evnt);
                lock (_sync)
                {
                    EcosystemEvents.Add(evnt);
                }
                Respond(context.Response, 200, "application/json", "{}");
            }
            else
            {
                Respond(context.Response, 404, "text/plain", "Not found");
            }
        }

        /// <summary>
        /// Activation by key (a JSON string), or by store and terminal id (a JSON object with
        /// storeId, terminalId and an optional clientId).
        /// </summary>
        private void Activate(HttpListenerResponse response, string body, bool byStoreAndTerminal)
        {
            string key;
            try
            {
                if (byStoreAndTerminal)
                {
                    var ids = JObject.Parse(body);
                    key = (string)ids["storeId"] + ":" + (string)ids["terminalId"];
                }
                else
                {
                    key = JsonConvert.DeserializeObject<string>(body);
                }
            }
            catch (JsonException)
            {
                Respond(response, 400, "text/plain", byStoreAndTerminal
                    ? "The store and terminal ids are sent as a JSON object" : "The activation key is sent as a JSON string");
                return;
            }

            lock (_sync)
            {
                // An unknown key or store/terminal pair gets an empty 200, as the client expects.
                if (key == null || !(byStoreAndTerminal ? _storeTerminals : _activationKeys).Contains(key))
                {
                    Respond(response, 200, "application/json", "");
                    return;
                }

                var machineKey = Guid.NewGuid().ToString();
                var passwordKey = Guid.NewGuid().ToString("N");
                _registrations[machineKey] = passwordKey;
                Keep("registrations.jsonl", new JObject { ["machineKey"] = machineKey, [byStoreAndTerminal ? "storeTerminal" : "activationKey"] = key });
                Respond(response, 200, "application/json", JsonConvert.SerializeObject(new { machineKey, passwordKey }));
            }
        }

        private void Commands(HttpListenerContext context, string[] segments, byte[] body)
        {
            var request = context.Request;
            if (!Authorized(request, out var registrationId))
            {
                Respond(context.Response, 401, "text/plain", "Unauthorized");
                return;
            }

            if (request.HttpMethod == "GET" && segments.Length == 4 && segments[2] == "check")
            {
                int count;
                lock (_sync)
                {
                    count = segments[3] == registrationId ? _pendingCommands.Count : 0;
                }
                Respond(context.Response, 200, "application/json", JsonConvert.SerializeObject(new { count }));
            }
            else if (request.HttpMethod == "GET" && segments.Length == 3)
            {
                List<JObject> commands;
                lock (_sync)
                {
                    // Each command is handed out once.
                    commands = segments[2] == registrationId ? _pendingCommands.ToList() : new List<JObject>();
                    _pendingCommands.RemoveAll(commands.Contains);
                }
                Respond(context.Response, 200, "application/json", JsonConvert.SerializeObject(commands));
            }
            else if (request.HttpMethod == "PUT" && segments.Length == 3)
            {
                var report = JObject.Parse(Encoding.UTF8.GetString(body));
                report["commandId"] = segments[2];
                Keep("command-events.jsonl", report);
                lock (_sync)
                {
                    CommandEvents.Add(report);
                }
                Respond(context.Response, 200, "application/json", "{}");
            }
            else
            {
                Respond(context.Response, 404, "text/plain", "Not found");
            }
        }

        private void Blob(HttpListenerContext context, string name, byte[] body)
        {
            var file = Path.Combine(BlobDirectory, Path.GetFileName(name));
            if (context.Request.HttpMethod == "PUT")
            {
                File.WriteAllBytes(file, body);
                Respond(context.Response, 201, "text/plain", "");
            }
            else if (context.Request.HttpMethod == "GET" && File.Exists(file))
            {
                RespondBytes(context.Response, 200, "application/octet-stream", File.ReadAllBytes(file));
            }
            else
            {
                Respond(context.Response, 404, "text/plain", "Not found");
            }
        }

        /// <summary>
        /// Basic auth "registrationId:password:nextPassword"; the current or the next password is
        /// accepted, and a next password becomes the current one.
        /// </summary>
        private bool Authorized(HttpListenerRequest request, out string registrationId)
        {
            registrationId = null;
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic "))
            {
                return false;
            }

            var parts = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':');
            lock (_sync)
            {
                if (parts.Length < 2 || !_registrations.TryGetValue(parts[0], out var password))
                {
                    return false;
                }

                var next = parts.Length > 2 ? parts[2] : string.Empty;
                if (parts[1] != password && next != password)
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(next))
                {
                    _registrations[parts[0]] = next;
                }
                registrationId = parts[0];
                return true;
            }
        }

        private void Keep(string fileName, JObject record)
        {
            lock (_sync)
            {
                File.AppendAllText(Path.Combine(_dataDirectory, fileName), record.ToString(Formatting.None) + Environment.NewLine);
            }
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static void Respond(HttpListenerResponse response, int status, string contentType, string text)
        {
            RespondBytes(response, status, contentType, Encoding.UTF8.GetBytes(text));
        }

        private static void RespondBytes(HttpListenerResponse response, int status, string contentType, byte[] bytes)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }

        private static void TryRespond(HttpListenerResponse response, int status, string contentType, string text)
        {
            try
            {
                Respond(response, status, contentType, text);
            }
            catch (Exception)
            {
            }
        }

        private static void Log(string message)
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        public void Dispose()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
            _listener.Close();
        }
    }
}
