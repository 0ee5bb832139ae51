using Localization;
using PstStorage;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>
/// Eine geoeffnete PST-/OST-Datei. Die Eigenschaften des Datenspeichers und die Namenstabelle
/// werden beim ersten Zugriff gelesen und zwischengespeichert.
/// </summary>
public sealed class PstDatei : IDisposable
{
    private const uint speicherKnoten = 33;
    private const uint wurzelKnoten = 290;
    private const uint namenKnoten = 97;
    private readonly PstReader anordnung;
    private IReadOnlyList<MapiProperty>? speicher;
    private NamedPropertyTable? schluessel;

    private PstDatei(PstReader anordnung) => this.anordnung = anordnung;

    internal static PstDatei Wrap(PstReader anordnung) => new(anordnung);

    /// <summary>
    /// Gibt das Datenformat der geoeffneten Datei zuruck.
    /// </summary>
    public PstFormat Format => this.anordnung.Format;

    /// <summary>Liefert, ob die geoeffnete Datei eine Exchange-OST-Datei ist.</summary>
    /// <returns>Gibt <see langword="true"/> zurueck, wenn die Datei eine OST-Datei ist.</returns>
    public bool IstOst => this.anordnung.HasClientMagic;

    /// <summary>
    /// Ruft die Eigenschaften des Datenspeichers ab.
    /// </summary>
    public IReadOnlyList<MapiProperty> Speicher => this.speicher ??= MapiPropertyParser.ReadProperties(
        this.GetNode(speicherKnoten), false);

    /// <summary>
    /// Ruft den Namen des Datenspeichers ab.
    /// </summary>
    public string Name => PstWert.Text(this.Speicher, 0x3001) ?? StringTable.GetString59();

    /// <summary>
    /// Gibt den Wurzelordner des Datenspeichers zurueck.
    /// </summary>
    public PstOrdner Wurzel => new(this, wurzelKnoten);

    /// <summary>
    /// Liefert den im Datenspeicher eingetragenen Postfachordner oder, falls keiner eingetragen
    /// ist, den Wurzelordner.
    /// </summary>
    public PstOrdner Postfach
    {
        get
        {
            var eingang = PstWert.Eintrag(this.Speicher, 0x35E0);
            // A stored entry id is used only if its node exists. Otherwise, including when the id
            // is 0, the root folder is returned.
            return eingang == 0 || !this.anordnung.FindEntry(eingang).HasValue ? this.Wurzel : new(this,
                eingang);
        }
    }

    /// <summary>Liefert die Ablage der geloeschten Nachrichten.</summary>
    public PstOrdner? GeloeschteElemente
    {
        get
        {
            var ablage = PstWert.Eintrag(this.Speicher, 0x35E3);
            // Same check as Postfach, but a missing node yields null instead of a fallback.
            return ablage == 0 || !this.anordnung.FindEntry(ablage).HasValue ? null : new(this, ablage);
        }
    }

    /// <summary>Oeffnet eine Datei zum Lesen.</summary>
    public static PstDatei Oeffne(string pfad)
    {
        // FileShare.ReadWrite allows opening a file that another process still holds open for
        // writing.
        FileStream strom = new(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096,
            FileOptions.RandomAccess);
        // If opening fails, no PstDatei owns the stream, so it is disposed here. On success the
        // reader takes it over.
        try
        { return new(PstReader.Open(strom, true)); } catch
        {
            strom.Dispose();
            throw;
        }
    }

    /// <summary>Oeffnet eine Datei aus dem Strom; der Strom kann mit <see langword="true"/> offen gelassen werden.</summary>
    public static PstDatei Oeffne(Stream strom, bool offenLassen = false) => new(
        PstReader.Open(strom, !offenLassen));

    /// <summary>Prueft, ob der Inhalt mit der Kennung <b>!BDN</b> einer PST-Datei beginnt.</summary>
    public static bool IstPst(ReadOnlySpan<byte> anfang) => anfang.StartsWith("!BDN"u8);

    /// <summary>Oeffnet eine Nachricht an einer Knotenkennung.</summary>
    public PstNachricht Nachricht(uint nid) => new(this.GetNode(nid), this.Checksums);

    public void Dispose() => this.anordnung.Dispose();

    /// <summary>
    /// Loaded on first use and then shared by every message opened from this file.
    /// </summary>
    internal NamedPropertyTable Checksums => this.schluessel ??= this.LadeNamenstabelle();

    private NamedPropertyTable LadeNamenstabelle()
    {
        try
        {
            // A missing name node or unreadable name data gives an empty table. Named properties
            // then keep their numeric ids instead of the open failing.
            var kennung = this.TryGetNode(namenKnoten);
            if (kennung is null)
                return NamedPropertyTable.Parse([], [], []);
            var kopf = MapiPropertyParser.ReadProperties(kennung, false);
            return NamedPropertyTable.Parse(Binaer(2), Binaer(3), Binaer(4));

            // A property that is missing or not binary counts as an empty array.
            byte[] Binaer(ushort c) =>
                kopf.FirstOrDefault(b => b.PropertyId == c)?.Value as byte[] ?? [];
        }
        catch (InvalidDataException)
        {
            return NamedPropertyTable.Parse([], [], []);
        }
    }

    /// <summary>
    /// Oeffnet den Knoten mit der gegebenen Kennung.
    /// </summary>
    /// <exception cref="InvalidDataException">Wenn der Knoten nicht vorhanden ist.</exception>
    internal BlockTree GetNode(uint c)
    {
        var anordnung1 = this.anordnung;
        var geoeffnet = this.anordnung.FindEntry(c);
        return new(
            anordnung1, geoeffnet ?? throw new InvalidDataException(
                $"{StringTable.GetString515()}{c.ToString(StringTable.GetString506())}{StringTable.GetString525()}"));
    }

    internal uint? FindNodeId(uint c) => this.anordnung.FindEntry(c)?.Flags;

    /// <summary>
    /// Oeffnet einen vorhandenen Knoten. Gibt <see langword="null"/>, wenn die Kennung nicht
    /// enthalten ist.
    /// </summary>
    internal BlockTree? TryGetNode(uint c)
    {
        var q = this.anordnung.FindEntry(c);
        return q is null ? null : new(this.anordnung, q.Value);
    }
}
