/*
 * Converts document-model objects to and from JSON within a static partial class. Readers take
 * KdocJson nodes and fill model objects. When a value is bad, they report it through the node's
 * Error method and fall back to a default instead of stopping. Writers emit through a
 * Utf8JsonWriter and mostly leave out a value that equals what the matching reader substitutes for
 * an absent key. The code covers object effects, shadows, layout blocks, page size and bleed,
 * break settings, IDML provenance data, run properties and vector paths. IDML lists pass through
 * GedeckeltIdml, which stops at MaxIdmlItems entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

public static partial class KdocPartJson
{
/// <summary>
/// Fills the five optional effects of an object from an effects node. An absent or null node, or an
/// absent or null effect key, leaves the matching property of obj untouched rather than clearing
/// it. Fallbacks differ per effect: opacity 0.5 for the inner shadow, 0.6 for glow and bevel and
/// 0.4 for satin, with a bevel angle of 135 and 24 feather steps.
/// </summary>
private static void ReadObjectEffects(KdocJson node, KdocObject obj)
{
    if (!node.Exists || node.IsNull)
    {
        return;
    }
    // Inner shadow and satin read the same five keys (offsetX, offsetY, color, opacity and blur)
    // and differ only in the opacity used when that key is missing.
    KdocJson inner = node.Child("innerShadow");
    if (inner.Exists && !inner.IsNull)
    {
        obj.InnerShadow = new InnerShadowEffect(
            inner.Number("offsetX", 0d),
            inner.Number("offsetY", 0d),
            inner.Color("color", true),
            inner.Number("opacity", 0.5d),
            inner.Number("blur", 0d));
    }
    KdocJson glow = node.Child("glow");
    if (glow.Exists && !glow.IsNull)
    {
        obj.Glow = new GlowEffect(
            glow.Boolean("inner", false),
            glow.Color("color", true),
            glow.Number("opacity", 0.6d),
            glow.Number("radius", 0d));
    }
    KdocJson bevel = node.Child("bevel");
    if (bevel.Exists && !bevel.IsNull)
    {
        // The bevel reads two separate colours, one for highlight and one for shadow, besides
        // depth, angle, opacity and blur.
        obj.Bevel = new BevelEmbossEffect(
            bevel.Number("depth", 0d),
            bevel.Number("angle", 135d),
            bevel.Color("highlightColor", true),
            bevel.Color("shadowColor", true),
            bevel.Number("opacity", 0.6d),
            bevel.Number("blur", 0d));
    }
    KdocJson satin = node.Child("satin");
    if (satin.Exists && !satin.IsNull)
    {
        obj.Satin = new SatinEffect(
            satin.Number("offsetX", 0d),
            satin.Number("offsetY", 0d),
            satin.Color("color", true),
            satin.Number("opacity", 0.4d),
            satin.Number("blur", 0d));
    }
    KdocJson feather = node.Child("feather");
    if (feather.Exists && !feather.IsNull)
    {
        // The feather radius falls back to 0 and the step count is read as an integer with 24 when
        // absent.
        obj.Feather = new FeatherEffect(
            feather.Number("radius", 0d),
            feather.Integer("steps", 24));
    }
}

/// <summary>Liest einen Schlagschatten; Vorlagen ohne ihn bleiben
/// <c>null</c>.</summary>
private static KdocShadow ReadShadow(KdocJson node)
{
    if (!node.Exists || node.IsNull)
    {
        return null;
    }
    // Every key has a fallback, so any present object, even {}, yields a shadow with zero offsets,
    // opacity 0.35 and no blur.
    return new KdocShadow
    {
        OffsetX = node.Number("offsetX", 0d),
        OffsetY = node.Number("offsetY", 0d),
        // Fehlt die Farbe, fällt der Schatten tiefschwarz aus.
        Color = node.Color("color", false) ?? new double[] { 0d },
        Opacity = node.Number("opacity", 0.35d),
        Blur = node.Number("blur", 0d)
    };
}

/// <summary>Schreibt einen Schlagschatten; fehlt er, bleibt das Merkmal stumm.</summary>
private static void WriteShadow(Utf8JsonWriter writer, string name, KdocShadow shadow)
{
    // Writing nothing for a null shadow means ReadShadow later sees an absent node and returns
    // null again.
    if (shadow == null)
    {
        return;
    }
    writer.WriteStartObject(name);
    writer.WriteNumber("offsetX", KdocStyleJson.Round(shadow.OffsetX));
    writer.WriteNumber("offsetY", KdocStyleJson.Round(shadow.OffsetY));
    KdocStyleJson.WriteColor(writer, "color", shadow.Color);
    // Opacity and blur are left out when they equal the reader's fallbacks of 0.35 and 0, so
    // reading the output restores them; offsets and colour are written every time. For example, a
    // shadow with opacity 0.35 and blur 2 emits blur but no opacity key.
    if (shadow.Opacity != 0.35d)
    {
        writer.WriteNumber("opacity", KdocStyleJson.Round(shadow.Opacity));
    }
    if (shadow.Blur != 0d)
    {
        writer.WriteNumber("blur", KdocStyleJson.Round(shadow.Blur));
    }
    writer.WriteEndObject();
}

/// <summary>
/// Absent keys give a row layout with start justification, start alignment and no gap.
/// </summary>
private static KdocFlex ReadFlex(KdocJson node)
{
    return new KdocFlex
    {
        Direction = node.Enum("direction", FlexDirection.Row),
        Justify = node.Enum("justify", FlexJustify.Start),
        AlignItems = node.Enum("alignItems", FlexAlign.Start),
        Gap = node.Number("gap", 0d)
    };
}

private static KdocGrid ReadGrid(KdocJson node)
{
    // Both gaps fall back to 0 when their keys are missing.
    KdocGrid grid = new()
    {
        ColumnGap = node.Number("columnGap", 0d),
        RowGap = node.Number("rowGap", 0d)
    };
    // Tracks are appended in input order through Capped, the same way list levels and items are
    // read below. A track is a fraction only when "fr" is true; a track with neither key has value
    // 0 and is not a fraction.
    foreach (KdocJson column in Capped(node, node.Items("columns"), "columns"))
    {
        grid.Columns.Add(new KdocGridTrack
        {
            IsFraction = column.Boolean("fr", false),
            Value = column.Number("value", 0d)
        });
    }
    return grid;
}

private static KdocDropCap ReadDropCap(KdocJson node)
{
    // A missing text becomes the empty string, so Text from this reader is never null. The cap
    // spans three lines and one character unless the keys say otherwise.
    return new KdocDropCap
    {
        Text = node.String("text", null) ?? string.Empty,
        LineCount = node.Integer("lineCount", 3),
        CharacterCount = node.Integer("characterCount", 1),
        Style = KdocStyleJson.ReadTextStyle(node.Child("style")),
        InitialColor = node.Color("initialColor", false)
    };
}

private static KdocList ReadList(KdocJson node, int depth)
{
    // Fallbacks: a bullet marker, marker width 18, no indent, item spacing 4, numbering from 1 and
    // a per-level indent step of 18.
    KdocList list = new()
    {
        Marker = node.Enum("marker", ListMarker.Bullet),
        MarkerWidth = node.Number("markerWidth", 18d),
        Indent = node.Number("indent", 0d),
        ItemSpacing = node.Number("itemSpacing", 4d),
        StartNumber = node.Integer("startNumber", 1),
        LevelIndentStep = node.Number("levelIndentStep", 18d),
        Style = KdocStyleJson.ReadTextStyle(node.Child("style"))
    };
    // Levels keep their input order. A level's indent is null when its key is absent, which tells
    // it apart from an explicit 0, while marker and startNumber fall back to bullet and 1.
    foreach (KdocJson level in Capped(node, node.Items("levels"), "levels"))
    {
        list.Levels.Add(new KdocListLevel(
            level.Enum("marker", ListMarker.Bullet),
            level.Has("indent") ? level.Number("indent", 0d) : null,
            level.Integer("startNumber", 1)));
    }
    foreach (KdocJson item in Capped(node, node.Items("items"), "items"))
    {
        // Item style and runs are likewise null when their keys are missing, and the level falls
        // back to 0. Runs are read from the item node itself, with the depth passed in unchanged.
        list.Items.Add(new KdocListItem(
            item.String("text", null) ?? string.Empty,
            item.Has("style") ? KdocStyleJson.ReadTextStyle(item.Child("style")) : null)
        {
            Level = item.Integer("level", 0),
            Runs = item.Has("runs") ? ReadRuns(item, depth) : null
        });
    }
    return list;
}

/// <summary>
/// Writes the values as a JSON array in list order, each passed through KdocStyleJson.Round. An
/// empty list gives an empty array; the list itself must not be null because it is enumerated
/// directly.
/// </summary>
public static void WriteNumberList(Utf8JsonWriter writer, string name,
    IReadOnlyList<double> values)
{
    writer.WriteStartArray(name);
    foreach (double value in values)
    {
        writer.WriteNumberValue(KdocStyleJson.Round(value));
    }
    writer.WriteEndArray();
}

public static string TypeName(KdocObject obj)
{
    // Each listed kind maps to a fixed key. Any other kind takes its name from
    // KdocObjektarten.ZuObjekt, and when that yields null the name falls back to "pageNumber".
    return obj.Kind switch
    {
        KdocObjectKind.Text => "text",
        KdocObjectKind.Shape => "shape",
        KdocObjectKind.Connector => "connector",
        KdocObjectKind.Image => "image",
        KdocObjectKind.Table => "table",
        KdocObjectKind.List => "list",
        KdocObjectKind.Group => "group",
        KdocObjectKind.Box => "box",
        KdocObjectKind.Flex => "flex",
        KdocObjectKind.Grid => "grid",
        KdocObjectKind.DropCap => "dropCap",
        KdocObjectKind.Partial => "partial",
        KdocObjectKind.Conditional => "conditional",
        KdocObjectKind.Columns => "columns",
        KdocObjectKind.RotatedText => "rotatedText",
        KdocObjectKind.Chart => "chart",
        KdocObjectKind.TextPath => "textPath",
        KdocObjectKind.FloatClear => "floatClear",
        _ => KdocObjektarten.ZuObjekt(obj)?.Name ?? "pageNumber"
    };
}

/// <summary>Legt ein Zeichenkettenfeld nur an, wenn es überhaupt da ist.</summary>
public static void WriteOptionalString(Utf8JsonWriter writer, string name, string value)
{
    // Unlike WriteOptional further down, an empty string is still written here; only null is left
    // out.
    if (value != null)
    {
        writer.WriteString(name, value);
    }
}

/// <summary>Legt ein Ja-Nein-Merkmal nur an, wenn es überhaupt da ist.</summary>
public static void WriteOptionalBool(Utf8JsonWriter writer, string name, bool? value)
{
    if (value.HasValue)
    {
        writer.WriteBoolean(name, value.Value);
    }
}

/// <summary>
/// Returns null when the key is absent, so callers can tell a missing flag from an explicit false.
/// A present key is read with false as fallback.
/// </summary>
public static bool? OptionalBool(KdocJson node, string name)
{
    return node.Has(name) ? node.Boolean(name, false) : null;
}

public static TEnum? OptionalEnum<TEnum>(KdocJson node, string name)
    where TEnum : struct, Enum
{
    // Same pattern for enums: absent gives null, while present goes through node.Enum with
    // default(TEnum), the value 0 of the enum type, as fallback.
    return node.Has(name) ? node.Enum<TEnum>(name, default) : null;
}

private static void WriteSize(Utf8JsonWriter writer, string name, PageSize size)
{
    // Width and height are always written, rounded, under the same keys ReadSize takes.
    writer.WriteStartObject(name);
    writer.WriteNumber("width", KdocStyleJson.Round(size.WidthPoints));
    writer.WriteNumber("height", KdocStyleJson.Round(size.HeightPoints));
    writer.WriteEndObject();
}

private static PageSize ReadSize(KdocJson node)
{
    // An absent or null node gives A4, and a single missing side takes A4's value. So
    // {"width":300} gives a page 300 wide and as tall as A4.
    if (!node.Exists || node.IsNull)
    {
        return PageSize.A4;
    }
    double width = node.Number("width", PageSize.A4.WidthPoints);
    double height = node.Number("height", PageSize.A4.HeightPoints);
    // A non-positive side is reported, and the whole size, not only that side, falls back to A4.
    // {"width":0,"height":500} therefore yields A4.
    if (width <= 0d || height <= 0d)
    {
        node.Error("Eine Seitengroesse braucht positive Breite und Hoehe.");
        return PageSize.A4;
    }
    return new PageSize(width, height);
}

/// <summary>Schreibt den Anschnitt; fehlt er, bleibt das Merkmal stumm.</summary>
private static void WriteBleed(Utf8JsonWriter writer, string name, KdocBleed bleed)
{
    if (bleed is null)
    {
        return;
    }
    // All four sides are written even when 0, in the same top, right, bottom, left order that
    // ReadBleed passes to the KdocBleed constructor.
    writer.WriteStartObject(name);
    writer.WriteNumber("top", KdocStyleJson.Round(bleed.Top));
    writer.WriteNumber("right", KdocStyleJson.Round(bleed.Right));
    writer.WriteNumber("bottom", KdocStyleJson.Round(bleed.Bottom));
    writer.WriteNumber("left", KdocStyleJson.Round(bleed.Left));
    writer.WriteEndObject();
}

/// <summary>Liest den Anschnitt; fehlt der Schlüssel, bleibt er
/// <c>null</c>.</summary>
private static KdocBleed ReadBleed(KdocJson node)
{
    if (!node.Exists || node.IsNull)
    {
        return null;
    }
    // A scalar or array under the key is reported and treated like no bleed. In an object each
    // missing side counts as 0, so {"top":3} gives a bleed of 3 on top and 0 elsewhere.
    if (!node.IsObject)
    {
        node.Error("Ein Anschnitt muss ein Woerterbuch mit top/right/bottom/left sein.");
        return null;
    }
    return new KdocBleed(
        node.Number("top", 0d),
        node.Number("right", 0d),
        node.Number("bottom", 0d),
        node.Number("left", 0d));
}

public static string ReadStringValue(KdocJson item)
{
    // Reads the string value of the node itself rather than of a named child key.
    return item.SelfString();
}

private static void WriteFliesstextA(Utf8JsonWriter writer, KdocObject obj)
{
    // Each flag is written only when true, and minLinesTogether only when above 0, matching the
    // false and 0 fallbacks in ReadFliesstextA. Objects with default break settings therefore add
    // no keys.
    if (obj.KeepTogether)
    {
        writer.WriteBoolean("keepTogether", true);
    }
    if (obj.KeepWithNext)
    {
        writer.WriteBoolean("keepWithNext", true);
    }
    if (obj.BreakBefore)
    {
        writer.WriteBoolean("breakBefore", true);
    }
    if (obj.BreakAfter)
    {
        writer.WriteBoolean("breakAfter", true);
    }
    if (obj.MinLinesTogether > 0)
    {
        writer.WriteNumber("minLinesTogether", obj.MinLinesTogether);
    }
    LineSpacing spacing = obj.LineSpacing;
    if (spacing != null)
    {
        writer.WriteStartObject("lineSpacing");
        // The rule goes out as its enum member name and the value is rounded; ReadFliesstextA
        // reads both back from the same lineSpacing object.
        writer.WriteString("rule", spacing.Rule.ToString());
        writer.WriteNumber("value", KdocStyleJson.Round(spacing.Value));
        writer.WriteEndObject();
    }
}

private static void ReadFliesstextA(KdocJson node, KdocObject obj)
{
    // Absent flags are set to false, so calling this on an object that already had them set resets
    // them.
    obj.KeepTogether = node.Boolean("keepTogether", false);
    obj.KeepWithNext = node.Boolean("keepWithNext", false);
    obj.BreakBefore = node.Boolean("breakBefore", false);
    obj.BreakAfter = node.Boolean("breakAfter", false);
    int minLines = node.Integer("minLinesTogether", 0);
    // A negative count is reported on its own key and replaced by 0. For example, -2 becomes 0,
    // the same as leaving the key out.
    if (minLines < 0)
    {
        node.Error("minLinesTogether", "Die Mindestzahl zusammenzuhaltender Zeilen darf nicht negativ sein.");
        minLines = 0;
    }
    obj.MinLinesTogether = minLines;
    // Without a lineSpacing key, the object's LineSpacing is left as it was.
    if (!node.Has("lineSpacing"))
    {
        return;
    }
    KdocJson spacing = node.Child("lineSpacing");
    LineSpacingRule rule = spacing.Enum("rule", LineSpacingRule.Auto);
    double value = spacing.Number("value", 0d);
    // Auto needs no height, so its value is neither checked nor stored, and LineSpacing keeps
    // whatever it held. Every other rule needs a finite value above 0.
    if (rule == LineSpacingRule.Auto)
    {
        return;
    }
    // NaN, infinities, zero and negative heights are reported and skipped, leaving LineSpacing
    // unchanged. A value of -3 is rejected, while a value of 12 becomes LineSpacing(rule, 12).
    if (!double.IsFinite(value) || value <= 0d)
    {
        spacing.Error("value", "Die Zeilenhoehe muss eine endliche Zahl groesser als 0 sein.");
        return;
    }
    obj.LineSpacing = new LineSpacing(rule, value);
}

private static void WriteIdmlDocument(Utf8JsonWriter writer, KdocDocumentPart part)
{
    // Nothing is written for a missing or empty resource set, which matches ReadIdmlDocument
    // declining to store an empty set.
    IdmlResourcesInfo bestand = part.IdmlResources;
    if (bestand is null || bestand.IsEmpty)
    {
        return;
    }
    writer.WriteStartObject("idmlResources");
    // Each list is written only when it has entries, so a set with only masters produces an object
    // holding just "masters".
    if (bestand.Swatches.Count > 0)
    {
        writer.WriteStartArray("swatches");
        foreach (IdmlSwatchInfo swatch in bestand.Swatches)
        {
            writer.WriteStartObject();
            writer.WriteString("self", swatch.Self);
            writer.WriteString("name", swatch.Name);
            writer.WriteString("space", swatch.Space);
            writer.WriteString("model", swatch.Model);
            // NaN und Unendlich stehen nicht im JSON; sie werden als 0
            // geschrieben.
            writer.WriteStartArray("values");
            foreach (double value in swatch.Values)
            {
                writer.WriteNumberValue(double.IsFinite(value) ? value : 0d);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
    if (bestand.Styles.Count > 0)
    {
        writer.WriteStartArray("styles");
        foreach (IdmlStyleInfo style in bestand.Styles)
        {
            writer.WriteStartObject();
            writer.WriteString("self", style.Self);
            writer.WriteString("name", style.Name);
            if (style.Character)
            {
                writer.WriteBoolean("character", true);
            }
            // Leere Verweise bleiben stumm.
            if (!string.IsNullOrEmpty(style.BasedOn))
            {
                writer.WriteString("basedOn", style.BasedOn);
            }
            if (!string.IsNullOrEmpty(style.NextStyle))
            {
                writer.WriteString("nextStyle", style.NextStyle);
            }
            if (style.Attributes.Count > 0)
            {
                writer.WriteStartArray("attributes");
                // Style attributes are enumerated as key-value pairs and sorted by key with
                // ordinal comparison, so the output order does not depend on the collection's own
                // order.
                foreach ((string name, string value) in style.Attributes.OrderBy(entry => entry.Key, StringComparer.Ordinal))
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", name);
                    writer.WriteString("value", value);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
    if (bestand.Conditions.Count > 0)
    {
        writer.WriteStartArray("conditions");
        foreach (IdmlConditionInfo condition in bestand.Conditions)
        {
            writer.WriteStartObject();
            writer.WriteString("self", condition.Self);
            writer.WriteString("name", condition.Name);
            // Visibility is always written, even when true, although the reader assumes true for a
            // missing key.
            writer.WriteBoolean("visible", condition.Visible);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
    if (bestand.Masters.Count > 0)
    {
        writer.WriteStartArray("masters");
        foreach (IdmlMasterInfo master in bestand.Masters)
        {
            writer.WriteStartObject();
            writer.WriteString("self", master.Self);
            writer.WriteString("name", master.Name);
            // The page count is written as stored; the reader clamps it on the way back in.
            writer.WriteNumber("pageCount", master.PageCount);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
    // XML tags and elements go into the same idmlResources object, so this call has to come before
    // the closing WriteEndObject.
    WriteIdmlXml(writer, bestand);
    writer.WriteEndObject();
}

private static void WriteIdmlXml(Utf8JsonWriter writer, IdmlResourcesInfo bestand)
{
    // Each tag always gets its name, and its colour only when that is neither null nor empty.
    if (bestand.XmlTags.Count > 0)
    {
        writer.WriteStartArray("xmlTags");
        foreach (IdmlXmlTagInfo tag in bestand.XmlTags)
        {
            writer.WriteStartObject();
            writer.WriteString("name", tag.Name);
            WriteOptional(writer, "color", tag.Color);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
    if (bestand.XmlElements.Count == 0)
    {
        return;
    }
    writer.WriteStartArray("xmlElements");
    foreach (IdmlXmlElementInfo element in bestand.XmlElements)
    {
        writer.WriteStartObject();
        writer.WriteString("self", element.Self);
        writer.WriteString("tag", element.Tag);
        WriteOptional(writer, "parent", element.Parent);
        // None is left out. Story and Graphic get their own names, and every other kind, including
        // Item, is written as "item", which the reader maps back to Item.
        if (element.ContentKind != IdmlXmlContentKind.None)
        {
            writer.WriteString("contentKind", element.ContentKind switch
            {
                IdmlXmlContentKind.Story => "story",
                IdmlXmlContentKind.Graphic => "graphic",
                _ => "item"
            });
        }
        WriteOptional(writer, "contentFrame", element.ContentFrame);
        WriteOptional(writer, "hostFrame", element.HostFrame);
        // Null ist beim Einlesen ohnehin der Vorgabewert; es stumm zu
        // lassen, verliert nichts.
        if (element.Offset != 0)
        {
            writer.WriteNumber("offset", element.Offset);
        }
        if (element.Length != 0)
        {
            writer.WriteNumber("length", element.Length);
        }
        if (element.Attributes.Count > 0)
        {
            writer.WriteStartArray("attributes");
            // Element attributes are written in list order and keep any duplicate names, unlike
            // style attributes, which are sorted.
            foreach (IdmlXmlAttributeInfo attribute in element.Attributes)
            {
                writer.WriteStartObject();
                writer.WriteString("name", attribute.Name);
                writer.WriteString("value", attribute.Value);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }
    writer.WriteEndArray();
}

private static void ReadIdmlDocument(KdocJson node, KdocDocumentPart part)
{
    // Without an idmlResources key, the part's existing IdmlResources are kept unchanged.
    if (!node.Has("idmlResources"))
    {
        return;
    }
    KdocJson schlüssel = node.Child("idmlResources");
    IdmlResourcesInfo bestand = new();
    foreach (KdocJson swatch in GedeckeltIdml(schlüssel, "swatches"))
    {
        // Non-finite numbers become 0 here, as they do when writing, and a swatch without values
        // gets an empty list.
        List<double> values = new List<double>();
        foreach (double value in swatch.Numbers("values") ?? Array.Empty<double>())
        {
            values.Add(double.IsFinite(value) ? value : 0d);
        }
        // Missing self and name become empty strings, while missing space and model fall back to
        // "CMYK" and "Process".
        bestand.Swatches.Add(new IdmlSwatchInfo(
            swatch.String("self", null) ?? string.Empty,
            swatch.String("name", null) ?? string.Empty,
            swatch.String("space", null) ?? "CMYK",
            swatch.String("model", null) ?? "Process",
            values));
    }
    foreach (KdocJson style in GedeckeltIdml(schlüssel, "styles"))
    {
        Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KdocJson attribute in GedeckeltIdml(style, "attributes"))
        {
            string name = attribute.String("name", null);
            // Ohne Namen ist das Attribut nicht auflösbar.
            if (!string.IsNullOrEmpty(name))
            {
                // A later entry with the same name overwrites an earlier one, and a missing value
                // is stored as the empty string.
                attributes[name] = attribute.String("value", null) ?? string.Empty;
            }
        }
        // basedOn and nextStyle stay null when absent; WriteIdmlDocument skips them then, as it
        // does empty strings.
        bestand.Styles.Add(new IdmlStyleInfo(
            style.String("self", null) ?? string.Empty,
            style.String("name", null) ?? string.Empty,
            style.Boolean("character", false),
            style.String("basedOn", null),
            style.String("nextStyle", null),
            attributes));
    }
    foreach (KdocJson condition in GedeckeltIdml(schlüssel, "conditions"))
    {
        // A condition without a visible key counts as visible.
        bestand.Conditions.Add(new IdmlConditionInfo(
            condition.String("self", null) ?? string.Empty,
            condition.String("name", null) ?? string.Empty,
            condition.Boolean("visible", true)));
    }
    foreach (KdocJson master in GedeckeltIdml(schlüssel, "masters"))
    {
        // pageCount falls back to 1 and is clamped to the range 0 to MaxIdmlItems before the cast
        // truncates it, so 2.7 gives 2 and -4 gives 0.
        bestand.Masters.Add(new IdmlMasterInfo(
            master.String("self", null) ?? string.Empty,
            master.String("name", null) ?? string.Empty,
            (int)Math.Clamp(master.Number("pageCount", 1d), 0d, MaxIdmlItems)));
    }
    foreach (KdocJson tag in GedeckeltIdml(schlüssel, "xmlTags"))
    {
        string name = tag.String("name", null);
        // Ohne Namen ist die Marke unauffindbar.
        if (!string.IsNullOrEmpty(name))
        {
            // A tag colour stays null when missing.
            bestand.XmlTags.Add(new IdmlXmlTagInfo(name, tag.String("color", null)));
        }
    }
    foreach (KdocJson elementNode in GedeckeltIdml(schlüssel, "xmlElements"))
    {
        // contentKind is matched against the three names WriteIdmlXml emits, and any other text or
        // a missing key gives None. Offset and length are clamped to 0 through int.MaxValue and
        // then truncated, so an offset of -5 reads as 0 and 12.9 as 12.
        IdmlXmlElementInfo element = new()
        {
            Self = elementNode.String("self", null) ?? string.Empty,
            Tag = elementNode.String("tag", null) ?? string.Empty,
            Parent = elementNode.String("parent", null),
            ContentKind = elementNode.String("contentKind", null) switch
            {
                "story" => IdmlXmlContentKind.Story,
                "graphic" => IdmlXmlContentKind.Graphic,
                "item" => IdmlXmlContentKind.Item,
                _ => IdmlXmlContentKind.None
            },
            ContentFrame = elementNode.String("contentFrame", null),
            HostFrame = elementNode.String("hostFrame", null),
            Offset = (int)Math.Clamp(elementNode.Number("offset", 0d), 0d, int.MaxValue),
            Length = (int)Math.Clamp(elementNode.Number("length", 0d), 0d, int.MaxValue)
        };
        foreach (KdocJson attribute in GedeckeltIdml(elementNode, "attributes"))
        {
            string name = attribute.String("name", null);
            // Ohne Namen ist das Attribut nicht auflösbar.
            if (!string.IsNullOrEmpty(name))
            {
                element.Attributes.Add(new IdmlXmlAttributeInfo(
                    name, attribute.String("value", null) ?? string.Empty));
            }
        }
        // Elements are added even with an empty self or tag; only nameless attributes are dropped.
        bestand.XmlElements.Add(element);
    }
    // Ein leerer Bestand wird nicht übernommen.
    if (!bestand.IsEmpty)
    {
        part.IdmlResources = bestand;
    }
}

/// <summary>Schreibt die IDML-Herkunftsdaten einer Seite, sofern sie
/// welche hat.</summary>
private static void WriteIdmlPage(System.Text.Json.Utf8JsonWriter writer, KdocPage page)
{
    KdocIdmlPageInfo info = page.IdmlInfo;
    if (info is null)
    {
        return;
    }
    // The four fields go out only when non-empty. An info object whose fields are all empty still
    // writes an empty "idml" object, which ReadIdmlPage turns back into an info object with every
    // field null.
    writer.WriteStartObject("idml");
    WriteOptional(writer, "self", info.Self);
    WriteOptional(writer, "spreadId", info.SpreadId);
    WriteOptional(writer, "name", info.Name);
    WriteOptional(writer, "appliedMaster", info.AppliedMaster);
    writer.WriteEndObject();
}

/// <summary>Liest die IDML-Herkunftsdaten einer Seite.</summary>
private static void ReadIdmlPage(KdocJson node, KdocPage page)
{
    if (!node.Has("idml"))
    {
        return;
    }
    KdocJson schlüssel = node.Child("idml");
    // A present key always creates a new info object that replaces any previous one; each missing
    // field becomes null.
    page.IdmlInfo = new KdocIdmlPageInfo
    {
        Self = schlüssel.String("self", null),
        SpreadId = schlüssel.String("spreadId", null),
        Name = schlüssel.String("name", null),
        AppliedMaster = schlüssel.String("appliedMaster", null)
    };
}

/// <summary>Schreibt die IDML-Herkunftsdaten eines Objekts, sofern es
/// welche hat.</summary>
private static void WriteIdml(Utf8JsonWriter writer, KdocObject obj)
{
    KdocIdmlObjectInfo info = obj.IdmlInfo;
    if (info is null)
    {
        return;
    }
    writer.WriteStartObject("idml");
    WriteOptional(writer, "self", info.Self);
    WriteOptional(writer, "storyId", info.StoryId);
    WriteOptional(writer, "previousTextFrame", info.PreviousTextFrame);
    WriteOptional(writer, "nextTextFrame", info.NextTextFrame);
    WriteOptional(writer, "paragraphStyle", info.ParagraphStyle);
    WriteOptional(writer, "objectStyle", info.ObjectStyle);
    WriteOptional(writer, "textWrapMode", info.TextWrapModeName);
    WriteOptional(writer, "textWrapSide", info.TextWrapSideName);
    WriteOptional(writer, "linkUri", info.LinkUri);
    // Eine Spalte ist der Normalfall und bleibt stumm.
    if (info.TextColumnCount > 1)
    {
        writer.WriteNumber("textColumnCount", info.TextColumnCount);
    }
    // Applied conditions are written in list order and left out when the list is empty.
    if (info.AppliedConditions.Count > 0)
    {
        writer.WriteStartArray("appliedConditions");
        foreach (string name in info.AppliedConditions)
        {
            writer.WriteStringValue(name);
        }
        writer.WriteEndArray();
    }
    writer.WriteEndObject();
}

/// <summary>Liest die IDML-Herkunftsdaten eines Objekts.</summary>
private static void ReadIdml(KdocJson node, KdocObject obj)
{
    if (!node.Has("idml"))
    {
        return;
    }
    KdocJson schlüssel = node.Child("idml");
    // The column count falls back to 1 and is clamped to 1 through 1000, then truncated: 0 becomes
    // 1, 2.5 becomes 2 and 5000 becomes 1000. WriteIdml omits counts of 1 or less, which this
    // fallback restores as 1.
    KdocIdmlObjectInfo info = new KdocIdmlObjectInfo
    {
        Self = schlüssel.String("self", null),
        StoryId = schlüssel.String("storyId", null),
        PreviousTextFrame = schlüssel.String("previousTextFrame", null),
        NextTextFrame = schlüssel.String("nextTextFrame", null),
        ParagraphStyle = schlüssel.String("paragraphStyle", null),
        TextColumnCount = (int)Math.Clamp(schlüssel.Number("textColumnCount", 1d), 1d, 1000d),
        ObjectStyle = schlüssel.String("objectStyle", null),
        TextWrapModeName = schlüssel.String("textWrapMode", null),
        TextWrapSideName = schlüssel.String("textWrapSide", null),
        LinkUri = schlüssel.String("linkUri", null)
    };
    // The condition names are appended to the list the new info object starts with, before the
    // object is assigned to obj.
    info.AppliedConditions.AddRange(schlüssel.Strings("appliedConditions"));
    obj.IdmlInfo = info;
}

/// <summary>Legt ein Zeichenkettenfeld nur an, wenn es nicht leer ist.</summary>
private static void WriteOptional(Utf8JsonWriter writer, string name, string value)
{
    // Null and empty strings both give no key, so an empty value reads back as null through the
    // String(name, null) calls in the readers.
    if (!string.IsNullOrEmpty(value))
    {
        writer.WriteString(name, value);
    }
}

/// <summary>Deckelt eine Liste auf <see cref="MaxIdmlItems"/> Einträge;
/// der Rest wird mit einer Meldung übergangen.</summary>
private static IEnumerable<KdocJson> GedeckeltIdml(KdocJson node, string name)
{
    // The sequence is lazy, so counting and reporting happen only while a caller enumerates. The
    // report is raised once on the parent node under the list's name when entry MaxIdmlItems + 1
    // is reached, and enumeration ends there.
    int gezaehlt = 0;
    foreach (KdocJson item in node.Items(name))
    {
        // The count is incremented before the comparison, so the first entry counts as 1 and
        // exactly MaxIdmlItems entries are yielded.
        if (++gezaehlt > MaxIdmlItems)
        {
            node.Error(name, $"Die Liste '{name}' hat mehr als {MaxIdmlItems.ToString(System.Globalization.CultureInfo.InvariantCulture)} Eintraege; der Rest wurde uebergangen.");
            break;
        }
        yield return item;
    }
}

/// <summary>Schreibt die gesetzten Laufmerkmale.</summary>
private static void WriteRunLaufmerkmale(Utf8JsonWriter writer, KdocRun run)
{
    // String properties are written whenever they are not null, empty strings included. The
    // highlight colour is written only when it has at least one component.
    WriteOptionalString(writer, "linkUrl", run.LinkUrl);
    WriteOptionalString(writer, "linkTarget", run.LinkTarget);
    WriteOptionalString(writer, "anchor", run.Anchor);
    WriteOptionalString(writer, "language", run.Language);
    WriteOptionalString(writer, "crossReferenceName", run.CrossReferenceName);
    WriteOptionalString(writer, "colorSchemeRef", run.ColorSchemeRef);
    IReadOnlyList<double> highlight = run.HighlightColor;
    if (highlight != null && highlight.Count > 0)
    {
        KdocStyleJson.WriteColor(writer, "highlightColor", highlight);
    }
}

/// <summary>Liest die Laufmerkmale in eine Kopie des Laufs ein.</summary>
private static KdocRun ReadRunLaufmerkmale(KdocRun run, KdocJson item)
{
    // The with expression gives a copy of run with these seven properties replaced, leaving the
    // passed run untouched. Each property absent from item becomes null in the copy, even if run
    // had a value.
    return run with
    {
        LinkUrl = item.String("linkUrl", null),
        LinkTarget = item.String("linkTarget", null),
        Anchor = item.String("anchor", null),
        Language = item.String("language", null),
        CrossReferenceName = item.String("crossReferenceName", null),
        ColorSchemeRef = item.String("colorSchemeRef", null),
        HighlightColor = item.Has("highlightColor") ? item.Numbers("highlightColor") : null
    };
}

private static void WritePath(Utf8JsonWriter writer, KdocObject obj)
{
    IReadOnlyList<ShapePathSegment> segments = obj.PathSegments;
    // The path array is written only when there are segments. Each segment becomes an object with
    // an op letter and its coordinates under "points": two numbers for M and L, and six for C with
    // the control points first, the order ReadPath passes to ShapePathSegment.Curve.
    if (segments != null && segments.Count > 0)
    {
        writer.WriteStartArray("path");
        foreach (ShapePathSegment segment in segments)
        {
            writer.WriteStartObject();
            switch (segment.Operation)
            {
                case ShapePathOperation.MoveTo:
                    writer.WriteString("op", "M");
                    KdocStyleJson.WriteColor(writer, "points", new[] { segment.X, segment.Y });
                    break;
                case ShapePathOperation.LineTo:
                    writer.WriteString("op", "L");
                    KdocStyleJson.WriteColor(writer, "points", new[] { segment.X, segment.Y });
                    break;
                case ShapePathOperation.CurveTo:
                    writer.WriteString("op", "C");
                    KdocStyleJson.WriteColor(writer, "points",
                        new[] { segment.C1X, segment.C1Y, segment.C2X, segment.C2Y, segment.X, segment.Y });
                    break;
                // Every operation other than the three named ones is written as Z, without points.
                default:
                    writer.WriteString("op", "Z");
                    break;
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
    // EvenOdd is written only when true, and the opacities only when not 1, so default values add
    // no keys; hatching follows through WriteHatch.
    if (obj.EvenOdd)
    {
        writer.WriteBoolean("evenOdd", true);
    }
    if (obj.FillOpacity != 1d)
    {
        writer.WriteNumber("fillOpacity", KdocStyleJson.Round(obj.FillOpacity));
    }
    if (obj.StrokeOpacity != 1d)
    {
        writer.WriteNumber("strokeOpacity", KdocStyleJson.Round(obj.StrokeOpacity));
    }
    WriteHatch(writer, obj);
}

private static void ReadPath(KdocJson node, KdocObject obj)
{
    // Fill rule, opacities and hatching are read before the path check, so they apply even to an
    // object without a path array.
    obj.EvenOdd = node.Has("evenOdd") && node.Boolean("evenOdd", false);
    obj.FillOpacity = Deckkraft(node, "fillOpacity");
    obj.StrokeOpacity = Deckkraft(node, "strokeOpacity");
    ReadHatch(node, obj);
    if (!node.Has("path"))
    {
        return;
    }
    List<ShapePathSegment> segments = new();
    foreach (KdocJson item in node.Items("path"))
    {
        // Once 100000 segments have been kept, one report is made and the remaining entries are
        // not read. Invalid entries that were skipped do not count toward this limit.
        if (segments.Count >= 100000)
        {
            node.Error("path", "Ein Pfad traegt hoechstens 100000 Abschnitte; der Rest wird nicht gelesen.");
            break;
        }
        string op = item.String("op", null) ?? string.Empty;
        IReadOnlyList<double> pts = item.Numbers("points") ?? Array.Empty<double>();
        // needed is the number of coordinates each op takes, with -1 marking an unknown op; "Q",
        // for example, is reported and skipped.
        int needed = op switch { "M" or "L" => 2, "C" => 6, "Z" => 0, _ => -1 };
        if (needed < 0)
        {
            item.Error("op", $"Unbekannter Pfadabschnitt '{op}' (erlaubt: M, L, C, Z).");
            continue;
        }
        // A segment with the wrong count or any non-finite number is reported and skipped, while
        // later segments are still read. {"op":"C","points":[1,2,3,4,5]} is dropped because C
        // needs six numbers.
        if (pts.Count != needed || pts.Any(value => !double.IsFinite(value)))
        {
            item.Error("points", $"Der Abschnitt '{op}' braucht genau {needed} endliche Zahlen.");
            continue;
        }
        segments.Add(op switch
        {
            "M" => new ShapePathSegment(ShapePathOperation.MoveTo, pts[0], pts[1], 0d, 0d, 0d, 0d),
            "L" => new ShapePathSegment(ShapePathOperation.LineTo, pts[0], pts[1], 0d, 0d, 0d, 0d),
            "C" => ShapePathSegment.Curve(pts[0], pts[1], pts[2], pts[3], pts[4], pts[5]),
            _ => new ShapePathSegment(ShapePathOperation.Close, 0d, 0d, 0d, 0d, 0d, 0d)
        });
    }
    // The segments replace any previous path, and a present but empty path array leaves an empty
    // list.
    obj.PathSegments = segments;
}

/// <summary>Deckkraft ja, aber liegt sie außerhalb von 0 bis 1,
/// läuft das zu einer Warnung aus.</summary>
private static double Deckkraft(KdocJson node, string name)
{
    if (!node.Has(name))
    {
        // An absent key counts as fully opaque, the value WritePath leaves out.
        return 1d;
    }
    double value = node.Number(name, 1d);
    // Out-of-range values are not clamped but replaced by 1 after the report, so 1.5 and -0.2 both
    // read as 1, while 0 and 1 themselves are valid.
    if (!double.IsFinite(value) || value < 0d || value > 1d)
    {
        node.Error(name, "Eine Deckkraft liegt zwischen 0 und 1.");
        return 1d;
    }
    return value;
}
}
