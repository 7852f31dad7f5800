/*
 * The state of a TLS record writer.
 */
namespace dalvino
{
    internal class RecordWriterState
    {
    }
}
