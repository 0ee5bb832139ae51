using System.Globalization;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Sammelt <see cref="TilingPattern"/> eines Dokuments und vergibt ihnen Ressourcennamen {TP1, TP2, …}.
/// </summary>
public sealed class TilingPatternRegistry
{
    /// <summary>
    /// Alle registrierten Muster in Registrierungs­reihenfolge.
    /// </summary>
    public IReadOnlyList<TilingPatternEntry> Entries
        => _entries.Values.ToArray();

    /// <summary>
    /// Registriert ein Muster und liefert seinen Ressourcennamen. Identische Muster erhalten ein
    /// erneut benutztes Eintrittsobjekt.
    /// </summary>
    public TilingPatternEntry Register(TilingPattern pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);

        // Two patterns share an entry exactly when width, height, both steps, content length and
        // content hash are equal, so registering the same tile twice yields the same resource
        // name.
        var key = Key(pattern);

        if (_entries.TryGetValue(key, out var existing))
        {
            return existing;
        }

        // Names are numbered by the count of distinct patterns, so the first pattern gets TP1 and
        // the second TP2. A reused pattern does not use up a number, and the names stay unique
        // only because entries are never removed.
        var entry = new TilingPatternEntry($"TP{_entries.Count + 1}", pattern);
        _entries[key] = entry;

        return entry;
    }

    /// <summary>
    /// Baut das Pattern-Stream-Objekt zu einem Eintrag auf.
    /// </summary>
    public static PdfStream BuildPatternObject(TilingPatternEntry entry, bool compress)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var p = entry.Pattern;

        // The tile's bounding box runs from the origin to Width by Height, while XStep and YStep
        // set the spacing between copies.
        var dictionary = new PdfDictionary
        {
            ["Type"]       = new PdfName("Pattern"),
            ["PatternType"] = new PdfInteger(1),
            ["PaintType"]   = new PdfInteger(1),
            ["TilingType"]  = new PdfInteger(1),
            ["BBox"]        = new PdfArray(
            [
                new PdfReal(0d),
                new PdfReal(0d),
                new PdfReal(p.Width),
                new PdfReal(p.Height),
            ]),
            ["XStep"] = new PdfReal(p.XStep),
            ["YStep"] = new PdfReal(p.YStep),
            // Ressourcenwörterbuch der Kachel
            ["Resources"] = new PdfDictionary(),
        };

        // The content is built again here rather than reused from Key, so it must come out
        // byte-identical each time for the key to stay meaningful.
        return compress
            ? FlateEncoder.CompressStream(dictionary, MusterPdf.PdfContent(p))
            : new PdfStream(dictionary, MusterPdf.PdfContent(p));
    }

    private static string Key(TilingPattern p)
    {
        // Die Kachel-Inhalte werden als deterministischer Schlüssel gespiegelt
        var content = MusterPdf.PdfContent(p);

        // Einfacher 32-Bit-FNV-1a, deterministisch über Prozessgrenzen hinweg
        var hash = 2166136261u;

        foreach (var b in content)
        {
            // FNV-1a multiplies in uint and relies on it wrapping modulo 2^32.
            hash = (hash ^ b) * 16777619u;
        }

        // The "R" format with the invariant culture keeps keys free of the locale, so 2.5 is
        // always written "2.5" and never "2,5".
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{p.Width:R}#{p.Height:R}#{p.XStep:R}#{p.YStep:R}#{content.Length}#{hash}");
    }

    private readonly Dictionary<string, TilingPatternEntry> _entries
        = new(StringComparer.Ordinal);
}
