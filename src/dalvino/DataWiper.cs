/*
 * Wipes data that has already been sent, so a buffer that is kept for the unsent rest no longer
 * holds it.
 */
using System;

namespace dalvino
{
    internal static class DataWiper
    {
        public static void Wipe(lqewi<byte> data)
        {
            if (data.glmaa)
            {
                Array.Clear(data.poxmu, data.mpewp, data.sqbbo);
                return;
            }
            foreach (lqewi<byte> segment in data.jmild)
            {
                if (segment.qhimt)
                {
                    Wipe(segment);
                }
                else if (!segment.iawts)
                {
                    Array.Clear(segment.poxmu, segment.mpewp, segment.sqbbo);
                }
            }
        }
    }
}
