/*
 * An initialisation-vector algorithm: IVLength is its length in bytes.
 */
namespace dalvino
{
    internal class IVAlgorithmInfo
    {
        public int IVLength { get; set; }
    }
}
