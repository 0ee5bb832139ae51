namespace Wellavik.PDFTools.Archives.Rar;

/// <summary>Ein Eintrag eines RAR-Archivs, wie ihn der Kopf beschreibt.</summary>
internal sealed record RarEintrag(
    string Name,
    long Groesse,
    long GepackteGroesse,
    uint Crc,
    bool HatCrc,
    DateTimeOffset? Geaendert,
    bool IstOrdner,
    bool IstVerschluesselt,
    bool IstFest,
    int Verfahren,
    string VerfahrenName,
    int EntpackFassung,
    bool SetztVorherFort,
    bool SetztSichFort,
    uint Attribute);

/// <summary>Was ein RAR-Kopf über das ganze Archiv sagt, samt seiner Einträge.</summary>
internal sealed record RarArchivInfo(
    RarFassung Fassung,
    List<RarEintrag> Eintraege,
    bool Mehrteilig,
    bool Folgeteil,
    bool KoepfeVerschluesselt,
    string? Kommentar);

/// <summary>Ein Eintrag mit der Lage seiner gepackten Daten im Archiv.</summary>
internal sealed class RarRohEintrag
{
    public required RarEintrag Eintrag { get; init; }

    /// <summary>Stelle der gepackten Daten im gelesenen Puffer.</summary>
    public long DatenVersatz { get; init; }

    /// <summary>Länge der gepackten Daten.</summary>
    public long DatenLaenge { get; init; }

    /// <summary>Die Wörterbuchgröße (RAR5) als Zweierpotenz über 128 KiB.</summary>
    public int WoerterbuchBits { get; init; }

    /// <summary>Die Verschlüsselungsangaben des Eintrags (RAR5).</summary>
    public Rar5Verschluesselung? Verschluesselung { get; init; }
}
