/*
 * Checks that BarcodePngWriter sizes its image in whole pixels per module, and that it rejects
 * resolutions that are zero, negative or infinite.
 */
using System.Buffers.Binary;
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;

namespace AlnoTo.Layout.Barcode.Tests;

public class BarcodePngWriterTests
{
    [Fact]
    public void Write_GivesAPngOfWholeModules()
    {
        var symbol = BarcodeSource.Create(BarcodeSymbology.Qr, "HELLO").Encode();
        // 1 pt at 300 dpi is 4.17 pixels, rounded to 4 per module.
        var options = new BarcodeRenderOptions { Unit = LengthUnit.Points, ModuleSize = 1 };

        var png = BarcodePngWriter.Write(symbol, options, 300);

        // A PNG starts with an 8-byte signature. The IHDR chunk follows with its 4-byte length,
        // then its type at offset 12, then width at 16 and height at 20 as big-endian 32-bit
        // integers.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
        // The expected width in pixels is the module count across, quiet zones included, times 4
        // pixels each.
        var side = (symbol.Width + 2 * symbol.QuietZoneModules) * 4;
        Assert.Equal(side, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal((symbol.Height + 2 * symbol.QuietZoneModules) * 4, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    [Theory]
    [InlineData(0.0)]
    [InlineData(-72.0)]
    [InlineData(double.PositiveInfinity)]
    public void Write_RejectsABadResolution(double dpi)
    {
        var symbol = BarcodeSource.Create(BarcodeSymbology.Qr, "A").Encode();

        Assert.Throws<ArgumentOutOfRangeException>(() =>
            BarcodePngWriter.Write(symbol, new BarcodeRenderOptions { ModuleSize = 1 }, dpi));
    }
}
