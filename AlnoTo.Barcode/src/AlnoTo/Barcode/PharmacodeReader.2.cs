using System.Collections.Generic;
using System.Linq;
namespace AlnoTo.Barcode;

/// <summary>
/// Liest einen Pharmacode zurueck und dekodiert ihn in eine Zahl (3 bis 131070):
/// Strich-/Zwischenraum-Lauflaengen, am schmalsten Element genormt, binaer gewichtet.
/// </summary>
public static class PharmacodeReader
{
    private const int Min = 3;
    private const int Max = 131070;

    /// <summary>Die Module als Hell/Dunkel-Folge, beginnend und endend mit einem Strich.</summary>
    public static bool TryDecode(IReadOnlyList<bool> modules, out int value)
    {
        value = 0;
        // Bars at both ends give an odd number of alternating runs, with bars at even indices.
        if (modules is null || modules.Count == 0 || !modules[0] || !modules[^1])
            return false;

        List<int> runs = Barcode1DUtil.RunLengths(modules);
        // At least two bars; a single bar would stand for 1 or 2, below Min.
        if (runs.Count < 3 || runs.Count % 2 == 0) return false;
        // Every code has at least one narrow space, so the minimum is the narrow width unless a
        // bar is thinner.
        int unit = runs.Min();
        if (unit <= 0) return false;

        long binary = 0;
        for (int i = 0; i < runs.Count; i++)
        {
            // Math.Round rounds halves to even, so a ratio of 2.5 becomes 2 and is rejected.
            int factor = (int)Math.Round((double)runs[i] / unit);
            if (i % 2 == 0)
            {
                if (factor is not (1 or 3)) return false;                    // Strich: schmal (1) oder breit (3)
                // Example: narrow, narrow gives 1 * 2 + 1 = 3.
                binary = binary * 2 + (factor == 3 ? 2 : 1);
                // Checked after every bar, so long inputs stop before the value grows further.
                if (binary > Max) return false;
            }
            else if (factor != 1) return false;                               // Zwischenraum: immer schmal
        }

        if (binary < Min || binary > Max) return false;                       // kleinster Wert ist 3
        value = (int)binary;
        return true;
    }
}
