/*
 * Turns a PDF font dictionary into glyph outlines and advances for masking text. Create picks a
 * composite or a simple path from one name in the dictionary. The simple path tries an embedded
 * outline program, then a Type 1 program, then a standard outline chosen from the base font name,
 * with synthetic italic skew and bold weight. Callers map code bytes to glyph ids with
 * TryGetGlyphId, then fetch outlines through GetGlyphContours or GetTransformedContours and
 * advances through MeasureWidth or GetGlyphWidth. For Type 1 fonts, TryGetGlyphId hands out the
 * glyph ids itself, so it must run for a code before that id reaches the outline methods.
 */
using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using Strings;
using Contour = System.Collections.Generic.IReadOnlyList<(double X, double Y)>;

namespace GlyphMasking;

/// <summary>A renderable glyph-outline font — a decoded program plus the decoder that maps PDF bytes to Unicode (for cmap lookup).</summary>
internal sealed class PdfFont
{
    /// <summary>
    /// Cap of 64 MiB on the decoded size, passed to every stream decode below.
    /// </summary>
    private const long MaxDecodedBytes = 67108864L;

    /// <summary>
    /// Only the outline-font constructor sets this and only the Type 1 constructor sets _type1, so
    /// members branch on whether _type1 is null.
    /// </summary>
    private readonly TrueTypeFont? _font;
    private readonly GlyphBoundsReader? _bounds;
    private readonly IFontDecoder _decoder;
    private readonly bool _cidKeyed;
    /// <summary>
    /// Indexed by CID; when null, the CID itself is used as the glyph id.
    /// </summary>
    private readonly int[]? _cidToGid;
    private readonly bool _measureWithFont;
    /// <summary>
    /// Horizontal shear factor; each point becomes (x + y * skew, y).
    /// </summary>
    private readonly double _italicSkew;
    /// <summary>
    /// Stored in font units, e.g. a weight of 0.02 on a 2048-unit em gives an outward offset of
    /// 40.96 units.
    /// </summary>
    private readonly double _emboldenAmount;
    private readonly Type1Font? _type1;
    private readonly int _type1UnitsPerEm;
    /// <summary>
    /// A Type 1 glyph id is an index into _glyphNames, and _glyphIds is the reverse lookup; both
    /// grow lazily in TryGetGlyphId.
    /// </summary>
    private readonly List<string> _glyphNames = new List<string>();
    private readonly Dictionary<string, int> _glyphIds = new Dictionary<string, int>(StringComparer.Ordinal);

    private PdfFont(TrueTypeFont font, IFontDecoder decoder, bool cidKeyed, int[]? cidToGid, bool measureWithFont = false, double italicSkew = 0d, double boldWeight = 0d)
    {
        _font = font;
        _bounds = GlyphBoundsReader.Create(font);
        _decoder = decoder;
        _cidKeyed = cidKeyed;
        _cidToGid = cidToGid;
        _measureWithFont = measureWithFont;
        _italicSkew = italicSkew;
        _emboldenAmount = boldWeight * font.UnitsPerEm;
    }

    private PdfFont(Type1Font font, IFontDecoder decoder)
    {
        _type1 = font;
        _decoder = decoder;
        _cidKeyed = false;
        _cidToGid = null;
        // Derives units per em from the first FontMatrix entry: 0.001 gives 1000 and 0.0005 gives
        // 2000. An empty matrix, a non-positive scale, or a scale so large that 1/scale rounds to
        // 0 falls back to 1000.
        double scale = font.FontMatrix.Length != 0 ? font.FontMatrix[0] : 0.001;
        int unitsPerEm = scale > 0d ? (int)Math.Round(1d / scale) : 1000;
        _type1UnitsPerEm = unitsPerEm > 0 ? unitsPerEm : 1000;
    }

    public int UnitsPerEm => _type1 is null ? _font!.UnitsPerEm : _type1UnitsPerEm;

    /// <summary>
    /// Composite fonts consume two-byte codes, simple fonts one byte.
    /// </summary>
    public int BytesPerCode => _cidKeyed ? 2 : 1;

    /// <summary>Decodes one font dictionary into a renderable font, or null when its program can't be read.</summary>
    public static PdfFont? Create(ObjectResolver resolver, PdfDictionary fontDict, IFontDecoder decoder)
    {
        // Any value other than the one composite name, including a missing entry, takes the simple
        // path.
        if ((resolver.Resolve(fontDict[StringTable.CachedString013()]) as PdfName)?.Value != StringTable.CachedString108())
            return CreateSimple(resolver, fontDict, decoder);
        return CreateComposite(resolver, fontDict, decoder);
    }

    private static PdfFont? CreateComposite(ObjectResolver resolver, PdfDictionary fontDict, IFontDecoder decoder)
    {
        string? encoding = (resolver.Resolve(fontDict[StringTable.CachedString109()]) as PdfName)?.Value;
        // Only two encoding names are accepted; any other composite encoding yields no font.
        if (encoding != StringTable.CachedString254() && encoding != StringTable.CachedString255()) return null;
        if (resolver.Resolve(fontDict[StringTable.CachedString115()]) is not PdfArray descendants || descendants.Count <= 0) return null;
        // Only the first descendant font is used.
        if (resolver.Resolve(descendants[0]) is not PdfDictionary descendant) return null;
        TrueTypeFont? font = LoadTrueType(resolver, descendant);
        if (font is null) return null;
        return new PdfFont(font, decoder, true, LoadCidToGidMap(resolver, descendant));
    }

    private static PdfFont? CreateSimple(ObjectResolver resolver, PdfDictionary fontDict, IFontDecoder decoder)
    {
        string? subtype = (resolver.Resolve(fontDict[StringTable.CachedString013()]) as PdfName)?.Value;
        // Accepts three subtype names or an absent entry; any other subtype is rejected.
        if (subtype != StringTable.CachedString256() && subtype != StringTable.CachedString257() && subtype != StringTable.CachedString258() && subtype != null) return null;
        TrueTypeFont? embedded = LoadTrueType(resolver, fontDict);
        if (embedded is not null) return new PdfFont(embedded, decoder, false, null);
        Type1Font? type1 = LoadType1(resolver, fontDict);
        if (type1 is not null) return new PdfFont(type1, decoder);
        string? baseFont = (resolver.Resolve(fontDict[StringTable.CachedString114()]) as PdfName)?.Value;
        TrueTypeFont? standard = FontStyleHeuristics.LoadStandardOutline(baseFont);
        if (standard is null) return null;
        // Font-derived widths are used only when the dictionary has no array under that key and
        // Standard14Fonts can't resolve the base font.
        bool measureWithFont = resolver.Resolve(fontDict[StringTable.CachedString112()]) is not PdfArray && !Standard14Fonts.TryResolve(baseFont, out _);
        return new PdfFont(standard, decoder, false, null, measureWithFont, FontStyleHeuristics.ItalicSkew(baseFont), FontStyleHeuristics.BoldWeight(baseFont));
    }

    private static TrueTypeFont? LoadTrueType(ObjectResolver resolver, PdfDictionary fontDict)
    {
        if (resolver.Resolve(fontDict[StringTable.CachedString259()]) is not PdfDictionary descriptorObj) return null;
        PdfStream? fallbackStream = resolver.Resolve(descriptorObj[StringTable.CachedString260()]) as PdfStream;
        // The stream under the first descriptor key is preferred; the second key's stream is the
        // fallback.
        PdfStream? stream = resolver.Resolve(descriptorObj[StringTable.CachedString261()]) as PdfStream ?? fallbackStream;
        if (stream is null) return null;
        byte[] data;
        try { data = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxDecodedBytes); }
        catch (Exception e) when (IsRecoverable(e)) { return null; }
        if (data.Length == 0) return null;
        try
        {
            return TrueTypeFont.Parse(data);
        }
        catch (Exception e) when (IsRecoverable(e))
        {
            // A parse failure on the preferred stream ends the attempt. Only fallback data is
            // retried after CffOpenTypeWrapper wraps it.
            if (!ReferenceEquals(stream, fallbackStream)) return null;
            try { return TrueTypeFont.Parse(CffOpenTypeWrapper.Wrap(data)); }
            catch (Exception e2) when (IsRecoverable(e2)) { return null; }
        }
    }

    private static Type1Font? LoadType1(ObjectResolver resolver, PdfDictionary fontDict)
    {
        if (resolver.Resolve(fontDict[StringTable.CachedString259()]) is not PdfDictionary descriptorObj) return null;
        if (resolver.Resolve(descriptorObj[StringTable.CachedString262()]) is not PdfStream fontFileStream) return null;
        byte[] data;
        try { data = PdfStreamDecoder.Decode(fontFileStream, resolver.Resolve, resolver.Options.Filters, MaxDecodedBytes); }
        catch (Exception e) when (IsRecoverable(e)) { return null; }
        // Both lengths are optional and passed through as nullable values.
        long? length1 = (resolver.Resolve(fontFileStream.Dictionary[StringTable.CachedString263()]) as PdfInteger)?.Value;
        long? length2 = (resolver.Resolve(fontFileStream.Dictionary[StringTable.CachedString264()]) as PdfInteger)?.Value;
        try { return Type1FontProgram.TryParse(data, (int?)length1, (int?)length2); }
        catch (Exception e) when (IsRecoverable(e)) { return null; }
    }

    private static int[]? LoadCidToGidMap(ObjectResolver resolver, PdfDictionary fontDict)
    {
        if (resolver.Resolve(fontDict[StringTable.CachedString265()]) is not PdfStream mapStream) return null;
        try
        {
            byte[] data = PdfStreamDecoder.Decode(mapStream, resolver.Resolve, resolver.Options.Filters, MaxDecodedBytes);
            // Reads big-endian 16-bit pairs, and an odd trailing byte is ignored; e.g. bytes 0x01
            // 0x2C map CID n to glyph 300.
            int[] map = new int[data.Length / 2];
            for (int i = 0; i < map.Length; i++) map[i] = data[2 * i] << 8 | data[2 * i + 1];
            return map;
        }
        catch (Exception e) when (IsRecoverable(e)) { return null; }
    }

    /// <summary>The advance of a code run in text-space units (1/em).</summary>
    public double MeasureWidth(ReadOnlySpan<byte> bytes)
    {
        // Takes each byte as a separate code. A code that maps to no glyph adds nothing, and an
        // advance of 1229 on a 2048-unit em adds 0.6.
        if (_measureWithFont && _font is { } font)
        {
            int unitsPerEm = UnitsPerEm > 0 ? UnitsPerEm : 1000;
            double width = 0d;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (TryGetGlyphId(bytes.Slice(i, 1), out int glyphId)) width += (double)font.AdvanceWidth(glyphId) / unitsPerEm;
            }
            return width;
        }
        // Decoder errors count as zero width.
        try { return _decoder.Width(bytes); }
        catch (Exception e) when (IsRecoverable(e)) { return 0d; }
    }

    /// <summary>A glyph's advance in em units, estimated from its outline when the font has none.</summary>
    public double GetGlyphWidth(int glyphId)
    {
        int unitsPerEm = UnitsPerEm > 0 ? UnitsPerEm : 1000;
        if (_font is { } font)
        {
            try
            {
                double advance = (double)font.AdvanceWidth(glyphId) / unitsPerEm;
                // A zero or negative advance, or a failed lookup, falls through to the outline
                // estimate. A glyph with neither yields a quarter em.
                if (advance > 0d) return advance;
            }
            catch (Exception e) when (IsRecoverable(e)) { }
        }
        double estimated = EstimateWidthFromContours(glyphId, unitsPerEm);
        if (estimated > 0d) return estimated;
        return 0.25;
    }

    /// <summary>
    /// Width is the horizontal extent of the outline after synthetic bold and skew, since it reads
    /// GetGlyphContours.
    /// </summary>
    private double EstimateWidthFromContours(int glyphId, int unitsPerEm)
    {
        double minX = double.MaxValue;
        double maxX = double.MinValue;
        foreach (var contour in GetGlyphContours(glyphId))
        {
            foreach (var point in contour)
            {
                if (point.X < minX) minX = point.X;
                if (point.X > maxX) maxX = point.X;
            }
        }
        // With no points, minX stays MaxValue and maxX stays MinValue, so this returns 0, as it
        // does for a zero-width vertical stroke.
        if (!(maxX > minX)) return 0d;
        return (maxX - minX) / unitsPerEm;
    }

    /// <summary>Maps one character code to a glyph index.</summary>
    public bool TryGetGlyphId(ReadOnlySpan<byte> code, out int glyphId)
    {
        glyphId = 0;
        if (_type1 is { } type1)
        {
            if (code.Length < 1) return false;
            // Only the first code byte is looked up in the Type 1 encoding.
            string? glyphName = type1.Encoding[code[0]];
            if (glyphName == null || !type1.HasGlyph(glyphName)) return false;
            // Ids follow the order of first use: the first distinct name gets 0 and the next gets
            // 1. A repeated name reuses its id.
            if (!_glyphIds.TryGetValue(glyphName, out glyphId))
            {
                glyphId = _glyphNames.Count;
                _glyphNames.Add(glyphName);
                _glyphIds[glyphName] = glyphId;
            }
            return true;
        }
        if (_cidKeyed)
        {
            if (code.Length < 2) return false;
            // Big-endian CID from the first two bytes. A CID past the end of the map becomes glyph
            // 0 and still reports success.
            int cid = code[0] << 8 | code[1];
            glyphId = _cidToGid == null ? cid : cid >= 0 && cid < _cidToGid.Length ? _cidToGid[cid] : 0;
            return true;
        }
        string text;
        try { text = _decoder.Decode(code); }
        catch (Exception e) when (IsRecoverable(e)) { return false; }
        if (text.Length == 0) return false;
        // Uses only the first decoded code point, joining a surrogate pair; high 0xD83D with low
        // 0xDE00 gives 0x1F600.
        int codepoint = char.IsHighSurrogate(text[0]) && text.Length > 1 && char.IsLowSurrogate(text[1]) ? char.ConvertToUtf32(text[0], text[1]) : text[0];
        glyphId = _font!.GidForCodepoint(codepoint);
        return true;
    }

    /// <summary>A glyph's contours in font units, with synthetic bold and italic applied.</summary>
    public IReadOnlyList<Contour> GetGlyphContours(int glyphId)
    {
        var sink = new GlyphContourSink();
        try
        {
            if (_type1 is { } type1)
            {
                // Ids never issued by TryGetGlyphId have no name and give no contours.
                if (glyphId < 0 || glyphId >= _glyphNames.Count) return Array.Empty<Contour>();
                type1.DrawGlyph(_glyphNames[glyphId], sink);
            }
            else
            {
                // The result is ignored; the sink keeps whatever contours were drawn.
                _bounds!.TryGetOutline(glyphId, sink);
            }
        }
        catch (Exception e) when (IsRecoverable(e)) { return Array.Empty<Contour>(); }
        // Emboldening runs before skewing, so the offset is computed on the upright outline.
        IReadOnlyList<Contour> contours = _emboldenAmount > 0d ? Embolden(sink.Contours, _emboldenAmount) : sink.Contours;
        if (_italicSkew == 0d) return contours;
        var skewed = new List<Contour>(contours.Count);
        foreach (var contour in contours)
        {
            var points = new (double X, double Y)[contour.Count];
            for (int i = 0; i < contour.Count; i++)
            {
                var (x, y) = contour[i];
                // With skew 0.2, point (100, 500) moves to (200, 500); points on the baseline
                // don't move.
                points[i] = (x + y * _italicSkew, y);
            }
            skewed.Add(points);
        }
        return skewed;
    }

    /// <summary>Offsets every contour outward by <paramref name="amount"/> font units along its vertex normals.</summary>
    internal static IReadOnlyList<Contour> Embolden(IReadOnlyList<Contour> contours, double amount)
    {
        if (contours.Count == 0 || !(amount > 0d) || !double.IsFinite(amount)) return contours;
        // The contour with the largest absolute area sets the orientation. Its sign decides which
        // side of every edge counts as outward for all contours.
        double dominantArea = 0d;
        foreach (var contour in contours)
        {
            double area = SignedArea(contour);
            if (Math.Abs(area) > Math.Abs(dominantArea)) dominantArea = area;
        }
        if (dominantArea == 0d || !double.IsFinite(dominantArea)) return contours;
        double orientation = dominantArea > 0d ? 1d : -1d;
        var result = new List<Contour>(contours.Count);
        foreach (var contour in contours)
        {
            var points = new List<(double X, double Y)>(contour.Count);
            foreach (var point in contour)
            {
                // Consecutive duplicate points are dropped so every edge has non-zero length.
                if (points.Count != 0 && points[^1] == point) continue;
                points.Add(point);
            }
            bool closed = points.Count > 1 && points[^1] == points[0];
            if (closed) points.RemoveAt(points.Count - 1);
            // Contours with fewer than three distinct points are kept unchanged.
            if (points.Count < 3)
            {
                result.Add(contour);
                continue;
            }
            var offset = new (double X, double Y)[points.Count + (closed ? 1 : 0)];
            for (int i = 0; i < points.Count; i++)
            {
                var previous = points[(i - 1 + points.Count) % points.Count];
                var current = points[i];
                var next = points[(i + 1) % points.Count];
                var (inX, inY) = EdgeNormal(previous, current, orientation);
                var (outX, outY) = EdgeNormal(current, next, orientation);
                double sumX = inX + outX;
                double sumY = inY + outY;
                // The denominator is 1 plus the cosine between the two edge normals. A straight
                // run gives 2 and a displacement of exactly amount; a right angle gives 1, putting
                // the vertex on the miter corner at amount times √2. Angles of 120° or more
                // between normals are clamped at 0.5 to limit spikes.
                double denominator = 1d + inX * outX + inY * outY;
                double factor = denominator > 0.5 ? amount / denominator : amount / 0.5;
                double dx = sumX * factor;
                double dy = sumY * factor;
                // A non-finite displacement leaves the vertex where it was.
                offset[i] = double.IsFinite(dx) && double.IsFinite(dy) ? (current.X + dx, current.Y + dy) : current;
            }
            if (closed) offset[^1] = offset[0];
            result.Add(offset);
        }
        return result;
    }

    /// <summary>
    /// Returns the unit normal to the right of travel, flipped when orientation is -1. Edge
    /// (0,0)→(10,0) with orientation 1 gives (0,-1). A zero-length or non-finite edge gives (0,0).
    /// </summary>
    private static (double X, double Y) EdgeNormal((double X, double Y) from, (double X, double Y) to, double orientation)
    {
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (!(length > 0d) || !double.IsFinite(length)) return (0d, 0d);
        return (orientation * dy / length, -orientation * dx / length);
    }

    /// <summary>
    /// Shoelace sum; positive for counter-clockwise contours in y-up units. An empty contour gives
    /// 0.
    /// </summary>
    private static double SignedArea(Contour contour)
    {
        double area = 0d;
        for (int i = 0; i < contour.Count; i++)
        {
            var current = contour[i];
            var next = contour[(i + 1) % contour.Count];
            area += current.X * next.Y - next.X * current.Y;
        }
        return area / 2d;
    }

    /// <summary>A glyph's contours mapped through the text matrix into device space (y down), dropping contours with non-finite points.</summary>
    public IReadOnlyList<Contour> GetTransformedContours(int glyphId, TextMatrix matrix, double offsetX, double originX, double originY, double scale)
    {
        IReadOnlyList<Contour> contours = GetGlyphContours(glyphId);
        if (contours.Count == 0) return Array.Empty<Contour>();
        // Font units become text-space units through 1/UnitsPerEm, and offsetX is added in text
        // space before the matrix.
        double unit = 1d / (UnitsPerEm > 0 ? UnitsPerEm : 1000);
        var result = new List<Contour>(contours.Count);
        foreach (var contour in contours)
        {
            var points = new List<(double X, double Y)>(contour.Count);
            bool finite = true;
            foreach (var (x, y) in contour)
            {
                var (tx, ty) = matrix.Apply(offsetX + x * unit, y * unit);
                if (!double.IsFinite(tx) || !double.IsFinite(ty))
                {
                    finite = false;
                    break;
                }
                // Shifts by the origin, flips y, and scales; ty 700 with originY 792 and scale 2
                // gives y 184.
                points.Add(((tx - originX) * scale, (originY - ty) * scale));
            }
            // A contour with any non-finite point, or fewer than two points, is dropped whole.
            if (finite && points.Count >= 2) result.Add(points);
        }
        return result;
    }

    /// <summary>
    /// Every exception except these two is treated as a reason to skip the item and carry on.
    /// </summary>
    private static bool IsRecoverable(Exception e) => !(e is OutOfMemoryException || e is StackOverflowException);
}
