using Localization;
using PstStorage;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>
/// Ein Ordner aus einem geoeffneten PST-/OST-Datenspeicher. Die Eigenschaften werden beim ersten
/// Zugriff gelesen und zwischengespeichert; Unterordner und Inhalt werden bei jedem Zugriff aus der
/// Datei gelesen.
/// </summary>
public sealed class PstOrdner
{
    private readonly PstDatei datei;
    private IReadOnlyList<MapiProperty>? eigenschaften;

    /// <summary>
    /// Nothing is read here. An unknown id only fails on first access to Eigenschaften.
    /// </summary>
    internal PstOrdner(PstDatei datei, uint nid)
    {
        this.datei = datei;
        this.Nid = nid;
    }

    /// <summary>
    /// Bekommt die Knotenkennung des Ordner-Knotens.
    /// </summary>
    public uint Nid { get; }

    /// <summary>
    /// Ruft die Eigenschaften des Ordner-Knotens ab.
    /// </summary>
    public IReadOnlyList<MapiProperty> Eigenschaften =>
        this.eigenschaften ??= MapiPropertyParser.ReadProperties(this.datei.GetNode(this.Nid), false);

    /// <summary>
    /// Ruft den Anzeigenamen des Ordners ab.
    /// </summary>
    public string Name => PstWert.Text(this.Eigenschaften, 0x3001) ?? StringTable.GetString59();

    /// <summary>Liefert die Anzahl von Nachrichten im Ordner.</summary>
    public int Anzahl => PstWert.Zahl(this.Eigenschaften, 0x3602);

    /// <summary>Liefert die Anzahl von ungelesenen Nachrichten im Ordner.</summary>
    public int Ungelesen => PstWert.Zahl(this.Eigenschaften, 0x3603);

    /// <summary>
    /// Gibt die Nachrichtenklasse zurueck, die bestimmt, welcher Nachrichtentyp im Ordner gespeichert
    /// wird.
    /// </summary>
    public string Klasse => PstWert.Text(this.Eigenschaften, 0x3613) ?? StringTable.GetString59();

    /// <summary>
    /// Ruft die Unterordner des Ordners ab.
    /// </summary>
    public IReadOnlyList<PstOrdner> Unterordner => new ReadOnlyListWrapper<PstOrdner>(new List<PstOrdner>(this
        .LeseTabelle(13).Where(static q => (q.Kennung & 31) == 2).Select(this.OeffneUnterordner)));

    /// <summary>
    /// Gibt die Inhaltstabelle des Ordners zurueck.
    /// </summary>
    public IReadOnlyList<PstZeile> Inhalt => this.LeseTabelle(14);

    /// <summary>
    /// Replaces the low five bits of the folder id with the table kind. Example: 290 (0x122)
    /// becomes 0x12D = 301 for 13 and 302 for 14. A missing table yields an empty list.
    /// </summary>
    private List<PstZeile> LeseTabelle(uint c) => this.datei.TryGetNode(this.Nid & 0xFFFFFFE0 | c) is { } e
        ? MapiPropertyParser.ReadRows(e, false, null)
        : [];

    /// <summary>
    /// Receives only rows whose id has 2 in its low five bits.
    /// </summary>
    private PstOrdner OeffneUnterordner(PstZeile c) => new(this.datei, c.Kennung);
}
