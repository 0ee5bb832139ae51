using System.Collections.Generic;

namespace CharsetSupport;

/// <summary>
/// Module-run run-length encoder shared by the photo readers.
/// </summary>
internal static class RunLengthEncoder
{
    /// <summary>
    /// Collapses a sequence of bools into a list of consecutive run lengths,
    /// alternating from the leading run (which is index 0).
    /// </summary>
    public static List<int> Encode(IReadOnlyList<bool> values)
    {
        List<int> runs = new List<int>();
        // The first element seeds the current run, so values must hold at least one item.
        bool current = values[0];
        int count = 0;
        foreach (bool value in values)
        {
            if (value == current)
            {
                count++;
                continue;
            }
            runs.Add(count);
            current = value;
            count = 1;
        }
        // The last run is only flushed here, after the loop, so it is never dropped.
        runs.Add(count);
        return runs;
    }
}
