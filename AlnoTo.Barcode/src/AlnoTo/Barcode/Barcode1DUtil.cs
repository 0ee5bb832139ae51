using System.Collections.Generic;
using System.Numerics;

namespace AlnoTo.Barcode;

internal static class Barcode1DUtil
{
    // Runs of consecutive identical modules, in order. The first run has the
    // first module's color, and the runs after it alternate.
    public static List<int> RunLengths(IReadOnlyList<bool> modules)
    {
        var lengths = new List<int>();
        // Empty input throws, since modules[0] is read first. Example: dark, dark, light, dark
        // gives 2, 1, 1.
        bool current = modules[0];
        int length = 0;
        foreach (bool module in modules)
        {
            if (module == current) { length++; }
            else { lengths.Add(length); current = module; length = 1; }
        }
        lengths.Add(length);
        return lengths;
    }
}
