/*
 * Socket connect helper for outgoing tunnels.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace dalvino
{
	internal static class SocketConnector
	{
		public static Task ConnectAsync(Socket socket, IPEndPoint endPoint)
		{
			return socket.ConnectAsync(endPoint);
		}
	}
}
