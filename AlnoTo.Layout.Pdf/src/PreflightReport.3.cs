namespace AlnoTo.Layout.Pdf;

/// <summary>
/// One placed image XObject's pixel dimensions paired with its drawn rectangle
/// width / height (carried in user-space points from the
/// <see cref="PdfContentRef.PlaceImage"/> caller). Drives the
/// <see cref="PdfXRasterResolutionPolicy"/> predicate.
/// </summary>
/// <remarks>
/// <c>DrawnWidthPoints</c> / <c>DrawnHeightPoints</c> are the drawn size
/// that the emitting author passed to
/// <see cref="PdfContentRef.PlaceImage"/>. A <c>DrawnWidthPoints</c> /
/// <c>DrawnHeightPoints</c> of zero (or a non-finite value) means the
/// caller emitted the image with a degenerate drawn rectangle; the
/// <see cref="PlacedImage.EffectiveDpi"/> projection collapses
/// to zero on those records so the corpus carries the row without
/// dividing by zero.
/// </remarks>
/// <param name="ResourceName">
/// The page-scope resource name the image was placed under (the same
/// string the emitting author passed to
/// <see cref="PdfContentRef.PlaceImage"/>).
/// </param>
/// <param name="PixelWidth">The cached XObject's pixel width.</param>
/// <param name="PixelHeight">The cached XObject's pixel height.</param>
/// <param name="DrawnWidthPoints">
/// User-space width the emitting author drew the image at, in PDF
/// user-space points (1 pt = 1/72 in). The per-image
/// effective DPI is <c>PixelWidth / (DrawnWidthPoints / 72d)</c>.
/// Zero / non-finite drawn widths collapse the effective-DPI projection
/// to zero.
/// </param>
/// <param name="DrawnHeightPoints">
/// User-space height the emitting author drew the image at, in PDF
/// user-space points (1 pt = 1/72 in). Same shape as
/// <paramref name="DrawnWidthPoints"/>.
/// </param>
/// <param name="PageIndex">
/// Zero-based target-page index the caller routed the placement to.
/// Carried so the policy's diagnostic names the offending page directly
/// without a corpus join.
/// </param>
public readonly record struct PlacedImage(string ResourceName, int PixelWidth, int PixelHeight, double DrawnWidthPoints, double DrawnHeightPoints, int PageIndex)
{
    /// <summary>
    /// Horizontal device-independent DPI the cached
    /// image is requested to render at — <c>PixelWidth / (DrawnWidthPoints /
    /// 72d)</c>.
    /// </summary>
    public double HorizontalDpi => Dpi(PixelWidth, DrawnWidthPoints);

    /// <summary>
    /// Vertical DPI — <c>PixelHeight / (DrawnHeightPoints / 72d)</c>.
    /// </summary>
    public double VerticalDpi => Dpi(PixelHeight, DrawnHeightPoints);

    /// <summary>
    /// Conservative effective DPI — <c>Min(HorizontalDpi, VerticalDpi)</c>. A
    /// non-uniform scale drops to the lower of the two axes.
    /// </summary>
    public double EffectiveDpi => System.Math.Min(HorizontalDpi, VerticalDpi);

    /// <summary>
    /// Shared by both axes. It returns zero as a marker for unusable input rather than throwing, so
    /// one degenerate axis also drives EffectiveDpi to zero through Math.Min. A zero result
    /// therefore means either no pixels or no usable drawn size. Callers that need to tell that
    /// apart from a genuinely low resolution must look at the raw fields.
    /// </summary>
    private static double Dpi(int pixels, double drawnPoints)
    {
        // The finiteness check is needed because NaN fails the "<= 0d" comparison and would
        // otherwise reach the division. A NaN axis would then make Math.Min return NaN for
        // EffectiveDpi. Negative drawn sizes, which can come from a mirrored placement rectangle,
        // fall into the zero case too. So do zero or negative pixel counts.
        if (pixels <= 0 || drawnPoints <= 0d || !double.IsFinite(drawnPoints))
            return 0d;

        // PDF user-space units are points, and 72 of them make one inch.
        const double PointsPerInch = 72d;
        // Converting points to inches first gives pixels per inch. For example, 300 pixels drawn
        // at 72 pt (one inch) gives 300 DPI. The same image drawn at 144 pt gives 150 DPI, and
        // 2400 pixels across 576 pt (eight inches) gives 300 DPI. Enlarging the drawn rectangle
        // always lowers the result, and shrinking it raises it.
        return pixels / (drawnPoints / PointsPerInch);
    }
}

/// <summary>
/// One foreign-page XObject placement (via
/// <c>IPdfPageComposer.PlacePage</c>)
/// paired with the source page's user-space rectangle dimensions (from the
/// imported page's selected
/// <see cref="PdfPageBox"/>) and the target page rectangle
/// dimensions the caller drew the placement into. Drives the
/// <see cref="PdfXPlacedPageCompatibilityPolicy"/> predicate — the
/// foreign-page counterpart to
/// <see cref="PlacedImage"/>.
/// </summary>
/// <remarks>
/// <c>SourceWidth</c> / <c>SourceHeight</c> mirror the
/// <see cref="PlacedImage.DrawnWidthPoints"/> /
/// <see cref="PlacedImage.DrawnHeightPoints"/> reading-unit shape: in PDF
/// user-space points (1 pt = 1/72 in) the imported page's selected user-space
/// box reads at. <c>DrawnWidthPoints</c> / <c>DrawnHeightPoints</c> are the
/// target rectangle dimensions the caller passed to
/// <c>IPdfPageComposer.PlacePage</c>, so the
/// <see cref="ScaleX"/> / <see cref="ScaleY"/> projections recover
/// the per-axis scale of the placement. A zero (or NaN) source
/// dimension collapses the corresponding scale projection to zero so
/// the predicate stays silent rather than firing a divide-by-zero policy
/// violation; the corpus row still carries through for downstream walkers.
/// </remarks>
/// <param name="ResourceName">
/// The page-scope resource name the form XObject is registered under (the
/// same string the placement caller passed to <c>PlacePage</c>).
/// </param>
/// <param name="PageIndex">
/// Zero-based index of the <em>source</em> document page whose selected user-space box drove
/// <paramref name="SourceWidth"/> / <paramref name="SourceHeight"/>.
/// </param>
/// <param name="Box">
/// The selected <see cref="PdfPageBox"/> the imported page used as its Form XObject form
/// box.
/// </param>
/// <param name="SourceWidth">
/// Width of the imported page's selected user-space box in PDF user space (points).
/// </param>
/// <param name="SourceHeight">
/// Height of the imported page's selected user-space box in PDF user space (points).
/// </param>
/// <param name="DrawnWidthPoints">
/// Width of the target rectangle on the destination page the caller drew the placed
/// Form XObject into. The per-axis scale factor recovered from this is
/// the ratio this field over <paramref name="SourceWidth"/>.
/// </param>
/// <param name="DrawnHeightPoints">
/// Height of the target rectangle on the destination page the caller drew the placed
/// Form XObject into. The per-axis scale factor recovered from this is
/// the ratio this field over <paramref name="SourceHeight"/>.
/// </param>
/// <param name="TargetPageIndex">
/// Zero-based target-page index the caller routed the placement to. Carried so the policy's
/// diagnostic names the offending page directly without a corpus join.
/// </param>
public sealed record PlacedPage(
    string ResourceName,
    int PageIndex,
    PdfPageBox Box,
    double SourceWidth,
    double SourceHeight,
    double DrawnWidthPoints,
    double DrawnHeightPoints,
    int TargetPageIndex)
{
    /// <summary>
    /// Per-axis scale factor the emitter applied on the horizontal axis —
    /// <c>DrawnWidthPoints / SourceWidth</c>. Returns <c>0</c> on a zero,
    /// negative or NaN <see cref="SourceWidth"/>.
    /// </summary>
    public double ScaleX =>
        !(SourceWidth > 0d) ? 0d : DrawnWidthPoints / SourceWidth;

    /// <summary>
    /// Per-axis scale factor the emitter applied on the vertical axis —
    /// <c>DrawnHeightPoints / SourceHeight</c>. Same shape as
    /// <see cref="ScaleX"/>.
    /// </summary>
    public double ScaleY =>
        !(SourceHeight > 0d) ? 0d : DrawnHeightPoints / SourceHeight;
}
