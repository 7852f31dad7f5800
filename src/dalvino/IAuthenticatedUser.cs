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
		IAsyncSubSystem OpenSubsystemChannel(string name, string argument, out string error);

		bool CanStartListening(string host, int port);

		bool TryAcceptIncomingTunnel(Socket socket, out int port);

		void OnIncomingTunnelRejected(EndPoint endPoint, int port);

		TunnelChannel CreateIncomingTunnelChannel(Socket socket, int port);

		object GetUser();
	}
}
