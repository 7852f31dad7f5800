/*
 * Each test gets a freshly started server that offers only the Shell binding, with one user rooted
 * in a temporary directory and one ("nobody") without a root. The ShellCommand handler answers
 * "hello" by writing output directly with exit code 3. It answers "echoline" by handing back an
 * Action that reads a line from the console and returns 5. Any other command is left to the
 * server, which reports it as not found with exit code 127. Tests talk to the server through
 * SSH.NET exec, shell stream and SCP clients.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Rebex.Net;
using Rebex.Net.Servers;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;

using static Security.Tests.TestHelpers;

namespace Security.Tests
{
	// Shell, exec, the ShellCommand event and SCP, driven by SSH.NET.
	public class ShellTests : IDisposable
	{
		const string User = "shelly";
		const string Password = "secret";

		readonly FileServer server = new FileServer();
		readonly int port;
		readonly string root = Directory.CreateTempSubdirectory("shelltests").FullName;

		public ShellTests()
		{
			port = FreePort();

			server.Keys.Add(new SshPrivateKey(DataFile("auth_host_ed25519")));
			server.Bind(new IPEndPoint(IPAddress.Loopback, port), FileServerProtocol.Shell);
			server.Users.Add(User, Password, root);
			// This user has no root directory, which UserWithoutRoot_GetsEmptyShell depends on.
			server.Users.Add("nobody", Password);
			server.ShellCommand += (s, e) =>
			{
				switch (e.Command)
				{
					case "hello":
						// The quoted "big world" arrives as the single first argument, so the
						// output is "Hello, big world!".
						e.WriteLine("Hello, {0}!", e.Arguments[0]);
						e.ExitCode = 3;
						break;
					case "echoline":
						// The Action runs once the handler returns. Its return value becomes the
						// exit status.
						e.Action = (args, console) =>
						{
							string line = console.ReadLine();
							console.WriteLine("got " + line);
							return 5;
						};
						break;
				}
			};
			server.Start();
		}

		public void Dispose()
		{
			server.Stop();
			server.Dispose();
			Directory.Delete(root, true);
		}

		ConnectionInfo Info(string user = User) => new ConnectionInfo("127.0.0.1", port, user, new PasswordAuthenticationMethod(user, Password)) { Timeout = TimeSpan.FromSeconds(20) };

		[Fact]
		public void Exec_HandlerWritesOutputAndExitCode()
		{
			using var client = new SshClient(Info());
			client.Connect();
			using var cmd = client.RunCommand("hello \"big world\"");
			// Each line the handler writes ends with "\n" alone.
			Assert.Equal("Hello, big world!\n", cmd.Result);
			Assert.Equal(3, cmd.ExitStatus);
		}

		[Fact]
		public void Exec_ActionReadsLineThroughConsole()
		{
			using var client = new SshClient(Info());
			client.Connect();
			using var cmd = client.CreateCommand("echoline");
			// The command runs asynchronously, so input can be written while it waits in ReadLine.
			var run = cmd.BeginExecute();
			using (var input = cmd.CreateInputStream())
				input.Write(Encoding.UTF8.GetBytes("abc\n"));
			cmd.EndExecute(run);
			Assert.Equal("got abc\n", cmd.Result);
			Assert.Equal(5, cmd.ExitStatus);
		}

		[Fact]
		public void Exec_UnknownCommandFails()
		{
			using var client = new SshClient(Info());
			client.Connect();
			using var cmd = client.RunCommand("nosuch arg");
			Assert.Equal(127, cmd.ExitStatus);
			Assert.Contains("nosuch: command not found", cmd.Error);
		}

		[Fact]
		public void Shell_ShowsWelcomePromptAndMessageAndExits()
		{
			// These settings are changed after Start, and the session opened below still picks
			// them up.
			server.Settings.ShellWelcomeMessage = "Welcome here";
			server.Settings.ShellPrompt = "prompt> ";
			using var client = new SshClient(Info());
			client.Connect();
			using var shell = client.CreateShellStream("xterm", 80, 24, 0, 0, 1024);
			Assert.NotNull(shell.Expect("Welcome here", TimeSpan.FromSeconds(10)));
			Assert.NotNull(shell.Expect("prompt> ", TimeSpan.FromSeconds(10)));
			// A message sent from the server side appears in the interactive shell's output.
			server.Sessions.Single().SendMessage("note for you");
			Assert.NotNull(shell.Expect("note for you", TimeSpan.FromSeconds(10)));
			shell.WriteLine("hello you");
			Assert.NotNull(shell.Expect("Hello, you!", TimeSpan.FromSeconds(10)));
			shell.WriteLine("exit");
			// The channel closes: reads drain to the end.
			var drain = Task.Run(() => { var buffer = new byte[256]; while (shell.Read(buffer, 0, buffer.Length) > 0) { } });
			Assert.True(drain.Wait(TimeSpan.FromSeconds(10)));
		}

		[Fact]
		public void Scp_UploadsAndDownloadsFilesAndFolders()
		{
			var uploaded = new List<string>();
			var downloaded = new List<string>();
			// The events fire on server threads, so each list is locked while it is added to.
			server.FileUploaded += (s, e) => { lock (uploaded) uploaded.Add(e.Path + ":" + e.BytesTransferred); };
			server.FileDownloaded += (s, e) => { lock (downloaded) downloaded.Add(e.Path + ":" + e.BytesTransferred); };

			string local = Directory.CreateTempSubdirectory("shelltests-local").FullName;
			try
			{
				File.WriteAllText(Path.Combine(local, "a.txt"), "alpha");
				var folder = Directory.CreateDirectory(Path.Combine(local, "dir"));
				File.WriteAllText(Path.Combine(folder.FullName, "b.txt"), "bravo!");
				var stamp = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
				File.SetLastWriteTimeUtc(Path.Combine(folder.FullName, "b.txt"), stamp);

				using var scp = new ScpClient(Info());
				scp.Connect();
				scp.Upload(new FileInfo(Path.Combine(local, "a.txt")), "/a.txt");
				// The target directory is created on the server first, and the folder's files are
				// then uploaded into it.
				Directory.CreateDirectory(Path.Combine(root, "dir"));
				scp.Upload(folder, "/dir");

				Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "a.txt")));
				Assert.Equal("bravo!", File.ReadAllText(Path.Combine(root, "dir", "b.txt")));
				// The modification time travels with the upload and survives the round trip back.
				Assert.Equal(stamp, File.GetLastWriteTimeUtc(Path.Combine(root, "dir", "b.txt")));

				string back = Directory.CreateDirectory(Path.Combine(local, "back")).FullName;
				scp.Download("/a.txt", new FileInfo(Path.Combine(back, "a.txt")));
				scp.Download("/dir", new DirectoryInfo(back));
				Assert.Equal("alpha", File.ReadAllText(Path.Combine(back, "a.txt")));
				// The download's layout under back is not asserted, so b.txt is found wherever it
				// landed.
				string b = Directory.GetFiles(back, "b.txt", SearchOption.AllDirectories).Single();
				Assert.Equal("bravo!", File.ReadAllText(b));
				Assert.Equal(stamp, File.GetLastWriteTimeUtc(b));

				// A missing remote file ends the download with an ScpException.
				Assert.Throws<ScpException>(() => scp.Download("/missing.txt", new MemoryStream()));
			}
			finally
			{
				Directory.Delete(local, true);
			}
			// Each entry is the path and the byte count: "alpha" is 5 bytes and "bravo!" is 6.
			Assert.Contains(uploaded, x => x.EndsWith("a.txt:5"));
			Assert.Contains(uploaded, x => x.EndsWith("b.txt:6"));
			Assert.Contains(downloaded, x => x.EndsWith("b.txt:6"));
		}

		[Fact]
		public void UserWithoutRoot_GetsEmptyShell()
		{
			using var client = new SshClient(Info("nobody"));
			client.Connect();
			// Commands served by the ShellCommand handler still run for a user with no root.
			using var hello = client.RunCommand("hello there");
			Assert.Equal(3, hello.ExitStatus);
			using var scp = client.RunCommand("scp -t /x");
			// The scp command is not available without a root, so it fails like an unknown
			// command.
			Assert.Equal(127, scp.ExitStatus);
			Assert.Contains("scp: command not found", scp.Error);
		}
	}
}
