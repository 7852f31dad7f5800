/*
 * Pairs key bytes with their KeyAlgorithmInfo algorithm information, and accepts only keys whose length
 * equals the algorithm's KeyLength. The implicit conversion to ArraySequence<byte> first runs ThrowIfNotSet, which
 * goes to ThrowHelper.ThrowNotInitialized when the key was never set.
 */
using System;
using Rebex;

namespace dalvino
{
    internal struct CipherKey : IEquatable<CipherKey>
    {
        public CipherKey(ArraySequence<byte> key, KeyAlgorithmInfo algorithm)
        {
            // A 32-byte key with KeyLength 16, for example, throws ArgumentException before any field
            // is assigned.
            if (key.Count != algorithm.KeyLength)
            {
                throw new ArgumentException(nameof(key));
            }

            keyData = key;
            algorithmInfo = algorithm;
            isSet = true;
        }

        public bool IsSet => isSet;

        public ArraySequence<byte> Bytes => keyData;

        public KeyAlgorithmInfo Algorithm => algorithmInfo;

        /// <summary>
        /// Unlike ThrowIfNotSet in InitializationVector, this check has no Conditional attribute and runs in every build.
        /// </summary>
        public void ThrowIfNotSet()
        {
            if (!IsSet)
            {
                ThrowHelper.ThrowNotInitialized<CipherKey>();
            }
        }

        /// <summary>
        /// A default(CipherKey) has IsSet false, so converting it reaches ThrowHelper.ThrowNotInitialized; reading Bytes
        /// directly skips that check.
        /// </summary>
        public static implicit operator ArraySequence<byte>(CipherKey key)
        {
            key.ThrowIfNotSet();
            return key.Bytes;
        }

        /// <summary>
        /// isSet takes no part in equality or hashing.
        /// </summary>
        public bool Equals(CipherKey other)
        {
            return keyData.Equals(other.keyData) && algorithmInfo.Equals(other.algorithmInfo);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return obj is CipherKey && Equals((CipherKey)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return keyData.GetHashCode() * 397 ^ algorithmInfo.GetHashCode();
            }
        }

        [ttxri]
        private ArraySequence<byte> keyData;
        [ttxri]
        private readonly KeyAlgorithmInfo algorithmInfo;
        [ttxri]
        private bool isSet;
    }
}
