/*
 * Converts DrawingML shapes between the layout model and the JSON of a .kdoc content file, and
 * checks what was read. AusLayout copies a DrawingMlShapeObject into a KdocObject, flattening its
 * paragraphs into one run list plus a run count per paragraph. Schreibe and WriteDrawingMlShape
 * serialize that object as a "drawingMl" object followed by runs and style, and Lies and
 * ReadDrawingMlShape parse it back. ZuLayout rebuilds the shape, cutting the run list apart by
 * those counts and rejoining it with newline runs. Many fields are written only when they differ
 * from a default, and the reader restores that same default, so the writer and the reader must
 * change together.
 */
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Office.DrawingMl;

namespace Wellavik.PDFTools.DocumentFormat;

/// <summary>
/// Die Inhaltsdatei einer DrawingML-Form (art "drawingMlShape").
/// </summary>
internal sealed class KdocDrawingMlArt : KdocObjektart
{
    public override string Name => "drawingMlShape";

    /// <summary>
    /// Claims only DrawingMlShapeObject sources, which is what lets AusLayout cast without checking
    /// the type.
    /// </summary>
    public override bool Erkennt(LayoutObject quelle)
        => quelle is DrawingMlShapeObject;

    /// <summary>
    /// Always returns true. Shapes with their own paragraphs keep paragraph metadata plus one
    /// concatenated run list. Other shapes keep only their flat TextRuns. When neither kind of text
    /// exists, dto.Runs is not touched.
    /// </summary>
    public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
    {
        // Relies on Erkennt having accepted quelle; any other LayoutObject would throw
        // InvalidCastException here.
        var d = (DrawingMlShapeObject)quelle;
        var report = kontext.Report;
        var part = kontext.Part;
        var path = kontext.Path;
        var tiefe = kontext.Depth;
        dto.DrawingMl = new KdocDrawingMlShape
        {
            Properties = d.Properties,
            Body = d.Body,
            RotationDeg = d.RotationDeg,
            FlipH = d.FlipH,
            FlipV = d.FlipV,
            OuterParagraphSpacing = d.OuterParagraphSpacing
        };
        dto.Style = KdocConverter.CheckStyle(d.ParagraphStyle, report, part, path);
        if (d.HasOwnParagraphs)
        {
            // Absaetze, die eine Tabelle oder ein Bild tragen, werden nicht gespeichert.
            // Sie entfallen mit einer Warnung; Bullet, alle uebrigen Absatzfelder und der
            // Absatzabstand bleiben gerettet.
            var mitText = d.Paragraphs.Where(q => q.Block is null).ToList();
            // One warning per shape, however many paragraphs were dropped.
            if (mitText.Count < d.Paragraphs.Count)
                report.Warning(part, path, "Eine Tabelle oder ein Bild im Text einer Form wird im .kdoc nicht gespeichert.");
            // Each stored paragraph records q.Runs.Count so that ZuLayout can split the joined
            // list again. For example, paragraphs with 2, 0 and 3 runs give counts [2,0,3] and
            // five runs in dto.Runs.
            dto.DrawingMl!.Paragraphs = [.. mitText.Select(q => new KdocDrawingMlParagraph(
                q.Runs.Count, q.Alignment, q.LeftIndentPt, q.FirstLineIndentPt,
                q.RightIndentPt, q.SpaceBeforePt, q.SpaceAfterPt,
                q.LineSpacingFactor, q.LineSpacingPt, q.Bullet))];
            var alle = mitText.SelectMany(q => q.Runs).ToList();
            // When every kept paragraph is empty, Runs stays unset but the paragraph list (with
            // zero counts) is still stored.
            if (alle.Count > 0) dto.Runs = KdocConverter.ToRuns(alle, report, part, path, tiefe);
        }
        else if (d.TextRuns.Count > 0)
        {
            // Without own paragraphs, DrawingMl.Paragraphs stays null, so ZuLayout later takes its
            // flat branch.
            dto.Runs = KdocConverter.ToRuns(d.TextRuns, report, part, path, tiefe);
        }
        return true;
    }

    public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
    {
        // The "drawingMl" object is written even when DrawingMl is null, because Lies reports an
        // error whenever that key is missing.
        WriteDrawingMlShape(writer, obj.DrawingMl ?? new KdocDrawingMlShape());
        var runs = obj.Runs;
        if (runs is not null) KdocPartJson.WriteRuns(writer, runs);
        KdocStyleJson.WriteTextStyle(writer, "style", obj.Style);
    }

    public override void Lies(KdocJson node, KdocObject obj, int tiefe)
    {
        // Returns null after recording an error when "drawingMl" is absent; Pruefe then reports
        // the missing properties again through ValidateDrawingMl.
        obj.DrawingMl = ReadDrawingMlShape(node);
        obj.Style = KdocStyleJson.ReadTextStyle(node.Child("style"));
        // Without a "runs" key, obj.Runs keeps whatever value it had before.
        if (node.Has("runs")) obj.Runs = KdocPartJson.ReadRuns(node, tiefe);
    }

    /// <summary>
    /// Paragraph metadata present: the runs are split per paragraph and joined with newline runs
    /// into one text. Metadata absent: the converted runs are passed through as they are.
    /// </summary>
    public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
    {
        var resources = kontext.Resources;
        var report = kontext.Report;
        var part = kontext.Part;
        var itemName = kontext.ItemName;
        var layout = kontext.Layout;
        var s = dto.DrawingMl ?? new KdocDrawingMlShape();
        // A null or empty run list yields null rather than an empty list.
        var runs = dto.Runs is { Count: > 0 } r ? KdocConverter.FromRuns(r, resources, report, part, itemName, layout) : null;
        // The transform starts at the origin and takes its size from the object; only rotation and
        // flips come from the stored shape.
        var transform = new DrawingMlTransform(0, 0, dto.Width, dto.Height, s.RotationDeg, s.FlipH, s.FlipV);
        // An empty but present paragraph list also takes this branch; only a null list falls
        // through to the flat construction.
        if (s.Paragraphs is IReadOnlyList<KdocDrawingMlParagraph> paragraphs)
        {
            // Die Laeufe der Absaetze liegen lueckenlos hintereinander; jeder Absatz nimmt sich
            // so viele, wie er nennt.
            var alle = runs ?? [];
            var absaetze = new List<DrawingMlTextParagraph>();
            var tragende = new List<StyledRun>();
            var offen = 0;
            for (var index = 0; index < paragraphs.Count; index++)
            {
                var p = paragraphs[index];
                // The clamp keeps each slice inside the remaining runs, and a negative count
                // becomes 0. With 5 runs and counts [2,4], the first paragraph takes 2 (offen = 2)
                // and the second takes Clamp(4,0,3) = 3. The upper bound never drops below 0,
                // because offen never exceeds alle.Count.
                var runCount = Math.Clamp(p.RunCount, 0, alle.Count - offen);
                var laeufe = alle.Skip(offen).Take(runCount).ToList();
                offen += runCount;
                // Die Absaetze verbinden ihre Laeufe wieder mit Zeilenumbruechen.
                if (tragende.Count > 0 || absaetze.Count > 0)
                    tragende.Add(new StyledRun("\n", laeufe.FirstOrDefault()?.Style));
                tragende.AddRange(laeufe);
                absaetze.Add(new DrawingMlTextParagraph(laeufe, p.Alignment)
                {
                    LeftIndentPt = p.LeftIndentPt, FirstLineIndentPt = p.FirstLineIndentPt,
                    RightIndentPt = p.RightIndentPt, SpaceBeforePt = p.SpaceBeforePt,
                    SpaceAfterPt = p.SpaceAfterPt, LineSpacingFactor = p.LineSpacingFactor,
                    LineSpacingPt = p.LineSpacingPt, Bullet = p.Bullet
                });
            }
            // Fires when counts are too small as well as when the clamp cut them. With counts
            // [1,1] and 3 runs, offen ends at 2 and the third run appears in neither the text nor
            // any paragraph.
            if (offen != alle.Count)
                report.Error(part, itemName is null ? "objects" : "['" + itemName + "']",
                    "Die Absaetze einer Form nennen nicht so viele Laeufe, wie die Form traegt.");
            // The joined runs become the shape's text, and the per-paragraph list carries
            // alignment, indents, spacing and bullets.
            return new DrawingMlShapeObject(s.Properties, dto.Width, dto.Height,
                tragende, dto.Style, s.Body, transform)
            {
                Paragraphs = absaetze, OuterParagraphSpacing = s.OuterParagraphSpacing
            };
        }
        return new DrawingMlShapeObject(s.Properties, dto.Width, dto.Height, runs, dto.Style, s.Body, transform)
        {
            OuterParagraphSpacing = s.OuterParagraphSpacing
        };
    }

    /// <summary>Farbveraenderer einer Schema-Farbe (Name plus optionaler Wert) in fester Reihenfolge.</summary>
    internal static void WriteFarbveraenderer(Utf8JsonWriter writer, string name, IReadOnlyList<DrawingMlColorModifier> veraenderer)
    {
        // An empty list writes no key at all.
        if (veraenderer.Count == 0) return;
        writer.WriteStartArray(name);
        foreach (var m in veraenderer)
        {
            writer.WriteStartObject();
            writer.WriteString("name", m.Name);
            // An empty Value is left out; ReadFarbveraenderer turns a missing value back into an
            // empty string.
            if (m.Value.Length > 0) writer.WriteString("value", m.Value);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>Gegenstueck zu <see cref="WriteFarbveraenderer"/> — gedeckelt wie jede Liste einer Inhaltsdatei.</summary>
    internal static IReadOnlyList<DrawingMlColorModifier> ReadFarbveraenderer(KdocJson node, string name)
    {
        var liste = new List<DrawingMlColorModifier>();
        foreach (var n in KdocPartJson.Gedeckelt(node, name))
        {
            var modifikator = n.String("name");
            // Entries without a name are skipped silently, whereas adjustments without a name are
            // reported as errors.
            if (modifikator is { Length: > 0 }) liste.Add(new DrawingMlColorModifier(modifikator, n.String("value") ?? string.Empty));
        }
        return liste;
    }

    /// <summary>
    /// Only the DrawingML properties are checked here.
    /// </summary>
    public override void Pruefe(KdocObject obj, KdocPruefKontext kontext)
    {
        var report = kontext.Report;
        var part = kontext.Part;
        var path = kontext.Path;
        ValidateDrawingMl(report, part, path, obj.DrawingMl);
    }

    /// <summary>Einer ausgefuehrten Pfeilspitze (<c>DrawingMlLineEnd</c>) ein Objekt mit Form, Breite und Laenge.</summary>
    private static void WriteLineEnd(Utf8JsonWriter writer, string name, DrawingMlLineEnd? end)
    {
        // A missing line end writes no key, and ReadLineEnd then returns null for it.
        if (end is null) return;
        writer.WriteStartObject(name);
        // The enum is stored by its name; ReadLineEnd falls back to None when it cannot read one.
        writer.WriteString("type", end.Type.ToString());
        writer.WriteNumber("width", KdocStyleJson.Round(end.WidthFactor));
        writer.WriteNumber("length", KdocStyleJson.Round(end.LengthFactor));
        writer.WriteEndObject();
    }

    /// <summary>Gegenstueck zu <see cref="WriteLineEnd"/>.</summary>
    private static DrawingMlLineEnd? ReadLineEnd(KdocJson d, string name)
    {
        if (!d.Has(name)) return null;
        var n = d.Child(name);
        // A missing width or length is read back as 3.
        return new DrawingMlLineEnd(n.Enum("type", DrawingMlLineEndType.None),
            n.Number("width", 3), n.Number("length", 3));
    }

    /// <summary>Die Wirkungen — Schatten, Leuchten, Spiegelung, weiche Kante, 3D — als ein Objekt.</summary>
    private static void WriteDrawingMlEffects(Utf8JsonWriter writer, DrawingMlEffects fx)
    {
        // Called only when Effects differs from DrawingMlEffects.None, so the "effects" key
        // appears only for shapes that have effects.
        writer.WriteStartObject("effects");
        WriteShadow(writer, "outerShadow", fx.OuterShadow);
        WriteShadow(writer, "innerShadow", fx.InnerShadow);
        if (fx.Glow is { } glow)
        {
            writer.WriteStartObject("glow");
            writer.WriteNumber("radius", KdocStyleJson.Round(glow.RadiusPt));
            writer.WriteString("color", glow.ColorHex);
            writer.WriteNumber("alpha", KdocStyleJson.Round(glow.Alpha));
            writer.WriteEndObject();
        }
        KdocPartJson.WriteOptionalNumber(writer, "softEdge", fx.SoftEdgePt, 0);
        if (fx.Reflection is { } refl)
        {
            writer.WriteStartObject("reflection");
            // The six reflection numbers form one array in a fixed order (distance, start alpha,
            // start position, end alpha, end position, blur); ReadDrawingMlEffects indexes
            // v[0]..v[5] in exactly this order.
            KdocStyleJson.WriteColor(writer, "values", [refl.DistancePt, refl.StartAlpha, refl.StartPosition,
                refl.EndAlpha, refl.EndPosition, refl.BlurPt]);
            writer.WriteEndObject();
        }
        if (fx.Shape3D is { } s3)
        {
            writer.WriteStartObject("shape3d");
            writer.WriteString("camera", s3.Camera);
            WriteBevel(writer, "topBevel", s3.TopBevel);
            WriteBevel(writer, "bottomBevel", s3.BottomBevel);
            KdocPartJson.WriteOptionalNumber(writer, "extrusion", s3.ExtrusionPt, 0);
            KdocPartJson.WriteOptionalString(writer, "extrusionColor", s3.ExtrusionHex);
            KdocPartJson.WriteOptionalNumber(writer, "contour", s3.ContourPt, 0);
            KdocPartJson.WriteOptionalString(writer, "contourColor", s3.ContourHex);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    /// <summary>Die Wirkungen einer DrawingML-Form aus ihrem Unterobjekt.</summary>
    private static DrawingMlEffects ReadDrawingMlEffects(KdocJson d)
    {
        // A missing "effects" key maps back to None, which matches the writer leaving it out for
        // None.
        if (!d.Has("effects")) return DrawingMlEffects.None;
        var e = d.Child("effects");
        DrawingMlGlow? glow = null;
        if (e.Has("glow"))
        {
            var n = e.Child("glow");
            // A glow keeps its radius; the colour falls back to "000000" and alpha to 1 when they
            // are missing.
            glow = new DrawingMlGlow(n.Number("radius"), n.String("color") ?? "000000", n.Number("alpha", 1));
        }
        DrawingMlReflection? refl = null;
        if (e.Has("reflection"))
        {
            var v = ReadValues(e.Child("reflection"), 6);
            // A reflection without exactly six numbers is dropped; ReadValues has already recorded
            // the error.
            refl = v is null ? null : new DrawingMlReflection(v[0], v[1], v[2], v[3], v[4], v[5]);
        }
        DrawingMlShape3D? s3 = null;
        if (e.Has("shape3d"))
        {
            var n = e.Child("shape3d");
            s3 = new DrawingMlShape3D(
                n.String("camera") ?? "orthographicFront",
                ReadBevel(n, "topBevel"), ReadBevel(n, "bottomBevel"),
                n.Number("extrusion"), n.String("extrusionColor"),
                n.Number("contour"), n.String("contourColor"));
        }
        return new DrawingMlEffects(ReadShadow(e, "outerShadow"), ReadShadow(e, "innerShadow"),
            glow, e.Number("softEdge"), refl, s3);
    }

    /// <summary>Alle sechs Zahlen eines festen Schattens.</summary>
    internal static void WriteShadow(Utf8JsonWriter writer, string name, DrawingMlShadow? shadow)
    {
        if (shadow is null) return;
        writer.WriteStartObject(name);
        // The values array holds distance, direction, blur, alpha, scaleX and scaleY. The colour
        // is stored separately, although the DrawingMlShadow constructor takes it between blur and
        // alpha.
        KdocStyleJson.WriteColor(writer, "values", [shadow.DistancePt, shadow.DirectionDeg,
            shadow.BlurPt, shadow.Alpha, shadow.ScaleX, shadow.ScaleY]);
        writer.WriteString("color", shadow.ColorHex);
        writer.WriteString("alignment", shadow.Alignment);
        writer.WriteBoolean("rotatesWithShape", shadow.RotatesWithShape);
        writer.WriteEndObject();
    }

    /// <summary>Eine Schraegkante mit gerundeter Breite und Hoehe.</summary>
    internal static void WriteBevel(Utf8JsonWriter writer, string name, DrawingMlBevel? bevel)
    {
        if (bevel is null) return;
        writer.WriteStartObject(name);
        writer.WriteNumber("width", KdocStyleJson.Round(bevel.WidthPt));
        writer.WriteNumber("height", KdocStyleJson.Round(bevel.HeightPt));
        writer.WriteString("preset", bevel.Preset);
        writer.WriteEndObject();
    }

    /// <summary>Ein fester Zahlensatz.</summary>
    internal static IReadOnlyList<double>? ReadValues(KdocJson node, int count)
    {
        var values = node.Numbers("values");
        // A missing array and an array of the wrong length both record one error on "values" and
        // return null, so the caller drops the whole effect.
        if (values is null || values.Count != count) { node.Error("values", $"Erwartet werden {count} Zahlen."); return null; }
        return values;
    }

    /// <summary>Gegenstueck zu <see cref="WriteShadow"/>.</summary>
    internal static DrawingMlShadow? ReadShadow(KdocJson e, string name)
    {
        if (!e.Has(name)) return null;
        var n = e.Child(name);
        var values = ReadValues(n, 6);
        // Rebuilds the constructor order by putting the colour between values[2] and values[3].
        // Alignment falls back to "b" and rotatesWithShape to true.
        return values is null ? null : new DrawingMlShadow(values[0], values[1], values[2],
            n.String("color") ?? "000000", values[3], values[4], values[5],
            n.String("alignment") ?? "b", n.Boolean("rotatesWithShape", true));
    }

    /// <summary>Gegenstueck zu <see cref="WriteBevel"/>.</summary>
    internal static DrawingMlBevel? ReadBevel(KdocJson s, string name)
    {
        if (!s.Has(name)) return null;
        var n = s.Child(name);
        // The preset falls back to "circle" when missing.
        return new DrawingMlBevel(n.Number("width"), n.Number("height"), n.String("preset") ?? "circle");
    }

    /// <summary>
    /// Die Eigenschaften einer DrawingML-Form als Unterobjekt "drawingMl": Vorlageform, Anpassungen,
    /// freie Kontur, Fuellung, Linie, Wirkungen, Textkoerper, Absaetze und Drehung.
    /// </summary>
    private static void WriteDrawingMlShape(Utf8JsonWriter writer, KdocDrawingMlShape shape)
    {
        var p = shape.Properties;
        writer.WriteStartObject("drawingMl");
        writer.WriteString("preset", p.Preset.ToString());
        KdocPartJson.WriteOptionalString(writer, "presetName", p.PresetName);
        if (p.Adjustments.Count > 0)
        {
            writer.WriteStartArray("adjustments");
            // Adjustments are sorted by ordinal key, so the output does not depend on dictionary
            // enumeration order.
            foreach (var (name, value) in p.Adjustments.OrderBy(a => a.Key, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("name", name);
                writer.WriteNumber("value", KdocStyleJson.Round(value));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (p.CustomPath is { } cp)
        {
            writer.WriteStartArray("customPath");
            foreach (var sub in cp.Subpaths)
            {
                writer.WriteStartObject();
                var points = new List<double>();
                // Points are flattened into x,y pairs; (1,2),(3,4) become [1,2,3,4], and
                // ReadDrawingMlShape pairs them up again.
                points.AddRange(sub.Points.SelectMany(q => new[] { q.X, q.Y }));
                KdocStyleJson.WriteColor(writer, "points", points);
                writer.WriteBoolean("closed", sub.Closed);
                writer.WriteBoolean("filled", sub.Filled);
                writer.WriteBoolean("stroked", sub.Stroked);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        KdocPartJson.WriteOptionalString(writer, "fill", p.FillHex);
        KdocPartJson.WriteOptionalString(writer, "fillScheme", p.FillSchemeColor);
        WriteFarbveraenderer(writer, "fillSchemeMods", p.FillSchemeModifiers);
        KdocPartJson.WriteOptionalString(writer, "strokeScheme", p.StrokeSchemeColor);
        WriteFarbveraenderer(writer, "strokeSchemeMods", p.StrokeSchemeModifiers);
        KdocPartJson.WriteOptionalString(writer, "gradientStart", p.GradientStartHex);
        KdocPartJson.WriteOptionalString(writer, "gradientEnd", p.GradientEndHex);
        // Written only when an angle is set; the reader uses OptionalNumber, so an absent angle
        // stays null.
        if (p.GradientAngleDeg is { } gradientWinkel) writer.WriteNumber("gradientAngle", KdocStyleJson.Round(gradientWinkel));
        KdocPartJson.WriteOptionalString(writer, "stroke", p.StrokeHex);
        if (p.StrokeWidthPt != 0) writer.WriteNumber("strokeWidth", KdocStyleJson.Round(p.StrokeWidthPt));
        // Written only when true.
        if (p.HasShadow) writer.WriteBoolean("shadow", true);
        if (p.UnsupportedFeatures.Count > 0)
        {
            writer.WriteStartArray("unsupported");
            foreach (var feature in p.UnsupportedFeatures) writer.WriteStringValue(feature);
            writer.WriteEndArray();
        }
        // The geometry is stored as one unformatted XML string and parsed again when read.
        if (p.CustomGeometry is { } geometry) writer.WriteString("customGeometry", geometry.ToString(SaveOptions.DisableFormatting));
        KdocPartJson.WriteOptionalNumber(writer, "fillAlpha", p.FillAlpha, 1);
        KdocPartJson.WriteOptionalNumber(writer, "strokeAlpha", p.StrokeAlpha, 1);
        if (p.DashPattern is { } dash) KdocStyleJson.WriteColor(writer, "dashPattern", dash);
        // LineCap, LineJoin and CompoundLine are omitted at Butt, Miter and Single, the same
        // defaults the reader applies.
        if (p.LineCap != LineCap.Butt) writer.WriteString("lineCap", p.LineCap.ToString());
        if (p.LineJoin != LineJoin.Miter) writer.WriteString("lineJoin", p.LineJoin.ToString());
        if (p.CompoundLine != DrawingMlCompoundLine.Single) writer.WriteString("compoundLine", p.CompoundLine.ToString());
        KdocPartJson.WriteOptionalString(writer, "pattern", p.PatternPreset);
        KdocPartJson.WriteOptionalString(writer, "patternBackground", p.PatternBackgroundHex);
        if (p.ImageFill is { } image)
        {
            writer.WriteStartObject("imageFill");
            // The image bytes are embedded as Base64 inside the JSON.
            writer.WriteBase64String("data", image.ImageBytes);
            writer.WriteString("mode", image.Mode.ToString());
            // Crop and fill rectangles are each stored as four numbers in the order left, top,
            // right, bottom.
            KdocStyleJson.WriteColor(writer, "crop", [image.SourceCrop.Left, image.SourceCrop.Top, image.SourceCrop.Right, image.SourceCrop.Bottom]);
            KdocStyleJson.WriteColor(writer, "fillRect", [image.FillRect.Left, image.FillRect.Top, image.FillRect.Right, image.FillRect.Bottom]);
            KdocStyleJson.WriteColor(writer, "tile", [image.TileOffsetX, image.TileOffsetY, image.TileScaleX, image.TileScaleY]);
            writer.WriteEndObject();
        }
        if (p.GradientStops.Count > 0)
        {
            writer.WriteStartArray("gradientStops");
            // Stops are written in list order, without sorting.
            foreach (var (position, color) in p.GradientStops)
            {
                writer.WriteStartObject();
                writer.WriteNumber("position", KdocStyleJson.Round(position));
                writer.WriteString("color", color);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        KdocPartJson.WriteOptionalString(writer, "gradientPath", p.GradientPath);
        // The centre (0.5, 0.5) is omitted; the reader restores it when the key is missing or does
        // not hold exactly two numbers.
        if (p.GradientCenter != (0.5, 0.5)) KdocStyleJson.WriteColor(writer, "gradientCenter", [p.GradientCenter.X, p.GradientCenter.Y]);
        // Written only when false, because the reader defaults to true.
        if (!p.GradientRotatesWithShape) writer.WriteBoolean("gradientRotatesWithShape", false);
        if (p.GradientScaled) writer.WriteBoolean("gradientScaled", true);
        if (p.Effects != DrawingMlEffects.None) WriteDrawingMlEffects(writer, p.Effects);
        WriteLineEnd(writer, "headEnd", p.HeadEnd);
        WriteLineEnd(writer, "tailEnd", p.TailEnd);
        var body = shape.Body;
        // Leaving out the "body" object means the default body properties. Once the object is
        // written, all four insets and the anchor are always in it.
        if (body != DrawingMlBodyProperties.Default)
        {
            writer.WriteStartObject("body");
            writer.WriteNumber("insetLeft", KdocStyleJson.Round(body.LeftInsetPt));
            writer.WriteNumber("insetTop", KdocStyleJson.Round(body.TopInsetPt));
            writer.WriteNumber("insetRight", KdocStyleJson.Round(body.RightInsetPt));
            writer.WriteNumber("insetBottom", KdocStyleJson.Round(body.BottomInsetPt));
            writer.WriteString("anchor", body.Anchor.ToString());
            if (body.Vertical != DrawingMlTextVertical.Horizontal) writer.WriteString("vertical", body.Vertical.ToString());
            if (!body.Wrap) writer.WriteBoolean("wrap", false);
            KdocPartJson.WriteOptionalNumber(writer, "rotation", body.RotationDeg, 0);
            if (body.AnchorCenter) writer.WriteBoolean("anchorCenter", true);
            if (body.AutoFit != DrawingMlAutoFit.None) writer.WriteString("autoFit", body.AutoFit.ToString());
            if (body.FontScale is { } schrift) writer.WriteNumber("fontScale", KdocStyleJson.Round(schrift));
            KdocPartJson.WriteOptionalNumber(writer, "lineSpacingReduction", body.LineSpacingReduction, 0);
            if (body.SpaceFirstLastParagraph) writer.WriteBoolean("spaceFirstLastParagraph", true);
            if (body.UnsupportedFeatures.Count > 0)
            {
                writer.WriteStartArray("unsupported");
                foreach (var t in body.UnsupportedFeatures) writer.WriteStringValue(t);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }

        // A non-null list writes the key even when empty, so the paragraph branch in ZuLayout
        // survives the round trip.
        if (shape.Paragraphs is { } absaetze)
        {
            writer.WriteStartArray("paragraphs");
            foreach (var p2 in absaetze)
            {
                writer.WriteStartObject();
                // This count is the only link between a paragraph and its slice of the shape's run
                // list.
                writer.WriteNumber("runs", p2.RunCount);
                writer.WriteString("alignment", p2.Alignment.ToString());
                KdocPartJson.WriteOptionalNumber(writer, "indentLeft", p2.LeftIndentPt, 0);
                KdocPartJson.WriteOptionalNumber(writer, "indentFirstLine", p2.FirstLineIndentPt, 0);
                KdocPartJson.WriteOptionalNumber(writer, "indentRight", p2.RightIndentPt, 0);
                KdocPartJson.WriteOptionalNumber(writer, "spaceBefore", p2.SpaceBeforePt, 0);
                KdocPartJson.WriteOptionalNumber(writer, "spaceAfter", p2.SpaceAfterPt, 0);
                KdocPartJson.WriteOptionalNumber(writer, "lineFactor", p2.LineSpacingFactor, 1);
                KdocPartJson.WriteOptionalNumber(writer, "lineHeight", p2.LineSpacingPt, 0);
                KdocPartJson.WriteOptionalString(writer, "bullet", p2.Bullet);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (shape.OuterParagraphSpacing) writer.WriteBoolean("outerParagraphSpacing", true);
        // A rotation of 0 is omitted, and so are flips that are false.
        if (shape.RotationDeg != 0) writer.WriteNumber("rotation", KdocStyleJson.Round(shape.RotationDeg));
        if (shape.FlipH) writer.WriteBoolean("flipH", true);
        if (shape.FlipV) writer.WriteBoolean("flipV", true);
        writer.WriteEndObject();
    }

    private static KdocDrawingMlShape? ReadDrawingMlShape(KdocJson node)
    {
        if (!node.Has("drawingMl"))
        {
            // The caller stores the null, and ValidateDrawingMl reports it again.
            node.Error("drawingMl", "Eine DrawingML-Form braucht 'drawingMl'.");
            return null;
        }
        var d = node.Child("drawingMl");

        // Names are compared ordinally; a repeated name overwrites the earlier value.
        var adjustments = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var ad in KdocPartJson.Capped(d, d.Items("adjustments"), "adjustments"))
        {
            var name = ad.String("name");
            if (name is { Length: > 0 }) adjustments[name] = ad.Number("value");
            else ad.Error("Ein Anpassungswert braucht 'name'.");
        }
        DrawingMlPath? customPath = null;
        if (d.Has("customPath"))
        {
            var subpaths = new List<DrawingMlSubpath>();
            var kontursegmente = 0;
            foreach (var sp in KdocPartJson.Capped(d, d.Items("customPath"), "customPath"))
            {
                var pts = sp.Numbers("points") ?? [];
                // The number of points is summed over all subpaths, using integer halves of each
                // array length.
                kontursegmente += pts.Count / 2;
                // An odd count or a running total above 100000 points stops reading. Subpaths read
                // before it are kept and still form the path. Arrays of 60000 and then 50000 pairs
                // keep only the first subpath.
                if (pts.Count % 2 != 0 || kontursegmente > 100000)
                {
                    sp.Error("points", $"Eine Kontur braucht Zahlenpaare und hoechstens {100000} Punkte.");
                    break;
                }
                var points = new List<(double, double)>(pts.Count / 2);
                // The bound i + 1 < Count ensures every point has both coordinates.
                for (var i = 0; i + 1 < pts.Count; i += 2) points.Add((pts[i], pts[i + 1]));
                // Filled and stroked default to true when missing.
                subpaths.Add(new DrawingMlSubpath(points, sp.Boolean("closed"), sp.Boolean("filled", true), sp.Boolean("stroked", true)));
            }
            customPath = new DrawingMlPath(subpaths);
        }
        var unsupported = new List<string>();
        // Entries that are empty or give no string are skipped.
        foreach (var n in d.Items("unsupported"))
        {
            var text = n.SelfString();
            if (text is { Length: > 0 }) unsupported.Add(text);
        }
        var gradientStops = new List<(double, string)>();
        foreach (var n in KdocPartJson.Capped(d, d.Items("gradientStops"), "gradientStops"))
            gradientStops.Add((n.Number("position"), n.String("color") ?? "000000"));
        XElement? customGeometry = null;
        var geometryText = d.String("customGeometry");
        // An empty string counts as no geometry.
        if (geometryText is { Length: > 0 })
        {
            try
            {
                using var gr = new StringReader(geometryText);
                // With DTD processing prohibited, a DOCTYPE raises XmlException, which is caught
                // below like any other malformed XML, leaving customGeometry null.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using var xr = XmlReader.Create(gr, settings);
                customGeometry = XElement.Load(xr);
            }
            catch (XmlException) { d.Error("customGeometry", "Die freie Geometrie ist kein gueltiges XML."); }
        }
        var gradientCenterFloat = d.Numbers("gradientCenter");
        // Only an array of exactly two numbers is used; anything else falls back to the centre
        // (0.5, 0.5).
        var gradientCenter = gradientCenterFloat is { Count: 2 } ? (gradientCenterFloat[0], gradientCenterFloat[1]) : (0.5, 0.5);
        var body = DrawingMlBodyProperties.Default;
        if (d.Has("body"))
        {
            var b = d.Child("body");
            // Missing insets inside a present body fall back to 7.2 pt left and right and 3.6 pt
            // top and bottom.
            body = new DrawingMlBodyProperties(b.Number("insetLeft", 7.2), b.Number("insetTop", 3.6),
                b.Number("insetRight", 7.2), b.Number("insetBottom", 3.6), b.Enum("anchor", DrawingMlTextAnchor.Top))
            {
                Vertical = b.Enum("vertical", DrawingMlTextVertical.Horizontal),
                Wrap = b.Boolean("wrap", true),
                RotationDeg = b.Number("rotation"),
                AnchorCenter = b.Boolean("anchorCenter"),
                AutoFit = b.Enum("autoFit", DrawingMlAutoFit.None),
                FontScale = b.OptionalNumber("fontScale"),
                LineSpacingReduction = b.Number("lineSpacingReduction"),
                SpaceFirstLastParagraph = b.Boolean("spaceFirstLastParagraph")
            };
            var bodyFeatures = new List<string>();
            foreach (var n in b.Items("unsupported"))
            {
                var text = n.SelfString();
                if (text is { Length: > 0 }) bodyFeatures.Add(text);
            }
            // UnsupportedFeatures is replaced only when at least one entry was found; otherwise
            // the value the constructor gave is kept.
            if (bodyFeatures.Count > 0) body = body with { UnsupportedFeatures = bodyFeatures };
        }
        List<KdocDrawingMlParagraph>? paragraphs = null;
        if (d.Has("paragraphs"))
        {
            // A present but empty array gives an empty list, not null, which keeps the paragraph
            // branch in ZuLayout.
            paragraphs = [];
            foreach (var p in KdocPartJson.Capped(d, d.Items("paragraphs"), "paragraphs"))
            {
                // Alignment falls back to Left and the line factor to 1; the factor is the one
                // value here whose writer also omits it at 1.
                paragraphs.Add(new KdocDrawingMlParagraph(
                    p.Integer("runs"),
                    p.Enum("alignment", TextAlignment.Left),
                    p.Number("indentLeft"),
                    p.Number("indentFirstLine"),
                    p.Number("indentRight"),
                    p.Number("spaceBefore"),
                    p.Number("spaceAfter"),
                    p.Number("lineFactor", 1),
                    p.Number("lineHeight"),
                    p.String("bullet")));
            }
        }

        // The remaining simple fields are read here with the same defaults the writer omits, such
        // as alpha 1 and gradient rotation true.
        return new KdocDrawingMlShape
        {
            Properties = new DrawingMlShapeProperties
            {
                Preset = d.Enum("preset", DrawingMlPreset.Rectangle), PresetName = d.String("presetName"),
                Adjustments = adjustments, CustomPath = customPath,
                FillHex = d.String("fill"), FillSchemeColor = d.String("fillScheme"),
                FillSchemeModifiers = ReadFarbveraenderer(d, "fillSchemeMods"),
                StrokeSchemeColor = d.String("strokeScheme"),
                StrokeSchemeModifiers = ReadFarbveraenderer(d, "strokeSchemeMods"),
                GradientStartHex = d.String("gradientStart"), GradientEndHex = d.String("gradientEnd"),
                GradientAngleDeg = d.OptionalNumber("gradientAngle"),
                StrokeHex = d.String("stroke"), StrokeWidthPt = d.Number("strokeWidth"),
                HasShadow = d.Boolean("shadow"), UnsupportedFeatures = unsupported, CustomGeometry = customGeometry,
                FillAlpha = d.Number("fillAlpha", 1), StrokeAlpha = d.Number("strokeAlpha", 1),
                DashPattern = d.Numbers("dashPattern"), LineCap = d.Enum("lineCap", LineCap.Butt),
                LineJoin = d.Enum("lineJoin", LineJoin.Miter),
                CompoundLine = d.Enum("compoundLine", DrawingMlCompoundLine.Single),
                PatternPreset = d.String("pattern"), PatternBackgroundHex = d.String("patternBackground"),
                ImageFill = KdocPartJson.ReadImageFill(d), GradientStops = gradientStops,
                GradientPath = d.String("gradientPath"), GradientCenter = gradientCenter,
                GradientRotatesWithShape = d.Boolean("gradientRotatesWithShape", true),
                GradientScaled = d.Boolean("gradientScaled"),
                Effects = ReadDrawingMlEffects(d), HeadEnd = ReadLineEnd(d, "headEnd"),
                TailEnd = ReadLineEnd(d, "tailEnd")
            },
            Body = body, Paragraphs = paragraphs,
            OuterParagraphSpacing = d.Boolean("outerParagraphSpacing"),
            RotationDeg = d.Number("rotation"), FlipH = d.Boolean("flipH"), FlipV = d.Boolean("flipV")
        };
    }

    /// <summary>
    /// Reports errors into the report and changes nothing, so a shape that fails a check is still
    /// kept as it was read.
    /// </summary>
    private static void ValidateDrawingMl(KdocValidationReport report, string part, string path, KdocDrawingMlShape? shape)
    {
        if (shape is null)
        {
            report.Error(part, path + ".drawingMl", "Einer DrawingML-Form fehlen ihre Eigenschaften ('drawingMl').");
            return;
        }
        var p = shape.Properties;
        var drawingMlPath = path + ".drawingMl";
        // Catches preset or anchor values that are not declared members of their enum.
        if (!Enum.IsDefined(p.Preset) || !Enum.IsDefined(shape.Body.Anchor))
            report.Error(part, drawingMlPath, "Unbekannte Vorlageform oder unbekannte Textausrichtung.");
        // Eine freie Kontur ohne Punkte waere unsichtbar.
        if (p.Preset == DrawingMlPreset.Custom && p.CustomPath is null)
            report.Error(part, drawingMlPath + ".customPath", "Eine freie Kontur (preset Custom) braucht 'customPath' — ohne Punkte waere sie unsichtbar.");
        // Each of these four colours is checked only when it is present; null means the field is
        // absent.
        foreach (var (field, text) in new (string, string?)[] { ("fill", p.FillHex), ("gradientStart", p.GradientStartHex),
            ("gradientEnd", p.GradientEndHex), ("stroke", p.StrokeHex) })
            if (text is not null && !KdocValidator.IsHexColor(text))
                report.Error(part, drawingMlPath + "." + field, "'" + text + "' ist keine Farbe — erwartet werden sechs Hexziffern (RRGGBB).");
        // Any of these failures yields one shared error. Because && binds tighter than ||, the
        // angle counts only when it is set and not finite.
        if (!KdocValidator.IsFinite(p.StrokeWidthPt) || p.StrokeWidthPt < 0 || p.GradientAngleDeg is { } gw && !KdocValidator.IsFinite(gw) || p.Adjustments.Values.Any(v => !double.IsFinite(v)) || !KdocValidator.IsFinite(shape.RotationDeg))
            report.Error(part, drawingMlPath, "Konturbreite, Winkel, Drehung und Anpassungswerte muessen endlich sein (Konturbreite nicht negativ).");
        var drawingMlBody = shape.Body;
        if (!KdocValidator.IsFinite(drawingMlBody.LeftInsetPt) || !KdocValidator.IsFinite(drawingMlBody.TopInsetPt) || !KdocValidator.IsFinite(drawingMlBody.RightInsetPt) || !KdocValidator.IsFinite(drawingMlBody.BottomInsetPt))
            report.Error(part, drawingMlPath + ".body", "Die Innenabstaende einer Form muessen endlich sein.");
        // Checks every point of every subpath; the first non-finite coordinate is enough to report
        // the error.
        if (p.CustomPath is { } cp && cp.Subpaths.Any(s => s.Points.Any(q => !double.IsFinite(q.X) || !double.IsFinite(q.Y))))
            report.Error(part, drawingMlPath + ".customPath", "Die Punkte einer freien Kontur muessen endlich sein.");
    }
}
