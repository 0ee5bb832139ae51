using System;
using System.Collections.Generic;
using AlnoTo.Grafik;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Colors;

/// <summary>
/// Baut die PDF-Funktion einer Verlaufs-Schattierung aus den Farbstopps des Grafik-Modells.
/// Ein Abschnitt wird eine Funktion vom Typ 2, mehrere Abschnitte werden mit einer Funktion vom Typ 3 aneinandergefuegt
/// (PDF 32000-1:2008, 7.10.3 und 7.10.4).
/// </summary>
public static class ShadingFunction
{
    /// <summary>Baut die Funktion zu den Farbstopps, aufsteigend nach der Position, erster 0, letzter 1.</summary>
    public static PdfObject Build(IReadOnlyList<ColorStop> stops)
    {
        // BuildSegments needs at least one stop. An empty list throws there because the list
        // capacity would be −1. A single stop gives no segment, so the fallback spans 0 to 1 with
        // that stop's colour at both ends, which is a flat colour.
        var segments = BuildSegments(stops);
        if (segments.Count == 1)
        {
            // A single segment needs no stitching, because its Type 2 function already covers
            // Domain 0 to 1.
            return BuildExponential(segments[0]);
        }

        var functions = new PdfArray();
        var bounds = new PdfArray();
        var encode = new PdfArray();
        for (var i = 0; i < segments.Count; i++)
        {
            // Exponential throws an ArgumentException when two neighbouring stops have different
            // component counts.
            functions.Add(BuildExponential(segments[i]));

            // Die inneren Schwellen; am Anfang und am Ende gibt es nichts zu trennen.
            if (i > 0)
            {
                // Only kept segments add a bound, so for stops sorted by position the bounds stay
                // strictly increasing. Example: stops at 0, 0.4 and 1 give Bounds [0.4] and Encode
                // [0 1 0 1].
                bounds.Add(new PdfReal(segments[i].Start));
            }

            // Jede Teilfunktion ist ueber ihre ganze Strecke gefragt.
            encode.Add(new PdfInteger(0));
            encode.Add(new PdfInteger(1));
        }

        var stitching = new PdfDictionary();
        stitching["FunctionType"] = new PdfInteger(3);
        // Domain 0 to 1 relies on the first stop lying at 0 and the last at 1.
        stitching["Domain"] = new PdfArray([new PdfInteger(0), new PdfInteger(1)]);
        stitching["Functions"] = functions;
        stitching["Bounds"] = bounds;
        stitching["Encode"] = encode;
        return stitching;
    }

    /// <summary>Zerlegt die Farbstopps in die Abschnitte zwischen zwei aufeinanderfolgenden Stopps.</summary>
    private static List<Segment> BuildSegments(IReadOnlyList<ColorStop> stops)
    {
        var segments = new List<Segment>(stops.Count - 1);
        for (var i = 0; i + 1 < stops.Count; i++)
        {
            var from = stops[i].Position;
            var to = stops[i + 1].Position;

            // Zwei Stopps am selben Punkt tragen keine Strecke; ein solcher Abschnitt wird uebergangen.
            if (to <= from)
            {
                continue;
            }

            segments.Add(new Segment(from, to, stops[i].Components, stops[i + 1].Components));
        }

        // Bleibt kein Abschnitt, spannt ein einziger vom ersten zum letzten Stopp ueber den ganzen Verlauf.
        return segments.Count > 0
            ? segments
            : [new Segment(0d, 1d, stops[0].Components, stops[^1].Components)];
    }

    /// <summary>Die Funktion eines Abschnitts. Eine Typ-2-Funktion ergibt sich aus zwei Farbwerten, nie indirekt.</summary>
    private static PdfObject BuildExponential(Segment segment) =>
        TintTransform.Exponential(segment.From, segment.To).BuildObject(
            _ => throw new InvalidOperationException("Eine Typ-2-Funktion ist ein Dictionary und braucht nie ein indirektes Objekt."));

    /// <summary>Ein Abschnitt des Verlaufs, abgebildet durch eine Typ-2-Funktion (Exponential Interpolation).</summary>
    /// <param name="Start">Der Verlaufswert am Anfang des Abschnitts.</param>
    /// <param name="End">Der Verlaufswert am Ende des Abschnitts.</param>
    /// <param name="From">Die Komponenten am Anfang.</param>
    /// <param name="To">Die Komponenten am Ende.</param>
    private readonly record struct Segment(double Start, double End, IReadOnlyList<double> From, IReadOnlyList<double> To);
}
