using System.IO;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Writer;

/// <summary>
/// Sammelt indirekte Objekte und schreibt eine vollständige PDF-Datei.
/// </summary>
public sealed class PdfObjectStore
{
    private readonly Dictionary<int, PdfObject?> _objects = new();
    private readonly Dictionary<int, PdfObjectId> _ids = new();
    /// <summary>
    /// Numbering starts at 1 because object 0 heads the free list in the PDF cross-reference table.
    /// </summary>
    private int _nextNumber = 1;

    /// <summary>
    /// Fügt ein Objekt hinzu und vergibt die nächste freie Objektnummer.
    /// </summary>
    public PdfReference Add(PdfObject value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // New entries always get generation 0, and each number is handed out only once because the
        // counter never goes back.
        PdfObjectId id = new(_nextNumber++, 0);
        _objects[id.Number] = value;
        return new PdfReference(id);
    }

    public int NextNumber => _nextNumber;

    /// <summary>
    /// Reserviert eine Objektnummer für einen späteren Eintrag.
    /// </summary>
    public PdfReference Reserve()
    {
        var id = new PdfObjectId(_nextNumber++, 0);
        // A null value marks the number as reserved. Set accepts it exactly once, and Write
        // refuses to run while it is still null.
        _objects[id.Number] = null;
        return new PdfReference(id);
    }

    /// <summary>
    /// Trägt ein Objekt unter einer vorgegebenen Nummer ein. Gedacht für das Neuaufbauen
    /// einer Datei ohne vorhandene Xref-Daten, wo die Objekte ihre eigenen Nummern
    /// tragen.
    /// </summary>
    /// <remarks>
    /// Eine doppelte Nummer wird nicht stillschweigend überschrieben, sondern als Fehler
    /// gemeldet: Ein zweites Objekt mit derselben Nummer ist nur durch einen Fehler in
    /// der Eingabedatei möglich.
    /// </remarks>
    public void AddWithId(PdfObjectId id, PdfObject value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // AddWithId does not advance the counter. Call SeedNextNumber afterwards, because Add
        // assigns without checking and would overwrite an entry with the same number.
        if (_objects.ContainsKey(id.Number))
        {
            throw new InvalidDataException(
                $"Objektnummer {id.Number} ist bereits belegt (Kollision in AddWithId).");
        }
        _objects[id.Number] = value;
        _ids[id.Number] = id;
    }

    /// <summary>
    /// Hebt die nächste freie Objektnummer an, falls sie unterhalb von
    /// <paramref name="nextNumber"/> läge.
    /// </summary>
    /// <remarks>
    /// Beim Neuaufbau steuern Stream-Objekte ihre eigenen Nummern bei; der Store muss
    /// ihre Zählung sicher hinter das höchste dabei vergebene Objekt legen, damit neue
    /// Einträge – etwa die Seitenbaum- und Kataloganlagen – nie mit einem bereits
    /// adressierten Objekt zusammenfallen.
    /// </remarks>
    public void SeedNextNumber(int nextNumber)
    {
        // The counter only ever rises, and a lower value is ignored. For example, with the counter
        // at 5, seeding 12 makes the next Add use 12, while seeding 3 leaves it at 5.
        if (nextNumber > _nextNumber)
        {
            _nextNumber = nextNumber;
        }
    }

    /// <summary>
    /// Setzt den Wert eines reservierten Objekts.
    /// </summary>
    public void Set(PdfReference reference, PdfObject value)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(value);
        // Only numbers from Reserve that are still null pass. Numbers filled by Add or AddWithId
        // land in the collision branch below.
        if (!_objects.TryGetValue(reference.Id.Number, out PdfObject? existing))
        {
            throw new InvalidOperationException($"Objekt {reference.Id.Number} wurde nicht reserviert.");
        }
        if (existing is not null)
        {
            throw new InvalidDataException(
                $"Objektnummer {reference.Id.Number} ist bereits gesetzt (Kollision in Set).");
        }
        _objects[reference.Id.Number] = value;
    }

    /// <summary>
    /// This list is rebuilt on every access and sorted by ascending number. Generation is the one
    /// given to AddWithId, otherwise 0.
    /// </summary>
    public IReadOnlyList<(PdfObjectId Id, PdfObject Value)> Objects =>
        _objects.Where(kv => kv.Value is not null)
            .OrderBy(kv => kv.Key)
            .Select(kv => (_ids.TryGetValue(kv.Key, out PdfObjectId stored) ? stored : new PdfObjectId(kv.Key, 0), kv.Value!))
            .ToList();

    /// <summary>
    /// Schreibt die Datei.
    /// </summary>
    public byte[] Write(PdfReference root, PdfReference? info = null)
    {
        return Write(root, info, encryptor: null, encryptDictId: null);
    }

    /// <summary>
    /// Schreibt die Datei, optional mit Verschlüsselung.
    /// </summary>
    public byte[] Write(PdfReference root, PdfReference? info, IPdfEncryptor? encryptor, PdfObjectId? encryptDictId)
    {
        return Write(root, info, encryptor, encryptDictId, documentId: null);
    }

    /// <summary>
    /// Schreibt die Datei, optional mit Verschlüsselung und feststehender
    /// Dokumentenkennung.
    /// </summary>
    /// <param name="encryptDictId">
    /// Objektnummer des vorhandenen Verschlüsselungswörterbuchs, falls dieses übernommen
    /// wird; andernfalls ein frei vergebbarer Platz.
    /// </param>
    /// <param name="documentId">
    /// Kennung des geänderten Dokuments. Ohne Angabe eine neue.
    /// </param>
    public byte[] Write(
        PdfReference root,
        PdfReference? info,
        IPdfEncryptor? encryptor,
        PdfObjectId? encryptDictId,
        ReadOnlyMemory<byte>? documentId,
        string headerVersion = "1.7")
    {
        ArgumentNullException.ThrowIfNull(root);
        // Checked before writing so that every unfilled reservation is reported together.
        // Otherwise Objects would silently drop them, leaving references that point to nothing.
        List<int> unset = _objects.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList();
        if (unset.Count > 0)
        {
            throw new InvalidDataException("Reservierte Objektnummer(n) ohne Wert: " + string.Join(", ", unset) + ".");
        }
        return PdfDocumentWriter.Write(Objects, root.Id, info?.Id, encryptor, encryptDictId, documentId, headerVersion);
    }
}
