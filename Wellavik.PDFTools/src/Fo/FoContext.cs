using AlnoTo.Layout;

namespace Wellavik.PDFTools.Fo;

/// <summary>Ergebnis einer XSL-FO-Konvertierung.</summary>
public sealed record FoConvertResult(bool Success, byte[] Pdf, FoConversionReport Report);

/// <summary>Die Meldungen einer XSL-FO-Konvertierung.</summary>
public sealed class FoConversionReport
{
    public FoConversionReport(IEnumerable<string> messages)
    {
        Messages = messages.ToList();
    }

    public static FoConversionReport Empty { get; } = new(Array.Empty<string>());

    public IReadOnlyList<string> Messages { get; }
}

/// <summary>Ein fo:marker: Klasse, Text, Dokumentreihenfolge und Registermarke seiner Stelle.</summary>
public sealed class FoMarkerRecord(string className, string body, int order, string token)
{
    public string ClassName { get; } = className;
    public string Body { get; } = body;
    public int Order { get; set; } = order;
    public string Token { get; } = token;
}

/// <summary>Ein fo:bookmark mit Titel, internem Ziel und Unterlesezeichen.</summary>
public sealed class FoBookmarkRecord(string title, string destination, bool startsOpen)
{
    public string Title { get; } = title;
    public string Destination { get; } = destination;
    public bool StartsOpen { get; } = startsOpen;
    public List<FoBookmarkRecord> Children { get; } = [];
}

/// <summary>
/// Zustand einer FO-Konvertierung: Meldungen, gepufferte Marker/IDs/Registerbegriffe,
/// Aenderungsbalken und die Seiten, die eine zaehlende Messung den Marken zugeordnet hat.
/// </summary>
internal sealed class FoContext
{
    private const string InternCategory = "\0fo-intern";
    private int _tokenCounter;

    /// <summary>Seite (0-basiert) je interner Registermarke aus der zaehlenden Messung.</summary>
    private readonly Dictionary<string, int> _tokenPages = new(StringComparer.Ordinal);

    public List<string> Messages { get; } = [];
    public bool HasContent { get; set; }
    public bool HasFootnotes { get; set; }
    public bool HasIndexKeys { get; set; }
    public int FootnoteCounter { get; set; }

    public int ChangeBarDepth { get; set; }
    public bool ChangeBarTouched { get; set; }
    public IReadOnlyList<double> ChangeBarColor { get; set; } = [0d, 0d, 0d];
    public double ChangeBarWidth { get; set; } = 6d;
    public double ChangeBarOffset { get; set; } = 6d;

    public List<FoMarkerRecord> PendingMarkers { get; } = [];
    public List<FoMarkerRecord> Markers { get; } = [];
    public List<string> PendingIds { get; } = [];
    public Dictionary<string, string> IdTokens { get; } = new(StringComparer.Ordinal);
    public List<string> PendingIndexTerms { get; } = [];
    public List<FoBookmarkRecord> Bookmarks { get; } = [];

    /// <summary>Seite (0-basiert) je FO-id, sobald eine zaehlende Messung vorliegt.</summary>
    public Dictionary<string, int> IdPages { get; } = new(StringComparer.Ordinal);

    /// <summary>Marker und IDs brauchen Seitenzahlen: dann wird erst gezaehlt, dann gebaut.</summary>
    public bool NeedsPages => Markers.Count > 0 || IdTokens.Count > 0;

    public string NextToken(string prefix)
    {
        return prefix + (++_tokenCounter).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Uebernimmt aus einem gezaehlten Register die Seiten der internen Marken.</summary>
    public void ApplyCollectedPages(DocumentIndex index)
    {
        foreach (IndexEntry entry in index.Entries)
        {
            if (!string.Equals(entry.Category, InternCategory, StringComparison.Ordinal) || entry.Pages.Count == 0)
                continue;
            _tokenPages[entry.Text] = entry.Pages[0].PageIndex;
        }
        foreach (KeyValuePair<string, string> pair in IdTokens)
        {
            if (_tokenPages.TryGetValue(pair.Value, out int page))
                IdPages[pair.Key] = page;
        }
    }

    /// <summary>
    /// Saet einen frischen Kontext fuer einen weiteren Lauf: Lesezeichen und gezaehlte Seiten
    /// gehen mit, Meldungen und Puffer nicht. Die Marken werden im neuen Lauf in derselben
    /// Reihenfolge neu vergeben und treffen so ihre gezaehlten Seiten.
    /// </summary>
    public void SeedFrom(FoContext other)
    {
        Bookmarks.AddRange(other.Bookmarks);
        foreach (KeyValuePair<string, int> pair in other._tokenPages)
            _tokenPages[pair.Key] = pair.Value;
        foreach (KeyValuePair<string, int> pair in other.IdPages)
            IdPages[pair.Key] = pair.Value;
    }

    /// <summary>
    /// fo:retrieve-marker: "first-*" nimmt den ersten Marker der Klasse auf der Seite, "last-*"
    /// den letzten; fehlt einer auf der Seite, gilt der letzte einer frueheren Seite (Uebertrag).
    /// </summary>
    public string? RetrieveMarker(string className, string position, int pageIndex)
    {
        List<(FoMarkerRecord Marker, int Page)> placed = Markers
            .Where(m => string.Equals(m.ClassName, className, StringComparison.Ordinal))
            .Select(m => (m, _tokenPages.TryGetValue(m.Token, out int page) ? page : -1))
            .Where(p => p.Item2 >= 0 && p.Item2 <= pageIndex)
            .OrderBy(p => p.Item2).ThenBy(p => p.m.Order)
            .Select(p => (p.m, p.Item2))
            .ToList();
        List<FoMarkerRecord> onPage = placed.Where(p => p.Page == pageIndex).Select(p => p.Marker).ToList();
        if (onPage.Count > 0)
        {
            return position.StartsWith("last", StringComparison.Ordinal)
                ? onPage[^1].Body
                : onPage[0].Body;
        }
        return placed.Count > 0 ? placed[^1].Marker.Body : null;
    }
}
