using System;
using System.IO;
using Grafik = AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Die Abbildung vom Benutzerraum der Datei auf die Zielflaeche in Punkten, abgeleitet aus dem
/// Wurzelelement: <c>width</c>/<c>height</c> geben die Groesse, <c>viewBox</c> nennt einen
/// Ausschnitt, <c>preserveAspectRatio</c> richtet ihn aus.
/// </summary>
/// <remarks>
/// Mit <c>viewBox</c> wird der Ausschnitt in die Flaeche eingepasst; <c>preserveAspectRatio</c>
/// waehlt die Ausrichtung. <c>meet</c> nimmt den kleineren, <c>slice</c> den groesseren Massstab,
/// <c>none</c> skaliert beide Achsen getrennt. Die y-Achse wird gespiegelt, der Ursprung liegt
/// unten links. Gibt die Datei weder Groesse noch <c>viewBox</c>, ist ihre Groesse ungeklaert und
/// der Ladevorgang bricht ab.
/// </remarks>
public readonly record struct SvgViewport(
    SvgMatrix Matrix,
    double    BBoxX0, double BBoxY0, double BBoxX1, double BBoxY1)
{
    private enum Alignment
    {
        None,
        MinMin, MidMin, MaxMin,
        MinMid, MidMid, MaxMid,
        MinMax, MidMax, MaxMax,
    }

    /// <summary>
    /// <paramref name="widthPoints"/>/<paramref name="heightPoints"/>: die Groesse der Zielflaeche
    /// in Punkten. <paramref name="viewBox"/> und <paramref name="preserveAspectRatio"/> duerfen
    /// <c>null</c>/leer sein — ohne <paramref name="viewBox"/> entspricht eine Benutzereinheit
    /// <c>SvgLength.UserUnitsToPoints(1)</c> Punkten.
    /// </summary>
    public static SvgViewport Create(
        double widthPoints, double heightPoints,
        double[] viewBox, string preserveAspectRatio)
    {
        double viewWidth, viewHeight, minX, minY;
        double scaleX, scaleY;
        Alignment align;
        bool slice;

        // Without a viewBox, user units map to points at a fixed rate and the y-axis is flipped.
        // User y 0 lands on heightPoints (the top edge), and user y heightUser lands on 0. The box
        // covers the whole area in user units.
        if (viewBox is null)
        {
            var pointsPerUnit = SvgLength.UserUnitsToPoints(1.0);
            var widthUser  = widthPoints  / pointsPerUnit;
            var heightUser = heightPoints / pointsPerUnit;
            var matrix = new SvgMatrix(pointsPerUnit, 0, 0, -pointsPerUnit, 0, heightPoints);
            return new SvgViewport(matrix, 0, 0, widthUser, heightUser);
        }

        minX  = viewBox[0];
        minY  = viewBox[1];
        viewWidth  = viewBox[2];
        viewHeight = viewBox[3];
        // Zero and negative sizes are rejected, which also keeps the divisions below finite. A NaN
        // passes here and is caught by the finiteness check further down.
        if (viewWidth <= 0 || viewHeight <= 0)
            throw new InvalidDataException("SVG: die 'viewBox' hat keine positive Breite/Hoehe.");

        (align, slice) = ParsePreserveAspectRatio(preserveAspectRatio);
        scaleX = widthPoints  / viewWidth;
        scaleY = heightPoints / viewHeight;
        if (align != Alignment.None)
        {       // 'meet' nimmt den kleineren Wert, 'slice' den groesseren:
            // Example: a 200×100 pt area with viewBox 0 0 100 100 gives scaleX 2 and scaleY 1.
            // meet uses 1 so the whole box fits; slice uses 2 so the area is filled and the box is
            // cropped.
            var equal = slice ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
            scaleX = equal;
            scaleY = equal;
        }
        // The surplus is the area left over at the chosen scale, and with slice it is negative. In
        // the example above, meet leaves 100 pt horizontally, and xMid puts 50 pt on each side.
        var offsetX = AlignOffset(widthPoints  - viewWidth  * scaleX, align, horizontal: true);
        var offsetY = AlignOffset(heightPoints - viewHeight * scaleY, align, horizontal: false);

        // Benutzerraum → Seite: x' = offsetX + (x − minX)·sx, y' = H − offsetY − (y − minY)·sy.
        var result = new SvgMatrix(scaleX, 0, 0, -scaleY,
                                   offsetX - minX * scaleX,
                                   heightPoints - offsetY + minY * scaleY);
        // The box is the target area mapped back into user space: larger than the viewBox with
        // meet, smaller with slice. The y flip swaps the corners, hence Min and Max.
        if (!result.IsFinite || !result.TryInvert(out var inverse))
            throw new InvalidDataException(
                "SVG: aus 'width'/'height'/'viewBox' ergibt sich keine brauchbare Abbildung.");
        (var bx0, var by0) = inverse.Apply(0,           0);
        (var bx1, var by1) = inverse.Apply(widthPoints, heightPoints);
        return new SvgViewport(result, Math.Min(bx0, bx1), Math.Min(by0, by1),
                               Math.Max(bx0, bx1), Math.Max(by0, by1));
    }

    /// <summary>
    /// Null or blank means xMidYMid meet. A leading "defer" is dropped, and "defer" alone is also
    /// the default. Only the exact word "slice" after the alignment selects slice; anything else
    /// there counts as meet. Matching is case-sensitive.
    /// </summary>
    private static (Alignment Align, bool Slice) ParsePreserveAspectRatio(string value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return (Alignment.MidMid, false);

        var parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var index = parts.Length > 0 && parts[0].Equals("defer", StringComparison.Ordinal) ? 1 : 0;
        if (index >= parts.Length) return (Alignment.MidMid, false);

        var align = parts[index] switch
        {
            "none"     => Alignment.None,
            "xMinYMin" => Alignment.MinMin,
            "xMidYMin" => Alignment.MidMin,
            "xMaxYMin" => Alignment.MaxMin,
            "xMinYMid" => Alignment.MinMid,
            "xMidYMid" => Alignment.MidMid,
            "xMaxYMid" => Alignment.MaxMid,
            "xMinYMax" => Alignment.MinMax,
            "xMidYMax" => Alignment.MidMax,
            "xMaxYMax" => Alignment.MaxMax,
            _ => throw new InvalidDataException(
                $"SVG: '{parts[index]}' ist keine gueltige Ausrichtung in 'preserveAspectRatio'."),
        };
        var slice = index + 1 < parts.Length
                    && parts[index + 1].Equals("slice", StringComparison.Ordinal);
        return (align, slice);
    }

    private static double AlignOffset(double surplus, Alignment align, bool horizontal)
    {
        if (align == Alignment.None)
            return 0;
        // In the formula in Create, vertical offsets are measured down from the top edge, so YMin
        // aligns to the top of the area.
        var min = horizontal
                  ? align is Alignment.MinMin or Alignment.MinMid or Alignment.MinMax
                  : align is Alignment.MinMin or Alignment.MidMin or Alignment.MaxMin;
        var mid = horizontal
                  ? align is Alignment.MidMin or Alignment.MidMid or Alignment.MidMax
                  : align is Alignment.MinMid or Alignment.MidMid or Alignment.MaxMid;
        // Min puts nothing before the content, Mid half the surplus, Max all of it.
        if (mid) return surplus / 2;
        return min ? 0 : surplus;
    }

    /// <summary>
    /// Die Groesse in Punkten: <c>width</c>/<c>height</c>, wo vorhanden, sonst ergaenzt aus dem
    /// Seitenverhaeltnis der <c>viewBox</c> oder deren Groesse. Gibt die Datei weder Groesse noch
    /// <c>viewBox</c>, ist ihre Groesse ungeklaert; der Ladevorgang bricht ab.
    /// </summary>
    public static (double WidthPoints, double HeightPoints) NaturalSize(
        SvgElement root, double[] viewBox)
    {
        var widthText  = root.Attribute("width");
        var heightText = root.Attribute("height");
        // Prozentwerte (<c>width="100%"</c>) gelten nicht als absolute Groessenangabe.
        var widthIsAbsoluteLength = !string.IsNullOrWhiteSpace(widthText) && !widthText.TrimEnd().EndsWith('%');
        var heightIsAbsoluteLength = !string.IsNullOrWhiteSpace(heightText) && !heightText.TrimEnd().EndsWith('%');
        double widthUser;
        double heightUser;
        if (widthIsAbsoluteLength && heightIsAbsoluteLength)
        {
            widthUser  = SvgLength.ParseUserUnits(widthText,  0);
            heightUser = SvgLength.ParseUserUnits(heightText, 0);
        }
        else if (viewBox is not null)
        {
            // This is height per unit of width. For example, viewBox 0 0 400 300 gives 0.75, so
            // width="200" yields a height of 150.
            var ratio = viewBox[3] / viewBox[2];
            if (widthIsAbsoluteLength)
            {
                widthUser  = SvgLength.ParseUserUnits(widthText, 0);
                heightUser = widthUser * ratio;
            }
            else if (heightIsAbsoluteLength)
            {
                heightUser = SvgLength.ParseUserUnits(heightText, 0);
                widthUser  = ratio == 0 ? 0 : heightUser / ratio;
            }
            else { widthUser = viewBox[2]; heightUser = viewBox[3]; }
        }
        else
        {
            throw new InvalidDataException(
                "SVG: die Datei nennt weder 'width'/'height' noch eine 'viewBox' — ihre "
              + "Groesse steht damit nicht fest. Eine angenommene Groesse waere eine "
              + "stille Falschaussage ueber das Bild.");
        }

        // NaN needs its own test because it fails every comparison. A zero viewBox width or height
        // makes the ratio infinite, NaN or zero, and the result is rejected here.
        if (widthUser <= 0 || heightUser <= 0 || double.IsNaN(widthUser) || double.IsInfinity(widthUser)
            || double.IsNaN(heightUser) || double.IsInfinity(heightUser))
            throw new InvalidDataException("SVG: die Groesse der Datei ist nicht positiv.");

        // All checks are done in user units; only the result is converted to points.
        return (SvgLength.UserUnitsToPoints(widthUser), SvgLength.UserUnitsToPoints(heightUser));
    }

    /// <summary>
    /// Liest <c>viewBox="min-x min-y width height"</c>. Leeres Feld → <c>null</c>.
    /// </summary>
    /// <exception cref="InvalidDataException">das Feld ist kaputt.</exception>
    public static double[] ParseViewBox(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var scanner   = new Grafik.SvgNumberScanner(value.AsSpan());
        var viewBox = new double[4];
        // Exactly four numbers are required. Positive width and height are checked in Create, not
        // here.
        for (var i = 0; i < 4; i++)
        if (!scanner.TryReadNumber(out viewBox[i]))
            throw new InvalidDataException($"SVG: 'viewBox=\"{value}\"' braucht vier Zahlen.");
        if (!scanner.AtEnd)
            throw new InvalidDataException($"SVG: 'viewBox=\"{value}\"' hat mehr als vier Zahlen.");

        return viewBox;
    }
}
