/*
 * Server side of the SSH transport (RFC 4253 and its successors): version exchange, the binary
 * packet protocol with the authenticated ciphers and zlib, key exchange through the kex objects
 * CreateKeyExchange makes (with strict kex and ext-info), re-keying, the transport messages and the dispatch
 * of service messages to the user-authentication service (CreateAuthenticationService) and the connection service.
 * One receive loop reads and dispatches packets in order; sends from any thread are serialized and
 * held back while a key exchange this side started is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers.Core;
using Rebex.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// Subclasses supply the key-exchange pieces through the virtual factories CreateKexInit,
	/// CreateKeyExchange and CreateAuthenticationService, and say whether strict kex is offered.
	/// The receiving fields are touched only by the single receive loop in RunAsync. The sending
	/// fields are changed under sendLock. The timer loop reads sendingKex, firstKex and
	/// bytesSinceKex without that lock, so those fields are volatile or updated with Interlocked.
	/// </summary>
	internal abstract class SshTransport : ServerConnection
	{
		/// <summary>
		/// Sent with CRLF as the first line, and kept without CRLF in serverVersion as the server
		/// part of the exchange hash.
		/// </summary>
		private const string Identification = "SSH-2.0-FileServer";

		/// <summary>
		/// Largest packet_length field accepted. A larger value, or one below 5, ends the session
		/// with ProtocolError.
		/// </summary>
		private const int MaxPacketLength = 1024 * 1024;

		// Public key algorithms user authentication accepts (RFC 8308 server-sig-algs).
		private const string ServerSignatureAlgorithms = "ssh-ed25519,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ecdsa-sha2-nistp521,rsa-sha2-512,rsa-sha2-256,ssh-rsa";

		/// <summary>
		/// Raw byte stream carrying the version lines and the packets; it is disposed in
		/// DisposeAsyncCore.
		/// </summary>
		private readonly ISessionChannel channel;
		/// <summary>
		/// Passed with serverId to the log writer in Log.
		/// </summary>
		private readonly Type ownerType;
		private readonly int serverId;
		private readonly TransportMode mode;

		/// <summary>
		/// Cancelled when the receive loop ends and on dispose; this stops RunTimerAsync.
		/// </summary>
		private readonly CancellationTokenSource stop = new CancellationTokenSource();
		/// <summary>
		/// NegotiateAsync waits on this. It completes on the first NEWKEYS received, when RunAsync
		/// ends (with the error, if any) or on dispose. Continuations run asynchronously, so
		/// completing it does not run the awaiting code inline on the receive loop.
		/// </summary>
		private readonly TaskCompletionSource<bool> firstKexDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		/// <summary>
		/// Set to 1 by DisconnectAsync or dispose. A non-zero value tells RunAsync that a failing
		/// read is a deliberate close, not an error.
		/// </summary>
		private int closing;

		// receiving
		private byte[] inBuffer = new byte[64 * 1024];
		private int inStart;
		private int inEnd;
		/// <summary>
		/// Counts every received packet and wraps as a uint. It is handed to the cipher for each
		/// packet and reset to 0 at NEWKEYS only under strict kex.
		/// </summary>
		private uint inSequence;
		/// <summary>
		/// Never reset. Under strict kex it proves that the client's KEXINIT was packet number 1.
		/// </summary>
		private long packetsReceived;
		private SshPacketCipher inCipher;
		private SshCompression inCompression;
		/// <summary>
		/// Keys derived at the end of a key exchange are parked here. They go into use only when
		/// the client's NEWKEYS arrives, because the client switches keys right after sending it.
		/// </summary>
		private SshPacketCipher nextInCipher;
		private SshCompression nextInCompression;
		private bool nextInReady;

		// sending
		private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Like inSequence: it counts sent packets, goes to the cipher and is reset at our NEWKEYS
		/// under strict kex.
		/// </summary>
		private uint outSequence;
		private SshPacketCipher outCipher;
		private SshCompression outCompression;
		/// <summary>
		/// Copies of non-kex payloads queued while a key exchange started by this side runs. They
		/// are flushed in order right after our NEWKEYS.
		/// </summary>
		private readonly List<byte[]> heldPackets = new List<byte[]>();
		/// <summary>
		/// True from sending our KEXINIT until our NEWKEYS is sent. A second SendKexInitAsync call
		/// returns early while it is set.
		/// </summary>
		private volatile bool sendingKex;

		// key exchange
		private byte[] clientVersion;
		private byte[] serverVersion;
		private byte[] serverKexInit;
		private KexInitMessage serverKexInitPacket;
		private KeyExchangeNegotiation negotiation;
		private HashingAlgorithm kexHash;
		private HashingAlgorithmId kexHashId;
		/// <summary>
		/// Order: kex, host key, cipher client-to-server, cipher server-to-client, compression
		/// client-to-server, compression server-to-client. OnKexPacketAsync indexes into it by
		/// these positions.
		/// </summary>
		private string[] chosen;
		/// <summary>
		/// Stays true until the first NEWKEYS from the client. Until then only kex traffic is
		/// accepted, and rekeying and keep-alives are off.
		/// </summary>
		private volatile bool firstKex = true;
		private bool strictKex;
		private bool clientExtInfo;
		/// <summary>
		/// Set when the client sent a wrong first_kex_packet_follows guess. The next kex-range
		/// packet is then dropped unread.
		/// </summary>
		private bool skipGuessedPacket;
		private DateTime lastKex;
		/// <summary>
		/// Updated by both the receive and send paths, hence Interlocked. It is reset when the
		/// client's NEWKEYS arrives.
		/// </summary>
		private long bytesSinceKex;
		private DateTime lastSent;
		private SshClientInfo clientInfo;

		// services
		private SshAuthenticationServiceBase authService;
		private SshConnectionServiceBase connectionService;

		protected SshTransport(ISessionChannel channel, EndPoint localEndPoint, EndPoint remoteEndPoint, Type ownerType, int serverId, int sessionId, TransportMode mode, SshParameters parameters)
			: base(sessionId, localEndPoint, remoteEndPoint)
		{
			this.channel = channel;
			this.ownerType = ownerType;
			this.serverId = serverId;
			this.mode = mode;
			// A missing parameters object is replaced by defaults, so Parameters is never null.
			Parameters = parameters ?? new SshParameters();
			// The rekey interval and the keep-alive period both count from construction until the
			// first key exchange or send.
			lastKex = DateTime.UtcNow;
			lastSent = lastKex;
		}

		#region settings and state

		internal SshParameters Parameters { get; }

		/// <summary>Bytes after which the keys are exchanged again (0 or -1: never).</summary>
		internal long RekeyByteLimit { get; set; }

		/// <summary>Seconds after which the keys are exchanged again (0 or -1: never).</summary>
		internal int RekeyInterval { get; set; }

		/// <summary>Seconds without a packet from the client before the session is closed.</summary>
		internal int IdleTimeout { get; set; }

		/// <summary>Seconds the client has to complete user authentication.</summary>
		internal int AuthenticationTimeout { get; set; }

		/// <summary>When true, keep-alive messages do not count as activity.</summary>
		internal bool IgnoreKeepAlive { get; set; }

		/// <summary>Seconds without sending after which a keep-alive is sent.</summary>
		internal int KeepAlivePeriod { get; set; }

		/// <summary>Channels open with a non-zero initial window.</summary>
		internal bool NonZeroInitialWindowSize { get; set; }

		/// <summary>Maximal channel packet length.</summary>
		internal int MaxChannelPacketLength { get; set; }

		/// <summary>The negotiated algorithms; null before the first key exchange.</summary>
		internal SshCipher NegotiatedCipher { get; private set; }

		/// <summary>The first exchange hash.</summary>
		internal byte[] SessionId { get; private set; }

		/// <summary>
		/// Null until the first KEXINIT from the client is parsed.
		/// </summary>
		internal object GetClientInfo()
		{
			return clientInfo;
		}

		/// <summary>True when the strict-kex extension is offered.</summary>
		internal abstract bool OffersStrictKex { get; }

		/// <summary>The pre-negotiation answer; null accepts.</summary>
		protected virtual Task<NegotiationResponse> GetPreNegotiationResponseAsync(bool renegotiation)
		{
			// The default accepts every negotiation.
			return Task.FromResult<NegotiationResponse>(null);
		}

		/// <summary>The KEXINIT to send, or null when this session offers no key exchange.</summary>
		internal virtual KexInitMessage CreateKexInit(string keyExchangeAlgorithms, bool strictKex)
		{
			return null;
		}

		/// <summary>The key-exchange object for the negotiated names, or null.</summary>
		internal virtual KeyExchangeNegotiation CreateKeyExchange(string keyExchangeAlgorithm, string hostKeyAlgorithm)
		{
			return null;
		}

		/// <summary>The user-authentication service, or null when none is offered.</summary>
		internal virtual SshAuthenticationServiceBase CreateAuthenticationService()
		{
			return null;
		}

		/// <summary>
		/// Once set, the authentication timeout stops applying and messages 80–127 go to this
		/// service.
		/// </summary>
		internal void SetConnectionService(SshConnectionServiceBase service)
		{
			connectionService = service;
		}

		internal override IEnumerable<ISubSession> GetSubSessions()
		{
			SshConnectionServiceBase service = connectionService;
			return service != null ? service.GetSubSessions() : base.GetSubSessions();
		}

		internal void Log(LogLevel level, string format, params object[] args)
		{
			ILogWriter log = LogWriter;
			// The level check comes before formatting, so filtered messages cost no string work.
			// With no args the format text is written verbatim, so braces in it are not treated as
			// placeholders.
			if (log != null && log.Level <= level)
			{
				log.Write(level, ownerType, serverId, "SSH", "Session " + Id + ": " + (args.Length == 0 ? format : string.Format(format, args)));
			}
		}

		#endregion

		#region negotiation

		/// <summary>
		/// Order matters: our identification goes out first, and the timer starts before the client
		/// line is read. The pre-negotiation hook then runs. Finally the receive loop starts and
		/// this call waits for the first key exchange. A failure there reaches the caller as the
		/// exception set on firstKexDone.
		/// </summary>
		internal override async Task NegotiateAsync()
		{
			await SendIdentificationAsync().ConfigureAwait(false);
			// Started before reading the client's line, so the idle and authentication timeouts
			// also cover a client that never identifies itself.
			_ = RunTimerAsync(stop.Token);
			await ReadIdentificationAsync().ConfigureAwait(false);
			Log(LogLevel.Debug, "Client: {0}", Encoding.ASCII.GetString(clientVersion));
			if (!await PreNegotiateAsync(false).ConfigureAwait(false))
			{
				// A refusal ends the session without an error; the DISCONNECT was already sent by
				// PreNegotiateAsync.
				Complete(null);
				return;
			}
			// Not awaited. RunAsync catches its own errors and reports them through firstKexDone
			// and Complete.
			_ = RunAsync();
			await firstKexDone.Task.ConfigureAwait(false);
		}

		/// <summary>
		/// Refuses a connection: sends the identification and a DISCONNECT with the reason.
		/// </summary>
		internal async Task RefuseAsync(string message, int reason)
		{
			await SendIdentificationAsync().ConfigureAwait(false);
			// A reason of zero or less becomes ByApplication.
			await SendDisconnectAsync(reason > 0 ? reason : (int)SshDisconnectReason.ByApplication, message).ConfigureAwait(false);
		}

		private async Task SendIdentificationAsync()
		{
			serverVersion = Encoding.ASCII.GetBytes(Identification);
			byte[] line = Encoding.ASCII.GetBytes(Identification + "\r\n");
			await channel.SendAsync(new ArraySegment<byte>(line)).ConfigureAwait(false);
		}

		// RFC 4253 section 4.2: lines before the identification are skipped.
		private async Task ReadIdentificationAsync()
		{
			// At most 50 lines, banner lines included, are read before giving up.
			for (int lines = 0; lines < 50; lines++)
			{
				int end;
				// Searches only the unread part of the buffer for the line end.
				while ((end = Array.IndexOf(inBuffer, (byte)'\n', inStart, inEnd - inStart)) < 0)
				{
					// More than 8192 buffered bytes without a newline is rejected. Otherwise the
					// buffer is filled by at least one more byte and the search repeats.
					if (inEnd - inStart > 8192)
						throw new SshException(false, SshDisconnectReason.ProtocolError, "Invalid identification string.");
					// False means the stream ended with nothing buffered. With a partial line
					// buffered, FillAsync throws its own ConnectionLost error instead.
					if (!await FillAsync(inEnd - inStart + 1).ConfigureAwait(false))
						throw new SocketException((int)SocketError.ConnectionReset);
				}
				int length = end - inStart;
				// Accepts both LF and CRLF line ends; a trailing CR is not part of the line.
				if (length > 0 && inBuffer[end - 1] == '\r')
					length--;
				string line = Encoding.ASCII.GetString(inBuffer, inStart, length);
				// Kept because inStart moves past the line before the bytes are copied out.
				int start = inStart;
				inStart = end + 1;
				if (!line.StartsWith("SSH-", StringComparison.Ordinal))
					continue;
				// Version 1.99 lines are accepted too, as they announce SSH 2 compatibility.
				if (!line.StartsWith("SSH-2.0-", StringComparison.Ordinal) && !line.StartsWith("SSH-1.99-", StringComparison.Ordinal))
				{
					await SendDisconnectAsync((int)SshDisconnectReason.ProtocolVersionNotSupported, "Protocol version not supported.").ConfigureAwait(false);
					throw new SshException(true, SshDisconnectReason.ProtocolVersionNotSupported, "Unsupported protocol version: " + line);
				}
				// The whole line without CR/LF is kept for the exchange hash.
				clientVersion = new byte[length];
				Buffer.BlockCopy(inBuffer, start, clientVersion, 0, length);
				// The text after the second dash; for example "SSH-2.0-abc_1 extra" gives "abc_1
				// extra".
				ClientSoftwareIdentifier = line.Substring(line.IndexOf('-', 4) + 1);
				return;
			}
			throw new SshException(false, SshDisconnectReason.ProtocolError, "Identification string not received.");
		}

		/// <summary>
		/// Runs the pre-negotiation hook; a refusal sends DISCONNECT and returns false.
		/// </summary>
		private async Task<bool> PreNegotiateAsync(bool renegotiation)
		{
			NegotiationResponse response = await GetPreNegotiationResponseAsync(renegotiation).ConfigureAwait(false);
			// A null response counts as acceptance.
			if (response == null || response.Accept)
				return true;
			Log(LogLevel.Info, "Refused by the pre-negotiation handler.");
			await SendDisconnectAsync(response.Reason > 0 ? response.Reason : (int)SshDisconnectReason.ByApplication, response.Message ?? "Connection refused.").ConfigureAwait(false);
			return false;
		}

		private async Task SendKexInitAsync()
		{
			// Strict kex is offered only in the first KEXINIT.
			KexInitMessage packet = CreateKexInit(Parameters.KeyExchangeAlgorithms, firstKex && OffersStrictKex);
			if (packet == null)
				throw new SshException(false, SshDisconnectReason.KeyExchangeFailed, "Key exchange is not available.");
			var payload = new SshPacketBuffer();
			packet.WriteTo(payload);
			await sendLock.WaitAsync().ConfigureAwait(false);
			try
			{
				// If another path already sent our KEXINIT (the timer and the receive loop can
				// both get here), the packet just built is dropped. The earlier one stays in
				// serverKexInit.
				if (sendingKex)
					return;
				sendingKex = true;
				serverKexInitPacket = packet;
				serverKexInit = payload.ToArray();
				// Written directly, because SendPayloadAsync would hold it back once sendingKex is
				// set.
				await WritePacketAsync(serverKexInit, serverKexInit.Length).ConfigureAwait(false);
			}
			finally
			{
				sendLock.Release();
			}
		}

		/// <summary>
		/// Returns the first client name that the server also lists, so the client's order wins.
		/// For example, client [a, b] and server [b, a] give a. Null means no common name.
		/// </summary>
		private static string Choose(string[] client, string[] server)
		{
			foreach (string name in client)
			{
				if (Array.IndexOf(server, name) >= 0)
					return name;
			}
			return null;
		}

		/// <summary>
		/// Picks the hash from the kex name's suffix or curve. "…-sha1" gives SHA1, "…-sha512" or
		/// nistp521 gives SHA512, "…-sha384" or nistp384 gives SHA384, and anything else, such as
		/// "…-sha256", gives SHA256.
		/// </summary>
		private static HashingAlgorithmId GetHash(string kex)
		{
			if (kex.EndsWith("-sha1", StringComparison.Ordinal))
				return HashingAlgorithmId.SHA1;
			if (kex.EndsWith("-sha512", StringComparison.Ordinal) || kex == "ecdh-sha2-nistp521")
				return HashingAlgorithmId.SHA512;
			if (kex.EndsWith("-sha384", StringComparison.Ordinal) || kex == "ecdh-sha2-nistp384")
				return HashingAlgorithmId.SHA384;
			return HashingAlgorithmId.SHA256;
		}

		private async Task OnKexInitAsync(SshPacketBuffer packet)
		{
			// Rejected while a key exchange is in progress, and also after it finished but before
			// the client's NEWKEYS arrived.
			if (negotiation != null || nextInReady)
				throw new SshException(false, SshDisconnectReason.ProtocolError, "Unexpected KEXINIT received.");
			// The full payload, message number included, is kept for the exchange hash before
			// parsing moves the position.
			byte[] clientKexInit = packet.ToArray();
			// Skips the message number (1 byte) and the 16-byte cookie.
			packet.Position = 17;
			string[] kex = packet.ReadNameList();
			string[] hostKeys = packet.ReadNameList();
			string[] ciphersIn = packet.ReadNameList();
			string[] ciphersOut = packet.ReadNameList();
			// The MAC lists are read and discarded; here, and for the language lists below,
			// nothing is negotiated.
			packet.ReadNameList();
			packet.ReadNameList();
			string[] compressionIn = packet.ReadNameList();
			string[] compressionOut = packet.ReadNameList();
			packet.ReadNameList();
			packet.ReadNameList();
			bool guessFollows = packet.ReadBoolean();

			if (firstKex)
			{
				// Client details are captured from the first KEXINIT only.
				clientInfo = new SshClientInfo(Encoding.ASCII.GetString(clientVersion), kex, hostKeys, ciphersIn, compressionIn);
				// Strict kex applies only when this side offers it and the client lists its own
				// strict-kex name.
				strictKex = OffersStrictKex && Array.IndexOf(kex, SshAlgorithmNames.KexStrictClient) >= 0;
				clientExtInfo = Array.IndexOf(kex, SshAlgorithmNames.ExtInfoClient) >= 0;
				// packetsReceived already counts this KEXINIT, so it must be exactly 1.
				if (strictKex && packetsReceived != 1)
					throw new SshException(false, SshDisconnectReason.ProtocolError, "KEXINIT was not the first packet (strict key exchange).");
			}

			// The client started this exchange, so we answer with our KEXINIT. A re-exchange must
			// pass the pre-negotiation hook first. During the first exchange RunAsync has normally
			// sent ours already.
			if (!sendingKex)
			{
				if (!firstKex && !await PreNegotiateAsync(true).ConfigureAwait(false))
					throw new SshException(true, SshDisconnectReason.ByApplication, "Re-negotiation refused.");
				await SendKexInitAsync().ConfigureAwait(false);
			}

			KexInitMessage server = serverKexInitPacket;
			string kexName = Choose(kex, server.KeyExchangeAlgorithms);
			// The server's strict-kex marker is not a real method, so picking it counts as no
			// match.
			if (kexName == SshAlgorithmNames.KexStrictServer)
				kexName = null;
			string hostKey = Choose(hostKeys, server.HostKeyAlgorithms);
			string cipherIn = Choose(ciphersIn, server.EncryptionAlgorithms);
			string cipherOut = Choose(ciphersOut, server.EncryptionAlgorithms);
			string compIn = Choose(compressionIn, server.CompressionAlgorithms);
			string compOut = Choose(compressionOut, server.CompressionAlgorithms);
			if (kexName == null)
				throw new SshException(false, SshDisconnectReason.KeyExchangeFailed, "No common key exchange algorithm.");
			if (hostKey == null)
				throw new SshException(false, SshDisconnectReason.KeyExchangeFailed, "No common host key algorithm.");
			if (cipherIn == null || cipherOut == null)
				throw new SshException(false, SshDisconnectReason.KeyExchangeFailed, "No common encryption algorithm.");
			if (compIn == null || compOut == null)
				throw new SshException(false, SshDisconnectReason.KeyExchangeFailed, "No common compression algorithm.");
			chosen = new[] { kexName, hostKey, cipherIn, cipherOut, compIn, compOut };
			// Follows the guessed-packet rule: the guess is wrong when the client's first kex or
			// first host key choice differs from the negotiated one. For example, a client listing
			// [x, y] that negotiates y has its next kex packet dropped.
			skipGuessedPacket = guessFollows && (kex.Length == 0 || kex[0] != kexName || hostKeys.Length == 0 || hostKeys[0] != hostKey);
			Log(LogLevel.Debug, "Negotiated {0}, {1}, {2}/{3}, {4}/{5}.", kexName, hostKey, cipherIn, cipherOut, compIn, compOut);

			negotiation = CreateKeyExchange(kexName, hostKey);
			if (negotiation == null)
				throw new SshException(false, SshDisconnectReason.KeyExchangeFailed, "Unsupported key exchange algorithm '" + kexName + "'.");
			kexHashId = GetHash(kexName);
			kexHash = new HashingAlgorithm(kexHashId);
			// Hands over the hash and the four exchange-hash inputs before any method-specific
			// packet is processed.
			await negotiation.OnNegotiatedAsync(kexHash, clientVersion, serverVersion, clientKexInit, serverKexInit).ConfigureAwait(false);
		}

		private async Task OnKexPacketAsync(byte number, SshPacketBuffer packet)
		{
			if (negotiation == null)
				throw new SshException(false, SshDisconnectReason.ProtocolError, "Unexpected key exchange packet received.");
			if (skipGuessedPacket)
			{
				skipGuessedPacket = false;
				return;
			}
			// True means the method expects more packets. False means it is finished and K and H
			// are available.
			if (await negotiation.NegotiateAsync((KexMessageNumber)number, packet).ConfigureAwait(false))
				return;

			// RFC 4253 section 7.2: keys from K, H and the session id.
			byte[] k = negotiation.SharedSecret;
			byte[] h = negotiation.ExchangeHash;
			// The first exchange hash becomes the permanent session id; later exchanges reuse it
			// in DeriveKey.
			if (SessionId == null)
				SessionId = h;
			await negotiation.DisposeAsync().ConfigureAwait(false);
			negotiation = null;
			// Disposing the hash object is safe here, because DeriveKey hashes through the static
			// ComputeHash with kexHashId.
			kexHash.Dispose();

			var cipherIn = new SshPacketCipher(chosen[2]);
			// The letters are A/C for the client-to-server IV and key and B/D for
			// server-to-client. For example, C with K, H and the session id gives the
			// client-to-server key.
			cipherIn.Init(DeriveKey(k, h, 'C', cipherIn.KeyLength), DeriveKey(k, h, 'A', cipherIn.IvLength));
			var cipherOut = new SshPacketCipher(chosen[3]);
			cipherOut.Init(DeriveKey(k, h, 'D', cipherOut.KeyLength), DeriveKey(k, h, 'B', cipherOut.IvLength));
			// The incoming keys stay parked until the client's NEWKEYS; OnNewKeys installs them.
			nextInCipher = cipherIn;
			nextInCompression = chosen[4] == SshAlgorithmNames.CompressionZlib ? new SshCompression(false) : null;
			nextInReady = true;

			// Held for the whole switch, so NEWKEYS, the key change, EXT_INFO and the held packets
			// go out in this order with no other send in between.
			await sendLock.WaitAsync().ConfigureAwait(false);
			try
			{
				// Our NEWKEYS (21) still goes out under the old keys; every later packet uses
				// cipherOut.
				await WritePacketAsync(new byte[] { 21 }, 1).ConfigureAwait(false);
				outCipher?.Dispose();
				outCipher = cipherOut;
				outCompression = chosen[5] == SshAlgorithmNames.CompressionZlib ? new SshCompression(true) : null;
				if (strictKex)
					outSequence = 0;
				// EXT_INFO is sent only after the first exchange, and only if the client listed
				// ext-info support.
				if (firstKex && clientExtInfo)
				{
					// RFC 8308: EXT_INFO right after the first NEWKEYS.
					var info = new SshPacketBuffer();
					info.WriteByte((byte)SshMessageNumber.ExtInfo);
					info.WriteInt32(1);
					info.WriteString("server-sig-algs");
					info.WriteString(ServerSignatureAlgorithms);
					await WritePacketAsync(info.GetBuffer(), info.Length).ConfigureAwait(false);
				}
				// Cleared while still holding the lock, so later senders are not queued again once
				// the flush starts.
				sendingKex = false;
				foreach (byte[] held in heldPackets)
					await WritePacketAsync(held, held.Length).ConfigureAwait(false);
				heldPackets.Clear();
			}
			finally
			{
				sendLock.Release();
			}
			// Records the kex, host key, both ciphers and the outgoing compression; the incoming
			// compression is not part of it.
			NegotiatedCipher = new SshCipher(chosen[0], chosen[1], chosen[2], chosen[3], chosen[5]);
		}

		/// <summary>
		/// Hashes K (written with WriteBinary), H, the letter and the session id. While the result
		/// is shorter than needed, it appends hash(K, H, everything so far). For example, 64 bytes
		/// with SHA-256 take the first 32-byte hash plus one more, and the result is cut to the
		/// requested length.
		/// </summary>
		private byte[] DeriveKey(byte[] k, byte[] h, char letter, int length)
		{
			var data = new SshPacketBuffer();
			data.WriteBinary(k);
			data.WriteRaw(h, 0, h.Length);
			data.WriteByte((byte)letter);
			data.WriteRaw(SessionId, 0, SessionId.Length);
			byte[] key = HashingAlgorithm.ComputeHash(kexHashId, data.ToArray());
			while (key.Length < length)
			{
				data = new SshPacketBuffer();
				data.WriteBinary(k);
				data.WriteRaw(h, 0, h.Length);
				data.WriteRaw(key, 0, key.Length);
				byte[] more = HashingAlgorithm.ComputeHash(kexHashId, data.ToArray());
				byte[] longer = new byte[key.Length + more.Length];
				Buffer.BlockCopy(key, 0, longer, 0, key.Length);
				Buffer.BlockCopy(more, 0, longer, key.Length, more.Length);
				key = longer;
			}
			byte[] result = new byte[length];
			Buffer.BlockCopy(key, 0, result, 0, length);
			return result;
		}

		/// <summary>
		/// Runs on the client's NEWKEYS: incoming packets after it use the keys derived in
		/// OnKexPacketAsync.
		/// </summary>
		private void OnNewKeys()
		{
			if (!nextInReady)
				throw new SshException(false, SshDisconnectReason.ProtocolError, "Unexpected NEWKEYS received.");
			inCipher?.Dispose();
			inCipher = nextInCipher;
			inCompression = nextInCompression;
			nextInCipher = null;
			nextInCompression = null;
			nextInReady = false;
			if (strictKex)
				inSequence = 0;
			lastKex = DateTime.UtcNow;
			// The rekey byte count and interval restart from here.
			Interlocked.Exchange(ref bytesSinceKex, 0);
			if (firstKex)
			{
				firstKex = false;
				// Releases NegotiateAsync once the first exchange completes.
				firstKexDone.TrySetResult(true);
			}
			Log(LogLevel.Debug, "Key exchange completed.");
		}

		#endregion

		#region receiving

		/// <summary>
		/// Sends our KEXINIT, then reads and dispatches packets until the stream ends, the client
		/// disconnects or an error is thrown. Afterwards it turns the outcome into a DISCONNECT or
		/// a connection error and stops the timer.
		/// </summary>
		private async Task RunAsync()
		{
			Exception error = null;
			try
			{
				await SendKexInitAsync().ConfigureAwait(false);
				while (true)
				{
					SshPacketBuffer packet = await ReceivePacketAsync().ConfigureAwait(false);
					if (packet == null || !await DispatchAsync(packet).ConfigureAwait(false))
						break;
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}
			// Errors raised because we closed the session ourselves are dropped.
			if (Volatile.Read(ref closing) != 0)
				error = null;
			if (error != null)
			{
				var sshError = error as SshException;
				if (sshError != null)
				{
					Log(LogLevel.Info, "Disconnecting: {0}", sshError.Message);
					// Protocol errors go to the client with their own reason and message.
					await SendDisconnectAsync((int)sshError.Reason, sshError.Message).ConfigureAwait(false);
				}
				else if (error is IOException || error is SocketException || error is ObjectDisposedException)
				{
					Log(LogLevel.Info, "Connection lost: {0}", error.Message);
					// Before the first exchange completes, a lost connection is reported as a
					// SocketException: the original, the inner one, or ConnectionReset. After that
					// it becomes an SshException with ConnectionLost.
					error = firstKex ? (Exception)(error as SocketException ?? error.InnerException as SocketException ?? new SocketException((int)SocketError.ConnectionReset)) : new SshException(true, SshDisconnectReason.ConnectionLost, error.Message);
				}
				else
				{
					Log(LogLevel.Error, "Error: {0}", error);
					// Any other failure sends a generic message; the details go only to the log.
					await SendDisconnectAsync((int)SshDisconnectReason.ProtocolError, "Internal server error.").ConfigureAwait(false);
				}
			}
			else if (firstKex && Volatile.Read(ref closing) == 0)
			{
				error = new SocketException((int)SocketError.ConnectionReset);
			}
			stop.Cancel();
			// Completes the wait in NegotiateAsync if the first exchange never finished.
			if (!firstKexDone.Task.IsCompleted)
			{
				if (error != null)
					firstKexDone.TrySetException(error);
				else
					firstKexDone.TrySetResult(true);
			}
			Complete(error);
		}

		private static bool IsKexMessage(byte number)
		{
			// KEXINIT, NEWKEYS and the kex-method range 30–49.
			return number == (byte)SshMessageNumber.KexInit || number == (byte)SshMessageNumber.NewKeys || (number >= 30 && number <= 49);
		}

		private async Task<bool> DispatchAsync(SshPacketBuffer packet)
		{
			byte number = packet.ReadByte();
			// With IgnoreKeepAlive set, keep-alive traffic does not postpone the idle timeout.
			if (!IgnoreKeepAlive || !IsKeepAlive(number, packet))
				LastActivity = DateTime.UtcNow;
			// During the first exchange, strict kex allows only kex messages. Without it, numbers
			// up to 4 are allowed too.
			if (firstKex && !IsKexMessage(number) && (strictKex || number > 4))
				throw new SshException(false, SshDisconnectReason.ProtocolError, "Unexpected packet received during key exchange.");
			switch (number)
			{
				case (byte)SshMessageNumber.Disconnect:
					{
						uint reason = packet.ReadUInt32();
						string description = packet.ReadString();
						Log(LogLevel.Info, "Client disconnected: {0} ({1}).", description, reason);
						// Returning false ends the receive loop as a clean end.
						return false;
					}
				case (byte)SshMessageNumber.Ignore:
					return true;
				case (byte)SshMessageNumber.Unimplemented:
					Log(LogLevel.Debug, "Client does not implement packet {0}.", packet.ReadUInt32());
					return true;
				case (byte)SshMessageNumber.Debug:
					packet.ReadBoolean();
					Log(LogLevel.Debug, "Client debug message: {0}", packet.ReadString());
					return true;
				case (byte)SshMessageNumber.ServiceRequest:
					{
						string service = packet.ReadString();
						// The authentication service is created on the first ssh-userauth request
						// and reused after that. Only ssh-userauth is accepted here.
						if (service == "ssh-userauth" && authService == null)
							authService = CreateAuthenticationService();
						if (service != "ssh-userauth" || authService == null)
							throw new SshException(true, SshDisconnectReason.ServiceNotAvailable, "Service not available.");
						var accept = new SshPacketBuffer();
						accept.WriteByte((byte)SshMessageNumber.ServiceAccept);
						accept.WriteString(service);
						await SendAsync(accept).ConfigureAwait(false);
						return true;
					}
				case (byte)SshMessageNumber.ExtInfo:
					return true;
				case (byte)SshMessageNumber.KexInit:
					await OnKexInitAsync(packet).ConfigureAwait(false);
					return true;
				case (byte)SshMessageNumber.NewKeys:
					OnNewKeys();
					return true;
			}
			// Kex packets in 30–49 always go to the key exchange. Numbers 50–79 and 80–127 go to
			// the matching service only once it exists. Everything else gets UNIMPLEMENTED.
			if (number >= 30 && number <= 49)
			{
				await OnKexPacketAsync(number, packet).ConfigureAwait(false);
			}
			else if (number >= 50 && number <= 79 && authService != null)
			{
				await authService.HandleMessageAsync(number, packet).ConfigureAwait(false);
			}
			else if (number >= 80 && number <= 127 && connectionService != null)
			{
				await connectionService.HandleMessageAsync(number, packet).ConfigureAwait(false);
			}
			else
			{
				var reply = new SshPacketBuffer();
				reply.WriteByte((byte)SshMessageNumber.Unimplemented);
				// inSequence was already incremented for this packet, so minus one is its own
				// number.
				reply.WriteUInt32(inSequence - 1);
				await SendAsync(reply).ConfigureAwait(false);
			}
			return true;
		}

		// IGNORE and the keepalive@ global requests.
		private static bool IsKeepAlive(byte number, SshPacketBuffer packet)
		{
			if (number == 2)
				return true;
			if (number != 80)
				return false;
			int position = packet.Position;
			string name = packet.ReadString();
			packet.Position = position;
			return name.StartsWith("keepalive@", StringComparison.Ordinal);
		}

		/// <summary>Makes at least count unread bytes available; false at the end of the data.</summary>
		private async Task<bool> FillAsync(int count)
		{
			// When the requested bytes do not fit after inStart, the unread bytes move to offset
			// 0. If count exceeds the buffer, they move to a new array of max(count, twice the
			// size). For example, a 64 KiB buffer and count 100000 give a 131072-byte array.
			if (inStart + count > inBuffer.Length)
			{
				int available = inEnd - inStart;
				byte[] target = count > inBuffer.Length ? new byte[Math.Max(count, inBuffer.Length * 2)] : inBuffer;
				Buffer.BlockCopy(inBuffer, inStart, target, 0, available);
				inBuffer = target;
				inStart = 0;
				inEnd = available;
			}
			while (inEnd - inStart < count)
			{
				int read = await channel.ReceiveAsync(new ArraySegment<byte>(inBuffer, inEnd, inBuffer.Length - inEnd)).ConfigureAwait(false);
				if (read <= 0)
				{
					// End of stream with nothing buffered is a clean end; with a partial packet
					// buffered it is an error.
					if (inEnd == inStart)
						return false;
					throw new SshException(true, SshDisconnectReason.ConnectionLost, "Connection closed in the middle of a packet.");
				}
				inEnd += read;
			}
			return true;
		}

		private async Task<SshPacketBuffer> ReceivePacketAsync()
		{
			if (!await FillAsync(4).ConfigureAwait(false))
				return null;
			SshPacketCipher cipher = inCipher;
			// Without keys the length is read big-endian in clear text; with keys the cipher
			// decrypts it using the sequence number.
			int length = cipher == null
				? inBuffer[inStart] << 24 | inBuffer[inStart + 1] << 16 | inBuffer[inStart + 2] << 8 | inBuffer[inStart + 3]
				: cipher.DecryptLength(inSequence, inBuffer, inStart);
			if (length < 5 || length > MaxPacketLength)
				throw new SshException(false, SshDisconnectReason.ProtocolError, "Invalid packet length.");
			// The total includes the length field and, with keys, the tag.
			int total = 4 + length + (cipher != null ? SshPacketCipher.TagLength : 0);
			if (!await FillAsync(total).ConfigureAwait(false))
				throw new SshException(true, SshDisconnectReason.ConnectionLost, "Connection closed in the middle of a packet.");
			// Applied in place to the length field plus packet, before the padding byte is read.
			cipher?.Open(inSequence, inBuffer, inStart, 4 + length);
			int padding = inBuffer[inStart + 4];
			// Payload = length − padding-length byte − padding. For example, length 28 and padding
			// 10 give 17. At least the message number must remain.
			int payloadLength = length - 1 - padding;
			if (payloadLength < 1)
				throw new SshException(false, SshDisconnectReason.ProtocolError, "Invalid padding length.");
			byte[] payload;
			if (inCompression != null)
			{
				// The decompressor returns its own buffer, so exactly the reported length is
				// copied out.
				byte[] output = inCompression.Process(inBuffer, inStart + 5, payloadLength, out payloadLength);
				payload = new byte[payloadLength];
				Buffer.BlockCopy(output, 0, payload, 0, payloadLength);
			}
			else
			{
				payload = new byte[payloadLength];
				Buffer.BlockCopy(inBuffer, inStart + 5, payload, 0, payloadLength);
			}
			inStart += total;
			inSequence++;
			packetsReceived++;
			// Counts bytes on the wire, tag included, towards the rekey byte limit.
			Interlocked.Add(ref bytesSinceKex, total);
			return new SshPacketBuffer(payload, 0, payloadLength);
		}

		#endregion

		#region sending

		/// <summary>Sends a packet object.</summary>
		internal Task SendMessageAsync(OutgoingMessage packet)
		{
			var payload = new SshPacketBuffer();
			packet.WriteTo(payload);
			return SendPayloadAsync(payload.GetBuffer(), payload.Length);
		}

		/// <summary>Sends the payload in [0, Length) of the buffer (message number first).</summary>
		internal Task SendAsync(SshPacketBuffer payload)
		{
			// Copies the buffer so the caller may reuse it.
			byte[] data = payload.ToArray();
			return SendPayloadAsync(data, data.Length);
		}

		private async Task SendPayloadAsync(byte[] payload, int count)
		{
			await sendLock.WaitAsync().ConfigureAwait(false);
			try
			{
				byte number = payload[0];
				// While our exchange runs, non-kex messages above 4 are copied and held. The copy
				// is needed because the array stays with the caller.
				if (sendingKex && number > 4 && !IsKexMessage(number))
				{
					byte[] copy = new byte[count];
					Buffer.BlockCopy(payload, 0, copy, 0, count);
					heldPackets.Add(copy);
					return;
				}
				await WritePacketAsync(payload, count).ConfigureAwait(false);
			}
			finally
			{
				sendLock.Release();
			}
		}

		// Called with sendLock held.
		private async Task WritePacketAsync(byte[] payload, int count)
		{
			if (outCompression != null)
				payload = outCompression.Process(payload, 0, count, out count);
			SshPacketCipher cipher = outCipher;
			int block = cipher != null ? cipher.BlockLength : 8;
			// The length field counts towards the block size only without an authenticated cipher.
			int unpadded = (cipher != null ? 1 : 5) + count;
			int padding = block - unpadded % block;
			// At least 4 bytes of padding are required, so one extra block is added when fewer
			// remain.
			if (padding < 4)
				padding += block;
			int length = 1 + count + padding;
			// Room is reserved after the packet for the tag that Seal writes.
			byte[] packet = new byte[4 + length + (cipher != null ? SshPacketCipher.TagLength : 0)];
			packet[0] = (byte)(length >> 24);
			packet[1] = (byte)(length >> 16);
			packet[2] = (byte)(length >> 8);
			packet[3] = (byte)length;
			packet[4] = (byte)padding;
			Buffer.BlockCopy(payload, 0, packet, 5, count);
			RandomNumberGenerator.Fill(new Span<byte>(packet, 5 + count, padding));
			cipher?.Seal(outSequence, packet, 0, 4 + length);
			await channel.SendAsync(new ArraySegment<byte>(packet)).ConfigureAwait(false);
			// Updated only after a successful send; a failed send leaves the sequence unchanged.
			outSequence++;
			lastSent = DateTime.UtcNow;
			Interlocked.Add(ref bytesSinceKex, packet.Length);
		}

		/// <summary>
		/// Best effort: write errors are only logged. It bypasses the hold-back, so it goes out
		/// even during a key exchange. The language tag is empty.
		/// </summary>
		private async Task SendDisconnectAsync(int reason, string message)
		{
			try
			{
				var payload = new SshPacketBuffer();
				payload.WriteByte((byte)SshMessageNumber.Disconnect);
				payload.WriteInt32(reason);
				payload.WriteString(message ?? string.Empty);
				payload.WriteString(string.Empty);
				await sendLock.WaitAsync().ConfigureAwait(false);
				try
				{
					await WritePacketAsync(payload.GetBuffer(), payload.Length).ConfigureAwait(false);
				}
				finally
				{
					sendLock.Release();
				}
			}
			catch (Exception ex)
			{
				Log(LogLevel.Debug, "Unable to send DISCONNECT: {0}", ex.Message);
			}
		}

		/// <summary>Sends DISCONNECT with the reason and closes the session.</summary>
		internal async Task DisconnectAsync(SshDisconnectReason reason, string message)
		{
			// Only the first caller sends DISCONNECT; every caller goes on to dispose.
			if (Interlocked.Exchange(ref closing, 1) == 0)
				await SendDisconnectAsync((int)reason, message).ConfigureAwait(false);
			await DisposeAsync().ConfigureAwait(false);
		}

		internal override Task CloseAsync()
		{
			return DisconnectAsync(SshDisconnectReason.ByApplication, "Session closed by the server.");
		}

		#endregion

		#region timers and closing

		private async Task RunTimerAsync(CancellationToken token)
		{
			try
			{
				while (true)
				{
					await Task.Delay(1000, token).ConfigureAwait(false);
					DateTime now = DateTime.UtcNow;
					if (IdleTimeout > 0 && (now - LastActivity).TotalSeconds > IdleTimeout)
					{
						Log(LogLevel.Info, "Closing idle session.");
						await DisconnectAsync(SshDisconnectReason.ByApplication, "Idle timeout.").ConfigureAwait(false);
						return;
					}
					// Counted from StartTime until SetConnectionService has been called.
					if (AuthenticationTimeout > 0 && connectionService == null && (now - StartTime).TotalSeconds > AuthenticationTimeout)
					{
						Log(LogLevel.Info, "Authentication took too long.");
						await DisconnectAsync(SshDisconnectReason.ByApplication, "Authentication timeout.").ConfigureAwait(false);
						return;
					}
					// No re-exchange or keep-alive while the first exchange or one we started is
					// running.
					if (firstKex || sendingKex)
						continue;
					if ((RekeyByteLimit > 0 && Interlocked.Read(ref bytesSinceKex) >= RekeyByteLimit) || (RekeyInterval > 0 && (now - lastKex).TotalSeconds > RekeyInterval))
					{
						Log(LogLevel.Debug, "Starting key re-exchange.");
						// Set at once, so the interval does not fire again before this exchange
						// finishes; sendingKex does the same for the byte limit.
						lastKex = now;
						if (!await PreNegotiateAsync(true).ConfigureAwait(false))
						{
							await DisconnectAsync(SshDisconnectReason.ByApplication, "Re-negotiation refused.").ConfigureAwait(false);
							return;
						}
						await SendKexInitAsync().ConfigureAwait(false);
					}
					else if (KeepAlivePeriod > 0 && (now - lastSent).TotalSeconds > KeepAlivePeriod)
					{
						var ignore = new SshPacketBuffer();
						ignore.WriteByte((byte)SshMessageNumber.Ignore);
						// An empty IGNORE data string. IGNORE is below 5, so it is never held
						// back.
						ignore.WriteInt32(0);
						await SendAsync(ignore).ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				Log(LogLevel.Debug, "Session timer stopped: {0}", ex.Message);
			}
		}

		protected override async Task DisposeAsyncCore()
		{
			Interlocked.Exchange(ref closing, 1);
			stop.Cancel();
			SshAuthenticationServiceBase auth = authService;
			SshConnectionServiceBase connection = connectionService;
			try
			{
				if (connection != null)
					await connection.CloseAsync().ConfigureAwait(false);
				if (auth != null)
					await auth.CloseAsync().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Log(LogLevel.Debug, "Error while closing services: {0}", ex.Message);
			}
			await channel.DisposeAsync().ConfigureAwait(false);
			firstKexDone.TrySetResult(true);
		}

		#endregion
	}
}
