/*
 * Appends shape annotations (rectangle, ellipse, line, polygon, open polyline and multi-stroke
 * freehand ink) to an existing PDF as an incremental update and returns the new bytes. Each public
 * method first handles its input: a null options object becomes defaults, and empty or non-finite
 * geometry returns an unchanged copy of the input. It then hands BuildAndAppendGeometry a callback
 * that produces the shape-specific dictionary entries, the appearance content and the /Rect box.
 * BuildAndAppendGeometry loads and checks the document and page before running that callback. It
 * then adds the common markup, border, interior and measure entries and writes the annotation, its
 * appearance form and the edited page together. Shapes stroke in red when no colour is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace Wellavik.PDFTools.Annotations;

/// <summary>
/// Shape-family annotation builders (Square / Circle / Line / Polygon / PolyLine / Ink).
/// Each appends an annotation + its normal appearance through a PDF incremental update;
/// every annotation dictionary carries an <c>/AP</c>.
/// </summary>
public static class PdfShapeAnnotator
{
    /// <summary>
    /// The standard cubic-Bézier constant (4·(√2−1)/3) used to approximate an
    /// ellipse quadrant.
    /// </summary>
    private const double Kappa = 0.5522847498;

    /// <summary>
    /// Adds a Square (rectangle) annotation spanning the two corner points
    /// <c>(x0, y0)</c>–<c>(x1, y1)</c> on <paramref name="pageIndex"/>, with an
    /// optional interior fill (<paramref name="options"/>.<see cref="ShapeOptions.InteriorColor"/>).
    /// </summary>
    public static byte[] AddRectangle(ReadOnlyMemory<byte> original, int pageIndex, double x0, double y0, double x1, double y1, ShapeOptions options = null)
    {
        // A null options object is replaced by defaults, so later reads of its fields never see
        // null.
        options ??= new ShapeOptions();
        // BorderWidth is checked along with the corners because it feeds the inset and the drawn
        // size. Any NaN or infinity returns a fresh copy of the input bytes instead of throwing.
        if (!AllFinite(x0, y0, x1, y1, options.BorderWidth))
        {
            return original.ToArray();
        }

        // Corners may come in any order; sorting them means (110,70)-(10,20) and (10,20)-(110,70)
        // produce the same box.
        double left = Math.Min(x0, x1);
        double bottom = Math.Min(y0, y1);
        double right = Math.Max(x0, x1);
        double top = Math.Max(y0, y1);
        // The lambda runs only after the document and page pass validation, so no content is built
        // for input that is returned unchanged.
        return BuildAndAppendGeometry("Square", original, pageIndex, options, supportsInterior: true, null, () =>
        {
            double lineWidth = options.BorderWidth;
            // Half the line width is how far the stroke spreads on each side of the path. Example:
            // corners (10,20)-(110,70) with width 2 give inset 1. The path is then drawn at
            // (11,21) with size 98×48, so the outer stroke edge lands on the /Rect edges [10 20
            // 110 70].
            double inset = lineWidth / 2.0;
            // Rect differences
            Dictionary<string, PdfObject> extra = new Dictionary<string, PdfObject>
            {
                ["RD"] = new PdfArray
                {
                    new PdfReal(inset),
                    new PdfReal(inset),
                    new PdfReal(inset),
                    new PdfReal(inset)
                }
            };
            // The /RD array built above records that same inset on all four sides, marking how far
            // inside /Rect the drawn rectangle sits.
            ContentStreamBuilder builder = new ContentStreamBuilder();
            builder.SetLineWidth(lineWidth);
            // The fill colour is set before painting and only when an interior colour exists, so
            // both colours are in place when the single path is painted.
            IReadOnlyList<double> interior = options.InteriorColor;
            if (interior != null)
            {
                AppearanceColors.ApplyFill(builder, interior);
            }

            AppearanceColors.ApplyStroke(builder, options.Color ?? RedColor);
            builder.Rectangle(left + inset, bottom + inset, (right - left) - lineWidth, (top - bottom) - lineWidth);
            // With an interior colour the path is filled and then stroked, so the border is drawn
            // over the fill. Without one, it is only stroked and the inside stays unpainted.
            if (options.InteriorColor != null)
            {
                builder.FillThenStroke();
            }
            else
            {
                builder.Stroke();
            }

            // /Rect is the sorted corner box itself, not the inset path, because the stroke
            // reaches out to those edges.
            return (extra, builder.ToBytes(), (left, bottom, right, top));
        });
    }

    /// <summary>
    /// Adds an Ellipse/Circle annotation inscribed in the bounding box
    /// <c>(x0, y0)</c>–<c>(x1, y1)</c>, with an optional interior fill.
    /// </summary>
    public static byte[] AddEllipse(ReadOnlyMemory<byte> original, int pageIndex, double x0, double y0, double x1, double y1, ShapeOptions options = null)
    {
        options ??= new ShapeOptions();
        if (!AllFinite(x0, y0, x1, y1, options.BorderWidth))
        {
            return original.ToArray();
        }

        double left = Math.Min(x0, x1);
        double bottom = Math.Min(y0, y1);
        double right = Math.Max(x0, x1);
        double top = Math.Max(y0, y1);
        // Circle is the subtype written for ellipses. The corner sorting and the half-width /RD
        // inset follow AddRectangle.
        return BuildAndAppendGeometry("Circle", original, pageIndex, options, supportsInterior: true, null, () =>
        {
            double lineWidth = options.BorderWidth;
            double inset = lineWidth / 2.0;
            Dictionary<string, PdfObject> extra = new Dictionary<string, PdfObject>
            {
                ["RD"] = new PdfArray
                {
                    new PdfReal(inset),
                    new PdfReal(inset),
                    new PdfReal(inset),
                    new PdfReal(inset)
                }
            };
            double centerX = (left + right) / 2.0;
            double centerY = (bottom + top) / 2.0;
            // The radii shrink by the full line width so the stroke stays inside the box. They
            // clamp at zero when the width exceeds the box, so a tiny box gives a point instead of
            // a negative radius. Example: box (0,0)-(100,50) with width 2 gives centre (50,25),
            // radiusX 49 and radiusY 24.
            double radiusX = Math.Max(0, ((right - left) - lineWidth) / 2.0);
            double radiusY = Math.Max(0, ((top - bottom) - lineWidth) / 2.0);
            // These are the control-point offsets along each axis. For radiusX 49, offsetX ≈
            // 27.06; for radiusY 24, offsetY ≈ 13.25.
            double offsetX = radiusX * Kappa;
            double offsetY = radiusY * Kappa;
            ContentStreamBuilder builder = new ContentStreamBuilder();
            builder.SetLineWidth(lineWidth);
            IReadOnlyList<double> interior = options.InteriorColor;
            if (interior != null)
            {
                AppearanceColors.ApplyFill(builder, interior);
            }

            AppearanceColors.ApplyStroke(builder, options.Color ?? RedColor);
            // The path starts at the rightmost point and runs counter-clockwise through the top,
            // left and bottom, one cubic per quadrant. Each curve leaves and enters its end points
            // tangent to the axes, so the four pieces join smoothly. ClosePath then seals the last
            // curve to the start.
            builder.MoveTo(centerX + radiusX, centerY);
            builder.CurveTo(centerX + radiusX, centerY + offsetY, centerX + offsetX, centerY + radiusY, centerX, centerY + radiusY);
            builder.CurveTo(centerX - offsetX, centerY + radiusY, centerX - radiusX, centerY + offsetY, centerX - radiusX, centerY);
            builder.CurveTo(centerX - radiusX, centerY - offsetY, centerX - offsetX, centerY - radiusY, centerX, centerY - radiusY);
            builder.CurveTo(centerX + offsetX, centerY - radiusY, centerX + radiusX, centerY - offsetY, centerX + radiusX, centerY);
            builder.ClosePath();
            if (options.InteriorColor != null)
            {
                builder.FillThenStroke();
            }
            else
            {
                builder.Stroke();
            }

            return (extra, builder.ToBytes(), (left, bottom, right, top));
        });
    }

    /// <summary>
    /// Adds a Line annotation from <c>(x1, y1)</c> to <c>(x2, y2)</c> with
    /// optional line endings at each end and an optional measurement scale.
    /// </summary>
    public static byte[] AddLine(ReadOnlyMemory<byte> original, int pageIndex, double x1, double y1, double x2, double y2, ShapeOptions options = null, LineEnding start = LineEnding.None, LineEnding end = LineEnding.None, MeasureScale measure = null)
    {
        options ??= new ShapeOptions();
        if (!AllFinite(x1, y1, x2, y2, options.BorderWidth))
        {
            return original.ToArray();
        }

        // Lines pass supportsInterior false, so any InteriorColor is ignored and no /IC is
        // written. A measure scale may still be attached.
        return BuildAndAppendGeometry("Line", original, pageIndex, options, supportsInterior: false, measure, () =>
        {
            double lineWidth = options.BorderWidth;
            // Arrow design constants.
            double arrowLength = 8 + (3 * lineWidth);
            // The arrow length grows with the stroke: width 1 gives 8 + 3 = 11. The margin padded
            // around each endpoint is the width plus the arrow length, here 12, which leaves room
            // for a head drawn back from the tip.
            double margin = lineWidth + arrowLength;
            // /L keeps the endpoints exactly as given, in caller order. /LE writes each ending's
            // enum name as a PDF name, start first and then end.
            Dictionary<string, PdfObject> extra = new Dictionary<string, PdfObject>
            {
                ["L"] = new PdfArray
                {
                    new PdfReal(x1),
                    new PdfReal(y1),
                    new PdfReal(x2),
                    new PdfReal(y2)
                },
                ["LE"] = new PdfArray
                {
                    new PdfName(start.ToString()),
                    new PdfName(end.ToString())
                }
            };
            // The colour is resolved once because the shaft and any filled arrow heads share it.
            IReadOnlyList<double> color = options.Color ?? RedColor;
            ContentStreamBuilder builder = new ContentStreamBuilder();
            AppearanceColors.ApplyStroke(builder, color);
            builder.SetLineWidth(lineWidth);
            // The shaft is stroked as its own path first. The arrow heads are separate paths
            // painted on top of it afterwards.
            builder.MoveTo(x1, y1).LineTo(x2, y2).Stroke();
            double deltaX = x2 - x1;
            double deltaY = y2 - y1;
            double length = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
            // Coincident or nearly coincident endpoints give no direction to normalise, so the
            // arrow heads are skipped and only the shaft is emitted.
            if (length > 1e-9)
            {
                double unitX = deltaX / length;
                double unitY = deltaY / length;
                // The start head uses the reversed unit vector, so each head's wings open back
                // toward the other endpoint.
                DrawArrow(builder, x1, y1, -unitX, -unitY, start, arrowLength, color);
                DrawArrow(builder, x2, y2, unitX, unitY, end, arrowLength, color);
            }

            // Arrow heads overhang the endpoints along the line direction.
            double left = Math.Min(x1, x2) - margin;
            // Example: line (0,0)-(100,0) with width 1 gives margin 12 and /Rect [-12 -12 112 12],
            // whether or not any endings are drawn.
            double bottom = Math.Min(y1, y2) - margin;
            double right = Math.Max(x1, x2) + margin;
            double top = Math.Max(y1, y2) + margin;
            return (extra, builder.ToBytes(), (left, bottom, right, top));
        });
    }

    /// <summary>
    /// Adds a Polygon annotation over the given vertex path (closed polygon),
    /// with an optional interior fill and an optional measurement scale.
    /// </summary>
    public static byte[] AddPolygon(ReadOnlyMemory<byte> original, int pageIndex, IReadOnlyList<(double X, double Y)> vertices, ShapeOptions options = null, MeasureScale measure = null)
    {
        // A null list throws, but an empty one returns an unchanged copy. The emptiness check has
        // to come first because the path starts at vertices[0].
        ArgumentNullException.ThrowIfNull(vertices);
        options ??= new ShapeOptions();
        if (vertices.Count == 0)
        {
            return original.ToArray();
        }

        // A single non-finite vertex coordinate, or a non-finite width, rejects the whole
        // annotation.
        if (!AllFiniteVertices(vertices) || !IsFinite(options.BorderWidth))
        {
            return original.ToArray();
        }

        return BuildAndAppendGeometry("Polygon", original, pageIndex, options, supportsInterior: true, measure, () =>
        {
            double lineWidth = options.BorderWidth;
            // Padding by half the line width widens the vertex box so the outer half of the stroke
            // stays inside /Rect.
            double padding = lineWidth / 2.0;
            // /Vertices is one flat x/y array: the triangle (0,0),(10,0),(5,8) becomes [0 0 10 0 5
            // 8].
            PdfArray flat = new PdfArray();
            foreach ((double X, double Y) vertex in vertices)
            {
                double x = vertex.X;
                double y = vertex.Y;
                flat.Add(new PdfReal(x));
                flat.Add(new PdfReal(y));
            }

            Dictionary<string, PdfObject> extra = new Dictionary<string, PdfObject> { ["Vertices"] = flat };
            ContentStreamBuilder builder = new ContentStreamBuilder();
            builder.SetLineWidth(lineWidth);
            IReadOnlyList<double> interior = options.InteriorColor;
            if (interior != null)
            {
                AppearanceColors.ApplyFill(builder, interior);
            }

            AppearanceColors.ApplyStroke(builder, options.Color ?? RedColor);
            builder.MoveTo(vertices[0].X, vertices[0].Y);
            for (int i = 1; i < vertices.Count; i++)
            {
                builder.LineTo(vertices[i].X, vertices[i].Y);
            }

            // Closing the path joins the last vertex back to the first, so callers need not repeat
            // the first vertex. A single vertex gives a degenerate one-point path.
            builder.ClosePath();
            if (options.InteriorColor != null)
            {
                builder.FillThenStroke();
            }
            else
            {
                builder.Stroke();
            }

            (double Left, double Bottom, double Right, double Top) box = Bbox(vertices, padding);
            // Example: that triangle with width 2 gets padding 1 and box (-1,-1,11,9).
            return (extra, builder.ToBytes(), box);
        });
    }

    /// <summary>
    /// Adds a PolyLine (open stroked path) annotation over the given vertex
    /// path, with an optional measurement scale.
    /// </summary>
    public static byte[] AddPolyLine(ReadOnlyMemory<byte> original, int pageIndex, IReadOnlyList<(double X, double Y)> vertices, ShapeOptions options = null, MeasureScale measure = null)
    {
        // The input checks match AddPolygon: a null list throws, and empty or non-finite input
        // returns an unchanged copy.
        ArgumentNullException.ThrowIfNull(vertices);
        options ??= new ShapeOptions();
        if (vertices.Count == 0)
        {
            return original.ToArray();
        }

        if (!AllFiniteVertices(vertices) || !IsFinite(options.BorderWidth))
        {
            return original.ToArray();
        }

        // A PolyLine passes supportsInterior false and its path is never closed, so it is only
        // stroked, even when an interior colour is set.
        return BuildAndAppendGeometry("PolyLine", original, pageIndex, options, supportsInterior: false, measure, () =>
        {
            double lineWidth = options.BorderWidth;
            double padding = lineWidth / 2.0;
            PdfArray flat = new PdfArray();
            foreach ((double X, double Y) vertex in vertices)
            {
                double x = vertex.X;
                double y = vertex.Y;
                flat.Add(new PdfReal(x));
                flat.Add(new PdfReal(y));
            }

            Dictionary<string, PdfObject> extra = new Dictionary<string, PdfObject> { ["Vertices"] = flat };
            ContentStreamBuilder builder = new ContentStreamBuilder();
            AppearanceColors.ApplyStroke(builder, options.Color ?? RedColor);
            builder.SetLineWidth(lineWidth);
            builder.MoveTo(vertices[0].X, vertices[0].Y);
            for (int i = 1; i < vertices.Count; i++)
            {
                builder.LineTo(vertices[i].X, vertices[i].Y);
            }

            builder.Stroke();
            (double Left, double Bottom, double Right, double Top) box = Bbox(vertices, padding);
            return (extra, builder.ToBytes(), box);
        });
    }

    /// <summary>
    /// Adds an Ink (freehand, possibly multi-stroke) annotation; each stroke is
    /// a sequence of <c>(x, y)</c> points.
    /// </summary>
    public static byte[] AddInk(ReadOnlyMemory<byte> original, int pageIndex, IReadOnlyList<IReadOnlyList<(double X, double Y)>> strokes, ShapeOptions options = null)
    {
        ArgumentNullException.ThrowIfNull(strokes);
        options ??= new ShapeOptions();
        // Input counts as empty when there are no strokes or when every stroke is empty. This also
        // guarantees that at least one point reaches Bbox later.
        if (strokes.Count == 0 || strokes.All(static s => s.Count == 0))
        {
            return original.ToArray();
        }

        // A single non-finite coordinate in any stroke rejects the whole annotation, not just that
        // stroke.
        if (!strokes.All(AllFiniteVertices) || !IsFinite(options.BorderWidth))
        {
            return original.ToArray();
        }

        return BuildAndAppendGeometry("Ink", original, pageIndex, options, supportsInterior: false, null, () =>
        {
            double lineWidth = options.BorderWidth;
            double padding = lineWidth / 2.0;
            PdfArray inkList = new PdfArray();
            // allPoints gathers the points of every stroke so that one bounding box covers the
            // whole drawing.
            List<(double X, double Y)> allPoints = new List<(double X, double Y)>();
            ContentStreamBuilder builder = new ContentStreamBuilder();
            AppearanceColors.ApplyStroke(builder, options.Color ?? RedColor);
            builder.SetLineWidth(lineWidth);
            foreach (IReadOnlyList<(double X, double Y)> stroke in strokes)
            {
                // Empty strokes inside a non-empty list are skipped. They add no /InkList entry
                // and no path, since stroke[0] would not exist.
                if (stroke.Count == 0)
                {
                    continue;
                }

                PdfArray array = new PdfArray();
                foreach ((double X, double Y) point in stroke)
                {
                    double x = point.X;
                    double y = point.Y;
                    array.Add(new PdfReal(x));
                    array.Add(new PdfReal(y));
                    allPoints.Add((x, y));
                }

                // Each stroke becomes its own flat sub-array in /InkList and its own stroked path,
                // so separate strokes are never joined by connecting segments.
                inkList.Add(array);
                builder.MoveTo(stroke[0].X, stroke[0].Y);
                for (int i = 1; i < stroke.Count; i++)
                {
                    builder.LineTo(stroke[i].X, stroke[i].Y);
                }

                builder.Stroke();
            }

            Dictionary<string, PdfObject> extra = new Dictionary<string, PdfObject> { ["InkList"] = inkList };
            (double, double, double, double) box = Bbox(allPoints, padding);
            return (extra, builder.ToBytes(), box);
        });
    }

    /// <summary>
    /// Draws an arrow head at a line endpoint: two wings rotated by ±0.4636 rad
    /// from the line direction. An open arrow is stroked as two wing lines; any
    /// other ending is a filled and stroked triangle.
    /// </summary>
    private static void DrawArrow(ContentStreamBuilder builder, double tipX, double tipY, double dirX, double dirY, LineEnding ending, double arrowLength, IReadOnlyList<double> color)
    {
        // None draws nothing and OpenArrow draws two wing strokes. Every other LineEnding value
        // falls to the filled-triangle branch.
        if (ending == LineEnding.None)
        {
            return;
        }

        const double WingAngle = 0.4636;
        // cos(0.4636) ≈ 0.894 and sin(0.4636) ≈ 0.447.
        double cos = Math.Cos(WingAngle);
        double sin = Math.Sin(WingAngle);
        // Each wing is the tip moved back by arrowLength along the direction rotated one way
        // (wing) or the other (otherWing). Example: tip (100,0), direction (1,0) and length 11
        // give wing (90.16,-4.92) and otherWing (90.16,4.92).
        double wingX = tipX - (arrowLength * ((dirX * cos) - (dirY * sin)));
        double wingY = tipY - (arrowLength * ((dirX * sin) + (dirY * cos)));
        double otherWingX = tipX - (arrowLength * ((dirX * cos) + (dirY * sin)));
        double otherWingY = tipY - (arrowLength * ((-dirX * sin) + (dirY * cos)));
        if (ending == LineEnding.OpenArrow)
        {
            builder.MoveTo(wingX, wingY).LineTo(tipX, tipY).LineTo(otherWingX, otherWingY).Stroke();
        }
        else
        {
            // The fill colour is set to the line colour, so a filled head matches the shaft. That
            // fill setting stays in the content stream for the end head drawn next.
            AppearanceColors.ApplyFill(builder, color);
            // The triangle runs tip, wing, other wing and closes back to the tip. It is filled and
            // then stroked, so its outline takes the current line width.
            builder.MoveTo(tipX, tipY).LineTo(wingX, wingY).LineTo(otherWingX, otherWingY).ClosePath().FillThenStroke();
        }
    }

    /// <summary>
    /// The axis-aligned bounding box of <paramref name="points"/> inflated by
    /// <paramref name="padding"/> on all sides.
    /// </summary>
    private static (double Left, double Bottom, double Right, double Top) Bbox(IReadOnlyList<(double X, double Y)> points, double padding)
    {
        // An empty list gives a zero box. The public methods here already turn away empty input,
        // so they never reach this branch with no points.
        if (points.Count == 0)
        {
            return (0, 0, 0, 0);
        }

        // Four passes over the points; the padding moves both minimums down and both maximums up.
        // Example: (0,0),(10,0),(5,8) with padding 1 give (-1,-1,11,9).
        double minX = points.Min(static p => p.X) - padding;
        double minY = points.Min(static p => p.Y) - padding;
        double maxX = points.Max(static p => p.X) + padding;
        double maxY = points.Max(static p => p.Y) + padding;
        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Resolves the page, asks <paramref name="build"/> for the shape-specific
    /// dictionary entries + content + <c>/Rect</c>, then assembles the annotation,
    /// its appearance and the updated page and appends them as an incremental update.
    /// An unloadable or encrypted document (<c>Encrypt</c> trailer entry), an
    /// out-of-range page or a page that is not a dictionary all degrade to the
    /// original bytes.
    /// </summary>
    private static byte[] BuildAndAppendGeometry(string subtype, ReadOnlyMemory<byte> original, int pageIndex, ShapeOptions options, bool supportsInterior, MeasureScale measure, Func<(Dictionary<string, PdfObject> ExtraEntries, byte[] ContentBytes, (double Left, double Bottom, double Right, double Top) Box)> build)
    {
        // Any status other than success, a null document, or an /Encrypt entry in the trailer
        // returns a fresh copy of the input.
        PdfLoadResult result = PdfDocument.Load(original);
        if (result.Status != PdfLoadStatus.Success || result.Document is null || result.Document.Trailer.ContainsKey("Encrypt"))
        {
            return original.ToArray();
        }

        PdfDocument document = result.Document;
        ObjectResolver resolver = document.Resolver;
        // pageIndex is zero-based into the page list from EnumeratePages; negative or too-large
        // values return an unchanged copy.
        IReadOnlyList<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, document.Catalog);
        if (pageIndex < 0 || pageIndex >= pages.Count)
        {
            return original.ToArray();
        }

        PdfObjectId pageId = pages[pageIndex];
        if (resolver.GetObject(pageId) is not PdfDictionary page)
        {
            return original.ToArray();
        }

        (Dictionary<string, PdfObject> extra, byte[] contentBytes, (double Left, double Bottom, double Right, double Top) box) = build();
        // The callback has run only after every check passed. New objects take the next two
        // numbers: if nextNumber is 42, the annotation is object 42 and its appearance is 43, both
        // generation 0.
        int nextNumber = PageEditing.NextObjectNumber(document, resolver);
        PdfObjectId annotId = new PdfObjectId(nextNumber, 0);
        PdfObjectId apId = new PdfObjectId(nextNumber + 1, 0);
        PdfDictionary annot = new PdfDictionary
        {
            ["Type"] = new PdfName("Annot"),
            ["Subtype"] = new PdfName(subtype),
            ["Rect"] = new PdfArray { new PdfReal(box.Left), new PdfReal(box.Bottom), new PdfReal(box.Right), new PdfReal(box.Top) }
        };
        // Shape-specific entries are written over the base dictionary, so an entry named Type,
        // Subtype or Rect in extra would replace those values.
        foreach (KeyValuePair<string, PdfObject> kv in extra)
        {
            annot[kv.Key] = kv.Value;
        }

        // /Contents is written only when text was given; an empty string still produces an entry.
        if (options.Contents != null)
        {
            annot["Contents"] = new PdfString(PdfText.EncodeString(options.Contents));
        }

        // The common markup fields get the same red default as the appearance. The creation time
        // falls back to the current UTC time when none is set.
        MarkupAnnotationWriter.EnrichCommon(annot, pageId, options.Author, options.Subject, options.Color ?? RedColor, options.Opacity, options.Created ?? DateTimeOffset.UtcNow, options.ReplyToNumber, options.RichContents, options.State, options.StateModel);
        // /IC is written only when the subtype allows an interior and a colour exists. Its
        // components are copied in order as reals.
        if (supportsInterior)
        {
            IReadOnlyList<double> interior = options.InteriorColor;
            if (interior != null)
            {
                PdfArray arr = new PdfArray();
                foreach (double c in interior)
                {
                    arr.Add(new PdfReal(c));
                }

                annot["IC"] = arr;
            }
        }

        if (measure != null)
        {
            annot["Measure"] = BuildMeasureDictionary(measure);
        }

        // The border style is /S /S (solid) with the same width that drew the appearance. /AP /N
        // refers to object apId, which is written in this same update.
        annot["BS"] = new PdfDictionary { ["W"] = new PdfReal(options.BorderWidth), ["S"] = new PdfName("S") };
        annot["AP"] = new PdfDictionary { ["N"] = new PdfReference(apId.Number, apId.Generation) };

        // The form uses the same box as /Rect, so the appearance and the annotation rectangle
        // agree.
        PdfStream appearance = AnnotationAppearance.BuildFormXObject(contentBytes, box.Left, box.Bottom, box.Right, box.Top, null);
        // The page is edited through the dictionary returned by PageEditing.Copy.
        // AppendAnnotation, given the resolver, adds the new annotation reference to it.
        PdfDictionary pageCopy = PageEditing.Copy(page);
        PageEditing.AppendAnnotation(resolver, pageCopy, new PdfReference(annotId.Number, 0));
        // The update carries three objects: the new annotation, its appearance and the page under
        // its existing id. The page object is therefore replaced rather than added, and the
        // existing trailer is passed along for the append.
        List<IncrementalWriter.PdfUpdate> updates = new List<IncrementalWriter.PdfUpdate>
        {
            new IncrementalWriter.PdfUpdate(annotId, annot),
            new IncrementalWriter.PdfUpdate(apId, appearance),
            new IncrementalWriter.PdfUpdate(pageId, pageCopy)
        };
        return IncrementalWriter.AppendUpdate(original, updates, document.Trailer);
    }

    /// <summary>
    /// Builds the PDF 1.7 <c>/Measure</c> dictionary (ISO 32000-1 §12.9.2) for a
    /// scale/ratio: <c>/R</c> the displayed ratio, <c>/X</c> and <c>/D</c> the
    /// distance number format (factor <c>C</c>) and <c>/A</c> the area number
    /// format (factor <c>C²</c>).
    /// </summary>
    private static PdfDictionary BuildMeasureDictionary(MeasureScale scale)
    {
        // The distance format uses factor C. The area format appends "2" to the unit label and
        // squares the factor, so unit "m" with 0.5 real units per drawing unit gives "m2" with C
        // 0.25.
        PdfDictionary distanceNumberFormat = fmk(scale.Unit, scale.RealUnitsPerDrawingUnit);
        PdfDictionary areaNumberFormat = fmk(scale.Unit + "2", scale.RealUnitsPerDrawingUnit * scale.RealUnitsPerDrawingUnit);
        // /Subtype /RL selects a rectilinear measure, and /R stores DisplayRatio as a text string.
        return new PdfDictionary
        {
            ["Type"] = new PdfName("Measure"),
            ["Subtype"] = new PdfName("RL"),
            ["R"] = new PdfString(PdfText.EncodeString(scale.DisplayRatio)),
            ["X"] = new PdfArray { fmk(scale.Unit, scale.RealUnitsPerDrawingUnit) },
            ["D"] = new PdfArray { distanceNumberFormat },
            ["A"] = new PdfArray { areaNumberFormat }
        };
    }

    /// <summary>
    /// Whether <paramref name="value"/> is a real number (not NaN/±Infinity).
    /// </summary>
    private static bool IsFinite(double value) => !Double.IsNaN(value) && !Double.IsInfinity(value);

    /// <summary>
    /// Whether <em>every</em> of <paramref name="values"/> is finite — used to
    /// reject NaN/Infinity coordinates at the public annotation boundary.
    /// </summary>
    private static bool AllFinite(params double[] values)
    {
        // Returns false at the first non-finite value; an empty argument list counts as all
        // finite.
        foreach (double value in values)
        {
            if (!IsFinite(value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether every point in <paramref name="vertices"/> has finite coordinates
    /// (see <see cref="AllFinite"/>).
    /// </summary>
    private static bool AllFiniteVertices(IReadOnlyList<(double X, double Y)> vertices)
    {
        // An empty vertex list passes this check, which is why the callers test for emptiness
        // separately.
        foreach ((double x, double y) in vertices)
        {
            if (!IsFinite(x) || !IsFinite(y))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The shared three-component default colour, full in the first channel and zero in the others,
    /// used wherever options.Color is null.
    /// </summary>
    private static readonly double[] RedColor = [1, 0, 0];

    /// <summary>
    /// The PDF 1.7 §12.9.3 <c>/NumberFormat</c> dictionary for a measurement
    /// unit: <c>/U</c> label, <c>/C</c> conversion factor, decimal format
    /// (<c>/F /D</c>), displayed to two decimal places (<c>/D 100</c>).
    /// </summary>
    internal static PdfDictionary fmk(string unitLabel, double factor)
    {
        // Example: fmk("m", 0.5) yields /U (m), /C 0.5, /F /D and /D 100.
        return new PdfDictionary
        {
            ["Type"] = new PdfName("NumberFormat"),
            ["U"] = new PdfString(PdfText.EncodeString(unitLabel)),
            ["C"] = new PdfReal(factor),
            ["F"] = new PdfName("D"),
            ["D"] = new PdfInteger(100)
        };
    }
}
