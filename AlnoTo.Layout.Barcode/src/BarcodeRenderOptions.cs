using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Barcode;

/// <summary>
/// Describes how a <see cref="AlnoTo.Barcode.BarcodeSymbol"/> is rendered onto a
/// page: the size of the modules, the surrounding quiet zone, the colours, and optional
/// centre marks and captions. The defaults give black modules on white, quiet zone included.
/// </summary>
public sealed class BarcodeRenderOptions
{
    /// <summary>Length unit in which <see cref="ModuleSize"/> and <see cref="TargetSize"/> are expressed.</summary>
    public LengthUnit Unit { get; set; } = LengthUnit.Millimeters;

    /// <summary>Width of one module in <see cref="Unit"/>, or <c>null</c>.</summary>
    public double? ModuleSize { get; set; }

    /// <summary>Desired width of the whole barcode in <see cref="Unit"/>, or <c>null</c>.</summary>
    public double? TargetSize { get; set; }

    /// <summary>Whether the mandatory quiet zone outside the symbol is drawn.</summary>
    public bool IncludeQuietZone { get; set; } = true;

    /// <summary>Quiet-zone width in modules, or <c>null</c> for the format standard.</summary>
    public int? QuietZoneModules { get; set; }

    /// <summary>Colour of the dark modules.</summary>
    public BarcodeColor Foreground { get; set; } = BarcodeColor.Black;

    /// <summary>
    /// Colour of the light modules and quiet zone, or <c>null</c> for "leave it
    /// unpainted" — the page / surrounding artwork shows through.
    /// </summary>
    public BarcodeColor? Background { get; set; } = BarcodeColor.White;

    /// <summary>
    /// Gradient fill for the dark modules. When non-null it takes precedence over
    /// <see cref="Foreground"/>.
    /// </summary>
    public FrameGradient? ForegroundGradient { get; set; }

    /// <summary>
    /// Gradient fill for the whole barcode area behind the modules. When non-null it takes
    /// precedence over <see cref="Background"/>.
    /// </summary>
    public FrameGradient? BackgroundGradient { get; set; }

    /// <summary>Whether the Swiss cross is drawn at the centre of the symbol.</summary>
    public bool SwissCross { get; set; }

    /// <summary>Builds the render options for a Swiss QR bill.</summary>
    public static BarcodeRenderOptions SwissQrBill() => new()
    {
        Unit = LengthUnit.Millimeters,
        TargetSize = 46,
        SwissCross = true,
        IncludeQuietZone = true,
        Foreground = BarcodeColor.Black,
        Background = BarcodeColor.White,
    };

    /// <summary>
    /// An optional caption of human-readable text, used when <see cref="Captions"/> is
    /// <c>null</c> or empty.
    /// </summary>
    public BarcodeCaption? Caption { get; set; }

    /// <summary>
    /// A list of captions drawn with the code, in order; when <c>null</c> or empty,
    /// <see cref="Caption"/> is drawn instead.
    /// </summary>
    public IReadOnlyList<BarcodeCaption>? Captions { get; set; }

    /// <summary>Whether guard bars are drawn; <c>true</c> by default.</summary>
    public bool GuardBars { get; set; } = true;

    /// <summary>Image bytes drawn at the centre of the symbol, or <c>null</c> (default) for none.</summary>
    public ReadOnlyMemory<byte>? CenterImage { get; set; }

    /// <summary>
    /// The central image square's side as a fraction of the symbol width
    /// (at most 0.4, <c>0.2</c> default).
    /// </summary>
    public double CenterImageRelativeSize { get; set; } = 0.2;

    /// <summary>Whether a white square is drawn behind the central image (default <c>true</c>).</summary>
    public bool CenterImageSeparator { get; set; } = true;

    /// <summary>A shape drawn on a white square at the centre of the symbol; none by default.</summary>
    public BarcodeCenterShape CenterShape { get; set; }

    /// <summary>Colour of the <see cref="CenterShape"/> (default a saturated red).</summary>
    public BarcodeColor CenterShapeColor { get; set; } = BarcodeColor.Rgb(0.8, 0, 0);

    /// <summary>The shape's size as a fraction of the symbol width (<c>0.15</c> default).</summary>
    public double CenterShapeRelativeSize { get; set; } = 0.15;

    /// <summary>The shape of the dark modules.</summary>
    public BarcodeModuleShape ModuleShape { get; set; }
}
