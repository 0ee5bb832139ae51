/*
 * Command-line driver for the SVG library. Each job either loads an SVG file or parses a single
 * attribute value, then prints what the library derives from it or writes a PNG. Local helpers
 * handle the shared steps: loading under default limits, walking the element tree in pre-order,
 * indexing elements by id, merging all <style> text into one stylesheet, and printing paints and
 * findings. The filter job chains most of them: it finds the filtered element, sizes the filter
 * region from the shape's bounding box, rasterises that element at two pixels per user unit and
 * applies the filter to the result.
 */
using System.Globalization;
using AlnoTo.Html.Css;
using AlnoTo.Layout;
using AlnoTo.Layout.Svg;

// dotnet run --project examples/AlnoTo.Layout.Svg -- JOB INPUT...
// FILE is an SVG file; TEXT is a value as written in an SVG attribute.
if (args.Length < 2)
{
    Console.Error.WriteLine("JOB: load FILE | draw FILE [fit] | display FILE | raster FILE W H OUT.png | filter FILE OUT.png");
    Console.Error.WriteLine("     gradient FILE ID | shapes FILE | viewport FILE | paint TEXT | transform TEXT | length TEXT [PERCENT_BASIS]");
    return 2;
}
var inv = CultureInfo.InvariantCulture;
string Z(double v) => v.ToString("0.###", inv);
// A colour prints as rgb components. A reference prints as url(#id) followed by its fallback
// paint, formatted recursively. Any other kind prints by enum name.
string Farbe(SvgPaint p) => p.Kind switch
{
    SvgPaintKind.Color => $"rgb({Z(p.Red)} {Z(p.Green)} {Z(p.Blue)})",
    SvgPaintKind.Reference => $"url(#{p.ReferenceId})" + (p.Fallback is { } f ? " fallback " + Farbe(f) : ""),
    _ => p.Kind.ToString(),
};
SvgElement Laden(string datei) => SvgXmlLoader.Load(File.ReadAllBytes(datei), new SvgLimits());
// Pre-order, depth first: each element comes before its children, and text-node children are
// included too.
IEnumerable<SvgElement> Alle(SvgElement e) => new[] { e }.Concat(e.Children.SelectMany(Alle));
Dictionary<string, SvgElement> NachId(SvgElement wurzel)
{
    // Ids compare ordinally, so they are case-sensitive. When an id repeats, TryAdd keeps the
    // first element in document order, and elements with a missing or empty id are left out.
    var d = new Dictionary<string, SvgElement>(StringComparer.Ordinal);
    foreach (var e in Alle(wurzel))
        if (e.Attribute("id") is { Length: > 0 } id) d.TryAdd(id, e);
    return d;
}
CssStylesheet Stilbogen(SvgElement wurzel)
{
    // All <style> texts are joined with newlines in tree order and parsed once. When there are
    // none, the empty stylesheet is returned without parsing.
    var css = string.Join("\n", Alle(wurzel).Where(e => e.Name == "style").Select(e => e.Text));
    return css.Length == 0 ? CssStylesheet.Empty : CssParser.Parse(css, CssLimits.Default);
}
void Befunde(SvgConversionReport bericht)
{
    foreach (var f in bericht.Findings)
        Console.WriteLine($"finding {f.Severity} {f.Code} ×{f.Count}: {f.Message}");
}

switch (args[0])
{
    case "load":
    {
        // The element tree with the resolved style of each element.
        var wurzel = Laden(args[1]);
        var bogen = Stilbogen(wurzel);
        // Each element's style is inherited from its parent's style and the stylesheet, printed
        // with two spaces of indent per level, and then used for its children. Text nodes print
        // nothing and are not descended into.
        void Zeige(SvgElement e, SvgStyle eltern, int tiefe)
        {
            if (e.Name == SvgElement.TextNodeName) return;
            var stil = eltern.Inherit(e, bogen);
            Console.WriteLine($"{new string(' ', 2 * tiefe)}{e.Name}{(e.Attribute("id") is { } id ? "#" + id : "")}: fill {Farbe(stil.ResolvedFill)}, stroke {Farbe(stil.ResolvedStroke)} width {Z(stil.StrokeWidth)}, opacity {Z(stil.Opacity)}, font {stil.FontFamily} {Z(stil.FontSize)}");
            foreach (var k in e.Children) Zeige(k, stil, tiefe + 1);
        }
        // The root inherits from SvgStyle.Initial.
        Zeige(wurzel, SvgStyle.Initial, 0);
        break;
    }
    case "draw":
    {
        // Vector drawing onto a recording surface: the recorded commands and the findings.
        var flaeche = new AufzeichnendeZeichenflaeche();
        // The drawing goes into the box at 50,50 sized 400 × 300, and "fit" sets the last argument
        // to true. Recorded commands are grouped by command name and counted.
        var bericht = SvgZeichnung.Zeichne(File.ReadAllBytes(args[1]), flaeche, 50, 50, 400, 300, args.Length > 2 && args[2] == "fit");
        foreach (var gruppe in flaeche.Szene.Befehle.GroupBy(b => b.Befehl))
            Console.WriteLine($"{gruppe.Key} ×{gruppe.Count()}");
        Befunde(bericht);
        break;
    }
    case "display":
    {
        // The display list of an AnzeigeSvg element.
        var liste = SvgAnzeige.Inhalt(new AnzeigeSvg(0, default, File.ReadAllBytes(args[1]), 50, 50, 400, 300, true));
        Console.WriteLine($"sheet {Z(liste.Breite)} × {Z(liste.Hoehe)}, {liste.Elemente.Count} elements");
        foreach (var gruppe in liste.Elemente.GroupBy(e => e.GetType().Name))
            Console.WriteLine($"{gruppe.Key} ×{gruppe.Count()}");
        foreach (var (schluessel, anzahl) in liste.Funde)
            Console.WriteLine($"tally {schluessel}: {anzahl}");
        break;
    }
    case "raster":
    {
        var bild = SvgRasterizer.RasterizeDocument(File.ReadAllBytes(args[1]), int.Parse(args[2], inv), int.Parse(args[3], inv));
        File.WriteAllBytes(args[4], bild.AlsPng(1f));
        // Pixels holds four entries per pixel with alpha at offset 3, and a pixel counts as
        // covered when its alpha is above 0. In a 10-wide image, pixel 13 has its alpha at index
        // 55.
        var deckend = Enumerable.Range(0, bild.Width * bild.Height).Count(i => bild.Pixels[i * 4 + 3] > 0);
        Console.WriteLine($"{bild.Width}×{bild.Height} pixels, {deckend} covered, written to {args[4]}");
        // The centre uses integer division, so a 101 × 50 image samples pixel 50,25.
        var (r, g, b, a) = bild.At(bild.Width / 2, bild.Height / 2);
        Console.WriteLine($"centre pixel rgba {Z(r)} {Z(g)} {Z(b)} {Z(a)}");
        break;
    }
    case "filter":
    {
        // The first element with filter="url(#…)": filter region, raster of the element, filter result as PNG.
        var wurzel = Laden(args[1]);
        var nachId = NachId(wurzel);
        var bogen = Stilbogen(wurzel);
        // First() throws when no element has a filter value starting with "url(#".
        var element = Alle(wurzel).First(e => e.Attribute("filter")?.StartsWith("url(#", StringComparison.Ordinal) == true);
        // [5..^1] strips "url(#" and the closing ")", so "url(#blur)" gives "blur". An id missing
        // from the map throws KeyNotFoundException.
        var filter = nachId[element.Attribute("filter")![5..^1]];
        var form = SvgShapes.Build(element, new SvgLimits()) ?? throw new InvalidDataException("the filtered element is no shape");
        // A null bounding box makes .Value throw InvalidOperationException. The box and the
        // viewport's natural size together give the filter region.
        var box = SvgBoundingBox.Of(form)!.Value;
        var vb = SvgViewport.ParseViewBox(wurzel.Attribute("viewBox") ?? "");
        var (vw, vh) = SvgViewport.NaturalSize(wurzel, vb);
        var (x, y, w, h) = SvgFilter.Region(filter, (box.X, box.Y, box.Breite, box.Hoehe), vw, vh);
        // Two pixels per user unit. zuPixel scales by 2 and moves the region origin to 0,0, so a
        // region at 10,20 sized 50 × 40 becomes a 100 × 80 image with user point 10,20 at pixel
        // 0,0.
        const double scale = 2;
        var zuPixel = new SvgMatrix(scale, 0, 0, scale, -x * scale, -y * scale);
        var kontext = new SvgRasterizer.RasterContext(new SvgLimits(), nachId, bogen, vw, vh);
        int wpx = (int)Math.Round(w * scale), hpx = (int)Math.Round(h * scale);
        // The style comes from the root and then the element; any ancestors in between are not
        // applied.
        var stil = SvgStyle.Initial.Inherit(wurzel, bogen).Inherit(element, bogen);
        var quelle = SvgRasterizer.RasterizeSubtree(element, stil, zuPixel, wpx, hpx, kontext);
        // The callback rasterises an element looked up by id with the same matrix, size and
        // context, and returns null for unknown ids. x and y pass the region origin.
        var ergebnis = SvgFilter.Apply(filter, quelle, scale,
            id => nachId.TryGetValue(id, out var ziel) ? SvgRasterizer.RasterizeSubtree(ziel, SvgStyle.Initial.Inherit(ziel, bogen), zuPixel, wpx, hpx, kontext) : null, x, y);
        File.WriteAllBytes(args[2], ergebnis.AlsPng(1f));
        Console.WriteLine($"filter region {Z(x)} {Z(y)} {Z(w)} {Z(h)}, {wpx}×{hpx} pixels written to {args[2]}");
        // Samples the centre pixel and pixel 1,1 near the top-left corner.
        foreach (var (px, py) in new[] { (wpx / 2, hpx / 2), (1, 1) })
        {
            var (r, g, b, a) = ergebnis.At(px, py);
            Console.WriteLine($"pixel {px},{py} rgba {Z(r)} {Z(g)} {Z(b)} {Z(a)}");
        }
        break;
    }
    case "gradient":
    {
        var wurzel = Laden(args[1]);
        var nachId = NachId(wurzel);
        // An unknown ID throws KeyNotFoundException. Resolve receives the whole id map along with
        // the gradient element.
        var verlauf = SvgGradient.Resolve(nachId[args[2]], nachId);
        Console.WriteLine($"{(verlauf.Radial ? "radial" : "linear")}, {(verlauf.ObjectBoundingBox ? "objectBoundingBox" : "userSpaceOnUse")}, spread {verlauf.Spread}, {verlauf.Stops.Count} stops");
        foreach (var s in verlauf.Stops)
            Console.WriteLine($"  stop {Z(s.Offset)}: {Z(s.Red)} {Z(s.Green)} {Z(s.Blue)} opacity {Z(s.Opacity)}");
        // Shading and sampler are both built for a 100 × 100 box at 0,0. The shading may be null,
        // and the out flag marks an approximation. The sampler is then probed along the diagonal
        // at 0, 25, 50, 75 and 100.
        var schattierung = verlauf.BuildShading(100, 100, (0, 0, 100, 100), out var genaehert);
        Console.WriteLine($"shading {schattierung?.GetType().Name ?? "none"}{(genaehert ? " (approximated)" : "")}");
        var abtaster = verlauf.BuildSampler(100, 100, (0, 0, 100, 100));
        if (abtaster is not null)
            foreach (var t in new[] { 0.0, 25, 50, 75, 100 })
            {
                var (r, g, b, a) = abtaster.At(t, t);
                Console.WriteLine($"  at {Z(t)},{Z(t)} of box 100×100: {Z(r)} {Z(g)} {Z(b)} {Z(a)}");
            }
        break;
    }
    case "shapes":
    {
        // Geometry: path segments, bounding box and marker vertices of each shape.
        foreach (var e in Alle(Laden(args[1])))
        {
            // Elements for which Build returns null are skipped. A shape without a bounding box
            // prints "none" and still lists its vertices.
            if (SvgShapes.Build(e, new SvgLimits()) is not { } form) continue;
            var box = SvgBoundingBox.Of(form);
            Console.WriteLine($"{e.Name}: {form.Segments.Count} segments, box {(box is { } b ? $"{Z(b.X)} {Z(b.Y)} {Z(b.Breite)} {Z(b.Hoehe)}" : "none")}");
            foreach (var ecke in SvgMarker.Ecken(form))
                Console.WriteLine($"  vertex {Z(ecke.X)},{Z(ecke.Y)} angle {Z(SvgMarker.Winkel(ecke))}");
        }
        break;
    }
    case "viewport":
    {
        var wurzel = Laden(args[1]);
        var vb = SvgViewport.ParseViewBox(wurzel.Attribute("viewBox") ?? "");
        var (w, h) = SvgViewport.NaturalSize(wurzel, vb);
        // The natural size is mapped through the viewBox and preserveAspectRatio, with absent
        // attributes passed as empty strings. The job prints the matrix entries A to F and the box
        // corners.
        var fenster = SvgViewport.Create(w, h, vb, wurzel.Attribute("preserveAspectRatio") ?? "");
        var m = fenster.Matrix;
        Console.WriteLine($"natural size {Z(w)} × {Z(h)} pt; matrix {Z(m.A)} {Z(m.B)} {Z(m.C)} {Z(m.D)} {Z(m.E)} {Z(m.F)}; box {Z(fenster.BBoxX0)} {Z(fenster.BBoxY0)} {Z(fenster.BBoxX1)} {Z(fenster.BBoxY1)}");
        break;
    }
    case "paint":
        Console.WriteLine(Farbe(SvgPaintParser.Parse(args[1])));
        break;
    case "transform":
    {
        var m = SvgTransformParser.Parse(args[1]);
        // The parsed transform prints as its six matrix entries in the order A to F.
        Console.WriteLine($"matrix({Z(m.A)} {Z(m.B)} {Z(m.C)} {Z(m.D)} {Z(m.E)} {Z(m.F)})");
        break;
    }
    case "length":
        // PERCENT_BASIS is passed as the second argument and is 0 when omitted.
        Console.WriteLine($"{Z(SvgLength.ParseUserUnits(args[1], args.Length > 2 ? double.Parse(args[2], inv) : 0))} user units");
        break;
    default:
        Console.Error.WriteLine($"unknown job {args[0]}");
        return 2;
}
// Reached after every case that ends in break; only the usage and unknown-job paths exit with 2
// earlier.
return 0;
