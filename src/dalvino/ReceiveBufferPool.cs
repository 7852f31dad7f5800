/*
 * Pool of the byte arrays that carry received channel data: the connection layer rents each
 * chunk with Rent and never touches it again; the subsystem gives it back through Return once the
 * data is consumed.
 */
using System.Buffers;

namespace dalvino
{
    internal class ReceiveBufferPool
    {
        public static readonly ReceiveBufferPool Shared = new ReceiveBufferPool();

        private readonly ArrayPool<byte> pool = ArrayPool<byte>.Shared;

        public byte[] Rent(int minimumLength)
        {
            return pool.Rent(minimumLength);
        }

        public void Return(byte[] array)
        {
            pool.Return(array);
        }
    }
}
