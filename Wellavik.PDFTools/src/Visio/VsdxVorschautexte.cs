using AlnoTo.Office;

namespace Wellavik.PDFTools.Visio;

internal static class VisioFormatErkennung
{
    /// <summary>
    ///     Erkennt das Visio-Dateiformat: eine Verbunddatei ist eine .vsd, eine Datei, deren erstes
    ///     Zeichen nach Byte-Order-Mark und Leerraum ein <c>&lt;</c> ist, eine .vdx, sonst eine .vsdx.
    /// </summary>
    internal static VisioDateiFormat Erkenne(ReadOnlySpan<byte> daten)
    {
        if (VerbundDatei.IstVerbunddatei(daten))
            return VisioDateiFormat.Vsd;

        int i = 0;
        if (daten.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            i = 3;
        else if (daten.StartsWith(new byte[] { 0xFF, 0xFE }) || daten.StartsWith(new byte[] { 0xFE, 0xFF }))
            i = 2;

        // Only the first 4096 bytes are scanned. Zero bytes are skipped like whitespace, so UTF-16
        // text without a BOM still shows its '<'. Empty or blank input counts as .vsdx.
        for (; i < daten.Length && i < 4096; i++)
        {
            byte b = daten[i];
            if (b is 0 or 9 or 10 or 13 or 32)
                continue;
            return b == (byte)'<' ? VisioDateiFormat.Vdx : VisioDateiFormat.Vsdx;
        }

        return VisioDateiFormat.Vsdx;
    }
}

/// <summary>Ein Textlauf eines Feldes mit seiner optionalen Farbe.</summary>
/// <param name="Text">Der Text des Laufs.</param>
/// <param name="Color">Die Farbe des Laufs oder <see langword="null" />.</param>
public sealed record ModelFieldRun(string Text, double[] Color = null);
