/*
 * Builds parts of a LayoutDocument from a parsed PDF: viewer preferences from the catalog, the
 * bookmark outline tree, and the styling of imported vector shapes. Viewer preferences and outline
 * entries are read separately and written straight onto the document. For each path operation,
 * GradientFor measures the path's bounding box and TryBuildGradient turns a shading pattern into a
 * FrameGradient expressed as fractions of that box. ApplyGraphicsState then copies stroke, dash,
 * opacity, blend and overprint settings onto the ShapeFrame, attaches that gradient and derives a
 * polygon clip, while BuildPathSegments rewrites the path relative to the box corner.
 * OutlineTarget reads document.Pages, so outline targets get a page height only for pages already
 * added.
 */
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Grafik;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Structure;
using PdfPageMode = AlnoTo.Layout.Pdf.PdfPageMode;

namespace Wellavik.PDFTools.PdfImport;

/// <summary>
/// Erzeugt aus einem geparsten PDF-Dokument ein <see cref="LayoutDocument"/>.
/// </summary>
public static partial class PdfToLayoutDocument
{
    /// <summary>
    /// Reads the catalog's ViewerPreferences dictionary; when it is absent or not a dictionary the
    /// document keeps whatever preferences it already had.
    /// </summary>
    private static void ImportViewerPreferences(
        LayoutDocument document,
        PdfDocument source)
    {
        ObjectResolver resolver = source.Resolver;
        PdfObject? value = resolver.Resolve(source.Catalog["ViewerPreferences"]);
        if (value is not PdfDictionary vp)
        {
            return;
        }
        // Returns null unless the resolved entry is a PdfBoolean, so a missing key stays distinct
        // from an explicit false.
        bool? Flag(string key) =>
            resolver.Resolve(vp[key]) is PdfBoolean flag ? flag.Value : null;
        // Each name-valued entry maps only its known names and becomes null otherwise; for example
        // Direction "R2L" gives ReadingDirection.R2L, "L2R" gives L2R, and any other name or a
        // non-name value gives null.
        var settings = new ViewerPreferences
        {
            HideToolbar = Flag("HideToolbar"),
            HideMenubar = Flag("HideMenubar"),
            HideWindowUI = Flag("HideWindowUI"),
            FitWindow = Flag("FitWindow"),
            CenterWindow = Flag("CenterWindow"),
            DisplayDocTitle = Flag("DisplayDocTitle"),
            NonFullScreenPageMode =
                resolver.Resolve(vp["NonFullScreenPageMode"]) is PdfName pageMode
                && ParsePageMode(pageMode.Value) is { } mode
                    ? mode : null,
            Direction = resolver.Resolve(vp["Direction"]) is PdfName direction
                && direction.Value is "L2R" or "R2L"
                ? direction.Value == "R2L"
                    ? ReadingDirection.R2L
                    : ReadingDirection.L2R
                : null,
            PrintScaling = resolver.Resolve(vp["PrintScaling"]) is PdfName scaling
                && scaling.Value is "None" or "AppDefault"
                ? scaling.Value == "None"
                    ? PrintScaling.None
                    : PrintScaling.AppDefault
                : null,
            Duplex = resolver.Resolve(vp["Duplex"]) is PdfName duplex
                ? duplex.Value switch
                {
                    "Simplex" => DuplexMode.Simplex,
                    "DuplexFlipShortEdge" => DuplexMode.DuplexFlipShortEdge,
                    "DuplexFlipLongEdge" => DuplexMode.DuplexFlipLongEdge,
                    _ => null
                }
                : null
        };
        // Only counts from 1 to int.MaxValue are kept, which keeps the cast below in int range;
        // zero, negative or larger values leave NumCopies unset.
        if (resolver.Resolve(vp["NumCopies"]) is PdfInteger copies
            && copies.Value is >= 1 and <= int.MaxValue)
        {
            settings.NumCopies = (int)copies.Value;
        }
        // Assigned even when every entry resolved to null, so an empty preferences dictionary
        // still yields a settings object.
        document.ViewerPreferences = settings;
    }

    private static void ImportOutline(LayoutDocument document, ReadOnlyMemory<byte> pdf, int pageCount)
    {
        // With no pages no destination index can be valid, so no outline is imported.
        if (pageCount == 0)
        {
            return;
        }
        // Outlines are extracted from the raw PDF bytes, not from the parsed document object.
        foreach (ExtractedOutline outline in OutlineExtractor.Extract(pdf))
        {
            if (string.IsNullOrEmpty(outline.Title))
            {
                // Skipping an untitled entry also drops its whole subtree, because its children
                // are only added through the recursive call below.
                continue;
            }
            (int page, double top) = OutlineTarget(document, outline, pageCount);
            OutlineItem item = document.AddOutline(outline.Title, page, 0, top);
            item.IsOpen = outline.IsOpen;
            // Top-level children start at depth 1, so depth counts nesting below the root items.
            AddOutlineChildren(document, item, outline.Children, pageCount, 1);
        }
    }

    private static void AddOutlineChildren(
        LayoutDocument document,
        OutlineItem parent,
        IReadOnlyList<ExtractedOutline> children,
        int pageCount,
        int depth)
    {
        // Bounds the recursion: levels at depth 1 through 50 are added, and anything at depth 51
        // or deeper is silently dropped.
        if (depth > 50)
        {
            return;
        }
        foreach (ExtractedOutline child in children)
        {
            if (string.IsNullOrEmpty(child.Title))
            {
                continue;
            }
            (int page, double top) = OutlineTarget(document, child, pageCount);
            OutlineItem item = parent.AddChild(child.Title, page, 0, top);
            item.IsOpen = child.IsOpen;
            AddOutlineChildren(document, item, child.Children, pageCount, depth + 1);
        }
    }

    /// <summary>
    /// Picks the target page and a vertical position for an outline entry; a missing or
    /// out-of-range destination falls back to page 0, so index 7 with pageCount 5 targets page 0.
    /// </summary>
    private static (int Page, double Top) OutlineTarget(
        LayoutDocument document,
        ExtractedOutline outline,
        int pageCount)
    {
        int page = outline.DestinationPageIndex is { } index
            && index >= 0 && index < pageCount ? index : 0;
        // The position is the full height of the target page in points, or 0 when the document
        // holds fewer layout pages than the chosen index.
        double top = page < document.Pages.Count
            ? document.Pages[page].Size.HeightPoints : 0;
        return (page, top);
    }

    /// <summary>
    /// Computes the path's bounding box and asks TryBuildGradient for a gradient normalised to it;
    /// an empty path keeps the infinite start values, which gives a non-positive width, so no
    /// gradient results.
    /// </summary>
    private static FrameGradient? GradientFor(
        ObjectResolver resolver,
        PdfDictionary page,
        PathDisplayOp path,
        double x0,
        double y0)
    {
        // Curve extrema via their control points (convex hull: endpoints +
        // controls), unless the path is an axis-aligned ellipse.
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        bool hasCurves = false;
        foreach (DisplaySubpath subpath in path.Subpaths)
        {
            Extend(subpath.StartX, subpath.StartY, ref minX, ref minY, ref maxX, ref maxY);
            foreach (DisplaySegment segment in subpath.Segments)
            {
                // Any single curve segment sets this, which decides whether control points must
                // widen the box.
                hasCurves |= segment is CurveSegment;
                Extend(segment.EndX, segment.EndY, ref minX, ref minY, ref maxX, ref maxY);
            }
        }
        if (hasCurves && !IsAxisAlignedEllipse(path.Subpaths, minX, minY, maxX, maxY))
        {
            // A Bézier curve lies inside the hull of its endpoints and control points, so the
            // widened box always contains the curve but may be larger than it.
            ExtendByControlPoints(path, ref minX, ref minY, ref maxX, ref maxY);
        }
        if (!AllFinite(minX, minY, maxX, maxY))
        {
            return null;
        }
        return TryBuildGradient(
            resolver,
            page,
            path.State.FillColor,
            minX,
            minY,
            maxX - minX,
            maxY - minY);
    }

    /// <summary>
    /// Copies the stroke and fill state onto the frame; the clip step reads frame.X, frame.Y and
    /// frame.FrameSize, so the frame's geometry must be set before this is called.
    /// </summary>
    private static void ApplyGraphicsState(
        ShapeFrame frame,
        PathDisplayOp path,
        FrameGradient? gradient,
        double x0,
        double y0)
    {
        DisplayGraphicsState state = path.State;
        double ctmScale = CtmScale(state.Ctm);
        // Widths are scaled by the CTM; for example a width of 2 under a CTM with a = d = 0.5
        // gives a scale of 0.5 and a width of 1, while zero, negative or non-finite widths become
        // 0.1.
        double lineWidth = double.IsFinite(state.LineWidth) && state.LineWidth > 0
            ? state.LineWidth * ctmScale
            : 0.1;
        // Guards the product too, since a huge width times the scale can overflow to infinity.
        frame.LineWidth = double.IsFinite(lineWidth) && lineWidth > 0
            ? lineWidth
            : 0.1;
        // Any cap or join value other than the listed ones falls back to Butt or Miter.
        frame.LineCap = state.LineCap switch
        {
            DisplayLineCap.Round => AlnoTo.Grafik.LineCap.Round,
            DisplayLineCap.Square => AlnoTo.Grafik.LineCap.Square,
            _ => AlnoTo.Grafik.LineCap.Butt
        };
        frame.LineJoin = state.LineJoin switch
        {
            DisplayLineJoin.Round => AlnoTo.Grafik.LineJoin.Round,
            DisplayLineJoin.Bevel => AlnoTo.Grafik.LineJoin.Bevel,
            _ => AlnoTo.Grafik.LineJoin.Miter
        };
        // Dash entries are stored as multiples of the line width: dash [3 1] with CTM scale 1 and
        // width 0.5 becomes [6, 2].
        if (state.DashArray is { Count: > 0 } dashArray && frame.LineWidth > 0)
        {
            var dash = new List<double>();
            foreach (double raw in dashArray)
            {
                if (!double.IsFinite(raw) || raw < 0)
                {
                    // Malformed or negative entry → paint solid.
                    dash.Clear();
                    break;
                }
                dash.Add(raw * ctmScale / frame.LineWidth);
            }
            // An all-zero dash array would draw nothing, so it is ignored and the line stays
            // solid.
            if (dash.Count > 0 && dash.Exists(v => v > 0))
            {
                frame.DashLengths = dash;
            }
        }
        // Only alphas in [0, 1) are applied; fully opaque 1 and out-of-range values leave the
        // frame's opacity untouched, and the same rule holds for stroke alpha below.
        if (double.IsFinite(state.FillAlpha) && state.FillAlpha >= 0 && state.FillAlpha < 1)
        {
            frame.FillOpacity = state.FillAlpha;
        }
        if (double.IsFinite(state.StrokeAlpha) && state.StrokeAlpha >= 0 && state.StrokeAlpha < 1)
        {
            frame.StrokeOpacity = state.StrokeAlpha;
        }
        // Normal and Compatible are treated as the default blend; any other non-empty name is
        // copied verbatim without checking.
        string blendMode = state.BlendMode;
        if (blendMode is { Length: > 0 }
            && !string.Equals(blendMode, "Normal", StringComparison.Ordinal)
            && !string.Equals(blendMode, "Compatible", StringComparison.Ordinal))
        {
            frame.BlendMode = blendMode;
        }
        frame.FillOverprint = state.OverprintFill;
        frame.StrokeOverprint = state.OverprintStroke;
        if (gradient is not null)
        {
            frame.FillGradient = gradient;
        }
        frame.ClipPathShape = TryBuildImportedClip(path, frame, x0, y0);
    }

    /// <summary>
    /// Turns the active clip into a frame-local polygon, but only when it is a single clip path
    /// with one subpath made solely of straight segments, and never for line frames.
    /// </summary>
    private static ClipShape? TryBuildImportedClip(PathDisplayOp path, ShapeFrame frame, double x0, double y0)
    {
        if (frame.Kind == ShapeKind.Line)
        {
            return null;
        }
        IReadOnlyList<DisplayClipPath> active = path.State.Clip;
        if (active.Count != 1 || active[0].Subpaths.Count != 1)
        {
            return null;
        }
        DisplaySubpath subpath = active[0].Subpaths[0];
        if (subpath.Segments.Count == 0 || subpath.Segments.Any(segment => segment is not LineSegment))
        {
            // Curved clips would require exact containment, so only
            // explicitly polygonal clips become native frame clips.
            return null;
        }
        double frameMinX = frame.X + x0;
        double frameMinY = frame.Y + y0;
        double frameHeight = frame.FrameSize.Height;
        if (!AllFinite(frameMinX, frameMinY, frameHeight) || frameHeight <= 0d)
        {
            return null;
        }
        var values = new List<double>();
        // Converts device coordinates to frame-local ones with y flipped: for a frame whose
        // minimum corner is (100, 200) and height 50, the point (110, 240) becomes (10, 10).
        void AddPoint(double deviceX, double deviceY)
        {
            // Non-finite points are skipped individually instead of rejecting the whole clip.
            if (!double.IsFinite(deviceX) || !double.IsFinite(deviceY))
            {
                return;
            }
            values.Add(deviceX - frameMinX);
            values.Add(frameHeight - (deviceY - frameMinY));
        }
        AddPoint(subpath.StartX, subpath.StartY);
        foreach (DisplaySegment segment in subpath.Segments)
        {
            AddPoint(segment.EndX, segment.EndY);
        }
        // Compares the last point with the start within 0.01 so a closing segment does not add a
        // duplicate vertex.
        if (values.Count >= 4 &&
            Math.Abs(values[0] - values[^2]) < 0.01 &&
            Math.Abs(values[1] - values[^1]) < 0.01)
        {
            // Drop a final point equal to the start; ClipShape closes
            // polygons itself.
            values.RemoveRange(values.Count - 2, 2);
        }
        // Fewer than six values means fewer than three vertices, which cannot form a polygon.
        if (values.Count < 6)
        {
            return null;
        }
        return new ClipShape(
            ClipShapeKind.Polygon,
            values,
            new bool[values.Count]);
    }

    /// <summary>
    /// Uniform scale factor of a content-stream CTM (√|det|), guarded so a
    /// degenerate matrix never yields zero or infinity.
    /// </summary>
    private static double CtmScale(TextMatrix ctm)
    {
        // For example a CTM with A = 2, D = 3 and B = C = 0 gives √6 ≈ 2.449, while a singular
        // matrix such as all ones has determinant 0 and falls back to 1.
        double determinant = Math.Abs(ctm.A * ctm.D - ctm.B * ctm.C);
        double scale = Math.Sqrt(determinant);
        return double.IsFinite(scale) && scale > 0 ? scale : 1;
    }

    /// <summary>
    /// Rewrites the path relative to (minX, minY) without flipping y; returns null when no line or
    /// curve operation survives, for instance for a path that only moves.
    /// </summary>
    private static List<ShapePathSegment>? BuildPathSegments(PathDisplayOp path, double minX, double minY)
    {
        var result = new List<ShapePathSegment>();
        foreach (DisplaySubpath subpath in path.Subpaths)
        {
            // A subpath with a non-finite start is dropped along with all of its segments, since
            // there is no point to move to.
            if (!double.IsFinite(subpath.StartX) || !double.IsFinite(subpath.StartY))
            {
                continue;
            }
            result.Add(new ShapePathSegment(
                ShapePathOperation.MoveTo, subpath.StartX - minX, subpath.StartY - minY,
                0, 0, 0, 0));
            foreach (DisplaySegment segment in subpath.Segments)
            {
                // Non-finite lines or curves fail their guards and are dropped one by one, so the
                // remaining segments join onto the previous point.
                switch (segment)
                {
                    case LineSegment line when double.IsFinite(line.X) && double.IsFinite(line.Y):
                        result.Add(new ShapePathSegment(
                            ShapePathOperation.LineTo, line.X - minX, line.Y - minY,
                            0, 0, 0, 0));
                        break;
                    case CurveSegment curve when curve.IsFiniteCurve():
                        result.Add(ShapePathSegment.Curve(
                            curve.C1X - minX, curve.C1Y - minY,
                            curve.C2X - minX, curve.C2Y - minY,
                            curve.X - minX, curve.Y - minY));
                        break;
                }
            }
            if (subpath.Closed)
            {
                result.Add(new ShapePathSegment(
                    ShapePathOperation.Close, 0, 0, 0, 0, 0, 0));
            }
        }
        return result.Exists(s =>
            s.Operation is ShapePathOperation.LineTo or ShapePathOperation.CurveTo)
            ? result
            : null;
    }

    /// <summary>
    /// Serves as the guard for curve segments in BuildPathSegments, requiring all six coordinates
    /// to be finite.
    /// </summary>
    private static bool IsFiniteCurve(this CurveSegment curve) =>
        double.IsFinite(curve.C1X) && double.IsFinite(curve.C1Y) &&
        double.IsFinite(curve.C2X) && double.IsFinite(curve.C2Y) &&
        double.IsFinite(curve.X) && double.IsFinite(curve.Y);

    private static void ExtendByControlPoints(
        PathDisplayOp path,
        ref double minX,
        ref double minY,
        ref double maxX,
        ref double maxY)
    {
        // Adds both control points of every curve in every subpath; line segments contribute
        // nothing here because their endpoints were already counted.
        foreach (DisplaySubpath subpath in path.Subpaths)
        {
            foreach (DisplaySegment segment in subpath.Segments)
            {
                if (segment is CurveSegment curve)
                {
                    Extend(curve.C1X, curve.C1Y, ref minX, ref minY, ref maxX, ref maxY);
                    Extend(curve.C2X, curve.C2Y, ref minX, ref minY, ref maxX, ref maxY);
                }
            }
        }
    }

    /// <summary>
    /// Recognises a single closed contour of exactly four curves whose start and every endpoint sit
    /// at the middle of a box edge, so the box from endpoints alone is already tight.
    /// </summary>
    private static bool IsAxisAlignedEllipse(
        IReadOnlyList<DisplaySubpath> subpaths,
        double minX,
        double minY,
        double maxX,
        double maxY)
    {
        if (subpaths.Count != 1
            || !subpaths[0].Closed
            || subpaths[0].Segments.Count != 4)
        {
            return false;
        }
        double centerX = (minX + maxX) / 2;
        double centerY = (minY + maxY) / 2;
        // Tolerance is 2% of the extent with a floor of 0.05; a box 100 wide and 40 high gives 2
        // and 0.8, so the start (100, 20) qualifies via the centre height and the right edge.
        double epsilonX = Math.Max(0.05, (maxX - minX) * 0.02);
        double epsilonY = Math.Max(0.05, (maxY - minY) * 0.02);
        bool OnMidEdge(double x, double y) =>
            Near(x, centerX, epsilonX) && (Near(y, minY, epsilonY) || Near(y, maxY, epsilonY))
            || Near(y, centerY, epsilonY) && (Near(x, minX, epsilonX) || Near(x, maxX, epsilonX));
        DisplaySubpath contour = subpaths[0];
        if (!OnMidEdge(contour.StartX, contour.StartY))
        {
            return false;
        }
        foreach (DisplaySegment segment in contour.Segments)
        {
            if (segment is not CurveSegment curve || !OnMidEdge(curve.X, curve.Y))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Supports only fills coloured by a shading pattern (PatternType 2) whose shading is axial
    /// (type 2) or radial (type 3); every missing or unexpected link in the chain returns null so
    /// the caller keeps its plain fill.
    /// </summary>
    private static FrameGradient? TryBuildGradient(
        ObjectResolver resolver,
        PdfDictionary? page,
        DisplayColor color,
        double minX,
        double minY,
        double width,
        double height)
    {
        try
        {
            if (color.Kind != DisplayColorSpaceKind.Pattern
                || string.IsNullOrEmpty(color.SpaceName)
                || width <= 0
                || height <= 0)
            {
                return null;
            }
            // The pattern is looked up by the colour's space name in the Pattern dictionary of the
            // page's effective resources, and stream patterns contribute their dictionary.
            PdfDictionary? resources = PageEditing.EffectiveResources(resolver, page);
            PdfDictionary? patterns = resolver.Resolve(resources?["Pattern"]) as PdfDictionary;
            if (patterns is null || resolver.Resolve(patterns[color.SpaceName!]) is not { } entry)
            {
                return null;
            }
            PdfDictionary? dict = entry switch
            {
                PdfDictionary d => d,
                PdfStream stream => stream.Dictionary,
                _ => null
            };
            if (dict is null
                || resolver.Resolve(dict["PatternType"]) is not PdfInteger type
                || type.Value != 2L
                || resolver.Resolve(dict["Shading"]) is not { } shading)
            {
                return null;
            }
            PdfDictionary? sh = shading switch
            {
                PdfDictionary d => d,
                PdfStream stream => stream.Dictionary,
                _ => null
            };
            if (sh is null
                || resolver.Resolve(sh["ShadingType"]) is not PdfInteger shadingType
                || shadingType.Value is not 2L and not 3L
                || ShadingColor.ReadKind(resolver, sh["ColorSpace"]) is not { } kind
                || PdfFunction.TryBuild(
                    resolver,
                    resolver.Resolve(sh["Function"]),
                    ShadingColor.Components(kind)) is not { } function)
            {
                return null;
            }
            // Axial coordinates need x0 y0 x1 y1, radial ones x0 y0 r0 x1 y1 r1, hence the minimum
            // of 4 or 6 values.
            List<double> coords = Numbers(resolver, sh["Coords"]);
            bool radial = shadingType.Value == 3;
            if (coords.Count < (radial ? 6 : 4))
            {
                return null;
            }
            // Gradient points pass through the pattern matrix and are then expressed as fractions
            // of the box, so with minX 100 and width 200 a mapped x of 150 becomes 0.25.
            TextMatrix matrix = Matrix(resolver, dict["Matrix"]);
            List<AlnoTo.Grafik.ColorStop> stops = SampleStops(resolver, sh, function, kind);
            // A gradient needs at least two colour stops to vary, so fewer yields no gradient.
            if (stops.Count < 2)
            {
                return null;
            }
            (bool extend0, bool extend1) = Extend(resolver, sh["Extend"]);
            if (!radial)
            {
                (double ax, double ay) = matrix.Apply(coords[0], coords[1]);
                (double bx, double by) = matrix.Apply(coords[2], coords[3]);
                if (!AllFinite(ax, ay, bx, by))
                {
                    return null;
                }
                return FrameGradient.Linear(
                    (ax - minX) / width, (ay - minY) / height,
                    (bx - minX) / width, (by - minY) / height,
                    (Farbraum)PdfColorSpace.DeviceRgb,
                    stops,
                    extend0,
                    extend1,
                    null);
            }
            (double ax1, double ay1) = matrix.Apply(coords[3], coords[4]);
            // Only the ending circle (centre coords[3], coords[4], radius coords[5]) is used; a
            // radius of 50 under a matrix scale of 2 in a 200 by 100 box gives 100 / 100 = 1.
            double radius = coords[5] * CtmScale(matrix);
            if (!AllFinite(ax1, ay1, radius) || radius <= 0)
            {
                return null;
            }
            return FrameGradient.Radial(
                (ax1 - minX) / width, (ay1 - minY) / height,
                radius / Math.Min(width, height),
                (Farbraum)PdfColorSpace.DeviceRgb,
                stops,
                extend0,
                extend1,
                null);
        }
        catch (Exception error) when (IsRecoverable(error))
        {
            // Errors that IsRecoverable accepts turn into a missing gradient, while any other
            // exception propagates to the caller.
            return null;
        }
    }
}
