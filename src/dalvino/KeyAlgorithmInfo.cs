/*
 * A key algorithm: KeyLength is its key length in bytes.
 */
namespace dalvino
{
    internal class KeyAlgorithmInfo
    {
        public int KeyLength { get; set; }
    }
}
