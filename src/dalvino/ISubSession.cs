/*
 * One channel of an SSH session as the session lists it; Handler is the handler bound to it (null
 * until a shell, exec or subsystem was started).
 */
namespace dalvino
{
    internal interface ISubSession
    {
        object Handler { get; }
    }
}
