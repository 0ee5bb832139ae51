/*
 * Finds a table node's out-of-line column heaps by mapping known column tags to fixed child-node
 * NIDs, then keeping only children whose first block carries a heap header of class 0xA5. It also
 * derives a 16-byte conversation id from a property list and builds the pages of an empty heap of
 * that class.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace AlnoTo.Office.Mail.Pst;

/// Ausgelagerte Spalten-Heaps (Heap-Klasse 0xA5) einer Tabelle: jede bekannte Spalte liegt in einem
/// festen Unterknoten-NID der Tabelle.
internal static class PstSpaltenHeaps
{
    /// <summary>
    /// Keys are full property tags, with the id in the high 16 bits and the type in the low 16;
    /// values are child-node NIDs.
    /// </summary>
    public static readonly IReadOnlyDictionary<uint, uint> Feste = new Dictionary<uint, uint>
    {
        [0x0042_001F] = 0x0541,
        [0x3013_0102] = 0x0521,
    };

    public static Dictionary<uint, NbtEintrag> Von(PstKnoten tabelle, IEnumerable<uint> spalten)
    {
        Dictionary<uint, NbtEintrag> gefunden = [];
        foreach (uint spalte in spalten)
        {
            // A column is dropped when it has no fixed NID, the table lacks that child, or the
            // child fails the header check, so the result can be empty.
            if (Feste.TryGetValue(spalte, out uint nid)
                && tabelle.Unter.TryGetValue(nid, out NbtEintrag kind)
                && IstSpaltenHeap(new PstKnoten(tabelle.Ndb, kind)))
                gefunden[spalte] = kind;
        }
        return gefunden;
    }

    public const byte Art = 0xA5;

    /// ConversationID: die Oktette 6 bis 21 des PR_CONVERSATION_INDEX, sofern er mindestens 22 Oktette
    /// lang ist; sonst der MD5 über PR_CONVERSATION_TOPIC in Großschreibung (UTF-16).
    public static byte[]? ConversationId(IEnumerable<MapiProperty> eigenschaften)
    {
        ArgumentNullException.ThrowIfNull(eigenschaften);
        byte[]? index = null;
        string? topic = null;
        foreach (MapiProperty p in eigenschaften)
        {
            // When a property id repeats, the last match wins.
            if (p.PropertyId == 0x0071 && Bytes(p.Value) is { } roh)
                index = roh;
            else if (p.PropertyId == 0x0070 && p.Value is string s)
                topic = s;
            else if (p.PropertyId == 0x0070 && p.PropertyType == 0x1F && p.Value is PstRohWert { Daten: { } unicode })
                topic = Encoding.Unicode.GetString(unicode, 0, unicode.Length & ~1).TrimEnd('\0');
        }
        // A 27-byte index yields bytes 6 through 21; a 21-byte index falls through to the topic
        // hash.
        if (index is { Length: >= 22 })
            return index.AsSpan(6, 16).ToArray();
        // Returns null when there is no topic, or when running in a browser.
        return !string.IsNullOrEmpty(topic) && !OperatingSystem.IsBrowser()
            ? MD5.HashData(Encoding.Unicode.GetBytes(topic.ToUpperInvariant()))
            : null;
    }

    public static List<byte[]> Leer(PstGeometrie g) => new PstHeapBau(Art, g).Seiten(0);

    private static bool IstSpaltenHeap(PstKnoten k)
    {
        List<byte[]> bloecke = k.Bloecke;
        return bloecke.Count > 0 && bloecke[0].Length >= 12
            && bloecke[0][2] == 0xEC && bloecke[0][3] == Art
            && BinaryPrimitives.ReadUInt32LittleEndian(bloecke[0].AsSpan(4)) == 0;
    }

    private static byte[]? Bytes(object? wert) => wert switch
    {
        byte[] b => b,
        PstRohWert { Daten: { } d } => d,
        _ => null,
    };
}
