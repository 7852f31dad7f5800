/*
 * Declares two extendable output streams used inside ML-DSA. Each is started from a seed and a
 * 16-bit nonce. Output is then read in blocks whose byte size the matching property reports.
 */
namespace Org.BouncyCastle.Crypto.Signers.MLDsa
{
    /// <summary>
    /// The name used by the specification for this is Symmetric. This is an extendable output function for use internally
    /// by MLDSA and is tightly coupled to MLDSA and makes not attempt to manage any Init operations. Providing Stream128
    /// or Stream256 output without initialisation will result in undefined behaviour. This interface is not appropriate
    /// for general use. The name used by the specification being suitable for its use in that context, in the general crypto
    /// API it sounds like a symmetric algorithm which is not the case.
    /// </summary>
    internal interface Symmetric
    {
        int Stream128BlockBytes { get; }
        int Stream256BlockBytes { get; }

        void Stream128Init(byte[] seed, ushort nonce);

        void Stream256Init(byte[] seed, ushort nonce);

        /// <summary>
        /// Writes the next output of the stream started by the matching Init call into output,
        /// beginning at offset.
        /// </summary>
        void Stream128SqueezeBlocks(byte[] output, int offset, int size);
        void Stream256SqueezeBlocks(byte[] output, int offset, int size);
    }
}
