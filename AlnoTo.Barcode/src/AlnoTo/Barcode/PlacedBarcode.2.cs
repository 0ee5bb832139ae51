namespace AlnoTo.Barcode;

/// <summary>
/// Where a rendered barcode will land on the page and how well it reads.
///
/// The values are measurements of the placement, and they can disagree: a
/// barcode may have a fine module size and still be unreadable because it
/// lacks height, a quiet zone or contrast.
/// </summary>
/// <param name="ModuleSize">
/// The width of the narrowest element on the page, in points. For the
/// one-dimensional symbologies that is exactly one module.
/// </param>
/// <param name="Width">The symbol's width including its quiet zone, in points.</param>
/// <param name="Height">The height of one row of the symbol.</param>
/// <param name="HasQuietZone">
/// Whether there is room around the symbol for a decoder to recognise it at all.
/// </param>
/// <param name="Contrast">
/// How dark the darkest ink is against how light the page is, 0–1. A barcode
/// can be perfectly sized and still unreadable because it is printed in a
/// colour too close to the background.
///
/// Meaningless when <see cref="HasTransparentBackground"/> is true.
/// </param>
/// <param name="IsInverted">
/// Whether the ink is lighter than the page — light modules on a dark field.
/// Only meaningful when <see cref="HasTransparentBackground"/> is false.
/// </param>
/// <param name="HasTransparentBackground">
/// Whether the barcode sits over whatever is already on the page, through
/// no opaque rectangle at all.
/// </param>
public readonly record struct PlacedBarcode(
    double ModuleSize,
    double Width,
    double Height,
    bool HasQuietZone,
    double Contrast,
    bool IsInverted,
    bool HasTransparentBackground)
{
    /// <summary>
    /// Below this contrast a decoder's binarisation has a narrow margin.
    /// </summary>
    public const double MinimumContrast = 0.4;

    /// <summary>True when the ink is not dark enough against the page to be safe.</summary>
    public bool HasLowContrast => !HasTransparentBackground && Contrast < MinimumContrast;

    /// <summary>
    /// True when the placement is suspect for any reason: too little
    /// contrast, or light modules on a dark field. Neither applies when the
    /// background is transparent.
    /// </summary>
    public bool IsQuestionable =>
        HasLowContrast || (!HasTransparentBackground && IsInverted);
}
