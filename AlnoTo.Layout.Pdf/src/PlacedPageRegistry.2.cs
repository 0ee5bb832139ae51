using System.Collections.ObjectModel;

using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Layout.Pdf;

/// <summary>Eine geladene Fremdseite, wie der Renderer sie platziert.</summary>
/// <param name="ResourceName">Der Name der Seitenressource, unter dem der Renderer die Seite zeichnet (<c>Fx1</c>, …).</param>
/// <param name="SourceKey">Der Schluessel der Quelle; gleiche Schluessel teilen sich die geladene Kopie.</param>
/// <param name="PageIndex">Die nullbasierte Seite in der Quelle.</param>
/// <param name="Box">Die gewaehlte Seitenbox.</param>
/// <param name="Geometry">Die geloeste Geometrie der Seite.</param>
public sealed record PlacedPageEntry(
    string ResourceName, string SourceKey, int PageIndex, PdfPageBox Box, PageGeometry Geometry);

/// <summary>Die Quellen, die ein Dokument seinen Seiten einmontiert.</summary>
/// <remarks>
///     Je Quelle wird die Datei genau einmal geladen und geprueft; ueber <c>PdfPageImporter.DeduplicationKey</c>
///     teilen sich gleiche Seiten denselben Eintrag und gleiche Quellen dieselbe geladene Kopie.
/// </remarks>
public sealed class PlacedPageRegistry
{
    private readonly Dictionary<string, PlacedPageEntry> _entries = new();
    private readonly Dictionary<string, PdfDocument> _documents = new();

    /// <summary>Die zugelassenen Quellen, in der Bestandsreihenfolge.</summary>
    public IReadOnlyList<PlacedPageEntry> Entries => new ReadOnlyCollection<PlacedPageEntry>(_entries.Values.ToArray());

    /// <summary>Das Quelldokument (nur zum Bestand und Pruefen, nicht zum Veraendern).</summary>
    public PdfDocument Document(string sourceKey) => _documents[sourceKey];

    /// <summary>Laedt und prueft eine Quelle (hoechstens einmal) und gibt den zugelassenen Eintrag dafuer zurueck.</summary>
    public PlacedPageEntry Register(byte[] bytes, int pageIndex, PdfPageBox box)
    {
        var key = PdfPageImporter.DeduplicationKey(bytes, pageIndex, box);
        if (_entries.TryGetValue(key, out var existing)) return existing;

        // Der Teil des Schluessels vor '#' bezeichnet die Quelle; die Kopie ist je Quelle geteilt.
        var source = key[..key.IndexOf('#', StringComparison.Ordinal)];
        if (!_documents.TryGetValue(source, out var document))
        {
            // Nur eine ladbare, unverschluesselte Quelle wird in den Bestand genommen.
            document = Load(bytes);
            _documents[source] = document;
        }

        var geometry = PdfPageImporter.ResolveGeometry(document, pageIndex, box);
        var entry = new PlacedPageEntry($"Fx{_entries.Count + 1}", source, pageIndex, box, geometry);
        _entries[key] = entry;
        return entry;
    }

    private static PdfDocument Load(byte[] bytes)
    {
        var loaded = PdfDocument.Load(bytes);
        if (loaded.Status is AlnoTo.Pdf.PdfLoadStatus.PasswordRequired
            or AlnoTo.Pdf.PdfLoadStatus.Encrypted)
            throw new ArgumentException(
                "Die Quelle ist verschluesselt und laesst sich ohne Passwort nicht platzieren. "
                + "Entschluesseln Sie das Dokument zuerst.", nameof(bytes));

        if (loaded.Status == AlnoTo.Pdf.PdfLoadStatus.Corrupt || loaded.Document is null)
            throw new ArgumentException("Die Quelle ist kein ladbares PDF.", nameof(bytes));
        return loaded.Document;
    }
}
