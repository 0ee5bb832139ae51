/*
 * Reads the parts of a CFF2 table that instancing needs and keeps them as byte ranges into that
 * table. Parse reads the header and Top DICT, the Global Subr INDEX that follows it, CharStrings
 * and FDArray, and the variation store. It also reads each Font DICT's local subroutines through
 * its Private DICT, and FDSelect ties every glyph to one Font DICT. ParseDict turns DICT bytes
 * into entries for DictInt and DictPair, and ReadIndex32 checks each INDEX against the table
 * length.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>
/// Parser fuer die CFF2-Strukturen, die der Instancer braucht: Header,
/// Top-DICT (CharStrings, FDArray, FDSelect, VarStore), INDEX, ItemVariationStore und die
/// Lokal-Subr-INDEXes pro FontDict.
/// </summary>
internal sealed class Cff2Tables
{
    /// <summary>
    /// Entries are an absolute offset and length within the array passed to Parse.
    /// </summary>
    public required IReadOnlyList<(int Offset, int Length)> CharStrings { get; init; }
    public required IReadOnlyList<(int Offset, int Length)> GlobalSubrs { get; init; }
    /// <summary>
    /// In FDArray order; an entry is empty when a Font DICT has no Private DICT or no Subrs.
    /// </summary>
    public required IReadOnlyList<IReadOnlyList<(int Offset, int Length)>> LocalSubrsByFd { get; init; }
    public required int[] FdSelect { get; init; }
    public required Cff2VarStore VarStore { get; init; }

    public static Cff2Tables Parse(byte[] cff)
    {
        var b = (ReadOnlySpan<byte>)cff;
        // Byte 2 is the header size and bytes 3–4 are the Top DICT length.
        if (b.Length < 5 || b[0] != 2) throw new InvalidDataException("CFF2: kein Header (major != 2).");
        int headerSize = b[2];
        int topDictLen = Cff2Instancer.U16(b, 3);
        if (headerSize + topDictLen > b.Length) throw new InvalidDataException("CFF2: Top DICT jenseits der Tabelle.");
        var dict = ParseDict(b.Slice(headerSize, topDictLen));
        // 17 is CharStrings, (12, 36) FDArray, (12, 37) FDSelect, and 24 vstore; -1 marks an
        // absent entry.
        int charStringsOff = DictInt(dict, 17, -1);
        int fdArrayOff = DictInt(dict, (12, 36), -1);
        int fdSelectOff = DictInt(dict, (12, 37), -1);
        int vstoreOff = DictInt(dict, 24, -1);
        if (charStringsOff < 0 || fdArrayOff < 0) throw new InvalidDataException("CFF2: CharStrings/FDArray fehlt.");
        // In CFF2 the Global Subr INDEX sits directly after the Top DICT, not at an offset.
        var globalSubrs = ReadIndex32(b, headerSize + topDictLen).Items;
        var charStrings = ReadIndex32(b, charStringsOff).Items;
        int glyphCount = charStrings.Count;
        var vstore = vstoreOff >= 0 ? Cff2VarStore.Parse(b, vstoreOff) : Cff2VarStore.Empty();
        var fds = ReadIndex32(b, fdArrayOff).Items;
        var localByFd = new List<IReadOnlyList<(int, int)>>();
        foreach (var fd in fds)
        {
            var fdDict = ParseDict(b.Slice(fd.Offset, fd.Length));
            var privEntry = DictPair(fdDict, 18);
            var localSubrs = new List<(int, int)>();
            if (privEntry != null && privEntry.Value.Size > 0)
            {
                // Subrs (19) is relative to its Private DICT's start, hence the sum below.
                int localSubrsOffInPriv = DictInt(ParseDict(b.Slice(privEntry.Value.Offset, privEntry.Value.Size)), 19, -1);
                if (localSubrsOffInPriv >= 0)
                    localSubrs.AddRange(ReadIndex32(b, privEntry.Value.Offset + localSubrsOffInPriv).Items);
            }
            localByFd.Add(localSubrs);
        }
        // Without FDSelect, every glyph uses Font DICT 0.
        int[] fdSelect = fdSelectOff >= 0 ? ParseFdSelect(b, fdSelectOff, glyphCount) : new int[glyphCount];
        return new Cff2Tables
        {
            CharStrings = charStrings, GlobalSubrs = globalSubrs, LocalSubrsByFd = localByFd,
            FdSelect = fdSelect, VarStore = vstore,
        };
    }

    // ---- DICT ---------------------------------------------------------------
    // Op: int oder (12, b)
    private readonly record struct DictEntry(object Op, List<double> Operands);

    /// <summary>
    /// Operators 0–27 close an entry holding the operands gathered since the last one, and operator
    /// 12 joins the next byte into a tuple operator. A truncated operand ends parsing with the
    /// entries read so far. Bytes 31 and 255 are skipped.
    /// </summary>
    private static List<DictEntry> ParseDict(ReadOnlySpan<byte> b)
    {
        var list = new List<DictEntry>();
        var operands = new List<double>();
        int i = 0;
        while (i < b.Length)
        {
            byte v = b[i];
            if (v <= 27)
            {
                object op = (int)v;
                i++;
                if (v == 12)
                {
                    if (i >= b.Length) break;
                    op = (12, (int)b[i]);
                    i++;
                }
                list.Add(new DictEntry(op, operands.ToList()));
                operands.Clear();
            }
            else if (v == 28)
            {
                if (i + 3 > b.Length) break;
                operands.Add((short)((b[i + 1] << 8) | b[i + 2]));
                i += 3;
            }
            else if (v == 29)
            {
                if (i + 5 > b.Length) break;
                operands.Add((b[i + 1] << 24) | (b[i + 2] << 16) | (b[i + 3] << 8) | b[i + 4]);
                i += 5;
            }
            else if (v == 30)
            {
                // Real numbers are skipped up to the byte with an 0xF nibble and recorded as 0.
                i++;
                while (i < b.Length)
                {
                    byte nib = b[i];
                    i++;
                    if ((nib & 0x0F) == 0x0F || (nib >> 4) == 0x0F) break;
                }
                operands.Add(0);
            }
            else if (v >= 32 && v <= 246)
            {
                operands.Add(v - 139);
                i++;
            }
            else if (v >= 247 && v <= 250)
            {
                if (i + 2 > b.Length) break;
                // Example: bytes 248, 136 give 256 + 136 + 108 = 500.
                operands.Add((v - 247) * 256 + b[i + 1] + 108);
                i += 2;
            }
            else if (v >= 251 && v <= 254)
            {
                if (i + 2 > b.Length) break;
                operands.Add(-(v - 251) * 256 - b[i + 1] - 108);
                i += 2;
            }
            else i++;
        }

        return list;
    }

    /// <summary>
    /// Returns the first matching entry's last operand, truncated to int. op is a boxed int or
    /// (int, int) tuple, compared by value.
    /// </summary>
    private static int DictInt(List<DictEntry> dict, object op, int fallback)
    {
        foreach (var e in dict)
            if (Equals(e.Op, op) && e.Operands.Count > 0) return (int)e.Operands[^1];
        return fallback;
    }

    private static (int Size, int Offset)? DictPair(List<DictEntry> dict, int op)
    {
        foreach (var e in dict)
            if (Equals(e.Op, op) && e.Operands.Count >= 2) return ((int)e.Operands[0], (int)e.Operands[1]);
        return null;
    }

    // ---- INDEX ---------------------------------------------------------------
    internal static (List<(int Offset, int Length)> Items, int End) ReadIndex32(ReadOnlySpan<byte> b, int p)
    {
        // A CFF2 INDEX is a 32-bit count, an offSize byte, count + 1 offsets, and then the data.
        // Offsets are 1-based from the byte before the data, hence dataStart = p − 1. With offSize
        // 1, offsets 1, 4, 9 give items of 3 and 5 bytes, and End points just past the last. An
        // empty INDEX is the four count bytes alone.
        if (p + 4 > b.Length) throw new InvalidDataException("CFF2: INDEX-Header jenseits der Tabelle.");
        long rawCount = Cff2Instancer.U32(b, p);
        p += 4;
        // The count is bounded by the remaining bytes before any list is sized from it.
        if (rawCount < 0 || rawCount > b.Length - p) throw new InvalidDataException("CFF2: INDEX-Anzahl jenseits der Tabelle.");
        int count = (int)rawCount;
        var items = new List<(int, int)>(count);
        if (count == 0) return (items, p);
        if (p >= b.Length) throw new InvalidDataException("CFF2: INDEX ohne offSize.");
        int offSize = b[p];
        p++;
        if (offSize < 1 || offSize > 4) throw new InvalidDataException("CFF2: ungueltige offSize.");
        // long keeps (count + 1) × offSize from overflowing.
        if ((long)(count + 1) * offSize > b.Length - p) throw new InvalidDataException("CFF2: INDEX-Offsets abgeschnitten.");
        var offsets = new int[count + 1];
        for (int n = 0; n <= count; n++)
        {
            if (p + offSize > b.Length) throw new InvalidDataException("CFF2: INDEX-Offsets abgeschnitten.");
            int v = 0;
            for (int k = 0; k < offSize; k++) v = (v << 8) | b[p + k];
            offsets[n] = v;
            p += offSize;
        }
        int dataStart = p - 1; // 1-basierte Offsets
        for (int n = 0; n < count; n++)
        {
            int s = dataStart + offsets[n];
            int e = dataStart + offsets[n + 1];
            if (offsets[n] < 1 || offsets[n + 1] < offsets[n] || e > b.Length)
                throw new InvalidDataException("CFF2: INDEX-Objekt jenseits der Tabelle.");
            items.Add((s, e - s));
        }
        return (items, dataStart + offsets[count]);
    }

    // ---- FDSelect -------------------------------------------------------------
    private static int[] ParseFdSelect(ReadOnlySpan<byte> b, int start, int glyphCount)
    {
        // Glyphs not covered, and formats other than 0 and 3, keep Font DICT 0.
        var sel = new int[glyphCount];
        if (start >= b.Length) return sel;
        int format = b[start];
        if (format == 0)
            for (int g = 0; g < glyphCount && start + 1 + g < b.Length; g++) sel[g] = b[start + 1 + g];
        else if (format == 3)
        {
            int nRanges = Cff2Instancer.U16(b, start + 1);
            int pos = start + 3;
            for (int r = 0; r < nRanges; r++)
            {
                ushort first = Cff2Instancer.U16(b, pos);
                byte fd = b[pos + 2];
                ushort last = Cff2Instancer.U16(b, pos + 3);
                // A format 3 range is 3 bytes (first glyph, Font DICT). last is read from the next
                // range's first glyph or the sentinel, so the range covers first ≤ g < last.
                for (ushort g = first; g < last && g < glyphCount; g++) sel[g] = fd;
                pos += 3;
            }
        }

        return sel;
    }
}
