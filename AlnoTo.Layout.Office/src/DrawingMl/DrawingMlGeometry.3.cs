using System.Xml.Linq;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Translates DrawingML preset-geometry names and adjustment values into resolver-independent
/// paths for the layout model.
/// </summary>
public static class DrawingMlGeometry
{
    /// <summary>The maximum chord error used when flattening a (closed) curvature model, in points.</summary>
    public const double CurveTolerance = 0.05;

    /// <summary>
    /// The preset names that can be evaluated.  <c>upArrow</c> is always included; where the
    /// engine has no data for it, it is evaluated by mirroring <c>downArrow</c>.
    /// </summary>
    public static IReadOnlyCollection<string> PresetNames => AllPresetNames.Value;

    /// <summary>
    /// Distinct keeps upArrow from being listed twice when the engine already has it, and the
    /// ordinal sort gives a stable order.
    /// </summary>
    private static readonly Lazy<IReadOnlyCollection<string>> AllPresetNames = new(() =>
        DrawingMlGeometryEngine.PresetNames.Append(UpArrow).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToArray());

    private const string UpArrow = "upArrow";
    private const string UpArrowSource = "downArrow";

    /// <summary>Whether a preset name has a complete guide/path model.</summary>
    public static bool IsKnownPreset(string presetName)
        => presetName == UpArrow || DrawingMlGeometryEngine.Preset(presetName) is not null;

    /// <summary>Maps a DrawingML preset name to the layout object's native preset view.</summary>
    public static DrawingMlPreset Classify(string presetName) => presetName switch
    {
        "rect" or "" or null => DrawingMlPreset.Rectangle,
        "roundRect" => DrawingMlPreset.RoundRect,
        "ellipse" => DrawingMlPreset.Ellipse,
        "rightArrow" => DrawingMlPreset.RightArrow,
        "leftArrow" => DrawingMlPreset.LeftArrow,
        "upArrow" => DrawingMlPreset.UpArrow,
        "downArrow" => DrawingMlPreset.DownArrow,
        "star5" => DrawingMlPreset.Star5,
        "triangle" => DrawingMlPreset.Triangle,
        "rtTriangle" => DrawingMlPreset.RightTriangle,
        "diamond" => DrawingMlPreset.Diamond,
        "parallelogram" => DrawingMlPreset.Parallelogram,
        "trapezoid" => DrawingMlPreset.Trapezoid,
        "pentagon" => DrawingMlPreset.Pentagon,
        "hexagon" => DrawingMlPreset.Hexagon,
        "octagon" => DrawingMlPreset.Octagon,
        "plus" => DrawingMlPreset.Plus,
        "line" or "straightConnector1" => DrawingMlPreset.Line,
        _ when IsKnownPreset(presetName) && presetName.Contains("Callout", StringComparison.Ordinal)
            => DrawingMlPreset.Callout,
        _ when IsKnownPreset(presetName) => DrawingMlPreset.Defined,
        _ => DrawingMlPreset.Other,
    };

    /// <summary>
    /// Evaluates a named ECMA-376 preset geometry as a display-ready path plus its literal text
    /// rectangle.  Where the engine has no <c>upArrow</c> data, it is evaluated by vertically
    /// mirroring <c>downArrow</c>.  <see langword="null"/> means that the size is unusable or the
    /// name or its preset data is absent, or the definition cannot be evaluated.  The returned
    /// geometry must not be cached as static preset data because all three inputs are document state.
    /// </summary>
    public static DrawingMlShapeGeometry? Evaluate(
        string presetName,
        IReadOnlyDictionary<string, double>? adjustments,
        double width,
        double height)
    {
        // Zero sizes pass; NaN, infinities, negatives and values of 10,000,000 points or more give
        // null.
        if (!Usable(width, height))
        {
            return null;
        }

        // The mirror is used only when the engine lacks upArrow; when it has the data, the
        // ordinary lookup below evaluates it.
        if (presetName == UpArrow && DrawingMlGeometryEngine.Preset(UpArrow) is null)
        {
            var source = DrawingMlGeometryEngine.Preset(UpArrowSource);
            // If downArrow is missing or cannot be evaluated, upArrow gives null too.
            if (source is null || EvaluateDefinition(source, adjustments, width, height) is not { } down)
            {
                return null;
            }
            // y' = H - y over every path point and the inclusive text rectangle.
            return MirrorVertically(down);
        }

        var definition = DrawingMlGeometryEngine.Preset(presetName);
        return definition is null ? null : EvaluateDefinition(definition, adjustments, width, height);
    }

    /// <summary>
    /// Only point coordinates change; every other segment field is copied unchanged by the with
    /// expressions.
    /// </summary>
    private static DrawingMlShapeGeometry MirrorVertically(DrawingMlShapeGeometry g)
    {
        double h = g.Height;
        var paths = g.Paths.Select(p => p with
        {
            Segments = p.Segments.Select(s => s with
            {
                Points = s.Points.Select(q => (q.X, h - q.Y)).ToArray(),
            }).ToArray(),
        }).ToArray();
        // Top and bottom swap roles so Top stays above Bottom. With h 100, top 10 and bottom 30
        // become top 70 and bottom 90.
        var r = g.TextRect;
        return g with
        {
            Paths = paths,
            TextRect = new(r.Left, h - r.Bottom, r.Right, h - r.Top),
            ConnectionSites = g.ConnectionSites.Select(c => new DrawingMlConnectionSite(
                c.X, h - c.Y, (360.0 - c.AngleDeg) % 360.0)).ToArray(),
        };
    }

    public static DrawingMlShapeGeometry? EvaluateCustom(XElement customGeometry, double width, double height)
    {
        // This throws on a null element even when the size is unusable, because the check runs
        // first.
        ArgumentNullException.ThrowIfNull(customGeometry);
        return Usable(width, height)
            ? EvaluateDefinition(customGeometry, adjustments: null, width, height)
            : null;
    }

    /// <summary>Resolves a shape's exact fixed or custom DrawingML geometry and literal text area.</summary>
    public static DrawingMlShapeGeometry? Evaluate(DrawingMlShapeProperties properties, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(properties);
        // Custom shapes never fall back to a preset name, so they give null without
        // CustomGeometry.
        if (properties.Preset == DrawingMlPreset.Custom)
        {
            return properties.CustomGeometry is { } custom
                ? EvaluateCustom(custom, width, height)
                : null;
        }

        return PresetNameOf(properties) is { } name
            ? Evaluate(name, properties.Adjustments, width, height)
            : null;
    }

    /// <summary>
    /// The text rectangle of the shape's evaluated geometry; where the geometry cannot be
    /// evaluated, the complete local box.
    /// </summary>
    public static DrawingMlTextRect TextRectangle(DrawingMlShapeProperties properties, double width, double height)
        => Evaluate(properties, width, height)?.TextRect
           ?? new(0, 0, Math.Max(0, width), Math.Max(0, height));

    /// <summary>
    /// An AutoShape's outline as points in the unit cell (x to the right, y up), curves flattened
    /// at <see cref="CurveTolerance"/>.  <see langword="null"/> means there is no outline: a preset
    /// without a canonical name, a rectangle, ellipse or line, a zero size, or a geometry that cannot be
    /// evaluated or has no paths.
    /// </summary>
    public static IReadOnlyList<(double X, double Y)>? Outline(
        DrawingMlPreset preset,
        IReadOnlyDictionary<string, double>? adjustments,
        double width,
        double height)
    {
        string? name = CanonicalName(preset);
        // rect, ellipse and line have no outline here; every other preset evaluates as an
        // ordinary path.
        if (name is null or "rect" or "ellipse" or "line" || width <= 0 || height <= 0
            || Evaluate(name, adjustments, width, height) is not { Paths.Count: > 0 } g)
        {
            return null;
        }

        // Only the first path is flattened, and only its first contour is used.
        var contours = DrawingMlGeometryEngine.Flatten(g.Paths[0], CurveTolerance);
        if (contours.Count == 0)
        {
            return null;
        }
        var pts = contours[0].Points;
        // One outline per shape: the first contour of the first path; the closing duplicate of
        // the start vertex is not part of the outline.
        if (contours[0].Closed && pts.Count > 1 && pts[^1] is var last && pts[0] is var first
            && last.X == first.X && last.Y == first.Y)
        {
            pts = pts.Take(pts.Count - 1).ToList();
        }
        // This maps into the unit cell with y flipped. With width 200 and height 100, the point
        // (50, 25) becomes (0.25, 0.75).
        return pts.Select(p => (p.X / width, 1 - p.Y / height)).ToArray();
    }

    // ------------------------------------------------------------------
    // Shape assembly
    // ------------------------------------------------------------------

    /// <summary>
    /// Creates the first displayable backing shape for a shape's native preset.
    /// </summary>
    public static ShapeFrame? CreateFrame(
        DrawingMlShapeProperties properties,
        double width,
        double height,
        bool flipH = false,
        bool flipV = false,
        double defaultStrokeWidth = 1)
        => CreateFrames(properties, width, height, flipH, flipV, defaultStrokeWidth).FirstOrDefault();

    public static IReadOnlyList<ShapeFrame> CreateFrames(
        DrawingMlShapeProperties properties,
        double width,
        double height,
        bool flipH = false,
        bool flipV = false,
        double defaultStrokeWidth = 1)
    {
        ArgumentNullException.ThrowIfNull(properties);
        // Zero sizes are allowed; an invisible shape, a negative size or a non-finite size gives
        // no frames.
        if (!properties.IsVisible || width < 0 || height < 0
            || !double.IsFinite(width) || !double.IsFinite(height))
        {
            return Array.Empty<ShapeFrame>();
        }

        var frames = new List<ShapeFrame>();
        if (properties.Preset == DrawingMlPreset.Line)
        {
            // Frame coordinates have y growing upward, so the unflipped line runs from top-left
            // (0, height) to bottom-right (width, 0). flipH swaps the x ends and flipV swaps the y
            // ends.
            var y = flipV ? 0 : height;
            var left = flipH ? width : 0;
            var right = flipH ? 0 : width;
            var frame = new ShapeFrame(ShapeKind.Polygon)
            {
                Points = [(left, y), (right, flipV ? height : 0)],
                Closed = false,
            };
            // Lines are never filled. They return before the shared shadow step, so their shadow
            // is set here.
            Style(frame, properties, width, height, defaultStrokeWidth, DrawingMlPathFill.None, stroke: true);
            frame.DropShadow = properties.HasShadow ? Shadow() : null;
            return [frame];
        }
        // Rectangle, Ellipse and Other always use the native frame kinds. A zero width or height
        // also skips the evaluated path and falls through to the custom path or the native frame.
        if (properties.Preset is not (DrawingMlPreset.Rectangle or DrawingMlPreset.Ellipse or DrawingMlPreset.Other)
            && Evaluate(properties, width, height) is { } npath
            && width > 0 && height > 0)
        {
            AddGeometryFrames(frames, npath, properties, width, height, flipH, flipV, defaultStrokeWidth);
        }
        else if (properties.Preset == DrawingMlPreset.Custom && properties.CustomPath is { } path)
        {
            // Path coordinates are fractions of the shape's OWN size, so one shape maps each
            // axis separately (never a single uniform scale).
            var frame = CustomFrame(path, width, height, flipH, flipV);
            Style(frame, properties, width, height, defaultStrokeWidth, DrawingMlPathFill.Normal, stroke: true);
            frames.Add(frame);
        }
        else
        {
            var frame = new ShapeFrame(properties.Preset == DrawingMlPreset.Ellipse ? ShapeKind.Ellipse : ShapeKind.Rectangle);
            Style(frame, properties, width, height, defaultStrokeWidth, DrawingMlPathFill.Normal, stroke: true);
            frames.Add(frame);
        }

        // Only the first frame gets the shadow, so a multi-frame shape casts it once.
        if (frames.Count > 0 && properties.HasShadow)
        {
            frames[0].DropShadow = Shadow();
        }
        return frames;
    }

    private static void AddGeometryFrames(
        List<ShapeFrame> frames,
        DrawingMlShapeGeometry geometry,
        DrawingMlShapeProperties properties,
        double width,
        double height,
        bool flipH,
        bool flipV,
        double defaultStrokeWidth)
    {
        // A gradient start colour alone is enough to allow filling.
        bool canFill = properties.FillHex is not null || properties.GradientStartHex is not null;
        bool canStroke = properties.StrokeHex is not null;
        foreach (var path in geometry.Paths)
        {
            bool fill = path.Filled && canFill;
            bool stroke = path.Stroked && canStroke;
            if (!fill && !stroke)
            {
                continue;
            }

            var contours = DrawingMlGeometryEngine.Flatten(path, CurveTolerance)
                .Select(s => (Points: (IReadOnlyList<(double X, double Y)>)[.. s.Points.Select(p => (flipH ? width - p.X : p.X, flipV ? p.Y : height - p.Y))], s.Closed))
                .ToList();
            if (contours.Count == 0)
            {
                continue;
            }

            // If any contour is open, fill and stroke become separate frames, so the stroke
            // follows the open contours as they are.
            if (fill && stroke)
            {
                // When both are present and every contour is closed, one backing area carries
                // both the fill and the stroke.
                if (contours.All(s => s.Closed))
                {
                    var combined = Area(contours.Select(s => s.Points).ToList());
                    Style(combined, properties, width, height, defaultStrokeWidth, path.Fill, stroke: true);
                    frames.Add(combined);
                    continue;
                }
            }

            if (fill)
            {
                var backing = Area(contours.Select(s => s.Points).ToList());
                Style(backing, properties, width, height, defaultStrokeWidth, path.Fill, stroke: false);
                frames.Add(backing);
            }

            if (stroke)
            {
                foreach (var contour in contours)
                {
                    var frame = new ShapeFrame(ShapeKind.Polygon) { Points = contour.Points, Closed = contour.Closed };
                    Style(frame, properties, width, height, defaultStrokeWidth, DrawingMlPathFill.None, stroke: true);
                    frames.Add(frame);
                }
            }
        }
    }

    /// <summary>
    /// A single contour becomes a closed polyline rather than an area.
    /// </summary>
    private static ShapeFrame Area(IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours)
        => contours.Count == 1
            ? new ShapeFrame(ShapeKind.Polygon) { Points = contours[0], Closed = true }
            : new ShapeFrame(ShapeKind.CompoundPath) { Contours = contours };

    private static void Style(
        ShapeFrame frame,
        DrawingMlShapeProperties properties,
        double width,
        double height,
        double defaultStrokeWidth,
        DrawingMlPathFill fill,
        bool stroke)
    {
        frame.FrameSize = new(width, height);
        // A zero or negative stroke width falls back to the default.
        frame.LineWidth = properties.StrokeWidthPt > 0 ? properties.StrokeWidthPt : defaultStrokeWidth;
        frame.StrokeColor = stroke && properties.StrokeHex is { } strokeHex
            ? DrawingMlColors.ToRgb(strokeHex)
            : null;
        // LineWidth and StrokeColor are set before this return, so unfilled frames still get them,
        // while FillColor stays unset.
        if (fill == DrawingMlPathFill.None)
        {
            return;
        }

        // An unparsable fill colour leaves FillColor null.
        frame.FillColor = properties.FillHex is { } hex
            ? DrawingMlColors.ToRgb(hex) is { } rgb ? Shade(rgb, fill) : null
            : null;
        // The gradient is set in addition to FillColor and needs both end colours to parse.
        if (properties.GradientStartHex is { } start && properties.GradientEndHex is { } end
            && DrawingMlColors.ToRgb(start) is { } a && DrawingMlColors.ToRgb(end) is { } b)
        {
            var (x1, y1, x2, y2) = GradientAxis(properties.GradientAngleDeg);
            frame.FillGradient = FrameGradient.Linear(
                x1, y1, x2, y2, Farbraum.Rgb,
                [new(0, Shade(a, fill)), new(1, Shade(b, fill))],
                true, true, null);
        }
    }

    /// <summary>
    /// Lighten moves each component toward 1 and darken scales it toward 0. For 0.5, Lighten gives
    /// 0.7 and Darken gives 0.3.
    /// </summary>
    private static double[] Shade(IReadOnlyList<double> rgb, DrawingMlPathFill fill) => fill switch
    {
        DrawingMlPathFill.Lighten => [.. rgb.Select(c => c + (1 - c) * 0.4)],
        DrawingMlPathFill.LightenLess => [.. rgb.Select(c => c + (1 - c) * 0.2)],
        DrawingMlPathFill.Darken => [.. rgb.Select(c => c * 0.6)],
        DrawingMlPathFill.DarkenLess => [.. rgb.Select(c => c * 0.8)],
        _ => [.. rgb],
    };

    /// <summary>
    /// Every shadow uses these same fixed values; no document shadow settings are read here.
    /// </summary>
    private static TableShadow Shadow() => new(3, -3, [0, 0, 0], 0.35, 2);

    // ------------------------------------------------------------------
    // Evaluation
    // ------------------------------------------------------------------

    private static DrawingMlShapeGeometry EvaluateDefinition(
        XElement definition,
        IReadOnlyDictionary<string, double>? adjustments,
        double width,
        double height)
    {
        // Logical coordinates are EMUs: one point is 12700 EMU.
        double presetWidth = width * 12700;
        double presetHeight = height * 12700;
        // The engine's path size (pw, ph) is scaled to points per axis; the fixed pair converts
        // EMU to points. A 72 pt width is 914400 EMU.
        var outputScale = new DrawingMlGeometryEngine.OutputScale(
            (pw, ph) => (width / pw, height / ph),
            (1.0 / 12700.0, 1.0 / 12700.0));
        return DrawingMlGeometryEngine.Evaluate(
            definition,
            adjustments,
            presetWidth,
            presetHeight,
            outputScale,
            width,
            height);
    }

    private static bool Usable(double width, double height)
        => double.IsFinite(width) && double.IsFinite(height) && width >= 0 && height >= 0
           && width < 10_000_000 && height < 10_000_000;

    /// <summary>
    /// The document name is kept only when it is known and classifies back to the same preset.
    /// Otherwise the canonical name is used, so a Callout with an unknown name evaluates as
    /// wedgeRectCallout.
    /// </summary>
    private static string? PresetNameOf(DrawingMlShapeProperties properties)
        => IsKnownPreset(properties.PresetName) && Classify(properties.PresetName) == properties.Preset
            ? properties.PresetName
            : CanonicalName(properties.Preset);

    /// <summary>
    /// Callout always maps to wedgeRectCallout, while Defined, Other and Custom have no canonical
    /// name.
    /// </summary>
    private static string? CanonicalName(DrawingMlPreset preset) => preset switch
    {
        DrawingMlPreset.Rectangle => "rect",
        DrawingMlPreset.RoundRect => "roundRect",
        DrawingMlPreset.Ellipse => "ellipse",
        DrawingMlPreset.RightArrow => "rightArrow",
        DrawingMlPreset.LeftArrow => "leftArrow",
        DrawingMlPreset.UpArrow => UpArrow,
        DrawingMlPreset.DownArrow => UpArrowSource,
        DrawingMlPreset.Star5 => "star5",
        DrawingMlPreset.Callout => "wedgeRectCallout",
        DrawingMlPreset.Triangle => "triangle",
        DrawingMlPreset.RightTriangle => "rtTriangle",
        DrawingMlPreset.Diamond => "diamond",
        DrawingMlPreset.Parallelogram => "parallelogram",
        DrawingMlPreset.Trapezoid => "trapezoid",
        DrawingMlPreset.Pentagon => "pentagon",
        DrawingMlPreset.Hexagon => "hexagon",
        DrawingMlPreset.Octagon => "octagon",
        DrawingMlPreset.Plus => "plus",
        DrawingMlPreset.Line => "line",
        _ => null,
    };

    /// <summary>The DrawingML <c>ang</c> is degrees, clockwise from "to the right".</summary>
    private static (double X1, double Y1, double X2, double Y2) GradientAxis(double? angleDeg)
    {
        if (angleDeg is not { } angle)
        {
            // With no angle the axis runs from bottom to top in the y-up frame.
            return (0, 0, 0, 1);
        }
        double radians = angle * Math.PI / 180;
        double dx = Math.Cos(radians) / 2;
        // y grows upwards here, so a positive (clockwise) angle dips downwards.
        double dy = -Math.Sin(radians) / 2;
        // An angle of 0 gives (0, 0.5) to (1, 0.5), left to right. An angle of 90 gives (0.5, 1)
        // to (0.5, 0), top to bottom.
        return (0.5 - dx, 0.5 - dy, 0.5 + dx, 0.5 + dy);
    }

    // ------------------------------------------------------------------
    // Custom geometry
    // ------------------------------------------------------------------

    private static ShapeFrame CustomFrame(DrawingMlPath path, double width, double height, bool flipH, bool flipV)
    {
        // Custom points are flipped to y-up here; with flipV, Map undoes that flip again.
        List<(double X, double Y)> Mapped(DrawingMlSubpath sub)
            => sub.Points.Select(p => Map((p.X, 1 - p.Y), width, height, flipH, flipV)).ToList();

        var contours = path.Subpaths.Where(s => s.Filled && s.Closed).ToList();
        // A lone subpath is used as it stands, even when open or unfilled. Otherwise, all filled
        // closed subpaths form one area, even when there is just one.
        if (path.Subpaths.Count == 1)
        {
            var only = path.Subpaths[0];
            return new ShapeFrame(ShapeKind.Polygon) { Points = Mapped(only), Closed = only.Closed };
        }
        if (contours.Count >= 1)
        {
            return new ShapeFrame(ShapeKind.CompoundPath) { Contours = contours.Select(s => (IReadOnlyList<(double X, double Y)>)Mapped(s)).ToList() };
        }
        // Ties keep the first subpath in order, and the result is always drawn open.
        var longest = path.Subpaths.OrderByDescending(s => s.Points.Count).First();
        return new ShapeFrame(ShapeKind.Polygon) { Points = Mapped(longest), Closed = false };
    }

    private static (double X, double Y) Map((double X, double Y) p, double width, double height, bool flipH, bool flipV)
        => ((flipH ? 1 - p.X : p.X) * width, (flipV ? 1 - p.Y : p.Y) * height);
}
