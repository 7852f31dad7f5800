/*
 * A TCP tunnel as a channel handler (direct-tcpip and forwarded-tcpip): bytes read from the socket
 * go out as channel data, channel data is written to the socket. The client's EOF shuts down the
 * socket's sending side; the end of the socket's data closes the channel. When a started tunnel
 * ends, Closed is raised once, with the error that ended it or null.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;

namespace dalvino
{
	internal class TunnelChannel : IAsyncSubSystem
	{
		private const int WindowSize = 256 * 1024;

		private readonly string channelType;
		private readonly SocketChannel socket;
		private readonly int id;
		private readonly Type ownerType;
		private readonly TaskCompletionSource<bool> started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		private readonly TaskCompletionSource<bool> stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		private readonly object writeLock = new object();
		private Task writeTail = Task.CompletedTask;
		private int pendingBytes;
		private IOutgoingChannel channel;
		private int closed;

		public event EventHandler<ValueEventArgs<Exception>> Closed;

		public TunnelChannel(string channelType, SocketChannel socket, EndPoint remoteEndPoint, int id, Type ownerType, ILogWriter logWriter)
		{
			this.channelType = channelType;
			this.socket = socket;
			this.id = id;
			this.ownerType = ownerType;
		}

		public int ReceiveWindow { get { return WindowSize - Volatile.Read(ref pendingBytes); } }
		public int Id { get { return id; } }
		public Type OwnerType { get { return ownerType; } }
		public string Name { get { return channelType; } }
		public Task Started { get { return started.Task; } }
		public Task Stopped { get { return stopped.Task; } }

		public Task InitializeAsync(IOutgoingChannel channel, string argument)
		{
			this.channel = channel;
			return Task.CompletedTask;
		}

		public Task StartAsync()
		{
			if (!started.TrySetResult(true))
				throw new InvalidOperationException("Tunnel already started.");
			Task.Run(PumpAsync);
			return Task.CompletedTask;
		}

		private async Task PumpAsync()
		{
			Exception error = null;
			byte[] buffer = new byte[32768];
			try
			{
				int n;
				while ((n = await socket.ReceiveAsync(new ArraySegment<byte>(buffer)).ConfigureAwait(false)) > 0)
				{
					ArraySequence<byte> data = new ArraySequence<byte>(buffer, 0, n);
					while (!data.IsEmpty)
					{
						int sent = await channel.SendAsync(data, CancellationToken.None).ConfigureAwait(false);
						data = data.Slice(sent, data.Count - sent);
					}
				}
			}
			catch (Exception ex)
			{
				if (Volatile.Read(ref closed) == 0)
					error = ex;
			}

			try
			{
				await channel.CloseAsync(null).ConfigureAwait(false);
			}
			catch (Exception)
			{
				// The channel is already gone.
			}
			Finish(error);
		}

		// Writes are queued behind each other, so the connection's receive loop never waits for the
		// socket; the window the client gets shrinks by what is still queued.
		public Task ProcessAsync(ArraySequence<byte> data)
		{
			Interlocked.Add(ref pendingBytes, data.Count);
			lock (writeLock)
			{
				writeTail = WriteAfterAsync(writeTail, data);
			}
			return Task.CompletedTask;
		}

		private async Task WriteAfterAsync(Task previous, ArraySequence<byte> data)
		{
			await previous.ConfigureAwait(false);
			try
			{
				if (Volatile.Read(ref closed) != 0)
					return;
				if (data.IsSingleSegment)
				{
					await socket.SendAsync(new ArraySegment<byte>(data.SegmentArray, data.SegmentOffset, data.Count)).ConfigureAwait(false);
					ReceiveBufferPool.Shared.Return(data.SegmentArray);
				}
				else
				{
					await socket.SendAsync(new ArraySegment<byte>(data.ToArray())).ConfigureAwait(false);
				}
				Interlocked.Add(ref pendingBytes, -data.Count);
				await channel.AdjustWindowAsync().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				if (Volatile.Read(ref closed) != 0)
					return;
				Finish(ex);
				try
				{
					await channel.CloseAsync(null).ConfigureAwait(false);
				}
				catch (Exception)
				{
					// The channel is already gone.
				}
			}
		}

		public Task EndOfFileAsync()
		{
			lock (writeLock)
			{
				writeTail = ShutdownAfterAsync(writeTail);
			}
			return Task.CompletedTask;
		}

		private async Task ShutdownAfterAsync(Task previous)
		{
			await previous.ConfigureAwait(false);
			try
			{
				socket.Socket.Shutdown(SocketShutdown.Send);
			}
			catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
			{
				// The socket is closed already.
			}
		}

		public Task StopAsync()
		{
			Finish(null);
			return Task.CompletedTask;
		}

		public Task DisposeAsync()
		{
			Finish(null);
			return Task.CompletedTask;
		}

		// A tunnel has no terminal: pty-req and window-change do not apply.
		public void SetTerminal(string terminalType, int columns, int rows)
		{
		}

		private void Finish(Exception error)
		{
			if (Interlocked.Exchange(ref closed, 1) != 0)
				return;
			socket.Dispose();
			stopped.TrySetResult(true);
			if (started.Task.IsCompleted)
			{
				EventHandler<ValueEventArgs<Exception>> handler = Closed;
				if (handler != null)
					handler(this, new ValueEventArgs<Exception>(error));
			}
		}
	}
}
