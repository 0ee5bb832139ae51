using System.Globalization;
using System.IO.Compression;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Layout.Office.DrawingMl;
using AlnoTo.Layout.Kdoc;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Das Ergebnis von <see cref="PptxToKdoc.Convert"/>: die Arbeitsdatei und der
/// Bericht.
/// </summary>
public sealed record PptxToKdocResult(KdocDocument Kdoc, PptxKdocReport Report);

/// <summary>
/// Die Umwandlung von PPTX in die Arbeitsdatei (PPTX→KDOC-SPEC §3-§14).
/// </summary>
public static class PptxToKdoc
{
    /// <summary>
    /// Die urspruenglichen Teil-Dateien, die bei der Umwandlung mitgenommen werden:
    /// Freitext-Eigenschaften, die in PresentationML keinen Ersatz haben.
    /// Fehlt ein Teil in der Datei, wird er uebergangen.
    /// </summary>
    private static readonly string[] CarriedOriginalPartPaths =
        { "docProps/custom.xml" };

    // Die leere Menge, wenn nichts mitzunehmen ist.
    private static readonly IReadOnlyDictionary<string, ReadOnlyMemory<byte>> EmptyOriginalParts =
        new Dictionary<string, ReadOnlyMemory<byte>>();

    /// <summary>
    /// Wandelt die Praesentation (die Bytes der .pptx-Datei) in ein Arbeitsdokument um.
    /// Jede Entscheidung, die an der Umwandlung zu hinterfragen ist, erscheint als
    /// Eintrag im Bericht — nichts geht stumm verloren (PPTX→KDOC-SPEC §17.2).
    /// </summary>
    public static PptxToKdocResult Convert(ReadOnlyMemory<byte> pptx)
    {
        var report = new PptxKdocReport();

        PptxPresentation presentation;
        try
        {
            presentation = PptxReader.Read(pptx);
        }
        catch (System.Exception exception) when (exception is InvalidDataException or NotSupportedException)
        {
            report.Add(PptxKdocFindingSeverity.Warning, "PPTX_KDOC_READ_FAILED",
                "Die Praesentation liess sich nicht lesen: " + exception.Message);
            // A file that cannot be read does not throw. It yields an empty document plus a
            // warning. Only InvalidDataException and NotSupportedException are caught here; any
            // other exception still reaches the caller.
            return new PptxToKdocResult(new KdocDocument(new LayoutDocument()), report);
        }

        var document = new LayoutDocument();
        // Die Folienmasse kommen aus der Praesentation; 16:9 ist hier nur das Rueckfallblatt
        // fuer eine Datei, aus der sie sich nicht lesen liessen.
        double width = presentation.SlideWidthPt > 0 ? presentation.SlideWidthPt : 960;
        double height = presentation.SlideHeightPt > 0 ? presentation.SlideHeightPt : 540;

        // Je Bild (SHA-256 der Rohbytes) sein Name im Arbeitsdokument.
        var imageNames = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var slide in presentation.Slides)
        {
            // Every page gets the same size, taken from the presentation.
            var page = document.AddPage(Global.Layout.PageSize.Custom(width, height));
            foreach (var shape in slide.Shapes)
            {
                AddShape(page, shape, height, report, imageNames);
            }

            // Slide data is attached only when at least one field is set. A LayoutIndex of 0 alone
            // does not cause it.
            if (slide.Notes is { Length: > 0 } || slide.Hidden
                || slide.TransitionXml is not null || slide.TimingXml is not null
                || slide.BackgroundFillHex is not null || slide.Comments.Count > 0
                || slide.LayoutIndex > 0)
            {
                var info = new PptxSlideInfo
                {
                    Notes = slide.Notes,
                    Hidden = slide.Hidden,
                    TransitionXml = slide.TransitionXml,
                    TimingXml = slide.TimingXml,
                    BackgroundFillHex = slide.BackgroundFillHex,
                    LayoutIndex = slide.LayoutIndex
                };
                foreach (var comment in slide.Comments)
                    info.Comments.Add(new PptxSlideComment(comment.Author, comment.Text));
                page.PptxInfo = info;
            }
        }

        if (presentation.Theme is { } theme)
        {
            document.PptxTheme = new PptxThemeInfo(
                new PptxThemeColorsInfo(
                    theme.Colors.Dark1, theme.Colors.Light1, theme.Colors.Dark2, theme.Colors.Light2,
                    theme.Colors.Accent1, theme.Colors.Accent2, theme.Colors.Accent3,
                    theme.Colors.Accent4, theme.Colors.Accent5, theme.Colors.Accent6),
                theme.Fonts.MajorLatin, theme.Fonts.MinorLatin);
        }

        foreach (var section in presentation.Sections)
            document.PptxSections.Add(new PptxSectionInfo(section.Name, section.SlideIndices));

        foreach (var layout in presentation.Layouts)
        {
            document.PptxLayouts.Add(new PptxLayoutInfo(
                layout.Name, layout.LayoutType,
                [.. layout.Placeholders.Select(ph => new PptxPlaceholderInfo(
                    ph.Type, ph.Idx, ph.XPt, ph.YPt, ph.WidthPt, ph.HeightPt))]));
        }
        // Ohne eigene Layout-Teile kommen nur die vom Master geerbten Platzhalter.
        if (presentation.Layouts.Count == 0)
        {
            foreach (var ph in presentation.LayoutPlaceholders)
                document.PptxLayoutPlaceholders.Add(new PptxPlaceholderInfo(
                    ph.Type, ph.Idx, ph.XPt, ph.YPt, ph.WidthPt, ph.HeightPt));
        }

        // Freitext-Eigenschaften mitnehmen.
        var originalParts = ReadOriginalParts(pptx);
        if (originalParts.Count > 0)
        {
            foreach (var (path, content) in originalParts)
                document.OriginalParts[path] = content;
            // The format tag is set only when at least one part was carried.
            document.OriginalPartsFormat = "pptx";
        }

        return new PptxToKdocResult(new KdocDocument(document), report);
    }

    /// <summary>
    /// Fuegt eine Form auf der Seite an; Formen ohne Entsprechung fallen weg.
    /// </summary>
    private static void AddShape(LayoutPage page, PptxShape shape, double slideHeightPt,
        PptxKdocReport report, Dictionary<string, string> imageNames)
    {
        var layoutObject = BuildLayoutObject(shape, slideHeightPt, report, imageNames);
        if (layoutObject is null)
            return;

        // Platzhalterart und geerbten Rahmen tragen nur urspruengliche Platzhalter.
        if (shape.PlaceholderType is { Length: > 0 } placeholderType)
            layoutObject.PptxInfo = new PptxShapeInfo(placeholderType, shape.PlaceholderIndex,
                shape.InheritsFrame);

        page.Add(layoutObject);
    }

    /// <summary>
    /// Die Form als KDOC-Objekt. Was sich nicht uebernehmen laesst, ergibt
    /// <see langword="null"/> und einen Eintrag im Bericht.
    /// </summary>
    private static LayoutObject? BuildLayoutObject(PptxShape shape, double slideHeightPt,
        PptxKdocReport report, Dictionary<string, string> imageNames)
    {
        switch (shape.Kind)
        {
            case PptxShapeKind.Group:
            {
                return BuildGroup(shape, slideHeightPt, report, imageNames);
            }

            // The guarded case must stay ahead of the plain Chart case below. A chart with a
            // readable frame is built here; every other chart is dropped with a warning.
            case PptxShapeKind.Chart when shape.Chart?.Frame is { } chartFrame:
            {
                // Das Diagrammgeruest bringt Typ, Reihen, Achsen und Beschriftungsschalter
                // in Layout-Einheiten mit — der Bemassungsrahmen folgt der Folie.
                var frame = (ChartFrame)chartFrame.Clone();
                // Position, size and rotation are set on the clone, never on shape.Chart.Frame
                // itself.
                frame.X = shape.XPt;
                // The chart's bottom edge, measured from the foot of the slide. Example: on a 540
                // pt slide, a chart at Y 40 with height 100 gets Y = 540 - 40 - 100 = 400.
                frame.Y = slideHeightPt - shape.YPt - shape.HeightPt;
                frame.FrameSize = new Size(shape.WidthPt, shape.HeightPt);
                if (shape.RotationDeg != 0)
                    frame.Rotation = shape.RotationDeg;
                return frame;
            }

            case PptxShapeKind.Chart:
            {
                report.Add(PptxKdocFindingSeverity.Warning, "PPTX_KDOC_CHART_DROPPED",
                    "Ein Diagramm liess sich nicht lesen und wurde uebersprungen.");
                return null;
            }

            case PptxShapeKind.SmartArt when shape.Paragraphs.Count == 0:
            {
                report.Add(PptxKdocFindingSeverity.Warning, "PPTX_KDOC_SMARTART_DROPPED",
                    "Ein SmartArt-Diagramm ohne vorgerenderte Zeichnung und ohne Knotentext wird im "
                    + "Arbeitsdokument nicht uebernommen (das Layout wird nicht nachgerechnet).");
                return null;
            }

            // SmartArt that has node text is only reported here. The break lets it fall through to
            // BuildShapeObject, which builds it as an ordinary text shape.
            case PptxShapeKind.SmartArt:
            {
                report.Add(PptxKdocFindingSeverity.Info, "PPTX_KDOC_SMARTART_TEXT_ONLY",
                    "Ein SmartArt-Diagramm ohne vorgerenderte Zeichnung kommt nur als eingerueckte Liste "
                    + "seiner Knotentexte an (das Layout wird nicht nachgerechnet).");
                break;
            }
        }

        // PowerPoint misst von oben, das Arbeitsdokument von unten links.
        var top = slideHeightPt - shape.YPt - shape.HeightPt;
        switch (shape.Kind)
        {
            // A picture with no bytes skips this case and ends up in BuildShapeObject.
            case PptxShapeKind.Picture when shape.ImageBytes is { Length: > 0 }:
            {
                try
                {
                    // NameFor runs in the object initializer, which only executes after the
                    // constructor succeeds. A rejected image therefore takes no name and leaves no
                    // gap in the numbering.
                    var frame = new ImageFrame(shape.ImageBytes, ImageFit.Contain)
                    {
                        X = shape.XPt,
                        Y = top,
                        FrameSize = new Size(shape.WidthPt, shape.HeightPt),
                        Sizing = SizingMode.Custom,
                        SourcePath = NameFor(shape.ImageBytes, imageNames)
                    };
                    if (shape.RotationDeg != 0)
                        frame.Rotation = shape.RotationDeg;
                    return frame;
                }
                catch (ArgumentException)
                {
                    report.Add(PptxKdocFindingSeverity.Warning, "PPTX_KDOC_IMAGE_INVALID",
                        "Ein Bild liess sich nicht lesen (weder JPEG noch PNG) und wurde uebersprungen.");
                    return null;
                }
            }

            case PptxShapeKind.Table when shape.Table is { } table:
                return BuildTable(table, shape.XPt, top);
        }

        return BuildShapeObject(shape, top);
    }

    /// <summary>
    /// Die Gruppe als Bearbeitungseinheit. Mitglieder, deren Inhalt sich nicht
    /// uebertragen liess, fallen heraus; bleibt keines ueber, entfaellt die Gruppe.
    /// </summary>
    private static ObjectGroup? BuildGroup(PptxShape shape, double slideHeightPt,
        PptxKdocReport report, Dictionary<string, string> imageNames)
    {
        var members = new List<LayoutObject>();
        foreach (var child in shape.Children)
        {
            var member = BuildLayoutObject(child, slideHeightPt, report, imageNames);
            if (member is not null)
                members.Add(member);
        }

        // A group is left out when it has no children or when every member dropped out. The
        // members' own findings are then the only report entries.
        if (members.Count == 0)
            return null;

        // Die Gruppe liegt an der kleinsten Lage ihrer Mitglieder; diese werden
        // relativ dazu gesetzt.
        var referenceX = members.Min(c => c.X);
        var referenceTop = members.Min(c => c.Y);
        var group = new ObjectGroup { X = referenceX, Y = referenceTop };
        foreach (var member in members)
        {
            member.X -= referenceX;
            member.Y -= referenceTop;
            group.Add(member);
        }
        return group;
    }

    /// <summary>
    /// Der Name eines Bildes im Arbeitsdokument: fortlaufend nummeriert, Endung nach
    /// Kennung, je Bild einmal — ein zweimal verwendetes Bild wird geteilt.
    /// </summary>
    private static string NameFor(System.ReadOnlyMemory<byte> imageBytes, Dictionary<string, string> names)
    {
        // The key is the Base64 SHA-256 hash of the raw bytes, so identical images share one
        // resource name. The dictionary lives for one Convert call.
        var id = System.Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(imageBytes.Span));
        if (names.TryGetValue(id, out var name))
            return name;

        // The next number is one more than the count of distinct images so far, padded to three
        // digits. The third distinct PNG becomes "resources/pptx-bild-003.png". From the
        // thousandth image on, the number has four digits.
        name = "resources/pptx-bild-" + (names.Count + 1).ToString("000", CultureInfo.InvariantCulture)
               + ExtensionOf(imageBytes.Span);
        names[id] = name;
        return name;
    }

    /// <summary>
    /// Die Endung nach Dateikennung (PNG, JPEG, GIF, BMP, TIFF, WebP); Unbekanntes
    /// bekommt <c>.bin</c>.
    /// </summary>
    private static string ExtensionOf(ReadOnlySpan<byte> b)
    {
        // Every signature test checks the length first, so short or empty data never indexes past
        // its end. WebP needs at least 12 bytes.
        int n = b.Length;
        if (n >= 4 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
            return ".png";
        if (n >= 2 && b[0] == 0xFF && b[1] == 0xD8)
            return ".jpg";
        if (n >= 3 && b[0] == (byte)'G' && b[1] == (byte)'I' && b[2] == (byte)'F')
            return ".gif";
        if (n >= 2 && b[0] == (byte)'B' && b[1] == (byte)'M')
            return ".bmp";
        if (n >= 4 && b[0] == 0x49 && b[1] == 0x49 && b[2] == 0x2A && b[3] == 0x00)
            return ".tif";      // little-endian TIFF
        if (n >= 4 && b[0] == 0x4D && b[1] == 0x4D && b[2] == 0x00 && b[3] == 0x2A)
            return ".tif";      // big-endian TIFF
        if (n >= 12 && b[0] == (byte)'R' && b[1] == (byte)'I' && b[2] == (byte)'F' && b[3] == (byte)'F'
            && b[8] == (byte)'W' && b[9] == (byte)'E' && b[10] == (byte)'B' && b[11] == (byte)'P')
            return ".webp";     // RIFF container with WEBP chunk
        return ".bin";
    }

    // Die gezeichnete Form, ganz aus ihren Werten aufgebaut.
    private static DrawingMlShapeObject BuildShapeObject(PptxShape shape, double top)
    {
        // Die Form bringt ihre DrawingML-Eigenschaften schon mit; fehlen sie, gilt die
        // leere Vorgabe.
        var properties = shape.Geometry?.DrawingMl ?? new DrawingMlShapeProperties();
        // The transform starts at 0, 0 because the position is carried by X and Y on the object
        // itself.
        var transform = new DrawingMlTransform(0, 0, shape.WidthPt, shape.HeightPt,
            shape.RotationDeg, shape.FlipH, shape.FlipV);
        var paragraphs = ToDrawingMlParagraphs(shape.Paragraphs);

        return new DrawingMlShapeObject(properties, shape.WidthPt, shape.HeightPt, transform: transform)
        {
            X = shape.XPt,
            Y = top,
            Paragraphs = paragraphs
        };
    }

    /// <summary>
    /// Die Absaetze einer Form als DrawingML-Absaetze (<see cref="DrawingMlTextParagraph"/>)
    /// — der Container der gezeichneten Form (<see cref="DrawingMlShapeObject"/>) fasst
    /// <see cref="DrawingMlTextParagraph"/>, nicht den Layout-<see cref="TextParagraph"/>.
    /// </summary>
    /// <remarks>
    /// Einzug, Zeilenabstand und Aufzaehlung kommen je Absatz mit.
    /// </remarks>
    private static IReadOnlyList<DrawingMlTextParagraph> ToDrawingMlParagraphs(IReadOnlyList<PptxParagraph> paragraphs)
    {
        if (paragraphs.Count == 0)
            return Array.Empty<DrawingMlTextParagraph>();

        var result = new List<DrawingMlTextParagraph>(paragraphs.Count);
        foreach (var paragraph in paragraphs)
        {
            // Alignments other than centre and right, justified among them, become Start.
            var alignment = paragraph.Align switch
            {
                PptxAlign.Center => TextAlignment.Center,
                PptxAlign.Right => TextAlignment.End,
                _ => TextAlignment.Start
            };
            result.Add(new DrawingMlTextParagraph(ToRuns(paragraph.Runs), alignment)
            {
                LeftIndentPt = Math.Max(0, paragraph.MarginLeftPt),
                LineSpacingFactor = paragraph.LineSpacingPercent > 0
                    ? paragraph.LineSpacingPercent / 100.0 : 1,
                Bullet = paragraph.Bullet == PptxBulletKind.Char ? paragraph.BulletChar : null
            });
        }
        return result;
    }

    /// <summary>
    /// Die Laeufe eines Absatzes mit Schrift, Groesse und Farbe.
    /// </summary>
    private static IReadOnlyList<StyledRun> ToRuns(IReadOnlyList<PptxRun> runs)
    {
        if (runs.Count == 0)
            return Array.Empty<StyledRun>();

        var list = new List<StyledRun>(runs.Count);
        foreach (var run in runs)
        {
            // Only bold and italic pick the font, always from the Helvetica family. A size of zero
            // or below becomes 18 pt.
            var style = new TextStyle(FontFor(run.Bold, run.Italic),
                run.FontSizePt > 0 ? run.FontSizePt : 18,
                ParseColor(run.ColorHex));

            list.Add(new StyledRun(run.Text, style) { ColorSchemeRef = run.ColorSchemeRef });
        }
        return list;
    }

    /// <summary>
    /// Die Tabelle mit ihren Spaltenbreiten; jede Zelle traegt ihren Text.
    /// </summary>
    private static TableFrame BuildTable(PptxTable table, double x, double top)
    {
        var frame = new TableFrame(table.ColumnWidthsPt) { X = x, Y = top };
        foreach (var row in table.Rows)
        {
            // The cell count is fixed by the column widths. Surplus cells in a row are ignored;
            // missing ones get empty text.
            var cells = new TableCell[table.ColumnWidthsPt.Count];
            for (var i = 0; i < cells.Length; i++)
            {
                // Fehlende Zellen einer Zeile bleiben leer.
                var text = i < row.Count
                    ? string.Join("\n", row[i].Paragraphs.Select(FlattenParagraph))
                    : string.Empty;
                cells[i] = new TableCell(new[] { (LayoutObject)new TextFrame(text) });
            }
            frame.AddRow(cells);
        }
        return frame;
    }

    private static string FlattenParagraph(PptxParagraph p)
        => string.Concat(p.Runs.Select(r => r.Text));

    private static StandardFont FontFor(bool bold, bool italic) => (bold, italic) switch
    {
        (true, true) => StandardFont.HelveticaBoldItalic,
        (true, false) => StandardFont.HelveticaBold,
        (false, true) => StandardFont.HelveticaItalic,
        _ => StandardFont.Helvetica
    };

    private static double[]? ParseColor(string? hex)
    {
        // Only exactly six hex digits are accepted, and non-hex text gives null. Example: "FF8000"
        // becomes [1.0, about 0.502, 0.0].
        if (hex is null || hex.Length != 6)
            return null;
        try
        {
            return new[]
            {
                System.Convert.ToInt32(hex[..2], 16) / 255d,
                System.Convert.ToInt32(hex[2..4], 16) / 255d,
                System.Convert.ToInt32(hex[4..6], 16) / 255d
            };
        }
        catch (FormatException) { return null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Die mitzunehmenden Teile der Datei. Einlesefehler nehmen nichts mit (der
    /// Freitext ist nicht ihr Kern); ohne solche Teile kommt die leere Menge zurueck.
    /// </summary>
    private static IReadOnlyDictionary<string, ReadOnlyMemory<byte>> ReadOriginalParts(
        ReadOnlyMemory<byte> pptx)
    {
        try
        {
            // The package is opened a second time, separately from PptxReader. ToArray copies the
            // bytes into a stream that ZipArchive can read.
            using var input = new MemoryStream(pptx.ToArray());
            using var archive = new ZipArchive(input, ZipArchiveMode.Read);
            Dictionary<string, ReadOnlyMemory<byte>>? parts = null;
            foreach (var path in CarriedOriginalPartPaths)
            {
                var entry = archive.GetEntry(path);
                if (entry is null)
                    continue;
                using var source = entry.Open();
                using var part = new MemoryStream();
                source.CopyTo(part);
                // An empty part is treated like a missing one.
                if (part.Length == 0)
                    continue;
                parts ??= new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
                parts[path] = part.ToArray();
            }
            // With nothing carried, the shared empty dictionary is returned, so callers must not
            // modify the result.
            return parts ?? EmptyOriginalParts;
        }
        catch (Exception exception)
            when (exception is InvalidDataException or NotSupportedException or IOException)
        {
            // A broken archive here only costs the carried parts; the conversion itself goes on.
            return EmptyOriginalParts;
        }
    }
}
