/*
 * Reads glyph outlines from a parsed font and writes edited ones back by rebuilding the whole font
 * file from its tables. On glyf fonts, replaced glyphs become new simple or composite glyph
 * records, and every other glyph's bytes are copied over and padded. On CFF fonts, every outline
 * is read back, the replacements are swapped in, and the full charstring set is rebuilt. CFF2
 * fonts are refused. Each rebuild also rewrites left side bearings and the index-to-loc format,
 * and SetOutlines (glyf) and SetComposite finish with ApplyMaxpLimits to recompute the composite
 * limits.
 */
using System.Buffers.Binary;
using Cff2Charstrings;
using GlyphOutlines;

namespace AlnoTo.Fonts;

/// <summary>
/// Reads and rewrites glyph outlines in fonts, preserving the other glyphs and tables of the file.
/// </summary>
public static class GlyphOutlineEditor
{
    /// <summary>Reads a glyph's outline. Empty paths (space, <c>.notdef</c>) have their advance preserved.</summary>
    public static GlyphPath ReadOutline(byte[] font, int glyphId)
    {
        ArgumentNullException.ThrowIfNull(font);
        // The font is parsed before the range check because the glyph count comes from the parsed
        // font.
        var parsed = ParseFont(font);
        if (glyphId < 0 || glyphId >= parsed.GlyphCount)
        {
            throw new ArgumentOutOfRangeException(nameof(glyphId), "Glyph id is out of range for this font.");
        }
        // A new GlyphBoundsReader is created on each call, so reading many glyphs this way repeats
        // that setup; the shared-reader overload avoids it.
        return ReadOutline(parsed, GlyphBoundsReader.Create(parsed), glyphId);
    }

    /// <summary>
    /// Reads a glyph's outline from an already-parsed <see cref="TrueTypeFont"/>.
    /// Empty paths have their advance preserved.
    /// </summary>
    public static GlyphPath ReadOutline(TrueTypeFont font, int glyphId)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (glyphId < 0 || glyphId >= font.GlyphCount)
        {
            throw new ArgumentOutOfRangeException(nameof(glyphId), "Glyph id is out of range for this font.");
        }
        return ReadOutline(font, GlyphBoundsReader.Create(font), glyphId);
    }

    /// <summary>
    /// Reads every glyph's outline — the parse and the reader state shared across
    /// the set (a whole font in one call rather than one <see cref="ReadOutline(TrueTypeFont,int)"/> each).
    /// </summary>
    public static IReadOnlyList<GlyphPath> ReadAllOutlines(byte[] font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // The result is indexed by glyph ID, with one entry for every glyph from 0 to GlyphCount -
        // 1.
        return ReadAllOutlines2(ParseFont(font));
    }

    /// <summary>Replaces a glyph's outline; every other glyph is preserved.</summary>
    /// <param name="tolerance">Curve tolerance in <b>font units</b>.</param>
    public static byte[] SetOutline(byte[] font, int glyphId, GlyphPath path, double tolerance = 0.5)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Wrapping the path in a one-entry dictionary sends it through the same validation and
        // rebuild as a batch.
        return SetOutlines(font, new Dictionary<int, GlyphPath> { [glyphId] = path }, tolerance);
    }

    /// <summary>
    /// Replaces several glyphs' outlines in <b>one</b> pass. Preferred over chaining
    /// <see cref="SetOutline"/>, which rebuilds the whole font on each call.
    /// </summary>
    public static byte[] SetOutlines(byte[] font, IReadOnlyDictionary<int, GlyphPath> paths, double tolerance = 0.5)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(paths);
        var parsed = ParseFont(font);
        // Every key is checked before any serialization starts, so one bad ID fails the whole call
        // and nothing is half-written.
        foreach (var glyphId in paths.Keys)
        {
            if (glyphId < 0 || glyphId >= parsed.GlyphCount)
            {
                throw new ArgumentOutOfRangeException(nameof(paths), $"Glyph {glyphId} is out of range for this font.");
            }
        }
        // The CFF branch ignores tolerance. A replaced glyph may be a component, so the glyf
        // branch recomputes the composite limits of maxp as SetComposite does.
        if (parsed.HasCff2Outlines)
        {
            throw new NotSupportedException("CFF2 outlines can't be written back; rebuilding the font would drop every other glyph.");
        }
        // The CFF route re-encodes every glyph, while the glyf route copies untouched glyph
        // records byte for byte.
        return parsed.HasCffOutlines
            ? SerializeCff(parsed, paths)
            : ApplyMaxpLimits(SerializeGlyf(parsed, paths, tolerance));
    }

    /// <summary>
    /// Assembles (or replaces) <paramref name="glyphId"/> as a <b>composite</b> of source glyphs on a
    /// <b>glyf</b> font, keeping the glyph's own metrics.
    /// </summary>
    public static byte[] SetComposite(byte[] font, int glyphId, IReadOnlyList<GlyphComponent> parts)
    {
        return SetComposite(font, glyphId, parts, null);
    }

    /// <summary>
    /// Assembles (or replaces) <paramref name="glyphId"/> as a <b>composite</b> of source glyphs on a
    /// <b>glyf</b> font — each <see cref="GlyphComponent"/> references another glyph of the
    /// source, with its own offset and transform.
    /// </summary>
    /// <param name="parts">Non-empty, in drawing order.</param>
    /// <param name="metricsFrom">Index of <paramref name="parts"/> whose source advance width and left side bearing replace <paramref name="glyphId"/>'s own; when null the glyph's metrics are kept.</param>
    public static byte[] SetComposite(byte[] font, int glyphId, IReadOnlyList<GlyphComponent> parts, int? metricsFrom)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(parts);
        // This check runs before the empty-parts check, so with no parts any metricsFrom value
        // throws ArgumentOutOfRangeException first.
        if (metricsFrom is { } metricsFromPart && (metricsFromPart < 0 || metricsFromPart >= parts.Count))
        {
            throw new ArgumentOutOfRangeException(nameof(metricsFrom), "The metrics part must be one of the composite's parts.");
        }
        if (parts.Count == 0)
        {
            throw new ArgumentException("A composite has at least one part.", nameof(parts));
        }
        var parsed = ParseFont(font);
        if (parsed.HasCffOutlines || parsed.HasCff2Outlines)
        {
            throw new NotSupportedException("A CFF source can't reference glyphs in place — write the composite as its outline via SetOutline (ReadOutline has inlined it).");
        }
        if (glyphId < 0 || glyphId >= parsed.GlyphCount)
        {
            throw new ArgumentOutOfRangeException(nameof(glyphId), $"Glyph {glyphId} is out of range for this font.");
        }
        // Self-reference and range are checked for every part before the cycle walk, so that walk
        // starts only from in-range IDs.
        foreach (var component in parts)
        {
            if (component.GlyphId == glyphId)
            {
                throw new ArgumentException("A composite can't reference itself.", nameof(parts));
            }
            if (component.GlyphId < 0 || component.GlyphId >= parsed.GlyphCount)
            {
                throw new ArgumentOutOfRangeException(nameof(parts), $"Glyph {component.GlyphId} is out of range for this font.");
            }
        }
        // A component's own composite closure must not reach back to the glyph being written.
        foreach (var component in parts)
        {
            // Each part is searched for a path back to glyphId; a cycle would make the composite
            // contain itself.
            if (ReferencesCyclically(parsed, component.GlyphId, glyphId, 0))
            {
                throw new ArgumentException($"Glyph {component.GlyphId} already composes glyph {glyphId} (directly or through a sub-composite) — that source is read-only until the cycle's written away first.", nameof(parts));
            }
        }
        // The header bounds are the union of the parts' outlines after each part's transform.
        var composite = FontWriter.BuildCompositeGlyph(parts, ComputeComponentBounds(parsed, parts), metricsFrom);
        // The composite limits are recomputed after the swap because the new composite can raise
        // the point, contour, element or depth maximums.
        var assembled = ApplyMaxpLimits(ReplaceGlyphData(parsed, new Dictionary<int, byte[]> { [glyphId] = composite }));
        if (metricsFrom is { } fromIndex)
        {
            // The metrics are copied from the reparsed assembled font, where the source glyph's
            // advance and bearing are unchanged, and are then written for glyphId.
            var assembledFont = TrueTypeFont.Parse(assembled);
            var sourceGlyphId = parts[fromIndex].GlyphId;
            assembled = FontMetricsEditor.SetMetrics(assembledFont, new Dictionary<int, FontMetricsEditor.GlyphMetric>
            {
                [glyphId] = new FontMetricsEditor.GlyphMetric(assembledFont.AdvanceWidth(sourceGlyphId), assembledFont.LeftSideBearing(sourceGlyphId)),
            });
        }
        return assembled;
    }

    /// <summary>
    /// Whether <paramref name="glyphId"/> is <paramref name="target"/> or reaches it through its
    /// nested components.
    /// </summary>
    private static bool ReferencesCyclically(TrueTypeFont font, int glyphId, int target, int depth)
    {
        // Example: writing glyph 5 with part 7, where 7 composes 9 and 9 composes 5. The walk
        // visits 7 at depth 0, 9 at depth 1 and 5 at depth 2, which matches the target and returns
        // true.
        if (glyphId == target)
        {
            return true;
        }
        if (depth > 32)
        {
            return true; // pathologically deep chain — treated as a cycle.
        }
        foreach (var part in font.CompositeParts(glyphId))
        {
            if (ReferencesCyclically(font, part.GlyphId, target, depth + 1))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rewrites the composite limits of <c>maxp</c> (points, contours, component elements and depth)
    /// from the font's composite glyphs.
    /// </summary>
    internal static byte[] ApplyMaxpLimits(byte[] font)
    {
        var parsed = TrueTypeFont.Parse(font);
        var tables = SfntWriter.ReadTables(font, out _);
        var maxpIndex = tables.FindIndex(t => t.Item1 == Resources.Messages.BZ());
        // A missing maxp table, or one too short to hold the composite fields, returns the input
        // bytes unchanged.
        if (maxpIndex < 0 || tables[maxpIndex].Item2.Length < 32)
        {
            return font;
        }
        // The byte copy lets Measure read glyph headers directly at the offsets reported by
        // TryGlyphLocation.
        var fontBytes = parsed.Bytes.ToArray();
        var cache = new Dictionary<int, (int Points, int Contours, int Depth)>();
        var maxCompositePoints = 0;
        var maxCompositeContours = 0;
        var maxComponentElements = 0;
        var maxComponentDepth = 0;
        // Only glyphs with components contribute, so a font without composites writes zeros into
        // all four fields.
        for (var glyphId = 0; glyphId < parsed.GlyphCount; glyphId++)
        {
            var componentCount = parsed.CompositeParts(glyphId).Count;
            if (componentCount != 0)
            {
                var (points, contours, depth) = Measure(glyphId, 0);
                maxCompositePoints = Math.Max(maxCompositePoints, points);
                maxCompositeContours = Math.Max(maxCompositeContours, contours);
                maxComponentElements = Math.Max(maxComponentElements, componentCount);
                maxComponentDepth = Math.Max(maxComponentDepth, depth);
            }
        }
        // The table is cloned before the composite fields are written at their fixed offsets, and
        // each value is capped at 65535 to fit a uint16.
        var maxp = (byte[])tables[maxpIndex].Item2.Clone();
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(10), (ushort)Math.Min(maxCompositePoints, 65535));
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(12), (ushort)Math.Min(maxCompositeContours, 65535));
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(28), (ushort)Math.Min(maxComponentElements, 65535));
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(30), (ushort)Math.Min(maxComponentDepth, 65535));
        tables[maxpIndex] = (Resources.Messages.BZ(), maxp);
        // The font is reassembled with the same sfnt version that BuildGlyfFont writes.
        return SfntWriter.Write(0x00010000u, tables);

        // Points, contours and nesting depth of a glyph with its components expanded.
        (int Points, int Contours, int Depth) Measure(int glyphId, int depth)
        {
            // The cache is keyed by glyph ID only, so a glyph reached from several composites is
            // measured once, and that result is reused whatever the depth.
            if (cache.TryGetValue(glyphId, out var cached))
            {
                return cached;
            }
            // Glyphs nested past depth 32, glyphs without a location, and records shorter than the
            // 10-byte header count as zero points, contours and depth.
            if (depth > 32 || !parsed.TryGlyphLocation(glyphId, out var offset, out var length) || length < 10 || offset + 10 > fontBytes.Length)
            {
                return (0, 0, 0);
            }
            // The signed contour count starts the record; a negative value marks a composite.
            var contourCount = BinaryPrimitives.ReadInt16BigEndian(fontBytes.AsSpan(offset));
            (int Points, int Contours, int Depth) result;
            if (contourCount >= 0)
            {
                // The endpoint array follows the 10-byte header, and its last entry holds the
                // final point index. Example: two contours with endpoints 3 and 9 give 10 points,
                // 2 contours and depth 0.
                var lastEndPoint = offset + 10 + (contourCount - 1) * 2;
                result = contourCount == 0 || lastEndPoint + 2 > fontBytes.Length
                    ? (0, 0, 0)
                    : (BinaryPrimitives.ReadUInt16BigEndian(fontBytes.AsSpan(lastEndPoint)) + 1, contourCount, 0);
            }
            else
            {
                var points = 0;
                var contours = 0;
                var deepest = 0;
                foreach (var part in parsed.CompositeParts(glyphId))
                {
                    var measured = Measure(part.GlyphId, depth + 1);
                    points += measured.Points;
                    contours += measured.Contours;
                    deepest = Math.Max(deepest, measured.Depth);
                }
                // Depth is one more than the deepest part. A composite of simple glyphs has depth
                // 1, and a composite that uses it has depth 2.
                result = (points, contours, deepest + 1);
            }
            cache[glyphId] = result;
            return result;
        }
    }

    // Integer bounding box of the parts' outlines after each part's transform; all zero when nothing is drawn.
    private static (int, int, int, int) ComputeComponentBounds(TrueTypeFont font, IReadOnlyList<GlyphComponent> parts)
    {
        // A single reader serves every part; each part's untransformed outline is read through it.
        var reader = GlyphBoundsReader.Create(font);
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var part in parts)
        {
            var path = ReadOutline(font, reader, part.GlyphId);
            if (!path.IsEmpty)
            {
                var (xMin, yMin, xMax, yMax) = path.Bounds();
                // Transforming the four corners of a part's box gives a box that contains the
                // transformed outline, including under skew or rotation.
                foreach (var (x, y) in new[] { (xMin, yMin), (xMax, yMin), (xMin, yMax), (xMax, yMax) })
                {
                    // The affine map is x' = ScaleX·x + Scale10·y + Dx and y' = Scale01·x +
                    // ScaleY·y + Dy.
                    var transformedX = part.ScaleX * x + part.Scale10 * y + part.Dx;
                    var transformedY = part.Scale01 * x + part.ScaleY * y + part.Dy;
                    minX = Math.Min(minX, transformedX);
                    minY = Math.Min(minY, transformedY);
                    maxX = Math.Max(maxX, transformedX);
                    maxY = Math.Max(maxY, transformedY);
                }
            }
        }
        // When nothing is drawn, minX stays at double.MaxValue, above maxX, and the zero box is
        // returned. Otherwise minimums are floored and maximums ceiled: x from -0.5 to 10.2 gives
        // -1 and 11.
        if (!(minX > maxX))
        {
            return ((int)Math.Floor(minX), (int)Math.Floor(minY), (int)Math.Ceiling(maxX), (int)Math.Ceiling(maxY));
        }
        return (0, 0, 0, 0);
    }

    /// <summary>
    /// Rebuilds a glyf font with the given glyph data replacing those glyphs; every other glyph's
    /// bytes are copied over, padded to four bytes.
    /// </summary>
    internal static byte[] ReplaceGlyphData(TrueTypeFont font, IReadOnlyDictionary<int, byte[]> glyphData)
    {
        var source = font.Bytes.Span;
        var glyphs = new List<byte[]>(font.GlyphCount);
        for (var glyphId = 0; glyphId < font.GlyphCount; glyphId++)
        {
            // Replacement data is added exactly as given.
            if (glyphData.TryGetValue(glyphId, out var data))
            {
                glyphs.Add(data);
            }
            else if (font.TryGlyphLocation(glyphId, out var offset, out var length) && length > 0 && offset >= 0 && offset + length <= source.Length)
            {
                var original = source.Slice(offset, length).ToArray();
                // Adding 3 and masking with -4 rounds up to a multiple of four: 13 bytes become
                // 16, and 12 stay 12.
                var padded = new byte[(original.Length + 3) & -4];
                original.CopyTo(padded, 0);
                glyphs.Add(padded);
            }
            else
            {
                glyphs.Add(Array.Empty<byte>());
            }
        }
        return BuildGlyfFont(font, glyphs);
    }

    internal static TrueTypeFont ParseFont(byte[] font)
    {
        try
        {
            return TrueTypeFont.Parse(font);
        }
        catch (Exception ex) when (ex is not InvalidDataException && ex is not OutOfMemoryException)
        {
            throw new InvalidDataException(Resources.Messages.lb(), ex);
        }
    }

    /// <summary>Reads a glyph's outline with a shared reader; the path carries the glyph's advance width.</summary>
    public static GlyphPath ReadOutline(TrueTypeFont font, GlyphBoundsReader reader, int glyphId)
    {
        var builder = new GlyphPathBuilder();
        // The result of TryGetOutline isn't checked. The builder's path is returned with the
        // advance width taken from the font's metrics either way.
        reader.TryGetOutline(glyphId, builder);
        builder.Path.AdvanceWidth = font.AdvanceWidth(glyphId);
        return builder.Path;
    }

    internal static IReadOnlyList<GlyphPath> ReadAllOutlines2(TrueTypeFont font)
    {
        var reader = GlyphBoundsReader.Create(font);
        var outlines = new List<GlyphPath>(font.GlyphCount);
        for (var glyphId = 0; glyphId < font.GlyphCount; glyphId++)
        {
            outlines.Add(ReadOutline(font, reader, glyphId));
        }
        return outlines;
    }

    internal static string[]? ReadCffGlyphNames(TrueTypeFont font)
    {
        // Returns null when the table is absent or its recorded range falls outside the font
        // bytes.
        if (!font.TryGetTable(Resources.Messages.BX(), out var offset, out var length) || offset < 0 || length <= 0 || offset + length > font.Bytes.Length)
        {
            return null;
        }
        var bytes = font.Bytes.Span;
        return CffOpenTypeWrapper.GetGlyphNames(bytes.Slice(offset, length).ToArray());
    }

    internal static byte[] BuildFontFromPaths(TrueTypeFont font, IReadOnlyList<GlyphPath> paths, double tolerance)
    {
        // Every glyph is rebuilt as a simple glyph from its path, and the glyph list takes its
        // length from paths, not from the font's glyph count.
        var glyphs = new List<byte[]>(paths.Count);
        foreach (var path in paths)
        {
            glyphs.Add(FontWriter.BuildSimpleGlyph(path, tolerance));
        }
        return BuildGlyfFont(font, glyphs);
    }

    /// <summary>
    /// Writes the paths as a CFF font (<c>OTTO</c>), dropping the source's outline tables and keeping
    /// the glyph names of the source's CFF table when <paramref name="names"/> is not given.
    /// </summary>
    internal static byte[] BuildOttoFont(TrueTypeFont font, IReadOnlyList<GlyphPath> paths, IReadOnlyList<string>? names = null)
    {
        var charStrings = new List<byte[]>(paths.Count);
        for (var glyphId = 0; glyphId < paths.Count; glyphId++)
        {
            // Each charstring is built with the source font's advance width for that glyph ID, so
            // paths must not outnumber the font's metrics.
            charStrings.Add(FontWriter.BuildCharString(paths[glyphId], font.AdvanceWidth(glyphId)));
        }
        names ??= ReadCffGlyphNames(font);
        // Names start at glyph 1, so the list holds paths.Count - 1 entries; glyph 0 gets no entry
        // here.
        var glyphNames = new List<string>(Math.Max(0, paths.Count - 1));
        for (var glyphId = 1; glyphId < paths.Count; glyphId++)
        {
            // IDs beyond the name list, and null names, become empty strings.
            glyphNames.Add(names == null || glyphId >= names.Count ? string.Empty : names[glyphId] ?? string.Empty);
        }
        var cff = FontWriter.BuildFontFile(charStrings, font.PostScriptName ?? Resources.Messages.hz(), glyphNames);
        // Every listed outline-related table is dropped from the source; the rebuilt CFF table and
        // a fresh maxp are then added.
        var tables = ReadTablesExcept(font,
        [
            Resources.Messages.hW(), Resources.Messages.hw(), Resources.Messages.BX(), Resources.Messages.BR(),
            Resources.Messages.lC(), Resources.Messages.lc(), Resources.Messages.lD(), Resources.Messages.ld(),
            Resources.Messages.lE(), Resources.Messages.le(), Resources.Messages.lF(),
        ]);
        tables.Add((Resources.Messages.BX(), cff));
        tables.RemoveAll(t => t.Item1 == Resources.Messages.BZ());
        // Any existing maxp is removed first so the table list keeps a single entry for that tag.
        tables.Add((Resources.Messages.BZ(), SfntTableBuilders.Maxp05(paths.Count)));
        // Format 0 is written here, while the glyf path writes 1.
        SetIndexToLocFormat(tables, 0);
        var leftSideBearings = new int[paths.Count];
        for (var glyphId = 0; glyphId < paths.Count; glyphId++)
        {
            // The bearing is xMin rounded half up: 12.5 becomes 13 and -2.5 becomes -2. Empty
            // paths get 0.
            leftSideBearings[glyphId] = paths[glyphId].IsEmpty ? 0 : (int)Math.Floor(paths[glyphId].Bounds().Item1 + 0.5);
        }
        WriteLeftSideBearings(tables, font, leftSideBearings);
        return SfntWriter.Write(0x4F54544Fu, tables);
    }

    private static byte[] SerializeGlyf(TrueTypeFont font, IReadOnlyDictionary<int, GlyphPath> paths, double tolerance)
    {
        var source = font.Bytes.Span;
        var glyphs = new List<byte[]>(font.GlyphCount);
        for (var glyphId = 0; glyphId < font.GlyphCount; glyphId++)
        {
            // Each replacement path becomes a simple glyph at the given tolerance, and other
            // glyphs follow the same copy-and-pad rule as ReplaceGlyphData.
            if (paths.TryGetValue(glyphId, out var path))
            {
                glyphs.Add(FontWriter.BuildSimpleGlyph(path, tolerance));
            }
            else if (font.TryGlyphLocation(glyphId, out var offset, out var length) && length > 0 && offset >= 0 && offset + length <= source.Length)
            {
                var original = source.Slice(offset, length).ToArray();
                var padded = new byte[(original.Length + 3) & -4];
                original.CopyTo(padded, 0);
                glyphs.Add(padded);
            }
            else
            {
                glyphs.Add(Array.Empty<byte>());
            }
        }
        return BuildGlyfFont(font, glyphs);
    }

    /// <summary>
    /// Writes the glyph data as <c>glyf</c>/<c>loca</c> (long offsets), raising the simple-glyph limits
    /// of <c>maxp</c> as needed and writing each glyph's xMin as its left side bearing.
    /// </summary>
    private static byte[] BuildGlyfFont(TrueTypeFont font, IReadOnlyList<byte[]> glyphs)
    {
        // The old glyph, location and outline tables are dropped before the new glyph data and its
        // location table are added.
        var tables = ReadTablesExcept(font, [Resources.Messages.hW(), Resources.Messages.hw(), Resources.Messages.BX(), Resources.Messages.BR()]);
        tables.Add((Resources.Messages.hW(), FontWriter.ConcatenateBytes(glyphs)));
        tables.Add((Resources.Messages.hw(), FontWriter.BuildLocaTable(glyphs)));
        var maxPoints = 0;
        var maxContours = 0;
        foreach (var glyph in glyphs)
        {
            // The largest point and contour counts over all simple glyph records decide whether
            // the existing maxp limits must grow.
            var (points, contours) = FontWriter.ReadGlyphContourInfo(glyph);
            maxPoints = Math.Max(maxPoints, points);
            maxContours = Math.Max(maxContours, contours);
        }
        var maxpIndex = tables.FindIndex(t => t.Item1 == Resources.Messages.BZ());
        if (maxpIndex >= 0 && tables[maxpIndex].Item2.Length >= 32)
        {
            var maxp = tables[maxpIndex].Item2;
            // Existing limits are only raised, never lowered. A font that declared 200 points
            // keeps 200 even if its largest glyph now has 150.
            if (BinaryPrimitives.ReadUInt16BigEndian(maxp.AsSpan(6)) < maxPoints)
            {
                BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(6), (ushort)Math.Clamp(maxPoints, 0, 65535));
            }
            if (BinaryPrimitives.ReadUInt16BigEndian(maxp.AsSpan(8)) < maxContours)
            {
                BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(8), (ushort)Math.Clamp(maxContours, 0, 65535));
            }
        }
        else
        {
            // A missing or short maxp is replaced by a new one built from the glyph count and the
            // measured maximums.
            tables.RemoveAll(t => t.Item1 == Resources.Messages.BZ());
            tables.Add((Resources.Messages.BZ(), FontWriter.BuildMaxpTable(glyphs.Count, maxPoints, maxContours)));
        }
        // Format 1 matches the long offsets that BuildLocaTable writes.
        SetIndexToLocFormat(tables, 1);
        var leftSideBearings = new int[glyphs.Count];
        for (var glyphId = 0; glyphId < glyphs.Count; glyphId++)
        {
            // Bytes 2–3 of a glyph record hold its xMin, which becomes the bearing. Records under
            // 4 bytes, such as empty glyphs, get 0.
            leftSideBearings[glyphId] = glyphs[glyphId].Length < 4 ? 0 : BinaryPrimitives.ReadInt16BigEndian(glyphs[glyphId].AsSpan(2));
        }
        WriteLeftSideBearings(tables, font, leftSideBearings);
        return SfntWriter.Write(0x00010000u, tables);
    }

    private static byte[] SerializeCff(TrueTypeFont font, IReadOnlyDictionary<int, GlyphPath> paths)
    {
        // CID-keyed CFF fonts are refused before any outline is read.
        if (font.CidKeyedGidToCid() != null)
        {
            throw new NotSupportedException(Resources.Messages.lf());
        }
        // All outlines are read back and the replacements overwrite theirs, so every glyph is
        // re-encoded even when only one path changes.
        var outlines = ReadAllOutlines2(font).ToList();
        foreach (var (glyphId, path) in paths)
        {
            outlines[glyphId] = path;
        }
        return BuildOttoFont(font, outlines, null);
    }

    private static List<(string, byte[])> ReadTablesExcept(TrueTypeFont font, string[] tags)
    {
        var tables = SfntWriter.ReadTables(font.Bytes.Span, out _);
        if (tables.Count == 0)
        {
            // A font with no readable table directory fails here rather than producing a file with
            // no tables.
            throw new InvalidDataException(Resources.Messages.lG());
        }
        tables.RemoveAll(t => Array.IndexOf(tags, t.Item1) >= 0);
        return tables;
    }

    private static void WriteLeftSideBearings(List<(string, byte[])> tables, TrueTypeFont font, IReadOnlyList<int> leftSideBearings)
    {
        var hmtxIndex = tables.FindIndex(t => t.Item1 == Resources.Messages.Bz());
        if (hmtxIndex < 0)
        {
            return;
        }
        var hmtx = tables[hmtxIndex].Item2;
        var longMetrics = font.NumberOfHMetrics;
        for (var glyphId = 0; glyphId < leftSideBearings.Count; glyphId++)
        {
            // The first NumberOfHMetrics entries are 4-byte pairs with the bearing at +2, and
            // later glyphs have 2-byte bearings only. With 3 long metrics, glyph 1 maps to offset
            // 6 and glyph 5 to 12 + 4 = 16.
            var offset = glyphId < longMetrics ? glyphId * 4 + 2 : longMetrics * 4 + (glyphId - longMetrics) * 2;
            // Offsets past the end of the table are skipped, and values are clamped to the int16
            // range.
            if (offset + 2 <= hmtx.Length)
            {
                BinaryPrimitives.WriteInt16BigEndian(hmtx.AsSpan(offset), (short)Math.Clamp(leftSideBearings[glyphId], -32768, 32767));
            }
        }
    }

    private static void SetIndexToLocFormat(List<(string, byte[])> tables, int format)
    {
        var headIndex = tables.FindIndex(t => t.Item1 == Resources.Messages.BY());
        // The format is written at offset 50 only when the head table is at least 54 bytes long;
        // otherwise nothing is written.
        if (headIndex >= 0 && tables[headIndex].Item2.Length >= 54)
        {
            BinaryPrimitives.WriteInt16BigEndian(tables[headIndex].Item2.AsSpan(50), (short)format);
        }
    }
}
