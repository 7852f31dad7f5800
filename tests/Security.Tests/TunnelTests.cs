/*
 * Tests port forwarding against a FileServer bound for tunneling, with an SSH.NET client as the
 * peer. The constructor starts a loopback echo target that writes the current greeting and then
 * echoes. It also counts every TunnelClosed event into closed and closedSignal. Connect starts the
 * server on first use, so each test can attach handlers or change settings first, and RoundTrip
 * pushes bytes through a forwarded port and collects the reply.
 */
using System.Net;
using System.Net.Sockets;
using Rebex.Net;
using Rebex.Net.Servers;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;

using static Security.Tests.TestHelpers;

namespace Security.Tests
{
	// Local (direct-tcpip) and remote (tcpip-forward) port forwarding, driven by SSH.NET.
	public class TunnelTests : IDisposable
	{
		const string User = "tunnel";
		const string Password = "secret";

		readonly FileServer server = new FileServer();
		readonly int port = FreePort();
		/// <summary>
		/// Port 0 lets the OS pick a port; EchoPort reads it back after Start.
		/// </summary>
		readonly TcpListener echo = new TcpListener(IPAddress.Loopback, 0);
		readonly List<TunnelClosedEventArgs> closed = new List<TunnelClosedEventArgs>();
		/// <summary>
		/// Released once per TunnelClosed, so waits on it count closed tunnels.
		/// </summary>
		readonly SemaphoreSlim closedSignal = new SemaphoreSlim(0);
		byte[] greeting = Array.Empty<byte>(); // what the echo target writes before it reads

		int EchoPort => ((IPEndPoint)echo.LocalEndpoint).Port;

		public TunnelTests()
		{
			echo.Start();
			// The accept loop ends when Stop in Dispose makes the accept throw. Each connection
			// writes the greeting current at accept time, then echoes until the peer closes.
			Task.Run(async () =>
			{
				while (true)
				{
					TcpClient c;
					try { c = await echo.AcceptTcpClientAsync(); } catch { return; }
					_ = Task.Run(async () =>
					{
						using (c)
						{
							var s = c.GetStream();
							await s.WriteAsync(greeting);
							var buffer = new byte[4096];
							int n;
							while ((n = await s.ReadAsync(buffer)) > 0)
								await s.WriteAsync(buffer.AsMemory(0, n));
						}
					});
				}
			});

			server.Keys.Add(new SshPrivateKey(DataFile("auth_host_ed25519")));
			server.Bind(new IPEndPoint(IPAddress.Loopback, port), FileServerProtocol.Tunneling);
			server.Users.Add(User, Password);
			// Events come from server threads, hence the lock around the list.
			server.TunnelClosed += (s, e) => { lock (closed) closed.Add(e); closedSignal.Release(); };
		}

		public void Dispose()
		{
			server.Stop();
			server.Dispose();
			echo.Stop();
		}

		/// <summary>
		/// The server starts only on the first call; settings and handlers changed before it take
		/// effect, and later calls reuse the running server.
		/// </summary>
		SshClient Connect()
		{
			if (!server.IsRunning)
				server.Start();
			var client = new SshClient(new ConnectionInfo("127.0.0.1", port, User, new PasswordAuthenticationMethod(User, Password)) { Timeout = TimeSpan.FromSeconds(20) });
			client.Connect();
			return client;
		}

		// Sends bytes through the forwarded port and returns what came back, the target's greeting first
		// (empty when it was closed).
		byte[] RoundTrip(int localPort, byte[] data)
		{
			using var c = new TcpClient();
			c.Connect(IPAddress.Loopback, localPort);
			var s = c.GetStream();
			s.ReadTimeout = 10000;
			s.Write(data);
			var result = new MemoryStream();
			var buffer = new byte[4096];
			try
			{
				// All data is written first; reading stops once greeting plus data length has
				// arrived or the stream ends.
				while (result.Length < greeting.Length + data.Length)
				{
					int n = s.Read(buffer, 0, buffer.Length);
					if (n <= 0)
						break;
					result.Write(buffer, 0, n);
				}
			}
			catch (IOException)
			{
				// The forward was refused and the connection reset.
			}
			return result.ToArray();
		}

		[Fact]
		public void LocalForward_CarriesBytesAndRaisesTunnelClosed()
		{
			using var client = Connect();
			int local = FreePort();
			var forward = new ForwardedPortLocal("127.0.0.1", (uint)local, "127.0.0.1", (uint)EchoPort);
			client.AddForwardedPort(forward);
			forward.Start();

			byte[] data = new byte[100000];
			// Seed 1 gives the same 100,000 bytes on every run.
			new Random(1).NextBytes(data);
			Assert.Equal(data, RoundTrip(local, data));

			// The tunnel closes after RoundTrip drops its connection; a local forward counts as
			// OutgoingTunnel.
			Assert.True(closedSignal.Wait(TimeSpan.FromSeconds(10)));
			Assert.Equal(TunnelRequestType.OutgoingTunnel, closed[0].Type);
		}

		[Fact]
		public void LocalForward_RefusedByHandler()
		{
			server.TunnelRequested += (s, e) => { if (e.IsOutgoing) e.Accept = false; };
			using var client = Connect();
			int local = FreePort();
			var forward = new ForwardedPortLocal("127.0.0.1", (uint)local, "127.0.0.1", (uint)EchoPort);
			client.AddForwardedPort(forward);
			forward.Start();
			// The handler refuses only outgoing tunnels, so the forward opens no channel and
			// nothing comes back.
			Assert.Empty(RoundTrip(local, new byte[] { 1, 2, 3 }));
		}

		[Fact]
		public void RemoteForward_WorksOnlyWhenEnabled()
		{
			using (var client = Connect())
			{
				var refused = new ForwardedPortRemote(IPAddress.Loopback, (uint)FreePort(), IPAddress.Loopback, (uint)EchoPort);
				client.AddForwardedPort(refused);
				// With reverse tunneling not enabled, the server refuses the forward and Start
				// throws.
				Assert.ThrowsAny<Renci.SshNet.Common.SshException>(() => refused.Start());
			}

			// Set on the already running server, before the second connection asks for the
			// forward.
			server.Settings.EnableReverseTunneling = true;
			using (var client = Connect())
			{
				int remote = FreePort();
				var forward = new ForwardedPortRemote(IPAddress.Loopback, (uint)remote, IPAddress.Loopback, (uint)EchoPort);
				client.AddForwardedPort(forward);
				forward.Start();
				// A target that speaks first: its greeting reaches the channel as soon as it is open.
				greeting = "220 ready\r\n"u8.ToArray();
				byte[] data = { 10, 20, 30, 40 };
				const int Connections = 20;
				for (int i = 0; i < Connections; i++)
				{
					Assert.Equal(greeting.Concat(data), RoundTrip(remote, data));
					// Each of the 20 connections must close exactly one tunnel.
					Assert.True(closedSignal.Wait(TimeSpan.FromSeconds(10)));
				}
				// No further signal may arrive, so exactly 20 tunnels closed, all incoming.
				Assert.False(closedSignal.Wait(TimeSpan.FromMilliseconds(500)));
				Assert.All(closed, e => Assert.Equal(TunnelRequestType.IncomingTunnel, e.Type));
			}
		}
	}
}
