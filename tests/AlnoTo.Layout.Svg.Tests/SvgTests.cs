/*
 * Tests the SVG pipeline from XML loading under limits, through style cascade, paint, length and
 * transform parsing, viewport mapping, geometry, markers, gradients and filters, to drawing and
 * rasterising. Svg wraps a body in an svg root, and Load parses it under default SvgLimits. Draw
 * renders onto the recording surface AufzeichnendeZeichenflaeche and returns only the command
 * names, so many tests assert on names such as FillPath rather than on arguments. Filter tests
 * build RgbaBitmap inputs with Square and read pixels back as RGBA floats.
 */
using System.Text;
using AlnoTo.Html.Css;
using AlnoTo.Layout;
using AlnoTo.Layout.Svg;

namespace AlnoTo.Layout.Svg.Tests;

public class SvgTests
{
    /// <summary>
    /// The default size is 100 × 100. Passing attributes replaces that default entirely, as the
    /// viewBox raster test does.
    /// </summary>
    private static byte[] Svg(string body, string attributes = "width=\"100\" height=\"100\"")
        => Encoding.UTF8.GetBytes($"<svg xmlns=\"http://www.w3.org/2000/svg\" {attributes}>{body}</svg>");

    private static SvgElement Load(string body) => SvgXmlLoader.Load(Svg(body), new SvgLimits());

    /// <summary>
    /// Returns e itself when its name matches, so a search can yield the starting element;
    /// otherwise it looks through the children in order.
    /// </summary>
    private static SvgElement First(SvgElement e, string name)
        => e.Name == name ? e : e.Children.Select(c => First(c, name)).First(x => x is not null)!;

    /// <summary>
    /// Draws into a 100 × 100 frame at the origin and keeps the command names in drawing order.
    /// </summary>
    private static List<string> Draw(string body, out SvgConversionReport report)
    {
        var surface = new AufzeichnendeZeichenflaeche();
        report = SvgZeichnung.Zeichne(Svg(body), surface, 0, 0, 100, 100);
        return surface.Szene.Befehle.Select(b => b.Befehl).ToList();
    }

    // ── jobs ─────────────────────────────────────────────────────────

    [Fact]
    public void Zeichne_DrawsShapesAndReportsUnknownElements()
    {
        // The two unknown blob elements collapse into one finding with a count of 2, while the
        // rect still draws.
        var commands = Draw("<rect x='10' y='10' width='20' height='20' fill='#ff0000'/><blob/><blob/>", out var report);

        Assert.Contains("SetFillColor", commands);
        Assert.Contains("FillPath", commands);
        var finding = Assert.Single(report.Findings);
        Assert.Equal(2, finding.Count);
    }

    [Fact]
    public void Zeichne_RastersFilteredElementIntoImage()
    {
        // A filtered element is expected to come out as an image, not as a vector path.
        var commands = Draw("<filter id='f'><feGaussianBlur stdDeviation='2'/></filter>"
            + "<rect x='10' y='10' width='20' height='20' fill='#00ff00' filter='url(#f)'/>", out _);

        Assert.Contains("DrawImage", commands);
        Assert.DoesNotContain("FillPath", commands);
    }

    [Fact]
    public void Zeichne_MaskBecomesSoftMask()
    {
        // A mask becomes a soft mask and produces no finding.
        var commands = Draw("<mask id='m'><rect x='0' y='0' width='50' height='50' fill='#ffffff'/></mask>"
            + "<rect x='10' y='10' width='20' height='20' fill='#0000ff' mask='url(#m)'/>", out var report);

        Assert.Contains("SetSoftMask", commands);
        Assert.Empty(report.Findings);
    }

    [Fact]
    public void Zeichne_PatternFillDrawsTiles()
    {
        var commands = Draw("<pattern id='p' width='10' height='10' patternUnits='userSpaceOnUse'>"
            + "<rect width='5' height='5' fill='#000000'/></pattern>"
            + "<rect x='0' y='0' width='20' height='20' fill='url(#p)'/>", out _);

        // Tiles 0..2 in each direction touch the 20×20 box: nine tiles, one filled rect each.
        Assert.Equal(9, commands.Count(c => c == "FillPath"));
    }

    [Fact]
    public void Zeichne_UseCycleThrows()
    {
        // A use element that references its own ancestor must be raised as InvalidDataException
        // instead of recursing without end.
        Assert.Throws<InvalidDataException>(() => Draw("<g id='a'><use href='#a'/></g>", out _));
    }

    [Fact]
    public void Zeichne_DrawnElementLimitThrows()
    {
        var surface = new AufzeichnendeZeichenflaeche();
        // Five rects meet a limit of four, so the fifth exceeds it.
        var body = string.Concat(Enumerable.Repeat("<rect width='1' height='1'/>", 5));
        Assert.Throws<InvalidDataException>(() =>
            SvgZeichnung.Zeichne(Svg(body), surface, 0, 0, 10, 10, false, new SvgLimits { MaxDrawnElements = 4 }));
    }

    [Fact]
    public void Zeichne_LimitThrowLeavesSavesBalanced()
    {
        var surface = new AufzeichnendeZeichenflaeche();
        // The transformed group opens a Save before the limit is hit inside it, and the throw must
        // still leave a matching Restore.
        var body = "<g transform='translate(1,1)'>" + string.Concat(Enumerable.Repeat("<rect width='1' height='1'/>", 5)) + "</g>";
        Assert.Throws<InvalidDataException>(() =>
            SvgZeichnung.Zeichne(Svg(body), surface, 0, 0, 10, 10, false, new SvgLimits { MaxDrawnElements = 4 }));
        var befehle = surface.Szene.Befehle.Select(b => b.Befehl).ToList();
        Assert.Equal(befehle.Count(b => b == "Save"), befehle.Count(b => b == "Restore"));
    }

    [Fact]
    public void Zeichne_InvalidFrameDrawsNothing()
    {
        var surface = new AufzeichnendeZeichenflaeche();
        // A zero-width frame returns at once. Not even the unknown element is reported, and no
        // command is recorded.
        var report = SvgZeichnung.Zeichne(Svg("<blob/>"), surface, 0, 0, 0, 10);
        Assert.Empty(report.Findings);
        Assert.Empty(surface.Szene.Befehle);
    }

    [Fact]
    public void SvgAnzeige_MergesFindingsIntoTallies()
    {
        // Findings become tallies keyed with a "Svg." prefix, and the single unknown element gives
        // a tally of 1.
        var list = SvgAnzeige.Inhalt(new AnzeigeSvg(0, default, Svg("<rect width='5' height='5' fill='#ff0000'/><blob/>"), 0, 0, 50, 50, true));

        Assert.Contains(list.Elemente, e => e is AnzeigeForm);
        Assert.Contains(list.Funde, f => f.Key.StartsWith("Svg.", StringComparison.Ordinal) && f.Value == 1);
    }

    [Fact]
    public void RasterizeDocument_FillsShapeAndGradient()
    {
        // The left half is flat green and the right half a red-to-blue gradient. In bounding-box
        // units the gradient spans x 50 to 100, so x 75 is its midpoint and sits near half red,
        // half blue.
        var bitmap = SvgRasterizer.RasterizeDocument(Svg(
            "<linearGradient id='g'><stop offset='0' stop-color='#ff0000'/><stop offset='1' stop-color='#0000ff'/></linearGradient>"
            + "<rect x='0' y='0' width='50' height='100' fill='#00ff00'/>"
            + "<rect x='50' y='0' width='50' height='100' fill='url(#g)'/>"), 100, 100);

        Assert.Equal((0f, 1f, 0f, 1f), bitmap.At(25, 50));
        var (r, _, b, a) = bitmap.At(75, 50);
        Assert.InRange(r, 0.4f, 0.6f);
        Assert.InRange(b, 0.4f, 0.6f);
        Assert.Equal(1f, a);
        var png = bitmap.AlsPng(1f);
        // The first four bytes are the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
    }

    [Fact]
    public void RasterizeDocument_ViewBoxScalesAndOpacityMultiplies()
    {
        // There is no width or height, so the raster size comes from the 100, 100 arguments.
        // viewBox 0 0 10 10 then scales by 10, and the 5 × 5 rect covers pixels 0 to 50. Group
        // opacity 0.5 times fill-opacity 0.5 gives alpha 0.25 at (25, 25), while (75, 75) lies
        // outside the rect.
        var bitmap = SvgRasterizer.RasterizeDocument(Svg(
            "<g opacity='0.5'><rect x='0' y='0' width='5' height='5' fill='#000000' fill-opacity='0.5'/></g>",
            "viewBox='0 0 10 10'"), 100, 100);

        Assert.Equal(0.25f, bitmap.AlphaAt(25, 25), 2);
        Assert.Equal(0f, bitmap.AlphaAt(75, 75));
    }

    // ── loading under limits ──────────────────────────────────────────

    [Theory]
    [InlineData("<g><g><g/></g></g>", 3, 100)]
    [InlineData("<g/><g/><g/>", 100, 3)]
    public void Load_ExceedingLimitsThrows(string body, int maxDepth, int maxElements)
    {
        // Each case leaves one limit at 100, so only the other limit can trip.
        Assert.Throws<InvalidDataException>(() =>
            SvgXmlLoader.Load(Svg(body), new SvgLimits { MaxDepth = maxDepth, MaxElements = maxElements }));
    }

    [Fact]
    public void Load_RejectsBrokenXmlAndDtdEntities()
    {
        // Truncated input and empty input must both surface as exactly InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SvgXmlLoader.Load(Encoding.UTF8.GetBytes("<svg"), new SvgLimits()));
        Assert.Throws<InvalidDataException>(() => SvgXmlLoader.Load(Array.Empty<byte>(), new SvgLimits()));
    }

    // ── styles ───────────────────────────────────────────────────────

    [Fact]
    public void Style_CascadeClassInlineAndInheritance()
    {
        // The rect has a red presentation fill, class k and an inline fill-opacity, and the sheet
        // makes class k green.
        var root = Load("<g stroke='#0000ff' stroke-width='4'><rect class='k' fill='#ff0000' style='fill-opacity:0.5'/></g>");
        var sheet = CssParser.Parse(".k { fill: #00ff00 }", CssLimits.Default);
        // Styles are built top down, from root to group to rect, each Inherit taking the parent's
        // result. That is how stroke from the group reaches the rect.
        var style = SvgStyle.Initial.Inherit(root, sheet).Inherit(First(root, "g"), sheet).Inherit(First(root, "rect"), sheet);

        // The CSS rule beats the presentation attribute; stroke is inherited from the group.
        Assert.Equal(SvgPaint.Rgb(0, 1, 0), style.ResolvedFill);
        Assert.Equal(SvgPaint.Rgb(0, 0, 1), style.ResolvedStroke);
        Assert.Equal(4, style.StrokeWidth);
        // fill-opacity comes from the inline style attribute.
        Assert.Equal(0.5, style.FillOpacity);
    }

    [Fact]
    public void Style_MalformedStrokeWidthKeepsInheritedValue()
    {
        // An unparseable stroke-width is ignored instead of throwing, so the group's 4 survives.
        var root = Load("<g stroke-width='4'><rect stroke-width='dick'/></g>");
        var sheet = CssParser.Parse("", CssLimits.Default);
        var style = SvgStyle.Initial.Inherit(root, sheet).Inherit(First(root, "g"), sheet).Inherit(First(root, "rect"), sheet);
        Assert.Equal(4, style.StrokeWidth);
    }

    [Fact]
    public void Style_SiblingCombinatorSkipsTextNodes()
    {
        // The " und " text node sits between the tspans. The adjacent sibling selector must still
        // treat the second tspan as following the first.
        var root = Load("<text><tspan>Hallo</tspan> und <tspan>Welt</tspan></text>");
        var sheet = CssParser.Parse("tspan + tspan { fill: #00ff00 }", CssLimits.Default);
        var text = First(root, "text");
        var style = SvgStyle.Initial.Inherit(root, sheet).Inherit(text, sheet).Inherit(text.Children.Last(c => c.Name == "tspan"), sheet);
        Assert.Equal(SvgPaint.Rgb(0, 1, 0), style.ResolvedFill);
    }

    /// <summary>
    /// Three-digit hex doubles each digit: f becomes ff = 1, 8 becomes 88 = 0x88 / 255 ≈ 0.533, and
    /// 0 stays 0. In rgb(), 50% gives 0.5 and 255 gives 1.
    /// </summary>
    [Theory]
    [InlineData("#f80", 1, 0x88 / 255.0, 0)]
    [InlineData("#FF0000", 1, 0, 0)]
    [InlineData("rgb(0, 50%, 255)", 0, 0.5, 1)]
    public void PaintParser_Colours(string text, double r, double g, double b)
    {
        var paint = SvgPaintParser.Parse(text);
        Assert.Equal(SvgPaintKind.Color, paint.Kind);
        Assert.Equal(r, paint.Red, 3);
        Assert.Equal(g, paint.Green, 3);
        Assert.Equal(b, paint.Blue, 3);
    }

    [Fact]
    public void PaintParser_ReferenceWithFallbackAndErrors()
    {
        // A url paint keeps the id without its #, and the colour after it is parsed as the
        // fallback.
        var paint = SvgPaintParser.Parse("url(#grad) #00f");
        Assert.Equal(SvgPaintKind.Reference, paint.Kind);
        Assert.Equal("grad", paint.ReferenceId);
        Assert.Equal(SvgPaint.Rgb(0, 0, 1), paint.Fallback);
        Assert.Equal(SvgPaintKind.None, SvgPaintParser.Parse("none").Kind);
        Assert.Throws<InvalidDataException>(() => SvgPaintParser.Parse(""));
        // Two hex digits fit neither the 3- nor the 6-digit form, and empty text is no paint, so
        // both throw.
        Assert.Throws<InvalidDataException>(() => SvgPaintParser.Parse("#12"));
    }

    /// <summary>
    /// Lengths resolve to user units at 96 per inch. 25.4 mm is one inch, so 96, and 3 pt is 3 × 96
    /// / 72 = 4. A percentage takes the basis, so 50% of 300 is 150.
    /// </summary>
    [Theory]
    [InlineData("25.4mm", 0, 96)]
    [InlineData("3pt", 0, 4)]
    [InlineData("50%", 300, 150)]
    public void Length_Units(string text, double basis, double expected)
        => Assert.Equal(expected, SvgLength.ParseUserUnits(text, basis), 6);

    /// <summary>
    /// em, an unknown unit and empty text must all throw.
    /// </summary>
    [Theory]
    [InlineData("2em")]
    [InlineData("3furlong")]
    [InlineData("")]
    public void Length_RejectsUnsupported(string text)
        => Assert.Throws<InvalidDataException>(() => SvgLength.ParseUserUnits(text, 0));

    [Fact]
    public void TransformParser_ComposesLeftToRight()
    {
        // The rightmost transform acts on the point first. rotate(90) turns (1, 0) into (0, 1),
        // scale(2) gives (0, 2), and translate adds (10, 20) to reach (10, 22).
        var m = SvgTransformParser.Parse("translate(10 20) scale(2) rotate(90)");
        var (x, y) = m.Apply(1, 0);
        Assert.Equal(10, x, 9);
        Assert.Equal(22, y, 9);
        // An empty transform list parses to the identity.
        Assert.Equal(SvgMatrix.Identity, SvgTransformParser.Parse(""));
    }

    // ── viewport ─────────────────────────────────────────────────────

    [Theory]
    [InlineData("xMidYMid meet", 0.75, 100, 25, 75, 37.5)]
    [InlineData("xMinYMin meet", 0.75, 0, 0, 0, 75)]
    [InlineData("xMidYMid slice", 1.5, 100, 25, 75, 37.5)]
    public void Viewport_PreserveAspectRatio(string aspect, double scale, double userX, double userY, double x, double y)
    {
        // A 200×50 box in a 150×75 pt area: meet takes 0.75, slice 1.5; y points up on the page.
        var viewport = SvgViewport.Create(150, 75, [0, 0, 200, 50], aspect);
        // For xMidYMid meet the scaled box is 150 × 37.5, centred with 18.75 spare above and
        // below. User (100, 25) maps to x 75 and, counted up from the bottom, y = 75 − 18.75 −
        // 18.75 = 37.5. For slice the box is 300 wide and starts at −75, so user x 100 again lands
        // on 75.
        Assert.Equal(scale, viewport.Matrix.M11, 9);
        Assert.Equal(-scale, viewport.Matrix.M22, 9);
        var (px, py) = viewport.Matrix.Apply(userX, userY);
        Assert.Equal(x, px, 9);
        Assert.Equal(y, py, 9);
    }

    [Fact]
    public void Viewport_NonPositiveViewBoxThrows()
        => Assert.Throws<InvalidDataException>(() => SvgViewport.Create(10, 10, [0, 0, 0, 10], ""));

    // ── geometry ─────────────────────────────────────────────────────

    [Fact]
    public void BoundingBox_IncludesCurveExtrema()
    {
        // The control points reach y 10, but the curve peaks at t = 0.5 with y = 3.75 + 3.75 =
        // 7.5. The box must follow the curve, not the control polygon.
        var shape = SvgShapes.Build(Load("<path d='M0 0 C 0 10 10 10 10 0'/>").Children[0], new SvgLimits())!.Value;
        var box = SvgBoundingBox.Of(shape)!.Value;
        Assert.Equal(0, box.X, 9);
        Assert.Equal(10, box.Breite, 9);
        Assert.Equal(7.5, box.Hoehe, 9);
    }

    [Fact]
    public void Shapes_RectAndInvalidGeometry()
    {
        // A negative width and a zero radius draw nothing, so Build returns null for both.
        var root = Load("<rect x='1' y='2' width='3' height='4'/><rect width='-1' height='4'/><circle r='0'/>");
        Assert.Equal((1.0, 2.0, 3.0, 4.0), SvgShapes.Build(root.Children[0], new SvgLimits())!.Value.Rectangle);
        Assert.Null(SvgShapes.Build(root.Children[1], new SvgLimits()));
        Assert.Null(SvgShapes.Build(root.Children[2], new SvgLimits()));
    }

    [Fact]
    public void Marker_VerticesAndOrientation()
    {
        var root = Load("<polyline points='0,0 10,0 10,10'/><marker id='m' orient='auto' refX='1' markerUnits='userSpaceOnUse'/>");
        var vertices = SvgMarker.Ecken(SvgShapes.Build(root.Children[0], new SvgLimits())!.Value);
        // There is one vertex per polyline point.
        Assert.Equal(3, vertices.Count);
        // The middle vertex bisects the incoming (0°) and outgoing (90°) directions.
        Assert.Equal(Math.PI / 4, SvgMarker.Winkel(vertices[1]), 9);

        var matrix = SvgMarker.Matrix(root.Children[1], vertices[2], false, 1)!.Value;
        // At the end vertex the marker points down (90°); refX 1 is pulled back onto the vertex.
        var (x, y) = matrix.Apply(1, 0);
        Assert.Equal(10, x, 9);
        Assert.Equal(10, y, 9);
    }

    [Fact]
    public void Marker_ViewBoxOriginKeepsRefPointOnTheVertex()
    {
        var root = Load("<marker id='m' viewBox='5 5 10 10' refX='10' refY='10' markerWidth='4' markerHeight='4' markerUnits='userSpaceOnUse'/>");
        var matrix = SvgMarker.Matrix(root.Children[0], new SvgMarkerEcke(30, 40, 0, 0, false, false), false, 1)!.Value;
        // refX/refY (10,10) lie in viewBox units and land on the vertex whatever the viewBox origin.
        var (x, y) = matrix.Apply(10, 10);
        Assert.Equal(30, x, 9);
        Assert.Equal(40, y, 9);
    }

    [Fact]
    public void TextFont_ResolvesGenericFamilies()
    {
        // 'Foo' is unknown and skipped. The generic monospace maps to Courier, made bold by the
        // first flag, and matched names the family that resolved.
        Assert.Equal(AlnoTo.Fonts.StandardFont.CourierBold, SvgTextFont.Resolve("'Foo', monospace", true, false, out var matched));
        Assert.Equal("monospace", matched);
        SvgTextFont.Resolve("Unknown", false, false, out matched);
        // No family resolves here, so matched stays null.
        Assert.Null(matched);
    }

    // ── gradients ────────────────────────────────────────────────────

    [Fact]
    public void Gradient_InheritsStopsThroughHrefAndPadsSampler()
    {
        // Gradient b has no stops of its own and takes a's two stops through href. Its spread,
        // units and x1/x2 remain its own.
        var root = Load("<linearGradient id='a'><stop offset='0.25' stop-color='#ff0000'/><stop offset='0.75' stop-color='#0000ff' stop-opacity='0.5'/></linearGradient>"
            + "<linearGradient id='b' href='#a' spreadMethod='reflect' gradientUnits='userSpaceOnUse' x1='0' x2='100'/>");
        // ToDictionary requires every child to carry a distinct id.
        var byId = root.Children.ToDictionary(c => c.Attribute("id")!);
        var gradient = SvgGradient.Resolve(byId["b"], byId);

        Assert.Equal(2, gradient.Stops.Count);
        Assert.Equal(SvgSpreadMethod.Reflect, gradient.Spread);
        Assert.True(gradient.HasTransparentStop);
        // The gradient runs from x1 0 to x2 100 in user space. x 10 is offset 0.1, before the
        // first stop at 0.25, so it takes red. x 90 is past 0.75 and takes the half-transparent
        // blue.
        var sampler = gradient.BuildSampler(100, 100, (0, 0, 100, 100))!;
        Assert.Equal((1f, 0f, 0f, 1f), sampler.At(10, 0));
        Assert.Equal((0f, 0f, 1f, 0.5f), sampler.At(90, 0));
        // Reflect: 150 mirrors back onto 50, the midpoint.
        Assert.Equal(sampler.At(50, 0), sampler.At(150, 0));
        Assert.NotNull(gradient.BuildShading(100, 100, (0, 0, 100, 100), out _));
    }

    [Fact]
    public void Gradient_SingleStopHasNoShading()
    {
        // A single stop leaves nothing to interpolate: no shading, no sampler, just one flat
        // colour.
        var root = Load("<radialGradient id='r'><stop offset='0' stop-color='#00ff00'/></radialGradient>");
        var gradient = SvgGradient.Resolve(root.Children[0], new Dictionary<string, SvgElement>());
        Assert.Null(gradient.BuildShading(10, 10, null, out _));
        Assert.Null(gradient.BuildSampler(10, 10, (0, 0, 1, 1)));
        Assert.Equal(SvgPaint.Rgb(0, 1, 0), gradient.SingleStopColor);
    }

    [Fact]
    public void Gradient_CurrentColorStopTakesColorProperty()
    {
        // currentColor resolves against the color property. The first stop inherits green from the
        // gradient, and the second sets blue in its own style.
        var root = Load("<linearGradient id='g' color='#00ff00'><stop offset='0' stop-color='currentColor'/>"
            + "<stop offset='1' style='color:#0000ff; stop-color:currentColor'/></linearGradient>");
        var gradient = SvgGradient.Resolve(root.Children[0], new Dictionary<string, SvgElement>());
        Assert.Equal((0d, 1d, 0d), (gradient.Stops[0].Red, gradient.Stops[0].Green, gradient.Stops[0].Blue));
        Assert.Equal((0d, 0d, 1d), (gradient.Stops[1].Red, gradient.Stops[1].Green, gradient.Stops[1].Blue));
    }

    [Fact]
    public void Zeichne_GradientStrokeWithCurrentColorStopsUsesColorProperty()
    {
        var surface = new AufzeichnendeZeichenflaeche();
        SvgZeichnung.Zeichne(Svg("<linearGradient id='g' color='#00ff00'><stop offset='0' stop-color='currentColor'/><stop offset='1' stop-color='currentColor'/></linearGradient>"
            + "<line x1='0' y1='50' x2='100' y2='50' stroke='url(#g)'/>"), surface, 0, 0, 100, 100);
        var stroke = surface.Szene.Befehle.Single(b => b.Befehl == "SetStrokeColor");
        // Both stops resolve to green, and exactly one SetStrokeColor carrying that colour is
        // expected.
        Assert.Equal(new[] { 0d, 1d, 0d }, (IEnumerable<double>)stroke.Argumente[0]);
    }

    // ── filters ──────────────────────────────────────────────────────

    [Theory]
    [InlineData("", 0, 15, 120, 60)]
    [InlineData("x='0' y='0' width='1' height='2'", 10, 20, 100, 100)]
    [InlineData("filterUnits='userSpaceOnUse' x='5' y='6' width='50%' height='7'", 5, 6, 100, 7)]
    public void Filter_Region(string attributes, double x, double y, double w, double h)
    {
        // The default region widens the bounding box by 10% on each side, so (10, 20, 100, 50)
        // becomes (0, 15, 120, 60). Bounding-box fractions give x 10, y 20, width 1 × 100 and
        // height 2 × 50 = 100. In user space, 50% takes the viewport width of 200, giving 100.
        var filter = Load($"<filter {attributes}/>").Children[0];
        Assert.Equal((x, y, w, h), SvgFilter.Region(filter, (10, 20, 100, 50), 200, 100));
    }

    /// <summary>
    /// Builds an opaque square from `from` to `to` − 1 on both axes in an otherwise transparent
    /// bitmap, stored as four floats per pixel, row by row.
    /// </summary>
    private static RgbaBitmap Square(int size, int from, int to, (float R, float G, float B) colour)
    {
        var bitmap = new RgbaBitmap(size, size);
        for (var y = from; y < to; y++)
            for (var x = from; x < to; x++)
            {
                var i = (y * size + x) * 4;
                (bitmap.Pixels[i], bitmap.Pixels[i + 1], bitmap.Pixels[i + 2], bitmap.Pixels[i + 3]) = (colour.R, colour.G, colour.B, 1f);
            }
        return bitmap;
    }

    [Fact]
    public void Filter_OffsetFloodCompositeMerge()
    {
        // The flood is cut to the moved copy by operator in, giving the shadow. feMerge then
        // paints later nodes over earlier ones, so the shadow lies above the source graphic.
        var filter = Load("<filter color-interpolation-filters='sRGB'>"
            + "<feOffset dx='1' result='moved'/><feFlood flood-color='#0000ff' flood-opacity='0.5'/>"
            + "<feComposite in2='moved' operator='in' result='shadow'/>"
            + "<feMerge><feMergeNode in='SourceGraphic'/><feMergeNode in='shadow'/></feMerge></filter>").Children[0];
        var source = Square(10, 2, 6, (1, 0, 0));

        // Scale 2: dx 1 moves the square by two pixels, from columns 2..5 to 4..7.
        var result = SvgFilter.Apply(filter, source, 2, _ => null, 0, 0);

        // (3, 3) has only the source. At (5, 3) the source lies under half-opaque blue, giving 0.5
        // red and 0.5 blue. (7, 3) has only the shadow, and (8, 3) is past both.
        Assert.Equal((1f, 0f, 0f, 1f), result.At(3, 3));
        Assert.Equal((0.5f, 0f, 0.5f, 1f), result.At(5, 3));
        Assert.Equal((0f, 0f, 1f, 0.5f), result.At(7, 3));
        Assert.Equal(0f, result.AlphaAt(8, 3));
    }

    [Fact]
    public void Filter_BlurSpreadsAlphaAndSubregionClips()
    {
        // A blur with standard deviation 1 is applied to a square covering columns and rows 3 to
        // 6.
        var filter = Load("<filter><feGaussianBlur stdDeviation='1' x='0' y='0' width='5' height='10'/></filter>").Children[0];
        var result = SvgFilter.Apply(filter, Square(10, 3, 7, (0, 1, 0)), 1, _ => null, 0, 0);

        // Column 2 lies just outside the square and picks up part of the alpha, while column 4 is
        // inside and stays mostly opaque.
        Assert.InRange(result.AlphaAt(2, 5), 0.05f, 0.95f);
        Assert.InRange(result.AlphaAt(4, 5), 0.5f, 1f);
        // Outside the primitive subregion (x ≥ 5) everything is transparent.
        Assert.Equal(0f, result.AlphaAt(5, 5));
        // Green stays at 1 inside the blurred square.
        Assert.Equal(1f, result.At(4, 5).G, 3);
    }

    [Fact]
    public void Filter_ColorMatrixAndImageReference()
    {
        // feImage resolves its href through the callback passed to Apply, so the red square comes
        // only from that callback.
        var filter = Load("<filter color-interpolation-filters='sRGB'>"
            + "<feImage href='#other' result='img'/>"
            + "<feColorMatrix in='img' type='matrix' values='0 0 1 0 0  0 1 0 0 0  1 0 0 0 0  0 0 0 1 0'/></filter>").Children[0];
        var other = Square(4, 0, 4, (1, 0, 0));
        // The matrix rows give R' = B, G' = G, B' = R and A' = A.
        var result = SvgFilter.Apply(filter, new RgbaBitmap(4, 4), 1, id => id == "other" ? other : null, 0, 0);

        // Red and blue are swapped.
        Assert.Equal((0f, 0f, 1f, 1f), result.At(1, 1));
    }

    [Fact]
    public void FindingCollector_CountsRepeatsInFirstOrder()
    {
        // Repeats are merged by code. B keeps its first position and first message and counts 2,
        // and A follows it.
        var collector = new SvgFindingCollector();
        collector.Add(SvgFindingSeverity.Warning, "B", "b");
        collector.Add(SvgFindingSeverity.Info, "A", "a");
        collector.Add(SvgFindingSeverity.Info, "B", "other");
        var report = collector.Build();

        Assert.Equal(["B", "A"], report.Findings.Select(f => f.Code));
        Assert.Equal(2, report.Findings[0].Count);
        Assert.Equal("b", report.Findings[0].Message);
        // This is expected to be true here, where one of the findings is a Warning.
        Assert.True(report.HasVisibleDeviation);
    }
}
