/*
 * Tests RasVpnConnector against the DotRas phone books: connecting PPTP or L2TP from a
 * PptpL2TpConnectionParams, notifying a registered listener, listing and hanging up active
 * connections, and naming and deleting phone-book entries. The constructor clears earlier
 * connections and entries before each test body runs. Entry names follow one scheme: JALLALOR
 * first, then a numbered suffix after a connection is reported bad.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DotRas;
using JallaLor.Core.Vpn;
using Xunit;

namespace JallaLor.Tests
{
    // The entry name and the RAS stand-in's phone books are static: each test starts hung up and without JALLALOR entries.
    public class RasVpnConnectorTests
    {
        private readonly RasVpnConnector _connector = new RasVpnConnector();

        /// <summary>
        /// xUnit builds a new instance for every test, so this cleanup runs before each one;
        /// hanging up first leaves no live connection on an entry that is then deleted.
        /// </summary>
        public RasVpnConnectorTests()
        {
            foreach (var connection in _connector.GetActiveConnections())
            {
                connection.DisconnectAsync().Wait();
            }

            _connector.DeleteRasEntries();
        }

        /// <summary>
        /// A ConnectionParams type that is not PptpL2TpConnectionParams, used only to provoke the
        /// ArgumentException below.
        /// </summary>
        private class OtherParams : ConnectionParams
        {
        }

        private static PptpL2TpConnectionParams Params(string host) =>
            new PptpL2TpConnectionParams { Host = host, Login = "user", Password = "secret" };

        [Fact]
        public async Task Pptp_ConnectsAndNotifies_ThenDisconnects()
        {
            var notified = new TaskCompletionSource<VpnConnection>();
            // TrySetResult keeps a second notification from throwing; the listener is delivered
            // through a plain SynchronizationContext, which posts to the thread pool.
            _connector.AddConnectionListener(c => notified.TrySetResult(c), new SynchronizationContext());

            var connection = await _connector.ConnectAsync(VpnConnectionType.Pptp, Params("vpn1.example.com"));

            Assert.Contains(connection, _connector.GetActiveConnections());
            Assert.True(connection.IsConnected);
            Assert.Equal("vpn1.example.com", connection.Host);
            Assert.Equal(VpnConnectionType.Pptp, connection.Type);
            Assert.Equal("JALLALOR", connection.Name);
            // Waits at most 5000 ms for the notification: if the delay finishes first, Assert.Same
            // fails instead of the test hanging.
            Assert.Same(notified.Task, await Task.WhenAny(notified.Task, Task.Delay(5000)));
            Assert.Equal(connection, await notified.Task);

            await connection.DisconnectAsync();

            Assert.False(connection.IsConnected);
            Assert.Empty(_connector.GetActiveConnections());
        }

        [Fact]
        public async Task Reconnect_ReusesEntry_WithNewServerAndType()
        {
            // Leaves the JALLALOR entry in the phone book but hung up, so the next connect reuses
            // it with the new host and type.
            await (await _connector.ConnectAsync(VpnConnectionType.Pptp, Params("vpn1.example.com"))).DisconnectAsync();

            var connection = await _connector.ConnectAsync(VpnConnectionType.L2Tp, Params("vpn2.example.com"));

            Assert.Equal("JALLALOR", connection.Name);
            Assert.Equal("vpn2.example.com", connection.Host);
            Assert.Equal(VpnConnectionType.L2Tp, connection.Type);
        }

        [Fact]
        public async Task BadConnection_MovesToNextNumberedEntry()
        {
            await _connector.ConnectAsync(VpnConnectionType.Pptp, Params("vpn1.example.com"));
            // Passing true with the entry in use moves to the next numbered name: JALLALOR becomes
            // JALLALOR 1, and below JALLALOR 1 becomes JALLALOR 2.
            await _connector.ConnectAsync(VpnConnectionType.Pptp, Params("vpn1.example.com"), true, "JALLALOR");
            Assert.Equal("JALLALOR 1", _connector.GetCurrentRasEntryName());

            var connection = await _connector.ConnectAsync(VpnConnectionType.Pptp, Params("vpn1.example.com"), true, "JALLALOR 1");

            Assert.Equal("JALLALOR 2", _connector.GetCurrentRasEntryName());
            Assert.Equal("JALLALOR 2", connection.Name);
        }

        [Fact]
        public async Task DeleteRasEntries_RemovesOnlyJallaLorEntries()
        {
            var path = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
            using (var phoneBook = new RasPhoneBook())
            {
                phoneBook.Open(path);
                // A foreign entry on the first RAS device, which must survive the deletion; this
                // needs at least one device to exist.
                phoneBook.Entries.Add(RasEntry.CreateVpnEntry("Office", "office.example.com", RasVpnStrategy.PptpOnly,
                    RasDevice.GetDevices()[0]));
            }

            await _connector.ConnectAsync(VpnConnectionType.Pptp, Params("vpn1.example.com"));
            await _connector.ConnectAsync(VpnConnectionType.Pptp, Params("vpn1.example.com"), true, "JALLALOR");

            _connector.DeleteRasEntries();

            using (var phoneBook = new RasPhoneBook())
            {
                phoneBook.Open(path);
                Assert.True(phoneBook.Entries.Contains("Office"));
                Assert.False(phoneBook.Entries.Contains("JALLALOR"));
                Assert.False(phoneBook.Entries.Contains("JALLALOR 1"));
            }
        }

        [Fact]
        public async Task Connect_RefusesUnsupportedTypeAndParams()
        {
            // OpenVPN is refused by its type even with valid parameters, while PPTP with the wrong
            // parameter class is refused as an argument.
            await Assert.ThrowsAsync<NotSupportedException>(() => _connector.ConnectAsync(VpnConnectionType.OpenVpn, Params("vpn1.example.com")));
            await Assert.ThrowsAsync<ArgumentException>(() => _connector.ConnectAsync(VpnConnectionType.Pptp, new OtherParams()));
        }
    }
}
