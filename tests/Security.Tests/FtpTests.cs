/*
 * Runs FluentFTP clients, and in one test a hand-written TLS 1.3 client, against FileServer
 * instances on loopback that serve a temporary root to user alice. NewServer adds each server to
 * servers so that Dispose can stop them before the root is deleted. It applies an optional setup
 * callback before binding and starting, and turns FTP protection off when no certificate is
 * loaded. Client sets up passive or active data, optional explicit or implicit TLS that accepts
 * any server certificate, and ten-second timeouts on the control and data connections. Tests then
 * check reply codes, files on disk and server events.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using FluentFTP;
using FluentFTP.Exceptions;
using Rebex.Net.Servers;
using Rebex.Security.Certificates;
using Xunit;

using static Security.Tests.TestHelpers;

namespace Security.Tests
{
	// FTP and FTPS through FluentFTP: login, listings, transfers (passive in a port range and
	// active), file commands, SITE, Disconnected, explicit and implicit TLS and the protection rules.
	public class FtpTests : IDisposable
	{
		/// <summary>
		/// Created per test instance and shared by the servers of that test; Dispose deletes it
		/// after the servers are disposed.
		/// </summary>
		readonly string root = Directory.CreateTempSubdirectory("ftp").FullName;
		/// <summary>
		/// Tracked so that Dispose releases every server a test started, even when the test fails.
		/// </summary>
		readonly List<FileServer> servers = new List<FileServer>();

		public void Dispose()
		{
			foreach (var server in servers)
			{
				server.Dispose();
			}
			// Runs after the servers are disposed, so none of them is still serving files from the
			// directory.
			Directory.Delete(root, true);
		}

		// A server with user alice/secret in the temp root; without a certificate FTP is plain.
		FileServer NewServer(FileServerProtocol protocol, bool certificate, out int port, Action<FileServer> setup = null)
		{
			var server = new FileServer();
			servers.Add(server);
			server.Users.Add("alice", "secret", root);
			if (certificate)
			{
				server.Certificates.Add(CertificateChain.LoadPfx(DataFile("Keys/cert.pfx"), "test"));
			}
			else
			{
				// Without a certificate TLS cannot be offered, so control and data protection are
				// turned off; Ftps_ControlProtectionRequired shows that with the default settings
				// a plain login is refused.
				server.Settings.FtpControlProtection = FtpProtection.Disabled;
				server.Settings.FtpDataProtection = FtpProtection.Disabled;
			}
			// Runs before Bind and Start, so settings and event handlers are in place before the
			// first client connects.
			setup?.Invoke(server);
			port = FreePort();
			// Binding to loopback keeps the server off other interfaces.
			server.Bind(new IPEndPoint(IPAddress.Loopback, port), protocol);
			server.Start();
			return server;
		}

		static FtpClient Client(int port, string password = "secret", FtpEncryptionMode encryption = FtpEncryptionMode.None, FtpDataConnectionType data = FtpDataConnectionType.PASV)
		{
			var client = new FtpClient("127.0.0.1", "alice", password, port);
			client.Config.EncryptionMode = encryption;
			// Data connections are encrypted exactly when the control connection is; the
			// data-protection tests override or probe this.
			client.Config.DataConnectionEncryption = encryption != FtpEncryptionMode.None;
			// The test certificate is self-signed, so certificate validation is switched off.
			client.Config.ValidateAnyCertificate = true;
			client.Config.DataConnectionType = data;
			// Ten-second limits turn a hung connection into a failing test rather than a stuck
			// run.
			client.Config.ConnectTimeout = 10000;
			client.Config.ReadTimeout = 10000;
			client.Config.DataConnectionConnectTimeout = 10000;
			client.Config.DataConnectionReadTimeout = 10000;
			return client;
		}

		[Fact]
		public void Ftp_PassiveInPortRange_LoginListTransfersAndFileCommands()
		{
			int reportedPort = 0;
			// Rounds down to a multiple of ten, e.g. 50123 gives 50120, so the range becomes 50120
			// to 50129.
			int minPort = FreePort() / 10 * 10;
			NewServer(FileServerProtocol.Ftp, false, out int port, s =>
			{
				s.Settings.FtpDataPortRange = new PortRange(minPort, minPort + 9);
				// Captures the port the server reports for each passive data connection.
				s.Settings.FtpGetServerEndPoint = args => { reportedPort = args.EndPoint.Port; return Task.CompletedTask; };
			});
			using var client = Client(port);
			client.Connect();

			byte[] data = Encoding.ASCII.GetBytes("0123456789abcdef");
			// Overwrite replaces any existing file with the 16 ASCII bytes.
			Assert.Equal(FtpStatus.Success, client.UploadBytes(data, "/a.bin", FtpRemoteExists.Overwrite));
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(root, "a.bin")));
			// The passive port handed to the client must fall inside the configured range.
			Assert.InRange(reportedPort, minPort, minPort + 9);

			// LIST and MLSD
			var listed = client.GetListing("/", FtpListOption.ForceList);
			// ForceList sends LIST, whose lines FluentFTP parses for name, size and type.
			Assert.Contains(listed, i => i.Name == "a.bin" && i.Size == 16 && i.Type == FtpObjectType.File);
			// Without that option FluentFTP uses MLSD when the server advertises it.
			var machine = client.GetListing("/");
			Assert.Contains(machine, i => i.Name == "a.bin" && i.Size == 16);

			Assert.True(client.DownloadBytes(out byte[] downloaded, "/a.bin"));
			Assert.Equal(data, downloaded);
			// resumed download from offset 10 (REST 10)
			Assert.True(client.DownloadBytes(out byte[] rest, "/a.bin", 10));
			// Skipping the first 10 of the 16 bytes leaves the last 6.
			Assert.Equal("abcdef", Encoding.ASCII.GetString(rest));
			Assert.Equal(16, client.GetFileSize("/a.bin"));

			// AddToEndNoCheck appends, so the file grows from 16 to 18 bytes.
			Assert.Equal(FtpStatus.Success, client.UploadBytes(Encoding.ASCII.GetBytes("XY"), "/a.bin", FtpRemoteExists.AddToEndNoCheck));
			Assert.Equal("0123456789abcdefXY", File.ReadAllText(Path.Combine(root, "a.bin")));

			client.CreateDirectory("/dir");
			client.Rename("/a.bin", "/dir/b.bin");
			Assert.True(File.Exists(Path.Combine(root, "dir", "b.bin")));
			client.DeleteFile("/dir/b.bin");
			client.DeleteDirectory("/dir");
			// Everything the test made has been removed, so root ends empty.
			Assert.Empty(Directory.GetFileSystemEntries(root));
		}

		[Fact]
		public void Ftp_ActiveMode_Transfers()
		{
			NewServer(FileServerProtocol.Ftp, false, out int port);
			// PORT makes the server open the data connection back to the client.
			using var client = Client(port, data: FtpDataConnectionType.PORT);
			client.Connect();

			Assert.Equal(FtpStatus.Success, client.UploadBytes(new byte[] { 1, 2, 3 }, "/x.bin", FtpRemoteExists.Overwrite));
			Assert.True(client.DownloadBytes(out byte[] back, "/x.bin"));
			Assert.Equal(new byte[] { 1, 2, 3 }, back);
		}

		[Fact]
		public void Ftp_WrongPassword_Gets530()
		{
			NewServer(FileServerProtocol.Ftp, false, out int port);
			using var client = Client(port, "wrong");
			// A rejected login surfaces as an authentication exception that carries the server's
			// reply code.
			var ex = Assert.Throws<FtpAuthenticationException>(() => client.Connect());
			Assert.Equal("530", ex.CompletionCode);
		}

		[Fact]
		public void Ftp_Site_HandlerAnswers_PasswordChange_OtherwiseUnknown()
		{
			NewServer(FileServerProtocol.Ftp, false, out int port, s =>
			{
				// Answers HELLO only; a SITE command the handler leaves unanswered gets 500 from
				// the server.
				s.Settings.FtpSiteCommandHandler = args =>
				{
					if (args.Command == "HELLO")
					{
						args.ResponseCode = 200;
						args.ResponseDescription = "Hi " + args.Arguments + " from " + args.Session.UserName;
					}
					return Task.CompletedTask;
				};
				// SITE PSWD is passed to this event; Accept gives reply 200 and Reject gives 530,
				// as the replies below show.
				s.ChangePassword += (sender, e) =>
				{
					if (e.OldPassword == "secret" && e.NewPassword == "next")
						e.Accept();
					else
						e.Reject();
				};
			});
			using var client = Client(port);
			client.Connect();

			var reply = client.Execute("SITE HELLO there");
			Assert.Equal("200", reply.Code);
			Assert.Equal("Hi there from alice", reply.Message);
			Assert.Equal("500", client.Execute("SITE OTHER").Code);
			Assert.Equal("200", client.Execute("SITE PSWD secret next").Code);
			// The handler compares with the literal "secret", so this fails whatever the current
			// password is.
			Assert.Equal("530", client.Execute("SITE PSWD wrong next").Code);
		}

		[Fact]
		public void Ftp_Quit_RaisesDisconnected_AndAccessEventApplies()
		{
			var disconnected = new ManualResetEventSlim();
			NewServer(FileServerProtocol.Ftp, false, out int port, s =>
			{
				s.Disconnected += (sender, e) => disconnected.Set();
				// Deny is called without an operation list for any path ending in denied.bin, and
				// the upload below is refused.
				s.PathAccessAuthorization += (sender, e) =>
				{
					if (e.Path.EndsWith("denied.bin"))
						e.Deny();
				};
			});
			using var client = Client(port);
			client.Connect();

			// ThrowsAny, because the refusal may surface as any FtpException subtype.
			Assert.ThrowsAny<FtpException>(() => client.UploadBytes(new byte[] { 1 }, "/denied.bin", FtpRemoteExists.NoCheck));
			Assert.False(File.Exists(Path.Combine(root, "denied.bin")));

			// Disconnect sends QUIT and closes the connection; the server raises Disconnected on
			// its own thread, hence the bounded wait.
			client.Disconnect();
			Assert.True(disconnected.Wait(10000));
		}

		[Fact]
		public void Ftp_PreNegotiationRefusal_Gets421()
		{
			NewServer(FileServerProtocol.Ftp, false, out int port, s => s.PreNegotiation += (sender, e) =>
			{
				// Refusing before negotiation makes the server send one 421 line with the custom
				// text and close the connection, which the null read confirms.
				e.Accept = false;
				e.CustomMessage = "Too busy.";
			});
			// Raw TCP shows exactly what the server sends before any FTP exchange.
			using var tcp = new TcpClient("127.0.0.1", port);
			var reader = new StreamReader(tcp.GetStream(), Encoding.ASCII);
			Assert.Equal("421 Too busy.", reader.ReadLine());
			Assert.Null(reader.ReadLine());
		}

		[Fact]
		public void Ftp_ChangeDirectory_StaysInRoot()
		{
			Directory.CreateDirectory(Path.Combine(root, "sub"));
			NewServer(FileServerProtocol.Ftp, false, out int port);
			using var client = Client(port);
			client.Connect();

			client.SetWorkingDirectory("sub");
			Assert.Equal("/sub", client.GetWorkingDirectory());
			// Going up past the root is accepted and clamps at "/" instead of failing.
			Assert.Equal("250", client.Execute("CWD ../../..").Code);
			// The PWD reply starts with the quoted current path, here "/".
			Assert.StartsWith("\"/\"", client.Execute("PWD").Message);
			Assert.Equal("550", client.Execute("CWD missing").Code);
		}

		/// <summary>
		/// Explicit mode upgrades the plain control connection with AUTH TLS; implicit mode starts
		/// TLS as soon as the client connects.
		/// </summary>
		[Theory]
		[InlineData(FileServerProtocol.Ftp, FtpEncryptionMode.Explicit)]
		[InlineData(FileServerProtocol.FtpImplicit, FtpEncryptionMode.Implicit)]
		public void Ftps_LoginListTransfers_SessionShowsCipher(FileServerProtocol protocol, FtpEncryptionMode mode)
		{
			var server = NewServer(protocol, true, out int port);
			using var client = Client(port, encryption: mode);
			client.Connect();

			Assert.Equal(FtpStatus.Success, client.UploadBytes(new byte[] { 5, 6, 7 }, "/t.bin", FtpRemoteExists.Overwrite));
			Assert.Contains(client.GetListing("/"), i => i.Name == "t.bin");
			Assert.True(client.DownloadBytes(out byte[] back, "/t.bin"));
			Assert.Equal(new byte[] { 5, 6, 7 }, back);

			// Exactly one session is open, the client's, and it exposes the negotiated TLS cipher
			// suite name.
			var session = Assert.Single(server.Sessions);
			Assert.True(session.IsFtp);
			Assert.StartsWith("TLS_", session.TlsCipher.CipherSuite);
		}

		[Fact]
		public void Ftps_ClientCertificate_ReachesAuthenticationEvent()
		{
			string pfx = DataFile("Keys/cert.pfx");
			// Thumbprint of the same certificate the client presents below, so the handler can
			// recognize it.
			string thumbprint = CertificateChain.LoadPfx(pfx, "test").LeafCertificate.Thumbprint;
			NewServer(FileServerProtocol.FtpImplicit, true, out int port, s => s.Authentication += (sender, e) =>
			{
				// the certificate logs in whatever the password
				if (e.Certificate?.LeafCertificate.Thumbprint == thumbprint)
					e.Accept(s.Users["alice"]);
			});
			// The password "any" is wrong, so only the Authentication handler can let this login
			// through.
			using var client = Client(port, "any", FtpEncryptionMode.Implicit);
			// The client certificate is sent during the TLS handshake and reaches the handler as
			// e.Certificate.
			client.Config.ClientCertificates.Add(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(pfx, "test"));
			client.Connect();
			Assert.True(client.IsAuthenticated);
		}

		[Fact]
		public void Ftps_ControlProtectionRequired_RefusesPlainLogin()
		{
			// With a certificate loaded the default protection settings stay in force, so a login
			// without TLS gets 530.
			NewServer(FileServerProtocol.Ftp, true, out int port);
			using var client = Client(port);
			var ex = Assert.Throws<FtpAuthenticationException>(() => client.Connect());
			Assert.Equal("530", ex.CompletionCode);
		}

		[Fact]
		public void Ftps_DataProtectionRequired_RefusesProtC()
		{
			NewServer(FileServerProtocol.Ftp, true, out int port);
			using var client = Client(port, encryption: FtpEncryptionMode.Explicit);
			client.Connect();
			// PROT C asks for clear data connections, which the default data protection refuses
			// with 534.
			Assert.Equal("534", client.Execute("PROT C").Code);
		}

		// TLS 1.3 as a client with the server's default settings; the certificate is not checked.
		static SslStream Tls13(TcpClient connection)
		{
			// The callback accepts any server certificate, as Client does.
			var tls = new SslStream(connection.GetStream(), false, (sender, certificate, chain, errors) => true);
			// Only TLS 1.3 is enabled, so the handshake fails unless the server negotiates it.
			tls.AuthenticateAsClient(new SslClientAuthenticationOptions { TargetHost = "localhost", EnabledSslProtocols = SslProtocols.Tls13 });
			return tls;
		}

		[Fact]
		public void Ftps_Tls13Upload_ClientClosingWithoutReading_ArrivesWhole()
		{
			NewServer(FileServerProtocol.FtpImplicit, true, out int port);
			using var control = new TcpClient("127.0.0.1", port);
			using var tls = Tls13(control);
			var reader = new StreamReader(tls, Encoding.ASCII);
			var writer = new StreamWriter(tls, Encoding.ASCII) { AutoFlush = true };
			// Sends a command when given one, then skips continuation lines and returns the final
			// reply line, whose fourth character is a space, e.g. "230 ..." rather than "230-...".
			// With null it only reads, as for the greeting and the transfer result.
			string Reply(string command)
			{
				if (command != null)
					writer.Write(command + "\r\n");
				string line;
				while ((line = reader.ReadLine()).Length < 4 || line[3] != ' ')
				{
				}
				return line;
			}
			Assert.StartsWith("220", Reply(null));
			Reply("USER alice");
			Assert.StartsWith("230", Reply("PASS secret"));
			Reply("TYPE I");
			// The PASV reply holds six numbers in parentheses: four address parts, then the high
			// and low bytes of the port.
			string[] pasv = Reply("PASV").Split('(', ')')[1].Split(',');
			// E.g. "195,80" gives 195 * 256 + 80 = 50000.
			int dataPort = int.Parse(pasv[4]) * 256 + int.Parse(pasv[5]);

			// 2 MiB of seeded random data, so the content is large and the same on every run.
			var content = new byte[2 * 1024 * 1024];
			new Random(3).NextBytes(content);
			// 150 means the server is waiting for the data connection.
			Assert.StartsWith("150", Reply("STOR big.bin"));
			using (var data = new TcpClient("127.0.0.1", dataPort))
			{
				// like curl: send all, then close without reading what the server sent after the handshake
				Tls13(data).Write(content);
			}
			// 226 follows only after the server has received the data and closed the file, so the
			// bytes on disk can be compared right away.
			Assert.StartsWith("226", Reply(null));
			Assert.Equal(content, File.ReadAllBytes(Path.Combine(root, "big.bin")));
		}

		[Fact]
		public void Ftps_ImplicitWithDataProtectionDisabled_ListsOverPlainData()
		{
			// Implicit TLS protects the control connection while data protection is disabled.
			NewServer(FileServerProtocol.FtpImplicit, true, out int port, s => s.Settings.FtpDataProtection = FtpProtection.Disabled);
			File.WriteAllText(Path.Combine(root, "a.txt"), "a");
			using var client = Client(port, encryption: FtpEncryptionMode.Implicit);
			client.Config.DataConnectionEncryption = false;
			client.Connect();
			// With data protection disabled the server refuses PROT P with 534, and the listing
			// then travels over a plain data connection.
			Assert.Equal("534", client.Execute("PROT P").Code);
			Assert.Contains(client.GetListing("/"), i => i.Name == "a.txt");
		}
	}
}
