/*
 * Checks how BarcodeLayout.Compute turns render options into sizes in points. A size can come from
 * a module size or from a target width for the symbol, plus the quiet zone. The tests also cover
 * which option combinations it rejects.
 */
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;

namespace AlnoTo.Layout.Barcode.Tests;

public class BarcodeLayoutTests
{
    private static BarcodeSymbol Qr() => BarcodeSource.Create(BarcodeSymbology.Qr, "HELLO").Encode();

    [Fact]
    public void Compute_ModuleSizeInMillimetres_GivesPointsAndQuietZone()
    {
        var symbol = Qr();
        // 25.4 / 72 millimetres is one point, so with the default unit each module is 1 pt. The
        // total width then equals the module count plus both quiet zones.
        var layout = BarcodeLayout.Compute(symbol, new BarcodeRenderOptions { ModuleSize = 25.4 / 72 });

        Assert.Equal(1.0, layout.ModuleSize, 9);
        Assert.Equal(symbol.Width, layout.ModulesAcross);
        Assert.Equal(symbol.QuietZoneModules, layout.QuietZoneModules);
        Assert.Equal(symbol.Width + 2 * symbol.QuietZoneModules, layout.TotalWidth, 9);
    }

    [Fact]
    public void Compute_TargetSize_SpansTheSymbolWithoutQuietZone()
    {
        var symbol = Qr();
        // A target size fixes the symbol width without the quiet zone, so each module is 100 /
        // Width points. The two 2-module quiet zones add 4 modules of that size.
        var layout = BarcodeLayout.Compute(symbol,
            new BarcodeRenderOptions { Unit = LengthUnit.Points, TargetSize = 100, QuietZoneModules = 2 });

        Assert.Equal(100.0, layout.SymbolWidth, 9);
        Assert.Equal(100.0 / symbol.Width * (symbol.Width + 4), layout.TotalWidth, 9);
    }

    [Fact]
    public void Compute_WithoutQuietZone_IgnoresTheOverride()
    {
        var layout = BarcodeLayout.Compute(Qr(),
            new BarcodeRenderOptions { ModuleSize = 1, IncludeQuietZone = false, QuietZoneModules = 7 });

        Assert.Equal(0, layout.QuietZoneModules);
        Assert.Equal(layout.SymbolWidth, layout.TotalWidth);
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData(1.0, 20.0)]
    [InlineData(0.0, null)]
    [InlineData(double.NaN, null)]
    [InlineData(null, -5.0)]
    public void Compute_RejectsAmbiguousOrEmptySizes(double? module, double? target)
    {
        // Exactly one of ModuleSize and TargetSize must be given, positive and finite. Neither,
        // both, zero, NaN or negative all throw.
        var options = new BarcodeRenderOptions { ModuleSize = module, TargetSize = target };

        Assert.ThrowsAny<ArgumentException>(() => BarcodeLayout.Compute(Qr(), options));
    }

    [Fact]
    public void Compute_RejectsNegativeQuietZone()
    {
        var options = new BarcodeRenderOptions { ModuleSize = 1, QuietZoneModules = -1 };

        Assert.Throws<ArgumentException>(() => BarcodeLayout.Compute(Qr(), options));
    }

    [Fact]
    public void SwissQrBill_Is46MillimetresWideWithCross()
    {
        var options = BarcodeRenderOptions.SwissQrBill();
        var layout = BarcodeLayout.Compute(Qr(), options);

        Assert.True(options.SwissCross);
        // 46 mm in points is 46 × 72 / 25.4 ≈ 130.39.
        Assert.Equal(46 * 72 / 25.4, layout.SymbolWidth, 9);
    }
}
