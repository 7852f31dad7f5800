/*
 * Which part of a certificate chain is sent: ExcludeRoot without the root, LeafOnly the leaf only, All all, AllWithRoot all with a root required.
 */
namespace dalvino
{
    internal enum CertificateChainMode
    {
        ExcludeRoot = 1,
        LeafOnly = 2,
        All = 3,
        AllWithRoot = 4,
    }
}
