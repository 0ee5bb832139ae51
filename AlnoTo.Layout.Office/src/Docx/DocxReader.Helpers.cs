using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using AlnoTo.Layout.Office.DrawingMl;

namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// The short names the reading steps call for the element, attribute and part helpers, and the few
/// helpers no piece holds, written from their callers.
/// </summary>
public static partial class DocxReader
{
    private static XmlElement? Child(XmlElement? parent, string localName) => ChildElement(parent, localName);
    private static XElement? Child(XElement? parent, string localName) => FindChild(parent, localName);
    private static XmlElement? FirstChild(XmlElement? parent, string localName) => ChildElement(parent, localName);
    private static XmlElement? ChildOf(XmlElement? parent, string localName) => ChildElement(parent, localName);
    private static string? Attr(XmlElement? element, string localName) => Attribute(element, localName);
    private static string? Val(XmlElement? element, string localName) => Attribute(element, localName);
    private static string? AttributeOf(XmlElement? element, string localName) => Attribute(element, localName);
    private static IEnumerable<XmlElement> Children(XmlElement parent) => Elements(parent);
    private static IEnumerable<XmlElement> ChildElements(XmlElement parent) => Elements(parent);
    private static IEnumerable<XmlElement> ElementsOf(XmlElement parent) => Elements(parent);
    private static string Local(XmlNode node) => LocalName(node);
    private static string LocalNameOf(XmlNode node) => LocalName(node);
    private static ZipArchiveEntry? EntryOf(ZipArchive archive, string part) => Entry(archive, part);
    private static XmlDocument DocumentOf(ZipArchiveEntry entry) => LoadXml(entry);
    private static double? TwipsToPt(string? value) => TwipsToPoints(value);
    private static double? AttrEmuPt(XElement? element, string localName) => ReadEmuAttribute(element, localName);
    private static double InsetPt(double points) => ClampInset(points);
    private static bool Toggle(XmlElement? properties, string element) => OffToggle(properties, element);
    private static bool GetBoolean(XmlElement? properties, string element) => OffToggle(properties, element);
    private static bool IsEnabled(XmlElement? toggle) => IsOn(toggle);
    private static string CleanText(string text) => CleanForPdf(text);
    private static IReadOnlyList<double>? GetColor(XmlElement? properties) => Rgb(properties!);
    private static TextAlignment? GetAlignment(XmlElement? properties) => ParagraphAlignment(properties);

    /// <summary>A run-properties element's size (half-points), or a twips attribute value, in points.</summary>
    private static double? GetPoints(XmlElement? properties) => properties is null ? null : ReadHalfPointSize(properties);
    private static double? GetPoints(string? twips) => TwipsToPoints(twips);

    /// <summary>True when the paragraph holds a page break.</summary>
    private static bool ContainsPageBreak(XmlElement paragraph) =>
        Descendants(paragraph).Any(e => LocalName(e) == "br" && Attribute(e, "type") == "page");

    /// <summary>
    /// A paragraph's runs as <see cref="ParagraphRuns"/> reads them, followed by its drawings: a picture in line
    /// becomes an inline run, a placed picture is left to <see cref="AddAnchoredImages"/>, and every other drawing
    /// goes through <see cref="ReadDrawing"/>, which adds placed objects to <paramref name="floats"/>.
    /// </summary>
    private static IReadOnlyList<StyledRun> ReadParagraphRuns(ReadContext context, XmlElement paragraph, out string? hyperlinkUrl,
        out bool onlyHyperlink, out List<(int Number, string Text)> footnotes, List<FloatingObject>? floats)
    {
        IReadOnlyList<StyledRun> runs = ParagraphRuns(context, paragraph, out hyperlinkUrl, out onlyHyperlink, out footnotes);
        if (floats is null)
            return runs;
        List<StyledRun> result = [.. runs];
        foreach (XmlElement drawing in Descendants(paragraph).Where(e => LocalName(e) == "drawing" && !IsNested(e, paragraph)).ToList())
        {
            XmlElement? blip = BlipOf(drawing);
            if (blip is not null)
            {
                if (!IsAnchored(drawing) && TryRelationshipImage(context, blip) is { } image)
                {
                    (double width, double height) = ExtentPt(Descendant(drawing, "extent")!);
                    try
                    {
                        ImageFrame frame = new(image.Bytes, ImageFit.Stretch) { FrameSize = new Size(width, height) };
                        result.Add(new AnchoredObject(frame, width, height, 0d).ToRun(null));
                    }
                    catch (ArgumentException)
                    {
                        context.Report.Add(DocxFindingSeverity.Warning, StringTable.TC(), StringTable.Tc() + image.Path + StringTable.Tu());
                    }
                }
                continue;
            }
            if (ReadDrawing(context, drawing, floats) is { } run)
                result.Add(run);
        }
        return result;
    }

    /// <summary>The objects placed by the drawings of a paragraph inside a text box.</summary>
    private static IEnumerable<LayoutObject> ParagraphBlocks(ReadContext context, XmlElement paragraph)
    {
        List<FloatingObject> floats = [];
        foreach (XmlElement drawing in Descendants(paragraph).Where(e => LocalName(e) == "drawing" && !IsNested(e, paragraph)).ToList())
            _ = ReadDrawing(context, drawing, floats);
        return floats.Select(f => f.Object);
    }

    /// <summary>The field characters and instructions among a run's children.</summary>
    private static IEnumerable<XmlElement> FieldChildren(XmlElement run) =>
        Elements(run).Where(e => LocalName(e) is "fldChar" or "instrText");

    /// <summary>
    /// Follows a complex field through its begin, instruction, separator and end marks in <paramref name="open"/>.
    /// The field's result stands in the runs between separator and end, which are read as ordinary runs, so no
    /// run of its own is made here.
    /// </summary>
    private static StyledRun? FieldRun(ReadContext context, XmlElement field, List<FieldState> open)
    {
        if (LocalName(field) == "instrText")
        {
            if (open.Count > 0 && !open[^1].InResult)
                _ = open[^1].Instruction.Append(field.InnerText);
            return null;
        }
        switch (Attribute(field, "fldCharType"))
        {
            case "begin":
                open.Add(new FieldState());
                break;
            case "separate" when open.Count > 0:
                open[^1].InResult = true;
                break;
            case "end" when open.Count > 0:
                open.RemoveAt(open.Count - 1);
                break;
        }
        return null;
    }

    /// <summary>The target of a hyperlink's relationship, or null when it has none.</summary>
    private static string? HyperlinkUrl(ReadContext context, XmlElement hyperlink) => Target(context, Attribute(hyperlink, "id"));

    private static byte[]? LoadMediaBytes(ReadContext context, string relationshipId) =>
        Target(context, relationshipId) is { } target ? Bytes(context.Archive, target) : null;

    private static XmlElement? BlipOf(XmlElement drawing) => Descendant(drawing, "blip");

    private static bool IsAnchored(XmlElement drawing) => Elements(drawing).Any(e => LocalName(e) == "anchor");

    private static bool IsDrawingPlacement(XmlElement element) => LocalName(element) is "inline" or "anchor";

    private static bool IsTextboxContent(XmlElement element, XmlElement shape) => element != shape && LocalName(element) == "txbxContent";

    private static bool IsRotationAttribute(XAttribute attribute) => attribute.Name.LocalName == "rot";

    private static bool IsHeaderRow(XmlElement row) => OffToggle(ChildElement(row, "trPr"), "tblHeader");

    private static bool IsDefaultParagraphStyle(XmlElement style) =>
        LocalName(style) == "style" && Attribute(style, "type") == "paragraph" && Attribute(style, "default") is "1" or "true";

    private static bool IsBlankRun(StyledRun run) => run.Inline is null && string.IsNullOrWhiteSpace(run.Text);

    private static bool HasNoBlock(DrawingMlTextParagraph paragraph) => paragraph.Block is null;
}
