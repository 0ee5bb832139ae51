using System;
using System.Collections.Generic;
using System.Text.Json;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Kdoc;

/// <summary>The shared JSON encoding of the style sections of a layout-document archive, so its readers and writers agree
/// on them.</summary>
/// <remarks>
/// <para>A character style writes its colour and only what differs from a fresh style's own defaults, so it round-trips on
/// that rule alone. Character and paragraph properties are not written that way: a <see cref="StyleValue{T}"/> field that is
/// set is written even when it equals a default, and a set <c>null</c> is written as <c>null</c>. Only an unset field is
/// omitted, and an absent member reads back as unset. Numbers are rounded to a fixed six decimal places, so the written
/// bytes do not drift.</para>
/// <para>Strictness on reading: an absent or <c>null</c> value, or an absent section, reads as that field's default; a
/// present value of the wrong JSON type or a malformed member is reported against the offending field and read as that
/// field's default.</para></remarks>
public static class KdocStyleJson
{
    /// <summary>A blank character style - the defaults a character style writes only what differs from.</summary>
    private static readonly TextStyle Styles = new TextStyle(StandardFont.Helvetica);

    /// <summary>Writes one character style as the object named <paramref name="name"/>: its colour when set, plus only what
    /// differs from <see cref="Styles"/>'s defaults.</summary>
    public static void WriteTextStyle(Utf8JsonWriter writer, string name, TextStyle style)
    {
        writer.WriteStartObject(name);

        // Each scalar is compared with the blank style and written only when it differs, so a
        // style equal to the defaults writes an empty object.
        if (style.Font != Styles.Font) writer.WriteString(JsonNames.Style.Font, style.Font.ToString());
        if (style.FontSize != Styles.FontSize) writer.WriteNumber(JsonNames.Style.FontSize, Round(style.FontSize));
        // The colour is written whenever it is set, even if it matches the blank style's colour,
        // and absent reads back as null.
        if (style.Color != null) WriteColor(writer, JsonNames.Style.Color, style.Color);
        if (style.Alignment != Styles.Alignment) writer.WriteString(JsonNames.Style.Alignment, style.Alignment.ToString());
        if (style.LineHeight != Styles.LineHeight) writer.WriteNumber(JsonNames.Style.LineHeight, Round(style.LineHeight));
        if (style.ParagraphSpacing != Styles.ParagraphSpacing) writer.WriteNumber(JsonNames.Style.ParagraphSpacing, Round(style.ParagraphSpacing));
        // The font name is written whenever it is non-null, with no comparison against a default.
        if (style.FontName != null) writer.WriteString(JsonNames.Style.FontName, style.FontName);
        // An empty source font name is not written, so it reads back the same as an absent one.
        if (!string.IsNullOrEmpty(style.SourceFontName)) writer.WriteString(JsonNames.Style.SourceFontName, style.SourceFontName);
        if (style.Rise != Styles.Rise) writer.WriteNumber(JsonNames.Style.Rise, Round(style.Rise));
        if (style.RenderMode != Styles.RenderMode) writer.WriteString(JsonNames.Style.RenderMode, style.RenderMode.ToString());
        if (style.WordSpacing != Styles.WordSpacing) writer.WriteNumber(JsonNames.Style.WordSpacing, Round(style.WordSpacing));
        if (style.HorizontalScaling != Styles.HorizontalScaling) writer.WriteNumber(JsonNames.Style.HorizontalScaling, Round(style.HorizontalScaling));
        if (style.Tabs != null) WriteTabStops(writer, JsonNames.Style.Tabs, style.Tabs);
        // Flags whose default is false are written only when true, and an absent member reads back
        // as false.
        if (style.Underline) writer.WriteBoolean(JsonNames.Style.Underline, true);
        if (style.LineThrough) writer.WriteBoolean(JsonNames.Style.LineThrough, true);
        if (style.Casing != Styles.Casing) writer.WriteString(JsonNames.Style.Casing, style.Casing.ToString());
        if (style.TextIndent != Styles.TextIndent) writer.WriteNumber(JsonNames.Style.TextIndent, Round(style.TextIndent));
        if (style.LeftIndent != Styles.LeftIndent) writer.WriteNumber(JsonNames.Style.LeftIndent, Round(style.LeftIndent));
        if (style.RightIndent != Styles.RightIndent) writer.WriteNumber(JsonNames.Style.RightIndent, Round(style.RightIndent));
        if (style.SpaceBefore != Styles.SpaceBefore) writer.WriteNumber(JsonNames.Style.SpaceBefore, Round(style.SpaceBefore));
        if (style.CharacterSpacing != Styles.CharacterSpacing) writer.WriteNumber(JsonNames.Style.CharacterSpacing, Round(style.CharacterSpacing));
        if (style.NoWrap) writer.WriteBoolean(JsonNames.Style.NoWrap, true);
        if (style.SmallCapsScale != Styles.SmallCapsScale) writer.WriteNumber(JsonNames.Style.SmallCapsScale, Round(style.SmallCapsScale));
        // An empty feature list is not written; the reader turns an empty or absent array into
        // null, so empty and null both round-trip to null.
        if (style.OpenTypeFeatures is { Count: > 0 })
        {
            writer.WriteStartArray(JsonNames.Style.OpenTypeFeatures);
            foreach (var feature in style.OpenTypeFeatures) writer.WriteStringValue(feature);
            writer.WriteEndArray();
        }
        // The offsets live inside the shadow object and are written only with a shadow colour, so
        // offsets without a colour are not kept.
        if (style.TextShadowColor is { } shadow)
        {
            writer.WriteStartObject(JsonNames.Style.TextShadow);
            WriteColor(writer, JsonNames.Style.Color, shadow);
            writer.WriteNumber(JsonNames.Style.TextShadowOffsetX, Round(style.TextShadowOffsetX));
            writer.WriteNumber(JsonNames.Style.TextShadowOffsetY, Round(style.TextShadowOffsetY));
            writer.WriteEndObject();
        }
        if (style.ParagraphBackgroundColor is { } background) WriteColor(writer, JsonNames.Style.ParagraphBackgroundColor, background);
        // The rule width is kept only alongside a rule colour; with no rule object it reads back
        // as the blank style's width.
        if (style.RuleAboveColor is { } ruleAbove)
        {
            writer.WriteStartObject(JsonNames.Style.RuleAbove);
            WriteColor(writer, JsonNames.Style.Color, ruleAbove);
            writer.WriteNumber(JsonNames.Style.RuleWidth, Round(style.RuleAboveWidth));
            writer.WriteEndObject();
        }
        if (style.RuleBelowColor is { } ruleBelow)
        {
            writer.WriteStartObject(JsonNames.Style.RuleBelow);
            WriteColor(writer, JsonNames.Style.Color, ruleBelow);
            writer.WriteNumber(JsonNames.Style.RuleWidth, Round(style.RuleBelowWidth));
            writer.WriteEndObject();
        }
        // Step and offset are written together once either differs, so the reader always finds
        // both in the grid object.
        if (style.BaselineGridStep != Styles.BaselineGridStep || style.BaselineGridOffset != Styles.BaselineGridOffset)
        {
            writer.WriteStartObject(JsonNames.Style.BaselineGrid);
            writer.WriteNumber(JsonNames.Style.Step, Round(style.BaselineGridStep));
            writer.WriteNumber(JsonNames.Style.Offset, Round(style.BaselineGridOffset));
            writer.WriteEndObject();
        }
        if (style.OpticalMarginAlignment) writer.WriteBoolean(JsonNames.Style.OpticalMarginAlignment, true);
        if (style.OptimalLineBreaking) writer.WriteBoolean(JsonNames.Style.OptimalLineBreaking, true);
        if (style.BreakLongWords) writer.WriteBoolean(JsonNames.Style.BreakLongWords, true);
        // This flag is written with its actual value rather than only when true, because the
        // reader falls back to the blank style's value and not to false.
        if (style.RespectSoftHyphens != Styles.RespectSoftHyphens) writer.WriteBoolean(JsonNames.Style.RespectSoftHyphens, style.RespectSoftHyphens);

        writer.WriteEndObject();
    }

    /// <summary>Reads one character style from its named object. An absent or <c>null</c> section reads as the defaults; a
    /// section that is not an object is reported and reads as the defaults.</summary>
    public static TextStyle ReadTextStyle(KdocJson node)
    {
        // An absent or null section is not an error; it simply reads as a fresh default style.
        if (!node.Exists || node.IsNull) return new TextStyle(StandardFont.Helvetica);
        if (!node.IsObject)
        {
            node.Error("A character style section must be an object.");
            return new TextStyle(StandardFont.Helvetica);
        }

        var style = new TextStyle(
                node.Enum(JsonNames.Style.Font, Styles.Font), node.Number(JsonNames.Style.FontSize, Styles.FontSize),
                node.Color(JsonNames.Style.Color),
                node.Enum(JsonNames.Style.Alignment, Styles.Alignment), node.Number(JsonNames.Style.LineHeight, Styles.LineHeight),
                node.Number(JsonNames.Style.ParagraphSpacing, Styles.ParagraphSpacing), null,
                node.String(JsonNames.Style.FontName))
        {
            SourceFontName = node.String(JsonNames.Style.SourceFontName),
            Rise = node.Number(JsonNames.Style.Rise, Styles.Rise),
            RenderMode = node.Enum(JsonNames.Style.RenderMode, Styles.RenderMode),
            WordSpacing = node.Number(JsonNames.Style.WordSpacing, Styles.WordSpacing),
            HorizontalScaling = node.Number(JsonNames.Style.HorizontalScaling, Styles.HorizontalScaling),
            Tabs = ReadTabStops(node.Child(JsonNames.Style.Tabs)),
            Underline = node.Has(JsonNames.Style.Underline) && node.Boolean(JsonNames.Style.Underline),
            LineThrough = node.Has(JsonNames.Style.LineThrough) && node.Boolean(JsonNames.Style.LineThrough),
            Casing = node.Enum(JsonNames.Style.Casing, Styles.Casing),
            TextIndent = node.Number(JsonNames.Style.TextIndent, Styles.TextIndent),
            LeftIndent = node.Number(JsonNames.Style.LeftIndent, Styles.LeftIndent),
            RightIndent = node.Number(JsonNames.Style.RightIndent, Styles.RightIndent),
            SpaceBefore = node.Number(JsonNames.Style.SpaceBefore, Styles.SpaceBefore)
        };

        var shadow = node.Child(JsonNames.Style.TextShadow);
        var ruleAbove = node.Child(JsonNames.Style.RuleAbove);
        var ruleBelow = node.Child(JsonNames.Style.RuleBelow);
        var baselineGrid = node.Child(JsonNames.Style.BaselineGrid);
        var features = node.Strings(JsonNames.Style.OpenTypeFeatures);
        // The remaining properties are applied in a second step on a copy made with the record's
        // with expression.
        return style with
        {
            CharacterSpacing = node.Number(JsonNames.Style.CharacterSpacing, Styles.CharacterSpacing),
            NoWrap = node.Boolean(JsonNames.Style.NoWrap),
            SmallCapsScale = node.Number(JsonNames.Style.SmallCapsScale, Styles.SmallCapsScale),
            OpenTypeFeatures = features.Count > 0 ? features : null,
            TextShadowColor = shadow.Exists ? shadow.Color(JsonNames.Style.Color) : null,
            TextShadowOffsetX = shadow.Exists ? shadow.Number(JsonNames.Style.TextShadowOffsetX) : 0.0,
            TextShadowOffsetY = shadow.Exists ? shadow.Number(JsonNames.Style.TextShadowOffsetY) : 0.0,
            ParagraphBackgroundColor = node.Color(JsonNames.Style.ParagraphBackgroundColor),
            RuleAboveColor = ruleAbove.Exists ? ruleAbove.Color(JsonNames.Style.Color) : null,
            RuleAboveWidth = ruleAbove.Exists ? ruleAbove.Number(JsonNames.Style.RuleWidth, Styles.RuleAboveWidth) : Styles.RuleAboveWidth,
            RuleBelowColor = ruleBelow.Exists ? ruleBelow.Color(JsonNames.Style.Color) : null,
            RuleBelowWidth = ruleBelow.Exists ? ruleBelow.Number(JsonNames.Style.RuleWidth, Styles.RuleBelowWidth) : Styles.RuleBelowWidth,
            BaselineGridStep = baselineGrid.Exists ? baselineGrid.Number(JsonNames.Style.Step) : 0.0,
            BaselineGridOffset = baselineGrid.Exists ? baselineGrid.Number(JsonNames.Style.Offset) : 0.0,
            OpticalMarginAlignment = node.Boolean(JsonNames.Style.OpticalMarginAlignment),
            OptimalLineBreaking = node.Boolean(JsonNames.Style.OptimalLineBreaking),
            BreakLongWords = node.Boolean(JsonNames.Style.BreakLongWords),
            RespectSoftHyphens = node.Boolean(JsonNames.Style.RespectSoftHyphens, Styles.RespectSoftHyphens)
        };
    }

    /// <summary>Writes the character properties on <paramref name="writer" />'s current object - every set field under its
    /// own JSON name, a set <c>null</c> as <c>null</c>. An unset field writes nothing.</summary>
    public static void WriteCharacterProperties(Utf8JsonWriter writer, CharacterProperties props)
    {
        // An unset field writes nothing; only TryGet decides whether a member appears.
        if (props.Font.TryGet(out var font)) writer.WriteString(JsonNames.Style.Font, font.ToString());
        if (props.FontSize.TryGet(out var fontSize)) writer.WriteNumber(JsonNames.Style.FontSize, Round(fontSize));
        if (props.Color.TryGet(out var color))
        {
            // A set null is written as JSON null, so it stays distinct from an unset field, which
            // is omitted.
            if (color is null) writer.WriteNull(JsonNames.Style.Color);
            else WriteColor(writer, JsonNames.Style.Color, color);
        }
        if (props.FontName.TryGet(out var fontName))
        {
            if (fontName is null) writer.WriteNull(JsonNames.Style.FontName);
            else writer.WriteString(JsonNames.Style.FontName, fontName);
        }
        if (props.Rise.TryGet(out var rise)) writer.WriteNumber(JsonNames.Style.Rise, Round(rise));
        if (props.RenderMode.TryGet(out var renderMode)) writer.WriteString(JsonNames.Style.RenderMode, renderMode.ToString());
        if (props.HorizontalScaling.TryGet(out var scaling)) writer.WriteNumber(JsonNames.Style.HorizontalScaling, Round(scaling));
    }

    /// <summary>Writes the paragraph properties - the character properties, then the layout ones - on the current object.</summary>
    public static void WriteParagraphProperties(Utf8JsonWriter writer, ParagraphProperties props)
    {
        // Character members come first, then layout members, so the output order is fixed for the
        // same properties.
        WriteCharacterProperties(writer, props);
        if (props.Alignment.TryGet(out var alignment)) writer.WriteString(JsonNames.Style.Alignment, alignment.ToString());
        if (props.LineHeight.TryGet(out var lineHeight)) writer.WriteNumber(JsonNames.Style.LineHeight, Round(lineHeight));
        if (props.ParagraphSpacing.TryGet(out var spacing)) writer.WriteNumber(JsonNames.Style.ParagraphSpacing, Round(spacing));
        if (props.WordSpacing.TryGet(out var wordSpacing)) writer.WriteNumber(JsonNames.Style.WordSpacing, Round(wordSpacing));
        // A set null is itself an override (a stop list reset to no custom tabs): so an unset field is omitted, but a set
        // null is written - not the "skip null" a plain `!= null` test would do.
        if (props.Tabs.TryGet(out var tabs))
        {
            if (tabs is null) writer.WriteNull(JsonNames.Style.Tabs);
            else WriteTabStops(writer, JsonNames.Style.Tabs, tabs);
        }
    }

    /// <summary>Reads a character style from its JSON object - a <see cref="CharacterStyle" />; an absent property reads as
    /// unset.</summary>
    public static CharacterStyle ReadCharacterStyle(KdocJson node)
        => new()
        {
            BasedOn = node.String(JsonNames.Style.BasedOn),
            Font = EnumStyle<StandardFont>(node, JsonNames.Style.Font),
            FontSize = NumberStyle(node, JsonNames.Style.FontSize),
            Color = ColorStyle(node),
            FontName = StringStyle(node, JsonNames.Style.FontName),
            Rise = NumberStyle(node, JsonNames.Style.Rise),
            RenderMode = EnumStyle<TextRenderMode>(node, JsonNames.Style.RenderMode),
            HorizontalScaling = NumberStyle(node, JsonNames.Style.HorizontalScaling),
        };

    /// <summary>Reads a paragraph style from its JSON object - a <see cref="ParagraphStyle" />; an absent property reads as
    /// unset.</summary>
    public static ParagraphStyle ReadParagraphStyle(KdocJson node)
        => new()
        {
            BasedOn = node.String(JsonNames.Style.BasedOn),
            NextStyle = node.String(JsonNames.Style.NextStyle),
            Font = EnumStyle<StandardFont>(node, JsonNames.Style.Font),
            FontSize = NumberStyle(node, JsonNames.Style.FontSize),
            Color = ColorStyle(node),
            FontName = StringStyle(node, JsonNames.Style.FontName),
            Rise = NumberStyle(node, JsonNames.Style.Rise),
            RenderMode = EnumStyle<TextRenderMode>(node, JsonNames.Style.RenderMode),
            HorizontalScaling = NumberStyle(node, JsonNames.Style.HorizontalScaling),
            Alignment = EnumStyle<TextAlignment>(node, JsonNames.Style.Alignment),
            LineHeight = NumberStyle(node, JsonNames.Style.LineHeight),
            ParagraphSpacing = NumberStyle(node, JsonNames.Style.ParagraphSpacing),
            WordSpacing = NumberStyle(node, JsonNames.Style.WordSpacing),
            Tabs = node.Has(JsonNames.Style.Tabs) ? StyleValue<TabStopSettings?>.Set(ReadTabStops(node.Child(JsonNames.Style.Tabs))) : default,
        };

    /// <summary>
    /// Whether the member is present decides set versus unset; the value is then whatever Number
    /// yields for it.
    /// </summary>
    private static StyleValue<double> NumberStyle(KdocJson node, string name)
        => node.Has(name) ? StyleValue<double>.Set(node.Number(name)) : default;

    private static StyleValue<string?> StringStyle(KdocJson node, string name)
        => node.Has(name) ? StyleValue<string?>.Set(node.String(name)) : default;

    private static StyleValue<TEnum> EnumStyle<TEnum>(KdocJson node, string name) where TEnum : struct, Enum
        => node.Has(name) ? StyleValue<TEnum>.Set(node.Enum<TEnum>(name)) : default;

    /// <summary>
    /// A colour member written as null still counts as present, so it reads as set, with whatever
    /// Color returns for it.
    /// </summary>
    private static StyleValue<IReadOnlyList<double>?> ColorStyle(KdocJson node)
        => node.Has(JsonNames.Style.Color) ? StyleValue<IReadOnlyList<double>?>.Set(node.Color(JsonNames.Style.Color)) : default;

    #region Tab stops

    /// <summary>Writes a whole tab-stop record under <paramref name="name"/> - the stops, then the default interval when it
    /// differs from 36.</summary>
    public static void WriteTabStops(Utf8JsonWriter writer, string name, TabStopSettings tabs)
    {
        writer.WriteStartObject(name);
        // An empty stop list is not written; the reader maps no stops to null, so an empty list
        // and null both come back as null.
        if (tabs.Stops is { Count: > 0 })
        {
            writer.WriteStartArray(JsonNames.Style.Stops);
            foreach (var stop in tabs.Stops)
            {
                writer.WriteStartObject();
                // Position is always written; alignment, alignment character and leader are
                // written only when they differ from Left, '.' and none, the same defaults the
                // reader uses.
                writer.WriteNumber(JsonNames.Style.Position, Round(stop.Position));
                if (stop.Alignment != TabStopAlignment.Left) writer.WriteString(JsonNames.Style.Alignment, stop.Alignment.ToString());
                if (stop.AlignmentCharacter != '.') writer.WriteString(JsonNames.Style.AlignmentCharacter, stop.AlignmentCharacter.ToString());
                if (stop.Leader is { } leader) writer.WriteString(JsonNames.Style.Leader, leader.ToString());
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // 36 is the default interval on both sides; the reader substitutes 36.0 when the member is
        // absent.
        if (tabs.DefaultInterval != 36.0) writer.WriteNumber(JsonNames.Style.DefaultInterval, Round(tabs.DefaultInterval));
        writer.WriteEndObject();
    }

    /// <summary>Reads a tab-stop record - the inverse of <see cref="WriteTabStops"/>. Absent reads as null, and a value of
    /// the wrong JSON type is reported and read as null.</summary>
    public static TabStopSettings? ReadTabStops(KdocJson node)
    {
        if (!node.Exists || node.IsNull) return null;
        if (!node.IsObject)
        {
            node.Error("The tab stops must be an object.");
            return null;
        }

        var stops = new List<TabStop>();
        foreach (var stop in node.Items(JsonNames.Style.Stops))
            stops.Add(new TabStop(
                    stop.Number(JsonNames.Style.Position, 0.0), stop.Enum(JsonNames.Style.Alignment, TabStopAlignment.Left),
                    stop.Character(JsonNames.Style.AlignmentCharacter, '.') ?? '.',
                    stop.Character(JsonNames.Style.Leader, null)));
        // No stops become null rather than an empty list, matching the writer's omission of an
        // empty array.
        return new TabStopSettings(stops.Count == 0 ? null : stops, node.Number(JsonNames.Style.DefaultInterval, 36.0));
    }

    /// <summary>Reads a named one-character member; a string that is not exactly one character reports the error and reads as
    /// <paramref name="defaultValue"/>.</summary>
    private static char? Character(this KdocJson node, string name, char? defaultValue)
    {
        var text = node.String(name);
        // An absent or null member returns the default without a report; only a present string of
        // the wrong length is reported.
        if (text is null) return defaultValue;
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane is
        // two units long and is rejected here.
        if (text.Length != 1)
        {
            node.Error(name, $"The \"{name}\" member must be a single character.");
            return defaultValue;
        }
        return text[0];
    }

    #endregion Tab stops

    #region Colours

    /// <summary>Writes a colour as an array of its components, each rounded.</summary>
    public static void WriteColor(Utf8JsonWriter writer, string name, IReadOnlyList<double> color)
    {
        writer.WriteStartArray(name);
        // Each component is rounded on its own, and the component count is kept as given.
        foreach (var component in color) writer.WriteNumberValue(Round(component));
        writer.WriteEndArray();
    }
    #endregion Colours

    #region Numbers

    /// <summary>Rounds a number for the canonical text to 6 decimal places, ties to even; a non-finite value rounds to 0.</summary>
    public static double Round(double value)
    {
        // JSON has no NaN or infinity and Utf8JsonWriter refuses to write them, so any non-finite
        // value is written as 0.
        if (!double.IsFinite(value)) return 0;
        // For example, 12.3456789 becomes 12.345679, so the same value always produces the same
        // text.
        return Math.Round(value, 6, MidpointRounding.ToEven);
    }
    #endregion Numbers
}
