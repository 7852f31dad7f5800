using System;
using System.IO;
using System.Threading.Tasks;

namespace dalvino
{
	/// <summary>
	/// A caller's connected stream as a session channel; disposing it disposes the stream.
	/// </summary>
	internal class StreamChannel : ISessionChannel
	{
		private readonly Stream stream;

		public StreamChannel(Stream stream)
		{
			this.stream = stream ?? throw new ArgumentNullException("stream");
		}

		public Task<int> ReceiveAsync(ArraySegment<byte> buffer)
		{
			return stream.ReadAsync(buffer.Array, buffer.Offset, buffer.Count);
		}

		public Task SendAsync(ArraySegment<byte> data)
		{
			return stream.WriteAsync(data.Array, data.Offset, data.Count);
		}

		public async Task DisposeAsync()
		{
			await stream.DisposeAsync().ConfigureAwait(false);
		}
	}
}
