/*
 * Base for a protocol host that receives client connections and dispatches them to its registered
 * modules. Connections arrive as sockets, through Accept or the IListenerHost entry points, or as streams
 * wrapped in StreamChannel, and are handed to the abstract AcceptConnection or AcceptChannel that a derived host implements.
 * Modules are kept in one collection used by Add, Remove and HasModules, while the virtual forwarding
 * and subsystem hooks refuse by default. Disposal runs once across Dispose and DisposeAsync,
 * guarded by an interlocked counter, and ends by passing the host to the owning Server's
 * RemoveModuleHost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Net.Protocols.Ssh.Packets;
using dalvino;

namespace Rebex.Net.Servers.Core
{
    public abstract class ServerModuleHost : IListenerHost, IDisposable, IDisposableAsync
    {
        /// <summary>
        /// One shared task holding the administratively-prohibited result, returned by the default
        /// OpenOutgoingTunnelAsync so every refusal reuses the same instance.
        /// </summary>
        private static readonly Task<ErrorOrValue<SSH_OPEN_RESULT, IAsyncSubSystem>> ProhibitedOpenResult = TaskEx.FromResult(new ErrorOrValue<SSH_OPEN_RESULT, IAsyncSubSystem>(SSH_OPEN_RESULT.SSH_OPEN_ADMINISTRATIVELY_PROHIBITED));

        private const int Disposed = 1;

        private const int NotDisposed = 0;

        private readonly Server owner;

        private readonly SynchronizedList<ServerModule> modules;

        /// <summary>
        /// Counts dispose calls: 0 means live, the first Interlocked increment makes it 1, and any
        /// later call pushes it higher.
        /// </summary>
        private int disposeState;

        internal abstract IEnumerable<ServerSession> GetSessions();

        internal abstract void AcceptConnection(Socket socket, EndPoint localEndPoint, EndPoint remoteEndPoint);

        internal abstract void AcceptChannel(ISessionChannel channel, object context, EndPoint localEndPoint, EndPoint remoteEndPoint);

        internal abstract void CloseSessions();

        internal abstract Task CloseSessionsAsync();

        protected ServerModuleHost(Server server)
        {
            owner = server;
            modules = new SynchronizedList<ServerModule>();
            disposeState = NotDisposed;
        }

        /// <summary>
        /// True when the module collection's Count is above zero.
        /// </summary>
        internal bool HasModules
        {
            get
            {
                return modules.Count > 0;
            }
        }

        protected internal virtual void Add(ServerModule module)
        {
            modules.Add(module);
        }

        protected internal virtual bool Remove(ServerModule module)
        {
            return modules.Remove(module);
        }

        internal virtual void AcceptSocket(Socket socket)
        {
            // Takes both endpoints straight from the socket. The Accept overload with explicit
            // endpoints calls AcceptConnection directly instead.
            AcceptConnection(socket, socket.LocalEndPoint, socket.RemoteEndPoint);
        }

        void IListenerHost.HandOverSocket(Socket socket)
        {
            AcceptSocket(socket);
        }

        /// <summary>
        /// Accepts a socket of an already established connection to be passed to individual modules.
        /// </summary>
        /// <param name="socket">The socket of an already established connection. Must not be null.</param>
        /// <exception cref="ArgumentNullException"><paramref name="socket"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentException"><paramref name="socket"/> is not connected or is not blocking.</exception>
        public void Accept(Socket socket)
        {
            // These checks run before any module sees the socket, so a null, unconnected or
            // non-blocking socket is rejected with an exception instead of being handed on.
            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }
            if (!socket.Connected)
            {
                throw new ArgumentException("Socket not connected.", "socket");
            }
            if (!socket.Blocking)
            {
                throw new ArgumentException("Socket is not blocking.", "socket");
            }
            AcceptSocket(socket);
        }

        public void Accept(Socket socket, EndPoint localEndPoint, EndPoint remoteEndPoint)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }
            if (!socket.Connected)
            {
                throw new ArgumentException("Socket not connected.", "socket");
            }
            if (!socket.Blocking)
            {
                throw new ArgumentException("Socket is not blocking.", "socket");
            }

            // A null endpoint falls back to the socket's own value, so a caller can override just
            // one of the two.
            localEndPoint = localEndPoint ?? socket.LocalEndPoint;
            remoteEndPoint = remoteEndPoint ?? socket.RemoteEndPoint;
            AcceptConnection(socket, localEndPoint, remoteEndPoint);
        }

        /// <summary>
        /// Accepts a stream of an already established connection to be passed to individual modules.
        /// </summary>
        /// <param name="stream">A socket stream must not be null.</param>
        /// <param name="context">Optional context which can be used by the modules to identify the right socket&#9;</param>
        /// <param name="localEndPoint">Optional local endpoint of the socket.</param>
        /// <param name="remoteEndPoint">Optional remote endpoint of the socket.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="stream"/> is <c>null</c>.</exception>
        public void Accept(Stream stream, object context, EndPoint localEndPoint, EndPoint remoteEndPoint)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            // The stream is wrapped in an StreamChannel channel. Unlike the socket overloads, null
            // endpoints are passed on unchanged because a stream has no endpoints to fall back to.
            AcceptChannel(new StreamChannel(stream), context, localEndPoint, remoteEndPoint);
        }

        void IListenerHost.LogListenerEvent(LogLevel level, string message, Exception exception)
        {
            // With an exception, the message is logged through the owner's formatted call as "{0}
            // Exception: {1}". Otherwise it is logged as written.
            if (exception != null)
            {
                owner.Log(level, GetType(), 0, "{0} Exception: {1}", new object[] { message, exception });
            }
            else
            {
                owner.Log(level, GetType(), 0, message);
            }
        }

        Task IListenerHost.HandOverSocketAsync(Socket socket)
        {
            return AcceptSocketAsync(socket);
        }

        internal async Task AcceptSocketAsync(Socket socket)
        {
            // AcceptSocket runs only after the awaited TaskEx.Yield() completes, as the continuation of
            // this async method.
            await TaskEx.Yield();
            AcceptSocket(socket);
        }

        internal virtual IAsyncSubSystem OpenSubsystemChannel(ServerUser user, ServerSession session, string subsystemName, out string errorMessage)
        {
            // Default for hosts without subsystems: it returns null with a message the caller can
            // report.
            errorMessage = "Subsystems not supported.";
            return null;
        }

        /// <summary>
        /// The default forwarding and listening hooks below all refuse, with false, port 0, null or
        /// the prohibited open result.
        /// </summary>
        internal virtual bool CanStartListening(ServerUser user, ServerSession session, string address, int port)
        {
            return false;
        }

        internal virtual bool TryAcceptIncomingTunnel(ServerUser user, ServerSession session, Socket socket, out int port)
        {
            port = 0;
            return false;
        }

        internal virtual void OnIncomingTunnelRejected(ServerSession session, EndPoint endPoint, int port)
        {
        }

        internal virtual TunnelChannel CreateIncomingTunnelChannel(ServerSession session, Socket socket, int port)
        {
            return null;
        }

        internal virtual Task<bool> StartListeningAsync(ServerUser user, ServerSession session, string address, int port, Func<IAsyncSubSystem, Task> callback)
        {
            return TaskEx.CompletedFalse;
        }

        internal virtual Task<ErrorOrValue<SSH_OPEN_RESULT, IAsyncSubSystem>> OpenOutgoingTunnelAsync(ServerUser user, ServerSession session, string address, int port)
        {
            return ProhibitedOpenResult;
        }

        public void Dispose()
        {
            // Only the call that moves the counter from 0 to 1 proceeds. A second Dispose or
            // DisposeAsync sees 2 and returns at once.
            if (Interlocked.Increment(ref disposeState) != Disposed)
                return;

            Dispose(true);

            owner.RemoveModuleHost(this);
            GC.SuppressFinalize(this);
        }

        public async Task DisposeAsync()
        {
            if (Interlocked.Increment(ref disposeState) != Disposed)
                return;
            // The asynchronous cleanup finishes before Dispose(bool) and the owner notification,
            // which then run in the same order as in Dispose.
            await TaskUtils.ConfigureAwait(DisposeAsyncCore(), false);
            Dispose(false);
            owner.RemoveModuleHost(this);
            GC.SuppressFinalize(this);
        }

        protected virtual async Task DisposeAsyncCore()
        {
            // By default the asynchronous cleanup is just the host's CloseSessionsAsync task.
            await TaskUtils.ConfigureAwait(CloseSessionsAsync(), false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CloseSessions();
            }
        }

        /// <summary>
        /// Marked Conditional("DEBUG"), so calls to this check are left out of builds where DEBUG
        /// is not defined.
        /// </summary>
        [Conditional("DEBUG")]
        internal void ThrowIfDisposed()
        {
            // Any count of 1 or more means Dispose or DisposeAsync has already started.
            if (disposeState >= Disposed)
            {
                throw new ObjectDisposedException("ServerModuleHost");
            }
        }
    }
}
