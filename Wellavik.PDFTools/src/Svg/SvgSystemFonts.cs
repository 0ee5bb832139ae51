using AlnoTo.Fonts;
using AlnoTo.Layout.Svg;
using Entry = (string Family, byte[] Bytes, AlnoTo.Fonts.TrueTypeFont Font);

namespace Wellavik.PDFTools.Svg;

/// <summary>
/// Schlägt eine Textschrift in den gegebenen Schriftverzeichnissen nach, tastet die Dateien hierfür beim ersten Zugriff ab
/// und merkt sich jede Fundstelle.
/// </summary>
internal sealed class SvgSystemFonts
{
    /// <summary>Die durchsuchten Schriftverzeichnisse.</summary>
    private IReadOnlyList<string> _directories;

    /// <summary>Die Fundstellen je Wunschzug und Schriftschnitt.</summary>
    private readonly Dictionary<(string, bool, bool), Entry?> _cache;

    /// <summary>Die im ersten Zugriff versammelten Schriftarten.</summary>
    private IReadOnlyList<SystemFont>? _installed;

    /// <summary>Legt den Schriftsatz über die gegebenen Verzeichnisse an.</summary>
    /// <param name="directories">Die Verzeichnisse des Schriftsatzes; leer findet sich keine Textschrift.</param>
    public SvgSystemFonts(IReadOnlyList<string> directories)
    {
        _directories = directories;
        _cache = new Dictionary<(string, bool, bool), Entry?>();
    }

    /// <summary>Schlägt eine Textschrift nach.</summary>
    /// <param name="familyList">Die vom Dokument genannten Textarten, je Komma getrennt.</param>
    /// <param name="bold">Die Forderung auf die kräftige Schriftlage.</param>
    /// <param name="italic">Die Forderung auf die schräg gestellte Schriftlage.</param>
    /// <returns>Die gefundene Textschrift je Textart, mit den geöffneten Schriftdaten, oder <see langword="null"/>.</returns>
    public Entry? Find(string familyList, bool bold, bool italic)
    {
        (string, bool, bool) key;
        Entry? entry;

        // The key is trimmed and lower-cased, so lists that differ only in case or surrounding
        // blanks share one entry; a null list counts as empty. Search still gets the list as
        // given.
        key = ((familyList ?? string.Empty).Trim().ToLowerInvariant(), bold, italic);
        if (_cache.TryGetValue(key, out entry))
            return entry;

        entry = Search(familyList, bold, italic);
        // Misses are stored as null too, so a list that found nothing is never searched again for
        // this instance.
        _cache[key] = entry;
        return entry;
    }

    /// <summary>Sucht die erste ausliegende, einbettbare Textschrift des Wunschzugs und seines Ausweichzugs.</summary>
    /// <param name="familyList">Die vom Dokument genannten Textarten, je Komma getrennt.</param>
    /// <param name="bold">Die Forderung auf die kräftige Schriftlage.</param>
    /// <param name="italic">Die Forderung auf die schräg gestellte Schriftlage.</param>
    /// <returns>
    /// Die Textart, die erwählte Textschrift und die geöffneten Schriftdaten, oder <see langword="null"/>, wenn keine in Frage
    /// kommende Textschrift mit einer eingebettbaren Form ausliegt.
    /// </returns>
    private Entry? Search(string familyList, bool bold, bool italic)
    {
        IReadOnlyList<SystemFont> installed;
        List<string> named;

        installed = Installed();
        // When no font directory could be read, every lookup ends here, and that null is cached.
        if (installed.Count == 0)
            return null;

        named = SvgTextFont.SplitFamilies(familyList).ToList();
        // Named families are tried first, in the document's order, then the fixed fallbacks of the
        // matching group.
        foreach (string family in named.Concat(Fallbacks(familyList, named)))
        {
            SystemFont? face;

            face = SystemFonts.FindFace(installed, family, bold, italic);
            if (face is null)
                continue;

            (byte[] Bytes, TrueTypeFont Font)? loaded;

            // A face that matches but cannot be loaded or may not be embedded does not end the
            // search; the next family is tried.
            loaded = TryLoad(face);
            if (loaded is not null)
                return (face.Family, loaded.Value.Bytes, loaded.Value.Font);
        }

        return null;
    }

    /// <summary>Stellt die Textarten des zugehörigen Gattungsnamens in Aussicht.</summary>
    /// <param name="familyList">Der vom Dokument genannte Wunschzug.</param>
    /// <param name="named">Die im Wunschzug genannten Textarten; sie entfallen hier.</param>
    /// <returns>Die noch nicht genannten Textarten des einschlägigen Ausweichzuges.</returns>
    private static IEnumerable<string> Fallbacks(string familyList, List<string> named)
    {
        string[] candidates;

        // Bold and italic are left off because only the group matters. Any Times variant selects
        // the serif list, any Courier variant the monospace list, and everything else the sans
        // list.
        candidates = SvgTextFont.Resolve(familyList, false, false, out _) switch
        {
            StandardFont.TimesRoman or StandardFont.TimesBold or StandardFont.TimesItalic or
            StandardFont.TimesBoldItalic => SerifFallbacks,
            StandardFont.Courier or StandardFont.CourierBold or StandardFont.CourierOblique or
            StandardFont.CourierBoldOblique => MonoFallbacks,
            _ => SansFallbacks,
        };

        // Families the document already named are dropped, ignoring case, so they are not tried
        // twice.
        return candidates.Where(name => !named.Contains(name, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Versammelt die in den Verzeichnissen ausgelegten Schriftarten.</summary>
    /// <returns>Die Schriftarten; scheitert das Lesen, ist die Liste leer.</returns>
    private IReadOnlyList<SystemFont> Installed()
    {
        // The directories are scanned only once. The result, even an empty list after a read
        // failure, is kept for the life of the instance. Blank directory entries are skipped.
        if (_installed is null)
        try
        {
            _installed = SystemFonts.ListIn(_directories.Where(d => !string.IsNullOrWhiteSpace(d)));
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these exception types turn into an empty list; any other propagates to the
            // caller.
            _installed = [];
        }

        return _installed;
    }

    /// <summary>Öffnet die Form einer Textschrift, soweit sie eingebettet werden darf.</summary>
    /// <param name="face">Die Textschrift.</param>
    /// <returns>Die Schriftdaten und ihre geöffnete Form, oder <see langword="null"/>.</returns>
    private static (byte[] Bytes, TrueTypeFont Font)? TryLoad(SystemFont face)
    {
        byte[] bytes;

        try
        {
            bytes = face.Load();
            // Embedding permission is checked before the font is parsed, so a font that forbids
            // embedding is never parsed.
            return PhysicalFont.Embedded(bytes).IsEmbeddable ? (bytes, TrueTypeFont.Parse(bytes)) : null;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or
            System.IO.InvalidDataException or NotSupportedException or ArgumentException)
        {
            // A damaged or unreadable file counts as not found, so the search can go on.
            return null;
        }
    }

    /// <summary>Die serifenlosen Textarten des festen Ausweichzuges.</summary>
    private static readonly string[] SansFallbacks =
    [
        "Arial", "Liberation Sans", "Nimbus Sans", "TeX Gyre Heros", "Helvetica", "DejaVu Sans",
    ];

    /// <summary>Die Serifen tragenden Textarten des festen Ausweichzuges.</summary>
    private static readonly string[] SerifFallbacks =
    [
        "Times New Roman", "Liberation Serif", "Nimbus Roman", "TeX Gyre Termes", "Times", "DejaVu Serif",
    ];

    /// <summary>Die dickengleichen Textarten des festen Ausweichzuges.</summary>
    private static readonly string[] MonoFallbacks =
    [
        "Courier New", "Liberation Mono", "Nimbus Mono PS", "TeX Gyre Cursor", "Courier", "DejaVu Sans Mono",
    ];
}
