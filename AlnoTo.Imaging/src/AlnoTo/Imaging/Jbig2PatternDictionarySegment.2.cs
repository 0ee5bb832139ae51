/*
 * Reads and writes a pattern dictionary segment: a 7-byte header of flags, pattern width, pattern
 * height and a big-endian 32-bit grayMax, followed by the MQ-coded collective bitmap handled by
 * Jbig2PatternDictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Imaging;

public static class Jbig2PatternDictionarySegment
{
    public static IReadOnlyList<Jbig2Bitmap> Decode(ReadOnlySpan<byte> data)
    {
        if (data.Length < 7)
            throw new InvalidDataException("Muster-Dictionary-Segment: Kopf unvollstaendig.");

        // Bit 0 selects MMR, bits 1-2 the template.
        byte flags = data[0];
        bool mmr = (flags & 1) != 0;
        int template = (flags >> 1) & 3;

        if (mmr)
            throw new NotSupportedException("MMR-Muster-Dictionary noch nicht unterstuetzt.");

        // Single bytes, so pattern sizes run 0 to 255; zero is rejected later in Validate.
        int hdpw = data[1];
        int hdph = data[2];

        uint grayMaxUnsigned = ((uint)data[3] << 24) | ((uint)data[4] << 16) | ((uint)data[5] << 8) | data[6];

        // Checked while unsigned so a value with its top bit set cannot turn negative on the cast.
        if (grayMaxUnsigned > 65536)
            throw new InvalidDataException("Muster-Dictionary-Segment: unsinnige Musteranzahl.");

        int grayMax = (int)grayMaxUnsigned;
        var decoder = new MqDecoder(data.Slice(7).ToArray());

        return Jbig2PatternDictionary.Decode(decoder, hdpw, hdph, grayMax, template);
    }

    /// <summary>
    /// Segmentdaten ohne Segmentkopf.
    /// </summary>
    public static byte[] EncodeSegmentData(IReadOnlyList<Jbig2Bitmap> patterns, int template)
    {
        ArgumentNullException.ThrowIfNull(patterns);

        if (patterns.Count == 0)
            throw new ArgumentException("Es muss mindestens ein Muster geben.", nameof(patterns));

        var head = new List<byte>
        {
            (byte)((template & 3) << 1),
            (byte)patterns[0].Width,
            (byte)patterns[0].Height
        };

        // Writes the count minus one, matching grayMax in Decode; the sizes come from the first
        // pattern.
        uint grayMax = (uint)(patterns.Count - 1);
        head.Add((byte)(grayMax >> 24));
        head.Add((byte)(grayMax >> 16));
        head.Add((byte)(grayMax >> 8));
        head.Add((byte)grayMax);

        var enc = new MqEncoder();
        Jbig2PatternDictionary.Encode(enc, patterns, template);
        head.AddRange(Jbig2Encoder.FinishWithMarker(enc));

        return head.ToArray();
    }
}
