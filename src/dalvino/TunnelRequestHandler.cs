/*
 * Decides whether SSH tunnel requests may go ahead, and opens outgoing ones. Each method builds a
 * TunnelRequestedEventArgs and passes it to the server's OnTunnelRequested, and a request proceeds
 * only when that call returns true and Accept is still true. Every refusal is logged.
 * OpenOutgoingTunnelAsync then resolves the host, connects a TCP socket and wraps it in a channel
 * whose close handler logs the closing and raises a tunnel-closed event.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;

namespace dalvino;

internal class TunnelRequestHandler
{
	public static bool CanStartListening(Server server, ServerUser user, ServerSession session, string address, int port)
	{
		Type moduleType = typeof(TunnelingModule);
		string logSource = "Tunnel";
		FileServer fileServer = server as FileServer;
		// Only a FileServer can approve; for any other server type the request is always rejected
		// and logged.
		if (fileServer != null)
		{
			TunnelRequestedEventArgs e = new TunnelRequestedEventArgs(user, session, address, port, TunnelRequestType.StartListening);
			bool allowed = fileServer.OnTunnelRequested(session, e);
			if (e.Accept && allowed)
			{
				return true;
			}
		}
		server.LogWithSource(LogLevel.Debug, moduleType, 0, logSource, "Rejected request to start reverse tunnel listener at '{0}:{1}'.", new object[] { address, port });
		return false;
	}

	public static bool CanAcceptIncomingTunnel(Server server, ServerUser user, ServerSession session, Socket socket)
	{
		IPEndPoint remoteEndPoint = socket.RemoteEndPoint as IPEndPoint;
		string address;
		int port;
		if (remoteEndPoint != null)
		{
			address = remoteEndPoint.Address.ToString();
			port = remoteEndPoint.Port;
		}
		else
		{
			address = "0.0.0.0";
			port = 0;
		}
		Type moduleType = typeof(TunnelingModule);
		FileServer fileServer = server as FileServer;
		if (fileServer != null)
		{
			TunnelRequestedEventArgs e = new TunnelRequestedEventArgs(user, session, address, port, TunnelRequestType.IncomingTunnel);
			bool allowed = fileServer.OnTunnelRequested(session, e);
			if (e.Accept && allowed)
			{
				return true;
			}
		}
		server.LogWithSource(LogLevel.Debug, moduleType, 0, "Tunnel", "Rejected reverse tunneling request from '{0}:{1}'.", new object[] { address, port });
		return false;
	}

	public static async Task<ErrorOrValue<SSH_OPEN_RESULT, IAsyncSubSystem>> OpenOutgoingTunnelAsync(FileServer server, ServerUser user, ServerSession session, int id, string host, int port)
	{
		Type moduleType = typeof(TunnelingModule);
		string logSource = "Tunnel";
		EndPoint remoteEndPoint = null;

		TunnelRequestedEventArgs request = new TunnelRequestedEventArgs(user, session, host, port, TunnelRequestType.OutgoingTunnel);
		bool allowed = server.OnTunnelRequested(session, request);
		if (!request.Accept || !allowed)
		{
			server.LogWithSource(LogLevel.Info, moduleType, id, logSource, "Rejected tunneling request to '{0}:{1}'.", new object[] { host, port });
			return (ErrorOrValue<SSH_OPEN_RESULT, IAsyncSubSystem>)SSH_OPEN_RESULT.SSH_OPEN_ADMINISTRATIVELY_PROHIBITED;
		}

		TunnelChannel channel = null;
		try
		{
			IPEndPoint endPoint = SocketHelper.ParseIPEndPoint(host, port);
			// When ParseIPEndPoint gives no end point, the host name is looked up asynchronously and SelectEndPoint
			// picks the end point for the port; a lookup failure is logged and ends the request as
			// connect-failed.
			if (endPoint == null)
			{
				try
				{
					IPHostEntry hostEntry = await TaskUtils.ConfigureAwait<IPHostEntry>(SocketHelper.GetHostEntryAsync(host), false);
					endPoint = SocketHelper.SelectEndPoint(hostEntry, port);
				}
				catch (Exception ex)
				{
					server.LogWithSource(LogLevel.Error, moduleType, id, logSource, "Unable to resolve host name '{0}': {1}", new object[] { host, ex });
					return (ErrorOrValue<SSH_OPEN_RESULT, IAsyncSubSystem>)SSH_OPEN_RESULT.SSH_OPEN_CONNECT_FAILED;
				}
			}

			Exception error = null;
			Socket socket = null;
			try
			{
				socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				await TaskUtils.ConfigureAwait(SocketConnector.ConnectAsync(socket, endPoint), false);
				SocketChannel stream = new SocketChannel(socket);
				// Captured before the channel is built, because the close handler below reads it
				// to fill in TunnelClosedEventArgs.
				remoteEndPoint = socket.RemoteEndPoint;
				channel = new TunnelChannel("direct-tcpip", stream, remoteEndPoint, id, typeof(TunnelingModule), server.LogWriter);
				channel.Closed += (sender, e) =>
				{
					// Value decides which of the two messages is logged; in both cases the
					// tunnel-closed event is raised with the same session, end point and id.
					if (e.Value != null)
					{
						server.LogWithSource(LogLevel.Debug, moduleType, id, logSource, "Stopped tunnel to '{0}:{1}': {2}", new object[] { host, port, e.Value });
					}
					else
					{
						server.LogWithSource(LogLevel.Debug, moduleType, id, logSource, "Stopped tunnel to '{0}:{1}'.", new object[] { host, port });
					}
					TunnelClosedEventArgs closed = new TunnelClosedEventArgs(session, remoteEndPoint, id, TunnelRequestType.OutgoingTunnel);
					server.OnTunnelClosed(session, closed);
				};
			}
			catch (Exception ex)
			{
				server.LogWithSource(LogLevel.Error, moduleType, id, logSource, "Unable to connect to '{0}:{1}': {2}", new object[] { host, port, ex });
				error = ex;
			}

			// A channel is disposed if it was created before the failure, otherwise the bare
			// socket is closed; the caller then receives connect-failed.
			if (error != null)
			{
				if (channel != null)
				{
					await TaskUtils.ConfigureAwait(channel.DisposeAsync(), false);
				}
				else if (socket != null)
				{
					socket.Close();
				}
				return (ErrorOrValue<SSH_OPEN_RESULT, IAsyncSubSystem>)SSH_OPEN_RESULT.SSH_OPEN_CONNECT_FAILED;
			}

			return channel;
		}
		catch (Exception ex)
		{
			server.OnError(session, moduleType, ex);
			return (ErrorOrValue<SSH_OPEN_RESULT, IAsyncSubSystem>)SSH_OPEN_RESULT.SSH_OPEN_CONNECT_FAILED;
		}
	}
}
