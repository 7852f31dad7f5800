/*
 * Confines a user to one directory of a file system: each virtual path ("/" is the user's root)
 * is made canonical, so ".." stops at the root, and then put under the base path.
 */
using System;
using System.IO;
using Rebex.IO;

namespace Rebex.Net.Servers
{
	internal class ChrootJail
	{
		private static readonly FilesystemFeatures paths = new FilesystemFeatures(false);

		private readonly string basePath;
		private readonly IFileServerFilesystem fileSystem;

		public ChrootJail(string basePath, IFileServerFilesystem fileSystem)
		{
			if (basePath == null)
				throw new ArgumentNullException("basePath");
			if (fileSystem == null)
				throw new ArgumentNullException("fileSystem");
			this.basePath = basePath;
			this.fileSystem = fileSystem;
		}

		private static string Canonicalize(string path)
		{
			// Where the system takes '\' as a separator, so does the jail, or "..\" would pass.
			if (Path.DirectorySeparatorChar == '\\')
				path = path.Replace('\\', '/');
			try
			{
				return paths.CombinePath("/", path);
			}
			catch (ArgumentException)
			{
				throw new FilesystemException(FilesystemExceptionStatus.InvalidPath);
			}
		}

		/// <summary>
		/// Maps a virtual path to the base file system's path.
		/// </summary>
		private string Map(string path)
		{
			string virtualPath = Canonicalize(path);
			if (virtualPath == "/")
				return basePath;
			return basePath.TrimEnd('/', '\\') + virtualPath;
		}

		/// <summary>
		/// The root itself can't be deleted or renamed through the jail.
		/// </summary>
		private string MapChangeable(string path)
		{
			if (Canonicalize(path) == "/")
				throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);
			return Map(path);
		}

		public PathInfo GetPathInfo(string path)
		{
			return new PathInfo(Canonicalize(path), path);
		}

		public IFileServerDirectory OpenDirectory(string path, string pattern)
		{
			return fileSystem.OpenDirectory(Map(path), pattern);
		}

		public IFileServerFile OpenFile(string path, FileOpenMode mode, FileOpenAccess access)
		{
			return fileSystem.OpenFile(Map(path), mode, access);
		}

		public void CreateDirectory(string path)
		{
			fileSystem.CreateDirectory(Map(path));
		}

		public void RemoveDirectory(string path)
		{
			fileSystem.RemoveDirectory(MapChangeable(path));
		}

		public void DeleteFile(string path)
		{
			fileSystem.DeleteFile(MapChangeable(path));
		}

		public FilesystemItem GetItemInfo(string path)
		{
			return fileSystem.GetItemInfo(Map(path));
		}

		public void SetItemInfo(string path, FilesystemItem item)
		{
			fileSystem.SetItemInfo(Map(path), item);
		}

		public void CopyFile(string sourceFileName, string targetFileName)
		{
			fileSystem.CopyFile(Map(sourceFileName), MapChangeable(targetFileName));
		}

		public void MoveFile(string sourceFileName, string targetFileName)
		{
			fileSystem.MoveFile(MapChangeable(sourceFileName), MapChangeable(targetFileName));
		}

		public FilesystemFeatures GetFeatures()
		{
			return fileSystem.GetFeatures();
		}
	}
}
