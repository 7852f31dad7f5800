using System;
using System.Threading.Tasks;

namespace dalvino
{
	/// <summary>
	/// Channel helpers.
	/// </summary>
	internal static class ChannelHelpers
	{
		/// <summary>
		/// Reads once, waiting at most timeout milliseconds; 0 when nothing came in time.
		/// </summary>
		public static async Task<int> ReceiveWithTimeoutAsync(ISessionChannel channel, ArraySegment<byte> buffer, int timeout)
		{
			Task<int> read = channel.ReceiveAsync(buffer);
			if (await Task.WhenAny(read, Task.Delay(timeout)).ConfigureAwait(false) != read)
			{
				// The read stays pending until the caller disposes the channel.
				_ = read.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
				return 0;
			}
			return await read.ConfigureAwait(false);
		}
	}
}
