/*
 * The (EC)DHE shared secret input of the TLS 1.3 key schedule.
 */
namespace dalvino
{
    internal class DheSharedSecret
    {
    }
}
