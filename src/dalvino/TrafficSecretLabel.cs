/*
 * A TLS 1.3 traffic secret label.
 */
namespace dalvino
{
    internal class TrafficSecretLabel
    {
    }
}
