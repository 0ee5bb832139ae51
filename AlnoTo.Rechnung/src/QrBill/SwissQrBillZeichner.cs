/*
 * Renders a prepared Swiss QR bill payment part as vector drawing calls on an IZeichenflaeche.
 * Zeichne is the single entry point. It optionally strokes the dashed separation lines and
 * scissors, then draws the QR symbol with its white background, dark modules and Swiss cross, then
 * the corner marks of every blank field, then each non-empty text line. Payment-part positions are
 * millimetres converted to points by Pt and added to the caller's (x, y). The line, scissors,
 * frame and QR helpers wrap their colour, width and dash changes in Save/Restore so the changes
 * stay local, while text passes its colour straight to DrawText.
 */
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace AlnoTo.Rechnung.QrBill;

/// <summary>
/// Zeichnet einen bereits aufgebauten Zahlteil <em>nativ</em> in eine Zeichenfläche – Vektoren statt
/// Rasterbild: der QR-Code wird als schwarze Module ausgegeben, der Text in Helvetica, die Gestrichelung
/// der Trennlinien direkt als Dash-Pattern.
/// </summary>
public static class SwissQrBillZeichner
{
    /// <summary>
    /// One-component colour values shared by every drawing call: 0 for black here, 1 for white
    /// below.
    /// </summary>
    private static readonly double[] _schwarz = [0.0];
    private static readonly double[] _weiss = [1.0];

    /// <summary>Zeichnet <paramref name="teil"/> in <paramref name="flaeche"/>, ihre linke obere Ecke bei (<paramref name="x"/>; <paramref name="y"/>).</summary>
    public static void Zeichne(IZeichenflaeche flaeche, SwissQrBillPaymentPart teil, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(flaeche);
        ArgumentNullException.ThrowIfNull(teil);
        // A non-finite origin draws nothing and returns quietly instead of throwing.
        if (!double.IsFinite(x) || !double.IsFinite(y))
            return;
        // Lines are drawn first, so the QR code and text that follow paint over them.
        if (teil.Options.DrawSeparationLines)
            ZeichneLinien(flaeche, teil, x, y);
        ZeichneQr(flaeche, teil, x + Pt(teil.QrCodeX), y + Pt(teil.QrCodeY));
        foreach (SwissQrBillBlankField adressfeld in teil.BlankFields)
            ZeichneAdressrahmen(flaeche, x + Pt(adressfeld.X), y + Pt(adressfeld.Y), Pt(adressfeld.Width), Pt(adressfeld.Height));
        foreach (SwissQrBillTextLine zeile in teil.TextLines)
        {
            if (zeile.Text.Length == 0)
                continue;
            StandardFont schrift = zeile.IsBold ? StandardFont.HelveticaBold : StandardFont.Helvetica;
            double vx = x + Pt(zeile.X);
            if (zeile.IsRightAligned)
                vx -= Standard14Fonts.Measure(schrift, zeile.Text, zeile.FontSize);
            flaeche.DrawText(zeile.Text, vx, y + Pt(zeile.Y), schrift, zeile.FontSize, _schwarz);
        }
    }

    private static double Pt(double millimeter) => SwissQrBillMetrics.ToPoints(millimeter);

    // Trennlinien gestrichelt [2 2] mit Strichstärke 0,5; optional die Schere auf der waagrechten Linie.
    private static void ZeichneLinien(IZeichenflaeche flaeche, SwissQrBillPaymentPart teil, double x, double y)
    {
        double breite = Pt(210.0);
        double hoehe = Pt(105.0);
        // The vertical separator sits 62 mm from the left edge and spans the full 105 mm height.
        // The horizontal line runs the full 210 mm width at y + hoehe.
        double trennX = x + Pt(62.0); // Senkrechte Trennung
        flaeche.Save();
        // A pattern of 2 units dash and 2 units gap with phase 0. Restore afterwards keeps the
        // dash from leaking into later drawing.
        flaeche.SetStrokeColor(_schwarz).SetLineWidth(0.5).SetDashPattern([2, 2], 0);
        flaeche.MoveTo(x, y + hoehe).LineTo(x + breite, y + hoehe);
        flaeche.MoveTo(trennX, y).LineTo(trennX, y + hoehe);
        flaeche.StrokePath();
        flaeche.Restore();
        // Reached only when DrawSeparationLines is also set. The scissors are centred 30 mm along
        // the horizontal line.
        if (teil.Options.DrawScissors)
            ZeichneSchere(flaeche, x + Pt(30.0), y + hoehe);
    }

    private static void ZeichneSchere(IZeichenflaeche flaeche, double xMitte, double yMitte)
    {
        flaeche.Save();
        // An empty dash array forces solid strokes whatever dash state the caller left active.
        flaeche.SetStrokeColor(_schwarz).SetLineWidth(0.6)
            .SetDashPattern(Array.Empty<double>(), 0);
        // Two blades, each 14 pt long and 5.2 pt tall, crossing at the centre point.
        flaeche.MoveTo(xMitte - 7.0, yMitte + 2.6).LineTo(xMitte + 7.0, yMitte - 2.6);
        flaeche.MoveTo(xMitte - 7.0, yMitte - 2.6).LineTo(xMitte + 7.0, yMitte + 2.6);
        flaeche.StrokePath();
        // Each finger ring is stroked as its own path, centred on the left end of one blade with
        // radius 1.5.
        ZeichneKreis(flaeche, xMitte - 7.0, yMitte + 2.6, 1.5);
        flaeche.StrokePath();
        ZeichneKreis(flaeche, xMitte - 7.0, yMitte - 2.6, 1.5);
        flaeche.StrokePath();
        flaeche.Restore();
    }

    /// <summary>
    /// Spur eines Kreises als vier 90-Bogen (Kappa-Approximation); der Pfad wird nicht gefüllt und nicht umrahmt –
    /// der Aufrufer stellt Farbe und Strichbreite ein und entscheidet.
    /// </summary>
    private static void ZeichneKreis(IZeichenflaeche flaeche, double xMitte, double yMitte, double radius)
    {
        // Kappa-Approximation auf einen Viertelkreis: ein Bogen pro Quadrant.
        flaeche.MoveTo(xMitte + radius, yMitte);
        // 0.5522847498307936 is the usual Bézier circle constant 4/3·(√2−1). Each CurveTo is one
        // quarter arc, going counterclockwise from (r,0) through (0,r), (−r,0) and (0,−r) back to
        // the start.
        flaeche.CurveTo(xMitte + radius, yMitte + radius * 0.5522847498307936,
            xMitte + radius * 0.5522847498307936, yMitte + radius,
            xMitte, yMitte + radius);
        flaeche.CurveTo(xMitte - radius * 0.5522847498307936, yMitte + radius,
            xMitte - radius, yMitte + radius * 0.5522847498307936,
            xMitte - radius, yMitte);
        flaeche.CurveTo(xMitte - radius, yMitte - radius * 0.5522847498307936,
            xMitte - radius * 0.5522847498307936, yMitte - radius,
            xMitte, yMitte - radius);
        flaeche.CurveTo(xMitte + radius * 0.5522847498307936, yMitte - radius,
            xMitte + radius, yMitte - radius * 0.5522847498307936,
            xMitte + radius, yMitte);
    }

    // Adressfelder: vier Eckwinkel von 3 mm, bei kleinen Feldern auf halbe Breite/Höhe gekürzt.
    private static void ZeichneAdressrahmen(IZeichenflaeche flaeche, double x, double y, double breite, double hoehe)
    {
        double marker = Pt(3.0);
        // Marks are capped at half the width and half the height so opposite corners never
        // overlap. In a field 4 mm wide, the horizontal legs shrink to 2 mm and meet in the
        // middle.
        double radius = Math.Min(marker, breite / 2.0);
        double oberhalb = Math.Min(marker, hoehe / 2.0);
        double x2 = x + breite;
        double y2 = y + hoehe;
        flaeche.Save();
        flaeche.SetStrokeColor(_schwarz).SetLineWidth(0.75).SetDashPattern(Array.Empty<double>(), 0);
        // Each corner is one L: a vertical leg then a horizontal leg. All four go into one path
        // stroked once.
        flaeche.MoveTo(x, y + oberhalb).LineTo(x, y).LineTo(x + radius, y);
        flaeche.MoveTo(x2 - radius, y).LineTo(x2, y).LineTo(x2, y + oberhalb);
        flaeche.MoveTo(x2, y2 - oberhalb).LineTo(x2, y2).LineTo(x2 - radius, y2);
        flaeche.MoveTo(x + radius, y2).LineTo(x, y2).LineTo(x, y2 - oberhalb);
        flaeche.StrokePath();
        flaeche.Restore();
    }

    // QR-Code: dunkle Module als Rechtecke ausgegeben, darüber das Schweizerkreuz.
    private static void ZeichneQr(IZeichenflaeche flaeche, SwissQrBillPaymentPart teil, double x, double y)
    {
        BarcodeSymbol symbol = BarcodeSymbol.FromQr(teil.QrCode);
        // Scales modules so the whole symbol is 46 mm wide. A 46-module symbol gets a module of 1
        // mm in points.
        double modul = Pt(46.0) / symbol.Width;
        double oben = y + symbol.Height * modul; // PDF-y ist von unten gezählt, das Symbol von oben
        flaeche.Save();
        // Heller Untergrund unter dem ganzen Symbol.
        flaeche.SetFillColor(_weiss);
        // The white background is filled before the modules, so light modules show white over
        // anything beneath.
        ZeichneRechteck(flaeche, x, y, symbol.Width * modul, symbol.Height * modul);
        flaeche.FillPath();
        // Dunkle Module, zu Rechtecken zusammengefasst.
        flaeche.SetFillColor(_schwarz);
        // All merged rectangles are appended to one path and filled with a single FillPath.
        foreach (BarcodeRectangle rechteck in BarcodeGeometry.MergeDarkModules(symbol))
        {
            // Module rows count downward from oben, so a rectangle's bottom edge is oben − (Y +
            // Height)·modul.
            double xu = oben - rechteck.Y * modul;
            ZeichneRechteck(flaeche, x + rechteck.X * modul, xu - rechteck.Height * modul, rechteck.Width * modul, rechteck.Height * modul);
        }
        flaeche.FillPath();
        // Cross geometry is scaled to the symbol's width, with offsets measured from the symbol's
        // origin (x, y).
        SwissCrossGeometry swissCross = SwissCrossGeometry.ForSymbol(symbol.Width * modul);
        double kreuzX = x + swissCross.Offset;
        double kreuzY = y + swissCross.Offset;
        flaeche.SetFillColor(_weiss);
        // The layers run white square, then inset black square, then two white arms. The crossing
        // arms leave a white cross on black.
        ZeichneRechteck(flaeche, kreuzX, kreuzY, swissCross.Size, swissCross.Size);
        flaeche.FillPath();
        flaeche.SetFillColor(_schwarz);
        ZeichneRechteck(flaeche, kreuzX + swissCross.BlackSquareOffset, kreuzY + swissCross.BlackSquareOffset,
            swissCross.BlackSquareSize, swissCross.BlackSquareSize);
        flaeche.FillPath();
        flaeche.SetFillColor(_weiss);
        ZeichneRechteck(flaeche, kreuzX + swissCross.ArmOffsetAcross, kreuzY + swissCross.ArmOffsetAlong, swissCross.ArmWidth, swissCross.ArmLength);
        ZeichneRechteck(flaeche, kreuzX + swissCross.ArmOffsetAlong, kreuzY + swissCross.ArmOffsetAcross, swissCross.ArmLength, swissCross.ArmWidth);
        flaeche.FillPath();
        flaeche.Restore();
    }

    private static void ZeichneRechteck(IZeichenflaeche flaeche, double x, double y, double breite, double hoehe) =>
        flaeche.AppendRectangle(x, y, breite, hoehe);
}
