/*
 * The role (sending or receiving end) a TLS record key is made for.
 */
namespace dalvino
{
    internal class RecordKeyRole
    {
    }
}
