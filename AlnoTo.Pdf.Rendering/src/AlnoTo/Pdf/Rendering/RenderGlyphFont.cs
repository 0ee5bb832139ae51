using AlnoTo.Pdf.Content;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using Stream = AlnoTo.Pdf.Objects.PdfStream;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// The glyph source for one font on the render path. Two shapes:
/// </summary>
/// <remarks>
/// Simple (<c>TrueType</c>/<c>Type1</c>/<c>MMType1</c>): one byte per
/// glyph, decoded to text by the shared decoder and looked up by codepoint
/// in the font program, or by glyph name for an embedded Type 1 program.
/// Type 0 with Identity encoding: two bytes per glyph are the CID, mapped
/// to the glyph id through <c>CIDToGIDMap</c> (identity when absent).
/// </remarks>
internal sealed class RenderGlyphFont
{
    /// <summary>
    /// Decompression cap for an embedded program stream (64 MiB).
    /// </summary>
    private const long MaxFontBytes = 64L * 1024 * 1024;

    private readonly TrueTypeFont _font;
    private readonly GlyphBoundsReader _reader;
    // Shared text decoder: code to text, and the font's widths.
    private readonly IFontDecoder _decoder;
    private readonly bool _twoByte;
    private readonly int[] _cidToGid;

    /// <summary>
    /// An unembedded Standard-14 substitute font whose advances are taken
    /// from the substitute program itself rather than from <c>/Widths</c>.
    /// </summary>
    private readonly bool _substituteAdvance;
    /// <summary>Fake-italic shear applied to the outlines (x += y * slant).</summary>
    private readonly double _slant;
    /// <summary>Fake-bold stem widening, in font units (0 = none).</summary>
    private readonly double _embolden;

    private RenderGlyphFont(TrueTypeFont font, IFontDecoder? decoder, bool twoByte, int[]? cidToGid,
        bool substituteAdvance = false, double slant = 0, double emboldenEm = 0)
    {
        _font = font;
        _reader = GlyphBoundsReader.Create(font);
        _decoder = decoder;
        _twoByte = twoByte;
        _cidToGid = cidToGid;
        _substituteAdvance = substituteAdvance;
        _slant = slant;
        // The substitute's bold strength comes in em and is kept in font units, e.g. 0.02 em at
        // 2048 units per em is about 41 units.
        _embolden = emboldenEm * font.UnitsPerEm;
    }

    /// <summary>An embedded <c>Type1</c>/<c>MMType1</c> <c>FontFile</c>
    /// program, addressed through its glyph names.</summary>
    private readonly Type1Font? _type1;
    private readonly int _type1UnitsPerEm;
    // Names considered so far, index = glyph index.
    private readonly List<string> _type1Names = [];
    /// <summary>
    /// Type 1 glyph ids exist only once TryGid has handed them out. Outline can draw only ids
    /// issued this way.
    /// </summary>
    private readonly Dictionary<string, int> _type1NameToGid =
        new(StringComparer.Ordinal);

    private RenderGlyphFont(Type1Font type1, IFontDecoder decoder)
    {
        _type1 = type1;
        _decoder = decoder;
        _twoByte = false;
        _cidToGid = null;
        // FontMatrix expressed as a design EM. A font ships 0.001
        // (→ 1000) or 0.01 (→ 100); a nonstandard matrix maps linearly,
        // so rounding the reciprocal is exact for every real program.
        double em = type1.FontMatrix.Length != 0 ? type1.FontMatrix[0] : 0.001;
        // FontMatrix[0] of 0.001 gives 1000 units and 0.01 gives 100. A zero, negative or NaN
        // entry skips the reciprocal and uses 1000.
        int units = em > 0 ? (int)Math.Round(1 / em) : 1000;
        // A huge matrix entry rounds to 0 units (e.g. 4 → 0.25 → 0), so the result falls back to
        // 1000 rather than dividing by zero later.
        _type1UnitsPerEm = units > 0 ? units : 1000;
    }

    /// <summary>Design units per em for the font program in use —
    /// <c>_font</c> for the TrueType-flavoured sources, the FontMatrix for
    /// Type 1.</summary>
    public int UnitsPerEm => _type1 is not null ? _type1UnitsPerEm : _font.UnitsPerEm;

    /// <summary>Code units per glyph: 2 for Identity-H, else 1 — the same
    /// answer the text decoders give for the same font.</summary>
    public int CodeUnitLength => _twoByte ? 2 : 1;

    /// <summary>Builds the glyph source for a renderable font dictionary, or
    /// <see langword="null"/> when no glyph program can be found for it.</summary>
    /// <param name="decoder">The shared extraction decoder for this font.</param>
    public static RenderGlyphFont? TryCreate(
        ObjectResolver resolver, PdfDictionary fontDict, IFontDecoder decoder)
    {
        string? subtype = (resolver.Resolve(fontDict["Subtype"]) as PdfName)?.Value;
        // Every other subtype goes down the simple path, which then rejects any subtype it does
        // not know.
        return subtype == "Type0"
            ? TryCreateType0(resolver, fontDict, decoder)
            : TryCreateSimple(resolver, fontDict, decoder);
    }

    private static RenderGlyphFont? TryCreateType0(
        ObjectResolver resolver, PdfDictionary fontDict, IFontDecoder decoder)
    {
        string? encoding = (resolver.Resolve(fontDict["Encoding"]) as PdfName)?.Value;
        if (encoding is not ("Identity-H" or "Identity-V"))
        {
            return null;
        }
        // Only the first descendant font supplies the program.
        if (resolver.Resolve(fontDict["DescendantFonts"]) is not PdfArray { Count: > 0 } da ||
            resolver.Resolve(da[0]) is not PdfDictionary desc)
        {
            return null;
        }

        TrueTypeFont? font = LoadEmbeddedFont(resolver, desc);
        // Identity-V takes this path too. The vertical encoding reads two bytes per glyph exactly
        // like Identity-H.
        return font is null ? null : new(font, decoder, true, ReadCidToGidMap(resolver, desc));
    }

    private static RenderGlyphFont? TryCreateSimple(
        ObjectResolver resolver, PdfDictionary fontDict, IFontDecoder decoder)
    {
        // A /Subtype that is present must be a simple-font subtype; an
        // absent one is tolerated and left to the program parse.
        string? subtype = (resolver.Resolve(fontDict["Subtype"]) as PdfName)?.Value;
        // Type3 and other subtypes get no glyph source here.
        if (subtype is not ("TrueType" or "Type1" or "MMType1" or null))
        {
            return null;
        }

        // Embedded TrueType/OpenType program first, then the Type 1
        // `FontFile` program.
        TrueTypeFont? trueType = LoadEmbeddedFont(resolver, fontDict);
        if (trueType is not null)
        {
            return new(trueType, decoder, false, null);
        }
        Type1Font? type1 = LoadType1(resolver, fontDict);
        if (type1 is not null)
        {
            return new(type1, decoder);
        }
        // Unembedded Standard-14 (Helvetica, Times, Courier …): rasterise
        // through a metric-compatible substitute found by the base font name.
        string? baseFontName = (resolver.Resolve(fontDict["BaseFont"]) as PdfName)?.Value;
        TrueTypeFont? substitute = StandardFontSubstitutes.TryGet(baseFontName);
        if (substitute is null)
        {
            return null;
        }
        // Advance at the substitute's metrics only when the font brings no
        // widths of its own: no /Widths array and no known Standard-14 name.
        StandardFont std;
        bool dictatesWidths = resolver.Resolve(fontDict["Widths"]) is PdfArray ||
                              Standard14Fonts.TryResolve(baseFontName, out std);
        // Carry the real face's slant and weight onto the substitute.
        return new(substitute, decoder, false, null, substituteAdvance: !dictatesWidths,
            slant: StandardFontSubstitutes.SlantFor(baseFontName),
            emboldenEm: StandardFontSubstitutes.EmboldenFor(baseFontName));
    }

    /// <summary>The embedded program behind <paramref name="container"/>'s
    /// <c>FontDescriptor</c> (<c>FontFile2</c>, else <c>FontFile3</c>), or
    /// <see langword="null"/> when there is no program, it is empty, or it
    /// cannot be decoded or parsed.
    /// </summary>
    /// <remarks>Any decode or parse failure is contained here: one font's bad
    /// stream or malformed program is a missing font, not a failed page.</remarks>
    private static TrueTypeFont? LoadEmbeddedFont(
        ObjectResolver resolver, PdfDictionary container)
    {
        if (resolver.Resolve(container["FontDescriptor"]) is not PdfDictionary fd)
        {
            return null;
        }
        Stream? fontFile3 = resolver.Resolve(fd["FontFile3"]) as Stream;
        // FontFile2 wins when both streams are present. FontFile3 is used only when FontFile2 is
        // absent.
        Stream? program = resolver.Resolve(fd["FontFile2"]) as Stream ?? fontFile3;
        if (program is null)
        {
            return null;
        }
        byte[] bytes;
        try
        {
            bytes = PdfStreamDecoder.Decode(
                program, resolver.Resolve, resolver.Options.Filters, MaxFontBytes);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return null;
        }
        if (bytes.Length == 0)
        {
            return null;
        }
        try
        {
            return TrueTypeFont.Parse(bytes);
        }
        catch (Exception plain) when (IsRecoverable(plain))
        {
            // A FontFile3 program that fails the sfnt parse may be a bare
            // CFF program: retry it wrapped in an OpenType shell.
            if (program != fontFile3)
            {
                // Only a FontFile3 program gets the CFF retry. A failed FontFile2 parse means no
                // font.
                return null;
            }
            try
            {
                return TrueTypeFont.Parse(CffOpenTypeWrapper.Wrap(bytes));
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                return null;
            }
        }
    }

    /// <summary>The embedded <c>Type1</c>/<c>MMType1</c> <c>FontFile</c>
    /// program, or <see langword="null"/> when there is none or it cannot
    /// be decoded or parsed — same containment contract as
    /// <see cref="LoadEmbeddedFont"/>.</summary>
    private static Type1Font? LoadType1(ObjectResolver resolver, PdfDictionary fontDict)
    {
        if (resolver.Resolve(fontDict["FontDescriptor"]) is not PdfDictionary fd ||
            resolver.Resolve(fd["FontFile"]) is not Stream program)
        {
            return null;
        }
        try
        {
            byte[] bytes = PdfStreamDecoder.Decode(
                program, resolver.Resolve, resolver.Options.Filters, MaxFontBytes);
            // Length1/Length2 on the stream dictionary locate the clear and
            // encrypted sections of the program.
            long? length1 = (resolver.Resolve(program.Dictionary["Length1"]) as PdfInteger)?.Value;
            long? length2 = (resolver.Resolve(program.Dictionary["Length2"]) as PdfInteger)?.Value;
            // Length1 and Length2 are narrowed to int. An absent length is passed as null for the
            // parser to work out.
            return Type1FontProgram.TryParse(bytes,
                length1 is { } l1 ? (int)l1 : null,
                length2 is { } l2 ? (int)l2 : null);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return null;
        }
    }

    /// <summary>Identity-H <c>/CIDToGIDMap</c>, or <see langword="null"/> for
    /// Identity (identity mapping).</summary>
    private static int[]? ReadCidToGidMap(ObjectResolver resolver, PdfDictionary cidFont)
    {
        if (resolver.Resolve(cidFont["CIDToGIDMap"]) is not Stream map)
        {
            return null; // Identity (PDF default)
        }
        try
        {
            byte[] data = PdfStreamDecoder.Decode(
                map, resolver.Resolve, resolver.Options.Filters, MaxFontBytes);
            // The map is indexed by CID, each entry a big-endian two-byte GID.
            var table = new int[data.Length / 2];
            // An odd trailing byte is dropped, e.g. 5 bytes give 2 entries. A CID past the end
            // becomes GID 0 in TryGid.
            for (int i = 0; i < table.Length; i++)
            {
                // The bytes 0x00 0x2A map this CID to glyph 42.
                table[i] = (data[2 * i] << 8) | data[(2 * i) + 1];
            }
            return table;
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return null;
        }
    }

    /// <summary>PDF width (in em) of the code: the shared decoder's width,
    /// or — for a Standard-14 substitute — the glyphs' own advances in the
    /// substitute font's units per em.</summary>
    public double Width(ReadOnlySpan<byte> code)
    {
        // The substitute path measures each byte as its own code. A byte with no glyph adds
        // nothing to the width.
        if (_substituteAdvance && _font is { } glyphFont)
        {
            int upem = UnitsPerEm > 0 ? UnitsPerEm : 1000;
            double width = 0;
            for (int i = 0; i < code.Length; i++)
            {
                if (TryGid(code.Slice(i, 1), out int gid))
                {
                    // An advance of 556 units at 1000 units per em adds 0.556 em.
                    width += glyphFont.AdvanceWidth(gid) / (double)upem;
                }
            }
            return width;
        }
        try
        {
            return _decoder.Width(code);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return 0; // a decoder fault costs one advance, not the page
        }
    }

    /// <summary>
    /// Advance in em for a glyph: the program's own advance, else the
    /// outline's ink width, else a quarter em.
    /// </summary>
    public double FallbackAdvanceEm(int glyphId)
    {
        int em = UnitsPerEm > 0 ? UnitsPerEm : 1000;
        if (_font is { } glyphFont)
        {
            try
            {
                double advance = glyphFont.AdvanceWidth(glyphId) / (double)em;
                // A zero advance falls through to the outline measure, so blank-metric glyphs
                // still move the pen.
                if (advance > 0)
                {
                    return advance;
                }
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                // Outline-only fallback below still has a chance to help.
            }
        }

        double outlineWidth = OutlineWidthEm(glyphId, em);
        // A glyph with no advance and no ink, such as an empty outline, still moves the pen by a
        // quarter em.
        return outlineWidth > 0 ? outlineWidth : 0.25;
    }

    private double OutlineWidthEm(int glyphId, int em)
    {
        double minX = double.MaxValue;
        double maxX = double.MinValue;
        foreach (IReadOnlyList<(double X, double Y)> contour in Outline(glyphId))
        {
            foreach ((double x, double _) in contour)
            {
                if (x < minX)
                {
                    minX = x;
                }
                if (x > maxX)
                {
                    maxX = x;
                }
            }
        }

        // This also covers an empty outline: MaxValue > MinValue is false, so the result is 0. A
        // NaN coordinate gives 0 as well.
        if (!(maxX > minX))
        {
            return 0;
        }
        return (maxX - minX) / em;
    }

    /// <summary>True when the string's first code unit names a glyph the
    /// program can produce.</summary>
    public bool TryGid(ReadOnlySpan<byte> code, out int glyphId)
    {
        glyphId = 0;
        if (_type1 is not null)
        {
            // Byte → glyph name through the program's encoding → index.
            if (code.Length < 1)
            {
                return false;
            }
            // Only the first byte is looked up, so one code unit yields one glyph name.
            string name = _type1.Encoding[code[0]];
            if (name is null || !_type1.HasGlyph(name))
            {
                return false;
            }
            if (!_type1NameToGid.TryGetValue(name, out glyphId))
            {
                // A new name takes the next list position, so _type1Names[id] and
                // _type1NameToGid[name] always agree.
                glyphId = _type1Names.Count;
                _type1Names.Add(name);
                _type1NameToGid[name] = glyphId;
            }
            return true;
        }
        if (_twoByte)
        {
            if (code.Length < 2)
            {
                return false;
            }
            // The two bytes form a big-endian CID, e.g. 0x01 0x02 gives 258.
            int cid = (code[0] << 8) | code[1];
            glyphId = _cidToGid is null
                ? cid // Identity: the CID IS the glyph id
                : (cid >= 0 && cid < _cidToGid.Length) ? _cidToGid[cid] : 0;
            // Out-of-range CID → .notdef (GID 0) exactly like an in-range
            // unmapped one.
            return true;
        }
        string? text;
        try
        {
            text = _decoder.Decode(code);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return false;
        }
        // A code that decodes to no text has no codepoint and therefore no glyph.
        if (text.Length == 0)
        {
            return false;
        }
        // A surrogate pair becomes one codepoint. Text of several characters is mapped by its
        // first one only.
        int codepoint = char.IsHighSurrogate(text[0]) && text.Length > 1 && char.IsLowSurrogate(text[1])
            ? char.ConvertToUtf32(text[0], text[1])
            : text[0];
        glyphId = _font.GidForCodepoint(codepoint);
        return true;
    }

    /// <summary>
    /// The glyph's contours in font units, with the fake-bold widening and
    /// fake-italic shear applied. Empty when the glyph has no outline or the
    /// program data cannot be read.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<(double X, double Y)>> Outline(int glyphId)
    {
        var sink = new GlyphContourSink();
        try
        {
            if (_type1 is not null)
            {
                if (glyphId < 0 || glyphId >= _type1Names.Count)
                {
                    return [];
                }
                _type1.DrawGlyph(_type1Names[glyphId], sink);
            }
            else
            {
                _reader.TryGetOutline(glyphId, sink);
            }
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return [];
        }

        // Widening runs on the upright outline, and the shear below then moves the widened points.
        // Reversing the two would offset edges that are already slanted.
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours =
            _embolden > 0 ? Embolden(sink.Contours, _embolden) : sink.Contours;
        if (_slant == 0)
        {
            return contours;
        }
        var slanted = new List<IReadOnlyList<(double X, double Y)>>(contours.Count);
        foreach (IReadOnlyList<(double X, double Y)> contour in contours)
        {
            var points = new (double X, double Y)[contour.Count];
            for (int i = 0; i < contour.Count; i++)
            {
                (double x, double y) = contour[i];
                // With slant 0.2, a point at y = 700 moves right by 140 units. The baseline stays
                // put and descenders lean left.
                points[i] = (x + (y * _slant), y);
            }
            slanted.Add(points);
        }
        return slanted;
    }

    /// <summary>
    /// Widens every contour outward by <paramref name="strength"/> font units,
    /// the outward side taken from the winding of the largest contour.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<(double X, double Y)>> Embolden(
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours, double strength)
    {
        // The negated test also turns away a NaN strength.
        if (contours.Count == 0 || !(strength > 0) || !double.IsFinite(strength))
        {
            return contours;
        }
        double dominantArea = 0;
        foreach (IReadOnlyList<(double X, double Y)> contour in contours)
        {
            double area = SignedArea(contour);
            if (Math.Abs(area) > Math.Abs(dominantArea))
            {
                dominantArea = area;
            }
        }
        if (dominantArea == 0 || !double.IsFinite(dominantArea))
        {
            return contours;
        }
        // A positive area means counter-clockwise with y up. Contours wound against this one get
        // their normals pointing inward, so counters shrink while strokes grow.
        double side = dominantArea > 0 ? 1 : -1;

        var result = new List<IReadOnlyList<(double X, double Y)>>(contours.Count);
        foreach (IReadOnlyList<(double X, double Y)> contour in contours)
        {
            var points = new List<(double X, double Y)>(contour.Count);
            foreach ((double X, double Y) point in contour)
            {
                // Repeated points would make zero-length edges, whose normal is (0, 0), and the
                // corner offset would collapse.
                if (points.Count != 0 && points[^1] == point)
                {
                    continue;
                }
                points.Add(point);
            }
            // The closing duplicate is taken out so the first point is not offset twice. It is
            // restored after the loop so the contour stays closed.
            bool closed = points.Count > 1 && points[^1] == points[0];
            if (closed)
            {
                points.RemoveAt(points.Count - 1);
            }
            // Fewer than three distinct points enclose no area, so such a contour is passed
            // through untouched.
            if (points.Count < 3)
            {
                result.Add(contour);
                continue;
            }

            var moved = new (double X, double Y)[points.Count + (closed ? 1 : 0)];
            for (int i = 0; i < points.Count; i++)
            {
                (double X, double Y) previous = points[(i - 1 + points.Count) % points.Count];
                (double X, double Y) current = points[i];
                (double X, double Y) next = points[(i + 1) % points.Count];
                (double inX, double inY) = OutwardNormal(previous, current, side);
                (double outX, double outY) = OutwardNormal(current, next, side);
                // Move along the sum of both edge normals; the divisor is
                // capped so sharp corners do not spike.
                double denominator = 1 + (inX * outX) + (inY * outY);
                // On a straight run both normals match, so the dot is 1 and the divisor is 2, and
                // the point moves exactly strength. At a right angle the divisor is 1 and the
                // corner moves √2·strength along the diagonal. A very sharp corner is held to a
                // divisor of 0.5.
                double factor = denominator > 0.5 ? strength / denominator : strength / 0.5;
                double dx = (inX + outX) * factor;
                double dy = (inY + outY) * factor;
                // A non-finite offset leaves that point where it was rather than poisoning the
                // contour.
                moved[i] = double.IsFinite(dx) && double.IsFinite(dy)
                    ? (current.X + dx, current.Y + dy)
                    : current;
            }
            if (closed)
            {
                moved[^1] = moved[0];
            }
            result.Add(moved);
        }
        return result;
    }

    private static (double X, double Y) OutwardNormal(
        (double X, double Y) from, (double X, double Y) to, double side)
    {
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        double length = Math.Sqrt((dx * dx) + (dy * dy));
        if (!(length > 0) || !double.IsFinite(length))
        {
            return (0, 0);
        }
        // For side 1 an edge heading +x gets the normal (0, -1), which is outward for a
        // counter-clockwise contour.
        return (side * dy / length, -side * dx / length);
    }

    private static double SignedArea(IReadOnlyList<(double X, double Y)> contour)
    {
        double sum = 0;
        for (int i = 0; i < contour.Count; i++)
        {
            (double X, double Y) current = contour[i];
            (double X, double Y) next = contour[(i + 1) % contour.Count];
            // This is the shoelace sum. The square (0,0),(1,0),(1,1),(0,1) sums to 2, giving an
            // area of +1.
            sum += (current.X * next.Y) - (next.X * current.Y);
        }
        return sum / 2;
    }

    /// <summary>
    /// One glyph's outline as device-space contours, still unrasterised.
    /// Empty = blank glyph (space) or unreadable program data.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<(double X, double Y)>> DeviceContours(
        int glyphId, TextMatrix render,
        double penU, double mediaX0, double mediaY1, double scale)
    {
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> glyph = Outline(glyphId);
        if (glyph.Count == 0)
        {
            return [];
        }
        // One unit in the program's own em.
        double unitScale = 1.0 / (UnitsPerEm > 0 ? UnitsPerEm : 1000);
        var result = new List<IReadOnlyList<(double X, double Y)>>(glyph.Count);
        foreach (IReadOnlyList<(double X, double Y)> contour in glyph)
        {
            var device = new List<(double X, double Y)>(contour.Count);
            bool finite = true;
            foreach ((double ux, double uy) in contour)
            {
                (double tx, double ty) = render.Apply(
                    penU + (ux * unitScale), uy * unitScale);
                // One non-finite point drops the whole contour, since a partial contour would draw
                // a false shape.
                if (!double.IsFinite(tx) || !double.IsFinite(ty))
                {
                    finite = false;
                    break;
                }
                // The y axis is flipped against the media top, e.g. mediaY1 792, ty 700 and scale
                // 2 give row 184.
                device.Add(((tx - mediaX0) * scale, (mediaY1 - ty) * scale));
            }
            // A single point cannot form an edge, so it is dropped.
            if (finite && device.Count >= 2)
            {
                result.Add(device);
            }
        }
        return result;
    }

    /// <summary>
    /// Only OutOfMemoryException and StackOverflowException are let through. Every other failure
    /// degrades one glyph or font.
    /// </summary>
    private static bool IsRecoverable(Exception exception) =>
        exception is not (OutOfMemoryException or StackOverflowException);
}
