/*
 * Turns a simple font dictionary into a TrueType font that carries the given program as
 * /FontFile2. IsEmbedded checks the font's descriptor for any of the three carrier keys. Build
 * parses the program and copies the font dictionary, taking any missing widths from the program.
 * It then writes either a copy of the existing descriptor or a new one, together with the
 * compressed program stream, through the editor. Build returns a new dictionary and does not
 * modify the passed font; the caller decides where to store it.
 */
using AlnoTo.Fonts;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Einbettung eines TrueType-Programms in eine einfache Schrift (<c>Type1</c>/<c>TrueType</c>): die
/// Schrift wird zur <c>TrueType</c>-Schrift mit <c>/FontFile2</c>; Kodierung, Zeichenbereich und
/// vorhandene Breiten bleiben.
/// </summary>
public static class SimpleFontEmbedding
{
    /// <summary>
    /// These are the three descriptor keys that can hold a font program. IsEmbedded tests for any
    /// of them, and Build removes all of them before setting FontFile2, so the result carries
    /// exactly one.
    /// </summary>
    private static readonly string[] Carriers = ["FontFile", "FontFile2", "FontFile3"];

    /// <summary>Ob die Schrift schon ein Schriftprogramm traegt.</summary>
    public static bool IsEmbedded(ObjectResolver resolver, PdfDictionary font)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(font);
        // A missing or unresolvable /FontDescriptor counts as not embedded.
        if (resolver.Resolve(font.TryGetValue("FontDescriptor", out var fd) ? fd : null) is not PdfDictionary descriptor)
        {
            return false;
        }
        return Carriers.Any(descriptor.ContainsKey);
    }

    /// <summary>
    /// Die neue Fassung der Schrift mit eingebettetem <paramref name="program"/>; null, wenn das
    /// Programm kein lesbares TrueType ist.
    /// </summary>
    public static PdfDictionary? Build(PdfEditor editor, PdfDictionary font, byte[] program, ObjectResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(program);
        TrueTypeFont ttf;
        // Only the listed parse failures map to null; any other exception from the parser
        // propagates to the caller.
        try
        {
            ttf = TrueTypeFont.Parse(program);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException or NotSupportedException)
        {
            return null;
        }
        // Converts font units to the 1000-unit glyph space of PDF. For UnitsPerEm 2048 the factor
        // is about 0.488, so an advance width of 1229 becomes 600.
        double scale = 1000.0 / ttf.UnitsPerEm;

        var result = new PdfDictionary();
        // Copies every entry, so the encoding, FirstChar/LastChar and existing widths carry over;
        // the entry objects themselves are reused as they are.
        foreach (var (key, value) in font.Entries)
        {
            result[key] = value;
        }
        result["Subtype"] = new PdfName("TrueType");
        // An existing BaseFont is kept; only a font without one takes the program's PostScript
        // name.
        if (!result.ContainsKey("BaseFont"))
        {
            result["BaseFont"] = new PdfName(ttf.PostScriptName);
        }

        // Fehlen Breiten, kommen sie aus dem Programm; die Codes werden dabei als Latin-1 gelesen.
        if (resolver.Resolve(font.TryGetValue("Widths", out var w) ? w : null) is not PdfArray)
        {
            // Missing or non-integer FirstChar and LastChar fall back to 32 and 255, so such a
            // font gets 224 width entries.
            int first = resolver.Resolve(font.TryGetValue("FirstChar", out var fc) ? fc : null) is PdfInteger f ? (int)f.Value : 32;
            int last = resolver.Resolve(font.TryGetValue("LastChar", out var lc) ? lc : null) is PdfInteger l ? (int)l.Value : 255;
            var widths = new PdfArray();
            for (int code = first; code <= last; code++)
            {
                // Each code is looked up as a Unicode code point, which equals Latin-1 for 0 to
                // 255. The glyph's advance is scaled and rounded, giving one entry per code from
                // first to last.
                int gid = ttf.GidForCodepoint(code);
                widths.Add(new PdfInteger((int)Math.Round(ttf.AdvanceWidth(gid) * scale)));
            }
            result["FirstChar"] = new PdfInteger(first);
            result["LastChar"] = new PdfInteger(last);
            result["Widths"] = widths;
        }

        // Length1 records the uncompressed program size, which /FontFile2 streams carry.
        var stream = FlateEncoder.CompressStream(new PdfDictionary { ["Length1"] = new PdfInteger(program.Length) }, program);
        var descriptor = new PdfDictionary();
        // An existing descriptor is copied so its metrics and flags stay. Otherwise a new one is
        // built from the program's metrics, scaled to 1000 units.
        if (resolver.Resolve(font.TryGetValue("FontDescriptor", out var fd) ? fd : null) is PdfDictionary existing)
        {
            foreach (var (key, value) in existing.Entries)
            {
                descriptor[key] = value;
            }
        }
        else
        {
            var (xMin, yMin, xMax, yMax) = ttf.FontBBox;
            descriptor["Type"] = new PdfName("FontDescriptor");
            descriptor["FontName"] = result["BaseFont"]!;
            // Flags 32 is the Nonsymbolic flag of a PDF font descriptor.
            descriptor["Flags"] = new PdfInteger(32);
            descriptor["FontBBox"] = new PdfArray
            {
                new PdfInteger((int)Math.Round(xMin * scale)), new PdfInteger((int)Math.Round(yMin * scale)),
                new PdfInteger((int)Math.Round(xMax * scale)), new PdfInteger((int)Math.Round(yMax * scale)),
            };
            descriptor["ItalicAngle"] = new PdfInteger(0);
            descriptor["Ascent"] = new PdfInteger((int)Math.Round(ttf.Ascent * scale));
            descriptor["Descent"] = new PdfInteger((int)Math.Round(ttf.Descent * scale));
            descriptor["CapHeight"] = new PdfInteger((int)Math.Round(ttf.CapHeight * scale));
            descriptor["StemV"] = new PdfInteger(80);
        }
        // Earlier carriers are dropped first, so an old FontFile or FontFile3 cannot remain next
        // to the new FontFile2.
        foreach (string carrier in Carriers)
        {
            descriptor.Remove(carrier);
        }
        // The stream and the descriptor become indirect objects through the editor; the returned
        // font refers to the descriptor, which refers to the stream.
        descriptor["FontFile2"] = editor.Add(stream);
        result["FontDescriptor"] = editor.Add(descriptor);
        return result;
    }
}
