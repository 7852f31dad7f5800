/*
 * Accepts incoming connections for the SSH side of the server, gives each one a unique session id,
 * builds a connection with the current settings and runs it as a background task tracked in a
 * shared dictionary. Subsystem requests, including the default shell and the port tunnels, go to
 * modules registered by subsystem name through Add. The nested SessionCallbacks object is handed
 * to every connection and answers its key-exchange questions: which host key algorithms to offer,
 * which Diffie-Hellman groups are allowed, and which stored key signs for a chosen algorithm.
 * Shutdown snapshots the session table under a lock, empties it, then disposes every session and
 * waits for or hands off their run tasks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace dalvino
{
	internal class SshModuleHost : ServerModuleHost
	{
		/// <summary>
		/// Guards the snapshot-and-clear of sessions during shutdown and the nulling of that field
		/// on dispose, so these steps never interleave.
		/// </summary>
		private readonly object syncRoot;

		private readonly FileServer server;

		private readonly Type serverType;

		/// <summary>
		/// Read from the server once and passed to every connection created in AcceptChannel.
		/// </summary>
		private readonly int serverNumber;

		/// <summary>
		/// Last issued session id; only the compare-exchange loop in AcceptChannel advances it, so
		/// concurrent accepts never receive the same id.
		/// </summary>
		private int lastSessionId;

		/// <summary>
		/// Live sessions by id. An id is reserved with a default placeholder before its session
		/// exists, and the placeholder is replaced once the run task starts. The field becomes null
		/// after dispose, which GetSessions and RunSessionAsync check for.
		/// </summary>
		private ConcurrentDictionary<int, SessionStartEntry> sessions;

		private readonly SessionCallbacks callbacks;

		/// <summary>
		/// One module per subsystem name; Add refuses a second module with the same name, and the
		/// tunneling methods look up the fixed name "tunneling".
		/// </summary>
		private readonly ConcurrentDictionary<string, SshSubsystemModule> subsystems;

		public SshModuleHost(FileServer fileServer)
			: base(fileServer)
		{
			syncRoot = new object();
			server = fileServer;
			serverType = server.GetType();
			serverNumber = server.Id;
			sessions = new ConcurrentDictionary<int, SessionStartEntry>();
			callbacks = new SessionCallbacks(fileServer, this);
			subsystems = new ConcurrentDictionary<string, SshSubsystemModule>();
		}

		/// <summary>
		/// Only SshSubsystemModule instances are accepted, and the name slot is claimed before the
		/// base registration, so a duplicate name fails before the base host is touched.
		/// </summary>
		protected internal override void Add(ServerModule module)
		{
			SshSubsystemModule sshSubsystemModule = module as SshSubsystemModule;
			if (sshSubsystemModule == null)
			{
				throw new NotSupportedException(StringHelper.Format("The {0} module cannot be hosted as an SSH subsystem.", module.Name));
			}
			if (!subsystems.TryAdd(sshSubsystemModule.SubsystemName, sshSubsystemModule))
			{
				throw new InvalidOperationException("Module of same kind is already bound.");
			}
			base.Add(module);
		}

		protected internal override bool Remove(ServerModule module)
		{
			// The cast holds because Add admits only SshSubsystemModule; a module the base did not
			// hold leaves the name table unchanged.
			bool removed = base.Remove(module);
			if (removed)
			{
				subsystems.TryRemove(((SshSubsystemModule)module).SubsystemName, out var _);
			}
			return removed;
		}

		/// <summary>
		/// A null subsystem name is a plain shell request and is looked up as "shell". Returns the
		/// module's channel, or null with errorMessage set to the module's own message if it gave
		/// one and a generic one otherwise; on success errorMessage is always null.
		/// </summary>
		internal override IAsyncSubSystem OpenSubsystemChannel(ServerUser user, ServerSession session, string subsystemName, out string errorMessage)
		{
			if (subsystemName == null)
			{
				subsystemName = "shell";
			}
			IAsyncSubSystem channel = null;
			subsystems.TryGetValue(subsystemName, out var module);
			if (module != null)
			{
				ServerContext context = new ServerContext(server, module, this, session, user);
				server.Log(Rebex.LogLevel.Debug, serverType, session.Id, "Starting {0}({1}) subsystem.", module.GetType().Name, context.Id);
				channel = module.CreateChannelHandler(context, out errorMessage);
			}
			else
			{
				errorMessage = "The '" + subsystemName + "' subsystem is not enabled.";
			}
			if (channel == null)
			{
				if (errorMessage == null)
				{
					errorMessage = "Unable to initialize '" + subsystemName + "' subsystem.";
				}
				server.Log(Rebex.LogLevel.Debug, serverType, session.Id, "Rejected '{0}' subsystem.", subsystemName);
			}
			else
			{
				errorMessage = null;
			}
			return channel;
		}

		/// <summary>
		/// Reverse tunneling needs all three: a TunnelingModule registered as "tunneling", non-null
		/// settings with EnableReverseTunneling, and approval from TunnelRequestHandler.CanStartListening; if any is missing
		/// the result is false.
		/// </summary>
		internal override bool CanStartListening(ServerUser user, ServerSession session, string address, int port)
		{
			subsystems.TryGetValue("tunneling", out var module);
			if (!(module is TunnelingModule))
			{
				return false;
			}
			FileServerSettings settings = server.Settings;
			if (!((settings != null && settings.EnableReverseTunneling) ? TunnelRequestHandler.CanStartListening(server, user, session, address, port) : false))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// channelId stays 0 whenever the request is refused; a fresh id from ServerContext.NextId is drawn
		/// only after TunnelRequestHandler.CanAcceptIncomingTunnel accepts the socket.
		/// </summary>
		internal override bool TryAcceptIncomingTunnel(ServerUser user, ServerSession session, Socket socket, out int channelId)
		{
			channelId = 0;
			subsystems.TryGetValue("tunneling", out var module);
			if (!(module is TunnelingModule))
			{
				return false;
			}
			if (!TunnelRequestHandler.CanAcceptIncomingTunnel(server, user, session, socket))
			{
				return false;
			}
			channelId = ServerContext.NextId();
			return true;
		}

		/// <summary>
		/// Runs when the client refuses a reverse tunnel. It logs the refusal and raises the same
		/// IncomingTunnel closed event that the close handler in CreateIncomingTunnelChannel raises.
		/// </summary>
		internal override void OnIncomingTunnelRejected(ServerSession session, EndPoint endPoint, int channelId)
		{
			subsystems.TryGetValue("tunneling", out var module);
			if (module is TunnelingModule)
			{
				Type moduleType = typeof(TunnelingModule);
				string category = "Tunnel";
				server.LogWithSource(Rebex.LogLevel.Debug, moduleType, channelId, category, "Client rejected reverse tunnel from '{0}'.", endPoint);
				TunnelClosedEventArgs tunnelClosedEventArgs = new TunnelClosedEventArgs(session, endPoint, channelId, TunnelRequestType.IncomingTunnel);
				server.OnTunnelClosed(session, tunnelClosedEventArgs);
			}
		}

		/// <summary>
		/// Wraps an accepted reverse-tunnel socket in a "forwarded-tcpip" channel. Returns null
		/// when no TunnelingModule is registered.
		/// </summary>
		internal override TunnelChannel CreateIncomingTunnelChannel(ServerSession session, Socket socket, int channelId)
		{
			subsystems.TryGetValue("tunneling", out var module);
			if (module is TunnelingModule)
			{
				server.Log(Rebex.LogLevel.Debug, serverType, session.Id, "Starting {0}({1}) subsystem.", module.GetType().Name, channelId);
				SocketChannel input = new SocketChannel(socket);
				// The remote endpoint is read once and captured, so the close handler below logs
				// and reports this value instead of reading the socket again.
				EndPoint remoteEndPoint = socket.RemoteEndPoint;
				TunnelChannel tunnel = new TunnelChannel("forwarded-tcpip", input, remoteEndPoint, channelId, typeof(TunnelingModule), server.LogWriter);
				Type moduleType = typeof(TunnelingModule);
				string category = "Tunnel";
				// On close, logs the attached error text if there is one, then raises the
				// tunnel-closed event for this channel id.
				tunnel.Closed += (sender, e) =>
				{
					if (e.Value != null)
					{
						server.LogWithSource(Rebex.LogLevel.Debug, moduleType, channelId, category, "Stopped reverse tunnel from '{0}': {1}", remoteEndPoint, e.Value);
					}
					else
					{
						server.LogWithSource(Rebex.LogLevel.Debug, moduleType, channelId, category, "Stopped reverse tunnel from '{0}'.", remoteEndPoint);
					}
					TunnelClosedEventArgs tunnelClosedEventArgs = new TunnelClosedEventArgs(session, remoteEndPoint, channelId, TunnelRequestType.IncomingTunnel);
					server.OnTunnelClosed(session, tunnelClosedEventArgs);
				};
				return tunnel;
			}
			return null;
		}

		/// <summary>
		/// Handles a client request to open a tunnel to host:port. Without a TunnelingModule the
		/// request is refused with SSH_OPEN_ADMINISTRATIVELY_PROHIBITED; otherwise a new channel id
		/// is drawn and the open is delegated to TunnelRequestHandler.OpenOutgoingTunnelAsync.
		/// </summary>
		internal override async Task<ErrorOrValue<SSH_OPEN_RESULT, IAsyncSubSystem>> OpenOutgoingTunnelAsync(ServerUser user, ServerSession session, string host, int port)
		{
			subsystems.TryGetValue("tunneling", out var module);
			if (module is TunnelingModule)
			{
				int id = ServerContext.NextId();
				server.Log(Rebex.LogLevel.Debug, serverType, session.Id, "Starting {0}({1}) subsystem.", module.GetType().Name, id);
				return await TaskUtils.ConfigureAwait(TunnelRequestHandler.OpenOutgoingTunnelAsync(server, user, session, id, host, port), false);
			}
			server.Log(Rebex.LogLevel.Debug, serverType, session.Id, "Rejected tunneling request to '{0}:{1}'. Tunneling not enabled.", host, port);
			return new ErrorOrValue<SSH_OPEN_RESULT, IAsyncSubSystem>(SSH_OPEN_RESULT.SSH_OPEN_ADMINISTRATIVELY_PROHIBITED);
		}

		/// <summary>
		/// Synchronous shutdown: snapshots and empties the table under the lock so later callers
		/// find nothing, then disposes each session and passes both the dispose task and the run
		/// task to TaskUtils.FireAndForget. An exception from any entry is caught once, outside the loop, and
		/// logged.
		/// </summary>
		internal override void CloseSessions()
		{
			KeyValuePair<int, SessionStartEntry>[] array;
			lock (syncRoot)
			{
				array = sessions.ToArray();
				sessions.Clear();
			}
			try
			{
				foreach (KeyValuePair<int, SessionStartEntry> keyValuePair in array)
				{
					// an id reserved in AcceptChannel has no session yet
					if (keyValuePair.Value.Session == null)
					{
						continue;
					}
					TaskUtils.FireAndForget(TaskUtils.IgnoreExceptions(keyValuePair.Value.Session.DisposeAsync()));
					TaskUtils.FireAndForget(keyValuePair.Value.SessionStartTask);
				}
			}
			catch (Exception ex)
			{
				server.Log(Rebex.LogLevel.Error, "Error while closing session: {0}", ex);
			}
		}

		/// <summary>
		/// Asynchronous counterpart of CloseSessions. It collects each session's run task and dispose task
		/// and awaits them together, skipping the wait when no session is left.
		/// </summary>
		internal override async Task CloseSessionsAsync()
		{
			KeyValuePair<int, SessionStartEntry>[] array;
			lock (syncRoot)
			{
				array = sessions.ToArray();
				sessions.Clear();
			}
			try
			{
				if (array.Length != 0)
				{
					// Two tasks per session, so with 3 sessions the list holds 6 tasks.
					List<Task> list = new List<Task>(array.Length * 2);
					foreach (KeyValuePair<int, SessionStartEntry> keyValuePair in array)
					{
						ServerSession session = keyValuePair.Value.Session;
						if (session == null)
						{
							continue;
						}
						list.Add(keyValuePair.Value.SessionStartTask);
						list.Add(TaskUtils.IgnoreExceptions(session.DisposeAsync()));
					}
					await TaskUtils.ConfigureAwait(TaskEx.WhenAll(list), false);
				}
			}
			catch (Exception ex)
			{
				server.Log(Rebex.LogLevel.Error, "Error while closing session: {0}", ex);
			}
		}

		/// <summary>
		/// Entry point for a raw accepted socket; server.OnConnecting decides. A rejection without a
		/// reason closes the socket silently, a rejection with a reason is sent to the client
		/// through SshRefusingTransport.RefuseChannelAsync, and an accepted connection goes on to AcceptChannel.
		/// </summary>
		internal override void AcceptConnection(Socket socket, EndPoint localEndPoint, EndPoint remoteEndPoint)
		{
			try
			{
				server.Log(Rebex.LogLevel.Debug, "Accepted connection from {0}.", remoteEndPoint);
				bool accepted = server.OnConnecting(localEndPoint, remoteEndPoint, out var context, out var rejectReason, out var rejectCode);
				if (!accepted)
				{
					server.Log(Rebex.LogLevel.Debug, "Rejecting connection from {0}.", remoteEndPoint);
				}
				if (!accepted && rejectReason == null)
				{
					socket.Close();
					return;
				}
				SocketChannel channel = new SocketChannel(socket);
				if (accepted)
				{
					AcceptChannel(channel, context, localEndPoint, remoteEndPoint);
				}
				else
				{
					SshParameters sshParameters = server.Settings.SshParameters;
					TaskUtils.ForceSynchronous(SshRefusingTransport.RefuseChannelAsync(channel, localEndPoint, remoteEndPoint, rejectReason, rejectCode, sshParameters));
				}
			}
			catch (Exception ex)
			{
				// Any failure while accepting closes the socket here, so it is not left open.
				server.Log(Rebex.LogLevel.Info, "Error while accepting session: {0}", ex);
				socket.Close();
			}
		}

		/// <summary>
		/// Reserves a session id, builds the connection with the current settings, wraps it in a
		/// ServerSession and starts it. If construction fails, the reserved id is released,
		/// whatever was already built is disposed, and nothing is started.
		/// </summary>
		internal override void AcceptChannel(ISessionChannel stream, object context, EndPoint localEndPoint, EndPoint remoteEndPoint)
		{
			SshServerTransport connection = null;
			ServerSession serverSession = null;
			int sessionId = -1;
			Exception error = null;
			try
			{
				while (true)
				{
					int current = lastSessionId;
					// Ids wrap within 20 bits and skip zero: after 0xFFFFF the mask gives 0, which
					// is rejected, and the next pass yields 1. The loop also retries when another
					// thread moved lastSessionId first or when the id is still held in the table.
					sessionId = (current + 1) & 0xFFFFF;
					int previous = Interlocked.CompareExchange(ref lastSessionId, sessionId, current);
					if (previous == current && sessionId != 0 && sessions.TryAdd(sessionId, default(SessionStartEntry)))
					{
						break;
					}
				}
				SshParameters sshParameters = server.Settings.SshParameters;
				connection = new SshServerTransport(stream, localEndPoint, remoteEndPoint, serverType, serverNumber, sessionId, callbacks, sshParameters);
				// Settings are applied before the session wraps the connection.
				ApplySettings(connection);
				serverSession = new ServerSession(connection);
				serverSession.Context = context;
				// OnSessionClosed and the callbacks cast WrappingSession back to ServerSession, so it is set
				// before the connection runs.
				connection.WrappingSession = serverSession;
			}
			catch (Exception ex)
			{
				error = ex;
				server.Log(Rebex.LogLevel.Info, "Error while initializing session: {0}", ex);
				sessions.TryRemove(sessionId, out var _);
			}
			if (error != null)
			{
				// Disposes the outermost object that exists: the session if it was created,
				// otherwise the bare connection.
				if (serverSession != null)
				{
					TaskUtils.ForceSynchronous(TaskUtils.IgnoreExceptions(serverSession.DisposeAsync()));
				}
				else if (connection != null)
				{
					TaskUtils.ForceSynchronous(TaskUtils.IgnoreExceptions(connection.DisposeAsync()));
				}
			}
			else
			{
				// The task starts before the entry is stored, so the placeholder stays in the
				// table until this update; a session that already ended has removed it, and is
				// not stored again.
				Task task = RunSessionAsync(connection, serverSession, sessionId, remoteEndPoint);
				SessionStartEntry entry = new SessionStartEntry(serverSession, task);
				sessions?.TryUpdate(sessionId, entry, default(SessionStartEntry));
			}
		}

		/// <summary>
		/// Runs one session: negotiation through NegotiateAsync, then a wait for completion on Completion, then
		/// the close report. The finally block always disposes the connection and removes the id,
		/// even after the early return.
		/// </summary>
		private async Task RunSessionAsync(ServerConnection connection, ServerSession session, int sessionId, EndPoint remoteEndPoint)
		{
			try
			{
				try
				{
					server.Log(Rebex.LogLevel.Info, serverType, sessionId, "Started on connection from {0}.", remoteEndPoint);
					connection.LogWriter = server.LogWriter;
					await TaskUtils.ConfigureAwait(connection.NegotiateAsync(), false);
				}
				catch (Exception ex)
				{
					// Negotiation failed, so the id is freed at once and the session closes
					// without going through OnSessionClosed.
					sessions?.TryRemove(sessionId, out var _);
					int errorCode = (ex is SocketException socketException) ? SocketHelper.GetErrorCode(socketException) : 0;
					// These two socket error codes are logged as a client abort and are not
					// reported; any other failure is also passed to server.OnError.
					if (errorCode == (int)SocketError.ConnectionAborted || errorCode == (int)SocketError.ConnectionReset)
					{
						server.Log(Rebex.LogLevel.Info, serverType, sessionId, "Connection from {0} aborted by client before negotiation.", remoteEndPoint);
					}
					else
					{
						server.Log(Rebex.LogLevel.Info, serverType, sessionId, "Connection from {0} failed before negotiation: {1}", remoteEndPoint, ex);
						server.OnError(session, serverType, ex);
					}
					server.Log(Rebex.LogLevel.Info, serverType, sessionId, "Closed connection from {0}.", session.ClientEndPoint);
					server.OnDisconnect(session);
					return;
				}
				Exception exception = null;
				try
				{
					await TaskUtils.ConfigureAwait(connection.Completion, false);
				}
				catch (Exception ex2)
				{
					exception = ex2;
					server.Log(Rebex.LogLevel.Info, serverType, sessionId, "An exception occurred while waiting for session {0} completion: {1}", connection.Id, ex2);
				}
				try
				{
					// The connection's own error, ClosingError, takes precedence over an exception from
					// the wait; if both are null the close is reported as normal.
					OnSessionClosed(connection, new ValueEventArgs<Exception>(connection.ClosingError ?? exception));
				}
				catch (Exception ex3)
				{
					server.Log(Rebex.LogLevel.Info, serverType, sessionId, "An exception occurred while calling OnClosed for session {0} : {1}", connection.Id, ex3);
				}
			}
			finally
			{
				await TaskUtils.ConfigureAwait(connection.DisposeAsync(), false);
				ConcurrentDictionary<int, SessionStartEntry> concurrentDictionary = sessions;
				// sessions may already be null after dispose, and the id may already be gone after
				// the negotiation failure path, so both cases are handled and only logged.
				bool removed = concurrentDictionary != null && concurrentDictionary.TryRemove(sessionId, out var _);
				server.Log(Rebex.LogLevel.Debug, "StartSessionAsync: Session {0} {1}.", connection.Id, removed ? "removed from Sessions collection" : "not found. Already removed from Sessions collection");
			}
		}

		/// <summary>
		/// Reports the close error through server.OnError unless it is an SshException with IsQuiet
		/// true, then logs and calls OnDisconnect. With a null error only the log and OnDisconnect run.
		/// </summary>
		private void OnSessionClosed(object sender, ValueEventArgs<Exception> e)
		{
			ServerConnection connection = (ServerConnection)sender;
			ServerSession serverSession = (ServerSession)connection.WrappingSession;
			int sessionId = connection.Id;
			Exception value = e.Value;
			if (value != null && ((value as SshException)?.IsQuiet ?? false) != true)
			{
				server.OnError(serverSession, serverType, e.Value);
			}
			server.Log(Rebex.LogLevel.Info, serverType, sessionId, "Closed connection from {0}.", serverSession.ClientEndPoint);
			server.OnDisconnect(serverSession);
		}

		/// <summary>
		/// Copies the banner, limits and keep-alive values from the current settings onto the
		/// connection; they are read only once, when the connection is built.
		/// </summary>
		private void ApplySettings(SshServerTransport connection)
		{
			connection.Banner = server.Settings.Banner;
			connection.MaxAuthenticationAttempts = server.Settings.MaxAuthenticationAttempts;
			connection.RekeyByteLimit = server.Settings.MaxSessionTransferredBytes;
			connection.RekeyInterval = server.Settings.MaxSessionDuration;
			connection.IdleTimeout = server.Settings.MaxIdleDuration;
			connection.AuthenticationTimeout = server.Settings.MaxAuthenticationDuration;
			connection.IgnoreKeepAlive = server.Settings.IgnoreKeepAlive;
			connection.KeepAlivePeriod = server.Settings.KeepAlivePeriod;
			connection.NonZeroInitialWindowSize = server.Settings.NonZeroInitialWindowSize;
			connection.MaxChannelPacketLength = server.Settings.MaxPacketLength;
		}

		/// <summary>
		/// Returns the first key in server.Keys that matches algorithm and kind, so key order
		/// decides ties. Keys without a certificate match on exact KeyAlgorithm, with HasOpenSshCertificate
		/// separating SSH certificates from plain keys; keys that carry an X.509 certificate match
		/// only the X509Certificate kind, through HostKeyCertificateHelper.HasAlgorithm.
		/// </summary>
		private SshPrivateKey FindKey(SshHostKeyAlgorithm algorithm, KeyKind kind = KeyKind.Plain)
		{
			foreach (SshPrivateKey key in server.Keys)
			{
				Certificate certificate = key.Certificate;
				if (certificate == null)
				{
					if (key.KeyAlgorithm == algorithm)
					{
						if (kind == KeyKind.Plain)
						{
							if (!key.HasOpenSshCertificate)
							{
								return key;
							}
						}
						else if (kind == KeyKind.SshCertificate && key.HasOpenSshCertificate)
						{
							return key;
						}
					}
				}
				else if (kind == KeyKind.X509Certificate && HostKeyCertificateHelper.HasAlgorithm(certificate, algorithm))
				{
					return key;
				}
			}
			// For X.509 lookups, the keys in server.CertificateKeys are tried only after server.Keys finds
			// nothing.
			if (kind == KeyKind.X509Certificate)
			{
				foreach (SshPrivateKey key2 in server.CertificateKeys)
				{
					if (HostKeyCertificateHelper.HasAlgorithm(key2.Certificate, algorithm))
					{
						return key2;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Lists only entries that have a ServerSession attached, and returns an empty sequence
		/// after dispose.
		/// </summary>
		internal override IEnumerable<ServerSession> GetSessions()
		{
			ConcurrentDictionary<int, SessionStartEntry> concurrentDictionary = sessions;
			if (concurrentDictionary == null)
			{
				return Enumerable.Empty<ServerSession>();
			}
			return from entry in concurrentDictionary.Values
				select entry.Session into session
				where session != null
				select session;
		}

		/// <summary>
		/// Base disposal runs first, then the table is dropped under the lock; GetSessions and the
		/// cleanup in RunSessionAsync treat the null table as no sessions.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			lock (syncRoot)
			{
				sessions = null;
			}
		}

		protected override async Task DisposeAsyncCore()
		{
			await TaskUtils.ConfigureAwait(base.DisposeAsyncCore(), false);
			lock (syncRoot)
			{
				sessions = null;
			}
		}

		/// <summary>
		/// Signer for one key fixed to one algorithm id. The same key may back several ids, so
		/// GetHostKeySigner gives each id its own signer, and both methods pass that id to the key.
		/// </summary>
		private class HostKeySigner : IHostKeySigner
		{
			private readonly SshPrivateKey key;

			private readonly string algorithmId;

			public HostKeySigner(SshPrivateKey key, string algorithmId)
			{
				this.key = key;
				this.algorithmId = algorithmId;
			}

			public byte[] GetPublicKey()
			{
				return key.GetPublicKey(algorithmId);
			}

			public byte[] Sign(byte[] data)
			{
				return key.Sign(data, algorithmId, false);
			}
		}

		/// <summary>
		/// Callbacks shared by every connection of this host. GetParameters reads server.Settings on every
		/// call, so changed parameters reach later negotiations.
		/// </summary>
		private class SessionCallbacks : KeyExchangeProviderBase, ISessionHost
		{
			private readonly FileServer server;

			private readonly SshModuleHost host;

			public SessionCallbacks(FileServer server, SshModuleHost host)
			{
				this.server = server;
				this.host = host;
			}

			protected override SshParameters GetParameters()
			{
				return server.Settings.SshParameters;
			}

			public async Task<NegotiationResponse> GetPreNegotiationResponseAsync(ServerConnection connection, bool renegotiation)
			{
				ServerSession session = (ServerSession)connection.WrappingSession;
				return await TaskUtils.ConfigureAwait(server.OnPreNegotiationAsync(session, renegotiation), false);
			}

			/// <summary>
			/// Filters the offered algorithms, telling FilterKeyExchangeAlgorithms whether the Diffie-Hellman cache holds
			/// groups between MinimumDiffieHellmanKeySize and GetMaximumDiffieHellmanKeySize().
			/// </summary>
			public override string[] FilterKeyExchangeAlgorithms(string algorithms)
			{
				SshParameters sshParameters = GetParameters();
				bool available = server.Settings.DiffieHellmanParametersCache.HasKeySizeBetween(sshParameters.MinimumDiffieHellmanKeySize, sshParameters.GetMaximumDiffieHellmanKeySize());
				return sshParameters.FilterKeyExchangeAlgorithms(algorithms, available);
			}

			/// <summary>
			/// Key sizes are accepted only within the inclusive range MinimumDiffieHellmanKeySize
			/// to GetMaximumDiffieHellmanKeySize(); with a minimum of 2048, a request for 1024 returns false and default
			/// parameters.
			/// </summary>
			public override bool TryGetDiffieHellmanParameters(int keySize, out DiffieHellmanParameters parameters)
			{
				SshParameters sshParameters = GetParameters();
				if (keySize < sshParameters.MinimumDiffieHellmanKeySize || keySize > sshParameters.GetMaximumDiffieHellmanKeySize())
				{
					parameters = default(DiffieHellmanParameters);
					return false;
				}
				parameters = server.Settings.DiffieHellmanParametersCache.GetDiffieHellmanParameters(keySize);
				return true;
			}

			public override int[] GetDiffieHellmanKeySizes()
			{
				SshParameters sshParameters = GetParameters();
				return server.Settings.DiffieHellmanParametersCache.GetSupportedKeySizes(sshParameters.MinimumDiffieHellmanKeySize, sshParameters.GetMaximumDiffieHellmanKeySize());
			}

			/// <summary>
			/// Builds the host key algorithm list to offer. Each key, in Keys or held by a chain in
			/// Certificates, adds the ids it can sign with to a set and its algorithm to a flag set;
			/// certificate keys and certificate chains add their flags through PakAlgAddKeyAlg. GetHostKeyAlgorithms
			/// turns the flags into an ordered list, and only ids present in the set are kept.
			/// </summary>
			public override string[] GetHostKeyAlgorithms()
			{
				SshParameters parameters = GetParameters();
				SshHostKeyAlgorithm keyAlgorithms = SshHostKeyAlgorithm.None;
				SshHostKeyAlgorithm certificateAlgorithms = SshHostKeyAlgorithm.None;
				int certificateKeySize = 0;
				HashSet<string> hashSet = new HashSet<string>();
				foreach (SshPrivateKey key in server.Keys.Concat(server.CertificateKeys))
				{
					Certificate certificate = key.Certificate;
					string keyAlgorithmId = key.KeyAlgorithmId;
					switch (keyAlgorithmId)
					{
					default:
						hashSet.Add(key.KeyAlgorithmId);
						break;
					// A single plain RSA key enables the SHA-1 id and all the SHA-2 ids listed
					// here.
					case "ssh-rsa":
						hashSet.Add("ssh-rsa");
						hashSet.Add("rsa-sha2-256");
						hashSet.Add("rsa-sha2-512");
						hashSet.Add("ssh-rsa-sha256@ssh.com");
						hashSet.Add("ssh-rsa-sha384@ssh.com");
						hashSet.Add("ssh-rsa-sha512@ssh.com");
						break;
					case "x509v3-sign-rsa":
						hashSet.Add("x509v3-sign-rsa");
						hashSet.Add("x509v3-sign-rsa-sha256@ssh.com");
						// The 2048-bit id is added only when the certificate holds an RSA key of
						// at least 2048 bits.
						if (certificate != null && certificate.KeyAlgorithm == KeyAlgorithm.RSA && certificate.GetKeySize() >= 2048)
						{
							hashSet.Add("x509v3-rsa2048-sha256");
						}
						break;
					// An RSA OpenSSH certificate enables only the two SHA-2 certificate ids, not
					// its own key algorithm id.
					case "ssh-rsa-cert-v01@openssh.com":
						hashSet.Add("rsa-sha2-256-cert-v01@openssh.com");
						hashSet.Add("rsa-sha2-512-cert-v01@openssh.com");
						break;
					// The three spellings of each ML-DSA level are treated as one algorithm, so
					// any one of them enables all three.
					case "ssh-mldsa-44":
					case "mldsa-44":
					case "ssh-mldsa44":
						hashSet.Add("ssh-mldsa-44");
						hashSet.Add("mldsa-44");
						hashSet.Add("ssh-mldsa44");
						break;
					case "ssh-mldsa-65":
					case "mldsa-65":
					case "ssh-mldsa65":
						hashSet.Add("ssh-mldsa-65");
						hashSet.Add("mldsa-65");
						hashSet.Add("ssh-mldsa65");
						break;
					case "ssh-mldsa-87":
					case "mldsa-87":
					case "ssh-mldsa87":
						hashSet.Add("ssh-mldsa-87");
						hashSet.Add("mldsa-87");
						hashSet.Add("ssh-mldsa87");
						break;
					}
					if (certificate == null)
					{
						keyAlgorithms |= key.KeyAlgorithm;
					}
					else
					{
						PakAlgAddKeyAlg(certificate, ref certificateAlgorithms, ref certificateKeySize);
					}
				}
				foreach (CertificateChain chain in server.Certificates)
				{
					Certificate leafCertificate = chain.LeafCertificate;
					if (leafCertificate != null)
					{
						PakAlgAddKeyAlg(leafCertificate, ref certificateAlgorithms, ref certificateKeySize);
					}
				}
				// Example: with only a plain RSA key the set holds ssh-rsa and its SHA-2 ids; if
				// GetHostKeyAlgorithms returns ssh-ed25519, rsa-sha2-512, ssh-rsa, the loop drops ssh-ed25519 and
				// keeps the other two in that order. Because an id leaves the set on its first
				// match, a later duplicate is dropped as well.
				List<string> list = parameters.GetHostKeyAlgorithms(keyAlgorithms, certificateAlgorithms, certificateKeySize);
				for (int i = 0; i < list.Count; i++)
				{
					string item = list[i];
					if (!hashSet.Remove(item))
					{
						// The i-- makes the loop revisit the index that now holds the next item.
						list.RemoveAt(i--);
					}
				}
				return list.ToArray();
			}

			/// <summary>
			/// Adds the certificate's key algorithm to the flags. For RSA, keySize is overwritten,
			/// so the last RSA certificate seen wins. ECDSA and ML-DSA are told apart by the
			/// parameter identifier string, and an unlisted identifier or algorithm adds nothing.
			/// </summary>
			private static void PakAlgAddKeyAlg(Certificate certificate, ref SshHostKeyAlgorithm algorithms, ref int keySize)
			{
				switch (certificate.KeyAlgorithm)
				{
				case KeyAlgorithm.RSA:
					algorithms |= SshHostKeyAlgorithm.RSA;
					keySize = certificate.GetKeySize();
					break;
				case KeyAlgorithm.DSA:
					algorithms |= SshHostKeyAlgorithm.DSS;
					break;
				case KeyAlgorithm.ECDsa:
					switch (AlgorithmOids.GetParameterSetOid(certificate.GetPublicKey()))
					{
					case "1.2.840.10045.3.1.7":
						algorithms |= SshHostKeyAlgorithm.ECDsaNistP256;
						break;
					case "1.3.132.0.34":
						algorithms |= SshHostKeyAlgorithm.ECDsaNistP384;
						break;
					case "1.3.132.0.35":
						algorithms |= SshHostKeyAlgorithm.ECDsaNistP521;
						break;
					}
					break;
				case KeyAlgorithm.MLDsa:
					switch (AlgorithmOids.GetParameterSetOid(certificate.GetPublicKey()))
					{
					case "2.16.840.1.101.3.4.3.17":
						algorithms |= SshHostKeyAlgorithm.MLDsa44;
						break;
					case "2.16.840.1.101.3.4.3.18":
						algorithms |= SshHostKeyAlgorithm.MLDsa65;
						break;
					case "2.16.840.1.101.3.4.3.19":
						algorithms |= SshHostKeyAlgorithm.MLDsa87;
						break;
					}
					break;
				}
			}

			/// <summary>
			/// Returns null when no stored key matches; otherwise returns a signer bound to the
			/// requested id.
			/// </summary>
			public override IHostKeySigner GetHostKeySigner(string algorithmId)
			{
				SshPrivateKey hostKey = FindHostKey(algorithmId);
				if (hostKey == null)
				{
					return null;
				}
				return new HostKeySigner(hostKey, algorithmId);
			}

			/// <summary>
			/// Maps a negotiated algorithm id to a key algorithm and kind and delegates to FindKey.
			/// Ids with no explicit kind use KeyKind.Plain, and unknown ids return null.
			/// </summary>
			private SshPrivateKey FindHostKey(string algorithmId)
			{
				switch (algorithmId)
				{
				case "rsa-sha2-512":
					return host.FindKey(SshHostKeyAlgorithm.RSA, KeyKind.Plain);
				case "ssh-rsa-sha256@ssh.com":
				case "ssh-rsa-sha384@ssh.com":
				case "ssh-rsa-sha512@ssh.com":
				case "rsa-sha2-256":
					return host.FindKey(SshHostKeyAlgorithm.RSA);
				case "ssh-rsa":
					return host.FindKey(SshHostKeyAlgorithm.RSA, KeyKind.Plain);
				case "ssh-dss":
					return host.FindKey(SshHostKeyAlgorithm.DSS, KeyKind.Plain);
				case "x509v3-sign-rsa-sha256@ssh.com":
				case "x509v3-rsa2048-sha256":
				case "x509v3-sign-rsa":
					return host.FindKey(SshHostKeyAlgorithm.RSA, KeyKind.X509Certificate);
				case "x509v3-ecdsa-sha2-nistp256":
					return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP256, KeyKind.X509Certificate);
				case "x509v3-ecdsa-sha2-nistp384":
					return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP384, KeyKind.X509Certificate);
				case "x509v3-ecdsa-sha2-nistp521":
					return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP521, KeyKind.X509Certificate);
				case "x509v3-sign-dss":
					return host.FindKey(SshHostKeyAlgorithm.DSS, KeyKind.X509Certificate);
				case "ssh-ed25519":
					return host.FindKey(SshHostKeyAlgorithm.ED25519, KeyKind.Plain);
				case "ssh-mldsa-44":
				case "ssh-mldsa44":
				case "mldsa-44":
					return host.FindKey(SshHostKeyAlgorithm.MLDsa44, KeyKind.Plain);
				case "ssh-mldsa-65":
				case "ssh-mldsa65":
				case "mldsa-65":
					return host.FindKey(SshHostKeyAlgorithm.MLDsa65, KeyKind.Plain);
				case "ssh-mldsa-87":
				case "ssh-mldsa87":
				case "mldsa-87":
					return host.FindKey(SshHostKeyAlgorithm.MLDsa87, KeyKind.Plain);
				// The composite ids pass a combined flag value, so they match only a key whose
				// KeyAlgorithm equals that exact combination.
				case "ssh-mldsa44-ed25519":
					return host.FindKey(SshHostKeyAlgorithm.ED25519 | SshHostKeyAlgorithm.MLDsa44);
				case "ssh-mldsa87-p384":
					return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP384 | SshHostKeyAlgorithm.MLDsa87);
				case "x509v3-mldsa-44":
					return host.FindKey(SshHostKeyAlgorithm.MLDsa44, KeyKind.X509Certificate);
				case "x509v3-mldsa-65":
					return host.FindKey(SshHostKeyAlgorithm.MLDsa65, KeyKind.X509Certificate);
				case "x509v3-mldsa-87":
					return host.FindKey(SshHostKeyAlgorithm.MLDsa87, KeyKind.X509Certificate);
				case "ecdsa-sha2-nistp256":
					return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP256, KeyKind.Plain);
				case "ecdsa-sha2-nistp384":
					return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP384, KeyKind.Plain);
				case "ecdsa-sha2-nistp521":
					return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP521, KeyKind.Plain);
				case "ecdsa-sha2-1.3.132.0.10":
					return host.FindKey(SshHostKeyAlgorithm.ECDsaSecp256k1, KeyKind.Plain);
				case "rsa-sha2-512-cert-v01@openssh.com":
				case "rsa-sha2-256-cert-v01@openssh.com":
					return host.FindKey(SshHostKeyAlgorithm.RSA, KeyKind.SshCertificate);
				case "ssh-ed25519-cert-v01@openssh.com":
					return host.FindKey(SshHostKeyAlgorithm.ED25519, KeyKind.SshCertificate);
				case "ecdsa-sha2-nistp384-cert-v01@openssh.com":
					return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP384, KeyKind.SshCertificate);
				case "ecdsa-sha2-nistp521-cert-v01@openssh.com":
					return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP521, KeyKind.SshCertificate);
				case "ecdsa-sha2-nistp256-cert-v01@openssh.com":
					return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP256, KeyKind.SshCertificate);
				default:
					return null;
				}
			}

			/// <summary>
			/// Creates a new SshAuthenticationModule for each request, bound to this server, this host and the
			/// connection's session.
			/// </summary>
			IAuthenticationModule ISessionHost.CreateAuthenticationModule(ServerConnection connection, EndPoint endPoint, string service, string user)
			{
				ServerSession serverSession = (ServerSession)connection.WrappingSession;
				return new SshAuthenticationModule(server, host, serverSession, endPoint, service, user);
			}

			/// <summary>
			/// This same object also serves as the IKeyExchangeProvider for connections.
			/// </summary>
			IKeyExchangeProvider ISessionHost.GetKeyExchangeProvider()
			{
				return this;
			}
		}

		/// <summary>
		/// Kinds that FindKey distinguishes: Plain and SshCertificate keys have no X.509
		/// certificate and differ by HasOpenSshCertificate, while X509Certificate keys carry one.
		/// </summary>
		private enum KeyKind
		{
			Plain,
			X509Certificate,
			SshCertificate
		}
	}
}
