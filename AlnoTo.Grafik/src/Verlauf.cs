/*
 * Defines the common base of the gradient descriptions together with the factory methods that
 * build them. Achse and Kreis check that coordinates and radii are finite, and Kreis also rejects
 * negative radii. Both then pass the stops through NormalisiereStopps, which clamps and sorts them
 * and pads them out to positions 0 and 1. Gitter checks the shading type, the colour space and the
 * row size, copies the decode values and keeps the byte data as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Grafik;

/// <summary>
/// Neutrale PDF-Farbverlaufsbeschreibung fuer das Zeichnen von Ausgabeinhalten.
/// </summary>
public abstract class Verlauf
{
    /// <summary>
    /// private protected allows only derived classes in this assembly to call the constructor, so
    /// outside code cannot derive from Verlauf.
    /// </summary>
    private protected Verlauf(Farbraum farbraum) =>
        Farbraum = farbraum;

    /// <summary>Referenzierter Farbraum dieses Verlaufs.</summary>
    public Farbraum Farbraum { get; }

    /// <summary>
    /// Erstellt einen axialen (linearen) Farbverlauf vom Startpunkt (<paramref name="x0"/>, <paramref name="y0"/>)
    /// zum Endpunkt (<paramref name="x1"/>, <paramref name="y1"/>).
    /// </summary>
    public static AchsenVerlauf Achse(
        double x0,
        double y0,
        double x1,
        double y1,
        Farbraum colorSpace,
        IReadOnlyList<ColorStop> stops,
        bool extendStart = true,
        bool extendEnd = true)
    {
        PruefeEndlich(x0, "x0");
        PruefeEndlich(y0, "y0");
        PruefeEndlich(x1, "x1");
        PruefeEndlich(y1, "y1");
        // colorSpace is null-checked inside NormalisiereStopps, after the coordinate checks have
        // run.
        return new AchsenVerlauf(x0, y0, x1, y1, colorSpace, NormalisiereStopps(colorSpace, stops), extendStart, extendEnd);
    }

    /// <summary>
    /// Erstellt einen radialen Farbverlauf vom Kreis um (<paramref name="x0"/>, <paramref name="y0"/>) mit Radius
    /// <paramref name="r0"/> zum Kreis um (<paramref name="x1"/>, <paramref name="y1"/>) mit Radius <paramref name="r1"/>.
    /// </summary>
    public static KreisVerlauf Kreis(
        double x0,
        double y0,
        double r0,
        double x1,
        double y1,
        double r1,
        Farbraum colorSpace,
        IReadOnlyList<ColorStop> stops,
        bool extendStart = true,
        bool extendEnd = true)
    {
        PruefeEndlich(x0, "x0");
        PruefeEndlich(y0, "y0");
        PruefeEndlich(r0, nameof(r0));
        PruefeEndlich(x1, "x1");
        PruefeEndlich(y1, "y1");
        PruefeEndlich(r1, nameof(r1));
        // Zero radii pass; only negative ones are rejected, after the finiteness checks.
        if (r0 < 0)
            throw new ArgumentException("Must not be negative.", nameof(r0));
        if (r1 < 0)
            throw new ArgumentException("Must not be negative.", nameof(r1));
        return new KreisVerlauf(x0, y0, r0, x1, y1, r1, colorSpace, NormalisiereStopps(colorSpace, stops), extendStart, extendEnd);
    }

    /// <summary>
    /// Erstellt einen Gitter-Verlauf (Shading-Typ 4..7).
    /// </summary>
    public static GitterVerlauf Gitter(
        int shadingType,
        Farbraum colorSpace,
        int bitsPerCoordinate,
        int bitsPerComponent,
        int bitsPerFlag,
        IReadOnlyList<double> decode,
        int? verticesPerRow,
        ReadOnlyMemory<byte> data)
    {
        ArgumentNullException.ThrowIfNull(colorSpace, nameof(colorSpace));
        ArgumentNullException.ThrowIfNull(decode, nameof(decode));
        if (shadingType is < 4 or > 7)
            throw new ArgumentException($"Must be 4..7, got {shadingType}.", nameof(shadingType));
        if (colorSpace.IstPalette)
            throw new ArgumentException("Must not be a palette color space.", nameof(colorSpace));
        // A null verticesPerRow also fails for type 5, because the pattern only matches values of
        // 2 or more. The other types accept any value.
        if (shadingType == 5 && verticesPerRow is not ( >= 2))
            throw new ArgumentException("Must be at least 2 for lattice gradients.", nameof(verticesPerRow));

        // decode is copied into a new array, while data keeps referring to the caller's memory.
        return new GitterVerlauf(shadingType, colorSpace, bitsPerCoordinate, bitsPerComponent,
            bitsPerFlag, decode.ToArray(), verticesPerRow, data);
    }

    /// <summary>
    /// Normalisiert Farbstopps: klemmt Positionen und Komponenten auf <c>[0,1]</c>, sortiert nach Position
    /// und ergaenzt bei Bedarf Randstopps bei 0 und 1.
    /// </summary>
    public static ColorStop[] NormalisiereStopps(Farbraum colorSpace, IReadOnlyList<ColorStop> stops)
    {
        ArgumentNullException.ThrowIfNull(colorSpace, nameof(colorSpace));
        ArgumentNullException.ThrowIfNull(stops, nameof(stops));
        if (colorSpace.IstPalette)
            throw new ArgumentException("Must not be a palette color space.", nameof(colorSpace));
        if (stops.Count < 2)
            throw new ArgumentException($"Must have at least 2 color stops, got {stops.Count}.", nameof(stops));

        // The capacity leaves room for the two boundary stops that may be added.
        var normiert = new List<ColorStop>(stops.Count + 2);
        foreach (var stop in stops)
        {
            ArgumentNullException.ThrowIfNull(stop, nameof(stops));
            if (stop.Components.Count != colorSpace.Komponenten)
                throw new ArgumentException(
                    $"Color space needs {colorSpace.Komponenten} components, got {stop.Components.Count}.", nameof(stops));

            // Positions are clamped and components copied through Saeubere into a new ColorStop
            // for each input stop.
            normiert.Add(new ColorStop(Math.Clamp(stop.Position, 0d, 1d), Saeubere(stop.Components)));
        }

        // OrderBy is a stable sort, so stops with equal positions stay in input order.
        var sortiert = normiert.OrderBy(x => x.Position).ToList();
        // Example: stops at 0.2 and 0.7 gain a stop at 0 with the first stop's colour and one at 1
        // with the last stop's colour, giving four stops.
        if (sortiert[0].Position > 0)
            sortiert.Insert(0, new ColorStop(0d, sortiert[0].Components));
        if (sortiert[^1].Position < 1d)
            sortiert.Add(new ColorStop(1d, sortiert[^1].Components));

        return sortiert.ToArray();
    }

    /// <summary>Klemmt <paramref name="value"/> auf <c>[0,1]</c> (NaN/Unendlich -> 0).</summary>
    public static double Klemme(double value)
    {
        // Non-finite values map to 0, so positive infinity becomes 0 rather than 1. NaN, which
        // Math.Clamp would pass through, never reaches the output.
        if (!double.IsFinite(value))
            return 0d;
        return Math.Clamp(value, 0d, 1d);
    }

    /// <summary>Klemmt alle Komponenten mit <see cref="Klemme(double)"/>.</summary>
    public static double[] Saeubere(IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(values, nameof(values));
        // Writes into a new array and leaves the input list unchanged.
        var result = new double[values.Count];
        for (var i = 0; i < values.Count; i++)
            result[i] = Klemme(values[i]);
        return result;
    }

    private static void PruefeEndlich(double value, string name)
    {
        // Rejects NaN and both infinities.
        if (!double.IsFinite(value))
            throw new ArgumentException("Must be a finite number.", name);
    }
}
