/*
 * Pairs initialisation-vector bytes with their ljcuj algorithm information, and accepts only bytes
 * whose length equals the algorithm's reofz. A default instance has upgln false, and ddrsl reports
 * that through anvqx.ihcid only in DEBUG builds.
 */
using System;
using System.Diagnostics;
using Rebex;

namespace dalvino
{
    internal struct fbdgi : IEquatable<fbdgi>
    {
        public fbdgi(lqewi<byte> ivValue, ljcuj algorithm)
        {
            // With reofz 16, for example, a 12-byte value throws ArgumentException before any
            // field is assigned.
            if (ivValue.sqbbo != algorithm.reofz)
            {
                throw new ArgumentException(nameof(ivValue));
            }

            data = ivValue;
            algorithmInfo = algorithm;
            isSet = true;
        }
        public bool upgln => isSet;
        public lqewi<byte> wtnrg => data;
        public ljcuj bcgwb => algorithmInfo;

        /// <summary>
        /// ConditionalAttribute removes calls to ddrsl outside DEBUG builds, so release code never
        /// checks upgln here.
        /// </summary>
        [Conditional("DEBUG")]
        public void ddrsl()
        {
            if (!upgln)
            {
                anvqx.ihcid<fbdgi>();
            }
        }

        /// <summary>
        /// The conversion does not call ddrsl, so an unset instance converts without complaint.
        /// </summary>
        public static implicit operator lqewi<byte>(fbdgi iv) => iv.wtnrg;

        /// <summary>
        /// Equality ignores isSet and compares only the bytes and the algorithm information.
        /// </summary>
        public bool Equals(fbdgi other)
        {
            return data.Equals(other.data) && algorithmInfo.Equals(other.algorithmInfo);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return obj is fbdgi && Equals((fbdgi)obj);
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
        private lqewi<byte> data;
        [ttxri]
        private readonly ljcuj algorithmInfo;
        [ttxri]
        private bool isSet;
    }
}
