/*
 * Holds the enumerations for PDF output and prepress settings: page layout and mode, page
 * transitions, page boxes, PDF/X and PDF/VT versions, duplex, print scaling, reading direction and
 * preflight image colour spaces.
 */
namespace AlnoTo.Layout.Pdf;

public enum AssociatedFileRelationship
{
    Source,
    Data,
    Alternative,
    Supplement,
    EncryptedPayload,
    FormData,
    Schema,
    Unspecified,
}

public enum BlackPointCompensation
{
    Default,
    On,
    Off,
}

public enum DuplexMode
{
    Simplex,
    DuplexFlipShortEdge,
    DuplexFlipLongEdge,
}

public enum PageLayout
{
    SinglePage,
    OneColumn,
    TwoColumnLeft,
    TwoColumnRight,
    TwoPageLeft,
    TwoPageRight,
}

public enum PageTransitionDimension
{
    Horizontal,
    Vertical,
}

public enum PageTransitionMotion
{
    Inward,
    Outward,
}

public enum PageTransitionStyle
{
    Replace,
    Split,
    Blinds,
    Box,
    Wipe,
    Dissolve,
    Glitter,
    Fly,
    Push,
    Cover,
    Uncover,
    Fade,
}

public enum PdfPageBox
{
    /// <summary>
    /// Trim is the first member, so default(PdfPageBox) is Trim, matching the default in
    /// DrawPdfPage.
    /// </summary>
    Trim,
    Crop,
    Media,
    Bleed,
    Art,
}

public enum PdfPageMode
{
    UseNone,
    UseOutlines,
    UseThumbs,
    FullScreen,
    UseOC,
    UseAttachments,
}

public enum PdfVtVersion
{
    Vt1,
}

public enum PdfXInfoKeyMode
{
    Write,
    Omit,
}

public enum PdfXVersion
{
    /// <summary>
    /// X4 is listed first, so an unset PdfXVersion means X4. Reordering the members changes that
    /// default and any stored numeric values.
    /// </summary>
    X4,
    X1a,
    X3,
    X6,
    X5g,
    X5n,
    X5pg,
}

public enum PortfolioView
{
    Details,
    Tile,
    Hidden,
}

public enum PreflightImageColorSpace
{
    Gray,
    Rgb,
    Cmyk,
}

public enum PrintScaling
{
    None,
    AppDefault,
}

public enum ReadingDirection
{
    L2R,
    R2L,
}
