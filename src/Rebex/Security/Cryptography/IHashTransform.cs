/*
 * Incremental hash: Process adds data, GetHashAndReset returns the hash of everything added since
 * the last call and starts over.
 */
using System;

namespace Rebex.Security.Cryptography
{
    internal interface IHashTransform : IDisposable
    {
        void Process(byte[] buffer, int offset, int count);

        byte[] GetHashAndReset();
    }
}
