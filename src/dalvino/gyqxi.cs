/*
 * Rethrows an exception caught elsewhere, keeping its original stack trace.
 */
using System;
using System.Runtime.ExceptionServices;

namespace dalvino
{
    internal static class gyqxi
    {
        public static void bebtn(Exception error)
        {
            ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
