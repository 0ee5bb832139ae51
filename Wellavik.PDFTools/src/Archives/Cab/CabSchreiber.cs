namespace Wellavik.PDFTools.Archives.Cab;

/// <summary>Ein Eintrag, den ein Cabinet-Schreiber unterbringt.</summary>
internal sealed class CabWriteEntry
{
    /// <summary>Name im Archiv, Trenner als Schraegstrich.</summary>
    public required string Name { get; init; }
    /// <summary>Der entpackte Inhalt.</summary>
    public required byte[] Daten { get; init; }
    /// <summary>Der Aenderungszeitpunkt, ohne Angabe wird der aktuelle Zeitpunkt genommen.</summary>
    public DateTimeOffset? Geaendert { get; init; }
    /// <summary>Die Attribute, vorgegeben ist reines Archiv.</summary>
    public ushort Attribute { get; init; } = CabKonstanten.AttributArchiv;
}

/// <summary>Einstellungen beim Schreiben eines Cabinet-Archivs.</summary>
public sealed class CabWriteOptions
{
    /// <summary>Das Verfahren, vorgegeben ist MSZIP.</summary>
    public CabKompression Kompression { get; init; } = CabKompression.MsZip;
}
