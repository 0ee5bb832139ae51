/*
 * Supplies PDF output with the base font name, resource key, font dictionary and text widths for
 * the two symbol fonts of the standard 14. The dictionary holds only Type, Subtype and BaseFont,
 * with no Widths, FontDescriptor or Encoding entry, so the viewer's own font and its built-in
 * encoding apply. Measure sums widths that are parsed from AFM files on first use. Every method
 * picks ZapfDingbats only for SymbolicFont.ZapfDingbats, and any other value falls to Symbol.
 */
using System.Globalization;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Die beiden Symbolschriften der Standard-14 (Symbol, ZapfDingbats): Ressourcenname,
/// Font-Dictionary (Type1, nicht eingebettet, eingebaute Kodierung) und Breiten.
/// </summary>
/// <remarks>
/// Die Breiten stammen aus den AFM-Dateien von Debians fonts-urw-base35
/// (StandardSymbolsPS.afm, D050000L.afm), je Zeichencode der eingebauten Kodierung.
/// </remarks>
internal static class SymbolicFonts
{
    private const string AfmDirectory = "/usr/share/fonts/type1/urw-base35";

    /// <summary>
    /// Lazy defers reading each file to the first Measure call for that font and keeps the table
    /// afterwards; in the default thread-safety mode, a failed read is cached as well, so later
    /// calls rethrow the same exception.
    /// </summary>
    private static readonly Lazy<Dictionary<int, int>> SymbolWidths = new(() => ReadAfm("StandardSymbolsPS.afm"));
    private static readonly Lazy<Dictionary<int, int>> DingbatsWidths = new(() => ReadAfm("D050000L.afm"));

    public static string BaseFontName(SymbolicFont font) => font == SymbolicFont.ZapfDingbats ? "ZapfDingbats" : "Symbol";

    public static string ResourceName(SymbolicFont font) => font == SymbolicFont.ZapfDingbats ? "ZaDb" : "Symb";

    public static PdfDictionary BuildFontDict(SymbolicFont font) => new PdfDictionary
    {
        ["Type"] = new PdfName("Font"),
        ["Subtype"] = new PdfName("Type1"),
        ["BaseFont"] = new PdfName(BaseFontName(font)),
    };

    public static double Measure(SymbolicFont font, string text, double size)
    {
        ArgumentNullException.ThrowIfNull(text);
        Dictionary<int, int> widths = (font == SymbolicFont.ZapfDingbats ? DingbatsWidths : SymbolWidths).Value;
        double total = 0;
        foreach (char c in text)
        {
            // Widths are keyed by character code, so a char counts only when its UTF-16 value
            // equals an AFM code; any other char adds zero width.
            total += widths.TryGetValue(c, out int width) ? width : 0;
        }

        // AFM widths are thousandths of the font size: widths 500 and 250 at size 12 give 750 /
        // 1000 × 12 = 9.
        return total / 1000.0 * size;
    }

    private static Dictionary<int, int> ReadAfm(string fileName)
    {
        var widths = new Dictionary<int, int>();
        foreach (string line in File.ReadLines(Path.Combine(AfmDirectory, fileName)))
        {
            // C code ; WX width ; N name ; B ...
            if (!line.StartsWith("C ", StringComparison.Ordinal))
            {
                continue;
            }

            // AFM lists unencoded glyphs as C -1, so code stays negative for them and the entry is
            // skipped below.
            int code = -1;
            int width = 0;
            foreach (string part in line.Split(';'))
            {
                string[] fields = part.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2 && fields[0] == "C")
                {
                    code = int.Parse(fields[1], CultureInfo.InvariantCulture);
                }
                else if (fields.Length == 2 && fields[0] == "WX")
                {
                    // The cast drops any fraction, so a width of 556.5 becomes 556.
                    width = (int)double.Parse(fields[1], CultureInfo.InvariantCulture);
                }
            }

            if (code >= 0)
            {
                widths[code] = width;
            }
        }

        return widths;
    }
}
