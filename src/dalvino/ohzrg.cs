/*
 * Options of the channel streams. mmxlc: an operation on a stopped stream ends quietly (a read
 * gives 0, a write is dropped) instead of throwing. ijqpc: each read hands back consumed space to
 * the owner (IStopRequestHandler.OnDataConsumedAsync) so the window re-opens.
 */
using System;

namespace dalvino
{
    [Flags]
    internal enum ohzrg
    {
        None = 0,
        mmxlc = 1,
        ijqpc = 2,
    }
}
