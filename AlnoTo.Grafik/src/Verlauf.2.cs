namespace AlnoTo.Grafik;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Ein Verlauf (Schattierung, ISO 32000-1 §8.7.4.5) in drei Auspraegungen:
/// <see cref="AchsenVerlauf"/>, <see cref="KreisVerlauf"/> und <see cref="GitterVerlauf"/>.
/// </summary>
/// <remarks>
/// Die Stopps stehen normalisiert da (Anfang bei 0, Ende bei 1, aufsteigend) und ihre
/// Komponenten auf 0..1 geklemmt — die Fabriken unten leisten die Normalisierung
/// einmal.
/// </remarks>
public abstract class Verlauf
{
    /// <summary>
    /// The constructor is private protected, so code outside the assembly cannot derive further
    /// kinds. Instances come only from the factories below.
    /// </summary>
    private protected Verlauf(Farbraum farbraum)
    {
        Farbraum = farbraum;
    }

    /// <summary>Der Farbraum der Stopp-Farben.</summary>
    public Farbraum Farbraum { get; }

    /// <summary>
    /// Axiale Schattierung (Typ 2, ISO 32000-1 §8.7.4.5.3).
    /// </summary>
    /// <exception cref="ArgumentException">Eine Koordinate ist nicht endlich • /ColorSpace ist ein Palettenfarbraum • &lt; 2 Stopps • Farbe falscher Laenge</exception>
    public static AchsenVerlauf Achse(double x0, double y0, double x1, double y1,
        Farbraum colorSpace, IReadOnlyList<ColorStop> stops,
        bool extendStart = true, bool extendEnd = true)
    {
        RequireFinite(x0, nameof(x0));
        RequireFinite(y0, nameof(y0));
        RequireFinite(x1, nameof(x1));
        RequireFinite(y1, nameof(y1));
        // The stops are normalised before construction, so the stored array already meets the
        // rules in the class remarks.
        return new AchsenVerlauf(x0, y0, x1, y1, colorSpace, NormalisiereStopps(colorSpace, stops), extendStart, extendEnd);
    }

    /// <summary>
    /// Radiale Schattierung (Typ 3, ISO 32000-1 §8.7.4.5.4).
    /// </summary>
    /// <exception cref="ArgumentException">Nicht-endliche Koordinate • negativer Radius • /ColorSpace-Problem • &lt; 2 Stopps</exception>
    public static KreisVerlauf Kreis(double x0, double y0, double r0,
        double x1, double y1, double r1,
        Farbraum colorSpace, IReadOnlyList<ColorStop> stops,
        bool extendStart = true, bool extendEnd = true)
    {
        RequireFinite(x0, nameof(x0));
        RequireFinite(y0, nameof(y0));
        RequireFinite(r0, nameof(r0));
        RequireFinite(x1, nameof(x1));
        RequireFinite(y1, nameof(y1));
        RequireFinite(r1, nameof(r1));
        // A radius of zero is allowed. The finiteness checks come first because NaN < 0 is false
        // and NaN would pass this test.
        if (r0 < 0)
        {
            throw new ArgumentException("Ein Kreisradius darf nicht negativ sein.", nameof(r0));
        }

        if (r1 < 0)
        {
            throw new ArgumentException("Ein Kreisradius darf nicht negativ sein.", nameof(r1));
        }

        return new KreisVerlauf(x0, y0, r0, x1, y1, r1, colorSpace, NormalisiereStopps(colorSpace, stops), extendStart, extendEnd);
    }

    /// <summary>
    /// Gitter-Schattierung (Typen 4–7, ISO 32000-1 §8.7.4.5.5).
    /// </summary>
    /// <exception cref="ArgumentException">ShadingType ausserhalb 4..7 • /ColorSpace /Indexed • ein Typ-5-Gitter ohne <c>/VerticesPerRow</c> ≥ 2</exception>
    public static GitterVerlauf Gitter(int shadingType, Farbraum colorSpace,
        int bitsPerCoordinate, int bitsPerComponent, int bitsPerFlag,
        IReadOnlyList<double> decode, int? verticesPerRow, ReadOnlyMemory<byte> data)
    {
        // Gitter takes no stops and never reaches NormalisiereStopps, so it checks the colour
        // space itself.
        ArgumentNullException.ThrowIfNull(colorSpace);
        ArgumentNullException.ThrowIfNull(decode);
        if (shadingType is < 4 or > 7)
        {
            throw new ArgumentException($"Ein Mesh-Verlauf hat ShadingType 4–7, nicht {shadingType}.", nameof(shadingType));
        }

        if (colorSpace.IstPalette)
        {
            throw new ArgumentException("Ein Verlauf kann nicht in einem /Indexed-Farbraum liegen (ISO 32000-1 §8.7.4.5.1).", nameof(colorSpace));
        }

        // "is not >= 2" also rejects null. For types 4, 6 and 7, verticesPerRow is stored
        // unchecked, whether null or not.
        if (shadingType == 5 && verticesPerRow is not >= 2)
        {
            throw new ArgumentException("Ein Typ-5-Mesh braucht /VerticesPerRow ≥ 2.", nameof(verticesPerRow));
        }

        // decode is copied into a new array, so later changes to the caller's list do not reach
        // the shading.
        return new GitterVerlauf(shadingType, colorSpace, bitsPerCoordinate, bitsPerComponent, bitsPerFlag, decode.ToArray(), verticesPerRow, data);
    }

    /// <summary>
    /// Bringt Stopps in die geforderte Form: mindestens zwei, aufsteigend,
    /// Anfang bei 0 und Ende bei 1, jede Komponente auf 0..1 geklemmt.
    /// </summary>
    /// <exception cref="ArgumentException">Eine Farbe hat nicht genau <c>colorSpace.Komponenten</c> Eintraege • &lt; 2 Stopps • /ColorSpace ist ein Palettenfarbraum (<c>IstPalette</c> — Palettenindizes lassen sich nicht interpolieren)</exception>
    public static ColorStop[] NormalisiereStopps(Farbraum colorSpace, IReadOnlyList<ColorStop> stops)
    {
        ArgumentNullException.ThrowIfNull(colorSpace);
        ArgumentNullException.ThrowIfNull(stops);
        if (colorSpace.IstPalette)
        {
            throw new ArgumentException("Ein Verlauf kann nicht in einem /Indexed-Farbraum liegen: Palettenindizes lassen sich nicht interpolieren (ISO 32000-1 §8.7.4.5.1).", nameof(colorSpace));
        }

        // The count is checked before any stop is looked at. A list of two null entries passes
        // here and fails in the loop.
        if (stops.Count < 2)
        {
            throw new ArgumentException($"Ein Verlauf braucht mindestens zwei Farbstopps; angegeben sind {stops.Count}.", nameof(stops));
        }

        // The extra capacity leaves room for the stops that may be inserted at 0 and 1.
        var faerbach = new List<ColorStop>(stops.Count + 2);
        foreach (var stopp in stops)
        {
            ArgumentNullException.ThrowIfNull(stopp, nameof(stops));
            if (stopp.Components.Count != colorSpace.Komponenten)
            {
                throw new ArgumentException($"Der Farbraum hat {colorSpace.Komponenten} Komponenten, ein Farbstopp hat aber {stopp.Components.Count}.", nameof(stops));
            }

            // Positions outside 0..1 are clamped, so several stops can end up at 0 or 1. Positions
            // -0.5, 0.3 and 2 become 0, 0.3 and 1.
            faerbach.Add(new ColorStop(Math.Clamp(stopp.Position, 0, 1), Saeubere(stopp.Components)));
        }

        // OrderBy is stable, so stops at the same position keep their input order.
        var sortiert = faerbach.OrderBy(static s => s.Position).ToList();
        // A first stop after 0 has its colour repeated at 0, and the same holds at the end. Stops
        // at 0.2 (A) and 0.8 (B) become 0 A, 0.2 A, 0.8 B, 1 B.
        if (sortiert[0].Position > 0)
        {
            sortiert.Insert(0, new ColorStop(0, sortiert[0].Components));
        }

        if (sortiert[^1].Position < 1)
        {
            sortiert.Add(new ColorStop(1, sortiert[^1].Components));
        }

        return sortiert.ToArray();
    }

    /// <summary>Eine Komponente auf 0..1 (NaN und Unendlich werden zu 0).</summary>
    public static double Klemme(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;

    /// <summary>Klemmt jede Komponente mit <see cref="Klemme"/>.</summary>
    public static double[] Saeubere(IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A new array is returned; the input list is never changed.
        var result = new double[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            result[i] = Klemme(values[i]);
        }

        return result;
    }

    private static void RequireFinite(double value, string parameterName)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentException("Die Geometrie eines Verlaufs muss endlich sein (weder NaN noch unendlich) — sonst stuende „NaN\" im Content-Stream.", parameterName);
        }
    }
}

/// <summary>
/// Axiale Schattierung (Typ 2, ISO 32000-1 §8.7.4.5.3) — Verlauf
/// entlang einer Strecke.
/// </summary>
public sealed class AchsenVerlauf : Verlauf
{
    /// <summary>
    /// The constructor is internal and does no checks. Verlauf.Achse validates the geometry and
    /// normalises the stops before calling it.
    /// </summary>
    internal AchsenVerlauf(double x0, double y0, double x1, double y1,
        Farbraum farbraum, ColorStop[] stopps, bool anfang, bool ende)
        : base(farbraum)
    {
        X0 = x0;
        Y0 = y0;
        X1 = x1;
        Y1 = y1;
        Stopps = stopps;
        ErweiterungAnfang = anfang;
        ErweiterungEnde = ende;
    }

    public double X0 { get; }

    public double Y0 { get; }

    public double X1 { get; }

    public double Y1 { get; }

    /// <summary>
    /// At least two stops, in ascending order, the first at 0 and the last at 1.
    /// </summary>
    public IReadOnlyList<ColorStop> Stopps { get; }

    /// <summary>Die Farbe jenseits des Anfangs fortgesetzt (<c>Extend[0]</c>).</summary>
    public bool ErweiterungAnfang { get; }

    /// <summary>Die Farbe jenseits des Endes fortgesetzt (<c>Extend[1]</c>).</summary>
    public bool ErweiterungEnde { get; }
}

/// <summary>
/// Radiale Schattierung (Typ 3, ISO 32000-1 §8.7.4.5.4).
/// </summary>
public sealed class KreisVerlauf : Verlauf
{
    /// <summary>
    /// The constructor is internal and does no checks. Verlauf.Kreis validates the radii and
    /// normalises the stops before calling it.
    /// </summary>
    internal KreisVerlauf(double x0, double y0, double r0, double x1, double y1, double r1,
        Farbraum farbraum, ColorStop[] stopps, bool anfang, bool ende)
        : base(farbraum)
    {
        X0 = x0;
        Y0 = y0;
        R0 = r0;
        X1 = x1;
        Y1 = y1;
        R1 = r1;
        Stopps = stopps;
        ErweiterungAnfang = anfang;
        ErweiterungEnde = ende;
    }

    public double X0 { get; }

    public double Y0 { get; }

    /// <summary>Radius des Anfangskreises.</summary>
    public double R0 { get; }

    public double X1 { get; }

    public double Y1 { get; }

    /// <summary>Radius des Endkreises.</summary>
    public double R1 { get; }

    public IReadOnlyList<ColorStop> Stopps { get; }

    public bool ErweiterungAnfang { get; }

    public bool ErweiterungEnde { get; }
}

/// <summary>
/// Ein Gitter-Verlauf (ISO 32000-1 §8.7.4.5.5, Typen 4–7).
/// </summary>
/// <remarks>
/// Die Daten und das <c>/Decode</c>-Feld liegen roh vor, wie uebergeben; die
/// Umrechnung in den Dokumentenraum geschieht nicht hier.
/// </remarks>
public sealed class GitterVerlauf : Verlauf
{
    /// <summary>
    /// The bit counts are stored as passed. Verlauf.Gitter checks only the type, the colour space
    /// and VerticesPerRow.
    /// </summary>
    internal GitterVerlauf(int typ, Farbraum farbraum, int bitsJeKoordinate, int bitsJeKomponente, int bitsJeKennung,
        double[] decode, int? punkteJeZeile, ReadOnlyMemory<byte> daten)
        : base(farbraum)
    {
        Typ = typ;
        BitsJeKoordinate = bitsJeKoordinate;
        BitsJeKomponente = bitsJeKomponente;
        BitsJeKennung = bitsJeKennung;
        Decode = decode;
        PunkteJeZeile = punkteJeZeile;
        Daten = daten;
    }

    /// <summary>ShadingType 4–7.</summary>
    public int Typ { get; }

    /// <summary>Bits je Koordinate (<c>BitsPerCoordinate</c>).</summary>
    public int BitsJeKoordinate { get; }

    /// <summary>Bits je Komponente (<c>BitsPerComponent</c>).</summary>
    public int BitsJeKomponente { get; }

    /// <summary>Bits je Kennung (<c>BitsPerFlag</c>).</summary>
    public int BitsJeKennung { get; }

    /// <summary>Das <c>/Decode</c>-Feld, wie uebergeben.</summary>
    public IReadOnlyList<double> Decode { get; }

    /// <summary>Eckpunkte je Zeile — nur bei Typ 5.</summary>
    public int? PunkteJeZeile { get; }

    /// <summary>Die rohen Daten des Gitters.</summary>
    public ReadOnlyMemory<byte> Daten { get; }
}
