/*
 * JallaLor.exe's connection engine: the host-order address WFP and VpnState take, and the flags set from the lines
 * OpenVPN prints, which VpnState's reconnect reads.
 */
using JallaLor.Logic;
using Xunit;

namespace JallaLor.Tests
{
    public class EngineTests
    {
        [Fact]
        public void IpToHex_FirstOctetHighest()
        {
            Assert.Equal(0xC0A8010Au, Ip.IpToHex("192.168.1.10"));
        }

        [Fact]
        public void OvpnLines_RestartKeepsActiveUntilInitializedAgain()
        {
            Ovpn.IsOvpnActive = Ovpn.IsOvpnRestarting = false;
            Ovpn.ReadOvpnLine("Mon Jan 01 10:00:00 2024 Initialization Sequence Completed");
            Assert.True(Ovpn.IsOvpnActive);

            // VpnState reconnects an OpenVPN connection only while IsOvpnActive still holds
            Ovpn.ReadOvpnLine("Mon Jan 01 10:05:00 2024 SIGUSR1[soft,ping-restart] received, process restarting");
            Assert.True(Ovpn.IsOvpnRestarting);
            Assert.True(Ovpn.IsOvpnActive);

            Ovpn.ReadOvpnLine("Mon Jan 01 10:05:09 2024 Initialization Sequence Completed");
            Assert.False(Ovpn.IsOvpnRestarting);
        }

        [Fact]
        public void OvpnLines_FailuresSetTheirFlagsOnly()
        {
            Ovpn.IsOvpnActive = Ovpn.IsOvpnHandshakeFailed = Ovpn.IsOvpnCantResolveHost = false;
            Ovpn.ReadOvpnLine("Mon Jan 01 10:00:00 2024 TLS Error: TLS handshake failed");
            Ovpn.ReadOvpnLine("Mon Jan 01 10:00:05 2024 RESOLVE: Cannot resolve host address: de1.jallalor.example:1194 (No such host is known. )");
            Assert.True(Ovpn.IsOvpnHandshakeFailed);
            Assert.True(Ovpn.IsOvpnCantResolveHost);
            Assert.False(Ovpn.IsOvpnActive);
        }
    }
}
