/*
 * Pairs key bytes with their pglli algorithm information, and accepts only keys whose length
 * equals the algorithm's nohow. The implicit conversion to lqewi<byte> first runs larys, which
 * goes to anvqx.ihcid when the key was never set.
 */
using System;
using Rebex;

namespace dalvino
{
    internal struct ohqvr : IEquatable<ohqvr>
    {
        public ohqvr(lqewi<byte> key, pglli algorithm)
        {
            // A 32-byte key with nohow 16, for example, throws ArgumentException before any field
            // is assigned.
            if (key.sqbbo != algorithm.nohow)
            {
                throw new ArgumentException(nameof(key));
            }

            keyData = key;
            algorithmInfo = algorithm;
            isSet = true;
        }

        public bool xjurv => isSet;

        public lqewi<byte> ulrqv => keyData;

        public pglli hfurr => algorithmInfo;

        /// <summary>
        /// Unlike ddrsl in fbdgi, this check has no Conditional attribute and runs in every build.
        /// </summary>
        public void larys()
        {
            if (!xjurv)
            {
                anvqx.ihcid<ohqvr>();
            }
        }

        /// <summary>
        /// A default(ohqvr) has xjurv false, so converting it reaches anvqx.ihcid; reading ulrqv
        /// directly skips that check.
        /// </summary>
        public static implicit operator lqewi<byte>(ohqvr key)
        {
            key.larys();
            return key.ulrqv;
        }

        /// <summary>
        /// isSet takes no part in equality or hashing.
        /// </summary>
        public bool Equals(ohqvr other)
        {
            return keyData.Equals(other.keyData) && algorithmInfo.Equals(other.algorithmInfo);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return obj is ohqvr && Equals((ohqvr)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return keyData.GetHashCode() * 397 ^ algorithmInfo.GetHashCode();
            }
        }

        [ttxri]
        private lqewi<byte> keyData;
        [ttxri]
        private readonly pglli algorithmInfo;
        [ttxri]
        private bool isSet;
    }
}
