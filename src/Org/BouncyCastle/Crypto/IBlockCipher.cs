using System;

using Org.BouncyCastle.Crypto.Parameters;

namespace Org.BouncyCastle.Crypto
{
    /**
     * base interface for a symmetric key block cipher.
     */
    internal interface IBlockCipher
    {
        /**
         * initialise the cipher.
         *
         * @param forEncryption if true the cipher is initialised for
         *  encryption, if false for decryption.
         * @param param the key and other data required by the cipher.
         * @exception ArgumentException if the parameters argument is
         * inappropriate for the cipher.
         */
        void Init(bool forEncryption, ICipherParameters parameters);

        /**
         * The name of the algorithm this cipher implements.
         *
         * @return the name of the algorithm the cipher implements.
         */
        string AlgorithmName { get; }

        /// <summary>The block size for this cipher, in bytes.</summary>
        /// <remarks>
        /// Some cipher mode implementations require a minimum amount of input data to operate
        /// (else exceptions can arise, e.g. https://github.com/bcgit/bc-csharp/issues/733)
        /// </remarks>
        int GetBlockSize();

        /**
         * process one block of input from the array in and write it to
         * the out array.
         *
         * @param inBuf the array containing the input data.
         * @param inOff offset into the in array the data starts at.
         * @param outBuf the array the output data will be copied into.
         * @param outOff the offset into the out array the output will start at.
         * @exception DataLengthException if there isn't enough data in in, or
         * space in out.
         * @exception InvalidOperationException if the cipher isn't initialised.
         * @return the number of bytes processed and produced.
         */
        int ProcessBlock(byte[] inBuf, int inOff, byte[] outBuf, int outOff);
    }
}
