/*
 * Draws symbols onto a recording canvas and inspects the recorded path and text commands. Square
 * modules become merged rectangles and round ones become discs, marks are laid over a QR symbol,
 * and captions are positioned. The PlacedBarcode result reports contrast and inversion. The last
 * test covers the global observer list that Zeichne notifies.
 */
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;

namespace AlnoTo.Layout.Barcode.Tests;

public class BarcodeZeichnerTests
{
    private static BarcodeRenderOptions Points(double module) => new() { Unit = LengthUnit.Points, ModuleSize = module };

    private static List<SzenenBefehl> Draw(BarcodeSymbol symbol, BarcodeRenderOptions options, out PlacedBarcode placed)
    {
        var canvas = new AufzeichnendeZeichenflaeche();
        // Drawing at origin (0, 0) makes the recorded coordinates relative to the barcode's own
        // corner.
        placed = BarcodeZeichner.Zeichne(canvas, symbol, options, 0, 0);
        return canvas.Szene.Befehle.ToList();
    }

    [Fact]
    public void Zeichne_SquareModules_FillsMergedRectanglesFromTheTop()
    {
        // One dark module in the top-left corner of a 2 x 2 matrix.
        var symbol = BarcodeSymbol.FromModules(new bool[,] { { true, false }, { false, false } }, 1);
        var options = Points(10);
        // With no background, the only path left is the dark module, and the result reports a
        // transparent background.
        options.Background = null;

        var commands = Draw(symbol, options, out var placed);

        // A rectangle is appended as MoveTo to its lower-left corner, three LineTo and ClosePath.
        Assert.Single(commands, c => c.Befehl == "ClosePath");
        var start = Assert.Single(commands, c => c.Befehl == "MoveTo");
        // With a 1-module quiet zone and 10 pt modules the box is 40 pt square. The top-left
        // module's lower-left corner is one quiet zone in, at x 10, and at y 40 − 10 − 10 = 20
        // from the bottom.
        Assert.Equal(new object[] { 10.0, 20.0 }, start.Argumente);
        Assert.Equal(40.0, placed.Width);
        Assert.True(placed.HasTransparentBackground);
    }

    [Fact]
    public void Zeichne_RoundModules_DrawsOneDiscPerDarkModule()
    {
        var symbol = BarcodeSource.Create(BarcodeSymbology.Qr, "A").Encode();
        // Counts every dark module in the matrix.
        var dark = Enumerable.Range(0, symbol.Width).Sum(x => Enumerable.Range(0, symbol.Height).Count(y => symbol.IsDark(x, y)));
        var options = Points(1);
        options.ModuleShape = BarcodeModuleShape.Round;
        options.Background = null;

        var commands = Draw(symbol, options, out _);

        Assert.Equal(dark, commands.Count(c => c.Befehl == "MoveTo"));
        // Each disc is one MoveTo and four Bézier curves, one per quarter circle.
        Assert.Equal(4 * dark, commands.Count(c => c.Befehl == "CurveTo"));
    }

    [Fact]
    public void Zeichne_ReportsContrastAndInversion()
    {
        var symbol = BarcodeSource.Create(BarcodeSymbology.Qr, "A").Encode();
        var options = Points(1);
        options.Foreground = BarcodeColor.White;
        // White on black gives the full luminance difference of 1. The inversion alone is enough
        // to flag the barcode as questionable.
        options.Background = BarcodeColor.Black;

        Draw(symbol, options, out var placed);

        Assert.Equal(1.0, placed.Contrast, 9);
        Assert.True(placed.IsInverted);
        Assert.True(placed.IsQuestionable);
    }

    [Fact]
    public void Zeichne_SwissCrossAndCentreShape_AreDrawnOverTheModules()
    {
        var symbol = BarcodeSource.Create(BarcodeSymbology.Qr, "SWISS").Encode();
        var plain = Draw(symbol, Points(1), out _);
        var options = Points(1);
        options.SwissCross = true;
        options.CenterShape = BarcodeCenterShape.Circle;

        var marked = Draw(symbol, options, out _);

        // Cross: white square, black square, two arms; circle: white square plus one disc.
        Assert.Equal(plain.Count(c => c.Befehl == "ClosePath") + 5, marked.Count(c => c.Befehl == "ClosePath"));
        // Only the centre disc is curved, so its four curves are the only ones recorded.
        Assert.Equal(4, marked.Count(c => c.Befehl == "CurveTo"));
    }

    [Fact]
    public void Zeichne_LinearCaption_DrawsEachSegmentCentredOnItsModule()
    {
        var source = BarcodeSource.Create(BarcodeSymbology.Code39, "AB12");
        var options = Points(1);
        options.Caption = source.CreateCaption();

        var commands = Draw(source.Encode(), options, out _);

        var layout = BarcodeLayout.Compute(source.Encode(), options);
        var texts = commands.Where(c => c.Befehl == "DrawText").ToList();
        Assert.NotEmpty(texts);
        foreach (var (text, segment) in texts.Zip(options.Caption!.Segments!))
        {
            // Each segment is measured in Helvetica at 8 pt. It is expected to sit centred on
            // quiet zone plus its centre module, since 1 pt modules need no scaling.
            var width = Standard14Fonts.Measure(StandardFont.Helvetica, segment.Text, 8);
            Assert.Equal(segment.Text, text.Argumente[0]);
            Assert.Equal(layout.QuietZoneSize + segment.CenterModule - width / 2, (double)text.Argumente[1]!, 9);
            // The baseline is a 2 pt gap plus the 8 pt font size below the bottom edge, at y −10.
            Assert.Equal(-2.0 - 8.0, (double)text.Argumente[2]!, 9);
        }
    }

    [Fact]
    public void Zeichne_PlainCaptionAbove_IsCentredOverTheBox()
    {
        // A 1 × 1 symbol with no quiet zone and 10 pt modules is a 10 pt square.
        var symbol = BarcodeSymbol.FromModules(new bool[,] { { true } }, 0);
        var options = Points(10);
        options.Caption = new BarcodeCaption("X") { Placement = BarcodeCaptionPlacement.Above, Font = StandardFont.Courier, FontSize = 10 };

        var commands = Draw(symbol, options, out _);

        var text = Assert.Single(commands, c => c.Befehl == "DrawText");
        // Courier's X is 6 pt wide at 10 pt, so x = (10 − 6) / 2 = 2. The baseline sits 2 pt above
        // the top edge, at y 12.
        Assert.Equal(new object?[] { "X", 2.0, 12.0, StandardFont.Courier, 10.0 }, text.Argumente.Take(5));
    }

    [Fact]
    public void Melde_TellsEachObserverOnceForEveryBarcode()
    {
        // Observers are global, so this one counts only the barcodes drawn on its own canvas.
        var canvas = new AufzeichnendeZeichenflaeche();
        var calls = 0;
        Action<IZeichenflaeche, PlacedBarcode> observer = (flaeche, _) =>
        {
            // Zeichne calls are filtered by canvas, so barcodes drawn by other tests on other
            // canvases are not counted.
            if (ReferenceEquals(flaeche, canvas)) { calls++; }
        };
        BarcodeZeichner.Melde(observer);
        BarcodeZeichner.Melde(observer);

        BarcodeZeichner.Zeichne(canvas, BarcodeSymbol.FromModules(new bool[,] { { true } }, 0), Points(1), 0, 0);

        // Two registrations of the same delegate still give one call.
        Assert.Equal(1, calls);
    }
}
