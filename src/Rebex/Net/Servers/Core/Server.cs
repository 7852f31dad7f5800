/*
 * Runs the core of a file transfer server. It keeps a case-insensitive user table, SSH keys and
 * certificate chains, and maps each bound IP endpoint to one TCP listener whose UserState is the
 * module host serving that endpoint. Bind and Unbind add or remove modules on those listeners: the
 * first bind to an endpoint creates its listener and host, and the last unbind closes them unless
 * the host is kept alive. Start and Stop, in sync and async forms, make keys and certificates
 * read-only while running, check that the needed keys, certificates and bindings exist, and start
 * or stop every listener, rolling back a partial start. Session code calls the internal On...
 * methods, which run the optional public event handlers, await any task a handler leaves in its
 * args, and turn handler exceptions into logged errors and refusing results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Net;
using dalvino;

namespace Rebex.Net.Servers.Core
{
	/// <summary>
	/// Generic file transfer server.
	/// </summary>
	public class Server : IDisposable
	{
		/// <summary>
		/// Guards isRunning, isDisposed, the read-only flags of keys and certificates, and the
		/// handover of endpoints and moduleHosts to null on disposal.
		/// </summary>
		readonly object lock_sync;
		/// <summary>
		/// Sequence number taken from serverCount; it is written as the source ID of every
		/// server-level log entry.
		/// </summary>
		readonly int id;

		/// <summary>
		/// Null disables logging. The log methods read it without the lock, so a change takes
		/// effect on their next call.
		/// </summary>
		ILogWriter log;

		ServerSettings settings;

		readonly SshPrivateKeyCollection keys;
		readonly CertificateChainCollection certificates;

		/// <summary>
		/// Keyed by user name with ordinal case-insensitive comparison, so "Alice" and "alice" are
		/// one entry. Default password authentication looks users up here directly.
		/// </summary>
		readonly Dictionary<string, ServerUser> users;
		/// <summary>
		/// Public view over the same users dictionary, handed to callers and to event handlers.
		/// </summary>
		readonly ServerUserCollection userCollection;

		/// <summary>
		/// Gets one entry appended for every successful bind.
		/// </summary>
		readonly List<ServerModule> modules;

		/// <summary>
		/// One listener per IP endpoint, and each listener's UserState holds the ServerModuleHost
		/// that serves it. Dispose sets this field to null.
		/// </summary>
		ConcurrentDictionary<IPEndPoint, RbxTcpListener> endpoints;

		readonly BindingCollection bindingCollection;

		/// <summary>
		/// Hosts that own an endpoint. This is null after disposal, which makes AddModuleHost throw
		/// and makes GetSessions yield nothing.
		/// </summary>
		ArrayIndexer<ServerModuleHost> moduleHosts;

		bool isRunning;
		bool isDisposed;

		/// <summary>
		/// Shared by all instances and incremented atomically, so IDs start at 1 and differ between
		/// servers in one process.
		/// </summary>
		static int serverCount;

		/// <summary>
		/// Initializes a new instance of the <see cref="Server"/> class.
		/// </summary>
		public Server()
		{
			this.id = Interlocked.Increment(ref serverCount);

			this.lock_sync = new object();

			this.users = new Dictionary<string, ServerUser>(StringComparer.OrdinalIgnoreCase);
			this.userCollection = new ServerUserCollection(this.users);

			this.keys = new SshPrivateKeyCollection();
			this.certificates = new CertificateChainCollection();

			this.endpoints = new ConcurrentDictionary<IPEndPoint, RbxTcpListener>();

			this.bindingCollection = new BindingCollection();

			this.modules = new List<ServerModule>();
			this.moduleHosts = new ArrayIndexer<ServerModuleHost>();

			this.settings = new ServerSettings();
		}

		/// <summary>
		/// Gets the unique ID of the <see cref="Server"/> instance.
		/// </summary>
		internal int Id
		{
			get { return id; }
		}

		/// <summary>
		/// Outputs an exception from handler.
		/// </summary>
		internal void OnHandlerException(Exception exception, string eventName)
		{
			Log(LogLevel.Error, "Error occurred in custom {0} event handler: {1}", eventName, exception);
		}

		/// <summary>
		/// Always accepts, with no message and reason 0. The session and isSsh arguments are not
		/// used here. Being virtual, a derived server can supply its own pre-negotiation decision.
		/// </summary>
		internal virtual Task<PreNegotiationResponse> OnPreNegotiationAsync(ServerSession session, bool isSsh)
		{
			return TaskEx.FromResult(new PreNegotiationResponse(true));
		}

		/// <summary>
		/// Occurs before authentication.
		/// </summary>
		public event EventHandler<PreAuthenticationEventArgs> PreAuthentication;

		/// <summary>
		/// With no handler, the allowed methods come from settings and the SSH filter is Any, with
		/// GssapiWithMic added when settings allow keyboard-interactive or GSSAPI. With a handler,
		/// the args carry the settings' methods in, and the accepted methods, user, filter, message
		/// and context are read back out after the handler and its task finish.
		/// </summary>
		internal async Task<PreAuthenticationResponse> OnPreAuthenticationAsync(ServerSession session, string username)
		{
			ServerUser user = null;
			AuthenticationMethods allowedAuthMethods = settings.AllowedAuthenticationMethods;
			SshAuthenticationMethod authMethodFilter = SshAuthenticationMethod.None;
			string customMessage = null;

			var handler = this.PreAuthentication;
			if (handler == null)
			{
				authMethodFilter = SshAuthenticationMethod.Any;

				if ((allowedAuthMethods & (AuthenticationMethods.InteractiveKeyboard |
										   AuthenticationMethods.GssapiWithMic)) != 0)
				{
					authMethodFilter |= SshAuthenticationMethod.GssapiWithMic;
				}
			}
			else
			{
				var e = new PreAuthenticationEventArgs(username, session, userCollection, allowedAuthMethods);

				// Only the synchronous handler call runs inside the session scope. Awaiting e.Task
				// below happens outside it.
				using (session.SetCurrent())
				{
					try
					{
						handler(this, e);
					}
					catch (Exception ex)
					{
						OnHandlerException(ex, nameof(PreAuthentication));
						// When the handler throws synchronously, the response allows no methods,
						// has no filter and has no user.
						return new PreAuthenticationResponse(AuthenticationMethods.None, SshAuthenticationMethod.None, null, null);
					}
				}

				// A handler may start asynchronous work and store it in e.Task. The args are read
				// only after that task completes, so the handler can fill them in later.
				Task handlerTask = e.Task;
				if (handlerTask != null)
				{
					try
					{
						await TaskUtils.ConfigureAwait(handlerTask, false);
					}
					catch (Exception ex)
					{
						OnHandlerException(ex, nameof(PreAuthentication));
						// When the handler's task faults, the result is null instead of a response
						// object.
						return null;
					}
				}

				allowedAuthMethods = e.AcceptedMethods;
				user = e.acceptedUser;
				authMethodFilter = e.SshAuthMethod;
				customMessage = e.CustomMessage;
				// The session context is replaced with whatever the args hold after the handler
				// ran.
				session.Context = e.Context;
			}

			return new PreAuthenticationResponse(allowedAuthMethods, authMethodFilter, user, customMessage);
		}

		/// <summary>
		/// Occurs during authentication
		/// </summary>
		public event EventHandler<AuthenticationEventArgs> Authentication;

		/// <summary>
		/// Processes the Authentication event.
		/// </summary>
		/// <returns>The authentication result; null if the custom handler failed.</returns>
		internal async Task<AuthenticationResponse> OnAuthenticationAsync(ServerSession session, string username, AuthenticationCredentials method, bool changePassword)
		{
			// Without a handler, the user table is checked: an entry with this name whose
			// CheckPassword accepts method.Password authenticates, and otherwise user stays null.
			// A password change request is dropped on that path. With a handler, the user,
			// context, change flag and message all come from the args once the handler and its
			// task are done.
			ServerUser user = null;
			object sessionContext = session.Context;
			string customMessage = null;

			var handler = this.Authentication;
			if (handler == null)
			{
				// default authentication
				this.users.TryGetValue(username, out user);
				// For example, with "bob" stored, a login as "BOB" finds the entry because lookups
				// ignore case. A wrong password then resets user to null, which
				// AuthenticationResponse reports as not authenticated.
				if ((user != null) && (!user.CheckPassword(method.Password)))
				{
					user = null;
				}

				// password changes are not supported
				changePassword = false;
			}
			else
			{
				var e = new AuthenticationEventArgs(username, session, userCollection, method, changePassword);

				using (session.SetCurrent())
				{
					try
					{
						handler(this, e);
					}
					catch (Exception ex)
					{
						OnHandlerException(ex, nameof(Authentication));
						// Null here, and also when the handler task faults, stands for a failed
						// handler rather than a refused login.
						return null;
					}
				}

				Task handlerTask = e.Task;
				if (handlerTask != null)
				{
					try
					{
						await TaskUtils.ConfigureAwait(handlerTask, false);
					}
					catch (Exception ex)
					{
						OnHandlerException(ex, nameof(Authentication));
						return null;
					}
				}

				user = e.acceptedUser;
				sessionContext = e.Context;
				changePassword = e.AcceptingPartially;
				customMessage = e.CustomMessage;
			}

			// Written on both paths. On the default path this writes the session's own context
			// back unchanged.
			session.Context = sessionContext;
			// IsAuthenticated on the response is true only when user is non-null and no password
			// change is pending.
			return new AuthenticationResponse(user, changePassword, customMessage);
		}

		/// <summary>
		/// Occurs when password is being changed.
		/// </summary>
		/// <seealso cref="Authentication"/>
		public event EventHandler<ChangePasswordEventArgs> ChangePassword;

		/// <summary>
		/// Without a ChangePassword handler, a change is always refused with a fixed message. With
		/// one, the result pairs pcea.SaveChange, the handler's decision to keep the new password,
		/// with its custom message. A handler that throws synchronously refuses the change with no
		/// message.
		/// </summary>
		internal async Task<Tuple<bool, string>> OnChangePasswordAsync(ServerSession session, string username, string oldPassword, string newPassword)
		{
			// process only if changing password is allowed
			var handler = ChangePassword;
			if (handler != null)
			{
				var pcea = new ChangePasswordEventArgs(username, session, userCollection, oldPassword, newPassword);

				using (session.SetCurrent())
				{
					try
					{
						handler(this, pcea);
					}
					catch (Exception ex)
					{
						OnHandlerException(ex, nameof(ChangePassword));
						return new Tuple<bool, string>(false, null);
					}
				}

				Task handlerTask = pcea.Task;
				if (handlerTask != null)
				{
					try
					{
						await TaskUtils.ConfigureAwait(handlerTask, false);
					}
					catch (Exception ex)
					{
						OnHandlerException(ex, nameof(ChangePassword));
						return null;
					}
				}

				session.Context = pcea.Context;

				return new Tuple<bool, string>(pcea.Accepted, pcea.CustomMessage);
			}
			return new Tuple<bool, string>(false, "Password changing not allowed.");
		}

		/// <summary>
		/// Occurs when a client is connecting to the server.
		/// </summary>
		public event EventHandler<ConnectingEventArgs> Connecting;

		/// <summary>
		/// Runs the Connecting handler synchronously and without a session scope, because no
		/// session exists yet. The return value is the accept decision, and the out values carry a
		/// context, a message and a reason code. No handler means accept with null outputs and
		/// reason 0. A throwing handler means reject with those same empty outputs.
		/// </summary>
		internal bool OnConnecting(EndPoint localEndPoint, EndPoint remoteEndPoint, out object context, out string customMessage, out int reason)
		{
			var handler = Connecting;
			if (handler != null)
			{
				var e = new ConnectingEventArgs(remoteEndPoint, localEndPoint);
				try
				{
					handler(this, e);
				}
				catch (Exception ex)
				{
					OnHandlerException(ex, nameof(Connecting));
					context = null;
					customMessage = null;
					reason = 0;
					return false;
				}

				context = e.Context;
				customMessage = e.CustomMessage;
				reason = e.Reason;
				return e.Accept;
			}

			context = null;
			customMessage = null;
			reason = 0;
			return true;
		}

		/// <summary>
		/// Occurs just before a client is disconnected from the server.
		/// </summary>
		public event EventHandler<DisconnectedEventArgs> Disconnected;

		/// <summary>
		/// Handler exceptions are logged and kept from reaching the caller, so one faulty
		/// Disconnected handler cannot interrupt the disconnect path that calls this.
		/// </summary>
		internal void OnDisconnect(ServerSession session)
		{
			var d = Disconnected;
			if (d != null)
			{
				var ev = new DisconnectedEventArgs(session);
				using (session.SetCurrent())
				{
					try
					{
						d(this, ev);
					}
					catch (Exception ex)
					{
						OnHandlerException(ex, nameof(Disconnected));
					}
				}
			}
		}

		/// <summary>
		/// Occurs when an unexpected error occurs.
		/// </summary>
		public event EventHandler<ErrorEventArgs> ErrorOccurred;

		/// <summary>
		/// Processes the ErrorOccurred event.
		/// </summary>
		/// <param name="session">Session in which the error occurred.</param>
		/// <param name="sender">Type that the error occurred in.</param>
		/// <param name="ex">Occurred error.</param>
		internal void OnError(ServerSession session, Type sender, Exception ex)
		{
			// The error is logged first: a SocketException is logged with its detailed message,
			// and anything else with the full exception text. ErrorOccurred is raised after that.
			// The outer empty catch keeps any failure here, logging included, from escaping the
			// error path.
			try
			{
				var se = ex as SocketException;
				if (se != null)
				{
					Log(LogLevel.Error, sender, session.Id, "Socket error: {0}", se.DetailedMessage());
				}
				else
				{
					Log(LogLevel.Error, sender, session.Id, "{0}", ex);
				}

				var eOccurred = ErrorOccurred;
				if (eOccurred != null)
				{
					var info = new ErrorEventArgs(session, sender, ex);
					using (session.SetCurrent())
					{
						try
						{
							eOccurred(this, info);
						}
						catch (Exception e)
						{
							OnHandlerException(e, nameof(ErrorOccurred));
						}
					}
				}
			}
			catch {}
		}

		internal bool IsLogEnabled(LogLevel level)
		{
			// Copies log to a local so the null test and the Level read use the same writer even
			// if LogWriter changes meanwhile. An entry passes when its level is at or above the
			// writer's Level.
			var logWriter = log;
			return logWriter != null && logWriter.Level <= level;
		}

		/// <summary>
		/// Writes server-wide entries, with this server's id as the ID and "Server" as the source.
		/// </summary>
		internal void Log(LogLevel level, string message)
		{
			if (log != null && log.Level <= level)
			{
				log.Write(level, GetType(), id, "Server", message);
			}
		}

		internal void Log(LogLevel level, string format, object arg0)
		{
			// Level is tested before string.Format, so disabled levels skip formatting. The inner
			// call tests it again.
			if (log != null && log.Level <= level)
			{
				Log(level, string.Format(format, arg0));
			}
		}

		internal void Log(LogLevel level, string format, params object[] args)
		{
			if (log != null && log.Level <= level)
			{
				Log(level, string.Format(format, args));
			}
		}

		/// <summary>
		/// Prefixes the session number: session 7 with message "closed" is written as "Session 7:
		/// closed". The ID passed to the writer is still the server's id, not the session's.
		/// </summary>
		internal void Log(LogLevel level, Type type, int sessionId, string message)
		{
			if (log != null && log.Level <= level)
			{
				log.Write(level, type, id, "Server", string.Format("Session {0}: {1}", sessionId, message));
			}
		}

		internal void Log(LogLevel level, Type type, int sessionId, string format, params object[] args)
		{
			if (log != null && log.Level <= level)
			{
				Log(level, type, sessionId, string.Format(format, args));
			}
		}

		/// <summary>
		/// Same as the session overload but with an "FtpSession" prefix. It reads log once into a
		/// local.
		/// </summary>
		internal void LogFtp(LogLevel level, Type type, int sessionId, string message)
		{
			var logWriter = log;
			if (logWriter != null && logWriter.Level <= level)
			{
				logWriter.Write(level, type, id, "Server", string.Format("FtpSession {0}: {1}", sessionId, message));
			}
		}

		internal void LogFtp(LogLevel level, Type type, int sessionId, string format, params object[] args)
		{
			var logWriter = log;
			if (logWriter != null && logWriter.Level <= level)
			{
				LogFtp(level, type, sessionId, string.Format(format, args));
			}
		}

		/// <summary>
		/// Unlike the other overloads, this passes the session ID, not the server ID, as the
		/// writer's ID, together with a caller-chosen source. Message is always run through
		/// string.Format, so literal braces in it must be doubled even when args is empty.
		/// </summary>
		internal void LogWithSource(LogLevel level, Type type, int sessionId, string source, string message, params object[] args)
		{
			if (log != null && log.Level <= level)
			{
				log.Write(level, type, sessionId, source, string.Format(message, args));
			}
		}

		/// <summary>
		/// Gets or sets log writer.
		/// </summary>
		/// <remarks>
		/// LogWriter can be set to null to disable logging.
		/// </remarks>
		public ILogWriter LogWriter
		{
			get { return this.log; }
			set { this.log = value; }
		}

		internal void AddModuleHost(ServerModuleHost moduleHost)
		{
			// Reads the field once. Null means the server has been disposed, and adding a host
			// then fails.
			var mh = this.moduleHosts;
			if (mh != null)
			{
				mh.Add(moduleHost);
			}
			else
			{
				throw new InvalidOperationException("Unable to add server module host.");
			}
		}

		internal void RemoveModuleHost(ServerModuleHost moduleHost)
		{
			var mh = this.moduleHosts;
			// After disposal the removal is skipped without error. Removing a host that is not in
			// the list throws.
			if (mh != null && !mh.Remove(moduleHost))
			{
				throw new InvalidOperationException("Unable to remove server module host.");
			}
		}

		/// <summary>
		/// Determines whether the server has been started.
		/// </summary>
		/// <value><c>true</c> if the server has been started and running; otherwise, <c>false</c>.</value>
		public bool IsRunning
		{
			// Read under lock_sync so it sees the flag as last set by Start, Stop or Dispose.
			get { lock (this.lock_sync) { return this.isRunning; } }
		}

		/// <summary>
		/// Gets or sets the server's settings.
		/// </summary>
		/// <value>The server's settings.</value>
		/// <exception cref="ArgumentNullException">Thrown if value is null.</exception>
		public ServerSettings Settings
		{
			get { return this.settings; }
			internal set
			{
				// Settings can never become null, so code that reads Settings.* needs no null
				// test.
				if (value == null)
				{
					throw new ArgumentNullException(nameof(value));
				}
				this.settings = value;
			}
		}

		/// <summary>
		/// Gets the server's list of users.
		/// </summary>
		/// <value>The users.</value>
		public ServerUserCollection Users
		{
			get { return userCollection; }
		}

		/// <summary>
		/// Hands internal code the raw case-insensitive dictionary, bypassing ServerUserCollection.
		/// </summary>
		internal IDictionary<string, ServerUser> UsersInternal
		{
			get { return users; }
		}

		/// <summary>
		/// Gets the server's SSH private keys.
		/// </summary>
		/// <value>The keys.</value>
		/// <remarks>
		/// This collection cannot be modified while the server is running.
		/// </remarks>
		public ICollection<SshPrivateKey> Keys
		{
			get { return keys; }
		}

		/// <summary>
		/// Gets the server certificate collection.
		/// </summary>
		/// <value>The certificates.</value>
		/// <remarks>
		/// This collection cannot be modified while the server is running.
		/// </remarks>
		public ICollection<CertificateChain> Certificates
		{
			get { return certificates; }
		}

		internal IEnumerable<SshPrivateKey> CertificateKeys
		{
			get { return certificates.Keys; }
		}

		internal bool HasCertificate(string thumbprint)
		{
			return certificates.ContainsThumbprint(thumbprint);
		}

		internal bool HasKeyAlgorithm(string name)
		{
			return certificates.ContainsThumbprint(name);
		}

		/// <summary>
		/// Gets a collection of modules that this server contains.
		/// </summary>
		/// <value>The <see cref="ServerModule"/>s.</value>
		public IEnumerable<ServerModule> Modules { get { return modules; } }

		/// <summary>
		/// Gets a collection of bindings for this server.
		/// </summary>
		/// <value>The <see cref="Binding"/>s.</value>
		/// <remarks>
		/// <para>
		/// A binding consists of a module and an endpoint.
		/// </para>
		/// </remarks>
		public BindingCollection Bindings { get { return bindingCollection; } }

		/// <summary>
		/// Gets a collection of sessions that are currently active.
		/// </summary>
		/// <value>The <see cref="ServerSession"/>s.</value>
		/// <remarks>
		/// <para>
		/// Active session is one that is not disconnected.
		/// </para>
		/// </remarks>
		public IEnumerable<ServerSession> Sessions
		{
			get
			{
				// Lazily enumerated: sessions are read from the hosts as the caller iterates, not
				// captured when the property is read.
				return GetSessions(activeSession);
			}
		}

		/// <summary>
		/// Created once and reused by every Sessions enumeration. It keeps sessions in every state
		/// except Disconnected.
		/// </summary>
		static readonly Func<ServerSession, bool> activeSession = (session) => session.State != SessionState.Disconnected;

		/// <summary>
		/// Starts the <see cref="Server"/> asynchronously.
		/// </summary>
		public async Task StartAsync()
		{
			// Order matters here. StartInternal rejects a disposed or already running server.
			// StartCore then marks the server running and freezes keys and certificates before
			// validating, so any later failure has to undo those flags below. Listeners start one
			// at a time. If one fails, the listeners already active are stopped, the flags are
			// restored, and the captured error is rethrown.
			StartInternal();

			bool started;
			Exception error = null;
			try
			{
				StartCore();
				foreach (var listener in endpoints.Values)
				{
					await TaskUtils.ConfigureAwait(StartListenerAsync(listener), false);
				}
				started = true;
				Log(LogLevel.Info, "Server started.");
			}
			catch (Exception ex)
			{
				error = ex;
				Trace.WriteLine(ex);
				started = false;
			}

			if (started)
			{
				return;
			}

			// Rollback stops only the listeners that became active. Stop errors are only traced,
			// so the original start error is the one the caller sees.
			foreach (var listener in endpoints.Values)
			{
				try
				{
					if (listener.Active)
					{
						await TaskUtils.ConfigureAwait(StopListenerAsync(listener), false);
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
				}
			}

			lock (lock_sync)
			{
				this.isRunning = false;
				keys.IsReadOnly = false;
				certificates.IsReadOnly = false;
			}

			throw error;
		}

		/// <summary>
		/// Starts the <see cref="Server"/> synchronously reusing the calling thread.
		/// </summary>
		public void Start()
		{
			// Follows the same sequence as StartAsync but blocks on each listener. The finally
			// block rolls back on failure and lets the original exception keep propagating.
			StartInternal();

			bool started = false;
			try
			{
				StartCore();
				foreach (var binding in endpoints.Values)
				{
					TaskUtils.ForceSynchronous(StartListenerAsync(binding));
				}
				started = true;
				Log(LogLevel.Info, "Server started.");
			}
			finally
			{
				if (!started)
				{
					foreach (var binding in endpoints.Values)
					{
						if (binding.Active)
						{
							TaskUtils.ForceSynchronous(StopListenerAsync(binding));
						}
					}
					lock (lock_sync)
					{
						this.isRunning = false;
						keys.IsReadOnly = false;
						certificates.IsReadOnly = false;
					}
				}
			}

		}

		/// <summary>
		/// Part of starting the server executed synchronously.
		/// </summary>
		private void StartInternal()
		{
			// Rejects a disposed server and a second start. The running flag itself is set later,
			// in StartCore.
			lock (lock_sync)
			{
				CheckDisposed();

				if (isRunning)
					throw new InvalidOperationException("Server has already been started.");
			}
		}

		/// <summary>
		/// Marks the server as running and checks that it can be started.
		/// </summary>
		private void StartCore()
		{
			try
			{
				// A StartupCheck failure is rethrown as InvalidOperationException carrying only
				// its message.
				StartupCheck.Verify(StartupEnvironment.Get());
			}
			catch (StartupCheckException ex)
			{
				throw new InvalidOperationException(ex.Message);
			}

			lock (lock_sync)
			{
				isRunning = true;
				keys.IsReadOnly = true;
				certificates.IsReadOnly = true;

				// Requirements depend on each listener's host type. An SshModuleHost needs an SSH
				// key, either in Keys or inside a certificate chain. An FtpModuleHost using TLS
				// needs a certificate, either in Certificates or attached to a key. For example,
				// one SSH binding with an empty Keys collection and no key-bearing certificate
				// hits the first throw below.
				bool needsKeys = false;
				bool needsCertificates = false;
				foreach (var listener in endpoints.Values)
				{
					if (listener.UserState is SshModuleHost)
					{
						needsKeys = true;
					}

					var ftpHost = listener.UserState as FtpModuleHost;
					if (ftpHost != null && ftpHost.RequiresCertificate)
					{
						needsCertificates = true;
					}
				}

				if (needsKeys && keys.Count == 0 && !certificates.ContainsSshKeys())
				{
					throw new InvalidOperationException("No SSH server keys found in FileServer.Keys collection. Add some keys before starting the server.");
				}

				if (needsCertificates && certificates.Count == 0 && !keys.HasCertificates())
				{
					throw new InvalidOperationException("No X.509 certificates found in FileServer.Certificates collection. Add some keys before starting the server.");
				}

				// These checks run after isRunning and the read-only flags are set, so a throw
				// here is undone by the caller's rollback.
				if (bindingCollection.Count == 0)
				{
					throw new InvalidOperationException("No bindings found in FileServer.Bindings collection. Bind the server to an endpoint before starting.");
				}

				Log(LogLevel.Info, "Starting server.");
			}
		}

		/// <summary>
		/// Stops the <see cref="Server"/> synchronously reusing the calling thread.
		/// </summary>
		/// <seealso cref="Start()"/>
		public void Stop()
		{
			// The running flag is cleared and the listener and host lists are copied under the
			// lock. Listeners are then stopped outside the lock, one at a time, and one failure is
			// logged without skipping the rest. Hosts, and with them their sessions, are closed
			// only when KeepSessionsAlive is off. Keys and certificates become writable again at
			// the end.
			KeyValuePair<IPEndPoint, RbxTcpListener>[] listeners;
			ServerModuleHost[] hosts;

			lock (lock_sync)
			{
				CheckDisposed();

				if (!isRunning)
					throw new InvalidOperationException("Server is not running.");

				isRunning = false;
				listeners = endpoints.ToArray();
				hosts = moduleHosts.ToArray();
			}

			Log(LogLevel.Info, "Stopping server.");

			foreach (var listener in listeners)
			{
				try
				{
					TaskUtils.ForceSynchronous(StopListenerAsync(listener.Value));
				}
				catch (Exception ex)
				{
					Log(LogLevel.Error, "Error while closing listener: {0}", ex);
				}
			}

			if (!settings.KeepSessionsAlive)
			{
				foreach (var host in hosts)
				{
					try
					{
						host.CloseSessions();
					}
					catch (Exception ex)
					{
						Log(LogLevel.Error, "Error while closing session: {0}", ex);
					}
				}
			}

			lock (lock_sync)
			{
				isRunning = false;
				keys.IsReadOnly = false;
				certificates.IsReadOnly = false;
			}

			Log(LogLevel.Info, "Server stopped.");
		}

		/// <summary>
		/// Stops the <see cref="Server"/> asynchronously.
		/// </summary>
		/// <seealso cref="StartAsync"/>
		public async Task StopAsync()
		{
			// Works like Stop, except that hosts close concurrently: every CloseAsync is started
			// first, and then all of them are awaited together.
			KeyValuePair<IPEndPoint, RbxTcpListener>[] listeners;
			ServerModuleHost[] hosts;

			lock (lock_sync)
			{
				CheckDisposed();

				if (!isRunning)
				{
					throw new InvalidOperationException("Server is not running.");
				}

				isRunning = false;
				listeners = endpoints.ToArray();
				hosts = moduleHosts.ToArray();
			}

			Log(LogLevel.Info, "Stopping server.");

			foreach (var listener in listeners)
			{
				try
				{
					await TaskUtils.ConfigureAwait(StopListenerAsync(listener.Value), false);
				}
				catch (Exception ex)
				{
					Log(LogLevel.Error, "Error while closing listener: {0}", ex);
				}
			}

			if (!settings.KeepSessionsAlive && hosts.Length > 0)
			{
				var tasks = new List<Task>(hosts.Length);

				foreach (var host in hosts)
				{
					try
					{
						tasks.Add(host.CloseSessionsAsync());
					}
					catch (Exception ex)
					{
						Log(LogLevel.Error, "Error while closing session: {0}", ex);
					}
				}

				// Awaiting WhenAll rethrows a single exception, so each faulted task is logged
				// from its own Exception. A cancellation is ignored.
				try
				{
					await TaskUtils.ConfigureAwait(TaskEx.WhenAll(tasks), false);
				}
				catch (OperationCanceledException)
				{
				}
				catch (Exception)
				{
					foreach (var task in tasks)
					{
						if (task.IsFaulted)
						{
							Log(LogLevel.Error, "Error while closing session: {0}", task.Exception);
						}
					}
				}
			}

			lock (lock_sync)
			{
				keys.IsReadOnly = false;
				certificates.IsReadOnly = false;
			}

			Log(LogLevel.Info, "Server stopped.");
		}

		/// <summary>
		/// Returns without stopping or logging when the listener is not active, so callers may pass
		/// every listener during a stop or a rollback.
		/// </summary>
		async Task StopListenerAsync(RbxTcpListener listener)
		{
			if (!listener.Active)
			{
				return;
			}

			await TaskUtils.ConfigureAwait(listener.StopAsync(), false);

			Log(LogLevel.Info, "No longer listening for connections at {0}.", listener.Port);
		}

		async Task StartListenerAsync(RbxTcpListener listener)
		{
			await TaskUtils.ConfigureAwait(listener.StartAsync(), false);

			// The log line names only the listener's port, not its address.
			Log(LogLevel.Info, "Listening for connections at {0}.", listener.Port);
		}

		internal void CheckDisposed()
		{
			// Reads isDisposed without locking. The callers in this class hold lock_sync while
			// they call it.
			if (isDisposed)
			{
				throw new ObjectDisposedException("Server");
			}
		}

		/// <summary>
		/// Releases any resources associated with this object.
		/// </summary>
		public void Dispose()
		{
			// Only the first call proceeds: under the lock it marks the server disposed and not
			// running, and takes the listener and host tables by setting the fields to null. Later
			// calls therefore return at once, and other members see the null fields. Listener
			// close errors are ignored. Hosts are disposed synchronously, one by one, and the
			// tables are cleared last.
			ConcurrentDictionary<IPEndPoint, RbxTcpListener> listeners;
			ArrayIndexer<ServerModuleHost> hosts;

			lock (lock_sync)
			{
				if (isDisposed)
					return;
				isDisposed = true;

				isRunning = false;

				listeners = endpoints;
				endpoints = null;

				hosts = moduleHosts;
				moduleHosts = null;
			}

			foreach (var listener in listeners.Values)
			{
				TaskUtils.ForceSynchronous(TaskUtils.IgnoreExceptions(listener.CloseAsync()));
			}
			foreach (var host in hosts)
			{
				host.Dispose();
			}

			listeners.Clear();
			hosts.Clear();
		}

		/// <summary>
		/// Releases any resources associated with this object.
		/// </summary>
		public async Task DisposeAsync()
		{
			// Takes the same handover as Dispose, but all listener closes and host disposals run
			// concurrently with their exceptions ignored. The tables are cleared only after every
			// task has finished.
			ConcurrentDictionary<IPEndPoint, RbxTcpListener> listeners;
			ArrayIndexer<ServerModuleHost> hosts;

			lock (lock_sync)
			{
				if (isDisposed)
					return;
				isDisposed = true;

				isRunning = false;

				listeners = endpoints;
				endpoints = null;

				hosts = moduleHosts;
				moduleHosts = null;
			}

			var tasks = new List<Task>(hosts.Count + listeners.Count);

			foreach (var listener in listeners.Values)
			{
				tasks.Add(TaskUtils.IgnoreExceptions(listener.CloseAsync()));
			}
			foreach (var host in hosts)
			{
				tasks.Add(TaskUtils.IgnoreExceptions(host.DisposeAsync()));
			}

			await TaskUtils.ConfigureAwait(TaskEx.WhenAll(tasks), false);

			hosts.Clear();
			listeners.Clear();
		}


		/// <summary>
		/// Binds specified module to the default endpoint.
		/// </summary>
		/// <param name="module">Module to be bound.</param>
		public void Bind(ServerModule module)
		{
			if (module == null)
			{
				throw new ArgumentNullException(nameof(module));
			}

			// IPAddress.Any listens on all IPv4 interfaces, here on the port the module reports as
			// its default.
			Bind(new IPEndPoint(IPAddress.Any, module.GetDefaultPort()), module);
		}

		/// <summary>
		/// Binds specified module to a port.
		/// </summary>
		/// <param name="port">Port to bind module to.</param>
		/// <param name="module">Module to be binded.</param>
		public void Bind(int port, ServerModule module)
		{
			if (module == null)
			{
				throw new ArgumentNullException(nameof(module));
			}

			Bind(new IPEndPoint(IPAddress.Any, port), module);
		}

		/// <summary>
		/// Binds specified module to an endpoint.
		/// </summary>
		/// <param name="endPoint">Endpoint to bind module to.</param>
		/// <param name="module">Module to be binded.</param>
		public void Bind(IPEndPoint endPoint, ServerModule module)
		{
			// Blocks the calling thread on BindInternal, which does the null checks.
			TaskUtils.ForceSynchronous(BindInternal(endPoint, module));
		}

		/// <summary>
		/// Binds specified module to an endpoint.
		/// </summary>
		/// <param name="endPoint">Endpoint to bind module to.</param>
		/// <param name="module">Module to be bound.</param>
		public async Task BindAsync(IPEndPoint endPoint, ServerModule module)
		{
			await TaskUtils.ConfigureAwait(BindInternal(endPoint, module), false);
		}

		/// <summary>
		/// Binds specified module to the default endpoint.
		/// </summary>
		/// <param name="module">Module to be bound.</param>
		public async Task BindAsync(ServerModule module)
		{
			if (module == null)
				throw new ArgumentNullException(nameof(module));

			await TaskUtils.ConfigureAwait(BindInternal(new IPEndPoint(IPAddress.Any, module.GetDefaultPort()), module), false);
		}

		/// <summary>
		/// Binds specified module to a port.
		/// </summary>
		/// <param name="port">Port to bind module to.</param>
		/// <param name="module">Module to be binded.</param>
		public async Task BindAsync(int port, ServerModule module)
		{
			if (module == null)
				throw new ArgumentNullException(nameof(module));

			await TaskUtils.ConfigureAwait(BindInternal(new IPEndPoint(IPAddress.Any, port), module), false);
		}


		/// <summary>
		/// Unbinds a module.
		/// </summary>
		/// <param name="module">Module to unbind.</param>
		public void Unbind(ServerModule module)
		{
			if (module == null)
			{
				throw new ArgumentNullException(nameof(module));
			}

			// Gathers every binding of the module first. Finding none is an error, not a no-op.
			var bindings = bindingCollection.GetBindings(module);
			if (bindings.Count == 0)
			{
				throw new InvalidOperationException("Module is not bound.");
			}

			TaskUtils.ForceSynchronous(UnbindAsync(bindings));
		}

		/// <summary>
		/// Unbinds a module from an endpoint.
		/// </summary>
		/// <param name="endPoint">Endpoint the module is bound to.</param>
		public void Unbind(IPEndPoint endPoint)
		{
			if (endPoint == null)
			{
				throw new ArgumentNullException(nameof(endPoint));
			}

			var bindings = bindingCollection.GetBindings((EndPoint)endPoint);
			if (bindings.Count == 0)
			{
				throw new InvalidOperationException("Endpoint is not bound.");
			}

			TaskUtils.ForceSynchronous(UnbindAsync(bindings));
		}

		/// <summary>
		/// Unbinds a module from an address.
		/// </summary>
		/// <param name="address">Address the module is bound to.</param>
		public void Unbind(IPAddress address)
		{
			if (address == null)
			{
				throw new ArgumentNullException(nameof(address));
			}

			var bindings = bindingCollection.GetBindings(address);
			if (bindings.Count == 0)
			{
				throw new InvalidOperationException("Address is not bound.");
			}

			TaskUtils.ForceSynchronous(UnbindAsync(bindings));
		}

		/// <summary>
		/// Unbinds a module from a port.
		/// </summary>
		/// <param name="port">Port the module is bound to.</param>
		public void Unbind(int port)
		{
			if (port <= 0 || port > 0xFFFF)
			{
				// Valid ports are 1 through 65535, so 0 or 70000 throw before any lookup.
				throw CoreHelpers.CreateInvalidParameterException("port", port, "Invalid port.");
			}

			var bindings = bindingCollection.GetBindings(port);
			if (bindings.Count == 0)
			{
				throw new InvalidOperationException("Port is not bound.");
			}

			TaskUtils.ForceSynchronous(UnbindAsync(bindings));
		}

		/// <summary>
		/// Unbinds all modules.
		/// </summary>
		public void Unbind()
		{
			// Works on a clone because UnbindAsync(bindings) removes entries from
			// bindingCollection while it iterates its argument. With no bindings this does
			// nothing.
			var currentBindings = bindingCollection.Clone();
			if (currentBindings.Count > 0)
			{
				TaskUtils.ForceSynchronous(UnbindAsync(currentBindings));
			}
		}

		/// <summary>
		/// Unbinds all modules.
		/// </summary>
		public async Task UnbindAsync()
		{
			var currentBindings = bindingCollection.Clone();
			if (currentBindings.Count > 0)
			{
				await TaskUtils.ConfigureAwait(UnbindAsync(currentBindings), false);
			}
		}

		/// <summary>
		/// Unbinds a module.
		/// </summary>
		/// <param name="module">Module to unbind.</param>
		public async Task UnbindAsync(ServerModule module)
		{
			if (module == null)
			{
				throw new ArgumentNullException(nameof(module));
			}

			var bindings = bindingCollection.GetBindings(module);
			if (bindings.Count == 0)
			{
				throw new InvalidOperationException("Module is not bound.");
			}

			await TaskUtils.ConfigureAwait(UnbindAsync(bindings), false);
		}

		/// <summary>
		/// Unbinds a module from an endpoint.
		/// </summary>
		/// <param name="endPoint">Endpoint the module is bound to.</param>
		public async Task UnbindAsync(IPEndPoint endPoint)
		{
			if (endPoint == null)
			{
				throw new ArgumentNullException(nameof(endPoint));
			}

			var bindings = bindingCollection.GetBindings((EndPoint)endPoint);
			if (bindings.Count == 0)
			{
				throw new InvalidOperationException("Endpoint is not bound.");
			}

			await TaskUtils.ConfigureAwait(UnbindAsync(bindings), false);
		}

		/// <summary>
		/// Unbinds a module from an address.
		/// </summary>
		/// <param name="address">Address the module is bound to.</param>
		public async Task UnbindAsync(IPAddress address)
		{
			if (address == null)
			{
				throw new ArgumentNullException(nameof(address));
			}

			var bindings = bindingCollection.GetBindings(address);
			if (bindings.Count == 0)
			{
				throw new InvalidOperationException("Address is not bound.");
			}

			await TaskUtils.ConfigureAwait(UnbindAsync(bindings), false);
		}

		/// <summary>
		/// Unbinds a module from a port.
		/// </summary>
		/// <param name="port">Port the module is bound to.</param>
		public async Task UnbindAsync(int port)
		{
			if (port <= 0 || port > 0xFFFF)
			{
				throw CoreHelpers.CreateInvalidParameterException("port", port, "Invalid port.");
			}

			var bindings = bindingCollection.GetBindings(port);
			if (bindings.Count == 0)
			{
				throw new InvalidOperationException("Port is not bound.");
			}

			await TaskUtils.ConfigureAwait(UnbindAsync(bindings), false);
		}

		/// <summary>
		/// Handles each binding in turn: it finds the listener for the binding's IP endpoint,
		/// removes the module from that listener's host, and then drops the binding. A host that
		/// still holds other modules keeps its listener and stays in the table. Otherwise the listener is
		/// removed from the table, closed and logged, and the host is disposed. A missing piece
		/// throws, leaving the earlier bindings already removed.
		/// </summary>
		async Task UnbindAsync(BindingCollection bindings)
		{
			lock (lock_sync)
			{
				CheckDisposed();
			}

			foreach (var binding in bindings)
			{
				var endPoint = binding.EndPoint as IPEndPoint;
				if (endPoint == null) {
					throw new InvalidOperationException("Unsupported endpoint.");
				}

				RbxTcpListener listener;
				if (!endpoints.TryGetValue(endPoint, out listener)) {
					throw new InvalidOperationException("Binding not found.");
				}

				ServerModuleHost moduleHost = listener.UserState as ServerModuleHost;
				if (moduleHost == null) {
					throw new InvalidOperationException("Unsupported host.");
				}

				if (!moduleHost.Remove(binding.Module)) {
					throw new InvalidOperationException("Module not found.");
				}

				if (!bindingCollection.Remove(binding)) {
					throw new InvalidOperationException("Unable to remove binding.");
				}
				modules.Remove(binding.Module);

				// While the host still holds other modules, the listener and host stay in the
				// table untouched, and the loop moves on to the next binding.
				if (moduleHost.HasModules) continue;

				RbxTcpListener removed;
				endpoints.TryRemove(endPoint, out removed);

				await TaskUtils.ConfigureAwait(listener.CloseAsync(), false);

				Log(LogLevel.Info, "No longer listening for connections at {0}.", listener.Port);

				await TaskUtils.ConfigureAwait(moduleHost.DisposeAsync(), false);
			}
		}


		/// <summary>
		/// Finds or creates the listener for the endpoint. The loop covers concurrent binds: it
		/// builds a new host and listener, and TryAdd publishes them only if no other caller added
		/// that endpoint first. A caller that loses closes and disposes its own pair and loops to
		/// read the winner's listener. A new pair gets this module and is registered as a module
		/// host, while an existing endpoint just gets the module added to its host.
		/// </summary>
		async Task BindInternal(IPEndPoint endpoint, ServerModule module)
		{
			if (module == null)
			{
				throw new ArgumentNullException(nameof(module));
			}

			var rawEndpoint = endpoint;
			if (rawEndpoint == null)
				throw new NotSupportedException("Unsupported endpoint.");

			bool running;
			lock (lock_sync)
			{
				CheckDisposed();

				running = isRunning;
			}

			bool addEndpoint = true;
			ServerModuleHost moduleHost;
			RbxTcpListener listener;
			while (!endpoints.TryGetValue(rawEndpoint, out listener))
			{

				moduleHost = module.CreateHost(this);
				var newListener = new RbxTcpListener(rawEndpoint, null, moduleHost);
				// Backlog and buffer sizes are copied from the current Settings when the listener
				// is created.
				newListener.BacklogCount = Settings.MaxPendingConnectionsQueueLength;
				newListener.UseOnlyOverlappedIO = true;

				newListener.ReceiveBufferSize = Settings.ReceiveBufferSize;
				newListener.SendBufferSize = Settings.SendBufferSize;

				if (endpoints.TryAdd(rawEndpoint, newListener))
				{
					moduleHost.Add(module);
					AddModuleHost(moduleHost);
					addEndpoint = false;
				}
				else
				{
					await TaskUtils.ConfigureAwait(newListener.CloseAsync(), false);
					await TaskUtils.ConfigureAwait(moduleHost.DisposeAsync(), false);
				}
			}

			if (addEndpoint)
			{
				moduleHost = (ServerModuleHost)listener.UserState;
				moduleHost.Add(module);
			}

			modules.Add(module);
			bindingCollection.Add(rawEndpoint, module);

			// !addEndpoint means this call created the listener. It is started only if the server
			// was already running when the bind began, and an existing listener is left in
			// whatever state it already had.
			if (!addEndpoint && running)
			{
				await TaskUtils.ConfigureAwait(StartListenerAsync(listener), false);
			}
		}

		internal IEnumerable<ServerSession> GetSessions(Func<ServerSession, bool> predicate)
		{
			// Reads moduleHosts once into a local. Null means the server has been disposed, and
			// nothing is yielded.
			var hosts = moduleHosts;
			if (hosts == null)
			{
				yield break;
			}

			foreach (var host in hosts)
			{
				if (host == null)
				{
					continue;
				}

				foreach (var session in host.GetSessions())
				{
					if (predicate(session))
					{
						yield return session;
					}
				}
			}
		}

		/// <summary>
		/// Holds an accept flag with an optional message and reason code. The boolean constructor
		/// leaves the message null and the reason 0.
		/// </summary>
		internal class PreNegotiationResponse : NegotiationResponse
		{
			public PreNegotiationResponse(bool accept)
				: base(accept, null, 0)
			{
			}

			public PreNegotiationResponse(PreNegotiationEventArgs e)
				: base(e.Accept, e.CustomMessage, e.Reason)
			{
			}
		}

		/// <summary>
		/// Result of OnPreAuthenticationAsync: the permitted methods, the SSH method filter, any
		/// user the handler chose early, and a message.
		/// </summary>
		internal class PreAuthenticationResponse
		{
			public AuthenticationMethods AllowedMethods { get; private set; }

			public SshAuthenticationMethod MethodFilter { get; private set; }

			public ServerUser User { get; private set; }

			public string CustomMessage { get; private set; }

			public PreAuthenticationResponse(AuthenticationMethods allowedMethods, SshAuthenticationMethod methodFilter, ServerUser user, string customMessage)
			{
				AllowedMethods = allowedMethods;
				MethodFilter = methodFilter;
				User = user;
				CustomMessage = customMessage;
			}
		}

		/// <summary>
		/// Holds one of four credential kinds, picked by constructor: a password, an SSH public-key
		/// query (IsQuery true, no signature), a public key with signed data and signature, or a
		/// token handle. Members the chosen constructor does not set keep their defaults: null,
		/// false or IntPtr.Zero.
		/// </summary>
		internal class AuthenticationCredentials
		{
			public string Password { get; private set; }

			public IntPtr Token { get; private set; }

			public bool IsQuery { get; private set; }

			public SshPublicKey PublicKey { get; private set; }

			public byte[] Data { get; private set; }

			public byte[] Signature { get; private set; }

			public string Algorithm { get; private set; }

			public AuthenticationCredentials(string password)
			{
				Password = password;
			}

			public AuthenticationCredentials(SshPublicKey publicKey, string algorithm)
			{
				IsQuery = true;
				PublicKey = publicKey;
				Algorithm = algorithm;
			}

			public AuthenticationCredentials(SshPublicKey publicKey, byte[] data, byte[] signature, string algorithm)
			{
				IsQuery = false;
				PublicKey = publicKey;
				Data = data;
				Signature = signature;
				Algorithm = algorithm;
			}

			public AuthenticationCredentials(IntPtr token)
			{
				Token = token;
			}
		}

		internal class AuthenticationResponse
		{
			public ServerUser User { get; private set; }

			public bool ChangePassword { get; private set; }

			public string CustomMessage { get; private set; }

			public bool IsAuthenticated
			{
				// A user who must change the password is not yet authenticated: a valid user with
				// ChangePassword true gives false here.
				get { return User != null && !ChangePassword; }
			}

			public AuthenticationResponse(ServerUser user, bool changePassword, string customMessage)
			{
				User = user;
				ChangePassword = changePassword;
				CustomMessage = customMessage;
			}
		}
	}
}
