using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Wandelt einen namen-keyed CFF-Datenblock in einen gleichwertigen CID-keyed CFF-Datenblock um.
/// </summary>
/// <remarks>
/// <para>
/// Der Writer baut keine Pfade nach, sondern übersetzt nur das Verpackungsformat. Die
/// Charstring-Bytes, das Private-DICT und die Local Subrs werden unverändert übernommen;
/// jede GID wird auf die gleichnamige CID abgebildet.
/// </para>
/// 
/// <code>
///  Namen-keyed                         CID-keyed
///  Top-DICT  (CharStrings, Private)    Top-DICT     (ROS, CIDCount, charset, CharStrings, FDArray, FDSelect, FontMatrix)
///  String INDEX                        String INDEX (Registry, Ordering)
///  charset                             charset      (Format 0, GID i → CID i)
///                                      FDSelect     (Format 3, jede GID → FD 0)
///  CharStrings                         CharStrings  (unverändert)
///                                      FDArray      (ein Font-DICT, das auf das Private-DICT verweist)
///  Private + Local Subrs               Private + Local Subrs (unverändert)
/// </code>
/// </remarks>
public static partial class CidKeyedCffWriter
{
    /// <summary>
    /// Ein DICT-Eintrag: Operator (Escape-Operatoren als 1200 + xx) samt Operanden;
    /// Real-Operanden werden als <c>null</c> abgelegt.
    /// </summary>
    private sealed class DictEntry
    {
        public int Operator { get; init; }
        public List<long?> IntValues { get; } = [];
        /// <summary>Die Bytes des Eintrags samt Operanden, wie sie im DICT stehen.</summary>
        public byte[] Bytes { get; init; } = [];
    }

    /// <summary>Wandelt einen namen-keyed CFF-Datenblock in einen CID-keyed (standardmäßig ROS Adobe-Identity-0) um.</summary>
    public static byte[] MakeCidKeyed(
        byte[] nameKeyedCff,
        string registry = "Adobe",
        string ordering = "Identity",
        int supplement = 0
    )
    {
        ArgumentNullException.ThrowIfNull (nameKeyedCff);
        ArgumentException.ThrowIfNullOrEmpty (registry);
        ArgumentException.ThrowIfNullOrEmpty (ordering);

        ReadOnlySpan<byte> b = nameKeyedCff;
        if (b.Length < 4)
        {
            throw new InvalidDataException ("CFF: zu kurz.");
        }

        // Header: [major, minor, hdrSize, offSize]; wird unverändert übernommen.
        int hdrSize = b [2];
        if (hdrSize < 4 || hdrSize > b.Length)
        {
            throw new InvalidDataException ("CFF: ungueltige hdrSize.");
        }

        // The whole header is copied, including any bytes beyond the first four that hdrSize
        // covers.
        byte [] header = b [.. hdrSize].ToArray ();
        int q = hdrSize;

        // [Name] wird unverändert übernommen.
        int name_start = q;
        q = ReadIndex (b, q).end;
        byte [] nameIndex = b [name_start..q].ToArray ();

        // [Top] ist ein INDEX aus genau einem DICT.
        (List<(int off, int len)> tops, int afterTop) = ReadIndex (b, q);
        if (tops.Count != 1)
        {
            throw new InvalidDataException ("CFF: Top-DICT-INDEX muss genau einen Font enthalten.");
        }
        q = afterTop;

        // [String] wird übersprungen; der neue String INDEX enthält nur Registry und Ordering.
        q = ReadIndex (b, q).end;

        // Global Subrs are copied unchanged. Charstrings call them by index, so their content and
        // order must stay the same.
        int global_subr_start = q;
        int global_subr_end = ReadIndex (b, q).end;
        byte [] globalSubrs = b [global_subr_start..global_subr_end].ToArray ();

        List<DictEntry> top = ParseDict (b.Slice (tops [0].off, tops [0].len));
        // 1230 is ROS. Its presence means the input is already CID-keyed.
        if (HasOperator (top, 1230))
        {
            throw new NotSupportedException ("CFF: bereits CID-keyed — dafuer CffSubsetter verwenden.");
        }
        // CharstringType: nur 2 wird unterstützt.
        const int Ret = 2;
        // An absent CharstringType (12 6) counts as the default 2.
        if (SingleOperand (top, 1206, Ret) != Ret)
        {
            throw new NotSupportedException ($"CFF: CharstringType {SingleOperand (top, 1206, Ret)} wird nicht unterstuetzt.");
        }

        int charStringsOffset = SingleOperand (top, 17, -1);
        if (charStringsOffset < 0)
        {
            throw new InvalidDataException ("CFF: Top-DICT ohne CharStrings-Operator.");
        }
        // The Private operands are size first, then offset, both absolute within the input.
        if (!TryTwoOperands (top, 18, out int privSize, out int privOffset) || privSize < 0 || privOffset < 0)
        {
            throw new InvalidDataException ("CFF: Top-DICT ohne gueltigen Private-Operator.");
        }

        // FontMatrix (12 7) wird unverändert übernommen; ohne ihn gälte der Standardwert 0.001.
        byte[] fontMatrix = top.Find (e => e.Operator == 1207)?.Bytes ?? [];

        (List<(int off, int len)> charStrings, _) = ReadIndex (b, charStringsOffset);
        int count = charStrings.Count;
        if (count == 0)
        {
            throw new InvalidDataException ("CFF: keine CharStrings.");
        }

        List<byte []> chars = new (count);
        foreach ((int cs_off, int cs_length) in charStrings)
        {
            chars.Add (b.Slice (cs_off, cs_length).ToArray ());
        }
        // Die Charstring-Bytes werden unverändert übernommen.
        byte [] ci = EncodeIndex (chars);

        // [Private]/[Local Subrs]. Der Subrs-Offset ist relativ zum Beginn des Private-DICT.
        if (privOffset + privSize > b.Length)
        {
            throw new InvalidDataException ("CFF: Private-DICT jenseits der Tabelle.");
        }
        byte [] privateDict = b.Slice (privOffset, privSize).ToArray ();
        List<DictEntry> privateEntries = ParseDict (privateDict);
        byte[] localSubrs = [];
        int subrsRel = SingleOperand (privateEntries, 19, -1);
        if (subrsRel >= 0)
        {
            int subrsAbs = privOffset + subrsRel;
            // Local Subrs müssen direkt hinter dem Private-DICT liegen, damit beide am Stück kopiert werden können.
            if (subrsAbs != privOffset + privSize)
            {
                throw new NotSupportedException ("CFF: lokale Subrs nicht direkt hinter dem Private-DICT.");
            }

            int subrsEnd = ReadIndex (b, subrsAbs).end;
            localSubrs = b [subrsAbs..subrsEnd].ToArray ();
        }

        // The old String INDEX is dropped. Only ROS in the new Top DICT refers to strings, so
        // these two entries are all that is needed.
        byte [] stringIndex = EncodeIndex (
        [
            Encoding.ASCII.GetBytes (registry),
            Encoding.ASCII.GetBytes (ordering),
        ]);

        // charset Format 0: GID i → CID i für alle GIDs außer .notdef.
        byte[] charset = new byte[1 + ((count - 1) * 2)];
        charset[0] = 0;
        for (int i = 1; i < count; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian (charset.AsSpan (1 + ((i - 1) * 2)), (ushort)i);
        }

        // FDSelect Format 3: ein Bereich, jede GID → FD 0.
        byte[] fdSelect = new byte [8];
        fdSelect[0] = 3;
        BinaryPrimitives.WriteUInt16BigEndian (fdSelect.AsSpan (1), 1);
        BinaryPrimitives.WriteUInt16BigEndian (fdSelect.AsSpan (3), 0);
        fdSelect [5] = 0;
        BinaryPrimitives.WriteUInt16BigEndian (fdSelect.AsSpan (6), (ushort)count);

        // Größen zuerst mit Offsets 0 bestimmen; Offsets werden mit fester Länge (EncodeInt5) kodiert.
        byte[] fontDictShape = BuildFdFontDict (0, 0);
        int fdArraySize = EncodeIndex ([fontDictShape]).Length;
        // 391 and 392 are the first SIDs after the standard strings. They name Registry and
        // Ordering, the two entries of the new String INDEX.
        byte[] topDictShape = BuildTopDict (391, 392, supplement, count, 0, 0, 0, 0, fontMatrix);
        int topIndexSize = EncodeIndex ([topDictShape]).Length;

        // The charset starts after everything written before it: header, Name, Top, String and
        // Global Subrs INDEX. The terms are added in a different order from the writes below, but
        // the total is the same. Any change to the write sequence must be mirrored in these
        // offsets.
        int charsetOffset = header.Length + globalSubrs.Length + topIndexSize + stringIndex.Length + nameIndex.Length;
        int fdSelectOffset = charsetOffset + charset.Length;
        int charStringsOffset2 = fdSelectOffset + fdSelect.Length;
        int fdArrayOffset = charStringsOffset2 + ci.Length;
        int privateDictOffset = fdArrayOffset + fdArraySize;

        byte[] fontDict = BuildFdFontDict (privateDict.Length, privateDictOffset);
        // This guards the fixed-size assumption. A longer Font DICT would shift the Private DICT
        // away from privateDictOffset.
        if (fontDict.Length != fontDictShape.Length)
        {
            throw new InvalidDataException ("CFF: Font-DICT-Groesse instabil.");
        }
        byte[] fontDictIndex = EncodeIndex ([fontDict]);

        byte[] topDict = BuildTopDict (391, 392, supplement, count, charsetOffset, charStringsOffset2, fdArrayOffset, fdSelectOffset, fontMatrix);
        if (topDict.Length != topDictShape.Length)
        {
            throw new InvalidDataException ("CFF: Top-DICT-Groesse instabil.");
        }
        byte[] topIndex = EncodeIndex ([topDict]);

        using MemoryStream ms = new ();
        ms.Write (header);
        ms.Write (nameIndex);
        ms.Write (topIndex);
        ms.Write (stringIndex);
        ms.Write (globalSubrs);
        ms.Write (charset);
        ms.Write (fdSelect);
        ms.Write (ci);
        ms.Write (fontDictIndex);
        ms.Write (privateDict);
        ms.Write (localSubrs);
        return ms.ToArray ();
    }

    /// <summary>Top-DICT eines CID-keyed CFF: ROS, CIDCount, charset, CharStrings, FDArray, FDSelect und der FontMatrix der Quelle; CharstringType bleibt beim Standardwert 2.</summary>
    private static byte[] BuildTopDict (
        int sidRegistry,
        int sidOrdering,
        int supplement,
        int cidCount,
        int charsetOffset,
        int charStringsOffset,
        int fdArrayOffset,
        int fdSelectOffset,
        byte[] fontMatrix)
    {
        using MemoryStream ms = new ();
        // ROS is written first, since a CID-keyed Top DICT is recognised by ROS leading it.
        ms.Write (EncodeInt (sidRegistry));
        ms.Write (EncodeInt (sidOrdering));
        ms.Write (EncodeInt (supplement));
        ms.WriteByte (12);
        ms.WriteByte (30); // ROS
        ms.Write (EncodeInt (cidCount));
        ms.WriteByte (12);
        ms.WriteByte (34); // CIDCount
        ms.Write (EncodeInt5 (charsetOffset));
        ms.WriteByte (15); // charset
        ms.Write (EncodeInt5 (charStringsOffset));
        ms.WriteByte (17); // CharStrings
        ms.Write (EncodeInt5 (fdArrayOffset));
        ms.WriteByte (12);
        ms.WriteByte (36); // FDArray
        ms.Write (EncodeInt5 (fdSelectOffset));
        ms.WriteByte (12);
        ms.WriteByte (37); // FDSelect
        ms.Write (fontMatrix);
        return ms.ToArray ();
    }

    /// <summary>Font-DICT (FDArray-Element), das nur den Private-Operator enthält.</summary>
    private static byte[] BuildFdFontDict (int privSize, int privOffset)
    {
        using MemoryStream ms = new ();
        // Both operands use fixed length, so the Font DICT size measured with zeros holds for the
        // real values.
        ms.Write (EncodeInt5 (privSize));
        ms.Write (EncodeInt5 (privOffset));
        ms.WriteByte (18); // Private
        return ms.ToArray ();
    }

    // ----------------------------------------------------------- Parser

    /// <summary>Liest einen INDEX. Liefert die (Offset, Länge)-Paare der Objekte und die Position hinter dem INDEX.</summary>
    private static (List<(int off, int len)>, int end) ReadIndex (ReadOnlySpan<byte> b, int p)
    {
        if (p < 0 || p + 2 > b.Length)
        {
            throw new InvalidDataException ("CFF: INDEX-Header jenseits der Tabelle.");
        }

        int count = BinaryPrimitives.ReadUInt16BigEndian (b.Slice (p));
        if (count == 0)
        {
            // An empty INDEX is only its 2-byte count, with no offSize and no offset array.
            return ([], p + 2);
        }

        if (p + 3 > b.Length)
        {
            throw new InvalidDataException ("CFF: INDEX ohne offSize.");
        }

        int offSize = b [p + 2];
        if (offSize is < 1 or > 4)
        {
            throw new InvalidDataException ("CFF: ungueltige offSize.");
        }

        int offPos = p + 3;
        if (offPos + ((count + 1) * offSize) > b.Length)
        {
            throw new InvalidDataException ("CFF: INDEX-Offset-Array abgeschnitten.");
        }
        // INDEX offsets are 1-based, so the data base sits one byte before the data. Example:
        // p=10, count=2, offSize=1 gives offPos=13 and baseOff=15, so offset 1 maps to byte 16.
        int baseOff = offPos + ((count + 1) * offSize) - 1;
        List<(int off, int len)> items = new (count);

        int start = ReadOffset (b, offPos, 0, offSize);
        if (start < 1)
        {
            throw new InvalidDataException ("CFF: erster INDEX-Offset < 1.");
        }
        for (int i = 0; i < count; i++)
        {
            int next = ReadOffset (b, offPos, i + 1, offSize);
            if (next < start)
            {
                throw new InvalidDataException ("CFF: INDEX-Offsets nicht monoton.");
            }

            int dataOff = baseOff + start;
            int dataLength = next - start;
            if (dataOff < 0 || dataOff + dataLength > b.Length)
            {
                throw new InvalidDataException ("CFF: INDEX-Objekt jenseits der Tabelle.");
            }
            items.Add ((dataOff, dataLength));
            start = next;
        }

        int end = baseOff + ReadOffset (b, offPos, count, offSize);
        return (end < 0 || end > b.Length)
            ? throw new InvalidDataException ("CFF: INDEX-Ende jenseits der Tabelle.")
            : ((items, end));
    }

    /// <summary>Liest einen 1- bis 4-Byte-Offset aus einem INDEX-Offset-Array.</summary>
    private static int ReadOffset (ReadOnlySpan<byte> b, int baseP, int i, int offSize)
    {
        int v = 0;
        for (int k = 0; k < offSize; k++)
        {
            // The offset is read big-endian. A 4-byte offset above int.MaxValue wraps negative and
            // is rejected by the ordering and bounds checks.
            v = (v << 8) | b[baseP + (i * offSize) + k];
        }

        return v;
    }

    /// <summary>Zerlegt ein DICT in Einträge aus Operator und Operanden.</summary>
    private static List<DictEntry> ParseDict (ReadOnlySpan<byte> b)
    {
        List<DictEntry> entries = [];
        List<long?> operands = [];
        int p = 0;
        int start = 0;
        while (p < b.Length)
        {
            byte v = b [p];
            switch (v)
            {
                // This case must come before the general operator case, because 12 is itself in
                // 0..21. For example, 12 30 becomes 1230, which is ROS.
                case <= 21 when v == 12:
                    {
                        // Escape-Operator 12 xx = Operator 1200 + xx.
                        if (p + 1 >= b.Length)
                        {
                            throw new InvalidDataException ("CFF: DICT-Escape abgeschnitten.");
                        }
                        DictEntry escaped = new () { Operator = 1200 + b [p + 1], Bytes = b [start..(p + 2)].ToArray () };
                        escaped.IntValues.AddRange (operands);
                        entries.Add (escaped);
                        operands.Clear ();
                        p += 2;
                        start = p;
                        break;
                    }
                case <= 21:
                    {
                        DictEntry entry = new () { Operator = v, Bytes = b [start..(p + 1)].ToArray () };
                        entry.IntValues.AddRange (operands);
                        entries.Add (entry);
                        operands.Clear ();
                        p++;
                        start = p;
                        break;
                    }
                case 28:
                    // short (int16)
                    Require (b, p, 3);
                    operands.Add (BinaryPrimitives.ReadInt16BigEndian (b.Slice (p + 1)));
                    p += 3;
                    break;
                case 29:
                    // long (int32)
                    Require (b, p, 5);
                    operands.Add (BinaryPrimitives.ReadInt32BigEndian (b.Slice (p + 1)));
                    p += 5;
                    break;
                case 30:
                    {
                        // Real: Nibbles bis zum Endnibble überspringen; der Wert wird verworfen.
                        p++;
                        while (p < b.Length)
                        {
                            byte n = b [p];
                            p++;
                            // A real number ends at the first 0xF nibble in either half of a byte.
                            // The null placeholder keeps the operand positions intact, and
                            // SingleOperand and TryTwoOperands skip it.
                            if ((n & 0x0F) == 0x0F || (n >> 4) == 0x0F)
                            {
                                break;
                            }
                        }

                        operands.Add (null);
                        break;
                    }
                case >= 32 and <= 246:
                    operands.Add (v - 139);
                    p++;
                    break;
                case >= 247 and <= 250:
                    Require (b, p, 2);
                    // Example: 247 0 decodes to 108, and 250 255 decodes to 3*256+255+108=1131.
                    operands.Add (((v - 247) * 256) + b [p + 1] + 108);
                    p += 2;
                    break;
                case >= 251 and <= 254:
                    Require (b, p, 2);
                    operands.Add ((-(v - 251) * 256) - b [p + 1] - 108);
                    p += 2;
                    break;
                // Bytes 22–27, 31 and 255 are neither operators nor operands here.
                default:
                    throw new InvalidDataException ("CFF: ungueltiges DICT-Byte.");
            }
        }
        return entries;
    }

    private static void Require (ReadOnlySpan<byte> b, int at, int count)
    {
        // The count includes the prefix byte at position at.
        if (at + count > b.Length)
        {
            throw new InvalidDataException ("CFF: DICT-Operand abgeschnitten.");
        }
    }

    private static bool HasOperator (List<DictEntry> dict, int op)
    {
        return dict.Exists (e => e.Operator == op);
    }

    /// <summary>Liefert den letzten Operanden des ersten passenden Eintrags mit ganzzahligem Wert, sonst defaultValue.</summary>
    private static int SingleOperand (List<DictEntry> dict, int op, int defaultValue)
    {
        foreach (DictEntry e in dict)
        {
            if (e.Operator == op && e.IntValues.Count >= 1)
            {
                long? v = e.IntValues [^1];
                if (v.HasValue)
                {
                    return checked ((int)v.Value);
                }
            }
        }

        return defaultValue;
    }

    /// <summary>Liefert die letzten beiden Operanden des ersten passenden Eintrags mit ganzzahligen Werten.</summary>
    private static bool TryTwoOperands (List<DictEntry> dict, int op, out int a, out int b)
    {
        foreach (DictEntry e in dict)
        {
            if (e.Operator == op && e.IntValues.Count >= 2)
            {
                long? a2 = e.IntValues [^2];
                long? b2 = e.IntValues [^1];
                if (a2.HasValue && b2.HasValue)
                {
                    a = checked ((int)a2.Value);
                    b = checked ((int)b2.Value);
                    return true;
                }
            }
        }
        a = 0;
        b = 0;
        return false;
    }

    /// <summary>Kodiert eine Ganzzahl als CFF-DICT-Operanden (1, 2 oder 5 Byte).</summary>
    private static byte[] EncodeInt (int value)
    {
        // Example: 500 encodes as 248 136, because (500-108)/256+247=248 and (500-108)%256=136.
        if (value is >= -107 and <= 107)
        {
            return [(byte)(value + 139)];
        }

        return value is >= 108 and <= 1131
            ? [(byte)(((value - 108) / 256) + 247), (byte)((value - 108) % 256)]
            : value is >= -1131 and <= -108
                ? [(byte)(((-value - 108) / 256) + 251), (byte)((-value - 108) % 256)]
                : EncodeInt5 (value);
    }

    /// <summary>5-Byte-Kodierung (Operator 29) mit fester Länge, für Offsets.</summary>
    private static byte[] EncodeInt5 (int value)
    {
        byte [] r = [29, 0, 0, 0, 0];
        BinaryPrimitives.WriteInt32BigEndian (r.AsSpan (1), value);
        return r;
    }
}
