/*
 * Hosts the one FTP module of a server. Each accepted socket is screened, then wrapped in a FtpSession
 * connection and a ServerSession, and stored in a dictionary keyed by an increasing session id.
 * That dictionary is shared by the accept path, the close handler and the session enumeration, so
 * every access locks syncRoot. Login, authentication, validation and file system lookup hand the
 * session to the server and turn its results into simple tuples. Shutdown either passes each
 * session's close task to TaskUtils.FireAndForget without awaiting it, or awaits the closes one after another.
 */
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Net.Servers.Ftp;
using Rebex.Security.Certificates;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;


namespace dalvino
{
    internal class FtpModuleHost : ServerModuleHost
	{
		/// <summary>
		/// Static, so every host in the process draws from one counter; Interlocked.Increment gives
		/// concurrent accepts distinct ids starting at 1.
		/// </summary>
		private static int sessionCounter;
		private readonly Server server;
		private readonly Type serverType;
		private readonly FtpModule ftpModule;
		private readonly SslMode sslMode;
		private readonly object syncRoot;
		private readonly Dictionary<int, ServerSession> sessions;
		/// <summary>
		/// Set by the first successful Add, so any later module, even another FtpModule, is
		/// refused.
		/// </summary>
		private bool moduleBound;
		private FileServerSettings settings;

		public FileServerSettings FileSettings
		{
			get
			{
				return this.settings;
			}
			private set
			{
				this.settings = value;
			}
		}

		/// <summary>The server this host serves; its sessions raise its events and log through it.</summary>
		internal Server Server
		{
			get
			{
				return this.server;
			}
		}

		public FtpModuleHost(Server server, FtpModule ftpModule, SslMode sslMode) : base(server)
		{
			this.syncRoot = new object();
			this.server = server;
			this.ftpModule = ftpModule;
			this.sslMode = sslMode;
			this.serverType = server.GetType();
			this.sessions = new Dictionary<int, ServerSession>();
			this.FileSettings = (FileServerSettings)server.Settings;
		}

		/// <summary>
		/// Implicit mode always needs a certificate and None never does. In the remaining mode, one
		/// is needed when control protection is Required, or when it is Optional and data
		/// protection is Required; Optional control with Optional data gives false.
		/// </summary>
		public bool RequiresCertificate
		{
			get
			{
				bool result;
				if (this.sslMode == SslMode.Implicit)
				{
					result = true;
				}
				else
				{
					if (this.sslMode == SslMode.None)
					{
						result = false;
					}
					else
					{
						result = (this.FileSettings.FtpControlProtection == FtpProtection.Required || (this.FileSettings.FtpControlProtection == FtpProtection.Optional && this.FileSettings.FtpDataProtection == FtpProtection.Required));
					}
				}
				return result;
			}
		}

		protected internal override void Add(ServerModule module)
		{
			if (!(module is FtpModule))
			{
				throw new NotSupportedException("The " + module.Name + " module cannot be hosted as an FTP subsystem.");
			}
			if (this.moduleBound)
			{
				throw new NotSupportedException("Module of same kind is already bound.");
			}
			this.moduleBound = true;
			base.Add(module);
		}

		internal override void AcceptChannel(ISessionChannel channel, object state, EndPoint localEndPoint, EndPoint remoteEndPoint)
		{
			throw new NotSupportedException("FTP module host does not support custom channels.");
		}

		internal override void AcceptConnection(Socket socket, EndPoint localEndPoint, EndPoint remoteEndPoint)
		{
			// Only the socket's own endpoint objects are accepted; anything else is treated as a
			// custom socket and refused.
			if (socket.LocalEndPoint == localEndPoint && socket.RemoteEndPoint == remoteEndPoint)
			{
				this.AcceptSocket(socket);
				return;
			}
			throw new NotSupportedException("FTP module host does not support custom sockets.");
		}

		internal override void AcceptSocket(Socket socket)
		{
			// -1 means no id has been taken yet, and true means this method still owns the socket;
			// the finally block closes it unless ownership was passed on.
			int sessionId = -1;
			bool closeSocket = true;
			EndPoint remoteEndPoint;
			FtpSession connection;
			ServerSession serverSession;
			try
			{
				remoteEndPoint = socket.RemoteEndPoint;
				this.server.Log(LogLevel.Debug, "Accepted FTP connection from {0}.", new object[]
				{
					remoteEndPoint
				});
				if (!(remoteEndPoint is IPEndPoint))
				{
					this.server.Log(LogLevel.Debug, "Rejecting FTP connection from {0} (no IP endpoint).", new object[]
					{
						remoteEndPoint
					});
					return;
				}
				string message;
				int extra;
				object context;
				// A false result rejects the client. With a message, a 421 reply carrying it is
				// written before closing; without one, the finally block simply closes the socket.
				if (!this.server.OnConnecting(socket.LocalEndPoint, remoteEndPoint, out context, out message, out extra))
				{
					if (string.IsNullOrEmpty(message))
					{
						this.server.Log(LogLevel.Debug, "Rejecting FTP connection from {0}.", new object[]
						{
							remoteEndPoint
						});
					}
					else
					{
						if (this.server.IsLogEnabled(LogLevel.Debug))
						{
							// Line breaks are replaced with spaces so the logged message stays on
							// one line.
							this.server.Log(LogLevel.Debug, "Rejecting FTP connection from {0} ({1}).", new object[]
							{
								remoteEndPoint,
								message.Replace("\r\n", " ").Replace("\n", " ")
							});
						}
						ArraySegment<byte> buffer = FtpReplyEncoder.Encode("421", message, this.FileSettings.FtpEncoding);
						// The asynchronous write now owns the socket and closes it when the write
						// task ends, so the finally block must not close it first.
						closeSocket = false;
						TaskUtils.ForceSynchronous(TaskUtils.ContinueWith(SocketHelper.SendAllAsync(socket, buffer), task => socket.Close()));
					}
					return;
				}
				// Takes the server certificates, plus chains from key certificates whose thumbprint
				// is not among them already.
				List<CertificateChain> list = new List<CertificateChain>();
				foreach (CertificateChain item in this.server.Certificates)
				{
					list.Add(item);
				}
				foreach (SshPrivateKey privateKey in this.server.Keys)
				{
					Certificate certificate = privateKey.Certificate;
					if (certificate != null && !this.server.HasCertificate(certificate.Thumbprint))
					{
						CertificateChain certificateChain = privateKey.GetCertificateChain();
						if (certificateChain != null)
						{
							list.Add(certificateChain);
						}
					}
				}
				// The connection is dropped before a session id is taken, so refused clients use
				// up no ids.
				if (this.RequiresCertificate && list.Count == 0)
				{
					this.server.Log(LogLevel.Error, "Rejecting FTP connection from {0} (no server certificate, TLS_mode={1}, control_protection={2}, data_protection={3}).", new object[]
					{
						remoteEndPoint,
						this.sslMode,
						this.FileSettings.FtpControlProtection,
						this.FileSettings.FtpDataProtection
					});
					return;
				}
				sessionId = Interlocked.Increment(ref FtpModuleHost.sessionCounter);
				connection = new FtpSession(this, sessionId, socket, this.sslMode, list.ToArray(), message);
				serverSession = new ServerSession(connection);
				serverSession.Context = context;
				connection.SetServerSession(serverSession);
				// The session is registered before ownership is released, so the close handler can
				// always find it.
				lock (this.syncRoot)
				{
					this.sessions.Add(sessionId, serverSession);
				}
				closeSocket = false;
			}
			catch (Exception ex)
			{
				// If the failure came before the increment, the id is still -1; removing a key
				// that is not there does nothing.
				lock (this.syncRoot)
				{
					this.sessions.Remove(sessionId);
				}
				this.server.Log(LogLevel.Info, "Error while initializing session: {0}", new object[]
				{
					ex
				});
				return;
			}
			finally
			{
				if (closeSocket)
				{
					socket.Close();
				}
			}
			// Kept outside the first try so that a failure here is reported against the session
			// through OnError. The close handler is attached before Start is called.
			try
			{
				this.server.LogFtp(LogLevel.Info, this.serverType, sessionId, "Started on connection from {0}.", new object[]
				{
					remoteEndPoint
				});
				connection.LogWriter = this.server.LogWriter;
				connection.Closed += this.OnConnectionClosed;
				connection.Start();
			}
			catch (Exception ex)
			{
				lock (this.syncRoot)
				{
					this.sessions.Remove(sessionId);
				}
				this.server.OnError(serverSession, this.serverType, ex);
			}
		}

		private void OnConnectionClosed(object sender, ValueEventArgs<Exception> e)
		{
			FtpSession connection = (FtpSession)sender;
			lock (this.syncRoot)
			{
				// Removing the id first makes the rest run at most once per connection; later
				// calls, or a session already removed after a start failure, return here.
				if (!this.sessions.Remove(connection.Id))
				{
					return;
				}
			}
			ServerSession serverSession = (ServerSession)connection.WrappingSession;
			if (e.Value != null)
			{
				this.server.OnError(serverSession, this.serverType, e.Value);
			}
			this.server.LogFtp(LogLevel.Info, this.serverType, connection.Id, "Closed connection from {0}.", new object[]
			{
				serverSession.ClientEndPoint
			});
			this.server.OnDisconnect(serverSession);
		}

		internal async Task<Tuple<bool, ServerUser, string>> BeginLoginAsync(ServerSession session, string userName)
		{
			Server.PreAuthenticationResponse result = await TaskUtils.ConfigureAwait<Server.PreAuthenticationResponse>(this.server.OnPreAuthenticationAsync(session, userName), false);
			// A null result (a failed handler) refuses the login.
			AuthenticationMethods methods = result?.AllowedMethods ?? AuthenticationMethods.None;
			ServerUser user = result?.User;
			// The first value is true when the server returned a user or the returned methods
			// include Password; the third carries the server's message.
			return new Tuple<bool, ServerUser, string>(user != null || (methods & AuthenticationMethods.Password) != 0, user, result?.CustomMessage);
		}

		internal async Task<Tuple<ServerUser, string>> AuthenticateAsync(ServerSession session, string userName, string password)
		{
			bool allowPartial = false;
			Server.AuthenticationCredentials credentials = new Server.AuthenticationCredentials(password);
			Server.AuthenticationResponse result = await TaskUtils.ConfigureAwait<Server.AuthenticationResponse>(this.server.OnAuthenticationAsync(session, userName, credentials, allowPartial), false);
			// A null result (a failed handler) counts as a failed attempt.
			ServerUser user = result?.User;
			bool isPartial = result?.ChangePassword ?? false;
			// A partial success counts as a failure: the user is cleared, so the attempt is logged
			// and returned as failed.
			if (user != null && isPartial)
			{
				this.server.LogFtp(LogLevel.Info, this.serverType, session.Id, "Partial authentication not supported for FTP.", new object[]
				{
					userName
				});
				user = null;
			}
			if (user != null)
			{
				this.server.LogFtp(LogLevel.Info, this.serverType, session.Id, "Authentication for '{0}' succeeded.", new object[]
				{
					userName
				});
			}
			else
			{
				this.server.LogFtp(LogLevel.Info, this.serverType, session.Id, "Authentication for '{0}' failed.", new object[]
				{
					userName
				});
			}
			return new Tuple<ServerUser, string>(user, result?.CustomMessage);
		}

		internal async Task<Tuple<bool, string>> ValidateAsync(ServerSession session, string first, string second, string third)
		{
			return await TaskUtils.ConfigureAwait<Tuple<bool, string>>(this.server.OnChangePasswordAsync(session, first, second, third), false);
		}

		internal IServerContext CreateSessionHandler(ServerSession session, ServerUser user)
		{
			return new ServerContext(this.server, this.ftpModule, this, session, user);
		}

		internal IFileStreamProvider GetFileSystem(ServerSession session, ServerUser user, IServerContext handler)
		{
			// Only a FileServerUser on a FileServer gets its own file system, which must exist and
			// have a root "/". Any other pairing gets a new EmptyFileSystem.
			FileServerUser fileServerUser = user as FileServerUser;
			FileServer fileServer = this.server as FileServer;
			if (fileServerUser != null && fileServer != null)
			{
				IFileStreamProvider fileSystem = fileServerUser.GetSessionFileSystem(fileServer, session, handler);
				if (fileSystem == null)
				{
					throw new FtpSessionException("File system not available.", false);
				}
				if (fileSystem.GetItemInfo("/") == null)
				{
					throw new FtpSessionException("Virtual root directory does not exist.", false);
				}
				return fileSystem;
			}
			else
			{
				return new EmptyFileSystem();
			}
		}

		/// <summary>
		/// Returns an array copied under the lock, so callers can loop while closing sessions
		/// remove themselves from the dictionary.
		/// </summary>
		internal override IEnumerable<ServerSession> GetSessions()
		{
			IEnumerable<ServerSession> result;
			lock (this.syncRoot)
			{
				ServerSession[] array = new ServerSession[this.sessions.Count];
				this.sessions.Values.CopyTo(array, 0);
				result = array;
			}
			return result;
		}

		internal override void CloseSessions()
		{
			foreach (ServerSession serverSession in this.GetSessions())
			{
				TaskUtils.FireAndForget(serverSession.CloseAsync());
			}
		}

		internal override async Task CloseSessionsAsync()
		{
			foreach (ServerSession serverSession in this.GetSessions())
			{
				await TaskUtils.ConfigureAwait(serverSession.CloseAsync(), false);
			}
		}
	}
}
