/*
 * Extensions of a certificate entry; None is none.
 */
namespace dalvino
{
    internal enum CertificateEntryExtensions
    {
        None = 0,
    }
}
