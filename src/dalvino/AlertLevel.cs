/*
 * TLS alert level; Fatal is fatal.
 */
namespace dalvino
{
    internal enum AlertLevel : byte
    {
        Fatal = 2,
    }
}
