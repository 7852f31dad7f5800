/*
 * Contract of a TLS record reader.
 */
namespace dalvino
{
    internal interface ITlsRecordReader
    {
    }
}
