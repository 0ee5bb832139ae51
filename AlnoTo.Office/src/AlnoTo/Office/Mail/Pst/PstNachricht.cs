/*
 * Reads one message node lazily: properties, recipient rows and attachments are each parsed once
 * and then kept. Every list passes through LoeseName, which looks up ids at or above 0x8000 in the
 * file's shared NamedPropertyTable. Attachment-table rows point to child nodes, and each child
 * becomes an embedded PstNachricht sharing that table or a binary payload under 0x3701.
 */
using System.Buffers.Binary;
using Localization;
using PstStorage;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>
/// Eine Nachricht aus einem geoeffneten PST-/OST-Datenspeicher; Eigenschaften, Empfaenger und
/// Anhaenge werden beim ersten Zugriff gelesen. Anhaenge, die selbst Nachrichten sind (eingebettete
/// Nachrichten), erscheinen als IMapiMessage am Anhang; benannte Eigenschaften werden ueber die
/// Namenstabelle der Datei aufgeloest.
/// </summary>
public sealed class PstNachricht : IMapiMessage
{
    private const uint empfaengerTabelle = 1682;
    private const uint anhangTabelle = 1649;
    private readonly BlockTree messageObject;
    private readonly NamedPropertyTable schluessel;
    private IReadOnlyList<MapiProperty>? messageProperties;
    private IReadOnlyList<IReadOnlyList<MapiProperty>>? messageRecipients;
    private IReadOnlyList<IMapiAttachment>? messageAttachments;

    internal PstNachricht(BlockTree messageObject, NamedPropertyTable schluessel)
    {
        this.messageObject = messageObject;
        this.schluessel = schluessel;
    }

    public uint Nid => this.messageObject.NodeId;

    public IReadOnlyList<MapiProperty> Properties => this.messageProperties ??= this.LoeseNamen(
        MapiPropertyParser.ReadProperties(this.messageObject, false));

    public IReadOnlyList<IReadOnlyList<MapiProperty>> Recipients
    {
        get
        {
            // A missing recipient table yields an empty list, which is cached like a parsed one,
            // so the lookup runs only once.
            this.messageRecipients ??= this.messageObject.Child(empfaengerTabelle) is { } tabelle
                ? new ReadOnlyListWrapper<IReadOnlyList<MapiProperty>>(
                    [.. MapiPropertyParser.ReadRows(tabelle, false, null).Select(this.LeseZeile)])
                : [];
            return this.messageRecipients;
        }
    }

    public IReadOnlyList<IMapiAttachment> Attachments => this.messageAttachments ??= this.LeseAnhaenge();

    public string Betreff => PstWert.Text(this.Properties, 0x0037) ?? StringTable.GetString59();

    public string Text => PstWert.Text(this.Properties, 0x1000) ?? StringTable.GetString59();

    public string? Html => PstWert.Text(this.Properties, 0x1013);

    private List<MapiProperty> LoeseNamen(IEnumerable<MapiProperty> c) => [.. c.Select(this.LoeseName)];

    private List<IMapiAttachment> LeseAnhaenge()
    {
        List<IMapiAttachment> d = [];
        if (this.messageObject.Child(anhangTabelle) is not { } q)
            return d;
        // Each row's Kennung names a child node of this message that holds one attachment's
        // properties; rows whose node is absent are skipped.
        foreach (var a1 in MapiPropertyParser.ReadRows(q, false, null))
        {
            var b = this.messageObject.Child(a1.Kennung);
            if (b is null)
                continue;

            var anhang = this.LoeseNamen(MapiPropertyParser.ReadProperties(b, false));
            IMapiMessage? nachricht = null;
            byte[]? ddata = null;
            // Only an Object-typed 0x3701 carries a reference: its first four little-endian bytes
            // are the id of a child under the attachment node.
            var rd = anhang.FirstOrDefault(static a => a.PropertyId == 0x3701 &&
                a.PropertyType == MapiPropertyType.Object)?.Value as byte[];
            // The else binds to the inner if. When the child exists but 0x3705 is not 5, or its
            // first block lacks 0xEC, 0xBC at bytes 2 and 3, the blocks are assembled as raw data.
            // With no child, neither value is set.
            if (rd is { Length: >= 4 } && b.Child(BinaryPrimitives.ReadUInt32LittleEndian(rd)) is { } rp
            )
                if (PstWert.Zahl(anhang, 0x3705) == 5 && rp.Blocks is [{Length: >= 4} i, ..] &&
                    i[2] == 0xEC && i[3] == 0xBC)
                    nachricht = new PstNachricht(rp, this.schluessel);
                else
                    ddata = rp.Assemble();
            // Object-typed entries are dropped, so assembled data shows up once, retyped as Binary
            // under 0x3701.
            var merkmale =
                new List<MapiProperty>(anhang.Where(static m => m.PropertyType != MapiPropertyType
                    .Object));
            if (ddata is not null)
                merkmale.Add(new(0x3701, MapiPropertyType.Binary, ddata, null));
            d.Add(new MapiAttachment(merkmale, nachricht));
        }
        return d;
    }

    private List<MapiProperty> LeseZeile(PstZeile c) => this.LoeseNamen(c.Zellen);

    /// <summary>
    /// A name is attached only when the table knows the id and its property set is not Guid.Empty;
    /// otherwise the property is returned unchanged.
    /// </summary>
    private MapiProperty LoeseName(MapiProperty c) => c.PropertyId >= 0x8000 &&
                                                      this.schluessel.GetName(c.PropertyId) is { } name &&
                                                      name.PropertySet != Guid.Empty
        ? c with { Name = name }
        : c;
}
