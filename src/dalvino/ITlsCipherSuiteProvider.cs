/*
 * Contract of a TLS cipher suite provider.
 */
namespace dalvino
{
    internal interface ITlsCipherSuiteProvider
    {
    }
}
