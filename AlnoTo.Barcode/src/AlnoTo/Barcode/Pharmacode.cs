using System.Globalization;
using App.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Pharmacode: linear binary barcode of numbers in 3..131070 made of short and long bars.
/// </summary>
/// <remarks>
/// The bars are built in reverse: an odd number adds a short bar and continues with (n - 1) / 2, an
/// even number adds a long bar and continues with (n - 2) / 2, until 0 is reached; the bars are
/// written in reversed order, separated by a light module. A short bar measures 1 and a long bar 3
/// module widths.
/// </remarks>
public static class Pharmacode
{
    /// <summary>
    /// Smallest encodable value.
    /// </summary>
    private const int MinimumValue = 3;

    /// <summary>
    /// Largest encodable value.
    /// </summary>
    private const int MaximumValue = 131070;

    /// <summary>
    /// Shortest bar of Pharmacode in module widths.
    /// </summary>
    private const int ShortBarModuleWidth = 1;

    /// <summary>
    /// Longest bar of Pharmacode in module widths.
    /// </summary>
    private const int LongBarModuleWidth = 3;

    /// <summary>
    /// Gets the bars of a value from 3 to 131070 in reading order: each entry states whether the bar
    /// is long (<see langword="true"/>) or short (<see langword="false"/>).
    /// </summary>
    /// <param name="value">Number to encode.</param>
    public static IReadOnlyList<bool> BarWidths(
        int value)
    {
        if (value < MinimumValue || value > MaximumValue)
        {
            throw new BarcodeEncodingException(
                $"{StringTable.CachedString910()}{MinimumValue}{StringTable.CachedString911()}{MaximumValue}{StringTable.GetString4()}");
        }

        List<bool> longBars = new List<bool>();

        // Example: 5 is odd, giving a short bar, then (5 - 1) / 2 = 2 is even, giving a long bar
        // and 0. Reversed, this reads long, short. The minimum 3 is two short bars, and the
        // maximum 131070 is sixteen long bars.
        int r = value;

        while (r > 0)
        {
            if (r % 2 == 0)
            {
                longBars.Add(true);
                r = (r - 2) / 2;
            }
            else
            {
                longBars.Add(false);
                r = (r - 1) / 2;
            }
        }

        // Bars come out last bar first, hence the reversal.
        longBars.Reverse();

        return longBars;
    }

    /// <summary>
    /// Encodes a Pharmacode value as <see cref="LinearBarcodeSymbol"/> with the value as caption and
    /// quiet zones of 10 modules.
    /// </summary>
    /// <param name="value">Number to encode.</param>
    public static LinearBarcodeSymbol Encode(
        int value)
    {
        IReadOnlyList<bool> longBars = Pharmacode.BarWidths(value);

        List<bool> image = new List<bool>();

        for (int i = 0; i < longBars.Count; i++)
        {
            if (i > 0)
            {
                // One light module separates bars; none precedes the first bar or follows the
                // last.
                image.Add(false);
            }

            int modules = longBars[i] ? LongBarModuleWidth : ShortBarModuleWidth;

            for (int j = 0; j < modules; j++)
            {
                image.Add(true);
            }
        }

        string textWholeCaption = value.ToString(CultureInfo.InvariantCulture);

        bool[] shortBarModuleWidthTopright = new bool[image.Count];

        string textWholeCaptionBelow = textWholeCaption;

        return new LinearBarcodeSymbol(
            image.ToArray(),
            shortBarModuleWidthTopright,
            10,
            10,
            textWholeCaption,
            textWholeCaptionBelow,
            []);
    }
}
