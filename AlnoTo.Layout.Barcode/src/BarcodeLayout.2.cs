using System;
using System.Text;
using AlnoTo.Barcode;

namespace AlnoTo.Layout.Barcode;

/// <summary>
/// Die Geometrie einer Barcode-Zeichnung: wie gross die Module sind, wie viele es in
/// jede Richtung gibt und wie gross die gesamte Zeichnung dadurch wird.
/// </summary>
/// <remarks>
/// Diese Typen gehören bewusst nicht in <c>AlnoTo.Barcode</c>: Das Symbol dort
/// weiss nur, <em>ob</em> eine Stelle dunkel ist, nicht, wie gross eine Stelle ist.
/// </remarks>
public readonly record struct BarcodeLayout(
    double ModuleSize, int ModulesAcross, int ModulesDown, int QuietZoneModules)
    : IEquatable<BarcodeLayout>
{
    /// <summary>Breite und Höhe eines einzelnen Moduls, in typografischen Punkten.</summary>
    public double ModuleSize { get; init; } = ModuleSize;

    /// <summary>Anzahl der Modulspalten der Zeichnung, <em>ohne</em> Ruhezone.</summary>
    public int ModulesAcross { get; init; } = ModulesAcross;

    /// <summary>Anzahl der Modulzeilen der Zeichnung, <em>ohne</em> Ruhezone.</summary>
    public int ModulesDown { get; init; } = ModulesDown;

    /// <summary>Breite der Ruhezone als Vielfaches der Modulbreite.</summary>
    public int QuietZoneModules { get; init; } = QuietZoneModules;

    /// <summary>Breite des eigentlichen Barcodes ohne Ruhezone, in Punkten.</summary>
    public double SymbolWidth => ModuleSize * ModulesAcross;

    /// <summary>Höhe des eigentlichen Barcodes ohne Ruhezone, in Punkten.</summary>
    public double SymbolHeight => ModuleSize * ModulesDown;

    /// <summary>Gesamtbreite der Zeichnung inklusive Ruhezone, in Punkten.</summary>
    public double TotalWidth => ModuleSize * (ModulesAcross + 2 * QuietZoneModules);

    /// <summary>Gesamthöhe der Zeichnung inklusive Ruhezone, in Punkten.</summary>
    public double TotalHeight => ModuleSize * (ModulesDown + 2 * QuietZoneModules);

    /// <summary>Breite der Ruhezone, in Punkten.</summary>
    public double QuietZoneSize => ModuleSize * QuietZoneModules;

    /// <summary>
    /// Berechnet die Geometrie aus einem Symbol und den Zeichenoptionen.
    /// </summary>
    public static BarcodeLayout Compute(BarcodeSymbol symbol, BarcodeRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(options);

        // Exactly one of ModuleSize and TargetSize must be set to decide the module size.
        var hasModule = options.ModuleSize != null;
        var hasTarget = options.TargetSize != null;
        // Setting both and setting neither are rejected alike.
        if (hasModule == hasTarget)
        {
            throw new ArgumentException(hasModule
                ? "Es sind Modulgroesse UND Zielmass angegeben. Beides zugleich waere " +
                  "mehrdeutig; ein stillschweigend gewaehlter Vorrang erzeugte genau die " +
                  "falsche Groesse. Geben Sie genau eines von beiden an."
                : "Es ist weder eine Modulgroesse noch ein Zielmass angegeben. Ohne " +
                  "eines von beiden ist die Groesse des Barcodes unbestimmt.",
                nameof(options));
        }

        double moduleSize;
        if (hasModule)
        {
            moduleSize = UnitConverter.Convert(
                Require(options.ModuleSize!.Value, nameof(options.ModuleSize)),
                options.Unit, LengthUnit.Points);
        }
        else
        {
            // Das Zielmass ist die Breite des Barcodes ohne Ruhezone; die Ruhezone
            // kommt zur Zeichnung hinzu.
            var target = UnitConverter.Convert(
                Require(options.TargetSize!.Value, nameof(options.TargetSize)),
                options.Unit, LengthUnit.Points);
            // The target spans only the modules across, never the quiet zone. For example, a
            // target of 100 pt over a 25-module symbol gives 4 pt per module.
            moduleSize = target / symbol.Width;
        }

        // Without a quiet zone the override is ignored and the count is 0. With one, a null
        // override falls back to the symbol's own count.
        var ruhezone = options.IncludeQuietZone
            ? options.QuietZoneModules ?? symbol.QuietZoneModules
            : 0;
        // Zero is allowed and means no margin; only negative counts are rejected.
        if (ruhezone < 0)
            throw new ArgumentException("Die Ruhezone darf nicht negativ sein.", nameof(options));

        return new BarcodeLayout(moduleSize, symbol.Width, symbol.Height, ruhezone);
    }

    private static double Require(double value, string name)
    {
        // NaN, both infinities, zero and negative values all fail here, so only finite, positive
        // sizes are returned.
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentException(
                $"Das Mass '{name}' ist {value}. Es muss endlich und groesser als " +
                $"null sein — andernfalls entstuende ein Barcode ohne Ausdehnung " +
                $"oder ein NaN in der Datei.", nameof(name));
        }
        return value;
    }
}
