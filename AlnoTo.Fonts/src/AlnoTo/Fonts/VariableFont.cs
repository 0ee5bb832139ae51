/*
 * Reads a variable font's fvar axes and named instances and turns it into a static font. User
 * coordinates are converted to normalized values in three steps: clamp and scale against each
 * axis's min, default and max, then apply the avar segment maps, then round to F2DOT14 steps.
 * NormalizeCoords and InstantiateCore both use that conversion. For glyf outlines, gvar deltas are
 * applied to every glyph first. After that, glyphs flagged IsRaw get their bounds recomputed from
 * their already-moved components, and the font is rebuilt from the new glyph blobs and metrics.
 * CFF2 outlines are passed to Cff2Instancer instead.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>A design axis of a variable font.</summary>
public readonly record struct VariationAxis(string Tag, double Min, double Default, double Max);

/// <summary>A named instance: a point in design space with a display name.</summary>
public readonly record struct NamedInstance(string Name, IReadOnlyDictionary<string, double> Coordinates);

/// <summary>
/// Reads the variation axes of a variable font (gvar / avar / fvar tables).
/// </summary>
public static class VariableFont
{
    /// <summary>True when the font bytes hold a variable font.</summary>
    public static bool IsVariable(ReadOnlyMemory<byte> fontBytes) => IsVariable(TrueTypeFont.Parse(fontBytes));

    /// <summary>Returns the design axes of a variable font; empty for a non-variable font.</summary>
    public static IReadOnlyList<VariationAxis> Axes(ReadOnlyMemory<byte> fontBytes) => Axes(TrueTypeFont.Parse(fontBytes));

    /// <summary>Produces a static font at the given design coordinates (missing axes default).</summary>
    public static byte[] Instantiate(ReadOnlyMemory<byte> fontBytes, IReadOnlyDictionary<string, double> userCoords)
        => Instantiate(TrueTypeFont.Parse(fontBytes), userCoords);

    /// <summary>True when the font has an 'fvar' table.</summary>
    public static bool IsVariable(TrueTypeFont font)
        => font.TryGetTable("fvar", out var fvar, out _) && fvar >= 0;

    /// <summary>The variable font's design axes, in declaration order; empty for a static font.</summary>
    public static IReadOnlyList<VariationAxis> Axes(TrueTypeFont font)
    {
        var result = new List<VariationAxis>();
        var span = font.Bytes.Span;
        if (!font.TryGetTable("fvar", out int fvar, out _) || fvar < 0)
            return result;

        // In the fvar header, the axis array offset is at +4 (relative to the table start), the
        // axis count at +8 and the record size at +10. Using the stored size lets the reader step
        // past records longer than it expects.
        int axisStart = fvar + BE16(span, fvar + 4);
        ushort axisCount = BE16(span, fvar + 8);
        ushort axisSize = BE16(span, fvar + 10);
        for (int i = 0; i < axisCount; i++)
        {
            int pos = axisStart + i * axisSize;
            // Each record holds a 4-byte ASCII tag followed by three 16.16 fixed values: min,
            // default and max.
            string tag = Encoding.ASCII.GetString(span.Slice(pos, 4));
            result.Add(new VariationAxis(tag, Fixed(span, pos + 4), Fixed(span, pos + 8), Fixed(span, pos + 12)));
        }
        return result;
    }

    /// <summary>
    /// Produces a static font whose outlines are the variable font at the given design coordinates.
    /// Axes missing from <paramref name="userCoords"/> take their default.
    /// </summary>
    public static byte[] Instantiate(TrueTypeFont font, IReadOnlyDictionary<string, double> userCoords)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(userCoords);
        // CFF2 fonts return directly, so their errors are not wrapped into InvalidDataException by
        // the catch below.
        if (font.HasCff2Outlines)
            return Cff2Instancer.InstantiateToStaticOtf(font, userCoords);
        try
        {
            return InstantiateCore(font, userCoords);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            throw new InvalidDataException("Invalid font data.", ex);
        }
    }

    private static byte[] InstantiateCore(TrueTypeFont font, IReadOnlyDictionary<string, double> userCoords)
    {
        var span = font.Bytes.Span;
        var axes = Axes(font);
        // All three are required: axes, a gvar table at a non-negative offset, and a glyf table. A
        // CFF-only or static font is rejected here.
        if (axes.Count == 0 || !font.TryGetTable("gvar", out int gvar, out _) || gvar < 0
            || !font.TryGetTable("glyf", out _, out _))
        {
            throw new InvalidDataException("Not a variable TrueType font.");
        }

        double[] norm = new double[axes.Count];
        for (int a = 0; a < axes.Count; a++)
        {
            // An axis missing from userCoords takes its default, which normalizes to exactly 0.
            double user = userCoords.TryGetValue(axes[a].Tag, out double v) ? v : axes[a].Default;
            norm[a] = NormalizeAxis(axes[a], user);
        }

        ApplyAvar(font, norm);
        for (int a = 0; a < norm.Length; a++)
            norm[a] = Math.Round(norm[a] * 16384d) / 16384d; // match the deltas' F2DOT14 pipeline

        var rebuilder = new FontRebuilder(font);
        // The table receives the same axis count and glyph count as the loop below, so the
        // per-glyph deltas line up with the norm array.
        var table = new GlyphVariationTable(span, gvar, axes.Count, rebuilder.GlyphCount);
        int glyphCount = rebuilder.GlyphCount;
        var glyfs = new Glyph[glyphCount];
        int[] advance = new int[glyphCount];
        int[] lsb = new int[glyphCount];
        // The first pass applies deltas to every glyph. It must finish before the composite pass,
        // which reads the children's moved coordinates.
        for (int g = 0; g < glyphCount; g++)
        {
            var glyph = rebuilder.GetGlyph(g);
            glyfs[g] = glyph;
            advance[g] = rebuilder.GetAdvanceWidth(g);
            lsb[g] = rebuilder.GetLeftSideBearing(g);
            var (dx, dy) = table.ComputeDeltas(g, norm, glyph);
            glyph.ApplyDeltas(dx, dy);
            // Refresh the advance and LSB from the adjusted outline.
            int last = glyph.PointCount;
            // The two entries after the outline points are taken as phantom points, and their
            // x-distance becomes the new advance. For example, 0 and 512 give an advance of 512.
            advance[g] = glyph.xCoords[last + 1] - glyph.xCoords[last];
            // Here the LSB is only recomputed for simple outlines. IsRaw glyphs get theirs in the
            // next loop, and IsCompact glyphs keep the original value.
            if (!glyph.IsRaw && !glyph.IsCompact)
                lsb[g] = glyph.MinXCoordinate - glyph.xCoords[last];
        }

        // Composite children were deltaed too - re-derive parent bboxes.
        for (int g = 0; g < glyphCount; g++)
        {
            if (!glyfs[g].IsRaw)
                continue;
            var bounds = new GlyphPointSink();
            // The walk starts from the identity transform: a=d=1, b=c=0 and e=f=0.
            GetCompositeBounds(g, glyfs, 1.0, 0.0, 0.0, 1.0, 0.0, 0.0, bounds, 0);
            if (bounds.hasPoints)
            {
                glyfs[g].SetBounds(bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);
                // The LSB is measured from the rebuilt bounds to the first phantom point, the same
                // rule used for simple glyphs above.
                lsb[g] = bounds.MinX - glyfs[g].xCoords[glyfs[g].PointCount];
            }
        }

        byte[][] blobs = new byte[glyphCount][];
        for (int g = 0; g < glyphCount; g++)
            blobs[g] = glyfs[g].IsCompact ? [] : glyfs[g].ToBytes();
        return rebuilder.BuildFont(blobs, advance, lsb);
    }

    /// <summary>
    /// Collects the transformed points of a glyph and everything it references into bounds. The
    /// affine transform maps a point (x, y) to (a·x + b·y + e, c·x + d·y + f).
    /// </summary>
    private static void GetCompositeBounds(
        int current, Glyph[] glyfs,
        double a, double b, double c, double d, double e, double f,
        GlyphPointSink bounds, int depth)
    {
        // Out-of-range glyph indices and nesting deeper than 8 levels add nothing, which keeps
        // reference cycles from recursing forever.
        if (current < 0 || current >= glyfs.Length || depth > 8)
            return;
        var glyph = glyfs[current];
        if (glyph.IsCompact)
            return;

        if (!glyph.IsRaw)
        {
            for (int p = 0; p < glyph.PointCount; p++)
            {
                double x = glyph.xCoords[p];
                double y = glyph.yCoords[p];
                bounds.AddPoint(a * x + b * y + e, c * x + d * y + f);
            }
            return;
        }

        // Points already placed by earlier components, in order, so that point-matching arguments
        // can index into them.
        var previous = new List<(double X, double Y)>();
        foreach (var comp in glyph.EnumerateSamples())
        {
            double xx = comp.ScaleX;
            double xy = comp.SkewX;
            double yx = comp.SkewY;
            double yy = comp.ScaleY;
            double dx = comp.HasPositionDeltas ? comp.X : 0d;
            double dy = comp.HasPositionDeltas ? comp.Y : 0d;
            // These lines combine the parent transform with the component's own matrix and offset.
            // For example, a parent scale of 2 and a component offset of dx=10 give ce = 2·10 + e.
            double ca = a * xx + b * xy;
            double cb = a * yx + b * yy;
            double cc = c * xx + d * xy;
            double cd = c * yx + d * yy;
            double ce = a * dx + b * dy + e;
            double cf = c * dx + d * dy + f;

            var child = new GlyphPointSink();
            GetCompositeBounds(comp.GlyphIndex, glyfs, ca, cb, cc, cd, ce, cf, child, depth + 1);

            double parentXOffset = 0d;
            double parentYOffset = 0d;
            if (!comp.HasPositionDeltas)
            {
                // Without position deltas, X and Y are point numbers rather than offsets: one byte
                // each, or unsigned 16-bit values when HasWideArgs is set.
                int parentPoint = comp.HasWideArgs ? (ushort)comp.X : (byte)comp.X;
                int childPoint = comp.HasWideArgs ? (ushort)comp.Y : (byte)comp.Y;
                // An index that is out of range leaves the offset at zero instead of failing.
                if (parentPoint < previous.Count && childPoint < child.Points.Count)
                {
                    parentXOffset = previous[parentPoint].X - child.Points[childPoint].X;
                    parentYOffset = previous[parentPoint].Y - child.Points[childPoint].Y;
                }
            }

            // The offset is added after the child's points have been transformed, so each placed
            // point feeds both the bounds and later point matching.
            foreach (var point in child.Points)
            {
                double x = point.X + parentXOffset;
                double y = point.Y + parentYOffset;
                bounds.AddPoint(x, y);
                previous.Add((x, y));
            }
        }
    }

    /// <summary>Reads the avar segment maps and applies them to normalized coordinates.</summary>
    private static void ApplyAvar(TrueTypeFont font, double[] norm)
    {
        var maps = ReadAvarMaps(font);
        for (int a = 0; a < maps.Count && a < norm.Length; a++)
        {
            // A map with fewer than two entries cannot interpolate, so that axis is left as it is.
            if (maps[a].from.Length >= 2)
                norm[a] = MapAxis(maps[a].from, maps[a].to, norm[a]);
        }
    }

    /// <summary>Returns every avar axis map as normalized from/to F2DOT14 arrays.</summary>
    internal static IReadOnlyList<(double[] from, double[] to)> ReadAvarMaps(TrueTypeFont font)
    {
        var span = font.Bytes.Span;
        var maps = new List<(double[], double[])>();
        if (!font.TryGetTable("avar", out int avar, out _) || avar < 0)
            return maps;
        // In avar, the axis count is at +6 and the per-axis segment maps start at +8. Each map
        // holds a pair count followed by pairs of F2DOT14 values.
        ushort axisCount = BE16(span, avar + 6);
        int pos = avar + 8;
        for (int a = 0; a < axisCount; a++)
        {
            ushort count = BE16(span, pos);
            pos += 2;
            var from = new double[count];
            var to = new double[count];
            for (int i = 0; i < count; i++)
            {
                // F2DOT14 is a signed 16-bit value divided by 16384, so 0x4000 reads as 1.0 and
                // 0xC000 as -1.0.
                from[i] = (short)BE16(span, pos) / 16384d;
                to[i] = (short)BE16(span, pos + 2) / 16384d;
                pos += 4;
            }
            maps.Add((from, to));
        }
        return maps;
    }

    /// <summary>
    /// This is piecewise-linear interpolation. With from [-1,0,0.5,1], to [-1,0,0.8,1] and v=0.25,
    /// the segment is i=2 and t=0.5, giving 0.4.
    /// </summary>
    private static double MapAxis(double[] from, double[] to, double v)
    {
        // Values beyond either end are clamped to the first or last target.
        if (v <= from[0]) return to[0];
        if (v >= from[from.Length - 1]) return to[to.Length - 1];
        for (int i = 1; i < from.Length; i++)
        {
            if (v <= from[i])
            {
                double span = from[i] - from[i - 1];
                // When two from-values are equal, the upper target is returned to avoid dividing
                // by zero.
                if (span == 0) return to[i];
                double t = (v - from[i - 1]) / span;
                return to[i - 1] + t * (to[i] - to[i - 1]);
            }
        }
        return to[to.Length - 1];
    }

    /// <summary>Converts user coordinates to normalized [-1,1] fvar coordinates.</summary>
    public static double[] NormalizeCoords(TrueTypeFont font, IReadOnlyDictionary<string, double> userCoords)
    {
        // This follows the same steps as InstantiateCore, so callers get exactly the coordinates
        // the deltas are evaluated at.
        var axes = Axes(font);
        var norm = new double[axes.Count];
        for (int a = 0; a < axes.Count; a++)
        {
            double user = userCoords.TryGetValue(axes[a].Tag, out double v) ? v : axes[a].Default;
            norm[a] = NormalizeAxis(axes[a], user);
        }
        ApplyAvar(font, norm);
        for (int a = 0; a < norm.Length; a++)
            norm[a] = Math.Round(norm[a] * 16384d) / 16384d;
        return norm;
    }

    /// <summary>
    /// The two sides of the default are scaled separately. With min 100, default 400 and max 900:
    /// 650 maps to 0.5, 250 to -0.5, and 1000 is clamped to 900 and maps to 1.
    /// </summary>
    private static double NormalizeAxis(VariationAxis axis, double v)
    {
        double clamped = Math.Clamp(v, axis.Min, axis.Max);
        if (clamped == axis.Default) return 0;
        return clamped < axis.Default
            ? -(axis.Default - clamped) / (axis.Default - axis.Min)
            : (clamped - axis.Default) / (axis.Max - axis.Default);
    }

    #region Named instances

    /// <summary>The font's named instances (design-space points with display names), in fvar order.</summary>
    public static IReadOnlyList<NamedInstance> NamedInstances(ReadOnlyMemory<byte> fontBytes)
        => NamedInstances(TrueTypeFont.Parse(fontBytes));

    /// <summary>The font's named instances (design-space points with display names), in fvar order.</summary>
    public static IReadOnlyList<NamedInstance> NamedInstances(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        var result = new List<NamedInstance>();
        if (!font.TryGetTable("fvar", out int fvar, out _) || fvar < 0) return result;

        var span = font.Bytes.Span;
        var axes = Axes(font);
        if (axes.Count == 0) return result; // without axes the points are meaningless

        try
        {
            // These are the same fvar header fields as in Axes, plus the instance count at +12 and
            // the instance record size at +14.
            int axisStart = fvar + BE16(span, fvar + 4);
            ushort axisCount = BE16(span, fvar + 8);
            ushort axisSize = BE16(span, fvar + 10);
            ushort instanceCount = BE16(span, fvar + 12);
            ushort instanceSize = BE16(span, fvar + 14);
            if (axisCount != axes.Count) return result;

            // Instance records follow directly after the last axis record.
            int posArrayStart = axisStart + axisCount * axisSize;
            for (int i = 0; i < instanceCount; i++)
            {
                int pos = posArrayStart + i * instanceSize;
                // 2 subfamily + flags, then one coordinate per axis.
                if (pos + 4 + axisCount * 4 > span.Length) break;

                // The first field is the name ID of the subfamily name. The 2-byte flags field is
                // skipped, and coordinates start at +4.
                ushort subfamilyId = BE16(span, pos);
                var coords = new Dictionary<string, double>(axisCount);
                for (int a = 0; a < axisCount; a++)
                    coords[axes[a].Tag] = Fixed(span, pos + 4 + a * 4);

                // If the name lookup yields nothing, the instance is still listed, with an empty
                // name.
                string name = font.ReadNameRecord(subfamilyId) ?? string.Empty;
                result.Add(new NamedInstance(name, coords));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            // On these read errors the instances collected so far are returned instead of
            // throwing.
            return result;
        }

        return result;
    }

    #endregion

    /// <summary>
    /// Reads a signed 16.16 fixed value. For example, 0x00640000 / 65536 gives 100.0.
    /// </summary>
    private static double Fixed(ReadOnlySpan<byte> span, int pos)
        => BinaryPrimitives.ReadInt32BigEndian(span.Slice(pos)) / 65536d;

    private static ushort BE16(ReadOnlySpan<byte> span, int pos)
        => BinaryPrimitives.ReadUInt16BigEndian(span.Slice(pos));

    /// <summary>
    /// Gathers transformed points and their running bounding box. The point list is kept so that
    /// parent glyphs can do point matching.
    /// </summary>
    private sealed class GlyphPointSink
    {
        public bool hasPoints;
        private double minX;
        private double minY;
        private double maxX;
        private double maxY;

        /// <summary>
        /// The bounds are rounded with Glyph.Round. They stay at 0 until a point is added, so
        /// callers check hasPoints first.
        /// </summary>
        public int MinX => Glyph.Round(minX);
        public int MinY => Glyph.Round(minY);
        public int MaxX => Glyph.Round(maxX);
        public int MaxY => Glyph.Round(maxY);

        public List<(double X, double Y)> Points { get; } = [];

        public void AddPoint(double x, double y)
        {
            Points.Add((x, y));
            // The first point seeds all four extremes, so the box never includes a spurious
            // origin.
            if (!hasPoints)
            {
                minX = maxX = x;
                minY = maxY = y;
                hasPoints = true;
                return;
            }

            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }
    }
}
