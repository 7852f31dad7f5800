/*
 * Socket helpers: error codes, sending a whole buffer, and turning a host name into an endpoint.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace dalvino
{
	internal static class SocketHelper
	{
		/// <summary>The Windows Sockets error code (e.g. 10054 for a connection reset).</summary>
		public static int GetErrorCode(SocketException ex)
		{
			return (int)ex.SocketErrorCode;
		}

		/// <summary>The message with the socket error code, for the log.</summary>
		public static string DetailedMessage(this SocketException ex)
		{
			return ex.Message + " (" + ex.SocketErrorCode + ", " + ex.ErrorCode + ")";
		}

		/// <summary>Sends the whole buffer.</summary>
		public static async Task SendAllAsync(Socket socket, ArraySegment<byte> buffer)
		{
			while (buffer.Count > 0)
			{
				int sent = await socket.SendAsync(buffer, SocketFlags.None).ConfigureAwait(false);
				buffer = buffer.Slice(sent);
			}
		}

		/// <summary>The endpoint when host is an IP address; null when it is a name.</summary>
		public static IPEndPoint ParseIPEndPoint(string host, int port)
		{
			return IPAddress.TryParse(host, out IPAddress address) ? new IPEndPoint(address, port) : null;
		}

		public static Task<IPHostEntry> GetHostEntryAsync(string host)
		{
			return Dns.GetHostEntryAsync(host);
		}

		/// <summary>The first address of the entry, IPv4 preferred.</summary>
		public static IPEndPoint SelectEndPoint(IPHostEntry entry, int port)
		{
			IPAddress found = null;
			foreach (IPAddress address in entry.AddressList)
			{
				if (address.AddressFamily == AddressFamily.InterNetwork)
				{
					return new IPEndPoint(address, port);
				}
				found = found ?? address;
			}
			if (found == null)
			{
				throw new SocketException((int)SocketError.HostNotFound);
			}
			return new IPEndPoint(found, port);
		}
	}
}
