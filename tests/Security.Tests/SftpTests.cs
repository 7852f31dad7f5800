/*
 * Each test gets its own server and its own temporary tree. The user's root is one directory down,
 * and outside.txt sits beside it, so reaching that file would mean escaping the root. Connect
 * starts the server and logs in with SSH.NET's SftpClient. The extension test instead opens a raw
 * "sftp" subsystem channel through RawSftp. It builds packets with Writer and parses replies with
 * Reader, one request and one reply at a time. Dispose stops the server only if a test started it,
 * then deletes the whole tree.
 */
using System.Buffers.Binary;
using System.Net;
using System.Reflection;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Rebex.Net;
using Rebex.Net.Servers;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;

using static Security.Tests.TestHelpers;

namespace Security.Tests
{
	// SFTP over the SSH connection service, driven by SSH.NET; the SFTP extensions as raw packets.
	public class SftpTests : IDisposable
	{
		const string User = "sftpuser";
		const string Password = "secret";

		readonly FileServer server = new FileServer();
		readonly int port;
		/// <summary>
		/// The temporary tree is created in the field initializer, before the constructor runs, so
		/// root can be placed inside it.
		/// </summary>
		readonly string top = Directory.CreateTempSubdirectory("sftptests").FullName;
		readonly string root;

		public SftpTests()
		{
			port = FreePort();

			root = Directory.CreateDirectory(Path.Combine(top, "root")).FullName;
			File.WriteAllText(Path.Combine(top, "outside.txt"), "outside");
			server.Keys.Add(new SshPrivateKey(DataFile("auth_host_ed25519")));
			server.Bind(new IPEndPoint(IPAddress.Loopback, port), FileServerProtocol.Sftp);
			server.Users.Add(User, Password, root);
		}

		public void Dispose()
		{
			// Some tests never start this server, so Stop is called only when it is running.
			if (server.IsRunning)
				server.Stop();
			server.Dispose();
			Directory.Delete(top, true);
		}

		SftpClient Connect()
		{
			// Start throws on a server that is already running, so a test calls Connect at most
			// once.
			server.Start();
			var client = new SftpClient(new ConnectionInfo("127.0.0.1", port, User, new PasswordAuthenticationMethod(User, Password)) { Timeout = TimeSpan.FromSeconds(20) });
			client.Connect();
			return client;
		}

		[Fact]
		public void SftpClient_FileOperationsInsideRoot()
		{
			using var client = Connect();
			Assert.Equal("/", client.WorkingDirectory);

			// The data is large enough that the upload and the download each take many SFTP
			// requests. The byte-for-byte comparison then covers offset handling.
			byte[] data = RandomNumberGenerator.GetBytes(1_300_000);
			client.UploadFile(new MemoryStream(data), "/big.bin");
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(root, "big.bin")));

			var back = new MemoryStream();
			client.DownloadFile("/big.bin", back);
			Assert.Equal(data, back.ToArray());

			client.CreateDirectory("/dir");
			client.RenameFile("/big.bin", "/dir/moved.bin");
			Assert.True(File.Exists(Path.Combine(root, "dir", "moved.bin")));
			Assert.Contains(client.ListDirectory("/dir"), f => f.Name == "moved.bin" && f.Length == data.Length);

			var attributes = client.GetAttributes("/dir/moved.bin");
			Assert.True(attributes.IsRegularFile);
			Assert.Equal(data.Length, attributes.Size);
			client.ChangePermissions("/dir/moved.bin", 600);

			client.DeleteFile("/dir/moved.bin");
			client.DeleteDirectory("/dir");
			Assert.False(Directory.Exists(Path.Combine(root, "dir")));

			// The root is the top: ".." there is the root again.
			client.ChangeDirectory("..");
			Assert.Equal("/", client.WorkingDirectory);
			// Any number of ".." components stay clamped at the root.
			Assert.True(client.GetAttributes("/../..").IsDirectory);
			// The file beside the root exists on disk but cannot be seen through SFTP.
			Assert.False(client.Exists("/../outside.txt"));
		}

		[Fact]
		public void SftpClient_MissingItemsGiveNotFound()
		{
			using var client = Connect();
			// Each operation on a missing path is reported as not found, not as a generic failure.
			Assert.Throws<SftpPathNotFoundException>(() => client.DeleteFile("/none.txt"));
			Assert.Throws<SftpPathNotFoundException>(() => client.GetAttributes("/none.txt"));
			Assert.Throws<SftpPathNotFoundException>(() => client.OpenRead("/none.txt"));
		}

		[Fact]
		public void Close_EndsLiveSession()
		{
			using var client = Connect();
			client.WriteAllText("/a.txt", "abc");
			// Assert.Single also returns the only session, which is then closed from the server
			// side.
			ServerSession session = Assert.Single(server.Sessions);
			session.Close();
			// This polls for up to 100 × 100 ms, ten seconds in all, for the client to notice the
			// closed connection.
			for (int i = 0; i < 100 && client.IsConnected; i++)
				Thread.Sleep(100);
			Assert.False(client.IsConnected);
			Assert.ThrowsAny<Exception>(() => client.ReadAllText("/a.txt"));
		}

		[Fact]
		public void SubsystemNotBound_RequestRefused()
		{
			// This second server takes the same port, which is free because this test never starts
			// the fixture's server. It binds only Shell, so the "sftp" subsystem request is
			// refused and the client's Connect throws.
			using var other = new FileServer();
			other.Keys.Add(new SshPrivateKey(DataFile("auth_host_ed25519")));
			other.Bind(new IPEndPoint(IPAddress.Loopback, port), FileServerProtocol.Shell);
			other.Users.Add(User, Password, root);
			other.Start();
			using var client = new SftpClient(new ConnectionInfo("127.0.0.1", port, User, new PasswordAuthenticationMethod(User, Password)) { Timeout = TimeSpan.FromSeconds(20) });
			Assert.ThrowsAny<Renci.SshNet.Common.SshException>(() => client.Connect());
			other.Stop();
		}

		// The extension packets go over an SSH.NET session channel with the "sftp" subsystem, so they
		// pass the server's connection service and channel code like any SFTP request.
		[Fact]
		public void Extensions_CopyDataCheckFileAndFsync()
		{
			// The file is 3000 bytes, with values 0 to 255 repeating through the byte cast. It
			// gives three hash blocks of 1024, 1024 and 952 bytes below.
			File.WriteAllBytes(Path.Combine(root, "src.bin"), Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
			server.Start();
			using var sftp = new RawSftp(new ConnectionInfo("127.0.0.1", port, User, new PasswordAuthenticationMethod(User, Password)) { Timeout = TimeSpan.FromSeconds(20) });

			// Type 1 is INIT, asking for version 3. Type 2 is the VERSION reply, whose body lists
			// the extension names, so a text search is enough to find them.
			var version = sftp.Request(1, w => w.UInt(3));
			Assert.Equal(2, version.Type);
			string extensions = Encoding.ASCII.GetString(version.Body);
			Assert.Contains("copy-data", extensions);
			Assert.Contains("fsync@openssh.com", extensions);

			// Type 3 is OPEN. The flags value 1 means read, and the attribute flags are 0.
			byte[] source = sftp.Handle(sftp.Request(3, w => w.Id(1).Str("/src.bin").UInt(1).UInt(0)));
			// The flags 2|8|16 mean write, create and truncate. A HANDLE reply carries the handle
			// string.
			byte[] target = sftp.Handle(sftp.Request(3, w => w.Id(2).Str("/copy.bin").UInt(2 | 8 | 16).UInt(0)));

			// copy-data: source handle, offset 1000, length 0 (to the end), target handle, offset 0
			Assert.Equal(0u, sftp.Status(sftp.Request(200, w => w.Id(3).Str("copy-data").Bytes(source).Long(1000).Long(0).Bytes(target).Long(0))));
			// Status 0 is OK. The fsync extension takes only the handle.
			Assert.Equal(0u, sftp.Status(sftp.Request(200, w => w.Id(4).Str("fsync@openssh.com").Bytes(target))));
			// Type 4 is CLOSE. The target is closed before its contents are read from disk.
			Assert.Equal(0u, sftp.Status(sftp.Request(4, w => w.Id(5).Bytes(target))));
			// The copy starts at offset 1000 with length 0, so it is the last 2000 bytes of the
			// source.
			Assert.Equal(File.ReadAllBytes(Path.Combine(root, "src.bin")).Skip(1000), File.ReadAllBytes(Path.Combine(root, "copy.bin")));

			// check-file-handle, md5 of 2 blocks of 1024 bytes and the rest
			var reply = sftp.Request(200, w => w.Id(6).Str("check-file-handle").Bytes(source).Str("foo,md5").Long(0).Long(0).UInt(1024));
			// Type 201 is EXTENDED_REPLY. Its body is the chosen algorithm name followed by the
			// concatenated hashes.
			Assert.Equal(201, reply.Type);
			var hashes = new Reader(reply.Body);
			// From the list "foo,md5" the server picks md5, the only algorithm it recognises
			// there.
			Assert.Equal("md5", hashes.Str());
			byte[] all = File.ReadAllBytes(Path.Combine(root, "src.bin"));
			byte[] expected = MD5.HashData(all.AsSpan(0, 1024)).Concat(MD5.HashData(all.AsSpan(1024, 1024))).Concat(MD5.HashData(all.AsSpan(2048))).ToArray();
			Assert.Equal(expected, hashes.Rest());

			// check-file-name, one sha256 over the whole file
			reply = sftp.Request(200, w => w.Id(7).Str("check-file-name").Str("/copy.bin").Str("sha256").Long(0).Long(0).UInt(0));
			hashes = new Reader(reply.Body);
			Assert.Equal("sha256", hashes.Str());
			Assert.Equal(SHA256.HashData(all.AsSpan(1000)), hashes.Rest());

			// refused cases: unknown algorithm, block size below 256, copy onto the same handle
			Assert.Equal(4u, sftp.Status(sftp.Request(200, w => w.Id(8).Str("check-file-handle").Bytes(source).Str("crc99").Long(0).Long(0).UInt(0))));
			Assert.Equal(4u, sftp.Status(sftp.Request(200, w => w.Id(9).Str("check-file-handle").Bytes(source).Str("md5").Long(0).Long(0).UInt(100))));
			Assert.Equal(4u, sftp.Status(sftp.Request(200, w => w.Id(10).Str("copy-data").Bytes(source).Long(0).Long(0).Bytes(source).Long(0))));
			Assert.Equal(8u, sftp.Status(sftp.Request(200, w => w.Id(11).Str("statvfs@openssh.com").Str("/"))));
		}

		// SSH.NET keeps its raw channels internal: they are reached by reflection.
		sealed class RawSftp : IDisposable
		{
			const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
			readonly SshClient client;
			readonly object channel;
			readonly MethodInfo sendData;
			readonly MemoryStream received = new MemoryStream();
			readonly SemaphoreSlim arrived = new SemaphoreSlim(0);

			public RawSftp(ConnectionInfo info)
			{
				client = new SshClient(info);
				client.Connect();
				// The session, its channel interfaces and their members are all looked up by name,
				// so they depend on those internal names.
				object session = typeof(BaseClient).GetProperty("Session", Any).GetValue(client);
				channel = session.GetType().GetInterface("ISession").GetMethod("CreateChannelSession").Invoke(session, null);
				Type type = channel.GetType().GetInterface("IChannelSession");
				Type channelType = channel.GetType().GetInterface("IChannel");
				EventInfo data = channelType.GetEvent("DataReceived");
				// The data handler is attached before the channel opens, so no reply can arrive
				// unobserved.
				data.AddMethod.Invoke(channel, new object[] { Delegate.CreateDelegate(data.EventHandlerType, this, GetType().GetMethod(nameof(OnData), Any)) });
				type.GetMethod("Open").Invoke(channel, null);
				// The subsystem request must be accepted, or every later packet would have no SFTP
				// side to reach.
				Assert.True((bool)type.GetMethod("SendSubsystemRequest").Invoke(channel, new object[] { "sftp" }));
				// The overload taking exactly one byte[] is chosen by its parameter list.
				sendData = channelType.GetMethod("SendData", new[] { typeof(byte[]) });
			}

			void OnData(object sender, EventArgs e)
			{
				object data = e.GetType().GetProperty("Data").GetValue(e);
				// Either an ArraySegment or a byte array is accepted as the event's Data, copied
				// into a byte array.
				byte[] bytes = data is ArraySegment<byte> segment ? segment.ToArray() : (byte[])data;
				lock (received)
				{
					// Data is appended at the end of the stream, and the read position is
					// restored. ReadPacket then resumes where it stopped.
					long at = received.Position;
					received.Seek(0, SeekOrigin.End);
					received.Write(bytes);
					received.Position = at;
				}
				// One release is made per arrived chunk. ReadPacket waits on it only when a whole
				// packet is not yet buffered.
				arrived.Release();
			}

			byte[] ReadPacket()
			{
				// A packet is a 4-byte big-endian length followed by that many bytes. For example,
				// with 4 + 10 bytes announced but only 4 + 6 buffered, the position rewinds to the
				// header and the loop waits for more data.
				while (true)
				{
					lock (received)
					{
						long at = received.Position;
						if (received.Length - at >= 4)
						{
							var header = new byte[4];
							received.ReadExactly(header);
							int length = BinaryPrimitives.ReadInt32BigEndian(header);
							if (received.Length - received.Position >= length)
							{
								var packet = new byte[length];
								received.ReadExactly(packet);
								return packet;
							}
						}
						received.Position = at;
					}
					// Twenty seconds without new data fails the test instead of blocking it.
					Assert.True(arrived.Wait(TimeSpan.FromSeconds(20)), "no reply");
				}
			}

			public (byte Type, byte[] Body) Request(byte type, Action<Writer> fill)
			{
				var writer = new Writer();
				writer.Byte(type);
				fill(writer);
				byte[] payload = writer.ToArray();
				// The length prefix counts the type byte and the fields, but not itself.
				byte[] packet = new byte[payload.Length + 4];
				BinaryPrimitives.WriteInt32BigEndian(packet, payload.Length);
				payload.CopyTo(packet, 4);
				sendData.Invoke(channel, new object[] { packet });
				byte[] reply = ReadPacket();
				// VERSION carries no request id.
				int skip = reply[0] == 2 ? 1 : 5;
				// Replies are matched to requests only by order, which holds because only one
				// request is outstanding at a time.
				return (reply[0], reply.Skip(skip).ToArray());
			}

			public byte[] Handle((byte Type, byte[] Body) reply)
			{
				// Type 102 is HANDLE. Its body is a single length-prefixed string.
				Assert.Equal(102, reply.Type);
				return new Reader(reply.Body).Bytes();
			}

			public uint Status((byte Type, byte[] Body) reply)
			{
				// Type 101 is STATUS. Its first uint32 is the status code.
				Assert.Equal(101, reply.Type);
				return new Reader(reply.Body).UInt();
			}

			public void Dispose()
			{
				client.Dispose();
			}
		}

		sealed class Writer
		{
			readonly MemoryStream stream = new MemoryStream();
			public Writer Byte(byte value) { stream.WriteByte(value); return this; }
			/// <summary>
			/// Integers are big-endian, as SFTP encodes them. Strings and byte blocks carry a
			/// uint32 length prefix.
			/// </summary>
			public Writer UInt(uint value) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); stream.Write(b); return this; }
			public Writer Id(uint value) => UInt(value);
			public Writer Long(long value) { var b = new byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, value); stream.Write(b); return this; }
			public Writer Bytes(byte[] value) { UInt((uint)value.Length); stream.Write(value); return this; }
			public Writer Str(string value) => Bytes(Encoding.UTF8.GetBytes(value));
			public byte[] ToArray() => stream.ToArray();
		}

		sealed class Reader
		{
			readonly byte[] data;
			int at;
			public Reader(byte[] data) { this.data = data; }
			/// <summary>
			/// Each read advances at past the bytes it consumed. Rest returns whatever follows
			/// without moving.
			/// </summary>
			public uint UInt() { uint v = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at)); at += 4; return v; }
			public byte[] Bytes() { int n = (int)UInt(); var v = data.AsSpan(at, n).ToArray(); at += n; return v; }
			public string Str() => Encoding.UTF8.GetString(Bytes());
			public byte[] Rest() => data.AsSpan(at).ToArray();
		}
	}
}
