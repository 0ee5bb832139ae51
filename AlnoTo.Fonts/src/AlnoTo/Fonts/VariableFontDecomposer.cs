using System.Buffers.Binary;
using System.Globalization;
using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>
/// Reverse-engineers the editable design model of a variable font: the <b>axis names</b> (STAT),
/// the <b>masters</b> (the model's variation regions from gvar, or from the CFF2 variation store for
/// OTF-flavored fonts, each instantiated as a static font) and the <b>named instances</b> (fvar) into a
/// <see cref="VariableFontDesign"/>, together with every non-identity avar mapping.
/// </summary>
public static class VariableFontDecomposer
{
    /// <summary>Reverse-engineers the editable design model of a variable font.</summary>
    public static VariableFontDesign Decompose(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (!VariableFont.IsVariable(font))
            throw new InvalidDataException(Resources.Messages.rW());

        try
        {   return DecomposeCore(font);   }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException)
        {   throw new InvalidDataException(Resources.Messages.rw(), ex);   }   // malformed VF data
    }

    /// <summary>One-step rebuild from the design model: master fonts + named instances → a variable font.</summary>
    public static VariableFontBuildResult Rebuild(VariableFontDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        if (design.IsCff2)
        {
            // CFF2 masters are rewrapped as font plus coordinates. TrueType masters go to the
            // builder unchanged.
            var a = Cff2Writer.Build(design.Axes, [.. design.Masters.Select(m => new Cff2VariableMaster(m.Font, m.Coordinates))],
                                     design.Instances, design.AxisMappings);
            return new VariableFontBuildResult(a.Font, a.Notes);
        }
        return VariableFontBuilder.Build(design.Axes, design.Masters, design.Instances, design.AxisMappings);
    }

    private static VariableFontDesign DecomposeCore(TrueTypeFont font)
    {
        var notes = new List<string>();

        // STAT axis names aligned with fvar axis order; fall back to the bare tag where STAT has none.
        var fvarAxes = VariableFont.Axes(font);
        string?[] names = ReadStatAxisNames(font, fvarAxes.Count);
        var axes = fvarAxes.Select((a, i) => new VariableFontAxis(a.Tag, names[i] ?? a.Tag, a.Min, a.Default, a.Max)).ToList();

        // avar: per-axis curves; export a mapping only where it is not the identity.
        var maps = VariableFont.IsVariableBytes(font);   // (fromValue, toValue) per axis
        var mappings = new List<VariableFontAxisMapping>();
        // Bounded by both counts, so extra avar curves or extra axes are ignored.
        for (int i = 0; i < maps.Count && i < axes.Count; i++)
        {
            var (from, to) = maps[i];
            // Curves that are empty or map every point to itself are skipped. Zip stops at the
            // shorter of From and To.
            if (from.Length > 0 && !from.Zip(to).All(p => p.First == p.Second))
                mappings.Add(new VariableFontAxisMapping(axes[i].Tag,
                    from.Zip(to, (f, t) => new VariableFontAxisMapPoint(f, t)).ToList()));
        }

        // Masters = the model's region table. For TT VFs the gvar tuples ARE the masters; for
        // OTF-flavored VFs the deltas live in CFF2, not gvar, so the CFF2 VarStore is read directly.
        bool isCff2 = font.HasCff2Outlines;
        IReadOnlyList<double[]> positions = isCff2 ? ReadCff2Masters(font) : ReadGvarMasters(font, axes.Count);

        var defaults = axes.ToDictionary(a => a.Tag, a => a.Default, StringComparer.Ordinal);
        var masters = new List<VariableFontMaster> { new(VariableFont.Instantiate(font, defaults), defaults) };
        foreach (double[] pos in positions)
        {
            // The default master is already at index 0, and an all-zero region would duplicate it.
            if (pos.All(p => p == 0.0)) continue;                     // all-default master: same as the default
            var coords = new Dictionary<string, double>(StringComparer.Ordinal);
            for (int i = 0; i < axes.Count; i++)
                coords[axes[i].Tag] = MasterCoordinate(axes[i], i < maps.Count ? maps[i] : default, pos[i]);
            masters.Add(new VariableFontMaster(VariableFont.Instantiate(font, coords), coords));
        }

        var instances = VariableFont.NamedInstances(font).Select(n => new VariableFontInstance(n.Name, n.Coordinates)).ToList();
        // The count of model positions leaves out the default master.
        notes.Add(string.Create(CultureInfo.InvariantCulture, $"{masters.Count} masters (model positions {masters.Count - 1}), {axes.Count} axes, {instances.Count} named instances"));

        return new VariableFontDesign(axes, masters, instances, mappings, isCff2, notes);
    }

    /// <summary>The unique gvar tuples as normalized master positions.</summary>
    private static IReadOnlyList<double[]> ReadGvarMasters(TrueTypeFont font, int axisCount)
    {
        if (!font.TryGetTable(Resources.Messages.RZ(), out int off, out _) || off < 0) throw new InvalidDataException(Resources.Messages.rZ());
        return new GlyphVariationTable(font.Bytes.Span, off, axisCount, font.GlyphCount).GetUniqueTuples();
    }

    /// <summary>The master positions read from the variation regions of the CFF2 table.</summary>
    private static IReadOnlyList<double[]> ReadCff2Masters(TrueTypeFont font)
    {
        // The range is checked before slicing, so a table that runs past the font bytes fails here
        // rather than inside the parser.
        if (!font.TryGetTable(Resources.Messages.BR(), out int off, out int len) || off < 0 || off + len > font.Bytes.Length)
            throw new InvalidDataException(Resources.Messages.rz());
        return VariationStore.Parse(font.Bytes.Span.Slice(off, len).ToArray()).VariationRegions.a();
    }

    /// <summary>
    /// A master's axis value from its normalized position: the avar curve is inverted where present, then the
    /// value is scaled back against the axis min/default/max and snapped to the nearest integer when within 0.001.
    /// </summary>
    private static double MasterCoordinate(VariableFontAxis axis, (double[] From, double[] To) karte, double position)
    {
        double userValue = position;                   // no avar / empty mapping: position IS the user value
        if (karte is { From.Length: >= 2 })
            userValue = InterpolateReverse(karte.To, karte.From, position);    // inverse piecewise-linear
        // Negative and positive positions scale against different sides of the default. With min
        // 100, default 400 and max 900, 0.5 gives 650 and -0.5 gives 250.
        double v = userValue >= 0 ? axis.Default + userValue * (axis.Max - axis.Default)
                                  : axis.Default + userValue * (axis.Default - axis.Min);
        // A value of 399.9996 snaps to 400, while 399.998 is returned unchanged.
        double r = Math.Round(v);                      // tolerate sub-1/1000 float noise only
        return Math.Abs(v - r) < 1e-3 ? r : v;
    }

    /// <summary>Piecewise-linear interpolation of <paramref name="y"/> from the <paramref name="yKnots"/> onto the <paramref name="xKnots"/>.</summary>
    private static double InterpolateReverse(double[] yKnots, double[] xKnots, double y)
    {
        // Positions outside the knot range clamp to the first or last knot.
        if (y <= yKnots[0]) return xKnots[0];
        for (int i = 1; i < yKnots.Length; i++)
        {
            if (y <= yKnots[i])
            {
                double d = yKnots[i] - yKnots[i - 1];
                // A flat segment would divide by zero, so it returns the upper knot instead.
                return d == 0.0 ? xKnots[i] : xKnots[i - 1] + (y - yKnots[i - 1]) / d * (xKnots[i] - xKnots[i - 1]);
            }
        }
        return xKnots[xKnots.Length - 1];
    }

    /// <summary>STAT axis-record name per axis (in fvar order); null where STAT carries no name for that axis.</summary>
    private static string?[] ReadStatAxisNames(TrueTypeFont font, int axisCount)
    {
        var result = new string?[axisCount];
        // When STAT is absent, every entry stays null.
        if (!font.TryGetTable(Resources.Messages.RY(), out int off, out _) || off < 0) return result;
        var span = font.Bytes.Span;
        int axisRecordsOut = off + (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(off + 8));
        ushort recordSize = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(off + 4));
        for (int i = 0; i < axisCount; i++)
        {
            // Only records whose name ID field lies inside the font bytes are read; any other axis
            // keeps a null name and later falls back to its tag.
            int record = axisRecordsOut + i * recordSize + 4;
            if (record + 2 <= span.Length)
                result[i] = font.ReadNameRecord(BinaryPrimitives.ReadUInt16BigEndian(span.Slice(record)));
        }
        return result;
    }
}
