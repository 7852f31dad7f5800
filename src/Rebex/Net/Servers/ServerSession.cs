/*
 * Gives the public view of one connected client session, backed by an internal ServerConnection object that
 * supplies the identifier, state, endpoints, timestamps and user. A thread-local slot records
 * which session the current thread serves: SetCurrent attaches this session to the slot and returns a
 * disposable, and a thread already serving another session is refused. Protocol-specific
 * properties check whether the backing object is the SSH type SshTransport or the FTP type FtpSession and fall
 * back to defaults otherwise. Close and CloseAsync end the session through the backing object, and
 * SendMessage writes text to the streams of its SSH sub-sessions.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using dalvino;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;

namespace Rebex.Net.Servers
{
   /// <summary>
   /// Represents a single session form the client that is connected to the server at the moment. Allows manipulation with current session, e.g. close the session or collect session information.
   /// </summary>
   public class ServerSession
   {
      /// <summary>
      /// Reads the thread-local slot, so the value is null on any thread that has not attached a
      /// session through SetCurrent.
      /// </summary>
      public static ServerSession Current => currentSession.Value;

      /// <summary>
      /// Sets current <see cref="ServerSession"/> on this thread and resets it when the returned object is disposed.
      /// </summary>
      internal IDisposable SetCurrent()
      {
         EnsureNoForeignSession();
         // When the slot is empty, a ThreadLocalScope holding this session and the slot is returned. When
         // this session is already attached, default(EmptyScope) is returned instead, so nested calls
         // do not own the slot again.
         return currentSession.Value == null ? new ThreadLocalScope<ServerSession>(this, currentSession) : (IDisposable)default(EmptyScope);
      }

      /// <summary>
      /// ThreadLocal gives each thread its own slot, so sessions served on different threads do not
      /// see each other.
      /// </summary>
      private static readonly ThreadLocal<ServerSession> currentSession = new ThreadLocal<ServerSession>();

      /// <summary>
      /// Defends against attempt to change session on existing thread.
      /// </summary>
      private void EnsureNoForeignSession()
      {
         var current = currentSession.Value;

         // Re-attaching the same session is allowed; only a different session already on this
         // thread throws.
         if (current != null && current != this)
         {
            throw new Exception("Could not attach new session on this thread. Found existing and unexpected foreign session. This can be sign of the significant problems in the server (UserfileSystem class) logic.");
         }
      }

      /// <summary>
      /// Every public property and method reads from or delegates to this backing object, which the
      /// constructor assigns and nothing replaces.
      /// </summary>
      internal ServerConnection Connection { get; }

      /// <summary>
      /// Gets the unique session identifier.
      /// </summary>
      public int Id => Connection.Id;

      /// <summary>
      /// Gets a user-defined context for a protocol session or null. Use this to pass user defined session related data between session created and closed event handlers.
      /// </summary>
      public object Context { get; internal set; }

      /// <summary>
      /// Gets a session state.
      /// </summary>
      public SessionState State => (SessionState)Connection.State;

      // SSH only
      /// <summary>
      /// Gets the symmetric algorithm type used for encrypting data sent to client. Returns a default value for non-SSH sessions.
      /// </summary>
      public SshCipher Cipher => (Connection as SshTransport)?.NegotiatedCipher ?? SshCipher.None;

      /// <summary>
      /// Gets a value indicating whether this <see cref="ServerSession"/> runs over SSH.
      /// </summary>
      public bool IsSsh => Connection is SshTransport;


      // FTP only:
      /// <summary>
      /// Returns if FTP session is encrypted (secured) and defines the encryption algorithm.
      /// </summary>
      public TlsCipher TlsCipher => (Connection as FtpSession)?.TlsCipher ?? TlsCipher.None;

      /// <summary>
      /// Gets a value indicating whether this <see cref="ServerSession"/> is speaking FTP protocol.
      /// </summary>
      public bool IsFtp => Connection is FtpSession;

      // SSH only:
      /// <summary>
      /// Returns information about the SSH client of the session. The result is null for non-SSH sessions.
      /// </summary>
      public SshClientInfo GetRemoteInfo() => (Connection as SshTransport)?.GetClientInfo() as SshClientInfo;

      /// <summary>
      /// Gets the user name of the user authenticated into the <see cref="ServerSession"/>.
      /// </summary>
      public string UserName => User?.Name;

      /// <summary>
      /// Gets the <see cref="Rebex.Net.Servers.ServerUser"/> account data referencing the authenticated <see cref="ServerSession"/>.
      /// </summary>
      public ServerUser User => Connection.AuthenticatedUser as ServerUser;

      /// <summary>
      /// Gets the IP address of the remote client to which the session is connected.
      /// </summary>
      public IPAddress ClientAddress => EndPointHelper.GetAddress(Connection.RemoteEndPoint);

      /// <summary>
      /// Gets the <see cref="EndPoint"/> of the remote connected client
      /// </summary>
      public EndPoint ClientEndPoint => Connection.RemoteEndPoint;

      /// <summary>
      /// Gets the IP address of the server to which the session is connected from the client.
      /// </summary>
      public IPAddress ServerAddress => EndPointHelper.GetAddress(Connection.LocalEndPoint);

      /// <summary>
      /// Gets the <see cref="EndPoint"/> of the server to which the session is connected from the client
      /// </summary>
      public EndPoint ServerEndPoint => Connection.LocalEndPoint;

      /// <summary>
      /// Gets the timespan of the session existence on the server.
      /// </summary>
      public TimeSpan Duration => DateTime.UtcNow - Connection.StartTime;

      /// <summary>
      /// Gets the UTC date and time of the last activity in the session.
      /// </summary>
      public DateTime LastActivity => Connection.LastActivity;

      /// <summary>
      /// Gets the software identifier send by client during the connection. Typically carrying information about operating system and version.
      /// </summary>
      public string ClientSoftwareIdentifier => Connection.ClientSoftwareIdentifier;

      internal Task Completion => Connection.Completion;

      internal ServerSession(ServerConnection session)
      {
         Connection = session;
      }

      /// <summary>
      /// Closes the <see cref="ServerSession"/>. Can be called multiple times even by multiple threads.
      /// </summary>
      public void Close()
      {
         // Runs CloseAsync and passes the resulting task to TaskUtils.ForceSynchronous, giving synchronous
         // callers the same close path.
         TaskUtils.ForceSynchronous(this.CloseAsync());
      }

      public async Task CloseAsync()
      {
         // ConfigureAwait(false) lets the continuation run without returning to the caller's
         // synchronization context.
         await Connection.CloseAsync().ConfigureAwait(false);
      }

      public async Task DisposeAsync()
      {
         await Connection.DisposeAsync().ConfigureAwait(false);
      }

      public void SendMessage(string message)
      {
         if (message == null)
         {
            throw new ArgumentNullException(nameof(message));
         }

         // The text is encoded once with EncodingTools.Default, and the same buffer is written to
         // every matching sub-session.
         byte[] buf = EncodingTools.Default.GetBytes(message);

         foreach (ISubSession session in Connection.GetSubSessions())
         {
            // Only sub-sessions whose Handler is an ISessionContext receive the message; all others are
            // skipped without error.
            if (session.Handler is ISessionContext sshsession)
            {
               PseudoTerminal stream = sshsession.Transfer;

               // the stream may not be present yet
               stream?.Write(buf, 0, buf.Length);
            }
         }
      }
   }
}
