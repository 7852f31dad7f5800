/*
 * Runs the per-user session file system, obtained through FileServerUser.GetSessionFileSystem,
 * against a temporary directory tree in both disk-backed and in-memory modes. Most tests build a
 * FileServer and a user rooted at root. They open a session file system through Open and drive it
 * with the Write, Read and List helpers and the shared RoundTrip sequence. The constructor puts
 * keep.txt inside root and outside.txt beside it, so tests can check that paths stay inside root
 * and that disk contents end as they began. xUnit creates a fresh instance per test, so each test
 * gets its own tree, which Dispose removes.
 */
using System.Net;
using dalvino;
using Rebex.IO;
using Rebex.IO.FileSystem;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Xunit;
using FileOpenAccess = Rebex.IO.FileSystem.NodeContentAccess;
using FileOpenMode = dalvino.OpenModeKind;
using SessionFs = dalvino.IFileStreamProvider;

namespace Security.Tests
{
	// The session file system as the SFTP, SCP and FTP modules get it from FileServerUser.
	public class FileSystemTests : IDisposable
	{
		/// <summary>
		/// Per-instance directory that holds root and outside.txt; deleting it in Dispose removes
		/// everything a test made, including anything created beside root.
		/// </summary>
		private readonly string top;
		/// <summary>
		/// Directory the test users are rooted at; the session file system shows it as "/", so
		/// "/made" lands at root/made.
		/// </summary>
		private readonly string root;

		public FileSystemTests()
		{
			// The N format gives 32 hex digits without hyphens, so concurrent test instances get
			// distinct directories.
			top = Path.Combine(Path.GetTempPath(), "fs-tests-" + Guid.NewGuid().ToString("N"));
			root = Path.Combine(top, "root");
			Directory.CreateDirectory(root);
			// outside.txt sits one level above root; DotDot_StaysInsideTheRoot expects it to be
			// unreachable through "..".
			File.WriteAllText(Path.Combine(top, "outside.txt"), "outside");
			// keep.txt is the only entry root starts with, and RoundTrip and several disk checks
			// expect it to be the only one left at the end.
			File.WriteAllText(Path.Combine(root, "keep.txt"), "keep");
		}

		public void Dispose()
		{
			// Recursive, since tests leave files and directories under root.
			Directory.Delete(top, true);
		}

		/// <summary>
		/// Minimal ServerConnection on loopback endpoints, so a ServerSession can be created
		/// without a real client; negotiation and disposal complete at once.
		/// </summary>
		internal sealed class TestConnection : ServerConnection
		{
			public TestConnection() : base(1, new IPEndPoint(IPAddress.Loopback, 22), new IPEndPoint(IPAddress.Loopback, 50000)) { }
			internal override Task NegotiateAsync() => Task.CompletedTask;
			protected override Task DisposeAsyncCore() => Task.CompletedTask;
		}

		/// <summary>
		/// Builds the session and context a module would supply (the SFTP module here) and asks the
		/// user for its session file system; for a user without a root this returns null, as
		/// UserWithoutRoot_HasNoFileSystem shows.
		/// </summary>
		private static SessionFs Open(FileServer server, FileServerUser user)
		{
			var session = new ServerSession(new TestConnection());
			var context = new ServerContext(server, new SftpModule(), null, session, user);
			return user.GetSessionFileSystem(server, session, context);
		}

		private static void Write(SessionFs fs, string path, string text)
		{
			// Create mode replaces an existing file, which VolatileFileSystem relies on when it
			// overwrites keep.txt.
			var file = fs.OpenFileAsync(path, FileOpenMode.Create, FileOpenAccess.Write);
			byte[] data = System.Text.Encoding.ASCII.GetBytes(text);
			file.WriteAsync(data, 0, data.Length).GetAwaiter().GetResult();
			// Closing with true counts as a normal finish; FileUploadedAndDownloaded shows that
			// closing with false is treated as failed and goes unreported.
			file.CloseAsync(true).GetAwaiter().GetResult();
		}

		private static string Read(SessionFs fs, string path)
		{
			var file = fs.OpenFile(path, FileOpenMode.Open, FileOpenAccess.Read);
			var buffer = new byte[1000];
			int total = 0, n;
			// Fills the buffer from offset total until Read returns 0 or no space is left, so at
			// most 1000 bytes come back; the files read here are a few bytes long.
			while ((n = file.Read(buffer, total, buffer.Length - total)) > 0)
				total += n;
			file.Close(true);
			return System.Text.Encoding.ASCII.GetString(buffer, 0, total);
		}

		private static List<string> List(SessionFs fs, string path)
		{
			var names = new List<string>();
			var dir = fs.OpenDirectory(path, "*");
			FilesystemItem item;
			while ((item = dir.Read()) != null)
				names.Add(item.Type == ItemType.Directory ? item.Name + "/" : item.Name);
			dir.Close(true);
			// Ordinal sort keeps the order independent of culture: "docs/" comes before "keep.txt"
			// because 'd' < 'k', and ".hidden" comes before both because '.' sorts below any
			// letter.
			names.Sort(StringComparer.Ordinal);
			return names;
		}

		// Create, write, read, list, rename and delete through the session file system.
		private static void RoundTrip(SessionFs fs)
		{
			// Expects root to hold only keep.txt on entry, and the last assertion checks the same
			// state on exit, so callers must remove anything extra first.
			fs.CreateDirectory("/docs");
			Write(fs, "/docs/a.txt", "hello");
			// A relative path with a "." segment resolves to the same file as "/docs/a.txt".
			Assert.Equal("hello", Read(fs, "docs/./a.txt"));
			Assert.Equal(new[] { "a.txt" }, List(fs, "/docs"));
			// Listing "/" shows root's contents: the new directory plus keep.txt.
			Assert.Equal(new[] { "docs/", "keep.txt" }, List(fs, "/"));

			fs.MoveFile("/docs/a.txt", "/docs/b.txt");
			// MoveFile renames directories as well as files.
			fs.MoveFile("/docs", "/papers");
			Assert.Equal(new[] { "b.txt" }, List(fs, "/papers"));
			// 5 is the byte length of "hello" in ASCII.
			Assert.Equal(5, fs.GetItemInfo("/papers/b.txt").Length);

			// Removing a non-empty directory must fail with DirectoryNotEmpty rather than delete
			// its contents; b.txt is deleted next so the second attempt succeeds.
			var error = Assert.Throws<FilesystemException>(() => fs.RemoveDirectory("/papers"));
			Assert.Equal(FilesystemExceptionStatus.DirectoryNotEmpty, error.Status);
			fs.DeleteFile("/papers/b.txt");
			fs.RemoveDirectory("/papers");
			// A missing path makes GetItemInfo return null instead of throwing.
			Assert.Null(fs.GetItemInfo("/papers"));
			Assert.Equal(new[] { "keep.txt" }, List(fs, "/"));
		}

		[Fact]
		public void NativeFileSystem_WorksOnDiskUnderTheRoot()
		{
			var server = new FileServer();
			var user = new FileServerUser("user", "pass", root);
			var fs = Open(server, user);

			// A directory made through the session appears directly under root on disk.
			fs.CreateDirectory("/made");
			Assert.True(Directory.Exists(Path.Combine(root, "made")));
			fs.RemoveDirectory("/made");
			RoundTrip(fs);
			// RoundTrip changed the disk itself, so after its cleanup root again holds only
			// keep.txt.
			Assert.Equal(new[] { "keep.txt" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
		}

		[Fact]
		public void VolatileFileSystem_KeepsChangesInMemory()
		{
			var server = new FileServer();
			// Switches the server to its in-memory file system; the session still starts from what
			// is on disk under root, since keep.txt reads as "keep".
			server.Settings.UseNativeFilesystem = false;
			var user = new FileServerUser("user", "pass", root);
			var fs = Open(server, user);

			Assert.Equal("keep", Read(fs, "/keep.txt"));
			// Overwriting keep.txt happens in memory only, as the final disk check shows.
			Write(fs, "/keep.txt", "changed");
			Write(fs, "/new.txt", "new");
			Assert.Equal("changed", Read(fs, "/keep.txt"));
			// The server's in-memory file system is shared by its sessions.
			Assert.Equal("new", Read(Open(server, user), "/new.txt"));
			// Removed so that the root listing RoundTrip checks is exactly docs/ and keep.txt.
			fs.DeleteFile("/new.txt");
			RoundTrip(fs);

			// The disk copy is untouched and no new entries appear, although the in-memory
			// keep.txt now holds "changed".
			Assert.Equal("keep", File.ReadAllText(Path.Combine(root, "keep.txt")));
			Assert.Equal(new[] { "keep.txt" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
		}

		[Fact]
		public void DotDot_StaysInsideTheRoot()
		{
			var fs = Open(new FileServer(), new FileServerUser("user", "pass", root));

			// ".." at root stays at root, so this looks for root/outside.txt, which does not
			// exist, rather than the file beside root.
			Assert.Null(fs.GetItemInfo("/../outside.txt"));
			// Repeated ".." segments also stop at root and reach root/keep.txt.
			Assert.Equal("keep", Read(fs, "/../../keep.txt"));
			Assert.Equal(new[] { "keep.txt" }, List(fs, "/.."));

			// A relative path starting with ".." clamps the same way, so the directory lands
			// inside root.
			fs.CreateDirectory("../escape");
			Assert.True(Directory.Exists(Path.Combine(root, "escape")));
			Assert.False(Directory.Exists(Path.Combine(top, "escape")));

			// "/.." resolves to the root itself, which the session refuses to remove with
			// AccessDenied.
			var error = Assert.Throws<FilesystemException>(() => fs.RemoveDirectory("/.."));
			Assert.Equal(FilesystemExceptionStatus.AccessDenied, error.Status);
		}

		[Fact]
		public void PathAccessAuthorization_DeniesTheOperation()
		{
			var server = new FileServer();
			var seen = new List<string>();
			// Runs for each authorized operation, records the action and normalized path, and
			// denies Delete and Create whatever the path.
			server.PathAccessAuthorization += (s, e) =>
			{
				seen.Add(e.Action + " " + e.Path);
				e.Deny(FileSystemOperation.Delete | FileSystemOperation.Create);
			};
			var fs = Open(server, new FileServerUser("user", "pass", root));

			// The path is normalized before authorization: "/x/../keep.txt" reaches the handler as
			// "/keep.txt", as the recorded entry shows.
			var error = Assert.Throws<FilesystemException>(() => fs.DeleteFile("/x/../keep.txt"));
			Assert.Equal(FilesystemExceptionStatus.AccessDenied, error.Status);
			Assert.True(File.Exists(Path.Combine(root, "keep.txt")));
			Assert.Contains("DeleteFile /keep.txt", seen);

			// Both modes can create a file, so each must be refused under the Create denial and
			// leave nothing on disk.
			foreach (var mode in new[] { FileOpenMode.CreateNew, FileOpenMode.OpenOrCreate })
			{
				error = Assert.Throws<FilesystemException>(() => fs.OpenFileAsync("/new.txt", mode, FileOpenAccess.Write));
				Assert.Equal(FilesystemExceptionStatus.AccessDenied, error.Status);
				Assert.False(File.Exists(Path.Combine(root, "new.txt")));
			}

			// A plain download asks for Read only, so denying Create and Delete leaves it allowed.
			Assert.Equal("keep", Read(fs, "/keep.txt"));
		}

		[Fact]
		public void PathAccessAuthorization_HandlerThatThrowsDenies()
		{
			var server = new FileServer();
			// A handler that throws is treated as a denial, and its exception is not passed on to
			// the caller.
			server.PathAccessAuthorization += (s, e) => throw new InvalidOperationException("handler failed");
			var fs = Open(server, new FileServerUser("user", "pass", root));

			// Opening a directory is also authorized, so even listing "/" fails.
			var error = Assert.Throws<FilesystemException>(() => fs.OpenDirectory("/", "*"));
			Assert.Equal(FilesystemExceptionStatus.AccessDenied, error.Status);
		}

		[Fact]
		public void FileUploadedAndDownloaded_ReportTheByteCounts()
		{
			var server = new FileServer();
			var events = new List<string>();
			server.FileUploaded += (s, e) => events.Add("up " + e.Path + " " + e.BytesTransferred + " " + e.HasFailed);
			server.FileDownloaded += (s, e) => events.Add("down " + e.Path + " " + e.BytesTransferred + " " + e.HasFailed);
			var fs = Open(server, new FileServerUser("user", "pass", root));

			// The upload is reported under the normalized path "/up.txt" with its 10 bytes.
			Write(fs, "/sub/../up.txt", "0123456789");
			Assert.Equal("0123456789", Read(fs, "/up.txt"));
			// A file created and closed without any writes is still reported as an upload of 0
			// bytes.
			var empty = fs.OpenFileAsync("/empty.txt", FileOpenMode.CreateNew, FileOpenAccess.Write);
			empty.CloseAsync(true).GetAwaiter().GetResult();

			// A file closed because its session ended counts as failed and is not reported by default.
			var cut = fs.OpenFileAsync("/cut.txt", FileOpenMode.Create, FileOpenAccess.Write);
			cut.WriteAsync(new byte[3], 0, 3).GetAwaiter().GetResult();
			cut.CloseAsync(false).GetAwaiter().GetResult();

			// Events arrive in operation order, and the failed write to cut.txt adds no entry.
			Assert.Equal(new[] { "up /up.txt 10 False", "down /up.txt 10 False", "up /empty.txt 0 False" }, events);
		}

		[Fact]
		public void UsersFileSystemProvider_IsUsed()
		{
			var server = new FileServer();
			var provider = new FileSystemProvider();
			// The constructor that takes a provider gives the user a file system other than the
			// server's disk.
			var user = new FileServerUser("user", "pass", provider, root);
			int calls = 0;
			((IOptions)user).SetOption("RunImpersonatedFunc", (Func<Func<object>, object>)(f => { calls++; return f(); }));
			var fs = Open(server, user);

			// The server's default is the disk, but the provider keeps the file in memory.
			Write(fs, "/provided.txt", "data");
			Assert.Equal("data", Read(fs, "/provided.txt"));
			// Nothing reached the disk, so the provider, not the server default, served the file.
			Assert.False(File.Exists(Path.Combine(root, "provided.txt")));
			// A positive count shows that the session ran its work through the RunImpersonatedFunc
			// option.
			Assert.True(calls > 0);

			// The root given with a provider must exist; a missing one is rejected when the user
			// is built.
			Assert.Throws<ArgumentException>(() => new FileServerUser("user", "pass", provider, Path.Combine(root, "missing")));
		}

		[Fact]
		public void HiddenItems_FollowShowHiddenItems()
		{
			string hidden = Path.Combine(root, ".hidden");
			File.WriteAllText(hidden, "h");
			// Sets the Hidden attribute on top of the leading dot.
			File.SetAttributes(hidden, File.GetAttributes(hidden) | FileAttributes.Hidden);
			var server = new FileServer();
			var user = new FileServerUser("user", "pass", root);

			// Hidden items are listed by default.
			Assert.Equal(new[] { ".hidden", "keep.txt" }, List(Open(server, user), "/"));
			// A session opened after this change no longer lists the hidden file.
			server.Settings.ShowHiddenItems = false;
			Assert.Equal(new[] { "keep.txt" }, List(Open(server, user), "/"));

			// An item made in memory is hidden as the disk hides the same new name, so both list alike.
			var memoryServer = new FileServer();
			memoryServer.Settings.UseNativeFilesystem = false;
			memoryServer.Settings.ShowHiddenItems = false;
			var memory = Open(memoryServer, user);
			Write(memory, "/.memdot", "m");
			Write(Open(server, user), "/.memdot", "m");
			// With ShowHiddenItems off on both servers, the disk listing and the in-memory listing
			// must hold the same names.
			Assert.Equal(List(Open(server, user), "/"), List(memory, "/"));
		}

		[Fact]
		public void UserWithoutRoot_HasNoFileSystem()
		{
			var user = new FileServerUser("user", "pass");
			// A user built without a root directory gets no session file system and an empty
			// shell.
			Assert.Null(Open(new FileServer(), user));
			Assert.Equal(ShellType.Empty, user.EffectiveShellType);
		}
	}
}
