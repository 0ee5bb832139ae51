/*
 * Turns an SVG path string into absolute segments of four kinds only: move, line, cubic curve and
 * close. One loop handles one command instance per pass and tracks the current point, the start of
 * the subpath and the last control points. Relative coordinates are added to the current point, H
 * and V become lines, S and T reflect the previous control point, quadratic curves are raised to
 * cubic ones, and arcs go to SvgArc.AppendTo.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Grafik;

/// <summary>
/// Wandelt einen SVG-Pfad (<c>d</c>-Attribut) in eine Liste von <see cref="SvgPathSegment"/>.
/// </summary>
/// <remarks>
/// Unterstützt absolute und relative <c>M/L/H/V/C/S/Q/T/A/Z</c>
/// über <see cref="SvgNumberScanner"/> und <see cref="SvgArc"/> — ohne Regex, ohne WPF, ohne I/O.
/// Das Ergebnis enthält ausschließlich absolute, auf kubische Kurven normalisierte Segmente.
/// </remarks>
public static class SvgPathParser
{
    /// <summary>
    /// Parst <paramref name="d"/> in absolute <see cref="SvgPathSegment"/>.
    /// Leeres/whitespace <paramref name="d"/> → leere Liste (kein Fehler).
    /// Nicht parsebare Befehle/Zahlen/zu viele Segmente → <see cref="InvalidDataException"/>.
    /// </summary>
    public static IReadOnlyList<SvgPathSegment> Parse(string d, int maxSegments)
    {
        // Null, empty or whitespace input returns the shared empty array before a scanner is
        // created.
        if (string.IsNullOrWhiteSpace(d))
            return Array.Empty<SvgPathSegment>();

        var segmente = new List<SvgPathSegment>();
        var scanner = new SvgNumberScanner(d.AsSpan());

        double aktX = 0, aktY = 0;
        double teilAnfangX = 0, teilAnfangY = 0; // Anfang des letzten moveto, für Z
        // These hold the last cubic second control point and the last quadratic control point.
        // They are only read when the previous command was of the matching kind.
        double letztY1 = 0, letztY2 = 0; double letztX1 = 0, letztX2 = 0;
        bool letztCubisch = false;
        bool letztQuadratisch = false;

        char befehl = '\0';
        // This turns true at the first M. Until then every other command throws, and a relative m
        // is read as absolute.
        bool moveToSeitIstder1 = false;

        while (!scanner.AtEnd)
        {
            // A letter starts a new command. Anything else is read as another argument set for the
            // command still held in befehl, so 'L 1 2 3 4' yields two lines.
            var c = scanner.PeekNonSeparator();

            if (char.IsAsciiLetter(c))
            {
                befehl = c;
                scanner.Advance();
            }
            else
            {
                if (befehl == '\0')
                    throw new InvalidDataException($"SVG path '{Anfang(d)}': data before any command.");
                // Extra pairs after a moveto are implicit linetos of the same case, so 'M 0 0 5 5'
                // gives a move and a line. Z takes no arguments, so numbers after it are an error.
                if (befehl is 'M' or 'm')
                    befehl = befehl == 'M' ? 'L' : 'l';
                else if (befehl is 'Z' or 'z')
                    throw new InvalidDataException($"SVG path '{Anfang(d)}': data after close command.");
            }

            if (!moveToSeitIstder1 && befehl is not 'M' and not 'm')
                throw new InvalidDataException($"SVG path '{Anfang(d)}' does not start with a moveto command.");

            var relativ = char.IsLower(befehl);
            bool schonCurveSetzen = false;   // ob das Segment eine kubische Kurve war
            bool versetztQuadratisch = false;
            char gross = char.ToUpperInvariant(befehl);
            switch (gross)
            {
                case 'M':
                {
                    // The relative flag only counts after a first moveto, so a leading 'm 10 10'
                    // lands at (10,10).
                    var (x, y) = RelPunkt(ref scanner, aktX, aktY, relativ && moveToSeitIstder1, "M");
                    segmente.Add(SvgPathSegment.Move(x, y));
                    aktX = teilAnfangX = x; aktY = teilAnfangY = y;
                    moveToSeitIstder1 = true;
                    break;
                }
                case 'L':
                {
                    var (x, y) = RelPunkt(ref scanner, aktX, aktY, relativ, "L");
                    segmente.Add(SvgPathSegment.Line(x, y));
                    aktX = x; aktY = y;
                    break;
                }
                case 'H':
                {
                    var x = scanner.ReadNumberOrThrow("H") + (relativ ? aktX : 0);
                    segmente.Add(SvgPathSegment.Line(x, aktY));
                    aktX = x;
                    break;
                }
                case 'V':
                {
                    var y = scanner.ReadNumberOrThrow("V") + (relativ ? aktY : 0);
                    segmente.Add(SvgPathSegment.Line(aktX, y));
                    aktY = y;
                    break;
                }
                case 'C':
                {
                    var (x1, y1) = RelPunkt(ref scanner, aktX, aktY, relativ, "C");
                    var (x2, y2) = RelPunkt(ref scanner, aktX, aktY, relativ, "C");
                    var (x, y) = RelPunkt(ref scanner, aktX, aktY, relativ, "C");
                    segmente.Add(SvgPathSegment.Curve(x1, y1, x2, y2, x, y));
                    // Only the second control point is kept, because S mirrors it through the end
                    // point.
                    letztX2 = x2; letztY2 = y2;
                    aktX = x; aktY = y;
                    schonCurveSetzen = true;
                    break;
                }
                case 'S':
                {
                    double r1x, r1y;
                    // Example: a previous second control point of (4,6) and a current point of
                    // (10,10) give (16,14). Without a preceding C or S, the current point itself
                    // is used.
                    if (!letztCubisch) { r1x = aktX; r1y = aktY; }
                    else { r1x = 2 * aktX - letztX2; r1y = 2 * aktY - letztY2; }
                    var (x2, y2) = RelPunkt(ref scanner, aktX, aktY, relativ, "S");
                    var (x, y) = RelPunkt(ref scanner, aktX, aktY, relativ, "S");
                    segmente.Add(SvgPathSegment.Curve(r1x, r1y, x2, y2, x, y));
                    letztX2 = x2; letztY2 = y2;
                    aktX = x; aktY = y;
                    schonCurveSetzen = true;
                    break;
                }
                case 'Q':
                {
                    var (x1, y1) = RelPunkt(ref scanner, aktX, aktY, relativ, "Q");
                    var (x, y) = RelPunkt(ref scanner, aktX, aktY, relativ, "Q");
                    // The current point is used as the start here, before aktX and aktY move to
                    // the end point.
                    segmente.Add(Quad(aktX, aktY, x1, y1, x, y));
                    // The quadratic control point is kept for a following T, not the cubic ones
                    // built by Quad.
                    letztX1 = x1; letztY1 = y1;
                    aktX = x; aktY = y;
                    versetztQuadratisch = true;
                    break;
                }
                case 'T':
                {
                    double x1, y1;
                    if (!letztQuadratisch) { x1 = aktX; y1 = aktY; }
                    else { x1 = 2 * aktX - letztX1; y1 = 2 * aktY - letztY1; }
                    var (x, y) = RelPunkt(ref scanner, aktX, aktY, relativ, "T");
                    segmente.Add(Quad(aktX, aktY, x1, y1, x, y));
                    letztX1 = x1; letztY1 = y1;
                    aktX = x; aktY = y;
                    versetztQuadratisch = true;
                    break;
                }
                case 'A':
                {
                    var rx = scanner.ReadNumberOrThrow("A");
                    var ry = scanner.ReadNumberOrThrow("A");
                    var winkel = scanner.ReadNumberOrThrow("A");
                    // The arc flags are read as single 0 or 1 characters, not as general numbers.
                    var flagLarge = ParseBoolFlag(ref scanner);
                    var flagSweep = ParseBoolFlag(ref scanner);
                    var (x, y) = RelPunkt(ref scanner, aktX, aktY, relativ, "A");
                    // AppendTo may add several segments. After an arc, neither smoothing flag is
                    // set, so a following S or T starts from the current point.
                    SvgArc.AppendTo(aktX, aktY, rx, ry, winkel, flagLarge, flagSweep, x, y, segmente);
                    aktX = x; aktY = y;
                    break;
                }
                case 'Z':
                    segmente.Add(SvgPathSegment.ClosePath);
                    // After a close, relative commands continue from the last moveto point.
                    aktX = teilAnfangX; aktY = teilAnfangY;
                    break;
                default:
                    throw new InvalidDataException($"Unknown SVG path command '{befehl}' in '{Anfang(d)}'.");
            }

            // Only the immediately preceding command decides whether S or T reflect a control
            // point.
            letztCubisch = schonCurveSetzen;
            letztQuadratisch = versetztQuadratisch;

            // The limit is checked only after a whole command, so an arc can push the list past
            // maxSegments before this throws.
            if (segmente.Count > maxSegments)
                throw new InvalidDataException($"SVG path exceeds {maxSegments} segments.");
        }

        return segmente;
    }

    /// <summary>
    /// Raises a quadratic curve to a cubic one by placing each control point two thirds of the way
    /// from an end point toward the quadratic control point. For example, start (0,0), control
    /// (3,3) and end (6,0) give control points (2,2) and (4,2).
    /// </summary>
    private static SvgPathSegment Quad(double px, double py, double x1, double y1, double x, double y) =>
        SvgPathSegment.Curve(
            px + 2.0 / 3.0 * (x1 - px),
            py + 2.0 / 3.0 * (y1 - py),
            x + 2.0 / 3.0 * (x1 - x),
            y + 2.0 / 3.0 * (y1 - y),
            x, y);

    /// <summary>
    /// Reads an x,y pair and, for relative commands, offsets both values by the current point.
    /// </summary>
    private static (double X, double Y) RelPunkt(ref SvgNumberScanner sc, double aktX, double aktY, bool relativ, string befehl)
    {
        var x = sc.ReadNumberOrThrow(befehl);
        var y = sc.ReadNumberOrThrow(befehl);
        return relativ ? (aktX + x, aktY + y) : (x, y);
    }

    private static bool ParseBoolFlag(ref SvgNumberScanner sc)
    {
        var c = sc.PeekNonSeparator();
        if (c is not '0' and not '1')
            throw new InvalidDataException($"Expected a 0/1 arc flag, got '{c}'.");
        sc.Advance();
        return c == '1';
    }

    private static string Anfang(string d) =>
        d.Length > 60 ? d[..60] + "…" : d;
}
