/*
 * Draws a composed QR-bill payment part onto a drawing surface whose Y axis points down. Zeichne
 * is the only public entry point. It converts the payment part's millimetre positions through Mm
 * and offsets them by the given corner. It then paints, in a fixed order, the optional dashed
 * separation lines and scissors, the QR code with its cross, the corner marks of every blank
 * field, and finally the text lines. Each helper that changes colour, line width or dash pattern
 * wraps the change in Save/Restore, so none of it leaks into later steps or back to the caller.
 */
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace AlnoTo.Rechnung.QrBill;

/// <summary>
/// Ausführung eines bereits kompilierten <see cref="SwissQrBillPaymentPart"/> auf einem
/// Zeichenkanal. Der übergebene Kanal liegt im scroll-orientierten Raum (Y nach unten).
/// </summary>
public static class SwissQrBillZeichner
{
    /// <summary>
    /// Colours are one-component arrays. 0 is used for all dark ink, and 1 for the white
    /// backgrounds behind the QR code and its cross.
    /// </summary>
    private static readonly double[] Schwarz = [0];
    private static readonly double[] Weiss = [1];

    /// <summary>
    /// Zeichnet den Zahlschein an den angegebenen scroll-orientierten Millimeterkoordinaten.
    /// Die Bezugsecke ist oben links des ganzen Zahlscheins.
    /// </summary>
    /// <param name="x">Linke Ecke des Zahlscheins in scroll-orientierten Millimetern.</param>
    /// <param name="y">Obere Ecke des Zahlscheins in scroll-orientierten Millimetern.</param>
    public static void Zeichne(IZeichenflaeche flaeche, SwissQrBillPaymentPart teil, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(flaeche);
        ArgumentNullException.ThrowIfNull(teil);

        // Non-finite corner coordinates make the whole call a silent no-op rather than an
        // exception.
        if (!double.IsFinite(x) || !double.IsFinite(y))
            return;

        if (teil.Options.DrawSeparationLines)
            Trennlinien(flaeche, teil, x, y);

        QrCode(flaeche, teil, x + Mm(teil.QrCodeX), y + Mm(teil.QrCodeY));

        foreach (SwissQrBillBlankField feld in teil.BlankFields)
            Eckmarken(flaeche, x + Mm(feld.X), y + Mm(feld.Y), Mm(feld.Width), Mm(feld.Height));

        foreach (SwissQrBillTextLine zeile in teil.TextLines)
        {
            if (zeile.Text.Length == 0)
                continue;

            StandardFont schriftArt = zeile.IsBold ? StandardFont.HelveticaBold : StandardFont.Helvetica;
            double zeilenX = x + Mm(zeile.X);
            // A right-aligned line gives its right edge in X, so the measured text width at the
            // line's font and size is subtracted. A text 20 units wide at X = 52 mm starts 20
            // units left of Mm(52).
            if (zeile.IsRightAligned)
                zeilenX -= Standard14Fonts.Measure(schriftArt, zeile.Text, zeile.FontSize);

            flaeche.DrawText(zeile.Text, zeilenX, y + Mm(zeile.Y), schriftArt, zeile.FontSize, Schwarz);
        }
    }

    private static double Mm(double millimeter) => SwissQrBillMetrics.ToPoints(millimeter);

    private static void Trennlinien(IZeichenflaeche flaeche, SwissQrBillPaymentPart teil, double x, double y)
    {
        // The slip spans 210 by 105 mm. The horizontal line lies on its lower edge (y + hoehe,
        // since Y grows downward), and the vertical line at 62 mm spans the full height.
        double breite = Mm(210);
        double hoehe = Mm(105);
        double quittungTrennX = x + Mm(62);

        flaeche.Save();
        flaeche.SetStrokeColor(Schwarz).SetLineWidth(0.5).SetDashPattern([2, 2], 0);

        flaeche.MoveTo(x, y + hoehe).LineTo(x + breite, y + hoehe);
        flaeche.MoveTo(quittungTrennX, y).LineTo(quittungTrennX, y + hoehe);
        flaeche.StrokePath();

        flaeche.Restore();

        if (teil.Options.DrawScissors)
            Schere(flaeche, x + Mm(30), y + hoehe);
    }

    private static void Schere(IZeichenflaeche flaeche, double cx, double cy)
    {
        flaeche.Save();
        // The empty dash array forces a solid stroke whatever the current pattern is. The blade
        // offsets (±7, ±2.6) and the ring radius 1.5 are surface units, not millimetres passed
        // through Mm.
        flaeche.SetStrokeColor(Schwarz).SetLineWidth(0.6).SetDashPattern(Array.Empty<double>(), 0);
        flaeche.MoveTo(cx - 7, cy + 2.6).LineTo(cx + 7, cy - 2.6);
        flaeche.MoveTo(cx - 7, cy - 2.6).LineTo(cx + 7, cy + 2.6);
        flaeche.StrokePath();

        Kreis(flaeche, cx - 7, cy + 2.6, 1.5);
        flaeche.StrokePath();
        Kreis(flaeche, cx - 7, cy - 2.6, 1.5);
        flaeche.StrokePath();
        flaeche.Restore();
    }

    private static void Kreis(IZeichenflaeche flaeche, double cx, double cy, double r)
    {
        // This is the usual factor for approximating a quarter circle with one cubic Bézier curve.
        // For r = 1.5 the handles sit about 0.83 from each axis point.
        const double kappa = 0.5522847498307936;
        double k = r * kappa;
        flaeche.MoveTo(cx + r, cy);
        flaeche.CurveTo(cx + r, cy + k, cx + k, cy + r, cx, cy + r);
        flaeche.CurveTo(cx - k, cy + r, cx - r, cy + k, cx - r, cy);
        flaeche.CurveTo(cx - r, cy - k, cx - k, cy - r, cx, cy - r);
        flaeche.CurveTo(cx + k, cy - r, cx + r, cy - k, cx + r, cy);
    }

    private static void Rechteck(IZeichenflaeche flaeche, double x, double y, double breite, double hoehe)
        => flaeche.AppendRectangle(x, y, breite, hoehe);

    private static void QrCode(IZeichenflaeche flaeche, SwissQrBillPaymentPart teil, double links, double unten)
    {
        BarcodeSymbol symbol = BarcodeSymbol.FromQr(teil.QrCode);
        // The symbol is always scaled to 46 mm across, whatever its module count. A 25-module
        // symbol gets modules of Mm(46)/25, and its height uses the same size.
        double module = Mm(46) / symbol.Width;
        double symbolUnten = unten + symbol.Height * module;

        flaeche.Save();
        flaeche.SetFillColor(Weiss);
        Rechteck(flaeche, links, unten, symbol.Width * module, symbol.Height * module);
        flaeche.FillPath();
        flaeche.SetFillColor(Schwarz);

        foreach (BarcodeRectangle rechteck in BarcodeGeometry.MergeDarkModules(symbol))
        {
            // Rows are counted back from symbolUnten, the far edge of the symbol. A rectangle with
            // Y = 0 and Height = 1 spans from symbolUnten − module to symbolUnten.
            double rechteckOben = symbolUnten - rechteck.Y * module;
            double rechteckUnten = rechteckOben - rechteck.Height * module;
            Rechteck(flaeche,
                links + rechteck.X * module,
                rechteckUnten,
                rechteck.Width * module,
                rechteck.Height * module);
        }
        flaeche.FillPath();

        SwissCrossGeometry kreuz = SwissCrossGeometry.ForSymbol(symbol.Width * module);
        double kreuzLinks = links + kreuz.Offset;
        double kreuzUnten = unten + kreuz.Offset;

        // Order matters here: first the white square, then the black square inside it, then the
        // white arms on top. Swapping the steps would hide the arms or the border.
        flaeche.SetFillColor(Weiss);
        Rechteck(flaeche, kreuzLinks, kreuzUnten, kreuz.Size, kreuz.Size);
        flaeche.FillPath();

        flaeche.SetFillColor(Schwarz);
        Rechteck(flaeche,
            kreuzLinks + kreuz.BlackSquareOffset,
            kreuzUnten + kreuz.BlackSquareOffset,
            kreuz.BlackSquareSize,
            kreuz.BlackSquareSize);
        flaeche.FillPath();

        flaeche.SetFillColor(Weiss);
        Rechteck(flaeche,
            kreuzLinks + kreuz.ArmOffsetAcross,
            kreuzUnten + kreuz.ArmOffsetAlong,
            kreuz.ArmWidth,
            kreuz.ArmLength);
        Rechteck(flaeche,
            kreuzLinks + kreuz.ArmOffsetAlong,
            kreuzUnten + kreuz.ArmOffsetAcross,
            kreuz.ArmLength,
            kreuz.ArmWidth);
        flaeche.FillPath();

        flaeche.Restore();
    }

    private static void Eckmarken(IZeichenflaeche flaeche, double x, double y, double breite, double hoehe)
    {
        double laenge = Mm(3);
        // Marks are 3 mm long, but they are clamped to half the field size so that marks from
        // opposite corners meet at most in the middle. For example, a 4 mm wide field gets 2 mm
        // horizontal strokes.
        double horizontalLaenge = Math.Min(laenge, breite / 2);
        double vertikalLaenge = Math.Min(laenge, hoehe / 2);
        double rechts = x + breite;
        double unten = y + hoehe;

        flaeche.Save();
        flaeche.SetStrokeColor(Schwarz).SetLineWidth(0.75).SetDashPattern(Array.Empty<double>(), 0);

        flaeche.MoveTo(x, y + vertikalLaenge).LineTo(x, y).LineTo(x + horizontalLaenge, y);
        flaeche.MoveTo(rechts - horizontalLaenge, y).LineTo(rechts, y).LineTo(rechts, y + vertikalLaenge);
        flaeche.MoveTo(rechts, unten - vertikalLaenge).LineTo(rechts, unten).LineTo(rechts - horizontalLaenge, unten);
        flaeche.MoveTo(x + horizontalLaenge, unten).LineTo(x, unten).LineTo(x, unten - vertikalLaenge);

        flaeche.StrokePath();
        flaeche.Restore();
    }
}
