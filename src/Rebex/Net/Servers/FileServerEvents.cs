using System;
using Rebex.IO;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Arguments for handling per-path access authorization.
	/// </summary>
	public class PathAccessAuthorizationEventArgs : EventArgs
	{
		private readonly ServerSession session;
		private readonly FileServerUser user;
		private readonly PathInfo pathInfo;
		private readonly FileSystemOperation requestedOperations;
		private readonly FileServerAction action;

		private bool result;

		/// <summary>
		/// Provides information about the current session.
		/// </summary>
		public ServerSession Session
		{
			get { return session; }
		}

		/// <summary>
		/// Gets the file system path being accessed.
		/// </summary>
		public string Path
		{
			get { return pathInfo.Path; }
		}

		/// <summary>
		/// Gets the raw (uncanonicalized) file system path being accessed.
		/// </summary>
		public string FullPath
		{
			get { return pathInfo.FullPath; }
		}

		/// <summary>
		/// Gets the user account information.
		/// </summary>
		/// <remarks>
		/// If the value is <c>null</c>, the user is not authenticated or authentication was not performed.
		/// </remarks>
		public FileServerUser User
		{
			get { return user; }
		}

		internal bool Result
		{
			get { return result; }
		}

		/// <summary>
		/// Specifies the action causing this event.
		/// </summary>
		public FileServerAction Action
		{
			get { return action; }
		}

		/// <summary>
		/// Specifies a bitmask of operations requested on the <see cref="Path"/> or <c>0</c>
		/// if this event is not related to file system operations locking.
		/// </summary>
		public FileSystemOperation RequestedOperations
		{
			get { return requestedOperations; }
		}

		/// <summary>
		/// Constructs a new instance of this class.
		/// </summary>
		internal PathAccessAuthorizationEventArgs(ServerSession session, FileServerUser user, PathInfo pathInfo, FileSystemOperation requestedOperations, FileServerAction action)
		{
			this.session = session;
			this.user = user;
			this.pathInfo = pathInfo;
			this.result = true;
			this.requestedOperations = requestedOperations;
			this.action = action;
		}

		/// <summary>
		/// Allows granular permission.
		/// </summary>
		public void Allow()
		{
			result = true;
		}

		/// <summary>
		/// Allows granular permission on the specified <see cref="FileSystemOperation"/>,
		/// provided the <see cref="FileServer"/> requested such operation.
		/// </summary>
		public void Allow(FileSystemOperation operation)
		{
			result = (~operation & requestedOperations) == 0;
		}

		/// <summary>
		/// Denies granular permission.
		/// </summary>
		public void Deny()
		{
			result = false;
		}

		/// <summary>
		/// Denies granular permission on the specified <see cref="FileSystemOperation"/>.
		/// </summary>
		public void Deny(FileSystemOperation operation)
		{
			result = (operation & requestedOperations) == 0;
		}
	}

	/// <summary>
	/// Arguments for handling file transfers.
	/// </summary>
	public class FileTransferredEventArgs : EventArgs
	{
		private readonly ServerSession session;
		private readonly FileServerUser user;
		private readonly PathInfo pathInfo;
		private readonly long bytesTransferred;
		private readonly bool hasFailed;

		/// <summary>
		/// Provides information about the current session.
		/// </summary>
		public ServerSession Session
		{
			get { return session; }
		}

		/// <summary>
		/// Gets the file system path being accessed.
		/// </summary>
		public string Path
		{
			get { return pathInfo.Path; }
		}

		/// <summary>
		/// Gets the raw (uncanonicalized) file system path being accessed.
		/// </summary>
		public string FullPath
		{
			get { return pathInfo.FullPath; }
		}

		/// <summary>
		/// Gets the user account information. Can be <c>null</c>.
		/// </summary>
		public FileServerUser User
		{
			get { return user; }
		}

		/// <summary>
		/// Gets the number of bytes transferred.
		/// </summary>
		public long BytesTransferred
		{
			get { return bytesTransferred; }
		}

		/// <summary>
		/// Gets a value determining if the transfer has failed.
		/// </summary>
		public bool HasFailed
		{
			get { return hasFailed; }
		}

		/// <summary>
		/// Constructs a new instance of this class.
		/// </summary>
		internal FileTransferredEventArgs(ServerSession session, FileServerUser user, PathInfo pathInfo, long bytesTransferred, bool hasFailed)
		{
			this.session = session;
			this.user = user;
			this.pathInfo = pathInfo;
			this.bytesTransferred = bytesTransferred;
			this.hasFailed = hasFailed;
		}
	}
}
