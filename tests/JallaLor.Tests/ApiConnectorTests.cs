/*
 * Runs the product's JallaLorApiConnector and ApiComm against an in-process ApiServer started on a
 * free loopback port. The tests check the values each call decodes from the seed data and the
 * error codes the server returns. xUnit builds a new instance for each test, which means a new
 * server with a fresh in-memory copy of seed.json, and Dispose closes the listener afterwards.
 * Api() builds a new connector on each call, signed in as alice unless other credentials are
 * given. ErrorCode awaits a call that must throw JallaLorApiException and returns that exception's
 * code. Tests that go through ApiComm set Program.JallaLorApi before each ApiComm call.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using JallaLor.Core.Domain;
using JallaLor.Core.WebApi;
using JallaLor.Logic;
using JallaLor.Stubs.Api;
using Xunit;

namespace JallaLor.Tests
{
    public class ApiConnectorTests : IDisposable
    {
        private readonly ApiServer _server = new ApiServer();
        private readonly Uri _baseUrl;

        public ApiConnectorTests()
        {
            // Binding to port 0 makes the system choose a free port; the port is read back and the
            // probe is stopped so the HttpListener prefix can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in a slash, and ApiServer treats everything after
            // /api/v1/ as the call name, so /api/v1/client/get becomes client/get.
            _baseUrl = new Uri($"http://127.0.0.1:{port}/api/v1/");
            _server.Start(_baseUrl.ToString());
        }

        /// <summary>
        /// Closing the listener makes GetContextAsync throw, which ends ApiServer's accept loop.
        /// </summary>
        public void Dispose() => _server.Stop();

        private JallaLorApiConnector Api(string login = "alice", string password = "alice-pass") =>
            new JallaLorApiConnector(new JallaLorApiConnectionParams(_baseUrl, login, password));

        /// <summary>
        /// ThrowsAsync passes only on exactly this exception type, not a derived one, and it fails
        /// the test if the call returns normally.
        /// </summary>
        private static async Task<int> ErrorCode(Func<Task> call) =>
            (await Assert.ThrowsAsync<JallaLorApiException>(call)).ErrorCode;

        [Fact]
        public async Task SignIn_GetsOwnClient_WrongPasswordIsCode3()
        {
            var client = await Api().ClientGetAsync("1.1.1");

            Assert.Equal(1, client.Id);
            Assert.Equal("alice@example.com", client.Email);
            Assert.Equal(Language.English, client.Language);
            Assert.Equal(12.5m, client.Balance);
            // The server answers code 3 when no seed client matches the login and password in the
            // Basic header.
            Assert.Equal(3, await ErrorCode(() => Api("alice", "wrong").ClientGetAsync("1.1.1")));
        }

        [Fact]
        public async Task Subscriptions_OnlyOwn_WithTheirData()
        {
            var all = await Api().SubscriptionGetAllAsync();
            var data = await Api().SubscriptionGetAsync(101);

            // The server filters subscriptions by the signed-in client's id, so only alice's two
            // are listed.
            Assert.Equal(new long[] { 101, 102 }, all.Select(s => s.Id));
            Assert.Equal(21, data.Subscription.OutgoingOutletId);
            Assert.Equal(2099, data.Subscription.Expires.Year);
            Assert.True(data.TariffPlan.IsDoubleVpnAvailable);
            Assert.Equal("Двойной VPN", data.TariffPlan.Name.Value[Language.Russian]);
            Assert.Equal(3, data.TariffPackage.ForwardedPortsCount);
            Assert.Equal("Germany", data.Servers[0].Name.Value[Language.English]);
            Assert.Equal("192.0.2.10", data.Servers[0].ExternalIp);
            Assert.Equal(new long[] { 1, 3 }, data.InputServers.Select(s => s.Id));
            Assert.Equal(2, data.Outlets.Single(o => o.Id == 21).ServerId);
            Assert.Equal(30000, data.Ports.Single().OutletPort);
            // The server stamps every OpenVPN config with the requested subscription's id, so this
            // 101 comes from the request and not from seed.json.
            Assert.Equal(101, data.OpenVpnConfigs[0].SubscriptionId);
            Assert.Equal("https://de1.jallalor.example/ovpn/de1-tcp.ovpn", data.OpenVpnConfigs[0].ContentUrlTcp.ToString());
            // Subscription 201 matches nothing for alice, and subscription/get is one of the
            // server's subscription calls, so the answer is code 22 rather than a 404.
            Assert.Equal(22, await ErrorCode(() => Api().SubscriptionGetAsync(201)));
        }

        [Fact]
        public async Task AppSignIn_ThroughApiComm_LoadsSubscriptionsAndTheirData()
        {
            // ApiComm points the client back at the product's host after each success, so each call gets the stand-in
            Program.JallaLorApi = Api();
            Assert.True(await ApiComm.LoadAllSubscriptionsAsync());
            Program.JallaLorApi = Api();
            // With the cached data cleared, entry 102 below can only have been filled by
            // LoadSubscriptionAsync.
            ApiComm.SubscriptionsList.Clear();
            Assert.True(await ApiComm.LoadSubscriptionAsync(102));

            Assert.Equal(new long[] { 101, 102 }, ApiComm.Subscriptions.Select(s => s.Id));
            Assert.Equal(102, ApiComm.SubscriptionsList[102].Subscription.Id);
        }

        [Fact]
        public async Task Ports_AddListDelete_DuplicateIs14_UnknownDeleteIs21()
        {
            var port = await Api().PortAddAsync(101, PortType.Udp, PortService.OpenVpn, 5000, 50000);

            Assert.Equal(PortType.Udp, port.Type);
            Assert.Equal(PortService.OpenVpn, port.Service);
            Assert.Contains(await Api().PortGetAsync(101), p => p.Id == port.Id && p.UserPort == 5000);
            // Here 50000 is the outlet port. The same outlet port, type and service with a
            // different user port, 5001, counts as a duplicate redirect, code 14. The server
            // checks this before the user-port clash, code 16.
            Assert.Equal(14, await ErrorCode(() => Api().PortAddAsync(101, PortType.Udp, PortService.OpenVpn, 5001, 50000)));
            // Port 999 is not among subscription 101's ports, so the server answers code 21.
            Assert.Equal(21, await ErrorCode(() => Api().PortDeleteAsync(101, 999)));

            await Api().PortDeleteAsync(port.SubscriptionId, port.Id);

            Assert.DoesNotContain(await Api().PortGetAsync(101), p => p.Id == port.Id);
        }

        [Fact]
        public async Task SubscriptionUpdate_MovesServerAndOutlet_UnknownOutletIs8_UnknownServerIs23()
        {
            // The asserts below show these arguments land as outlet 11 and incoming server 3; the
            // server does not look at the address string.
            await Api().SubscriptionUpdateAsync(101, 11, "10.8.0.2", 3);
            var subscription = (await Api().SubscriptionGetAsync(101)).Subscription;

            Assert.Equal(3, subscription.IncomingServerId);
            Assert.Equal(11, subscription.OutgoingOutletId);
            // The outlet is checked before the server, so outlet 999 gives code 8 even with the
            // known server 1.
            Assert.Equal(8, await ErrorCode(() => Api().SubscriptionUpdateAsync(101, 999, "10.8.0.2", 1)));
            Assert.Equal(23, await ErrorCode(() => Api().SubscriptionUpdateAsync(101, 11, "10.8.0.2", 999)));
        }

        [Fact]
        public async Task Coordinates_StealthPorts_AndUpdateUrlWithoutLogin()
        {
            // The server echoes the request's remote address, which is loopback because the
            // connector talks to 127.0.0.1.
            Assert.Equal("127.0.0.1", (await Api().ClientCoordinatesAsync()).Ip);
            var stealth = await Api().StealthPortsGetAsync();
            Assert.Equal(new[] { 22, 2222 }, stealth.SshPorts);
            Assert.Equal(new[] { 443, 8443 }, stealth.SslPorts);
            // The server answers data/updateUrl before it checks the Authorization header, so
            // empty credentials still succeed.
            Assert.Equal("https://update.jallalor.example/JallaLor-update.zip", await Api("", "").DataUpdateUrlAsync());
        }

        [Fact]
        public async Task ActionsLogOutAndFeedback_ReachTheServer()
        {
            await Api().ClientActionConnect("1.1.1");
            await Api().ClientActionDisconnect("1.1.1");
            await Api().ClientLogOut("1.1.1");
            Program.JallaLorApi = Api();
            Assert.True(await ApiComm.FeedbackSendAsync("It works", "log lines"));

            // Records keeps arrival order: connect, disconnect, logout, then feedback. The logout
            // and feedback bodies carry no action value, so those two read as null.
            Assert.Equal(new[] { "connect", "disconnect", null, null },
                _server.Records.Select(r => (string)r["body"]["action"]));
            Assert.Equal("client/logout", (string)_server.Records[2]["call"]);
            Assert.Equal("log lines", (string)_server.Records[3]["body"]["log"]);
        }

        [Fact]
        public void ExceptionMessage_AddsTextOnlyWhenGiven()
        {
            Assert.Equal("JallaLor port/add api error 14: Port already redirected",
                new JallaLorApiException("port/add", 14, "Port already redirected").Message);
            // A message of only whitespace is left out, so nothing follows the code.
            Assert.Equal("JallaLor client/get api error 3", new JallaLorApiException("client/get", 3, " ").Message);
        }
    }
}
