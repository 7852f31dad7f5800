namespace Org.BouncyCastle.Crypto
{
    /// <summary>
    /// Interface extending IDigest for an extendable output function (XOF) - calling DoFinal(byte[],&#32;int) on this
    /// interface will produce the existing implementation's default length output.
    /// </summary>
    internal interface IXof
        : IDigest
    {
        /// <summary>
        /// Output the results of the final calculation for this XOF to outLen number of bytes.
        /// </summary>
        /// <param name="output">The array the output is to be copied into.</param>
        /// <param name="outOff">The offset from which the output is to start.</param>
        /// <param name="outLen">The number of bytes to be copied.</param>
        /// <remarks>May be called multiple times to obtain more output.</remarks>
        int OutputFinal(byte[] output, int outOff, int outLen);
    }
}
