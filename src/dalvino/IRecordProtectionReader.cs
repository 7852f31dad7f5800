/*
 * A TLS record protection reader built from a traffic key.
 */
namespace dalvino
{
    internal interface IRecordProtectionReader
    {
    }
}
