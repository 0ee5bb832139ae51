/*
 * Keeps the named properties of one .msg message as an ordered list of slots and converts them to
 * and from the nameid streams. Nummer gives each new name the next slot and returns 0x8000 plus
 * its index, and Name turns such a number back into the name. Knoten calls Stroeme with 31 buckets
 * and wraps the resulting GUID, entry, string and bucket streams in the storage named by Speicher.
 * Lies and Aus read back only the GUID, entry and string streams and ignore the buckets. They
 * rebuild the slot order from the index stored in each entry, so the list and the lookup
 * dictionary must stay in step.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Office.Mail;

/// <summary>
/// Die Named Property Map eines Outlook-.msg-Containers. Named Properties sind über Lücken und
/// Umstellungen hinweg stabil: was der Reader verfälschen würde, wenn er die Slots nur zählt.
/// </summary>
internal sealed class MsgNamen
{
    /// <summary>
    /// Storage name under the message root that holds all nameid streams; MsgReader looks it up
    /// through this constant.
    /// </summary>
    public const string Speicher = "__nameid_version1.0";

    /// <summary>
    /// Bucket count that Knoten passes to Stroeme; a name's hash key modulo this value picks its
    /// bucket stream.
    /// </summary>
    private const int Buckets = 31;

    /// <summary>
    /// Aus den drei Nameid-Strömen: Eigenschafts-Bezeichner 0x8000 + Slot-Index erkennt der Reader
    /// an ≥ 0x8000.
    /// </summary>
    private readonly List<NamedPropertyName> _namen = [];

    /// <summary>
    /// Reverse map from name to slot index, so asking Nummer for a name again returns the same
    /// number.
    /// </summary>
    private readonly Dictionary<NamedPropertyName, int> _index = [];

    public IReadOnlyList<NamedPropertyName> Namen => _namen;

    /// <summary>
    /// Returns the stored number for a known name, or appends the name as a new slot: the first two
    /// distinct names get 0x8000 and 0x8001, and asking for the first again still gives 0x8000.
    /// </summary>
    public ushort Nummer(NamedPropertyName name)
    {
        if (!_index.TryGetValue(name, out var i))
            {
            // Slot indices must fit in 15 bits so that 0x8000 plus the index stays within a
            // ushort, so the 32768th distinct name is rejected.
            if (_namen.Count >= 0x7FFF)
                throw new InvalidOperationException("Mehr als 32767 Named Properties in einer Mail.");
            i = _namen.Count;
            _namen.Add(name);
            _index[name] = i;
        }

        return (ushort)(0x8000 + i);
    }

    /// <summary>
    /// Numbers below 0x8000 or past the last slot give null instead of throwing.
    /// </summary>
    public NamedPropertyName? Name(ushort nummer) =>
        nummer >= 0x8000 && nummer - 0x8000 < _namen.Count ? _namen[nummer - 0x8000] : null;

    public VerbundKnoten Knoten()
    {
        var (guids, eintraege, strings, kette) = Stroeme(Buckets);
        // Only buckets that hold at least one entry get a stream, in ascending bucket order;
        // bucket 5 becomes __substg1.0_10050102 because 0x1000 + 5 is formatted as four hex
        // digits.
        List<VerbundKnoten> kinder =
        [
            VerbundKnoten.Strom("__substg1.0_00020102", guids),
            VerbundKnoten.Strom("__substg1.0_00030102", eintraege),
            VerbundKnoten.Strom("__substg1.0_00040102", strings),
            ..kette.Select(b => VerbundKnoten.Strom($"__substg1.0_{0x1000 + b.Key:X4}0102", b.Value))
        ];
        return VerbundKnoten.Speicher(Speicher, kinder);
    }

    /// <summary>
    /// Guids, Einträge, Strings und die Bucket-Kette. Die Kette ist nach Index geordnet und jeder
    /// Bucket in Quellreihenfolge.
    /// </summary>
    internal (byte[] Guids, byte[] Eintraege, byte[] Strings, SortedDictionary<int, byte[]> Kette)
        Stroeme(int anzahlBuckets)
    {
        var guids = new List<Guid>();
        var einträge = new MemoryStream();
        var strings = new MemoryStream();
        var bucket = new SortedDictionary<int, MemoryStream>();

        for (var i = 0; i < _namen.Count; i++)
            {
            var n = _namen[i];
            // The set index is 1 for PsMapi, 2 for PsPublicStrings, and 3 plus the position in the
            // GUID list for any other GUID; IndexVon appends a GUID on first use, so repeated
            // GUIDs share one 16-byte entry.
            var ps = n.PropertySet == NamedPropertyName.PsMapi ? 1
                : n.PropertySet == NamedPropertyName.PsPublicStrings ? 2
                : 3 + IndexVon(guids, n.PropertySet);
            // Bit 0 is 1 for a string name and 0 for a numeric id; the packed value puts the slot
            // above bit 16 and the set index in bits 1 to 15, so slot 2, set 3 and a string name
            // give 0x20007.
            var kind = n.Id is null ? 1u : 0u;
            // Der Index in Wert 1 ist der 0-basierte Slot: der Reader rechnet ihn zur Nummer 0x8000 um.
            var wert = (uint)((i << 16) | (ps << 1)) | kind;

            uint schlüssel;
            // A numeric id is used both as the entry key and as the bucket key.
            if (n.Id is { } id)
                {
                Schreibe(einträge, id, wert);
                schlüssel = id;
            }
            else
                {
                // Name-Eigenschaften beginnen an einer 4-Byte-Grenze.
                while (strings.Length % 4 != 0)
                    strings.WriteByte(0);
                // A string name stores its byte offset in the string stream as the entry key,
                // followed by a 4-byte little-endian length and the UTF-16LE bytes with no
                // terminator; a null name is written with length zero.
                var namenBytes = Encoding.Unicode.GetBytes(n.Name ?? "");
                Schreibe(einträge, (uint)strings.Length, wert);
                var länge = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(länge, namenBytes.Length);
                strings.Write(länge);
                strings.Write(namenBytes);
                // The bucket key of a string name is the CRC of its UTF-16 bytes, not its offset.
                schlüssel = MsgNamen.Crc(namenBytes);
            }

            // The key is mixed with the set index and the kind bit: numeric id 0x10 in set 1 gives
            // (0x10 ^ 2) % 31 = 18.
            var idx = (int)((schlüssel ^ ((uint)ps << 1 | kind)) % anzahlBuckets);
            if (!bucket.TryGetValue(idx, out var s))
                bucket[idx] = s = new MemoryStream();
            Schreibe(s, schlüssel, wert);
        }

        var kinder = new SortedDictionary<int, byte[]>();
        foreach (var (b, s) in bucket)
            kinder[b] = s.ToArray();
        // GUIDs are emitted in first-use order as 16 bytes each, which matches the 3 + position
        // index stored in the entries.
        return (guids.SelectMany(g => g.ToByteArray()).ToArray(), einträge.ToArray(), strings.ToArray(), kinder);
    }

    /// <summary>
    /// A missing storage gives an empty map, and a missing stream reads as empty, which yields no
    /// names.
    /// </summary>
    public static MsgNamen Lies(VerbundKnoten? speicher)
    {
        if (speicher is null)
            return new MsgNamen();
        return Aus(
            speicher.Kind("__substg1.0_00020102")?.Daten ?? [],
            speicher.Kind("__substg1.0_00030102")?.Daten ?? [],
            speicher.Kind("__substg1.0_00040102")?.Daten ?? []);
    }

    internal static MsgNamen Aus(byte[] guids, byte[] eintraege, byte[] strings)
    {
        var m = new MsgNamen();
        var byNummer = new SortedDictionary<int, NamedPropertyName>();

        // Each entry is 8 bytes (key, then value); a trailing partial entry is ignored.
        for (var o = 0; o + 8 <= eintraege.Length; o += 8)
            {
            var schlüssel = BinaryPrimitives.ReadUInt32LittleEndian(eintraege.AsSpan(o));
            var wert = BinaryPrimitives.ReadUInt32LittleEndian(eintraege.AsSpan(o + 4));
            // The set index comes from bits 1 to 15, the same layout Stroeme writes; index 0 and
            // indices past the end of the GUID stream throw.
            var ps = (int)(wert >> 1) & 0x7FFF;
            Guid guid;
            switch (ps)
                {
                case 1:
                    guid = NamedPropertyName.PsMapi;
                    break;
                case 2:
                    guid = NamedPropertyName.PsPublicStrings;
                    break;
                default:
                    if ((ps - 3) * 16 + 16 <= guids.Length && ps >= 3)
                        guid = new Guid(guids.AsSpan((ps - 3) * 16, 16));
                    else
                        throw new InvalidDataException($"Named Property mit unbekanntem GUID-Index {ps}.");
                    break;
            }

            // With bit 0 clear the key is the numeric id; with it set the key is an offset into
            // the string stream, and the bounds are checked both before and after the length is
            // read.
            if ((wert & 1) == 0)
                byNummer[(int)(wert >> 16)] = new NamedPropertyName(guid, schlüssel, null);
            else
                {
                if (schlüssel + 4 > strings.Length)
                    throw new InvalidDataException("Named Property zeigt ausserhalb des String-Stroms.");
                var len = BinaryPrimitives.ReadInt32LittleEndian(strings.AsSpan((int)schlüssel));
                if (len < 0 || schlüssel + 4 + len > strings.Length)
                    throw new InvalidDataException("Named Property mit ungültiger Namenslänge.");
                byNummer[(int)(wert >> 16)] =
                    new NamedPropertyName(guid, null, System.Text.Encoding.Unicode.GetString(strings, (int)schlüssel + 4, len));
            }
        }

        // Names are placed by the slot in bits 16 and up, in ascending order, and any gaps are
        // filled with empty placeholders so each name keeps its number 0x8000 + slot. With slots 0
        // and 2 present, the list gets three entries, the middle one a placeholder; a later entry
        // with the same slot overwrites the earlier one.
        foreach (var (nummer, name) in byNummer)
            {
            while (m._namen.Count < nummer)
                m._namen.Add(new NamedPropertyName(Guid.Empty, null, null));
            m._namen.Add(name);
            // If one name appears at several slots, the lookup keeps the lowest slot.
            m._index.TryAdd(name, nummer);
        }

        return m;
    }

    /// <summary>Der Namens-Hash der Nameid-Ströme: CRC-32 mit Startwert 0 in gespiegelter Bitreihenfolge.</summary>
    internal static uint Crc(ReadOnlySpan<byte> daten)
    {
        // Each byte is folded in through the table, low bits first, and no final complement is
        // applied before the result becomes the bucket key.
        uint crc = 0;
        foreach (var b in daten)
            crc = Tabelle[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static readonly uint[] Tabelle = BaueTabelle();

    /// <summary>
    /// Builds the 256 entries by shifting each byte value right eight times and XORing in the
    /// constant whenever the dropped bit is 1.
    /// </summary>
    private static uint[] BaueTabelle()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
            {
            var c = i;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB8_8320 ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    /// <summary>
    /// Linear search that appends an unseen GUID, so indices stay stable in first-use order.
    /// </summary>
    private static int IndexVon(List<Guid> guids, Guid g)
    {
        var i = guids.IndexOf(g);
        if (i < 0)
            {
            guids.Add(g);
            i = guids.Count - 1;
        }
        return i;
    }

    /// <summary>
    /// Writes one 8-byte record, a then b, both little-endian; entries and bucket records use the
    /// same layout.
    /// </summary>
    private static void Schreibe(MemoryStream ziel, uint a, uint b)
    {
        Span<byte> block = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(block, a);
        BinaryPrimitives.WriteUInt32LittleEndian(block[4..], b);
        ziel.Write(block);
    }
}
