/*
 * Pool of the byte arrays that carry received channel data: the connection layer rents each
 * chunk with Rent and never touches it again; the subsystem gives it back through yigap once the
 * data is consumed.
 */
using System.Buffers;

namespace dalvino
{
    internal class jwnkq
    {
        public static readonly jwnkq xplab = new jwnkq();

        private readonly ArrayPool<byte> pool = ArrayPool<byte>.Shared;

        public byte[] Rent(int minimumLength)
        {
            return pool.Rent(minimumLength);
        }

        public void yigap(byte[] array)
        {
            pool.Return(array);
        }
    }
}
