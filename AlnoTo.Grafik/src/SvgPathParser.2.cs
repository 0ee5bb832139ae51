/*
 * Turns SVG path data into a flat list of absolute segments, with quadratic curves made cubic and
 * arcs handed to SvgArc.AppendTo. Parse walks the string once through an SvgNumberScanner. Each
 * pass either takes a new command letter or repeats the previous one, reads that command's numbers
 * through LesePunkt, LeseFlag or the scanner, then appends segments and moves the pen. The pen,
 * the subpath start and the last control points are locals carried from pass to pass, so S and T
 * see what the command before them left. Every error surfaces as InvalidDataException, with long
 * data cut short by Shorten.
 */
namespace AlnoTo.Grafik;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Parser fuer das <c>d</c>-Attribut von SVG-Pfaden — die Daten nach
/// <c>&lt;path d="…"/&gt;</c>. Ergebnis ist eine absolute, nur-kubische
/// Liste von <see cref="SvgPathSegment"/>: die fuenf
/// Linienbefehle <c>M L H V Z</c> (auch klein), die vier Bezierbefehle
/// <c>C S Q T</c> und Kreisboegen (<c>A</c>, auch klein), die
/// <see cref="SvgArc"/> in kubische Kurven zerlegt.
/// </summary>
/// <remarks>
/// Erlaubt ist wie in SVG die verkuerzte Schreibweise (SVG 1.1,
/// §8.3.2): steht nach einem Befehl eine Zahl ohne neuen Befehl, gilt
/// noch einmal derselbe Befehl; steht nach <c>M</c> ein Zahlenpaar,
/// wird es als <c>L</c> (<c>l</c> nach <c>m</c>) gelesen. Trennzeichen
/// sind Leerraum und Komma.
/// </remarks>
public static class SvgPathParser
{
    /// <param name="d">Der Wert des <c>d</c>-Attributs; leer oder ohne Inhalt ergibt eine leere Liste.</param>
    /// <param name="maxSegments">
    /// Schutz vor aufgeblasenen Dateien: ueberschreitet die Liste diese
    /// Anzahl, wird <see cref="InvalidDataException"/> geworfen.
    /// </param>
    public static IReadOnlyList<SvgPathSegment> Parse(string d, int maxSegments)
    {
        // Null, empty and whitespace-only data return an empty list before any scanning, so
        // maxSegments is not checked for them.
        if (string.IsNullOrWhiteSpace(d))
        {
            return [];
        }

        var segmente = new List<SvgPathSegment>();
        // The scanner is passed by ref to the helpers, so their reads advance this same position.
        var scanner = new SvgNumberScanner(d.AsSpan());

        double x0 = 0, y0 = 0;       // Stift: aktueller Punkt
        double umkehrX = 0, umkehrY = 0; // Anfang der aktuellen Teilstrecke (fuer Z)
        double letzteKontrollX = 0, letzteKontrollY = 0; // zweiter Kontrollpunkt der letzten C/S
        // Control point of the last Q or T, mirrored by a following T.
        double letzterQuadrKontrollX = 0, letzterQuadrKontrollY = 0;
        // Set at the end of each pass from warKurve and warQuadratisch, so only a directly
        // preceding C/S or Q/T counts for mirroring.
        bool letztesC = false, letztesQ = false;

        // '\0' means no command has been seen yet; a number met in that state throws below.
        var befehl = '\0';
        // Stays false until the first moveto, so any other first command throws.
        var hatUmriss = false;

        while (!scanner.AtEnd)
        {
            var naechstesZeichen = scanner.PeekNonSeparator();
            if (char.IsAsciiLetter(naechstesZeichen))
            {
                befehl = naechstesZeichen;
                scanner.Advance();
            }
            else
            {
                if (befehl == '\0')
                {
                    throw new InvalidDataException($"SVG: die Pfaddaten '{Shorten(d)}' beginnen nicht mit einem Befehl.");
                }

                switch (befehl)
                {
                    case 'M' or 'm':
                        // Implicit repeat after a moveto: 'M 0 0 10 10' reads as M 0 0 then L 10
                        // 10, and befehl stays L for further pairs.
                        befehl = befehl == 'M' ? 'L' : 'l';
                        break;
                    // Z takes no numbers, so a number right after it cannot be a repeat.
                    case 'Z' or 'z':
                        throw new InvalidDataException($"SVG: nach 'Z' stehen in '{Shorten(d)}' Zahlen ohne Befehl.");
                }
            }

            if (!hatUmriss && befehl is not ('M' or 'm'))
            {
                throw new InvalidDataException($"SVG: die Pfaddaten '{Shorten(d)}' beginnen nicht mit 'M'.");
            }

            // A lower-case letter means coordinates relative to the pen.
            var relativ = char.IsLower(befehl);
            // Both flags reset on every pass; only C/S set warKurve and only Q/T set
            // warQuadratisch.
            var warKurve = false;
            var warQuadratisch = false;

            switch (char.ToUpperInvariant(befehl))
            {
                case 'M':
                    {
                        // A relative m that opens the data is read as absolute because hatUmriss
                        // is still false; with the pen at 0,0 the result is the same.
                        var (mx, my) = LesePunkt(ref scanner, x0, y0, relativ && hatUmriss, "M");
                        segmente.Add(SvgPathSegment.Move(mx, my));
                        // The moveto point is also where a later Z returns the pen.
                        x0 = umkehrX = mx;
                        y0 = umkehrY = my;
                        hatUmriss = true;
                        break;
                    }

                case 'L':
                    {
                        var (lx, ly) = LesePunkt(ref scanner, x0, y0, relativ, "L");
                        segmente.Add(SvgPathSegment.Line(lx, ly));
                        x0 = lx;
                        y0 = ly;
                        break;
                    }

                case 'H':
                    {
                        // H keeps y. A relative H adds x0, so pen x 5 and 'h 3' give x 8.
                        var wert = scanner.ReadNumberOrThrow("H") + (relativ ? x0 : 0);
                        segmente.Add(SvgPathSegment.Line(wert, y0));
                        x0 = wert;
                        break;
                    }

                case 'V':
                    {
                        var wert = scanner.ReadNumberOrThrow("V") + (relativ ? y0 : 0);
                        segmente.Add(SvgPathSegment.Line(x0, wert));
                        y0 = wert;
                        break;
                    }

                case 'C':
                    {
                        // All three points of a relative C are measured from the same pen, which
                        // moves only after the end point is read.
                        var (c1x, c1y) = LesePunkt(ref scanner, x0, y0, relativ, "C");
                        var (c2x, c2y) = LesePunkt(ref scanner, x0, y0, relativ, "C");
                        var (ex, ey) = LesePunkt(ref scanner, x0, y0, relativ, "C");
                        segmente.Add(SvgPathSegment.Curve(c1x, c1y, c2x, c2y, ex, ey));
                        // Kept so that a following S can mirror it.
                        letzteKontrollX = c2x;
                        letzteKontrollY = c2y;
                        x0 = ex;
                        y0 = ey;
                        warKurve = true;
                        break;
                    }

                case 'S':
                    {
                        double c1x, c1y;
                        // Mirrors the last second control point through the pen, so pen (10,10)
                        // and last point (8,6) give (12,14). Without a preceding C or S, the first
                        // control point is the pen itself.
                        if (letztesC)
                        {
                            c1x = 2 * x0 - letzteKontrollX;
                            c1y = 2 * y0 - letzteKontrollY;
                        }
                        else
                        {
                            c1x = x0;
                            c1y = y0;
                        }

                        var (c2x, c2y) = LesePunkt(ref scanner, x0, y0, relativ, "S");
                        var (ex, ey) = LesePunkt(ref scanner, x0, y0, relativ, "S");
                        segmente.Add(SvgPathSegment.Curve(c1x, c1y, c2x, c2y, ex, ey));
                        letzteKontrollX = c2x;
                        letzteKontrollY = c2y;
                        x0 = ex;
                        y0 = ey;
                        warKurve = true;
                        break;
                    }

                case 'Q':
                    {
                        // Quadratische Kurve P0 Q P2 als kubische,
                        // exakte Umrechnung: C1 = P0 + 2/3·(Q−P0),
                        // C2 = P2 + 2/3·(Q−P2).
                        var (qx, qy) = LesePunkt(ref scanner, x0, y0, relativ, "Q");
                        var (ex, ey) = LesePunkt(ref scanner, x0, y0, relativ, "Q");
                        // Example: P0 (0,0), Q (3,3), P2 (6,0) give C1 (2,2) and C2 (4,2).
                        segmente.Add(QuadratischZuKubisch(x0, y0, qx, qy, ex, ey));
                        letzterQuadrKontrollX = qx;
                        letzterQuadrKontrollY = qy;
                        x0 = ex;
                        y0 = ey;
                        warQuadratisch = true;
                        break;
                    }

                case 'T':
                    {
                        // Der Kontrollpunkt ist die *Spiegelung des
                        // letzten Q-Kontrollpunkts am Stift*; folgt T
                        // nicht auf Q oder T, ist er der Stift selbst
                        // (SVG 1.1, §8.3.7).
                        double qx, qy;
                        if (letztesQ)
                        {
                            qx = 2 * x0 - letzterQuadrKontrollX;
                            qy = 2 * y0 - letzterQuadrKontrollY;
                        }
                        else
                        {
                            qx = x0;
                            qy = y0;
                        }

                        var (ex, ey) = LesePunkt(ref scanner, x0, y0, relativ, "T");
                        segmente.Add(QuadratischZuKubisch(x0, y0, qx, qy, ex, ey));
                        // Stores the mirrored point, so a chain of T commands keeps mirroring the
                        // last computed control point.
                        letzterQuadrKontrollX = qx;
                        letzterQuadrKontrollY = qy;
                        x0 = ex;
                        y0 = ey;
                        warQuadratisch = true;
                        break;
                    }

                case 'A':
                    {
                        // Radii and rotation are never relative; only the end point is.
                        var rx = scanner.ReadNumberOrThrow("A");
                        var ry = scanner.ReadNumberOrThrow("A");
                        var xAchsenwinkel = scanner.ReadNumberOrThrow("A");
                        var grossBogen = LeseFlag(ref scanner);
                        var sweep = LeseFlag(ref scanner);
                        var (ex, ey) = LesePunkt(ref scanner, x0, y0, relativ, "A");
                        // AppendTo writes however many segments the arc needs straight into the
                        // list, and the arc leaves letztesC and letztesQ false.
                        SvgArc.AppendTo(x0, y0, rx, ry, xAchsenwinkel, grossBogen, sweep, ex, ey, segmente);
                        x0 = ex;
                        y0 = ey;
                        break;
                    }

                case 'Z':
                    // The pen jumps back to the subpath start, so the next relative command
                    // measures from there.
                    segmente.Add(SvgPathSegment.ClosePath);
                    x0 = umkehrX;
                    y0 = umkehrY;
                    break;

                default:
                    throw new InvalidDataException($"SVG: '{befehl}' ist kein Pfadbefehl (in '{Shorten(d)}').");
            }

            letztesC = warKurve;
            letztesQ = warQuadratisch;

            // Checked after each command, so an arc adding several segments can pass the limit
            // before this throws; a maxSegments of 0 throws on the first segment.
            if (segmente.Count > maxSegments)
            {
                throw new InvalidDataException($"SVG: die Pfaddaten haben mehr als {maxSegments} Segmente — das ueberschreitet die eingestellte Grenze.");
            }
        }

        return segmente;
    }

    /// <summary>
    /// Exact degree elevation: each cubic control point lies two thirds of the way from its end
    /// point towards the quadratic control point.
    /// </summary>
    private static SvgPathSegment QuadratischZuKubisch(double x0, double y0, double qx, double qy, double x, double y)
    {
        const double Faktor = 2.0 / 3.0;
        return SvgPathSegment.Curve(
            x0 + Faktor * (qx - x0), y0 + Faktor * (qy - y0),
            x + Faktor * (qx - x), y + Faktor * (qy - y),
            x, y);
    }

    private static (double X, double Y) LesePunkt(ref SvgNumberScanner scanner, double aktuellX, double aktuellY, bool relativ, string befehl)
    {
        var x = scanner.ReadNumberOrThrow(befehl);
        var y = scanner.ReadNumberOrThrow(befehl);
        // Relative pairs are offsets from the pen passed in, not from the previous pair.
        return relativ ? (aktuellX + x, aktuellY + y) : (x, y);
    }

    private static bool LeseFlag(ref SvgNumberScanner scanner)
    {
        // Takes exactly one character per flag, the same way a command letter is taken.
        var wert = scanner.PeekNonSeparator();
        if (wert is not ('0' or '1'))
        {
            throw new InvalidDataException($"SVG: '{wert}' ist kein gueltiges Bogen-Flag (erlaubt sind nur 0 und 1).");
        }

        scanner.Advance();
        return wert == '1';
    }

    /// <summary>
    /// Keeps error messages short: data longer than 60 characters is cut to its first 60 plus an
    /// ellipsis.
    /// </summary>
    private static string Shorten(string text)
        => text.Length > 60 ? text[..60] + "…" : text;
}
