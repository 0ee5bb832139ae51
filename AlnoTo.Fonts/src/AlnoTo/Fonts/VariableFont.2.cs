/*
 * Reads the axes and named instances of a variable OpenType font from its fvar table, and turns
 * user axis values into normalized coordinates. Each value is clamped, mapped to −1…1 around the
 * axis default, reshaped by the avar segment maps and rounded to 1/16384. For glyf-based fonts,
 * Instantiate applies each glyph's gvar deltas at those coordinates, takes new advances and side
 * bearings from the moved phantom points, rebuilds composite bounds from the already deformed
 * components and passes the re-encoded glyphs to the glyf rebuild. CFF2 fonts go to a separate
 * instancer. Each overload that takes raw bytes parses the font and delegates to the overload that
 * takes a parsed TrueTypeFont.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>Eine Variationsachse einer variablen Schrift (z. B. Weight, wdth, opsz, slnt).</summary>
/// <param name="Tag">Die vierstellige Achsenkennung.</param>
/// <param name="Min">Der kleinste zulaessige Wert.</param>
/// <param name="Default">Der Standardwert.</param>
/// <param name="Max">Der groesste zulaessige Wert.</param>
public readonly record struct VariationAxis(string Tag, double Min, double Default, double Max);

/// <summary>Eine benannte Instanz einer variablen Schrift (eine vordefinierte Einstellung, z. B. „Bold").</summary>
/// <param name="Name">Der Anzeigename (aus der Namenstabelle).</param>
/// <param name="Coordinates">Die Benutzerkoordinaten je Achsenkennung.</param>
public readonly record struct NamedInstance(string Name, IReadOnlyDictionary<string, double> Coordinates);

/// <summary>Hilfen fuer variable Schriften (OpenType/CFF2).</summary>
public static class VariableFont
{
    /// <summary>Prueft, ob eine Schrift variabel ist (eine <c>fvar</c>-Tabelle hat).</summary>
    /// <param name="fontBytes">Die Schriftdaten.</param>
    public static bool IsVariable(ReadOnlyMemory<byte> fontBytes)
        => IsVariable(TrueTypeFont.Parse(fontBytes));

    /// <summary>Liest die Variationsachsen der Schrift.</summary>
    /// <param name="fontBytes">Die Schriftdaten.</param>
    public static IReadOnlyList<VariationAxis> Axes(ReadOnlyMemory<byte> fontBytes)
        => Axes(TrueTypeFont.Parse(fontBytes));

    /// <summary>
    /// Instanziert eine variable Schrift an den gegebenen Benutzerkoordinaten – ergebnis ist eine
    /// statische Schrift mit eingebackenen Glyphenverlaeufen (die <c>gvar</c>-Variation ist entfernt).
    /// </summary>
    /// <param name="fontBytes">Die variable Schrift.</param>
    /// <param name="userCoords">Achsenwerte (z. B. <c>wght=700</c>); fehlende Achsen bleiben im Standard.</param>
    public static byte[] Instantiate(ReadOnlyMemory<byte> fontBytes, IReadOnlyDictionary<string, double> userCoords)
        => Instantiate(TrueTypeFont.Parse(fontBytes), userCoords);

    /// <summary>Wie <see cref="IsVariable(ReadOnlyMemory{byte})"/>.</summary>
    /// <param name="font">Die bereits geparste Schrift.</param>
    public static bool IsVariable(TrueTypeFont font)
        => font.TryGetTable("fvar", out int off, out _) && off >= 0;

    /// <summary>Wie <see cref="Axes(ReadOnlyMemory{byte})"/>.</summary>
    /// <param name="font">Die bereits geparste Schrift.</param>
    public static IReadOnlyList<VariationAxis> Axes(TrueTypeFont font)
    {
        // An empty list is returned when there is no fvar table, so a static font simply reports
        // zero axes.
        var axes = new List<VariationAxis>();
        ReadOnlySpan<byte> t = font.Bytes.Span;
        if (!font.TryGetTable("fvar", out int fvarOff, out _) || fvarOff < 0)
            return axes;
        int start = fvarOff;
        // The fvar header fields sit at fixed offsets from the table start: +4 is the axis array
        // offset relative to the table, +8 the axis count and +10 the record size, which is used
        // as the stride so that larger records are stepped over.
        int dataOffset = start + U16(t, start + 4);
        ushort axisCount = U16(t, start + 8);
        ushort axisSize = U16(t, start + 10);
        for (int i = 0; i < axisCount; i++)
        {
            int p = dataOffset + i * axisSize;
            // Each axis record starts with a four-byte ASCII tag, followed by minimum, default and
            // maximum as 16.16 fixed values at +4, +8 and +12.
            string tag = Encoding.ASCII.GetString(t.Slice(p, 4));
            axes.Add(new VariationAxis(tag,
                Fixed(t, p + 4), Fixed(t, p + 8), Fixed(t, p + 12)));
        }
        return axes;
    }

    /// <summary>Wie <see cref="Instantiate(ReadOnlyMemory{byte}, IReadOnlyDictionary{string, double})"/>.</summary>
    /// <param name="font">Die bereits geparste Schrift.</param>
    /// <param name="userCoords">Die Benutzerkoordinaten.</param>
    public static byte[] Instantiate(TrueTypeFont font, IReadOnlyDictionary<string, double> userCoords)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(userCoords);

        // CFF2-Schriften (OpenType-fvar-Variation ueber den CFF2-Charstring-Interpreter):
        if (font.HasCff2Outlines)
            return Cff2Instancer.InstantiateToStaticOtf(font, userCoords);

        // Reads past the end of truncated glyf or gvar data surface as IndexOutOfRangeException or
        // ArgumentOutOfRangeException from span slicing. They are rethrown as InvalidDataException
        // with the original as the inner exception, while other exceptions pass through unchanged.
        try
        {
            return InstantiateCore(font, userCoords);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            throw new InvalidDataException("Die Variationsdaten (glyf/gvar) der Schrift sind abgeschnitten oder beschaedigt.", ex);
        }
    }

    private static byte[] InstantiateCore(TrueTypeFont font, IReadOnlyDictionary<string, double> userCoords)
    {
        ReadOnlySpan<byte> t = font.Bytes.Span;
        IReadOnlyList<VariationAxis> axes = Axes(font);
        // Both gvar and glyf are required because the deltas move TrueType outline points; an fvar
        // without axes is rejected the same way.
        if (axes.Count == 0 || !font.TryGetTable("gvar", out int gvarOff, out _) || gvarOff < 0
            || !font.TryGetTable("glyf", out _, out _))
            throw new InvalidDataException("Keine instanzierbare Variable Font (fvar/gvar/glyf noetig).");

        // 1) Benutzerkoordinaten → normalisierte Koordinaten je Achse.
        var normalized = new double[axes.Count];
        for (int a = 0; a < axes.Count; a++)
        {
            // An axis missing from userCoords takes its default, which normalizes to 0 and so adds
            // no variation; keys that match no axis tag are ignored.
            double user = userCoords.TryGetValue(axes[a].Tag, out double v) ? v : axes[a].Default;
            normalized[a] = Normalize(axes[a], user);
        }

        // 2) avar – Achsenkrümmung (segmentweise Neuverteilung der normalisierten Koordinaten).
        ApplyAvar(font, normalized);

        // 3) Alle Koordinaten auf 2^-14 quantisieren.
        for (int a = 0; a < normalized.Length; a++)
            normalized[a] = Math.Round(normalized[a] * 16384.0) / 16384.0;

        var glyf = new GlyfReader(font);
        // The gvar reader receives the axis count and the glyph count taken from glyf, so both
        // tables are indexed over the same glyph range.
        var gvar = new GvarReader(t, gvarOff, axes.Count, glyf.GlyphCount);
        int glyphCount = glyf.GlyphCount;
        var glyphs = new MutableGlyph[glyphCount];
        var advances = new int[glyphCount];
        var lsbs = new int[glyphCount];

        // 4) Je Glyph: Punkte laden, Verlaufswerte addieren, Metriken aus phantom-Punkten, Eintrag neu codieren.
        for (int gid = 0; gid < glyphCount; gid++)
        {
            var g = glyf.Read(gid);
            glyphs[gid] = g;
            // Advance and side bearing start from the stored metrics. The advance is always
            // replaced below, while the side bearing is replaced only for simple non-empty glyphs
            // here and for composites with points in the second pass, so empty glyphs keep the
            // stored value.
            advances[gid] = glyf.AdvanceWidth(gid);
            lsbs[gid] = glyf.LeftSideBearing(gid);
            (double[] dx, double[] dy) = gvar.ComputeDeltas(gid, normalized, g);
            g.ApplyDeltas(dx, dy);

            int n = g.PointCount;
            // The two entries after the real points are the left and right phantom points, and
            // their x difference after deltas is the new advance. For example, phantoms at 0 and
            // 600 moved by −5 and +20 give 620 − (−5) = 625.
            advances[gid] = g.X[n + 1] - g.X[n];
            if (!g.IsComposite && !g.IsEmpty)
                lsbs[gid] = g.MinContourX() - g.X[n];
        }

        // 5) Zusammengesetzte Glyphen: Begrenzungsrahmen aus den transformierten, bereits verformten
        // Teilglyphen ableiten.
        for (int gid = 0; gid < glyphCount; gid++)
        {
            // This pass runs only after every glyph has been deformed, because a composite may
            // reference components with a higher glyph index.
            if (!glyphs[gid].IsComposite) continue;
            var acc = new BoundsAccumulator();
            // The walk starts from the identity matrix and a zero offset; the rounded extent
            // becomes the composite's box, and its side bearing is measured from the deformed left
            // phantom point.
            VisitPoints(gid, glyphs, 1, 0, 0, 1, 0, 0, acc, depth: 0);
            if (acc.Has)
            {
                glyphs[gid].SetComposedBounds(acc.XMin, acc.YMin, acc.XMax, acc.YMax);
                lsbs[gid] = acc.XMin - glyphs[gid].X[glyphs[gid].PointCount];
            }
        }

        var bytes = new byte[glyphCount][];
        // Empty glyphs become zero-length entries, and the rebuild receives glyph bytes, advances
        // and side bearings indexed by glyph id.
        for (int gid = 0; gid < glyphCount; gid++)
            bytes[gid] = glyphs[gid].IsEmpty ? [] : glyphs[gid].Encode();

        return glyf.Rebuild(bytes, advances, lsbs);
    }

    // Besucht die Punkte einer zusammengesetzten Glyphe (bereits verformte Teilglyphen, transformiert
    // und um den positionierten Anker verschoben) fuer die Begrenzungsrahmen-Berechnung.
    private static void VisitPoints(int gid, MutableGlyph[] glyphs, double m00, double m01, double m10, double m11,
        double tx, double ty, BoundsAccumulator acc, int depth)
    {
        // Invalid component indices and nesting deeper than eight levels are skipped silently,
        // which also stops a self-referencing composite from recursing forever.
        if (gid < 0 || gid >= glyphs.Length || depth > 8) return;
        var g = glyphs[gid];
        if (g.IsEmpty) return;
        if (!g.IsComposite)
        {
            // Only real outline points are transformed; phantom points at PointCount and beyond
            // stay out of the bounds.
            for (int p = 0; p < g.PointCount; p++)
            {
                double x = g.X[p], y = g.Y[p];
                acc.Add(m00 * x + m01 * y + tx, m10 * x + m11 * y + ty);
            }
            return;
        }
        // reference-the-point-Partner sind Glyph-LOKAL (auf dem verformten Punktefeld):
        var localPts = new List<(double x, double y)>();
        // localPts collects, in component order, the final positions of all points placed so far
        // in this composite, so a later component can anchor on one of them by index.
        foreach (var c in g.Components())
        {
            double a = c.A, b = c.B, cc = c.C, d = c.D;
            // When the arguments are point indices rather than an offset, the child is first
            // visited with a zero offset and shifted afterwards.
            int ex = c.IsXy ? c.Ex : 0, ey = c.IsXy ? c.Ey : 0;
            // The component transform is nested inside the current one: a child point (x, y) first
            // becomes (a·x + c·y, b·x + d·y) and then passes through the parent matrix, while the
            // offset goes through the parent matrix only. For example, an identity parent with
            // offset (10, 0) and a component offset of (50, 20) places the child at +60, +20.
            double n00 = m00 * a + m01 * b, n01 = m00 * cc + m01 * d;
            double n10 = m10 * a + m11 * b, n11 = m10 * cc + m11 * d;
            double ntx = m00 * ex + m01 * ey + tx, nty = m10 * ex + m11 * ey + ty;
            var sub = new BoundsAccumulator();
            VisitPoints(c.GlyphIndex, glyphs, n00, n01, n10, n11, ntx, nty, sub, depth + 1);
            // reference-the-point: der Partner wird auf den (bereits transformierten) Ort des
            // Parent-Punktes gelegt – derselbe Glyph kann an abweichenden Positionen instanziert
            // werden.
            double dx = 0, dy = 0;
            if (!c.IsXy)
            {
                // In point-matching mode the two arguments hold a parent point index and a child
                // point index, read as unsigned bytes or words according to the argument size
                // flag.
                ushort parentPt = c.ArgsAreWords ? (ushort)c.Ex : (byte)c.Ex;
                ushort childPt = c.ArgsAreWords ? (ushort)c.Ey : (byte)c.Ey;
                // If either index lies beyond the points available, no shift is applied and the
                // child keeps its transformed position.
                if (parentPt < localPts.Count && childPt < sub.Punkte.Count)
                {
                    dx = localPts[parentPt].x - sub.Punkte[childPt].x;
                    dy = localPts[parentPt].y - sub.Punkte[childPt].y;
                }
            }
            // The child's shifted points go both into the bounds and into localPts, so later
            // components can anchor on them.
            foreach (var (px, py) in sub.Punkte)
            {
                acc.Add(px + dx, py + dy);
                localPts.Add((px + dx, py + dy));
            }
        }
    }

    private static void ApplyAvar(TrueTypeFont font, double[] normalized)
    {
        // Map i applies to axis i, and entries beyond the shorter of the two lists are left
        // unchanged. A map with fewer than two pairs is treated as identity.
        IReadOnlyList<(double[] From, double[] To)> segs = AvarSegments(font);
        for (int a = 0; a < segs.Count && a < normalized.Length; a++)
        {
            if (segs[a].From.Length >= 2)
                normalized[a] = RemapSegment(segs[a].From, segs[a].To, normalized[a]);
        }
    }

    internal static IReadOnlyList<(double[] From, double[] To)> AvarSegments(TrueTypeFont font)
    {
        var result = new List<(double[] From, double[] To)>();
        ReadOnlySpan<byte> t = font.Bytes.Span;
        if (!font.TryGetTable("avar", out int off, out _) || off < 0)
            return result;
        // In the avar header the axis count is at +6 and the segment maps start at +8. Each map is
        // a 16-bit pair count followed by from/to pairs in signed 2.14 format; for example, 0x2000
        // reads as 8192/16384 = 0.5.
        ushort axisCount = U16(t, off + 6);
        int p = off + 8;
        for (int a = 0; a < axisCount; a++)
        {
            ushort pairs = U16(t, p);
            p += 2;
            var from = new double[pairs];
            var to = new double[pairs];
            for (int i = 0; i < pairs; i++)
            {
                from[i] = (short)U16(t, p) / 16384.0;
                to[i] = (short)U16(t, p + 2) / 16384.0;
                p += 4;
            }
            result.Add((from, to));
        }
        return result;
    }

    private static double RemapSegment(double[] from, double[] to, double value)
    {
        // Values outside the first or last from-point clamp to the matching to-point. Inside, the
        // first segment whose end is not below the value is interpolated linearly; for example,
        // from [−1, 0, 0.5, 1] to [−1, 0, 0.8, 1] maps 0.25 to 0 + 0.5·0.8 = 0.4.
        if (value <= from[0]) return to[0];
        if (value >= from[^1]) return to[^1];
        for (int i = 1; i < from.Length; i++)
        {
            if (value <= from[i])
            {
                double span = from[i] - from[i - 1];
                // A zero-width segment returns its end value instead of dividing by zero.
                if (span == 0) return to[i];
                double f = (value - from[i - 1]) / span;
                return to[i - 1] + f * (to[i] - to[i - 1]);
            }
        }
        return to[^1];
    }

    /// <summary>Normalisierte Koordinaten (−1…1) der gegebenen Benutzerkoordinaten inkl. avar-Krümmung.</summary>
    /// <param name="font">Die Schrift.</param>
    /// <param name="userCoords">Achsenwerte.</param>
    public static double[] NormalizeCoords(TrueTypeFont font, IReadOnlyDictionary<string, double> userCoords)
    {
        // Follows the same three steps as InstantiateCore: normalization with defaults filled in,
        // avar remapping and rounding. A font without fvar yields an empty array.
        IReadOnlyList<VariationAxis> axes = Axes(font);
        var normalized = new double[axes.Count];
        for (int a = 0; a < axes.Count; a++)
        {
            double user = userCoords.TryGetValue(axes[a].Tag, out double v) ? v : axes[a].Default;
            normalized[a] = Normalize(axes[a], user);
        }
        ApplyAvar(font, normalized);
        // Rounding puts each coordinate on the 2.14 grid; for example, 0.6 becomes
        // round(9830.4)/16384 = 9830/16384.
        for (int a = 0; a < normalized.Length; a++)
            normalized[a] = Math.Round(normalized[a] * 16384.0) / 16384.0;
        return normalized;
    }

    private static double Normalize(VariationAxis axis, double user)
    {
        // The user value is clamped to the axis range and scaled separately below and above the
        // default. For example, with min 100, default 400 and max 900, the value 700 gives 300/500
        // = 0.6, 250 gives −150/300 = −0.5, and 1000 clamps to 900 and gives 1.
        double v = Math.Clamp(user, axis.Min, axis.Max);
        if (v == axis.Default) return 0;
        return v < axis.Default
            ? -(axis.Default - v) / (axis.Default - axis.Min)
            : (v - axis.Default) / (axis.Max - axis.Default);
    }

    /// <summary>Liest die benannten Instanzen einer variablen Schrift (Name + Koordinaten je Achse).</summary>
    /// <param name="fontBytes">Die Schriftdaten.</param>
    public static IReadOnlyList<NamedInstance> NamedInstances(ReadOnlyMemory<byte> fontBytes)
        => NamedInstances(TrueTypeFont.Parse(fontBytes));

    /// <summary>Wie <see cref="NamedInstances(ReadOnlyMemory{byte})"/>.</summary>
    /// <param name="font">Die geparste Schrift.</param>
    public static IReadOnlyList<NamedInstance> NamedInstances(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        var result = new List<NamedInstance>();
        // A missing fvar or zero axes give an empty list. Data that throws while records are read
        // returns the instances collected so far instead of failing.
        if (!font.TryGetTable("fvar", out int fvarOff, out _) || fvarOff < 0) return result;

        ReadOnlySpan<byte> t = font.Bytes.Span;
        IReadOnlyList<VariationAxis> axes = Axes(font);
        if (axes.Count == 0) return result;

        try
        {
            int start = fvarOff;
            int dataOffset = start + U16(t, start + 4);
            ushort axisCount = U16(t, start + 8);
            ushort axisSize = U16(t, start + 10);
            ushort instanceCount = U16(t, start + 12);
            ushort instanceSize = U16(t, start + 14);
            if (axisCount != axes.Count) return result;

            // Instance records follow directly after the axis array. Each holds a subfamily name
            // id at +0 and one 16.16 coordinate per axis starting at +4, and instanceSize is the
            // stride.
            int instancesOffset = dataOffset + axisCount * axisSize;
            for (int i = 0; i < instanceCount; i++)
            {
                int p = instancesOffset + i * instanceSize;
                // Stops at the first record whose coordinates would run past the end of the font
                // data.
                if (p + 4 + axisCount * 4 > t.Length) break;
                ushort subfamilyName = U16(t, p);
                var coords = new Dictionary<string, double>(axisCount);
                for (int a = 0; a < axisCount; a++)
                    coords[axes[a].Tag] = Fixed(t, p + 4 + a * 4);
                // A name id that the name table cannot resolve yields an empty display name.
                string? name = font.ReadNameRecord(subfamilyName);
                result.Add(new NamedInstance(name ?? string.Empty, coords));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            return result;
        }
        return result;
    }

    /// <summary>
    /// Reads signed 16.16 fixed point, big-endian; for example, 0x01900000 is 26214400/65536 =
    /// 400.0.
    /// </summary>
    private static double Fixed(ReadOnlySpan<byte> s, int at)
        => BinaryPrimitives.ReadInt32BigEndian(s[at..]) / 65536.0;

    private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);

    // Akkumuliert (un-gerundet) Punkte mit ihren transformierten, verformten Positionen.
    private sealed class BoundsAccumulator
    {
        /// <summary>
        /// Every added point is kept in insertion order so that point-matching indices can address
        /// it. The extremes are stored unrounded and rounded only when read.
        /// </summary>
        public List<(double x, double y)> Punkte { get; } = [];
        public bool Has;
        double xMin, yMin, xMax, yMax;
        public int XMin => MutableGlyph.OtRound(xMin);
        public int YMin => MutableGlyph.OtRound(yMin);
        public int XMax => MutableGlyph.OtRound(xMax);
        public int YMax => MutableGlyph.OtRound(yMax);

        public void Add(double x, double y)
        {
            Punkte.Add((x, y));
            // The first point sets all four extremes; an accumulator that never receives a point
            // keeps Has false, and callers then skip it.
            if (!Has) { xMin = xMax = x; yMin = yMax = y; Has = true; return; }
            if (x < xMin) xMin = x; if (x > xMax) xMax = x;
            if (y < yMin) yMin = y; if (y > yMax) yMax = y;
        }
    }
}
