/*
 * The file system of a user without a root: it holds nothing, so every item is missing and every
 * change is refused.
 */
using Rebex.IO;
using Rebex.IO.FileSystem;
using Rebex.Net.Servers;

namespace dalvino
{
	/// <summary>
	/// Every member ignores its arguments, and none of them touches any storage.
	/// </summary>
	internal class EmptyFileSystem : IFileStreamProvider
	{
		/// <summary>
		/// One features object is shared by every instance and returned by GetFeatures.
		/// </summary>
		private static readonly FilesystemFeatures features = new FilesystemFeatures(false);

		private static FilesystemException Denied()
		{
			return new FilesystemException(FilesystemExceptionStatus.AccessDenied);
		}

		/// <summary>
		/// Listing reports PathNotFound, while the calls that open or change an item report
		/// AccessDenied.
		/// </summary>
		public IFileServerDirectory OpenDirectory(string path, string pattern) { throw new FilesystemException(FilesystemExceptionStatus.PathNotFound); }
		public IFileServerFile OpenFile(string path, OpenModeKind mode, NodeContentAccess access) { throw Denied(); }
		public IAsyncFileServerFile OpenFileAsync(string path, OpenModeKind mode, NodeContentAccess access) { throw Denied(); }
		public void DeleteFile(string path) { throw Denied(); }
		public void CreateDirectory(string path) { throw Denied(); }
		public void RemoveDirectory(string path) { throw Denied(); }
		/// <summary>
		/// Null is the missing-item answer: FtpSession's GetItem turns it into a 550 reply, and
		/// TryGetItem makes login start at "/".
		/// </summary>
		public FilesystemItem GetItemInfo(string path) { return null; }
		public void SetItemInfo(string path, FilesystemItem info) { throw Denied(); }
		public void MoveFile(string source, string target) { throw Denied(); }
		public void CopyFile(string source, string target) { throw Denied(); }
		public FilesystemFeatures GetFeatures() { return features; }
	}
}
