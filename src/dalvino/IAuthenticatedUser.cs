using System.Net;
using System.Net.Sockets;

namespace dalvino
{
	/// <summary>
	/// An authenticated SSH user as the connection service sees it: channel and tunnel requests go
	/// through it to the module host.
	/// </summary>
	internal interface IAuthenticatedUser
	{
		mbpbc OpenSubsystemChannel(string name, string argument, out string error);

		bool CanStartListening(string host, int port);

		bool TryAcceptIncomingTunnel(Socket socket, out int port);

		void OnIncomingTunnelRejected(EndPoint endPoint, int port);

		aeilu CreateIncomingTunnelChannel(Socket socket, int port);

		object GetUser();
	}
}
