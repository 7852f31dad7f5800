/*
 * A transcript hash of TLS 1.3 handshake messages.
 */
namespace dalvino
{
    internal class TranscriptHash
    {
    }
}
