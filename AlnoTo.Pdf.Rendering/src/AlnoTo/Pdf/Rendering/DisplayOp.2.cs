using System.Collections.Generic;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
///     Classification of a retained <see cref="DisplayOp" /> subclass.
/// </summary>
/// <remarks>
///     The enum exists so consumers that already have a <see cref="DisplayOp" /> in hand can branch without writing
///     <c> is</c> / <c> switch</c> chains on the runtime type. Each member matches one concrete
///     <see cref="DisplayOp" /> subclass.
/// </remarks>
public enum DisplayOpKind
{
    /// <summary>The op is a <see cref="PathDisplayOp" />.</summary>
    Path,

    /// <summary>The op is a <see cref="TextDisplayOp" />.</summary>
    Text,

    /// <summary>The op is an <see cref="ImageDisplayOp" />.</summary>
    Image,

    /// <summary>The op is a <see cref="ClipDisplayOp" />.</summary>
    Clip,
}

/// <summary>
///     One drawing primitive the renderer has resolved down to device space, ready for a true renderer to
///     rasterise.
/// </summary>
/// <remarks>
///     <para>
///         A display list is a flat sequence of the drawing operations of a page's content stream, with the
///         coordinate math already applied. Four concrete op kinds exist: <see cref="PathDisplayOp" /> (a path's
///         fill or stroke), <see cref="TextDisplayOp" /> (a glyph-run show operator), <see cref="ImageDisplayOp" />
///         (an XObject or inline-image paint) and <see cref="ClipDisplayOp" /> (a clipping path). Each carries the
///         graphics state at the moment the op was issued, so a consumer does not need to re-walk the content
///         stream to recover it.
///     </para>
///     <para>
///         Splitting the op kinds by class is deliberate: with a sealed record hierarchy, the consumer handles only
///         the kinds it actually rasterises. Switch on <see cref="Kind" /> or on the runtime type to dispatch.
///     </para>
/// </remarks>
public abstract record DisplayOp(
    int ZIndex,
    int OperationIndex,
    string? XObjectPath,
    DisplayGraphicsState State)
{
    /// <summary>
    ///     Gets the <see cref="DisplayOpKind" />-tagged category for this op. Concrete subclasses override this so a
    ///     branchless dispatch (<c>switch (op.Kind)</c>) can classify the op without relying on runtime-type
    ///     matching at every call site.
    /// </summary>
    public abstract DisplayOpKind Kind { get; }
}

/// <summary>
///     One drawing operator that fills, strokes, or fills-and-strokes one or more subpaths. Carries the resolved
///     device-space geometry plus the paint state, so a renderer can rasterise the op directly.
/// </summary>
/// <param name="Subpaths">
///     Pre-resolved subpaths in device space. Each subpath is one closed or open polygon in the device frame.
/// </param>
/// <param name="Paint">
///     Paint state (fill / stroke colour, line width, fill / stroke flags) at the moment the op was issued -
///     per PDF 32000-1:2008 section 8.5.3.
/// </param>
/// <param name="ZIndex">Zero-based rank of this op within the containing <see cref="PageDisplayList.Operations" />.</param>
/// <param name="OperationIndex">Zero-based content-stream op index this op belongs to.</param>
/// <param name="XObjectPath">Dotted resource path of the wrapping form XObject, or <see langword="null" /> at top level.</param>
/// <param name="State">Path-relevant graphics state at the moment this op was issued.</param>
public sealed record PathDisplayOp(
    IReadOnlyList<DisplaySubpath> Subpaths,
    PathPaint Paint,
    int ZIndex,
    int OperationIndex,
    string? XObjectPath,
    DisplayGraphicsState State) : DisplayOp(ZIndex, OperationIndex, XObjectPath, State)
{
    /// <inheritdoc />
    public override DisplayOpKind Kind => DisplayOpKind.Path;
}

/// <summary>
///     One text-show operator (<c>Tj</c>, <c>TJ</c>, <c>'</c>, <c>"</c>), retained with the resolved
///     <see cref="RenderMatrix" />, the active font resource and the effective text-state parameters.
/// </summary>
/// <param name="Codes">Byte stream the <c>Tj</c> / <c>TJ</c> operand resolved to.</param>
/// <param name="RenderMatrix">
///     Text rendering matrix (PDF 32000-1:2008 section 9.4.4) in device space - the device-CTM at the op's
///     position composed with the text-state matrix.
/// </param>
/// <param name="FontResource">
///     Resource name of the <c>Tf</c>-active font at the time of this op; <see langword="null" /> if no <c>Tf</c>
///     had been issued yet.
/// </param>
/// <param name="FontSize">Effective font size in device-space pixels.</param>
/// <param name="HorizontalScale">Effective horizontal text scaling factor (PDF 32000-1:2008 section 9.4.4).</param>
/// <param name="CharSpacing">Effective character spacing in device-space pixels (PDF 32000-1:2008 section 9.3.2).</param>
/// <param name="WordSpacing">
///     Effective word spacing in device-space pixels - applied to single-byte 0x20 codes only (PDF 32000-1:2008
///     section 9.3.3).
/// </param>
/// <param name="ZIndex">Zero-based rank of this op within the containing <see cref="PageDisplayList.Operations" />.</param>
/// <param name="OperationIndex">Zero-based content-stream op index this op belongs to.</param>
/// <param name="XObjectPath">Dotted resource path of the wrapping form XObject, or <see langword="null" /> at top level.</param>
/// <param name="State">Path-relevant graphics state at the moment this op was issued.</param>
public sealed record TextDisplayOp(
    byte[] Codes,
    TextMatrix RenderMatrix,
    string? FontResource,
    double FontSize,
    double HorizontalScale,
    double CharSpacing,
    double WordSpacing,
    int ZIndex,
    int OperationIndex,
    string? XObjectPath,
    DisplayGraphicsState State) : DisplayOp(ZIndex, OperationIndex, XObjectPath, State)
{
    /// <inheritdoc />
    public override DisplayOpKind Kind => DisplayOpKind.Text;
}

/// <summary>
///     One image-paint operator (<c>Do</c> referencing an image XObject, or <c>BI</c> / <c>ID</c> / <c>EI</c> for an
///     inline image), retained with the resolved <see cref="DeviceMatrix" />. A true renderer can
///     unit-square-project the image (PDF 32000-1:2008 section 8.9.5) from this op alone.
/// </summary>
/// <param name="ResourceName">
///     Resource name of the image (the <c>/Name</c> in <c>/Resources/XObject</c>) for indirect images, or
///     <see langword="null" /> for inline images - the inline image's dictionary travels with
///     <see cref="InlineDictionary" /> and has no resource name to carry.
/// </param>
/// <param name="Inline">
///     <see langword="true" /> for inline images (<c>BI</c> ... <c>ID</c> ... <c>EI</c> per section 8.9.6);
///     <see langword="false" /> for indirect XObject paints.
/// </param>
/// <param name="DeviceMatrix">
///     Image-space-to-device matrix (PDF 32000-1:2008 section 8.9.5.3, section 7.8.3) - the unit square with this
///     matrix applied gives the destination parallelogram on the device.
/// </param>
/// <param name="InlineDictionary">
///     The inline image's dictionary on inline-image ops; <see langword="null" /> on indirect-image ops.
/// </param>
/// <param name="ZIndex">Zero-based rank of this op within the containing <see cref="PageDisplayList.Operations" />.</param>
/// <param name="OperationIndex">Zero-based content-stream op index this op belongs to.</param>
/// <param name="XObjectPath">Dotted resource path of the wrapping form XObject, or <see langword="null" /> at top level.</param>
/// <param name="State">Path-relevant graphics state at the moment this op was issued.</param>
public sealed record ImageDisplayOp(
    string? ResourceName,
    bool Inline,
    TextMatrix DeviceMatrix,
    PdfDictionary? InlineDictionary,
    int ZIndex,
    int OperationIndex,
    string? XObjectPath,
    DisplayGraphicsState State) : DisplayOp(ZIndex, OperationIndex, XObjectPath, State)
{
    /// <inheritdoc />
    public override DisplayOpKind Kind => DisplayOpKind.Image;
}

/// <summary>
///     One clipping operator, retained with the resolved clipping path.
/// </summary>
/// <param name="ClipPath">The clipping path this op establishes.</param>
/// <param name="ZIndex">Zero-based rank of this op within the containing <see cref="PageDisplayList.Operations" />.</param>
/// <param name="OperationIndex">Zero-based content-stream op index this op belongs to.</param>
/// <param name="XObjectPath">Dotted resource path of the wrapping form XObject, or <see langword="null" /> at top level.</param>
/// <param name="State">Path-relevant graphics state at the moment this op was issued.</param>
public sealed record ClipDisplayOp(
    DisplayClipPath ClipPath,
    int ZIndex,
    int OperationIndex,
    string? XObjectPath,
    DisplayGraphicsState State) : DisplayOp(ZIndex, OperationIndex, XObjectPath, State)
{
    /// <inheritdoc />
    public override DisplayOpKind Kind => DisplayOpKind.Clip;
}
