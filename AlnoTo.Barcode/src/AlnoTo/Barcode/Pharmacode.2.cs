using System.Collections.Generic;
using System.Linq;
namespace AlnoTo.Barcode;

/// <summary>
/// Kodiert eine Zahl von 3 bis 131070 als Pharmacode: eine Folge schmaler und
/// breiter Striche mit binaerer Gewichtung, getrennt durch schmale Zwischenraeume.
/// </summary>
public static class Pharmacode
{
    private const int Min = 3;
    private const int Max = 131070;
    private const int Narrow = 1;
    private const int Wide = 3;

    /// <summary>
    /// Die Strichbreiten in Lesereihenfolge: <c>true</c> fuer einen breiten,
    /// <c>false</c> fuer einen schmalen Strich.
    /// </summary>
    public static IReadOnlyList<bool> BarWidths(int value)
    {
        // 1 and 2 would need a single bar; 131070 is the value of 16 wide bars.
        if (value is < Min or > Max)
            throw new BarcodeEncodingException($"Pharmacode codiert eine Zahl von {Min} bis {Max}.");

        var widths = new List<bool>();
        // Bijective base 2: a narrow bar counts 1 and a wide bar 2 at its place. Example: 3 = 1 *
        // 2 + 1 gives two narrow bars; 4 = 1 * 2 + 2 gives narrow, then wide.
        for (int binary = value; binary > 0;)
        {
            if (binary % 2 == 0)
            {
                widths.Add(true);
                binary = (binary - 2) / 2;
            }
            else
            {
                widths.Add(false);
                binary = (binary - 1) / 2;
            }
        }
        // Digits come out least significant first, so the list is reversed into reading order.
        widths.Reverse();
        return widths;
    }

    /// <summary>
    /// Kodiert die Zahl als Modulfolge: schmale Striche ein Modul, breite drei Module,
    /// dazwischen je ein helles Modul.
    /// </summary>
    public static LinearBarcodeSymbol Encode(int value)
    {
        IReadOnlyList<bool> widths = BarWidths(value);
        var modules = new List<bool>();
        for (int i = 0; i < widths.Count; i++)
        {
            // One light module between bars, none before the first or after the last.
            if (i > 0) modules.Add(false);
            int run = widths[i] ? Wide : Narrow;
            for (int j = 0; j < run; j++) modules.Add(true);
        }

        string caption = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var runsArray = new bool[modules.Count];

        return new LinearBarcodeSymbol([.. modules], runsArray, 10, 10, caption, caption, []);
    }
}
