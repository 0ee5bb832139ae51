/*
 * Parses a compound-file .msg byte array into a MapiMessage. Read opens the container, loads the
 * named-property map from the root and passes the root to Nachricht with a 32-byte property
 * header. Nachricht reads the storage's properties, then each recipient and attachment substorage
 * with an 8-byte header, and recurses into embedded messages with a 24-byte header. The single
 * root name map is used at every depth. Eigenschaften walks 16-byte records, taking fixed-size
 * values from Fest and stream-based or multi-valued ones from AusStrom, which reads the matching
 * __substg1.0_ streams.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Office.Mail;

/// <summary>
/// Der Leser des <c>.msg</c>-Containers: Eigenschaften, Empfänger, Anhänge, eingebettete Mails
/// und die Named-Property-Map.
/// </summary>
public static class MsgReader
{
    public static MapiMessage Read(byte[] daten)
    {
        var wurzel = VerbundDatei.Oeffne(daten).Wurzel;
        var namen = MsgNamen.Lies(wurzel.Kind(MsgNamen.Speicher));
        return Nachricht(wurzel, kopf: 32, namen, 0);
    }

    /// <summary>Der Teilspeicher einer Nachricht oder eines eingebetteten Anhangs.</summary>
    private static MapiMessage Nachricht(VerbundKnoten speicher, int kopf, MsgNamen namen, int tiefe)
    {
        // The root has depth 0, so a message nested 33 levels below it is rejected, which bounds
        // the recursion.
        if (tiefe > 32)
            throw new InvalidDataException("Eingebettete Mails sind zu tief verschachtelt.");

        var eigenschaften = Eigenschaften(speicher, kopf, namen);

        // Recipients and attachments are ordered by storage name, ignoring case, so the numbered
        // suffix decides their order; streams with these prefixes are skipped because only
        // storages count.
        List<IReadOnlyList<MapiProperty>> empfänger = speicher.Kinder
            .Where(k => k.IstSpeicher && k.Name.StartsWith("__recip_version1.0_#", StringComparison.OrdinalIgnoreCase))
            .OrderBy(k => k.Name, StringComparer.OrdinalIgnoreCase)
            .Select(k => (IReadOnlyList<MapiProperty>)Eigenschaften(k, kopf: 8, namen))
            .ToList();

        List<IMapiAttachment> anhänge = [];
        foreach (var k in speicher.Kinder
                     .Where(k => k.IstSpeicher && k.Name.StartsWith("__attach_version1.0_#", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(k => k.Name, StringComparer.OrdinalIgnoreCase))
            {
            var p = Eigenschaften(k, kopf: 8, namen);
            IMapiMessage? eingebettet = null;
            // Only a storage under the PtypObject data name can be an embedded message.
            if (k.Kind("__substg1.0_3701000D") is { IstSpeicher: true } o)
                {
                // The storage is parsed recursively, one level deeper, only if it has its own
                // property stream and the attachment method in property 0x3705 is not 6.
                if (o.Kind("__properties_version1.0") is not null && Methode(p) != 6)
                    eingebettet = Nachricht(o, kopf: 24, namen, tiefe + 1);
                else
                    // Ein Speicher ohne __properties_version1.0 oder ein OLE-Anhang (Methode 6)
                    // wird als Ganzes übernommen.
                    p.Add(new MapiProperty(0x3701, 0x000D, VerbundSchreiber.Bytes(o), null));
            }
            anhänge.Add(new MapiAttachment(p, eingebettet));
        }

        return new MapiMessage(eigenschaften, empfänger, anhänge);
    }

    /// <summary>Die Anhangsmethode des Anhangs, 0 wenn sie fehlt.</summary>
    private static int Methode(List<MapiProperty> p) =>
        p.FirstOrDefault(x => x.PropertyId == 0x3705)?.Value is int m ? m : 0;

    /// <summary>
    /// Throws when the storage has no property stream, so every message, recipient and attachment
    /// storage must have one.
    /// </summary>
    private static List<MapiProperty> Eigenschaften(VerbundKnoten speicher, int kopf, MsgNamen namen)
    {
        var stream = speicher.Kind("__properties_version1.0")?.Daten
            ?? throw new InvalidDataException($"Im Speicher {speicher.Name} fehlt __properties_version1.0.");

        List<MapiProperty> liste = [];
        // Records start after kopf bytes; each one is a 4-byte tag (id in the high 16 bits, type
        // in the low 16), four skipped bytes and an 8-byte value, and a trailing partial record is
        // dropped.
        for (var o = kopf; o + 16 <= stream.Length; o += 16)
            {
            var tagWert = BinaryPrimitives.ReadUInt32LittleEndian(stream.AsSpan(o));
            var id = (ushort)(tagWert >> 16);
            var typ = (ushort)tagWert;
            var wert = stream.AsSpan(o + 8, 8);

            // PtypObject: der Wert liegt in einem Unterspeicher, den Nachricht auswertet.
            if (typ == 0x000D)
                continue;

            var wert2 = BinaryPrimitives.ReadUInt32LittleEndian(wert);
            // Types that neither reader knows come back null and are dropped; ids from 0x8000 are
            // resolved through the name map, which gives null for an unknown slot.
            var lesbar = MapiTyp.ImStrom(typ) ? AusStrom(speicher, tagWert, typ, wert2) : Fest(typ, wert);
            if (lesbar is not null)
                liste.Add(new MapiProperty(id, typ, lesbar, id >= 0x8000 ? namen.Name(id) : null));
        }
        return liste;
    }

    /// <summary>Ein Festformat-Wert liegt in den acht Bytes des Eintrags.</summary>
    private static object? Fest(ushort typ, ReadOnlySpan<byte> w) => typ switch
        {
        0x0002 => BinaryPrimitives.ReadInt16LittleEndian(w),
        0x0003 or 0x000A => BinaryPrimitives.ReadInt32LittleEndian(w),
        0x0004 => BinaryPrimitives.ReadSingleLittleEndian(w),
        0x0005 or 0x0007 => BinaryPrimitives.ReadDoubleLittleEndian(w),
        0x0006 or 0x0014 => BinaryPrimitives.ReadInt64LittleEndian(w),
        0x000B => BinaryPrimitives.ReadUInt16LittleEndian(w) != 0,
        0x0040 => Zeit(BinaryPrimitives.ReadInt64LittleEndian(w)),
        _ => null,
        };

    /// <summary>Kein Datum liegt vor dem 1. Januar 1601 oder nach der Obergrenze von .NET.</summary>
    private static DateTime Zeit(long ft) =>
        ft > 0 && ft <= DateTime.MaxValue.ToFileTimeUtc() ? DateTime.FromFileTimeUtc(ft) : DateTime.MinValue;

    /// <summary>
    /// Ein Stromwert: der Rumpfstrom und die Zerlegung einer mehrwertigen Eigenschaft.
    /// Zeichenketten kommen ohne die abschliessenden Nullzeichen des .msg-Containers.
    /// </summary>
    private static object? AusStrom(VerbundKnoten speicher, uint tag, ushort typ, uint groesse)
    {
        // The stream name is the full tag in eight uppercase hex digits, so id 0x0037 with type
        // 0x001F gives __substg1.0_0037001F; a missing stream reads as empty.
        var name = $"__substg1.0_{tag:X8}";
        var daten = speicher.Kind(name)?.Daten ?? [];

        // Without the 0x1000 multi-value flag the result is UTF-16 text, 8-bit text as raw bytes
        // without its terminator, binary as is, or a GUID from the first 16 bytes (Guid.Empty if
        // the stream is shorter).
        if ((typ & 0x1000) == 0)
            return typ switch
                {
                0x1F => Encoding.Unicode.GetString(OhneAbschluss(daten, 2)),
                0x1E => OhneAbschluss(daten, 1),
                0x102 => daten,
                0x48 => daten.Length >= 16
                    ? new Guid(daten.AsSpan(0, 16))
                    : Guid.Empty,
                _ => null,
                };

        var t = (ushort)(typ & ~0x1000);
        var mehrwertig = t switch
            {
            0x1E or 0x1F or 0x102 => true,
            _ => false,
            };

        // For variable-size multi-values the main stream holds one length entry per value, 8 bytes
        // for binary and 4 for strings, so its size gives the count; a 24-byte binary length
        // stream means three values in the streams suffixed -00000000 to -00000002.
        if (mehrwertig)
            {
            var breite = t == 0x102 ? 8 : 4;
            var stellen = daten.Length / breite;
            List<object> ergebnis = [];
            for (var i = 0; i < stellen; i++)
                {
                var teil = speicher.Kind($"{name}-{i:X8}")?.Daten ?? [];
                ergebnis.Add(t switch
                    {
                    0x1E => OhneAbschluss(teil, 1),
                    0x1F => Encoding.Unicode.GetString(OhneAbschluss(teil, 2)),
                    _ => teil,
                    });
            }
            // Unicode strings come back as string[], while 8-bit strings and binary come back as
            // byte[][].
            return t == 0x1F ? ergebnis.Cast<string>().ToArray() : ergebnis.Cast<byte[]>().ToArray();
        }

        // Fixed-size multi-values are packed back to back in the main stream and split by Feld at
        // the element width.
        return t switch
            {
            0x02 => Feld<short>(daten, 2, s => BinaryPrimitives.ReadInt16LittleEndian(s)),
            0x03 => Feld<int>(daten, 4, s => BinaryPrimitives.ReadInt32LittleEndian(s)),
            0x04 => Feld<float>(daten, 4, s => BinaryPrimitives.ReadSingleLittleEndian(s)),
            0x05 or 0x07 => Feld<double>(daten, 8, s => BinaryPrimitives.ReadDoubleLittleEndian(s)),
            0x06 or 0x14 => Feld<long>(daten, 8, s => BinaryPrimitives.ReadInt64LittleEndian(s)),
            0x40 => Feld<DateTime>(daten, 8, s => Zeit(BinaryPrimitives.ReadInt64LittleEndian(s))),
            0x48 => Feld<Guid>(daten, 16, s => new Guid(s)),
            _ => null,
            };
    }

    private delegate T Leser<T>(ReadOnlySpan<byte> s);

    /// <summary>
    /// Reads daten.Length / breite elements and ignores leftover bytes, so 10 bytes of 4-byte
    /// integers give two values.
    /// </summary>
    private static T[] Feld<T>(byte[] daten, int breite, Leser<T> lies)
    {
        var werte = new T[daten.Length / breite];
        for (var i = 0; i < werte.Length; i++)
            werte[i] = lies(daten.AsSpan(i * breite, breite));
        return werte;
    }

    /// <summary>Die Bytes ohne abschliessende Nulleinheiten der gegebenen Breite.</summary>
    private static byte[] OhneAbschluss(byte[] d, int breite)
    {
        // Nur den Abschluss am Ende entfernen: innere Nullbytes müssen bleiben.
        var ende = d.Length - d.Length % breite;
        // Starts at the last whole unit, which drops an odd trailing byte in UTF-16, then strips
        // all-zero units: bytes 41 00 00 00 with width 2 end after the first unit. The input array
        // itself is returned when nothing was removed.
        while (ende >= breite && d.AsSpan(ende - breite, breite).IndexOfAnyExcept((byte)0) < 0)
            ende -= breite;
        return ende == d.Length ? d : d[..ende];
    }
}
