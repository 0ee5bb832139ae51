using System.Buffers.Binary;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>Interprets a CFF2 table to produce instantiated glyph outlines.</summary>
public static class Cff2Instancer
{
    /// <summary>
    /// Instantiates all glyphs in a CFF2 font at the given user-space variation coordinates.
    /// </summary>
    public static Cff2InstanceResult Instantiate(TrueTypeFont font, IReadOnlyDictionary<string, double> userCoords)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(userCoords);

        if (!font.TryGetTable("CFF2", out int off, out int len) || off < 0)
            throw new InvalidDataException("Font has no CFF2 table");
        var span = font.Bytes.Span;
        if (off + len > span.Length) throw new InvalidDataException("CFF2 table extends beyond font data");
        var table = span.Slice(off, len).ToArray();

        var axes = VariableFont.Axes(font);
        var normCoords = NormalizeCoords(font, axes, userCoords);

        var cff = VariationStore.Parse(table);
        var variationStore = cff.VariationRegions.Parse(normCoords);

        var glyphs = new List<Cff2GlyphOutline>(cff.CharStringRanges.Count);
        for (int g = 0; g < cff.CharStringRanges.Count; g++)
        {
            // Each glyph needs a fresh interpreter because pen position, stack, hint count and the
            // endchar flag are per glyph.
            var drawer = new Cff2GlyphInterpreter(table, cff, variationStore);
            glyphs.Add(drawer.BuildOutline(g));
        }
        return new Cff2InstanceResult(glyphs);
    }

    /// <summary>
    /// Instantiates a CFF2 font at the given user-space variation coordinates and
    /// writes the result as a static OpenType font.
    /// </summary>
    public static byte[] InstantiateToStaticOtf(TrueTypeFont font, IReadOnlyDictionary<string, double> userCoords)
    {
        var result = Instantiate(font, userCoords);
        return Cff2OpenTypeWriter.BuildFont(font, result);
    }

    // Maps a user coordinate linearly to the normalized [-1, 1] range.
    private static double NormalizeAxis(VariationAxis axis, double user)
    {
        // Example with min 100, default 400 and max 900: 250 gives -0.5, 650 gives 0.5, and 1000
        // is clamped and gives 1.
        user = Math.Clamp(user, axis.Min, axis.Max);
        // A side with zero width maps to 0, avoiding division by zero.
        if (user < axis.Default) return axis.Default != axis.Min ? -(axis.Default - user) / (axis.Default - axis.Min) : 0;
        if (user > axis.Default) return axis.Max != axis.Default ? (user - axis.Default) / (axis.Max - axis.Default) : 0;
        return 0;
    }

    // Normalizes each axis, then maps the results through the avar segment maps.
    private static double[] NormalizeCoords(TrueTypeFont font, IReadOnlyList<VariationAxis> axes, IReadOnlyDictionary<string, double> userCoords)
    {
        var coords = new double[axes.Count];
        for (int i = 0; i < axes.Count; i++)
        {
            // Axes missing from userCoords use their default, which normalizes to 0.
            double user = userCoords.TryGetValue(axes[i].Tag, out var v) ? v : axes[i].Default;
            coords[i] = NormalizeAxis(axes[i], user);
        }
        ApplyAvarSegmentMaps(font, coords);
        return coords;
    }

    // Full avar segment-map interpolation per the OpenType spec.
    private static void ApplyAvarSegmentMaps(TrueTypeFont font, double[] coords)
    {
        // Without an avar table the coordinates stay linear.
        if (!font.TryGetTable("avar", out int off, out int len) || off < 0) return;
        var span = font.Bytes.Span;
        if (off + 8 > span.Length) return;

        // The axis count follows the version and reserved fields, and maps start after the 8-byte
        // header.
        ushort axisCount16 = ReadUInt16(span, off + 6);
        int p = off + 8;

        // Segment maps are read in axis order, and maps beyond the font's axis count are ignored.
        for (int ax = 0; ax < axisCount16 && ax < coords.Length; ax++)
        {
            // Truncated data stops mapping; axes already mapped keep their values and the rest
            // stay unmapped.
            if (p + 2 > span.Length) return;
            int pairCount = ReadUInt16(span, p); p += 2;
            var fromCoords = new List<double>();
            var toCoords = new List<double>();
            for (int i = 0; i < pairCount; i++)
            {
                if (p + 4 > span.Length) return;
                fromCoords.Add(ReadF2Dot14(span, p));
                toCoords.Add(ReadF2Dot14(span, p + 2));
                p += 4;
            }
            coords[ax] = SegmentMap(coords[ax], fromCoords, toCoords);
        }
    }

    // Per OpenType spec: for input i, find the last fromCoord <= i and
    // the first fromCoord >= i; if equal, output equals that toCoord;
    // otherwise linearly interpolate between the bracketing pair.
    private static double SegmentMap(double value, List<double> from, List<double> to)
    {
        if (from.Count == 0) return value;
        for (int i = 0; i < from.Count; i++)
        {
            double cur = from[i];
            if (Math.Abs(value - cur) < 1e-9) return to[i];
            if (value < cur)
            {
                // Values below the first from-coordinate pass through unchanged, and values above
                // the last map to the last to-coordinate.
                if (i == 0) return value;
                double prev = from[i - 1];
                // With from [-1,0,0.5,1], to [-1,0,0.8,1] and value 0.25, t is 0.5 and the result
                // is 0.4.
                double t = (value - prev) / (cur - prev);
                return to[i - 1] + t * (to[i] - to[i - 1]);
            }
        }
        return to[^1];
    }

    internal static ushort ReadUInt16(ReadOnlySpan<byte> span, int offset) => BinaryPrimitives.ReadUInt16BigEndian(span[offset..]);
    internal static uint ReadUInt32(ReadOnlySpan<byte> span, int offset) => BinaryPrimitives.ReadUInt32BigEndian(span[offset..]);
    /// <summary>
    /// 16384 is 1.0; e.g. 0x2000 gives 0.5 and 0xC000 gives -1.0.
    /// </summary>
    internal static double ReadF2Dot14(ReadOnlySpan<byte> span, int offset) =>
        BinaryPrimitives.ReadInt16BigEndian(span[offset..]) / 16384.0;
}

/// <summary>Result of instantiating a CFF2 variable font at specific coordinates.</summary>
public sealed record Cff2InstanceResult(IReadOnlyList<Cff2GlyphOutline> Glyphs);
