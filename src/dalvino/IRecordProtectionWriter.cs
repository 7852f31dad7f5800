/*
 * A TLS record protection writer built from a traffic key.
 */
namespace dalvino
{
    internal interface IRecordProtectionWriter
    {
    }
}
