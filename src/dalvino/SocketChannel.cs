using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace dalvino
{
	/// <summary>
	/// A connected socket as a stream and a session channel; disposing it closes the socket.
	/// </summary>
	internal class SocketChannel : NetworkStream, ISessionChannel
	{
		public SocketChannel(Socket socket)
			: base(socket, true)
		{
		}

		public Task<int> ReceiveAsync(ArraySegment<byte> buffer)
		{
			return ReadAsync(buffer.Array, buffer.Offset, buffer.Count);
		}

		public Task SendAsync(ArraySegment<byte> data)
		{
			return WriteAsync(data.Array, data.Offset, data.Count);
		}

		Task IDisposableAsync.DisposeAsync()
		{
			Dispose();
			return Task.CompletedTask;
		}
	}
}
