/*
 * Reads and writes the payload of a JBIG2 text region segment. Decoding reads the region info
 * header, then a 16-bit big-endian flags word and a 32-bit big-endian NUMINSTANCES. It rejects
 * MMR, refinement, a non-zero SBDSOFFSET, a combination operator other than OR and a non-default
 * context, then passes the remaining bytes to an MQ decoder for Jbig2TextRegion.Decode. Encoding
 * writes the same layout followed by the arithmetic-coded placements and a closing marker, so its
 * output is the kind of input Decode accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging;

public sealed record Jbig2TextRegionSegmentResult(Jbig2RegionSegmentInfo RegionInfo, Jbig2Bitmap Bitmap);

public static class Jbig2TextRegionSegment {
    public static Jbig2TextRegionSegmentResult Decode(
        ReadOnlySpan<byte> data,
        IReadOnlyList<Jbig2Bitmap> symbols) {
        ArgumentNullException.ThrowIfNull(symbols);

        int offset = 0;
        var regionInfo = Jbig2RegionSegmentInfo.Read(data, ref offset);

        // Six bytes must remain after the region info: two for the flags word and four for
        // NUMINSTANCES.
        if (offset + 2 + 4 > data.Length) {
            throw new InvalidDataException("JBIG2 text region segment is too short to contain text region segment flags and NUMINSTANCES.");
        }

        // Example: flags 0x0010 sets only bit 4, so refCorner is 1 and every other field is 0,
        // which passes every check below.
        int flags = (data[offset] << 8) | data[offset + 1];
        offset += 2;

        bool mmr      = (flags & 0x0001) != 0;
        bool refine   = (flags & 0x0002) != 0;
        int sbDsOffset = (flags >> 2) & 0x03;
        int refCorner = (flags >> 4) & 0x03;
        bool transposed = (flags & 0x0040) != 0;
        int go        = (flags >> 7) & 0x03;
        int wContext = (flags >> 10) & 0x1F;

        if (mmr) {
            throw new NotSupportedException("JBIG2 text region MMR coding is not supported by the decoder.");
        }

        if (refine) {
            throw new NotSupportedException("JBIG2 text region refinement is not supported by the decoder.");
        }

        if (sbDsOffset != 0) {
            throw new NotSupportedException(
                "JBIG2 text region uses a non-zero SBDSOFFSET, which is not supported.");
        }

        if (go != 0) {
            throw new NotSupportedException(
                "JBIG2 text region uses a combination operator other than Or (GO=0), which is not supported.");
        }

        if (wContext != 0) {
            throw new NotSupportedException(
                "JBIG2 text region uses a context formation other than Default (W=0), which is not supported.");
        }

        uint numInstances = ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        offset += 4;

        // Capping at 16,777,216 keeps the later cast to int non-negative.
        if (numInstances > 16777216u) {
            throw new InvalidDataException(
                "JBIG2 text region NUMINSTANCES exceeds the decoder ceiling.");
        }

        var p = new Jbig2TextRegionParameters(
            (int)regionInfo.Width,
            (int)regionInfo.Height,
            (int)numInstances,
            Jbig2TextRegion.SymCodeLen(symbols.Count),
            refCorner,
            transposed);

        // The decoder gets its own copy of every byte after NUMINSTANCES.
        var decoder = new MqDecoder(data[offset..].ToArray());
        var bitmap = Jbig2TextRegion.Decode(decoder, p, symbols);
        return new Jbig2TextRegionSegmentResult(regionInfo, bitmap);
    }

    /// <summary>Encodes a text region segment with default flags (arithmetic, TOPLEFT, no refinement/transpose).</summary>
    public static byte[] EncodeSegmentData(
        int width,
        int height,
        IReadOnlyList<Jbig2Bitmap> symbols,
        IReadOnlyList<(int Index, int X, int Y)> placements) {
        ArgumentNullException.ThrowIfNull(symbols);
        ArgumentNullException.ThrowIfNull(placements);

        var output = new List<byte>();
        WriteUint32((uint)width,  output);
        WriteUint32((uint)height, output);
        WriteUint32(0, output);
        WriteUint32(0, output);
        // This zero byte is the region info flags byte; the next two bytes form the big-endian
        // text region flags word.
        output.Add(0);
        output.Add(0);
        // The value 16 sets only bit 4, so Decode reads refCorner as 1 and all other fields as
        // zero, matching the refCorner of 1 given at the next parameters line.
        output.Add((byte)(16u | ((uint)0 << 4) | ((uint)0 << 7) | ((uint)0 << 10)));
        WriteUint32((uint)placements.Count, output);

        var encoder = new MqEncoder();
        // SymCodeLen gives the smallest bit count covering the symbol count: 5 symbols need 3
        // bits.
        var p = new Jbig2TextRegionParameters(width, height, placements.Count, Jbig2TextRegion.SymCodeLen(symbols.Count), 1, false);
        Jbig2TextRegion.Encode(encoder, p, symbols, placements);
        output.AddRange(Jbig2Encoder.FinishWithMarker(encoder));

        return output.ToArray();
    }

    /// <summary>
    /// Writes big-endian, the same order Decode uses to read NUMINSTANCES.
    /// </summary>
    private static void WriteUint32(uint value, List<byte> output) {
        output.Add((byte)(value >> 24));
        output.Add((byte)(value >> 16));
        output.Add((byte)(value >> 8));
        output.Add((byte)value);
    }
}
