/*
 * Client of the web API. Every call is a POST of a JSON object to BaseUrl + the call's path, sent
 * with the Basic Authorization header of the connection params. The reply is a JSON object
 * { "code": 0, "message": null, "data": ... }; a code other than 0 becomes a JallaLorApiException
 * with that code and message, and an HTTP failure throws HttpRequestException.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using JallaLor.Core.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaLor.Core.WebApi
{
    public class JallaLorApiConnector
    {
        /// <summary>
        /// One HttpClient serves every connector instance, so each connector rebuilt for a new base
        /// URL reuses its connections. Headers go on each request message, not on the shared
        /// client, so instances with different params never mix credentials.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        public JallaLorApiConnector(JallaLorApiConnectionParams connectionParams)
        {
            ConnectionParams = connectionParams;
        }

        /// <summary>
        /// Fixed for the connector's life, so a different base URL needs a new connector.
        /// SetBaseUrlHttps in the client reads the login and password back out of it when it builds
        /// a replacement.
        /// </summary>
        public JallaLorApiConnectionParams ConnectionParams { get; }

        public class ClientCoordinatesData
        {
            public string Ip { get; set; }
        }

        /// <summary>
        /// Shape of the data object that subscription/get returns; Newtonsoft fills these
        /// properties from the JSON properties of the same name.
        /// </summary>
        public class SubscriptionGetData
        {
            public Subscription Subscription { get; set; }
            public TariffPlan TariffPlan { get; set; }
            public TariffPackage TariffPackage { get; set; }
            public IList<Server> Servers { get; set; }
            public IList<Server> InputServers { get; set; }
            public IList<Outlet> Outlets { get; set; }
            public IList<Port> Ports { get; set; }
            public IList<OpenVpnConfig> OpenVpnConfigs { get; set; }
        }

        public class DataPlansData
        {
        }

        public Task<string> DataUpdateUrlAsync()
        {
            return CallAsync<string>("data/updateUrl", new { });
        }

        public Task ClientLogOut(string version)
        {
            return CallAsync<object>("client/logout", new { version });
        }

        public Task<Client> ClientGetAsync(string version)
        {
            return CallAsync<Client>("client/get", new { version });
        }

        public Task<ClientCoordinatesData> ClientCoordinatesAsync()
        {
            return CallAsync<ClientCoordinatesData>("client/coordinates", new { });
        }

        public Task<List<Subscription>> SubscriptionGetAllAsync()
        {
            return CallAsync<List<Subscription>>("subscription/getAll", new { });
        }

        public Task<SubscriptionGetData> SubscriptionGetAsync(long id)
        {
            return CallAsync<SubscriptionGetData>("subscription/get", new { id });
        }

        public Task SubscriptionUpdateAsync(long subscriptionId, long outletId, string address, long serverId)
        {
            return CallAsync<object>("subscription/update", new { subscriptionId, outletId, address, serverId });
        }

        public Task<DataPlansData> DataPlansAsync()
        {
            return CallAsync<DataPlansData>("data/plans", new { });
        }

        /// <summary>
        /// Awaited here because a Task&lt;List&lt;Port&gt;&gt; can't be returned as a
        /// Task&lt;IList&lt;Port&gt;&gt;: Task&lt;T&gt; isn't covariant.
        /// </summary>
        public async Task<IList<Port>> PortGetAsync(long subscriptionId)
        {
            return await CallAsync<List<Port>>("port/get", new { subscriptionId }).ConfigureAwait(false);
        }

        public Task<Port> PortAddAsync(long subscriptionId, PortType type, PortService service, int userPort, int outletPort)
        {
            return CallAsync<Port>("port/add", new { subscriptionId, type, service, userPort, outletPort });
        }

        public Task PortDeleteAsync(long subscriptionId, long portId)
        {
            return CallAsync<object>("port/delete", new { subscriptionId, portId });
        }

        /// <summary>
        /// Connect and disconnect go to the same path and differ only in the action field of the
        /// body.
        /// </summary>
        public Task ClientActionConnect(string version)
        {
            return CallAsync<object>("client/action", new { action = "connect", version });
        }

        public Task ClientActionDisconnect(string version)
        {
            return CallAsync<object>("client/action", new { action = "disconnect", version });
        }

        public Task<StealthPort> StealthPortsGetAsync()
        {
            return CallAsync<StealthPort>("stealth/ports", new { });
        }

        public Task FeedbackSendAsync(string message, string log)
        {
            return CallAsync<object>("client/feedback", new { message, log });
        }

        /// <summary>
        /// T is what the reply's data deserializes to; calls that expect no data pass object and
        /// ignore the result.
        /// </summary>
        private async Task<T> CallAsync<T>(string apiFunc, object body)
        {
            // The path resolves against BaseUrl by the usual relative-URI rules. With a base
            // ending in /api/v1/, data/updateUrl becomes /api/v1/data/updateUrl; without that
            // trailing slash, the v1 segment would be replaced instead.
            using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(ConnectionParams.BaseUrl, apiFunc)))
            {
                // Set on each request so every connector sends its own credentials over the shared
                // client; Parse throws FormatException if the string isn't a valid header value.
                request.Headers.Authorization = AuthenticationHeaderValue.Parse(ConnectionParams.Authorization);
                // An anonymous object serializes with its property names as written, so new { id }
                // sends {"id":...} and new { } sends {}.
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    // A non-2xx status throws HttpRequestException here, before the body is read,
                    // so the API's code and message are seen only on 2xx replies.
                    response.EnsureSuccessStatusCode();
                    var reply = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

                    var code = reply.Value<int>("code");
                    // Any nonzero code is an API-level failure; callers catch JallaLorApiException
                    // to tell it apart from transport errors.
                    if (code != 0)
                    {
                        throw new JallaLorApiException(apiFunc, code, reply.Value<string>("message"));
                    }

                    var data = reply["data"];
                    // A missing or JSON-null data gives default(T). That is null for classes, so
                    // SubscriptionGetAllAsync can return null, and 0 or false for value types.
                    return data == null || data.Type == JTokenType.Null ? default(T) : data.ToObject<T>();
                }
            }
        }
    }
}
