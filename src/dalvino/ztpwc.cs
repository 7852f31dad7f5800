/*
 * Socket connect helper for outgoing tunnels.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace dalvino
{
	internal static class ztpwc
	{
		public static Task iqkxe(Socket socket, IPEndPoint endPoint)
		{
			return socket.ConnectAsync(endPoint);
		}
	}
}
