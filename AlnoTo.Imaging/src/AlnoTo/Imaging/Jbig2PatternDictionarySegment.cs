using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// JBIG2 pattern dictionary segment data: flags, HDPW, HDPH, a 32-bit GRAYMAX and the
/// arithmetic-coded collective bitmap handled by <see cref="Jbig2PatternDictionary"/>.
/// </summary>
public static class Jbig2PatternDictionarySegment {
    /// <summary>Segment body parser, then <see cref="Jbig2PatternDictionary.Decode"/> on the remainder.</summary>
    public static IReadOnlyList<Jbig2Bitmap> Decode(ReadOnlySpan<byte> data) {
        // The header is 7 bytes: flags, HDPW, HDPH and a 4-byte GRAYMAX. The arithmetic data
        // starts at offset 7 and may be empty.
        if (data.Length < 7) throw new InvalidDataException("Not enough data for a JBIG2 pattern dictionary segment header.");
        byte flags = data[0];
        bool mmr = (flags & 0x01) != 0;
        // Bit 0 is MMR, and bits 1-2 hold the generic region template.
        int template = (flags >> 1) & 0x03;
        if (mmr) throw new NotSupportedException("JBIG2 pattern dictionary in MMR form is not supported (JBIG2 spec 6.7.5 only drives its generic region decoder directly on arithmetic streams).");
        // HDPW and HDPH are one byte each. A zero is rejected later by ValidateDictionarySize.
        int hdpw = data[1];
        int hdph = data[2];
        // GRAYMAX is big-endian.
        uint grayMax = ((uint)data[3] << 24) | ((uint)data[4] << 16) | ((uint)data[5] << 8) | data[6];
        // The range is checked on the uint, so the cast to int below cannot produce a negative
        // value.
        if (grayMax > 65536u) throw new InvalidDataException("JBIG2 pattern dictionary GRAYMAX exceeds the spec's sanity limit.");
        MqDecoder decoder = new MqDecoder(data[7..].ToArray());
        return Jbig2PatternDictionary.Decode(decoder, hdpw, hdph, (int)grayMax, template);
    }

    /// <summary>
    /// Builds a complete pattern dictionary segment data part from a list of
    /// equally-sized patterns — HDPW/HDPH come from the patterns themselves, GRAYMAX is the last
    /// index (<c>patterns.Count - 1</c>). The ready-to-use counterpart to <see cref="Decode"/>.
    /// </summary>
    public static byte[] EncodeSegmentData(IReadOnlyList<Jbig2Bitmap> patterns, int template) {
        ArgumentNullException.ThrowIfNull(patterns);
        if (patterns.Count is 0) throw new ArgumentException("At least one pattern must be supplied.", nameof(patterns));
        // The MMR bit is always 0 here. HDPW and HDPH are written as one byte each, the same
        // widths Decode reads.
        List<byte> output = new List<byte> {
            (byte)((template & 0x03) << 1),
            (byte)patterns[0].Width,
            (byte)patterns[0].Height,
        };
        // GRAYMAX is written big-endian, mirroring Decode.
        uint grayMax = (uint)(patterns.Count - 1);
        output.Add((byte)(grayMax >> 24));
        output.Add((byte)(grayMax >> 16));
        output.Add((byte)(grayMax >> 8));
        output.Add((byte)grayMax);

        MqEncoder encoder = new MqEncoder();
        Jbig2PatternDictionary.Encode(encoder, patterns, template);
        // The coded bytes follow the 7-byte header, which is exactly where Decode starts its
        // decoder.
        output.AddRange(Jbig2Encoder.FinishMqData(encoder));
        return output.ToArray();
    }
}
