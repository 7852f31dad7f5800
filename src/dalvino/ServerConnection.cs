/*
 * Protocol-neutral base of a server-side connection, shared by the SSH transport (SshTransport) and the
 * FTP control session (FtpSession). It holds what ServerSession shows: id, state, endpoints, start and
 * last-activity times, client software id and authenticated user. Completion completes once the
 * session is over; a subclass reports the end through Complete (with the closing error, if any),
 * and DisposeAsync runs the subclass clean-up once and then completes it too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net.Servers;

namespace dalvino
{
	internal abstract class ServerConnection : IDisposableAsync
	{
		private readonly TaskCompletionSource<bool> finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

		private int disposed;

		protected ServerConnection(int id, EndPoint localEndPoint, EndPoint remoteEndPoint)
		{
			Id = id;
			LocalEndPoint = localEndPoint;
			RemoteEndPoint = remoteEndPoint;
			StartTime = DateTime.UtcNow;
			LastActivity = StartTime;
		}

		/// <summary>Session id.</summary>
		internal int Id { get; }

		/// <summary>Session state; Disconnected once the session is over.</summary>
		internal SessionState State { get; set; }

		/// <summary>Remote (client) endpoint.</summary>
		internal EndPoint RemoteEndPoint { get; }

		/// <summary>Local (server) endpoint.</summary>
		internal EndPoint LocalEndPoint { get; }

		/// <summary>UTC start time.</summary>
		internal DateTime StartTime { get; }

		/// <summary>UTC time of the last activity; subclasses update it as data arrives.</summary>
		internal DateTime LastActivity { get; set; }

		/// <summary>Software identifier sent by the client.</summary>
		internal string ClientSoftwareIdentifier { get; set; }

		/// <summary>The authenticated ServerUser, null before login.</summary>
		internal object AuthenticatedUser { get; set; }

		/// <summary>The ServerSession wrapping this connection.</summary>
		internal object WrappingSession { get; set; }

		/// <summary>Log sink of the session.</summary>
		internal ILogWriter LogWriter { get; set; }

		/// <summary>The error that ended the session, null on a normal close.</summary>
		internal Exception ClosingError { get; private set; }

		/// <summary>Completes when the session is over.</summary>
		internal Task Completion => finished.Task;

		/// <summary>Runs the protocol negotiation.</summary>
		internal abstract Task NegotiateAsync();

		/// <summary>Closes the session; by default the same as DisposeAsync.</summary>
		internal virtual Task CloseAsync()
		{
			return DisposeAsync();
		}

		/// <summary>Sub-sessions (SSH channels); none by default.</summary>
		internal virtual IEnumerable<ISubSession> GetSubSessions()
		{
			return Enumerable.Empty<ISubSession>();
		}

		/// <summary>
		/// Marks the session over with the given error (the first reported error is kept). Returns
		/// false if it already was.
		/// </summary>
		protected bool Complete(Exception error)
		{
			if (error != null && ClosingError == null)
			{
				ClosingError = error;
			}
			State = SessionState.Disconnected;
			return finished.TrySetResult(true);
		}

		/// <summary>Releases the subclass resources once and completes the session.</summary>
		public async Task DisposeAsync()
		{
			if (Interlocked.Exchange(ref disposed, 1) != 0)
			{
				return;
			}
			try
			{
				await DisposeAsyncCore().ConfigureAwait(false);
			}
			finally
			{
				Complete(null);
			}
		}

		/// <summary>Subclass clean-up (close the socket or channel); called once.</summary>
		protected abstract Task DisposeAsyncCore();
	}
}
