using System.Text.Json;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Text;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// The page and position shown when the document is opened.
/// </summary>
public sealed record KdocOpenAction(int Page, double X, double Y);

/// <summary>
/// How text flows around an object's frame: mode, side and insets.
/// </summary>
public sealed record KdocTextWrap(
    TextWrapMode Mode,
    TextWrapSide Side,
    double InsetLeft,
    double InsetRight,
    double InsetTop,
    double InsetBottom);

/// <summary>
/// Cutting margins outside the trim, in user points.
/// </summary>
public sealed record KdocBleed(double Top, double Right, double Bottom, double Left);

/// <summary>
/// Diagonal watermark text with its font size, opacity, rotation and gray level.
/// </summary>
public sealed record KdocWatermark(string Text, double FontSize, double Opacity, double RotationDegrees, double Gray);

/// <summary>
/// Printer's marks outside the bleed box: CropMarks = trim corners, RegistrationMarks = the registration targets,
/// ColorBar = the color patch row, PageInformation = the small page information line.
/// </summary>
public sealed record KdocPrintMarks(bool CropMarks, bool RegistrationMarks, bool ColorBar, bool PageInformation);

/// <summary>
/// Parsed document styles: BaseStyle defines the implicit document-level character defaults; the ordered Named*
/// lists hold the paragraph, character, object, table and cell styles that are resolved by name.
/// </summary>
public sealed class KdocStylesPart
{
    /// <summary>
    /// Settable, so an assigned style replaces this Helvetica 12.0 default outright; if nothing is
    /// assigned, the document keeps this default.
    /// </summary>
    public TextStyle BaseStyle { get; set; } = new TextStyle(StandardFont.Helvetica, 12.0);
    /// <summary>
    /// These lists are get-only and start empty, so they are never null and cannot be swapped out.
    /// Callers add to them in place, and each list keeps entries in insertion order.
    /// </summary>
    public List<KdocNamedParagraphStyle> ParagraphStyles { get; } = [];
    public List<KdocNamedCharacterStyle> CharacterStyles { get; } = [];
    public List<KdocNamedObjectStyle> ObjectStyles { get; } = [];
    public List<KdocNamedTableStyle> TableStyles { get; } = [];
    public List<KdocNamedCellStyle> CellStyles { get; } = [];
}
