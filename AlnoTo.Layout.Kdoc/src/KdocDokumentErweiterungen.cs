using System.Linq;
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Die angemeldeten Dokument-Teil-Erweiterungen (<see cref="KdocDokumentErweiterung"/>).
/// </summary>
public static class KdocDokumentErweiterungen
{
    /// <summary>
    /// The lock only serializes registrations against each other. Dispatchers never take it and
    /// read whatever array Liste holds at that moment.
    /// </summary>
    private static readonly System.Threading.Lock Sperre = new();

    // Wird beim Anmelden ersetzt, nie veraendert: die Dispatcher lesen ohne Sperre.
    private static KdocDokumentErweiterung[] Liste = [];

    /// <summary>
    /// Meldet eine Dokument-Teil-Erweiterung an. Keine zweimal.
    /// </summary>
    public static void Melde(KdocDokumentErweiterung erweiterung)
    {
        ArgumentNullException.ThrowIfNull(erweiterung);
        lock (Sperre)
        {
            // A second registration of the same instance, by Contains equality, is ignored without
            // error.
            if (!Liste.AsSpan().Contains(erweiterung))
            {
                // A new array is built instead of the old one being changed. A dispatch loop
                // already running keeps iterating its old array and sees the new extension only on
                // its next call.
                Liste = [.. Liste, erweiterung];
            }
        }
    }

    /// <summary>Schreibdispatch: lässt jede angemeldete Erweiterung ihren Dokument-Teil schreiben.</summary>
    public static void Schreibe(Utf8JsonWriter writer, KdocDocumentPart teil, KdocDokumentStelle stelle)
    {
        // Every dispatcher calls the extensions in registration order. With none registered, it
        // does nothing.
        foreach (KdocDokumentErweiterung e in Liste)
        {
            e.Schreibe(writer, teil, stelle);
        }
    }

    /// <summary>Lesedispatch: lässt jede angemeldete Erweiterung ihren Dokument-Teil lesen.</summary>
    public static void Lies(KdocJson knoten, KdocDocumentPart teil, KdocDokumentStelle stelle)
    {
        foreach (KdocDokumentErweiterung e in Liste)
        {
            e.Lies(knoten, teil, stelle);
        }
    }

    /// <summary>Aufnahme: Erweiterungen nehmen ihre Teile an.</summary>
    public static void AusLayout(LayoutDocument quelle, KdocDocumentPart teil, KdocValidationReport report)
    {
        foreach (KdocDokumentErweiterung e in Liste)
        {
            e.AusLayout(quelle, teil, report);
        }
    }

    /// <summary>Wird vor der Uebergabe des Inhalts aufgerufen.</summary>
    public static void ZuLayoutVorInhalt(KdocDocumentPart teil, LayoutDocument ziel)
    {
        foreach (KdocDokumentErweiterung e in Liste)
        {
            e.ZuLayoutVorInhalt(teil, ziel);
        }
    }

    /// <summary>Umsetzung: in Anmeldungsfolge.</summary>
    public static void ZuLayout(KdocDocumentPart teil, LayoutDocument ziel, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report)
    {
        foreach (KdocDokumentErweiterung e in Liste)
        {
            e.ZuLayout(teil, ziel, resources, report);
        }
    }

    /// <summary>Die Dateien aller Erweiterungen, in Anmeldungsfolge.</summary>
    public static IEnumerable<(string Name, ReadOnlyMemory<byte> Inhalt)> Ressourcen(LayoutDocument quelle)
        => Liste.SelectMany(erweiterung => erweiterung.Ressourcen(quelle));

    /// <summary>
    /// Liefert den fremden Rohinhalt eines Kachelmusters — von der ersten Erweiterung,
    /// die einen liefert, sonst, was <c>ForeignContent</c> mitbringt. Gibt keines,
    /// ist das Ergebnis leer.
    /// </summary>
    public static byte[] MusterInhalt(TilingPattern muster)
    {
        foreach (KdocDokumentErweiterung e in Liste)
        {
            // The first extension returning any array wins, even an empty one. Later extensions
            // are then not asked.
            if (e.MusterInhalt(muster) is byte[] inhalt)
            {
                return inhalt;
            }
        }

        // The result is never null: without an extension result or ForeignContent it is an empty
        // array.
        return muster.ForeignContent ?? [];
    }
}
