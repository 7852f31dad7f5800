/*
 * A file system given to a FileServerUser in place of a local folder. The user's root is a
 * directory of it, and its sessions are served from the provider's core file system.
 */
using System;
using System.Threading;
using Rebex.Net.Servers;

namespace Rebex.IO.FileSystem
{
	/// <summary>
	/// A file system a <see cref="Rebex.Net.Servers.FileServerUser"/> can be given instead of a local folder.
	/// </summary>
	public class FileSystemProvider : IWrappedServices, IPath, IFileManager
	{
		private static int lastId;

		private readonly CoreFileSystemProvider coreProvider;
		private readonly string diskPrefix;

		/// <summary>
		/// Creates a provider over the library's in-memory file system: a user given it sees the
		/// contents of the root folder on disk, and every change the user makes is kept in memory
		/// only. Its share mode and directory cache limit are the defaults of FileServerSettings.
		/// </summary>
		public FileSystemProvider()
			: this(InMemory())
		{
		}

		private static CoreFileSystemProvider InMemory()
		{
			FileServerSettings defaults = new FileServerSettings();
			return new VolatileFileSystem(defaults.FileShareMode, defaults.MaxCachedDirectories);
		}

		internal FileSystemProvider(CoreFileSystemProvider coreProvider)
		{
			if (coreProvider == null)
				throw new ArgumentNullException("coreProvider");
			this.coreProvider = coreProvider;
			this.diskPrefix = "fsp" + Interlocked.Increment(ref lastId);
		}

		T IWrappedServices.GetWrapped<T>()
		{
			return this as T;
		}

		string IPath.DiskPrefix
		{
			get { return diskPrefix; }
		}

		bool IPath.DirectoryExists(PhysicalPath path)
		{
			if (path.Prefix != diskPrefix)
				return false;
			FilesystemItem item = coreProvider.GetItemInfo(path.Path);
			return item != null && item.Type == ItemType.Directory;
		}

		CoreFileSystemProvider IFileManager.CoreProvider
		{
			get { return coreProvider; }
		}
	}
}
