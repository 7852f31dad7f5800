/*
 * Contract of a TLS record writer.
 */
namespace dalvino
{
    internal interface ITlsRecordWriter
    {
    }
}
