/*
 * Rethrows an exception caught elsewhere, keeping its original stack trace.
 */
using System;
using System.Runtime.ExceptionServices;

namespace dalvino
{
    internal static class ExceptionHelper
    {
        public static void Rethrow(Exception error)
        {
            ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
