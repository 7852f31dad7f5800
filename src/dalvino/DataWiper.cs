/*
 * Wipes data that has already been sent, so a buffer that is kept for the unsent rest no longer
 * holds it.
 */
using System;

namespace dalvino
{
    internal static class DataWiper
    {
        public static void Wipe(ArraySequence<byte> data)
        {
            if (data.IsSingleSegment)
            {
                Array.Clear(data.SegmentArray, data.SegmentOffset, data.Count);
                return;
            }
            foreach (ArraySequence<byte> segment in data.Parts)
            {
                if (segment.IsComposite)
                {
                    Wipe(segment);
                }
                else if (!segment.IsEmpty)
                {
                    Array.Clear(segment.SegmentArray, segment.SegmentOffset, segment.Count);
                }
            }
        }
    }
}
