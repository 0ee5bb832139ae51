/*
 * Converts the master pages part and single pages between the in-memory model and JSON text. Each
 * Write method hands a callback to the shared Write helper, which supplies the Utf8JsonWriter;
 * each Read method rebuilds the model from a KdocJson node, reading the same keys in the same
 * order the writer emits them. Every object, whether on a page, in a master item, in an override
 * or nested in a container, goes through WriteObjectBody and ReadObject. WriteObjectBody writes
 * the common frame fields and then switches on the object kind, recursing for groups, containers
 * and conditional content. Many optional fields are written only when they differ from a fixed
 * default, so the JSON stays short for ordinary objects.
 */
namespace AlnoTo.Layout.Kdoc;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Die JSON-Teile der Datei: die Formatvorlagen und jede einzelne Seite,
/// jeweils zum Schreiben als JSON-Text und zum Lesen aus einem
/// <see cref="KdocJson"/>-Knoten.
/// </summary>
public static partial class KdocPartJson
{
    // ----- die Formatvorlagen (masters.json) -----

    /// Schreibt die Formatvorlagen <paramref name="part" /> als JSON-Text.
    public static string WriteMasters(KdocMastersPart part) => Write(writer =>
    {
        // The masterPages array is written even when the part has no master pages, so the reader
        // always finds the key; each entry carries name, size, the optional spread and basedOn
        // fields, and its items.
        writer.WriteStartArray("masterPages");
        foreach (var master in part.MasterPages)
        {
            writer.WriteStartObject();
            writer.WriteString("name", master.Name);
            WriteSize(writer, "size", master.Size);
            // Spread is written only when true, so false is expressed by leaving the key out;
            // ReadMasters reads it back with Boolean("spread").
            if (master.Spread)
                writer.WriteBoolean("spread", true);
            // A null BasedOn leaves the key out entirely, and ReadMasters then gets null back from
            // String("basedOn").
            if (master.BasedOn is not null)
                writer.WriteString("basedOn", master.BasedOn);
            // Each master item becomes one JSON object holding the item name followed by the full
            // object body at the same level, which is why ReadMasters passes that same node to
            // ReadObject.
            writer.WriteStartArray("items");
            foreach (var item in master.Items)
            {
                writer.WriteStartObject();
                writer.WriteString("name", item.Name);
                // The item's name already occupies the key "name", and WriteObjectBody writes the
                // object's own Name under "frameName", so the two values stay apart inside the
                // shared object.
                WriteObjectBody(writer, item.Object);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    });

    /// Liest <paramref name="node" /> als Formatvorlagen.
    public static KdocMastersPart ReadMasters(KdocJson node)
    {
        var part = new KdocMastersPart();
        foreach (var master in node.Items("masterPages"))
        {
            // A missing name becomes an empty string, so every master page read here has a
            // non-null Name, while a missing basedOn stays null.
            var pattern = new KdocMasterPage
            {
                Name = master.String("name") ?? string.Empty,
                Size = ReadSize(master.Child("size")),
                Spread = master.Boolean("spread"),
                BasedOn = master.String("basedOn"),
            };
            // Each item node is read twice: once for its name and once as the object body,
            // mirroring how WriteMasters put both into one object.
            foreach (var item in master.Items("items"))
                pattern.Items.Add(
                    new KdocMasterItem(
                        item.String("name") ?? string.Empty, ReadObject(item)));
            part.MasterPages.Add(pattern);
        }
        return part;
    }

    // ----- eine Seite -----

    /// Schreibt <paramref name="page" /> als eigenständigen JSON-Text.
    public static string WritePage(KdocPage page) => Write(writer =>
    {
        // Size is written for every page; spread appears only when true and rotation only when it
        // has a value, which ReadPage restores with OptionalInteger so an absent key stays null.
        WriteSize(writer, "size", page.Size);
        if (page.Spread)
            writer.WriteBoolean("spread", true);
        if (page.Rotation is { } rotation)
            writer.WriteNumber("rotation", rotation);
        // Bleed and pasteboard share the same writer, WriteBleed, and ReadPage reads both back
        // with ReadBleed.
        WriteBleed(writer, "bleed", page.Bleed);
        WriteBleed(writer, "pasteboard", page.Pasteboard);
        WriteOptionalString(writer, "masterPage", page.MasterPage);
        // Hidden master item names go out only when there is at least one, so pages without hidden
        // items have no hiddenMasterItems key.
        if (page.HiddenMasterItems.Count > 0)
        {
            writer.WriteStartArray("hiddenMasterItems");
            foreach (var hiddenItem in page.HiddenMasterItems)
                writer.WriteStringValue(hiddenItem);
            writer.WriteEndArray();
        }
        // Each guide writes its orientation as the enum name and its position as given, without
        // the rounding applied to object coordinates; name is optional and liquid appears only
        // when true.
        if (page.Guides.Count > 0)
        {
            writer.WriteStartArray("guides");
            foreach (var guide in page.Guides)
            {
                writer.WriteStartObject();
                writer.WriteString("orientation", guide.Orientation.ToString());
                writer.WriteNumber("position", guide.Position);
                WriteOptionalString(writer, "name", guide.Name);
                if (guide.Liquid)
                    writer.WriteBoolean("liquid", true);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // The Visio, Pptx and IDML page fields are written between guides and overrides; ReadPage
        // calls ReadVisioPage, ReadPptxPage and ReadIdmlPage at the same point.
        WriteVisioPage(writer, page);
        WritePptxPage(writer, page);
        WriteIdmlPage(writer, page);
        // Overrides use the same shape as master items, a name plus the object body in one JSON
        // object, and are written only when the page has any.
        if (page.MasterItemOverrides.Count > 0)
        {
            writer.WriteStartArray("masterItemOverrides");
            foreach (var ueberschreibung in page.MasterItemOverrides)
            {
                writer.WriteStartObject();
                writer.WriteString("name", ueberschreibung.Name);
                WriteObjectBody(writer, ueberschreibung.Object);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // The objects array is written even when empty, each object in page order as its own JSON
        // object.
        writer.WriteStartArray("objects");
        foreach (var child in page.Objects)
        {
            writer.WriteStartObject();
            WriteObjectBody(writer, child);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // Annotations, redaction marks and signature fields come last, after the objects.
        WritePageOverlays(writer, page);
    });

    /// Liest <paramref name="node" /> als Seite.
    public static KdocPage ReadPage(KdocJson node)
    {
        // Rotation is read with OptionalInteger so a page written without rotation comes back with
        // null rather than zero.
        var page = new KdocPage
        {
            Size = ReadSize(node.Child("size")),
            Spread = node.Boolean("spread"),
            Rotation = node.OptionalInteger("rotation"),
            Bleed = ReadBleed(node.Child("bleed")),
            Pasteboard = ReadBleed(node.Child("pasteboard")),
            MasterPage = node.String("masterPage"),
        };
        // Each hidden item value is read through ReadStringValue, and a null result is stored as
        // an empty string so the list holds no nulls.
        foreach (var hiddenItem in node.Items("hiddenMasterItems"))
            page.HiddenMasterItems.Add(ReadStringValue(hiddenItem) ?? string.Empty);
        foreach (var guide in node.Items("guides"))
        {
            // Both required guide fields are checked by Has before the guide is built; Vertical is
            // only the fallback value passed to Enum for orientation.
            if (!guide.Has("position"))
                guide.Error("Eine Hilfslinie braucht 'position'.");
            if (!guide.Has("orientation"))
                guide.Error(
                    "Eine Hilfslinie braucht 'orientation' (Vertical oder Horizontal).");
            page.Guides.Add(
                new KdocGuide(
                    guide.Enum(
                        "orientation", GuideOrientation.Vertical),
                    guide.Number("position"),
                    guide.String("name"),
                    guide.Boolean("liquid")));
        }
        // The format-specific readers run in the same order as their writers in WritePage.
        ReadVisioPage(node, page);
        ReadPptxPage(node, page);
        ReadIdmlPage(node, page);
        // A missing override name becomes an empty string, and the same node is passed to
        // ReadObject for the object fields.
        foreach (var ueberschreibung in node.Items("masterItemOverrides"))
            page.MasterItemOverrides.Add(
                new KdocMasterItem(
                    ueberschreibung.String("name") ?? string.Empty, ReadObject(ueberschreibung)));
        // Objects are appended in the order they appear in the JSON array, which keeps the page
        // order written by WritePage.
        foreach (var child in node.Items("objects"))
            page.Objects.Add(ReadObject(child));
        // The overlays are read last, matching the order in which WritePageOverlays wrote them.
        ReadPageOverlays(node, page);
        return page;
    }

    /// Schreibt die Anmerkungen, die Korrekturmarken und die Signaturfelder.
    private static void WritePageOverlays(Utf8JsonWriter writer, KdocPage page)
    {
        // Each annotation writes its kind as the enum name and its rectangle through WriteRect;
        // color appears only when set, and quadPoints and vertices only when non-null and
        // non-empty.
        if (page.Annotations.Count > 0)
        {
            writer.WriteStartArray("annotations");
            foreach (var annotation in page.Annotations)
            {
                writer.WriteStartObject();
                writer.WriteString("kind", annotation.Kind.ToString());
                WriteRect(writer, annotation.X0, annotation.Y0, annotation.X1, annotation.Y1);
                WriteOptionalString(writer, "contents", annotation.Contents);
                WriteOptionalString(writer, "author", annotation.Author);
                if (annotation.Color is { } color)
                    KdocStyleJson.WriteColor(writer, "color", color);
                WriteOptionalString(writer, "id", annotation.Id);
                WriteOptionalString(writer, "replyToId", annotation.ReplyToId);
                WriteNumberArray(writer, "quadPoints", annotation.QuadPoints);
                WriteNumberArray(writer, "vertices", annotation.Vertices);
                WriteOptionalString(writer, "richContent", annotation.RichContent);
                WriteOptionalString(writer, "state", annotation.State);
                WriteOptionalString(writer, "stateModel", annotation.StateModel);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Redaction marks carry only a rectangle and an optional fill color, and the array appears
        // only when the page has at least one mark.
        if (page.RedactionMarks.Count > 0)
        {
            writer.WriteStartArray("redactionMarks");
            foreach (var mark in page.RedactionMarks)
            {
                writer.WriteStartObject();
                WriteRect(writer, mark.X0, mark.Y0, mark.X1, mark.Y1);
                if (mark.FillColor is { } fillColor)
                    KdocStyleJson.WriteColor(writer, "fillColor", fillColor);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Each signature field writes its name unconditionally, then the rectangle, then reason,
        // location and contactInfo only when present.
        if (page.SignatureFields.Count > 0)
        {
            writer.WriteStartArray("signatureFields");
            foreach (var field in page.SignatureFields)
            {
                writer.WriteStartObject();
                writer.WriteString("fieldName", field.FieldName);
                WriteRect(writer, field.X0, field.Y0, field.X1, field.Y1);
                WriteOptionalString(writer, "reason", field.Reason);
                WriteOptionalString(writer, "location", field.Location);
                WriteOptionalString(writer, "contactInfo", field.ContactInfo);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Schreibt ein Rechteck aus seinen vier Eckkoordinaten, jeweils gerundet.
    /// </summary>
    private static void WriteRect(
        Utf8JsonWriter writer, double x0, double y0, double x1, double y1)
    {
        // Each corner passes through KdocStyleJson.Round before writing; the keys x0, y0, x1 and
        // y1 are the ones ReadPageOverlays reads back with Number.
        writer.WriteNumber("x0", KdocStyleJson.Round(x0));
        writer.WriteNumber("y0", KdocStyleJson.Round(y0));
        writer.WriteNumber("x1", KdocStyleJson.Round(x1));
        writer.WriteNumber("y1", KdocStyleJson.Round(y1));
    }

    /// <summary>
    /// Schreibt eine Zahlenfolge als JSON-Feld, nur wenn sie nicht leer ist.
    /// </summary>
    private static void WriteNumberArray(
        Utf8JsonWriter writer, string name, System.Collections.Generic.IReadOnlyList<double>? values)
    {
        // A null list and an empty list are treated alike: no key is written, so the reader sees
        // the field as absent in both cases.
        if (values is null || values.Count <= 0)
            return;
        // Every value is rounded the same way as the rectangle coordinates.
        writer.WriteStartArray(name);
        foreach (var value in values)
            writer.WriteNumberValue(KdocStyleJson.Round(value));
        writer.WriteEndArray();
    }

    /// <summary>Liest die Anmerkungen, die Korrekturmarken und die Signaturfelder.</summary>
    private static void ReadPageOverlays(KdocJson node, KdocPage page)
    {
        // An annotation without kind falls back to Note; quadPoints and vertices are read as
        // number lists with Numbers.
        foreach (var child in node.Items("annotations"))
            page.Annotations.Add(
                new KdocAnnotation
                {
                    Kind = child.Enum("kind", LayoutAnnotationKind.Note),
                    X0 = child.Number("x0"),
                    Y0 = child.Number("y0"),
                    X1 = child.Number("x1"),
                    Y1 = child.Number("y1"),
                    Contents = child.String("contents"),
                    Author = child.String("author"),
                    Color = child.Color("color"),
                    Id = child.String("id"),
                    ReplyToId = child.String("replyToId"),
                    QuadPoints = child.Numbers("quadPoints"),
                    Vertices = child.Numbers("vertices"),
                    RichContent = child.String("richContent"),
                    State = child.String("state"),
                    StateModel = child.String("stateModel"),
                });
        // Redaction marks are read with the same four coordinate keys and an optional fillColor.
        foreach (var child in node.Items("redactionMarks"))
            page.RedactionMarks.Add(
                new KdocRedactionMark
                {
                    X0 = child.Number("x0"),
                    Y0 = child.Number("y0"),
                    X1 = child.Number("x1"),
                    Y1 = child.Number("y1"),
                    FillColor = child.Color("fillColor"),
                });
        // A missing fieldName becomes an empty string, while reason, location and contactInfo stay
        // null when absent.
        foreach (var child in node.Items("signatureFields"))
            page.SignatureFields.Add(
                new KdocSignatureField
                {
                    FieldName = child.String("fieldName") ?? string.Empty,
                    X0 = child.Number("x0"),
                    Y0 = child.Number("y0"),
                    X1 = child.Number("x1"),
                    Y1 = child.Number("y1"),
                    Reason = child.String("reason"),
                    Location = child.String("location"),
                    ContactInfo = child.String("contactInfo"),
                });
    }

    /// <summary>Schreibt die Felder eines Objekts samt <c>type</c>.</summary>
    private static void WriteObjectBody(Utf8JsonWriter writer, KdocObject obj)
    {
        // The type key comes first, then the rounded position and size, which every object kind
        // carries.
        writer.WriteString("type", TypeName(obj));
        writer.WriteNumber("x", KdocStyleJson.Round(obj.X));
        writer.WriteNumber("y", KdocStyleJson.Round(obj.Y));
        writer.WriteNumber("width", KdocStyleJson.Round(obj.Width));
        writer.WriteNumber("height", KdocStyleJson.Round(obj.Height));
        // Sizing Fixed, rotation 0, no flips and opacity 1 are the defaults and are left out; for
        // example opacity 0.5 writes "opacity" with the rounded value, while opacity 1 writes
        // nothing.
        if (obj.Sizing != SizingMode.Fixed)
            writer.WriteString("sizing", obj.Sizing.ToString());
        if (obj.Rotation != 0)
            writer.WriteNumber("rotation", KdocStyleJson.Round(obj.Rotation));
        if (obj.FlipH)
            writer.WriteBoolean("flipH", true);
        if (obj.FlipV)
            writer.WriteBoolean("flipV", true);
        if (obj.Opacity != 1)
            writer.WriteNumber("opacity", KdocStyleJson.Round(obj.Opacity));
        WriteOptionalString(writer, "blendMode", obj.BlendMode);
        // GroupResize is written as a nested object with both axes as enum names, and only when
        // IsDefault is false.
        if (!obj.GroupResize.IsDefault)
        {
            writer.WriteStartObject("groupResize");
            writer.WriteString(
                "horizontal", obj.GroupResize.Horizontal.ToString());
            writer.WriteString("vertical", obj.GroupResize.Vertical.ToString());
            writer.WriteEndObject();
        }
        WriteShadow(writer, "dropShadow", obj.DropShadow);
        WriteObjectEffects(writer, obj);
        WriteOptionalString(writer, "linkUrl", obj.LinkUrl);
        WriteOptionalString(writer, "linkTarget", obj.LinkTarget);
        WriteOptionalString(writer, "anchor", obj.Anchor);
        // The object's Name goes under frameName so it cannot collide with the "name" key used by
        // master items and overrides around the same object body.
        WriteOptionalString(writer, "frameName", obj.Name);
        // Layer names are written as a plain string array, and only when there is at least one.
        if (obj.LayerNames.Count > 0)
        {
            writer.WriteStartArray("layers");
            foreach (var layerName in obj.LayerNames)
                writer.WriteStringValue(layerName);
            writer.WriteEndArray();
        }
        // The Visio, IDML and Pptx object fields follow the shared fields and come before the
        // link, style and structure fields.
        WriteVisio(writer, obj);
        WriteIdml(writer, obj);
        WritePptxObject(writer, obj);
        WriteOptionalString(writer, "linkNext", obj.LinkNext);
        WriteOptionalString(writer, "styleName", obj.StyleName);
        WriteOptionalString(writer, "characterStyleName", obj.CharacterStyleName);
        // The structure role is written as its enum name only when set.
        if (obj.StructureRole is { } structureRole)
            writer.WriteString("role", structureRole.ToString());
        WriteOptionalString(writer, "altText", obj.AltText);
        WriteOptionalString(writer, "actualText", obj.ActualText);
        WriteFliesstextA(writer, obj);
        WriteOptionalString(writer, "outlineTitle", obj.OutlineTitle);
        // Die Gliederungsebene schreibt nur, was von der Voreinstellung
        // abweicht.
        if (obj.OutlineLevel != 1)
            writer.WriteNumber("outlineLevel", obj.OutlineLevel);
        WriteOptionalString(writer, "crossReferenceName", obj.CrossReferenceName);
        // Each footnote becomes an object with its number and text, in the order the collection
        // yields them; a null or empty collection writes nothing.
        if (obj.Footnotes is { Count: > 0 } footnotes)
        {
            writer.WriteStartArray("footnotes");
            foreach (var (number, text) in footnotes)
            {
                writer.WriteStartObject();
                writer.WriteNumber("number", number);
                writer.WriteString("text", text);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Float is left out when it is None.
        if (obj.Float != FloatSide.None)
            writer.WriteString("float", obj.Float.ToString());
        // When a text wrap is set, all six fields are written together, with the four insets
        // rounded.
        if (obj.TextWrap is { } textWrap)
        {
            writer.WriteStartObject("textWrap");
            writer.WriteString("mode", textWrap.Mode.ToString());
            writer.WriteString("side", textWrap.Side.ToString());
            writer.WriteNumber("insetLeft", KdocStyleJson.Round(textWrap.InsetLeft));
            writer.WriteNumber("insetRight", KdocStyleJson.Round(textWrap.InsetRight));
            writer.WriteNumber("insetTop", KdocStyleJson.Round(textWrap.InsetTop));
            writer.WriteNumber("insetBottom", KdocStyleJson.Round(textWrap.InsetBottom));
            writer.WriteEndObject();
        }
        WriteAnchor(writer, obj.AnchorPlacement);
        if (obj.WrapPolygon is { Count: > 0 } wrapPolygon)
            KdocStyleJson.WriteColor(writer, "wrapPolygon", wrapPolygon);
        // Each index marker always writes its term; the sub-term, sort keys and see are optional,
        // and seeAlso appears only when non-empty.
        if (obj.IndexMarkers is { Count: > 0 } indexMarkers)
        {
            writer.WriteStartArray("indexMarkers");
            foreach (var marker in indexMarkers)
            {
                writer.WriteStartObject();
                writer.WriteString("term", marker.Term);
                WriteOptionalString(writer, "subTerm", marker.SubTerm);
                WriteOptionalString(writer, "sortKey", marker.SortKey);
                WriteOptionalString(writer, "subSortKey", marker.SubSortKey);
                WriteOptionalString(writer, "see", marker.See);
                if (marker.SeeAlso.Count > 0)
                {
                    writer.WriteStartArray("seeAlso");
                    foreach (var seeAlso in marker.SeeAlso)
                        writer.WriteStringValue(seeAlso);
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // After the common fields, the kind adds its own fields to the same JSON object.
        switch (obj.Kind)
        {
            // A text object writes its runs when present and otherwise the plain text, with null
            // text written as an empty string, then its style, padding and optional text settings.
            case KdocObjectKind.Text:
                if (obj.Runs is { } runs)
                    WriteRuns(writer, runs);
                else
                    writer.WriteString("text", obj.Text ?? string.Empty);
                KdocStyleJson.WriteTextStyle(writer, "style", obj.Style);
                // The hyphenation flag is nullable, so an explicit false is still written, which
                // keeps "off" apart from "not set".
                if (obj.HyphenationEnabled is { } hyphenate)
                    writer.WriteBoolean("hyphenate", hyphenate);
                if (
                    obj.HyphenationLanguage is { Length: > 0 }
                    hyphenationLanguage
                )
                    writer.WriteString("hyphenationLanguage", hyphenationLanguage);
                WriteInsets(writer, "padding", obj.TextPadding);
                if (obj.TextVerticalAlignment is { } verticalAlignment)
                    writer.WriteString("verticalAlignment", verticalAlignment.ToString());
                WriteIfTrue(writer, "lineNumbered", obj.LineNumbered);
                break;
            // The shape name is always written; the stroke and fill settings follow, each left out
            // when it equals its default.
            case KdocObjectKind.Shape:
                writer.WriteString("shape", obj.Shape.ToString());
                if (obj.Points is { Count: > 0 } points)
                    KdocStyleJson.WriteColor(writer, "points", points);
                // Closed is the default, so only an open shape writes "closed": false.
                if (!obj.ShapeClosed)
                    writer.WriteBoolean("closed", false);
                WritePath(writer, obj);
                if (obj.FillColor is { } fillColor)
                    KdocStyleJson.WriteColor(writer, "fillColor", fillColor);
                WriteColorSpace(writer, "fillColorSpace", obj.FillColorSpace);
                if (obj.FillTints is { Count: > 0 } fillTints)
                    KdocStyleJson.WriteColor(writer, "fillTints", fillTints);
                WriteGradient(writer, "fillGradient", obj.FillGradient);
                if (obj.DropShadowOutline)
                    writer.WriteBoolean("dropShadowOutline", true);
                if (obj.StrokeColor is { } strokeColor)
                    KdocStyleJson.WriteColor(writer, "strokeColor", strokeColor);
                WriteColorSpace(writer, "strokeColorSpace", obj.StrokeColorSpace);
                if (obj.StrokeTints is { Count: > 0 } strokeTints)
                    KdocStyleJson.WriteColor(writer, "strokeTints", strokeTints);
                // A line width of 1, a Solid dash, a Butt cap and a Miter join are the defaults
                // and are not written.
                if (obj.LineWidth != 1)
                    writer.WriteNumber("lineWidth", KdocStyleJson.Round(obj.LineWidth));
                if (obj.Dash != TableLineDash.Solid)
                    writer.WriteString("dash", obj.Dash.ToString());
                if (obj.LineCap != Grafik.LineCap.Butt)
                    writer.WriteString("lineCap", obj.LineCap.ToString());
                if (obj.LineJoin != Grafik.LineJoin.Miter)
                    writer.WriteString("lineJoin", obj.LineJoin.ToString());
                // Custom dash lengths are written as a rounded number array, and only when the
                // list is non-empty.
                if (obj.DashLengths is { Count: > 0 } dashLengths)
                {
                    writer.WriteStartArray("dashLengths");
                    foreach (var dashLength in dashLengths)
                        writer.WriteNumberValue(KdocStyleJson.Round(dashLength));
                    writer.WriteEndArray();
                }
                WriteFrameLineEnd(writer, "startLineEnd", obj.StartLineEnd);
                WriteFrameLineEnd(writer, "endLineEnd", obj.EndLineEnd);
                WriteShapeExtras(writer, obj);
                break;
            // A connector writes its end names and then only the settings that differ from the
            // defaults: Center glue, Straight routing, gap 0, width 1, Solid dash and arrow size
            // 8.
            case KdocObjectKind.Connector:
                WriteOptionalString(writer, "sourceName", obj.SourceName);
                WriteOptionalString(writer, "targetName", obj.TargetName);
                if (obj.SourceGlue != GluePoint.Center)
                    writer.WriteString("sourceGlue", obj.SourceGlue.ToString());
                if (obj.TargetGlue != GluePoint.Center)
                    writer.WriteString("targetGlue", obj.TargetGlue.ToString());
                if (obj.Routing != ConnectorRouting.Straight)
                    writer.WriteString("routing", obj.Routing.ToString());
                if (obj.Gap != 0)
                    writer.WriteNumber("gap", KdocStyleJson.Round(obj.Gap));
                if (obj.StrokeColor is { } connectorStroke)
                    KdocStyleJson.WriteColor(writer, "strokeColor", connectorStroke);
                if (obj.LineWidth != 1)
                    writer.WriteNumber("lineWidth", KdocStyleJson.Round(obj.LineWidth));
                if (obj.Dash != TableLineDash.Solid)
                    writer.WriteString("dash", obj.Dash.ToString());
                // The arrow at the target is on by default, so only false is written; the arrow at
                // the source is off by default, so only true is written.
                if (!obj.ArrowAtTarget)
                    writer.WriteBoolean("arrowAtTarget", false);
                if (obj.ArrowAtSource)
                    writer.WriteBoolean("arrowAtSource", true);
                if (obj.ArrowSize != 8)
                    writer.WriteNumber("arrowSize", KdocStyleJson.Round(obj.ArrowSize));
                // A connector stores StartLineEnd and EndLineEnd under sourceEnd and targetEnd,
                // while shapes use startLineEnd and endLineEnd for the same properties.
                WriteFrameLineEnd(writer, "sourceEnd", obj.StartLineEnd);
                WriteFrameLineEnd(writer, "targetEnd", obj.EndLineEnd);
                break;
            // The image source is always written, null becoming an empty string; Contain fit,
            // Center alignment and zero crop values are left out.
            case KdocObjectKind.Image:
                writer.WriteString("source", obj.Source ?? string.Empty);
                if (obj.Fit != ImageFit.Contain)
                    writer.WriteString("fit", obj.Fit.ToString());
                if (obj.Alignment != ImageAnchor.Center)
                    writer.WriteString("alignment", obj.Alignment.ToString());
                if (obj.CropScale != 0)
                    writer.WriteNumber("cropScale", KdocStyleJson.Round(obj.CropScale));
                if (obj.CropOffsetX != 0)
                    writer.WriteNumber("cropOffsetX", KdocStyleJson.Round(obj.CropOffsetX));
                if (obj.CropOffsetY != 0)
                    writer.WriteNumber("cropOffsetY", KdocStyleJson.Round(obj.CropOffsetY));
                break;
            // A null table or list is replaced by a new empty instance, so these kinds always
            // write their fields.
            case KdocObjectKind.Table:
                WriteTable(writer, obj.Table ?? new KdocTable());
                break;
            case KdocObjectKind.List:
                WriteList(writer, obj.List ?? new KdocList());
                break;
            // Group children are written recursively through WriteObjectBody, each as its own
            // object in items; a null list gives an empty array.
            case KdocObjectKind.Group:
                writer.WriteStartArray("items");
                foreach (var child in obj.Items ?? [])
                {
                    writer.WriteStartObject();
                    WriteObjectBody(writer, child);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                break;
            // Box, flex and grid write their layout settings first and then their children through
            // WriteChildren.
            case KdocObjectKind.Box:
                WriteBox(writer, obj.Box ?? new KdocBox());
                WriteChildren(writer, obj.Items);
                break;
            case KdocObjectKind.Flex:
                WriteFlex(writer, obj.Flex ?? new KdocFlex());
                WriteChildren(writer, obj.Items);
                break;
            case KdocObjectKind.Grid:
                WriteGrid(writer, obj.Grid ?? new KdocGrid());
                WriteChildren(writer, obj.Items);
                break;
            case KdocObjectKind.DropCap:
                WriteDropCap(writer, obj.DropCap ?? new KdocDropCap());
                break;
            // Column count and gap are always written, the gap rounded, with a new empty
            // KdocColumns standing in for null.
            case KdocObjectKind.Columns:
                var columns = obj.Columns ?? new KdocColumns();
                writer.WriteNumber("columnCount", columns.Count);
                writer.WriteNumber("columnGap", KdocStyleJson.Round(columns.Gap));
                WriteChildren(writer, obj.Items);
                break;
            // Rotated text always writes clockwise, with a null value written as false.
            case KdocObjectKind.RotatedText:
                writer.WriteString("text", obj.Text ?? string.Empty);
                KdocStyleJson.WriteTextStyle(writer, "style", obj.Style);
                writer.WriteBoolean("clockwise", obj.Clockwise ?? false);
                break;
            // Chart kind and label size are always written; axis color and categories appear only
            // when non-empty, and each category becomes an object with a text key.
            case KdocObjectKind.Chart:
                var chart = obj.Chart ?? new KdocChart();
                writer.WriteString("chartKind", chart.Kind.ToString());
                writer.WriteNumber("labelSize", KdocStyleJson.Round(chart.LabelSize));
                if (chart.AxisColor.Count > 0)
                    KdocStyleJson.WriteColor(writer, "axisColor", chart.AxisColor);
                if (chart.Categories.Count > 0)
                {
                    writer.WriteStartArray("categories");
                    foreach (var category in chart.Categories)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("text", category);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                // Every series writes its name and rounded values, then an optional color, then
                // the fields KdocChartJson.WriteSeries adds; the chart-level extras follow the
                // series array.
                writer.WriteStartArray("series");
                foreach (var series in chart.Series)
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", series.Name);
                    writer.WriteStartArray("values");
                    foreach (var value in series.Values)
                        writer.WriteNumberValue(KdocStyleJson.Round(value));
                    writer.WriteEndArray();
                    if (series.Color.Count > 0)
                        KdocStyleJson.WriteColor(writer, "color", series.Color);
                    KdocChartJson.WriteSeries(writer, series);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                KdocChartJson.WriteChart(writer, chart);
                break;
            // A text path writes its text, its font as ToString text, the rounded font size, an
            // optional color and its coordinates as one flat rounded array.
            case KdocObjectKind.TextPath:
                var textPath = obj.TextPath ?? new KdocTextPath();
                writer.WriteString("text", textPath.Text);
                writer.WriteString("font", textPath.Font.ToString());
                writer.WriteNumber("fontSize", KdocStyleJson.Round(textPath.FontSize));
                if (textPath.Color.Count > 0)
                    KdocStyleJson.WriteColor(writer, "color", textPath.Color);
                writer.WriteStartArray("path");
                foreach (var coordinate in textPath.Path)
                    writer.WriteNumberValue(KdocStyleJson.Round(coordinate));
                writer.WriteEndArray();
                break;
            // Arguments are sorted by key with ordinal comparison so the output does not depend on
            // the dictionary order; for example keys "b", "A" and "a" come out as "A", "a", "b".
            case KdocObjectKind.Partial:
                writer.WriteString("templateName", obj.TemplateName ?? string.Empty);
                if (obj.Arguments is { Count: > 0 } arguments)
                {
                    writer.WriteStartArray("arguments");
                    foreach (var (name, value) in
                        arguments.OrderBy(
                            static entry => entry.Key, StringComparer.Ordinal))
                    {
                        writer.WriteStartObject();
                        writer.WriteString("name", name);
                        writer.WriteString("value", value);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                break;
            // Visible is always written, with null taken as true; the optional content object is
            // written recursively as a nested object.
            case KdocObjectKind.Conditional:
                writer.WriteBoolean("visible", obj.Visible ?? true);
                WriteOptionalString(writer, "layerName", obj.LayerName);
                if (obj.Content is { } content)
                {
                    writer.WriteStartObject("content");
                    WriteObjectBody(writer, content);
                    writer.WriteEndObject();
                }
                break;
            // This kind writes nothing beyond the common fields.
            case KdocObjectKind.FloatClear:
                break;
            default:
                // Weitere Objektarten schreiben ihre Felder selbst.
                if (KdocObjektarten.ZuObjekt(obj) is { } objektart)
                {
                    objektart.Schreibe(writer, obj);
                    break;
                }
                // A kind handled neither by a case above nor by KdocObjektarten writes a format
                // string, "{page}" when none is set, and its text style.
                writer.WriteString("format", obj.Format ?? "{page}");
                KdocStyleJson.WriteTextStyle(writer, "style", obj.Style);
                break;
        }
    }

    /// <summary>
    /// Schreibt die Kindobjekte als Feld <c>items</c>.
    /// </summary>
    private static void WriteChildren(Utf8JsonWriter writer, List<KdocObject>? children)
    {
        // The items array is written even when the list is null or empty, and each child is
        // written recursively through WriteObjectBody as its own object.
        writer.WriteStartArray("items");
        foreach (var child in children ?? [])
        {
            writer.WriteStartObject();
            WriteObjectBody(writer, child);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}
