using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Plessey: four bits per hex digit, least significant first, 1 as a wide
/// bar followed by a narrow space and 0 as a narrow bar followed by a wide
/// space; a start pattern, an 8-bit CRC of the data bits and a stop pattern
/// close it.
///
/// Only hex digits can be encoded; lower case is accepted and shown in
/// upper case. Any other character is reported by <see cref="Encode"/>.
/// </summary>
public static class Plessey
{
    private const string Start = "31311331";
    private const string Stop = "331311313";
    private const int CrcPolynomial = 233;
    /// <summary>
    /// Each data bit becomes one bar and one space. A 1 is a three-wide bar with a one-wide space,
    /// and a 0 is the reverse.
    /// </summary>
    private const string WideBar = "31";
    private const string ShortBar = "13";

    public static LinearBarcodeSymbol Encode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0)
        {
            throw new BarcodeEncodingException("Plessey codiert mindestens eine Hex-Ziffer.");
        }

        var bits = new List<int>(text.Length * 4);
        foreach (var c in text)
        {
            var value = HexValue(c);
            for (var bit = 0; bit < 4; bit++)
            {
                // Bits go least significant first, so 'A' (10 = 1010) gives 0, 1, 0, 1.
                bits.Add((value >> bit) & 1);
            }
        }

        int crc = 0;
        foreach (var bit in bits)
        {
            // The register's top bit is XORed with the incoming bit, and that result decides
            // whether the polynomial is folded in after the shift.
            var feedback = ((crc >> 7) & 1) ^ bit;
            // The mask keeps the register at eight bits once the top bit has been shifted out.
            crc = (crc << 1) & 0xFF;
            if (feedback != 0)
            {
                crc ^= CrcPolynomial;
            }
        }

        var widths = new StringBuilder(Start);
        foreach (var bit in bits)
        {
            widths.Append(bit == 1 ? WideBar : ShortBar);
        }

        // The CRC is written most significant bit first, the opposite order to the data digits.
        for (var bit = 7; bit >= 0; bit--)
        {
            widths.Append(((crc >> bit) & 1) == 1 ? WideBar : ShortBar);
        }

        widths.Append(Stop);
        // The bars come from the hex values, which ignore case, so only the display text shows the
        // case change.
        return FromWidths(widths.ToString(), text.ToUpperInvariant());
    }

    private static int HexValue(char c) => c is >= '0' and <= '9'
        ? c - '0'
        : c is >= 'A' and <= 'F'
            ? c - 'A' + 10
            : c is >= 'a' and <= 'f'
                ? c - 'a' + 10
                : throw new BarcodeEncodingException(
                    $"Plessey codiert nur Hex-Ziffern (0–9, A–F); '{c}' ist ungueltig.");

    /// <summary>
    /// Builds a symbol from its run widths, which alternate bar, space, bar,
    /// space starting with a bar.
    /// </summary>
    private static LinearBarcodeSymbol FromWidths(string widths, string display)
    {
        var modules = new List<bool>();
        var bar = true;
        foreach (var c in widths)
        {
            // Each width is a single digit, and the width strings here contain only 1s and 3s.
            var width = c - '0';
            for (var i = 0; i < width; i++)
            {
                modules.Add(bar);
            }

            // Start has eight runs and every bit adds a bar and a space, so data runs begin on a
            // bar. The nine-run stop pattern then ends the symbol on a bar.
            bar = !bar;
        }

        return new LinearBarcodeSymbol(
            [.. modules],
            new bool[modules.Count],
            quietZoneLeftModules: 10,
            quietZoneRightModules: 10,
            text: display,
            encodedCharacters: display,
            caption: []);
    }
}
