/*
 * A TLS 1.3 key schedule stage.
 */
namespace dalvino
{
    internal struct KeyScheduleStage
    {
    }
}
