using System;
using System.Collections.Generic;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Barcode;

/// <summary>
/// Die Einstellungen für das Zeichnen eines Barcodes.
/// </summary>
/// <remarks>
/// Genau eines von <see cref="ModuleSize"/> und <see cref="TargetSize"/> muss angegeben
/// werden. Mit beiden wäre nicht entscheidbar, welche Angabe gilt.
/// </remarks>
public sealed class BarcodeRenderOptions
{
    /// <summary>
    /// Breite und Höhe eines einzelnen Moduls.
    /// </summary>
    public double? ModuleSize { get; set; }

    /// <summary>
    /// Gewünschte Breite des Barcodes ohne Ruhezone.
    /// </summary>
    public double? TargetSize { get; set; }

    /// <summary>
    /// Breite der Ruhezone in Modulen. Ohne Angabe gilt die Vorgabe des Symbols.
    /// </summary>
    public int? QuietZoneModules { get; set; }

    /// <summary>
    /// Einheit der Masse <see cref="ModuleSize"/> und <see cref="TargetSize"/>.
    /// </summary>
    public LengthUnit Unit { get; set; } = LengthUnit.Millimeter;

    /// <summary>
    /// Ob die Ruhezone zur Zeichnung gehört.
    /// </summary>
    public bool IncludeQuietZone { get; set; } = true;

    /// <summary>
    /// Farbverlauf der Module. Wird er gesetzt, ersetzt er die einzelne Farbe
    /// <see cref="Foreground"/>.
    /// </summary>
    public FrameGradient? ForegroundGradient { get; set; }

    /// <summary>
    /// Farbverlauf der Hintergrundsfläche. Wird er gesetzt, ersetzt er die einzelne
    /// Farbe <see cref="Background" />.
    /// </summary>
    public FrameGradient? BackgroundGradient { get; set; }

    /// <summary>
    /// Liefert die Einstellungen für den QR-Code eines Schweizer Einzahlungsscheins:
    /// 46 mm Kantenlänge, mit Schweizerkreuz und Ruhezone, Schwarz auf Weiss.
    /// </summary>
    public static BarcodeRenderOptions SwissQrBill() => new()
    {
        Unit = LengthUnit.Millimeter,
        TargetSize = 46,          // Kantenlänge in Millimetern
        SwissCross = true,         // Schweizerkreuz in der Mitte
        IncludeQuietZone = true,   // Ruhezone
        Foreground = BarcodeColor.Black,
        Background = BarcodeColor.White,
    };

    /// <summary>
    /// Die Beschriftungen des Barcodes, je oberhalb oder unterhalb des Symbols.
    /// </summary>
    /// <remarks>
    /// Hat Vorrang vor <see cref="Caption"/>. Die Streifen stehen <i>ausserhalb</i> der
    /// Ruhezone — sie gehören nicht zum Barcode, der von ihr umschlossen wird.
    /// </remarks>
    public IReadOnlyList<BarcodeCaption>? Captions { get; set; }

    /// <summary>
    /// Eine einzelne Beschriftung. Sie gilt nur, wenn <see cref="Captions"/> leer ist.
    /// </summary>
    public BarcodeCaption? Caption { get; set; }

    /// <summary>
    /// Bilddaten für die Mitte des Barcodes.
    /// </summary>
    public ReadOnlyMemory<byte>? CenterImage { get; set; }

    /// <summary>
    /// Form in der Mitte des Barcodes.
    /// </summary>
    public BarcodeCenterShape CenterShape { get; set; }

    /// <summary>
    /// Farbe der einzelnen Module.
    /// </summary>
    public BarcodeColor Foreground { get; set; } = BarcodeColor.Black;

    /// <summary>
    /// Hintergrund des Barcodes.
    /// </summary>
    /// <remarks>
    /// <c>null</c> lässt den Hintergrund durchsichtig.
    /// </remarks>
    public BarcodeColor? Background { get; set; } = BarcodeColor.White;

    /// <summary>
    /// Zeichnet die Begrenzungsbalken (Guard Bars) des Symbols.
    /// </summary>
    public bool GuardBars { get; set; } = true;

    /// <summary>
    /// Grösse des Bildes in der Mitte, relativ zur Grösse des Symbols.
    /// </summary>
    public double CenterImageRelativeSize { get; set; } = 0.2;

    /// <summary>
    /// Setzt das Bild in der Mitte vom umgebenden Symbol ab.
    /// </summary>
    public bool CenterImageSeparator { get; set; } = true;

    /// <summary>
    /// Farbe der Form in der Mitte des Barcodes.
    /// </summary>
    public BarcodeColor CenterShapeColor { get; set; } = BarcodeColor.Rgb(0.8, 0, 0);

    /// <summary>
    /// Grösse der Form in der Mitte, relativ zur Grösse des Symbols.
    /// </summary>
    public double CenterShapeRelativeSize { get; set; } = 0.15;

    /// <summary>
    /// Form der einzelnen Module.
    /// </summary>
    public BarcodeModuleShape ModuleShape { get; set; }

    /// <summary>
    /// Zeichnet das Schweizerkreuz in die Mitte des Barcodes.
    /// </summary>
    public bool SwissCross { get; set; }
}
