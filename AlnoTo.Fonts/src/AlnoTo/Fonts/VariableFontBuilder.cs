/*
 * Builds a TrueType variable font from two or more static TrueType masters. Build checks the axes,
 * maps each master's design coordinates into normalized -1..1 space (optionally reshaped by avar
 * mappings), picks the master at all-zero coordinates as the default, and requires every master to
 * have the same glyph count. For each glyph it turns the outline differences into delta tuples,
 * visiting masters in the order that VariationMath.DeltaOrder gives. BuildTables then creates
 * fvar, STAT, name and optionally avar. FontMerger lays these and the new gvar table over the
 * default master's font bytes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

public static class VariableFontBuilder
{
    public static VariableFontBuildResult Build(
        IReadOnlyList<VariableFontAxis> axes,
        IReadOnlyList<VariableFontMaster> masters,
        IReadOnlyList<VariableFontInstance>? instances = null,
        IReadOnlyList<VariableFontAxisMapping>? avarMappings = null)
    {
        ArgumentNullException.ThrowIfNull(axes);
        ArgumentNullException.ThrowIfNull(masters);
        if (axes.Count == 0)
            throw new ArgumentException("Variable fonts require at least one axis.", nameof(axes));
        // Tags are compared ordinally, so "wght" and "WGHT" count as distinct. Later lookups by
        // tag take the first match, which is why duplicates are rejected here.
        if (axes.Select(static axis => axis.Tag).Distinct(StringComparer.Ordinal).Count() != axes.Count)
            throw new ArgumentException("Axis tags are not unique.", nameof(axes));
        // Min equal to Default, or Default equal to Max, is allowed; NormalizeCoordinates never
        // divides by that zero span.
        foreach (var axis in axes)
            if (axis.Min > axis.Default || axis.Default > axis.Max)
                throw new ArgumentException($"Axis '{axis.Tag}' default is outside its min/max range.", nameof(axes));
        if (masters.Count < 2)
            throw new ArgumentException("At least two master fonts are required.", nameof(masters));

        var notes = new List<string>();
        var normalized = new double[masters.Count][];
        for (var i = 0; i < masters.Count; i++)
        {
            ArgumentNullException.ThrowIfNull(masters[i]);
            normalized[i] = NormalizeCoordinates(axes, masters[i].Coordinates, avarMappings);
        }

        // The default master is the first whose normalized coordinates are all exactly 0. An avar
        // mapping that sends location 0 to any other value leaves no master at zero, so this
        // throws.
        var defaultMaster = Array.FindIndex(normalized, static item => item.All(static value => value == 0));
        if (defaultMaster < 0)
            throw new InvalidDataException("No master matches the default axis location.");
        // Every pair is compared, which is quadratic in the master count. Comparison uses the
        // rounded normalized values, so two design locations that round to the same grid point
        // also collide.
        for (var first = 0; first < masters.Count; first++)
            for (var second = first + 1; second < masters.Count; second++)
                if (normalized[first].SequenceEqual(normalized[second]))
                    throw new ArgumentException($"Masters {first} and {second} have identical normalized coordinates; duplicate kerning pairs would be ambiguous.", nameof(masters));

        var parsed = new TrueTypeFont[masters.Count];
        var layouts = new FontRebuilder[masters.Count];
        for (var i = 0; i < masters.Count; i++)
        {
            parsed[i] = TrueTypeFont.Parse(masters[i].Font);
            if (!parsed[i].TryGetTable("glyf", out var glyfOffset, out var glyfLength) || glyfOffset < 0)
                throw new InvalidDataException($"Master {i} has no 'glyf' table; only TrueType outline masters are supported.");
            if (VariableFont.IsVariable(parsed[i]))
                throw new InvalidDataException($"Master {i} is already variable; refusing to wrap an instance into another gvar table.");
            layouts[i] = new FontRebuilder(parsed[i]);
        }

        // The default master's glyph count is the reference. Its own entry in the loop below
        // always matches, so only the other masters can fail.
        var glyphCount = layouts[defaultMaster].GlyphCount();
        for (var i = 0; i < masters.Count; i++)
            if (layouts[i].GlyphCount() != glyphCount)
                throw new InvalidDataException($"Masters have a different glyph count ({glyphCount} vs {layouts[i].GlyphCount()}); all masters must share one glyph order.");

        // deltaOrder lists master indexes in the order their tuples are built. supports is indexed
        // by master index, not by position in deltaOrder.
        var deltaOrder = VariationMath.DeltaOrder(normalized, defaultMaster);
        var supports = VariationMath.CreateSupports(axes.Count, normalized, deltaOrder);
        var glyphDataByGlyph = new List<GvarTuple>[glyphCount];
        var variableGlyphs = 0;
        for (var glyph = 0; glyph < glyphCount; glyph++)
        {
            glyphDataByGlyph[glyph] = BuildGlyphTuples(glyph, masters.Count, layouts, defaultMaster, deltaOrder, supports, normalized);
            // A glyph counts as variable only if at least one of its tuples has a non-zero delta
            // after filtering.
            if (glyphDataByGlyph[glyph].Count > 0) variableGlyphs++;
        }

        notes.Add($"{variableGlyphs} of {glyphCount} glyph entries used variable gvar data across all masters.");
        notes.Add("Typography policy: preserve neutral firmware hinting and OpenType text tables; waterfall selection happens at GDI rasterization time.");

        var defaultFont = parsed[defaultMaster];
        // The override tables are keyed by tag. Any table not named here is taken unchanged from
        // the default master.
        var overrides = BuildTables(defaultFont, axes, instances, avarMappings, notes);
        overrides["gvar"] = GlyphVariationDataWriter.Create(axes.Count, glyphDataByGlyph);
        var bytes = FontMerger.Merge(defaultFont, overrides);
        return new VariableFontBuildResult(bytes, notes);
    }

    /// <summary>
    /// New name IDs are handed out in a fixed order: all axes first, then all instances, each one
    /// above the highest ID already in the font's name table. For example, if the font's largest ID
    /// is 258, two axes get 259 and 260, and the first instance gets 261. fvar and STAT receive the
    /// same axisNameIds, so they share those name records.
    /// </summary>
    internal static Dictionary<string, byte[]> BuildTables(TrueTypeFont defaultFont, IReadOnlyList<VariableFontAxis> axes, IReadOnlyList<VariableFontInstance>? instances, IReadOnlyList<VariableFontAxisMapping>? avarMappings, List<string> notes)
    {
        var names = new NameTableBuilder(defaultFont);
        var axisNameIds = axes.Select(axis => names.AddName(axis.Name)).ToArray();
        var namedInstances = instances ?? [];
        var instanceNameIds = namedInstances.Select(instance => names.AddName(instance.Name)).ToArray();
        var tables = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["fvar"] = CreateFvar(axes, axisNameIds, namedInstances, instanceNameIds),
            ["STAT"] = CreateStat(axes, axisNameIds),
            ["name"] = names.BuildTable()
        };
        if (avarMappings is { Count: > 0 }) tables["avar"] = CreateAvar(axes, avarMappings);
        else notes.Add("No normalized avar mapping was supplied; axis coordinates are carried through zero, negative, and positive normalized space unchanged.");
        return tables;
    }

    /// <summary>
    /// Normalize per-axis coordinates and apply optional avar axis remapping.
    /// </summary>
    internal static double[] NormalizeCoordinates(
        IReadOnlyList<VariableFontAxis> axes,
        IReadOnlyDictionary<string, double> coordinates,
        IReadOnlyList<VariableFontAxisMapping>? avarMappings)
    {
        // Coordinates whose keys match no axis tag are ignored. A missing axis falls back to its
        // default, which normalizes to 0.
        ArgumentNullException.ThrowIfNull(coordinates);
        var normalized = new double[axes.Count];
        for (var i = 0; i < axes.Count; i++)
        {
            var axis = axes[i];
            var value = Math.Clamp(coordinates.TryGetValue(axis.Tag, out var raw) ? raw : axis.Default, axis.Min, axis.Max);
            // Values below the default scale against the min side, and values above it scale
            // against the max side. With min 100, default 400 and max 900: 700 gives (700-400)/500
            // = 0.6, and 250 gives -(150)/300 = -0.5. Clamping happens first, so the zero-width
            // side is never reached.
            var location = value == axis.Default ? 0
                : value < axis.Default ? -(axis.Default - value) / (axis.Default - axis.Min)
                : (value - axis.Default) / (axis.Max - axis.Default);
            // Only the first mapping with a matching tag is used.
            var mapping = avarMappings?.FirstOrDefault(item => string.Equals(item.Tag, axis.Tag, StringComparison.Ordinal));
            if (mapping is not null) location = ApplyMapping(NormalizeMapPoints(mapping), location);
            // The location is snapped to a 1/16384 grid after mapping. For example, 0.6 becomes
            // 9830/16384, about 0.59998. Master comparisons and the default-master search both see
            // these snapped values.
            normalized[i] = Math.Round(location * 16384) / 16384;
        }
        return normalized;
    }

    /// <summary>
    /// A null point list is treated as empty. Any of the anchors -1, 0 and 1 that has no point with
    /// exactly that From is added as an identity point. The list is then sorted by From, as
    /// ApplyMapping requires.
    /// </summary>
    private static List<VariableFontAxisMapPoint> NormalizeMapPoints(VariableFontAxisMapping mapping)
    {
        var points = (mapping.Points ?? []).ToList();
        foreach (var fixedPoint in new[] { -1d, 0d, 1d })
            if (!points.Any(point => point.From == fixedPoint)) points.Add(new(fixedPoint, fixedPoint));
        points.Sort(static (left, right) => left.From.CompareTo(right.From));
        return points;
    }

    /// <summary>
    /// Piecewise-linear lookup over points sorted by From. Locations outside the first or last From
    /// are held at that end's To. For example, with points (-1,-1), (0,0), (0.5,0.8) and (1,1),
    /// location 0.25 falls between 0 and 0.5, so t = 0.5 and the result is 0.4.
    /// </summary>
    private static double ApplyMapping(List<VariableFontAxisMapPoint> points, double location)
    {
        if (location <= points[0].From) return points[0].To;
        for (var i = 1; i < points.Count; i++)
        {
            if (location <= points[i].From)
            {
                var span = points[i].From - points[i - 1].From;
                // Two points with the same From give a zero span. The later point's To is used
                // rather than dividing by zero.
                if (span == 0) return points[i].To;
                var t = (location - points[i - 1].From) / span;
                return points[i - 1].To + t * (points[i].To - points[i - 1].To);
            }
        }
        return points[^1].To;
    }

    private static List<GvarTuple> BuildGlyphTuples(int glyph, int masterCount, FontRebuilder[] layouts, int defaultMaster, int[] deltaOrder, (double[] Peak, double[] Intermediate)[] supports, double[][] normalized)
    {
        var defaultLayout = layouts[defaultMaster].GetGlyph(glyph);
        // The point count comes from the default master's glyph. ValidateCompatibleLayout requires
        // every other master to match it before any deltas are read.
        var pointCount = defaultLayout.xCoords.Length;
        var coordinates = new Glyph[masterCount];
        coordinates[defaultMaster] = defaultLayout;
        for (var master = 0; master < masterCount; master++)
            if (master != defaultMaster)
            {
                var layout = layouts[master].GetGlyph(glyph);
                ValidateCompatibleLayout(glyph, defaultLayout, layout, master);
                coordinates[master] = layout;
            }

        var tuples = new List<GvarTuple>();
        // These two lists stay index-aligned with tuples. Each entry holds a built tuple's
        // location and its unrounded deltas.
        var previousCumulative = new List<double[]>();
        var previousCumulativeY = new List<(double[] X, double[] Y)>();
        foreach (var master in deltaOrder)
        {
            var deltaX = new double[pointCount];
            var deltaY = new double[pointCount];
            for (var point = 0; point < pointCount; point++)
            {
                deltaX[point] = coordinates[master].xCoords[point] - defaultLayout.xCoords[point];
                deltaY[point] = coordinates[master].yCoords[point] - defaultLayout.yCoords[point];
            }
            // For each earlier tuple, VariationMath gives a scalar at this master's location. That
            // tuple's unrounded deltas, scaled by the scalar, are subtracted, so this tuple
            // carries only what earlier tuples do not already produce there. Because unrounded
            // values are used, rounding errors do not build up across tuples.
            for (var previous = 0; previous < tuples.Count; previous++)
            {
                var scalar = VariationMath.CalculateScalar(normalized[master], previousCumulative[previous], tuples[previous].Peak(), tuples[previous].Intermediate());
                if (scalar == 0) continue;
                for (var point = 0; point < pointCount; point++)
                {
                    deltaX[point] -= scalar * previousCumulativeY[previous].X[point];
                    deltaY[point] -= scalar * previousCumulativeY[previous].Y[point];
                }
            }
            var xValues = new int[pointCount];
            var yValues = new int[pointCount];
            for (var point = 0; point < pointCount; point++)
            {
                // Rounding happens only for the stored integers. The unrounded arrays are what
                // later tuples subtract.
                xValues[point] = RequireShort(glyph, Glyph.Round(deltaX[point]));
                yValues[point] = RequireShort(glyph, Glyph.Round(deltaY[point]));
            }
            previousCumulativeY.Add((deltaX, deltaY));
            previousCumulative.Add(normalized[master]);
            tuples.Add(new GvarTuple(normalized[master], supports[master].Peak, supports[master].Intermediate, xValues, yValues));
        }
        // All-zero tuples are dropped only after the loop. Inside the loop they still had to hold
        // their place, so the three lists stayed aligned and later subtractions saw them.
        return tuples.Where(static item => item.X().Any(static value => value != 0) || item.Y().Any(static value => value != 0)).ToList();
    }

    /// <summary>
    /// Rejects any rounded delta outside -32768..32767 rather than letting it wrap.
    /// </summary>
    private static int RequireShort(int glyph, int value)
    {
        if (value is < short.MinValue or > short.MaxValue)
            throw new InvalidDataException($"Glyph {glyph} delta is outside signed 16-bit range: {value}.");
        return value;
    }

    /// <summary>
    /// Point counts must match for every glyph. When IsRaw is true, the GlyphIndex values from
    /// EnumerateSamples must match in order and number. Otherwise the EndPointList sequences must
    /// match exactly.
    /// </summary>
    private static void ValidateCompatibleLayout(int glyph, Glyph expected, Glyph actual, int master)
    {
        if (expected.IsRaw() != actual.IsRaw())
            throw new InvalidDataException($"Glyph {glyph} has a different outline kind in master {master}" + "; only identically-structured TrueType masters are supported.");
        if (expected.PointCount() != actual.PointCount())
            throw new InvalidDataException($"Glyph {glyph} has incompatible point counts in master {master}: {actual.PointCount()} points versus {expected.PointCount()} in the default master.");
        if (expected.IsRaw())
        {
            var expectedComponents = expected.EnumerateSamples().Select(static component => component.GlyphIndex()).ToArray();
            var actualComponents = actual.EnumerateSamples().Select(static component => component.GlyphIndex()).ToArray();
            if (!expectedComponents.SequenceEqual(actualComponents))
                throw new InvalidDataException($"Glyph {glyph} has incompatible composite components in master {master}" + " (component glyph ids or counts differ).");
            return;
        }
        if (!expected.EndPointList().SequenceEqual(actual.EndPointList()))
            throw new InvalidDataException($"Glyph {glyph} has incompatible contour end points in master {master}" + "; masters must share one contour structure.");
    }

    /// <summary>
    /// Writes a version 1.0 header, 20-byte axis records, and instance records of 4 + 4·axisCount
    /// bytes, since no PostScript name ID is written. For example, 2 axes and 1 instance give
    /// instanceSize 12 and a total of 16 + 40 + 12 = 68 bytes.
    /// </summary>
    private static byte[] CreateFvar(IReadOnlyList<VariableFontAxis> axes, int[] axisNameIds, IReadOnlyList<VariableFontInstance> instances, int[] instanceNameIds)
    {
        var instanceSize = 4 + axes.Count * 4;
        var data = new byte[16 + axes.Count * 20 + instances.Count * instanceSize];
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(0), 1); BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), 0);
        // The axis array starts right after the 16-byte header, at offset 16.
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(4), 16); BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(6), 2);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(8), (ushort)axes.Count); BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(10), 20);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(12), (ushort)instances.Count); BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(14), (ushort)instanceSize);
        var offset = 16;
        for (var i = 0; i < axes.Count; i++)
        {
            // Each axis record holds the tag, then min, default and max as 16.16 fixed values,
            // then flags 0 and the axis name ID.
            TableHelpers.WriteTag(data.AsSpan(offset), axes[i].Tag); WriteFixed(data.AsSpan(offset + 4), axes[i].Min); WriteFixed(data.AsSpan(offset + 8), axes[i].Default); WriteFixed(data.AsSpan(offset + 12), axes[i].Max);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(offset + 16), 0); BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(offset + 18), (ushort)axisNameIds[i]); offset += 20;
        }
        for (var i = 0; i < instances.Count; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(offset), (ushort)instanceNameIds[i]); BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(offset + 2), 0);
            for (var axis = 0; axis < axes.Count; axis++)
            {
                double value;
                var coordinates = instances[i].Coordinates;
                // An instance that omits an axis, or has no coordinates at all, is placed at that
                // axis's default. Every value is clamped into the axis range.
                if (coordinates is null || !coordinates.TryGetValue(axes[axis].Tag, out value)) value = axes[axis].Default;
                WriteFixed(data.AsSpan(offset + 4 + axis * 4), Math.Clamp(value, axes[axis].Min, axes[axis].Max));
            }
            offset += instanceSize;
        }
        return data;
    }

    /// <summary>
    /// Every fvar axis gets a segment map, in fvar order. An axis without a mapping gets the
    /// identity points (-1,-1), (0,0) and (1,1), so the axis count matches fvar.
    /// </summary>
    private static byte[] CreateAvar(IReadOnlyList<VariableFontAxis> axes, IReadOnlyList<VariableFontAxisMapping> mappings)
    {
        using var stream = new MemoryStream();
        WriteUInt16(stream, 1); WriteUInt16(stream, 0); WriteUInt16(stream, 0); WriteUInt16(stream, (ushort)axes.Count);
        foreach (var axis in axes)
        {
            var mapping = mappings.FirstOrDefault(item => string.Equals(item.Tag, axis.Tag, StringComparison.Ordinal));
            var points = mapping is null ? new List<VariableFontAxisMapPoint> { new(-1, -1), new(0, 0), new(1, 1) } : NormalizeMapPoints(mapping);
            WriteUInt16(stream, (ushort)points.Count);
            // Each From and To is written as a signed 2.14 value. For example, 0.6 gives
            // round(9830.4) = 9830. Values beyond about ±2 are clamped to the 16-bit range before
            // the unsigned cast.
            foreach (var point in points) { WriteUInt16(stream, (ushort)(short)Math.Clamp(Math.Round(point.From * 16384), short.MinValue, short.MaxValue)); WriteUInt16(stream, (ushort)(short)Math.Clamp(Math.Round(point.To * 16384), short.MinValue, short.MaxValue)); }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Writes a STAT version 1.1 header of 20 bytes, followed by one 8-byte design axis record per
    /// axis, and no axis value tables. For example, 3 axes produce 44 bytes.
    /// </summary>
    private static byte[] CreateStat(IReadOnlyList<VariableFontAxis> axes, int[] axisNameIds)
    {
        var data = new byte[20 + axes.Count * 8];
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(0), 1); BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), 1);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(4), 8); BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(6), (ushort)axes.Count);
        // The design axes start at offset 20, right after the header. The axis value count and
        // offset are both 0.
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), 20); BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(12), 0); BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(14), 0);
        // The elided fallback name ID is 2.
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(18), 2);
        // Each record's ordering value is the axis's index in the input list.
        for (var axis = 0; axis < axes.Count; axis++) { var pos = 20 + axis * 8; TableHelpers.WriteTag(data.AsSpan(pos), axes[axis].Tag); BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(pos + 4), (ushort)axisNameIds[axis]); BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(pos + 6), (ushort)axis); }
        return data;
    }

    /// <summary>
    /// Converts to signed 16.16 fixed point. For example, 400 becomes 26214400 and 0.5 becomes
    /// 32768.
    /// </summary>
    private static void WriteFixed(Span<byte> destination, double value) => BinaryPrimitives.WriteInt32BigEndian(destination, (int)Math.Round(value * 65536));
    /// <summary>
    /// Writes the high byte first, which is the big-endian order the avar table uses.
    /// </summary>
    private static void WriteUInt16(MemoryStream stream, ushort value) { stream.WriteByte((byte)(value >> 8)); stream.WriteByte((byte)value); }

    /// <summary>
    /// Collects name records: first those read from an existing font, then the ones added by
    /// AddName. BuildTable serializes all of them into a new format 0 table.
    /// </summary>
    private sealed class NameTableBuilder
    {
        private readonly List<(int PlatformId, int EncodingId, int LanguageId, int NameId, byte[] Bytes)> records = new();
        /// <summary>
        /// New IDs start at 256 and are raised past every ID already in the source font, so added
        /// names never reuse an existing ID.
        /// </summary>
        private int nextNameId = 256;

        public NameTableBuilder(TrueTypeFont font)
        {
            // If the font has no usable name table, the builder starts empty and IDs begin at 256.
            if (!font.TryGetTable("name", out var offset, out var length) || offset < 0 || length < 6) return;
            var table = font.Bytes.Span.Slice(offset, length);
            var count = BinaryPrimitives.ReadUInt16BigEndian(table[2..]);
            var stringOffset = BinaryPrimitives.ReadUInt16BigEndian(table[4..]);
            for (var i = 0; i < count; i++)
            {
                var record = 6 + i * 12;
                // Stops reading at the first record that would run past the table, even if count
                // claims more.
                if (record + 12 > table.Length) break;
                var platformId = BinaryPrimitives.ReadUInt16BigEndian(table[record..]);
                var encodingId = BinaryPrimitives.ReadUInt16BigEndian(table[(record + 2)..]);
                var languageId = BinaryPrimitives.ReadUInt16BigEndian(table[(record + 4)..]);
                var nameId = BinaryPrimitives.ReadUInt16BigEndian(table[(record + 6)..]);
                var stringLength = BinaryPrimitives.ReadUInt16BigEndian(table[(record + 8)..]);
                var start = stringOffset + BinaryPrimitives.ReadUInt16BigEndian(table[(record + 10)..]);
                // A record whose string bytes fall outside the table is skipped. Its ID then does
                // not raise nextNameId.
                if (start >= 0 && start + stringLength <= table.Length)
                {
                    records.Add((platformId, encodingId, languageId, nameId, table.Slice(start, stringLength).ToArray()));
                    if (nameId >= nextNameId) nextNameId = nameId + 1;
                }
            }
        }

        /// <summary>
        /// Each call uses a new ID and adds two records: Macintosh platform 1, encoding 0, language
        /// 0 in ASCII, where non-ASCII characters become '?', and Windows platform 3, encoding 1,
        /// language 1033 in UTF-16BE. A null name is stored as an empty string.
        /// </summary>
        public int AddName(string name)
        {
            var nameId = nextNameId++;
            var text = name ?? string.Empty;
            records.Add((1, 0, 0, nameId, Encoding.ASCII.GetBytes(text)));
            records.Add((3, 1, 1033, nameId, Encoding.BigEndianUnicode.GetBytes(text)));
            return nameId;
        }

        public byte[] BuildTable()
        {
            // Records are sorted by platform, encoding, language and then name ID, the order a
            // name table's records are expected to follow.
            var sorted = records
                .OrderBy(static record => record.PlatformId)
                .ThenBy(static record => record.EncodingId)
                .ThenBy(static record => record.LanguageId)
                .ThenBy(static record => record.NameId)
                .ToList();
            using var storage = new MemoryStream();
            var offsets = new int[sorted.Count];
            // The strings are concatenated in sorted order with no sharing of identical bytes.
            // Each offset is relative to the start of string storage.
            for (var i = 0; i < sorted.Count; i++)
            {
                offsets[i] = (int)storage.Position;
                storage.Write(sorted[i].Bytes);
            }
            var strings = storage.ToArray();
            // String storage begins right after the 6-byte header and the 12-byte records. For
            // example, 4 records give a storage offset of 54.
            var headerSize = 6 + sorted.Count * 12;
            var data = new byte[headerSize + strings.Length];
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(0), 0);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), (ushort)sorted.Count);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(4), (ushort)headerSize);
            for (var i = 0; i < sorted.Count; i++)
            {
                var pos = 6 + i * 12;
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(pos), (ushort)sorted[i].PlatformId);
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(pos + 2), (ushort)sorted[i].EncodingId);
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(pos + 4), (ushort)sorted[i].LanguageId);
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(pos + 6), (ushort)sorted[i].NameId);
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(pos + 8), (ushort)sorted[i].Bytes.Length);
                BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(pos + 10), (ushort)offsets[i]);
            }
            strings.CopyTo(data, headerSize);
            return data;
        }
    }
}
