/*
 * Converts drawing elements in a DOCX body into layout runs. ReadDrawing picks the placement
 * element and routes it to the graphic-frame readers, a single shape (ReadShape) or a group
 * (ReadGroup). Groups recurse through nested groups, scale child coordinates into the group frame
 * and compose rotations and flips through ShapeTransform. Shape text boxes are read into runs and
 * paragraphs, with defaults taken from an archive entry. Every result is sized, laid out and then
 * returned as anchored or inline by CombineInterpretationCanvasLayout. Problems are recorded in
 * p.Findings instead of being thrown, and the drawing is then dropped as null.
 */
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Layout.Office.DrawingMl;
using AlnoTo.Office;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using AlnoTo.Fonts;
using V = AlnoTo.Layout.Office.StringTable;

namespace AlnoTo.Layout.Office.Docx;

public static partial class DocxReader
{
    /// <summary>Liest einen Zeichenbereich (Form, Gruppe oder eingebettete Grafik) und liefert ihn als Lauf.</summary>
    static StyledRun? ReadDrawing(ReadContext p, XmlElement drawing, List<FloatingObject> floats)
    {
        // Only the first child that IsDrawingPlacement accepts is used; a drawing without one
        // yields no run and no finding.
        var placement = ChildElements(drawing).FirstOrDefault(IsDrawingPlacement);
        if (placement == null)
            return null;
        // A placement whose V.Tx() child carries V.TY() equal to V.P() is skipped silently, before
        // its extent is read.
        if (string.Equals(Attr(Child(placement, V.Tx()), V.TY()), V.P(), StringComparison.Ordinal))
            return null;
        // The four candidates are looked up independently, so several may be present; the
        // graphic-object branches below take precedence over shape and group.
        var graphicData = Descendant(placement, V.Ty());
        var shape = graphicData == null ? null : Child(graphicData, V.TZ());
        var group = graphicData == null ? null : Child(graphicData, V.TW());
        var graphicObject = graphicData == null ? null : Child(graphicData, V.Kb());
        var alternateObject = graphicData == null ? null : Child(graphicData, V.KB());
        var (w, h) = ExtentPt(Child(placement, V.TB()));
        if (graphicObject != null || alternateObject != null)
        {
            // The finding code tells the two frame kinds apart: V.TL() for graphicObject, V.To()
            // for the alternate object and for all shape and group findings.
            var code = graphicObject != null ? V.TL() : V.To();
            if (w <= 0 || h <= 0)
            {
                p.Findings.Add(DocxFindingSeverity.Warning, code, V.Tz());
                return null;
            }
            LayoutObject? content;
            try
            {
                // graphicObject goes to DiagramFrame; otherwise alternateObject (non-null here)
                // goes to ChartFrame. Only XML, invalid-operation and argument exceptions become
                // warnings, and any other exception propagates to the caller.
                content = graphicObject != null ? DiagramFrame(p, graphicObject, w, h) : ChartFrame(p, alternateObject, w, h);
            }
            catch (Exception ex) when (ex is XmlException or InvalidOperationException or ArgumentException)
            {
                p.Findings.Add(DocxFindingSeverity.Warning, code, V.tA() + ex.Message);
                return null;
            }
            if (content != null)
                return CombineInterpretationCanvasLayout(p, placement, content, w, h, floats);
            return null;
        }
        // A line may be flat in one dimension: w=100, h=0 passes, but w=0, h=0 or any negative
        // extent fails. Only a single shape can count as a line, never a group.
        var isLine = shape != null && (w > 0 || h > 0) && (w >= 0 && h >= 0) && IsLineShape(shape);
        // && binds tighter than ||, so this rejects a drawing with neither shape nor group, or one
        // with a zero or negative extent that is not a line. The message differs between these two
        // cases.
        if (shape == null && group == null || (w <= 0 || h <= 0) && !isLine)
        {
            p.Findings.Add(DocxFindingSeverity.Warning, V.To(), shape == null && group == null ? V.tB() : V.ta());
            return null;
        }
        LayoutObject drawn;
        try
        {
            // When both a shape and a group exist, the shape wins. The XElement copy and the DOM
            // element are passed together because the readers use both trees.
            if (shape == null)
                drawn = ReadGroup(p, ToXElement(group), group, w, h, 0);
            else
                drawn = ReadShape(p, ToXElement(shape), shape, w, h);
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or ArgumentException)
        {
            p.Findings.Add(DocxFindingSeverity.Warning, V.To(), V.tb() + ex.Message);
            return null;
        }
        return CombineInterpretationCanvasLayout(p, placement, drawn, w, h, floats);
    }

    /// <summary>Prüft, ob die Form eine Linie ist.</summary>
    static bool IsLineShape(XmlElement shape)
    {
        var geometry = Descendant(shape, V.qk());
        // A missing geometry element or a preset other than Line both give false.
        return geometry != null && DrawingMlGeometry.Classify(Attr(geometry, V.qc())) == DrawingMlPreset.Line;
    }

    /// <summary>Setzt die Rahmengröße und platziert den Inhalt eingebettet oder schwebend.</summary>
    static StyledRun CombineInterpretationCanvasLayout(ReadContext p, XmlElement dg, LayoutObject content, double defW, double defH, List<FloatingObject> localFonts)
    {
        // FrameSize must be set before Layout so layout works against the final extent.
        content.FrameSize = new Size(defW, defH);
        content.Layout(new Size(defW, defH));
        // Only a placement with local name V.tC() becomes an AnchoredObject with zero offset. Any
        // other placement is handed to DrawInlineImage along with the floating-object list, which
        // is named localFonts here.
        if (LocalName(dg) == V.tC())
            return new AnchoredObject(content, defW, defH, 0d).ToRun(null);
        return DrawInlineImage(p, dg, content, defW, defH, localFonts);
    }

    /// <summary>Liest eine einzelne Form mit Eigenschaften, Textrahmen und Transformation.</summary>
    static DrawingMlShapeObject ReadShape(ReadContext p, XElement shape, XmlElement shapeDom, double w, double h, ShapeTransform? parent = null)
    {
        var spPr = Child(shape, V.mE());
        // Media references inside the properties are resolved lazily through LoadMediaBytes with
        // the current context.
        var properties = DrawingMlReader.ReadShapeProperties(spPr, Child(shape, V.BT()), p.Theme, w, h, relId => LoadMediaBytes(p, relId));
        ReportShapeFindings(p, properties);
        var xfrm = DrawingMlReader.ReadTransform(Child(spPr, V.Kg()));
        var body = DrawingMlReader.ReadBodyProperties(Child(shape, V.Tn()));
        // Text wraps to the width left after the body insets, clamped to at least 1 pt. For
        // example, w=100 with 7.2 pt insets gives 85.6, while insets larger than w give 1.
        var text = ReadTextbox(p, shapeDom, Math.Max(1d, w - body.LeftInsetPt - body.RightInsetPt));
        // Unsupported body features are reported only when there is text they could affect.
        if (text.Paragraphs.Count > 0 && body.UnsupportedFeatures.Count > 0)
        {
            p.Findings.Add(DocxFindingSeverity.Info, V.tc(), V.tD() + string.Join(V.MJ(), body.UnsupportedFeatures) + V.aC());
        }
        // The shape's own rotation and flips are composed onto the parent group transform. The
        // result is placed at 0,0 because ReadGroup positions the item itself.
        var transform = (parent ?? ShapeTransform.Identity).Then(xfrm?.RotationDeg ?? 0d, xfrm?.FlipH ?? false, xfrm?.FlipV ?? false);
        return new DrawingMlShapeObject(properties, w, h, text.Runs, text.Style, body,
            new DrawingMlTransform(0d, 0d, w, h, transform.ArcDegrees, transform.FlipH, transform.FlipV))
        { Paragraphs = text.Paragraphs, OuterParagraphSpacing = true };
    }

    /// <summary>Meldet nicht unterstützte Geometrien und Merkmale einer Form.</summary>
    static void ReportShapeFindings(ReadContext p, DrawingMlShapeProperties properties)
    {
        // Presets that classify as Other are reported by name and still read.
        if (properties.Preset == DrawingMlPreset.Other)
        {
            p.Findings.Add(DocxFindingSeverity.Info, V.td(), V.tE() + properties.PresetName + V.te());
        }
        if (properties.UnsupportedFeatures.Count > 0)
        {
            p.Findings.Add(DocxFindingSeverity.Info, V.Tt(), V.tF() + string.Join(V.MJ(), properties.UnsupportedFeatures) + V.aC());
        }
    }

    /// <summary>Liest den Inhalt eines Textrahmens als Läufe und Absätze.</summary>
    static TextboxContent ReadTextbox(ReadContext p, XmlElement shapeDom, double width)
    {
        // The first descendant that IsTextboxContent accepts relative to this shape is used.
        // Without one, an empty text box with an 11 pt left-aligned default style is returned.
        var content = Descendants(shapeDom).FirstOrDefault(e => IsTextboxContent(e, shapeDom));
        if (content == null)
        {
            return new TextboxContent(Array.Empty<StyledRun>(), new TextStyle(default, 11d, null, TextAlignment.Left, 0d, 0d, null, null), Array.Empty<DrawingMlTextParagraph>());
        }
        var defaults = ReadDefaultParagraph(p);
        var runs = new List<StyledRun>();
        var paragraphs = new List<DrawingMlTextParagraph>();
        var alignment = TextAlignment.Left;
        var first = true;
        // Children other than tables, V.tf() elements and paragraphs are ignored. V.tf() content
        // is dropped and only an info finding is recorded.
        foreach (var child in ChildElements(content))
        {
            var name = LocalName(child);
            if (name == V.jP())
            {
                var table = BuildTable(child, width);
                if (table != null)
                {
                    paragraphs.Add(new DrawingMlTextParagraph(Array.Empty<StyledRun>(), TextAlignment.Left) { Block = table });
                }
            }
            else if (name == V.tf())
            {
                p.Findings.Add(DocxFindingSeverity.Info, V.tc(), V.tG());
            }
            else if (name == V.SN())
            {
                var pPr = Child(child, V.SB());
                // Block content of a paragraph is emitted as its own paragraph entries before the
                // paragraph's text entry.
                foreach (var block in ParagraphBlocks(p, child))
                {
                    paragraphs.Add(new DrawingMlTextParagraph(Array.Empty<StyledRun>(), ParagraphAlignment(pPr) ?? defaults.Alignment) { Block = block });
                }
                var paragraphRuns = ReadParagraphRuns(p, child, out _, out _, out _, null);
                // The flat run list takes its alignment from the first paragraph only. Each later
                // paragraph is preceded by a V.jV() separator run that is styled like that
                // paragraph's first run, or unstyled if it has none.
                if (first)
                    alignment = ParagraphAlignment(pPr) ?? defaults.Alignment;
                else
                    runs.Add(new StyledRun(V.jV(), paragraphRuns.FirstOrDefault()?.Style));
                runs.AddRange(paragraphRuns);
                first = false;
                var paragraph = ApplyParagraphProperties(pPr, defaults);
                var bullet = ReadListMarker(p, pPr)?.TrimEnd();
                // Each text paragraph merges its own properties over the document defaults and
                // keeps its marker without trailing whitespace.
                paragraphs.Add(paragraph with { Runs = paragraphRuns, Bullet = bullet });
            }
        }
        // A box with only blank runs and no block content collapses to empty, but it keeps the
        // alignment found for the first paragraph.
        if (runs.All(IsBlankRun) && paragraphs.All(HasNoBlock))
        {
            return new TextboxContent(Array.Empty<StyledRun>(), new TextStyle(default, 11d, null, alignment, 0d, 0d, null, null), Array.Empty<DrawingMlTextParagraph>());
        }
        return new TextboxContent(runs, new TextStyle(default, 11d, null, alignment, 0d, 0d, null, null), paragraphs);
    }

    /// <summary>Liest die Standard-Absatzeigenschaften aus den Dokumentvorlagen.</summary>
    static DrawingMlTextParagraph ReadDefaultParagraph(ReadContext p)
    {
        var result = new DrawingMlTextParagraph(Array.Empty<StyledRun>(), TextAlignment.Left);
        // Without the V.tg() archive entry, left alignment with no spacing is the default.
        var entry = Entry(p.Archive, V.tg());
        if (entry == null)
            return result;
        try
        {
            var root = LoadXml(entry).DocumentElement;
            if (root == null)
                return result;
            // The document-level default paragraph properties are applied first, then the default
            // paragraph style overrides them. A missing element along the chain is passed on as
            // null.
            result = ApplyParagraphProperties(Child(Child(Child(root, V.tH()), V.th()), V.SB()), result);
            var style = ChildElements(root).FirstOrDefault(IsDefaultParagraphStyle);
            if (style != null)
                result = ApplyParagraphProperties(Child(style, V.SB()), result);
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or IOException or InvalidDataException)
        {
        }
        // Parse and read errors are swallowed, so the caller gets whatever was applied before the
        // failure.
        return result;
    }

    /// <summary>Überträgt Ausrichtung, Einzüge und Abstände eines Absatzes.</summary>
    static DrawingMlTextParagraph ApplyParagraphProperties(XmlElement? pPr, DrawingMlTextParagraph baseParagraph)
    {
        // Each property is replaced only when present, so the base values survive for anything pPr
        // omits, including a null pPr.
        var result = baseParagraph with { Alignment = ParagraphAlignment(pPr) ?? baseParagraph.Alignment };
        var ind = Child(pPr, V.tI());
        if (ind != null)
        {
            // Each indent side accepts either of two attribute names; the first one present wins.
            if (TwipsToPt(Attr(ind, V.Bo()) ?? Attr(ind, V.sv())) is double left)
                result = result with { LeftIndentPt = left };
            if (TwipsToPt(Attr(ind, V.BP()) ?? Attr(ind, V.sV())) is double right)
                result = result with { RightIndentPt = right };
            // A hanging indent takes precedence over a first-line indent and is stored negated.
            // For example, a hanging value of 18 pt gives FirstLineIndentPt = -18.
            if (TwipsToPt(Attr(ind, V.ti())) is double hanging)
                result = result with { FirstLineIndentPt = -hanging };
            else if (TwipsToPt(Attr(ind, V.tJ())) is double firstLine)
                result = result with { FirstLineIndentPt = firstLine };
        }
        var spacing = Child(pPr, V.sA());
        if (spacing != null)
        {
            // Negative before and after spacing is clamped to 0.
            if (TwipsToPt(Attr(spacing, V.tj())) is double before)
                result = result with { SpaceBeforePt = Math.Max(0d, before) };
            if (TwipsToPt(Attr(spacing, V.tK())) is double after)
                result = result with { SpaceAfterPt = Math.Max(0d, after) };
            // With no rule or the V.sB() rule, the value is a multiple of a 240-twip single line.
            // For example, 360 twips is 18 pt, and 18*20/240 gives a factor of 1.5. Any other rule
            // gives an exact point spacing with factor 1.
            if (TwipsToPt(Attr(spacing, V.mp())) is double line && line > 0d)
            {
                var rule = Attr(spacing, V.sa());
                var auto = rule == null || rule == V.sB();
                result = auto
                    ? result with { LineSpacingFactor = line * 20d / 240d, LineSpacingPt = 0d }
                    : result with { LineSpacingPt = line, LineSpacingFactor = 1d };
            }
        }
        return result;
    }

    /// <summary>Liest die Absatzausrichtung; null, wenn keine oder eine unbekannte angegeben ist.</summary>
    static TextAlignment? ParagraphAlignment(XmlElement? pPr)
    {
        // Right, justify and left each accept two spellings. An unknown value returns null so
        // callers fall back to their default.
        var value = Attr(Child(pPr, V.tk()), V.Cb());
        if (value == null)
            return null;
        if (value == V.Bw())
            return TextAlignment.Center;
        if (value == V.BP() || value == V.sV())
            return TextAlignment.Right;
        if (value == V.tL() || value == V.tl())
            return TextAlignment.Justify;
        if (value == V.Bo() || value == V.sv())
            return TextAlignment.Left;
        return null;
    }

    /// <summary>Liest eine Gruppe von Formen samt verschachtelten Gruppen in ihr Kind-Koordinatensystem.</summary>
    static ObjectGroup ReadGroup(ReadContext p, XElement group, XmlElement? groupDom, double w, double h, int depth, bool detached = false, ShapeTransform? parent = null)
    {
        var result = new ObjectGroup();
        var xfrm = Child(Child(group, V.tM()), V.Kg());
        // The child frame defines the group's internal coordinate system. Its extent against the
        // group's real size gives the scale factors, and a zero child extent means scale 1.
        var (childX, childY, childW, childH) = ChildFrame(xfrm, w, h);
        var transform = (parent ?? ShapeTransform.Identity).Then(RotationDeg(xfrm), IsFlipped(xfrm, V.Qt()), IsFlipped(xfrm, V.QU()));
        var scaleX = childW > 0d ? w / childW : 1d;
        var scaleY = childH > 0d ? h / childH : 1d;
        // When a DOM counterpart exists, children[i] and domChildren[i] are assumed to be the same
        // element. The loop therefore stops at the shorter list unless the group is detached.
        var domChildren = groupDom == null ? new List<XmlElement>() : ChildElements(groupDom).ToList();
        var children = group.Elements().ToList();
        for (int i = 0; i < children.Count && (detached || i < domChildren.Count); i++)
        {
            // At most 5000 items are read per group level; anything beyond is dropped with a
            // warning.
            if (result.Items.Count >= 5000)
            {
                p.Findings.Add(DocxFindingSeverity.Warning, V.To(), V.tm());
                break;
            }
            var child = children[i];
            var name = child.Name.LocalName;
            // In detached mode V.jG() elements are treated as plain shapes. Pictures and graphic
            // frames are skipped with an info finding because there is no DOM element to read them
            // from.
            if (detached && name == V.jG())
                name = V.TZ();
            if (!(name == V.TZ() || name == V.jH() || name == V.jg() || name == V.jh() || name == V.tN()))
                continue;
            if (detached && (name == V.jg() || name == V.jh()))
            {
                p.Findings.Add(DocxFindingSeverity.Info, V.To(), V.tn());
                continue;
            }
            XElement? childXfrm;
            if (name == V.jH())
                childXfrm = Child(Child(child, V.tM()), V.Kg());
            else if (name == V.jh())
                childXfrm = Child(child, V.Kg());
            else
                childXfrm = Child(Child(child, V.mE()), V.Kg());
            // Children without a readable transform are skipped, since they cannot be placed.
            if (DrawingMlReader.ReadTransform(childXfrm) is not DrawingMlTransform frame)
                continue;
            var itemW = frame.WidthPt * scaleX;
            var itemH = frame.HeightPt * scaleY;
            LayoutObject? item;
            if (name == V.jH())
            {
                // Nesting is limited to 16 levels to bound recursion; deeper groups are dropped
                // with a warning.
                if (depth >= 16)
                {
                    p.Findings.Add(DocxFindingSeverity.Warning, V.To(), V.tO());
                    continue;
                }
                // Nested groups get this group's composed transform as their parent, so rotations
                // and flips accumulate down the tree.
                item = ReadGroup(p, child, detached ? null : domChildren[i], itemW, itemH, depth + 1, detached, transform);
            }
            else if (detached)
                item = ShapeObject(p, child, itemW, itemH, scaleX, scaleY);
            else if (name == V.jg())
                item = PictureFrame(p, child, itemW, itemH, transform.Then(frame.RotationDeg, frame.FlipH, frame.FlipV));
            else if (name == V.jh())
                item = GraphicFrame(p, domChildren[i], itemW, itemH);
            else
                item = ReadShape(p, child, domChildren[i], itemW, itemH, transform);
            // A null item, such as a graphic frame that yields nothing, is left out without a
            // finding.
            if (item != null)
            {
                var x = (frame.XPt - childX) * scaleX;
                // Y is flipped to a bottom-up origin. For example, in a group with h=100, a child
                // at the top (frame Y equal to childY) with itemH=20 gets y=80.
                var y = h - (frame.YPt - childY) * scaleY - itemH;
                // Only the item's center is transformed, so the group rotation moves the item but
                // does not resize its frame.
                var (centerX, centerY) = transform.Apply(x + itemW / 2d, y + itemH / 2d, w, h);
                item.FrameSize = new Size(itemW, itemH);
                item.X = centerX - itemW / 2d;
                item.Y = centerY - itemH / 2d;
                result.Add(item);
            }
        }
        result.FrameSize = new Size(w, h);
        return result;
    }

    /// <summary>Liest die Drehung in Grad; ungültige Werte ergeben 0.</summary>
    static double RotationDeg(XElement? xfrm)
    {
        var raw = xfrm?.Attributes().FirstOrDefault(IsRotationAttribute)?.Value;
        // Unparseable, non-finite or huge values all count as no rotation.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || !(Math.Abs(value) < 1e12))
            return 0d;
        // DrawingML stores angles in 60000ths of a degree. For example, 5400000 becomes 90.
        return value / 60000d;
    }

    /// <summary>Prüft, ob ein Spiegelungsattribut gesetzt ist.</summary>
    static bool IsFlipped(XElement? xfrm, string attributeName)
    {
        var value = xfrm?.Attributes().FirstOrDefault(a => a.Name.LocalName == attributeName)?.Value;
        // Either of two attribute values counts as flipped; an absent attribute does not.
        return value == V.P() || value == V.o();
    }

    /// <summary>Liest Versatz und Ausdehnung des Kind-Koordinatensystems; fehlende Ausdehnung fällt auf die Rahmengröße zurück.</summary>
    static (double X, double Y, double W, double H) ChildFrame(XElement? xfrm, double w, double h)
    {
        var offset = Child(xfrm, V.to());
        var extent = Child(xfrm, V.tP());
        var extentW = AttrEmuPt(extent, V.jB());
        var extentH = AttrEmuPt(extent, V.jb());
        // A missing offset defaults to 0. A missing or non-positive extent falls back to the frame
        // size w and h, which makes the scale exactly 1.
        return (AttrEmuPt(offset, V.bx()) ?? 0d, AttrEmuPt(offset, V.Ka()) ?? 0d, extentW > 0d ? extentW.Value : w, extentH > 0d ? extentH.Value : h);
    }
}
