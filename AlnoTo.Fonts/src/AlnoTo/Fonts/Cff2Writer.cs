/*
 * Merges two or more master fonts that each carry a CFF table into one variable font whose
 * outlines live in a CFF2 table. Build validates the axes and masters, normalizes each master's
 * location and takes the master at the all-zero location as the base. Every master must have a CFF
 * table, no CFF2 table, the same glyph count and the same command sequence per glyph. Each glyph
 * is flattened into relative values, and a value that differs across masters becomes a blend over
 * the regions in the master order that VariationMath gives. The base font's tables without CFF,
 * plus the generated variation tables and the new CFF2 table, are written out as one sfnt.
 */
using System.Buffers.Binary;
using Cff2Charstrings;
using Messages = Resources.Messages;

namespace AlnoTo.Fonts;

public static partial class Cff2Writer
{
/// <summary>
/// Overload with no named instances and no axis mappings.
/// </summary>
public static Cff2WriteResult Build(
        IReadOnlyList<VariableFontAxis> axes,
        IReadOnlyList<Cff2VariableMaster> masters)
    {
        return Build(axes, masters, null, null);
    }

    public static Cff2WriteResult Build(
        IReadOnlyList<VariableFontAxis> axes,
        IReadOnlyList<Cff2VariableMaster> masters,
        IReadOnlyList<VariableFontInstance>? instances,
        IReadOnlyList<VariableFontAxisMapping>? avarMappings)
    {
        ArgumentNullException.ThrowIfNull(axes, Messages.AxesParamName());
        ArgumentNullException.ThrowIfNull(masters, Messages.MastersParamName());
        if (axes.Count == 0)
        {
            throw new ArgumentException(Messages.NoAxes(), Messages.AxesParamName());
        }
        // Axis tags must be unique under ordinal comparison, so tags that differ only in case
        // count as distinct.
        if (axes.Select(axis => axis.Tag).Distinct(StringComparer.Ordinal).Count() != axes.Count)
        {
            throw new ArgumentException(Messages.DuplicateAxisTags(), Messages.AxesParamName());
        }
        foreach (VariableFontAxis axis in axes)
        {
            // Each axis needs Min <= Default <= Max; equal values pass.
            if (axis.Min > axis.Default || axis.Default > axis.Max)
            {
                throw new ArgumentException(
                    Messages.AxisRangePrefix() + axis.Tag + Messages.AxisRangeSuffix(),
                    Messages.AxesParamName());
            }
        }
        // At least two masters are needed: the base and at least one to vary from it.
        if (masters.Count < 2)
        {
            throw new ArgumentException(Messages.TooFewMasters(), Messages.MastersParamName());
        }

        var notes = new List<string>();
        var normCoordinates = new double[masters.Count][];
        for (int i = 0; i < masters.Count; i++)
        {
            ArgumentNullException.ThrowIfNull(masters[i], Messages.MasterItemParamName());
            // Locations are normalized with the optional axis mappings applied, so the base test
            // and the duplicate test below work on normalized values.
            normCoordinates[i] = VariableFontBuilder.NormalizeCoordinates(axes, masters[i].Coordinates, avarMappings);
        }

        // The base is the first master whose normalized location is zero on every axis. Without
        // one, the deltas would have nothing to be relative to.
        int baseMaster = Array.FindIndex(normCoordinates, coordinates => coordinates.All(value => value == 0d));
        if (baseMaster < 0)
        {
            throw new InvalidDataException(Messages.NoDefaultMaster());
        }

        for (int first = 0; first < masters.Count; first++)
        {
            for (int second = first + 1; second < masters.Count; second++)
            {
                // Masters at the same normalized location are rejected even if their raw
                // coordinates differ.
                if (new ReadOnlySpan<double>(normCoordinates[first]).SequenceEqual(normCoordinates[second]))
                {
                    throw new ArgumentException(
                        $"{Messages.DuplicateMasterPrefix()}{first}{Messages.DuplicateMasterInfix()}{second}{Messages.DuplicateMasterSuffix()}",
                        Messages.MastersParamName());
                }
            }
        }

        var fonts = new TrueTypeFont[masters.Count];
        var outlines = new IReadOnlyList<Cff2GlyphOutline>[masters.Count];
        for (int i = 0; i < masters.Count; i++)
        {
            fonts[i] = TrueTypeFont.Parse(masters[i].Font);
            // A master needs a CFF table at a non-negative offset and must not already hold a CFF2
            // table.
            if (!fonts[i].TryGetTable(Messages.CffTableTag(), out int cffOffset, out int cffLength) || cffOffset < 0)
            {
                throw new InvalidDataException($"{Messages.MasterPrefix()}{i}{Messages.MissingCffSuffix()}");
            }
            if (fonts[i].TryGetTable(Messages.Cff2TableTag(), out _, out _))
            {
                throw new InvalidDataException($"{Messages.MasterPrefix()}{i}{Messages.HasCff2Suffix()}");
            }
            // The CFF bytes are copied into their own array so the reader's offsets are relative
            // to the table start.
            byte[] cff = fonts[i].Bytes.Span.Slice(cffOffset, cffLength).ToArray();
            outlines[i] = GlyphOutlineReader.ReadGlyphs(cff);
        }

        int glyphCount = outlines[baseMaster].Count;
        // Every master must have the same glyph count as the base, because glyphs are matched by
        // index.
        for (int i = 0; i < masters.Count; i++)
        {
            if (outlines[i].Count != glyphCount)
            {
                throw new InvalidDataException(
                    $"{Messages.GlyphCountPrefix()}{glyphCount}{Messages.GlyphCountInfix()}{outlines[i].Count}{Messages.GlyphCountSuffix()}");
            }
        }

        // order lists the masters that become variation regions, in the sequence their deltas are
        // computed. supports gives each master's start and end per axis and, like normCoordinates,
        // is indexed by master.
        int[] order = VariationMath.OrderMasters(normCoordinates, baseMaster);
        (double[] Start, double[] End)[] supports = VariationMath.ComputeSupports(axes.Count, normCoordinates, order);
        int regionCount = order.Length;
        if (regionCount == 0)
        {
            throw new InvalidDataException(Messages.NoVariationMasters());
        }

        var charStrings = new byte[glyphCount][];
        int variableGlyphs = 0;
        for (int glyph = 0; glyph < glyphCount; glyph++)
        {
            Cff2GlyphOutline reference = outlines[baseMaster][glyph];
            // Only the number and kinds of commands are compared. Coordinates may differ, since
            // that difference is the variation.
            for (int master = 0; master < masters.Count; master++)
            {
                if (master != baseMaster)
                {
                    VerifyCommandShape(glyph, reference, outlines[master][glyph], master);
                }
            }
            charStrings[glyph] = BuildGlyphCharString(
                glyph, outlines, baseMaster, order, normCoordinates, supports, masters.Count, out bool hasVariableValues);
            if (hasVariableValues)
            {
                variableGlyphs++;
            }
        }

        notes.Add($"{variableGlyphs}{Messages.VariableGlyphsInfix()}{glyphCount}{Messages.VariableGlyphsSuffix()}");
        notes.Add(Messages.Cff2OutlineNote());

        // Region r takes, per axis, the support start, the master's normalized coordinate as peak,
        // and the support end. Region indices therefore follow order and match the delta order in
        // the charstrings.
        var regions = new (double Start, double Peak, double End)[regionCount][];
        for (int r = 0; r < regionCount; r++)
        {
            int master = order[r];
            var region = new (double Start, double Peak, double End)[axes.Count];
            for (int axis = 0; axis < axes.Count; axis++)
            {
                region[axis] = (supports[master].Start[axis], normCoordinates[master][axis], supports[master].End[axis]);
            }
            regions[r] = region;
        }

        byte[] variationStore = BuildItemVariationStore(axes.Count, regions);
        byte[] cff2 = BuildCff2Table(charStrings, variationStore);

        TrueTypeFont baseFont = fonts[baseMaster];
        var tables = TableHelpers.ReadSortedTables(baseFont.Bytes.Span, out uint sfntVersion);
        var output = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // The old CFF table is dropped. Generated tables then replace any base table with the same
        // tag, and CFF2 is added last.
        foreach ((string tag, byte[] data) in tables)
        {
            if (tag != Messages.CffTableTag())
            {
                output[tag] = data;
            }
        }
        foreach ((string tag, byte[] data) in VariableFontBuilder.BuildTables(baseFont, axes, instances, avarMappings, notes))
        {
            output[tag] = data;
        }
        output[Messages.Cff2TableTag()] = cff2;

        return new Cff2WriteResult(
            SfntWriter.Write(sfntVersion, output.Select(pair => (pair.Key, pair.Value)).ToList()),
            notes);
    }

    /// <summary>
    /// Masters must share the command count and the command kinds index by index, because their
    /// flattened value lists are paired position by position when deltas are taken.
    /// </summary>
    private static void VerifyCommandShape(int glyph, Cff2GlyphOutline reference, Cff2GlyphOutline actual, int master)
    {
        if (reference.Commands.Count != actual.Commands.Count)
        {
            throw new InvalidDataException(
                $"{Messages.GlyphPrefix()}{glyph}{Messages.GlyphMasterInfix()}{master}{Messages.CommandCountSuffix()}"
                + Messages.IncompatibleCountHint());
        }
        for (int i = 0; i < reference.Commands.Count; i++)
        {
            if (reference.Commands[i].Kind != actual.Commands[i].Kind)
            {
                throw new InvalidDataException(
                    $"{Messages.GlyphPrefix()}{glyph}{Messages.GlyphMasterInfix()}{master}{Messages.CommandKindInfix()}{i}{Messages.CommandKindSuffix()}"
                    + Messages.IncompatibleKindHint());
            }
        }
    }

    /// <summary>
    /// Lists each command's coordinates as offsets from the previous point: Move and Line add two
    /// values, Curve six, Close none. The current point carries across contours, matching how the
    /// charstring's relative moveto reads them. Move to (10, 20) then line to (30, 20) gives 10,
    /// 20, 20, 0.
    /// </summary>
    private static double[] FlattenPath(Cff2GlyphOutline outline)
    {
        var values = new List<double>();
        double currentX = 0d;
        double currentY = 0d;
        foreach (Cff2PathCommand command in outline.Commands)
        {
            switch (command.Kind)
            {
                case Cff2PathKind.Move:
                case Cff2PathKind.Line:
                    (double x, double y) = command.Points[0];
                    values.Add(x - currentX);
                    values.Add(y - currentY);
                    currentX = x;
                    currentY = y;
                    break;
                case Cff2PathKind.Curve:
                    (double x1, double y1) = command.Points[0];
                    (double x2, double y2) = command.Points[1];
                    (double x3, double y3) = command.Points[2];
                    values.Add(x1 - currentX);
                    values.Add(y1 - currentY);
                    values.Add(x2 - x1);
                    values.Add(y2 - y1);
                    values.Add(x3 - x2);
                    values.Add(y3 - y2);
                    currentX = x3;
                    currentY = y3;
                    break;
                case Cff2PathKind.Close:
                    break;
            }
        }
        return values.ToArray();
    }

    /// <summary>
    /// Encodes one glyph as a CFF2 charstring from the base master's commands, blending each value
    /// that differs across masters. variableMappers is the region order, and hasVariableValues
    /// reports whether any value got a blend.
    /// </summary>
    private static byte[] BuildGlyphCharString(
        int glyph,
        IReadOnlyList<Cff2GlyphOutline>[] outlines,
        int baseMaster,
        int[] variableMappers,
        double[][] normCoordinates,
        (double[] Start, double[] End)[] supports,
        int masterCount,
        out bool hasVariableValues)
    {
        var flattened = new double[masterCount][];
        for (int master = 0; master < masterCount; master++)
        {
            flattened[master] = FlattenPath(outlines[master][glyph]);
        }

        // The value count comes from the base; the shape check makes the other masters flatten to
        // the same length.
        int valueCount = flattened[baseMaster].Length;
        var encodedValues = new byte[valueCount][];
        hasVariableValues = false;
        for (int v = 0; v < valueCount; v++)
        {
            double baseValue = flattened[baseMaster][v];
            var deltas = new double[variableMappers.Length];
            for (int r = 0; r < variableMappers.Length; r++)
            {
                int master = variableMappers[r];
                // For region r, the raw delta is the master's value minus the base. The share
                // already supplied by earlier regions, each weighted by its support scalar at this
                // master's location, is then subtracted. Example: if region 0 has delta 10 and
                // scalar 0.5 at region 1's master, whose raw delta is 8, region 1 stores 8 - 5 =
                // 3.
                double delta = flattened[master][v] - baseValue;
                for (int previous = 0; previous < r; previous++)
                {
                    int other = variableMappers[previous];
                    double scalar = VariationMath.SupportScalar(
                        normCoordinates[master], normCoordinates[other], supports[other].Start, supports[other].End);
                    if (scalar != 0d)
                    {
                        delta -= scalar * deltas[previous];
                    }
                }
                deltas[r] = delta;
            }

            // The base and the deltas are rounded half away from zero, so 2.5 becomes 3 and -2.5
            // becomes -3. Rounding happens only after the deltas are solved.
            int roundedBase = (int)Math.Round(baseValue, MidpointRounding.AwayFromZero);
            var roundedDeltas = new int[variableMappers.Length];
            bool anyDelta = false;
            for (int r = 0; r < variableMappers.Length; r++)
            {
                roundedDeltas[r] = (int)Math.Round(deltas[r], MidpointRounding.AwayFromZero);
                if (roundedDeltas[r] != 0)
                {
                    anyDelta = true;
                }
            }

            using var value = new System.IO.MemoryStream();
            // A value whose rounded deltas are all zero is written as a plain number. Otherwise it
            // becomes the base, one delta per region, the count 1 and operator 16 (blend): base 50
            // with deltas 10 and -4 writes 50 10 -4 1 blend.
            if (!anyDelta)
            {
                WriteCharStringNumber(value, roundedBase);
            }
            else
            {
                hasVariableValues = true;
                WriteCharStringNumber(value, roundedBase);
                foreach (int delta in roundedDeltas)
                {
                    WriteCharStringNumber(value, delta);
                }
                WriteCharStringNumber(value, 1);
                value.WriteByte(16);
            }
            encodedValues[v] = value.ToArray();
        }

        using var charString = new System.IO.MemoryStream();
        int index = 0;
        // Values are consumed in the order FlattenPath produced them, so index walks the same
        // commands in the same way.
        foreach (Cff2PathCommand command in outlines[baseMaster][glyph].Commands)
        {
            switch (command.Kind)
            {
                // Move becomes rmoveto (21), Line becomes rlineto (5) and Curve becomes rrcurveto
                // (8). Close writes nothing, because the next moveto or the end of the charstring
                // closes the contour. No endchar is written, since CFF2 charstrings do not use
                // one.
                case Cff2PathKind.Move:
                    charString.Write(encodedValues[index++]);
                    charString.Write(encodedValues[index++]);
                    charString.WriteByte(21);
                    break;
                case Cff2PathKind.Line:
                    charString.Write(encodedValues[index++]);
                    charString.Write(encodedValues[index++]);
                    charString.WriteByte(5);
                    break;
                case Cff2PathKind.Curve:
                    for (int i = 0; i < 6; i++)
                    {
                        charString.Write(encodedValues[index++]);
                    }
                    charString.WriteByte(8);
                    break;
                case Cff2PathKind.Close:
                    break;
            }
        }
        return charString.ToArray();
    }

    /// <summary>
    /// Chooses the shortest Type 2 operand form. Example: 500 minus 108 is 392, written as 247 + 1
    /// = 248 then 136, which decodes as (248 - 247) * 256 + 136 + 108 = 500.
    /// </summary>
    private static void WriteCharStringNumber(System.IO.MemoryStream ms, int value)
    {
        if (value >= -107 && value <= 107)
        {
            ms.WriteByte((byte)(value + 139));
            return;
        }
        if (value >= 108 && value <= 1131)
        {
            value -= 108;
            ms.WriteByte((byte)((value >> 8) + 247));
            ms.WriteByte((byte)(value & 255));
            return;
        }
        if (value >= -1131 && value <= -108)
        {
            value = -value - 108;
            ms.WriteByte((byte)((value >> 8) + 251));
            ms.WriteByte((byte)(value & 255));
            return;
        }
        // Byte 28 introduces a 16-bit two's-complement value in big-endian order.
        if (value >= -32768 && value <= 32767)
        {
            ms.WriteByte(28);
            ms.WriteByte((byte)(value >> 8));
            ms.WriteByte((byte)(value & 255));
            return;
        }
        // Values outside the 16-bit range are written after byte 255 as 16.16 fixed-point numbers.
        ms.WriteByte(255);
        int fixedValue = value * 65536;
        ms.WriteByte((byte)(fixedValue >> 24));
        ms.WriteByte((byte)(fixedValue >> 16));
        ms.WriteByte((byte)(fixedValue >> 8));
        ms.WriteByte((byte)fixedValue);
    }

    /// <summary>
    /// Builds the variation store data prefixed by its 16-bit length. The data is a format-1
    /// ItemVariationStore with one region list and a single ItemVariationData that has no items and
    /// references every region. The deltas themselves live in the charstrings' blend operators,
    /// which use that data's regions. Example: 2 axes and 3 regions give a 40-byte region list, 12
    /// bytes of data, a 64-byte store and 66 bytes in all.
    /// </summary>
    private static byte[] BuildItemVariationStore(int axisCount, (double Start, double Peak, double End)[][] regions)
    {
        int regionCount = regions.Length;
        int regionListSize = 4 + regionCount * axisCount * 6;
        int dataSize = 6 + regionCount * 2;
        // The store header is 12 bytes: format, a 32-bit region list offset, the data count and
        // one 32-bit data offset.
        int storeSize = 12 + regionListSize + dataSize;
        var result = new byte[2 + storeSize];

        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(0), (ushort)storeSize);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(2), 1);
        // Offsets inside the store are counted from its start, two bytes after the length prefix,
        // so the region list sits at 12.
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(4), 12u);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(8), 1);
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(10), (uint)(12 + regionListSize));

        int regionListStart = 14;
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(regionListStart), (ushort)axisCount);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(regionListStart + 2), (ushort)regionCount);
        int position = regionListStart + 4;
        foreach ((double Start, double Peak, double End)[] region in regions)
        {
            foreach ((double start, double peak, double end) in region)
            {
                // Each axis gets its start, peak and end as F2Dot14, six bytes per axis per
                // region.
                WriteF2Dot14(result.AsSpan(position), start);
                WriteF2Dot14(result.AsSpan(position + 2), peak);
                WriteF2Dot14(result.AsSpan(position + 4), end);
                position += 6;
            }
        }

        int dataStart = 14 + regionListSize;
        // Item count 0 and word delta count 0 come first, then the region count and the region
        // indices 0 to regionCount - 1 in order.
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(dataStart), 0);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(dataStart + 2), 0);
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(dataStart + 4), (ushort)regionCount);
        int regionIndexPosition = dataStart + 6;
        for (int r = 0; r < regionCount; r++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(regionIndexPosition), (ushort)r);
            regionIndexPosition += 2;
        }
        return result;
    }

    /// <summary>
    /// Lays out the CFF2 table as header, Top DICT, empty Global Subr INDEX, variation store,
    /// CharStrings INDEX and FDArray INDEX. These must stay in this order to match the offsets
    /// computed here.
    /// </summary>
    private static byte[] BuildCff2Table(
        byte[][] charStringsIndex,
        byte[] variationStore)
    {
        byte[] globalSubrs = BuildIndex(Array.Empty<byte[]>());
        byte[] charStrings = BuildIndex(charStringsIndex);
        byte[] fontDicts = BuildIndex(new SingleItemCollection<byte[]>(BuildFontDictData()));
        // A Top DICT with zero offsets gives the final length, because AddTopInt always uses five
        // bytes whatever the value. Offsets are relative to the table, so the store starts after
        // the 5-byte header, the Top DICT and the Global Subr INDEX.
        byte[] sizingTopDict = BuildTopDictData(0, 0, 0);
        int vstoreOffset = 5 + sizingTopDict.Length + globalSubrs.Length;
        int charStringsOffset = vstoreOffset + variationStore.Length;
        int fdArrayOffset = charStringsOffset + charStrings.Length;
        byte[] topDict = BuildTopDictData(vstoreOffset, charStringsOffset, fdArrayOffset);

        using var ms = new System.IO.MemoryStream();
        // Header: major version 2, minor version 0, header size 5, then the Top DICT length as a
        // 16-bit big-endian value.
        ms.WriteByte(2);
        ms.WriteByte(0);
        ms.WriteByte(5);
        ms.WriteByte((byte)(topDict.Length >> 8));
        ms.WriteByte((byte)(topDict.Length & 255));
        ms.Write(topDict);
        ms.Write(globalSubrs);
        ms.Write(variationStore);
        ms.Write(charStrings);
        ms.Write(fontDicts);
        return ms.ToArray();
    }

    /// <summary>
    /// Top DICT holding the vstore (24), CharStrings (17) and FDArray (12 36) offsets. Each operand
    /// comes before its operator, and the whole DICT is 19 bytes.
    /// </summary>
    private static byte[] BuildTopDictData(int vstore, int charStrings, int fdArray)
    {
        using var ms = new System.IO.MemoryStream();
        AddTopInt(ms, vstore);
        ms.WriteByte(24);
        AddTopInt(ms, charStrings);
        ms.WriteByte(17);
        AddTopInt(ms, fdArray);
        ms.WriteByte(12);
        ms.WriteByte(36);
        return ms.ToArray();
    }

    /// <summary>
    /// Always uses the five-byte form that starts with byte 29, a big-endian 32-bit integer, so
    /// DICT lengths do not depend on the values.
    /// </summary>
    private static void AddTopInt(System.IO.MemoryStream ms, int value)
    {
        ms.WriteByte(29);
        ms.WriteByte((byte)(value >> 24));
        ms.WriteByte((byte)(value >> 16));
        ms.WriteByte((byte)(value >> 8));
        ms.WriteByte((byte)value);
    }

    /// <summary>
    /// The single Font DICT holds a Private entry (18) with size 0 and offset 0.
    /// </summary>
    private static byte[] BuildFontDictData()
    {
        using var ms = new System.IO.MemoryStream();
        AddTopInt(ms, 0);
        AddTopInt(ms, 0);
        ms.WriteByte(18);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes a CFF2 INDEX: a 32-bit count and then, unless the INDEX is empty, the offset size,
    /// count + 1 offsets starting at 1, and the data concatenated. Items of sizes 3 and 2 give
    /// offSize 1 and offsets 1, 4, 6.
    /// </summary>
    private static byte[] BuildIndex(IReadOnlyList<byte[]> values)
    {
        using var ms = new System.IO.MemoryStream();
        int count = values.Count;
        ms.WriteByte((byte)(count >> 24));
        ms.WriteByte((byte)(count >> 16));
        ms.WriteByte((byte)(count >> 8));
        ms.WriteByte((byte)count);
        if (count == 0)
        {
            return ms.ToArray();
        }

        int totalLength = values.Sum(value => value.Length);
        // The offset size is the fewest bytes that can hold the largest offset, which is
        // totalLength + 1.
        int offSize = totalLength + 1 <= 255 ? 1
            : totalLength + 1 <= 65535 ? 2
            : totalLength + 1 <= 16777215 ? 3
            : 4;
        ms.WriteByte((byte)offSize);
        int offset = 1;
        WriteInt(ms, offset, offSize);
        foreach (byte[] value in values)
        {
            offset += value.Length;
            WriteInt(ms, offset, offSize);
        }
        foreach (byte[] value in values)
        {
            ms.Write(value);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Writes the low bytes of value in big-endian order, most significant first.
    /// </summary>
    private static void WriteInt(System.IO.MemoryStream ms, int value, int bytes)
    {
        for (int i = bytes - 1; i >= 0; i--)
        {
            ms.WriteByte((byte)(value >> i * 8));
        }
    }

    /// <summary>
    /// Converts to 2.14 fixed point by scaling by 16384, rounding and clamping to the 16-bit range:
    /// 1.0 gives 16384 and -0.5 gives -8192.
    /// </summary>
    private static void WriteF2Dot14(Span<byte> target, double value)
    {
        BinaryPrimitives.WriteInt16BigEndian(target, (short)Math.Clamp(Math.Round(value * 16384d), -32768d, 32767d));
    }
}
