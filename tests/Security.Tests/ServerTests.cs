/*
 * Each test builds its own FileServer on free loopback ports and checks it from outside with plain
 * TcpClient connections. Start's refusals come before any listener opens. Tests that need a live
 * session poll Sessions for up to ten seconds, because the server accepts connections on its own
 * threads. ReadUntilClosed turns a closed connection into a string, so the first bytes the server
 * sends, or the lack of them, can be asserted.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Rebex.Net;
using Rebex.Net.Servers;
using Xunit;

using static Security.Tests.TestHelpers;

namespace Security.Tests
{
	// Server core: Start's refusals, Bind/Unbind and the Bindings lookups, Start/Stop of the
	// listeners, and the Connecting event (rejection closes SSH, answers FTP with 421).
	public class ServerTests
	{

		/// <summary>
		/// Every binding in this class uses IPv4 loopback, so the address lookups below match
		/// IPAddress.Loopback exactly.
		/// </summary>
		static IPEndPoint Loopback(int port) => new IPEndPoint(IPAddress.Loopback, port);

		// FTP without TLS, so no certificate is needed
		static FileServer NewServer()
		{
			var server = new FileServer();
			server.Settings.FtpControlProtection = FtpProtection.Disabled;
			server.Settings.FtpDataProtection = FtpProtection.Disabled;
			return server;
		}

		// Reads from the connection until the server closes it; returns what was received.
		static string ReadUntilClosed(TcpClient client)
		{
			var stream = client.GetStream();
			// A ten-second timeout makes a server that never closes end in an IOException, which
			// fails the test instead of hanging it.
			stream.ReadTimeout = 10000;
			var received = new MemoryStream();
			var buffer = new byte[1024];
			try
			{
				int n;
				while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					received.Write(buffer, 0, n);
				}
			}
			catch (IOException ex) when (ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.ConnectionReset)
			{
			}
			// A reset from the peer also ends the loop, through the catch above. Any other
			// IOException, such as the timeout, propagates.
			return Encoding.ASCII.GetString(received.ToArray());
		}

		[Fact]
		public void Start_WithSshBindingAndNoKey_Throws()
		{
			using var server = NewServer();
			server.Bind(Loopback(FreePort()), FileServerProtocol.Sftp);

			// The SFTP binding needs a host key, so Start refuses before opening anything and the
			// server stays stopped.
			var ex = Assert.Throws<InvalidOperationException>(() => server.Start());
			Assert.Contains("No SSH server keys", ex.Message);
			Assert.False(server.IsRunning);
		}

		[Fact]
		public void Start_WithTlsFtpBindingAndNoCertificate_Throws()
		{
			// This is a plain FileServer rather than NewServer, so FTP protection keeps its
			// defaults. The implicit-TLS binding then requires a certificate.
			using var server = new FileServer();
			server.Bind(Loopback(FreePort()), FileServerProtocol.FtpImplicit);

			var ex = Assert.Throws<InvalidOperationException>(() => server.Start());
			Assert.Contains("No X.509 certificates", ex.Message);
		}

		[Fact]
		public void Start_WithoutBinding_Throws()
		{
			using var server = NewServer();
			// A host key is supplied here, so the only thing left for Start to refuse is the empty
			// binding list.
			server.Keys.Add(new SshPrivateKey(DataFile("auth_host_ed25519")));

			var ex = Assert.Throws<InvalidOperationException>(() => server.Start());
			Assert.Contains("No bindings", ex.Message);
			Assert.False(server.IsRunning);
		}

		[Fact]
		public void BindAndUnbind_UpdateBindingsAndModules()
		{
			using var server = NewServer();
			int sshPort = FreePort(), ftpPort = FreePort();
			server.Bind(Loopback(sshPort), FileServerProtocol.Sftp);
			// SFTP and Shell may share one SSH endpoint because they are different kinds of
			// module.
			server.Bind(Loopback(sshPort), FileServerProtocol.Shell);
			server.Bind(Loopback(ftpPort), FileServerProtocol.Ftp);

			Assert.Equal(3, server.Bindings.Count);
			Assert.Equal(2, server.Bindings.GetBindings(sshPort).Count);
			Assert.Single(server.Bindings.GetBindings(Loopback(ftpPort)));
			// All three bindings sit on loopback. The lookup by IPAddress.Any finds none, so it
			// does not act as a wildcard.
			Assert.Equal(3, server.Bindings.GetBindings(IPAddress.Loopback).Count);
			Assert.Empty(server.Bindings.GetBindings(IPAddress.Any));
			var ftpModule = server.Bindings.GetBindings(ftpPort).Single().Module;
			Assert.Single(server.Bindings.GetBindings(ftpModule));

			// a second module of the same kind on one SSH endpoint is refused
			Assert.Throws<InvalidOperationException>(() => server.Bind(Loopback(sshPort), FileServerProtocol.Sftp));

			// Unbinding by port drops both SSH bindings at once. Only the FTP binding and its
			// module remain.
			server.Unbind(sshPort);
			Assert.Single(server.Bindings);
			Assert.Single(server.Modules);
			// A port with nothing bound throws InvalidOperationException. Port 0 is out of range
			// altogether.
			Assert.Throws<InvalidOperationException>(() => server.Unbind(sshPort));
			Assert.Throws<ArgumentOutOfRangeException>(() => server.Unbind(0));

			server.Unbind(ftpModule);
			Assert.Empty(server.Bindings);
			Assert.Empty(server.Modules);
		}

		[Fact]
		public void StartStop_OpensAndClosesListeners()
		{
			using var server = NewServer();
			server.Keys.Add(new SshPrivateKey(DataFile("auth_host_ed25519")));
			int sshPort = FreePort(), ftpPort = FreePort();
			server.Bind(Loopback(sshPort), FileServerProtocol.Sftp);
			server.Bind(Loopback(ftpPort), FileServerProtocol.Ftp);

			server.Start();
			Assert.True(server.IsRunning);
			// Starting a running server again is refused.
			Assert.Throws<InvalidOperationException>(() => server.Start());
			using (var client = new TcpClient())
			{
				// The connection succeeds only because Start opened the FTP listener.
				client.Connect(Loopback(ftpPort));
			}

			server.Stop();
			Assert.False(server.IsRunning);
			// After Stop the SSH port refuses connections, so its listener is closed.
			Assert.Throws<SocketException>(() => new TcpClient().Connect(Loopback(sshPort)));

			// A stopped server can be started again, and its listeners reopen.
			server.Start();
			using (var client = new TcpClient())
			{
				client.Connect(Loopback(sshPort));
			}
			server.Stop();
		}

		[Fact]
		public void Connecting_SeesClientAndSessionIsListed()
		{
			using var server = NewServer();
			server.Keys.Add(new SshPrivateKey(DataFile("auth_host_ed25519")));
			int port = FreePort();
			server.Bind(Loopback(port), FileServerProtocol.Sftp);
			// The handler runs on a server thread. The polling loop below gives it time to run
			// before seen is read.
			EndPoint seen = null;
			server.Connecting += (sender, e) => seen = e.ClientEndPoint;
			server.Start();

			// The client is IPv4, so its LocalEndPoint is the same form of endpoint that the
			// server reports.
			using var client = new TcpClient(AddressFamily.InterNetwork);
			client.Connect(Loopback(port));
			var deadline = DateTime.UtcNow.AddSeconds(10);
			while (!server.Sessions.Any() && DateTime.UtcNow < deadline)
			{
				Thread.Sleep(20);
			}

			// The event and the listed session both see the client's own address and port.
			Assert.Equal(client.Client.LocalEndPoint, seen);
			var session = Assert.Single(server.Sessions);
			Assert.Equal(client.Client.LocalEndPoint, session.ClientEndPoint);
			server.Stop();
		}

		[Fact]
		public void Dispose_ClosesRunningSessions()
		{
			// There is no using here: Dispose is the step under test and is called explicitly
			// below.
			var server = NewServer();
			server.Keys.Add(new SshPrivateKey(DataFile("auth_host_ed25519")));
			int port = FreePort();
			server.Bind(Loopback(port), FileServerProtocol.Sftp);
			server.Start();

			using var client = new TcpClient(AddressFamily.InterNetwork);
			client.Connect(Loopback(port));
			var deadline = DateTime.UtcNow.AddSeconds(10);
			while (!server.Sessions.Any() && DateTime.UtcNow < deadline)
			{
				Thread.Sleep(20);
			}
			Assert.Single(server.Sessions);

			// the connection ends (a read timeout would throw) after the server's greeting
			server.Dispose();
			Assert.StartsWith("SSH-2.0-", ReadUntilClosed(client));
		}

		[Fact]
		public void Connecting_Rejected_FtpGets421()
		{
			using var server = NewServer();
			int port = FreePort();
			server.Bind(Loopback(port), FileServerProtocol.Ftp);
			server.Connecting += (sender, e) =>
			{
				// Rejecting with a custom message makes FTP answer with code 421 followed by that
				// text, then close.
				e.Accept = false;
				e.CustomMessage = "Not today.";
			};
			server.Start();

			using var client = new TcpClient();
			client.Connect(Loopback(port));
			Assert.StartsWith("421 Not today.", ReadUntilClosed(client));
			server.Stop();
		}

		[Fact]
		public void Connecting_Rejected_SshConnectionClosed()
		{
			using var server = NewServer();
			server.Keys.Add(new SshPrivateKey(DataFile("auth_host_ed25519")));
			int port = FreePort();
			server.Bind(Loopback(port), FileServerProtocol.Sftp);
			// With SSH, a rejected connection is closed before anything is sent.
			server.Connecting += (sender, e) => e.Accept = false;
			server.Start();

			using var client = new TcpClient();
			client.Connect(Loopback(port));
			// Not even the SSH greeting arrives, and no session is recorded.
			Assert.Equal("", ReadUntilClosed(client));
			Assert.Empty(server.Sessions);
			server.Stop();
		}
	}
}
