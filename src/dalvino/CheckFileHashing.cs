/*
 * Hashing for the SFTP check-file extension: GetHashFactory maps an algorithm name to a hash factory (null
 * for an unknown name), ComputeHashesAsync hashes a range of an open file, either as a whole or block by block.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Rebex.Net.Servers;
using Rebex.Security.Cryptography;

namespace dalvino
{
    internal static class CheckFileHashing
    {
        public static Func<IHashTransform> GetHashFactory(string name)
        {
            switch (name)
            {
                case "md5":
                    return () => new HashTransform(HashAlgorithmName.MD5);
                case "sha1":
                    return () => new HashTransform(HashAlgorithmName.SHA1);
                case "sha256":
                    return () => new HashTransform(HashAlgorithmName.SHA256);
                case "sha384":
                    return () => new HashTransform(HashAlgorithmName.SHA384);
                case "sha512":
                    return () => new HashTransform(HashAlgorithmName.SHA512);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads from the file's current position, length bytes or up to end of file when length is
        /// 0. With blockSize 0 the result is one hash of the whole range; otherwise one hash per
        /// block (the last may be shorter), concatenated. Nothing read gives an empty result.
        /// </summary>
        public static async Task<byte[]> ComputeHashesAsync(IAsyncFileServerFile file, IHashTransform hash, long length, uint blockSize)
        {
            byte[] buffer = new byte[65536];
            System.IO.MemoryStream result = new System.IO.MemoryStream();
            bool toEnd = length == 0L;
            long remaining = length;
            long inBlock = 0L;
            long total = 0L;
            while (toEnd || remaining > 0L)
            {
                int count = buffer.Length;
                if (!toEnd && remaining < count)
                {
                    count = (int)remaining;
                }
                if (blockSize > 0u && blockSize - inBlock < count)
                {
                    count = (int)(blockSize - inBlock);
                }
                int read = await file.ReadAsync(buffer, 0, count).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }
                hash.Process(buffer, 0, read);
                total += read;
                inBlock += read;
                remaining -= read;
                if (blockSize > 0u && inBlock == blockSize)
                {
                    byte[] value = hash.GetHashAndReset();
                    result.Write(value, 0, value.Length);
                    inBlock = 0L;
                }
            }
            if (total > 0L && (blockSize == 0u || inBlock > 0L))
            {
                byte[] value = hash.GetHashAndReset();
                result.Write(value, 0, value.Length);
            }
            return result.ToArray();
        }

        private sealed class HashTransform : IHashTransform
        {
            private readonly IncrementalHash hash;

            public HashTransform(HashAlgorithmName algorithm)
            {
                hash = IncrementalHash.CreateHash(algorithm);
            }

            public void Process(byte[] buffer, int offset, int count)
            {
                hash.AppendData(buffer, offset, count);
            }

            public byte[] GetHashAndReset()
            {
                return hash.GetHashAndReset();
            }

            public void Dispose()
            {
                hash.Dispose();
            }
        }
    }
}
