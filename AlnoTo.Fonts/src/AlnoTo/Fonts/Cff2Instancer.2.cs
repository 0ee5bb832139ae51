namespace AlnoTo.Fonts;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// CFF2-Instanziierung: liest die interne CFF2-Tabelle einer Variable Font,
/// normalisiert die Design-Achsenwerte und fuehrt die Charstrings mit
/// Blend-Operator zu statischen Glyphpfaden aus.
///
/// Vorgehen (OpenType Font Variations v2):
/// 1. avar anwenden: Achsenwert -1..1 laut Achsen-Segment-Map umrechnen.
/// 2. Region-Scalar je Variationsregion aus dem CFF2 Item-Variation-Store
///    berechnen.
/// 3. Charstring des Glyphs ausfuehren; am Operator blend die Operandendeltas
///    mit den Scalars multiplizieren und auf die Basisoperanden addieren.
/// Der Operator vsindex (15) waehlt den ItemVariationData des Glyphs und damit
/// den passenden Scalar-Satz.
///
/// Ausgabe ist eine Liste von Glyphkonturen (Liste von Pfadbefehlen), keine
/// rasterbereiten Polygone.
/// </summary>
public static class Cff2Instancer
{
    private const int MaxSubrDepth = 64;

    /// <summary>
    /// Instanziert den Font auf die User-Koordinaten (Achsen-Tag zu Wert im
    /// Design-Raum).
    /// </summary>
    public static Cff2InstanceResult Instantiate(
        TrueTypeFont font,
        IReadOnlyDictionary<string, double> userCoords)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(userCoords);
        if (!font.TryGetTable("CFF2", out int off, out int len) || off < 0)
            throw new InvalidDataException("Keine CFF2-Tabelle.");

        var bytes = font.Bytes.Span;
        if (off + len > bytes.Length) throw new InvalidDataException("CFF2-Tabelle jenseits der Datei.");
        var cff = bytes.Slice(off, len).ToArray();

        var axes = VariableFont.Axes(font);
        double[] normalized = NormalizeCoords(font, axes, userCoords);

        var tables = Cff2Tables.Parse(cff);
        var scalarsByVsindex = tables.VarStore.ComputeScalars(normalized);

        var outlines = new List<Cff2GlyphOutline>(tables.CharStrings.Count);
        for (int gid = 0; gid < tables.CharStrings.Count; gid++)
        {
            var interp = new Cff2CharstringInterpreter(cff, tables, scalarsByVsindex);
            outlines.Add(interp.Run(gid));
        }
        return new Cff2InstanceResult(outlines);
    }

    public static byte[] InstantiateToStaticOtf(
        TrueTypeFont font, IReadOnlyDictionary<string, double> userCoords)
    {
        var instanced = Instantiate(font, userCoords);
        return Cff2StaticFontBuilder.Build(font, instanced);
    }

    private static double[] NormalizeCoords(
        TrueTypeFont font,
        IReadOnlyList<VariationAxis> axes,
        IReadOnlyDictionary<string, double> userCoords)
    {
        var normalized = new double[axes.Count];
        for (int a = 0; a < axes.Count; a++)
        {
            double user = userCoords.TryGetValue(axes[a].Tag, out var v) ? v : axes[a].Default;
            normalized[a] = NormalizeAxis(axes[a], user);
        }
        ApplyAvar(font, normalized);
        return normalized;
    }

    /// <summary>User-Wert ins normalisierte Intervall -1..1 umrechnen (ohne avar).</summary>
    private static double NormalizeAxis(VariationAxis axis, double user)
    {
        user = Math.Clamp(user, axis.Min, axis.Max);
        if (user < axis.Default)
            return axis.Default == axis.Min ? 0 : -((axis.Default - user) / (axis.Default - axis.Min));
        if (user > axis.Default)
            return axis.Max == axis.Default ? 0 : (user - axis.Default) / (axis.Max - axis.Default);
        return 0;
    }

    /// <summary>
    /// avar: je Achse eine stueckweise lineare Map von normalisierten Eingabe-
    /// zu Ausgabewerten. Ohne avar bleibt die lineare Normalisierung.
    /// </summary>
    private static void ApplyAvar(TrueTypeFont font, double[] normalized)
    {
        if (!font.TryGetTable("avar", out int off, out int len) || off < 0) return;
        var s = font.Bytes.Span;
        if (off + 8 > s.Length) return;
        ushort axisCount = U16(s, off + 6);
        int p = off + 8;
        for (int a = 0; a < axisCount && a < normalized.Length; a++)
        {
            if (p + 2 > s.Length) return;
            ushort count = U16(s, p);
            p += 2;
            var from = new List<double>();
            var to = new List<double>();
            for (int m = 0; m < count; m++)
            {
                if (p + 4 > s.Length) return;
                from.Add(F2Dot14(s, p));
                to.Add(F2Dot14(s, p + 2));
                p += 4;
            }
            normalized[a] = PiecewiseMap(normalized[a], from, to);
        }
    }

    private static double PiecewiseMap(double value, List<double> from, List<double> to)
    {
        if (from.Count == 0) return value;
        for (int i = 0; i < from.Count; i++)
        {
            if (Math.Abs(value - from[i]) < 1e-9) return to[i];
            if (value < from[i])
            {
                if (i == 0) return value;
                double t = (value - from[i - 1]) / (from[i] - from[i - 1]);
                return to[i - 1] + t * (to[i] - to[i - 1]);
            }
        }
        return to[^1];
    }

    internal static ushort U16(ReadOnlySpan<byte> s, int at) =>
        System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s.Slice(at));

    internal static uint U32(ReadOnlySpan<byte> s, int at) =>
        System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(s.Slice(at));

    internal static double F2Dot14(ReadOnlySpan<byte> s, int at) =>
        System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(s.Slice(at)) / 16384.0;

    // The same readers under the names the Cff2Charstrings helpers call.
    internal static ushort ReadUInt16(ReadOnlySpan<byte> span, int offset) => U16(span, offset);
    internal static uint ReadUInt32(ReadOnlySpan<byte> span, int offset) => U32(span, offset);
    internal static double ReadF2Dot14(ReadOnlySpan<byte> span, int offset) => F2Dot14(span, offset);
}
