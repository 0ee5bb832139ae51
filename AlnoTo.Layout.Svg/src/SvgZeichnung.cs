/*
 * Draws SVG bytes onto a drawing surface as vector graphics. Zeichne loads the XML tree under the
 * given limits and checks the target frame. It then clips to the frame and stacks the frame
 * scaling and the viewport matrix before handing the root to a new Renderer. Renderer first
 * indexes every id and collects the CSS of the whole tree, then walks the children recursively and
 * dispatches by element name to groups, use references, text, images or shapes, each wrapped in
 * transform, clip-path and mask handling. Unsupported or unresolvable content becomes warnings in
 * the shared finding collector, which Zeichne returns as the report, while limit breaches throw
 * InvalidDataException.
 */
using System.IO;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Html.Css;
using AlnoTo.Imaging;
using Memory.Reinterpret;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Zeichnet SVG-Szenen in eine <see cref="IZeichenflaeche"/> als Vektorgrafik:
/// Standard-Schrift für <c>text</c>, Pfad-Operatoren für Formen und Pfade,
/// Verlauf für Farbverläufe an der Objekt- oder Viewport-Bounding-Box.
/// </summary>
public static partial class SvgZeichnung
{
    /// <summary>
    /// Zeichnet die SVG-Bytes begrenzt in den angegebenen Rahmen. <paramref name="einpassen"/> wählt die
    /// Einpassung: <see langword="false"/> füllt die volle Fläche des Rahmens,
    /// <see langword="true"/> behält das Seitenverhältnis und zentriert.
    /// Verstöße gegen die Limits sind <see cref="InvalidDataException"/>-Fehler; nicht darstellbare Inhalte
    /// erscheinen als Befunde im gelieferten <see cref="SvgConversionReport"/>. Ein ungültiger Rahmen zeichnet nichts.
    /// </summary>
    public static SvgConversionReport Zeichne(
        ReadOnlyMemory<byte> svgBytes, IZeichenflaeche flaeche,
        double x, double y, double breite, double hoehe, bool einpassen = false, SvgLimits? limits = null)
    {
        ArgumentNullException.ThrowIfNull(flaeche);

        // Without explicit limits a default SvgLimits instance is used; the same instance later
        // bounds tree depth, drawn element count and use recursion inside the Renderer.
        var grenzen = limits ?? new SvgLimits();
        // Loading happens before the frame is checked, so malformed or over-limit input throws
        // even when the frame is invalid and nothing would be drawn.
        var wurzel = SvgXmlLoader.Load(svgBytes, grenzen);

        // ViewBox und natürliche Größe des Bildwerks.
        var viewbox = SvgViewport.ParseViewBox(wurzel.Attribute("viewBox"));
        // The natural width and height are the divisors for both the aspect-preserving fit and the
        // frame scaling matrix below.
        var (naturalWidth, naturalHeight) = SvgViewport.NaturalSize(wurzel, viewbox);
        // One collector is shared by the whole run; every warning the Renderer records ends up in
        // the report returned at the end.
        var befunde = new SvgFindingCollector();

        // The negated comparisons also reject NaN: for breite = NaN, breite > 0 is false, so an
        // empty report comes back without the surface being touched.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !(breite > 0) || !(hoehe > 0)
            || !double.IsFinite(breite) || !double.IsFinite(hoehe))
        {
            return befunde.Build();
        }

        // Seitenverhältnis wahren: Ziel-Rechteck zentriert einpassen.
        if (einpassen)
        {
            // The smaller ratio wins so the picture fits both ways, e.g. natural 200×100 in a
            // 100×100 frame gives skalierung 0.5, a 100×50 target, x unchanged and y moved down by
            // 25.
            var skalierung = Math.Min(breite / naturalWidth, hoehe / naturalHeight);
            var zielBreite = naturalWidth * skalierung;
            var zielHoehe = naturalHeight * skalierung;
            x += (breite - zielBreite) / 2.0;
            y += (hoehe - zielHoehe) / 2.0;
            breite = zielBreite;
            hoehe = zielHoehe;
        }

        // The viewport combines the natural size, the viewBox and preserveAspectRatio; its box
        // edges also give the Renderer the reference size for gradients.
        var viewport = SvgViewport.Create(naturalWidth, naturalHeight, viewbox, wurzel.Attribute("preserveAspectRatio"));
        // Saving before the clip means the Restore in finally undoes the clip and both matrices,
        // even when rendering throws a limit exception.
        flaeche.Save();
        try
        {
            // Der Inhalt bleibt im Rahmen; die Welt-Abbildung kommt in SvgViewport.Matrix.
            flaeche.ClipRectangle(x, y, breite, hoehe);
            // Rahmen-Einpassung und viewBox → preserveAspectRatio werden nacheinander angewendet.
            flaeche.ConcatMatrix(breite / naturalWidth, 0, 0, hoehe / naturalHeight, x, y);
            // The viewport matrix is concatenated after the frame scaling, so its output is in
            // natural-size units that the frame matrix then stretches onto the frame.
            var coordinateMatrix = viewport.Matrix;
            flaeche.ConcatMatrix(coordinateMatrix.M11, coordinateMatrix.M12, coordinateMatrix.M21, coordinateMatrix.M22, coordinateMatrix.OffsetX, coordinateMatrix.OffsetY);

            // A fresh Renderer per call starts with an empty element counter, empty id index and
            // empty cycle sets.
            new Renderer(flaeche, grenzen, befunde, wurzel, viewport).RenderRoot(wurzel);
        }
        finally
        {
            flaeche.Restore();
        }
        // The report is built after Restore, so findings from a rendering run that completed are
        // all included.
        return befunde.Build();
    }

    /// <summary>
    /// Ein Renderlauf über einen SVG-Baum. Der Wert wird nie geteilt.
    /// </summary>
    private sealed partial class Renderer
    {
        private const int ClipTextMaxPixelPerSide = 8192;

        /// <summary>
        /// Not readonly because ApplyMask swaps it for a recording surface while mask content is
        /// drawn; every drawing call goes through this field, so the swap redirects all of it.
        /// </summary>
        private IZeichenflaeche _flaeche;
        private int _clipTextDepth;
        /// <summary>
        /// Counts marker content drawn inside other marker content; RenderMarkers stops at four
        /// levels.
        /// </summary>
        private int _markerDepth;
        private readonly SvgLimits _limits;
        private readonly SvgFindingCollector _findings;
        /// <summary>Breite/Höhe der Viewport-Box – Bezugsgröße für Farbverläufe.</summary>
        private readonly double _containerWidth, _containerHeight;
        /// <summary>
        /// Counts every non-text child reached in the run, including use targets, marker and mask
        /// content and invisible elements, against MaxDrawnElements.
        /// </summary>
        private int _drawnElements;
        /// <summary>Masken, die gerade gezeichnet werden (Zyklusschutz).</summary>
        private readonly HashSet<SvgElement> _maskActive = new(ReferenceEqualityComparer.Instance);
        /// <summary>Alle Elemente mit <c>id</c> – für <c>href</c>- und <c>url(#…)</c>-Referenzen.</summary>
        private readonly Dictionary<string, SvgElement> _byId = new(StringComparer.Ordinal);
        /// <summary>Referenzen der gerade gezeichneten <c>use</c>-Kette, um Zyklen zu erkennen.</summary>
        private readonly HashSet<string> _useReferences = new(StringComparer.Ordinal);
        /// <summary>Inhalt aller CSS-<c>style</c>-Elemente.</summary>
        private readonly List<string> _cssSources = [];
        /// <summary>
        /// Stays Empty when the tree has no matching style element, so style inheritance still gets
        /// a valid sheet.
        /// </summary>
        private CssStylesheet _cssSheet = CssStylesheet.Empty;

        public Renderer(
            IZeichenflaeche flaeche, SvgLimits limits, SvgFindingCollector findings,
            SvgElement root, SvgViewport viewport)
        {
            _flaeche = flaeche;
            // The container size is the width and height of the viewport box, passed to gradient
            // shading as its reference size.
            var viewBoxWidth = viewport.BBoxX1 - viewport.BBoxX0;
            var viewBoxHeight = viewport.BBoxY1 - viewport.BBoxY0;
            _containerWidth = viewBoxWidth;
            _containerHeight = viewBoxHeight;
            _limits = limits;
            _findings = findings;

            // IDs und Stylesheets aus dem gesamten Baum zuerst – die Auflösung darf
            // nicht von der Deklarationsposition des Ziels abhängen.
            IndexIds(root, 0);
            if (_cssSources.Count > 0)
            {
                // All style sources are joined in document order into one stylesheet shared by
                // every Inherit call in the run.
                _cssSheet = CssParser.Parse(string.Join("\n", _cssSources));
            }
        }

        /// <summary>Rendert alle Kinder des Wurzelelements mit Startstil, Deckkraft eins und Tiefe null.</summary>
        public void RenderRoot(SvgElement element)
            => Render(element, SvgStyle.Initial.Inherit(element, _cssSheet), 1.0, 0);

        /// <summary>Sammelt alle Elemente mit <c>id</c> sowie die Inhalte von <c>style</c>-Elementen.</summary>
        private void IndexIds(SvgElement element, int depth)
        {
            // The root is depth 0 and the check is strictly greater, so with MaxDepth 2 depths 0,
            // 1 and 2 pass and an element at depth 3 throws.
            if (depth > _limits.MaxDepth)
            {
                throw new InvalidDataException($"Verschachtelung des SVG-Quellbildes überschreitet das Limit von {_limits.MaxDepth} Ebenen.");
            }
            if (element.Attribute("id") is { Length: > 0 } id)
            {
                // TryAdd keeps the first element with a given id; later duplicates are ignored by
                // every reference lookup.
                _byId.TryAdd(id, element);
            }
            // A style element counts as CSS when its trimmed type is missing, empty or exactly
            // text/css; any other type is skipped.
            if (element.Name == "style" && (element.Attribute("type")?.Trim() is null or "" or "text/css"))
            {
                _cssSources.Add(element.Text);
            }
            foreach (var child in element.Children)
            {
                IndexIds(child, depth + 1);
            }
        }

        /// <summary>
        /// Every finding the Renderer records has warning severity.
        /// </summary>
        private void AddFinding(string source, string message) => _findings.Add(SvgFindingSeverity.Warning, source, message);

        /// <summary>
        /// The depth passed along is the use recursion depth; only RenderUseTarget increases it, so
        /// plain nesting of groups does not.
        /// </summary>
        private void Render(SvgElement element, SvgStyle inherited, double opacity, int depth)
        {
            foreach (var child in element.Children)
            {
                RenderChild(child, inherited, opacity, depth);
            }
        }

        private void RenderChild(SvgElement child, SvgStyle inherited, double opacity, int depth)
        {
            // Text nodes are consumed only by RenderText, so they are neither drawn nor counted
            // here.
            if (child.Name == "#text")
            {
                return;
            }
            // The counter rises before the visibility check, so hidden elements and definition
            // elements count toward the limit too.
            if (++_drawnElements > _limits.MaxDrawnElements)
            {
                throw new InvalidDataException($"Anzahl gerenderter Elemente überschreitet das Limit von {_limits.MaxDrawnElements}.");
            }
            var style = inherited.Inherit(child, _cssSheet);
            // Returning here skips the whole subtree, since children are only reached through the
            // element's own drawing.
            if (!style.Visible)
            {
                return;
            }

            var filter = child.Attribute("filter")?.Trim();
            // Only url(...) values take this branch; other non-empty values such as filter
            // functions fall through and the element is drawn unfiltered.
            if (filter is { Length: > 0 } && filter != "none"
                && filter.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
            {
                var referenced = FindReference(filter);
                if (referenced is { Name: "filter" })
                {
                    RenderFiltered(child, style, opacity, referenced);
                    return;
                }
                // An unresolvable filter reference drops the element entirely instead of drawing
                // it unfiltered.
                AddFinding("filter", $"filter-Referenz «{filter}» nicht auflösbar");
                return;
            }

            switch (child.Name)
            {
                case "g":
                case "a":
                case "switch":
                    // Group opacity is multiplied into the inherited opacity, so nested groups
                    // with 0.5 each give their children 0.25; switch draws all its children as
                    // well.
                    WithTransformClipMask(child, null, () => Render(child, style, opacity * style.Opacity, depth));
                    return;
                case "svg":
                    var verschiebung = (Length(child, "x"), Length(child, "y"));
                    // A nested svg is offset by its own x and y on top of its transform.
                    WithTransformClipMask(child, verschiebung, () => Render(child, style, opacity * style.Opacity, depth));
                    return;
                case "use":
                    // The use element's own opacity is applied later in RenderUseTarget, so it is
                    // not multiplied in here.
                    RenderUse(child, style, opacity, depth);
                    return;
                case "text":
                    WithTransformClipMask(child, null, () => RenderText(child, style, opacity));
                    return;
                case "image":
                    WithTransformClipMask(child, null, () => RenderImage(child));
                    return;
                case "tref":
                case "textPath":
                    AddFinding("element", $"Element «{child.Name}» nicht unterstützt");
                    return;
                case "foreignObject":
                    AddFinding("foreignObject", "foreign-object");
                    return;
                // These elements are not drawn where they appear; definitions are reached through
                // references, style is read by the constructor and tspan by RenderText.
                case "defs":
                case "symbol":
                case "marker":
                case "clipPath":
                case "mask":
                case "pattern":
                case "filter":
                case "linearGradient":
                case "radialGradient":
                case "stop":
                case "style":
                case "script":
                case "title":
                case "desc":
                case "metadata":
                case "tspan":
                case "set":
                case "mpath":
                case "animate":
                case "animateColor":
                case "animateMotion":
                case "animateTransform":
                    return;
            }

            // A null result for one of the known shape names is dropped silently; only names
            // outside that list are reported as unknown.
            if (SvgShapes.Build(child, _limits) is not { } shape)
            {
                if (child.Name is not ("rect" or "circle" or "ellipse" or "line" or "path"
                    or "polygon" or "polyline"))
                {
                    AddFinding("element", $"unbekanntes Element «{child.Name}»");
                }
                return;
            }

            WithTransformClipMask(child, null, () => PaintShape(shape, style, opacity));
            // Markers are drawn outside WithTransformClipMask, so RenderMarkers applies the
            // element transform itself and the element's clip-path and mask do not affect them.
            RenderMarkers(child, shape, style);
        }

        /// <summary>Zeichnet die Marker an Anfang, Mitte und Ende eines Pfades oder einer Linie.</summary>
        private void RenderMarkers(SvgElement element, SvgShape shape, SvgStyle style)
        {
            // The depth cap stops marker content that itself carries markers from nesting more
            // than four levels.
            if (element.Name is not ("path" or "line" or "polyline" or "polygon") || _markerDepth >= 4)
            {
                return;
            }
            // The marker shorthand is the fallback for each of start, mid and end when the
            // specific attribute is missing.
            var all = element.Attribute("marker");
            var start = element.Attribute("marker-start") ?? all;
            var mid = element.Attribute("marker-mid") ?? all;
            var end = element.Attribute("marker-end") ?? all;
            if (start is null && mid is null && end is null)
            {
                return;
            }

            var vertices = SvgMarker.Ecken(shape);
            var transform = SvgTransformParser.Parse(element.Attribute("transform"));
            _flaeche.Save();
            // An identity transform is skipped so no needless matrix is pushed.
            if (transform != SvgMatrix.Identity)
            {
                _flaeche.ConcatMatrix(transform.M11, transform.M12, transform.M21, transform.M22, transform.OffsetX, transform.OffsetY);
            }
            _markerDepth++;
            try
            {
                for (var index = 0; index < vertices.Count; index++)
                {
                    // The first vertex takes start, the last takes end and all others take mid;
                    // with three vertices that is start, mid, end, and a single vertex takes only
                    // start.
                    var reference = index == 0 ? start : index == vertices.Count - 1 ? end : mid;
                    if (reference is null || reference.Trim() is "none" or "")
                    {
                        continue;
                    }
                    var marker = FindReference(reference);
                    if (marker is not { Name: "marker" })
                    {
                        AddFinding("marker", $"marker-Referenz «{reference}» nicht auflösbar");
                        continue;
                    }
                    // A null matrix from SvgMarker.Matrix skips this vertex; the first-vertex flag
                    // and stroke width go into the marker's placement.
                    if (SvgMarker.Matrix(marker, vertices[index], index == 0, style.StrokeWidth) is { } markerMatrix)
                    {
                        _flaeche.Save();
                        _flaeche.ConcatMatrix(markerMatrix.M11, markerMatrix.M12, markerMatrix.M21, markerMatrix.M22, markerMatrix.OffsetX, markerMatrix.OffsetY);
                        // Marker content starts from the initial style with opacity 1 and use
                        // depth 0, not from the style of the path that references it.
                        Render(marker, SvgStyle.Initial.Inherit(marker, _cssSheet), 1.0, 0);
                        _flaeche.Restore();
                    }
                }
            }
            finally
            {
                _markerDepth--;
            }
            _flaeche.Restore();
        }

        /// <summary>
        /// Führt <paramref name="draw"/> unter dem <c>transform</c>, der optionalen Verschiebung sowie
        /// <c>clip-path</c> und <c>mask</c> des Elements aus.
        /// </summary>
        private void WithTransformClipMask(SvgElement element, (double, double)? verschiebung, Action draw)
        {
            var matrix = SvgTransformParser.Parse(element.Attribute("transform"));
            // A zero offset adds nothing, so an svg or use without x and y does not force
            // isolation by itself.
            if (verschiebung is { } offset && (offset.Item1 != 0 || offset.Item2 != 0))
            {
                matrix = matrix.Concat(SvgMatrix.Translate(offset.Item1, offset.Item2));
            }
            var clip = ResolveClipPath(element);
            var maskAttribute = element.Attribute("mask");
            // A blank or none mask value counts as no mask.
            var mask = maskAttribute is not null && maskAttribute.Trim() is not ("" or "none") ? maskAttribute : null;

            // Save and Restore happen only when something is applied, so plain elements add no
            // state changes.
            var isolated = matrix != SvgMatrix.Identity || clip != null || mask != null;
            if (isolated)
            {
                _flaeche.Save();
                if (matrix != SvgMatrix.Identity)
                {
                    _flaeche.ConcatMatrix(matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY);
                }
                if (clip != null)
                {
                    var evenOdd = false;
                    // All clip shapes go into one path through their own matrices; if any child
                    // uses the even-odd clip rule, the whole clip uses it.
                    foreach (var (clipShape, clipMatrix, clipEvenOdd) in clip)
                    {
                        AppendPath(clipShape, clipMatrix);
                        evenOdd |= clipEvenOdd;
                    }
                    // An empty clipPath still clips, using a path of a single point that encloses
                    // no area.
                    if (clip.Count == 0)
                    {
                        _flaeche.MoveTo(0, 0);
                    }
                    if (!evenOdd)
                    {
                        _flaeche.ClipPath();
                    }
                    else
                    {
                        _flaeche.ClipPathEvenOdd();
                    }
                }
                if (mask != null)
                {
                    // The mask is set after the clip inside the same saved state, so both are
                    // undone by the Restore in finally.
                    ApplyMask(element, mask);
                }
            }
            try
            {
                draw();
            }
            finally
            {
                if (isolated)
                {
                    _flaeche.Restore();
                }
            }
        }

        /// <summary>
        /// Zeichnet den Inhalt einer Maske in eine Aufzeichnung und setzt sie als weiche Maske
        /// für die folgenden Zeichenoperationen.
        /// </summary>
        private void ApplyMask(SvgElement element, string reference)
        {
            var maskElement = FindReference(reference);
            if (maskElement is not { Name: "mask" })
            {
                AddFinding("mask", $"nicht aufgelöstes mask-Attribut «{reference}»");
                return;
            }
            // Bounds of the referencing element feed both the mask region and objectBoundingBox
            // content units.
            var bounds = ElementBounds(element, 0);
            // The Add runs only when a region exists; it fails when this mask is already being
            // drawn, which catches mask content that refers to its own mask.
            if (MaskRegion(maskElement, bounds) is not { } region || !_maskActive.Add(maskElement))
            {
                AddFinding("mask", "Maske leer oder zyklisch referenziert – Grafik ungemaskt");
                return;
            }
            try
            {
                var contentMatrix = SvgMatrix.Identity;
                if (maskElement.Attribute("maskContentUnits") == "objectBoundingBox")
                {
                    // Per SVG objectBoundingBox units, the unit square maps onto the bounds, e.g.
                    // bounds (10, 20, 100, 50) put content point (0.5, 0.5) at (60, 45).
                    if (bounds is not { Item3: > 0, Item4: > 0 } box)
                    {
                        AddFinding("mask", "maskContentUnits=objectBoundingBox ohne Ausdehnung – Grafik ungemaskt");
                        return;
                    }
                    contentMatrix = SvgMatrix.Translate(box.Item1, box.Item2).Concat(SvgMatrix.Scale(box.Item3, box.Item4));
                }
                var maskMatrix = SvgTransformParser.Parse(maskElement.Attribute("transform")).Concat(contentMatrix);

                // The recording page is at least 1×1 even for a tiny region.
                var recorder = new AufzeichnendeZeichenflaeche(
                    new PageSize(Math.Max(1.0, region.Width), Math.Max(1.0, region.Height)), null);
                IZeichenflaeche recorderSurface = recorder;
                // Shifting by the negative region origin puts the region's corner at the
                // recorder's origin, matching the translate around SetSoftMask below.
                recorderSurface.ConcatMatrix(1, 0, 0, 1, -region.X, -region.Y);
                recorderSurface.ConcatMatrix(maskMatrix.M11, maskMatrix.M12, maskMatrix.M21, maskMatrix.M22, maskMatrix.OffsetX, maskMatrix.OffsetY);
                var previous = _flaeche;
                // All drawing now goes into the recorder; the finally block puts the real surface
                // back even if mask content throws.
                _flaeche = recorderSurface;
                try
                {
                    Render(maskElement, SvgStyle.Initial.Inherit(maskElement, _cssSheet), 1.0, 0);
                }
                finally
                {
                    _flaeche = previous;
                }

                // Alpha mode is chosen by the mask-type attribute or by mask-type in the inline
                // style; otherwise the mask content is used in luminance mode.
                var alphaMode = maskElement.Attribute("mask-type") == "alpha"
                    || ParseStyleAttribute(maskElement.Attribute("style")).GetValueOrDefault("mask-type") == "alpha";
                var usedNames = new HashSet<string>(StringComparer.Ordinal);
                var softMask = SoftMask.Luminosity(region.Width, region.Height,
                    cell => SceneRenderer.RenderCommands(recorder.Szene.Befehle, cell, alphaMode, name => usedNames.Add(name)));
                // Names reported by the scene renderer during mask evaluation are collected and
                // listed once, sorted, in a single finding.
                if (usedNames.Count > 0)
                {
                    AddFinding("mask", $"Maskeninhalt verwendet «{string.Join(", ", usedNames.Order(StringComparer.Ordinal))}»");
                }
                // The soft mask is set while the origin sits at the region corner, then the shift
                // is undone so later drawing keeps its coordinates.
                _flaeche.Translate(region.X, region.Y);
                _flaeche.SetSoftMask(softMask);
                _flaeche.Translate(-region.X, -region.Y);
            }
            finally
            {
                // Removing the mask in finally lets sibling elements use the same mask again.
                _maskActive.Remove(maskElement);
            }
        }

        /// <summary>Liefert den Maskenbereich bezogen auf die Bounding-Box, sonst <see langword="null"/>.</summary>
        private static (double X, double Y, double Width, double Height)? MaskRegion(
            SvgElement maske, (double, double, double, double)? box)
        {
            // Bounds without positive width and height give no region, which ApplyMask reports as
            // an empty mask.
            if (box is not { Item3: > 0, Item4: > 0 } bounds)
            {
                return null;
            }
            if (maske.Attribute("maskUnits") == "userSpaceOnUse")
            {
                // Missing values default to SVG's −10 % / 120 % region around the bounds, e.g.
                // bounds (0, 0, 100, 50) give x −10, y −5, width 120, height 60.
                var width = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("width"), 0, 1.2 * bounds.Item3);
                var height = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("height"), 0, 1.2 * bounds.Item4);
                var region = (
                    SvgLength.ParseUserUnitsOrDefault(maske.Attribute("x"), 0, bounds.Item1 - 0.1 * bounds.Item3),
                    SvgLength.ParseUserUnitsOrDefault(maske.Attribute("y"), 0, bounds.Item2 - 0.1 * bounds.Item4),
                    width,
                    height);
                // A non-positive or NaN size yields no region.
                if (!(width > 0) || !(height > 0))
                {
                    return null;
                }
                return region;
            }
            // In objectBoundingBox units the values are fractions of the bounds, e.g. defaults on
            // bounds (10, 20, 100, 50) give (0, 15, 120, 60).
            var x = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("x"), 1, -0.1);
            var y = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("y"), 1, -0.1);
            var w = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("width"), 1, 1.2);
            var h = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("height"), 1, 1.2);
            if (!(w > 0) || !(h > 0))
            {
                return null;
            }
            return (bounds.Item1 + x * bounds.Item3, bounds.Item2 + y * bounds.Item4, w * bounds.Item3, h * bounds.Item4);
        }

        /// <summary>Löst <c>clip-path</c> in die Formen des <c>clipPath</c>-Elements auf.</summary>
        private List<(SvgShape Shape, SvgMatrix Matrix, bool EvenOdd)>? ResolveClipPath(SvgElement element)
        {
            var reference = element.Attribute("clip-path")?.Trim();
            // Only url(...) values are resolved; none, empty or other forms give no clip and no
            // finding.
            if (string.IsNullOrEmpty(reference) || !reference.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var clipElement = FindReference(reference);
            if (clipElement is not { Name: "clipPath" })
            {
                AddFinding("clip-path", $"clip-path-Referenz «{reference}» nicht auflösbar");
                return null;
            }
            // Clip paths in objectBoundingBox units are reported and the element stays unclipped.
            if (clipElement.Attribute("clipPathUnits") == "objectBoundingBox")
            {
                AddFinding("clip-path", "clipPathUnits=objectBoundingBox nicht unterstützt – Grafik ungeclippt");
                return null;
            }
            var clipTransform = SvgTransformParser.Parse(clipElement.Attribute("transform"));
            var shapes = new List<(SvgShape Shape, SvgMatrix Matrix, bool EvenOdd)>();
            foreach (var child in clipElement.Children)
            {
                // Each child's style is built from the initial style through the clipPath element,
                // not from the referencing element, so clip-rule comes from the clipPath or the
                // child.
                var childStyle = SvgStyle.Initial.Inherit(clipElement, _cssSheet).Inherit(child, _cssSheet);
                // Children that SvgShapes.Build does not turn into a shape are left out of the
                // clip.
                if (SvgShapes.Build(child, _limits) is { } shape)
                {
                    var childTransform = SvgTransformParser.Parse(child.Attribute("transform"));
                    shapes.Add((shape, clipTransform.Concat(childTransform), childStyle.ClipEvenOdd));
                }
            }
            return shapes;
        }

        /// <summary>Löst <c>#id</c> oder <c>url(#id)</c> in das referenzierte Element auf.</summary>
        private SvgElement? FindReference(string reference)
        {
            // Accepts #id and url(#id) with optional quotes, e.g. url('#a') becomes #a and looks
            // up a; a missing closing parenthesis, a lone # or a value without # gives null.
            var id = reference.Trim();
            if (id.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
            {
                var close = id.IndexOf(')', StringComparison.Ordinal);
                id = close < 0 ? string.Empty : id.Substring(4, close - 4).Trim().Trim('\'', '"');
            }
            if (id.Length <= 1 || id[0] != '#' || !_byId.TryGetValue(id.Substring(1), out var element))
            {
                return null;
            }
            return element;
        }

        /// <summary>
        /// Zeichnet einen <c>use</c>-Verweis an der um <c>x</c>/<c>y</c> verschobenen Stelle.
        /// </summary>
        private void RenderUse(SvgElement use, SvgStyle style, double opacity, int depth)
        {
            // Only the href attribute is read; a missing one becomes an empty string, which
            // FindReference never resolves.
            var reference = use.Attribute("href")?.Trim() ?? string.Empty;
            var target = FindReference(reference);
            if (target == null)
            {
                AddFinding("use", $"unauflöstes Verweisziel «{reference}»");
                return;
            }
            // The depth check comes before the cycle check, so a deep but acyclic chain throws at
            // MaxUseDepth.
            if (depth >= _limits.MaxUseDepth)
            {
                throw new InvalidDataException($"use: Rekursionstiefe überschreitet das Limit von {_limits.MaxUseDepth} Ebenen.");
            }
            // Zyklische use-Ketten würden sonst endlos gezeichnet.
            if (!_useReferences.Add(reference))
            {
                throw new InvalidDataException($"Unzulässiger use-Zyklus – «{reference}».");
            }
            try
            {
                // The use element's x and y become an offset next to its own transform, clip-path
                // and mask.
                WithTransformClipMask(use, (Length(use, "x"), Length(use, "y")),
                    () => RenderUseTarget(target, style, opacity, depth));
            }
            finally
            {
                // Removing in finally lets siblings reference the same target again; only
                // ancestors in the current chain count as a cycle.
                _useReferences.Remove(reference);
            }
        }

        private void RenderUseTarget(SvgElement target, SvgStyle style, double opacity, int depth)
        {
            if (target.Name == "symbol")
            {
                // A symbol draws its children directly, with the use opacity and the symbol
                // opacity both multiplied in.
                var symbolStyle = style.Inherit(target, _cssSheet);
                Render(target, symbolStyle, opacity * style.Opacity * symbolStyle.Opacity, depth + 1);
                return;
            }
            // Any other target goes through RenderChild again, so it is counted, styled on top of
            // the use style and can recurse into further use elements.
            RenderChild(target, style, opacity * style.Opacity, depth + 1);
        }

        /// <summary>Füllt und umrandet eine Form mit Farbe, Farbverlauf oder Muster.</summary>
        private void PaintShape(SvgShape shape, SvgStyle style, double opacity)
        {
            SvgGradient? gradient = null;
            // A multi-stop gradient fills through shading; a gradient with a single stop falls
            // through to a plain fill with that stop's color further down.
            if (shape.Fillable && style.ResolvedFill is { Kind: SvgPaintKind.Reference, ReferenceId: { } gradientId }
                && _byId.TryGetValue(gradientId, out var gradientElement) && SvgGradient.IsGradient(gradientElement))
            {
                gradient = SvgGradient.Resolve(gradientElement, _byId);
            }
            if (gradient != null && gradient.SingleStopColor is null)
            {
                FillWithGradient(shape, style, gradient, opacity);
            }

            SvgElement? pattern = null;
            // A pattern is only considered when no gradient was resolved; once drawn, the plain
            // fill below is skipped.
            if (gradient == null && shape.Fillable
                && style.ResolvedFill is { Kind: SvgPaintKind.Reference, ReferenceId: { } patternId }
                && _byId.TryGetValue(patternId, out var patternElement) && patternElement.Name == "pattern")
            {
                pattern = patternElement;
            }
            if (pattern != null)
            {
                FillWithPattern(shape, style, pattern, opacity);
            }

            double[]? fill;
            if (shape.Fillable && pattern == null)
            {
                if (gradient != null)
                {
                    fill = gradient.SingleStopColor is { } stopColor ? Paint(stopColor, "fill") : null;
                }
                else
                {
                    // References that resolved to neither gradient nor pattern go through Paint,
                    // which tries a gradient mid color and then the fallback paint.
                    fill = Paint(style.ResolvedFill, "fill");
                }
            }
            else
            {
                fill = null;
            }
            // The stroke depends only on a positive width, so shapes that cannot be filled can
            // still be stroked.
            var stroke = style.StrokeWidth > 0 ? Paint(style.ResolvedStroke, "stroke") : null;

            // Fill comes before stroke so the stroke lies on top; each has its own Save and
            // Restore so colors and opacity do not leak between them.
            if (fill != null)
            {
                _flaeche.Save();
                _flaeche.SetFillColor(fill);
                // Opacities multiply, e.g. inherited 0.5, element 0.8 and fill-opacity 0.5 give
                // 0.2.
                ApplyOpacity(opacity * style.Opacity * style.FillOpacity);
                AppendPath(shape, null);
                if (!style.FillEvenOdd)
                {
                    _flaeche.FillPath();
                }
                else
                {
                    _flaeche.FillPathEvenOdd();
                }
                _flaeche.Restore();
            }
            if (stroke != null)
            {
                _flaeche.Save();
                _flaeche.SetStrokeColor(stroke);
                ApplyOpacity(opacity * style.Opacity * style.StrokeOpacity);
                _flaeche.SetLineWidth(style.StrokeWidth);
                _flaeche.SetLineCap(style.LineCap);
                _flaeche.SetLineJoin(style.LineJoin);
                _flaeche.SetDashPattern(style.DashArray, style.DashOffset);
                AppendPath(shape, null);
                _flaeche.StrokePath();
                _flaeche.Restore();
            }
        }

        /// <summary>Füllt die Form mit einem Farbverlauf, geclippt auf ihren Umriss.</summary>
        private void FillWithGradient(SvgShape shape, SvgStyle style, SvgGradient gradient, double opacity)
        {
            var bounds = SvgBoundingBox.ComputeBounds(shape);
            // With objectBoundingBox units a shape without positive width and height, such as a
            // horizontal line, gets no gradient fill at all.
            if (gradient.ObjectBoundingBox && bounds is not { Item3: > 0, Item4: > 0 })
            {
                return;
            }
            // Shading gets the viewport box size and the shape bounds; a null result draws
            // nothing.
            var shading = gradient.BuildShading(_containerWidth, _containerHeight, bounds, out var approximated, false);
            if (shading is null)
            {
                return;
            }
            if (approximated)
            {
                AddFinding("gradient", "Farbverlauf angenähert gezeichnet");
            }
            if (gradient.HasTransparentStop)
            {
                AddFinding("gradient", "Farbverlauf mit transparentem Farbstopp");
            }
            // For objectBoundingBox gradients the unit square is mapped onto the shape bounds,
            // then the gradient's own transform follows.
            var unitMatrix = !gradient.ObjectBoundingBox
                ? SvgMatrix.Identity
                : SvgMatrix.Translate(bounds!.Value.Item1, bounds.Value.Item2).Concat(SvgMatrix.Scale(bounds.Value.Item3, bounds.Value.Item4));
            var gradientTransform = gradient.Transform;
            var matrix = unitMatrix.Concat(gradientTransform);
            // A non-finite matrix, for example from a degenerate gradient transform, skips the
            // fill.
            if (!matrix.IsFinite)
            {
                return;
            }
            _flaeche.Save();
            ApplyOpacity(opacity * style.Opacity * style.FillOpacity);
            // The shape path becomes the clip, so the shading, drawn in gradient space, only shows
            // inside the shape.
            AppendPath(shape, null);
            if (!style.FillEvenOdd)
            {
                _flaeche.ClipPath();
            }
            else
            {
                _flaeche.ClipPathEvenOdd();
            }
            _flaeche.ConcatMatrix(matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY);
            _flaeche.FillWithShading(shading);
            _flaeche.Restore();
        }

        private void ApplyOpacity(double opacity)
        {
            // Values are clamped to 0..1 and only values below 1 are set, e.g. 1.3 sets nothing
            // and −0.2 sets 0; callers wrap this in Save and Restore so it does not leak.
            var clamped = Math.Clamp(opacity, 0, 1);
            if (clamped < 1)
            {
                _flaeche.SetOpacity(clamped);
            }
        }

        /// <summary>Liefert die RGB-Farbe einer Füllung oder eines Strichs, sonst <see langword="null"/>.</summary>
        private double[]? Paint(SvgPaint paint, string property)
        {
            switch (paint.Kind)
            {
                case SvgPaintKind.Color:
                    // A plain color gives its red, green and blue components as a three-element
                    // array.
                    return new[] { paint.Red, paint.Green, paint.Blue };
                case SvgPaintKind.Reference:
                    var referenced = paint.ReferenceId != null && _byId.TryGetValue(paint.ReferenceId, out var element) ? element : null;
                    // A gradient that reaches here is drawn as its color at offset 0.5 and
                    // reported as an approximation.
                    if (referenced is { Name: "linearGradient" or "radialGradient" }
                        && GradientMidColor(referenced, 0) is { } midColor)
                    {
                        AddFinding("gradient", "Farbverlauf als Mittelfarbe gezeichnet");
                        return midColor;
                    }
                    if (paint.Fallback is { } fallback)
                    {
                        // The fallback paint is resolved recursively with the same property name
                        // for findings.
                        return Paint(fallback, property);
                    }
                    AddFinding("paint", $"{property}: Verweis «{paint.ReferenceId}» nicht auflösbar – weggelassen");
                    return null;
                default:
                    // Any other paint kind yields null, so nothing is painted for that part.
                    return null;
            }
        }

        /// <summary>Farbe eines Farbverlaufs bei Position 0,5; Stopps werden über <c>href</c> geerbt.</summary>
        private double[]? GradientMidColor(SvgElement gradient, int depth)
        {
            var stops = gradient.Children.Where(child => child.Name == "stop").ToList();
            if (stops.Count == 0)
            {
                // A gradient without stops inherits them through href, following at most eight
                // links before giving up with null.
                if (depth < 8 && gradient.Attribute("href") is { } href && FindReference(href) is { } inherited)
                {
                    return GradientMidColor(inherited, depth + 1);
                }
                return null;
            }

            var colors = new List<(double Offset, double[] Color)>();
            double offset = 0;
            foreach (var stop in stops)
            {
                // A stop-color in the inline style wins over the attribute; with neither, the stop
                // is black.
                var color = SvgPaintParser.Parse(
                    ParseStyleAttribute(stop.Attribute("style")).GetValueOrDefault("stop-color")
                    ?? stop.Attribute("stop-color") ?? "black");
                if (color.Kind == SvgPaintKind.CurrentColor) color = SvgGradient.Color("currentColor", stop);
                var offsetText = stop.Attribute("offset")?.Trim() ?? "0";
                // Percent offsets are divided by 100, so 40% becomes 0.4; plain numbers are used
                // as they are.
                var parsed = !offsetText.EndsWith('%')
                    ? SvgLength.ParseUserUnitsOrDefault(offsetText, 0, 0)
                    : SvgLength.ParseUserUnitsOrDefault(offsetText.Substring(0, offsetText.Length - 1), 0, 0) / 100;
                // Offsets are clamped to 0..1 and kept non-decreasing by the running maximum, e.g.
                // offsets 0.6 then 0.3 both become 0.6.
                offset = Math.Max(offset, Math.Clamp(double.IsFinite(parsed) ? parsed : 0, 0, 1));
                // A stop whose paint is not a color counts as black.
                colors.Add((offset, color.Kind == SvgPaintKind.Color ? new[] { color.Red, color.Green, color.Blue } : new double[3]));
            }

            // Index 0 means the first stop already lies at or past 0.5 and its color is used; −1
            // means all stops lie below 0.5 and the last color is used.
            var index = colors.FindIndex(stop => stop.Offset >= 0.5);
            if (index <= 0)
            {
                return index == 0 ? colors[0].Color : colors[^1].Color;
            }
            var lower = colors[index - 1];
            var upper = colors[index];
            // Between two stops the color is interpolated linearly, e.g. red at 0.2 and blue at
            // 0.7 give t 0.6 and (0.4, 0, 0.6); equal offsets give t 0 and the lower color.
            var t = upper.Offset > lower.Offset ? (0.5 - lower.Offset) / (upper.Offset - lower.Offset) : 0;
            return lower.Color.Zip(upper.Color, (from, to) => from + (to - from) * t).ToArray();
        }

        /// <summary>Zerlegt ein <c>style</c>-Attribut in Eigenschaft/Wert-Paare.</summary>
        private static Dictionary<string, string> ParseStyleAttribute(string? style)
        {
            var declarations = new Dictionary<string, string>(StringComparer.Ordinal);
            // Declarations split on semicolons at their first colon; entries without a name are
            // dropped and a later duplicate overwrites an earlier one.
            foreach (var declaration in (style ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = declaration.IndexOf(':', StringComparison.Ordinal);
                if (colon > 0)
                {
                    declarations[declaration.Substring(0, colon).Trim()] = declaration.Substring(colon + 1).Trim();
                }
            }
            return declarations;
        }

        /// <summary>Schreibt den Umriss der Form als Pfad, optional durch <paramref name="matrix"/> abgebildet.</summary>
        private void AppendPath(SvgShape shape, SvgMatrix? matrix)
        {
            (double X, double Y) Map(double x, double y) => matrix is { } m ? m.Apply(x, y) : (x, y);

            // Rectangle corners are mapped one by one, so a rotating or skewing matrix still gives
            // the right quadrilateral.
            if (shape.Rectangle is { } rect)
            {
                var (x0, y0) = Map(rect.Item1, rect.Item2);
                var (x1, y1) = Map(rect.Item1 + rect.Item3, rect.Item2);
                var (x2, y2) = Map(rect.Item1 + rect.Item3, rect.Item2 + rect.Item4);
                var (x3, y3) = Map(rect.Item1, rect.Item2 + rect.Item4);
                _flaeche.MoveTo(x0, y0).LineTo(x1, y1).LineTo(x2, y2).LineTo(x3, y3).ClosePath();
                return;
            }

            foreach (var segment in shape.Segments)
            {
                switch (segment.Kind)
                {
                    case SvgSegmentKind.MoveTo:
                        var (moveX, moveY) = Map(segment.X, segment.Y);
                        _flaeche.MoveTo(moveX, moveY);
                        break;
                    case SvgSegmentKind.LineTo:
                        var (lineX, lineY) = Map(segment.X, segment.Y);
                        _flaeche.LineTo(lineX, lineY);
                        break;
                    case SvgSegmentKind.CurveTo:
                        var (c1x, c1y) = Map(segment.X1, segment.Y1);
                        var (c2x, c2y) = Map(segment.X2, segment.Y2);
                        var (endX, endY) = Map(segment.X, segment.Y);
                        _flaeche.CurveTo(c1x, c1y, c2x, c2y, endX, endY);
                        break;
                    // Every segment kind other than move, line and curve closes the current
                    // subpath.
                    default:
                        _flaeche.ClosePath();
                        break;
                }
            }
        }

        /// <summary>Zeichnet ein <c>text</c>-Element mit seinen <c>tspan</c>-Kindern in Standard-Schriften.</summary>
        private void RenderText(SvgElement element, SvgStyle style, double opacity)
        {
            var runs = new List<(string Text, double X, double Y, StandardFont Font, double Size, double[]? Color, double FillOpacity)>();
            // The text's own x and y are the first anchor; startX is kept to measure the total
            // width for text-anchor.
            var position = (X: Length(element, "x"), Y: Length(element, "y"));
            var startX = position.X;
            var hasExplicitX = false;

            void Walk(SvgElement current, SvgStyle currentStyle)
            {
                foreach (var child in current.Children)
                {
                    if (child.Name == "#text")
                    {
                        // Whitespace runs collapse to single spaces and ends are trimmed, e.g. "
                        // a \n b " becomes "a b".
                        var text = string.Join(' ', child.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                        if (text.Length == 0)
                        {
                            continue;
                        }
                        // Every run after the first gets a leading space, so adjacent text nodes
                        // are always separated by one space.
                        if (runs.Count > 0)
                        {
                            text = " " + text;
                        }
                        var font = SvgTextFont.Resolve(currentStyle.FontFamily, currentStyle.FontBold, currentStyle.FontItalic, out _);
                        runs.Add((text, position.X, position.Y, font, currentStyle.FontSize,
                            Paint(currentStyle.ResolvedFill, "fill"), opacity * currentStyle.Opacity * currentStyle.FillOpacity));
                        // The pen advances by the measured width of the run, leading space
                        // included, at that run's font and size.
                        position.X += PhysicalFont.Standard(font).Measure(text, currentStyle.FontSize);
                    }
                    else if (child.Name == "tspan")
                    {
                        var childStyle = currentStyle.Inherit(child, _cssSheet);
                        if (!childStyle.Visible)
                        {
                            continue;
                        }
                        // Eigene Lage eröffnet einen neuen Textanker.
                        if (child.Attribute("x") != null)
                        {
                            position.X = Length(child, "x");
                            hasExplicitX = true;
                        }
                        if (child.Attribute("y") != null)
                        {
                            position.Y = Length(child, "y");
                        }
                        // Relative dx and dy are added after any absolute x and y of the same
                        // tspan.
                        position.X += Length(child, "dx");
                        position.Y += Length(child, "dy");
                        Walk(child, childStyle);
                    }
                }
            }

            Walk(element, style);
            if (runs.Count == 0)
            {
                return;
            }

            // text-anchor verschiebt den gesamten Textblock.
            double anchorShift = 0;
            // The block width is how far the pen moved, e.g. start 10 and end 110 give 100, so
            // middle shifts by −50 and end by −100.
            if (style.TextAnchor != SvgTextAnchor.Start && !hasExplicitX)
            {
                var width = position.X - startX;
                anchorShift = style.TextAnchor == SvgTextAnchor.Middle ? -width / 2 : -width;
            }

            foreach (var run in runs)
            {
                // Runs without a fill color, such as fill none, are skipped but still moved the
                // pen when measured.
                if (run.Color is null)
                {
                    continue;
                }
                _flaeche.Save();
                ApplyOpacity(run.FillOpacity);
                // Die Glyphen werden gegen die y-abwärts gerichteten SVG-Koordinaten aufrecht gespiegelt.
                _flaeche.ConcatMatrix(1, 0, 0, -1, run.X + anchorShift, run.Y);
                // Text is drawn at the origin because the run position is already in the matrix.
                _flaeche.DrawText(run.Text, 0, 0, run.Font, run.Size, run.Color);
                _flaeche.Restore();
            }
        }

        /// <summary>Zeichnet ein <c>image</c>-Element (<c>href</c> als <c>data:image/png;base64,…</c>)
        /// mit <c>preserveAspectRatio</c>-Einpassung.</summary>
        private void RenderImage(SvgElement image)
        {
            var body = image.Attribute("href")?.Trim() ?? string.Empty;
            var comma = body.IndexOf(',', StringComparison.Ordinal);
            // Only data URLs that start with data:image/png and whose header before the first
            // comma ends in base64 are decoded.
            if (!body.StartsWith("data:image/png", StringComparison.OrdinalIgnoreCase)
                || comma < 0 || !body.Substring(0, comma).EndsWith("base64", StringComparison.OrdinalIgnoreCase))
            {
                AddFinding("image", "nur eingebettetes data:image/png alias base64 unterstützt");
                return;
            }
            byte[] bytes;
            try
            {
                // Invalid Base64 is reported as a finding rather than thrown.
                bytes = Convert.FromBase64String(body.Substring(comma + 1).Trim());
            }
            catch (FormatException)
            {
                AddFinding("image", "ungültige Base64-Zeichenkodierung");
                return;
            }
            var x = Length(image, "x");
            var y = Length(image, "y");
            var width = Length(image, "width");
            var height = Length(image, "height");
            // A missing width or height gives 0 through Length, so such images draw nothing.
            if (width <= 0 || height <= 0)
            {
                return;
            }
            var aspect = image.Attribute("preserveAspectRatio")?.Trim();
            // none stretches, a value ending in slice fills and crops, and anything else,
            // including a missing value, fits inside the frame.
            var placement = aspect == "none"
                ? ImageFit.Stretch
                : aspect != null && aspect.EndsWith("slice", StringComparison.Ordinal)
                    ? ImageFit.Fill : ImageFit.Fit;
            _flaeche.Save();
            // The matrix mirrors about the line y + height/2, so the frame maps onto itself upside
            // down, e.g. y 10 and height 20 send 10 to 30 and 30 to 10, keeping the image upright
            // in y-down coordinates.
            _flaeche.ConcatMatrix(1, 0, 0, -1, 0, 2 * y + height);
            _flaeche.DrawImage(bytes, ImagePlacement.Frame(x, y, width, height).WithFit(placement).WithAnchor(ImageAnchor.TopLeft));
            _flaeche.Restore();
        }

        /// <summary>Länge eines Attributs in Benutzereinheiten; fehlend oder ungültig ergibt 0.</summary>
        private static double Length(SvgElement element, string name)
        {
            // Non-finite results such as infinity from an overflowing value are turned into 0 as
            // well.
            var value = SvgLength.ParseUserUnitsOrDefault(element.Attribute(name), 0, 0);
            return double.IsFinite(value) ? value : 0;
        }
    }
}
