/*
 * The server's own file systems under the users' session file systems: NativeFileSystem works on
 * the disk, VolatileFileSystem keeps every change in memory. Both take the share mode that open
 * files allow to others and the number of directory listings a file system may keep cached.
 */
using System.IO;
using Rebex.IO;

namespace Rebex.Net.Servers
{
	internal abstract class ServerFileSystem : IFileServerFilesystem
	{
		protected readonly FileShare shareMode;
		protected readonly int maxCachedDirectories;

		protected ServerFileSystem(FileShare shareMode, int maxCachedDirectories)
		{
			this.shareMode = shareMode;
			this.maxCachedDirectories = maxCachedDirectories;
		}

		public abstract IFileServerDirectory OpenDirectory(string path, string pattern);
		public abstract IFileServerFile OpenFile(string path, FileOpenMode mode, FileOpenAccess access);
		public abstract void DeleteFile(string path);
		public abstract void CreateDirectory(string path);
		public abstract void RemoveDirectory(string path);
		public abstract FilesystemItem GetItemInfo(string path);
		public abstract void SetItemInfo(string path, FilesystemItem item);
		public abstract void MoveFile(string source, string target);
		public abstract void CopyFile(string source, string target);
		public abstract FilesystemFeatures GetFeatures();
	}
}
