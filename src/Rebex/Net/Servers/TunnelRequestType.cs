/*
 * Kind of SSH tunnel request passed to the TunnelRequested and TunnelClosed events.
 */
namespace Rebex.Net.Servers
{
	/// <summary>
	/// Specifies the type of a tunnel request.
	/// </summary>
	public enum TunnelRequestType
	{
		/// <summary>
		/// A connection from the server to a host requested by the client (local forwarding, direct-tcpip).
		/// </summary>
		OutgoingTunnel = 0,

		/// <summary>
		/// A connection accepted by a server listener and forwarded to the client (remote forwarding, forwarded-tcpip).
		/// </summary>
		IncomingTunnel = 1,

		/// <summary>
		/// A request to start a listener for remote forwarding (tcpip-forward).
		/// </summary>
		StartListening = 2,
	}
}
