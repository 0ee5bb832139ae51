using System.Buffers.Binary;
using System.Globalization;

namespace AlnoTo.Fonts;

/// <summary>
/// The full anatomy of a variable font as a font editor would show it: its
/// axes with minimum, standard and maximum, its avar mapping, and every master
/// it is made of. The masters are real, finished fonts — so this shows what
/// was invisible before: the cut of every corner of the design space, the very
/// shapes a designer drew as separate files.
/// </summary>
/// <param name="Axes">All axes with names and ranges.</param>
/// <param name="Masters">The neutral master followed by one master per extreme of every
/// glyph variation, in peak order.</param>
/// <param name="Instances">Named instances, exactly as fvar declares them.</param>
/// <param name="AxisMappings">User value to normalized value, for axes whose mapping is not the
/// identity. A nonlinear line here is what the <c>avar</c> table does to the interpolation.</param>
/// <param name="IsCff2">True when the outlines are CFF2 rather than glyf — then
/// <see cref="VariableFontDecomposer.Rebuild"/> welds the masters with the CFF2 writer.</param>
/// <param name="Notes">Informational lines for the place the result is displayed.</param>
public sealed record VariableFontDesign(
    IReadOnlyList<VariableFontAxis> Axes,
    IReadOnlyList<VariableFontMaster> Masters,
    IReadOnlyList<VariableFontInstance> Instances,
    IReadOnlyList<VariableFontAxisMapping> AxisMappings,
    bool IsCff2,
    IReadOnlyList<string> Notes);

/// <summary>
/// Decomposes a variable font back into its masters: The static fonts a variable font
/// is made of — and welds them back into one. Decompose,
/// combine and save again is the full round trip.
/// </summary>
public static class VariableFontDecomposer
{
    /// <summary>Decomposes the font into its named extremes.</summary>
    /// <exception cref="InvalidDataException">The file is not a variable font at all. Without the
    /// guard, opening a static font would have produced one fake "master" — and the next
    /// save would have overwritten the file silently.</exception>
    public static VariableFontDesign Decompose(TrueTypeFont font)
    {
        // A static font is refused before any work, so only fonts that VariableFont reports as
        // variable ever reach the decomposition.
        ArgumentNullException.ThrowIfNull(font);
        if (!VariableFont.IsVariable(font))
            throw new InvalidDataException(
                "Die Schrift ist nicht variabel — es gibt keine Schnitte zu zerlegen.");
        try
        {
            return DecomposeCore(font);
        }
        catch (Exception exception)
            when (exception is IndexOutOfRangeException or ArgumentOutOfRangeException
                                   or ArgumentException)
        {
            throw new InvalidDataException(
                "Die Variationsdaten der Schrift sind abgeschnitten oder beschaedigt.",
                exception);
        }
    }

    /// <summary>Welds the masters back into one variable font — so
    /// decompose, combine and save again is a full round trip.</summary>
    public static VariableFontBuildResult Rebuild(VariableFontDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        if (design.IsCff2)
        {
            var cff2 = Cff2Writer.Build(design.Axes,
                design.Masters.Select(m => new Cff2VariableMaster(m.Font, m.Coordinates)).ToList(),
                design.Instances, design.AxisMappings);
            return new VariableFontBuildResult(cff2.Font, cff2.Notes);
        }
        return VariableFontBuilder.Build(design.Axes, design.Masters, design.Instances, design.AxisMappings);
    }

    private static VariableFontDesign DecomposeCore(TrueTypeFont font)
    {
        var notes = new List<string>();
        var rawAxes = VariableFont.Axes(font);
        var names = AxisNames(font, rawAxes.Count);
        var axes = rawAxes.Select((a, i) => new VariableFontAxis(
            a.Tag, names[i] ?? a.Tag, a.Min, a.Default, a.Max)).ToList();
        var avar = VariableFont.AvarSegments(font);
        var mappings = new List<VariableFontAxisMapping>();
        // The avar table and fvar may list different numbers of axes, so only the indices present
        // in both are considered.
        for (var i = 0; i < avar.Count && i < axes.Count; i++)
        {
            var (fromMap, toMap) = avar[i];
            // Identity segments are skipped, so only mappings that actually bend the interpolation
            // are reported. Zip stops at the shorter of the two arrays.
            if (fromMap.Length == 0 || fromMap.Zip(toMap).All(p => p.First == p.Second)) continue;
            mappings.Add(new VariableFontAxisMapping(axes[i].Tag,
                fromMap.Zip(toMap, (f, t) => new VariableFontAxisMapPoint(f, t)).ToList()));
        }
        var isCff2 = font.HasCff2Outlines;
        var peaks = isCff2 ? Cff2Peaks(font) : GvarPeaks(font, axes.Count);
        // The neutral master always comes first, at every axis default.
        var coordinates = axes.ToDictionary(a => a.Tag, a => a.Default, StringComparer.Ordinal);
        var masters = new List<VariableFontMaster>
        {
            new(VariableFont.Instantiate(font, coordinates), coordinates),
        };
        foreach (var peak in peaks)
        {
            // An all-zero peak is the neutral point, and that is already master 0.
            if (peak.All(v => v == 0)) continue;
            var userPoint = new Dictionary<string, double>(StringComparer.Ordinal);
            for (var i = 0; i < axes.Count; i++)
            {
                // An axis without an avar segment gets an empty map, so its peak is used unmapped.
                var map = i < avar.Count ? avar[i] : (Array.Empty<double>(), Array.Empty<double>());
                userPoint[axes[i].Tag] = UserFromNormalized(axes[i], map, peak[i]);
            }
            masters.Add(new VariableFontMaster(VariableFont.Instantiate(font, userPoint), userPoint));
        }
        var instances = VariableFont.NamedInstances(font)
            .Select(i => new VariableFontInstance(i.Name, i.Coordinates)).ToList();
        notes.Add(string.Create(CultureInfo.InvariantCulture,
            $"{masters.Count} Schnitte gefunden (der Standard und {masters.Count - 1} an den Spitzen der Variationsdaten), {axes.Count} Achse(n), {instances.Count} benannte Instanz(en)."));
        return new VariableFontDesign(axes, masters, instances, mappings, isCff2, notes);
    }

    private static IReadOnlyList<double[]> GvarPeaks(TrueTypeFont font, int axisCount)
    {
        if (!font.TryGetTable("gvar", out var gvar, out _) || gvar < 0)
            throw new InvalidDataException(
                "Die Schrift traegt weder gvar noch CFF2 — sie variiert keine Umrisse.");
        var reader = new GvarReader(font.Bytes.Span, gvar, axisCount, font.GlyphCount);
        return reader.Peaks();
    }

    private static IReadOnlyList<double[]> Cff2Peaks(TrueTypeFont font)
    {
        if (!font.TryGetTable("CFF2", out var cff2, out var cff2Length) || cff2 < 0
            || cff2 + cff2Length > font.Bytes.Length)
            throw new InvalidDataException(
                "Die CFF2-Tabelle fehlt oder reicht ueber das Dateiende.");
        var tables = Cff2Tables.Parse(font.Bytes.Span.Slice(cff2, cff2Length).ToArray());
        return tables.VarStore.Peaks();
    }

    /// <summary>Inverse of the normalization a master's tuple was
    /// built with — in the same space it uses.</summary>
    private static double UserFromNormalized(VariableFontAxis axis,
        (double[] FromMap, double[] ToMap) avarSegment, double peak)
    {
        var normalized = peak;
        // With fewer than two points there is no line to invert, and the peak is taken as already
        // normalized.
        if (avarSegment.FromMap is { Length: >= 2 })
            normalized = Invert(avarSegment.ToMap, avarSegment.FromMap, peak);
        // Positive values scale toward Max and negative ones toward Min. For an axis 100/400/900:
        // 0.5 gives 400 + 0.5 × 500 = 650, and -0.5 gives 400 - 0.5 × 300 = 250.
        var value = normalized >= 0
            ? axis.Default + normalized * (axis.Max - axis.Default)
            : axis.Default + normalized * (axis.Default - axis.Min);
        // Snap to the nearest whole number when the value lies that close to it
        var rounded = Math.Round(value);
        // For example, 649.9996 becomes 650, while 649.99 stays as it is.
        return Math.Abs(value - rounded) < 0.001 ? rounded : value;
    }

    /// <summary>Value of a piecewise linear map at <paramref name="value"/>, the map swapped.</summary>
    private static double Invert(double[] fromMap, double[] toMap, double value)
    {
        // Values below the first point clamp to the first output, and values above the last point
        // clamp to the last output.
        if (value <= fromMap[0]) return toMap[0];
        for (var i = 1; i < fromMap.Length; i++)
            if (value <= fromMap[i])
            {
                var span = fromMap[i] - fromMap[i - 1];
                // A zero-width step has no slope, so it yields the upper output.
                return span == 0 ? toMap[i]
                    : toMap[i - 1] + (value - fromMap[i - 1]) / span * (toMap[i] - toMap[i - 1]);
            }
        return toMap[toMap.Length - 1];
    }

    private static string?[] AxisNames(TrueTypeFont font, int axisCount)
    {
        var names = new string?[axisCount];
        // Without fvar every name stays null, and the caller then falls back to the axis tag.
        if (!font.TryGetTable("fvar", out var fvar, out _) || fvar < 0) return names;
        var span = font.Bytes.Span;
        // fvar holds axesArrayOffset at byte 4 and axisSize at byte 10. Stepping by the stored
        // size keeps records longer than the basic layout readable.
        var axesOffset = fvar + BinaryPrimitives.ReadUInt16BigEndian(span.Slice(fvar + 4));
        var axisRecordSize = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(fvar + 10));
        for (var i = 0; i < axisCount; i++)
        {
            var record = axesOffset + i * axisRecordSize;
            // axisNameID sits after the tag (4), three 16.16 values (12) and the
            // flags (2) of an axis record — the index 18 is by specification, not a habit.
            if (record + 18 + 2 > span.Length) break;
            names[i] = font.ReadNameRecord(
                BinaryPrimitives.ReadUInt16BigEndian(span.Slice(record + 18)));
        }
        return names;
    }
}
