/*
 * Extensions of a certificate entry; kctfl is none.
 */
namespace dalvino
{
    internal enum yuzhn
    {
        kctfl = 0,
    }
}
