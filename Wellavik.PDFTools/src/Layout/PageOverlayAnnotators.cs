/*
 * Builds note, text-markup, free-text and redaction annotations for one page. Each public method
 * draws the annotation's appearance with a ContentStreamBuilder in page coordinates and collects
 * its subtype-specific entries in an extra dictionary. It then passes both to
 * OverlayAnnotation.Append. Append loads the document and takes two consecutive object numbers for
 * the annotation and its appearance stream. It fills in Rect, the extra entries, Contents and the
 * shared markup entries, then writes the annotation, its appearance and an amended copy of the
 * page. Where an option record leaves Color null, each kind falls back to its own default colour,
 * and that colour is used both for drawing and for /C.
 */
using AlnoTo.Fonts;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;
using Wellavik.PDFTools.Annotations;

namespace Wellavik.PDFTools.Layout;

// the annotation writers the page overlay uses for notes, text markup, free text and redaction marks. like the shape
// annotations each appends the annotation, its normal appearance and the page as an incremental update; an
// unloadable or encrypted document, a page out of range or a page that is not a dictionary gives the input back.

/// <summary>Options of a note (Text) annotation: colour, icon name, open state, author, icon size and the markup entries.</summary>
internal sealed record NoteOptions(
    IReadOnlyList<double>? Color = null,
    string IconName = "Note",
    bool Open = false,
    string? Author = null,
    double Size = 20d,
    string? Subject = null,
    double? Opacity = null,
    DateTimeOffset? Created = null,
    int? ReplyToNumber = null,
    string? RichContents = null,
    string? State = null,
    string? StateModel = null);

/// <summary>Options of the text markup annotations (Highlight, Underline, StrikeOut, Squiggly).</summary>
internal sealed record TextMarkupOptions(
    IReadOnlyList<double>? Color = null,
    string? Contents = null,
    string? Author = null,
    string? Subject = null,
    double? Opacity = null,
    DateTimeOffset? Created = null,
    int? ReplyToNumber = null,
    string? RichContents = null,
    string? State = null,
    string? StateModel = null);

/// <summary>
/// Options of a FreeText annotation: font size and standard font, text colour, alignment (/Q: 0 left, 1 centre,
/// 2 right), border and background colour, border width, the markup entries, callout line and intent.
/// </summary>
internal sealed record FreeTextOptions(
    double FontSize = 12d,
    StandardFont Font = default,
    IReadOnlyList<double>? Color = null,
    int Alignment = 0,
    IReadOnlyList<double>? BorderColor = null,
    IReadOnlyList<double>? BackgroundColor = null,
    double BorderWidth = 0d,
    string? Author = null,
    string? Subject = null,
    double? Opacity = null,
    DateTimeOffset? Created = null,
    int? ReplyToNumber = null,
    IReadOnlyList<double>? CalloutLine = null,
    string? Intent = null,
    string? RichContents = null,
    string? State = null,
    string? StateModel = null);

/// <summary>Options of a Redact annotation: overlay text, fill colour after applying (/IC), outline colour and the markup entries.</summary>
internal sealed record RedactOptions(
    string? OverlayText = null,
    IReadOnlyList<double>? InteriorColor = null,
    IReadOnlyList<double>? Color = null,
    string? Contents = null,
    string? Author = null,
    string? Subject = null,
    double? Opacity = null,
    DateTimeOffset? Created = null,
    int? ReplyToNumber = null);

/// <summary>Note (Text) annotations.</summary>
internal static class PdfNoteAnnotator
{
    /// <summary>
    /// Default fill of the note icon, also passed on as the annotation colour when options.Color is
    /// null.
    /// </summary>
    private static readonly IReadOnlyList<double> Yellow = [1d, 0.82, 0d];

    /// <summary>Adds a note icon whose lower left corner is (x, y).</summary>
    public static byte[] AddNote(ReadOnlyMemory<byte> original, int pageIndex, double x, double y, string contents,
        NoteOptions options)
    {
        // A zero, negative or NaN size fails the test and falls back to 20 points.
        double size = options.Size > 0 ? options.Size : 20d;
        IReadOnlyList<double> color = options.Color ?? Yellow;
        // The icon is a size × size square: x=100, y=200 and size 20 give (100, 200, 120, 220).
        var box = (x, y, x + size, y + size);
        ContentStreamBuilder b = new();
        b.SetLineWidth(1);
        AppearanceColors.ApplyFill(b, color);
        b.SetStrokeGray(0);
        // The sheet is inset by half a point so the 1-point outline stays inside the box: with the
        // numbers above it spans 100.5 to 119.5.
        b.Rectangle(x + 0.5, y + 0.5, size - 1, size - 1).FillThenStroke();
        // three text lines on the sheet
        for (int i = 1; i <= 3; i++)
        {
            // Lines sit at a quarter, half and three quarters of the height, so size 20 puts them
            // at y+5, y+10 and y+15, each running from a fifth to four fifths of the width.
            double ly = y + size * i / 4;
            b.MoveTo(x + size / 5, ly).LineTo(x + size * 4 / 5, ly);
        }
        // A single Stroke paints all three line subpaths built in the loop.
        b.Stroke();
        // Name selects the icon shown for the note and Open whether it starts open.
        var extra = new Dictionary<string, PdfObject>
        {
            ["Name"] = new PdfName(options.IconName),
            ["Open"] = options.Open ? PdfBoolean.True : PdfBoolean.False,
        };
        // The appearance draws no text, so no resources are passed.
        return OverlayAnnotation.Append(original, pageIndex, "Text", box, extra, b.ToBytes(), null, contents,
            options.Author, options.Subject, color, options.Opacity, options.Created, options.ReplyToNumber,
            options.RichContents, options.State, options.StateModel);
    }
}

/// <summary>Text markup annotations over one or more regions (one quad per region).</summary>
internal static class PdfTextMarkupAnnotator
{
    /// <summary>
    /// The four entry points differ only in subtype and default colour: yellow, blue, red and
    /// green.
    /// </summary>
    public static byte[] AddHighlight(ReadOnlyMemory<byte> original, int pageIndex,
        IReadOnlyList<(double X0, double Y0, double X1, double Y1)> regions, TextMarkupOptions options)
        => Add("Highlight", [1d, 1d, 0d], original, pageIndex, regions, options);

    public static byte[] AddUnderline(ReadOnlyMemory<byte> original, int pageIndex,
        IReadOnlyList<(double X0, double Y0, double X1, double Y1)> regions, TextMarkupOptions options)
        => Add("Underline", [0d, 0d, 1d], original, pageIndex, regions, options);

    public static byte[] AddStrikeOut(ReadOnlyMemory<byte> original, int pageIndex,
        IReadOnlyList<(double X0, double Y0, double X1, double Y1)> regions, TextMarkupOptions options)
        => Add("StrikeOut", [1d, 0d, 0d], original, pageIndex, regions, options);

    public static byte[] AddSquiggly(ReadOnlyMemory<byte> original, int pageIndex,
        IReadOnlyList<(double X0, double Y0, double X1, double Y1)> regions, TextMarkupOptions options)
        => Add("Squiggly", [0d, 0.6, 0d], original, pageIndex, regions, options);

    private static byte[] Add(string subtype, IReadOnlyList<double> defaultColor, ReadOnlyMemory<byte> original,
        int pageIndex, IReadOnlyList<(double X0, double Y0, double X1, double Y1)> regions, TextMarkupOptions options)
    {
        // With no regions the input comes back as a copy; this also keeps the Min and Max calls
        // below from running on an empty list, where they would throw.
        if (regions.Count == 0)
        {
            return original.ToArray();
        }
        IReadOnlyList<double> color = options.Color ?? defaultColor;
        PdfArray quads = new();
        ContentStreamBuilder b = new();
        // Highlight is painted as filled rectangles and the other kinds as stroked lines, so only
        // one colour operator is set, once, before the loop covers every region.
        if (subtype == "Highlight")
            AppearanceColors.ApplyFill(b, color);
        else
            AppearanceColors.ApplyStroke(b, color);
        // Each region adds eight numbers to QuadPoints and draws its own mark, so quads and drawn
        // marks stay in the same order.
        foreach ((double x0, double y0, double x1, double y1) in regions)
        {
            // QuadPoints order: upper left, upper right, lower left, lower right.
            foreach (double v in new[] { x0, y1, x1, y1, x0, y0, x1, y0 })
                quads.Add(new PdfReal(v));
            // The region height sets the line weight: h=14 gives width 1 and an underline 1 point
            // above y0, while any h of 7 or less hits the 0.5 minimum.
            double h = y1 - y0;
            switch (subtype)
            {
                case "Highlight":
                    b.Rectangle(x0, y0, x1 - x0, h).Fill();
                    break;
                case "Underline":
                    b.SetLineWidth(Math.Max(0.5, h / 14));
                    b.MoveTo(x0, y0 + h / 14).LineTo(x1, y0 + h / 14).Stroke();
                    break;
                case "StrikeOut":
                    b.SetLineWidth(Math.Max(0.5, h / 14));
                    b.MoveTo(x0, y0 + h / 2).LineTo(x1, y0 + h / 2).Stroke();
                    break;
                default:
                    // a zigzag along the bottom of the region, one wave per quarter of its height
                    double step = Math.Max(1, h / 4);
                    b.SetLineWidth(Math.Max(0.5, h / 20));
                    b.MoveTo(x0, y0);
                    bool up = true;
                    // Running until x1 + step lets the last segment end exactly on x1 through
                    // Math.Min. With x1=11 the final point is (11, 0).
                    for (double x = x0 + step; x < x1 + step; x += step, up = !up)
                        b.LineTo(Math.Min(x, x1), y0 + (up ? step : 0));
                    b.Stroke();
                    break;
            }
        }
        // Rect is the bounding box of all regions, with each coordinate's minimum or maximum taken
        // separately.
        var box = (regions.Min(r => r.X0), regions.Min(r => r.Y0), regions.Max(r => r.X1), regions.Max(r => r.Y1));
        var extra = new Dictionary<string, PdfObject> { ["QuadPoints"] = quads };
        return OverlayAnnotation.Append(original, pageIndex, subtype, box, extra, b.ToBytes(), null, options.Contents,
            options.Author, options.Subject, color, options.Opacity, options.Created, options.ReplyToNumber,
            options.RichContents, options.State, options.StateModel);
    }
}

/// <summary>FreeText annotations: text written straight onto the page in a box.</summary>
internal static class PdfFreeTextAnnotator
{
    public static byte[] AddFreeText(ReadOnlyMemory<byte> original, int pageIndex, double x0, double y0, double x1,
        double y1, string text, FreeTextOptions options)
    {
        // A zero, negative or NaN font size falls back to 12.
        double size = options.FontSize > 0 ? options.FontSize : 12d;
        // Without a colour the text uses a one-component colour of 0, which also becomes /C and
        // the default border colour.
        IReadOnlyList<double> color = options.Color ?? [0d];
        string fontName = Standard14Fonts.BaseFontName(options.Font);
        ContentStreamBuilder b = new();
        // The background is painted first so the border and text land on top of it.
        if (options.BackgroundColor is { Count: > 0 } background)
        {
            AppearanceColors.ApplyFill(b, background);
            b.Rectangle(x0, y0, x1 - x0, y1 - y0).Fill();
        }
        if (options.BorderWidth > 0)
        {
            // The border is inset by half its width so the stroke stays inside the box: width 2 on
            // a box from 0 to 100 strokes a rectangle from 1 to 99.
            double inset = options.BorderWidth / 2;
            b.SetLineWidth(options.BorderWidth);
            AppearanceColors.ApplyStroke(b, options.BorderColor ?? color);
            b.Rectangle(x0 + inset, y0 + inset, x1 - x0 - options.BorderWidth, y1 - y0 - options.BorderWidth).Stroke();
        }
        AppearanceColors.ApplyFill(b, color);
        // F1 must match the key in the resources dictionary below and the name in /DA.
        b.BeginText().SetFont("F1", size);
        // The first baseline is 2 points plus one font size below the top: y1=700 and size 12 give
        // 686, and each later line is 14.4 lower.
        double baseline = y1 - 2 - size;
        // CRLF is folded to LF first so that splitting on '\n' leaves no '\r' at line ends.
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            double width = Standard14Fonts.Measure(options.Font, line, size);
            // For a box from 100 to 300 and a line width of 50, alignment 1 gives x=175, 2 gives
            // 248 and anything else 102; /Q is still written with the value as given.
            double x = options.Alignment switch
            {
                1 => x0 + (x1 - x0 - width) / 2,
                2 => x1 - 2 - width,
                _ => x0 + 2,
            };
            b.SetTextMatrix(1, 0, 0, 1, x, baseline).ShowText(line);
            baseline -= size * 1.2;
        }
        b.EndText();
        // The appearance's font is an inline Type1 standard font with WinAnsiEncoding, named by
        // the same font option that was used for measuring.
        PdfDictionary resources = new()
        {
            ["Font"] = new PdfDictionary
            {
                ["F1"] = new PdfDictionary
                {
                    ["Type"] = new PdfName("Font"),
                    ["Subtype"] = new PdfName("Type1"),
                    ["BaseFont"] = new PdfName(fontName),
                    ["Encoding"] = new PdfName("WinAnsiEncoding"),
                },
            },
        };
        // The size is formatted with the invariant culture so the decimal separator is always a
        // dot: 10.5 becomes "/F1 10.5 Tf".
        var extra = new Dictionary<string, PdfObject>
        {
            ["DA"] = new PdfString(PdfText.EncodeString($"/F1 {size.ToString(System.Globalization.CultureInfo.InvariantCulture)} Tf")),
            ["Q"] = new PdfInteger(options.Alignment),
        };
        // CL is written only for a non-empty list, and its numbers are copied unchanged.
        if (options.CalloutLine is { Count: > 0 } callout)
        {
            PdfArray cl = new();
            foreach (double v in callout) cl.Add(new PdfReal(v));
            extra["CL"] = cl;
        }
        if (!string.IsNullOrEmpty(options.Intent))
        {
            extra["IT"] = new PdfName(options.Intent);
        }
        // The full text also becomes /Contents, and the font resources go with the appearance.
        return OverlayAnnotation.Append(original, pageIndex, "FreeText", (x0, y0, x1, y1), extra, b.ToBytes(),
            resources, text, options.Author, options.Subject, color, options.Opacity, options.Created,
            options.ReplyToNumber, options.RichContents, options.State, options.StateModel);
    }
}

/// <summary>Redact annotations: marks areas for later redaction without removing anything yet.</summary>
internal static class PdfRedactAnnotator
{
    /// <summary>
    /// Default outline colour of redaction marks, also used as /C.
    /// </summary>
    private static readonly IReadOnlyList<double> Red = [1d, 0d, 0d];

    public static byte[] AddRedactMarkup(ReadOnlyMemory<byte> original, int pageIndex,
        IReadOnlyList<(double X0, double Y0, double X1, double Y1)> regions, RedactOptions options)
    {
        // This has the same empty-region guard as the text markup, for the same reason.
        if (regions.Count == 0)
        {
            return original.ToArray();
        }
        IReadOnlyList<double> color = options.Color ?? Red;
        PdfArray quads = new();
        ContentStreamBuilder b = new();
        // Outlines are 1 point wide and inset by half a point: a region from 10 to 30 strokes a
        // rectangle from 10.5 to 29.5.
        b.SetLineWidth(1);
        AppearanceColors.ApplyStroke(b, color);
        foreach ((double x0, double y0, double x1, double y1) in regions)
        {
            // QuadPoints follow the same corner order as the text markup quads.
            foreach (double v in new[] { x0, y1, x1, y1, x0, y0, x1, y0 })
                quads.Add(new PdfReal(v));
            b.Rectangle(x0 + 0.5, y0 + 0.5, x1 - x0 - 1, y1 - y0 - 1).Stroke();
        }
        var box = (regions.Min(r => r.X0), regions.Min(r => r.Y0), regions.Max(r => r.X1), regions.Max(r => r.Y1));
        var extra = new Dictionary<string, PdfObject> { ["QuadPoints"] = quads };
        // IC is written only for a non-empty list; Append itself never reads it.
        if (options.InteriorColor is { Count: > 0 } interior)
        {
            PdfArray ic = new();
            foreach (double v in interior) ic.Add(new PdfReal(v));
            extra["IC"] = ic;
        }
        // Only null is skipped, so an empty string is still written as OverlayText.
        if (options.OverlayText is not null)
        {
            extra["OverlayText"] = new PdfString(PdfText.EncodeString(options.OverlayText));
        }
        // Redaction marks carry no rich contents, state or state model.
        return OverlayAnnotation.Append(original, pageIndex, "Redact", box, extra, b.ToBytes(), null,
            options.Contents, options.Author, options.Subject, color, options.Opacity, options.Created,
            options.ReplyToNumber, null, null, null);
    }
}

internal static class OverlayAnnotation
{
    /// <summary>
    /// Appends the annotation (next free object number), its appearance (the number after) and the page with the
    /// annotation added, as the shape annotations do.
    /// </summary>
    public static byte[] Append(ReadOnlyMemory<byte> original, int pageIndex, string subtype,
        (double Left, double Bottom, double Right, double Top) box, Dictionary<string, PdfObject> extra,
        byte[] content, PdfDictionary? resources, string? contents, string? author, string? subject,
        IReadOnlyList<double> color, double? opacity, DateTimeOffset? created, int? replyToNumber,
        string? richContents, string? state, string? stateModel)
    {
        PdfLoadResult result = PdfDocument.Load(original);
        if (result.Status != PdfLoadStatus.Success || result.Document is null || result.Document.Trailer.ContainsKey("Encrypt"))
        {
            return original.ToArray();
        }
        PdfDocument document = result.Document;
        ObjectResolver resolver = document.Resolver;
        IReadOnlyList<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, document.Catalog);
        // The index is checked before pages is indexed, and the referenced object must resolve to
        // a dictionary.
        if (pageIndex < 0 || pageIndex >= pages.Count || resolver.GetObject(pages[pageIndex]) is not PdfDictionary page)
        {
            return original.ToArray();
        }
        PdfObjectId pageId = pages[pageIndex];
        // The annotation takes nextNumber and its appearance stream nextNumber + 1, so both must
        // be free.
        int nextNumber = PageEditing.NextObjectNumber(document, resolver);
        PdfObjectId annotId = new(nextNumber, 0);
        PdfObjectId apId = new(nextNumber + 1, 0);
        PdfDictionary annot = new()
        {
            ["Type"] = new PdfName("Annot"),
            ["Subtype"] = new PdfName(subtype),
            ["Rect"] = new PdfArray { new PdfReal(box.Left), new PdfReal(box.Bottom), new PdfReal(box.Right), new PdfReal(box.Top) },
        };
        // Extra entries are copied after Type, Subtype and Rect and can overwrite them. Contents
        // and the common entries written afterwards overwrite any extra key with the same name.
        foreach (KeyValuePair<string, PdfObject> kv in extra)
        {
            annot[kv.Key] = kv.Value;
        }
        // Null leaves out /Contents, but an empty string is still written.
        if (contents != null)
        {
            annot["Contents"] = new PdfString(PdfText.EncodeString(contents));
        }
        // Without a Created value the current UTC time is used, so two runs on the same input give
        // different bytes.
        MarkupAnnotationWriter.EnrichCommon(annot, pageId, author, subject, color, opacity,
            created ?? DateTimeOffset.UtcNow, replyToNumber, richContents, state, stateModel);
        // The normal appearance is a reference to apId, which is written in the same update.
        annot["AP"] = new PdfDictionary { ["N"] = new PdfReference(apId.Number, apId.Generation) };
        // The appearance content was drawn in the same page coordinates as the box passed here.
        PdfStream appearance = AnnotationAppearance.BuildFormXObject(content, box.Left, box.Bottom, box.Right, box.Top, resources);
        // The copy, not the loaded page, gets the annotation reference and is written under the
        // original page id.
        PdfDictionary pageCopy = PageEditing.Copy(page);
        PageEditing.AppendAnnotation(resolver, pageCopy, new PdfReference(annotId.Number, 0));
        List<IncrementalWriter.PdfUpdate> updates =
        [
            new IncrementalWriter.PdfUpdate(annotId, annot),
            new IncrementalWriter.PdfUpdate(apId, appearance),
            new IncrementalWriter.PdfUpdate(pageId, pageCopy),
        ];
        // The three new or replaced objects are handed with the existing trailer to the
        // incremental writer, whose bytes are returned.
        return IncrementalWriter.AppendUpdate(original, updates, document.Trailer);
    }
}
