using System;
using System.Collections.Generic;
using System.Text;
using Rebex.Net;

namespace dalvino
{
	/// <summary>
	/// SSH packet buffer (RFC 4251 section 5 data types). Writers append at sivvv; readers take
	/// from the read position nhsxq up to sivvv.
	/// </summary>
	internal class knhvf : IDisposable
	{
		private byte[] buffer;
		private int origin;
		private int length;
		private int position;

		public knhvf()
			: this(256)
		{
		}

		public knhvf(int capacity)
		{
			buffer = new byte[Math.Max(capacity, 16)];
		}

		/// <summary>Reads the given payload bytes (not copied).</summary>
		public knhvf(byte[] data, int offset, int count)
		{
			buffer = data;
			origin = offset;
			length = count;
		}

		/// <summary>Text encoding of string fields.</summary>
		public Encoding aluhz { get; set; } = new UTF8Encoding(false);

		/// <summary>The underlying array; data starts at index 0 for a written buffer.</summary>
		public byte[] sacih()
		{
			return buffer;
		}

		/// <summary>Data length.</summary>
		public int sivvv
		{
			get { return length; }
			set
			{
				lyihn(value);
				length = value;
				if (position > length)
					position = length;
			}
		}

		/// <summary>Read position.</summary>
		public int nhsxq
		{
			get { return position; }
			set { position = value; }
		}

		/// <summary>Makes room for at least size bytes of data.</summary>
		public void lyihn(int size)
		{
			if (origin + size <= buffer.Length)
				return;
			byte[] larger = new byte[Math.Max(size, buffer.Length * 2)];
			Buffer.BlockCopy(buffer, origin, larger, 0, length);
			buffer = larger;
			origin = 0;
		}

		/// <summary>A copy of the data.</summary>
		public byte[] cnxlu()
		{
			byte[] copy = new byte[length];
			Buffer.BlockCopy(buffer, origin, copy, 0, length);
			return copy;
		}

		/// <summary>The buffer from the start of the data on, as a segment.</summary>
		public lqewi<byte> gqdsw()
		{
			return new lqewi<byte>(buffer, origin, buffer.Length - origin);
		}

		/// <summary>Reads from the given bytes from now on (a composite is copied).</summary>
		public void qtcmc(lqewi<byte> data)
		{
			if (data.glmaa)
			{
				buffer = data.poxmu;
				origin = data.mpewp;
			}
			else
			{
				buffer = data.ToArray();
				origin = 0;
			}
			length = data.sqbbo;
			position = 0;
		}

		/// <summary>Empties the buffer.</summary>
		public void wnowy()
		{
			length = 0;
			position = 0;
		}

		public void Dispose()
		{
			wnowy();
		}

		#region writing

		private int Grow(int count)
		{
			lyihn(length + count);
			int at = origin + length;
			length += count;
			return at;
		}

		public void kiydc(byte value)
		{
			int at = Grow(1);
			buffer[at] = value;
		}

		public void WriteBoolean(bool value)
		{
			kiydc(value ? (byte)1 : (byte)0);
		}

		public void zuacj(uint value)
		{
			int at = Grow(4);
			buffer[at] = (byte)(value >> 24);
			buffer[at + 1] = (byte)(value >> 16);
			buffer[at + 2] = (byte)(value >> 8);
			buffer[at + 3] = (byte)value;
		}

		public void gcewk(int value)
		{
			zuacj((uint)value);
		}

		public void WriteUInt64(long value)
		{
			zuacj((uint)(value >> 32));
			zuacj((uint)value);
		}

		public void WriteRaw(byte[] data, int offset, int count)
		{
			int at = Grow(count);
			Buffer.BlockCopy(data, offset, buffer, at, count);
		}

		/// <summary>string: uint32 length and the bytes.</summary>
		public void ebxxw(byte[] data)
		{
			ebxxw(data, 0, data.Length);
		}

		public void ebxxw(byte[] data, int offset, int count)
		{
			gcewk(count);
			WriteRaw(data, offset, count);
		}

		public void urkny(string value)
		{
			ebxxw(aluhz.GetBytes(value));
		}

		public void WriteNameList(IEnumerable<string> names)
		{
			ebxxw(Encoding.ASCII.GetBytes(string.Join(",", names)));
		}

		/// <summary>mpint from an unsigned big-endian magnitude.</summary>
		public void wtzoo(byte[] magnitude)
		{
			int start = 0;
			while (start < magnitude.Length && magnitude[start] == 0)
				start++;
			int count = magnitude.Length - start;
			bool pad = count > 0 && magnitude[start] >= 0x80;
			gcewk(count + (pad ? 1 : 0));
			if (pad)
				kiydc(0);
			WriteRaw(magnitude, start, count);
		}

		#endregion

		#region reading

		private int Take(int count)
		{
			if (count < 0 || count > length - position)
				throw new SshException(false, gbvrc.xgjue, "Malformed packet.");
			int at = origin + position;
			position += count;
			return at;
		}

		public byte nvspc()
		{
			return buffer[Take(1)];
		}

		public bool ReadBoolean()
		{
			return nvspc() != 0;
		}

		public uint rijty()
		{
			int at = Take(4);
			return (uint)(buffer[at] << 24 | buffer[at + 1] << 16 | buffer[at + 2] << 8 | buffer[at + 3]);
		}

		public int slwwt()
		{
			return (int)rijty();
		}

		public long toqmo()
		{
			long high = rijty();
			return high << 32 | rijty();
		}

		public byte[] ReadBinary()
		{
			int count = slwwt();
			int at = Take(count);
			byte[] data = new byte[count];
			Buffer.BlockCopy(buffer, at, data, 0, count);
			return data;
		}

		public string quhus()
		{
			int count = slwwt();
			return aluhz.GetString(buffer, Take(count), count);
		}

		public string vfwfd()
		{
			return quhus();
		}

		public string[] ReadNameList()
		{
			int count = slwwt();
			string text = Encoding.ASCII.GetString(buffer, Take(count), count);
			return text.Length == 0 ? new string[0] : text.Split(',');
		}

		/// <summary>mpint as an unsigned big-endian magnitude.</summary>
		public byte[] ReadMpint()
		{
			byte[] data = ReadBinary();
			int start = 0;
			while (start < data.Length && data[start] == 0)
				start++;
			if (start == 0)
				return data;
			byte[] magnitude = new byte[data.Length - start];
			Buffer.BlockCopy(data, start, magnitude, 0, magnitude.Length);
			return magnitude;
		}

		#endregion
	}
}
