/*
 * Describes a block cipher mode that wraps an underlying cipher, reports whether partial blocks
 * are allowed, and can be reset.
 */
namespace Org.BouncyCastle.Crypto.Modes
{
    internal interface IBlockCipherMode : IBlockCipher
    {
        IBlockCipher UnderlyingCipher { get; }

        bool IsPartialBlockOkay { get; }

        /// <summary>Reset the chaining vector back to the IV and reset the underlying cipher.</summary>
        void Reset();
    }
}
