/*
 * Reads parts of a DOCX zip archive and turns embedded pictures, charts and diagrams into layout
 * frames, along with helpers for numbering, heading levels, core properties and lead-in
 * paragraphs. Relationship ids found on XML elements are resolved to part paths through
 * context.Media, and those paths are loaded with Bytes or XmlPart. A warning or info finding goes
 * to context.Report whenever a part is missing, unreadable or only approximated, and the method
 * then returns null instead of throwing. The DOM helpers ChildElement, Attribute and Descendants
 * match by local name only, ignore namespaces and accept null parents, so lookups can be chained
 * without null checks. Every XML part parsed here, except the relationship list, goes through
 * LoadXml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Formeln;
using AlnoTo.Layout;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Office.DrawingMl;
using AlnoTo.Office;
using System.Xml;
using System.Xml.Linq;

namespace AlnoTo.Layout.Office.Docx;

public static partial class DocxReader
{
    /// <summary>
    /// Resolves a picture relationship on an element to its bytes and part path, or returns null
    /// after adding a warning finding.
    /// </summary>
    private static (byte[] Bytes, string Path)? TryRelationshipImage(ReadContext context, XmlElement host)
    {
        // Two attribute names are tried in order, and the second is used only when the first is
        // absent.
        string? relationshipId = Attribute(host, StringTable.KH()) ?? Attribute(host, StringTable.RD());
        // A missing id and an id that context.Media does not know both lead to the same warning.
        if (relationshipId is null || !context.Media.TryGetValue(relationshipId, out var target))
        {
            context.Report.Add(DocxFindingSeverity.Warning, StringTable.Td(), StringTable.TE());
            return null;
        }
        // Bytes tries the prefixed form of the path and then the bare form, so a known id whose
        // part is missing under both names still ends up null here.
        var bytes = Bytes(context.Archive, target);
        if (bytes is null)
        {
            context.Report.Add(DocxFindingSeverity.Warning, StringTable.Td(), StringTable.Tc() + target + StringTable.Te());
            return null;
        }
        return (bytes, target);
    }

    /// <summary>
    /// Converts a drawing extent to points and falls back to 200 by 150 pt unless both sizes parse
    /// and lie strictly between 0 and one billion.
    /// </summary>
    private static (double WidthPt, double HeightPt) ExtentPt(XmlElement extent)
    {
        var cx = Attribute(extent, StringTable.jB());
        var cy = Attribute(extent, StringTable.jb());
        // Parsing uses the invariant culture. "NaN" or "Infinity" parse successfully but fail the
        // range checks, so they also fall back, as do zero or negative sizes.
        if (cx is not null && cy is not null
            && double.TryParse(cx, NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
            && double.TryParse(cy, NumberStyles.Float, CultureInfo.InvariantCulture, out var h)
            && w > 0 && w < 1_000_000_000 && h > 0 && h < 1_000_000_000)
        {
            // EMU→pt (12700 EMU/pt).
            return (w / EmusPerPoint, h / EmusPerPoint);
        }
        // The fallback is used as a whole: one bad dimension discards the other, even if that one
        // is valid.
        return (200, 150);
    }

    /// <summary>
    /// Returns the full contents of the first entry found, trying the table prefix plus the path
    /// without its leading slash first, then the bare path. Returns null when neither entry exists.
    /// </summary>
    private static byte[]? Bytes(ZipArchive archive, string part)
    {
        // For part "/media/a.png", the candidates are the prefix followed by "media/a.png", and
        // then "media/a.png".
        foreach (var name in new[] { StringTable.Su() + part.TrimStart('/'), part.TrimStart('/') })
        {
            var entry = Entry(archive, name);
            if (entry is null)
            {
                continue;
            }
            // Exceptions from opening or reading the entry are not caught here and reach the
            // caller.
            using var stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        return null;
    }

    /// <summary>
    /// Loads each entry named in DefaultNames into a map keyed by that name. Entries that are
    /// missing or fail with IO or data errors are skipped.
    /// </summary>
    private static IReadOnlyDictionary<string, ReadOnlyMemory<byte>> Pictures(ZipArchive archive)
    {
        // The dictionary is created only on the first successful read, so an archive with none of
        // the names returns the shared EmptyParts without allocating.
        Dictionary<string, ReadOnlyMemory<byte>>? pictures = null;
        foreach (var suffix in DefaultNames)
        {
            var entry = Entry(archive, suffix);
            if (entry is null)
            {
                continue;
            }
            try
            {
                using var stream = entry.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                (pictures ??= new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal))[suffix] = buffer.ToArray();
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException)
            {
            }
        }
        // A later read failure does not remove names that were already stored.
        return pictures ?? EmptyParts;
    }

    /// <summary>
    /// Looks up the relationship attribute of a legacy picture in context.Media and returns the
    /// target path, or null when the attribute is absent or unknown.
    /// </summary>
    private static string? PictureKey(ReadContext context, XmlElement pict)
    {
        string? relationshipId = Attribute(pict, StringTable.jD());
        if (relationshipId is null || !context.Media.TryGetValue(relationshipId, out var target))
        {
            return null;
        }
        return target;
    }

    /// <summary>
    /// Maps relationship ids of one table-named part to their targets. When an id is repeated, the
    /// first occurrence wins, because GroupBy keeps source order.
    /// </summary>
    private static Dictionary<string, string> RelationshipTargets(ZipArchive archive) =>
        OpcPaket.LiesBeziehungen(archive, StringTable.TF())
            .GroupBy(relationship => relationship.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Ziel, StringComparer.Ordinal);

    /// <summary>
    /// Builds a map from numbering id to whether that list shows numbers rather than bullets. It is
    /// read in two passes: abstract definitions first, then the num entries that point at them.
    /// </summary>
    private static Dictionary<string, bool> NumberedLists(ZipArchive archive)
    {
        var result = new Dictionary<string, bool>(StringComparer.Ordinal);
        var entry = Entry(archive, StringTable.Tf());
        if (entry is null)
        {
            return result;
        }
        // Parse or IO errors end the read quietly, keeping any entries collected so far. A missing
        // part or root gives an empty map.
        try
        {
            var root = LoadXml(entry).DocumentElement;
            if (root is null)
            {
                return result;
            }
            var abstractNumbered = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Each abstract definition is judged only by its first lvl descendant. A later
            // abstractNum with the same id overwrites the earlier one.
            foreach (var abstractNumbering in Descendants(root).Where(candidate => LocalName(candidate) == "abstractNum"))
            {
                var abstractId = Attribute(abstractNumbering, StringTable.TG());
                if (abstractId is null)
                {
                    continue;
                }
                var level = Descendants(abstractNumbering).FirstOrDefault(candidate => LocalName(candidate) == "lvl");
                // The format comes from the value attribute of a table-named child of that level.
                // A missing level, child or attribute leaves format null, which counts as not
                // numbered.
                var format = level is null ? null : Attribute(ChildElement(level, StringTable.Mz()), StringTable.Cb());
                // Numbered means the format exists and is neither of two table values, compared
                // without regard to case.
                abstractNumbered[abstractId] = format is not null
                    && !string.Equals(format, StringTable.Tg(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(format, StringTable.Bt(), StringComparison.OrdinalIgnoreCase);
            }
            // A num entry is recorded only when it has an id and refers to an abstract id seen in
            // the first pass. Others are left out, so callers cannot tell them apart from unknown
            // ids.
            foreach (var numbering in Descendants(root).Where(candidate => LocalName(candidate) == "num"))
            {
                var numberingId = Attribute(numbering, StringTable.sd());
                var abstractId = Attribute(ChildElement(numbering, StringTable.TG()), StringTable.Cb());
                if (numberingId is not null && abstractId is not null && abstractNumbered.TryGetValue(abstractId, out var numbered))
                {
                    result[numberingId] = numbered;
                }
            }
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException or IOException)
        {
        }
        return result;
    }

    /// <summary>
    /// Returns the first body element anywhere under the document root. Parse and IO exceptions
    /// from LoadXml are not caught here.
    /// </summary>
    private static XmlElement? DocumentBody(ZipArchiveEntry entry)
    {
        var root = LoadXml(entry).DocumentElement;
        if (root is null)
        {
            return null;
        }
        return Descendants(root).FirstOrDefault(candidate => LocalName(candidate) == "body");
    }

    /// <summary>
    /// Parses a zip entry into an XmlDocument without a resolver. A document with a DTD throws
    /// XmlException because DTD processing is prohibited.
    /// </summary>
    private static XmlDocument LoadXml(ZipArchiveEntry entry)
    {
        // Entity expansion is capped at 1024 characters, and CloseInput lets disposing the reader
        // close the entry stream as well.
        var settings = new XmlReaderSettings
        {
            XmlResolver = null,
            DtdProcessing = DtdProcessing.Prohibit,
            MaxCharactersFromEntities = 1024,
            CloseInput = true
        };
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, settings);
        var document = new XmlDocument { XmlResolver = null };
        document.Load(reader);
        return document;
    }

    private static ZipArchiveEntry? Entry(ZipArchive archive, string part) => OpcPaket.FindeTeil(archive, part);

    /// <summary>
    /// Copies four core properties into the FlowDocument. If the part is missing, cannot be parsed
    /// or has no root, the document is left untouched.
    /// </summary>
    private static void Metadata(ZipArchive archive, FlowDocument document)
    {
        var entry = Entry(archive, StringTable.TH());
        if (entry is null)
        {
            return;
        }
        XmlElement? properties;
        try
        {
            properties = LoadXml(entry).DocumentElement;
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException or IOException or InvalidDataException)
        {
            return;
        }
        if (properties is null)
        {
            return;
        }

        // Each property is overwritten even when its element is absent, and in that case it
        // becomes null.
        document.Title = Value(StringTable.md());
        document.Subject = Value(StringTable.Th());
        document.Author = Value(StringTable.TI());
        document.Keywords = Value(StringTable.Ti());

        // Uses the first direct child with that local name and takes its InnerText, which joins
        // the text of nested elements as well.
        string? Value(string localName) => ChildElement(properties, localName)?.InnerText;
    }

    /// <summary>
    /// Derives a heading level of 1 to 6 from the paragraph style id, or 0 when the style is not a
    /// heading. The style name must end in digits and its leading part must contain one of two
    /// table-supplied markers.
    /// </summary>
    private static int HeadingLevel(XmlElement? properties)
    {
        var style = Attribute(ChildElement(properties, StringTable.sc()), StringTable.Cb());
        if (style is null)
        {
            return 0;
        }

        // Scans backwards for the last non-digit, so the style is split into a name and the
        // trailing digit run. Only the first non-digit found decides the result.
        for (var index = style.Length - 1; index >= 0; index--)
        {
            if (!char.IsDigit(style[index]))
            {
                var name = style[..(index + 1)];
                var number = style[(index + 1)..];
                // An id made only of digits never reaches this point and returns 0 below. A
                // trailing number too large for int fails TryParse and also gives 0.
                if (number.Length > 0
                    && (name.Contains(StringTable.TJ(), StringComparison.OrdinalIgnoreCase)
                        || name.Contains(StringTable.Tj(), StringComparison.OrdinalIgnoreCase))
                    && int.TryParse(number, out var level))
                {
                    // A name containing a marker followed by "12" parses to 12 and is clamped to
                    // 6. A trailing "0" is raised to 1.
                    return Math.Clamp(level, 1, 6);
                }
                return 0;
            }
        }
        return 0;
    }

    /// <summary>
    /// A run counts as italic when the table-named toggle element is present and its value is not
    /// one of the off values.
    /// </summary>
    private static bool IsItalic(XmlElement run) => OffToggle(ChildElement(run, StringTable.TK()), StringTable.Tk());

    /// <summary>
    /// For each element of one table-named kind, collects the indexes of the paragraphs directly
    /// before it that introduce it. These are at most four non-blank paragraphs, plus a heading,
    /// where the walk stops.
    /// </summary>
    private static IReadOnlySet<int> LeadInParagraphs(IReadOnlyList<XmlElement> elements)
    {
        var result = new HashSet<int>();
        for (var index = 0; index < elements.Count; index++)
        {
            if (LocalName(elements[index]) != StringTable.jP())
            {
                continue;
            }
            var paragraphs = 0;
            // The walk backwards stops at the first element of another kind. Blank paragraphs are
            // passed over without being added or counted.
            for (var previous = index - 1; previous >= 0; previous--)
            {
                if (LocalName(elements[previous]) != StringTable.SN())
                {
                    break;
                }
                // A heading ends the walk and is included. For elements [heading, "a", blank, "b",
                // target], the result is {0, 1, 3}.
                if (HeadingLevel(ChildElement(elements[previous], StringTable.SB())) > 0)
                {
                    result.Add(previous);
                    break;
                }
                if (CellText(elements[previous]).Trim().Length != 0)
                {
                    // The fifth non-blank paragraph stops the walk before it is added, so at most
                    // four are collected per target.
                    if (++paragraphs > 4)
                    {
                        break;
                    }
                    result.Add(previous);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Reads an on/off property. A missing element is off; a present element with no value
    /// attribute is on.
    /// </summary>
    private static bool OffToggle(XmlElement? properties, string element)
    {
        var child = ChildElement(properties, element);
        if (child is null)
        {
            return false;
        }
        var value = Attribute(child, StringTable.Cb());
        // Any value other than the three off values, compared case-insensitively except for the
        // middle one, counts as on.
        return value is null
            || !string.Equals(value, StringTable.CV(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(value, StringTable.N(), StringComparison.Ordinal)
            && !string.Equals(value, StringTable.Bt(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Descendants includes the cell itself, so a cell that is itself a tbl element also counts.
    /// </summary>
    private static bool HasTable(XmlElement cell) => Descendants(cell).Any(candidate => LocalName(candidate) == "tbl");

    /// <summary>
    /// Returns the first direct child element whose local name matches, whatever its namespace.
    /// Text, comment and other nodes are skipped.
    /// </summary>
    private static XmlElement? ChildElement(XmlElement? parent, string localName)
    {
        if (parent is null)
        {
            return null;
        }
        foreach (var node in parent.ChildNodes)
        {
            if (node is not XmlElement element)
            {
                continue;
            }
            if (LocalName(element) == localName)
            {
                return element;
            }
        }
        return null;
    }

    /// <summary>
    /// Lazily yields only the element children, in document order.
    /// </summary>
    private static IEnumerable<XmlElement> Elements(XmlElement parent)
    {
        foreach (var node in parent.ChildNodes)
        {
            if (node is XmlElement element)
            {
                yield return element;
            }
        }
    }

    /// <summary>
    /// Walks the subtree depth-first in document order without recursion, starting with parent
    /// itself. Children are pushed last to first so that the first child is popped first.
    /// </summary>
    private static IEnumerable<XmlElement> Descendants(XmlElement parent)
    {
        var stack = new Stack<XmlNode>();
        stack.Push(parent);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node is XmlElement element)
            {
                yield return element;
            }
            for (var child = node.LastChild; child is not null; child = child.PreviousSibling)
            {
                stack.Push(child);
            }
        }
    }

    /// <summary>
    /// Finds the first drawing below element that has no ancestor of the two table-named kinds
    /// between it and element, so drawings inside those wrappers are ignored.
    /// </summary>
    private static XmlElement? Drawing(XmlElement element) =>
        Descendants(element).FirstOrDefault(candidate => LocalName(candidate) == "drawing" && !IsNested(candidate, element));

    /// <summary>
    /// Because the walk starts at the parent, this can return the parent itself when its own local
    /// name matches.
    /// </summary>
    private static XmlElement? Descendant(XmlElement parent, string localName) =>
        Descendants(parent).FirstOrDefault(candidate => LocalName(candidate) == localName);

    /// <summary>
    /// Matches attributes by local name only, so a prefixed and an unprefixed attribute with the
    /// same local name are not told apart, and the first in attribute order wins.
    /// </summary>
    private static string? Attribute(XmlElement? element, string localName)
    {
        if (element is null)
        {
            return null;
        }
        foreach (XmlAttribute attribute in element.Attributes)
        {
            if (LocalName(attribute) == localName)
            {
                return attribute.Value;
            }
        }
        return null;
    }

    private static string LocalName(XmlNode node) => node.LocalName;

    /// <summary>
    /// Builds a frame for a SmartArt-style diagram. It prefers the shapes of the pre-rendered
    /// drawing part, and otherwise falls back to an indented text outline of the diagram data.
    /// </summary>
    private static LayoutObject? DiagramFrame(ReadContext context, XmlElement diagram, double width, double height)
    {
        // The data part path is resolved against the table prefix folder, just like the chart and
        // media parts.
        var target = Target(context, Attribute(diagram, StringTable.KC()));
        var dataPath = target is null ? null : CombinePath(StringTable.Su(), target);
        var data = dataPath is null ? null : XmlPart(context.Archive, dataPath);
        // A missing relationship, a missing part and a part that cannot be parsed all give the
        // same warning and no frame.
        if (data is null)
        {
            context.Report.Add(DocxFindingSeverity.Warning, StringTable.TL(), StringTable.Tl());
            return null;
        }
        var drawing = DiagramDrawing(context, data, dataPath!);
        if (drawing is not null)
        {
            var shapeTree = drawing.Elements().FirstOrDefault(element => element.Name.LocalName == "spTree");
            if (shapeTree is not null)
            {
                try
                {
                    // A group with no items, or a parse or argument error while reading it, falls
                    // through to the text outline instead of failing.
                    var group = ReadGroup(context, shapeTree, null, width, height, 0, true, null);
                    if (group.Items.Count > 0)
                    {
                        return group;
                    }
                }
                catch (Exception exception) when (exception is XmlException or InvalidOperationException or ArgumentException)
                {
                }
            }
        }
        // The outline needs at least one node line. Otherwise the diagram is reported and dropped.
        var lines = DiagramLines(data);
        if (lines.Count == 0)
        {
            context.Report.Add(DocxFindingSeverity.Warning, StringTable.TL(), StringTable.TM());
            return null;
        }
        context.Report.Add(DocxFindingSeverity.Info, StringTable.Tm(), StringTable.TN());
        var runs = new List<StyledRun>();
        var style = new TextStyle(StandardFont.Helvetica, 11, null, TextAlignment.Left, 0, 0, null, null);
        // Level-0 lines are bold. Deeper lines are indented with four no-break spaces per level,
        // capped at level 8, so level 2 gets 8 spaces and level 20 gets 32, followed by a
        // table-supplied marker.
        foreach (var (level, text) in lines)
        {
            // A separator run goes between lines but not before the first one.
            if (runs.Count > 0)
            {
                runs.Add(new StyledRun(StringTable.jV(), style));
            }
            var indent = level == 0 ? string.Empty : new string('\u00A0', 4 * Math.Min(level, 8)) + StringTable.Kc();
            runs.Add(new StyledRun(
                indent + CleanText(text),
                level == 0 ? new TextStyle(StandardFont.HelveticaBold, 11, null, TextAlignment.Left, 0, 0, null, null) : style));
        }
        // The frame keeps the size of the graphic, however many lines there are.
        return new TextFrame(runs, style) { FrameSize = new Size(width, height) };
    }

    /// <summary>
    /// Finds the drawing part for diagram data. It first follows the relId of a dataModelExt
    /// element through context.Media, then looks in the data part's own relationship file for a
    /// relationship whose Type ends in "/diagramDrawing".
    /// </summary>
    private static XElement? DiagramDrawing(ReadContext context, XElement data, string dataPath)
    {
        var extension = data.Descendants().FirstOrDefault(element => element.Name.LocalName == "dataModelExt");
        var relationshipId = extension?.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "relId")?.Value;
        var target = Target(context, relationshipId);
        if (target is not null)
        {
            var drawing = XmlPart(context.Archive, CombinePath(StringTable.Su(), target));
            if (drawing is not null)
            {
                return drawing;
            }
        }
        // The relationship file path is built from the data part's folder, a table prefix, its
        // file name and a table suffix. For a path with no slash, the folder is empty.
        var slash = dataPath.LastIndexOf('/');
        var folder = slash < 0 ? string.Empty : dataPath[..(slash + 1)];
        var relationshipsPath = folder + StringTable.CD() + dataPath[(slash + 1)..] + StringTable.Cd();
        var relationships = XmlPart(context.Archive, relationshipsPath);
        var relationship = relationships?.Elements().FirstOrDefault(element =>
            ((string?)element.Attribute("Type"))?.EndsWith("/diagramDrawing", StringComparison.Ordinal) == true);
        var drawingTarget = relationship?.Attribute(StringTable.Ce())?.Value;
        // The drawing target is resolved relative to the data part's folder, not the document
        // folder, because it comes from the data part's own relationships.
        if (drawingTarget is null || drawingTarget.Length <= 0)
        {
            return null;
        }
        return XmlPart(context.Archive, CombinePath(folder, drawingTarget));
    }

    private static List<(int Level, string Text)> DiagramLines(XElement data) =>
        DrawingMlDiagramData.NodeLines(data).Select(node => (node.Level, node.Text)).ToList();

    /// <summary>
    /// Builds a shape object from the shape's properties, style, transform and text body, sized to
    /// width and height.
    /// </summary>
    private static DrawingMlShapeObject ShapeObject(ReadContext context, XElement shape, double width, double height, double scaleX, double scaleY)
    {
        var shapeProperties = Child(shape, StringTable.mE());
        var style = Child(shape, StringTable.BT());
        var properties = DrawingMlReader.ReadShapeProperties(shapeProperties, style, context.Theme, width, height, null);
        ReportShapeFindings(context, properties);
        var transform = DrawingMlReader.ReadTransform(Child(shapeProperties, StringTable.Kg()));
        var textBody = Child(shape, StringTable.jI());
        var body = DrawingMlReader.ReadBodyProperties(Child(textBody, StringTable.Tn()));
        // When both a shape transform and a separate text transform exist, the gaps between the
        // two boxes, scaled to the frame, are added to the body insets. For outer x 10, width 100
        // and inner x 15, width 80, the left gap is 5 times scaleX and the right gap is 15 times
        // scaleX, both passed through InsetPt.
        if (transform is { } outer && DrawingMlReader.ReadTransform(Child(shape, StringTable.TO())) is { } inner)
        {
            body = body with
            {
                LeftInsetPt = body.LeftInsetPt + InsetPt((inner.XPt - outer.XPt) * scaleX),
                TopInsetPt = body.TopInsetPt + InsetPt((inner.YPt - outer.YPt) * scaleY),
                RightInsetPt = body.RightInsetPt + InsetPt((outer.XPt + outer.WidthPt - (inner.XPt + inner.WidthPt)) * scaleX),
                BottomInsetPt = body.BottomInsetPt + InsetPt((outer.YPt + outer.HeightPt - (inner.YPt + inner.HeightPt)) * scaleY)
            };
        }
        var text = DrawingMlTextReader.ReadTextBody(textBody, style, context.Theme, CleanText);
        // The stored transform is placed at the origin with the frame's size. Only rotation and
        // flips are kept, and a missing transform gives no rotation or flip.
        return new DrawingMlShapeObject(
            properties,
            width,
            height,
            text.Runs,
            text.ParagraphStyle,
            body,
            new DrawingMlTransform(0, 0, width, height, transform?.RotationDeg ?? 0, transform?.FlipH ?? false, transform?.FlipV ?? false));
    }

    /// <summary>
    /// Resolves a chart part and builds a chart frame. It adds a warning when nothing can be built,
    /// a warning for unsupported features and an info finding for approximations, and a single
    /// chart can carry both of the last two.
    /// </summary>
    private static LayoutObject? ChartFrame(ReadContext context, XmlElement chart, double width, double height)
    {
        var target = Target(context, Attribute(chart, StringTable.jD()));
        var part = target is null ? null : XmlPart(context.Archive, CombinePath(StringTable.Su(), target));
        if (part is null)
        {
            context.Report.Add(DocxFindingSeverity.Warning, StringTable.To(), StringTable.TP());
            return null;
        }
        var result = DrawingMlChartBuilder.Build(part, context.Theme, CleanText);
        if (result.Chart is null)
        {
            context.Report.Add(DocxFindingSeverity.Warning, StringTable.Tp(), StringTable.TQ() + result.PlotNames + StringTable.Tq());
            return null;
        }
        if (result.Unsupported.Count > 0)
        {
            context.Report.Add(
                DocxFindingSeverity.Warning,
                StringTable.Tp(),
                $"{StringTable.TR()}{result.PlotNames}{StringTable.Tr()}{string.Join(StringTable.MJ(), result.Unsupported)}{StringTable.aC()}");
        }
        if (result.Approximations.Count > 0)
        {
            context.Report.Add(
                DocxFindingSeverity.Info,
                StringTable.TS(),
                $"{StringTable.TR()}{result.PlotNames}{StringTable.Ts()}{string.Join(StringTable.MJ(), result.Approximations)}{StringTable.aC()}");
        }
        // The size of the graphic overrides whatever size the builder assigned.
        result.Chart.FrameSize = new Size(width, height);
        return result.Chart;
    }

    /// <summary>
    /// Maps a relationship id to its target path through context.Media. A null id and an unknown id
    /// both give null.
    /// </summary>
    private static string? Target(ReadContext context, string? relationshipId)
    {
        if (relationshipId is null || !context.Media.TryGetValue(relationshipId, out var target))
        {
            return null;
        }
        return target;
    }

    /// <summary>
    /// Joins folder and target into an archive path without a leading slash. A target starting with
    /// "/" ignores folder, so "/x/y" gives "x/y", while folder "word/" with "media/a.png" gives
    /// "word/media/a.png".
    /// </summary>
    private static string CombinePath(string folder, string target)
    {
        var path = target.StartsWith('/') ? target[1..] : folder + target;
        var segments = new List<string>();
        // Backslashes count as separators. Empty segments and one table-named segment are dropped.
        foreach (var segment in path.Replace('\\', '/').Split('/'))
        {
            if (segment.Length == 0 || segment == StringTable.aC())
            {
                continue;
            }
            // A second table-named segment removes the previous segment. At the root it is
            // ignored, so the result never climbs above the archive root.
            if (segment == StringTable.CF())
            {
                if (segments.Count > 0)
                {
                    segments.RemoveAt(segments.Count - 1);
                }
            }
            else
            {
                segments.Add(segment);
            }
        }
        return string.Join('/', segments);
    }

    /// <summary>
    /// Loads a part as an XElement. A missing entry, an empty root and parse, IO or zip data errors
    /// all give null.
    /// </summary>
    private static XElement? XmlPart(ZipArchive archive, string part)
    {
        var entry = Entry(archive, part);
        if (entry is null)
        {
            return null;
        }
        try
        {
            var root = LoadXml(entry).DocumentElement;
            return root is not null ? ToXElement(root) : null;
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException or IOException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds an image frame from the first blip's embed relationship, stretched to the frame. A
    /// missing id, an unknown id or an unreadable part gives a warning and null.
    /// </summary>
    private static LayoutObject? PictureFrame(ReadContext context, XElement picture, double width, double height, ShapeTransform placement)
    {
        var blip = picture.Descendants().FirstOrDefault(element => element.Name.LocalName == "blip");
        var relationshipId = blip?.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "embed")?.Value;
        string? target = null;
        var bytes = relationshipId is not null && context.Media.TryGetValue(relationshipId, out target)
            ? Bytes(context.Archive, target)
            : null;
        if (bytes is null)
        {
            context.Report.Add(DocxFindingSeverity.Warning, StringTable.Td(), StringTable.TT());
            return null;
        }
        // Flips are only reported as an info finding. The frame is built without them.
        if (placement.FlipH || placement.FlipV)
        {
            context.Report.Add(DocxFindingSeverity.Info, StringTable.Tt(), StringTable.TU());
        }
        try
        {
            // The angle is negated for the frame's rotation, and a zero angle is kept as plain 0.
            return new ImageFrame(bytes, ImageFit.Stretch)
            {
                FrameSize = new Size(width, height),
                Rotation = placement.ArcDegrees == 0 ? 0 : -placement.ArcDegrees,
                StructureAltText = StringTable.Tb()
            };
        }
        catch (ArgumentException)
        {
            context.Report.Add(DocxFindingSeverity.Warning, StringTable.TC(), StringTable.Tc() + target + StringTable.Tu());
            return null;
        }
    }

    /// <summary>
    /// Routes a graphic to the diagram or chart builder, preferring the diagram when both are
    /// present. Anything else gives an info finding and no frame.
    /// </summary>
    private static LayoutObject? GraphicFrame(ReadContext context, XmlElement graphic, double width, double height)
    {
        var chart = Descendant(graphic, StringTable.KB());
        var diagram = Descendant(graphic, StringTable.Kb());
        if (chart is null && diagram is null)
        {
            context.Report.Add(DocxFindingSeverity.Info, StringTable.To(), StringTable.TV());
            return null;
        }
        try
        {
            var frame = diagram is not null
                ? DiagramFrame(context, diagram, width, height)
                : ChartFrame(context, chart!, width, height);
            // Size is set again and Layout runs here, so a layout error is caught below along with
            // the builder's errors.
            if (frame is not null)
            {
                frame.FrameSize = new Size(width, height);
                frame.Layout(new Size(width, height));
            }
            return frame;
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException or ArgumentException)
        {
            // The finding category follows the kind of graphic that was chosen.
            context.Report.Add(
                DocxFindingSeverity.Warning,
                diagram is not null ? StringTable.TL() : StringTable.To(),
                StringTable.Tv() + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// True when the element holds a drawing outside the nested wrappers and has no table-named
    /// descendant at all, including the element itself.
    /// </summary>
    private static bool IsDrawingOnly(XmlElement element) => Drawing(element) is not null && Descendant(element, StringTable.TW()) is null;

    /// <summary>
    /// Walks up from element's parent toward container and reports whether either of the two
    /// table-named kinds appears strictly between them. If container is not an ancestor, the walk
    /// goes on to the document root.
    /// </summary>
    private static bool IsNested(XmlElement element, XmlElement container)
    {
        for (var node = element.ParentNode; node is not null && node != container; node = node.ParentNode)
        {
            var name = LocalName(node);
            if (name == StringTable.Tw() || name == StringTable.TX())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same upward walk as IsNested, but only the second of its two kinds counts.
    /// </summary>
    private static bool IsInsideAlternative(XmlElement element, XmlElement container)
    {
        for (var node = element.ParentNode; node is not null && node != container; node = node.ParentNode)
        {
            if (LocalName(node) == StringTable.TX())
            {
                return true;
            }
        }
        return false;
    }
}
