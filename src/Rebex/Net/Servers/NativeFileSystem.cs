/*
 * The server's disk file system: paths are the operating system's own, files are FileStreams
 * opened with the configured share mode, and errors of the framework's file API reach the
 * protocols as FilesystemException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rebex.IO;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Each public operation runs inside Run, so file API errors come out as FilesystemException.
	/// Checks made beforehand throw specific statuses that the framework calls would not give.
	/// </summary>
	internal class NativeFileSystem : ServerFileSystem
	{
		private static readonly FilesystemFeatures features = new FilesystemFeatures(true);

		public NativeFileSystem(FileShare shareMode, int maxCachedDirectories)
			: base(shareMode, maxCachedDirectories)
		{
		}

		/// <summary>
		/// Runs the action and passes the five listed framework exception types through MapError.
		/// Exception types not in the filter are not caught here.
		/// </summary>
		private static T Run<T>(Func<T> action)
		{
			try
			{
				return action();
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException || ex is System.Security.SecurityException)
			{
				throw MapError(ex);
			}
		}

		private static void Run(Action action)
		{
			// The action is wrapped as a function that returns null, so both overloads share one
			// catch filter.
			Run<object>(() => { action(); return null; });
		}

		private static FilesystemException MapError(Exception ex)
		{
			// Windows error codes in the HResult tell the causes the exception types do not.
			switch (ex.HResult & 0xFFFF)
			{
				// For example, an HResult whose low 16 bits are 32 gives SharingViolation, built
				// with the full HResult and the original exception. Any value not listed falls
				// through to FilesystemException.From.
				case 32: case 33: return new FilesystemException(FilesystemExceptionStatus.SharingViolation, ex.HResult, ex);
				case 39: case 112: return new FilesystemException(FilesystemExceptionStatus.DiskFull, ex.HResult, ex);
				case 80: case 183: return new FilesystemException(FilesystemExceptionStatus.AlreadyExists, ex.HResult, ex);
				case 145: return new FilesystemException(FilesystemExceptionStatus.DirectoryNotEmpty, ex.HResult, ex);
			}
			return FilesystemException.From(ex);
		}

		internal static FilesystemItem ToItem(FileSystemInfo info)
		{
			// The Directory attribute decides the item type. Only ReadOnly and Hidden are carried
			// over; every other attribute is dropped.
			bool isDirectory = (info.Attributes & FileAttributes.Directory) != 0;
			FilesystemItemAttributes attributes = FilesystemItemAttributes.None;
			if ((info.Attributes & FileAttributes.ReadOnly) != 0)
				attributes |= FilesystemItemAttributes.ReadOnly;
			if ((info.Attributes & FileAttributes.Hidden) != 0)
				attributes |= FilesystemItemAttributes.Hidden;
			// Directories report length 0. Any other info is cast to FileInfo to read its size.
			long length = isDirectory ? 0 : ((FileInfo)info).Length;
			return new FilesystemItem(isDirectory ? ItemType.Directory : ItemType.File, attributes, info.Name, length, info.CreationTimeUtc, info.LastWriteTimeUtc, info.LastAccessTimeUtc);
		}

		private static bool Exists(string path)
		{
			return File.Exists(path) || Directory.Exists(path);
		}

		public override IFileServerDirectory OpenDirectory(string path, string pattern)
		{
			return Run(() =>
			{
				DirectoryInfo directory = new DirectoryInfo(path);
				if (!directory.Exists)
					throw new FilesystemException(FilesystemExceptionStatus.PathNotFound);
				// An empty or null pattern lists everything. The enumeration is lazy, so errors
				// while listing surface later in NativeDirectory.Read, which also runs through
				// Run.
				return (IFileServerDirectory)new NativeDirectory(path, directory.EnumerateFileSystemInfos(string.IsNullOrEmpty(pattern) ? "*" : pattern).GetEnumerator());
			});
		}

		public override IFileServerFile OpenFile(string path, FileOpenMode mode, FileOpenAccess access)
		{
			return Run(() =>
			{
				// Directories are refused up front, and the mode checks give exact statuses such
				// as FileNotFound before FileStream would report the case in its own way.
				if (Directory.Exists(path))
					throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);
				if (mode == FileOpenMode.CreateNew && File.Exists(path))
					throw new FilesystemException(FilesystemExceptionStatus.AlreadyExists);
				if ((mode == FileOpenMode.Open || mode == FileOpenMode.Truncate) && !File.Exists(path))
					throw new FilesystemException(FilesystemExceptionStatus.FileNotFound);

				// FileOpenMode and FileOpenAccess carry the values of FileMode and FileAccess;
				// Append opens for writing only, so a read-write append opens the file and seeks.
				FileMode fileMode = (FileMode)mode;
				if (fileMode == FileMode.Append && (access & FileOpenAccess.Read) != 0)
				{
					FileStream stream = new FileStream(path, FileMode.OpenOrCreate, (FileAccess)access, shareMode);
					// The stream starts at the end, as with Append, but later seeks may still move
					// before that point.
					stream.Seek(0, SeekOrigin.End);
					return (IFileServerFile)new NativeFile(path, stream);
				}
				return new NativeFile(path, new FileStream(path, fileMode, (FileAccess)access, shareMode));
			});
		}

		public override void DeleteFile(string path)
		{
			Run(() =>
			{
				// File.Delete does not throw for a missing file, so this check is what reports
				// FileNotFound.
				if (!File.Exists(path))
					throw new FilesystemException(FilesystemExceptionStatus.FileNotFound);
				File.Delete(path);
			});
		}

		public override void CreateDirectory(string path)
		{
			Run(() =>
			{
				// Directory.CreateDirectory succeeds on an existing directory and makes every
				// missing parent. These checks make creation fail on an existing item and create
				// only one level. GetDirectoryName is null for a root, which skips the parent
				// check.
				if (Exists(path))
					throw new FilesystemException(FilesystemExceptionStatus.AlreadyExists);
				string parent = Path.GetDirectoryName(Path.GetFullPath(path));
				if (parent != null && !Directory.Exists(parent))
					throw new FilesystemException(FilesystemExceptionStatus.PathNotFound);
				Directory.CreateDirectory(path);
			});
		}

		public override void RemoveDirectory(string path)
		{
			Run(() =>
			{
				if (!Directory.Exists(path))
					throw new FilesystemException(FilesystemExceptionStatus.PathNotFound);
				// Only the first entry is read to decide emptiness, so a large directory is never
				// fully listed. Directory.Delete is then the non-recursive form.
				using (IEnumerator<string> e = Directory.EnumerateFileSystemEntries(path).GetEnumerator())
				{
					if (e.MoveNext())
						throw new FilesystemException(FilesystemExceptionStatus.DirectoryNotEmpty);
				}
				Directory.Delete(path);
			});
		}

		public override FilesystemItem GetItemInfo(string path)
		{
			return Run(() =>
			{
				// A file is checked before a directory. A path that is neither gives null rather
				// than an error.
				if (File.Exists(path))
					return ToItem(new FileInfo(path));
				if (Directory.Exists(path))
					return ToItem(new DirectoryInfo(path));
				return null;
			});
		}

		public override void SetItemInfo(string path, FilesystemItem item)
		{
			Run(() =>
			{
				// A path that is neither a file nor a directory becomes a DirectoryInfo whose
				// Exists is false, which gives FileNotFound.
				FileSystemInfo info = File.Exists(path) ? new FileInfo(path) : (FileSystemInfo)new DirectoryInfo(path);
				if (!info.Exists)
					throw new FilesystemException(FilesystemExceptionStatus.FileNotFound);
				SetInfo(info, item, null);
			});
		}

		/// <summary>
		/// Applies the values the item carries; the length through the open stream when there is one.
		/// </summary>
		private static void SetInfo(FileSystemInfo info, FilesystemItem item, FileStream stream)
		{
			// Length is handled first. If attributes set ReadOnly before it, opening the file for
			// writing below could fail.
			if ((item.Fields & FilesystemItemFields.Length) != 0)
			{
				if (info is DirectoryInfo)
					throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);
				if (stream != null)
				{
					stream.SetLength(item.Length);
				}
				else
				{
					// Sharing ReadWrite and Delete keeps other open handles on the file from
					// blocking the resize.
					using (FileStream s = new FileStream(info.FullName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
						s.SetLength(item.Length);
				}
			}
			if ((item.Fields & FilesystemItemFields.Attributes) != 0)
			{
				// ReadOnly and Hidden are cleared and then set from the item, so every other disk
				// attribute keeps its value.
				FileAttributes attributes = info.Attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden);
				if ((item.Attributes & FilesystemItemAttributes.ReadOnly) != 0)
					attributes |= FileAttributes.ReadOnly;
				if ((item.Attributes & FilesystemItemAttributes.Hidden) != 0)
					attributes |= FileAttributes.Hidden;
				info.Attributes = attributes;
			}
			// Times are converted to UTC first. A time of unspecified kind is taken as local by
			// ToUniversalTime.
			if ((item.Fields & FilesystemItemFields.Created) != 0)
				info.CreationTimeUtc = item.Created.ToUniversalTime();
			if ((item.Fields & FilesystemItemFields.Modified) != 0)
				info.LastWriteTimeUtc = item.Modified.ToUniversalTime();
			if ((item.Fields & FilesystemItemFields.Accessed) != 0)
				info.LastAccessTimeUtc = item.Accessed.ToUniversalTime();
		}

		public override void MoveFile(string source, string target)
		{
			Run(() =>
			{
				// A directory may not replace anything at the target. A file may replace an
				// existing file (overwrite is true) but not a directory.
				if (Directory.Exists(source))
				{
					if (Exists(target))
						throw new FilesystemException(FilesystemExceptionStatus.AlreadyExists);
					Directory.Move(source, target);
				}
				else if (File.Exists(source))
				{
					if (Directory.Exists(target))
						throw new FilesystemException(FilesystemExceptionStatus.AlreadyExists);
					File.Move(source, target, true);
				}
				else
				{
					throw new FilesystemException(FilesystemExceptionStatus.FileNotFound);
				}
			});
		}

		public override void CopyFile(string source, string target)
		{
			Run(() =>
			{
				if (!File.Exists(source))
					throw new FilesystemException(FilesystemExceptionStatus.FileNotFound);
				File.Copy(source, target, true);
			});
		}

		public override FilesystemFeatures GetFeatures()
		{
			return features;
		}

		/// <summary>
		/// Listing over a lazy enumerator. Read gives the next item or null at the end, and Close
		/// disposes the enumerator whatever closeRequested says.
		/// </summary>
		private sealed class NativeDirectory : IFileServerDirectory
		{
			private readonly string path;
			private readonly IEnumerator<FileSystemInfo> items;

			public NativeDirectory(string path, IEnumerator<FileSystemInfo> items)
			{
				this.path = path;
				this.items = items;
			}

			public FilesystemItem Read()
			{
				return Run(() => items.MoveNext() ? ToItem(items.Current) : null);
			}

			public void SetItemInfo(FilesystemItem item)
			{
				Run(() => SetInfo(new DirectoryInfo(path), item, null));
			}

			public void Close(bool closeRequested)
			{
				items.Dispose();
			}
		}

		private sealed class NativeFile : IFileServerFile
		{
			private readonly string path;
			private readonly FileStream stream;

			public NativeFile(string path, FileStream stream)
			{
				this.path = path;
				this.stream = stream;
			}

			public long Length
			{
				get { return Run(() => stream.Length); }
			}

			public int Read(byte[] buffer, int offset, int count)
			{
				return Run(() => stream.Read(buffer, offset, count));
			}

			public void Write(byte[] buffer, int offset, int count)
			{
				Run(() => stream.Write(buffer, offset, count));
			}

			public long Seek(FileSeekOrigin origin, long offset)
			{
				// FileSeekOrigin is cast straight to SeekOrigin, which relies on their values
				// being equal. Note that Seek takes the offset first.
				return Run(() => stream.Seek(offset, (SeekOrigin)origin));
			}

			public void SetItemInfo(FilesystemItem item)
			{
				Run(() =>
				{
					// Buffered writes are flushed before the length and times are set, so a later
					// flush cannot grow the file again or move its modified time.
					stream.Flush();
					SetInfo(new FileInfo(path), item, stream);
				});
			}

			public void Close(bool closeRequested)
			{
				Run(() => stream.Dispose());
			}

			public void Lock()
			{
				// Flush(true) writes through the operating system's buffers to the disk, not only
				// the stream's own buffer.
				Run(() => stream.Flush(true));
			}
		}
	}
}
