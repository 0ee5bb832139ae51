/*
 * Decodes PST property blocks and row tables into lists of MapiProperty. ReadProperties reads a
 * block whose type byte is 0xBC, and ReadRows reads one whose type byte is 0x7C. Both decide, by
 * type, whether a value sits inline or behind a 4-byte reference read through
 * BlockHeader.ReadBytes, then build typed values with the ErzeugeWert overloads. With
 * reineWerteAusgeben set, the bytes are wrapped in a BinaryBlob instead of being decoded.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlnoTo.Office.Mail;
using AlnoTo.Office.Mail.Pst;

namespace PstStorage;

/// <summary>
/// Decodiert die Properties eines Outlook-Nachrichtenobjekts aus seinen rohen Property-Zeilen.
/// </summary>
internal static class MapiPropertyParser
{
    private const ushort TypShort = 2;
    private const ushort TypLong = 3;
    private const ushort TypFloat = 4;
    private const ushort TypDouble = 5;
    private const ushort TypWaehrung = 6;
    private const ushort TypAppZeit = 7;
    private const ushort TypFehler = 10;
    private const ushort TypBool = 11;
    private const ushort TypObjekt = 13;
    private const ushort TypI8 = 20;
    private const ushort TypString8 = 30;
    private const ushort TypUnicode = 31;
    private const ushort TypSystemzeit = 64;
    private const ushort TypGuid = 72;
    private const ushort TypBinaer = 258;
    /// <summary>
    /// Flag set on a base type to mark a multi-valued property.
    /// </summary>
    private const ushort MehrfachWert = 0x1000;
    private const ushort BetreffId = 0x0037;

    /// <summary>
    /// Key bytes 0-1 give the id; value bytes 0-1 give the type, and bytes 2-5 hold the value or a
    /// reference to it. Shorter entries, and values that decode to null, are left out.
    /// </summary>
    public static List<MapiProperty> ReadProperties(BlockTree daten, bool reineWerteAusgeben = false)
    {
        var kopfzeile = new BlockHeader(daten);
        if (kopfzeile.FormatVersion != 0xBC)
        {
            throw new InvalidDataException($"Property-Kontext von Block {daten.NodeId:X8} beginnt mit ungültiger Typkennung 0x{kopfzeile.FormatVersion:X2}.");
        }

        var properties = new List<MapiProperty>();

        foreach ((byte[] key, byte[] value) in kopfzeile.ReadIndexEntries(kopfzeile.BlockId))
        {
            if (key.Length < 2 || value.Length < 6) continue;
            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(key);
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(value);
            var raw = value.AsSpan(2, 4);
            // Only short, long, float, error and bool are inline here; 8-byte types are also read
            // through the reference.
            object? inhalt = reineWerteAusgeben
                ? new BinaryBlob(IstUnmittelbarerWert(type) ? raw.ToArray() : kopfzeile.ReadBytes(BinaryPrimitives.ReadUInt32LittleEndian(raw)))
                : (IstUnmittelbarerWert(type) ? ErzeugeWert(type, raw) : ErzeugeWert(id, type, kopfzeile.ReadBytes(BinaryPrimitives.ReadUInt32LittleEndian(raw))));
            if (inhalt != null) properties.Add(new MapiProperty(id, type, inhalt, null));
        }

        return properties;
    }

    /// <summary>
    /// The index at hidCAB maps 4-byte row keys to row indexes. propertyKontextBlockId keeps only
    /// the matching key, and rows come out in index order.
    /// </summary>
    public static List<PstZeile> ReadRows(BlockTree daten, bool reineWerteAusgeben = false, uint? propertyKontextBlockId = null)
    {
        var kopfzeile = new BlockHeader(daten);
        if (kopfzeile.FormatVersion != 0x7C)
        {
            throw new InvalidDataException($"Verfahrensblock {daten.NodeId:X8} beginnt mit ungültiger Typkennung 0x{kopfzeile.FormatVersion:X2}.");
        }

        ReadOnlySpan<byte> rows = kopfzeile.GetSpan(kopfzeile.BlockId);
        if (rows.Length < 22 || rows[0] != 0x7C) throw new InvalidDataException($"Nachrichteneintrag {daten.NodeId:X8} enthält keine gültige Verfahrenskopfzeile.");

        // Header: byte 1 is the column count, bytes 6-7 the bitmap offset within a row and bytes
        // 8-9 the row width, then two 4-byte references. 8-byte column descriptors follow from
        // byte 22, so 3 columns need 46 bytes.
        int columnCount = rows[1];
        int rgbiOff = BinaryPrimitives.ReadUInt16LittleEndian(rows[6..]);
        int cbEnd = BinaryPrimitives.ReadUInt16LittleEndian(rows[8..]);
        uint hidCAB = BinaryPrimitives.ReadUInt32LittleEndian(rows[10..]);
        uint hidRowIndex = BinaryPrimitives.ReadUInt32LittleEndian(rows[14..]);
        if (rows.Length < 22 + columnCount * 8)
        {
            throw new InvalidDataException($"Verfahren {daten.NodeId:X8} enthält zu wenige Spaltenbeschreibungen.");
        }

        var columns = new (uint Kennung, int Offset, int Laenge, int Bit)[columnCount];
        for (int i = 0; i < columnCount; i++)
        {
            var column = rows.Slice(22 + i * 8, 8);
            // Descriptor: a 4-byte tag, a 2-byte cell offset, a cell length byte and a bitmap bit
            // byte.
            columns[i] = (BinaryPrimitives.ReadUInt32LittleEndian(column), BinaryPrimitives.ReadUInt16LittleEndian(column[4..]), column[6], column[7]);
        }

        var zeilen = new List<PstZeile>();
        // No row data or a zero row width gives an empty list, which also keeps the divisions by
        // cbEnd below from failing.
        if (hidRowIndex == 0 || cbEnd == 0) return zeilen;

        // Indirect values of the columns SelectRecords returns are looked up in their own tree;
        // those of other columns are looked up in this header.
        Dictionary<uint, BlockHeader> propertyKandidaten = PstIdentity.SelectRecords(daten, columns.Select(column => column.Kennung))
            .ToDictionary(pair => pair.Key, pair => new BlockHeader(new BlockTree(daten.Owner, pair.Value)));
        IReadOnlyList<byte[]> hauptDaten;
        // Nonzero low 5 bits name a child node with its own blocks; otherwise the data lies in
        // this block's heap.
        if ((hidRowIndex & 0x1F) != 0)
        {
            if (!daten.Children.TryGetValue(hidRowIndex, out IndexEntry unter))
                throw new InvalidDataException($"Unterknoten 0x{hidRowIndex:X8} der Zeilendaten wurde nicht gefunden.");
            hauptDaten = daten.Owner.ReadBlocks(unter.Offset);
        }
        else
        {
            hauptDaten = new ConstantList<byte[]>(kopfzeile.GetSpan(hidRowIndex).ToArray());
        }
        // Each block holds as many rows as fit in the first: 8176 bytes at cbEnd 40 give 204, so
        // row 500 lands in block 2 at offset 92 * 40 = 3680.
        int zeilenBreite = hauptDaten.Count > 1 ? Math.Max(1, hauptDaten[0].Length / cbEnd) : int.MaxValue;

        foreach ((uint key, int zeilenIndex) in kopfzeile
            .ReadIndexEntries(hidCAB)
            .Select(pair => (Key: BinaryPrimitives.ReadUInt32LittleEndian(pair.Item1), Index: RawLength(pair.Item2)))
            .Where(row => !propertyKontextBlockId.HasValue || row.Key == propertyKontextBlockId.Value)
            .OrderBy(row => row.Index))
        {
            int blockIndex = hauptDaten.Count > 1 ? zeilenIndex / zeilenBreite : 0;
            int offset = (hauptDaten.Count > 1 ? zeilenIndex % zeilenBreite : zeilenIndex) * cbEnd;
            if (blockIndex >= hauptDaten.Count || offset + cbEnd > hauptDaten[blockIndex].Length) continue;
            var row = hauptDaten[blockIndex].AsSpan(offset, cbEnd);
            var properties = new List<MapiProperty>(columnCount);
            foreach ((uint kennung, int valueOffset, int valueLength, int bit) in columns)
            {
                // Bitmap bits count from the most significant bit: bit 10 tests byte rgbiOff + 1
                // with mask 0x20. Clear bits, and cells past the row end, are skipped.
                if (rgbiOff + bit / 8 >= row.Length || (row[rgbiOff + bit / 8] & (0x80 >> bit % 8)) == 0 || valueOffset + valueLength > row.Length) continue;
                ushort id = (ushort)(kennung >> 16);
                ushort type = (ushort)kennung;
                var valueRaw = row.Slice(valueOffset, valueLength);
                // A 4-byte cell of a variable-length type holds a reference; a reference that
                // cannot be resolved gives null.
                byte[]? indirectValue = !IstUnmittelbarerWert(type) && !IstAchtByteWert(type) && valueLength == 4
                    ? MappingValueFinden(propertyKandidaten.GetValueOrDefault(kennung) ?? kopfzeile, BinaryPrimitives.ReadUInt32LittleEndian(valueRaw)) : null;
                // Raw mode pads immediate cells to 4 bytes and copies the rest. Otherwise the same
                // cases are decoded, and a cell fitting none of them becomes null and is dropped.
                object? inhalt = reineWerteAusgeben && IstUnmittelbarerWert(type) ? new BinaryBlob(FixedBytes(valueRaw)) : reineWerteAusgeben && IstAchtByteWert(type) ? new BinaryBlob(valueRaw.ToArray()) : reineWerteAusgeben && indirectValue != null ? new BinaryBlob(indirectValue) : IstUnmittelbarerWert(type) || IstAchtByteWert(type) ? ErzeugeWert(type, valueRaw) : indirectValue != null ? ErzeugeWert(id, type, indirectValue) : null;
                if (inhalt != null) properties.Add(new MapiProperty(id, type, inhalt, null));
            }
            zeilen.Add(new PstZeile(key, properties));
        }
        return zeilen;
    }

    /// <summary>
    /// Only InvalidDataException becomes null; other exceptions propagate.
    /// </summary>
    private static byte[]? MappingValueFinden(BlockHeader block, uint kennung)
    {
        try { return block.ReadBytes(kennung); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// A 2-byte cell 34 12 becomes 34 12 00 00; longer input is cut to 4 bytes.
    /// </summary>
    private static byte[] FixedBytes(ReadOnlySpan<byte> v)
    {
        var result = new byte[4];
        v[..Math.Min(4, v.Length)].CopyTo(result);
        return result;
    }

    /// <summary>
    /// Under 4 bytes the index is read as 16 bits, otherwise as the first 32 bits.
    /// </summary>
    private static int RawLength(byte[] value) =>
        value.Length < 4 ? BinaryPrimitives.ReadUInt16LittleEndian(value) : (int)BinaryPrimitives.ReadUInt32LittleEndian(value);

    private static bool IstUnmittelbarerWert(ushort type) => type is TypShort or TypLong or TypFloat or TypFehler or TypBool;

    private static bool IstAchtByteWert(ushort type) => type is TypDouble or TypWaehrung or TypAppZeit or TypI8 or TypSystemzeit;

    /// <summary>
    /// Too few bytes, or a type that is not fixed-size, give null.
    /// </summary>
    private static object? ErzeugeWert(ushort type, ReadOnlySpan<byte> value)
    {
        return type switch
        {
            TypShort when value.Length < 2 => null,
            TypShort => BinaryPrimitives.ReadInt16LittleEndian(value),
            TypLong or TypFehler when value.Length < 4 => null,
            TypLong or TypFehler => BinaryPrimitives.ReadInt32LittleEndian(value),
            TypFloat when value.Length < 4 => null,
            TypFloat => BinaryPrimitives.ReadSingleLittleEndian(value),
            TypBool when value.Length < 1 => null,
            TypBool => value[0] != 0,
            TypDouble or TypAppZeit when value.Length < 8 => null,
            TypDouble or TypAppZeit => BinaryPrimitives.ReadDoubleLittleEndian(value),
            TypWaehrung or TypI8 when value.Length < 8 => null,
            TypWaehrung or TypI8 => BinaryPrimitives.ReadInt64LittleEndian(value),
            TypSystemzeit when value.Length < 8 => null,
            TypSystemzeit => ErstelleBuchzeit(BinaryPrimitives.ReadInt64LittleEndian(value)),
            _ => null,
        };
    }

    /// <summary>
    /// 8-byte types reuse the inline decoder; values with the MehrfachWert flag are split into
    /// elements of the masked type.
    /// </summary>
    private static object? ErzeugeWert(ushort id, ushort type, byte[] value)
    {
        if (IstAchtByteWert(type))
            return ErzeugeWert(type, value);

        if ((type & MehrfachWert) == 0)
            return type switch
            {
                TypUnicode => EncodingDecodieren(id, Encoding.Unicode.GetString(value, 0, value.Length & ~1).TrimEnd('\0')),
                TypString8 => ZeilenobjektDekodieren(id, value),
                TypObjekt or TypBinaer => value,
                TypGuid => value.Length >= 16 ? new Guid(value.AsSpan(0, 16)) : Guid.Empty,
                _ => null
            };

        ushort schichtTyp = (ushort)(type & ~MehrfachWert);
        if (schichtTyp is TypString8 or TypUnicode or TypBinaer)
        {
            // Lists start with a 32-bit count and 32-bit offsets into the whole value, with the
            // count capped by the offsets that fit. For 20 bytes, count 2 and offsets 12 and 16,
            // the parts are bytes 12-15 and 16-19.
            int count = value.Length >= 4 ? (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(value), (uint)(value.Length - 4) / 4u) : 0;
            var parts = new byte[count][];
            for (int i = 0; i < count; i++)
            {
                // Offsets are clamped to the length; an end before its start gives an empty part.
                int start = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(value.AsSpan(4 + 4 * i)), (uint)value.Length);
                int end = i + 1 < count ? (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(value.AsSpan(8 + 4 * i)), (uint)value.Length) : value.Length;
                parts[i] = value.AsSpan(start, Math.Max(0, end - start)).ToArray();
            }
            // Only Unicode parts become strings.
            if (schichtTyp != TypUnicode)
                return parts;
            return parts.Select(part => Encoding.Unicode.GetString(part, 0, part.Length & ~1).TrimEnd('\0')).ToArray();
        }
        // Trailing bytes short of a whole element are ignored: 10 bytes of longs give 2 values.
        return schichtTyp switch
        {
            TypShort => ZahlenobjektDekodieren(value, 2, BinaryPrimitives.ReadInt16LittleEndian),
            TypLong => ZahlenobjektDekodieren(value, 4, BinaryPrimitives.ReadInt32LittleEndian),
            TypFloat => ZahlenobjektDekodieren(value, 4, BinaryPrimitives.ReadSingleLittleEndian),
            TypDouble or TypAppZeit => ZahlenobjektDekodieren(value, 8, BinaryPrimitives.ReadDoubleLittleEndian),
            TypWaehrung or TypI8 => ZahlenobjektDekodieren(value, 8, BinaryPrimitives.ReadInt64LittleEndian),
            TypSystemzeit => ZahlenobjektDekodieren(value, 8, z => ErstelleBuchzeit(BinaryPrimitives.ReadInt64LittleEndian(z))),
            TypGuid => ZahlenobjektDekodieren(value, 16, z => new Guid(z)),
            _ => null
        };
    }

    /// <summary>
    /// For id BetreffId with a first character of 1, the first two characters are dropped.
    /// </summary>
    private static string EncodingDecodieren(ushort id, string value) => id == BetreffId && value.Length >= 2 && value[0] == 1 ? value[2..] : value;
    /// <summary>
    /// Trims trailing zero bytes, then applies the same skip: 01 xx 41 42 00 becomes 41 42.
    /// </summary>
    private static byte[] ZeilenobjektDekodieren(ushort id, byte[] value)
    {
        int length = value.Length;
        while (length > 0 && value[length - 1] == 0) length--;
        int index = id == BetreffId && length >= 2 && value[0] == 1 ? 2 : 0;
        return value[index..length].ToArray();
    }

    /// <summary>
    /// FILETIME ticks since 1601 UTC; zero, negative or too large values give DateTime.MinValue.
    /// </summary>
    private static DateTime ErstelleBuchzeit(long value) => value > 0 && value <= DateTime.MaxValue.ToFileTimeUtc() ? DateTime.FromFileTimeUtc(value) : DateTime.MinValue;
    private static T[] ZahlenobjektDekodieren<T>(byte[] value, int size, SpanReader<T> decode) { var result = new T[value.Length / size]; for (int i = 0; i < result.Length; i++) result[i] = decode(value.AsSpan(i * size, size)); return result; }

    private delegate T SpanReader<T>(ReadOnlySpan<byte> daten);
}
