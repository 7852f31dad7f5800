/*
 * Pairs initialisation-vector bytes with their IVAlgorithmInfo algorithm information, and accepts only bytes
 * whose length equals the algorithm's IVLength. A default instance has IsSet false, and ThrowIfNotSet reports
 * that through ThrowHelper.ThrowNotInitialized only in DEBUG builds.
 */
using System;
using System.Diagnostics;
using Rebex;

namespace dalvino
{
    internal struct InitializationVector : IEquatable<InitializationVector>
    {
        public InitializationVector(ArraySequence<byte> ivValue, IVAlgorithmInfo algorithm)
        {
            // With IVLength 16, for example, a 12-byte value throws ArgumentException before any
            // field is assigned.
            if (ivValue.Count != algorithm.IVLength)
            {
                throw new ArgumentException(nameof(ivValue));
            }

            data = ivValue;
            algorithmInfo = algorithm;
            isSet = true;
        }
        public bool IsSet => isSet;
        public ArraySequence<byte> Bytes => data;
        public IVAlgorithmInfo Algorithm => algorithmInfo;

        /// <summary>
        /// ConditionalAttribute removes calls to ThrowIfNotSet outside DEBUG builds, so release code never
        /// checks IsSet here.
        /// </summary>
        [Conditional("DEBUG")]
        public void ThrowIfNotSet()
        {
            if (!IsSet)
            {
                ThrowHelper.ThrowNotInitialized<InitializationVector>();
            }
        }

        /// <summary>
        /// The conversion does not call ThrowIfNotSet, so an unset instance converts without complaint.
        /// </summary>
        public static implicit operator ArraySequence<byte>(InitializationVector iv) => iv.Bytes;

        /// <summary>
        /// Equality ignores isSet and compares only the bytes and the algorithm information.
        /// </summary>
        public bool Equals(InitializationVector other)
        {
            return data.Equals(other.data) && algorithmInfo.Equals(other.algorithmInfo);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return obj is InitializationVector && Equals((InitializationVector)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Because * binds tighter than ^, this is (data hash × 397) XOR the algorithm
                // hash; unchecked lets the multiplication wrap around.
                return data.GetHashCode() * 397 ^ algorithmInfo.GetHashCode();
            }
        }

        [ttxri]
        private ArraySequence<byte> data;
        [ttxri]
        private readonly IVAlgorithmInfo algorithmInfo;
        [ttxri]
        private bool isSet;
    }
}
