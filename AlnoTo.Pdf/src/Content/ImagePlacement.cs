using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// Describes one image XObject used by a page or form XObject.
/// </summary>
/// <param name="Name">The resource name without the leading <c>/</c>.</param>
/// <param name="Ctm">
/// The current transformation matrix in effect when the image XObject was invoked.
/// </param>
/// <param name="ZIndex">
/// The depth of the graphics state push/pop nesting at the time of the <c>Do</c>
/// operator.  Zero means the image is at the outermost page-content level; higher values
/// indicate images drawn inside nested form XObjects or inside <c>q</c>/<c>Q</c> blocks
/// within those forms.
/// </param>
/// <param name="OperationIndex">
/// Zero-based index of the content-stream operation that places this image within the
/// form XObject stream that contained it.  Use this to reconstruct document order when a
/// form XObject has been expanded inline.
/// </param>
/// <param name="XObjectPath">
/// Resource names of the enclosing form XObjects, outermost first, or <see langword="null"/>
/// if the image is directly on the page.
/// </param>
public readonly record struct XObjectPlacement(
    string     Name,
    TextMatrix Ctm,
    int        ZIndex,
    int        OperationIndex,
    string?    XObjectPath = null);

/// <summary>
/// Describes one inline image (a <c>BI … ID … EI</c> construct) in a content stream.
/// </summary>
/// <param name="Dictionary">The inline image parameter dictionary (keys like <c>W</c>, <c>H</c>, <c>CS</c>).</param>
/// <param name="Ctm">The current transformation matrix in effect when the image was painted.</param>
/// <param name="ZIndex">The graphics state push/pop nesting depth at the time the image was painted.</param>
/// <param name="OperationIndex">
/// Zero-based index of the content-stream operation that places this image within the
/// form XObject stream that contained it.  Use this to reconstruct document order when a
/// form XObject has been expanded inline.
/// </param>
/// <param name="XObjectPath">
/// Resource names of the enclosing form XObjects, outermost first, or <see langword="null"/>
/// if the image is directly on the page.
/// </param>
public readonly record struct InlineImagePlacement(
    PdfDictionary Dictionary,
    TextMatrix    Ctm,
    int           ZIndex,
    int           OperationIndex,
    string?       XObjectPath = null);
