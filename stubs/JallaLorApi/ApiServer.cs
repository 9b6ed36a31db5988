/*
 * Stand-in for the vendor's web API server. Answers the POSTs of JallaLorApiConnector under the
 * prefix it is started on with {"code","message","data"}, computed from an in-memory copy of the
 * seed.json beside this assembly; every call but data/updateUrl needs the Basic login of a client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaLor.Stubs.Api
{
    public class ApiServer
    {
        private static readonly string[] SubscriptionCalls =
            { "subscription/get", "subscription/update", "port/get", "port/add", "port/delete" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _store;
        private long _nextPortId;
        private string _basePath;

        public ApiServer()
        {
            var seed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
            _store = JObject.Parse(File.ReadAllText(seed));
            _nextPortId = _store["ports"].Select(p => (long)p["id"]).DefaultIfEmpty().Max() + 1;
        }

        // Log-outs, connect/disconnect actions and feedback: { clientId, call, body }.
        public List<JObject> Records { get; } = new List<JObject>();

        public void Start(string prefix)
        {
            // The path after the host, which may be a wildcard (+ or *) that Uri does not parse
            _basePath = prefix.Substring(prefix.IndexOf('/', prefix.IndexOf("//") + 2));
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Listen);
        }

        public void Stop() => _listener.Close();

        private async Task Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                JObject reply;
                try
                {
                    string text;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        text = reader.ReadToEnd();
                    reply = Handle(context.Request.Url.AbsolutePath.Substring(_basePath.Length), JObject.Parse(text),
                        context.Request.Headers["Authorization"], context.Request.RemoteEndPoint);
                }
                catch (Exception)
                {
                    reply = Error(22, "Bad parameters");
                }

                if (reply == null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.Close(bytes, false);
            }
        }

        private JObject Handle(string path, JObject body, string authorization, IPEndPoint remote)
        {
            if (path == "data/updateUrl") return Ok(_store["updateUrl"]);

            var client = Authorize(authorization);
            if (client == null) return Error(3, "Wrong login or password");
            var clientId = client["id"];

            switch (path)
            {
                case "client/get":
                    var data = (JObject)client.DeepClone();
                    data.Remove("login");
                    data.Remove("password");
                    return Ok(data);
                case "client/logout":
                case "client/action":
                case "client/feedback":
                    Records.Add(new JObject { ["clientId"] = clientId, ["call"] = path, ["body"] = body });
                    return Ok(null);
                case "client/coordinates":
                    return Ok(new JObject { ["ip"] = remote.Address.ToString() });
                case "stealth/ports":
                    return Ok(_store["stealthPorts"]);
                case "subscription/getAll":
                    return Ok(new JArray(_store["subscriptions"].Where(s => Same(s["clientId"], clientId))));
            }

            var subscription = _store["subscriptions"].FirstOrDefault(s =>
                Same(s["id"], body["subscriptionId"] ?? body["id"]) && Same(s["clientId"], clientId));
            if (subscription == null) return SubscriptionCalls.Contains(path) ? Error(22, "Unknown subscription") : null;
            var ports = _store["ports"].Where(p => Same(p["subscriptionId"], subscription["id"])).ToList();

            switch (path)
            {
                case "subscription/get":
                    var package = Find("packages", subscription["tariffPackageId"]);
                    return Ok(new JObject
                    {
                        ["subscription"] = subscription,
                        ["tariffPlan"] = Find("plans", package["planId"]),
                        ["tariffPackage"] = package,
                        ["servers"] = _store["servers"],
                        ["inputServers"] = new JArray(_store["servers"].Where(s => (bool)s["isInput"])),
                        ["outlets"] = _store["outlets"],
                        ["ports"] = new JArray(ports),
                        ["openVpnConfigs"] = new JArray(_store["openVpnConfigs"].Select(c =>
                        {
                            var config = (JObject)c.DeepClone();
                            config["subscriptionId"] = subscription["id"];
                            return config;
                        }))
                    });
                case "subscription/update":
                    if (Find("outlets", body["outletId"]) == null) return Error(8, "Unknown outlet");
                    if (Find("servers", body["serverId"]) == null) return Error(23, "Unknown server");
                    subscription["outgoingOutletId"] = body["outletId"];
                    subscription["incomingServerId"] = body["serverId"];
                    return Ok(null);
                case "port/get":
                    return Ok(new JArray(ports));
                case "port/add":
                    return AddPort(subscription, ports, body);
                case "port/delete":
                    var port = ports.FirstOrDefault(p => Same(p["id"], body["portId"]));
                    if (port == null) return Error(21, "Unknown port");
                    port.Remove();
                    return Ok(null);
            }

            return null;
        }

        private JObject AddPort(JToken subscription, List<JToken> ports, JObject body)
        {
            int outletPort = (int)body["outletPort"], userPort = (int)body["userPort"];
            if (outletPort < 2049 || outletPort > 65535 || userPort < 1 || userPort > 65535)
                return Error(22, "Port out of range");
            if ((int)body["type"] != 0 && (int)body["type"] != 1) return Error(24, "Unknown port type");
            if ((int)body["service"] != 0 && (int)body["service"] != 1) return Error(25, "Unknown service");

            if (ports.Any(p => Same(p["outletPort"], body["outletPort"]) && Same(p["type"], body["type"]) &&
                               Same(p["service"], body["service"])))
                return Error(14, "Port already redirected");
            if (ports.Any(p => Same(p["userPort"], body["userPort"]) && Same(p["type"], body["type"])))
                return Error(16, "Internal port already in use");
            var sameOutlet = _store["subscriptions"]
                .Where(s => Same(s["outgoingOutletId"], subscription["outgoingOutletId"])).Select(s => s["id"]).ToList();
            if (_store["ports"].Any(p => sameOutlet.Any(id => Same(id, p["subscriptionId"])) &&
                                         Same(p["outletPort"], body["outletPort"]) && Same(p["type"], body["type"])))
                return Error(15, "Port busy");

            var port = new JObject
            {
                ["id"] = _nextPortId++,
                ["subscriptionId"] = subscription["id"],
                ["outletPort"] = outletPort,
                ["userPort"] = userPort,
                ["service"] = body["service"],
                ["type"] = body["type"]
            };
            ((JArray)_store["ports"]).Add(port);
            return Ok(port);
        }

        private JToken Authorize(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic ")) return null;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
            return pair.Length == 2
                ? _store["clients"].FirstOrDefault(c => (string)c["login"] == pair[0] && (string)c["password"] == pair[1])
                : null;
        }

        private JToken Find(string list, JToken id) => _store[list].FirstOrDefault(item => Same(item["id"], id));

        private static bool Same(JToken a, JToken b) => JToken.DeepEquals(a, b);

        private static JObject Ok(JToken data) => new JObject { ["code"] = 0, ["message"] = null, ["data"] = data };

        private static JObject Error(int code, string message) =>
            new JObject { ["code"] = code, ["message"] = message, ["data"] = null };
    }
}
