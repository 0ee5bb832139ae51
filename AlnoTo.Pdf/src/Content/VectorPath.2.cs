namespace AlnoTo.Pdf.Content;

/// <summary>
/// A painted (filled or stroked) path extracted from a content stream.
/// </summary>
/// <param name="Subpaths">
/// The path geometry as a sequence of subpaths.  Each subpath is a sequence of
/// coordinates expressed in device space (after applying the CTM at the time of the
/// path-painting operator).
/// </param>
/// <param name="Paint">
/// How the path is rendered.  Use <see cref="PathPaint.Fill"/> for solid interior
/// colour, <see cref="PathPaint.Stroke"/> for outline, or <see cref="PathPaint.FillStroke"/>
/// for both.
/// </param>
/// <param name="LineWidth">
/// The current line width at the time of painting.
/// </param>
/// <param name="ZIndex">
/// The graphics state push/pop nesting depth at the time of the path-painting operator.
/// </param>
/// <param name="OperationIndex">
/// Zero-based index of the content-stream operation that painted this path.
/// </param>
/// <param name="XObjectPath">
/// Resource names of the enclosing form XObjects, outermost first, or <see langword="null"/>
/// if the path was painted directly on the page content stream.
/// </param>
/// <param name="FillGray">
/// The non-stroking (fill) colour as a normalised grey value in [0, 1], captured at the
/// time of the path-painting operator.  <see langword="null"/> when the current
/// non-stroking colour cannot be converted to a single grey component.
/// For <see cref="PathPaint.Fill"/> and <see cref="PathPaint.FillStroke"/> paths this value
/// is the natural fill colour; for <see cref="PathPaint.Stroke"/> paths it is unused.
/// </param>
public sealed record VectorPath(
    IReadOnlyList<IReadOnlyList<(double X, double Y)>> Subpaths,
    PathPaint                                          Paint,
    double                                             LineWidth,
    int                                                ZIndex,
    int                                                OperationIndex,
    string?                                            XObjectPath = null,
    double?                                            FillGray    = 0.0);
