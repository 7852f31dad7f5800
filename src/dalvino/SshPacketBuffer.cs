/*
 * Serializes and parses SSH wire fields over one growable byte array whose data begins at origin
 * and runs for length bytes. Writers append through Grow, which extends length and returns the
 * absolute index to fill. Readers advance position through Take, which rejects any read past
 * length as a malformed packet. A buffer is either filled by writes or pointed at received bytes
 * through the data constructor or SetData. A grow that moves the data into a new array resets
 * origin to 0.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rebex.Net;

namespace dalvino
{
	/// <summary>
	/// SSH packet buffer (RFC 4251 section 5 data types). Writers append at Length; readers take
	/// from the read position Position up to Length.
	/// </summary>
	internal class SshPacketBuffer : IDisposable
	{
		/// <summary>
		/// May be the caller's own array when built from received data, so bytes outside
		/// origin..origin+length can belong to someone else.
		/// </summary>
		private byte[] buffer;
		/// <summary>
		/// Absolute index of the first data byte in buffer; every read and write index adds it.
		/// </summary>
		private int origin;
		private int length;
		private int position;

		public SshPacketBuffer()
			: this(256)
		{
		}

		public SshPacketBuffer(int capacity)
		{
			// Capacity is never below 16 bytes, even for zero or negative requests.
			buffer = new byte[Math.Max(capacity, 16)];
		}

		/// <summary>Reads the given payload bytes (not copied).</summary>
		public SshPacketBuffer(byte[] data, int offset, int count)
		{
			// The caller's array is read in place, so later changes to it show through the reads.
			buffer = data;
			origin = offset;
			length = count;
		}

		/// <summary>Text encoding of string fields.</summary>
		public Encoding TextEncoding { get; set; } = new UTF8Encoding(false);

		/// <summary>The underlying array; data starts at index 0 for a written buffer.</summary>
		public byte[] GetBuffer()
		{
			return buffer;
		}

		/// <summary>Data length.</summary>
		public int Length
		{
			get { return length; }
			set
			{
				// Raising Length exposes whatever bytes already sit in the array, and lowering it
				// pulls the read position back so it never passes the end.
				EnsureCapacity(value);
				length = value;
				if (position > length)
					position = length;
			}
		}

		/// <summary>Read position.</summary>
		public int Position
		{
			get { return position; }
			set { position = value; }
		}

		/// <summary>Makes room for at least size bytes of data.</summary>
		public void EnsureCapacity(int size)
		{
			if (origin + size <= buffer.Length)
				return;
			// Grows to at least double, so a 256-byte array needing 300 bytes becomes 512, while
			// needing 600 gives exactly 600.
			byte[] larger = new byte[Math.Max(size, buffer.Length * 2)];
			Buffer.BlockCopy(buffer, origin, larger, 0, length);
			buffer = larger;
			origin = 0;
		}

		/// <summary>A copy of the data.</summary>
		public byte[] ToArray()
		{
			byte[] copy = new byte[length];
			Buffer.BlockCopy(buffer, origin, copy, 0, length);
			return copy;
		}

		/// <summary>The buffer from the start of the data on, as a segment.</summary>
		public ArraySequence<byte> GetSegment()
		{
			// The segment runs to the array's end and so includes spare capacity beyond Length.
			return new ArraySequence<byte>(buffer, origin, buffer.Length - origin);
		}

		/// <summary>Reads from the given bytes from now on (a composite is copied).</summary>
		public void SetData(ArraySequence<byte> data)
		{
			// A single segment is referenced rather than copied, so the buffer shares that array.
			if (data.IsSingleSegment)
			{
				buffer = data.SegmentArray;
				origin = data.SegmentOffset;
			}
			else
			{
				buffer = data.ToArray();
				origin = 0;
			}
			length = data.Count;
			position = 0;
		}

		/// <summary>Empties the buffer.</summary>
		public void Clear()
		{
			// Keeps the array and origin, so later writes reuse the same storage.
			length = 0;
			position = 0;
		}

		public void Dispose()
		{
			Clear();
		}

		#region writing

		private int Grow(int count)
		{
			// Returns the index before length grows, so the caller writes exactly the new bytes.
			EnsureCapacity(length + count);
			int at = origin + length;
			length += count;
			return at;
		}

		public void WriteByte(byte value)
		{
			int at = Grow(1);
			buffer[at] = value;
		}

		public void WriteBoolean(bool value)
		{
			WriteByte(value ? (byte)1 : (byte)0);
		}

		public void WriteUInt32(uint value)
		{
			int at = Grow(4);
			// Big-endian, most significant byte first, as SSH uint32 fields require.
			buffer[at] = (byte)(value >> 24);
			buffer[at + 1] = (byte)(value >> 16);
			buffer[at + 2] = (byte)(value >> 8);
			buffer[at + 3] = (byte)value;
		}

		public void WriteInt32(int value)
		{
			WriteUInt32((uint)value);
		}

		public void WriteUInt64(long value)
		{
			WriteUInt32((uint)(value >> 32));
			WriteUInt32((uint)value);
		}

		public void WriteRaw(byte[] data, int offset, int count)
		{
			int at = Grow(count);
			Buffer.BlockCopy(data, offset, buffer, at, count);
		}

		/// <summary>string: uint32 length and the bytes.</summary>
		public void WriteBinary(byte[] data)
		{
			WriteBinary(data, 0, data.Length);
		}

		public void WriteBinary(byte[] data, int offset, int count)
		{
			// The count prefix is written before the bytes.
			WriteInt32(count);
			WriteRaw(data, offset, count);
		}

		public void WriteString(string value)
		{
			WriteBinary(TextEncoding.GetBytes(value));
		}

		public void WriteNameList(IEnumerable<string> names)
		{
			// Names are joined with commas without escaping; an empty list writes a zero length.
			WriteBinary(Encoding.ASCII.GetBytes(string.Join(",", names)));
		}

		/// <summary>mpint from an unsigned big-endian magnitude.</summary>
		public void WriteMpint(byte[] magnitude)
		{
			int start = 0;
			// Example: magnitude 00 80 skips one zero, leaves count 1 with top bit set, and so
			// writes length 2 followed by 00 80, keeping the value positive.
			while (start < magnitude.Length && magnitude[start] == 0)
				start++;
			int count = magnitude.Length - start;
			bool pad = count > 0 && magnitude[start] >= 0x80;
			WriteInt32(count + (pad ? 1 : 0));
			if (pad)
				WriteByte(0);
			WriteRaw(magnitude, start, count);
		}

		#endregion

		#region reading

		private int Take(int count)
		{
			// A negative count or one beyond the unread bytes throws before position moves.
			if (count < 0 || count > length - position)
				throw new SshException(false, SshDisconnectReason.ProtocolError, "Malformed packet.");
			int at = origin + position;
			position += count;
			return at;
		}

		public byte ReadByte()
		{
			return buffer[Take(1)];
		}

		public bool ReadBoolean()
		{
			return ReadByte() != 0;
		}

		public uint ReadUInt32()
		{
			int at = Take(4);
			return (uint)(buffer[at] << 24 | buffer[at + 1] << 16 | buffer[at + 2] << 8 | buffer[at + 3]);
		}

		public int ReadInt32()
		{
			return (int)ReadUInt32();
		}

		public long ReadUInt64()
		{
			long high = ReadUInt32();
			// The high word is read first; the low uint is zero-extended so it never sets the
			// upper bits.
			return high << 32 | ReadUInt32();
		}

		public byte[] ReadBinary()
		{
			// A length field of 0x80000000 or more turns negative here, which Take then rejects.
			int count = ReadInt32();
			int at = Take(count);
			byte[] data = new byte[count];
			Buffer.BlockCopy(buffer, at, data, 0, count);
			return data;
		}

		public string ReadString()
		{
			int count = ReadInt32();
			return TextEncoding.GetString(buffer, Take(count), count);
		}

		public string ReadText()
		{
			return ReadString();
		}

		public string[] ReadNameList()
		{
			int count = ReadInt32();
			string text = Encoding.ASCII.GetString(buffer, Take(count), count);
			// An empty field gives an empty array, where Split would return one empty name.
			return text.Length == 0 ? new string[0] : text.Split(',');
		}

		/// <summary>mpint as an unsigned big-endian magnitude.</summary>
		public byte[] ReadMpint()
		{
			byte[] data = ReadBinary();
			int start = 0;
			// Strips leading zero bytes, including sign padding; when none exist the array from
			// ReadBinary is returned directly.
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
