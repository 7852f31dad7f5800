/*
 * The side of a TLS connection: gbnub the client, qaxfo the server.
 */
namespace dalvino
{
    internal enum pjaqz
    {
        gbnub = 1,
        qaxfo = 2,
    }
}
