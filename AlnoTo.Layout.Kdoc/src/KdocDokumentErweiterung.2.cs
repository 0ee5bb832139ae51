using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Erweitert die Schreib- und Leseschicht um zusaetzliche Dokumentteile:
/// je Erweiterung ein Schreiber und ein Leser, dazu die Uebernahme aus dem und
/// in das <see cref="LayoutDocument"/>.
/// </summary>
public abstract class KdocDokumentErweiterung
{
    /// <summary>Schreibt den Teil als Wert eines bereits geoeffneten Objekts.</summary>
    public abstract void Schreibe(Utf8JsonWriter writer, KdocDocumentPart teil, KdocDokumentStelle stelle);

    /// <summary>Liest den Teil aus.</summary>
    public abstract void Lies(KdocJson knoten, KdocDocumentPart teil, KdocDokumentStelle stelle);

    /// <summary>Uebernimmt die Dokument-Teile aus dem <see cref="LayoutDocument"/>.</summary>
    public abstract void AusLayout(LayoutDocument quelle, KdocDocumentPart teil, KdocValidationReport report);

    /// <summary>
    /// Uebergibt dem <see cref="LayoutDocument"/> die Dokument-Teile.
    /// </summary>
    /// <param name="resources">
    /// Liefert die Ressourcen des Dokumentpakets nach Namen; ist eine nicht im Paket
    /// vorhanden, <see langword="null"/>.
    /// </param>
    public abstract void ZuLayout(KdocDocumentPart teil, LayoutDocument ziel, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report);

    /// <summary>
    /// Wird vor der Uebergabe des Inhalts aufgerufen; standardmaessig ohne Wirkung.
    /// </summary>
    public virtual void ZuLayoutVorInhalt(KdocDocumentPart teil, LayoutDocument ziel) { }

    /// <summary>Die Dateien, die die Erweiterung dem Dokumentpaket beifuegt;
    /// standardmaessig keine.</summary>
    public virtual IEnumerable<(string Name, ReadOnlyMemory<byte> Inhalt)> Ressourcen(LayoutDocument quelle)
        => [];

    /// <summary>Liefert den fremden Inhalt eines Kachelmusters, sofern die Erweiterung
    /// einen traegt, sonst <see langword="null"/>.</summary>
    public virtual byte[]? MusterInhalt(TilingPattern muster) => null;
}
