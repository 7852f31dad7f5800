/*
 * The server's in-memory file system: it shows what is on the disk, but every change stays in
 * memory and the disk is never written. A directory's listing is read from the disk the first time
 * the directory is used and a file's content the first time it is opened. Listings that nothing
 * changed are dropped, oldest first, when more than maxCachedDirectories are held, and read again
 * when needed. Open files follow the share mode as FileStreams do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using Rebex.IO;

namespace Rebex.Net.Servers
{
	internal class VolatileFileSystem : ServerFileSystem
	{
		private static readonly FilesystemFeatures features = new FilesystemFeatures(false);
		/// <summary>
		/// Names compare case-insensitively when the separator is a backslash, as on Windows, and
		/// ordinally elsewhere. comparer keys every roots and Children dictionary, and ignoreCase
		/// also drives wildcard matching in OpenDirectory.
		/// </summary>
		private static readonly bool ignoreCase = Path.DirectorySeparatorChar == '\\';
		private static readonly StringComparer comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

		private readonly object sync = new object();
		/// <summary>
		/// Holds one directory node per path root, such as "C:\" or "/". Find creates it the first
		/// time the root is seen, and the code here never removes it.
		/// </summary>
		private readonly Dictionary<string, Node> roots = new Dictionary<string, Node>(comparer);
		/// <summary>
		/// Lists the directories whose listing GetChildren has read, in load order, and
		/// DropListings picks from it by LastUse. Directories made by CreateDirectory get a listing
		/// from NewNode and are never added, so they are never dropped.
		/// </summary>
		private readonly List<Node> cachedDirectories = new List<Node>();
		/// <summary>
		/// A logical counter behind LastUse, raised on each GetChildren call. A larger value means
		/// the directory was listed or walked through more recently.
		/// </summary>
		private long clock;

		public VolatileFileSystem(FileShare shareMode, int maxCachedDirectories)
			: base(shareMode, maxCachedDirectories)
		{
		}

		/// <summary>
		/// A file or directory node. Children stays null until the listing is read, and Content
		/// stays null until the file is opened or its info is set. Until then Length reports
		/// DiskLength.
		/// </summary>
		private sealed class Node
		{
			public string Name;
			public bool IsDirectory;
			public Node Parent;
			// Where a listing or content not read yet comes from; null for what exists only in memory.
			public string DiskPath;
			public Dictionary<string, Node> Children;
			public MemoryStream Content;
			public long DiskLength;
			public DateTime Created, Modified, Accessed;
			public FilesystemItemAttributes Attributes;
			/// <summary>
			/// Holds the open VolatileFile instances on this node. OpenFile and CheckDelete test
			/// their Access and Share, and Close removes them.
			/// </summary>
			public List<VolatileFile> Handles = new List<VolatileFile>();
			// Set when anything in or under this node changed; such listings are never dropped.
			public bool Changed;
			/// <summary>
			/// Holds the clock value from the last GetChildren call on this directory. The smallest
			/// value among the droppable listings goes first.
			/// </summary>
			public long LastUse;

			public long Length { get { return Content != null ? Content.Length : DiskLength; } }
		}

		/// <summary>
		/// Every operation takes the one lock, trims the listing cache, then runs. I/O, access,
		/// argument and not-supported errors from disk reads or from path parsing are converted by
		/// FilesystemException.From. Any other exception passes through unchanged.
		/// </summary>
		private T Run<T>(Func<T> action)
		{
			lock (sync)
			{
				try
				{
					// Listings are dropped between operations only, so none goes while in use.
					DropListings();
					return action();
				}
				catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
				{
					throw FilesystemException.From(ex);
				}
			}
		}

		private void Run(Action action)
		{
			Run<object>(() => { action(); return null; });
		}

		/// <summary>
		/// Builds a node that still points at the disk. Children and Content stay null, so the
		/// listing or content is read only when first needed. Of the disk attributes, only ReadOnly
		/// and Hidden carry over, and times are kept in UTC.
		/// </summary>
		private static Node FromDisk(FileSystemInfo info)
		{
			Node node = new Node();
			node.Name = info.Name;
			node.IsDirectory = (info.Attributes & FileAttributes.Directory) != 0;
			node.DiskPath = info.FullName;
			if (!node.IsDirectory)
				node.DiskLength = ((FileInfo)info).Length;
			node.Created = info.CreationTimeUtc;
			node.Modified = info.LastWriteTimeUtc;
			node.Accessed = info.LastAccessTimeUtc;
			if ((info.Attributes & FileAttributes.ReadOnly) != 0)
				node.Attributes |= FilesystemItemAttributes.ReadOnly;
			if ((info.Attributes & FileAttributes.Hidden) != 0)
				node.Attributes |= FilesystemItemAttributes.Hidden;
			return node;
		}

		/// <summary>
		/// Makes a node that exists only in memory. DiskPath stays null and an empty listing or
		/// empty content is set at once, so GetChildren and LoadContent never touch the disk for
		/// it.
		/// </summary>
		private static Node NewNode(string name, bool isDirectory)
		{
			Node node = new Node();
			node.Name = name;
			node.IsDirectory = isDirectory;
			node.Created = node.Modified = node.Accessed = DateTime.UtcNow;
			// Hidden by the rule the disk gives a new name: outside Windows, a dot-name is hidden.
			if (!OperatingSystem.IsWindows() && name.StartsWith('.'))
				node.Attributes |= FilesystemItemAttributes.Hidden;
			if (isDirectory)
				node.Children = new Dictionary<string, Node>(comparer);
			else
				node.Content = new MemoryStream();
			return node;
		}

		private static FilesystemItem ToItem(Node node)
		{
			// Directories always report length 0. A file reports its loaded content length, or
			// else the size found on disk.
			return new FilesystemItem(node.IsDirectory ? ItemType.Directory : ItemType.File, node.Attributes, node.Name, node.IsDirectory ? 0 : node.Length, node.Created, node.Modified, node.Accessed);
		}

		/// <summary>
		/// Flags the node and each ancestor up to its root. DropListings never drops a flagged
		/// listing, so an in-memory change cannot be lost by reading that directory from disk
		/// again. Nothing here clears the flag.
		/// </summary>
		private static void MarkChanged(Node node)
		{
			for (; node != null; node = node.Parent)
				node.Changed = true;
		}

		/// <summary>
		/// Returns the listing, reading it from disk on first use or after a drop, and registers it
		/// in cachedDirectories. Every call refreshes LastUse, including the walk in Find. A null
		/// DiskPath, or a path no longer on disk, gives an empty listing.
		/// </summary>
		private Dictionary<string, Node> GetChildren(Node directory)
		{
			directory.LastUse = ++clock;
			if (directory.Children != null)
				return directory.Children;

			Dictionary<string, Node> children = new Dictionary<string, Node>(comparer);
			if (directory.DiskPath != null && Directory.Exists(directory.DiskPath))
			{
				foreach (FileSystemInfo info in new DirectoryInfo(directory.DiskPath).EnumerateFileSystemInfos())
				{
					Node child = FromDisk(info);
					// Parent lets MarkChanged and Detach walk upward from the child.
					child.Parent = directory;
					children[child.Name] = child;
				}
			}
			directory.Children = children;
			// Added once per load: a listing leaves this list whenever it is dropped or its
			// directory removed, before it can load again.
			cachedDirectories.Add(directory);
			return children;
		}

		/// <summary>
		/// Drops the oldest unchanged listings whose subdirectories hold none, over the limit.
		/// </summary>
		private void DropListings()
		{
			// A limit of zero or less turns dropping off. Each pass picks the unchanged listing
			// with the smallest LastUse whose children hold no listing and no open handle. If none
			// qualifies, the cache stays over the limit. For example, with limit 2 and three
			// unchanged listings at LastUse 5, 9 and 12, the one at 5 goes and the loop stops.
			while (maxCachedDirectories > 0 && cachedDirectories.Count > maxCachedDirectories)
			{
				Node oldest = null;
				foreach (Node d in cachedDirectories)
				{
					if (d.Changed || d.Children == null || (oldest != null && d.LastUse >= oldest.LastUse))
						continue;
					bool leaf = true;
					foreach (Node c in d.Children.Values)
						leaf &= c.Children == null && c.Handles.Count == 0;
					if (leaf)
						oldest = d;
				}
				if (oldest == null)
					return;
				// With Children null, the next GetChildren reads the directory from disk and
				// builds new Node objects.
				oldest.Children = null;
				cachedDirectories.Remove(oldest);
			}
		}

		/// <summary>
		/// Path.GetFullPath resolves relative paths and folds "." and "..". The root is then cut
		/// off and the rest split on both separators, with empty parts removed. For example,
		/// "/a//b/" on Linux gives root "/" and parts ["a", "b"].
		/// </summary>
		private static string[] Split(string path, out string root)
		{
			string full = Path.GetFullPath(path);
			root = Path.GetPathRoot(full);
			return full.Substring(root.Length).Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
		}

		private Node Find(string path)
		{
			string root;
			string[] parts = Split(path, out root);
			return Find(root, parts, parts.Length);
		}

		/// <summary>
		/// Walks count parts down from the root, loading each listing on the way. It returns null
		/// when a part is missing or a non-final part is a file. With count 0 it returns the root
		/// node itself.
		/// </summary>
		private Node Find(string root, string[] parts, int count)
		{
			Node node;
			if (!roots.TryGetValue(root, out node))
			{
				node = new Node();
				node.Name = root;
				node.IsDirectory = true;
				node.DiskPath = root;
				roots[root] = node;
			}
			for (int i = 0; i < count && node != null; i++)
			{
				if (!node.IsDirectory)
					return null;
				GetChildren(node).TryGetValue(parts[i], out node);
			}
			return node;
		}

		/// <summary>
		/// Finds the directory that holds path; null when path is a root.
		/// </summary>
		private Node FindParent(string path, out string name)
		{
			string root;
			string[] parts = Split(path, out root);
			if (parts.Length == 0)
			{
				name = null;
				return null;
			}
			// For example, "/a/b/c" gives name "c" and the node for "/a/b". Only the parents must
			// exist, and a missing or file parent throws PathNotFound.
			name = parts[parts.Length - 1];
			Node parent = Find(root, parts, parts.Length - 1);
			if (parent == null || !parent.IsDirectory)
				throw new FilesystemException(FilesystemExceptionStatus.PathNotFound);
			return parent;
		}

		/// <summary>
		/// Takes the node out of its parent's listing and flags the parent chain. The node keeps
		/// its own subtree, so a move can reattach it whole.
		/// </summary>
		private static void Detach(Node node)
		{
			node.Parent.Children.Remove(node.Name);
			MarkChanged(node.Parent);
			node.Parent = null;
		}

		/// <summary>
		/// Sets the name and stores the node under it, replacing any entry of that name without
		/// checks. Callers reject or detach an existing entry first.
		/// </summary>
		private static void Attach(Node parent, Node node, string name)
		{
			node.Name = name;
			node.Parent = parent;
			parent.Children[name] = node;
			MarkChanged(parent);
		}

		private static void CheckDelete(Node node)
		{
			// Removal fails with SharingViolation if any open handle lacks FileShare.Delete. A
			// node with no handles always passes.
			foreach (VolatileFile handle in node.Handles)
			{
				if ((handle.Share & FileShare.Delete) == 0)
					throw new FilesystemException(FilesystemExceptionStatus.SharingViolation);
			}
		}

		/// <summary>
		/// Reads the whole file into memory once; after that, reads and writes use only the
		/// MemoryStream. A node without DiskPath gets empty content.
		/// </summary>
		private void LoadContent(Node node)
		{
			if (node.Content != null)
				return;
			MemoryStream content = new MemoryStream();
			if (node.DiskPath != null)
			{
				byte[] data = File.ReadAllBytes(node.DiskPath);
				content.Write(data, 0, data.Length);
			}
			node.Content = content;
		}

		/// <summary>
		/// Applies only the fields flagged in item.Fields. A length on a directory is refused; on a
		/// file it cuts or extends the loaded content. Only ReadOnly and Hidden are kept, and times
		/// are stored as UTC. The node is marked changed even when no field is set.
		/// </summary>
		private static void Apply(Node node, FilesystemItem item)
		{
			if ((item.Fields & FilesystemItemFields.Length) != 0)
			{
				if (node.IsDirectory)
					throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);
				node.Content.SetLength(item.Length);
			}
			if ((item.Fields & FilesystemItemFields.Attributes) != 0)
				node.Attributes = item.Attributes & (FilesystemItemAttributes.ReadOnly | FilesystemItemAttributes.Hidden);
			if ((item.Fields & FilesystemItemFields.Created) != 0)
				node.Created = item.Created.ToUniversalTime();
			if ((item.Fields & FilesystemItemFields.Modified) != 0)
				node.Modified = item.Modified.ToUniversalTime();
			if ((item.Fields & FilesystemItemFields.Accessed) != 0)
				node.Accessed = item.Accessed.ToUniversalTime();
			MarkChanged(node);
		}

		/// <summary>
		/// The matching entries are copied into a snapshot when the directory is opened, so later
		/// changes don't show in it. An empty or null pattern lists everything. Otherwise * and ?
		/// wildcards apply, case-insensitively where ignoreCase is set.
		/// </summary>
		public override IFileServerDirectory OpenDirectory(string path, string pattern)
		{
			return Run(() =>
			{
				Node node = Find(path);
				if (node == null || !node.IsDirectory)
					throw new FilesystemException(FilesystemExceptionStatus.PathNotFound);
				List<FilesystemItem> items = new List<FilesystemItem>();
				foreach (Node child in GetChildren(node).Values)
				{
					if (string.IsNullOrEmpty(pattern) || FileSystemName.MatchesSimpleExpression(pattern, child.Name, ignoreCase))
						items.Add(ToItem(child));
				}
				return (IFileServerDirectory)new VolatileDirectory(this, node, items);
			});
		}

		/// <summary>
		/// Resolves the parent, checks the mode against existence, checks share conflicts, creates
		/// a missing file, then loads the content and truncates if asked. Modes the switch doesn't
		/// list create the file when it is missing.
		/// </summary>
		public override IFileServerFile OpenFile(string path, FileOpenMode mode, FileOpenAccess access)
		{
			return Run(() =>
			{
				string name;
				Node parent = FindParent(path, out name);
				// A root path names no file, so it is refused.
				if (parent == null)
					throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);
				Node node;
				GetChildren(parent).TryGetValue(name, out node);
				if (node != null && node.IsDirectory)
					throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);

				switch (mode)
				{
					case FileOpenMode.CreateNew:
						if (node != null)
							throw new FilesystemException(FilesystemExceptionStatus.AlreadyExists);
						break;
					case FileOpenMode.Open:
					case FileOpenMode.Truncate:
						if (node == null)
							throw new FilesystemException(FilesystemExceptionStatus.FileNotFound);
						break;
				}

				// The cast relies on FileOpenAccess's read and write bits matching FileAccess.
				FileAccess fileAccess = (FileAccess)access;
				if (node != null)
				{
					// Both ways must agree: each existing handle's Share must allow the new
					// access, and shareMode must allow what the existing handle holds. For
					// example, with shareMode Read, a second reader passes, but a writer fails
					// against a handle whose Share lacks Write.
					foreach (VolatileFile handle in node.Handles)
					{
						if (((fileAccess & FileAccess.Read) != 0 && (handle.Share & FileShare.Read) == 0)
							|| ((fileAccess & FileAccess.Write) != 0 && (handle.Share & FileShare.Write) == 0)
							|| ((handle.Access & FileAccess.Read) != 0 && (shareMode & FileShare.Read) == 0)
							|| ((handle.Access & FileAccess.Write) != 0 && (shareMode & FileShare.Write) == 0))
							throw new FilesystemException(FilesystemExceptionStatus.SharingViolation);
					}
				}
				else
				{
					node = NewNode(name, false);
					Attach(parent, node, name);
				}

				LoadContent(node);
				// Create and Truncate both start from empty content; other modes keep the bytes
				// already there.
				if (mode == FileOpenMode.Create || mode == FileOpenMode.Truncate)
					node.Content.SetLength(0);
				// Opening for write stamps Modified and marks the tree changed even if nothing is
				// written.
				if ((fileAccess & FileAccess.Write) != 0)
				{
					node.Modified = DateTime.UtcNow;
					MarkChanged(node);
				}

				VolatileFile file = new VolatileFile(this, node, fileAccess, shareMode);
				// Append only moves the starting position to the current end. Later writes go
				// wherever the handle's position is.
				if (mode == FileOpenMode.Append)
					file.Seek(FileSeekOrigin.End, 0);
				// The handle is registered only after every check has passed, so a refused open
				// leaves no share claim behind.
				node.Handles.Add(file);
				return (IFileServerFile)file;
			});
		}

		/// <summary>
		/// The file is removed from memory only, and the disk copy stays. The parent listing is now
		/// marked changed, so it is never re-read and the file stays gone. Handles opened with
		/// FileShare.Delete keep working on the detached node.
		/// </summary>
		public override void DeleteFile(string path)
		{
			Run(() =>
			{
				Node node = Find(path);
				if (node == null || node.IsDirectory)
					throw new FilesystemException(FilesystemExceptionStatus.FileNotFound);
				CheckDelete(node);
				Detach(node);
			});
		}

		public override void CreateDirectory(string path)
		{
			Run(() =>
			{
				string name;
				Node parent = FindParent(path, out name);
				// A root path and an existing entry of either kind both give AlreadyExists.
				if (parent == null || GetChildren(parent).ContainsKey(name))
					throw new FilesystemException(FilesystemExceptionStatus.AlreadyExists);
				Attach(parent, NewNode(name, true), name);
			});
		}

		/// <summary>
		/// Roots can't be removed. Emptiness is judged on the in-memory listing, which is loaded
		/// from disk if needed. Leaving cachedDirectories keeps DropListings from touching the
		/// removed node.
		/// </summary>
		public override void RemoveDirectory(string path)
		{
			Run(() =>
			{
				Node node = Find(path);
				if (node == null || !node.IsDirectory)
					throw new FilesystemException(FilesystemExceptionStatus.PathNotFound);
				if (node.Parent == null)
					throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);
				if (GetChildren(node).Count > 0)
					throw new FilesystemException(FilesystemExceptionStatus.DirectoryNotEmpty);
				cachedDirectories.Remove(node);
				Detach(node);
			});
		}

		/// <summary>
		/// A missing path gives null rather than an exception. A root reports the root string as
		/// its name, and file content is not loaded.
		/// </summary>
		public override FilesystemItem GetItemInfo(string path)
		{
			return Run(() =>
			{
				Node node = Find(path);
				return node == null ? null : ToItem(node);
			});
		}

		/// <summary>
		/// Content is loaded first so a length change has data to cut or extend. This reads the
		/// whole file from disk even when only times change.
		/// </summary>
		public override void SetItemInfo(string path, FilesystemItem item)
		{
			Run(() =>
			{
				Node node = Find(path);
				if (node == null)
					throw new FilesystemException(FilesystemExceptionStatus.FileNotFound);
				if (!node.IsDirectory)
					LoadContent(node);
				Apply(node, item);
			});
		}

		/// <summary>
		/// Moves files and directories, carrying any subtree along. A root target gives
		/// AlreadyExists. An existing target other than the source is replaced only when both are
		/// files. If the target resolves to the source itself, only the name changes, which can
		/// alter letter case when ignoreCase is set.
		/// </summary>
		public override void MoveFile(string source, string target)
		{
			Run(() =>
			{
				Node node = Find(source);
				if (node == null)
					throw new FilesystemException(FilesystemExceptionStatus.FileNotFound);
				if (node.Parent == null)
					throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);
				string name;
				Node parent = FindParent(target, out name);
				if (parent == null)
					throw new FilesystemException(FilesystemExceptionStatus.AlreadyExists);
				// Walks from the target's parent up to its root; finding the source there means a
				// directory would move into itself. For example, moving /a to /a/b/c meets /a
				// above /a/b.
				for (Node p = parent; p != null; p = p.Parent)
				{
					if (p == node)
						throw new FilesystemException(FilesystemExceptionStatus.InvalidPath);
				}

				Node existing;
				if (GetChildren(parent).TryGetValue(name, out existing) && existing != node)
				{
					// A file replaces a file, as a rename on the disk does.
					if (node.IsDirectory || existing.IsDirectory)
						throw new FilesystemException(FilesystemExceptionStatus.AlreadyExists);
					CheckDelete(existing);
					Detach(existing);
				}
				// The source counts as removed, so its open handles need FileShare.Delete too.
				// Directories have no handles and always pass.
				CheckDelete(node);
				Detach(node);
				Attach(parent, node, name);
			});
		}

		/// <summary>
		/// The copy is a new in-memory node, so its times are new and its attributes follow
		/// NewNode's rule rather than the source's. An existing file target is replaced if it may
		/// be deleted.
		/// </summary>
		public override void CopyFile(string source, string target)
		{
			Run(() =>
			{
				Node node = Find(source);
				if (node == null || node.IsDirectory)
					throw new FilesystemException(FilesystemExceptionStatus.FileNotFound);
				string name;
				Node parent = FindParent(target, out name);
				if (parent == null)
					throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);
				Node existing;
				if (GetChildren(parent).TryGetValue(name, out existing))
				{
					if (existing.IsDirectory)
						throw new FilesystemException(FilesystemExceptionStatus.AlreadyExists);
					CheckDelete(existing);
					Detach(existing);
				}
				LoadContent(node);
				Node copy = NewNode(name, false);
				// MemoryStream.WriteTo copies the whole buffer whatever the source's Position is.
				node.Content.WriteTo(copy.Content);
				Attach(parent, copy, name);
			});
		}

		public override FilesystemFeatures GetFeatures()
		{
			return features;
		}

		/// <summary>
		/// Hands out the snapshot taken by OpenDirectory one item at a time. Read returns null
		/// after the last item or after Close, and SetItemInfo applies to the opened directory's
		/// own node.
		/// </summary>
		private sealed class VolatileDirectory : IFileServerDirectory
		{
			private readonly VolatileFileSystem owner;
			private readonly Node node;
			private readonly List<FilesystemItem> items;
			private int next;

			public VolatileDirectory(VolatileFileSystem owner, Node node, List<FilesystemItem> items)
			{
				this.owner = owner;
				this.node = node;
				this.items = items;
			}

			public FilesystemItem Read()
			{
				return next < items.Count ? items[next++] : null;
			}

			public void SetItemInfo(FilesystemItem item)
			{
				owner.Run(() => Apply(node, item));
			}

			public void Close(bool closeRequested)
			{
				next = items.Count;
			}
		}

		/// <summary>
		/// Each handle keeps its own position but shares the node's MemoryStream with other
		/// handles. The stream's Position is set from this handle's position before each read or
		/// write, under the lock, so handles don't move each other.
		/// </summary>
		private sealed class VolatileFile : IFileServerFile
		{
			private readonly VolatileFileSystem owner;
			private readonly Node node;
			/// <summary>
			/// Public so OpenFile and CheckDelete can test this handle's claims.
			/// </summary>
			public readonly FileAccess Access;
			public readonly FileShare Share;
			private long position;

			public VolatileFile(VolatileFileSystem owner, Node node, FileAccess access, FileShare share)
			{
				this.owner = owner;
				this.node = node;
				this.Access = access;
				this.Share = share;
			}

			public long Length
			{
				// Gives the live length, including writes made through other handles.
				get { return owner.Run(() => node.Content.Length); }
			}

			public int Read(byte[] buffer, int offset, int count)
			{
				return owner.Run(() =>
				{
					if ((Access & FileAccess.Read) == 0)
						throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);
					// Clamped because Seek may leave the position past the end; a read there
					// returns 0.
					node.Content.Position = Math.Min(position, node.Content.Length);
					int read = node.Content.Read(buffer, offset, count);
					position += read;
					node.Accessed = DateTime.UtcNow;
					return read;
				});
			}

			public void Write(byte[] buffer, int offset, int count)
			{
				owner.Run(() =>
				{
					if ((Access & FileAccess.Write) == 0)
						throw new FilesystemException(FilesystemExceptionStatus.AccessDenied);
					// A position past the end extends the stream with zeros. For example, with
					// length 10, a position of 20 and 5 bytes written, the length becomes 25 and
					// bytes 10 to 19 are zero.
					node.Content.Position = position;
					node.Content.Write(buffer, offset, count);
					position += count;
					node.Modified = DateTime.UtcNow;
					MarkChanged(node);
				});
			}

			public long Seek(FileSeekOrigin origin, long offset)
			{
				return owner.Run(() =>
				{
					// Any origin other than End counts from offset zero. A result past the end is
					// allowed, and one below zero gives SeekFault.
					long start = origin == FileSeekOrigin.End ? node.Content.Length : 0;
					if (start + offset < 0)
						throw new FilesystemException(FilesystemExceptionStatus.SeekFault);
					position = start + offset;
					return position;
				});
			}

			public void SetItemInfo(FilesystemItem item)
			{
				owner.Run(() => Apply(node, item));
			}

			public void Close(bool closeRequested)
			{
				// Releases this handle's share claims while the content stays with the node. A
				// second Close finds nothing to remove.
				owner.Run(() => node.Handles.Remove(this));
			}

			public void Lock()
			{
				// Nothing of this file system reaches storage (GetFeatures tells the same).
				throw new NotSupportedException("Flushing is not supported by the volatile file system.");
			}
		}
	}
}
