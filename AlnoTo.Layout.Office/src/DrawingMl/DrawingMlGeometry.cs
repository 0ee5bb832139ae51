using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using AlnoTo.Grafik;
namespace AlnoTo.Layout.Office.DrawingMl
{
    /// <summary>
    /// Evaluates DrawingML preset and custom geometry for given shape dimensions into paths, flattens curves to polylines and binds the result
    /// onto the layout's <see cref="ShapeFrame"/> primitives - every contour keeps its own fill/stroke part. Rectangles, ellipses and lines keep
    /// their dedicated path (rectangle and ellipse frames, a two-point polyline for lines). Dimensions must be finite, >= 0 and below 1e7 pt.
    /// </summary>
    public static class DrawingMlGeometry
    {
        private const string UpArrowPreset = "upArrow";
        private const string DownArrowPreset = "downArrow";
        public static IReadOnlyCollection<string> PresetNames => presetNames.Value;
        /// <summary>
        /// Includes upArrow even when the engine catalogue lacks it, because Evaluate derives it.
        /// The list is de-duplicated and sorted ordinally, and built once on first access.
        /// </summary>
        private static readonly Lazy<IReadOnlyCollection<string>> presetNames = new Lazy<IReadOnlyCollection<string>>(() => DrawingMlGeometryEngine.PresetNames.Append(UpArrowPreset).Distinct(StringComparer.Ordinal).OrderBy(name => name, StringComparer.Ordinal).ToArray());
        /// <summary>
        /// upArrow counts as known without a catalogue entry, since Evaluate derives it from
        /// downArrow.
        /// </summary>
        public static bool IsKnownPreset(string presetName) { return presetName == UpArrowPreset || DrawingMlGeometryEngine.Preset(presetName) != null; }
        /// <summary>
        /// Classification without geometry evaluation: the curated presets map to their <see cref="DrawingMlPreset"/>, null or empty names to
        /// <see cref="DrawingMlPreset.Rectangle"/>, known callout names to <see cref="DrawingMlPreset.Callout"/>, every other name known to the
        /// catalogue to <see cref="DrawingMlPreset.Defined"/> and unknown names to <see cref="DrawingMlPreset.Other"/>.
        /// </summary>
        public static DrawingMlPreset Classify(string presetName) { return presetName switch { null or "" or DrawingMlPresetNames.Rectangle => DrawingMlPreset.Rectangle, DrawingMlPresetNames.RoundRect => DrawingMlPreset.RoundRect, DrawingMlPresetNames.Ellipse => DrawingMlPreset.Ellipse, DrawingMlPresetNames.RightArrow => DrawingMlPreset.RightArrow, DrawingMlPresetNames.LeftArrow => DrawingMlPreset.LeftArrow, DrawingMlPresetNames.UpArrow => DrawingMlPreset.UpArrow, DrawingMlPresetNames.DownArrow => DrawingMlPreset.DownArrow, DrawingMlPresetNames.Star5 => DrawingMlPreset.Star5, DrawingMlPresetNames.Triangle => DrawingMlPreset.Triangle, DrawingMlPresetNames.RightTriangle => DrawingMlPreset.RightTriangle, DrawingMlPresetNames.Diamond => DrawingMlPreset.Diamond, DrawingMlPresetNames.Parallelogram => DrawingMlPreset.Parallelogram, DrawingMlPresetNames.Trapezoid => DrawingMlPreset.Trapezoid, DrawingMlPresetNames.Pentagon => DrawingMlPreset.Pentagon, DrawingMlPresetNames.Hexagon => DrawingMlPreset.Hexagon, DrawingMlPresetNames.Octagon => DrawingMlPreset.Octagon, DrawingMlPresetNames.Plus => DrawingMlPreset.Plus, DrawingMlPresetNames.Line or DrawingMlPresetNames.StraightConnector => DrawingMlPreset.Line, _ => IsKnownPreset(presetName) ? (presetName.Contains(DrawingMlPresetNames.Callout, StringComparison.Ordinal) ? DrawingMlPreset.Callout : DrawingMlPreset.Defined) : DrawingMlPreset.Other }; }
        /// <summary>Tolerance used when flattening curve segments to polylines.</summary>
        public const double CurveTolerance = 0.05d;
        /// <summary>
        /// Evaluate a preset with the given adjustment overrides into paths in the shape's own <paramref name="width"/>/<paramref name="height"/> point coordinates.
        /// <paramref name="adjustments"/> override the preset's guide values by name; missing names use the defaults. An up arrow missing from the
        /// catalogue is derived from the down arrow, mirrored vertically. Null for an unknown preset or invalid dimensions.
        /// </summary>
        public static DrawingMlShapeGeometry Evaluate(string presetName, IReadOnlyDictionary<string, double> adjustments, double width, double height)
        {
            if (!IsValidSize(width, height)) return null;
            // Only used when the catalogue has no upArrow of its own. The down arrow is evaluated
            // at the same size and adjustments and then mirrored. If there is no down arrow
            // either, the result is null.
            if (presetName == UpArrowPreset && DrawingMlGeometryEngine.Preset(UpArrowPreset) == null) { XElement downArrow = DrawingMlGeometryEngine.Preset(DownArrowPreset); DrawingMlShapeGeometry evaluated = downArrow == null ? null : EvaluateElement(downArrow, adjustments, width, height); return evaluated == null ? null : MirrorVertically(evaluated); }
            XElement preset = DrawingMlGeometryEngine.Preset(presetName);
            return preset == null ? null : EvaluateElement(preset, adjustments, width, height);
        }
        /// <summary>
        /// Mirrors about the horizontal centre line: y becomes height - y. Text top and bottom swap
        /// so that top stays above bottom; with height 100, a text rect from 10 to 30 becomes 70 to
        /// 90. Connection angles become (360 - a) % 360, so 90 becomes 270 and 0 stays 0. The sites
        /// go into a new list rather than the original's.
        /// </summary>
        private static DrawingMlShapeGeometry MirrorVertically(DrawingMlShapeGeometry geometry) { double height = geometry.Height; List<DrawingMlGeometryPath> paths = geometry.Paths.Select(path => path with { Segments = path.Segments.Select(segment => segment with { Points = segment.Points.Select(point => (point.X, height - point.Y)).ToList() }).ToList() }).ToList(); DrawingMlTextRect textRect = geometry.TextRect; DrawingMlShapeGeometry mirrored = geometry with { Paths = paths, TextRect = new DrawingMlTextRect(textRect.Left, height - textRect.Bottom, textRect.Right, height - textRect.Top) }; mirrored.ConnectionSites = new List<DrawingMlConnectionSite>(geometry.ConnectionSites.Select(site => site with { Y = height - site.Y, AngleDeg = (360d - site.AngleDeg) % 360d })); return mirrored; }
        /// <summary><see cref="Evaluate(string, IReadOnlyDictionary{string, double}, double, double)"/> for an inline <c>custGeom</c> element: same contract, without adjustments.</summary>
        public static DrawingMlShapeGeometry EvaluateCustom(XElement customGeometry, double width, double height) { if (customGeometry == null) throw new ArgumentNullException(nameof(customGeometry)); return IsValidSize(width, height) ? EvaluateElement(customGeometry, null, width, height) : null; }
        /// <summary>
        /// Evaluate the effective geometry of shape properties: the custom geometry for <see cref="DrawingMlPreset.Custom"/>, otherwise the preset
        /// with its adjustments. Null when no geometry is available or the dimensions are invalid; the caller falls back to the shape-kind frame.
        /// </summary>
        /// <param name="properties">Parsed shape properties; its <see cref="DrawingMlPreset.Custom"/> preset uses <see cref="DrawingMlShapeProperties.CustomGeometry"/>, any other preset the preset catalogue.</param>
        /// <param name="width">Shape width in points (>= 0, finite, below 1e7).</param>
        /// <param name="height">Shape height in points (>= 0, finite, below 1e7).</param>
        public static DrawingMlShapeGeometry Evaluate(DrawingMlShapeProperties properties, double width, double height) { if (properties == null) throw new ArgumentNullException(nameof(properties)); if (properties.Preset == DrawingMlPreset.Custom) { XElement customGeometry = properties.CustomGeometry; return customGeometry == null ? null : EvaluateCustom(customGeometry, width, height); } string presetName = ResolvePresetName(properties); return presetName == null ? null : Evaluate(presetName, properties.Adjustments, width, height); }
        /// <summary>The text rectangle of <see cref="Evaluate(DrawingMlShapeProperties, double, double)"/> in the shape's point coordinates, or the full rectangle when no geometry is available.</summary>
        public static DrawingMlTextRect TextRectangle(DrawingMlShapeProperties properties, double width, double height) { return Evaluate(properties, width, height)?.TextRect ?? new DrawingMlTextRect(0, 0, Math.Max(0, width), Math.Max(0, height)); }
        /// <summary>
        /// First contour of the first evaluated path, flattened with <see cref="CurveTolerance"/> and normalized to the unit square with y flipped.
        /// Null for <see cref="DrawingMlPreset.Rectangle"/>, <see cref="DrawingMlPreset.Ellipse"/>, <see cref="DrawingMlPreset.Line"/>, presets without a
        /// catalogue name and whenever evaluation yields nothing.
        /// </summary>
        public static IReadOnlyList<(double X, double Y)> Outline(DrawingMlPreset preset, IReadOnlyDictionary<string, double> adjustments, double width, double height)
        {
            string presetName = PresetName(preset);
            // Rectangle, ellipse and line return null so callers keep their dedicated frames.
            if (presetName != null && preset is not (DrawingMlPreset.Rectangle or DrawingMlPreset.Ellipse or DrawingMlPreset.Line))
            {
                DrawingMlShapeGeometry shape = Evaluate(presetName, adjustments, width, height);
                if (shape?.Paths is { Count: > 0 } && width > 0d && height > 0d)
                {
                    // Only the first path and its first contour contribute to the outline.
                    var contours = DrawingMlGeometryEngine.Flatten(shape.Paths[0], CurveTolerance);
                    if (contours.Count > 0)
                    {
                        List<(double X, double Y)> ring = contours[0].Contour;
                        // A closed contour repeats its first point at the end; that point is
                        // dropped so each vertex appears once.
                        if (contours[0].Closed && ring.Count > 1 && ring[ring.Count - 1] == ring[0]) ring = ring.Take(ring.Count - 1).ToList();
                        List<(double X, double Y)> outline = new List<(double X, double Y)>();
                        // Normalises to the unit square with y up. With width 200 and height 100,
                        // (50, 25) becomes (0.25, 0.75).
                        outline.AddRange(ring.Select(p => (p.X / width, 1d - p.Y / height)));
                        return new ReadOnlyCollection<(double X, double Y)>(outline);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// The first frame of <see cref="CreateFrames"/>, or null when there is none.
        /// </summary>
        /// <param name="properties">The parsed shape properties.</param>
        /// <param name="width">Shape width in points.</param>
        /// <param name="height">Shape height in points.</param>
        /// <param name="flipH">Shape's horizontal flip.</param>
        /// <param name="flipV">Shape's vertical flip.</param>
        /// <param name="defaultStrokeWidth">Line width used when <see cref="DrawingMlShapeProperties.StrokeWidthPt"/> is not positive.</param>
        public static ShapeFrame CreateFrame(DrawingMlShapeProperties properties, double width, double height, bool flipH = false, bool flipV = false, double defaultStrokeWidth = 1d)
        {
            IReadOnlyList<ShapeFrame> frames = CreateFrames(properties, width, height, flipH, flipV, defaultStrokeWidth);
            return frames.Count > 0 ? frames[0] : null;
        }
        /// <summary>
        /// All frames of a DrawingML shape in path order: lines become a two-point polyline; evaluated geometry yields per path a contour-filled
        /// frame and/or one stroked polyline per subpath (paths that are filled, stroked and fully closed yield a single frame with both);
        /// otherwise the custom path or a plain rectangle/ellipse frame is used. Invisible shapes and invalid dimensions yield no frames.
        /// The shadow, if any, is set on the first frame.
        /// </summary>
        /// <param name="properties">Parsed shape properties; its <see cref="DrawingMlPreset.Custom"/> preset falls back to <see cref="DrawingMlShapeProperties.CustomPath"/>.</param>
        /// <param name="width">Shape width in points (>= 0, finite).</param>
        /// <param name="height">Shape height in points (>= 0, finite).</param>
        /// <param name="flipH">Shape's horizontal flip.</param>
        /// <param name="flipV">Shape's vertical flip.</param>
        /// <param name="defaultStrokeWidth">Line width used when <see cref="DrawingMlShapeProperties.StrokeWidthPt"/> is not positive.</param>
        public static IReadOnlyList<ShapeFrame> CreateFrames(DrawingMlShapeProperties properties, double width, double height, bool flipH = false, bool flipV = false, double defaultStrokeWidth = 1d)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            // Unlike Evaluate, there is no upper size bound here; Evaluate later returns null
            // above 1e7 pt.
            if (width < 0d || height < 0d || double.IsFinite(width) == false || double.IsFinite(height) == false || properties.IsVisible == false) return Array.Empty<ShapeFrame>();
            List<ShapeFrame> result = new List<ShapeFrame>();
            // Frame coordinates are y-up, so with no flips the line runs from (0, height) to
            // (width, 0). flipH swaps the x ends and flipV swaps the y ends. The shadow is set
            // here because this branch returns early.
            if (properties.Preset == DrawingMlPreset.Line) { bool rising = flipV == false; double startX = flipH ? width : 0d; double endX = flipH ? 0d : width; ShapeFrame lineFrame = new ShapeFrame(ShapeKind.Polyline); lineFrame.Points = new ReadOnlyCollection<(double X, double Y)>(new (double X, double Y)[] {(startX, rising ? height : 0d), (endX, rising ? 0d : height)}); lineFrame.Closed = false; ApplyStyle(lineFrame, properties, width, height, defaultStrokeWidth, DrawingMlPathFill.None, true); lineFrame.DropShadow = properties.HasShadow ? DefaultShadow() : null; return new ReadOnlyCollection<ShapeFrame>(new ShapeFrame[] {lineFrame}); }
            // Rectangle and ellipse keep their dedicated frames. Other has no geometry to
            // evaluate.
            DrawingMlShapeGeometry geometry = properties.Preset is DrawingMlPreset.Rectangle or DrawingMlPreset.Ellipse or DrawingMlPreset.Other ? null : Evaluate(properties, width, height);
            // Zero width or height skips path frames and falls through to the plain frame.
            if (geometry != null && width > 0d && height > 0d) AppendPathFrames(result, geometry, properties, width, height, flipH, flipV, defaultStrokeWidth);
            else { if (properties.Preset == DrawingMlPreset.Custom && properties.CustomPath is DrawingMlPath custom) { ShapeFrame customFrame = CreateCustomFrame(custom, width, height, flipH, flipV); ApplyStyle(customFrame, properties, width, height, defaultStrokeWidth, DrawingMlPathFill.Normal, true); result.Add(customFrame); } else { ShapeFrame frame = new ShapeFrame(properties.Preset == DrawingMlPreset.Ellipse ? ShapeKind.Ellipse : ShapeKind.Rectangle); ApplyStyle(frame, properties, width, height, defaultStrokeWidth, DrawingMlPathFill.Normal, true); result.Add(frame); } }
            // The shadow goes on the first frame only, so it is drawn once per shape.
            if (result.Count > 0 && properties.HasShadow) result[0].DropShadow = DefaultShadow();
            return result;
        }
        /// <summary>
        /// Per path: a filled frame (with stroke when every subpath is closed and the path is also stroked), otherwise a fill-only frame plus
        /// one stroked polyline per subpath. Paths without fill or stroke produce nothing.
        /// </summary>
        private static void AppendPathFrames(List<ShapeFrame> result, DrawingMlShapeGeometry geometry, DrawingMlShapeProperties properties, double width, double height, bool flipH, bool flipV, double defaultStrokeWidth)
        {
            // A gradient start alone marks the shape as filled. ApplyStyle still sets a gradient
            // only when both ends are present.
            bool filling = properties.FillHex != null || properties.GradientStartHex != null;
            bool stroking = properties.StrokeHex != null;
            foreach (DrawingMlGeometryPath path in geometry.Paths)
            {
                bool fillPath = path.Filled && filling;
                bool strokePath = path.Stroked && stroking;
                if (fillPath == false && strokePath == false) continue;
                // Flattens the path, then turns the shape's y-down coordinates into the frame's
                // y-up ones. With flipV the two reversals cancel, so p.Y is kept. With height 100,
                // y = 20 becomes 80 unflipped and stays 20 when flipped vertically.
                List<(IReadOnlyList<(double X, double Y)> Contour, bool Closed)> subcontours = DrawingMlGeometryEngine.Flatten(path, CurveTolerance).Select(s => ((IReadOnlyList<(double X, double Y)>)s.Contour.Select(p => (flipH ? width - p.X : p.X, flipV ? p.Y : height - p.Y)).ToList(), s.Closed)).ToList();
                if (subcontours.Count == 0) continue;
                // Filled, stroked and fully closed paths get one frame carrying both fill and
                // stroke. Otherwise the stroke is drawn as separate polylines, so open subpaths
                // keep their own Closed flag.
                if (fillPath && strokePath && subcontours.All(s => s.Closed)) { ShapeFrame onlyBoth = CreateFillFrame(subcontours.Select(s => s.Contour).ToList()); ApplyStyle(onlyBoth, properties, width, height, defaultStrokeWidth, path.Fill, true); result.Add(onlyBoth); continue; }
                // line is false, so this frame has no stroke colour; the stroke comes from the
                // polylines below.
                if (fillPath) { ShapeFrame filled = CreateFillFrame(subcontours.Select(s => s.Contour).ToList()); ApplyStyle(filled, properties, width, height, defaultStrokeWidth, path.Fill, false); result.Add(filled); }
                if (strokePath) foreach ((IReadOnlyList<(double X, double Y)> contour, bool closed) in subcontours) { ShapeFrame outline = new ShapeFrame(ShapeKind.Polyline) { Points = contour, Closed = closed }; ApplyStyle(outline, properties, width, height, defaultStrokeWidth, DrawingMlPathFill.None, true); result.Add(outline); }
            }
        }
        /// <summary>
        /// One contour becomes a closed polyline; several become a Contours frame.
        /// </summary>
        private static ShapeFrame CreateFillFrame(IReadOnlyList<IReadOnlyList<(double X, double Y)>> contours) { if (contours.Count == 1) return new ShapeFrame(ShapeKind.Polyline) { Points = contours[0], Closed = true }; return new ShapeFrame(ShapeKind.Contours) { Contours = (IReadOnlyList<IReadOnlyList<(double X, double Y)>>)contours }; }
        private static void ApplyStyle(ShapeFrame frame, DrawingMlShapeProperties properties, double width, double height, double defaultStrokeWidth, DrawingMlPathFill fill, bool line)
        {
            frame.FrameSize = new Size(width, height);
            // Applied even to fill-only frames, which carry no stroke colour.
            frame.LineWidth = properties.StrokeWidthPt > 0d ? properties.StrokeWidthPt : defaultStrokeWidth;
            frame.StrokeColor = line ? (properties.StrokeHex == null ? null : DrawingMlColors.ToRgb(properties.StrokeHex)) : null;
            // Stroke-only frames stop here and get neither fill colour nor gradient.
            if (fill == DrawingMlPathFill.None) return;
            IReadOnlyList<double> solid = properties.FillHex == null ? null : DrawingMlColors.ToRgb(properties.FillHex);
            // Lighten moves each channel 40 % toward 1 (0.5 to 0.7) and LightenLess 20 % (0.5 to
            // 0.6). Darken scales by 0.6 (0.5 to 0.3) and DarkenLess by 0.8 (0.5 to 0.4).
            frame.FillColor = solid == null ? null : AdjustColor(solid, fill);
            if (properties.GradientStartHex != null && properties.GradientEndHex != null)
            {
                IReadOnlyList<double> start = DrawingMlColors.ToRgb(properties.GradientStartHex);
                IReadOnlyList<double> end = DrawingMlColors.ToRgb(properties.GradientEndHex);
                if (start != null && end != null)
                {
                    (double From1, double From2, double To1, double To2) = GradientVector(properties.GradientAngleDeg);
                    // Both stops get the same fill-mode adjustment as the solid colour.
                    frame.FillGradient = FrameGradient.Linear(From1, From2, To1, To2, Farbraum.Rgb, new[] {new ColorStop(0d, AdjustColor(start, fill)), new ColorStop(1d, AdjustColor(end, fill))}, true, true, null);
                }
            }
        }
        /// <summary>Lightens or darkens a colour according to the path's fill mode.</summary>
        private static double[] AdjustColor(IReadOnlyList<double> rgb, DrawingMlPathFill fill) => fill switch { DrawingMlPathFill.Lighten => rgb.Select(v => v + (1d - v) * 0.4d).ToArray(), DrawingMlPathFill.LightenLess => rgb.Select(v => v + (1d - v) * 0.2d).ToArray(), DrawingMlPathFill.Darken => rgb.Select(v => v * 0.6d).ToArray(), DrawingMlPathFill.DarkenLess => rgb.Select(v => v * 0.8d).ToArray(), _ => rgb.ToArray() };
        /// <summary>
        /// The same fixed shadow for every shape with HasShadow; it takes no values from the
        /// properties.
        /// </summary>
        private static TableShadow DefaultShadow() => new TableShadow(3d, -3d, new double[] {0d, 0d, 0d}, 0.35d, 2d);
        private static DrawingMlShapeGeometry EvaluateElement(XElement path, IReadOnlyDictionary<string, double> adjustments, double wPt, double hPt)
        {
            // 914400 EMU per inch divided by 72 points per inch.
            const double emuPerPoint = 12700d;
            double wEmu = wPt * emuPerPoint;
            double hEmu = hPt * emuPerPoint;
            // The engine works in EMU. A path that declares its own w/h coordinate space is scaled
            // by wPt / w per axis. For example, w = 21600 on a 216 pt wide shape gives 0.01 pt per
            // unit. Plain EMU values are divided by 12700.
            DrawingMlGeometryEngine.OutputScale scale = new DrawingMlGeometryEngine.OutputScale((w, h) => (wPt / w, hPt / h), (1d / emuPerPoint, 1d / emuPerPoint));
            return DrawingMlGeometryEngine.Evaluate(path, adjustments, wEmu, hEmu, scale, wPt, hPt);
        }
        /// <summary>
        /// Zero is allowed. Negative, non-finite and sizes of 1e7 pt or more are rejected.
        /// </summary>
        private static bool IsValidSize(double width, double height) { return double.IsFinite(width) && double.IsFinite(height) && width >= 0d && height >= 0d && width < 1e7d && height < 1e7d; }
        /// <summary>
        /// The shape's own name is used only when it is known and classifies to the same preset.
        /// Otherwise the preset's listed name is used.
        /// </summary>
        private static string ResolvePresetName(DrawingMlShapeProperties properties) { return DrawingMlGeometry.IsKnownPreset(properties.PresetName) && DrawingMlGeometry.Classify(properties.PresetName) == properties.Preset ? properties.PresetName : PresetName(properties.Preset); }
        /// <summary>
        /// Presets with no listed name, such as Defined, Custom and Other, map to null, which
        /// callers treat as no geometry.
        /// </summary>
        private static string PresetName(DrawingMlPreset preset) { return preset switch { DrawingMlPreset.Rectangle => DrawingMlPresetNames.Rectangle, DrawingMlPreset.RoundRect => DrawingMlPresetNames.RoundRect, DrawingMlPreset.Ellipse => DrawingMlPresetNames.Ellipse, DrawingMlPreset.RightArrow => DrawingMlPresetNames.RightArrow, DrawingMlPreset.LeftArrow => DrawingMlPresetNames.LeftArrow, DrawingMlPreset.UpArrow => DrawingMlPresetNames.UpArrow, DrawingMlPreset.DownArrow => DrawingMlPresetNames.DownArrow, DrawingMlPreset.Star5 => DrawingMlPresetNames.Star5, DrawingMlPreset.Callout => DrawingMlPresetNames.Callout, DrawingMlPreset.Triangle => DrawingMlPresetNames.Triangle, DrawingMlPreset.RightTriangle => DrawingMlPresetNames.RightTriangle, DrawingMlPreset.Diamond => DrawingMlPresetNames.Diamond, DrawingMlPreset.Parallelogram => DrawingMlPresetNames.Parallelogram, DrawingMlPreset.Trapezoid => DrawingMlPresetNames.Trapezoid, DrawingMlPreset.Pentagon => DrawingMlPresetNames.Pentagon, DrawingMlPreset.Hexagon => DrawingMlPresetNames.Hexagon, DrawingMlPreset.Octagon => DrawingMlPresetNames.Octagon, DrawingMlPreset.Plus => DrawingMlPresetNames.Plus, DrawingMlPreset.Line => DrawingMlPresetNames.Line, _ => null }; }
        private static (double From1, double From2, double To1, double To2) GradientVector(double? angleDeg)
        {
            // No angle gives the fixed vector (0, 0) to (0, 1).
            if (angleDeg == null) return (0d, 0d, 0d, 1d);
            double rad = (angleDeg ?? 0d) * Math.PI / 180d;
            // Half-length direction vector centred on (0.5, 0.5). Sine is negated because frame y
            // points up. 0 degrees runs from (0, 0.5) to (1, 0.5); 90 degrees runs from (0.5, 1)
            // to (0.5, 0).
            double cos = Math.Cos(rad) / 2d;
            double sin = -Math.Sin(rad) / 2d;
            return (0.5d - cos, 0.5d - sin, 0.5d + cos, 0.5d + sin);
        }
        private static ShapeFrame CreateCustomFrame(DrawingMlPath path, double width, double height, bool flipH, bool flipV)
        {
            // Only subpaths that are both filled and closed count when there are several.
            List<DrawingMlSubpath> significant = path.Subpaths.Where(s => s.Filled && s.Closed).ToList();
            // A single subpath is used as is, keeping its Closed flag even when it is not filled.
            if (path.Subpaths.Count == 1) { DrawingMlSubpath single = path.Subpaths[0]; return new ShapeFrame(ShapeKind.Polyline) { Points = new ReadOnlyCollection<(double X, double Y)>(Map(single)), Closed = single.Closed }; }
            // With several subpaths, only the filled and closed ones become contours; the others
            // are dropped.
            if (significant.Count >= 1) return new ShapeFrame(ShapeKind.Contours) { Contours = new ReadOnlyCollection<IReadOnlyList<(double X, double Y)>>(significant.Select<DrawingMlSubpath, IReadOnlyList<(double X, double Y)>>(Map).ToList()) };
            // No filled, closed subpath, so the subpath with the most points is drawn open. An
            // empty subpath list reaches First and throws InvalidOperationException.
            DrawingMlSubpath longest = path.Subpaths.OrderByDescending(s => s.Points.Count).First();
            return new ShapeFrame(ShapeKind.Polyline) { Points = new ReadOnlyCollection<(double X, double Y)>(Map(longest)), Closed = false };
            // Custom path points are in the unit square with y down. 1 - Y makes them y-up before
            // flipping and scaling.
            List<(double X, double Y)> Map(DrawingMlSubpath sub) { return sub.Points.Select(p => MapPoint((p.X, 1d - p.Y), width, height, flipH, flipV)).ToList(); }
        }
        /// <summary>
        /// Flips within the unit square, then scales. With width 200 and flipH, x = 0.25 maps to
        /// 0.75 * 200 = 150.
        /// </summary>
        private static (double X, double Y) MapPoint((double X, double Y) p, double width, double height, bool flipH, bool flipY) { return ((flipH ? 1d - p.Item1 : p.Item1) * width, (flipY ? 1d - p.Item2 : p.Item2) * height); }
    }
}
