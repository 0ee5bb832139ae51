/*
 * Turns several static TrueType masters into one variable font. Build first checks the axes and
 * masters and normalizes each master's coordinates, bending them through the optional avar map.
 * The master at all-zero becomes the default. Build then parses every font and checks that glyph
 * counts agree. GlyphTuples measures each glyph in each master against the default and turns the
 * differences into gvar tuples. DesignTables adds fvar, STAT, name and, when given, avar, and
 * FontTableEditing.Rebuild merges these replacement tables into the default master's font. A
 * shared notes list collects remarks on the way and is returned with the result.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Macht aus mehreren einfachen TrueType-Schnitten eine Variable Font: Die Glyph-Umrisse der Schnitte
/// werden gegen den Standard-Schnitt verrechnet und als gvar-Deltas geschrieben, dazu kommen fvar,
/// STAT, ein erweiterter name und bei Bedarf avar.
///
/// Die Deltas laufen ueber alle Punkte mit (gvar ohne IUP). Glyphen, die sich zwischen den Schnitten
/// in Punktzahl, Konturgliederung oder Komponenten unterscheiden, werden abgewiesen; Schnitte ohne
/// glyf-Tabelle (etwa CFF) ebenso.
///
/// Die Vorschubbreiten variieren ueber die Phantompunkte in gvar; HVAR und MVAR werden nicht
/// geschrieben.
/// </summary>
public static class VariableFontBuilder
{
    /// <summary>
    /// Input checks run before any font bytes are parsed: at least one axis, tags distinct under
    /// ordinal comparison, Min ≤ Default ≤ Max on every axis, and at least two masters; instances
    /// and avarMappings may be null.
    /// </summary>
    public static VariableFontBuildResult Build(
        IReadOnlyList<VariableFontAxis> axes,
        IReadOnlyList<VariableFontMaster> masters,
        IReadOnlyList<VariableFontInstance> instances = null,
        IReadOnlyList<VariableFontAxisMapping> avarMappings = null)
    {
        ArgumentNullException.ThrowIfNull(axes);
        ArgumentNullException.ThrowIfNull(masters);
        if (axes.Count == 0)
            throw new ArgumentException("Mindestens eine Achse noetig.", nameof(axes));
        if (axes.Select(a => a.Tag).Distinct(StringComparer.Ordinal).Count() != axes.Count)
            throw new ArgumentException("Die Achs-Tags muessen verschieden sein.", nameof(axes));
        foreach (VariableFontAxis axis in axes)
            if (axis.Min > axis.Default || axis.Default > axis.Max)
                throw new ArgumentException(
                    $"Die Achse {axis.Tag} hat keine gueltige Spanne (Min hoechstens Standard hoechstens Max).",
                    nameof(axes));
        if (masters.Count < 2)
            throw new ArgumentException("Mindestens zwei Schnitte noetig (Standard-Master plus einer).", nameof(masters));

        // Remarks for the caller; DesignTables appends to the same list before it is handed to the
        // result.
        List<string> notes = new List<string>();

        // Normierte Schnitt-Positionen; von der avar-Karte gezogen liegen sie bereits im variierten
        // Raum, in dem die Deltas leben.
        double[][] locations = new double[masters.Count][];
        // Locations are computed after clamping, avar remapping and rounding, so the default
        // search and duplicate check below compare final normalized positions, not the raw user
        // coordinates.
        for (int m = 0; m < masters.Count; m++)
        {
            ArgumentNullException.ThrowIfNull(masters[m]);
            locations[m] = NormalizeLocation(axes, masters[m].Coordinates, avarMappings);
        }

        // The first master whose every normalized coordinate is exactly zero is the default; an
        // axis missing from a master's Coordinates counts as its Default and so normalizes to
        // zero. Example: wght 100..400..900, a master at 400 becomes 0.
        int defaultIndex = Array.FindIndex(locations, loc => loc.All(v => v == 0d));
        if (defaultIndex < 0)
            throw new InvalidDataException(
                "Kein Standard-Master: einer der Schnitte muss auf allen Achsen den Standardwert tragen.");
        // Because positions are compared after clamping and rounding, two masters given different
        // values beyond the same end of an axis, or values closer than 1/16384 apart in normalized
        // space, are treated as the same position and rejected.
        for (int a = 0; a < masters.Count; a++)
            for (int b = a + 1; b < masters.Count; b++)
                if (locations[a].AsSpan().SequenceEqual(locations[b]))
                    throw new ArgumentException(
                        $"Die Schnitte {a} und {b} liegen an derselben Achsposition.", nameof(masters));

        // Schnitte einlesen. Eine vorhandene fvar, eine fehlende glyf-Tabelle oder ein abweichender
        // Glyphenbestand beenden das, was hier zusammengestrickt wird — frueh und ohne halbfertige Ausgabe.
        TrueTypeFont[] fonts = new TrueTypeFont[masters.Count];
        GlyfReader[] readers = new GlyfReader[masters.Count];
        // Parsing comes only after every location check passes, so coordinate errors are reported
        // without reading any font data.
        for (int m = 0; m < masters.Count; m++)
        {
            TrueTypeFont font = TrueTypeFont.Parse(masters[m].Font);
            // A missing table and a table reported at a negative position are both treated as
            // having no glyf.
            if (!font.TryGetTable("glyf", out int glyfPos, out _) || glyfPos < 0)
                throw new InvalidDataException(
                    $"Der Schnitt {m} traegt keine glyf-Tabelle — nur TrueType-Umrisse lassen sich per gvar variieren.");
            if (VariableFont.IsVariable(font))
                throw new InvalidDataException($"Der Schnitt {m} ist bereits eine Variable Font (fvar vorhanden).");
            fonts[m] = font;
            readers[m] = new GlyfReader(font);
        }

        // Glyphs are matched across masters purely by glyph ID, so every master must hold exactly
        // as many glyphs as the default.
        int glyphCount = readers[defaultIndex].GlyphCount;
        for (int m = 0; m < masters.Count; m++)
            if (readers[m].GlyphCount != glyphCount)
                throw new InvalidDataException(
                    $"Die Schnitte tragen verschieden viele Glyphen ({glyphCount} gegen {readers[m].GlyphCount}).");

        // Reihenfolge der Schnitte und ihre Regionen im normierten Raum.
        int[] order = VariationModel.Order(locations, defaultIndex);
        (double[] start, double[] end)[] supports = VariationModel.Supports(axes.Count, locations, order);

        // One tuple list per glyph ID; an empty list marks a glyph that does not vary, and the
        // array is passed to GvarWriter indexed by glyph ID.
        List<GvarTuple>[] glyphTuples = new List<GvarTuple>[glyphCount];
        int variated = 0;
        for (int gid = 0; gid < glyphCount; gid++)
        {
            glyphTuples[gid] = GlyphTuples(
                gid, masters.Count, readers, defaultIndex, order, supports, locations);
            if (glyphTuples[gid].Count > 0)
                variated++;
        }
        notes.Add($"{variated} von {glyphCount} Glyphen variieren; die Deltas stehen fuer alle Punkte (kein IUP).");
        notes.Add("Die Vorschubbreiten variieren ueber die Phantompunkte in gvar — HVAR/MVAR werden nicht geschrieben.");

        // The default master supplies every table not replaced below; its glyf outlines are the
        // ones the deltas were measured against.
        TrueTypeFont basis = fonts[defaultIndex];
        Dictionary<string, byte[]> tables = DesignTables(basis, axes, instances, avarMappings, notes);
        // gvar is set after DesignTables so the dictionary holds all replacement tables in one
        // place before Rebuild.
        tables["gvar"] = GvarWriter.Write(axes.Count, glyphTuples);
        return new VariableFontBuildResult(FontTableEditing.Rebuild(basis, tables), notes);
    }

    /// <summary>
    /// Die Tabellen, die den variablen Zustand beschreiben — fvar, STAT und ein erweiterter name —,
    /// dazu avar, wenn <paramref name="avarMappings"/> Eintraege traegt. gvar setzt der Aufrufer.
    /// </summary>
    internal static Dictionary<string, byte[]> DesignTables(
        TrueTypeFont baseFont,
        IReadOnlyList<VariableFontAxis> axes,
        IReadOnlyList<VariableFontInstance> instances,
        IReadOnlyList<VariableFontAxisMapping> avarMappings,
        List<string> notes)
    {
        // Reading the existing name table first pushes new IDs past every ID already present, so
        // axis and instance names are added alongside the old records rather than replacing them.
        NameTableBuilder nameBuilder = new NameTableBuilder(baseFont);
        int[] axisNameIds = axes.Select(a => nameBuilder.Add(a.Name)).ToArray();
        // Null instances means no named instances; fvar then carries only axis records.
        IReadOnlyList<VariableFontInstance> instanceList = instances ?? Array.Empty<VariableFontInstance>();
        int[] instanceNameIds = instanceList.Select(i => nameBuilder.Add(i.Name)).ToArray();
        Dictionary<string, byte[]> tables = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["fvar"] = BuildFvar(axes, axisNameIds, instanceList, instanceNameIds),
            ["STAT"] = BuildStat(axes, axisNameIds),
            ["name"] = nameBuilder.Build(),
        };
        // An empty mapping list is treated like null: no avar table is written and a note records
        // the straight scale.
        if (avarMappings is not null && avarMappings.Count > 0)
            tables["avar"] = BuildAvar(axes, avarMappings);
        else
            notes.Add("Keine avar-Karte: die normalisierte Skala laeuft gerade durch.");
        return tables;
    }

    /// <summary>
    /// Normierte Position eines Schnitts in den Achsen: -1 bis 1, im Standardwert auf 0 zentriert,
    /// gegebenenfalls durch die avar-Karte umgebogen und auf das 2.14-Raster (1/16384) gerundet.
    /// </summary>
    internal static double[] NormalizeLocation(
        IReadOnlyList<VariableFontAxis> axes,
        IReadOnlyDictionary<string, double> coords,
        IReadOnlyList<VariableFontAxisMapping> avarMappings)
    {
        // Only coords must be non-null; an axis tag missing from it falls back to the axis
        // default.
        ArgumentNullException.ThrowIfNull(coords);
        double[] location = new double[axes.Count];
        for (int a = 0; a < axes.Count; a++)
        {
            VariableFontAxis axis = axes[a];
            double requested = coords.TryGetValue(axis.Tag, out double value) ? value : axis.Default;
            double coordinate = Math.Clamp(requested, axis.Min, axis.Max);
            // Below the default, the value is scaled against the lower span; above it, against the
            // upper span. Example: axis 100..400..900, 250 gives -(150/300) = -0.5 and 650 gives
            // 250/500 = 0.5. The equality branch also covers an axis whose Min, Default and Max
            // coincide, where both divisors would be zero.
            double normalized = coordinate == axis.Default
                ? 0d
                : coordinate < axis.Default
                    ? -(axis.Default - coordinate) / (axis.Default - axis.Min)
                    : (coordinate - axis.Default) / (axis.Max - axis.Default);
            // Only the first mapping whose tag matches is used; later mappings with the same tag
            // are ignored here.
            VariableFontAxisMapping mapping = avarMappings is null ? null
                : avarMappings.FirstOrDefault(m => string.Equals(m.Tag, axis.Tag, StringComparison.Ordinal));
            if (mapping is not null)
                normalized = Remap(NormalizedMapPoints(mapping), normalized);
            // Snapping to 1/16384 keeps locations on the same grid as the 2.14 values written
            // later. Example: 0.3 times 16384 is 4915.2, which rounds to 4915, giving about
            // 0.29999.
            location[a] = Math.Round(normalized * 16384d) / 16384d;
        }
        return location;
    }

    /// <summary>
    /// Die Punkte der Karte, ergaenzt um fehlende Punkte bei -1, 0 und 1 (jeweils auf sich selbst
    /// abgebildet) und nach dem Ausgangswert sortiert.
    /// </summary>
    private static List<VariableFontAxisMapPoint> NormalizedMapPoints(VariableFontAxisMapping mapping)
    {
        // A mapping with null Points is treated as empty, so after the fixed points are added it
        // becomes the identity map.
        List<VariableFontAxisMapPoint> points = (mapping.Points ?? Array.Empty<VariableFontAxisMapPoint>()).ToList();
        double[] required = { -1d, 0d, 1d };
        for (int i = 0; i < required.Length; i++)
            if (!points.Any(p => p.From == required[i]))
                points.Add(new VariableFontAxisMapPoint(required[i], required[i]));
        points.Sort((x, y) => x.From.CompareTo(y.From));
        return points;
    }

    /// <summary>
    /// Piecewise-linear lookup over points sorted by From; values below the first point or above
    /// the last are held at that point's To.
    /// </summary>
    private static double Remap(List<VariableFontAxisMapPoint> points, double value)
    {
        if (value <= points[0].From)
            return points[0].To;
        // The first point whose From is at least the value closes the segment, and the result
        // interpolates between it and the previous point. Example: points (-1,-1), (0,0),
        // (0.5,0.8), (1,1) and value 0.25 give u = 0.5 and a result of 0.4.
        for (int i = 1; i < points.Count; i++)
            if (value <= points[i].From)
            {
                double span = points[i].From - points[i - 1].From;
                if (span == 0d)
                    return points[i].To;
                double u = (value - points[i - 1].From) / span;
                return points[i - 1].To + u * (points[i].To - points[i - 1].To);
            }
        return points[points.Count - 1].To;
    }

    /// <summary>
    /// Builds one tuple per master in the given order. For each master, the raw per-point
    /// difference to the default glyph is reduced by each earlier tuple's deltas times
    /// VariationModel.Scalar at this master's location. Only then is the result rounded and stored.
    /// Tuples whose rounded deltas are all zero are dropped at the end.
    /// </summary>
    private static List<GvarTuple> GlyphTuples(
        int gid, int masterCount, GlyfReader[] readers,
        int defaultIndex, int[] order, (double[] start, double[] end)[] supports, double[][] locations)
    {
        MutableGlyph baseGlyph = readers[defaultIndex].Read(gid);
        // n comes from the default glyph's coordinate array, and the loops below index every
        // master's X and Y with that same n; RequireInterpolatable checks PointCount for each
        // master first.
        int n = baseGlyph.X.Length;
        MutableGlyph[] glyphs = new MutableGlyph[masterCount];
        glyphs[defaultIndex] = baseGlyph;
        // Every master's glyph must pass the structure check before any delta is computed, so a
        // mismatch anywhere aborts the whole build.
        for (int m = 0; m < masterCount; m++)
            if (m != defaultIndex)
            {
                MutableGlyph other = readers[m].Read(gid);
                RequireInterpolatable(gid, baseGlyph, other, m);
                glyphs[m] = other;
            }

        List<GvarTuple> tuples = new List<GvarTuple>();
        // raws and deltas run parallel to tuples by index t. deltas keeps the unrounded doubles,
        // so the subtraction chain works on exact remainders and rounding error from one tuple
        // does not carry into the next.
        List<double[]> raws = new List<double[]>();
        List<(double[] dx, double[] dy)> deltas = new List<(double[], double[])>();
        foreach (int m in order)
        {
            double[] dx = new double[n];
            double[] dy = new double[n];
            for (int k = 0; k < n; k++)
            {
                dx[k] = glyphs[m].X[k] - baseGlyph.X[k];
                dy[k] = glyphs[m].Y[k] - baseGlyph.Y[k];
            }
            for (int t = 0; t < tuples.Count; t++)
            {
                double scalar = VariationModel.Scalar(locations[m], raws[t], tuples[t].Start, tuples[t].End);
                // A zero scalar means the earlier tuple contributes nothing at this master's
                // location, so its subtraction is skipped.
                if (scalar == 0d)
                    continue;
                double[] prevDx = deltas[t].dx, prevDy = deltas[t].dy;
                for (int k = 0; k < n; k++)
                {
                    dx[k] -= scalar * prevDx[k];
                    dy[k] -= scalar * prevDy[k];
                }
            }
            // Rounding uses MutableGlyph.OtRound, and each result must then fit in a signed 16-bit
            // delta.
            int[] intDx = new int[n], intDy = new int[n];
            for (int k = 0; k < n; k++)
            {
                intDx[k] = RequireInt16(gid, MutableGlyph.OtRound(dx[k]));
                intDy[k] = RequireInt16(gid, MutableGlyph.OtRound(dy[k]));
            }
            deltas.Add((dx, dy));
            raws.Add(locations[m]);
            // The tuple's peak is this master's normalized location; its region comes from
            // supports, indexed by master index m, not by position in order.
            tuples.Add(new GvarTuple(locations[m], supports[m].start, supports[m].end, intDx, intDy));
        }
        // Tuples ohne jede Verschiebung fallen weg.
        return tuples.Where(t => t.Dx.Any(v => v != 0) || t.Dy.Any(v => v != 0)).ToList();
    }

    /// <summary>
    /// Accepts -32768 through 32767; for example, a rounded delta of 40000 stops the build with the
    /// glyph ID in the message.
    /// </summary>
    private static int RequireInt16(int gid, int value)
    {
        if (value < short.MinValue || value > short.MaxValue)
            throw new InvalidDataException(
                $"Glyph {gid}: ein Delta von {value} passt nicht in die 16 Bit, die gvar je Punkt vorsieht.");
        return value;
    }

    /// <summary>
    /// Prueft, ob eine Glyphe eines Schnitts zur Glyphe des Standard-Schnitts passt: gleiche Art
    /// (einfach oder zusammengesetzt), gleiche Punktzahl und gleiche Komponenten bzw. Konturgliederung.
    /// </summary>
    private static void RequireInterpolatable(
        int gid, MutableGlyph baseGlyph, MutableGlyph other, int master)
    {
        // Checks run from coarse to fine: kind first, then point count, then either the component
        // list or the contour layout.
        if (baseGlyph.IsComposite != other.IsComposite)
            throw new InvalidDataException(
                $"Glyph {gid} ist im Schnitt {master} zusammengesetzt, im Standard-Schnitt nicht (oder umgekehrt) " +
                "— eine solche Glyphe ist nicht interpolierbar.");
        if (baseGlyph.PointCount != other.PointCount)
            throw new InvalidDataException(
                $"Glyph {gid} hat im Schnitt {master} eine andere Punktzahl ({other.PointCount}) als im " +
                $"Standard-Schnitt ({baseGlyph.PointCount}) — die Glyphe ist nicht interpolierbar.");
        if (baseGlyph.IsComposite)
        {
            // For composites, only the referenced glyph indices and their order are compared; two
            // lists with the same indices in a different order are rejected.
            int[] baseGlyphs = baseGlyph.Components().Select(c => c.GlyphIndex).ToArray();
            int[] otherGlyphs = other.Components().Select(c => c.GlyphIndex).ToArray();
            if (!baseGlyphs.AsSpan().SequenceEqual(otherGlyphs))
                throw new InvalidDataException(
                    $"Glyph {gid} verweist im Schnitt {master} auf andere Komponenten als im Standard-Schnitt " +
                    "— die Glyphe ist nicht interpolierbar.");
            return;
        }
        // Equal point counts can still be split differently. For example, 10 points as 4+6 give
        // contour ends [3,9], while 5+5 give [4,9], and these do not match.
        if (!baseGlyph.ContourEnds.SequenceEqual(other.ContourEnds))
            throw new InvalidDataException(
                $"Glyph {gid} hat im Schnitt {master} eine andere Konturgliederung als im Standard-Schnitt " +
                "— die Glyphe ist nicht interpolierbar (gleiche Punktzahl, andere Konturen).");
    }

    /// <summary>fvar 1.0: je Achse ein Eintrag, je Instanz ein Record mit ihren Koordinaten.</summary>
    private static byte[] BuildFvar(
        IReadOnlyList<VariableFontAxis> axes, int[] axisNameIds,
        IReadOnlyList<VariableFontInstance> instances, int[] instanceNameIds)
    {
        // Layout: a 16-byte header, 20 bytes per axis, then per instance a name ID, a flags word
        // and one 16.16 value per axis, with no PostScript name ID. Example: 2 axes and 3
        // instances give recordSize 12 and 16+40+36 = 92 bytes.
        int recordSize = 4 + axes.Count * 4;
        byte[] table = new byte[16 + axes.Count * 20 + instances.Count * recordSize];
        BinaryPrimitives.WriteUInt16BigEndian(table, 1);                   // Version-Major
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(2), 0);         // Version-Minor
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(4), 16);        // offsetToData
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(6), 2);         // countSizePairs
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(8), (ushort)axes.Count);
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(10), 20);       // axisSize
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(12), (ushort)instances.Count);
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(14), (ushort)recordSize);
        // Axis records start straight after the header, which is why offsetToData is 16.
        int pos = 16;
        for (int i = 0; i < axes.Count; i++)
        {
            SfntTables.WriteTag(table.AsSpan(pos), axes[i].Tag);
            WriteFixed(table.AsSpan(pos + 4), axes[i].Min);
            WriteFixed(table.AsSpan(pos + 8), axes[i].Default);
            WriteFixed(table.AsSpan(pos + 12), axes[i].Max);
            // flags 0: sichtbar, kein "hidden".
            BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(pos + 16), 0);
            BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(pos + 18), (ushort)axisNameIds[i]);
            pos += 20;
        }
        for (int i = 0; i < instances.Count; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(pos), (ushort)instanceNameIds[i]);
            BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(pos + 2), 0);        // flags
            for (int a = 0; a < axes.Count; a++)
            {
                // A null Coordinates dictionary or a missing tag yields the axis default, and
                // every value is clamped into the axis range before writing.
                double value = instances[i].Coordinates is not null &&
                               instances[i].Coordinates.TryGetValue(axes[a].Tag, out double v)
                    ? v
                    : axes[a].Default;
                WriteFixed(table.AsSpan(pos + 4 + a * 4), Math.Clamp(value, axes[a].Min, axes[a].Max));
            }
            pos += recordSize;
        }
        return table;
    }

    /// <summary>avar 1.0 (2.14 je Mapping-Punkt); nicht gelistete Achsen erhalten die Identitaet.</summary>
    private static byte[] BuildAvar(
        IReadOnlyList<VariableFontAxis> axes, IReadOnlyList<VariableFontAxisMapping> mappings)
    {
        using MemoryStream s = new MemoryStream();
        // Header fields are major version 1, minor version 0, a reserved zero word and the axis
        // count; one segment map follows per axis in the same order as fvar.
        WriteU16(s, 1);
        WriteU16(s, 0);
        WriteU16(s, 0);
        WriteU16(s, (ushort)axes.Count);
        foreach (VariableFontAxis axis in axes)
        {
            VariableFontAxisMapping mapping = mappings.FirstOrDefault(
                m => string.Equals(m.Tag, axis.Tag, StringComparison.Ordinal));
            // Axes without a mapping get the three-point identity map, so every axis has an entry
            // and the maps stay aligned with fvar.
            List<VariableFontAxisMapPoint> points = mapping is not null
                ? NormalizedMapPoints(mapping)
                : new List<VariableFontAxisMapPoint>
                {
                    new VariableFontAxisMapPoint(-1d, -1d),
                    new VariableFontAxisMapPoint(0d, 0d),
                    new VariableFontAxisMapPoint(1d, 1d),
                };
            WriteU16(s, (ushort)points.Count);
            foreach (VariableFontAxisMapPoint p in points)
            {
                // Values are stored as 2.14: 0.5 becomes 8192 and -1 becomes -16384. The clamp
                // saturates anything outside the short range, so 2.0 (32768) is stored as 32767;
                // the short-to-ushort cast keeps the two's-complement bytes.
                WriteU16(s, (ushort)(short)Math.Clamp(Math.Round(p.From * 16384d), short.MinValue, short.MaxValue));
                WriteU16(s, (ushort)(short)Math.Clamp(Math.Round(p.To * 16384d), short.MinValue, short.MaxValue));
            }
        }
        return s.ToArray();
    }

    /// <summary>STAT 1.1, eine DesignAxis je Achse, kein Achs-Wert.</summary>
    private static byte[] BuildStat(IReadOnlyList<VariableFontAxis> axes, int[] axisNameIds)
    {
        // A 20-byte header followed by one 8-byte design-axis record per axis; with no axis
        // values, their offset stays 0.
        byte[] table = new byte[20 + axes.Count * 8];
        BinaryPrimitives.WriteUInt16BigEndian(table, 1);                          // Version 1.1
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(2), 1);
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(4), 8);                // designAxisSize
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(6), (ushort)axes.Count);
        BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(8), 20);               // designAxesOffset
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(12), 0);               // axisValueCount
        BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(14), 0);               // offsetToAxisValueOffsets
        // Name ID 2 is the subfamily name in the OpenType name table.
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(18), 2);               // elidedFallbackNameID
        for (int i = 0; i < axes.Count; i++)
        {
            int pos = 20 + i * 8;
            SfntTables.WriteTag(table.AsSpan(pos), axes[i].Tag);
            BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(pos + 4), (ushort)axisNameIds[i]);
            // Axis ordering follows the order of the axes list.
            BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(pos + 6), (ushort)i);  // axisOrdering
        }
        return table;
    }

    /// <summary>
    /// 16.16 fixed point: 400 becomes 26214400 and 0.5 becomes 32768.
    /// </summary>
    private static void WriteFixed(Span<byte> dest, double value) =>
        BinaryPrimitives.WriteInt32BigEndian(dest, (int)Math.Round(value * 65536));

    /// <summary>
    /// Writes high byte first, giving the big-endian order sfnt tables use.
    /// </summary>
    private static void WriteU16(MemoryStream s, ushort v)
    {
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)v);
    }

    /// <summary>
    /// Der name-Stand der Grundschrift, mit Namen fuer Achsen und Schnitte erweitert: je ein
    /// Windows/Unicode-BMP/Englisch- (3,1,1033) und ein Mac/Roman/Englisch-Eintrag.
    /// </summary>
    private sealed class NameTableBuilder
    {
        /// <summary>
        /// The records keep their raw string bytes, so existing entries are copied through
        /// unchanged whatever their encoding.
        /// </summary>
        private readonly List<(int platform, int encoding, int language, int nameId, byte[] data)> _records =
            new List<(int, int, int, int, byte[])>();
        /// <summary>
        /// Starts at 256, the first font-specific name ID, and moves past any higher ID already in
        /// the source table. For example, an existing maximum of 280 makes the next ID 281.
        /// </summary>
        private int _nextId = 256;

        public NameTableBuilder(TrueTypeFont font)
        {
            // Without a usable name table the builder starts empty, and Build then returns only
            // the names added here.
            if (!font.TryGetTable("name", out int pos, out int length) || pos < 0 || length < 6)
                return;
            ReadOnlySpan<byte> source = font.Bytes.Span.Slice(pos, length);
            ushort count = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(2));
            ushort stringOffset = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(4));
            for (int i = 0; i < count; i++)
            {
                // Each record is 12 bytes after the 6-byte header; a count larger than the data
                // allows stops reading at the last complete record.
                int record = 6 + i * 12;
                if (record + 12 > source.Length)
                    break;
                ushort platform = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(record));
                ushort encoding = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(record + 2));
                ushort language = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(record + 4));
                ushort nameId = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(record + 6));
                ushort strLength = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(record + 8));
                // String offsets are relative to the storage offset from the header; a record
                // whose string runs past the table end is dropped, not clipped.
                int strOffset = stringOffset + BinaryPrimitives.ReadUInt16BigEndian(source.Slice(record + 10));
                if (strOffset < 0 || strOffset + strLength > source.Length)
                    continue;
                _records.Add((platform, encoding, language, nameId, source.Slice(strOffset, strLength).ToArray()));
                if (nameId >= _nextId)
                    _nextId = nameId + 1;
            }
        }

        /// <summary>
        /// Each name gets two records sharing one ID: Mac Roman with language 0 as ASCII bytes,
        /// where non-ASCII characters become '?', and Windows Unicode BMP English (US) as UTF-16BE.
        /// A null name becomes an empty string.
        /// </summary>
        public int Add(string name)
        {
            int id = _nextId++;
            string text = name ?? string.Empty;
            _records.Add((1, 0, 0, id, Encoding.ASCII.GetBytes(text)));
            _records.Add((3, 1, 1033, id, Encoding.BigEndianUnicode.GetBytes(text)));
            return id;
        }

        public byte[] Build()
        {
            // Die Record-Liste muss nach Plattform, Kodierung, Sprache und Name-ID sortiert sein.
            List<(int platform, int encoding, int language, int nameId, byte[] data)> ordered = _records
                .OrderBy(r => r.platform)
                .ThenBy(r => r.encoding)
                .ThenBy(r => r.language)
                .ThenBy(r => r.nameId)
                .ToList();
            using MemoryStream strings = new MemoryStream();
            // Every string is stored separately, even when it duplicates another, and offsets are
            // relative to the start of string storage.
            int[] offsets = new int[ordered.Count];
            for (int i = 0; i < ordered.Count; i++)
            {
                offsets[i] = (int)strings.Position;
                strings.Write(ordered[i].data);
            }
            byte[] strData = strings.ToArray();
            // The header plus all records come before the strings. For example, 3 records put the
            // string storage at 6 + 36 = 42.
            int stringOffset = 6 + ordered.Count * 12;
            byte[] table = new byte[stringOffset + strData.Length];
            BinaryPrimitives.WriteUInt16BigEndian(table, 0);                               // Format 0
            BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(2), (ushort)ordered.Count);
            BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(4), (ushort)stringOffset);
            for (int i = 0; i < ordered.Count; i++)
            {
                int record = 6 + i * 12;
                BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(record), (ushort)ordered[i].platform);
                BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(record + 2), (ushort)ordered[i].encoding);
                BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(record + 4), (ushort)ordered[i].language);
                BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(record + 6), (ushort)ordered[i].nameId);
                BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(record + 8), (ushort)ordered[i].data.Length);
                BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(record + 10), (ushort)offsets[i]);
            }
            strData.CopyTo(table, stringOffset);
            return table;
        }
    }
}
