/*
 * Turns a barcode symbol and render options into a layout measured in PDF points. The layout holds
 * the size of one module, the symbol's module counts and the quiet-zone width. Compute checks the
 * options, resolves the module size and the quiet zone, and the properties derive every other
 * dimension from those four numbers.
 */
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Resources;
using System;

namespace AlnoTo.Layout.Barcode;

public readonly record struct BarcodeLayout(double ModuleSize, int ModulesAcross, int ModulesDown, int QuietZoneModules)
{
    public double SymbolWidth => ModuleSize * ModulesAcross;
    public double SymbolHeight => ModuleSize * ModulesDown;
    /// <summary>
    /// The quiet zone is added on both sides, so 20 modules across with a 4-module zone and 2pt
    /// modules gives 2 * 28 = 56pt.
    /// </summary>
    public double TotalWidth => ModuleSize * (ModulesAcross + (2 * QuietZoneModules));
    public double TotalHeight => ModuleSize * (ModulesDown + (2 * QuietZoneModules));
    public double QuietZoneSize => ModuleSize * QuietZoneModules;

    public static BarcodeLayout Compute(
      BarcodeSymbol symbol,
      BarcodeRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(symbol, StringTable.GetString1());
        ArgumentNullException.ThrowIfNull(options, StringTable.GetString16());
        var hasModuleSize = options.ModuleSize.HasValue;
        var hasTargetSize = options.TargetSize.HasValue;
        // Exactly one of ModuleSize or TargetSize must be set; setting both or neither throws.
        if (hasModuleSize == hasTargetSize)
            throw new ArgumentException(hasModuleSize ? StringTable.GetString46() : StringTable.GetString45(), StringTable.GetString16());
        double moduleSize;
        if (hasModuleSize)
            moduleSize = UnitConverter.Convert(RequirePositive(options.ModuleSize!.Value, StringTable.GetString47()), options.Unit, LengthUnit.PdfPoint);
        else
            moduleSize = UnitConverter.Convert(RequirePositive(options.TargetSize!.Value, StringTable.GetString48()), options.Unit, LengthUnit.PdfPoint) / symbol.Width;
        // The quiet zone is 0 when it is turned off; otherwise the option's value is used, falling
        // back to the symbol's default.
        var quietZone = options.IncludeQuietZone ? options.QuietZoneModules ?? symbol.QuietZoneModules : 0;
        if (quietZone < 0)
            throw new ArgumentException(StringTable.GetString49(), StringTable.GetString16());
        return new BarcodeLayout(moduleSize, symbol.Width, symbol.Height, quietZone);
    }

    private static double RequirePositive(
      double value,
      string name)
    {
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentException($"{StringTable.GetString50()}{name}{StringTable.GetString51()}{value}{StringTable.GetString52()}" + StringTable.GetString53(), StringTable.GetString54());
        return value;
    }
}
