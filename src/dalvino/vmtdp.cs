/*
 * Contract of a TLS 1.3 certificate message builder; axdci implements it.
 */
namespace dalvino
{
    internal interface vmtdp
    {
    }
}
