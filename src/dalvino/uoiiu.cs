/*
 * Certificate entry type (RFC 7250): dgqxu X.509, nrwnr raw public key.
 */
namespace dalvino
{
    internal enum uoiiu : byte
    {
        dgqxu = 0,
        nrwnr = 2,
    }
}
