/*
 * The pre-shared key input of the TLS 1.3 key schedule.
 */
namespace dalvino
{
    internal class PreSharedKey
    {
    }
}
