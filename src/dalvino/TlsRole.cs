/*
 * The side of a TLS connection: Client the client, Server the server.
 */
namespace dalvino
{
    internal enum TlsRole
    {
        Client = 1,
        Server = 2,
    }
}
