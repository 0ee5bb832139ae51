using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// The F3.2 graphics-state walker: executes the path, graphics-state (q/Q/cm/w/
/// gray colour), inline-image and XObject operators of a decoded content stream,
/// producing where images are painted and what vector geometry filled/stroked.
///
/// <para><b>CTM combination (the PDF rule):</b> a point transforms as a row vector
/// <c>p · CTM</c>; so <c>cm(concat)</c> post-multiplies (<c>CTM = concat · CTM</c>)
/// and an image's unit-square placement is simply its CTM. The Y-flip to the
/// repo-wide top-left/Y-down convention is NOT applied here.</para>
///
/// <para><b>Safety rails (F0.8-001):</b> totals are capped (<see cref="MaxElements"/>
/// placements, <see cref="MaxPointsPerPath"/> / <see cref="MaxSubpathsPerPath"/> per
/// path) and stopping at a cap is benign. Unpaired <c>Q</c> is ignored.</para>
///
/// <para><b>Known boundaries / deferrals:</b> <c>W</c>/<c>W*</c> clipping is carried as
/// a pending flag only (honoured when the next path paint terminates); ExtGState
/// <c>gs</c>, line join/cap/miter state, and dash patterns are F3.3 (consumed as
/// no-ops).</para>
/// </summary>
public static class GraphicsContentWalker
{
    /// <summary>Hard cap on images + paths combined across the stream.</summary>
    public const int MaxElements = 500_000;

    /// <summary>Hard cap on points retained per path subpath (F0.6).</summary>
    public const int MaxPointsPerPath = 100_000;

    /// <summary>Hard cap on subpaths retained per path.</summary>
    public const int MaxSubpathsPerPath = 50_000;

    /// <summary>Hard cap on Form XObject recursion depth (F0.8-001 anti-cycle belt).</summary>
    public const int MaxXObjectDepth = 16;

    /// <summary>Walks graphics operators without resolving Form XObjects.</summary>
    public static GraphicsContent Walk(IReadOnlyList<ContentOperation> operations)
        => Walk(operations, forms: null);

    /// <summary>
    /// Walks graphics operators, optionally descending `/Form` XObjects supplied by
    /// <paramref name="forms"/>. Names the source does not resolve (it returns null)
    /// are recorded as plain XObject placements when visible.
    /// </summary>
    public static GraphicsContent Walk(
        IReadOnlyList<ContentOperation> operations,
        IGraphicsFormXObjectSource? forms)
    {
        var xObjects = new List<XObjectPlacement>();
        var inlineImages = new List<InlineImagePlacement>();
        var paths = new List<VectorPath>();
        var zIndex = new ZCounter();
        // The top level starts unclipped at depth 0. outerIndex -1 makes items report their own
        // operation index.
        WalkCore(operations, forms, xObjects, inlineImages, paths, zIndex,
            GraphicsState.Initial, depth: 0, path: null, outerIndex: -1, ClipBox.Unbounded);
        return new GraphicsContent(xObjects, inlineImages, paths);
    }

    // Paths are emitted in native PDF geometry through inherited stream CTM and
    // Form CTMs. A path ended while `W/W*` is pending is recorded as a clip path.
    private static void WalkCore(
        IReadOnlyList<ContentOperation> operations,
        IGraphicsFormXObjectSource? forms,
        List<XObjectPlacement> xObjects,
        List<InlineImagePlacement> inlineImages,
        List<VectorPath> paths,
        ZCounter zIndex,
        GraphicsState initialState,
        int depth,
        string? path,
        int outerIndex,
        ClipBox clip)
    {
        var state = initialState;
        var saved = new Stack<GraphicsState>();

        var subpaths = new List<List<(double X, double Y)>>();
        List<(double X, double Y)>? currentSubpath = null;
        var currentPoint = (X: 0d, Y: 0d);
        var subpathStart = (X: 0d, Y: 0d);
        // Counts points across all subpaths of the current path; it is reset only when the path
        // ends.
        var pointCount = 0;

        // `W`/`W*` set this; it marks the path as a clip when the next
        // path-painting / path-end operator terminates the path.
        var pendingClip = false;

        void CloseCurrentSubpath()
        {
            // Closing an empty or absent subpath adds nothing. The subpath stays current, so later
            // segments keep extending it.
            if (currentSubpath is not null && currentSubpath.Count > 0)
            {
                AddPoint(currentSubpath, subpathStart.X, subpathStart.Y, ref pointCount);
                currentPoint = subpathStart;
            }
        }

        void EmitPath(PathPaint paint, int operationIndex)
        {
            if (subpaths.Count > 0 && xObjects.Count + inlineImages.Count + paths.Count < MaxElements)
            {
                var deviceSubpaths = new List<IReadOnlyList<(double X, double Y)>>(subpaths.Count);
                foreach (var subpath in subpaths)
                {
                    var mapped = new List<(double X, double Y)>(subpath.Count);
                    foreach (var point in subpath)
                    {
                        // Points are mapped with the CTM in force when the path is painted, not
                        // when each point was added.
                        mapped.Add(state.Ctm.Apply(point.X, point.Y));
                    }

                    deviceSubpaths.Add(mapped);
                }

                // An invisible path takes no z-index.
                if (VisiblePath(deviceSubpaths, clip))
                {
                    // A pending clip overrides the paint, so `W f` is recorded only as a clip.
                    paths.Add(new VectorPath(deviceSubpaths,
                        pendingClip ? PathPaint.Clip : paint,
                        state.LineWidth,
                        zIndex.Next(),
                        operationIndex,
                        path,
                        state.FillGray));
                }
            }

            // The reset runs after every path end, including paths dropped by the cap or the clip.
            // This keeps points and a pending clip from leaking into the next path.
            subpaths = new List<List<(double X, double Y)>>();
            currentSubpath = null;
            currentPoint = (0, 0);
            subpathStart = (0, 0);
            pointCount = 0;
            pendingClip = false;
        }

        for (var i = 0; i < operations.Count; i++)
        {
            var op = operations[i];

            // The lists are shared across nesting. Once the cap is hit, this level stops, and each
            // enclosing level stops at its next operation.
            if (xObjects.Count + inlineImages.Count + paths.Count >= MaxElements)
            {
                break;
            }

            // Nested walks receive the outer `Do` index. Every item from a Form, at any depth,
            // therefore reports the top-level operation that invoked it.
            var opIndex = outerIndex < 0 ? i : outerIndex;
            var operands = op.Operands;

            switch (op.Operator)
            {
                // ---- Graphics state -------------------------------------------
                case "q":
                    // GraphicsState is a struct, so this pushes a copy. Later field assignments to
                    // state do not reach it.
                    saved.Push(state);
                    break;

                case "Q":
                    // The stack is local to this call, so a Form's extra `Q` cannot pop the
                    // caller's state.
                    if (saved.Count > 0)
                    {
                        state = saved.Pop();
                    }
                    // Unpaired Q → ignored.
                    break;

                case "cm":
                    if (TryMatrix(operands, out var concat))
                    {
                        // With row vectors the new matrix acts before the old CTM. Example: CTM
                        // scales by 2 and `cm` translates by (10,0), so the point (0,0) maps to
                        // (10,0) and then to (20,0). Reversing the product would give (10,0).
                        state.Ctm = concat.Multiply(state.Ctm); // p·(concat·CTM)
                    }
                    break;

                // ---- Colour ---------------------------------------------------
                case "rg":
                // For `sc`/`scn` the operand count selects the space: 1 is grey, 3 is RGB, 4 is
                // CMYK.
                case "sc":
                case "scn":
                case "g":
                case "k":
                    // Only fill operators are listed; stroke colour operators leave FillGray
                    // unchanged. An unparseable colour stores null here.
                    state.FillGray = FillGrayOf(op.Operator, operands);
                    break;

                case "cs":
                    // Selecting a colour space resets the fill colour to black.
                    state.FillGray = 0d;
                    break;

                case "w":
                    // A `w` without a numeric operand leaves the width unchanged.
                    if (TryNumber1(operands, out var w))
                    {
                        state.LineWidth = w;
                    }
                    break;

                // ---- Path construction ---------------------------------------
                case "m":
                    if (TryNumber2(operands, out var mx, out var my))
                    {
                        // An `m` past the subpath cap is ignored, so currentSubpath stays on the
                        // previous subpath.
                        if (subpaths.Count >= MaxSubpathsPerPath)
                        {
                            break; // drop oversize
                        }
                        currentSubpath = new List<(double, double)>();
                        subpaths.Add(currentSubpath);
                        AddPoint(currentSubpath, mx, my, ref pointCount);
                        currentPoint = (mx, my);
                        subpathStart = (mx, my);
                    }
                    break;

                case "l":
                    // `l` before any `m` or `re` is ignored.
                    if (currentSubpath is not null && TryNumber2(operands, out var lx, out var ly))
                    {
                        AddPoint(currentSubpath, lx, ly, ref pointCount);
                        currentPoint = (lx, ly);
                    }
                    break;

                case "c":
                    if (currentSubpath is not null && operands.Count >= 6
                        && TryNumber(operands[0], out var c1x) && TryNumber(operands[1], out var c1y)
                        && TryNumber(operands[2], out var c2x) && TryNumber(operands[3], out var c2y)
                        && TryNumber(operands[4], out var c3x) && TryNumber(operands[5], out var c3y))
                    {
                        // Control points are stored as ordinary vertices. The bounding box then
                        // covers the control polygon, which contains the curve.
                        AddPoint(currentSubpath, c1x, c1y, ref pointCount);
                        AddPoint(currentSubpath, c2x, c2y, ref pointCount);
                        AddPoint(currentSubpath, c3x, c3y, ref pointCount);
                        currentPoint = (c3x, c3y);
                    }
                    break;

                case "v":
                    // Current point is the first control point.
                    if (currentSubpath is not null && operands.Count >= 4
                        && TryNumber(operands[0], out var v2x) && TryNumber(operands[1], out var v2y)
                        && TryNumber(operands[2], out var v3x) && TryNumber(operands[3], out var v3y))
                    {
                        // The first control point is the current point, which is already stored,
                        // so only two points are added.
                        AddPoint(currentSubpath, v2x, v2y, ref pointCount);
                        AddPoint(currentSubpath, v3x, v3y, ref pointCount);
                        currentPoint = (v3x, v3y);
                    }
                    break;

                case "y":
                    // Final control point == endpoint.
                    if (currentSubpath is not null && operands.Count >= 4
                        && TryNumber(operands[0], out var u2x) && TryNumber(operands[1], out var u2y)
                        && TryNumber(operands[2], out var u3x) && TryNumber(operands[3], out var u3y))
                    {
                        // The first operand pair is the first control point; no separate endpoint
                        // control is stored.
                        AddPoint(currentSubpath, u2x, u2y, ref pointCount);
                        AddPoint(currentSubpath, u3x, u3y, ref pointCount);
                        currentPoint = (u3x, u3y);
                    }
                    break;

                case "re":
                    if (operands.Count >= 4
                        && TryNumber(operands[0], out var rx) && TryNumber(operands[1], out var ry)
                        && TryNumber(operands[2], out var rw) && TryNumber(operands[3], out var rh))
                    {
                        if (subpaths.Count >= MaxSubpathsPerPath)
                        {
                            break;
                        }
                        // A rectangle is its own closed subpath.
                        var rect = new List<(double, double)>();
                        // Example: `10 20 30 40 re` stores (10,20), (40,20), (40,60), (10,60),
                        // (10,20). A negative width or height gives the same box traced the other
                        // way.
                        subpaths.Add(rect);
                        AddPoint(rect, rx, ry, ref pointCount);
                        AddPoint(rect, rx + rw, ry, ref pointCount);
                        AddPoint(rect, rx + rw, ry + rh, ref pointCount);
                        AddPoint(rect, rx, ry + rh, ref pointCount);
                        AddPoint(rect, rx, ry, ref pointCount);
                        currentSubpath = rect;
                        currentPoint = (rx, ry);
                        subpathStart = (rx, ry);
                    }
                    break;

                case "h":
                    if (currentSubpath is not null && currentSubpath.Count > 0)
                    {
                        AddPoint(currentSubpath, subpathStart.X, subpathStart.Y, ref pointCount);
                        currentPoint = subpathStart;
                    }
                    break;

                // ---- Path painting -------------------------------------------
                case "S":
                    EmitPath(PathPaint.Stroke, opIndex);
                    break;

                case "s":
                    // The subpath is closed before emitting, so the stroke includes the closing
                    // segment.
                    CloseCurrentSubpath();
                    EmitPath(PathPaint.Stroke, opIndex);
                    break;

                case "f":
                case "F":
                    EmitPath(PathPaint.Fill, opIndex);
                    break;

                case "f*":
                    EmitPath(PathPaint.EoFill, opIndex);
                    break;

                case "B":
                    EmitPath(PathPaint.FillStroke, opIndex);
                    break;

                case "b":
                    CloseCurrentSubpath();
                    EmitPath(PathPaint.FillStroke, opIndex);
                    break;

                case "B*":
                    EmitPath(PathPaint.EoFillStroke, opIndex);
                    break;

                case "b*":
                    CloseCurrentSubpath();
                    EmitPath(PathPaint.EoFillStroke, opIndex);
                    break;

                case "n":
                    // `n` still records the path as None, subject to visibility, unless a clip is
                    // pending.
                    EmitPath(PathPaint.None, opIndex);
                    break;

                // ---- Clip: honoured at the next path end ----------------------
                case "W":
                case "W*":
                    // `W` does not end the path. The flag waits for the next paint or `n`.
                    pendingClip = true;
                    break;

                // ---- XObject invocation ---------------------------------------
                case "Do":
                {
                    // A `Do` without a name operand is ignored.
                    if (operands.Count < 1 || operands[0] is not PdfName nameObj)
                    {
                        break;
                    }

                    var descended = false;
                    // The depth test runs before Enter. At the cap the source is not consulted and
                    // the name falls through to a plain placement.
                    if (forms is not null && depth < MaxXObjectDepth
                        && forms.Enter(nameObj.Value) is { } form)
                    {
                        descended = true;
                        try
                        {
                            var formState = state;
                            // The Form /Matrix acts before the caller's CTM, the same ordering as
                            // `cm`. The nested walk starts from a copy of the caller's line width
                            // and fill grey. Changes made inside the Form stay in that walk's own
                            // state.
                            formState.Ctm = form.Matrix.Multiply(state.Ctm);
                            ClipBox childClip;
                            var fb = form.BBox;
                            if (fb is not null && fb.Length == 4)
                            {
                                // The /BBox is in Form space, so it is mapped through the Form's
                                // full CTM and then intersected with the parent clip. This makes
                                // clips only narrow as nesting deepens.
                                childClip = clip.Intersect(ClipBox.FromTransformedRect(
                                    fb[0], fb[1], fb[2], fb[3], formState.Ctm));
                            }
                            else
                            {
                                childClip = clip; // no /BBox: unprovable, inherit
                            }
                            WalkCore(form.Operations, forms, xObjects, inlineImages, paths, zIndex,
                                formState, depth + 1, form.Path, opIndex, childClip);
                        }
                        finally
                        {
                            // Each successful Enter gets exactly one Leave, even when the nested
                            // walk throws.
                            forms.Leave();
                        }
                    }

                    // A descended Form records nothing itself, even if it painted nothing. Only
                    // unresolved names and names skipped by the depth cap become placements.
                    if (!descended && xObjects.Count + inlineImages.Count + paths.Count < MaxElements
                        && VisibleUnitSquare(state.Ctm, clip))
                    {
                        xObjects.Add(new XObjectPlacement(nameObj.Value, state.Ctm,
                            zIndex.Next(), opIndex, path));
                    }
                    break;
                }

                // ---- Inline image --------------------------------------------
                case "BI":
                    // BI/ID/EI are tokenized as one operation whose first operand
                    // is the inline-image dictionary.
                    if (operands.Count >= 1 && operands[0] is PdfDictionary parameters
                        && xObjects.Count + inlineImages.Count + paths.Count < MaxElements
                        && VisibleUnitSquare(state.Ctm, clip))
                    {
                        // The CTM is the image's unit-square placement.
                        inlineImages.Add(new InlineImagePlacement(parameters, state.Ctm,
                            zIndex.Next(), opIndex, path));
                    }
                    break;

                // All other operators are consumed without mutating the
                // F3.2 geometry state.
            }
        }
    }

    private static void AddPoint(
        List<(double X, double Y)> subpath, double x, double y, ref int pointCount)
    {
        // Points beyond the cap are dropped silently. A rectangle or closing point may therefore
        // be truncated.
        if (pointCount >= MaxPointsPerPath)
        {
            return; // hard cap (F0.6); drop further points rather than throwing
        }

        subpath.Add((x, y));
        pointCount++;
    }

    private static bool TryNumber(PdfObject? o, out double value)
    {
        // Only integers and reals count as numbers; any other operand fails the parse.
        switch (o)
        {
            case PdfInteger i:
                value = i.Value;
                return true;
            case PdfReal r:
                value = r.Value;
                return true;
            default:
                value = 0;
                return false;
        }
    }

    private static bool TryNumber1(IReadOnlyList<PdfObject> operands, out double value)
    {
        if (operands.Count >= 1 && TryNumber(operands[0], out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    private static bool TryNumber2(IReadOnlyList<PdfObject> operands, out double x, out double y)
    {
        if (operands.Count >= 2 && TryNumber(operands[0], out x) && TryNumber(operands[1], out y))
        {
            return true;
        }

        x = 0;
        y = 0;
        return false;
    }

    private static bool TryMatrix(IReadOnlyList<PdfObject> operands, out TextMatrix matrix)
    {
        // A `cm` with fewer than six numeric operands is ignored entirely.
        if (operands.Count >= 6
            && TryNumber(operands[0], out var a)
            && TryNumber(operands[1], out var b)
            && TryNumber(operands[2], out var c)
            && TryNumber(operands[3], out var d)
            && TryNumber(operands[4], out var e)
            && TryNumber(operands[5], out var f))
        {
            matrix = new TextMatrix(a, b, c, d, e, f);
            return true;
        }

        matrix = TextMatrix.Identity;
        return false;
    }

    /// <summary>
    /// Derives a 0..1 luminance for the supported fill colour operators (all of whose
    /// operands are numeric device colours). Returns null when the operator is a
    /// non-numeric form (e.g. `scn` with a trailing pattern name, or an unrecognised
    /// arity) so the caller can keep its conservative default.
    /// </summary>
    private static double? FillGrayOf(string op, IReadOnlyList<PdfObject> operands)
    {
        // A name operand (tint transform / pattern) is not a numeric colour.
        if (operands.Count > 0
            && operands[operands.Count - 1] is PdfName)
        {
            return null;
        }

        // Zero operands give an empty array, which reaches the default and returns null.
        var values = new double[operands.Count];
        for (var i = 0; i < values.Length; i++)
        {
            if (!TryNumber(operands[i], out var n))
            {
                return null;
            }

            // Clamping before weighting keeps the result within 0..1.
            values[i] = Math.Clamp(n, 0d, 1d);
        }

        switch (op, values.Length)
        {
            case ("g" or "sc" or "scn", 1):
                return values[0];

            case ("rg" or "sc" or "scn", 3):
                // Example: `1 0 0 rg` gives 0.299.
                return 0.299 * values[0] + 0.587 * values[1] + 0.114 * values[2];

            case ("k" or "sc" or "scn", 4):
                // Example: `0 0 0 0.5 k` gives 0.5, and `1 0 0 0 k` gives 0.701.
                return (0.299 * (1d - values[0]) + 0.587 * (1d - values[1]) + 0.114 * (1d - values[2]))
                    * (1d - values[3]);

            default:
                return null;
        }
    }

    /// <summary>
    /// Whether a unit-square placement (an image XObject's paint box / an inline
    /// image's bounds at <paramref name="ctm"/>) can coincide with the clip: the
    /// padded axis-aligned device box overlaps the clip box. An unbounded clip passes
    /// everything (prior behaviour).
    /// </summary>
    private static bool VisibleUnitSquare(TextMatrix ctm, ClipBox clip)
    {
        if (!clip.IsBounded)
        {
            return true;
        }

        var box = ClipBox.FromTransformedRect(0, 0, 1, 1, ctm);
        return clip.Overlaps(box.X0, box.Y0, box.X1, box.Y1);
    }

    /// <summary>
    /// Whether a vector path's padded device bounding box can overlap the clip box.
    /// Bounds native path points through the already transformed device polygon; the
    /// path's own stroke width is intentionally ignored here.
    /// </summary>
    private static bool VisiblePath(
        List<IReadOnlyList<(double X, double Y)>> subpaths, ClipBox clip)
    {
        if (!clip.IsBounded)
        {
            return true;
        }

        var x0 = double.PositiveInfinity;
        var y0 = double.PositiveInfinity;
        var x1 = double.NegativeInfinity;
        var y1 = double.NegativeInfinity;
        foreach (var subpath in subpaths)
        {
            foreach (var (x, y) in subpath)
            {
                x0 = Math.Min(x0, x);
                x1 = Math.Max(x1, x);
                y0 = Math.Min(y0, y);
                y1 = Math.Max(y1, y);
            }
        }

        // A path without points cannot be bounded, so it is kept.
        return double.IsInfinity(x0) || clip.Overlaps(x0, y0, x1, y1);
    }

    private sealed class ZCounter
    {
        private int _value;

        /// <summary>
        /// Post-increment starts at 0. The counter is shared across nesting, so z follows global
        /// paint order.
        /// </summary>
        public int Next() => _value++;
    }

    private struct GraphicsState
    {
        public TextMatrix Ctm;
        public double LineWidth;
        public double? FillGray;

        /// <summary>
        /// These are the PDF initial values: identity CTM, line width 1 and black fill.
        /// </summary>
        public static GraphicsState Initial => new()
        {
            Ctm = TextMatrix.Identity,
            LineWidth = 1,
            FillGray = 0d,
        };
    }
}
