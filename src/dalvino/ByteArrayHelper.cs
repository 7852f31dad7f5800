using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// Byte array helpers.
	/// </summary>
	internal static class ByteArrayHelper
	{
		/// <summary>
		/// An unsigned big-endian value as an SSH mpint body: leading zeros dropped, and a zero byte
		/// put in front when the top bit is set. Already normalised input comes back the same.
		/// </summary>
		internal static byte[] ToMpint(byte[] value)
		{
			int i = 0;
			while (i < value.Length && value[i] == 0)
			{
				i++;
			}
			if (i < value.Length && (value[i] & 0x80) != 0)
			{
				if (i == 0)
				{
					return Concat(new byte[1], value);
				}
				i--;
			}
			return value[i..];
		}

		internal static byte[] Concat(byte[] first, byte[] second)
		{
			var result = new byte[first.Length + second.Length];
			Buffer.BlockCopy(first, 0, result, 0, first.Length);
			Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
			return result;
		}

		/// <summary>
		/// Equality in a time that does not depend on where the arrays differ.
		/// </summary>
		internal static bool FixedTimeEquals(byte[] first, byte[] second) => CryptographicOperations.FixedTimeEquals(first, second);

		internal static bool AreEqual(byte[] first, byte[] second) => first.AsSpan().SequenceEqual(second);

		/// <summary>
		/// Writes a big-endian uint32 at the offset.
		/// </summary>
		internal static void WriteUInt32BigEndian(byte[] buffer, int offset, int value) => BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(offset), value);
	}
}
