/*
 * Listens on one TCP endpoint and hands every accepted socket to its UserState (an IListenerHost, the
 * module host). Start and Stop may alternate; Close ends it for good. The accept loop logs
 * failures through the UserState and goes on until the listener is stopped.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using dalvino;

namespace Rebex.Net
{
	internal sealed class RbxTcpListener
	{
		private readonly object sync = new object();

		private readonly IPEndPoint endPoint;

		private Socket listenSocket;

		private Task acceptLoop;

		private bool closed;

		/// <param name="endPoint">Endpoint to listen on.</param>
		/// <param name="socket">An already bound socket to listen with, or null to create one on each start.</param>
		/// <param name="userState">Receives the accepted sockets when it is an IListenerHost.</param>
		public RbxTcpListener(IPEndPoint endPoint, Socket socket, object userState)
		{
			this.endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
			listenSocket = socket;
			UserState = userState;
			BacklogCount = 16;
		}

		public object UserState { get; }

		/// <summary>Length of the pending connections queue.</summary>
		public int BacklogCount { get; set; }

		/// <summary>When true, accepted sockets are handed on asynchronously (off the accept loop).</summary>
		public bool UseOnlyOverlappedIO { get; set; }

		public int? ReceiveBufferSize { get; set; }

		public int? SendBufferSize { get; set; }

		public bool Active { get; private set; }

		/// <summary>The port listened on (the one the system picked when bound to port 0).</summary>
		public int Port
		{
			get
			{
				Socket socket = listenSocket;
				IPEndPoint bound = socket != null && socket.IsBound ? socket.LocalEndPoint as IPEndPoint : null;
				return bound != null ? bound.Port : endPoint.Port;
			}
		}

		public Task StartAsync()
		{
			lock (sync)
			{
				if (closed)
				{
					throw new ObjectDisposedException(nameof(RbxTcpListener));
				}
				if (Active)
				{
					return Task.CompletedTask;
				}
				Socket socket = listenSocket;
				if (socket == null)
				{
					socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				}
				try
				{
					if (!socket.IsBound)
					{
						socket.Bind(endPoint);
					}
					socket.Listen(BacklogCount);
				}
				catch
				{
					socket.Dispose();
					listenSocket = null;
					throw;
				}
				listenSocket = socket;
				Active = true;
				acceptLoop = AcceptLoopAsync(socket);
			}
			return Task.CompletedTask;
		}

		public async Task StopAsync()
		{
			Task loop;
			lock (sync)
			{
				if (!Active)
				{
					return;
				}
				Active = false;
				// a stopped listener makes a new socket on the next start
				listenSocket.Dispose();
				listenSocket = null;
				loop = acceptLoop;
				acceptLoop = null;
			}
			await loop.ConfigureAwait(false);
		}

		public async Task CloseAsync()
		{
			await StopAsync().ConfigureAwait(false);
			lock (sync)
			{
				closed = true;
				listenSocket?.Dispose();
				listenSocket = null;
			}
		}

		private async Task AcceptLoopAsync(Socket socket)
		{
			await Task.Yield();
			IListenerHost host = UserState as IListenerHost;
			while (true)
			{
				Socket client;
				try
				{
					client = await socket.AcceptAsync().ConfigureAwait(false);
				}
				catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
				{
					lock (sync)
					{
						if (!Active || listenSocket != socket)
						{
							return;
						}
					}
					host?.LogListenerEvent(LogLevel.Error, "Error while accepting connection.", ex);
					await Task.Delay(100).ConfigureAwait(false);
					continue;
				}

				try
				{
					if (ReceiveBufferSize.HasValue)
					{
						client.ReceiveBufferSize = ReceiveBufferSize.Value;
					}
					if (SendBufferSize.HasValue)
					{
						client.SendBufferSize = SendBufferSize.Value;
					}
					if (host == null)
					{
						client.Close();
					}
					else if (UseOnlyOverlappedIO)
					{
						TaskUtils.FireAndForget(host.HandOverSocketAsync(client));
					}
					else
					{
						host.HandOverSocket(client);
					}
				}
				catch (Exception ex)
				{
					host?.LogListenerEvent(LogLevel.Error, "Error while handing over accepted connection.", ex);
					client.Close();
				}
			}
		}
	}
}
