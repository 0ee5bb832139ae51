/*
 * Turns a WOFF2 transformed glyf table back into ordinary glyf and loca bytes. Rebuild splits the
 * input into seven back-to-back streams, with the bbox bitmap at the front of the bbox stream and
 * an optional overlap bitmap after them all. It then walks the glyphs in index order, and each
 * glyph pulls its next values from the shared stream readers, so the streams must be consumed in
 * exactly that order. Simple glyphs go through EmitSimpleGlyph and DecodeTriplet, composites
 * through EmitCompositeGlyph, and BuildLoca turns the gathered start positions into the offset
 * table. Any read past a stream's end raises InvalidDataException.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace AlnoTo.Fonts;

/// <summary>
/// Rekonstruiert die transformierte 'glyf'/'loca'-Tabelle (transformVersion 0) einer WOFF2-Schrift. Die
/// Glyphdaten liegen nach der spezifizierten Aufteilung in mehreren Teilströmen; die Rekonstruktion setzt jeden
/// Glyphen — insbesondere die kompakte Dreiecks-Koordinatenkodierung — in normales glyf-Format zurück
/// (W3C WOFF2 Recommendation, Kapitel 5.1).
/// </summary>
internal static class Woff2GlyfTransform
{
    /// <summary>
    /// Rekonstruiert glyf- und loca-Tabelle. Rückgabe: glyf-Daten, loca-Daten, indexToLocFormat
    /// (0 = 16-Bit-Offsets, 1 = 32-Bit-Offsets).
    /// </summary>
    public static (byte[] Glyf, byte[] Loca, int IndexFormat) Rebuild(byte[] transformed)
    {
        var data = transformed.AsSpan();
        // The 36 bytes are the fixed header: four 16-bit fields and seven 32-bit stream lengths;
        // anything shorter cannot even hold the lengths.
        if (data.Length < 36)
        {
            throw new InvalidDataException("WOFF2: transformierte glyf-Tabelle zu kurz.");
        }
        // Transformierte glyf-Tabelle: reserviert (2 Byte), optionFlags (2), Zahl der Glyphen (2),
        // indexFormat (2), dann sieben Teilstrom-Längen (je 4 Byte).
        int numGlyphs = U16(data, 4);
        // The requested loca format, 0 or 1; it may be raised to 1 at the end when the rebuilt
        // glyf is too large for halved 16-bit offsets.
        int originalFormat = U16(data, 6);
        // StreamLength rejects each length larger than the whole input, so each fits an int and
        // their sum in long below cannot overflow.
        int nContourStreamLen = StreamLength(data, 8);
        int nPointsStreamLen = StreamLength(data, 12);
        int flagStreamLen = StreamLength(data, 16);
        int glyphStreamLen = StreamLength(data, 20);
        int compositeStreamLen = StreamLength(data, 24);
        int bboxStreamLen = StreamLength(data, 28);
        int instructionStreamLen = StreamLength(data, 32);
        ushort optionFlags = U16(data, 2);
        // The seven streams lie back to back after the header; their summed end must fit inside
        // the input before any Reader is created.
        long streamsEnd = 36L + nContourStreamLen + nPointsStreamLen + flagStreamLen + glyphStreamLen
            + compositeStreamLen + bboxStreamLen + instructionStreamLen;
        if (streamsEnd > data.Length)
        {
            throw new InvalidDataException("WOFF2: Teilstrom zu kurz.");
        }

        int offset = 36;
        // All readers share the input array but each is bounded by its own end, so a malformed
        // glyph can exhaust its stream but cannot read into the next one.
        var nContours = new Reader(transformed, offset, nContourStreamLen);
        offset += nContourStreamLen;
        var nPoints = new Reader(transformed, offset, nPointsStreamLen);
        offset += nPointsStreamLen;
        var flags = new Reader(transformed, offset, flagStreamLen);
        offset += flagStreamLen;
        var glyph = new Reader(transformed, offset, glyphStreamLen);
        offset += glyphStreamLen;
        var composite = new Reader(transformed, offset, compositeStreamLen);
        offset += compositeStreamLen;
        // Bbox-Strom: erst die Bit-Tabelle (1 Bit je Glyph), dann die 16-Bit-Werte.
        int bboxBitmapLength = 4 * ((numGlyphs + 31) / 32);
        // The bbox bitmap above is padded to whole 32-bit words, the overlap bitmap only to whole
        // bytes: for 33 glyphs that is 8 and 5 bytes.
        int overlapBitmapLength = (numGlyphs + 7) / 8;
        if (bboxStreamLen < bboxBitmapLength)
        {
            throw new InvalidDataException("WOFF2: Teilstrom zu kurz.");
        }
        var bboxBitmap = transformed.AsSpan(offset, bboxBitmapLength);
        var bboxSource = new Reader(transformed, offset + bboxBitmapLength, bboxStreamLen - bboxBitmapLength);
        offset += bboxStreamLen;
        var instructions = new Reader(transformed, offset, instructionStreamLen);
        offset += instructionStreamLen;
        // overlapSimpleBitmap (1 Bit je Glyph) kennzeichnet Glyphen mit OVERLAP_SIMPLE.
        if ((optionFlags & 1) != 0 && (long)offset + overlapBitmapLength > transformed.Length)
        {
            throw new InvalidDataException("WOFF2: Teilstrom zu kurz.");
        }
        // The overlap bitmap lies after the seven streams and outside streamsEnd, so it is checked
        // separately; without bit 0 of optionFlags the span stays empty and no glyph counts as
        // overlapping.
        ReadOnlySpan<byte> overlap = (optionFlags & 1) != 0
            ? transformed.AsSpan(offset, overlapBitmapLength)
            : default;

        using var glyf = new MemoryStream();
        // One slot per glyph plus a closing slot holding the total glyf length, which loca needs
        // to give the last glyph's size.
        var offsets = new int[numGlyphs + 1];
        for (int g = 0; g < numGlyphs; g++)
        {
            // Recording the start before writing means a glyph with zero contours writes nothing
            // and shares its offset with the next glyph, which loca reads as an empty glyph.
            offsets[g] = (int)glyf.Length;
            short numberOfContours = (short)nContours.U16();
            // The bbox bitmap is read most significant bit first: glyph 10 tests byte 1 with mask
            // 0x20.
            bool hasBbox = (bboxBitmap[g >> 3] & (0x80 >> (g & 7))) != 0;
            if (numberOfContours != 0)
            {
                // Positive contour counts are simple glyphs; a negative count marks a composite,
                // whose components come from the composite stream.
                if (numberOfContours > 0)
                {
                    bool overlapGlyph = overlap.Length != 0 && (overlap[g >> 3] & (0x80 >> (g & 7))) != 0;
                    EmitSimpleGlyph(glyf, numberOfContours, nPoints, flags, glyph, instructions, hasBbox, bboxSource, overlapGlyph);
                }
                else
                {
                    EmitCompositeGlyph(glyf, composite, glyph, instructions, bboxSource);
                }
                // Padding each glyph to an even length keeps every offset divisible by two, which
                // the halved 16-bit loca format needs.
                if ((glyf.Length & 1) != 0)
                {
                    glyf.WriteByte(0);
                }
            }
        }
        offsets[numGlyphs] = (int)glyf.Length;

        // Because every glyph is padded to even length the total is even, so the test above 131071
        // catches exactly the totals past 131070, which is 65535 times 2.
        if (originalFormat == 0 && offsets[numGlyphs] > 131071)
        {
            // 16-Bit-Offsets reichen nur bis 131070 Byte; darüber das 32-Bit-Format.
            originalFormat = 1;
        }
        byte[] loca = BuildLoca(offsets, originalFormat);
        return (glyf.ToArray(), loca, originalFormat);
    }

    /// <summary>
    /// Rebuilds one simple glyph in standard glyf layout from the point counts, flag bytes, packed
    /// coordinates, instructions and, if flagged, the explicit bbox, advancing each reader by
    /// exactly what this glyph uses.
    /// </summary>
    private static void EmitSimpleGlyph(MemoryStream glyf, short nContours, Reader nPoints, Reader flags,
        Reader glyph, Reader instructions, bool hasBbox, Reader bbox, bool overlap)
    {
        var endPts = new int[nContours];
        int totalPoints = 0;
        // The point-count stream holds one 255UInt16 per contour; end indices are the running
        // total minus one, so counts 4 and 3 give end points 3 and 6 and seven points in all.
        for (int c = 0; c < nContours; c++)
        {
            totalPoints += nPoints.Read255();
            endPts[c] = totalPoints - 1;
        }
        // Each point consumes exactly one flag byte, so this rejects an impossible point total
        // before the coordinate arrays are sized from it.
        if (totalPoints > flags.Remaining)
        {
            throw new InvalidDataException("WOFF2: Teilstrom zu kurz.");
        }
        var xs = new int[totalPoints];
        var ys = new int[totalPoints];
        var onCurve = new bool[totalPoints];
        int x = 0;
        int y = 0;
        for (int p = 0; p < totalPoints; p++)
        {
            byte flag = flags.Byte();
            // In the transformed flags bit 7 set means off-curve, the reverse of the glyf on-curve
            // bit written below; the low seven bits choose the coordinate encoding.
            onCurve[p] = (flag & 0x80) == 0;
            DecodeTriplet(flag & 0x7F, glyph, out int dx, out int dy);
            // The triplet values are deltas, accumulated here into absolute coordinates so the
            // bbox can be taken from them.
            x += dx;
            y += dy;
            xs[p] = x;
            ys[p] = y;
        }
        // For simple glyphs the instruction length sits in the glyph stream while the instruction
        // bytes come from the instruction stream.
        int instructionLength = glyph.Read255();
        byte[] instructionBytes = instructions.Bytes(instructionLength);

        short xMin;
        short yMin;
        short xMax;
        short yMax;
        if (hasBbox)
        {
            xMin = (short)bbox.U16();
            yMin = (short)bbox.U16();
            xMax = (short)bbox.U16();
            yMax = (short)bbox.U16();
        }
        else if (totalPoints > 0)
        {
            // Without an explicit bbox the box is the minimum and maximum of the decoded points.
            xMin = (short)Min(xs);
            yMin = (short)Min(ys);
            xMax = (short)Max(xs);
            yMax = (short)Max(ys);
        }
        else
        {
            // Contours that all hold zero points leave no coordinates, so the box is all zero.
            xMin = yMin = xMax = yMax = 0;
        }

        WriteI16(glyf, nContours);
        WriteI16(glyf, xMin);
        WriteI16(glyf, yMin);
        WriteI16(glyf, xMax);
        WriteI16(glyf, yMax);
        for (int c = 0; c < nContours; c++)
        {
            WriteU16(glyf, (ushort)endPts[c]);
        }
        WriteU16(glyf, (ushort)instructionLength);
        glyf.Write(instructionBytes);
        // Flags: nur der OnCurve-Bit (ON_CURVE_POINT = 0x01), ohne Wiederholung, dafür OVERLAP_SIMPLE am
        // ersten Punkt falls die overlapSimpleBitmap das Glyph kennzeichnet.
        for (int p = 0; p < totalPoints; p++)
        {
            byte flag = (byte)(onCurve[p] ? 0x01 : 0x00);
            if (p == 0 && overlap)
            {
                flag |= 0x40;
            }
            glyf.WriteByte(flag);
        }
        // Relative Koordinaten: zuerst alle x, dann alle y, stets als 16-Bit-Delta (X_SHORT_VECTOR nicht
        // gesetzt, X_IS_SAME nicht gesetzt, Y_IS_SAME nicht gesetzt).
        int previous = 0;
        // Deltas are recomputed from the absolute values; with no short or same bits set each
        // costs two bytes, so seven points add 28 coordinate bytes.
        for (int p = 0; p < totalPoints; p++)
        {
            WriteI16(glyf, (short)(xs[p] - previous));
            previous = xs[p];
        }
        previous = 0;
        for (int p = 0; p < totalPoints; p++)
        {
            WriteI16(glyf, (short)(ys[p] - previous));
            previous = ys[p];
        }
    }

    /// <summary>
    /// Rebuilds one composite glyph: contour count -1 and the bbox from the bbox stream, then
    /// component records copied from the composite stream until one lacks MORE_COMPONENTS (0x0020),
    /// then instructions if any component set WE_HAVE_INSTRUCTIONS (0x0100).
    /// </summary>
    private static void EmitCompositeGlyph(MemoryStream glyf, Reader composite, Reader glyph,
        Reader instructions, Reader bbox)
    {
        // Zusammengesetzte Glyphen tragen stets eine explizite Bbox im bbox-Strom.
        int xMin = (short)bbox.U16();
        int yMin = (short)bbox.U16();
        int xMax = (short)bbox.U16();
        int yMax = (short)bbox.U16();

        // Header, Bbox.
        WriteI16(glyf, -1);
        WriteI16(glyf, (short)xMin);
        WriteI16(glyf, (short)yMin);
        WriteI16(glyf, (short)xMax);
        WriteI16(glyf, (short)yMax);

        bool hasInstructions = false;
        bool more;
        do
        {
            // Flags und Glyph-Index werden unverändert übernommen.
            int compositeFlags = composite.U16();
            int glyphIndex = composite.U16();
            WriteU16(glyf, (ushort)compositeFlags);
            WriteU16(glyf, (ushort)glyphIndex);
            // Argumente: 4 Byte bei ARG_1_AND_2_ARE_WORDS, sonst 2 Byte.
            int argsLength = (compositeFlags & 1) != 0 ? 4 : 2;
            // Copying arguments and transforms byte for byte keeps each record in its glyf form;
            // flags 0x0001 and 0x0040 give 2 + 2 + 4 + 4 = 12 bytes for the record.
            glyf.Write(composite.Bytes(argsLength));
            // Optionale Transformation (F2Dot14): ein Skalar, zwei Skalare oder eine 2x2-Matrix.
            if ((compositeFlags & 0x0008) != 0)
            {
                glyf.Write(composite.Bytes(2));
            }
            else if ((compositeFlags & 0x0040) != 0)
            {
                glyf.Write(composite.Bytes(4));
            }
            else if ((compositeFlags & 0x0080) != 0)
            {
                glyf.Write(composite.Bytes(8));
            }
            // Instructions follow only after the last component, so a flag set on any component is
            // remembered across the loop.
            hasInstructions |= (compositeFlags & 0x0100) != 0;
            more = (compositeFlags & 0x0020) != 0;
        } while (more);

        if (hasInstructions)
        {
            // As for simple glyphs, the length comes from the glyph stream and the bytes from the
            // instruction stream; without the flag neither stream is touched.
            int instructionLength = glyph.Read255();
            byte[] instructionBytes = instructions.Bytes(instructionLength);
            WriteU16(glyf, (ushort)instructionLength);
            glyf.Write(instructionBytes);
        }
    }

    /// <summary>loca-Daten: 16-Bit-Offsets (geteilt durch zwei, indexFormat 0) oder 32-Bit-Offsets (indexFormat 1).</summary>
    private static byte[] BuildLoca(int[] offsets, int indexFormat)
    {
        // Format 0 stores offset / 2, exact because all offsets are even: offsets 0, 24, 24, 60
        // become 0, 12, 12, 30. Both forms hold numGlyphs + 1 entries.
        if (indexFormat == 0)
        {
            var bytes = new byte[offsets.Length * 2];
            for (int i = 0; i < offsets.Length; i++)
            {
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(i * 2), (ushort)(offsets[i] / 2));
            }
            return bytes;
        }
        var bytes4 = new byte[offsets.Length * 4];
        for (int i = 0; i < offsets.Length; i++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(bytes4.AsSpan(i * 4), (uint)offsets[i]);
        }
        return bytes4;
    }

    /// <summary>Dekodiert ein Flag-/Glyphdaten-Tripel (W3C WOFF2 §5.1.3).</summary>
    private static void DecodeTriplet(int flag, Reader glyph, out int dx, out int dy)
    {
        // A clear bit means negative; bit 0 signs the single delta of flags below 20 and dx
        // otherwise, bit 1 signs dy.
        static int Sign(int v) => (v & 1) == 0 ? -1 : 1;
        // Flags 0 to 9: one byte, dy only; (flag & 14) << 7 adds 0, 256, 512, 768 or 1024, so flag
        // 3 with byte 10 gives dy = +266.
        if (flag < 10)
        {
            byte b0 = glyph.Byte();
            dx = 0;
            dy = Sign(flag) * (((flag & 14) << 7) + b0);
        }
        else if (flag < 20)
        {
            // Flags 10 to 19: the same scheme for dx alone; subtraction binds tighter than &, so
            // the high part comes from flag - 10.
            byte b1 = glyph.Byte();
            dx = Sign(flag) * (((flag - 10 & 14) << 7) + b1);
            dy = 0;
        }
        else if (flag < 84)
        {
            // Flags 20 to 83: one byte split into nibbles, high for dx and low for dy, each plus 1
            // and a base of 0, 16, 32 or 48 from flag - 20; flag 20 with byte 0x21 gives dx = -3,
            // dy = -2.
            byte b = glyph.Byte();
            int base0 = flag - 20;
            dx = Sign(flag) * (1 + (base0 & 0x30) + (b >> 4));
            dy = Sign(flag >> 1) * (1 + ((base0 & 0x0C) << 2) + (b & 0x0F));
        }
        else if (flag < 120)
        {
            // Flags 84 to 119: two bytes, each plus 1 and a base of 0, 256 or 512; flag 97 gives
            // dx = 257 + b1 and dy = -(1 + b2).
            byte b1 = glyph.Byte();
            byte b2 = glyph.Byte();
            int base0 = flag - 84;
            dx = Sign(flag) * (1 + (base0 / 12 << 8) + b1);
            dy = Sign(flag >> 1) * (1 + (base0 % 12 >> 2 << 8) + b2);
        }
        else if (flag < 124)
        {
            // Flags 120 to 123: three bytes holding two 12-bit magnitudes, 0 to 4095 each.
            byte b1 = glyph.Byte();
            byte b2 = glyph.Byte();
            byte b3 = glyph.Byte();
            dx = Sign(flag) * ((b1 << 4) + (b2 >> 4));
            dy = Sign(flag >> 1) * (((b2 & 0x0F) << 8) + b3);
        }
        else
        {
            // Flags 124 to 127: two full 16-bit magnitudes in four bytes; the caller masks the
            // flag to seven bits, so nothing lies above this range.
            byte b1 = glyph.Byte();
            byte b2 = glyph.Byte();
            byte b3 = glyph.Byte();
            byte b4 = glyph.Byte();
            dx = Sign(flag) * ((b1 << 8) + b2);
            dy = Sign(flag >> 1) * ((b3 << 8) + b4);
        }
    }

    /// <summary>
    /// Requires a non-empty array; EmitSimpleGlyph calls it and Max only when there is at least one
    /// point.
    /// </summary>
    private static int Min(int[] values)
    {
        int m = values[0];
        foreach (int v in values)
        {
            if (v < m)
            {
                m = v;
            }
        }
        return m;
    }

    private static int Max(int[] values)
    {
        int m = values[0];
        foreach (int v in values)
        {
            if (v > m)
            {
                m = v;
            }
        }
        return m;
    }

    /// <summary>
    /// Big-endian, high byte first, as sfnt tables are stored.
    /// </summary>
    private static void WriteI16(MemoryStream s, short v)
    {
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }

    private static void WriteU16(MemoryStream s, ushort v)
    {
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }

    private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);

    private static uint U32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32BigEndian(s[at..]);

    /// <summary>
    /// The limit is the whole transformed buffer, which keeps the uint within int range; the exact
    /// fit of all streams together is checked by the caller.
    /// </summary>
    private static int StreamLength(ReadOnlySpan<byte> s, int at)
    {
        uint length = U32(s, at);
        if (length > (uint)s.Length)
        {
            throw new InvalidDataException("WOFF2: Teilstrom zu kurz.");
        }
        return (int)length;
    }

    /// <summary>Lesender Teilstrom (byte-, 255UInt16- oder geteilter Strom).</summary>
    private sealed class Reader
    {
        /// <summary>
        /// The whole transformed buffer; _pos and _end bound this reader's own slice of it.
        /// </summary>
        private readonly byte[] _data;
        private int _pos;
        private readonly int _end;

        public Reader(byte[] data, int start, int length)
        {
            _data = data;
            _pos = start;
            _end = start + length;
        }

        public int Remaining => _end - _pos;

        public byte Byte()
        {
            if (_pos >= _end)
            {
                throw new InvalidDataException("WOFF2: Teilstrom zu kurz.");
            }
            return _data[_pos++];
        }

        /// <summary>
        /// C# evaluates operands left to right, so the first byte read becomes the high byte.
        /// </summary>
        public int U16() => (Byte() << 8) | Byte();

        /// <summary>
        /// Returns a fresh copy of the next count bytes; a negative count or one reaching past the
        /// end throws.
        /// </summary>
        public byte[] Bytes(int count)
        {
            if (count < 0 || _pos + count > _end)
            {
                throw new InvalidDataException("WOFF2: Teilstrom zu kurz.");
            }
            var result = _data[_pos..(_pos + count)];
            _pos += count;
            return result;
        }

        /// <summary>255UInt16-Wert (W3C §5.1.2): Marker 253 = nächste 16 Bit, 254/255 = +506/+253 in einem Byte.</summary>
        public int Read255()
        {
            // Examples: 100 alone is 100; 255 then 10 is 263; 254 then 0 is 506; 253 then 0x01
            // 0x2C is 300.
            byte code = Byte();
            return code switch
            {
                253 => U16(),
                255 => Byte() + 253,
                254 => Byte() + 506,
                _ => code,
            };
        }
    }
}
