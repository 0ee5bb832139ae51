namespace Wellavik.PDFTools.Archives.Cab;

/// <summary>Ein Eintrag im Verzeichnis einer CAB-Datei.</summary>
/// <param name="Name">Der Name samt Unterordnern, der Trenner immer als Schraegstrich.</param>
/// <param name="Groesse">Die entpackte Groesse in Byte.</param>
/// <param name="Geaendert">Der letzte Aenderungszeitpunkt.</param>
/// <param name="Attribute">Die DOS- und Systemattribute.</param>
/// <param name="Kompression">Die Kompressionsart als lesbarer Text.</param>
/// <param name="OrdnerNummer">In welchem Datenblock der Eintrag steht.</param>
/// <param name="VersatzImOrdner">Der Versatz des Blocks im entpackten Datenkasten.</param>
internal readonly record struct CabEintrag(
    string Name,
    long Groesse,
    DateTimeOffset Geaendert,
    ushort Attribute,
    string Kompression,
    int OrdnerNummer,
    long VersatzImOrdner)
{
    /// <summary>Eine Cabinet-Datei legt keine Ordner im Archiv an, die Pfade tragen den Aufbau.</summary>
    public bool IstOrdner => false;
}
