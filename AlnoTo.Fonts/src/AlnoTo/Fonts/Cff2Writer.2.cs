/*
 * Turns several CFF-outlined master fonts into one variable font with a CFF2 table. Build
 * validates the axes and masters, normalizes each master's location and picks the all-zero master
 * as the default. The nested reader and its interpreter decode every master's Type 2 charstrings
 * into absolute path commands. Each glyph is then re-encoded from the default master's command
 * list, and every numeric argument is written either as a plain number or as a blend of per-region
 * deltas. Regions, ItemVariationStore and blend deltas all follow one region order, and the other
 * sfnt tables are copied from the default master.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Baut eine variable CFF2-Schrift aus mehreren kompatiblen CFF-Mastern.
/// Einer der Master liegt auf den Standardwerten und liefert die Grundumrisse,
/// die uebrigen gehen als blend-Deltas ueber eine ItemVariationStore ein.
/// </summary>
public static class Cff2Writer
{
    /// <summary>
    /// Shortcut for callers without named instances or avar mappings; both are passed on as null.
    /// </summary>
    public static Cff2WriteResult Build(
        IReadOnlyList<VariableFontAxis> axes,
        IReadOnlyList<Cff2VariableMaster> masters) =>
        Build(axes, masters, instances: null, avarMappings: null);

    /// <summary>
    /// Wie oben, uebergibt zusaetzlich benannte Instanzen und avar-Abbildungen an die
    /// Designtabellen. Die uebrigen Tabellen des Standard-Masters bleiben erhalten, die
    /// CFF-Tabelle wird durch CFF2 ersetzt.
    /// </summary>
    public static Cff2WriteResult Build(
        IReadOnlyList<VariableFontAxis> axes,
        IReadOnlyList<Cff2VariableMaster> masters,
        IReadOnlyList<VariableFontInstance>? instances,
        IReadOnlyList<VariableFontAxisMapping>? avarMappings)
    {
        ArgumentNullException.ThrowIfNull(axes);
        ArgumentNullException.ThrowIfNull(masters);
        // At least one axis is required, and tags are compared ordinally, so tags differing only
        // in case count as distinct axes.
        if (axes.Count == 0) throw new ArgumentException("Mindestens eine Achse noetig.", nameof(axes));
        if (axes.Select(a => a.Tag).Distinct(StringComparer.Ordinal).Count() != axes.Count)
            throw new ArgumentException("Die Achs-Tags muessen verschieden sein.", nameof(axes));
        // Each axis must satisfy Min <= Default <= Max; equality is allowed, so an axis whose
        // three values coincide passes this check.
        foreach (var axis in axes)
        {
            if (axis.Min > axis.Default || axis.Default > axis.Max)
                throw new ArgumentException(
                    $"Die Achse {axis.Tag} hat keine gueltige Spanne (Min hoechstens Standard hoechstens Max).",
                    nameof(axes));
        }

        // A single master could supply no delta at all, so two is the minimum: the default master
        // plus one that varies.
        if (masters.Count < 2)
            throw new ArgumentException(
                "Mindestens zwei Master noetig (Standard-Master plus einer).", nameof(masters));

        // These remarks are returned with the font bytes; DesignTables receives the same list
        // further down and may append to it.
        var notes = new List<string>();
        var locations = new double[masters.Count][];
        for (var m = 0; m < masters.Count; m++)
        {
            ArgumentNullException.ThrowIfNull(masters[m]);
            // A null master throws here before its coordinates are normalized; avarMappings is
            // passed through so the locations used below are the mapped ones.
            locations[m] = VariableFontBuilder.NormalizeLocation(axes, masters[m].Coordinates, avarMappings);
        }

        // The default master is the first whose normalized location is exactly zero on every axis.
        // The duplicate check that follows rejects identical locations, so no second master can
        // also be all-zero.
        var defaultIndex = Array.FindIndex(locations, loc => loc.All(v => v == 0d));
        if (defaultIndex < 0)
            throw new InvalidDataException(
                "Kein Standard-Master: einer der Master muss auf allen Achsen den Standardwert tragen.");
        // Every pair is compared once. Two masters at one normalized location would give the
        // variation model two values for the same point.
        for (var i = 0; i < masters.Count; i++)
            for (var j = i + 1; j < masters.Count; j++)
                if (locations[i].SequenceEqual(locations[j]))
                    throw new ArgumentException(
                        $"Die Master {i} und {j} liegen an derselben Achsposition.", nameof(masters));

        var fonts = new TrueTypeFont[masters.Count];
        var outlinesByMaster = new IReadOnlyList<Cff2GlyphOutline>[masters.Count];
        for (var m = 0; m < masters.Count; m++)
        {
            // The CFF bytes are copied into a zero-based array because CFF offsets count from the
            // start of the table, and the outline reader indexes from 0.
            fonts[m] = TrueTypeFont.Parse(masters[m].Font);
            if (!fonts[m].TryGetTable("CFF ", out var off, out var len) || off < 0)
                throw new InvalidDataException(
                    $"Der Master {m} traegt keine CFF-Tabelle — nur CFF-Umrisse lassen sich per CFF2 variieren.");
            // A master that already has a CFF2 table is rejected, even if it also carries a CFF
            // table.
            if (fonts[m].TryGetTable("CFF2", out _, out _))
                throw new InvalidDataException($"Der Master {m} ist bereits eine variable CFF2-Schrift.");
            var span = fonts[m].Bytes.Span;
            var cff = span.Slice(off, len).ToArray();
            outlinesByMaster[m] = Cff1OutlineReader.ReadAll(cff);
        }

        // Glyphs are matched across masters by glyph id, so every master must have exactly as many
        // glyphs as the default.
        var glyphCount = outlinesByMaster[defaultIndex].Count;
        for (var m = 0; m < masters.Count; m++)
            if (outlinesByMaster[m].Count != glyphCount)
                throw new InvalidDataException(
                    $"Die Master tragen verschieden viele Glyphen ({glyphCount} gegen {outlinesByMaster[m].Count}).");

        // order lists the masters that get a region, in the sequence used for regions and deltas;
        // supports is indexed by master and gives per-axis bounds. Both feed the region list below
        // and the residuals in EncodeGlyph, so region p and delta p always refer to master
        // order[p].
        var order = VariationModel.Order(locations, defaultIndex);
        var supports = VariationModel.Supports(axes.Count, locations, order);
        var regionCount = order.Length;
        if (regionCount == 0)
            throw new InvalidDataException(
                "Kein abweichender Master: mindestens ein Master muss von der Standardposition abweichen.");

        var charStrings = new byte[glyphCount][];
        var variedGlyphs = 0;
        // For each glyph, every non-default master is checked against the default before encoding,
        // so one incompatible glyph aborts the whole build instead of leaving a partial
        // CharStrings set.
        for (var gid = 0; gid < glyphCount; gid++)
        {
            var baseOutline = outlinesByMaster[defaultIndex][gid];
            // Vor dem Kodieren pruefen, ob alle Master dieselbe Pfadstruktur tragen.
            for (var m = 0; m < masters.Count; m++)
            {
                if (m != defaultIndex)
                    RequireInterpolatable(gid, baseOutline, outlinesByMaster[m][gid], m);
            }

            // glyphVaried is set when at least one argument of this glyph kept a non-zero rounded
            // delta; it only feeds the count in the notes.
            charStrings[gid] = EncodeGlyph(
                gid, outlinesByMaster, defaultIndex, order, locations, supports, masters.Count,
                out var glyphVaried);
            if (glyphVaried) variedGlyphs++;
        }
        notes.Add(
            $"{variedGlyphs} von {glyphCount} Glyphen variieren; die Deltas stehen " +
            "fuer alle betroffenen Zahlenargumente.");
        notes.Add("Ein eigener blend(1)-Aufruf je Zahlenargument, nicht nach Operator gruppiert.");

        // Eine Region je abweichendem Master, in Ordnungsfolge.
        var regions = new (double Start, double Peak, double End)[regionCount][];
        // Region p comes from master order[p]: start and end from that master's support, peak at
        // its own normalized location. On one axis, a master at 1.0 whose support runs from 0 to 1
        // gives the triple (0, 1, 1).
        for (var p = 0; p < regionCount; p++)
        {
            var master = order[p];
            var region = new (double Start, double Peak, double End)[axes.Count];
            for (var a = 0; a < axes.Count; a++)
                region[a] = (supports[master].Start[a], locations[master][a], supports[master].End[a]);
            regions[p] = region;
        }

        // The store is finished before the CFF2 table because BuildCff2 needs its exact length to
        // place the CharStrings and FDArray offsets behind it.
        var varStore = BuildVarStore(axes.Count, regions);
        var cff2Table = BuildCff2(charStrings, varStore);

        // Alle Tabellen des Standard-Masters ausser CFF, darueber die Designtabellen und CFF2.
        var baseFont = fonts[defaultIndex];
        // Besides the tables, the default master's sfnt version is read and reused for the output
        // font.
        var sourceTables = SfntTables.Read(baseFont.Bytes.Span, out var sfntVersion);
        var tables = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (tag, data) in sourceTables)
        {
            // Only the table tagged "CFF " (with its trailing space) is dropped; every other table
            // of the default master is copied unchanged.
            if (tag != "CFF ")
                tables[tag] = data;
        }

        // Design tables are written after the copied ones, so a design table whose tag already
        // exists replaces the copied table.
        foreach (var (tag, data) in VariableFontBuilder.DesignTables(baseFont, axes, instances, avarMappings, notes))
            tables[tag] = data;
        // CFF2 is inserted last so that no earlier entry can overwrite it.
        tables["CFF2"] = cff2Table;

        var bytes = SfntWriter.Write(sfntVersion, tables.Select(kv => (kv.Key, kv.Value)).ToList());
        return new Cff2WriteResult(bytes, notes);
    }

    /// <summary>
    /// Two outlines interpolate only if they have the same number of commands and the same kind at
    /// each position; point values may differ freely. Each kind fixes how many arguments
    /// FlattenArgs emits, so this check guarantees that all masters flatten to arrays of equal
    /// length and layout.
    /// </summary>
    private static void RequireInterpolatable(
        int gid, Cff2GlyphOutline baseOutline, Cff2GlyphOutline other, int master)
    {
        if (baseOutline.Commands.Count != other.Commands.Count)
            throw new InvalidDataException(
                $"Glyph {gid} hat im Master {master} eine andere Befehlszahl als im Standard-Master — " +
                "die Glyphe ist nicht interpolierbar.");
        for (var c = 0; c < baseOutline.Commands.Count; c++)
            if (baseOutline.Commands[c].Kind != other.Commands[c].Kind)
                throw new InvalidDataException(
                    $"Glyph {gid} hat im Master {master} an Befehl {c} eine andere Pfadstruktur als im " +
                    "Standard-Master — die Glyphe ist nicht interpolierbar.");
    }

    /// <summary>
    /// Zahlenargumente des Umrisses in Charstring-Form: jeder Punkt liegt als
    /// Delta zum vorigen, der erste zum Ursprung.
    /// </summary>
    private static double[] FlattenArgs(Cff2GlyphOutline outline)
    {
        var args = new List<double>();
        var cx = 0d;
        var cy = 0d;
        foreach (var command in outline.Commands)
        {
            switch (command.Kind)
            {
                case Cff2PathKind.Move:
                case Cff2PathKind.Line:
                {
                    // Move and Line add one relative pair. Example: from the current point (100,
                    // 50), a line to (130, 20) adds 30 and -30.
                    var (x, y) = command.Points[0];
                    args.Add(x - cx);
                    args.Add(y - cy);
                    cx = x;
                    cy = y;
                    break;
                }
                case Cff2PathKind.Curve:
                {
                    // A curve adds three pairs. Each pair is relative to the previous point of the
                    // same curve, which matches rrcurveto's operand layout, and the end point
                    // becomes the new current point.
                    var (x1, y1) = command.Points[0];
                    var (x2, y2) = command.Points[1];
                    var (x3, y3) = command.Points[2];
                    args.Add(x1 - cx);
                    args.Add(y1 - cy);
                    args.Add(x2 - x1);
                    args.Add(y2 - y1);
                    args.Add(x3 - x2);
                    args.Add(y3 - y2);
                    cx = x3;
                    cy = y3;
                    break;
                }
                // Close adds no arguments and keeps the current point, so the next move is
                // relative to the last drawn point, as in Type 2 charstrings.
                case Cff2PathKind.Close:
                    break;
            }
        }

        return args.ToArray();
    }

    /// <summary>
    /// Kodiert eine Glyphe. Pro Zahlenargument mit Delta ein eigener blend(1):
    /// die Defaultzahl gefolgt von je einem Delta pro Region und der 1, dann
    /// der blend-Operator (16). Argumente ohne Delta stehen als einfache Zahl.
    /// </summary>
    private static byte[] EncodeGlyph(
        int gid, IReadOnlyList<Cff2GlyphOutline>[] outlinesByMaster, int defaultIndex, int[] order,
        double[][] locations, (double[] Lower, double[] Upper)[] supports, int masterCount, out bool varying)
    {
        // All masters are flattened the same way. RequireInterpolatable has already equalized
        // their command structure, so index a names the same argument in every array.
        var flattened = new double[masterCount][];
        for (var m = 0; m < masterCount; m++)
            flattened[m] = FlattenArgs(outlinesByMaster[m][gid]);

        var argCount = flattened[defaultIndex].Length;
        var numberBytes = new byte[argCount][];
        varying = false;
        for (var a = 0; a < argCount; a++)
        {
            // Each region gets a residual for argument a: the master's offset from the default,
            // minus every earlier region's residual weighted by that region's scalar at this
            // master. Example: if an earlier region has scalar 0.5 here with residual 40, and this
            // master lies 60 above the default, the residual is 60 - 0.5 * 40 = 40.
            var defaultValue = flattened[defaultIndex][a];
            var residuals = new double[order.Length];
            for (var p = 0; p < order.Length; p++)
            {
                var m = order[p];
                var value = flattened[m][a] - defaultValue;
                for (var q = 0; q < p; q++)
                {
                    var prev = order[q];
                    // The scalar is taken at the current master's location against the earlier
                    // master's peak and support bounds. A zero scalar means that region has no
                    // effect at this location, so it is skipped.
                    var s = VariationModel.Scalar(locations[m], locations[prev], supports[prev].Lower, supports[prev].Upper);
                    if (s != 0d) value -= s * residuals[q];
                }

                residuals[p] = value;
            }

            // Rounding happens only after all residuals are computed in double precision.
            // AwayFromZero turns 2.5 into 3 and -2.5 into -3.
            var defaultInt = (int)Math.Round(defaultValue, MidpointRounding.AwayFromZero);
            var deltas = new int[order.Length];
            var anyDelta = false;
            for (var p = 0; p < order.Length; p++)
            {
                deltas[p] = (int)Math.Round(residuals[p], MidpointRounding.AwayFromZero);
                if (deltas[p] != 0) anyDelta = true;
            }

            using var ms = new MemoryStream();
            // If every rounded delta is zero, the argument is a single plain number with no blend,
            // so non-varying arguments cost no more bytes than in a static font.
            if (!anyDelta)
            {
                EncodeNumber(ms, defaultInt);
            }
            else
            {
                varying = true;
                // Layout example with two regions, default 100 and deltas 20 and -5: the numbers
                // 100, 20, -5, 1, then operator 16. The number of deltas per value comes from the
                // region count of the store's only ItemVariationData, which vsindex 0 selects by
                // default.
                EncodeNumber(ms, defaultInt);
                foreach (var delta in deltas) EncodeNumber(ms, delta);
                EncodeNumber(ms, 1);               // n = 1: ein einzelner Wert wird gemischt
                ms.WriteByte(16);                  // blend
            }

            numberBytes[a] = ms.ToArray();
        }

        using var body = new MemoryStream();
        var idx = 0;
        // The default master's commands drive the output. idx walks numberBytes in the same order
        // FlattenArgs produced them: two entries for Move and Line, six for Curve, none for Close.
        foreach (var command in outlinesByMaster[defaultIndex][gid].Commands)
        {
            switch (command.Kind)
            {
                case Cff2PathKind.Move:
                    // No width operand comes before the first rmoveto, because CFF2 charstrings
                    // carry no advance width.
                    body.Write(numberBytes[idx++]);
                    body.Write(numberBytes[idx++]);
                    body.WriteByte(21);            // rmoveto
                    break;
                case Cff2PathKind.Line:
                    body.Write(numberBytes[idx++]);
                    body.Write(numberBytes[idx++]);
                    body.WriteByte(5);             // rlineto
                    break;
                case Cff2PathKind.Curve:
                    for (var k = 0; k < 6; k++)
                    {
                        body.Write(numberBytes[idx++]);
                    }

                    body.WriteByte(8);             // rrcurveto
                    break;
                // Close writes no operator; in Type 2 charstrings a contour is closed implicitly
                // by the next rmoveto or by the end of the charstring.
                case Cff2PathKind.Close:
                    break;
            }
        }

        // CFF2 has no endchar; the charstring simply ends.
        return body.ToArray();
    }

    /// <summary>
    /// Picks the shortest Type 2 integer form for the value's range. Example: 500 becomes 392 after
    /// subtracting 108, giving the bytes 248 (1 + 247) and 136 (392 &amp; 0xFF); -500 uses the same
    /// remainder with first byte 252.
    /// </summary>
    private static void EncodeNumber(MemoryStream ms, int v)
    {
        // One-byte range: 0 encodes as 139, -107 as 32 and 107 as 246.
        if (v >= -107 && v <= 107) ms.WriteByte((byte)(v + 139));
        else if (v >= 108 && v <= 1131)
        {
            v -= 108;
            ms.WriteByte((byte)((v >> 8) + 247));
            ms.WriteByte((byte)(v & 0xFF));
        }
        else if (v >= -1131 && v <= -108)
        {
            v = -v - 108;
            ms.WriteByte((byte)((v >> 8) + 251));
            ms.WriteByte((byte)(v & 0xFF));
        }
        else if (v >= -32768 && v <= 32767)
        {
            // Operator 28 carries a signed 16-bit big-endian value, so 2000 becomes 28, 7, 208.
            ms.WriteByte(28);
            ms.WriteByte((byte)(v >> 8));
            ms.WriteByte((byte)(v & 0xFF));
        }
        else
        {
            // Prefix 255 is followed by four bytes of a 16.16 fixed value, with the integer part
            // in the upper half.
            ms.WriteByte(255);
            var fixedValue = v * 65536;
            ms.WriteByte((byte)(fixedValue >> 24));
            ms.WriteByte((byte)(fixedValue >> 16));
            ms.WriteByte((byte)(fixedValue >> 8));
            ms.WriteByte((byte)fixedValue);
        }
    }

    /// <summary>
    /// Baut die ItemVariationStore samt vorangestellter Laenge: eine RegionList
    /// mit den uebergebenen Regionen und ein ItemVariationData ohne Eintraege,
    /// das alle Regionen referenziert.
    /// </summary>
    private static byte[] BuildVarStore(int axisCount, (double Start, double Peak, double End)[][] regions)
    {
        // Sizes are worked out first: the store header takes 12 bytes, the RegionList 4 bytes plus
        // six per region and axis (three F2Dot14 values), and the ItemVariationData 6 bytes plus
        // two per region index. With two axes and two regions that gives 28 and 10, a store of 50
        // and an array of 52 bytes.
        var regionCount = regions.Length;
        var subtableLength = 4 + regionCount * axisCount * 6;
        var vardataLength = 6 + regionCount * 2;
        var varstoreLength = 12 + subtableLength + vardataLength;
        var store = new byte[2 + varstoreLength];
        // The leading uint16 is the length that CFF2 puts in front of its ItemVariationStore. The
        // offsets written below count from the store header at array index 2, so a RegionList at
        // relative offset 12 lands at index 14.
        BinaryPrimitives.WriteUInt16BigEndian(store.AsSpan(0), (ushort)varstoreLength);
        BinaryPrimitives.WriteUInt16BigEndian(store.AsSpan(2), 1);     // format
        BinaryPrimitives.WriteUInt32BigEndian(store.AsSpan(4), 12);    // regionListOffset
        BinaryPrimitives.WriteUInt16BigEndian(store.AsSpan(8), 1);     // itemVariationDataCount
        BinaryPrimitives.WriteUInt32BigEndian(store.AsSpan(10), (uint)(12 + subtableLength)); // itemVariationDataOffset

        // RegionList: je Region und Achse Start, Spitze und Ende.
        const int regionListRel = 14;
        // The RegionList starts with axis count and region count; each region then lists one
        // (start, peak, end) triple per axis, in axis order.
        BinaryPrimitives.WriteUInt16BigEndian(store.AsSpan(regionListRel), (ushort)axisCount);
        BinaryPrimitives.WriteUInt16BigEndian(store.AsSpan(regionListRel + 2), (ushort)regionCount);
        var pos = regionListRel + 4;
        foreach (var region in regions)
            foreach (var (start, peak, end) in region)
            {
                WriteF2Dot14(store.AsSpan(pos), start);
                WriteF2Dot14(store.AsSpan(pos + 2), peak);
                WriteF2Dot14(store.AsSpan(pos + 4), end);
                pos += 6;
            }

        // Ein Datenelement mit allen Regionen.
        var dataRel = regionListRel + subtableLength;
        // The data has zero items and no word-sized delta columns. It only lists the regions used
        // by blend, because the charstrings carry their deltas inline.
        BinaryPrimitives.WriteUInt16BigEndian(store.AsSpan(dataRel), 0);
        BinaryPrimitives.WriteUInt16BigEndian(store.AsSpan(dataRel + 2), 0);
        BinaryPrimitives.WriteUInt16BigEndian(store.AsSpan(dataRel + 4), (ushort)regionCount);
        var index = dataRel + 6;
        // Indices 0 to regionCount-1 are listed in order, so delta p of each blend maps to region
        // p built in Build.
        for (var p = 0; p < regionCount; p++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(store.AsSpan(index), (ushort)p);
            index += 2;
        }

        return store;
    }

    /// <summary>
    /// F2Dot14 keeps 14 fraction bits: 1.0 becomes 16384, -1.0 becomes -16384 and 0.5 becomes 8192.
    /// Values outside the int16 range are clamped, not wrapped.
    /// </summary>
    private static void WriteF2Dot14(Span<byte> dest, double v)
    {
        var i = (int)Math.Clamp(Math.Round(v * 16384.0), short.MinValue, short.MaxValue);
        BinaryPrimitives.WriteInt16BigEndian(dest, (short)i);
    }

    /// <summary>
    /// Baut die CFF2-Tabelle: Header, Top-DICT, leerer Global-Subr-Index, die
    /// Variation Store, der CharStrings-Index und ein FDArray mit einer
    /// Font-DICT. Die Offsets im Top-DICT werden aus den fertigen
    /// Einzelstuecken berechnet.
    /// </summary>
    private static byte[] BuildCff2(byte[][] charStrings, byte[] varStore)
    {
        // topIndex is an empty INDEX, just four zero count bytes. It is written between the Top
        // DICT and the store, where the summary above places the global subroutine index.
        var topIndex = EncodeIndex32(Array.Empty<byte[]>());
        var charStringsIndex = EncodeIndex32(charStrings);
        var fdArray = EncodeIndex32(new[] { BuildFdDict() });

        // Das Top-DICT hat eine feste Laenge, also auch der Kopf, ohne
        // die eigenen Offsets vorab zu kennen.
        var topDict0 = BuildTopDict(0, 0, 0);
        var header = 5 + topDict0.Length + topIndex.Length;
        // Offsets count from the start of the CFF2 table. They follow the write order below:
        // header, Top DICT, empty INDEX, store, CharStrings, FDArray.
        var vstoreOff = header;
        var charStringsOff = vstoreOff + varStore.Length;
        var fdArrayOff = charStringsOff + charStringsIndex.Length;
        var topDict = BuildTopDict(vstoreOff, charStringsOff, fdArrayOff);

        using var ms = new MemoryStream();
        ms.WriteByte(2);                               // major
        ms.WriteByte(0);                               // minor
        ms.WriteByte(5);                               // headerSize
        // topDictLength is big-endian; readers use it to find where the Top DICT ends.
        ms.WriteByte((byte)(topDict.Length >> 8));     // topDictLength (uint16)
        ms.WriteByte((byte)(topDict.Length & 0xFF));
        ms.Write(topDict);
        ms.Write(topIndex);
        ms.Write(varStore);
        ms.Write(charStringsIndex);
        ms.Write(fdArray);
        return ms.ToArray();
    }

    /// <summary>
    /// Top-DICT: vstore (24), CharStrings (17), FDArray (12 36). Charstring-
    /// Typ wird nicht gesetzt — in CFF2 gibt es ihn per Spezifikation nicht.
    /// </summary>
    private static byte[] BuildTopDict(int vstoreOff, int charStringsOff, int fdArrayOff)
    {
        using var ms = new MemoryStream();
        // As in every CFF DICT, each operand comes before its operator.
        WriteDictInt(ms, vstoreOff);
        ms.WriteByte(24);                              // vstore
        WriteDictInt(ms, charStringsOff);
        ms.WriteByte(17);                              // CharStrings
        WriteDictInt(ms, fdArrayOff);
        ms.WriteByte(12);                              // FDArray
        ms.WriteByte(36);
        return ms.ToArray();
    }

    /// <summary>
    /// Font-DICT der einzigen FD: ein Private-Eintrag mit Groesse und Offset 0.
    /// </summary>
    private static byte[] BuildFdDict()
    {
        using var ms = new MemoryStream();
        // Private takes size then offset; both are zero here, so there is no Private DICT data,
        // and the generated charstrings never call a subroutine.
        WriteDictInt(ms, 0);
        WriteDictInt(ms, 0);
        ms.WriteByte(18);                              // Private = 0 0
        return ms.ToArray();
    }

    private static void WriteDictInt(MemoryStream ms, int value)
    {
        // Operator 29 always carries a full 32-bit big-endian value, even for small numbers. This
        // fixed width is what lets BuildCff2 size the Top DICT before its offsets are known.
        ms.WriteByte(29);
        ms.WriteByte((byte)(value >> 24));
        ms.WriteByte((byte)(value >> 16));
        ms.WriteByte((byte)(value >> 8));
        ms.WriteByte((byte)value);
    }

    /// <summary>
    /// CFF2-INDEX: count ist vier Bytes breit, das Offsetfeld dafuer seine
    /// eigene offSize — keine gemeinsame Feldbreite dazwischen.
    /// </summary>
    private static byte[] EncodeIndex32(IReadOnlyList<byte[]> objects)
    {
        using var ms = new MemoryStream();
        var count = objects.Count;
        // The count is four bytes wide, unlike CFF1. An empty INDEX is only these four bytes, with
        // no offSize and no offsets.
        ms.WriteByte((byte)(count >> 24));
        ms.WriteByte((byte)(count >> 16));
        ms.WriteByte((byte)(count >> 8));
        ms.WriteByte((byte)count);
        if (count == 0) return ms.ToArray();

        var payload = objects.Sum(o => o.Length);
        int fieldWidth;
        // Offsets are 1-based, so the largest offset is payload + 1 and sets the field width.
        // Objects of 3 and 5 bytes give offset size 1 and offsets 1, 4, 9; a 300-byte payload
        // needs offset 301 and so two bytes.
        if (payload + 1 <= 0xFF) fieldWidth = 1;
        else if (payload + 1 <= 0xFFFF) fieldWidth = 2;
        else if (payload + 1 <= 0xFFFFFF) fieldWidth = 3;
        else fieldWidth = 4;
        ms.WriteByte((byte)fieldWidth);

        var offset = 1;
        WriteOffset(ms, offset, fieldWidth);
        foreach (var obj in objects)
        {
            offset += obj.Length;
            WriteOffset(ms, offset, fieldWidth);
        }

        foreach (var obj in objects) ms.Write(obj);
        return ms.ToArray();
    }

    private static void WriteOffset(MemoryStream ms, int value, int offSize)
    {
        // Writes the low offSize bytes big-endian: 301 at width 2 becomes 1, 45.
        for (var i = offSize - 1; i >= 0; i--) ms.WriteByte((byte)(value >> (i * 8)));
    }

    private static void WriteFixed(Span<byte> dest, double value)
    {
        BinaryPrimitives.WriteInt32BigEndian(dest, (int)Math.Round(value * 65536.0));
    }

    /// <summary>
    /// Liest alle Umrisse aus der CharStrings-Schicht einer CFF-1-Schrift,
    /// samt globaler und lokaler Subroutinen.
    /// </summary>
    private static class Cff1OutlineReader
    {
        public static IReadOnlyList<Cff2GlyphOutline> ReadAll(byte[] cff)
        {
            var span = cff.AsSpan();
            // Only major version 1 is accepted. hdrSize comes from byte 2, so any extra header
            // bytes are skipped.
            if (span.Length < 4 || span[0] != 1)
                throw new InvalidDataException("CFF: kein Header (major != 1).");
            var hdrSize = span[2];
            // CFF1 lays out Name, Top DICT, String and Global Subr INDEXes back to back. The Name
            // and String INDEXes are read only to find where the next one starts.
            var pos = ReadIndex16(span, hdrSize).After;
            var (topEntries, afterTop) = ReadIndex16(span, pos);
            if (topEntries.Count == 0)
                throw new InvalidDataException("CFF: kein Top DICT.");
            var afterStrings = ReadIndex16(span, afterTop).After;
            var globalSubrs = ReadIndex16(span, afterStrings).Entries;
            // Only the first Top DICT is used.
            var top = ParseDict(span.Slice(topEntries[0].Offset, topEntries[0].Length));
            // The CharStrings offset counts from the start of the CFF table. -1 marks its absence,
            // since a valid offset is never negative.
            var charStringsOff = DictInt(top, 17, -1);
            if (charStringsOff < 0)
                throw new InvalidDataException("CFF: CharStrings fehlt.");

            IReadOnlyList<(int Offset, int Length)> localSubrs = Array.Empty<(int, int)>();
            // Private gives size and offset. Subrs (19) inside the Private DICT counts from the
            // Private DICT's own start, hence the addition. Without a Private entry, or with size
            // 0, local subroutines stay empty.
            var privatePair = DictPair(top, 18); // Private
            if (privatePair is { Size: > 0 } priv)
            {
                var subrsOff = DictInt(ParseDict(span.Slice(priv.Offset, priv.Size)), 19, -1);
                if (subrsOff >= 0) localSubrs = ReadIndex16(span, priv.Offset + subrsOff).Entries;
            }

            var charStrings = ReadIndex16(span, charStringsOff).Entries;

            var outlines = new List<Cff2GlyphOutline>(charStrings.Count);
            foreach (var (start, length) in charStrings)
            {
                // A fresh interpreter per glyph keeps current point, stem count, width state and
                // the end flag from leaking into the next glyph; the subroutine lists are shared.
                var interp = new Interpreter(cff, globalSubrs, localSubrs);
                outlines.Add(interp.Run(start, length));
            }

            return outlines;
        }

        /// <summary>Ein DICT-Eintrag: der Operator als Ganzzahl, bei Escape-Operatoren
        /// als Paar (12, n), mit den Operanden davor.</summary>
        private readonly record struct DictEntry(object Op, List<double> Operands);

        /// <summary>
        /// Collects operands until an operator byte, then attaches them to that operator. Byte 12
        /// reads the next byte as an escape and stores the tuple (12, n), while plain operators are
        /// stored as boxed ints. A truncated number ends parsing and drops any pending operands.
        /// </summary>
        private static List<DictEntry> ParseDict(ReadOnlySpan<byte> b)
        {
            var entries = new List<DictEntry>();
            var operands = new List<double>();
            var pos = 0;
            while (pos < b.Length)
            {
                var v = b[pos];
                if (v <= 27)
                {
                    object op = (int)v;
                    pos++;
                    if (v == 12)
                    {
                        if (pos >= b.Length) break;
                        op = (12, (int)b[pos]);
                        pos++;
                    }

                    entries.Add(new DictEntry(op, new List<double>(operands)));
                    operands.Clear();
                }
                else if (v == 28)
                {
                    if (pos + 3 > b.Length) break;
                    // Byte 28 is a signed 16-bit operand; byte 29 below is a 32-bit operand.
                    operands.Add((short)((b[pos + 1] << 8) | b[pos + 2]));
                    pos += 3;
                }
                else if (v == 29)
                {
                    if (pos + 5 > b.Length) break;
                    operands.Add((b[pos + 1] << 24) | (b[pos + 2] << 16) | (b[pos + 3] << 8) | b[pos + 4]);
                    pos += 5;
                }
                else if (v == 30)
                {
                    // Reelle Zahlen werden nicht gebraucht, die Nybbles bis zum
                    // Terminierer nur ueberlesen.
                    pos++;
                    // A real number is skipped up to the byte whose high or low nybble is the 0xF
                    // terminator. A 0 is pushed so the positions of the other operands stay
                    // aligned.
                    while (pos < b.Length)
                    {
                        var nyb = b[pos];
                        pos++;
                        if ((nyb & 0x0F) == 0x0F || (nyb >> 4) == 0x0F) break;
                    }

                    operands.Add(0);
                }
                else if (v >= 32 && v <= 246)
                {
                    // One-byte operands 32 to 246 stand for -107 to 107.
                    operands.Add(v - 139);
                    pos++;
                }
                else if (v >= 247 && v <= 250)
                {
                    if (pos + 2 > b.Length) break;
                    // Two-byte positive form: 247 0 gives 108 and 250 255 gives 1131. The negative
                    // form mirrors it, so 251 0 gives -108.
                    operands.Add((v - 247) * 256 + b[pos + 1] + 108);
                    pos += 2;
                }
                else if (v >= 251 && v <= 254)
                {
                    if (pos + 2 > b.Length) break;
                    operands.Add(-(v - 251) * 256 - b[pos + 1] - 108);
                    pos += 2;
                }
                else
                {
                    // Bytes 31, 255 and other undefined values are skipped one at a time and
                    // contribute no operand.
                    pos++;
                }
            }

            return entries;
        }

        private static int DictInt(List<DictEntry> dict, object op, int fallback)
        {
            // Uses the first entry with this operator that has operands and returns its last
            // operand. Equals compares values, so boxed 17 matches plain 17 but not the escape
            // tuple (12, 17).
            foreach (var e in dict)
            {
                if (e.Op.Equals(op) && e.Operands.Count > 0)
                    return (int)e.Operands[e.Operands.Count - 1];
            }

            return fallback;
        }

        private static (int Size, int Offset)? DictPair(List<DictEntry> dict, int op)
        {
            foreach (var e in dict)
            {
                // Returns the first two operands as (Size, Offset), the operand order of the
                // Private operator.
                if (e.Op.Equals(op) && e.Operands.Count >= 2)
                    return ((int)e.Operands[0], (int)e.Operands[1]);
            }

            return null;
        }

        /// <summary>
        /// Liest einen CFF-1-INDEX mit 16-Bit-Zaehler und prueft jeden Eintrag
        /// gegen die Tabellenlaenge.
        /// </summary>
        private static (List<(int Offset, int Length)> Entries, int After) ReadIndex16(ReadOnlySpan<byte> b, int p)
        {
            // A CFF1 INDEX has a 16-bit count, one offSize byte, count+1 offsets and then the
            // data; an empty INDEX is the count alone.
            if (p + 2 > b.Length)
                throw new InvalidDataException("CFF: INDEX-Header jenseits der Tabelle.");
            var count = Cff2Instancer.U16(b, p);
            p += 2;
            var entries = new List<(int, int)>(count);
            if (count == 0)
                return (entries, p);
            if (p >= b.Length)
                throw new InvalidDataException("CFF: INDEX ohne offSize.");
            var offSize = b[p];
            p++;
            if (offSize is < 1 or > 4)
                throw new InvalidDataException("CFF: ungueltige offSize.");
            var offsets = new int[count + 1];
            for (var i = 0; i <= count; i++)
            {
                if (p + offSize > b.Length)
                    throw new InvalidDataException("CFF: INDEX-Offsets abgeschnitten.");
                var value = 0;
                for (var k = 0; k < offSize; k++)
                    value = (value << 8) | b[p + k];
                offsets[i] = value;
                p += offSize;
            }

            // Offsets are 1-based from the byte just before the data, so body is p - 1. Example:
            // count 2, offSize 1 and offsets 1, 4, 9 give entries (p, 3) and (p+3, 5), and the
            // INDEX ends at p + 8.
            var body = p - 1;
            for (var i = 0; i < count; i++)
            {
                var start = body + offsets[i];
                var end = body + offsets[i + 1];
                // Each entry must start at offset 1 or higher, must not run backwards and must end
                // inside the table; otherwise the whole read fails.
                if (offsets[i] < 1 || offsets[i + 1] < offsets[i] || end > b.Length)
                    throw new InvalidDataException("CFF: INDEX-Objekt jenseits der Tabelle.");
                entries.Add((start, end - start));
            }

            return (entries, body + offsets[count]);
        }

        /// <summary>
        /// Charstring-Interpreter fuer CFF1-Umrisse, ohne Hinting-Pruefungen.
        /// Hinting-Daten werden ueberlesen, es zaehlen nur die Pfadbefehle.
        /// </summary>
        private sealed class Interpreter
        {
            private readonly byte[] _cff;
            private readonly IReadOnlyList<(int Offset, int Length)> _globalSubrs;
            private readonly IReadOnlyList<(int Offset, int Length)> _localSubrs;
            /// <summary>
            /// The operand stack. Path and hint operators clear it; subroutine calls only pop their
            /// index, so operands can be pushed in one subroutine and used in another.
            /// </summary>
            private readonly List<double> _stack = new();
            private readonly List<Cff2PathCommand> _commands = new();
            /// <summary>
            /// Current point in absolute coordinates; every relative operand is added to it.
            /// </summary>
            private double _x;
            private double _y;
            /// <summary>
            /// Total stem hints seen so far, including implicit vstems before a hintmask; it sets
            /// the length of each mask.
            /// </summary>
            private int _stems;
            /// <summary>
            /// Set by the first operator that may carry a width; after that no operand is ever
            /// treated as a width.
            /// </summary>
            private bool _widthParsed;
            /// <summary>
            /// True between a move and its Close, so Close is never added to an empty path or added
            /// twice.
            /// </summary>
            private bool _open;
            /// <summary>
            /// Set by endchar; checked by every Execute frame, so the glyph stops even when endchar
            /// sits inside a subroutine.
            /// </summary>
            private bool _done;

            public Interpreter(byte[] cff, IReadOnlyList<(int Offset, int Length)> globalSubrs,
                IReadOnlyList<(int Offset, int Length)> localSubrs)
            {
                _cff = cff;
                _globalSubrs = globalSubrs;
                _localSubrs = localSubrs;
            }

            public Cff2GlyphOutline Run(int start, int length)
            {
                // Any contour still open after execution is closed, so every contour in the result
                // ends with Close, even without endchar.
                Execute(start, length, 0);
                CloseContour();
                return new Cff2GlyphOutline(_commands);
            }

            private void Execute(int start, int length, int depth)
            {
                // Nesting deeper than 64 is silently ignored, which bounds recursion through
                // subroutines that call each other.
                if (depth > 64 || _done) return;
                var b = _cff.AsSpan();
                var pos = start;
                var end = start + length;
                while (pos < end && !_done)
                {
                    var v0 = b[pos];
                    // Byte 28 and bytes 32 to 255 are operands; the other bytes below 32 are
                    // operators, so 29 here is callgsubr and not a DICT integer.
                    if (v0 >= 32 || v0 == 28)
                    {
                        pos = ReadNumber(b, pos);
                        continue;
                    }

                    pos++;
                    switch (v0)
                    {
                        // hstem vstem hstemhm vstemhm
                        case 1 or 3 or 18 or 23:
                            // Each pair of operands is one stem; an odd count means the first
                            // operand is the width.
                            ConsumeWidthIfOdd();
                            _stems += _stack.Count / 2;
                            _stack.Clear();
                            break;
                        case 19 or 20:
                            // For hintmask and cntrmask, pending operands count as implicit
                            // vstems, then the mask bytes follow inline with one bit per stem,
                            // rounded up: 10 stems need 2 bytes.
                            ConsumeWidthIfOdd();
                            _stems += _stack.Count / 2;
                            _stack.Clear();
                            pos += (_stems + 7) / 8;
                            break;
                        case 21: // rmoveto
                            // rmoveto expects two operands, so a third leading one is the width;
                            // hmoveto and vmoveto expect one.
                            ConsumeWidthIfExtra(2);
                            NewContour(_x + Arg(0), _y + Arg(1));
                            _stack.Clear();
                            break;
                        case 22: // hmoveto
                            ConsumeWidthIfExtra(1);
                            NewContour(_x + Arg(0), _y);
                            _stack.Clear();
                            break;
                        case 4: // vmoveto
                            ConsumeWidthIfExtra(1);
                            NewContour(_x, _y + Arg(0));
                            _stack.Clear();
                            break;
                        case 5: // rlineto
                            // Operands are consumed in pairs; an odd trailing operand is ignored.
                            for (var i = 0; i + 1 < _stack.Count; i += 2)
                                LineTo(_x + _stack[i], _y + _stack[i + 1]);
                            _stack.Clear();
                            break;
                        case 6: // hlineto
                            AlternatingLines(horizontalFirst: true);
                            break;
                        case 7: // vlineto
                            AlternatingLines(horizontalFirst: false);
                            break;
                        case 8: // rrcurveto
                            for (var i = 0; i + 5 < _stack.Count; i += 6)
                                Curve(_stack[i], _stack[i + 1], _stack[i + 2], _stack[i + 3], _stack[i + 4], _stack[i + 5]);
                            _stack.Clear();
                            break;
                        case 24: // rcurveline
                        {
                            // rcurveline: all operands except the last two form curves, and the
                            // last two form a line. With 8 operands, 0 to 5 make a curve and 6, 7
                            // a line.
                            var i = 0;
                            for (; i + 5 < _stack.Count - 2; i += 6)
                                Curve(_stack[i], _stack[i + 1], _stack[i + 2], _stack[i + 3], _stack[i + 4], _stack[i + 5]);
                            LineTo(_x + _stack[i], _y + _stack[i + 1]);
                            _stack.Clear();
                            break;
                        }
                        case 25: // rlinecurve
                        {
                            // rlinecurve: all operands except the last six form lines. With 8
                            // operands, 0, 1 make a line and 2 to 7 a curve.
                            var i = 0;
                            for (; i + 1 < _stack.Count - 6; i += 2)
                                LineTo(_x + _stack[i], _y + _stack[i + 1]);
                            Curve(_stack[i], _stack[i + 1], _stack[i + 2], _stack[i + 3], _stack[i + 4], _stack[i + 5]);
                            _stack.Clear();
                            break;
                        }
                        case 26: // vvcurveto
                            VvCurve();
                            break;
                        case 27: // hhcurveto
                            HhCurve();
                            break;
                        case 30: // vhcurveto
                            AlternatingCurves(startVertical: true);
                            break;
                        case 31: // hvcurveto
                            AlternatingCurves(startVertical: false);
                            break;
                        case 10: // callsubr
                            CallSubr(_localSubrs, depth);
                            break;
                        case 29: // callgsubr
                            CallSubr(_globalSubrs, depth);
                            break;
                        case 11: // return
                            // return ends only the current subroutine frame; the caller continues
                            // after its call.
                            return;
                        case 14: // endchar
                            // If no width was read yet, 1 or 5 operands mean the first one is the
                            // width. After endchar nothing more of this glyph is interpreted,
                            // including the rest of any calling frame.
                            if (!_widthParsed)
                            {
                                _widthParsed = true;
                                if (_stack.Count is 1 or 5) _stack.RemoveAt(0);
                            }

                            _done = true;
                            return;
                        case 12:
                            // A trailing 12 with no escape byte left in the charstring is dropped.
                            if (pos >= end) break;
                            Escape(b[pos]);
                            pos++;
                            break;
                        default:
                            // Any other operator, such as arithmetic or storage, only clears the
                            // stack and leaves the path unchanged.
                            _stack.Clear();
                            break;
                    }
                }
            }

            private void ConsumeWidthIfOdd()
            {
                // The width is decided only once per glyph, by the first operator that may carry
                // it.
                if (_widthParsed) return;
                _widthParsed = true;
                if (_stack.Count % 2 == 1 && _stack.Count > 0) _stack.RemoveAt(0);
            }

            private void ConsumeWidthIfExtra(int expected)
            {
                if (_widthParsed) return;
                _widthParsed = true;
                // More operands than the operator expects means the first one is the width.
                if (_stack.Count > expected) _stack.RemoveAt(0);
            }

            private void Escape(int op)
            {
                switch (op)
                {
                    // Each flex becomes two curves; any flex-depth operand is ignored and the
                    // curves are always kept. With too few operands nothing is drawn. In hflex the
                    // second curve's dy2 is the negated first dy2, so the path returns to its
                    // starting height.
                    case 34: // hflex
                        if (_stack.Count >= 7)
                        {
                            Curve(_stack[0], 0, _stack[1], _stack[2], _stack[3], 0);
                            Curve(_stack[4], 0, _stack[5], -_stack[2], _stack[6], 0);
                        }

                        _stack.Clear();
                        break;
                    case 36: // hflex1
                        if (_stack.Count >= 9)
                        {
                            // In hflex1 the final dy is -(dy1 + dy2 + dy5), which brings the end
                            // back to the starting y.
                            Curve(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], 0);
                            Curve(_stack[5], 0, _stack[6], _stack[7], _stack[8],
                                -(_stack[1] + _stack[3] + _stack[7]));
                        }

                        _stack.Clear();
                        break;
                    case 35: // flex
                        if (_stack.Count >= 12)
                        {
                            Curve(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], _stack[5]);
                            Curve(_stack[6], _stack[7], _stack[8], _stack[9], _stack[10], _stack[11]);
                        }

                        _stack.Clear();
                        break;
                    case 37: // flex1
                        if (_stack.Count >= 11)
                        {
                            // flex1 sums the first five offset pairs. If x dominates, operand 10
                            // is the final dx and the final dy returns to the start; otherwise
                            // operand 10 is the final dy and the final dx returns to the start.
                            var sumX = _stack[0] + _stack[2] + _stack[4] + _stack[6] + _stack[8];
                            var sumY = _stack[1] + _stack[3] + _stack[5] + _stack[7] + _stack[9];
                            Curve(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], _stack[5]);
                            if (Math.Abs(sumX) > Math.Abs(sumY))
                                Curve(_stack[6], _stack[7], _stack[8], _stack[9], _stack[10], -sumY);
                            else
                                Curve(_stack[6], _stack[7], _stack[8], _stack[9], -sumX, _stack[10]);
                        }

                        _stack.Clear();
                        break;
                    default:
                        _stack.Clear();
                        break;
                }
            }

            private void CallSubr(IReadOnlyList<(int Offset, int Length)> subrs, int depth)
            {
                // The top operand plus the bias gives the subroutine number. With 5 subroutines
                // the bias is 107, so operand -107 calls subroutine 0. A missing operand or an
                // index out of range is ignored without error.
                if (_stack.Count == 0) return;
                var index = (int)_stack[^1] + Bias(subrs.Count);
                _stack.RemoveAt(_stack.Count - 1);
                if (index < 0 || index >= subrs.Count)
                    return;

                var (offset, length) = subrs[index];
                Execute(offset, length, depth + 1);
            }

            /// <summary>
            /// The usual Type 2 bias steps: 107 below 1240 subroutines, 1131 below 33900, else
            /// 32768.
            /// </summary>
            private static int Bias(int count) => count < 1240 ? 107 : count < 33900 ? 1131 : 32768;

            private void AlternatingLines(bool horizontalFirst)
            {
                var horizontal = horizontalFirst;
                // Direction alternates with each operand: hlineto 10 20 30 draws dx 10, then dy
                // 20, then dx 30.
                for (var i = 0; i < _stack.Count; i++, horizontal = !horizontal)
                {
                    if (horizontal) LineTo(_x + _stack[i], _y);
                    else LineTo(_x, _y + _stack[i]);
                }

                _stack.Clear();
            }

            private void VvCurve()
            {
                var i = 0;
                var lead = 0d;
                // A count of the form 4n+1 means a leading dx1 for the first curve only. Each
                // curve then reads dy1, dx2, dy2, dy3, with dx3 zero.
                var odd = _stack.Count % 4 == 1;
                if (odd)
                {
                    lead = _stack[0];
                    i = 1;
                }

                for (; i + 3 < _stack.Count; i += 4)
                {
                    Curve(lead, _stack[i + 0], _stack[i + 1], _stack[i + 2], 0, _stack[i + 3]);
                    lead = 0;
                }

                _stack.Clear();
            }

            private void HhCurve()
            {
                var i = 0;
                var lead = 0d;
                // Mirror of VvCurve: a leading operand is the first curve's dy1, and each curve
                // reads dx1, dx2, dy2, dx3, with dy3 zero.
                var odd = _stack.Count % 4 == 1;
                if (odd)
                {
                    lead = _stack[0];
                    i = 1;
                }

                for (; i + 3 < _stack.Count; i += 4)
                {
                    Curve(_stack[i + 0], lead, _stack[i + 1], _stack[i + 2], _stack[i + 3], 0);
                    lead = 0;
                }

                _stack.Clear();
            }

            private void AlternatingCurves(bool startVertical)
            {
                var vertical = startVertical;
                var i = 0;
                var count = _stack.Count;
                // Each curve takes four operands and starts along the current direction, which
                // flips for the next curve. Only when exactly five operands remain does the fifth
                // give the otherwise-zero end coordinate of the last curve.
                while (count - i >= 4)
                {
                    var last = count - i == 5;
                    double dx1, dy1, dx2, dy2, dx3, dy3;
                    if (vertical)
                    {
                        dx1 = 0;
                        dy1 = _stack[i + 0];
                        dx2 = _stack[i + 1];
                        dy2 = _stack[i + 2];
                        dx3 = _stack[i + 3];
                        dy3 = last ? _stack[i + 4] : 0;
                    }
                    else
                    {
                        dx1 = _stack[i + 0];
                        dy1 = 0;
                        dx2 = _stack[i + 1];
                        dy2 = _stack[i + 2];
                        dx3 = last ? _stack[i + 4] : 0;
                        dy3 = _stack[i + 3];
                    }

                    Curve(dx1, dy1, dx2, dy2, dx3, dy3);
                    i += 4;
                    vertical = !vertical;
                }

                _stack.Clear();
            }

            private void NewContour(double x, double y)
            {
                // The previous contour is closed before the move is recorded as an absolute point.
                CloseContour();
                _x = x;
                _y = y;
                _open = true;
                _commands.Add(new Cff2PathCommand(Cff2PathKind.Move, [(x, y)]));
            }

            private void LineTo(double x, double y)
            {
                _x = x;
                _y = y;
                _commands.Add(new Cff2PathCommand(Cff2PathKind.Line, [(x, y)]));
            }

            private void Curve(double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
            {
                // The offsets chain, each point relative to the previous one: from (0, 0),
                // operands 10, 0, 10, 10, 0, 10 give (10, 0), (20, 10), (20, 20).
                var p1 = (_x + dx1, _y + dy1);
                var p2 = (p1.Item1 + dx2, p1.Item2 + dy2);
                var p3 = (p2.Item1 + dx3, p2.Item2 + dy3);
                _x = p3.Item1;
                _y = p3.Item2;
                _commands.Add(new Cff2PathCommand(Cff2PathKind.Curve, [p1, p2, p3]));
            }

            private void CloseContour()
            {
                // Does nothing when no contour is open, which makes the extra call in Run
                // harmless.
                if (!_open) return;
                _commands.Add(new Cff2PathCommand(Cff2PathKind.Close, Array.Empty<(double, double)>()));
                _open = false;
            }

            /// <summary>
            /// A missing operand reads as 0, so rmoveto with a single operand moves only in x.
            /// </summary>
            private double Arg(int index) => index < _stack.Count ? _stack[index] : 0;

            /// <summary>
            /// Uses the same integer forms as ParseDict, but byte 255 here is a 16.16 fixed number:
            /// 255 0 1 128 0 pushes 1.5.
            /// </summary>
            private int ReadNumber(ReadOnlySpan<byte> d, int i)
            {
                var v = d[i];
                if (v == 28)
                {
                    _stack.Add((short)((d[i + 1] << 8) | d[i + 2]));
                    return i + 3;
                }

                if (v < 247)
                {
                    _stack.Add(v - 139);
                    return i + 1;
                }

                if (v < 251)
                {
                    _stack.Add((v - 247) * 256 + d[i + 1] + 108);
                    return i + 2;
                }

                if (v < 255)
                {
                    _stack.Add(-(v - 251) * 256 - d[i + 1] - 108);
                    return i + 2;
                }

                var f = (d[i + 1] << 24) | (d[i + 2] << 16) | (d[i + 3] << 8) | d[i + 4];
                _stack.Add(f / 65536.0);
                return i + 5;
            }
        }
    }
}
