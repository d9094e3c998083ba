using System;
using System.Collections.Generic;
using System.Linq;

namespace Elsarex.Motor;

/// <summary>
/// Groups OCR fragments into reading-order lines: top to bottom by vertical
/// centre, then left to right within each line. Ties keep their input order.
/// </summary>
public static class ReadingOrder
{
    /// <param name="boxOf">A fragment's bounding box.</param>
    public static List<T> Order<T>(IEnumerable<T> fragments, Func<T, Box> boxOf)
    {
        // Output gathers each completed line, already sorted left to right, in top-to-bottom
        // order.
        var ordered = new List<T>();
        var line = new List<T>();
        var lineY = 0d;

        // Sorting by left edge with the input index as tie-break keeps equal MinX fragments in
        // their original order.
        void flush()
        {
            ordered.AddRange(line
                .Select((item, index) => (item, index))
                .OrderBy(p => boxOf(p.item).MinX)
                .ThenBy(p => p.index)
                .Select(p => p.item));
            line.Clear();
        }

        foreach (var item in fragments
            .Select((item, index) => (item, index))
            .OrderBy(p => boxOf(p.item).MidY)
            .ThenBy(p => p.index)
            .Select(p => p.item))
        {
            var box = boxOf(item);
            // A line is fragments whose vertical centres agree with the
            // line's first fragment to within half the fragment's height.
            if (line.Count > 0 && Math.Abs(box.MidY - lineY) > box.H / 2)
            {
                flush();
            }

            if (line.Count == 0)
            {
                // The line anchor is fixed by its first fragment and never re-averaged as more
                // join.
                lineY = box.MidY;
            }

            line.Add(item);
        }

        // Flushes the last line; with no fragments the result is empty.
        flush();
        return ordered;
    }
}
