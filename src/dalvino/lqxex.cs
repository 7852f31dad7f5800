/*
 * TLS alert level; gcyag is fatal.
 */
namespace dalvino
{
    internal enum lqxex : byte
    {
        gcyag = 2,
    }
}
