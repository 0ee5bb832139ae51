/*
 * Reads a .pptx package through PptxReader and builds a LayoutDocument with one page per slide.
 * Each shape goes through a recursive dispatch that handles groups, charts, SmartArt fallback
 * text, pictures, tables and DrawingML shapes, flipping y from a top-left origin to a bottom-left
 * origin. Slide extras (notes, comments, hidden flag, transition and timing XML, background,
 * layout index) are copied onto pages, and theme, sections and layouts onto the document, so they
 * survive a later export. Images are deduplicated by SHA-256 through one dictionary shared by all
 * slides of a call, and the raw zip is reopened separately to copy pass-through parts. Problems
 * that stop content from converting are added to the report.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using AlnoTo.Fonts;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Office.DrawingMl;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>Result of converting a .pptx presentation to a .kdoc document.</summary>
/// <param name="Kdoc">The resulting KDOC document (layout + embedded style catalogs).</param>
/// <param name="Report">Report of features that could not be converted.</param>
public sealed record PptxToKdocResult(KdocDocument Kdoc, PptxKdocReport Report);

/// <summary>Converts the logical content of a .pptx presentation into a .kdoc document.
/// One slide becomes one page whose <see cref="LayoutPage.Size"/> equals the slide size. Shape
/// transforms are converted from points with a top-left origin into KDOC's bottom-left origin.
/// Unsupported features are reported instead of being silently dropped.
/// </summary>
public static class PptxToKdoc
{
    /// <summary>Package parts copied verbatim into <c>OriginalParts</c> so a .kdoc round-trip back
    /// to .pptx keeps them.</summary>
    private static readonly string[] PassThroughPartPaths =
    [
        "[Content_Types].xml",
    ];

    /// <summary>Shared empty result for packages that hold none of the pass-through parts or cannot
    /// be read.</summary>
    private static readonly IReadOnlyDictionary<string, ReadOnlyMemory<byte>> EmptyOriginalParts =
        new Dictionary<string, ReadOnlyMemory<byte>>();

    /// <summary>Converts an in-memory .pptx presentation to a .kdoc document. A package that is not a valid
    /// zip (truncated download, corrupt file) still yields a KDOC document: the report carries the
    /// failure and the page model is empty rather than throwing.
    /// </summary>
    public static PptxToKdocResult Convert(ReadOnlyMemory<byte> pptx)
    {
        // The report is shared by every shape conversion below and is returned even when the
        // package cannot be read.
        PptxKdocReport report = new();
        PptxPresentation presentation;
        try
        {
            presentation = PptxReader.Read(pptx);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            report.Add(
                PptxKdocFindingSeverity.Warning,
                "", "PPTX could not be read: " + ex.Message);
            // The failure result has no pages, theme, sections or original parts.
            return new PptxToKdocResult(
                new KdocDocument(
                    new LayoutDocument(), styles: null, objectStyles: null, tableStyles: null),
                report);
        }

        LayoutDocument layout = new();
        // A missing or non-positive slide size falls back to a 960 by 540 point page, a 16:9
        // ratio.
        double slideWidth = presentation.SlideWidthPt > 0 ? presentation.SlideWidthPt : 960d;
        double slideHeight = presentation.SlideHeightPt > 0 ? presentation.SlideHeightPt : 540d;

        // Shared across all slides so the same image bytes on different slides get one logical
        // media path.
        Dictionary<string, string> imageIdsByHash = new(StringComparer.Ordinal);
        foreach (PptxSlide pptxSlide in presentation.Slides)
        {
            // Every page gets the same presentation-wide size; there is no per-slide size.
            LayoutPage page = layout.AddPage(PageSize.Custom(slideWidth, slideHeight));
            foreach (PptxShape shape in pptxSlide.Shapes)
            {
                AddShape(page, shape, slideHeight, report, imageIdsByHash);
            }

            var notes = pptxSlide.Notes;
            // An empty notes string counts as no notes.
            var hasNotes = notes is not null && notes.Length > 0;
            var hasComments = pptxSlide.Comments.Count > 0;
            // PptxInfo is attached only when something differs from the defaults, so a visible
            // slide on layout 0 with no notes, comments, transition, timing or background carries
            // no slide info.
            var hasNonDefaultInfo = pptxSlide.Hidden || pptxSlide.TransitionXml is not null
                || pptxSlide.TimingXml is not null || pptxSlide.BackgroundFillHex is not null || hasComments
                || pptxSlide.LayoutIndex > 0;
            if (hasNotes || hasNonDefaultInfo)
            {
                var slideInfo = new PptxSlideInfo
                {
                    Notes = pptxSlide.Notes,
                    Hidden = pptxSlide.Hidden,
                    TransitionXml = pptxSlide.TransitionXml,
                    TimingXml = pptxSlide.TimingXml,
                    BackgroundFillHex = pptxSlide.BackgroundFillHex,
                    LayoutIndex = pptxSlide.LayoutIndex,
                };
                // Comments are reduced to author and text only.
                foreach (PptxComment c in pptxSlide.Comments)
                {
                    slideInfo.Comments.Add(new PptxSlideComment(c.Author, c.Text));
                }

                page.PptxInfo = slideInfo;
            }
        }

        // The theme may be absent, in which case PptxTheme is left unset.
        PptxTheme theme = presentation.Theme;
        if (theme is not null)
        {
            layout.PptxTheme = new PptxThemeInfo(
                new PptxThemeColorsInfo(
                    theme.Colors.Dark1, theme.Colors.Light1,
                    theme.Colors.Dark2, theme.Colors.Light2,
                    theme.Colors.Accent1, theme.Colors.Accent2, theme.Colors.Accent3,
                    theme.Colors.Accent4, theme.Colors.Accent5, theme.Colors.Accent6),
                theme.Fonts.MajorLatin, theme.Fonts.MinorLatin);
        }

        foreach (PptxSection section in presentation.Sections)
        {
            // Slide indices are copied as the reader produced them, with no check against the
            // number of pages.
            layout.PptxSections.Add(new PptxSectionInfo(section.Name, section.SlideIndices));
        }

        // Layouts carry their type and their own placeholders.
        foreach (PptxLayout lay in presentation.Layouts)
        {
            // Each layout keeps its own placeholder geometry in points, without the y flip applied
            // to shapes.
            layout.PptxLayouts.Add(new PptxLayoutInfo(
                lay.Name, lay.LayoutType,
                [.. lay.Placeholders.Select(ph => new PptxPlaceholderInfo(
                    ph.Type, ph.Idx, ph.XPt, ph.YPt,
                    ph.WidthPt, ph.HeightPt))]));
        }

        // The flat placeholder list is ignored whenever at least one layout was read.
        if (presentation.Layouts.Count == 0)
        {
            // Fall back to the flat placeholder list for producers that don't reference layouts.
            foreach (PptxPlaceholder ph in presentation.LayoutPlaceholders)
            {
                layout.PptxLayoutPlaceholders.Add(new PptxPlaceholderInfo(
                    ph.Type, ph.Idx, ph.XPt, ph.YPt, ph.WidthPt, ph.HeightPt));
            }
        }

        // Reopens the original bytes independently of PptxReader; a read failure here yields an
        // empty dictionary rather than a finding.
        IReadOnlyDictionary<string, ReadOnlyMemory<byte>> originalParts = ExtractOriginalParts(pptx);
        if (originalParts.Count > 0)
        {
            foreach (KeyValuePair<string, ReadOnlyMemory<byte>> kv in originalParts)
            {
                layout.OriginalParts[kv.Key] = kv.Value;
            }

            // The format tag is set only when at least one part was actually copied.
            layout.OriginalPartsFormat = KdocContainer.OriginalPartsFormatPptx;
        }

        return new PptxToKdocResult(
            new KdocDocument(layout, styles: null, objectStyles: null, tableStyles: null),
            report);
    }

    private static void AddShape(
        LayoutPage page, PptxShape shape, double slideHeightPt,
        PptxKdocReport report, Dictionary<string, string> imageIdsByHash)
    {
        // A null result means the shape was skipped (and usually reported), so nothing is added to
        // the page.
        LayoutObject? converted = AddShapeCore(shape, slideHeightPt, report, imageIdsByHash);
        if (converted is null)
        {
            return;
        }

        // Only top-level shapes pass through here; children of groups are converted by
        // AddShapeCore directly and never receive PptxShapeInfo.
        var phType = shape.PlaceholderType;
        if (!string.IsNullOrEmpty(phType))
        {
            converted.PptxInfo = new PptxShapeInfo(phType, shape.PlaceholderIndex, shape.InheritsFrame);
        }

        page.Add(converted);
    }

    private static LayoutObject? AddShapeCore(
        PptxShape shape, double slideHeightPt,
        PptxKdocReport report, Dictionary<string, string> imageIdsByHash)
    {
        // This first switch handles the kinds that can return early; SmartArt with fallback text
        // breaks out and reaches the default branch below, becoming a DrawingML shape.
        switch (shape.Kind)
        {
            case PptxShapeKind.Group:
                return AddGroup(shape, slideHeightPt, report, imageIdsByHash);

            case PptxShapeKind.Chart:
                if (shape.Chart?.Frame is { } chartFrame)
                {
                    // Place a clone of the resolved chart frame at the shape's position and size.
                    var placed = (ChartFrame)chartFrame.Clone();
                    placed.X = shape.XPt;
                    // Y is the bottom edge in KDOC coordinates, e.g. slide height 540, YPt 40 and
                    // height 100 give Y = 540 − 40 − 100 = 400.
                    placed.Y = slideHeightPt - shape.YPt - shape.HeightPt;
                    placed.FrameSize = new Size(shape.WidthPt, shape.HeightPt);
                    if (shape.RotationDeg != 0)
                    {
                        placed.Rotation = shape.RotationDeg;
                    }
                    return placed;
                }

                report.Add(
                    PptxKdocFindingSeverity.Warning,
                    "", "Chart not converted: the chart part is missing or has an unrecognised structure.");
                return null;

            case PptxShapeKind.SmartArt:
                if (shape.Paragraphs.Count == 0)
                {
                    report.Add(
                        PptxKdocFindingSeverity.Warning,
                        "", "SmartArt diagram has no fallback text and was retained as an opaque object.");
                    return null;
                }

                report.Add(
                    PptxKdocFindingSeverity.Info,
                    "", "SmartArt diagram was reduced to its fallback text.");
                break;
        }

        // Same top-left to bottom-left flip as for charts, shared by every kind below.
        double yBottom = slideHeightPt - shape.YPt - shape.HeightPt;
        switch (shape.Kind)
        {
            // A picture with null or empty bytes fails this guard and falls through to the default
            // branch as a plain drawing shape.
            case PptxShapeKind.Picture when shape.ImageBytes is not null && shape.ImageBytes.Length > 0:
                try
                {
                    // SourcePath is set in the initializer after the constructor runs, so a
                    // picture whose constructor throws is never registered as media.
                    var frame = new ImageFrame(shape.ImageBytes, ImageFit.Stretch)
                    {
                        X = shape.XPt,
                        Y = yBottom,
                        FrameSize = new Size(shape.WidthPt, shape.HeightPt),
                        Sizing = SizingMode.Fixed,
                        SourcePath = RegisterImage(shape.ImageBytes, imageIdsByHash),
                    };
                    if (shape.RotationDeg != 0)
                    {
                        frame.Rotation = shape.RotationDeg;
                    }
                    return frame;
                }
                catch (ArgumentException)
                {
                    // Only ArgumentException is treated as a decode failure; other exceptions
                    // propagate.
                    report.Add(
                        PptxKdocFindingSeverity.Warning,
                        "", "Picture could not be decoded and was not converted.");
                    return null;
                }

            // A table-kind shape whose Table is null also falls through to the default drawing
            // shape.
            case PptxShapeKind.Table when shape.Table is { } table:
                return AddTable(table, shape.XPt, yBottom);

            default:
                return AddDrawingShape(shape, yBottom);
        }
    }

    private static ObjectGroup? AddGroup(
        PptxShape shape, double slideHeightPt,
        PptxKdocReport report, Dictionary<string, string> imageIdsByHash)
    {
        // Children are converted recursively, so nested groups become nested ObjectGroups and
        // failed children are silently omitted from the group.
        List<LayoutObject> children = [];
        foreach (PptxShape child in shape.Children)
        {
            LayoutObject? converted = AddShapeCore(child, slideHeightPt, report, imageIdsByHash);
            if (converted is not null)
            {
                children.Add(converted);
            }
        }

        // A group whose children all failed is dropped entirely.
        if (children.Count == 0)
        {
            return null;
        }

        // The group sits at the smallest child X and smallest child Y, and children become
        // relative to it; children at (100, 300) and (150, 200) give a group at (100, 200) with
        // children at (0, 100) and (50, 0).
        double minX = children.Min(static c => c.X);
        double maxTop = children.Min(static c => c.Y);
        var group = new ObjectGroup
        {
            X = minX,
            Y = maxTop,
        };
        foreach (LayoutObject child in children)
        {
            child.X -= minX;
            child.Y -= maxTop;
            group.Add(child);
        }

        return group;
    }

    /// <summary>Stores an image once per distinct content hash. Slide media reached through
    /// multiple relationship ids or repeated across slides all resolve to the same logical path.</summary>
    private static string RegisterImage(ReadOnlyMemory<byte> imageBytes, Dictionary<string, string> imageIdsByHash)
    {
        // The Base64 SHA-256 of the bytes is the deduplication key, so identical content always
        // maps to one path.
        var hash = System.Convert.ToBase64String(SHA256.HashData(imageBytes.Span));
        if (imageIdsByHash.TryGetValue(hash, out var existing))
        {
            return existing;
        }

        // Entries are never removed, so Count + 1 yields a fresh number per call; the first
        // distinct PNG becomes media/image1.png.
        var logicalPath = "media/image" + (imageIdsByHash.Count + 1).ToString(CultureInfo.InvariantCulture)
            + ImageExtensionFor(imageBytes.Span);
        imageIdsByHash[hash] = logicalPath;
        return logicalPath;
    }

    /// <summary>Extension for the decoded magic bytes so the .pptx export can re-emit the part under
    /// a Content-Types extension the producer recognises.</summary>
    private static string ImageExtensionFor(ReadOnlySpan<byte> imageBytes)
    {
        // Matches the standard file signatures for PNG, JPEG, GIF, BMP, little- and big-endian
        // TIFF, and WebP (a RIFF header with WEBP at offset 8).
        int len = imageBytes.Length;
        if (len >= 4
            && imageBytes[0] == 0x89 && imageBytes[1] == 0x50
            && imageBytes[2] == 0x4E && imageBytes[3] == 0x47)
        {
            return ".png";
        }

        if (len >= 2 && imageBytes[0] == 0xFF && imageBytes[1] == 0xD8)
        {
            return ".jpg";
        }

        if (len >= 3 && imageBytes[0] == 0x47 && imageBytes[1] == 0x49 && imageBytes[2] == 0x46)
        {
            return ".gif";
        }

        if (len >= 2 && imageBytes[0] == 0x42 && imageBytes[1] == 0x4D)
        {
            return ".bmp";
        }

        if (len >= 4
            && imageBytes[0] == 0x49 && imageBytes[1] == 0x49
            && imageBytes[2] == 0x2A && imageBytes[3] == 0x00)
        {
            return ".tif";
        }

        if (len >= 4
            && imageBytes[0] == 0x4D && imageBytes[1] == 0x4D
            && imageBytes[2] == 0x00 && imageBytes[3] == 0x2A)
        {
            return ".tif";
        }

        if (len >= 12 && imageBytes[0] == 0x52 && imageBytes[1] == 0x49
            && imageBytes[2] == 0x46 && imageBytes[3] == 0x46
            && imageBytes[8] == 0x57 && imageBytes[9] == 0x45 && imageBytes[10] == 0x42 && imageBytes[11] == 0x50)
        {
            return ".webp";
        }

        // Unrecognised content keeps a generic extension rather than failing.
        return ".img";
    }

    private static DrawingMlShapeObject AddDrawingShape(PptxShape shape, double yBottom)
    {
        // A shape without resolved geometry gets default DrawingML properties.
        DrawingMlShapeProperties props = (shape.Geometry?.DrawingMl) ?? new DrawingMlShapeProperties();
        // The transform is local to the object (origin 0,0); page placement comes from X and Y
        // below.
        var transform = new DrawingMlTransform(
            0, 0, shape.WidthPt, shape.HeightPt, shape.RotationDeg, shape.FlipH, shape.FlipV);
        var obj = new DrawingMlShapeObject(
            props,
            shape.WidthPt, shape.HeightPt,
            textRuns: null, paragraphStyle: null, body: null, transform: transform)
        {
            X = shape.XPt,
            Y = yBottom,
            Paragraphs = MapParagraphs(shape.Paragraphs)
        };
        return obj;
    }

    private static IReadOnlyList<DrawingMlTextParagraph> MapParagraphs(
        IReadOnlyList<PptxParagraph> paragraphs)
    {
        if (paragraphs.Count == 0)
        {
            // Empty input returns an empty collection rather than null.
            return [];
        }

        List<DrawingMlTextParagraph> result = new(paragraphs.Count);
        foreach (PptxParagraph p in paragraphs)
        {
            StyledRun[] runs = [.. MapRuns(p.Runs)];
            // Any alignment other than center or right, such as justified, maps to left.
            TextAlignment align = p.Align switch
            {
                PptxAlign.Center => TextAlignment.Center,
                PptxAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left
            };
            result.Add(new DrawingMlTextParagraph(runs, align)
            {
                LeftIndentPt = Math.Max(0, p.MarginLeftPt),
                LineSpacingFactor = p.LineSpacingPercent > 0 ? p.LineSpacingPercent / 100.0 : 1.0,
                Bullet = p.Bullet == PptxBulletKind.Char ? p.BulletChar : null,
            });
        }

        return result;
    }

    private static IReadOnlyList<StyledRun> MapRuns(IReadOnlyList<PptxRun> runs)
    {
        if (runs.Count == 0)
        {
            return [];
        }

        StyledRun[] result = new StyledRun[runs.Count];
        for (int i = 0; i < runs.Count; i++)
        {
            PptxRun run = runs[i];
            // Runs are limited to the four Helvetica variants, a non-positive size becomes 18 pt,
            // and an unparsable color becomes null; run alignment stays left because the paragraph
            // carries alignment.
            TextStyle style = new(
                Font: ToStandardFont(run.Bold, run.Italic),
                FontSize: run.FontSizePt > 0 ? run.FontSizePt : 18,
                Color: ParseHexColor(run.ColorHex),
                Alignment: TextAlignment.Left,
                ParagraphSpacing: 0);
            result[i] = new StyledRun(run.Text, style)
            {
                ColorSchemeRef = run.ColorSchemeRef,
            };
        }

        return result;
    }

    private static TableFrame AddTable(PptxTable table, double x, double yBottom)
    {
        // Column count comes from the column widths; with 3 widths a 2-cell row gets an empty
        // third cell, and cells beyond the third are dropped.
        TableFrame frame = new(table.ColumnWidthsPt) { X = x, Y = yBottom };
        foreach (IReadOnlyList<PptxTableCell> row in table.Rows)
        {
            TableCell[] cells = new TableCell[table.ColumnWidthsPt.Count];
            for (int i = 0; i < cells.Length; i++)
            {
                // Cell text keeps only run text: runs are concatenated, paragraphs joined with
                // newlines, and all formatting is discarded.
                string text = i < row.Count
                    ? string.Join("\n", row[i].Paragraphs.Select(static p => string.Concat(p.Runs.Select(static r => r.Text))))
                    : string.Empty;
                cells[i] = new TableCell([new TextFrame(text)]);
            }

            frame.AddRow(cells);
        }

        return frame;
    }

    /// <summary>
    /// The tuple switch covers all four bold and italic combinations, so it always yields a font.
    /// </summary>
    private static StandardFont ToStandardFont(bool bold, bool italic)
        => (bold, italic) switch
        {
            (false, false) => StandardFont.Helvetica,
            (true, false) => StandardFont.HelveticaBold,
            (false, true) => StandardFont.HelveticaOblique,
            (true, true) => StandardFont.HelveticaBoldOblique,
        };

    /// <summary>Parses a six digit <c>RRGGBB</c> string into KDOC's normalized RGB floats.</summary>
    private static double[]? ParseHexColor(string? hex)
    {
        // Only exactly six characters are accepted, so a value with a leading # returns null.
        if (hex is not { Length: 6 })
        {
            return null;
        }

        try
        {
            // For example FF8000 gives 1.0, 128/255 ≈ 0.502 and 0.0; non-hex characters raise
            // FormatException and yield null.
            double r = System.Convert.ToInt32(hex[..2], 16) / 255.0;
            double g = System.Convert.ToInt32(hex[2..4], 16) / 255.0;
            double b = System.Convert.ToInt32(hex[4..6], 16) / 255.0;
            return [r, g, b];
        }
        catch (FormatException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Copies the pass-through package parts into OriginalParts. Missing or empty parts are
    /// skipped; a package that cannot be read yields an empty result.
    /// </summary>
    private static IReadOnlyDictionary<string, ReadOnlyMemory<byte>> ExtractOriginalParts(ReadOnlyMemory<byte> pptx)
    {
        try
        {
            using MemoryStream stream = new(pptx.ToArray());
            using ZipArchive archive = new(stream, ZipArchiveMode.Read);
            Dictionary<string, ReadOnlyMemory<byte>>? parts = null;
            foreach (string partPath in PassThroughPartPaths)
            {
                ZipArchiveEntry? entry = archive.GetEntry(partPath);
                if (entry is null)
                {
                    continue;
                }

                using Stream entryStream = entry.Open();
                using MemoryStream buffer = new();
                entryStream.CopyTo(buffer);
                // An existing but empty part is treated the same as a missing one.
                if (buffer.Length == 0)
                {
                    continue;
                }

                (parts ??= new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal))[partPath] =
                    buffer.ToArray();
            }

            return parts ?? EmptyOriginalParts;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException)
        {
            return EmptyOriginalParts;
        }
    }
}
