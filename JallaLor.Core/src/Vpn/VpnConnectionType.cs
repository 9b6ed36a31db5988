/*
 * Tunnel protocols a connection can use, with Other for the rest.
 */
namespace JallaLor.Core.Vpn
{

	// ReSharper disable once InconsistentNaming
	public enum VpnConnectionType
	{
		Pptp,
		L2Tp,
		OpenVpn,
		Other,
		IKEv2
	}
}
