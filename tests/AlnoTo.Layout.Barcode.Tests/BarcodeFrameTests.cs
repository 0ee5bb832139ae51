/*
 * Tests BarcodeFrame as a layout frame. It takes its natural size when that fits and hands itself
 * on whole when it does not. A clone keeps the same source.
 */
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;

namespace AlnoTo.Layout.Barcode.Tests;

public class BarcodeFrameTests
{
    private static readonly BarcodeSource Source = BarcodeSource.Create(BarcodeSymbology.Qr, "HELLO");

    [Fact]
    public void Frame_FitsAndDrawsAtItsPosition()
    {
        var frame = new BarcodeFrame(Source, new BarcodeRenderOptions { Unit = LengthUnit.Points, ModuleSize = 2 });
        var natural = frame.NaturalSize;

        // Layout with exactly the natural size must fit without remainder.
        var result = frame.Layout(natural);
        var canvas = new AufzeichnendeZeichenflaeche();
        frame.X = 10;
        frame.Y = 30;
        // The drawing offsets add to the frame's position: X 10 + 5 gives 15, and Y 30 + 0 stays
        // 30 in the recorded NoteNamed call.
        frame.Draw(canvas, 5, 0);

        Assert.Equal(natural, result.PlacedSize);
        Assert.Null(result.Remainder);
        var noted = Assert.Single(canvas.Szene.Befehle, c => c.Befehl == "NoteNamed");
        Assert.Equal(new object?[] { null, PlacedObjectKind.Barcode, 15.0, 30.0, natural.Width, natural.Height }, noted.Argumente);
    }

    [Fact]
    public void Frame_TooLarge_PlacesNothingAndPassesItselfOn()
    {
        var frame = new BarcodeFrame(Source, new BarcodeRenderOptions { Unit = LengthUnit.Points, ModuleSize = 2 });

        // One point less than the natural width is enough to refuse placement, even with ample
        // height.
        var result = frame.Layout(new Size(frame.NaturalSize.Width - 1, 1000));

        Assert.Equal(new Size(0, 0), result.PlacedSize);
        var rest = Assert.IsType<BarcodeFrame>(result.Remainder);
        // The remainder carries the very same symbol object, not a newly encoded one.
        Assert.Same(frame.Symbol, rest.Symbol);
    }

    [Fact]
    public void Clone_KeepsTheSource()
    {
        var frame = new BarcodeFrame(Source, new BarcodeRenderOptions { ModuleSize = 1 });

        // A clone must reuse the source reference and report the same natural size.
        var copy = Assert.IsType<BarcodeFrame>(frame.Clone());

        Assert.Same(Source, copy.Source);
        Assert.Equal(frame.NaturalSize, copy.NaturalSize);
    }
}
