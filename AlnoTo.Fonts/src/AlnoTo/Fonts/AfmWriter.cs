/*
 * Builds AFM text from an AfmFont and returns it as Latin-1 bytes. The header keys come first in a
 * fixed order, then a StartCharMetrics block with one line per metric. A kerning block follows
 * only when kern pairs exist, and EndFontMetrics closes the text. Every number goes through the
 * local Fmt, so the output matches the layout AfmReader parses back.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Serializes an <see cref="AfmFont"/> instance to an AFM-format byte array.
/// </summary>
public static class AfmWriter
{
    /// <summary>
    /// Serializes <paramref name="font"/> to AFM-format text and returns it as a Latin-1 byte array.
    /// </summary>
    /// <param name="font">The font to serialize.</param>
    /// <returns>A byte array containing the AFM text representation.</returns>
    public static byte[] Write(AfmFont font)
    {
        ArgumentNullException.ThrowIfNull(argument: font);

        var sb = new StringBuilder();
        CultureInfo culture = CultureInfo.InvariantCulture;

        // Every line ends with a bare '\n', the character AfmReader splits on.
        sb.Append(value: "StartFontMetrics 4.1\n");
        sb.Append(value: "FontName ").Append(value: font.FontName).Append(value: '\n');
        sb.Append(value: "FullName ").Append(value: font.FullName).Append(value: '\n');
        sb.Append(value: "FamilyName ").Append(value: font.FamilyName).Append(value: '\n');
        sb.Append(value: "Weight ").Append(value: font.Weight).Append(value: '\n');
        sb.Append(value: "ItalicAngle ").Append(value: Fmt(value: font.ItalicAngle)).Append(value: '\n');
        sb.Append(value: "IsFixedPitch ").Append(value: font.IsFixedPitch ? "true" : "false").Append(value: '\n');
        sb.Append(value: "FontBBox ").Append(value: Fmt(value: font.FontBBox.Left)).Append(value: ' ').Append(value: Fmt(value: font.FontBBox.Bottom)).Append(value: ' ').Append(value: Fmt(value: font.FontBBox.Right)).Append(value: ' ').Append(value: Fmt(value: font.FontBBox.Top)).Append(value: '\n');
        sb.Append(value: "Version ").Append(value: font.Version).Append(value: '\n');
        sb.Append(value: "UnderlinePosition ").Append(value: Fmt(value: font.UnderlinePosition)).Append(value: '\n');
        sb.Append(value: "UnderlineThickness ").Append(value: Fmt(value: font.UnderlineThickness)).Append(value: '\n');
        sb.Append(value: "CapHeight ").Append(value: Fmt(value: font.CapHeight)).Append(value: '\n');
        sb.Append(value: "XHeight ").Append(value: Fmt(value: font.XHeight)).Append(value: '\n');
        sb.Append(value: "Ascender ").Append(value: Fmt(value: font.Ascender)).Append(value: '\n');
        sb.Append(value: "Descender ").Append(value: Fmt(value: font.Descender)).Append(value: '\n');
        // The count after StartCharMetrics, and after StartKernPairs, is the list's Count;
        // AfmReader ignores it and reads until the matching End line.
        sb.Append(value: "StartCharMetrics ").Append(value: font.CharMetrics.Count).Append(value: '\n');

        foreach (AfmCharMetric m in font.CharMetrics)
        {
            // Example: Code 65, Width 600, Name "A" gives "C 65 ; WX 600 ; N A ;", the same
            // ';'-separated form the reader splits.
            sb.Append(value: "C ").Append(value: m.Code).Append(value: " ; WX ").Append(value: Fmt(value: m.Width)).Append(value: " ; N ").Append(value: m.Name).Append(value: " ;\n");
        }

        sb.Append(value: "EndCharMetrics\n");

        // With no pairs, the whole StartKernData block is left out instead of being written empty.
        if (font.KernPairs.Count > 0)
        {
            sb.Append(value: "StartKernData\n");
            sb.Append(value: "StartKernPairs ").Append(value: font.KernPairs.Count).Append(value: '\n');

            foreach (AfmKernPair p in font.KernPairs)
            {
                sb.Append(value: "KPX ").Append(value: p.Left).Append(value: ' ').Append(value: p.Right).Append(value: ' ').Append(value: Fmt(value: p.Adjustment)).Append(value: '\n');
            }

            sb.Append(value: "EndKernPairs\n");
            // StartKernData and EndKernData carry no value; AfmReader treats them as unknown
            // header keys and skips them.
            sb.Append(value: "EndKernData\n");
        }

        sb.Append(value: "EndFontMetrics\n");
        return Encoding.Latin1.GetBytes(s: sb.ToString());

        // The "G" format with the invariant culture writes '.' as the decimal point whatever the
        // thread's culture, so 12.5 becomes "12.5" and -100 becomes "-100".
        string Fmt(double value) => value.ToString(format: "G", provider: culture);
    }

}
