/*
 * Builds a complete gvar table from per-glyph lists of variation tuples, where entry g of the list
 * becomes glyph g. Write encodes each non-empty list with EncodeGlyph. EncodeGlyph writes every
 * tuple's header with embedded F2DOT14 coordinates, then appends the deltas packed by WriteDeltas.
 * Write then places the groups after a 20-byte header and a table of 32-bit offsets, padding each
 * group to a multiple of four bytes.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Binaeres Schreiben der <c>gvar</c>-Tabelle (ohne shared tuples, Peak-Tuples eingebettet).
/// Schreibt glyphenweise GlyphVariationData immer ab einem 4-Byte-alignten Offset; Glyphen ohne
/// Varianz bekommen leere Gruppen.
/// </summary>
internal static class GvarWriter
{
    public static byte[] Write(
        int axisCount,
        IReadOnlyList<IReadOnlyList<GvarTuple>> perGlyph)
    {
        int gc = perGlyph.Count;
        var groups = new byte[gc][];
        for (int g = 0; g < gc; g++)
            groups[g] = perGlyph[g].Count == 0 ? [] : EncodeGlyph(axisCount, perGlyph[g]);

        // The 20-byte header is followed by gc + 1 four-byte offsets. The extra offset marks the
        // end of the last group, so glyph g spans offsets[g] to offsets[g + 1].
        int dataOffset = 20 + (gc + 1) * 4;
        var offsets = new int[gc + 1];
        int acc = 0;
        for (int g = 0; g < gc; g++)
        {
            // Offsets count from dataOffset and include padding. Example: gc = 2 with groups of 10
            // and 0 bytes gives dataOffset 32, offsets 0, 12, 12 and a 44-byte table, and the
            // empty glyph has equal offsets on both sides.
            offsets[g] = acc;
            acc += Align4(groups[g].Length);
        }

        offsets[gc] = acc;
        var table = new byte[dataOffset + acc];
        var span = table.AsSpan();
        // The header holds version 1.0 and zero shared tuples, whose offset simply points at the
        // data start. Flags 1 stores the offsets as full 32-bit values rather than halved 16-bit
        // ones.
        BinaryPrimitives.WriteUInt16BigEndian(span, 1);
        BinaryPrimitives.WriteUInt16BigEndian(span[2..], 0);
        BinaryPrimitives.WriteUInt16BigEndian(span[4..], (ushort)axisCount);
        BinaryPrimitives.WriteUInt16BigEndian(span[6..], 0);
        BinaryPrimitives.WriteUInt32BigEndian(span[8..], (uint)dataOffset);
        BinaryPrimitives.WriteUInt16BigEndian(span[12..], (ushort)gc);
        BinaryPrimitives.WriteUInt16BigEndian(span[14..], 1);
        BinaryPrimitives.WriteUInt32BigEndian(span[16..], (uint)dataOffset);
        for (int g = 0; g <= gc; g++)
            BinaryPrimitives.WriteUInt32BigEndian(span[(20 + g * 4)..], (uint)offsets[g]);
        for (int g = 0; g < gc; g++)
            groups[g].CopyTo(table, dataOffset + offsets[g]);
        return table;
    }

    private static byte[] EncodeGlyph(int axisCount, IReadOnlyList<GvarTuple> tuples)
    {
        var deltaBlobs = new byte[tuples.Count][];
        for (int t = 0; t < tuples.Count; t++)
        {
            using var blob = new MemoryStream();
            WriteDeltas(blob, tuples[t].Dx);
            WriteDeltas(blob, tuples[t].Dy);
            deltaBlobs[t] = blob.ToArray();
        }

        var interm = new bool[tuples.Count];
        int dataSize = 4; // Gruppen-Header: Count + Serialised-Data-Offset
        for (int t = 0; t < tuples.Count; t++)
        {
            interm[t] = NeedsIntermediate(tuples[t]);
            // Each tuple header takes 4 bytes plus the embedded peak, plus start and end when
            // intermediate. Example: two axes with one plain and one intermediate tuple give 4 + 8
            // + 16 = 28. Peak, Start and End must each hold axisCount values for this size to
            // match what is written.
            dataSize += 4 + axisCount * 2 + (interm[t] ? axisCount * 4 : 0);
        }

        using var w = new MemoryStream();
        WriteU16(w, (ushort)(0x8000 | (tuples.Count & 0x0FFF)));
        WriteU16(w, (ushort)dataSize);
        for (int t = 0; t < tuples.Count; t++)
        {
            var tup = tuples[t];
            WriteU16(w, (ushort)deltaBlobs[t].Length);
            // 0x8000 embeds the peak in the header and 0x4000 adds start and end. The shared-tuple
            // index bits stay zero.
            int flags = 0x8000 | (interm[t] ? 0x4000 : 0);
            WriteU16(w, (ushort)flags);
            foreach (double c in tup.Peak) WriteF2Dot14(w, c);
            if (interm[t])
            {
                foreach (double c in tup.Start) WriteF2Dot14(w, c);
                foreach (double c in tup.End) WriteF2Dot14(w, c);
            }
        }

        w.WriteByte(0x00); // Shared Point Numbers: 0 = alle Punkte.
        foreach (byte[] b in deltaBlobs)
            w.Write(b);
        return w.ToArray();
    }

    /// <summary>True, sobald Start oder End auf irgendeiner Achse nach F2DOT14-Rundung vom
    /// impliziten Bereich (min(Peak, 0), max(Peak, 0)) abweicht; dann werden Start und End fuer
    /// alle Achsen geschrieben.</summary>
    private static bool NeedsIntermediate(GvarTuple tuple)
    {
        for (int i = 0; i < tuple.Peak.Length; i++)
        {
            double peak = tuple.Peak[i];
            // Rounded values are compared, so differences below one F2DOT14 step never force start
            // and end. Example: peak 0.5 implies (0, 0.5), and a start of 0.25 forces both to be
            // written.
            if (F2Dot14(tuple.Start[i]) != F2Dot14(Math.Min(peak, 0))
                || F2Dot14(tuple.End[i]) != F2Dot14(Math.Max(peak, 0)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// In the control byte, 0x80 marks a zero run, 0x40 a 16-bit word run, and neither bit a
    /// signed-byte run. The low six bits hold count minus one, so a run covers 1 to 64 values.
    /// Example: 0,0,0,5,0,7,0,0,300 packs as 82, 02 05 00 07, 81, 40 01 2C.
    /// </summary>
    private static void WriteDeltas(MemoryStream s, int[] values)
    {
        int i = 0;
        while (i < values.Length)
        {
            if (values[i] == 0)
            {
                int n = 1;
                while (i + n < values.Length && n < 64 && values[i + n] == 0)
                    n++;
                s.WriteByte((byte)(0x80 | (n - 1)));
                i += n;
                continue;
            }

            int v = values[i];
            if (v is >= sbyte.MinValue and <= sbyte.MaxValue)
            {
                int n = 1;
                while (i + n < values.Length && n < 64
                    && values[i + n] is >= sbyte.MinValue and <= sbyte.MaxValue)
                {
                    // Eine einzelne Null bleibt im Byte-Run; ab zwei Nullen in Folge
                    // wird der Run beendet.
                    if (values[i + n] == 0 && i + n + 1 < values.Length && values[i + n + 1] == 0)
                        break;
                    n++;
                }

                s.WriteByte((byte)(n - 1));
                for (int k = 0; k < n; k++)
                    s.WriteByte((byte)(sbyte)values[i + k]);
                i += n;
            }
            else
            {
                int n = 1;
                // A word run stops at the first value that fits a signed byte, so small values go
                // back into byte runs.
                while (i + n < values.Length && n < 64
                    && values[i + n] is < sbyte.MinValue or > sbyte.MaxValue)
                    n++;
                s.WriteByte((byte)(0x40 | (n - 1)));
                for (int k = 0; k < n; k++)
                {
                    short w = (short)values[i + k];
                    s.WriteByte((byte)((w >> 8) & 0xFF));
                    s.WriteByte((byte)(w & 0xFF));
                }

                i += n;
            }
        }
    }

    /// <summary>
    /// Scales by 16384, rounds half to even (the Math.Round default) and clamps to the short range
    /// of about -2.0 to 1.99994. Example: 0.5 gives 8192, while 2.0 gives 32768 and is clamped to
    /// 32767.
    /// </summary>
    private static short F2Dot14(double value) =>
        (short)Math.Clamp(Math.Round(value * 16384.0), short.MinValue, short.MaxValue);

    /// <summary>
    /// The unchecked cast keeps the two's-complement bits, so -1.0 (-16384) is written as 0xC000.
    /// </summary>
    private static void WriteF2Dot14(MemoryStream s, double value) =>
        WriteU16(s, unchecked((ushort)F2Dot14(value)));

    private static void WriteU16(MemoryStream s, ushort v)
    {
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }

    private static int Align4(int n) => (n + 3) & ~3;
}
