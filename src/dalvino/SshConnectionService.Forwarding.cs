/*
 * Remote forwarding (RFC 4254, 7.1): tcpip-forward starts a listener once the user's module host
 * approves it (IAuthenticatedUser.CanStartListening: a TunnelingModule, Settings.EnableReverseTunneling and the
 * TunnelRequested event); each accepted connection is approved again (TryAcceptIncomingTunnel), wrapped in a
 * forwarded-tcpip tunnel (CreateIncomingTunnelChannel) and opened as a channel towards the client. A refused channel is
 * reported through OnIncomingTunnelRejected. cancel-tcpip-forward and the end of the session stop listeners.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace dalvino
{
	internal partial class SshConnectionService
	{
		/// <summary>
		/// Listeners keyed by ListenerKey of the address text the client sent and the port actually
		/// bound; every access holds this dictionary's own lock.
		/// </summary>
		private readonly Dictionary<string, Socket> forwardListeners = new Dictionary<string, Socket>();

		private static string ListenerKey(string address, int port)
		{
			return address + ":" + port;
		}

		private static IPAddress GetBindAddress(string address)
		{
			switch (address)
			{
				case "":
				case "*":
				case "0.0.0.0":
					return IPAddress.Any;
				case "::":
					return IPAddress.IPv6Any;
				case "localhost":
					return IPAddress.Loopback;
			}
			IPAddress ip;
			if (IPAddress.TryParse(address, out ip))
				return ip;
			return Dns.GetHostAddresses(address)[0];
		}

		/// <summary>
		/// Returns the bound port, or -1 when the user's module host refuses or binding fails; the
		/// global request handler turns -1 into a request failure.
		/// </summary>
		private partial Task<int> StartForwardingAsync(string address, int port)
		{
			if (!User.CanStartListening(address, port))
				return Task.FromResult(-1);

			Socket listener = null;
			int boundPort;
			try
			{
				IPAddress ip = GetBindAddress(address);
				listener = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				listener.Bind(new IPEndPoint(ip, port));
				listener.Listen(16);
				// Read back from the socket so that a request for port 0 learns the port the
				// system chose, for example 0 in and 50123 out.
				boundPort = ((IPEndPoint)listener.LocalEndPoint).Port;
				lock (forwardListeners)
				{
					// A second listener under a key already held is refused as address in use, and
					// the catch below then disposes the new socket.
					if (forwardListeners.ContainsKey(ListenerKey(address, boundPort)))
						throw new SocketException((int)SocketError.AddressAlreadyInUse);
					forwardListeners[ListenerKey(address, boundPort)] = listener;
				}
			}
			catch (Exception ex) when (ex is SocketException || ex is ArgumentException)
			{
				// The socket is non-null only once it was created, so a failure inside
				// GetBindAddress leaves nothing to dispose.
				if (listener != null)
					listener.Dispose();
				return Task.FromResult(-1);
			}

			// The accept loop runs on its own task, so the global request can be answered with the
			// port at once.
			Task.Run(() => AcceptForwardedAsync(listener, address, boundPort));
			return Task.FromResult(boundPort);
		}

		/// <summary>
		/// The loop ends only when accepting throws, which is what disposing the listener through
		/// cancel or session stop causes.
		/// </summary>
		private async Task AcceptForwardedAsync(Socket listener, string address, int port)
		{
			while (true)
			{
				Socket socket;
				try
				{
					socket = await listener.AcceptAsync().ConfigureAwait(false);
				}
				catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
				{
					// The listener was stopped.
					return;
				}
				// Each connection is forwarded without waiting, so the loop goes straight back to
				// accepting.
				Task forward = ForwardConnectionAsync(socket, address, port);
			}
		}

		private async Task ForwardConnectionAsync(Socket socket, string address, int port)
		{
			int id;
			// Both the approval and the wrapping must succeed; otherwise the socket is closed and
			// nothing is sent to the client.
			TunnelChannel tunnel = User.TryAcceptIncomingTunnel(socket, out id) ? User.CreateIncomingTunnelChannel(socket, id) : null;
			if (tunnel == null)
			{
				socket.Dispose();
				return;
			}

			IPEndPoint origin = (IPEndPoint)socket.RemoteEndPoint;
			bool confirmed;
			try
			{
				// The connected address and port are the listener's as requested and bound; the
				// originator is the remote end of the accepted connection.
				confirmed = await OpenForwardedChannelAsync(address, port, origin.Address.ToString(), origin.Port, tunnel).ConfigureAwait(false);
			}
			catch (Exception)
			{
				// The session is going away.
				confirmed = false;
			}
			// By this point OpenForwardedChannelAsync has already removed the channel, so the
			// tunnel is disposed here.
			if (!confirmed)
			{
				User.OnIncomingTunnelRejected(origin, id);
				await tunnel.DisposeAsync().ConfigureAwait(false);
			}
		}

		private partial Task<bool> CancelForwardingAsync(string address, int port)
		{
			Socket listener;
			lock (forwardListeners)
			{
				// The key must match one stored by StartForwardingAsync: the same address text and
				// the bound port.
				if (!forwardListeners.Remove(ListenerKey(address, port), out listener))
					return Task.FromResult(false);
			}
			listener.Dispose();
			return Task.FromResult(true);
		}

		private partial Task StopForwardingAsync()
		{
			List<Socket> listeners;
			lock (forwardListeners)
			{
				// Listeners are copied and the table cleared under the lock, then disposed outside
				// it; each dispose ends its accept loop.
				listeners = new List<Socket>(forwardListeners.Values);
				forwardListeners.Clear();
			}
			foreach (Socket listener in listeners)
				listener.Dispose();
			return Task.CompletedTask;
		}
	}
}
