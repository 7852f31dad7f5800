/*
 * Exercises the SSH transport of a FileServer by speaking the protocol by hand over loopback.
 * TestServer starts a server with the given host keys and an optional configure hook. Client then
 * takes one TCP connection through the banner exchange, KEXINIT, the chosen key exchange, NEWKEYS
 * and a service request. Exchange builds the exchange hash, checks the host key signature over it
 * and installs new AEAD ciphers, which Send and Receive then use with sequence numbers kept per
 * direction. Receive drops IGNORE messages, so one test can flood the server with them and then
 * read the KEXINIT the server sends.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using dalvino;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Xunit;

using static Security.Tests.TestHelpers;

namespace Security.Tests
{
	// SSH transport: every key exchange the server lists, the ciphers, host key algorithms no
	// client here speaks, re-keying and the refusal paths, driven by a small client over the
	// server's own primitives (packet buffer, ciphers, DH/ECDH, ML-KEM).
	public class TransportTests
	{

		/// <summary>
		/// Each test gets its own server on its own free port, stopped and disposed with the test.
		/// </summary>
		sealed class TestServer : IDisposable
		{
			public readonly FileServer Server = new FileServer();
			public readonly int Port = FreePort();

			/// <summary>
			/// Keys are added, the endpoint bound and the user added before configure runs, and
			/// Start comes last, so handlers attached by configure are in place before any client
			/// connects. Names ending in .pfx load as certificate chains with the password "test";
			/// any other name loads as a private key file.
			/// </summary>
			public TestServer(Action<FileServer> configure, params string[] keyFiles)
			{
				foreach (string file in keyFiles)
					Server.Keys.Add(file.EndsWith(".pfx") ? new SshPrivateKey(CertificateChain.LoadPfx(DataFile(file), "test")) : new SshPrivateKey(DataFile(file)));
				Server.Bind(new IPEndPoint(IPAddress.Loopback, Port), FileServerProtocol.Sftp);
				Server.Users.Add("alice", "secret");
				configure?.Invoke(Server);
				Server.Start();
			}

			public void Dispose()
			{
				Server.Stop();
				Server.Dispose();
			}
		}

		// The client side of one connection: packets, key exchanges and a service request.
		sealed class Client : IDisposable
		{
			readonly TcpClient tcp = new TcpClient();
			readonly NetworkStream stream;
			/// <summary>
			/// The banner without CR LF, as it enters the exchange hash; the constructor sends it
			/// with CR LF appended.
			/// </summary>
			readonly byte[] clientVersion = Encoding.ASCII.GetBytes("SSH-2.0-TransportTest");
			readonly byte[] serverVersion;
			/// <summary>
			/// Taken from the first exchange hash and kept across re-keys, since every later key
			/// derivation still mixes in that first H.
			/// </summary>
			byte[] sessionId;
			/// <summary>
			/// Counted from zero per direction for every packet, unencrypted ones included; strict
			/// kex sets them back to zero at NEWKEYS.
			/// </summary>
			uint inSequence, outSequence;
			SshPacketCipher inCipher, outCipher;
			bool strictKex;

			/// <summary>
			/// Only the first line from the server is read as its banner; dropping its last byte
			/// removes the '\r', leaving the bare version string the exchange hash needs.
			/// </summary>
			public Client(int port)
			{
				tcp.Connect(IPAddress.Loopback, port);
				stream = tcp.GetStream();
				stream.ReadTimeout = 20000;
				stream.Write(Encoding.ASCII.GetBytes("SSH-2.0-TransportTest\r\n"));
				var line = new List<byte>();
				for (int b; (b = stream.ReadByte()) != '\n';)
					line.Add((byte)b);
				serverVersion = line.Take(line.Count - 1).ToArray();
			}

			/// <summary>
			/// Without a cipher the whole packet, length field included, is padded to 8 bytes; with
			/// a cipher the length field stays outside, so only padding byte and payload align to
			/// its block. A 2-byte plaintext payload gives 5+2=7, padding 1, raised past the
			/// minimum of 4 to 9, so length is 12. Padding bytes stay zero.
			/// </summary>
			public void Send(SshPacketBuffer payload)
			{
				int block = outCipher?.BlockLength ?? 8;
				int padding = block - ((outCipher != null ? 1 : 5) + payload.Length) % block;
				if (padding < 4)
					padding += block;
				int length = 1 + payload.Length + padding;
				// Room after the packet for the tag that Seal writes.
				var packet = new byte[4 + length + (outCipher != null ? SshPacketCipher.TagLength : 0)];
				packet[0] = (byte)(length >> 24); packet[1] = (byte)(length >> 16); packet[2] = (byte)(length >> 8); packet[3] = (byte)length;
				packet[4] = (byte)padding;
				Buffer.BlockCopy(payload.GetBuffer(), 0, packet, 5, payload.Length);
				outCipher?.Seal(outSequence, packet, 0, 4 + length);
				// The count advances for plaintext packets too, because the cipher installed later
				// expects the number of all packets sent so far.
				outSequence++;
				stream.Write(packet);
			}

			void ReadExactly(byte[] buffer, int offset, int count)
			{
				stream.ReadExactly(buffer, offset, count);
			}

			public SshPacketBuffer Receive()
			{
				var head = new byte[4];
				ReadExactly(head, 0, 4);
				// Under a cipher the length comes from DecryptLength, as a cipher may encrypt the
				// length field; otherwise it is read big-endian.
				int length = inCipher != null ? inCipher.DecryptLength(inSequence, head, 0) : head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3];
				var packet = new byte[4 + length + (inCipher != null ? SshPacketCipher.TagLength : 0)];
				Buffer.BlockCopy(head, 0, packet, 0, 4);
				ReadExactly(packet, 4, packet.Length - 4);
				// Open checks the tag and decrypts in place before the payload is cut out, using
				// the sequence number before it advances.
				inCipher?.Open(inSequence, packet, 0, 4 + length);
				inSequence++;
				// The payload follows the 4-byte length and the padding byte, so its size is
				// length minus 1 minus the padding.
				var payload = new SshPacketBuffer(packet, 5, length - 1 - packet[4]);
				// GetBuffer returns the whole packet array, so index 5 is the message number;
				// IGNORE (2) is skipped by reading the next packet, and anything else is copied
				// into a fresh buffer whose reads start at the message number.
				return payload.GetBuffer()[5] == 2 ? Receive() : new SshPacketBuffer(payload.ToArray(), 0, payload.Length);
			}

			static SshPacketBuffer Message(byte number)
			{
				var payload = new SshPacketBuffer();
				payload.WriteByte(number);
				return payload;
			}

			/// <summary>
			/// Sends a zero cookie, the same cipher both ways, hmac-sha2-256, no compression, empty
			/// language lists and no guessed packet; the payload is returned so the caller can hash
			/// the exact bytes as I_C.
			/// </summary>
			public SshPacketBuffer SendKexInit(string kex, string hostKey, string cipher)
			{
				var init = Message(20);
				init.WriteRaw(new byte[16], 0, 16);
				foreach (string list in new[] { kex, hostKey, cipher, cipher, "hmac-sha2-256", "hmac-sha2-256", "none", "none", "", "" })
					init.WriteString(list);
				init.WriteBoolean(false);
				init.WriteInt32(0);
				Send(init);
				return init;
			}

			static string Curve(string kex) => kex.Contains("nistp256") ? "1.2.840.10045.3.1.7" : kex.Contains("nistp384") ? "1.3.132.0.34"
				: kex.Contains("nistp521") ? "1.3.132.0.35" : kex.Contains("1.3.132.0.10") ? "1.3.132.0.10" : "1.3.101.110";

			static HashingAlgorithmId Hash(string kex) => kex.EndsWith("sha1") ? HashingAlgorithmId.SHA1
				: kex.EndsWith("sha512") || kex.EndsWith("nistp521") ? HashingAlgorithmId.SHA512
				: kex.EndsWith("sha384") || kex.EndsWith("nistp384") ? HashingAlgorithmId.SHA384 : HashingAlgorithmId.SHA256;

			// One key exchange; the host key signature over H is checked with the host key blob.
			public void Exchange(string kex, string hostKey, string cipher = "aes128-gcm@openssh.com", bool strict = false, SshPacketBuffer serverInit = null)
			{
				// Sticky: once an earlier exchange asked for strict kex, later re-keys on this
				// connection also reset sequence numbers, even when called with strict false.
				strictKex |= strict;
				// The strict marker goes only into the kex list, and the bytes as sent are kept to
				// be hashed as I_C.
				byte[] clientInit = SendKexInit(strict ? kex + ",kex-strict-c-v00@openssh.com" : kex, hostKey, cipher).ToArray();
				// A server-started re-key passes in the KEXINIT already read, so none is read
				// here.
				serverInit ??= Receive();
				Assert.Equal(20, serverInit.GetBuffer()[0]);
				HashingAlgorithmId hashId = Hash(kex);
				// The hash input starts with V_C, V_S, I_C and I_S as strings; the branches below
				// append the method's own fields.
				var h = new SshPacketBuffer();
				h.WriteBinary(clientVersion);
				h.WriteBinary(serverVersion);
				h.WriteBinary(clientInit);
				h.WriteBinary(serverInit.ToArray());
				byte[] secret;
				SshPacketBuffer reply;
				using (var ours = new AsymmetricKeyAlgorithm())
				{
					if (kex.StartsWith("diffie-hellman-group-exchange"))
					{
						// Group exchange: request 34 with minimum 2048, preferred 3072 and maximum
						// 8192 bits; the server answers 31 with p and g, e goes out as 32 and
						// reply 33 carries K_S, f and the signature.
						var request = Message(34);
						request.WriteInt32(2048); request.WriteInt32(3072); request.WriteInt32(8192);
						Send(request);
						SshPacketBuffer group = Receive();
						Assert.Equal(31, group.ReadByte());
						var parameters = new DiffieHellmanParameters { P = group.ReadMpint(), G = group.ReadMpint() };
						ours.ImportKey(parameters);
						Send(DhInit(32, ours.GetPublicValue()));
						reply = Receive();
						Assert.Equal(33, reply.ReadByte());
						h = HostKeyFirst(h, reply);
						// For group exchange the hash carries the three request sizes, then p and
						// g, between K_S and e.
						h.WriteInt32(2048); h.WriteInt32(3072); h.WriteInt32(8192);
						h.WriteMpint(parameters.P); h.WriteMpint(parameters.G);
						byte[] f = reply.ReadMpint();
						h.WriteMpint(ours.GetPublicValue()); h.WriteMpint(f);
						secret = ours.DeriveSharedSecret(f);
						h.WriteMpint(secret);
					}
					else if (kex.StartsWith("diffie-hellman-group"))
					{
						// "diffie-hellman-group" is 20 characters, so the number runs from index
						// 20 to the next dash: "diffie-hellman-group14-sha256" gives 14. The name
						// group1 is looked up as entry 2.
						int number = int.Parse(kex.Substring(20, kex.IndexOf('-', 20) - 20));
						ours.ImportKey(ModpGroups.GetParameters(number == 1 ? 2 : number));
						Send(DhInit(30, ours.GetPublicValue()));
						reply = Receive();
						Assert.Equal(31, reply.ReadByte());
						h = HostKeyFirst(h, reply);
						byte[] f = reply.ReadMpint();
						h.WriteMpint(ours.GetPublicValue()); h.WriteMpint(f);
						secret = ours.DeriveSharedSecret(f);
						h.WriteMpint(secret);
					}
					else
					{
						ours.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, Curve(kex));
						// Hybrid names add an ML-KEM key pair, ML-KEM-1024 for mlkem1024 names and
						// ML-KEM-768 otherwise.
						MLKem kem = kex.StartsWith("mlkem") ? MLKem.GenerateKey(kex.StartsWith("mlkem1024") ? MLKemAlgorithm.MLKem1024 : MLKemAlgorithm.MLKem768) : null;
						// For hybrids the client value is the ML-KEM public key followed by the
						// ECDH public value.
						byte[] value = kem != null ? kem.ExportPublicKey().Concat(ours.GetPublicValue()).ToArray() : ours.GetPublicValue();
						var init = Message(30);
						init.WriteBinary(value);
						Send(init);
						reply = Receive();
						Assert.Equal(31, reply.ReadByte());
						h = HostKeyFirst(h, reply);
						byte[] serverValue = reply.ReadBinary();
						h.WriteBinary(value); h.WriteBinary(serverValue);
						if (kem != null)
						{
							// The server value begins with the ML-KEM ciphertext, 1568 bytes for
							// ML-KEM-1024 or 1088 for ML-KEM-768, followed by its ECDH public
							// value.
							int split = kex.StartsWith("mlkem1024") ? 1568 : 1088;
							byte[] shared = kem.Decapsulate(serverValue.Take(split).ToArray()).Concat(ours.DeriveSharedSecret(serverValue.Skip(split).ToArray())).ToArray();
							// The hybrid K is the kex hash of the KEM secret followed by the ECDH
							// secret, and it enters H as a string rather than an mpint.
							secret = HashingAlgorithm.ComputeHash(hashId, shared);
							h.WriteBinary(secret);
							kem.Dispose();
						}
						else
						{
							secret = ours.DeriveSharedSecret(serverValue);
							h.WriteMpint(secret);
						}
					}
				}
				byte[] hash = HashingAlgorithm.ComputeHash(hashId, h.ToArray());
				if (hostKey.StartsWith("x509v3-sign-"))
				{
					// These names send the bare certificate; SshPublicKey reads the RFC 6187 form.
					var wrapped = new SshPacketBuffer();
					wrapped.WriteString(hostKey);
					wrapped.WriteInt32(1);
					wrapped.WriteBinary(hostKeyBlob);
					hostKeyBlob = wrapped.ToArray();
				}
				// The signature is the reply's next field after f or the server value, checked
				// against H with the negotiated host key algorithm name.
				Assert.True(new SshPublicKey(hostKeyBlob).VerifySignature(reply.ReadBinary(), hash, hostKey), "host key signature");
				sessionId ??= hash;

				// Strict kex resets the sequence numbers after every NEWKEYS.
				Send(Message(21));
				// The outgoing count resets only after Send has counted NEWKEYS; the incoming one
				// only after the server's NEWKEYS is read.
				if (strictKex)
					outSequence = 0;
				Assert.Equal(21, Receive().ReadByte());
				if (strictKex)
					inSequence = 0;
				// K goes into key derivation with the same encoding it had in H: a string for
				// ML-KEM hybrids, an mpint otherwise.
				var k = new SshPacketBuffer();
				if (kex.StartsWith("mlkem"))
					k.WriteBinary(secret);
				else
					k.WriteMpint(secret);
				// The ciphers are replaced only after both NEWKEYS messages, which still travel
				// under the previous keys or none.
				outCipher = new SshPacketCipher(cipher);
				// The letters follow RFC 4253: C and A give the client-to-server key and IV, D and
				// B the server-to-client ones.
				outCipher.Init(Derive(hashId, k.ToArray(), hash, 'C', outCipher.KeyLength), Derive(hashId, k.ToArray(), hash, 'A', outCipher.IvLength));
				inCipher = new SshPacketCipher(cipher);
				inCipher.Init(Derive(hashId, k.ToArray(), hash, 'D', inCipher.KeyLength), Derive(hashId, k.ToArray(), hash, 'B', inCipher.IvLength));
			}

			/// <summary>
			/// K_S from the latest reply, kept until H is computed and the signature checked;
			/// x509v3-sign names replace it with the wrapped form.
			/// </summary>
			byte[] hostKeyBlob;

			/// <summary>
			/// Every method's reply has K_S right after the message number, and it enters the hash
			/// right after I_S; Position 1 rereads it from there.
			/// </summary>
			SshPacketBuffer HostKeyFirst(SshPacketBuffer h, SshPacketBuffer reply)
			{
				reply.Position = 1;
				hostKeyBlob = reply.ReadBinary();
				h.WriteBinary(hostKeyBlob);
				return h;
			}

			static SshPacketBuffer DhInit(byte number, byte[] e)
			{
				var init = Message(number);
				init.WriteMpint(e);
				return init;
			}

			/// <summary>
			/// K1 is the hash of K, H, the letter and the session id; each further block hashes K,
			/// H and all key bytes so far. With SHA-1 (20 bytes) and a 32-byte key, two rounds give
			/// 40 bytes and 32 are kept.
			/// </summary>
			byte[] Derive(HashingAlgorithmId hashId, byte[] k, byte[] h, char letter, int length)
			{
				byte[] key = HashingAlgorithm.ComputeHash(hashId, k.Concat(h).Append((byte)letter).Concat(sessionId).ToArray());
				while (key.Length < length)
					key = key.Concat(HashingAlgorithm.ComputeHash(hashId, k.Concat(h).Concat(key).ToArray())).ToArray();
				return key.Take(length).ToArray();
			}

			/// <summary>
			/// As the first message under new keys, an accepted request shows both directions'
			/// ciphers agree with the server's.
			/// </summary>
			public void RequestService(string name)
			{
				var request = Message(5);
				request.WriteString(name);
				Send(request);
				SshPacketBuffer accept = Receive();
				Assert.Equal(6, accept.ReadByte());
				Assert.Equal(name, accept.ReadString());
			}

			public void Dispose()
			{
				tcp.Dispose();
			}
		}

		[Theory]
		[InlineData("diffie-hellman-group1-sha1")]
		[InlineData("diffie-hellman-group14-sha1")]
		[InlineData("diffie-hellman-group14-sha256")]
		[InlineData("diffie-hellman-group15-sha512")]
		[InlineData("diffie-hellman-group16-sha512")]
		[InlineData("diffie-hellman-group17-sha512")]
		[InlineData("diffie-hellman-group18-sha512")]
		[InlineData("diffie-hellman-group-exchange-sha1")]
		[InlineData("diffie-hellman-group-exchange-sha256")]
		[InlineData("ecdh-sha2-nistp256")]
		[InlineData("ecdh-sha2-nistp384")]
		[InlineData("ecdh-sha2-nistp521")]
		[InlineData("ecdh-sha2-1.3.132.0.10")]
		[InlineData("curve25519-sha256")]
		[InlineData("curve25519-sha256@libssh.org")]
		[InlineData("mlkem768x25519-sha256")]
		[InlineData("mlkem768nistp256-sha256")]
		[InlineData("mlkem1024nistp384-sha384")]
		public void KeyExchange_ReachesUserAuthentication(string kex)
		{
			// Each key exchange runs against an ed25519 host key and must end with ssh-userauth
			// accepted.
			using var server = new TestServer(null, "auth_host_ed25519");
			using var client = new Client(server.Port);
			client.Exchange(kex, "ssh-ed25519");
			client.RequestService("ssh-userauth");
		}

		[Theory]
		[InlineData("aes128-gcm@openssh.com")]
		[InlineData("aes256-gcm@openssh.com")]
		[InlineData("chacha20-poly1305@openssh.com")]
		public void Cipher_WithStrictKex_ReachesUserAuthentication(string cipher)
		{
			using var server = new TestServer(null, "auth_host_ed25519");
			using var client = new Client(server.Port);
			// Strict kex with each cipher, so the reset sequence numbers must match the server's
			// for the service request to decrypt.
			client.Exchange("curve25519-sha256", "ssh-ed25519", cipher, strict: true);
			client.RequestService("ssh-userauth");
		}

		[Theory]
		[InlineData("Keys/mldsa44.pem", "ssh-mldsa-44")]
		[InlineData("Keys/mldsa44.pem", "ssh-mldsa44")]
		[InlineData("transport_mldsa65.pem", "ssh-mldsa-65")]
		[InlineData("transport_mldsa87.pem", "mldsa-87")]
		[InlineData("Keys/mldsa44_ed25519.pem", "ssh-mldsa44-ed25519")]
		[InlineData("Keys/mldsa87_p384.pem", "ssh-mldsa87-p384")]
		[InlineData("Keys/cert.pfx", "x509v3-ecdsa-sha2-nistp256")]
		[InlineData("transport_rsa.pfx", "x509v3-sign-rsa")]
		[InlineData("transport_rsa.pfx", "x509v3-rsa2048-sha256")]
		[InlineData("transport_rsa.pfx", "x509v3-sign-rsa-sha256@ssh.com")]
		[InlineData("Keys/rsa.key", "ssh-rsa-sha384@ssh.com")]
		[InlineData("Keys/rsa.key", "ssh-rsa-sha512@ssh.com")]
		public void HostKey_SignsExchangeHash(string keyFile, string hostKeyAlgorithm)
		{
			using var server = new TestServer(null, keyFile);
			using var client = new Client(server.Port);
			client.Exchange("curve25519-sha256", hostKeyAlgorithm);
			client.RequestService("ssh-userauth");
		}

		[Fact]
		public void HostKey_FromCertificatesAlone_IsOfferedAndServed()
		{
			// No host key file is given; the only host key is the certificate added to
			// Certificates.
			using var server = new TestServer(s => s.Certificates.Add(CertificateChain.LoadPfx(DataFile("transport_rsa.pfx"), "test")));
			using var client = new Client(server.Port);
			client.Exchange("curve25519-sha256", "x509v3-rsa2048-sha256");
			client.RequestService("ssh-userauth");
		}

		[Fact]
		public void SshNet_MlKem768X25519_LogsIn()
		{
			using var server = new TestServer(null, "auth_host_ed25519");
			var info = new Renci.SshNet.ConnectionInfo("127.0.0.1", server.Port, "alice", new Renci.SshNet.PasswordAuthenticationMethod("alice", "secret"));
			// ToList copies the names first so removing entries does not change the dictionary
			// being enumerated; only mlkem768x25519-sha256 is left.
			foreach (string name in info.KeyExchangeAlgorithms.Keys.Where(n => n != "mlkem768x25519-sha256").ToList())
				info.KeyExchangeAlgorithms.Remove(name);
			using var client = new Renci.SshNet.SshClient(info);
			client.Connect();
			Assert.Equal("mlkem768x25519-sha256", server.Server.Sessions.Single().Cipher.KeyExchangeAlgorithm);
		}

		[Fact]
		public void Rekey_ClientStarted_SessionGoesOn()
		{
			var passes = new List<bool>();
			// PreNegotiation runs once per key exchange, and each run records whether it was a
			// re-key.
			using var server = new TestServer(s => s.PreNegotiation += (sender, e) => passes.Add(e.IsRenegotiation), "auth_host_ed25519");
			using var client = new Client(server.Port);
			client.Exchange("ecdh-sha2-nistp256", "ssh-ed25519", "aes256-gcm@openssh.com", strict: true);
			client.RequestService("ssh-userauth");
			// Strict is not passed again, but strictKex carried over from the first exchange still
			// resets the sequence numbers.
			client.Exchange("diffie-hellman-group-exchange-sha256", "ssh-ed25519", "chacha20-poly1305@openssh.com");
			client.RequestService("ssh-userauth");
			Assert.Equal("diffie-hellman-group-exchange-sha256", server.Server.Sessions.Single().Cipher.KeyExchangeAlgorithm);
			Assert.Equal(new[] { false, true }, passes);
		}

		[Fact]
		public void Rekey_ServerStartedAfterByteLimit()
		{
			// 16 × 1024 × 1024 = 16,777,216 bytes before the server must re-key.
			using var server = new TestServer(s => s.Settings.MaxSessionTransferredBytes = 16 * 1024 * 1024, "auth_host_ed25519");
			using var client = new Client(server.Port);
			client.Exchange("curve25519-sha256", "ssh-ed25519");
			var ignore = new SshPacketBuffer();
			ignore.WriteByte(2);
			ignore.WriteBinary(new byte[32 * 1024]);
			// Each IGNORE carries a 32,768-byte string plus its 4-byte length and the message
			// byte, so 600 of them add up to about 19.7 million bytes, past the limit.
			for (int i = 0; i < 600; i++)
				client.Send(ignore);
			// Receive skips the server's IGNOREs, so this is the server's KEXINIT, handed to
			// Exchange instead of being read there.
			SshPacketBuffer kexInit = client.Receive();
			client.Exchange("ecdh-sha2-nistp384", "ssh-ed25519", serverInit: kexInit);
			client.RequestService("ssh-userauth");
		}

		[Fact]
		public void UnknownAlgorithms_GetDisconnect()
		{
			using var server = new TestServer(null, "auth_host_ed25519");
			using var client = new Client(server.Port);
			client.SendKexInit("unknown-kex@example.org", "unknown-key", "unknown-cipher");
			// The server still sends its own KEXINIT before the disconnect.
			Assert.Equal(20, client.Receive().ReadByte());
			SshPacketBuffer disconnect = client.Receive();
			Assert.Equal(1, disconnect.ReadByte());
			// Reason 3 is the key exchange failure code.
			Assert.Equal(3u, disconnect.ReadUInt32());
		}

		[Fact]
		public void PreNegotiationRefusal_SendsReason()
		{
			using var server = new TestServer(s => s.PreNegotiation += (sender, e) => { e.Accept = false; e.Reason = 12; e.CustomMessage = "Too busy."; }, "auth_host_ed25519");
			using var client = new Client(server.Port);
			// The refusal comes before any KEXINIT, so the first message is the disconnect
			// carrying the handler's reason and text.
			SshPacketBuffer disconnect = client.Receive();
			Assert.Equal(1, disconnect.ReadByte());
			Assert.Equal(12u, disconnect.ReadUInt32());
			Assert.Equal("Too busy.", disconnect.ReadString());
		}

		[Fact]
		public void ConnectingRefusal_SendsReason()
		{
			using var server = new TestServer(s => s.Connecting += (sender, e) => { e.Accept = false; e.Reason = 1; e.CustomMessage = "Not from here."; }, "auth_host_ed25519");
			using var client = new Client(server.Port);
			SshPacketBuffer disconnect = client.Receive();
			Assert.Equal(1, disconnect.ReadByte());
			Assert.Equal(1u, disconnect.ReadUInt32());
			Assert.Equal("Not from here.", disconnect.ReadString());
		}
	}
}
