/*
 * Computes glyph bounding boxes and draws glyph outlines for a TrueTypeFont, from either TrueType
 * glyf records or Type 2 charstrings in a CFF table. Create parses the CFF structures once:
 * charstring and subroutine locations, per-font-dictionary local subroutines for CID fonts, and a
 * code-to-glyph map for seac. When that parse throws InvalidDataException, Create returns a
 * glyf-only reader instead, and _hasCharStrings then routes each query. On the glyf path, bounds
 * come from the glyph header, while outlines are decoded from point data; composite components are
 * placed by affine transforms or point matching, and quadratic contours are passed on or raised to
 * cubics. On the CFF path, ExecuteCharString interprets the charstring on a per-glyph
 * CharStringState and reports absolute points to a BoundsCollector, which grows a tight box and
 * forwards drawing calls to an optional sink.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PlacedComponent = (int GlyphId, double M11, double M12, double M21, double M22, double Dx, double Dy);

namespace AlnoTo.Fonts;

public sealed class GlyphBoundsReader
{
    /// <summary>
    /// Bounds the nesting of charstring execution: subroutine calls and seac components each add
    /// one level, and ExecuteCharString throws once depth passes this value.
    /// </summary>
    private const int MaxCffCallDepth = 10;
    /// <summary>
    /// Caps the tokens, numbers and operators alike, interpreted on one CharStringState. Subroutine
    /// calls share the counter, so the cap covers a glyph's whole run including its subroutines,
    /// while each seac component starts with a fresh state.
    /// </summary>
    private const int MaxCffOperations = 100_000;

    private readonly TrueTypeFont _font;
    /// <summary>
    /// Holds the whole copied CFF table, not only the CharStrings INDEX; every offset in
    /// _charStrings and in the subroutine arrays is relative to its start.
    /// </summary>
    private readonly byte[] _charStringsIndex = Array.Empty<byte>();
    /// <summary>
    /// True only for readers built from CFF data; it selects the charstring path over the glyf path
    /// in every public query.
    /// </summary>
    private readonly bool _hasCharStrings;
    /// <summary>
    /// Absolute (offset, length) of each glyph's charstring within _charStringsIndex, indexed by
    /// glyph id.
    /// </summary>
    private readonly (int Offset, int Length)[] _charStrings = Array.Empty<(int, int)>();
    private readonly (int Offset, int Length)[] _globalSubrs = Array.Empty<(int, int)>();
    private readonly (int Offset, int Length)[] _localSubrs = Array.Empty<(int, int)>();
    /// <summary>
    /// Biases are added to the operand of a subroutine call before indexing; see ComputeSubrBias.
    /// </summary>
    private readonly int _globalSubrBias;
    private readonly int _localSubrBias;
    /// <summary>
    /// Per-font-dictionary local subroutines and their biases for CID-keyed fonts; null otherwise,
    /// in which case _localSubrs serves every glyph.
    /// </summary>
    private readonly (int Offset, int Length)[][]? _fdLocalSubrs;
    private readonly int[]? _fdBias;
    /// <summary>
    /// One font-dictionary index per glyph id, expanded from the FDSelect table whatever its stored
    /// format.
    /// </summary>
    private readonly byte[]? _fdSelect;
    /// <summary>
    /// Maps a standard-encoding code (0..255) to a glyph id for seac, with 0 meaning no glyph. It
    /// is set once through the object initializer in CreateFromCff and stays null for CID fonts and
    /// for charsets it cannot read, which turns seac into a no-op.
    /// </summary>
    private int[]? _nameIndex;

    /// <summary>
    /// Reader with no charstrings: every query goes to the glyf path through the font's glyph
    /// locations.
    /// </summary>
    private GlyphBoundsReader(TrueTypeFont font)
    {
        _font = font;
    }

    /// <summary>
    /// Non-CID CFF reader: one local subroutine array is shared by all glyphs, and both biases are
    /// derived from the array lengths once here.
    /// </summary>
    private GlyphBoundsReader(TrueTypeFont font, byte[] index,
        (int Offset, int Length)[] charStrings,
        (int Offset, int Length)[] globalSubrs,
        (int Offset, int Length)[] localSubrs)
    {
        _font = font;
        _hasCharStrings = true;
        _charStringsIndex = index;
        _charStrings = charStrings;
        _globalSubrs = globalSubrs;
        _localSubrs = localSubrs;
        _globalSubrBias = ComputeSubrBias(globalSubrs.Length);
        _localSubrBias = ComputeSubrBias(localSubrs.Length);
    }

    /// <summary>
    /// CID-keyed CFF reader: chains to the CFF constructor with empty top-level local subroutines,
    /// then stores the per-FD subroutine arrays, their biases and the expanded FDSelect.
    /// </summary>
    private GlyphBoundsReader(TrueTypeFont font, byte[] index,
        (int Offset, int Length)[] charStrings,
        (int Offset, int Length)[] globalSubrs,
        (int Offset, int Length)[][] fdLocalSubrs,
        byte[] fdSelectRaw)
        : this(font, index, charStrings, globalSubrs, Array.Empty<(int, int)>())
    {
        _fdLocalSubrs = fdLocalSubrs;
        _fdBias = new int[fdLocalSubrs.Length];
        for (int i = 0; i < fdLocalSubrs.Length; i++)
        {
            _fdBias[i] = ComputeSubrBias(fdLocalSubrs[i].Length);
        }

        _fdSelect = fdSelectRaw;
    }

    /// <summary>
    /// Builds a fresh interpreter state for one glyph and picks the local subroutines owned by that
    /// glyph's font dictionary. For a CID font, a glyph id past the FDSelect array uses FD 0, and
    /// an FD number with no dictionary falls back to the empty top-level local subroutines. Each
    /// call gets its own stack and counters, so glyphs never share a state.
    /// </summary>
    private CharStringState CreateState(int glyphId)
    {
        var state = new CharStringState { LocalSubrs = _localSubrs, LocalBias = _localSubrBias };
        if (_fdLocalSubrs is { } fdLocalSubrs && _fdSelect is { } fdSelect && _fdBias is { } fdBias)
        {
            // E.g. with fdSelect = {0, 2, 1}, glyph 1 picks FD 2 and glyph 5 picks FD 0.
            int fd = glyphId >= fdSelect.Length ? 0 : fdSelect[glyphId];
            if (fd < fdLocalSubrs.Length)
            {
                state.LocalSubrs = fdLocalSubrs[fd];
                state.LocalBias = fdBias[fd];
            }
        }

        return state;
    }

    /// <summary>
    /// Parses the CFF table once, up front, when the font has CFF outlines. Any
    /// InvalidDataException during that parse yields a glyf-path reader instead, so callers get a
    /// reader rather than that exception; other exception types propagate.
    /// </summary>
    public static GlyphBoundsReader Create(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font, Resources.Messages.O());
        if (!font.HasCffOutlines)
        {
            return new GlyphBoundsReader(font);
        }

        try
        {
            return CreateFromCff(font);
        }
        catch (InvalidDataException)
        {
            return new GlyphBoundsReader(font);
        }
    }

    /// <summary>
    /// Returns integer bounds: for glyf, the box stored in the header; for CFF, the exact extent of
    /// the interpreted outline rounded half-to-even. Out-of-range ids return false with default
    /// bounds.
    /// </summary>
    public bool TryGetBounds(int glyphId, out GlyphBounds bounds)
    {
        bounds = default;
        if (glyphId < 0 || glyphId >= _font.GlyphCount)
        {
            return false;
        }

        if (!_hasCharStrings)
        {
            return TryGetGlyfBounds(glyphId, out bounds);
        }

        return TryGetCffBounds(glyphId, out bounds);
    }

    /// <summary>
    /// Streams the glyph outline to sink. A CFF glyph is interpreted with the sink attached to the
    /// collector and succeeds only if at least one point was produced; a glyf glyph is emitted with
    /// the identity transform from depth 0. Malformed data makes the method return false, though
    /// the sink may already have received part of the outline.
    /// </summary>
    public bool TryGetOutline(int glyphId, IGlyphOutlineSink sink)
    {
        if (glyphId < 0 || glyphId >= _font.GlyphCount)
        {
            return false;
        }

        if (_hasCharStrings)
        {
            // A glyph id below GlyphCount can still lack a charstring when the CharStrings INDEX
            // is shorter.
            if (glyphId >= _charStrings.Length)
            {
                return false;
            }

            try
            {
                var collector = new BoundsCollector { outlineSink = sink };
                CharStringState state = CreateState(glyphId);
                var (offset, length) = _charStrings[glyphId];
                ExecuteCharString(offset, length, collector, state, 0);
                return collector.HasPoints;
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        try
        {
            return TryEmitGlyfOutline(glyphId, sink, 1d, 0d, 0d, 1d, 0d, 0d, 0);
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Dispatches one glyf entry (a contour count of zero or more means simple, a negative count
    /// means composite) under the accumulated affine transform. Nesting past 10 composite levels, a
    /// glyph shorter than 10 bytes or a header outside the font bytes all return false.
    /// </summary>
    private bool TryEmitGlyfOutline(int glyphId, IGlyphOutlineSink sink,
        double m11, double m12, double m21, double m22, double dx, double dy, int depth)
    {
        if (depth > 10 || glyphId < 0 || glyphId >= _font.GlyphCount)
        {
            return false;
        }

        if (!_font.TryGlyphLocation(glyphId, out int offset, out int length) || length < 10)
        {
            return false;
        }

        ReadOnlySpan<byte> data = _font.Bytes.Span;
        if (offset < 0 || offset + 10 > data.Length)
        {
            return false;
        }

        // The first header field is a signed 16-bit big-endian contour count; the next eight bytes
        // hold the box that TryGetGlyfBounds reads.
        short contourCount = (short)(data[offset] << 8 | data[offset + 1]);
        if (contourCount >= 0)
        {
            return EmitSimpleGlyph(offset, length, contourCount, sink, m11, m12, m21, m22, dx, dy);
        }

        return EmitCompositeGlyph(offset, length, sink, m11, m12, m21, m22, dx, dy, depth);
    }

    /// <summary>
    /// Decodes the simple glyph and emits one closed contour per end-point entry, mapping each
    /// point (x, y) to (m11·x + m21·y + dx, m12·x + m22·y + dy). Returns true if at least one
    /// contour was emitted.
    /// </summary>
    private bool EmitSimpleGlyph(int offset, int length, int contourCount, IGlyphOutlineSink sink,
        double m11, double m12, double m21, double m22, double dx, double dy)
    {
        if (!ReadSimpleGlyph(offset, length, contourCount, out int[] endPoints, out byte[] flags, out int[] xs, out int[] ys))
        {
            return false;
        }

        int pointCount = xs.Length;
        bool emitted = false;
        int start = 0;
        for (int contour = 0; contour < contourCount; contour++)
        {
            int end = endPoints[contour];
            // End indices must rise and stay within the decoded points; the first contour that
            // breaks this stops emission, and contours already sent to the sink stay sent.
            if (end < start || end >= pointCount)
            {
                break;
            }

            EmitContour(sink, xs, ys, flags, start, end,
                (x, y) => (m11 * x + m21 * y + dx, m12 * x + m22 * y + dy));
            emitted = true;
            start = end + 1;
        }

        return emitted;
    }

    /// <summary>
    /// Decodes the point data of a simple glyph into flags and absolute coordinates, checking every
    /// read against the smaller of the glyph's end and the font's end. Returns false on any
    /// truncation, on zero contours and on a point count above 20000; the out arrays are then not
    /// meaningful.
    /// </summary>
    private bool ReadSimpleGlyph(int offset, int length, int contourCount,
        out int[] endPoints, out byte[] flags, out int[] xs, out int[] ys)
    {
        endPoints = Array.Empty<int>();
        flags = Array.Empty<byte>();
        xs = Array.Empty<int>();
        ys = Array.Empty<int>();
        ReadOnlySpan<byte> data = _font.Bytes.Span;
        int end = Math.Min(offset + length, data.Length);
        int pos = offset + 10;

        endPoints = new int[contourCount];
        for (int i = 0; i < contourCount; i++)
        {
            if (pos + 2 > end)
            {
                return false;
            }

            endPoints[i] = data[pos] << 8 | data[pos + 1];
            pos += 2;
        }

        // The last end-point index gives the point count: end points {3, 7} mean 8 points.
        int pointCount = contourCount != 0 ? endPoints[endPoints.Length - 1] + 1 : 0;
        if (pointCount <= 0 || pointCount > 20000)
        {
            return false;
        }

        if (pos + 2 > end)
        {
            return false;
        }

        int instructionLength = data[pos] << 8 | data[pos + 1];
        // Hinting instructions are skipped without being interpreted.
        pos += 2 + instructionLength;
        if (pos > end)
        {
            return false;
        }

        flags = new byte[pointCount];
        int index = 0;
        while (index < pointCount)
        {
            if (pos >= end)
            {
                return false;
            }

            byte flag = data[pos++];
            flags[index++] = flag;
            // Flag bit 8 means the next byte repeats this flag that many more times, and repeats
            // beyond the point count are dropped. E.g. flag 9 followed by 2 fills three entries.
            if ((flag & 8) != 0)
            {
                if (pos >= end)
                {
                    return false;
                }

                byte repeat = data[pos++];
                for (int r = 0; r < repeat && index < pointCount; r++)
                {
                    flags[index++] = flag;
                }
            }
        }

        xs = new int[pointCount];
        int x = 0;
        // X values are stored as deltas from the previous point. Bit 2 selects a one-byte
        // magnitude whose sign comes from bit 16 (set means positive). Without bit 2, a set bit 16
        // repeats the previous x, and a clear bit 16 means a signed 16-bit delta follows. E.g.
        // deltas 100 and then -20 give x values 100 and 80.
        for (int i = 0; i < pointCount; i++)
        {
            byte flag = flags[i];
            if ((flag & 2) != 0)
            {
                if (pos >= end)
                {
                    return false;
                }

                byte delta = data[pos++];
                x += (flag & 16) != 0 ? delta : -delta;
            }
            else if ((flag & 16) == 0)
            {
                if (pos + 2 > end)
                {
                    return false;
                }

                x += (short)(data[pos] << 8 | data[pos + 1]);
                pos += 2;
            }

            xs[i] = x;
        }

        // Y values use the same scheme, with bit 4 for the one-byte form and bit 32 for its sign
        // or for repeating the previous y.
        ys = new int[pointCount];
        int y = 0;
        for (int i = 0; i < pointCount; i++)
        {
            byte flag = flags[i];
            if ((flag & 4) != 0)
            {
                if (pos >= end)
                {
                    return false;
                }

                byte delta = data[pos++];
                y += (flag & 32) != 0 ? delta : -delta;
            }
            else if ((flag & 32) == 0)
            {
                if (pos + 2 > end)
                {
                    return false;
                }

                y += (short)(data[pos] << 8 | data[pos + 1]);
                pos += 2;
            }

            ys[i] = y;
        }

        return true;
    }

    /// <summary>
    /// Emits one closed TrueType contour from points start..end, whose quadratic curves may share
    /// implied on-curve points halfway between consecutive off-curve points. Indices wrap modulo
    /// count, so the walk can begin anywhere, visit each point once and return to its start.
    /// </summary>
    private static void EmitContour(IGlyphOutlineSink sink, int[] xs, int[] ys, byte[] flags, int start, int end,
        Func<double, double, (double X, double Y)> transform)
    {
        int count = end - start + 1;
        if (count <= 0)
        {
            return;
        }

        // The modulo lets callers pass indices one or more past the end; these wrap to the
        // contour's start.
        bool IsOnCurve(int i) => (flags[start + i % count] & 1) != 0;

        (double X, double Y) PointAt(int i)
        {
            int index = start + i % count;
            return transform(xs[index], ys[index]);
        }

        int firstOnCurve = -1;
        for (int i = 0; i < count; i++)
        {
            if (IsOnCurve(i))
            {
                firstOnCurve = i;
                break;
            }
        }

        (double X, double Y) startPoint;
        int startIndex;
        // The contour starts at its first on-curve point. If no point is on-curve, it starts at
        // the midpoint of the last and first points, which the loop below closes back onto.
        if (firstOnCurve >= 0)
        {
            startPoint = PointAt(firstOnCurve);
            startIndex = firstOnCurve;
        }
        else
        {
            var first = PointAt(0);
            var last = PointAt(count - 1);
            startPoint = ((first.X + last.X) / 2d, (first.Y + last.Y) / 2d);
            startIndex = 0;
        }

        sink.MoveTo(startPoint.X, startPoint.Y);
        var current = startPoint;
        // With an on-curve start, the walk begins at the point after it, and its final step lands
        // back on the start, closing the contour with a LineTo. E.g. for points on, off, on: move
        // to p0, curve via p1 to p2, then a line back to p0.
        int skip = firstOnCurve >= 0 ? 1 : 0;
        for (int i = 0; i < count; i++)
        {
            int index = startIndex + skip + i;
            var point = PointAt(index);
            if (IsOnCurve(index))
            {
                sink.LineTo(point.X, point.Y);
                current = point;
            }
            else
            {
                var next = PointAt(index + 1);
                bool nextOnCurve = IsOnCurve(index + 1);
                // Two off-curve points in a row imply an on-curve point at their midpoint, which
                // becomes the curve's end. A following on-curve point is consumed here, so i skips
                // it.
                var target = nextOnCurve ? next : ((point.X + next.X) / 2d, (point.Y + next.Y) / 2d);
                EmitQuadratic(sink, current, point, target);
                current = target;
                if (nextOnCurve)
                {
                    i++;
                }
            }
        }
    }

    /// <summary>
    /// Passes the quadratic straight through when the sink accepts quadratics. Otherwise it is
    /// raised to the equivalent cubic, whose control points lie two thirds of the way from each end
    /// toward ctrl. E.g. p0 (0,0), ctrl (30,60) and p1 (90,0) give controls (20,40) and (50,40).
    /// </summary>
    private static void EmitQuadratic(IGlyphOutlineSink sink, (double X, double Y) p0, (double X, double Y) ctrl, (double X, double Y) p1)
    {
        if (sink is IQuadraticGlyphOutlineSink quadraticSink)
        {
            quadraticSink.QuadraticTo(ctrl.X, ctrl.Y, p1.X, p1.Y);
            return;
        }

        double c1x = p0.X + 2d / 3d * (ctrl.X - p0.X);
        double c1y = p0.Y + 2d / 3d * (ctrl.Y - p0.Y);
        double c2x = p1.X + 2d / 3d * (ctrl.X - p1.X);
        double c2y = p1.Y + 2d / 3d * (ctrl.Y - p1.Y);
        sink.CurveTo(c1x, c1y, c2x, c2y, p1.X, p1.Y);
    }

    /// <summary>
    /// Emits each component of a composite glyph through TryEmitGlyfOutline at depth + 1, after
    /// composing the component's transform with the one already in effect. The component matrix is
    /// applied first and the incoming transform second, so nested composites accumulate into one
    /// matrix. Returns true if any component produced output.
    /// </summary>
    private bool EmitCompositeGlyph(int offset, int length, IGlyphOutlineSink sink,
        double m11, double m12, double m21, double m22, double dx, double dy, int depth)
    {
        bool emitted = false;
        foreach (PlacedComponent component in ReadComponents(offset, length, depth))
        {
            double c11 = m11 * component.M11 + m21 * component.M12;
            double c12 = m12 * component.M11 + m22 * component.M12;
            double c21 = m11 * component.M21 + m21 * component.M22;
            double c22 = m12 * component.M21 + m22 * component.M22;
            // The component offset is itself mapped by the incoming matrix before the incoming
            // offset is added.
            double cdx = m11 * component.Dx + m21 * component.Dy + dx;
            double cdy = m12 * component.Dx + m22 * component.Dy + dy;
            if (TryEmitGlyfOutline(component.GlyphId, sink, c11, c12, c21, c22, cdx, cdy, depth + 1))
            {
                emitted = true;
            }
        }

        return emitted;
    }

    /// <summary>
    /// Returns a composite glyph's components with their offsets already resolved, including
    /// offsets given by point matching. Invalid ids, empty glyphs and simple glyphs yield an empty
    /// list.
    /// </summary>
    internal IReadOnlyList<PlacedComponent> GetComponents(int glyphId)
    {
        if (glyphId < 0 || glyphId >= _font.GlyphCount
            || !_font.TryGlyphLocation(glyphId, out int offset, out int length) || length < 10)
        {
            return Array.Empty<PlacedComponent>();
        }

        ReadOnlySpan<byte> data = _font.Bytes.Span;
        if (offset < 0 || offset + 10 > data.Length || (short)(data[offset] << 8 | data[offset + 1]) >= 0)
        {
            return new List<PlacedComponent>();
        }

        return ReadComponents(offset, length, 0);
    }

    /// <summary>
    /// Reads the component records of a composite glyph, which follow the 10-byte header and
    /// continue while flag bit 32 is set. A record truncated at any field ends the list early,
    /// keeping the records already read. depth is the composite's nesting level and limits the
    /// point loading that point matching needs.
    /// </summary>
    private List<PlacedComponent> ReadComponents(int offset, int length, int depth)
    {
        var components = new List<PlacedComponent>();
        ReadOnlySpan<byte> data = _font.Bytes.Span;
        int end = Math.Min(offset + length, data.Length);
        int pos = offset + 10;
        List<(double X, double Y)>? parentPoints = null;
        int flags;
        do
        {
            if (pos + 4 > end)
            {
                break;
            }

            // Each record starts with 16-bit flags and a 16-bit component glyph id.
            flags = data[pos] << 8 | data[pos + 1];
            int glyphIndex = data[pos + 2] << 8 | data[pos + 3];
            pos += 4;

            double arg1, arg2;
            int point1, point2;
            // Flag bit 1 selects 16-bit arguments over 8-bit ones. Both readings are kept: signed
            // values serve as an x/y offset, unsigned ones as point numbers, and flag bit 2 later
            // decides which is used.
            if ((flags & 1) != 0)
            {
                if (pos + 4 > end)
                {
                    break;
                }

                arg1 = (short)(data[pos] << 8 | data[pos + 1]);
                arg2 = (short)(data[pos + 2] << 8 | data[pos + 3]);
                point1 = data[pos] << 8 | data[pos + 1];
                point2 = data[pos + 2] << 8 | data[pos + 3];
                pos += 4;
            }
            else
            {
                if (pos + 2 > end)
                {
                    break;
                }

                arg1 = (sbyte)data[pos];
                arg2 = (sbyte)data[pos + 1];
                point1 = data[pos];
                point2 = data[pos + 1];
                pos += 2;
            }

            // The scale options are checked in this order and only one applies: bit 8 gives one
            // uniform F2Dot14 scale, bit 64 separate x and y scales, and bit 128 a full 2x2
            // matrix; with none of them, the identity stays.
            double m11 = 1d;
            double m12 = 0d;
            double m21 = 0d;
            double m22 = 1d;
            if ((flags & 8) != 0)
            {
                if (pos + 2 > end)
                {
                    break;
                }

                m11 = m22 = ReadF2Dot14(data, pos);
                pos += 2;
            }
            else if ((flags & 64) != 0)
            {
                if (pos + 4 > end)
                {
                    break;
                }

                m11 = ReadF2Dot14(data, pos);
                m22 = ReadF2Dot14(data, pos + 2);
                pos += 4;
            }
            else if ((flags & 128) != 0)
            {
                if (pos + 8 > end)
                {
                    break;
                }

                m11 = ReadF2Dot14(data, pos);
                m12 = ReadF2Dot14(data, pos + 2);
                m21 = ReadF2Dot14(data, pos + 4);
                m22 = ReadF2Dot14(data, pos + 6);
                pos += 8;
            }

            double dx, dy;
            // Flag bit 2 means the arguments are the offset itself.
            if ((flags & 2) != 0)
            {
                dx = arg1;
                dy = arg2;
            }
            else
            {
                // Point matching: point1 numbers a point among those of the components placed so
                // far, and point2 a point of this component. The offset is chosen so that the
                // transformed child point lands on the parent point. E.g. parent point (100, 200),
                // child point (10, 0) and the identity matrix give dx = 90, dy = 200. Numbers that
                // match no point leave a zero offset. parentPoints is built lazily, on the first
                // point-matched record.
                parentPoints ??= CollectPoints(components, depth);
                List<(double X, double Y)>? childPoints = LoadPoints(glyphIndex, depth + 1);
                if (childPoints != null && point1 < parentPoints.Count && point2 < childPoints.Count)
                {
                    var childPoint = childPoints[point2];
                    dx = parentPoints[point1].X - (m11 * childPoint.X + m21 * childPoint.Y);
                    dy = parentPoints[point1].Y - (m12 * childPoint.X + m22 * childPoint.Y);
                }
                else
                {
                    dx = 0d;
                    dy = 0d;
                }
            }

            components.Add((glyphIndex, m11, m12, m21, m22, dx, dy));
            // Once the parent point list exists, each component's transformed points are appended,
            // so later records number points across all earlier components in order.
            parentPoints?.AddRange(TransformPoints(LoadPoints(glyphIndex, depth + 1), m11, m12, m21, m22, dx, dy));
        }
        while ((flags & 32) != 0);

        return components;
    }

    /// <summary>
    /// Concatenates the points of the given components in component order, each transformed by its
    /// own matrix and offset; this is the point numbering that point matching uses.
    /// </summary>
    private List<(double X, double Y)> CollectPoints(List<PlacedComponent> teile, int depth)
    {
        var points = new List<(double X, double Y)>();
        foreach (PlacedComponent part in teile)
        {
            points.AddRange(TransformPoints(LoadPoints(part.GlyphId, depth + 1),
                part.M11, part.M12, part.M21, part.M22, part.Dx, part.Dy));
        }

        return points;
    }

    /// <summary>
    /// Returns a deferred sequence; a null list, from a load that failed, contributes no points.
    /// </summary>
    private static IEnumerable<(double X, double Y)> TransformPoints(List<(double X, double Y)>? punkte,
        double m11, double m12, double m21, double m22, double dx, double dy)
    {
        if (punkte != null)
        {
            return punkte.Select(p => (m11 * p.X + m21 * p.Y + dx, m12 * p.X + m22 * p.Y + dy));
        }

        return Array.Empty<(double X, double Y)>();
    }

    /// <summary>
    /// Loads a glyph's points in glyf point order, off-curve points included, for point matching.
    /// Composite glyphs are flattened recursively through ReadComponents and CollectPoints. Glyphs
    /// without outline data give an empty list, while depth beyond 10, a header outside the font or
    /// an undecodable simple glyph give null.
    /// </summary>
    private List<(double X, double Y)>? LoadPoints(int glyphId, int depth)
    {
        if (depth > 10 || glyphId < 0 || glyphId >= _font.GlyphCount
            || !_font.TryGlyphLocation(glyphId, out int offset, out int length) || length < 10)
        {
            if (depth <= 10)
            {
                return new List<(double X, double Y)>();
            }

            return null;
        }

        ReadOnlySpan<byte> data = _font.Bytes.Span;
        if (offset < 0 || offset + 10 > data.Length)
        {
            return null;
        }

        short contourCount = (short)(data[offset] << 8 | data[offset + 1]);
        if (contourCount >= 0)
        {
            if (!ReadSimpleGlyph(offset, length, contourCount, out _, out _, out int[] xs, out int[] ys))
            {
                return null;
            }

            var points = new List<(double X, double Y)>(xs.Length);
            for (int i = 0; i < xs.Length; i++)
            {
                points.Add((xs[i], ys[i]));
            }

            return points;
        }

        return CollectPoints(ReadComponents(offset, length, depth), depth);
    }

    /// <summary>
    /// F2Dot14 is a signed 16-bit value divided by 16384, so 0x4000 reads as 1.0 and 0xC000 as
    /// -1.0.
    /// </summary>
    private static double ReadF2Dot14(ReadOnlySpan<byte> data, int pos)
    {
        return (short)(data[pos] << 8 | data[pos + 1]) / 16384d;
    }

    /// <summary>
    /// Reads the box stored in the glyph header (xMin, yMin, xMax, yMax as signed 16-bit values)
    /// without looking at the points, for simple and composite glyphs alike.
    /// </summary>
    private bool TryGetGlyfBounds(int glyphId, out GlyphBounds bounds)
    {
        bounds = default;
        if (!_font.TryGlyphLocation(glyphId, out int offset, out int length) || length < 10)
        {
            return false;
        }

        ReadOnlySpan<byte> data = _font.Bytes.Span;
        if (offset < 0 || offset + 10 > data.Length)
        {
            return false;
        }

        short xMin = (short)(data[offset + 2] << 8 | data[offset + 3]);
        short yMin = (short)(data[offset + 4] << 8 | data[offset + 5]);
        short xMax = (short)(data[offset + 6] << 8 | data[offset + 7]);
        short yMax = (short)(data[offset + 8] << 8 | data[offset + 9]);
        bounds = new GlyphBounds(xMin, yMin, xMax, yMax);
        return true;
    }

    /// <summary>
    /// Interprets the charstring and rounds each edge half-to-even, so 2.5 becomes 2, 3.5 becomes 4
    /// and -0.5 becomes 0.
    /// </summary>
    private bool TryGetCffBounds(int glyphId, out GlyphBounds bounds)
    {
        bounds = default;
        if (!TryGetCffBoundsExact(glyphId, out double xMin, out double yMin, out double xMax, out double yMax))
        {
            return false;
        }

        bounds = new GlyphBounds(RoundToInt(xMin), RoundToInt(yMin), RoundToInt(xMax), RoundToInt(yMax));
        return true;
    }

    private static int RoundToInt(double value)
    {
        return (int)Math.Round(value, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Like TryGetBounds, but CFF bounds stay unrounded; glyf bounds are the header integers
    /// widened to double.
    /// </summary>
    internal bool TryGetBoundsExact(int glyphId, out double xMin, out double yMin, out double xMax, out double yMax)
    {
        xMin = yMin = xMax = yMax = 0d;
        if (glyphId < 0 || glyphId >= _font.GlyphCount)
        {
            return false;
        }

        if (!_hasCharStrings)
        {
            if (!TryGetGlyfBounds(glyphId, out GlyphBounds bounds))
            {
                return false;
            }

            xMin = bounds.XMin;
            yMin = bounds.YMin;
            xMax = bounds.XMax;
            yMax = bounds.YMax;
            return true;
        }

        return TryGetCffBoundsExact(glyphId, out xMin, out yMin, out xMax, out yMax);
    }

    /// <summary>
    /// Runs the glyph's charstring with a collector that has no sink. Returns false for a glyph
    /// that draws nothing. It also returns false on InvalidDataException from the interpreter's
    /// limits and checks, and on ArgumentOutOfRangeException from reading operands off a stack that
    /// is too short.
    /// </summary>
    private bool TryGetCffBoundsExact(int glyphId, out double xMin, out double yMin, out double xMax, out double yMax)
    {
        xMin = yMin = xMax = yMax = 0d;
        if (glyphId >= _charStrings.Length)
        {
            return false;
        }

        try
        {
            var collector = new BoundsCollector();
            CharStringState state = CreateState(glyphId);
            var (offset, length) = _charStrings[glyphId];
            ExecuteCharString(offset, length, collector, state, 0);
            if (!collector.HasPoints)
            {
                return false;
            }

            xMin = collector.MinX;
            yMin = collector.MinY;
            xMax = collector.MaxX;
            yMax = collector.MaxY;
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException || ex is ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Handles the seac form of endchar: the base glyph is drawn at the origin and the accent glyph
    /// from a start point moved to (adx, ady), both into the same collector. Codes map to glyph ids
    /// through _nameIndex, and a code mapping to 0 is skipped; every code is skipped when that map
    /// is null. Each component gets its own state but runs one level deeper.
    /// </summary>
    private void ExecuteSeac(BoundsCollector collector, double adx, double ady, int baseCode, int accentCode, int depth)
    {
        int[]? nameIndex = _nameIndex;
        if (nameIndex == null)
        {
            return;
        }

        foreach (var (code, offsetX, offsetY) in new[] { (baseCode, 0d, 0d), (accentCode, adx, ady) })
        {
            int glyphId = code >= 0 && code < 256 ? nameIndex[code] : 0;
            if (glyphId > 0 && glyphId < _charStrings.Length)
            {
                CharStringState state = CreateState(glyphId);
                state.CurrentX = offsetX;
                state.CurrentY = offsetY;
                var (offset, length) = _charStrings[glyphId];
                ExecuteCharString(offset, length, collector, state, depth + 1);
            }
        }
    }

    /// <summary>
    /// Maps a standard-encoding code to its string id through fixed ranges; codes outside every arm
    /// give 0, meaning no glyph. E.g. code 65 falls in the first arm and gives 65 - 31 = 34.
    /// </summary>
    private static int StandardEncodingToSid(int code)
    {
        return code switch
        {
            >= 32 and <= 126 => code - 31,
            >= 161 and <= 175 => code - 65,
            >= 177 and <= 180 => code - 66,
            >= 182 and <= 189 => code - 67,
            191 => 123,
            >= 193 and <= 200 => code - 69,
            >= 202 and <= 203 => code - 70,
            >= 205 and <= 208 => code - 71,
            225 => 138,
            227 => 139,
            >= 232 and <= 235 => code - 92,
            241 => 144,
            245 => 145,
            >= 248 and <= 251 => code - 102,
            _ => 0,
        };
    }

    /// <summary>
    /// Builds the code-to-glyph table used by seac from each glyph's string id in the charset. A
    /// charset offset of 0 means glyph id equals string id; an offset above 2 inside the table is
    /// read by CffOpenTypeWrapper.ReadCharset. Any other value, or a font with no glyphs, returns
    /// null.
    /// </summary>
    private static int[]? BuildStandardEncodingMap(ReadOnlySpan<byte> cff, List<DictEntry> topDict, int glyphCount)
    {
        int charsetOffset = GetDictInt(topDict, 15, 0);
        int[] sids = new int[glyphCount];
        if (charsetOffset == 0)
        {
            for (int gid = 0; gid < glyphCount; gid++)
            {
                sids[gid] = gid;
            }
        }
        else if (charsetOffset > 2 && charsetOffset < cff.Length && glyphCount > 0)
        {
            CffOpenTypeWrapper.ReadCharset(cff, charsetOffset, sids);
        }
        else
        {
            return null;
        }

        var gidBySid = new Dictionary<int, int>();
        // Walking glyph ids downward makes the lowest id win when string ids repeat, and it stops
        // before glyph 0, so that id never appears in the map.
        for (int gid = glyphCount - 1; gid > 0; gid--)
        {
            gidBySid[sids[gid]] = gid;
        }

        var map = new int[256];
        for (int code = 0; code < 256; code++)
        {
            int sid = StandardEncodingToSid(code);
            map[code] = sid > 0 && gidBySid.TryGetValue(sid, out int found) ? found : 0;
        }

        return map;
    }

    /// <summary>
    /// Interprets Type 2 charstring bytes in _charStringsIndex from offset up to offset + length.
    /// It shares state with the caller (stack, current point, hint count and width flag), since
    /// subroutines run on the same state. Drawing operators report absolute points to the
    /// collector. The loop ends at the end of the bytes, on return (11), or once endchar sets
    /// IsEnded, which also stops every caller still running.
    /// </summary>
    private void ExecuteCharString(int offset, int length, BoundsCollector collector, CharStringState state, int depth)
    {
        if (depth > MaxCffCallDepth)
        {
            throw new InvalidDataException(Resources.Messages.Lf());
        }

        ReadOnlySpan<byte> data = _charStringsIndex;
        int pos = offset;
        int end = offset + length;
        if (offset < 0 || end > data.Length)
        {
            throw new InvalidDataException(Resources.Messages.LG());
        }

        List<double> stack = state.Stack;
        while (pos < end && !state.IsEnded)
        {
            if (++state.OperatorCount > MaxCffOperations)
            {
                throw new InvalidDataException(Resources.Messages.Lg());
            }

            int b0 = data[pos];
            // Operand encodings: 32..246 gives b0 - 139 (-107..107); 247..250 give (b0 - 247) *
            // 256 + b1 + 108, and 251..254 the negative of (b0 - 251) * 256 + b1 + 108; 255 gives
            // a 16.16 fixed value; 28 gives a signed 16-bit value. E.g. bytes 247, 0 give 108, and
            // 255, 0, 1, 128, 0 give 1.5.
            if (b0 >= 32)
            {
                if (b0 <= 246)
                {
                    stack.Add(b0 - 139);
                    pos++;
                }
                else if (b0 <= 250)
                {
                    EnsureAvailable(data, pos, 2);
                    stack.Add((b0 - 247) * 256 + data[pos + 1] + 108);
                    pos += 2;
                }
                else if (b0 <= 254)
                {
                    EnsureAvailable(data, pos, 2);
                    stack.Add(-(b0 - 251) * 256 - data[pos + 1] - 108);
                    pos += 2;
                }
                else
                {
                    EnsureAvailable(data, pos, 5);
                    int value = data[pos + 1] << 24 | data[pos + 2] << 16 | data[pos + 3] << 8 | data[pos + 4];
                    stack.Add(value / 65536d);
                    pos += 5;
                }
            }
            else if (b0 == 28)
            {
                EnsureAvailable(data, pos, 3);
                stack.Add((short)(data[pos + 1] << 8 | data[pos + 2]));
                pos += 3;
            }
            else
            {
                pos++;
                switch (b0)
                {
                    // Stem hints only add to HintCount, which sizes later hintmask data.
                    case 1:
                    case 3:
                    case 18:
                    case 23:
                        CountHints(state);
                        stack.Clear();
                        continue;
                    // Mask operators first count any stems still on the stack, then skip one mask
                    // bit per hint, rounded up to whole bytes: 5 hints take 1 byte, 9 take 2.
                    case 19:
                    case 20:
                        CountHints(state);
                        stack.Clear();
                        pos += (state.HintCount + 7) / 8;
                        if (pos <= end)
                        {
                            continue;
                        }

                        throw new InvalidDataException(Resources.Messages.LH());
                    // Move operators: TakeWidth first drops a leading width operand, then the
                    // current point moves relatively and a new subpath starts in the collector.
                    case 21:
                        TakeWidth(state, 2);
                        state.CurrentX += stack[stack.Count - 2];
                        state.CurrentY += stack[stack.Count - 1];
                        collector.MoveTo2(state.CurrentX, state.CurrentY);
                        stack.Clear();
                        continue;
                    case 22:
                        TakeWidth(state, 1);
                        state.CurrentX += stack[stack.Count - 1];
                        collector.MoveTo2(state.CurrentX, state.CurrentY);
                        stack.Clear();
                        continue;
                    case 4:
                        TakeWidth(state, 1);
                        state.CurrentY += stack[stack.Count - 1];
                        collector.MoveTo2(state.CurrentX, state.CurrentY);
                        stack.Clear();
                        continue;
                    case 5:
                        LineToPairs(collector, state);
                        stack.Clear();
                        continue;
                    case 6:
                        AlternatingLines(collector, state, true);
                        stack.Clear();
                        continue;
                    case 7:
                        AlternatingLines(collector, state, false);
                        stack.Clear();
                        continue;
                    case 8:
                        CurveSequence(collector, state, 0, stack.Count);
                        stack.Clear();
                        continue;
                    // rcurveline: curves from all but the last two operands, then a line by the
                    // last pair.
                    case 24:
                    {
                        int linePos = stack.Count - 2;
                        CurveSequence(collector, state, 0, linePos);
                        state.CurrentX += stack[linePos];
                        state.CurrentY += stack[linePos + 1];
                        collector.LineTo2(state.CurrentX, state.CurrentY);
                        stack.Clear();
                        continue;
                    }
                    // rlinecurve: lines by pairs while more than six operands remain, then one
                    // curve from the last six.
                    case 25:
                    {
                        int index = 0;
                        for (; stack.Count - index > 6; index += 2)
                        {
                            state.CurrentX += stack[index];
                            state.CurrentY += stack[index + 1];
                            collector.LineTo2(state.CurrentX, state.CurrentY);
                        }

                        CurveSequence(collector, state, index, stack.Count);
                        stack.Clear();
                        continue;
                    }
                    case 26:
                        VvCurveTo(collector, state);
                        stack.Clear();
                        continue;
                    case 27:
                        HhCurveTo(collector, state);
                        stack.Clear();
                        continue;
                    case 30:
                        AlternatingCurves(collector, state, false);
                        stack.Clear();
                        continue;
                    case 31:
                        AlternatingCurves(collector, state, true);
                        stack.Clear();
                        continue;
                    // Subroutine calls neither clear the stack nor end the run: the callee
                    // consumes the remaining operands and may leave values for the caller.
                    case 10:
                        CallSubroutine(collector, state, depth, state.LocalSubrs, state.LocalBias);
                        continue;
                    case 29:
                        CallSubroutine(collector, state, depth, _globalSubrs, _globalSubrBias);
                        continue;
                    // return ends only the current subroutine; the caller resumes after its call.
                    case 11:
                        return;
                    // endchar: a stack of 1 or 5 values carries a width first. Four trailing
                    // values are read as the seac arguments (adx, ady, base code, accent code).
                    case 14:
                        if (!state.HasWidth)
                        {
                            if (stack.Count == 1 || stack.Count == 5)
                            {
                                state.HasWidth = true;
                            }
                        }

                        if (stack.Count >= 4)
                        {
                            ExecuteSeac(collector, stack[stack.Count - 4], stack[stack.Count - 3],
                                (int)stack[stack.Count - 2], (int)stack[stack.Count - 1], depth);
                        }

                        state.IsEnded = true;
                        return;
                    // An escape operator's second byte selects the operation; only the flex family
                    // draws, and every other escape just clears the stack.
                    case 12:
                    {
                        EnsureAvailable(data, pos - 1, 2);
                        byte escapeOp = data[pos];
                        pos++;
                        ExecuteFlexOperator(escapeOp, collector, state);
                        stack.Clear();
                        continue;
                    }
                }

                // Unknown single-byte operators clear the stack and are otherwise ignored.
                stack.Clear();
            }
        }
    }

    /// <summary>
    /// Pops the subroutine number, adds the bias and runs that entry one level deeper on the same
    /// state. E.g. with fewer than 1240 subroutines the bias is 107, so an operand of -107 calls
    /// entry 0. An empty stack or an index outside the array throws InvalidDataException.
    /// </summary>
    private void CallSubroutine(BoundsCollector collector, CharStringState state, int depth,
        (int Offset, int Length)[] subrs, int bias)
    {
        if (state.Stack.Count == 0)
        {
            throw new InvalidDataException(Resources.Messages.Lh());
        }

        List<double> stack = state.Stack;
        int index = (int)stack[stack.Count - 1] + bias;
        state.Stack.RemoveAt(state.Stack.Count - 1);
        if (index < 0 || index >= subrs.Length)
        {
            throw new InvalidDataException(Resources.Messages.LI());
        }

        var (offset, length) = subrs[index];
        ExecuteCharString(offset, length, collector, state, depth + 1);
    }

    /// <summary>
    /// Dispatches escape operators 34..37 (hflex, flex, hflex1, flex1); other values draw nothing.
    /// </summary>
    private void ExecuteFlexOperator(int op, BoundsCollector collector, CharStringState state)
    {
        switch (op)
        {
            case 34:
                HFlex(collector, state);
                return;
            case 35:
                Flex(collector, state);
                return;
            case 36:
                HFlex1(collector, state);
                return;
            case 37:
                Flex1(collector, state);
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// rlineto: one line per (dx, dy) pair; a trailing unpaired value is ignored.
    /// </summary>
    private static void LineToPairs(BoundsCollector collector, CharStringState state)
    {
        List<double> stack = state.Stack;
        for (int i = 0; i + 1 < stack.Count; i += 2)
        {
            state.CurrentX += stack[i];
            state.CurrentY += stack[i + 1];
            collector.LineTo2(state.CurrentX, state.CurrentY);
        }
    }

    /// <summary>
    /// hlineto and vlineto: each operand moves along one axis, alternating between x and y,
    /// starting with x when horizontalFirst is set.
    /// </summary>
    private static void AlternatingLines(BoundsCollector collector, CharStringState state, bool horizontalFirst)
    {
        List<double> stack = state.Stack;
        bool horizontal = horizontalFirst;
        for (int i = 0; i < stack.Count; i++)
        {
            if (horizontal)
            {
                state.CurrentX += stack[i];
            }
            else
            {
                state.CurrentY += stack[i];
            }

            collector.LineTo2(state.CurrentX, state.CurrentY);
            horizontal = !horizontal;
        }
    }

    /// <summary>
    /// Draws one curve per full group of six operands in [from, to); a shorter remainder is
    /// ignored.
    /// </summary>
    private static void CurveSequence(BoundsCollector collector, CharStringState state, int from, int to)
    {
        List<double> stack = state.Stack;
        for (int i = from; i + 5 < to; i += 6)
        {
            CurveRelative(collector, state, stack[i], stack[i + 1], stack[i + 2], stack[i + 3], stack[i + 4], stack[i + 5]);
        }
    }

    /// <summary>
    /// vvcurveto: an odd count puts an extra dx1 in front, used by the first curve only. Each group
    /// of four is dy1, dx2, dy2, dy3, with the curve's dx3 fixed at 0.
    /// </summary>
    private static void VvCurveTo(BoundsCollector collector, CharStringState state)
    {
        List<double> stack = state.Stack;
        int index = 0;
        double dx1 = 0d;
        if ((stack.Count & 1) == 1)
        {
            dx1 = stack[0];
            index = 1;
        }

        while (index + 3 < stack.Count)
        {
            CurveRelative(collector, state, dx1, stack[index], stack[index + 1], stack[index + 2], 0d, stack[index + 3]);
            dx1 = 0d;
            index += 4;
        }
    }

    /// <summary>
    /// hhcurveto mirrors VvCurveTo: an optional leading dy1, then groups of dx1, dx2, dy2, dx3,
    /// with dy3 fixed at 0.
    /// </summary>
    private static void HhCurveTo(BoundsCollector collector, CharStringState state)
    {
        List<double> stack = state.Stack;
        int index = 0;
        double dy1 = 0d;
        if ((stack.Count & 1) == 1)
        {
            dy1 = stack[0];
            index = 1;
        }

        while (index + 3 < stack.Count)
        {
            CurveRelative(collector, state, stack[index], dy1, stack[index + 1], stack[index + 2], stack[index + 3], 0d);
            dy1 = 0d;
            index += 4;
        }
    }

    /// <summary>
    /// hvcurveto and vhcurveto: groups of four whose first tangent alternates between horizontal
    /// and vertical. A group that leaves exactly five operands takes the fifth as the end's
    /// otherwise-zero coordinate. E.g. hvcurveto 10 20 30 40 draws a curve with d1 (10,0), d2
    /// (20,30) and d3 (0,40).
    /// </summary>
    private static void AlternatingCurves(BoundsCollector collector, CharStringState state, bool horizontalFirst)
    {
        List<double> stack = state.Stack;
        int count = stack.Count;
        int index = 0;
        bool horizontal = horizontalFirst;
        while (count - index >= 4)
        {
            bool hasLast = count - index == 5;
            double dx1, dy1, dx2, dy2, dx3, dy3;
            if (horizontal)
            {
                dx1 = stack[index];
                dy1 = 0d;
                dx2 = stack[index + 1];
                dy2 = stack[index + 2];
                dy3 = stack[index + 3];
                dx3 = hasLast ? stack[index + 4] : 0d;
            }
            else
            {
                dx1 = 0d;
                dy1 = stack[index];
                dx2 = stack[index + 1];
                dy2 = stack[index + 2];
                dx3 = stack[index + 3];
                dy3 = hasLast ? stack[index + 4] : 0d;
            }

            CurveRelative(collector, state, dx1, dy1, dx2, dy2, dx3, dy3);
            index += hasLast ? 5 : 4;
            horizontal = !horizontal;
        }
    }

    /// <summary>
    /// Turns three relative displacements into absolute Bézier points chained from the current
    /// point, reports the curve and moves the current point to its end.
    /// </summary>
    private static void CurveRelative(BoundsCollector collector, CharStringState state,
        double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
    {
        double x0 = state.CurrentX;
        double y0 = state.CurrentY;
        double x1 = x0 + dx1;
        double y1 = y0 + dy1;
        double x2 = x1 + dx2;
        double y2 = y1 + dy2;
        double x3 = x2 + dx3;
        double y3 = y2 + dy3;
        collector.CurveTo2(x0, y0, x1, y1, x2, y2, x3, y3);
        state.CurrentX = x3;
        state.CurrentY = y3;
    }

    /// <summary>
    /// flex: two curves from twelve operands; the trailing flex-depth operand is not used, and a
    /// shorter stack draws nothing.
    /// </summary>
    private static void Flex(BoundsCollector collector, CharStringState state)
    {
        List<double> stack = state.Stack;
        if (stack.Count < 12)
        {
            return;
        }

        CurveRelative(collector, state, stack[0], stack[1], stack[2], stack[3], stack[4], stack[5]);
        CurveRelative(collector, state, stack[6], stack[7], stack[8], stack[9], stack[10], stack[11]);
    }

    /// <summary>
    /// hflex: both curves start and end at the same y, and the second curve's control-point rise
    /// undoes the first (dy2 and then -dy2).
    /// </summary>
    private static void HFlex(BoundsCollector collector, CharStringState state)
    {
        List<double> stack = state.Stack;
        if (stack.Count < 7)
        {
            return;
        }

        CurveRelative(collector, state, stack[0], 0d, stack[1], stack[2], stack[3], 0d);
        CurveRelative(collector, state, stack[4], 0d, stack[5], -stack[2], stack[6], 0d);
    }

    /// <summary>
    /// hflex1: the last curve's dy returns to the starting y by negating the sum of the earlier y
    /// moves.
    /// </summary>
    private static void HFlex1(BoundsCollector collector, CharStringState state)
    {
        List<double> stack = state.Stack;
        if (stack.Count < 9)
        {
            return;
        }

        CurveRelative(collector, state, stack[0], stack[1], stack[2], stack[3], stack[4], 0d);
        CurveRelative(collector, state, stack[5], 0d, stack[6], stack[7], stack[8], -(stack[1] + stack[3] + stack[7]));
    }

    /// <summary>
    /// flex1: the last operand moves the end point along the dominant axis of the summed first five
    /// displacements, while the other coordinate returns to the start. E.g. for an x sum of 50 and
    /// a y sum of 3, the last operand is dx and dy3 = -3.
    /// </summary>
    private static void Flex1(BoundsCollector collector, CharStringState state)
    {
        List<double> stack = state.Stack;
        if (stack.Count < 11)
        {
            return;
        }

        double dx = stack[0] + stack[2] + stack[4] + stack[6] + stack[8];
        double dy = stack[1] + stack[3] + stack[5] + stack[7] + stack[9];
        CurveRelative(collector, state, stack[0], stack[1], stack[2], stack[3], stack[4], stack[5]);
        if (Math.Abs(dx) > Math.Abs(dy))
        {
            CurveRelative(collector, state, stack[6], stack[7], stack[8], stack[9], stack[10], -dy);
            return;
        }

        CurveRelative(collector, state, stack[6], stack[7], stack[8], stack[9], -dx, stack[10]);
    }

    /// <summary>
    /// An odd operand count on the first stem or mask operator means a leading width. Integer
    /// division then drops that value when counting pairs, e.g. 5 operands count 2 hints.
    /// </summary>
    private static void CountHints(CharStringState state)
    {
        if (!state.HasWidth && (state.Stack.Count & 1) == 1)
        {
            state.HasWidth = true;
        }

        state.HintCount += state.Stack.Count / 2;
    }

    /// <summary>
    /// The first move operator may carry a width ahead of its operands, and one value beyond
    /// operandCount is removed from the front. Once HasWidth is set, by a move or an earlier hint
    /// operator, nothing more is removed.
    /// </summary>
    private static void TakeWidth(CharStringState state, int operandCount)
    {
        if (!state.HasWidth)
        {
            if (state.Stack.Count > operandCount)
            {
                state.Stack.RemoveAt(0);
            }

            state.HasWidth = true;
        }
    }

    /// <summary>
    /// Copies the CFF table and walks its header and leading INDEX structures. The header size is
    /// byte 2; the INDEX after the header is skipped, the next gives the Top DICTs (only the first
    /// is used), one more is skipped, and the next holds the global subroutines. Top DICT operator
    /// 17 locates the CharStrings INDEX, and key 1230 (escape operator 30) sends the font to the
    /// CID path. Otherwise operator 18 gives the Private DICT size and offset, and its operator 19
    /// locates the local subroutines relative to that Private DICT.
    /// </summary>
    private static GlyphBoundsReader CreateFromCff(TrueTypeFont font)
    {
        if (!font.TryGetTable(Resources.Messages.BX(), out int tableOffset, out int tableLength)
            || tableOffset < 0 || tableLength <= 0 || tableOffset + tableLength > font.Bytes.Length)
        {
            throw new InvalidDataException(Resources.Messages.fP());
        }

        // The copy becomes _charStringsIndex, so all offsets below are relative to the table
        // start.
        byte[] cffData = font.Bytes.Slice(tableOffset, tableLength).ToArray();
        ReadOnlySpan<byte> cff = cffData;
        if (cff.Length < 4)
        {
            throw new InvalidDataException(Resources.Messages.by());
        }

        byte headerSize = cff[2];
        if (headerSize < 4 || headerSize > cff.Length)
        {
            throw new InvalidDataException(Resources.Messages.bZ());
        }

        int pos = headerSize;
        pos = ReadIndex(cff, pos).Next;
        var (topDicts, afterTopDicts) = ReadIndex(cff, pos);
        if (topDicts.Count < 1)
        {
            throw new InvalidDataException(Resources.Messages.bz());
        }

        pos = afterTopDicts;
        pos = ReadIndex(cff, pos).Next;
        List<(int Offset, int Length)> globalSubrs = ReadIndex(cff, pos).Entries;
        List<DictEntry> topDict = ParseDict(cff.Slice(topDicts[0].Offset, topDicts[0].Length));
        int charStringsOffset = GetDictInt(topDict, 17, -1);
        if (charStringsOffset < 0)
        {
            throw new InvalidDataException(Resources.Messages.CA());
        }

        List<(int Offset, int Length)> charStrings = ReadIndex(cff, charStringsOffset).Entries;
        if (HasDictEntry(topDict, 1230))
        {
            return CreateFromCid(font, cffData, topDict, charStrings.ToArray(), globalSubrs.ToArray());
        }

        (int Offset, int Length)[] localSubrs = Array.Empty<(int, int)>();
        if (TryGetDictPair(topDict, 18, out int privateSize, out int privateOffset)
            && privateSize > 0 && privateOffset > 0 && privateOffset + privateSize <= cff.Length)
        {
            int subrsOffset = GetDictInt(ParseDict(cff.Slice(privateOffset, privateSize)), 19, -1);
            if (subrsOffset >= 0)
            {
                localSubrs = ReadIndex(cff, privateOffset + subrsOffset).Entries.ToArray();
            }
        }

        return new GlyphBoundsReader(font, cffData, charStrings.ToArray(), globalSubrs.ToArray(), localSubrs)
        {
            _nameIndex = BuildStandardEncodingMap(cff, topDict, charStrings.Count),
        };
    }

    /// <summary>
    /// CID-keyed setup: keys 1236 and 1237 (escape operators 36 and 37) locate the font-dictionary
    /// INDEX and the FDSelect table. Each font dictionary may name its own Private DICT and local
    /// subroutines, and dictionaries without one get an empty array. At most 256 dictionaries are
    /// accepted, since FDSelect is stored as one byte per glyph.
    /// </summary>
    private static GlyphBoundsReader CreateFromCid(TrueTypeFont font, byte[] cffData, List<DictEntry> topDict,
        (int Offset, int Length)[] charStrings, (int Offset, int Length)[] globalSubrs)
    {
        ReadOnlySpan<byte> cff = cffData;
        int fdArrayOffset = GetDictInt(topDict, 1236, -1);
        int fdSelectOffset = GetDictInt(topDict, 1237, -1);
        if (fdArrayOffset <= 0 || fdSelectOffset <= 0)
        {
            throw new InvalidDataException(Resources.Messages.Li());
        }

        List<(int Offset, int Length)> fontDicts = ReadIndex(cff, fdArrayOffset).Entries;
        if (fontDicts.Count > 256 || fontDicts.Count == 0)
        {
            throw new InvalidDataException(Resources.Messages.LJ());
        }

        var fdLocalSubrs = new (int Offset, int Length)[fontDicts.Count][];
        for (int fd = 0; fd < fontDicts.Count; fd++)
        {
            fdLocalSubrs[fd] = Array.Empty<(int, int)>();
            if (TryGetDictPair(ParseDict(cff.Slice(fontDicts[fd].Offset, fontDicts[fd].Length)), 18,
                    out int privateSize, out int privateOffset)
                && privateSize > 0 && privateOffset > 0 && privateOffset + privateSize <= cff.Length)
            {
                int subrsOffset = GetDictInt(ParseDict(cff.Slice(privateOffset, privateSize)), 19, -1);
                if (subrsOffset >= 0)
                {
                    fdLocalSubrs[fd] = ReadIndex(cff, privateOffset + subrsOffset).Entries.ToArray();
                }
            }
        }

        int glyphCount = charStrings.Length;
        byte[] fdSelect = new byte[glyphCount];
        EnsureAvailable(cff, fdSelectOffset, 1);
        byte format = cff[fdSelectOffset];
        // Format 0 lists one FD byte per glyph.
        if (format == 0)
        {
            EnsureAvailable(cff, fdSelectOffset + 1, glyphCount);
            for (int gid = 0; gid < glyphCount; gid++)
            {
                fdSelect[gid] = cff[fdSelectOffset + 1 + gid];
            }
        }
        else if (format == 3)
        {
            // Format 3 lists ranges of (first glyph, FD) followed by a sentinel glyph id, and each
            // range ends where the next begins. E.g. (0, 0), (10, 1) with sentinel 50 assign
            // glyphs 0..9 to FD 0 and 10..49 to FD 1; glyphs no range covers keep FD 0.
            EnsureAvailable(cff, fdSelectOffset + 1, 2);
            int rangeCount = cff[fdSelectOffset + 1] << 8 | cff[fdSelectOffset + 2];
            int rangePos = fdSelectOffset + 3;
            // The check covers all three-byte range records plus the two-byte sentinel.
            EnsureAvailable(cff, rangePos, rangeCount * 3 + 2);
            for (int range = 0; range < rangeCount; range++)
            {
                int first = cff[rangePos] << 8 | cff[rangePos + 1];
                byte fd = cff[rangePos + 2];
                int next = cff[rangePos + 3] << 8 | cff[rangePos + 4];
                for (int gid = first; gid < next && gid < glyphCount; gid++)
                {
                    fdSelect[gid] = fd;
                }

                rangePos += 3;
            }
        }
        else
        {
            throw new InvalidDataException(Resources.Messages.Lj());
        }

        return new GlyphBoundsReader(font, cffData, charStrings, globalSubrs, fdLocalSubrs, fdSelect);
    }

    /// <summary>
    /// Subroutine operands are biased so that small operands can reach the first entries: 107 below
    /// 1240 subroutines, 1131 below 33900, otherwise 32768.
    /// </summary>
    private static int ComputeSubrBias(int count)
    {
        if (count >= 1240)
        {
            return count >= 33900 ? 32768 : 1131;
        }

        return 107;
    }

    /// <summary>
    /// Throws InvalidDataException unless count bytes starting at pos lie inside data.
    /// </summary>
    private static void EnsureAvailable(ReadOnlySpan<byte> data, int pos, int count)
    {
        if (pos < 0 || pos + count > data.Length)
        {
            throw new InvalidDataException(Resources.Messages.Cd());
        }
    }

    /// <summary>
    /// Reads a CFF INDEX: a 16-bit count, an offset size of 1..4, count + 1 big-endian offsets,
    /// then the data. Returns absolute (offset, length) pairs and the position just past the data;
    /// an empty INDEX is just its two count bytes. E.g. count 2, offSize 1 and offsets 1, 4, 6 give
    /// entries of lengths 3 and 2.
    /// </summary>
    private static (List<(int Offset, int Length)> Entries, int Next) ReadIndex(ReadOnlySpan<byte> data, int pos)
    {
        EnsureAvailable(data, pos, 2);
        int count = data[pos] << 8 | data[pos + 1];
        pos += 2;
        if (count == 0)
        {
            return (new List<(int Offset, int Length)>(), pos);
        }

        EnsureAvailable(data, pos, 1);
        byte offSize = data[pos];
        pos++;
        if (offSize < 1 || offSize > 4)
        {
            throw new InvalidDataException(Resources.Messages.CB());
        }

        int[] offsets = new int[count + 1];
        for (int i = 0; i <= count; i++)
        {
            EnsureAvailable(data, pos, offSize);
            int value = 0;
            for (int b = 0; b < offSize; b++)
            {
                value = value << 8 | data[pos + b];
            }

            offsets[i] = value;
            pos += offSize;
        }

        int dataStart = pos - 1;
        var entries = new List<(int Offset, int Length)>(count);
        for (int i = 0; i < count; i++)
        {
            // Offsets count from 1 at dataStart, so offset 1 is the first data byte.
            int start = dataStart + offsets[i];
            int length = offsets[i + 1] - offsets[i];
            if (length < 0 || start < 0 || start + length > data.Length)
            {
                throw new InvalidDataException(Resources.Messages.Cb());
            }

            entries.Add((start, length));
        }

        return (entries, dataStart + offsets[count]);
    }

    /// <summary>
    /// Parses a CFF DICT into operator entries, each holding the operands that came before it.
    /// Escape operator 12 followed by b is stored as 1200 + b. Any byte that is neither an operator
    /// nor a known operand encoding throws.
    /// </summary>
    private static List<DictEntry> ParseDict(ReadOnlySpan<byte> data)
    {
        var entries = new List<DictEntry>();
        var operands = new List<double>();
        int pos = 0;
        while (pos < data.Length)
        {
            int b0 = data[pos];
            if (b0 <= 21)
            {
                int op = b0;
                pos++;
                if (b0 == 12)
                {
                    if (pos >= data.Length)
                    {
                        throw new InvalidDataException(Resources.Messages.CC());
                    }

                    op = 1200 + data[pos];
                    pos++;
                }

                // Operands are copied into the entry before the list is reused.
                entries.Add(new DictEntry(op, operands.ToArray()));
                operands.Clear();
            }
            else if (b0 == 28)
            {
                EnsureAvailable(data, pos, 3);
                operands.Add((short)(data[pos + 1] << 8 | data[pos + 2]));
                pos += 3;
            }
            else if (b0 == 29)
            {
                EnsureAvailable(data, pos, 5);
                operands.Add(data[pos + 1] << 24 | data[pos + 2] << 16 | data[pos + 3] << 8 | data[pos + 4]);
                pos += 5;
            }
            else if (b0 == 30)
            {
                pos++;
                operands.Add(ReadReal(data, ref pos));
            }
            else if (b0 >= 32 && b0 <= 246)
            {
                operands.Add(b0 - 139);
                pos++;
            }
            else if (b0 >= 247 && b0 <= 250)
            {
                EnsureAvailable(data, pos, 2);
                operands.Add((b0 - 247) * 256 + data[pos + 1] + 108);
                pos += 2;
            }
            else if (b0 >= 251 && b0 <= 254)
            {
                EnsureAvailable(data, pos, 2);
                operands.Add(-(b0 - 251) * 256 - data[pos + 1] - 108);
                pos += 2;
            }
            else
            {
                throw new InvalidDataException(Resources.Messages.Cc());
            }
        }

        return entries;
    }

    /// <summary>
    /// Decodes a packed real number nibble by nibble, high nibble first, building text for
    /// double.TryParse until nibble 15 ends it. Digit, point, exponent and minus nibbles add
    /// characters, nibble 12 appends a resource string, and 13 adds nothing. Text that fails to
    /// parse or runs off the data gives 0.
    /// </summary>
    private static double ReadReal(ReadOnlySpan<byte> data, ref int pos)
    {
        var text = new StringBuilder();
        while (pos < data.Length)
        {
            byte b = data[pos];
            pos++;
            foreach (int nibble in new[] { b >> 4, b & 15 })
            {
                if (nibble <= 9)
                {
                    text.Append((char)('0' + nibble));
                }
                else if (nibble == 10)
                {
                    text.Append('.');
                }
                else if (nibble == 11)
                {
                    text.Append('E');
                }
                else if (nibble == 12)
                {
                    text.Append(Resources.Messages.CD());
                }
                else if (nibble == 14)
                {
                    text.Append('-');
                }
                else if (nibble == 15)
                {
                    if (!double.TryParse(text.ToString(), CultureInfo.InvariantCulture, out double value))
                    {
                        return 0d;
                    }

                    return value;
                }
            }
        }

        return 0d;
    }

    private static bool HasDictEntry(List<DictEntry> dict, int key)
    {
        return dict.Exists(entry => entry.Opcode == key);
    }

    /// <summary>
    /// Returns the last operand of the first entry with this key, truncated to int, or defaultValue
    /// when no such entry has an operand.
    /// </summary>
    private static int GetDictInt(List<DictEntry> dict, int key, int defaultValue)
    {
        foreach (DictEntry entry in dict)
        {
            if (entry.Opcode == key && entry.Operands.Length >= 1)
            {
                double[] operands = entry.Operands;
                return (int)operands[operands.Length - 1];
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Reads the first two operands of the first matching entry that has at least two. Private uses
    /// it, with its operands read as size and then offset.
    /// </summary>
    private static bool TryGetDictPair(List<DictEntry> dict, int key, out int first, out int second)
    {
        foreach (DictEntry entry in dict)
        {
            if (entry.Opcode == key && entry.Operands.Length >= 2)
            {
                first = (int)entry.Operands[0];
                second = (int)entry.Operands[1];
                return true;
            }
        }

        first = 0;
        second = 0;
        return false;
    }

    /// <summary>
    /// Interpreter state for one glyph run, shared across its subroutine calls. HasWidth records
    /// that the optional width has been handled, so only the first such operator can take it.
    /// IsEnded is set by endchar to stop nested and outer loops alike, and OperatorCount feeds the
    /// MaxCffOperations cap.
    /// </summary>
    private sealed class CharStringState
    {
        public double CurrentX;
        public double CurrentY;
        public int HintCount;
        public bool HasWidth;
        public bool IsEnded;
        public int OperatorCount;
        public int LocalBias;
        /// <summary>
        /// The operand stack; subroutines push and pop on this same list.
        /// </summary>
        public readonly List<double> Stack = new(48);
        public (int Offset, int Length)[] LocalSubrs = Array.Empty<(int, int)>();
    }

    /// <summary>
    /// Accumulates absolute drawing calls from the interpreter into a bounding box and forwards
    /// them to outlineSink when one is set. The min and max fields start at extreme values and are
    /// meaningful only once HasPoints is true.
    /// </summary>
    private sealed class BoundsCollector
    {
        public bool HasPoints;
        public IGlyphOutlineSink? outlineSink;
        public double MinX = double.MaxValue;
        public double MinY = double.MaxValue;
        public double MaxX = double.MinValue;
        public double MaxY = double.MinValue;

        public void ExtendBounds(double x, double y)
        {
            HasPoints = true;
            if (x < MinX)
            {
                MinX = x;
            }

            if (y < MinY)
            {
                MinY = y;
            }

            if (x > MaxX)
            {
                MaxX = x;
            }

            if (y > MaxY)
            {
                MaxY = y;
            }
        }

        public void MoveTo2(double x, double y)
        {
            ExtendBounds(x, y);
            outlineSink?.MoveTo(x, y);
        }

        public void LineTo2(double x, double y)
        {
            ExtendBounds(x, y);
            outlineSink?.LineTo(x, y);
        }

        /// <summary>
        /// Curves extend the box by their end points and by any interior extremum on each axis, not
        /// by their control points, so the box hugs the drawn shape. Only the three later points go
        /// to the sink, since the start is the current point.
        /// </summary>
        public void CurveTo2(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3)
        {
            ExtendBounds(x0, y0);
            ExtendBounds(x3, y3);
            ExtendCurveExtrema(x0, x1, x2, x3, true);
            ExtendCurveExtrema(y0, y1, y2, y3, false);
            outlineSink?.CurveTo(x1, y1, x2, y2, x3, y3);
        }

        /// <summary>
        /// Solves B'(t) = 0 for one coordinate of the cubic; the derivative divided by 3 is a t² +
        /// b t + c with these coefficients. A near-zero a leaves the linear root -c / b, and a
        /// negative discriminant means no extremum. E.g. p = 0, 10, 10, 0 gives a = 0, b = -20 and
        /// c = 10, so t = 0.5 and the curve peaks at 7.5.
        /// </summary>
        private void ExtendCurveExtrema(double p0, double p1, double p2, double p3, bool isX)
        {
            double a = -p0 + 3d * p1 - 3d * p2 + p3;
            double b = 2d * (p0 - 2d * p1 + p2);
            double c = p1 - p0;
            if (Math.Abs(a) < 1e-12)
            {
                if (Math.Abs(b) >= 1e-12)
                {
                    ExtendAtParameter(-c / b, p0, p1, p2, p3, isX);
                }

                return;
            }

            double discriminant = b * b - 4d * a * c;
            if (discriminant < 0d)
            {
                return;
            }

            double root = Math.Sqrt(discriminant);
            ExtendAtParameter((-b + root) / (2d * a), p0, p1, p2, p3, isX);
            ExtendAtParameter((-b - root) / (2d * a), p0, p1, p2, p3, isX);
        }

        /// <summary>
        /// Only roots strictly inside (0, 1) matter, since the end points are already counted; the
        /// cubic Bernstein form gives the coordinate there.
        /// </summary>
        private void ExtendAtParameter(double t, double p0, double p1, double p2, double p3, bool isX)
        {
            if (t <= 0d || t >= 1d)
            {
                return;
            }

            double u = 1d - t;
            double value = u * u * u * p0 + 3d * u * u * t * p1 + 3d * u * t * t * p2 + t * t * t * p3;
            if (isX)
            {
                if (value < MinX)
                {
                    MinX = value;
                }

                if (value > MaxX)
                {
                    MaxX = value;
                }
            }
            else
            {
                if (value < MinY)
                {
                    MinY = value;
                }

                if (value > MaxY)
                {
                    MaxY = value;
                }
            }
        }
    }

    /// <summary>
    /// One DICT operator with its operands in the order they appeared; escape operators carry 1200
    /// plus their second byte.
    /// </summary>
    private readonly record struct DictEntry(int Opcode, double[] Operands);
}
