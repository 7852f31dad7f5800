extern alias BCPkg;

using System;
using Rebex.Net;
using JZlib = BCPkg::Org.BouncyCastle.Utilities.Zlib.JZlib;
using ZStream = BCPkg::Org.BouncyCastle.Utilities.Zlib.ZStream;

namespace dalvino
{
	/// <summary>
	/// "zlib" packet compression of one direction (RFC 4253 section 6.2): one zlib stream over all
	/// packets, each packet flushed with a partial flush.
	/// </summary>
	internal sealed class SshCompression
	{
		private readonly ZStream stream = new ZStream();
		private readonly bool compress;
		private byte[] output = new byte[4096];

		public SshCompression(bool compress)
		{
			this.compress = compress;
			if (compress)
				stream.deflateInit(JZlib.Z_DEFAULT_COMPRESSION);
			else
				stream.inflateInit();
		}

		/// <summary>Compresses or decompresses the data; the result is in the returned array.</summary>
		public byte[] Process(byte[] data, int offset, int count, out int length)
		{
			stream.next_in = data;
			stream.next_in_index = offset;
			stream.avail_in = count;
			length = 0;
			while (true)
			{
				if (output.Length - length < 1024)
					Array.Resize(ref output, output.Length * 2);
				stream.next_out = output;
				stream.next_out_index = length;
				stream.avail_out = output.Length - length;
				int result = compress ? stream.deflate(JZlib.Z_PARTIAL_FLUSH) : stream.inflate(JZlib.Z_PARTIAL_FLUSH);
				length = stream.next_out_index;
				if (result == JZlib.Z_BUF_ERROR || (result == JZlib.Z_OK && stream.avail_in == 0 && stream.avail_out > 0))
					return output;
				if (result != JZlib.Z_OK)
					throw new SshException(false, SshDisconnectReason.CompressionError, "Compression failed.");
			}
		}
	}
}
