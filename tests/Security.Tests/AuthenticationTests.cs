/*
 * Each test builds its own TestServer, a Rebex FileServer bound on loopback at a free port with
 * one host key and the password user alice, and may configure it before it starts. The test then
 * logs in through fresh SSH.NET clients, each of which connects once and is disposed. A successful
 * Connect asserts that the client is connected. A refusal surfaces as SshAuthenticationException
 * from client.Connect, or as SshConnectionException when the server ends the whole session. The
 * using statement stops and disposes each server when its test ends.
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
	// SSH user authentication (password, public key, keyboard-interactive, none, partial success,
	// multi-factor) and the PreAuthentication/Authentication events, driven by SSH.NET.
	public class AuthenticationTests
	{
		/// <summary>
		/// These are the only credentials registered on each server; the refusal tests vary exactly
		/// one of them.
		/// </summary>
		const string User = "alice";
		const string Password = "secret";

		sealed class TestServer : IDisposable
		{
			public readonly FileServer Server = new FileServer();
			public readonly int Port = FreePort();
			/// <summary>
			/// This is the user added in the constructor; handlers pass it to Accept so that the
			/// client logs in as this account.
			/// </summary>
			public FileServerUser Alice;

			/// <summary>
			/// Order matters here. The host key and binding come first, then alice is added, and
			/// only then does the configure callback run, before Start. The callback can therefore
			/// use Alice, and the settings and event handlers it sets are in place for the first
			/// connection.
			/// </summary>
			public TestServer(Action<TestServer> configure = null)
			{
				Server.Keys.Add(new SshPrivateKey(DataFile("auth_host_ed25519")));
				Server.Bind(new IPEndPoint(IPAddress.Loopback, Port), FileServerProtocol.Sftp);
				Alice = Server.Users.Add(User, Password);
				configure?.Invoke(this);
				Server.Start();
			}

			/// <summary>
			/// Each call opens a new client, connects with the given methods, asserts success and
			/// disposes the client. Repeated calls in one test are therefore separate sessions
			/// against the same running server.
			/// </summary>
			public void Connect(params AuthenticationMethod[] methods)
			{
				var info = new ConnectionInfo("127.0.0.1", Port, User, methods) { Timeout = TimeSpan.FromSeconds(20) };
				using var client = new SshClient(info);
				client.Connect();
				Assert.True(client.IsConnected);
			}

			public void Dispose()
			{
				Server.Stop();
				Server.Dispose();
			}
		}

		static PrivateKeyAuthenticationMethod Key(string file) => new PrivateKeyAuthenticationMethod(User, new PrivateKeyFile(DataFile(file)));

		/// <summary>
		/// Every prompt in every keyboard-interactive round gets the same answer. A server that
		/// asks for a password and later for a code therefore receives this string both times.
		/// </summary>
		static KeyboardInteractiveAuthenticationMethod Interactive(string answer)
		{
			var method = new KeyboardInteractiveAuthenticationMethod(User);
			method.AuthenticationPrompt += (s, e) =>
			{
				foreach (var prompt in e.Prompts)
					prompt.Response = answer;
			};
			return method;
		}

		[Fact]
		public void Password_RightLogsIn_WrongIsRefused()
		{
			using var server = new TestServer();
			server.Connect(new PasswordAuthenticationMethod(User, Password));
			// The second, failing login on the same server shows that the first success came from
			// the password check and not from accepting any login.
			Assert.Throws<SshAuthenticationException>(() => server.Connect(new PasswordAuthenticationMethod(User, "wrong")));
		}

		[Fact]
		public void Password_OtherUserNameIsRefused()
		{
			using var server = new TestServer();
			// Only alice exists, so the correct password sent under another name must not log in.
			var info = new ConnectionInfo("127.0.0.1", server.Port, "bob", new PasswordAuthenticationMethod("bob", Password));
			using var client = new SshClient(info);
			Assert.Throws<SshAuthenticationException>(() => client.Connect());
		}

		[Fact]
		public void PublicKey_RefusedUntilHandlerAccepts_ThenLogsIn()
		{
			// Public key is enabled in the settings here; PublicKey_NotOfferedByDefault shows that
			// it stays unavailable without this setting.
			using var server = new TestServer(t => t.Server.Settings.AllowedAuthenticationMethods = AuthenticationMethods.Password | AuthenticationMethods.PublicKey);
			// The default check knows passwords only.
			Assert.Throws<SshAuthenticationException>(() => server.Connect(Key("auth_user_ed25519")));

			// An OpenSSH .pub line holds the type, the base64 key blob and a comment, separated by
			// spaces. Field 1 is therefore the blob that the handler compares against the key the
			// client presents.
			string expected = File.ReadAllText(DataFile("auth_user_ed25519.pub")).Split(' ')[1];
			int calls = 0;
			server.Server.Authentication += (s, e) =>
			{
				calls++;
				// The handler accepts only when a key was offered and its public blob matches.
				// Anything else is left undecided, and the final assertion shows that an undecided
				// attempt ends in refusal.
				if (e.Key != null && Convert.ToBase64String(e.Key.GetPublicKey()) == expected)
					e.Accept(server.Alice);
			};
			server.Connect(Key("auth_user_ed25519"));
			Assert.True(calls > 0);
			// Another key is still refused.
			Assert.Throws<SshAuthenticationException>(() => server.Connect(Key("auth_other_ecdsa")));
		}

		// Shows the real public key but spoils every signature it makes.
		sealed class BadSigner : Renci.SshNet.Security.HostAlgorithm, IPrivateKeySource
		{
			/// <summary>
			/// This is the genuine key; BadSigner borrows its name and public data and lets it sign
			/// before corrupting the signature.
			/// </summary>
			readonly Renci.SshNet.Security.HostAlgorithm key;

			public BadSigner(Renci.SshNet.Security.HostAlgorithm key) : base(key.Name) { this.key = key; }

			public override byte[] Data => key.Data;

			public override byte[] Sign(byte[] data)
			{
				byte[] signature = key.Sign(data);
				// Flipping the lowest bit of the last byte keeps the length and format intact, so
				// only signature verification can detect the change.
				signature[signature.Length - 1] ^= 1;
				return signature;
			}

			public override bool VerifySignature(byte[] data, byte[] signature) => false;

			/// <summary>
			/// The signer offers itself as the only algorithm, so the client signs with the
			/// corrupting wrapper.
			/// </summary>
			public IReadOnlyCollection<Renci.SshNet.Security.HostAlgorithm> HostKeyAlgorithms => new[] { this };
		}

		[Fact]
		public void PublicKey_BadSignatureIsRefusedBeforeTheEvent()
		{
			// SSH.NET sends the signed request without a query first.
			var keyOnly = new List<bool>();
			using var server = new TestServer(t =>
			{
				t.Server.Settings.AllowedAuthenticationMethods = AuthenticationMethods.Password | AuthenticationMethods.PublicKey;
				t.Server.Authentication += (o, e) =>
				{
					// KeyOnly is read through the internal options interface. The test expects a
					// single false entry, coming from the one signed request that SSH.NET sends.
					keyOnly.Add((bool)((dalvino.IInternalOptions)e).GetOption("KeyOnly"));
					e.Accept(t.Alice);
				};
			});
			var file = new PrivateKeyFile(DataFile("auth_user_ed25519"));
			// The corrupted signature must be refused before Authentication is raised. keyOnly
			// stays empty even though the handler would accept anyone.
			Assert.Throws<SshAuthenticationException>(() => server.Connect(new PrivateKeyAuthenticationMethod(User, new BadSigner(file.HostKeyAlgorithms.First()))));
			Assert.Empty(keyOnly);

			server.Connect(Key("auth_user_ed25519"));
			// With a valid signature the handler runs exactly once, and the request it sees is not
			// key-only.
			Assert.Equal(new[] { false }, keyOnly);
		}

		[Fact]
		public void PublicKey_NotOfferedByDefault()
		{
			bool asked = false;
			// The handler would accept any attempt. The login still fails and asked stays false,
			// which shows that the key method is never offered while the settings leave it out.
			using var server = new TestServer(t => t.Server.Authentication += (o, e) => { asked = true; e.Accept(t.Alice); });
			Assert.Throws<SshAuthenticationException>(() => server.Connect(Key("auth_user_ed25519")));
			Assert.False(asked);
		}

		[Fact]
		public void KeyboardInteractive_AsksForThePassword()
		{
			using var server = new TestServer();
			// The default check compares keyboard-interactive answers with alice's password, so a
			// wrong answer is refused just as with password login.
			server.Connect(Interactive(Password));
			Assert.Throws<SshAuthenticationException>(() => server.Connect(Interactive("wrong")));
		}

		[Fact]
		public void PreAuthentication_OnlyPublicKey_MakesPasswordFail()
		{
			using var server = new TestServer(t =>
			{
				t.Server.Settings.AllowedAuthenticationMethods = AuthenticationMethods.Password | AuthenticationMethods.PublicKey;
				// PreAuthentication narrows the methods to public key, overriding settings that
				// also allow password. Both password and keyboard-interactive attempts then fail
				// even with the right password.
				t.Server.PreAuthentication += (o, e) => e.Accept(AuthenticationMethods.PublicKey);
				// Any offered key is accepted, so only the method restriction decides the outcome.
				t.Server.Authentication += (o, e) => { if (e.Key != null) e.Accept(t.Alice); };
			});
			Assert.Throws<SshAuthenticationException>(() => server.Connect(new PasswordAuthenticationMethod(User, Password)));
			Assert.Throws<SshAuthenticationException>(() => server.Connect(Interactive(Password)));
			server.Connect(Key("auth_user_ed25519"));
		}

		[Fact]
		public void PreAuthentication_RejectRefusesEverything()
		{
			// Reject refuses the login regardless of method, so even correct credentials fail.
			using var server = new TestServer(t => t.Server.PreAuthentication += (o, e) => e.Reject());
			Assert.Throws<SshAuthenticationException>(() => server.Connect(new PasswordAuthenticationMethod(User, Password)));
		}

		[Fact]
		public void AcceptWithoutAuthentication_LogsInWithNone()
		{
			bool asked = false;
			using var server = new TestServer(t =>
			{
				// Alice is accepted straight away, so the none method succeeds and Authentication
				// is never raised, which asked confirms.
				t.Server.PreAuthentication += (o, e) => e.AcceptWithoutAuthentication(t.Alice);
				t.Server.Authentication += (o, e) => asked = true;
			});
			server.Connect(new NoneAuthenticationMethod(User));
			Assert.False(asked);
		}

		[Fact]
		public void AcceptPartially_ClientGoesOnWithAnotherMethod()
		{
			using var server = new TestServer(t =>
			{
				t.Server.Settings.AllowedAuthenticationMethods = AuthenticationMethods.Password | AuthenticationMethods.PublicKey;
				// A key yields only partial success. The password is accepted only after a partial
				// acceptance in the same session, so a single method is never enough.
				t.Server.Authentication += (o, e) =>
				{
					if (e.Key != null)
						e.AcceptPartially();
					else if (e.PartiallyAccepted && e.Password == Password)
						e.Accept(t.Alice);
				};
			});
			// The password alone is not enough, nor is the key alone.
			Assert.Throws<SshAuthenticationException>(() => server.Connect(new PasswordAuthenticationMethod(User, Password)));
			Assert.Throws<SshAuthenticationException>(() => server.Connect(Key("auth_user_ed25519")));
			// When both the key and the password are offered, the key's partial success lets the
			// password complete the login.
			server.Connect(Key("auth_user_ed25519"), new PasswordAuthenticationMethod(User, Password));
		}

		[Fact]
		public void MultiFactorCallback_AsksForACodeAfterThePassword()
		{
			var codes = new List<string>();
			using var server = new TestServer();
			((IOptions)server.Alice).SetOption("GetMfaProviderFunc", (Func<Func<string, bool?>>)(() => code => { codes.Add(code); return code == "123456"; }));

			// With the MFA callback set on alice, the correct password alone no longer logs in.
			Assert.Throws<SshAuthenticationException>(() => server.Connect(new PasswordAuthenticationMethod(User, Password)));
			// The keyboard-interactive method carries the code after the password has been
			// accepted; here the callback receives 000000 and rejects it.
			Assert.Throws<SshAuthenticationException>(() => server.Connect(new PasswordAuthenticationMethod(User, Password), Interactive("000000")));
			server.Connect(new PasswordAuthenticationMethod(User, Password), Interactive("123456"));
			// The first attempt sends no code, so codes[0] is the wrong code from the second
			// attempt. The last entry is the right code, which shows that codes reach the callback
			// in order.
			Assert.Equal("000000", codes[0]);
			Assert.Equal("123456", codes[codes.Count - 1]);
		}

		[Fact]
		public void Banner_IsShownToTheClient()
		{
			// The banner includes its trailing CRLF, and the client must receive it unchanged.
			using var server = new TestServer(t => t.Server.Settings.Banner = "Authorized use only.\r\n");
			string banner = null;
			var info = new ConnectionInfo("127.0.0.1", server.Port, User, new PasswordAuthenticationMethod(User, Password));
			// The banner is captured through the ConnectionInfo event, because it arrives while
			// authentication is under way.
			info.AuthenticationBanner += (s, e) => banner = e.BannerMessage;
			using var client = new SshClient(info);
			client.Connect();
			Assert.Equal("Authorized use only.\r\n", banner);
		}

		[Fact]
		public void MaxAuthenticationAttempts_EndsTheSession()
		{
			// With one allowed attempt, a single wrong password ends the whole session. The client
			// therefore sees a connection error carrying the server's message rather than an
			// authentication error.
			using var server = new TestServer(t => t.Server.Settings.MaxAuthenticationAttempts = 1);
			var ex = Assert.Throws<SshConnectionException>(() => server.Connect(new PasswordAuthenticationMethod(User, "wrong")));
			Assert.Contains("Too many authentication attempts", ex.Message);
		}
	}
}
