/*
 * Wraps a base file system in a ChrootJail and puts an authorization check and a Debug log entry
 * around most operations for one session and user. Each operation first calls AuthorizeAccess,
 * which asks the server's path-access authorization event and throws AccessDenied on refusal, and
 * only then calls the jail. Opened files and directories come back wrapped in private inner
 * classes. These call back into the owner to run base calls inside the session scope, count the
 * bytes read and written, and raise the downloaded and uploaded events once the handle is closed.
 * GetFeatures is the one member that skips both the session scope and authorization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Rebex.IO;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Bound to one session and user for its lifetime. The inner handle classes keep a reference to
	/// it, so their calls use its session scope, log writer and settings.
	/// </summary>
	internal class FileServerFilesystem : IAsyncFileServerFilesystem, IFileServerFilesystem
	{
		#region private

		private readonly FileServer server;
		private readonly ServerSession session;
		private readonly ChrootJail chrootJail;
		private readonly FileServerUser user;
		
		private readonly ServerTools.ILogWriter log;
		
		/// <summary>
		/// Copied from the server settings once in the constructor, so this instance keeps these
		/// values even if the settings change later.
		/// </summary>
		private readonly bool showHiddenItems;
		/// <summary>
		/// Permission that GetItemInfo asks for: List when the setting requires list permission,
		/// otherwise Read.
		/// </summary>
		private readonly FileSystemOperation itemInfoAccess;

		/// <summary>
		/// Makes this session current until the returned object is disposed; callers wrap it in a
		/// using block around each base call.
		/// </summary>
		private IDisposable Lock()
		{
			return session.SetCurrent();
		}

		private void Log(LogLevel level, string format, params object[] args)
		{
			log.Write(level, format, args);
		}
		
		/// <summary>
		/// Renders an outcome flag for the Debug log lines written in the finally blocks below.
		/// </summary>
		internal static string OkFailure(bool success)
		{
			return success ? "success" : "failure";
		}

		#endregion

		#region constructors

		public FileServerFilesystem(FileServer server, ServerSession session, IFileServerFilesystem baseImplementation, string basePath, FileServerUser user, ServerTools.ILogWriter log)
		{
			this.server = server;
			this.session = session;
			this.user = user;
			this.log = log;

			this.showHiddenItems = server.Settings.ShowHiddenItems;
			this.itemInfoAccess = server.Settings.GetItemInfoRequiresListPermission
				? FileSystemOperation.List 
				: FileSystemOperation.Read;

			// The jail is built inside the session scope, the same scope that later calls into it
			// use.
			using (session.SetCurrent())
			{
				chrootJail = new ChrootJail(basePath, baseImplementation);
			}
		}

		#endregion

		#region helpers

		/// <summary>
		/// Authorizes a file system operation.
		/// </summary>
		/// <param name="path">A path on which the authorization is required.</param>
		/// <param name="operation">Operations requested on the <paramref name="path"/>.</param>
		/// <param name="action">Information about action causing this event.</param>
		private void AuthorizeAccess(string path, FileSystemOperation operation, FileServerAction action)
		{
			// Any exception, from resolving the path or from a handler, is logged and counts as a
			// denial, so a throwing handler never grants access. A denial reaches the caller as an
			// AccessDenied FilesystemException, and the caller's finally block then logs
			// "failure".
			bool result;
			try
			{
				PathInfo pathInfo = chrootJail.GetPathInfo(path);
				result = server.OnPathAccessAuthorization(session, user, pathInfo, operation, action);
			}
			catch (Exception ex)
			{
				// exception inside custom event handler - used defined code or server code
				log.Write(LogLevel.Error, "Error inside custom event handler: {0}.", ex);
				
				// result is denied when error occured
				result = false;
			}
			
			if (!result)
				throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);
		}

		/// <param name="path">Uncanonicalized path.</param>
		/// <param name="bytesDownloaded">Unit of this value is bytes.</param>
		/// <param name="hasFailed">Value determining if transfer failed before?</param>
		private void RaiseFileDownloadedEvent(string path, long bytesDownloaded, bool hasFailed)
		{
			// Handler exceptions are logged and swallowed, so a failing download handler cannot
			// make a file close fail.
			try
			{
				PathInfo pathInfo = chrootJail.GetPathInfo(path);
				server.OnFileDownloaded(session, user, pathInfo, bytesDownloaded, hasFailed);
			}
			catch (Exception ex)
			{
				// exception inside custom event handler - used defined code or server code 
				log.Write(LogLevel.Error, "Error inside custom event handler: {0}.", ex);
			}
		}

		/// <param name="path">Uncanonicalized path.</param>
		/// <param name="bytesUploaded">Unit of this value is bytes.</param>
		/// <param name="hasFailed">Value determining if transfer failed before?</param>
		private void RaiseFileUploadedEvent(string path, long bytesUploaded, bool hasFailed)
		{
			// Same as the download case: an exception from an upload handler is logged and never
			// reaches the closing code.
			try
			{
				PathInfo pathInfo = chrootJail.GetPathInfo(path);
				server.OnFileUploaded(session, user, pathInfo, bytesUploaded, hasFailed);
			}
			catch (Exception ex)
			{
				// exception inside custom event handler - used defined code or server code 
				log.Write(LogLevel.Error, "Error inside custom event handler: {0}.", ex);
			}
		}

		/// <summary>
		/// Maps open mode and access to the permissions to authorize, and says whether the open
		/// counts as a create. For example, Read access with Create mode gives Read|Write|Create
		/// and true. ReadWrite with Open gives Read|Write and false. OpenOrCreate leaves
		/// createRequest null because the answer depends on whether the file exists, and the
		/// callers settle that. An access value not listed adds no bits.
		/// </summary>
		private static void GetOperationAccess(FileOpenMode mode, FileOpenAccess access, out FileSystemOperation operation, out bool? createRequest)
		{
			operation = 0;
			switch (access)
			{
				case FileOpenAccess.Read: operation = FileSystemOperation.Read; break;
				case FileOpenAccess.Write: operation = FileSystemOperation.Write; break;
				case FileOpenAccess.ReadWrite: operation = FileSystemOperation.Read | FileSystemOperation.Write; break;
			}

			createRequest = null;
			switch (mode)
			{
				case FileOpenMode.Append:
					operation |= FileSystemOperation.Create;
					createRequest = true;
					break;

				case FileOpenMode.Create:
					operation |= FileSystemOperation.Write | FileSystemOperation.Create;
					createRequest = true;
					break;

				case FileOpenMode.CreateNew:
					operation |= FileSystemOperation.Write | FileSystemOperation.Create;
					createRequest = true;
					break;

				case FileOpenMode.Open:
					createRequest = false;
					break;

				case FileOpenMode.OpenOrCreate:
					operation |= FileSystemOperation.Write | FileSystemOperation.Create;
					break;

				case FileOpenMode.Truncate:
					operation |= FileSystemOperation.Write;
					createRequest = true;
					break;
			}
		}
		
		#endregion

		#region IFileServerFilesystem class members

		IFileServerDirectory IFileServerFilesystem.OpenDirectory(string path, string expression)
		{
			using (session.SetCurrent())
			{
				bool result = false;
				try
				{
					// Authorization comes before the jail is touched, so a denied path is never
					// opened.
					AuthorizeAccess(path, FileSystemOperation.List, FileServerAction.OpenDirectory);
					IFileServerDirectory baseDirectory = chrootJail.OpenDirectory(path, expression);
					result = true;
					return new FileServerDirectory(this, baseDirectory, path);
				}
				finally
				{
					log.Write(LogLevel.Debug, "Opening directory '{0}': {1}.", path, OkFailure(result));
				}
			}
		}

		IAsyncFileServerFile IAsyncFileServerFilesystem.OpenFileAsync(string path, FileOpenMode mode, FileOpenAccess access)
		{
			using (session.SetCurrent())
			{
				FileSystemOperation operation;
				bool? createRequest;
				GetOperationAccess(mode, access, out operation, out createRequest);

				bool result = false;
				try
				{
					AuthorizeAccess(path, operation, FileServerAction.OpenFile);
					
					FilesystemItem requestedItem;
					// The existence check runs only for OpenOrCreate and only when upload handlers
					// exist; a missing item means the open will create it. Without handlers a null
					// createRequest becomes false through GetValueOrDefault.
					if (server.HasFileUploadedEventHandlers && createRequest == null)
					{
						requestedItem = chrootJail.GetItemInfo(path);
						createRequest = requestedItem == null;
					}
					
					IFileServerFile baseFile = chrootJail.OpenFile(path, mode, access);
					
					result = true;
					// The synchronous base file is adapted to the async interface before it is
					// wrapped, so the async wrapper can count bytes the same way.
					return new AsyncFileServerFile(this, FileServerFileAdapter.ToAsync(baseFile), path, createRequest.GetValueOrDefault());
				}
				finally
				{
					// The IsEnabled check skips building the argument list when Debug logging is
					// off.
					if (log.IsEnabled(LogLevel.Debug))
						log.Write(LogLevel.Debug, "Opening file '{0}' ({1}, {2}): {3}.", path, (FileMode)mode, (FileAccess)access, OkFailure(result));
				}
			}
		}

		IFileServerFile IFileServerFilesystem.OpenFile(string path, FileOpenMode mode, FileOpenAccess access)
		{
			using (session.SetCurrent())
			{
				FileSystemOperation operation;
				bool? createRequest;
				GetOperationAccess(mode, access, out operation, out createRequest);

				bool result = false;
				try
				{
					AuthorizeAccess(path, operation, FileServerAction.OpenFile);
					
					FilesystemItem requestedItem;
					if (server.HasFileUploadedEventHandlers && createRequest == null)
					{
						requestedItem = chrootJail.GetItemInfo(path);
						createRequest = requestedItem == null;
					}

					IFileServerFile baseFile = chrootJail.OpenFile(path, mode, access);
					
					result = true;
					return new FileServerFile(this, baseFile, path, createRequest.GetValueOrDefault());
				}
				finally
				{
					if (log.IsEnabled(LogLevel.Debug))
						log.Write(LogLevel.Debug, "Opening file '{0}' ({1}, {2}): {3}.", path, (FileMode)mode, (FileAccess)access, OkFailure(result));
				}
			}
		}

		void IFileServerFilesystem.CreateDirectory(string path)
		{
			using (session.SetCurrent())
			{
				bool result = false;
				try
				{
					AuthorizeAccess(path, FileSystemOperation.Create, FileServerAction.CreateDirectory);
					chrootJail.CreateDirectory(path);
					result = true;
				}
				finally
				{
					log.Write(LogLevel.Debug, "Creating directory '{0}': {1}.", path, OkFailure(result));
				}
			}
		}

		void IFileServerFilesystem.RemoveDirectory(string path)
		{
			using (session.SetCurrent())
			{
                bool result = false;
				try
				{
                    AuthorizeAccess(path, FileSystemOperation.Delete, FileServerAction.DeleteDirectory);
					chrootJail.RemoveDirectory(path);
					result = true;
				}
				finally
				{
					log.Write(LogLevel.Debug, "Removing directory '{0}': {1}.", path, OkFailure(result));
				}
			}
		}

		void IFileServerFilesystem.DeleteFile(string path)
		{
			using (session.SetCurrent())
			{
				bool result = false;
				try
				{
					AuthorizeAccess(path, FileSystemOperation.Delete, FileServerAction.DeleteFile);
					chrootJail.DeleteFile(path);
					result = true;
				}
				finally
				{
					log.Write(LogLevel.Debug, "Deleting file '{0}': {1}.", path, OkFailure(result));
				}
			}
		}

		FilesystemItem IFileServerFilesystem.GetItemInfo(string path)
		{
			using (session.SetCurrent())
			{
				FilesystemItem item = null;
				bool result = false;
				try
				{
					AuthorizeAccess(path, itemInfoAccess, FileServerAction.GetItemInfo);
					item = chrootJail.GetItemInfo(path);
					result = true;
					return item;
				}
				finally
				{
					// A successful lookup that returns no item is logged as "not found" rather
					// than "success".
					string outcome = result && item == null ? "not found" : OkFailure(result);
					log.Write(LogLevel.Debug, "Getting item info on '{0}': {1}.", path, outcome);
				}
			}
		}

		void IFileServerFilesystem.SetItemInfo(string path, FilesystemItem item)
		{
			using (session.SetCurrent())
			{
				bool result = false;
				try
				{
					AuthorizeAccess(path, FileSystemOperation.Write, FileServerAction.SetItemInfo);
					chrootJail.SetItemInfo(path, item);
					result = true;
				}
				finally
				{
					log.Write(LogLevel.Debug, "Setting item info on '{0}': {1}.", path, OkFailure(result));
				}
			}
		}

		void IFileServerFilesystem.CopyFile(string sourceFileName, string targetFileName)
		{
			using (session.SetCurrent())
			{
				bool result = false;
				try
				{
					// The target is authorized before the source. If either is denied, the
					// exception stops the copy before the jail is called.
					AuthorizeAccess(targetFileName, FileSystemOperation.Write | FileSystemOperation.Create, FileServerAction.OpenFile);
					AuthorizeAccess(sourceFileName, FileSystemOperation.Read, FileServerAction.OpenFile);

					chrootJail.CopyFile(sourceFileName, targetFileName);
					result = true;
				}
				finally
				{
					log.Write(LogLevel.Debug, "Copying '{0}' to '{1}': {2}.", sourceFileName, targetFileName, OkFailure(result));
				}
			}
		}

		void IFileServerFilesystem.MoveFile(string sourceFileName, string targetFileName)
		{
			using (session.SetCurrent())
			{
				bool result = false;
				try
				{
					// The source is looked up only when authorization handlers exist. Without them
					// item stays null and the file-style permissions below are requested.
					FilesystemItem item = server.HasPathAccessAuthorizationEventHandlers ? chrootJail.GetItemInfo(sourceFileName) : null;
					if (item != null && item.Type == ItemType.Directory)
					{
						// A directory move asks for Create on the target and Delete on the source.
						// A file move also asks for Write on the target and Read on the source.
						AuthorizeAccess(targetFileName, FileSystemOperation.Create, FileServerAction.CreateDirectory);
						AuthorizeAccess(sourceFileName, FileSystemOperation.Delete, FileServerAction.DeleteDirectory);
					}
					else
					{
						AuthorizeAccess(targetFileName, FileSystemOperation.Write | FileSystemOperation.Create, FileServerAction.OpenFile);
						AuthorizeAccess(sourceFileName, FileSystemOperation.Read | FileSystemOperation.Delete, FileServerAction.DeleteFile);
					}
					
					chrootJail.MoveFile(sourceFileName, targetFileName);
					result = true;
				}
				finally
				{
					log.Write(LogLevel.Debug, "Renaming '{0}' to '{1}': {2}.", sourceFileName, targetFileName, OkFailure(result));
				}
			}
		}

		FilesystemFeatures IFileServerFilesystem.GetFeatures()
		{
			return chrootJail.GetFeatures();
		}

		#endregion

		#region IFileServerFile inner class

		/// <summary>
		/// Wraps an opened base file. It counts the bytes moving through it and, on Close, reports
		/// them through the owner's download and upload events.
		/// </summary>
		private class FileServerFile : IFileServerFile, IFileServerHandle
		{
			private FileServerFilesystem owner;

			private readonly IFileServerFile baseFile;
			private readonly string path;
			private long bytesUploaded;
			/// <summary>
			/// Stays null until the first Read call, so the download event fires only if Read was
			/// called, even if every read returned 0 bytes.
			/// </summary>
			private long? bytesDownloaded;
			/// <summary>
			/// Taken from createRequest. It forces the upload event on close even when nothing was
			/// written, e.g. a newly created empty file.
			/// </summary>
			private readonly bool reportUsage;

			public FileServerFile(FileServerFilesystem owner, IFileServerFile baseFile, string path, bool reportUsage)
			{
				this.owner = owner;
				this.baseFile = baseFile;
				this.path = path;
				this.reportUsage = reportUsage;
			}

			public long Length
			{
				get { return baseFile.Length; }
			}

			public int Read(byte[] buffer, int index, int count)
			{
				using (owner.Lock())
				{
					count = baseFile.Read(buffer, index, count);
					// Adds the byte count the base file actually returned, not the requested
					// count.
					bytesDownloaded = bytesDownloaded.GetValueOrDefault() + count;
					return count;
				}
			}

			public void Write(byte[] buffer, int index, int count)
			{
				using (owner.Lock())
				{
					baseFile.Write(buffer, index, count);
					// Counted only after the base write returns, so a write that throws adds
					// nothing.
					bytesUploaded += count;
				}
			}

			public long Seek(FileSeekOrigin origin, long offset)
			{
				using (owner.Lock())
					return baseFile.Seek(origin, offset);
			}

			public void SetItemInfo(FilesystemItem item)
			{
				using (owner.Lock())
				{
					bool result = false;
					try
					{
						baseFile.SetItemInfo(item);
						result = true;
					}
					finally
					{
						owner.Log(LogLevel.Debug, "Setting item info on '{0}': {1}.", this.path, OkFailure(result));
					}
				}
			}

			/// <summary>
			/// If the base close throws, the exception propagates after logging and neither event
			/// is raised. Otherwise the events run in a second session scope, and hasFailed is true
			/// when the close was not requested.
			/// </summary>
			public void Close(bool closeRequested)
			{
				bool result = false;
				try
				{
					using (owner.Lock())
						baseFile.Close(closeRequested);
					result = true;
				}
				finally
				{
					owner.Log(LogLevel.Debug, "Closing file '{0}': {1}.", this.path, OkFailure(result));
				}

				using (owner.Lock())
				{
					if (bytesDownloaded.HasValue)
						owner.RaiseFileDownloadedEvent(path, bytesDownloaded.Value, !closeRequested);
					// Example: a file created and closed with 0 bytes written still raises an
					// upload event with 0, because reportUsage is true.
					if (reportUsage || bytesUploaded > 0)
						owner.RaiseFileUploadedEvent(path, bytesUploaded, !closeRequested);
				}
			}

			public void Lock()
			{
				using (owner.Lock())
					baseFile.Lock();
			}
		}

		#endregion

		#region IAsyncFileServerFile inner class

		private class AsyncFileServerFile : IAsyncFileServerFile, IAsyncFileServerHandle
		{
			private FileServerFilesystem owner;

			private readonly IAsyncFileServerFile baseFile;
			private readonly string path;
			private long bytesUploaded;
			private long? bytesDownloaded;
			private readonly bool reportUsage;

			public AsyncFileServerFile(FileServerFilesystem owner, IAsyncFileServerFile baseFile, string path, bool reportUsage)
			{
				this.owner = owner;
				this.baseFile = baseFile;
				this.path = path;
				this.reportUsage = reportUsage;
			}

			long IAsyncFileServerFile.Seek(FileSeekOrigin origin, long offset)
			{
				using (owner.Lock())
					return baseFile.Seek(origin, offset);
			}

			/// <summary>
			/// Only starting the read runs inside the session scope; the await happens outside it,
			/// and the counter is updated after the task completes.
			/// </summary>
			public async Task<int> ReadAsync(byte[] buffer, int offset, int count)
			{
				Task<int> task;
				using (owner.Lock())
					task = baseFile.ReadAsync(buffer, offset, count);

				count = await task.ConfigureAwait(false);
				bytesDownloaded = bytesDownloaded.GetValueOrDefault() + count;
				return count;
			}

			/// <summary>
			/// A faulted write task throws at the await, so its bytes are never added.
			/// </summary>
			public async Task WriteAsync(byte[] buffer, int offset, int count)
			{
				Task task;
				using (owner.Lock())
					task = baseFile.WriteAsync(buffer, offset, count);

				await task.ConfigureAwait(false);
				bytesUploaded += count;
			}

			public void SetItemInfo(FilesystemItem item)
			{
				bool result = false;
				try
				{
					using (owner.Lock())
						baseFile.SetItemInfo(item);
					result = true;
				}
				finally
				{
					owner.Log(LogLevel.Debug, "Setting item info on '{0}': {1}.", this.path, OkFailure(result));
				}
			}

			/// <summary>
			/// Same order as the synchronous Close: await the base close, log the outcome, then
			/// raise the events in a fresh session scope.
			/// </summary>
			public async Task CloseAsync(bool closeRequested)
			{
				bool result = false;
				try
				{
					Task task;
					using (owner.Lock())
						task = baseFile.CloseAsync(closeRequested);

					await task.ConfigureAwait(false);
					result = true;
				}
				finally
				{
					owner.Log(LogLevel.Debug, "Closing file '{0}': {1}.", this.path, OkFailure(result));
				}

				using (owner.Lock())
				{
					if (bytesDownloaded.HasValue)
						owner.RaiseFileDownloadedEvent(path, bytesDownloaded.Value, !closeRequested);
					if (reportUsage || bytesUploaded > 0)
						owner.RaiseFileUploadedEvent(path, bytesUploaded, !closeRequested);
				}
			}

			/// <summary>
			/// The scope covers only starting the lock call; the returned task is not awaited here.
			/// </summary>
			public Task LockAsync()
			{
				using (owner.Lock())
					return baseFile.LockAsync();
			}
		}

		#endregion

		#region IFileServerDirectory inner class

		/// <summary>
		/// Wraps an opened base directory. It hides hidden entries when the settings say so and
		/// counts the entries it returns for the close log.
		/// </summary>
		private class FileServerDirectory : IFileServerDirectory, IFileServerHandle
		{
			private readonly FileServerFilesystem owner;
			
			private readonly IFileServerDirectory baseDirectory;
			private readonly string path;
			private int itemsEnumerated;

			public FileServerDirectory(FileServerFilesystem owner, IFileServerDirectory baseDirectory, string path)
			{
				this.owner = owner;
				this.baseDirectory = baseDirectory;
				this.path = path;
			}

			public void SetItemInfo(FilesystemItem item)
			{
				using (owner.Lock())
				{
					bool result = false;
					try
					{
						baseDirectory.SetItemInfo(item);
						result = true;
					}
					finally
					{
						owner.Log(LogLevel.Debug, "Setting item info on '{0}': {1}.", this.path, OkFailure(result));
					}
				}
			}

			public FilesystemItem Read()
			{
				bool showHidden = owner.showHiddenItems;
				
				using (owner.Lock())
				{
					FilesystemItem item;
					// Keeps reading past hidden entries when they are not shown; a null from the
					// base directory ends the listing at once.
					do
					{
						item = baseDirectory.Read();
						if (item == null)
							return null; // end of list
					}
					while (!showHidden && ((item.Attributes & FilesystemItemAttributes.Hidden) != 0));

					// Only entries handed to the caller are counted; skipped hidden ones are not.
					itemsEnumerated++;
					return item;
				}
			}

			public void Close(bool closeRequested)
			{
				bool result = false;
				try
				{
					using (owner.Lock())
						baseDirectory.Close(closeRequested);
					result = true;
				}
				finally
				{
					// The last argument picks the plural suffix, giving "1 item" but "0 items" or
					// "2 items".
					owner.Log(
						LogLevel.Debug,
						"Closing directory '{0}': {1} ({2} item{3} enumerated).",
						this.path,
						OkFailure(result),
						itemsEnumerated,
						itemsEnumerated == 1 ? "" : "s"
					);
				}
			}
		}

		#endregion
	}
}
