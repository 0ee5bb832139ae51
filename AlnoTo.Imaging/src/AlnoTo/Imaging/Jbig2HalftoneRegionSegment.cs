/*
 * Parses a halftone region segment, decodes its region bitmap from the MQ stream that follows, and
 * writes the same layout back when encoding. The layout is region info, one flag byte, four
 * big-endian 32-bit grid fields, two 16-bit vectors, then the arithmetic-coded gray grid. Only the
 * non-MMR form without HENABLESKIP is handled, in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Imaging;

public sealed record Jbig2HalftoneRegionSegmentResult(Jbig2RegionSegmentInfo RegionInfo, Jbig2Bitmap Bitmap);

/// <summary>
/// Dekodiert ein Halftone-Region-Segment ohne MMR: die Grauwert-Ebenen kommen im MQ-Strom hinterher.
/// </summary>
public static class Jbig2HalftoneRegionSegment
{
    public static Jbig2HalftoneRegionSegmentResult Decode(ReadOnlySpan<byte> data, IReadOnlyList<Jbig2Bitmap> patterns)
    {
        ArgumentNullException.ThrowIfNull(patterns);

        int p = 0;
        var info = Jbig2RegionSegmentInfo.Read(data, ref p);

        // 21 bytes must follow the region info: one flag byte, four 4-byte grid fields and two
        // 2-byte vectors.
        if (p + 1 + 20 > data.Length)
            throw new InvalidDataException("Halftone-Region-Segment: Kopf unvollstaendig.");

        // Bit 0 is MMR, bits 1-2 the template, bit 3 skip, bits 4-6 the combination operator, bit
        // 7 the default pixel.
        byte flags = data[p++];
        bool mmr = (flags & 1) != 0;
        int template = (flags >> 1) & 3;
        bool skip = (flags & 8) != 0;
        int combOp = (flags >> 4) & 7;
        int defaultPixel = (flags >> 7) & 1;

        if (mmr) throw new NotSupportedException("MMR-Halftone-Region noch nicht unterstuetzt.");
        if (skip) throw new NotSupportedException("Halftone-Region mit HENABLESKIP noch nicht unterstuetzt.");

        // Read as signed, so a field with its top bit set turns negative; Validate rejects that
        // for the grid size but the grid origin may be negative.
        int gridWidth = ReadI32(data, ref p);
        int gridHeight = ReadI32(data, ref p);
        int gridX = ReadI32(data, ref p);
        int gridY = ReadI32(data, ref p);
        // The vectors are unsigned 16-bit, ranging 0 to 65535.
        int gridVectorX = (data[p] << 8) | data[p + 1];
        p += 2;
        int gridVectorY = (data[p] << 8) | data[p + 1];
        p += 2;

        var hp = new Jbig2HalftoneRegionParameters((int)info.Width, (int)info.Height,
            gridWidth, gridHeight, gridX, gridY, gridVectorX, gridVectorY, defaultPixel, combOp, template);

        // Everything after the grid fields is the MQ stream.
        var decoder = new MqDecoder(data.Slice(p).ToArray());
        var bitmap = Jbig2HalftoneRegion.Decode(decoder, hp, patterns);

        return new Jbig2HalftoneRegionSegmentResult(info, bitmap);
    }

    public static byte[] EncodeSegmentData(int regionX, int regionY, Jbig2HalftoneRegionParameters p,
        int patternCount, int[] grayValues)
    {
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(grayValues);

        var output = new List<byte>();

        void U32(uint v)
        {
            output.Add((byte)(v >> 24)); output.Add((byte)(v >> 16));
            output.Add((byte)(v >> 8)); output.Add((byte)v);
        }

        void U16(int v)
        {
            output.Add((byte)(v >> 8)); output.Add((byte)v);
        }

        // 1) Regioninformation
        U32((uint)p.Width);
        U32((uint)p.Height);
        U32((uint)regionX);
        U32((uint)regionY);
        output.Add(0);      // Compose = OR

        // 2) Flags
        byte flags = (byte)(((p.Template & 3) << 1)
            | ((p.CombinationOperator & 7) << 4)
            | ((p.DefaultPixel & 1) << 7));
        output.Add(flags);

        // 3) Grid
        U32((uint)p.GridWidth);
        U32((uint)p.GridHeight);
        U32((uint)p.GridX);
        U32((uint)p.GridY);
        U16(p.GridVectorX);
        U16(p.GridVectorY);

        // 4) MQ-Strom mit Marker-Nachlauf
        var enc = new MqEncoder();
        Jbig2HalftoneRegion.Encode(enc, p, patternCount, grayValues);
        output.AddRange(Jbig2Encoder.FinishWithMarker(enc));

        return output.ToArray();
    }

    /// <summary>
    /// Reads a big-endian signed 32-bit value and advances p by four; bounds rest on the length
    /// check in Decode.
    /// </summary>
    private static int ReadI32(ReadOnlySpan<byte> data, ref int p)
    {
        int v = (data[p] << 24) | (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3];
        p += 4;
        return v;
    }
}
