/*
 * Converts text, character and paragraph styles and tab stop settings to and from JSON. A full
 * TextStyle is written as an object that leaves out every value equal to the Defaults baseline,
 * and the reader falls back to that same baseline, so an omitted key reads back as its default.
 * Character and paragraph styles use StyleValue wrappers instead: a key is written only when its
 * value is set, and it reads back as set only when the key is present. Numbers pass through Round
 * on the way out, and malformed input is reported through the node's Error method rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Grafik;
using System.Text.Json;
using StandardFont = AlnoTo.Fonts.StandardFont;

namespace AlnoTo.Layout.Kdoc;

public static class KdocStyleJson
{
    /// <summary>
    /// Baseline for the omit-if-default checks in the writers and the fallbacks in the readers;
    /// changing it changes which keys are written and what a missing key reads back as.
    /// </summary>
    private static readonly TextStyle Defaults = new TextStyle(
        StandardFont.Helvetica,
        12,
        null,
        TextAlignment.Left,
        0.0,
        0.0,
        null,
        null);

    /// <summary>
    /// Opens an object under name and writes only the properties that differ from Defaults. Color,
    /// FontName and Tabs are written only when non-null, SourceFontName only when non-empty, and
    /// Underline and LineThrough only when true. The remaining fields are added by
    /// WriteFullTextStyleFields before the object is closed, so that call must stay between start
    /// and end.
    /// </summary>
    public static void WriteTextStyle(Utf8JsonWriter writer, string name, TextStyle style)
    {
        writer.WriteStartObject(name);

        if (style.Font != Defaults.Font) writer.WriteString("font", style.Font.ToString());
        if (style.FontSize != Defaults.FontSize) writer.WriteNumber("fontSize", Round(style.FontSize));
        if (style.Color != null) WriteColor(writer, "color", style.Color);
        if (style.Alignment != Defaults.Alignment) writer.WriteString("alignment", style.Alignment.ToString());
        if (style.LineHeight != Defaults.LineHeight) writer.WriteNumber("lineHeight", Round(style.LineHeight));
        if (style.ParagraphSpacing != Defaults.ParagraphSpacing) writer.WriteNumber("paragraphSpacing", Round(style.ParagraphSpacing));
        if (style.FontName != null) writer.WriteString("fontName", style.FontName);
        if (!string.IsNullOrEmpty(style.SourceFontName)) writer.WriteString("sourceFontName", style.SourceFontName);
        if (style.Rise != Defaults.Rise) writer.WriteNumber("rise", Round(style.Rise));
        if (style.RenderMode != Defaults.RenderMode) writer.WriteString("renderMode", style.RenderMode.ToString());
        if (style.WordSpacing != Defaults.WordSpacing) writer.WriteNumber("wordSpacing", Round(style.WordSpacing));
        if (style.HorizontalScaling != Defaults.HorizontalScaling) writer.WriteNumber("horizontalScaling", Round(style.HorizontalScaling));
        if (style.Tabs != null) WriteTabs(writer, "tabs", style.Tabs);
        if (style.Underline) writer.WriteBoolean("underline", true);
        if (style.LineThrough) writer.WriteBoolean("lineThrough", true);
        if (style.Casing != Defaults.Casing) writer.WriteString("casing", style.Casing.ToString());
        if (style.TextIndent != Defaults.TextIndent) writer.WriteNumber("textIndent", Round(style.TextIndent));
        if (style.LeftIndent != Defaults.LeftIndent) writer.WriteNumber("leftIndent", Round(style.LeftIndent));
        if (style.RightIndent != Defaults.RightIndent) writer.WriteNumber("rightIndent", Round(style.RightIndent));
        if (style.SpaceBefore != Defaults.SpaceBefore) writer.WriteNumber("spaceBefore", Round(style.SpaceBefore));

        // Still inside the object opened above, so these keys become siblings of the ones just
        // written.
        WriteFullTextStyleFields(writer, style);

        writer.WriteEndObject();
    }

    private static void WriteFullTextStyleFields(Utf8JsonWriter writer, TextStyle style)
    {
        if (style.CharacterSpacing != Defaults.CharacterSpacing) writer.WriteNumber("characterSpacing", Round(style.CharacterSpacing));
        if (style.NoWrap) writer.WriteBoolean("noWrap", true);
        if (style.SmallCapsScale != Defaults.SmallCapsScale) writer.WriteNumber("smallCapsScale", Round(style.SmallCapsScale));

        // An empty or null feature list is left out; ReadFullTextStyleFields turns an absent or
        // empty list back into null.
        if (style.OpenTypeFeatures is { Count: > 0 } features)
        {
            writer.WriteStartArray("openTypeFeatures");
            foreach (var feature in features) writer.WriteStringValue(feature);
            writer.WriteEndArray();
        }

        // The shadow offsets are written only together with a shadow colour, so offsets without a
        // colour are not kept.
        if (style.TextShadowColor is not null)
        {
            writer.WriteStartObject("textShadow");
            WriteColor(writer, "color", style.TextShadowColor);
            writer.WriteNumber("offsetX", Round(style.TextShadowOffsetX));
            writer.WriteNumber("offsetY", Round(style.TextShadowOffsetY));
            writer.WriteEndObject();
        }

        if (style.ParagraphBackgroundColor is not null)
        {
            WriteColor(writer, "paragraphBackground", style.ParagraphBackgroundColor);
        }

        if (style.RuleAboveColor is not null)
        {
            writer.WriteStartObject("ruleAbove");
            WriteColor(writer, "color", style.RuleAboveColor);
            writer.WriteNumber("width", Round(style.RuleAboveWidth));
            writer.WriteEndObject();
        }

        if (style.RuleBelowColor is not null)
        {
            writer.WriteStartObject("ruleBelow");
            WriteColor(writer, "color", style.RuleBelowColor);
            writer.WriteNumber("width", Round(style.RuleBelowWidth));
            writer.WriteEndObject();
        }

        // Step and offset are written as a pair when either one differs, so a non-default offset
        // with a default step still writes both values.
        if (style.BaselineGridStep != Defaults.BaselineGridStep || style.BaselineGridOffset != Defaults.BaselineGridOffset)
        {
            writer.WriteStartObject("baselineGrid");
            writer.WriteNumber("step", Round(style.BaselineGridStep));
            writer.WriteNumber("offset", Round(style.BaselineGridOffset));
            writer.WriteEndObject();
        }

        if (style.OpticalMarginAlignment) writer.WriteBoolean("opticalMarginAlignment", true);
        if (style.OptimalLineBreaking) writer.WriteBoolean("optimalLineBreaking", true);
        if (style.BreakLongWords) writer.WriteBoolean("breakLongWords", true);
        // Unlike the other flags, this one is compared with the baseline and written with its
        // actual value, since its default comes from Defaults.
        if (style.RespectSoftHyphens != Defaults.RespectSoftHyphens) writer.WriteBoolean("respectSoftHyphens", style.RespectSoftHyphens);
    }

    /// <summary>
    /// Copies style with a with expression and fills in the fields written by
    /// WriteFullTextStyleFields. An absent nested object gives a null colour and 0.0 numbers, or
    /// the Defaults width for the rules. For example, no "textShadow" key gives TextShadowColor
    /// null and both offsets 0.0.
    /// </summary>
    private static TextStyle ReadFullTextStyleFields(KdocJson node, TextStyle style)
    {
        var shadow = node.Child("textShadow");
        var ruleAbove = node.Child("ruleAbove");
        var ruleBelow = node.Child("ruleBelow");
        var grid = node.Child("baselineGrid");
        var features = node.Strings("openTypeFeatures");

        return style with
        {
            CharacterSpacing = node.Number("characterSpacing", Defaults.CharacterSpacing),
            NoWrap = node.Boolean("noWrap", false),
            SmallCapsScale = node.Number("smallCapsScale", Defaults.SmallCapsScale),
            OpenTypeFeatures = features.Count > 0 ? features : null,
            TextShadowColor = shadow.Exists ? shadow.Color("color", false) : null,
            TextShadowOffsetX = shadow.Exists ? shadow.Number("offsetX", 0.0) : 0.0,
            TextShadowOffsetY = shadow.Exists ? shadow.Number("offsetY", 0.0) : 0.0,
            ParagraphBackgroundColor = node.Color("paragraphBackground", false),
            RuleAboveColor = ruleAbove.Exists ? ruleAbove.Color("color", false) : null,
            RuleAboveWidth = ruleAbove.Exists ? ruleAbove.Number("width", Defaults.RuleAboveWidth) : Defaults.RuleAboveWidth,
            RuleBelowColor = ruleBelow.Exists ? ruleBelow.Color("color", false) : null,
            RuleBelowWidth = ruleBelow.Exists ? ruleBelow.Number("width", Defaults.RuleBelowWidth) : Defaults.RuleBelowWidth,
            BaselineGridStep = grid.Exists ? grid.Number("step", 0.0) : 0.0,
            BaselineGridOffset = grid.Exists ? grid.Number("offset", 0.0) : 0.0,
            OpticalMarginAlignment = node.Boolean("opticalMarginAlignment", false),
            OptimalLineBreaking = node.Boolean("optimalLineBreaking", false),
            BreakLongWords = node.Boolean("breakLongWords", false),
            RespectSoftHyphens = node.Boolean("respectSoftHyphens", Defaults.RespectSoftHyphens)
        };
    }

    /// <summary>
    /// A missing or JSON-null node gives a plain default style without any error. A node that is
    /// not an object is reported and also gives the default. For an object, every absent key falls
    /// back to the matching Defaults value, which mirrors how WriteTextStyle leaves those keys out.
    /// </summary>
    public static TextStyle ReadTextStyle(KdocJson node)
    {
        if (!node.Exists || node.IsNull) return new TextStyle(StandardFont.Helvetica, 12, null, TextAlignment.Left, 0.0, 0.0, null, null);
        if (!node.IsObject)
        {
            node.Error("Ein Stil muss ein Woerterbuch sein.");
            return new TextStyle(StandardFont.Helvetica, 12, null, TextAlignment.Left, 0.0, 0.0, null, null);
        }

        // The first eight values go through the constructor and the rest through the initializer.
        // The seventh argument is null here, as it is in Defaults.
        var style = new TextStyle(
            node.Enum("font", Defaults.Font),
            node.Number("fontSize", Defaults.FontSize),
            node.Color("color", false),
            node.Enum("alignment", Defaults.Alignment),
            node.Number("lineHeight", Defaults.LineHeight),
            node.Number("paragraphSpacing", Defaults.ParagraphSpacing),
            null,
            node.String("fontName", null))
        {
            SourceFontName = node.String("sourceFontName", null),
            Rise = node.Number("rise", Defaults.Rise),
            RenderMode = node.Enum("renderMode", Defaults.RenderMode),
            WordSpacing = node.Number("wordSpacing", Defaults.WordSpacing),
            HorizontalScaling = node.Number("horizontalScaling", Defaults.HorizontalScaling),
            Tabs = ReadTabs(node.Child("tabs")),
            Underline = node.Has("underline") && node.Boolean("underline", false),
            LineThrough = node.Has("lineThrough") && node.Boolean("lineThrough", false),
            Casing = node.Enum("casing", Defaults.Casing),
            TextIndent = node.Number("textIndent", Defaults.TextIndent),
            LeftIndent = node.Number("leftIndent", Defaults.LeftIndent),
            RightIndent = node.Number("rightIndent", Defaults.RightIndent),
            SpaceBefore = node.Number("spaceBefore", Defaults.SpaceBefore),
        };

        // The base style is built first, so the second step only overlays the extended fields on
        // top of it.
        return ReadFullTextStyleFields(node, style);
    }

    /// <summary>
    /// Writes into an object the caller has already opened. Only properties whose StyleValue is set
    /// are written. A set Color or FontName holding null is written as JSON null, which keeps "set
    /// to nothing" apart from "not set".
    /// </summary>
    public static void WriteCharacterProperties(Utf8JsonWriter writer, CharacterProperties props)
    {
        if (props.Font.TryGet(out var font)) writer.WriteString("font", font.ToString());
        if (props.FontSize.TryGet(out var size)) writer.WriteNumber("fontSize", Round(size));
        if (props.Color.TryGet(out var color))
        {
            if (color is null) writer.WriteNull("color");
            else WriteColor(writer, "color", color);
        }
        if (props.FontName.TryGet(out var fontName))
        {
            if (fontName is null) writer.WriteNull("fontName");
            else writer.WriteString("fontName", fontName);
        }
        if (props.Rise.TryGet(out var rise)) writer.WriteNumber("rise", Round(rise));
        if (props.RenderMode.TryGet(out var mode)) writer.WriteString("renderMode", mode.ToString());
        if (props.HorizontalScaling.TryGet(out var scaling)) writer.WriteNumber("horizontalScaling", Round(scaling));
    }

    /// <summary>
    /// Writes the character keys first and then the paragraph keys into the same open object. A set
    /// Tabs holding null becomes JSON null.
    /// </summary>
    public static void WriteParagraphProperties(Utf8JsonWriter writer, ParagraphProperties props)
    {
        WriteCharacterProperties(writer, props);
        if (props.Alignment.TryGet(out var alignment)) writer.WriteString("alignment", alignment.ToString());
        if (props.LineHeight.TryGet(out var lineHeight)) writer.WriteNumber("lineHeight", Round(lineHeight));
        if (props.ParagraphSpacing.TryGet(out var spacing)) writer.WriteNumber("paragraphSpacing", Round(spacing));
        if (props.WordSpacing.TryGet(out var wordSpacing)) writer.WriteNumber("wordSpacing", Round(wordSpacing));
        if (props.Tabs.TryGet(out var tabs))
        {
            if (tabs is null) writer.WriteNull("tabs");
            else WriteTabs(writer, "tabs", tabs);
        }
    }

    /// <summary>
    /// Each property is set only when its key is present, and otherwise keeps the unset default.
    /// BasedOn is a plain string that is null when the key is absent. The remaining style members
    /// are assigned default, so they are always unset after reading.
    /// </summary>
    public static CharacterStyle ReadCharacterStyle(KdocJson node) =>
        new CharacterStyle
        {
            Font = ReadEnumValue<StandardFont>(node, "font"),
            FontSize = ReadNumberValue(node, "fontSize"),
            Color = ReadColorValue(node),
            FontName = ReadStringValue(node, "fontName"),
            Rise = ReadNumberValue(node, "rise"),
            RenderMode = ReadEnumValue<TextRenderMode>(node, "renderMode"),
            HorizontalScaling = ReadNumberValue(node, "horizontalScaling"),
            BasedOn = node.String("basedOn", null),
            Casing = default, EmbeddedFont = default, OpenTypeFeatures = default, SmallCapsScale = default, Tracking = default, Underline = default
        };

    /// <summary>
    /// Reads the character keys the same way as ReadCharacterStyle, plus the paragraph keys. A
    /// present "tabs" key is always set, even when ReadTabs returns null for a JSON null, which
    /// matches WriteParagraphProperties.
    /// </summary>
    public static ParagraphStyle ReadParagraphStyle(KdocJson node) =>
        new ParagraphStyle
        {
            Font = ReadEnumValue<StandardFont>(node, "font"),
            FontSize = ReadNumberValue(node, "fontSize"),
            Color = ReadColorValue(node),
            FontName = ReadStringValue(node, "fontName"),
            Rise = ReadNumberValue(node, "rise"),
            RenderMode = ReadEnumValue<TextRenderMode>(node, "renderMode"),
            HorizontalScaling = ReadNumberValue(node, "horizontalScaling"),
            Alignment = ReadEnumValue<TextAlignment>(node, "alignment"),
            LineHeight = ReadNumberValue(node, "lineHeight"),
            ParagraphSpacing = ReadNumberValue(node, "paragraphSpacing"),
            WordSpacing = ReadNumberValue(node, "wordSpacing"),
            Tabs = node.Has("tabs") ? StyleValue<TabStopSettings?>.Set(ReadTabs(node.Child("tabs"))) : default,
            BasedOn = node.String("basedOn", null),
            NextStyle = node.String("nextStyle", null),
            Casing = default, EmbeddedFont = default, OpenTypeFeatures = default, SmallCapsScale = default, Tracking = default, Underline = default,
            GrepStyles = default, KeepTogether = default, KeepWithNext = default, List = default, NestedStyles = default
        };

    /// <summary>
    /// Key presence alone decides set or unset; the 0.0 fallback matters only inside node.Number
    /// when the key exists.
    /// </summary>
    private static StyleValue<double> ReadNumberValue(KdocJson node, string name) =>
        node.Has(name) ? StyleValue<double>.Set(node.Number(name, 0.0)) : default;

    private static StyleValue<string?> ReadStringValue(KdocJson node, string name) =>
        node.Has(name) ? StyleValue<string?>.Set(node.String(name, null)) : default;

    /// <summary>
    /// default(TEnum) is the fallback handed to node.Enum for a key that is present.
    /// </summary>
    private static StyleValue<TEnum> ReadEnumValue<TEnum>(KdocJson node, string name) where TEnum : struct, Enum =>
        node.Has(name) ? StyleValue<TEnum>.Set(node.Enum(name, default(TEnum))) : default;

    /// <summary>
    /// As with the other helpers, a present "color" key yields a set value holding whatever
    /// node.Color returns, possibly null.
    /// </summary>
    private static StyleValue<IReadOnlyList<double>?> ReadColorValue(KdocJson node) =>
        node.Has("color") ? StyleValue<IReadOnlyList<double>?>.Set(node.Color("color", false)) : default;

    public static void WriteTabStops(Utf8JsonWriter writer, string name, TabStopSettings tabs) => WriteTabs(writer, name, tabs);

    public static TabStopSettings? ReadTabStops(KdocJson node) => ReadTabs(node);

    /// <summary>
    /// Writes stops only when the list is non-empty. Per stop, alignment is omitted when Left, the
    /// alignment character when '.', and the leader when null. The default interval is omitted when
    /// it is 36.0. These are the same fallbacks ReadTabs uses.
    /// </summary>
    private static void WriteTabs(Utf8JsonWriter writer, string name, TabStopSettings tabs)
    {
        writer.WriteStartObject(name);
        if (tabs.Stops is { Count: > 0 })
        {
            writer.WriteStartArray("stops");
            foreach (var stop in tabs.Stops)
            {
                writer.WriteStartObject();
                writer.WriteNumber("position", Round(stop.Position));
                if (stop.Alignment != TabStopAlignment.Left) writer.WriteString("alignment", stop.Alignment.ToString());
                if (stop.AlignmentCharacter != '.') writer.WriteString("alignmentCharacter", stop.AlignmentCharacter.ToString());
                if (stop.Leader is { } leader) writer.WriteString("leader", leader.ToString());
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Compared with the literal 36.0, the same fallback ReadTabs passes to node.Number.
        if (tabs.DefaultInterval != 36.0) writer.WriteNumber("defaultInterval", Round(tabs.DefaultInterval));
        writer.WriteEndObject();
    }

    /// <summary>
    /// Returns null for a missing or JSON-null node, and reports and returns null for a non-object.
    /// An empty or absent "stops" list gives a null Stops rather than an empty one, so writing it
    /// again omits "stops".
    /// </summary>
    private static TabStopSettings? ReadTabs(KdocJson node)
    {
        if (!node.Exists || node.IsNull) return null;
        if (!node.IsObject)
        {
            node.Error("'tabs' muss ein Woerterbuch sein.");
            return null;
        }

        var stops = new List<TabStop>();
        foreach (var item in node.Items("stops"))
        {
            stops.Add(new TabStop(
                item.Number("position", 0.0),
                item.Enum("alignment", TabStopAlignment.Left),
                SingleChar(item, "alignmentCharacter", '.') ?? '.',
                SingleChar(item, "leader", null)));
        }

        return new TabStopSettings(stops.Count == 0 ? null : stops, node.Number("defaultInterval", 36.0));
    }

    /// <summary>
    /// Reads a string that must hold exactly one character. A missing key gives the fallback; any
    /// other length is reported and also gives the fallback. For example, "ab" for
    /// "alignmentCharacter" records an error and yields '.'.
    /// </summary>
    private static char? SingleChar(KdocJson node, string name, char? fallback)
    {
        var value = node.String(name, null);
        if (value is null) return fallback;
        if (value.Length != 1)
        {
            node.Error(name, $"'{name}' muss genau ein Zeichen sein.");
            return fallback;
        }
        return value[0];
    }

    /// <summary>
    /// Writes each component as a rounded array number, in order, without checking how many
    /// components there are.
    /// </summary>
    public static void WriteColor(Utf8JsonWriter writer, string name, IReadOnlyList<double> color)
    {
        writer.WriteStartArray(name);
        foreach (var component in color) writer.WriteNumberValue(Round(component));
        writer.WriteEndArray();
    }

    /// <summary>
    /// Rounds to six decimals with banker's rounding, and maps NaN and infinities to 0.0 so the
    /// writer always gets a finite number. For example, 1.23456789 becomes 1.234568.
    /// </summary>
    public static double Round(double value) => double.IsFinite(value) ? Math.Round(value, 6, MidpointRounding.ToEven) : 0.0;
}
