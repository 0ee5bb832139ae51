using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;
using static AlnoTo.Pdf.Writer.IncrementalWriter;

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Bearbeitet ein geladenes PDF und schreibt die Aenderungen als inkrementelle Aktualisierung
/// hinter das Original. Objekte, die ein Aufrufer an Ort und Stelle aendert, meldet er mit
/// <see cref="Touch"/>; neue Fassungen setzt <see cref="Update"/>.
/// </summary>
public sealed class PdfEditor
{
    private readonly ReadOnlyMemory<byte> _original;
    private readonly Dictionary<PdfObjectId, PdfObject> _geaendert = new();
    private readonly Dictionary<string, PdfObject> _trailerEintraege = new(StringComparer.Ordinal);
    private int _naechsteNummer;

    private PdfEditor(ReadOnlyMemory<byte> original, PdfDocument document)
    {
        _original = original;
        Document = document;
        PageIds = PageEditing.EnumeratePages(document.Resolver, document.Catalog);
        _naechsteNummer = document.Trailer["Size"] is PdfInteger groesse ? (int)groesse.Value : 1;
    }

    /// <summary>Oeffnet das PDF; null, wenn es sich nicht laden laesst oder verschluesselt ist.</summary>
    public static PdfEditor? TryOpen(ReadOnlyMemory<byte> pdf)
    {
        PdfLoadResult geladen = PdfDocument.Load(pdf);
        if (geladen.Status is not (PdfLoadStatus.Success or PdfLoadStatus.Repaired) || geladen.Document is null
            || geladen.Document.Trailer.ContainsKey("Encrypt"))
        {
            return null;
        }
        return new PdfEditor(pdf, geladen.Document);
    }

    /// <summary>Das geladene Dokument.</summary>
    public PdfDocument Document { get; }

    /// <summary>Die Seiten in Dokumentreihenfolge.</summary>
    public IReadOnlyList<PdfObjectId> PageIds { get; }

    /// <summary>Ob schon etwas geaendert ist.</summary>
    public bool HasChanges => _geaendert.Count > 0 || _trailerEintraege.Count > 0;

    /// <summary>Das Objekt in seiner gueltigen Fassung: die geaenderte, sonst die geladene.</summary>
    public PdfObject? Get(PdfObjectId id)
        => _geaendert.TryGetValue(id, out var neu) ? neu : Document.Resolver.GetObject(id);

    /// <summary>Das Objekt hinter dem Verweis in seiner gueltigen Fassung.</summary>
    public PdfObject? Get(PdfReference reference) => Get(reference.Id);

    /// <summary>Meldet ein an Ort und Stelle geaendertes Objekt, so dass es mitgeschrieben wird.</summary>
    public void Touch(PdfObjectId id)
    {
        if (!_geaendert.ContainsKey(id) && Document.Resolver.GetObject(id) is { } objekt)
            _geaendert[id] = objekt;
    }

    /// <summary>Setzt eine neue Fassung des Objekts.</summary>
    public void Update(PdfObjectId id, PdfObject objekt) => _geaendert[id] = objekt;

    /// <summary>Legt ein neues Objekt an und liefert den Verweis darauf.</summary>
    public PdfReference Add(PdfObject objekt)
    {
        var id = new PdfObjectId(_naechsteNummer++, 0);
        _geaendert[id] = objekt;
        return new PdfReference(id.Number, 0);
    }

    /// <summary>Die naechste freie Objektnummer.</summary>
    public int NextObjectNumber => _naechsteNummer;

    /// <summary>Uebernimmt fertig nummerierte Objekte (etwa die eines eingebetteten Bildes) und rueckt die naechste freie Nummer hinter sie.</summary>
    public void Adopt(IEnumerable<(PdfObjectId Id, PdfObject Value)> objekte)
    {
        foreach (var (id, wert) in objekte)
        {
            _geaendert[id] = wert;
            _naechsteNummer = Math.Max(_naechsteNummer, id.Number + 1);
        }
    }

    /// <summary>Setzt einen Eintrag des Trailers der Aktualisierung.</summary>
    public void SetTrailerEntry(string schluessel, PdfObject wert) => _trailerEintraege[schluessel] = wert;

    /// <summary>Entfernt ein Objekt: es wird als null geschrieben, Verweise darauf lesen sich als null.</summary>
    public void Delete(PdfObjectId id) => _geaendert[id] = PdfNull.Instance;

    /// <summary>Das Original mit den Aenderungen als inkrementelle Aktualisierung.</summary>
    public byte[] Save()
    {
        if (!HasChanges) return _original.ToArray();
        var trailer = new PdfDictionary();
        foreach (var (schluessel, wert) in Document.Trailer.Entries)
            trailer[schluessel] = wert;
        foreach (var (schluessel, wert) in _trailerEintraege)
            trailer[schluessel] = wert;
        int groesse = Math.Max(_naechsteNummer, _geaendert.Count == 0 ? 0 : _geaendert.Keys.Max(k => k.Number) + 1);
        if (trailer["Size"] is not PdfInteger alt || alt.Value < groesse)
            trailer["Size"] = new PdfInteger(groesse);
        var updates = _geaendert.Select(e => new PdfUpdate(e.Key, e.Value)).ToList();
        return IncrementalWriter.AppendUpdate(_original, updates, trailer);
    }
}
