namespace Org.BouncyCastle.Crypto
{
    /// <summary>Interface for any provider of support for a message digest function.</summary>
    /// <remarks>
    /// Interface that a message digest conforms to. The note regarding
    /// doFinal() in IXof are relevant to only implementors of this
    /// interface and those extending it.
    /// </remarks>
    internal interface IDigest
    {
        /// <summary>Update the message digest with a block of bytes.</summary>
        /// <param name="input">The byte array containing the data.</param>
        /// <param name="inOff">The offset into the byte array where the data starts.</param>
        /// <param name="len">The length of the data.</param>
        void BlockUpdate(byte[] input, int inOff, int len);

        /// <summary>Close the digest, producing the final digest value.</summary>
        /// <remarks>
        /// For IXof implementors this method is equivalent to doFinal(output, outOff, 0). This method calls
        /// Reset() before returning. Refer to the notes for that method - implementors may deviate from the base
        /// implementation with respect to this.
        /// </remarks>
        /// <param name="output">The array the digest is to be copied into.</param>
        /// <param name="outOff">The offset into the out array the digest is to start at.</param>
        int DoFinal(byte[] output, int outOff);

        /// <summary>Update the message digest with a single byte.</summary>
        /// <param name="input">The input byte to be entered.</param>
        void Update(byte input);
    }
}
