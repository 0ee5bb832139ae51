/*
 * Converts shadows, effects, layout blocks (flex, grid, drop cap, list), page size, bleed, flow
 * options, IDML resource, page and object info, and run extras between the object model and JSON,
 * as one part of the KdocPartJson partial class. The Write methods emit named properties through a
 * Utf8JsonWriter, so the writer must already be inside an open object. The matching Read methods
 * pull the same KdocStringTable keys from KdocJson nodes, supply defaults, clamp or reject
 * out-of-range numbers and report problems through node.Error. Many writers omit a value when it
 * equals the default its reader falls back to, so a write followed by a read restores it. Arrays
 * are read through Capped or its wrapper CappedItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlnoTo.Layout.Hlp;
using AlnoTo.Layout.Kdoc;

namespace AlnoTo.Layout.Kdoc;

public static partial class KdocPartJson
{
    /// <summary>
    /// Writes one container under the KdocStringTable.ho() key with a sub-object for each effect
    /// that is set. With no effect set nothing is written, so ReadEffects later sees a missing node
    /// and leaves all five effect properties as they were.
    /// </summary>
    private static void WriteEffects(Utf8JsonWriter writer, KdocObject obj)
    {
        // All five must be null to skip. One non-null effect is enough to open the container.
        if (obj.InnerShadow is null
            && obj.Glow is null
            && obj.Bevel is null
            && obj.Satin is null
            && obj.Feather is null)
        {
            return;
        }

        // ReadEffects looks up each sub-object by key, so the order of the blocks below only
        // affects the output text, not what is read back.
        writer.WriteStartObject(KdocStringTable.ho());
        if (obj.InnerShadow is { } inner)
        {
            writer.WriteStartObject(KdocStringTable.hS());
            // Inner shadow and satin both go through the shared Write helper with offset, color,
            // opacity and blur, and ReadEffects reads both with the same keys. Only their opacity
            // fallbacks differ: 0.5 here and 0.4 for satin.
            Write(writer, inner.OffsetX, inner.OffsetY, inner.Color, inner.Opacity, inner.Blur);
            writer.WriteEndObject();
        }
        if (obj.Glow is { } glow)
        {
            writer.WriteStartObject(KdocStringTable.hs());
            // All four glow fields are always written, so the read defaults (not inner, opacity
            // 0.6, radius 0) only matter for partial or hand-written JSON.
            writer.WriteBoolean(KdocStringTable.hT(), glow.Inner);
            KdocStyleJson.WriteColor(writer, KdocStringTable.t(), glow.Color);
            writer.WriteNumber(KdocStringTable.Fc(), KdocStyleJson.Round(glow.Opacity));
            writer.WriteNumber(KdocStringTable.gn(), KdocStyleJson.Round(glow.Radius));
            writer.WriteEndObject();
        }
        if (obj.Bevel is { } bevel)
        {
            writer.WriteStartObject(KdocStringTable.ht());
            // Every bevel field is written. On read a missing angle becomes 135 and a missing
            // depth becomes 0.
            writer.WriteNumber(KdocStringTable.hU(), KdocStyleJson.Round(bevel.Depth));
            writer.WriteNumber(KdocStringTable.hu(), KdocStyleJson.Round(bevel.Angle));
            KdocStyleJson.WriteColor(writer, KdocStringTable.hV(), bevel.HighlightColor);
            KdocStyleJson.WriteColor(writer, KdocStringTable.hv(), bevel.ShadowColor);
            writer.WriteNumber(KdocStringTable.Fc(), KdocStyleJson.Round(bevel.Opacity));
            writer.WriteNumber(KdocStringTable.hW(), KdocStyleJson.Round(bevel.Blur));
            writer.WriteEndObject();
        }
        if (obj.Satin is { } satin)
        {
            writer.WriteStartObject(KdocStringTable.hw());
            Write(writer, satin.OffsetX, satin.OffsetY, satin.Color, satin.Opacity, satin.Blur);
            writer.WriteEndObject();
        }
        if (obj.Feather is { } feather)
        {
            writer.WriteStartObject(KdocStringTable.hX());
            writer.WriteNumber(KdocStringTable.gn(), KdocStyleJson.Round(feather.Radius));
            // Steps is written as a plain integer without Round, matching the Integer read, which
            // falls back to 24.
            writer.WriteNumber(KdocStringTable.CU(), feather.Steps);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Sets an effect only when its sub-object exists and is not JSON null. A missing effect does
    /// not clear a value already on obj, and neither does a missing or null container, which
    /// returns at once.
    /// </summary>
    private static void ReadEffects(KdocJson node, KdocObject obj)
    {
        if (!node.Exists || node.IsNull)
        {
            return;
        }
        KdocJson inner = node.Child(KdocStringTable.hS());
        if (inner.Exists && !inner.IsNull)
        {
            // The color is read with required: true. The numbers fall back: offsets and blur to 0,
            // opacity to 0.5.
            obj.InnerShadow = new InnerShadowEffect(
                inner.Number(KdocStringTable.hx(), 0), inner.Number(KdocStringTable.hY(), 0),
                inner.Color(KdocStringTable.t(), required: true),
                inner.Number(KdocStringTable.Fc(), 0.5), inner.Number(KdocStringTable.hW(), 0));
        }
        KdocJson glow = node.Child(KdocStringTable.hs());
        if (glow.Exists && !glow.IsNull)
        {
            // Defaults: inner false, opacity 0.6, radius 0. The color is required.
            obj.Glow = new GlowEffect(
                glow.Boolean(KdocStringTable.hT(), false), glow.Color(KdocStringTable.t(), required: true),
                glow.Number(KdocStringTable.Fc(), 0.6), glow.Number(KdocStringTable.gn(), 0));
        }
        KdocJson bevel = node.Child(KdocStringTable.ht());
        if (bevel.Exists && !bevel.IsNull)
        {
            // Both colors are required. Depth falls back to 0, angle to 135, opacity to 0.6 and
            // blur to 0.
            obj.Bevel = new BevelEmbossEffect(
                bevel.Number(KdocStringTable.hU(), 0), bevel.Number(KdocStringTable.hu(), 135),
                bevel.Color(KdocStringTable.hV(), required: true), bevel.Color(KdocStringTable.hv(), required: true),
                bevel.Number(KdocStringTable.Fc(), 0.6), bevel.Number(KdocStringTable.hW(), 0));
        }
        KdocJson satin = node.Child(KdocStringTable.hw());
        if (satin.Exists && !satin.IsNull)
        {
            // Same keys as the inner shadow, but opacity falls back to 0.4 instead of 0.5.
            obj.Satin = new SatinEffect(
                satin.Number(KdocStringTable.hx(), 0), satin.Number(KdocStringTable.hY(), 0),
                satin.Color(KdocStringTable.t(), required: true),
                satin.Number(KdocStringTable.Fc(), 0.4), satin.Number(KdocStringTable.hW(), 0));
        }
        KdocJson feather = node.Child(KdocStringTable.hX());
        if (feather.Exists && !feather.IsNull)
        {
            // Radius falls back to 0 and the step count to 24.
            obj.Feather = new FeatherEffect(
                feather.Number(KdocStringTable.gn(), 0), feather.Integer(KdocStringTable.CU(), 24));
        }
    }

    /// <summary>
    /// Returns null for a missing or JSON-null node, which mirrors WriteShadow writing nothing for
    /// a null shadow.
    /// </summary>
    private static KdocShadow? ReadShadow(KdocJson node)
    {
        if (!node.Exists || node.IsNull)
        {
            return null;
        }
        // A missing color (read with required: false) becomes the one-element array [0d]. A
        // missing opacity becomes 0.35, the same value WriteShadow leaves out.
        return new KdocShadow
        {
            OffsetX = node.Number(KdocStringTable.hx(), 0),
            OffsetY = node.Number(KdocStringTable.hY(), 0),
            Color = node.Color(KdocStringTable.t(), required: false) ?? [0d],
            Opacity = node.Number(KdocStringTable.Fc(), 0.35),
            Blur = node.Number(KdocStringTable.hW(), 0),
        };
    }

    /// <summary>
    /// Writes nothing for null. The offsets and color are always written, while opacity and blur
    /// are written only when they differ from the ReadShadow fallbacks.
    /// </summary>
    private static void WriteShadow(Utf8JsonWriter writer, string name, KdocShadow? shadow)
    {
        if (shadow is null)
        {
            return;
        }
        writer.WriteStartObject(name);
        writer.WriteNumber(KdocStringTable.hx(), KdocStyleJson.Round(shadow.OffsetX));
        writer.WriteNumber(KdocStringTable.hY(), KdocStyleJson.Round(shadow.OffsetY));
        KdocStyleJson.WriteColor(writer, KdocStringTable.t(), shadow.Color);
        // The exact unrounded value 0.35 is omitted and reads back as 0.35. For example, 0.5 is
        // written, while 0.35 produces no key.
        if (shadow.Opacity != 0.35)
        {
            writer.WriteNumber(KdocStringTable.Fc(), KdocStyleJson.Round(shadow.Opacity));
        }
        // A blur of 0 is left out, and ReadShadow's fallback of 0 restores it.
        if (shadow.Blur != 0)
        {
            writer.WriteNumber(KdocStringTable.hW(), KdocStyleJson.Round(shadow.Blur));
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Defaults when keys are missing: Row direction, Start justification, Stretch alignment, gap
    /// 0. The gap is not range-checked here.
    /// </summary>
    private static KdocFlex ReadFlex(KdocJson node) => new()
    {
        Direction = node.Enum(KdocStringTable.Y(), FlexDirection.Row),
        Justify = node.Enum(KdocStringTable.gi(), FlexJustify.Start),
        AlignItems = node.Enum(KdocStringTable.gJ(), FlexAlign.Stretch),
        Gap = node.Number(KdocStringTable.Gq(), 0),
    };

    private static KdocGrid ReadGrid(KdocJson node)
    {
        // Both gaps fall back to 0.
        KdocGrid grid = new() { ColumnGap = node.Number(KdocStringTable.GW(), 0), RowGap = node.Number(KdocStringTable.gK(), 0) };
        // Column tracks are appended in array order. Each one falls back to a non-fraction track
        // with value 0.
        foreach (KdocJson item in Capped(node, node.Items(KdocStringTable.Fp()), KdocStringTable.Fp()))
        {
            grid.Columns.Add(new KdocGridTrack
            {
                IsFraction = item.Boolean(KdocStringTable.gj(), false),
                Value = item.Number(KdocStringTable.V(), 0),
            });
        }
        return grid;
    }

    /// <summary>
    /// Missing values give empty text, 3 lines, 1 character and a null InitialColor. ReadTextStyle
    /// receives the style child node even when that key is absent.
    /// </summary>
    private static KdocDropCap ReadDropCap(KdocJson node) => new()
    {
        Text = node.String(KdocStringTable.B()) ?? string.Empty,
        LineCount = node.Integer(KdocStringTable.gk(), 3),
        CharacterCount = node.Integer(KdocStringTable.gL(), 1),
        Style = KdocStyleJson.ReadTextStyle(node.Child(KdocStringTable.b())),
        InitialColor = node.Color(KdocStringTable.gl(), required: false),
    };

    /// <summary>
    /// depth is used only when passed to ReadRuns for items that carry runs.
    /// </summary>
    private static KdocList ReadList(KdocJson node, int depth)
    {
        // Fallbacks: Bullet marker, marker width 18, indent 0, item spacing 4, start number 1,
        // level indent step 18. Style is always read from its child node, present or not.
        KdocList list = new()
        {
            Marker = node.Enum(KdocStringTable.O(), ListMarker.Bullet),
            MarkerWidth = node.Number(KdocStringTable.HO(), 18),
            Indent = node.Number(KdocStringTable.Ho(), 0),
            ItemSpacing = node.Number(KdocStringTable.HP(), 4),
            StartNumber = node.Integer(KdocStringTable.Fh(), 1),
            LevelIndentStep = node.Number(KdocStringTable.HQ(), 18),
            Style = KdocStyleJson.ReadTextStyle(node.Child(KdocStringTable.b())),
        };

        // A level's indent stays null when its key is absent instead of becoming 0, so an explicit
        // 0 and a missing indent remain different. The marker falls back to Bullet and the start
        // number to 1.
        foreach (KdocJson levelNode in Capped(node, node.Items(KdocStringTable.Hp()), KdocStringTable.Hp()))
        {
            list.Levels.Add(new KdocListLevel(
                levelNode.Enum(KdocStringTable.O(), ListMarker.Bullet),
                levelNode.Has(KdocStringTable.Ho()) ? levelNode.Number(KdocStringTable.Ho(), 0) : null,
                levelNode.Integer(KdocStringTable.Fh(), 1)));
        }

        // Items keep array order. Text falls back to empty, and the item style is null unless its
        // key is present, unlike the list-wide Style.
        foreach (KdocJson itemNode in Capped(node, node.Items(KdocStringTable.FW()), KdocStringTable.FW()))
        {
            KdocListItem item = new(
                itemNode.String(KdocStringTable.B()) ?? string.Empty,
                itemNode.Has(KdocStringTable.b()) ? KdocStyleJson.ReadTextStyle(itemNode.Child(KdocStringTable.b())) : null)
            {
                // Level falls back to 0 and is not range-checked here. Runs are read from the item
                // node itself only when the KdocStringTable.HR() key exists, otherwise they stay
                // null.
                Level = itemNode.Integer(KdocStringTable.Hq(), 0),
                Runs = itemNode.Has(KdocStringTable.HR()) ? ReadRuns(itemNode, depth) : null,
            };
            list.Items.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Writes each value through Round in list order. An empty list still writes an empty array
    /// rather than omitting the key.
    /// </summary>
    public static void WriteNumberList(Utf8JsonWriter writer, string name, IReadOnlyList<double> values)
    {
        writer.WriteStartArray(name);
        foreach (double value in values)
        {
            writer.WriteNumberValue(KdocStyleJson.Round(value));
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Kinds not listed fall back to the name from KdocObjektarten.ZuObjekt, and then to KdocStringTable.hK()
    /// when that gives null. Columns uses the same name string as the grid column array key.
    /// </summary>
    public static string TypeName(KdocObject obj)
    {
        return obj.Kind switch
        {
            KdocObjectKind.Text => KdocStringTable.B(),
            KdocObjectKind.Shape => KdocStringTable.GG(),
            KdocObjectKind.Connector => KdocStringTable.hJ(),
            KdocObjectKind.Image => KdocStringTable.hH(),
            KdocObjectKind.Table => KdocStringTable.hh(),
            KdocObjectKind.List => KdocStringTable.hf(),
            KdocObjectKind.Group => KdocStringTable.hI(),
            KdocObjectKind.Box => KdocStringTable.hk(),
            KdocObjectKind.Flex => KdocStringTable.hG(),
            KdocObjectKind.Grid => KdocStringTable.hg(),
            KdocObjectKind.DropCap => KdocStringTable.hL(),
            KdocObjectKind.Partial => KdocStringTable.hl(),
            KdocObjectKind.Conditional => KdocStringTable.hM(),
            KdocObjectKind.Columns => KdocStringTable.Fp(),
            KdocObjectKind.RotatedText => KdocStringTable.hm(),
            KdocObjectKind.Chart => KdocStringTable.hi(),
            KdocObjectKind.TextPath => KdocStringTable.hN(),
            KdocObjectKind.FloatClear => KdocStringTable.hj(),
            _ => KdocObjektarten.ZuObjekt(obj)?.Name ?? KdocStringTable.hK(),
        };
    }

    /// <summary>
    /// Only null is skipped. An empty string is written as "", unlike WriteNonEmptyString, which
    /// drops both null and empty.
    /// </summary>
    public static void WriteOptionalString(Utf8JsonWriter writer, string name, string? value)
    {
        if (value != null)
        {
            writer.WriteString(name, value);
        }
    }

    /// <summary>
    /// A null value writes nothing, so OptionalBool reads it back as null.
    /// </summary>
    public static void WriteOptionalBool(Utf8JsonWriter writer, string name, bool? value)
    {
        if (value is { } b)
        {
            writer.WriteBoolean(name, b);
        }
    }

    /// <summary>
    /// Gives three states: null when the key is absent, otherwise the boolean read with false as
    /// fallback.
    /// </summary>
    public static bool? OptionalBool(KdocJson node, string name) =>
        node.Has(name) ? node.Boolean(name, false) : null;

    /// <summary>
    /// Null when the key is absent. When it is present, the enum is read with default(TEnum), the
    /// zero value, as the fallback.
    /// </summary>
    public static TEnum? OptionalEnum<TEnum>(KdocJson node, string name) where TEnum : struct, Enum =>
        node.Has(name) ? node.Enum(name, default(TEnum)) : null;

    /// <summary>
    /// Width and height are always both written, rounded.
    /// </summary>
    private static void WritePageSize(Utf8JsonWriter writer, string name, PageSize size)
    {
        writer.WriteStartObject(name);
        writer.WriteNumber(KdocStringTable.Fn(), KdocStyleJson.Round(size.WidthPoints));
        writer.WriteNumber(KdocStringTable.FO(), KdocStyleJson.Round(size.HeightPoints));
        writer.WriteEndObject();
    }

    /// <summary>
    /// A missing or null node gives A4 with no error. Each side falls back to the A4 side on its
    /// own, so a node with only a height of 500 yields A4 width by 500.
    /// </summary>
    private static PageSize ReadPageSize(KdocJson node)
    {
        if (!node.Exists || node.IsNull)
        {
            return PageSize.A4;
        }
        double width = node.Number(KdocStringTable.Fn(), PageSize.A4.WidthPoints);
        double height = node.Number(KdocStringTable.FO(), PageSize.A4.HeightPoints);
        // A side of zero or below reports an error and replaces the whole size with A4. For
        // example, width -10 and height 800 gives A4, not a size with height 800.
        if (width <= 0 || height <= 0)
        {
            node.Error(KdocStringTable.hy());
            return PageSize.A4;
        }
        return new PageSize(width, height);
    }

    /// <summary>
    /// Writes nothing for null. Otherwise all four sides are written, even when they are 0.
    /// </summary>
    private static void WriteBleed(Utf8JsonWriter writer, string name, KdocBleed? bleed)
    {
        if (bleed is null)
        {
            return;
        }
        writer.WriteStartObject(name);
        writer.WriteNumber(KdocStringTable.hZ(), KdocStyleJson.Round(bleed.Top));
        writer.WriteNumber(KdocStringTable.hz(), KdocStyleJson.Round(bleed.Right));
        writer.WriteNumber(KdocStringTable.IA(), KdocStyleJson.Round(bleed.Bottom));
        writer.WriteNumber(KdocStringTable.Ia(), KdocStyleJson.Round(bleed.Left));
        writer.WriteEndObject();
    }

    private static KdocBleed? ReadBleed(KdocJson node)
    {
        if (!node.Exists || node.IsNull)
        {
            return null;
        }
        // A value that exists but is not an object, such as a number or string, reports an error
        // and yields no bleed. Missing sides inside an object fall back to 0.
        if (!node.IsObject)
        {
            node.Error(KdocStringTable.IB());
            return null;
        }
        return new KdocBleed(
            node.Number(KdocStringTable.hZ(), 0),
            node.Number(KdocStringTable.hz(), 0),
            node.Number(KdocStringTable.IA(), 0),
            node.Number(KdocStringTable.Ia(), 0));
    }

    /// <summary>
    /// Reads the item node's own string value rather than a child key, for string array elements.
    /// </summary>
    public static string? ReadStringValue(KdocJson item)
    {
        return item.SelfString();
    }

    /// <summary>
    /// Writes each flag only when true and the minimum line count only when above 0, which matches
    /// the false and 0 defaults in ReadFlowOptions.
    /// </summary>
    private static void WriteFlowOptions(Utf8JsonWriter writer, KdocObject obj)
    {
        if (obj.KeepTogether)
        {
            writer.WriteBoolean(KdocStringTable.Ib(), true);
        }
        if (obj.KeepWithNext)
        {
            writer.WriteBoolean(KdocStringTable.IC(), true);
        }
        if (obj.BreakBefore)
        {
            writer.WriteBoolean(KdocStringTable.Ic(), true);
        }
        if (obj.BreakAfter)
        {
            writer.WriteBoolean(KdocStringTable.ID(), true);
        }
        if (obj.MinLinesTogether > 0)
        {
            writer.WriteNumber(KdocStringTable.Id(), obj.MinLinesTogether);
        }
        if (obj.LineSpacing is { } spacing)
        {
            writer.WriteStartObject(KdocStringTable.IE());
            // The rule is written as its enum member name, which ReadFlowOptions parses back with
            // Enum.
            writer.WriteString(KdocStringTable.Ie(), spacing.Rule.ToString());
            writer.WriteNumber(KdocStringTable.V(), KdocStyleJson.Round(spacing.Value));
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// The four flags and MinLinesTogether are always assigned, so absent keys reset them to false
    /// and 0. LineSpacing is only assigned when its key exists and passes the checks.
    /// </summary>
    private static void ReadFlowOptions(KdocJson node, KdocObject obj)
    {
        obj.KeepTogether = node.Boolean(KdocStringTable.Ib(), false);
        obj.KeepWithNext = node.Boolean(KdocStringTable.IC(), false);
        obj.BreakBefore = node.Boolean(KdocStringTable.Ic(), false);
        obj.BreakAfter = node.Boolean(KdocStringTable.ID(), false);
        int minLines = node.Integer(KdocStringTable.Id(), 0);
        // A negative count, for example -2, reports an error on that key and is stored as 0.
        if (minLines < 0)
        {
            node.Error(KdocStringTable.Id(), KdocStringTable.IF());
            minLines = 0;
        }
        obj.MinLinesTogether = minLines;

        // Without the key, an existing LineSpacing on obj is left as it was.
        if (!node.Has(KdocStringTable.IE()))
        {
            return;
        }
        KdocJson spacingNode = node.Child(KdocStringTable.IE());
        LineSpacingRule rule = spacingNode.Enum(KdocStringTable.Ie(), LineSpacingRule.Fixed);
        double value = spacingNode.Number(KdocStringTable.V(), 0);
        // A Fixed rule, which is also the fallback when the rule is missing, is assigned as read,
        // and its value is never checked. Other rules need a finite value above 0. Any other value
        // reports an error and leaves LineSpacing unassigned.
        if (rule == LineSpacingRule.Fixed)
        {
            obj.LineSpacing = new LineSpacing(rule, value);
            return;
        }
        if (!double.IsFinite(value) || value <= 0)
        {
            spacingNode.Error(KdocStringTable.V(), KdocStringTable.If());
            return;
        }
        obj.LineSpacing = new LineSpacing(rule, value);
    }

    /// <summary>
    /// Writes nothing when there is no info or it is empty. Each section array is written only when
    /// it has entries, and the XML tags and elements are added by WriteIdmlXml inside the same
    /// object.
    /// </summary>
    private static void WriteIdmlResources(Utf8JsonWriter writer, KdocDocumentPart part)
    {
        IdmlResourcesInfo? info = part.IdmlResources;
        if (info is null || info.IsEmpty)
        {
            return;
        }

        writer.WriteStartObject(KdocStringTable.IG());
        if (info.Swatches.Count > 0)
        {
            writer.WriteStartArray(KdocStringTable.Ig());
            foreach (IdmlSwatchInfo swatch in info.Swatches)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocStringTable.IH(), swatch.Self);
                writer.WriteString(KdocStringTable.X(), swatch.Name);
                writer.WriteString(KdocStringTable.Ih(), swatch.Space);
                writer.WriteString(KdocStringTable.II(), swatch.Model);
                writer.WriteStartArray(KdocStringTable.Gz());
                foreach (double component in swatch.Values)
                {
                    // Non-finite components become 0 because Utf8JsonWriter refuses to write NaN
                    // or infinities. ReadIdmlResources applies the same replacement.
                    writer.WriteNumberValue(double.IsFinite(component) ? component : 0);
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (info.Styles.Count > 0)
        {
            writer.WriteStartArray(KdocStringTable.Ii());
            foreach (IdmlStyleInfo style in info.Styles)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocStringTable.IH(), style.Self);
                writer.WriteString(KdocStringTable.X(), style.Name);
                // The character flag is written only when true, and the reader falls back to
                // false.
                if (style.Character)
                {
                    writer.WriteBoolean(KdocStringTable.IJ(), true);
                }
                // BasedOn and NextStyle are skipped when null or empty and read back as null, so
                // an empty string comes back as null.
                if (!string.IsNullOrEmpty(style.BasedOn))
                {
                    writer.WriteString(KdocStringTable.Fv(), style.BasedOn);
                }
                if (!string.IsNullOrEmpty(style.NextStyle))
                {
                    writer.WriteString(KdocStringTable.Ij(), style.NextStyle);
                }
                if (style.Attributes.Count > 0)
                {
                    writer.WriteStartArray(KdocStringTable.IK());
                    // Attributes are written sorted by ordinal key, so the output does not depend
                    // on dictionary enumeration order.
                    foreach ((string name, string value) in style.Attributes.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                    {
                        writer.WriteStartObject();
                        writer.WriteString(KdocStringTable.X(), name);
                        writer.WriteString(KdocStringTable.V(), value);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (info.Conditions.Count > 0)
        {
            writer.WriteStartArray(KdocStringTable.Ik());
            foreach (IdmlConditionInfo condition in info.Conditions)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocStringTable.IH(), condition.Self);
                writer.WriteString(KdocStringTable.X(), condition.Name);
                // Visible is always written. The reader falls back to true when it is missing.
                writer.WriteBoolean(KdocStringTable.Fl(), condition.Visible);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (info.Masters.Count > 0)
        {
            writer.WriteStartArray(KdocStringTable.IL());
            foreach (IdmlMasterInfo master in info.Masters)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocStringTable.IH(), master.Self);
                writer.WriteString(KdocStringTable.X(), master.Name);
                writer.WriteNumber(KdocStringTable.EY(), master.PageCount);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Called before the closing WriteEndObject so the XML arrays land inside the resources
        // object.
        WriteIdmlXml(writer, info);
        writer.WriteEndObject();
    }

    private static void WriteIdmlXml(Utf8JsonWriter writer, IdmlResourcesInfo info)
    {
        if (info.XmlTags.Count > 0)
        {
            writer.WriteStartArray(KdocStringTable.Il());
            foreach (IdmlXmlTagInfo tag in info.XmlTags)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocStringTable.X(), tag.Name);
                // The tag color is skipped when null or empty.
                WriteNonEmptyString(writer, KdocStringTable.t(), tag.Color);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (info.XmlElements.Count == 0)
        {
            return;
        }
        writer.WriteStartArray(KdocStringTable.IM());
        foreach (IdmlXmlElementInfo element in info.XmlElements)
        {
            writer.WriteStartObject();
            writer.WriteString(KdocStringTable.IH(), element.Self);
            writer.WriteString(KdocStringTable.Im(), element.Tag);
            WriteNonEmptyString(writer, KdocStringTable.FN(), element.Parent);
            // A None kind is not written, and the reader maps a missing kind string back to None.
            if (element.ContentKind != IdmlXmlContentKind.None)
            {
                // Element and RectangleFrame get their own strings. Every other non-None kind is
                // written as KdocStringTable.IO(), which reads back as Other.
                writer.WriteString(KdocStringTable.Io(), element.ContentKind switch
                {
                    IdmlXmlContentKind.Element => KdocStringTable.IN(),
                    IdmlXmlContentKind.RectangleFrame => KdocStringTable.In(),
                    _ => KdocStringTable.IO(),
                });
            }
            WriteNonEmptyString(writer, KdocStringTable.IP(), element.ContentFrame);
            WriteNonEmptyString(writer, KdocStringTable.Ip(), element.HostFrame);
            // Offset and Length are written only when nonzero. The reader falls back to 0 for
            // both.
            if (element.Offset != 0)
            {
                writer.WriteNumber(KdocStringTable.eQ(), element.Offset);
            }
            if (element.Length != 0)
            {
                writer.WriteNumber(KdocStringTable.eq(), element.Length);
            }
            if (element.Attributes.Count > 0)
            {
                writer.WriteStartArray(KdocStringTable.IK());
                // Element attributes are written in list order, unsorted, unlike style attributes.
                foreach (IdmlXmlAttributeInfo attribute in element.Attributes)
                {
                    writer.WriteStartObject();
                    writer.WriteString(KdocStringTable.X(), attribute.Name);
                    writer.WriteString(KdocStringTable.V(), attribute.Value);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static void ReadIdmlResources(KdocJson root, KdocDocumentPart part)
    {
        // Without the resources key, part.IdmlResources is not touched.
        if (!root.Has(KdocStringTable.IG()))
        {
            return;
        }
        KdocJson node = root.Child(KdocStringTable.IG());
        IdmlResourcesInfo info = new();
        // Sections are read in the same order WriteIdmlResources writes them, each through
        // CappedItems.
        foreach (KdocJson swatch in CappedItems(node, KdocStringTable.Ig()))
        {
            List<double> values = new();
            // A missing component array counts as empty, and non-finite components become 0.
            foreach (double component in swatch.Numbers(KdocStringTable.Gz()) ?? Array.Empty<double>())
            {
                values.Add(double.IsFinite(component) ? component : 0);
            }
            info.Swatches.Add(new IdmlSwatchInfo(
                swatch.String(KdocStringTable.IH()) ?? string.Empty,
                swatch.String(KdocStringTable.X()) ?? string.Empty,
                swatch.String(KdocStringTable.Ih()) ?? KdocStringTable.IQ(),
                swatch.String(KdocStringTable.II()) ?? KdocStringTable.Iq(),
                values));
        }
        foreach (KdocJson style in CappedItems(node, KdocStringTable.Ii()))
        {
            // Attributes with a missing or empty name are dropped. A repeated name overwrites the
            // earlier value, so the last one wins.
            Dictionary<string, string> attributes = new(StringComparer.Ordinal);
            foreach (KdocJson attribute in CappedItems(style, KdocStringTable.IK()))
            {
                string? attrName = attribute.String(KdocStringTable.X());
                if (!string.IsNullOrEmpty(attrName))
                {
                    attributes[attrName] = attribute.String(KdocStringTable.V()) ?? string.Empty;
                }
            }
            info.Styles.Add(new IdmlStyleInfo(
                style.String(KdocStringTable.IH()) ?? string.Empty,
                style.String(KdocStringTable.X()) ?? string.Empty,
                style.Boolean(KdocStringTable.IJ(), false),
                style.String(KdocStringTable.Fv()),
                style.String(KdocStringTable.Ij()),
                attributes));
        }
        foreach (KdocJson condition in CappedItems(node, KdocStringTable.Ik()))
        {
            info.Conditions.Add(new IdmlConditionInfo(
                condition.String(KdocStringTable.IH()) ?? string.Empty,
                condition.String(KdocStringTable.X()) ?? string.Empty,
                condition.Boolean(KdocStringTable.Fl(), true)));
        }
        foreach (KdocJson master in CappedItems(node, KdocStringTable.IL()))
        {
            info.Masters.Add(new IdmlMasterInfo(
                master.String(KdocStringTable.IH()) ?? string.Empty,
                master.String(KdocStringTable.X()) ?? string.Empty,
                (int)Math.Clamp(master.Number(KdocStringTable.EY(), 1), 0, 65536)));
        }
        foreach (KdocJson tagNode in CappedItems(node, KdocStringTable.Il()))
        {
            string? tagName = tagNode.String(KdocStringTable.X());
            // Tags without a name are dropped. The color is kept as read, including null.
            if (!string.IsNullOrEmpty(tagName))
            {
                info.XmlTags.Add(new IdmlXmlTagInfo(tagName, tagNode.String(KdocStringTable.t())));
            }
        }
        foreach (KdocJson elementNode in CappedItems(node, KdocStringTable.IM()))
        {
            IdmlXmlElementInfo element = new()
            {
                Self = elementNode.String(KdocStringTable.IH()) ?? string.Empty,
                Tag = elementNode.String(KdocStringTable.Im()) ?? string.Empty,
                Parent = elementNode.String(KdocStringTable.FN()),
                ContentKind = elementNode.String(KdocStringTable.Io()) switch
                {
                    var kind when kind == KdocStringTable.IN() => IdmlXmlContentKind.Element,
                    var kind when kind == KdocStringTable.In() => IdmlXmlContentKind.RectangleFrame,
                    var kind when kind == KdocStringTable.IO() => IdmlXmlContentKind.Other,
                    _ => IdmlXmlContentKind.None,
                },
                ContentFrame = elementNode.String(KdocStringTable.IP()),
                HostFrame = elementNode.String(KdocStringTable.Ip()),
                Offset = (int)Math.Clamp(elementNode.Number(KdocStringTable.eQ(), 0), 0, int.MaxValue),
                Length = (int)Math.Clamp(elementNode.Number(KdocStringTable.eq(), 0), 0, int.MaxValue),
            };
            // Unlike style attributes, these go into a list, so duplicates and array order are
            // kept. Entries with an empty name are still skipped.
            foreach (KdocJson attribute in CappedItems(elementNode, KdocStringTable.IK()))
            {
                string? attrName = attribute.String(KdocStringTable.X());
                if (!string.IsNullOrEmpty(attrName))
                {
                    element.Attributes.Add(new IdmlXmlAttributeInfo(attrName, attribute.String(KdocStringTable.V()) ?? string.Empty));
                }
            }
            info.XmlElements.Add(element);
        }
        // Assigned only when something was read. An all-empty resources object leaves any earlier
        // part.IdmlResources in place.
        if (!info.IsEmpty)
        {
            part.IdmlResources = info;
        }
    }

    /// <summary>
    /// Each string is written only when non-empty. The object itself is written even if all four
    /// are empty, and it then reads back as an info whose fields are all null.
    /// </summary>
    private static void WriteIdmlPageInfo(Utf8JsonWriter writer, KdocPage page)
    {
        KdocIdmlPageInfo? info = page.IdmlInfo;
        if (info is null)
        {
            return;
        }
        // Page info and object info use the same key, KdocStringTable.IR().
        writer.WriteStartObject(KdocStringTable.IR());
        WriteNonEmptyString(writer, KdocStringTable.IH(), info.Self);
        WriteNonEmptyString(writer, KdocStringTable.Ir(), info.SpreadId);
        WriteNonEmptyString(writer, KdocStringTable.X(), info.Name);
        WriteNonEmptyString(writer, KdocStringTable.IS(), info.AppliedMaster);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Creates page info whenever the key exists, even when the child holds none of the four
    /// strings.
    /// </summary>
    private static void ReadIdmlPageInfo(KdocJson node, KdocPage page)
    {
        if (!node.Has(KdocStringTable.IR()))
        {
            return;
        }
        KdocJson child = node.Child(KdocStringTable.IR());
        page.IdmlInfo = new KdocIdmlPageInfo
        {
            Self = child.String(KdocStringTable.IH()),
            SpreadId = child.String(KdocStringTable.Ir()),
            Name = child.String(KdocStringTable.X()),
            AppliedMaster = child.String(KdocStringTable.IS()),
        };
    }

    /// <summary>
    /// All strings are written only when non-empty. The column count and applied conditions follow
    /// the same omit-when-default rule.
    /// </summary>
    private static void WriteIdmlObjectInfo(Utf8JsonWriter writer, KdocObject obj)
    {
        KdocIdmlObjectInfo? info = obj.IdmlInfo;
        if (info is null)
        {
            return;
        }
        writer.WriteStartObject(KdocStringTable.IR());
        WriteNonEmptyString(writer, KdocStringTable.IH(), info.Self);
        WriteNonEmptyString(writer, KdocStringTable.Is(), info.StoryId);
        WriteNonEmptyString(writer, KdocStringTable.IT(), info.PreviousTextFrame);
        WriteNonEmptyString(writer, KdocStringTable.It(), info.NextTextFrame);
        WriteNonEmptyString(writer, KdocStringTable.Hr(), info.ParagraphStyle);
        WriteNonEmptyString(writer, KdocStringTable.IU(), info.ObjectStyle);
        WriteNonEmptyString(writer, KdocStringTable.Iu(), info.TextWrapModeName);
        WriteNonEmptyString(writer, KdocStringTable.IV(), info.TextWrapSideName);
        WriteNonEmptyString(writer, KdocStringTable.Iv(), info.LinkUri);
        // A count of 1 or less is left out. The reader falls back to 1.
        if (info.TextColumnCount > 1)
        {
            writer.WriteNumber(KdocStringTable.IW(), info.TextColumnCount);
        }
        if (info.AppliedConditions.Count > 0)
        {
            // Condition names are written in list order as plain strings.
            writer.WriteStartArray(KdocStringTable.Iw());
            foreach (string condition in info.AppliedConditions)
            {
                writer.WriteStringValue(condition);
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

    private static void ReadIdmlObjectInfo(KdocJson node, KdocObject obj)
    {
        if (!node.Has(KdocStringTable.IR()))
        {
            return;
        }
        KdocJson child = node.Child(KdocStringTable.IR());
        // The column count falls back to 1, is clamped to 1 through 1000, then truncated. For
        // example, 0 gives 1, 5000 gives 1000 and 2.5 gives 2.
        KdocIdmlObjectInfo info = new()
        {
            Self = child.String(KdocStringTable.IH()),
            StoryId = child.String(KdocStringTable.Is()),
            PreviousTextFrame = child.String(KdocStringTable.IT()),
            NextTextFrame = child.String(KdocStringTable.It()),
            ParagraphStyle = child.String(KdocStringTable.Hr()),
            TextColumnCount = (int)Math.Clamp(child.Number(KdocStringTable.IW(), 1), 1, 1000),
            ObjectStyle = child.String(KdocStringTable.IU()),
            TextWrapModeName = child.String(KdocStringTable.Iu()),
            TextWrapSideName = child.String(KdocStringTable.IV()),
            LinkUri = child.String(KdocStringTable.Iv()),
        };
        // Appends the condition strings to the fresh info's list before the info is stored on obj.
        info.AppliedConditions.AddRange(child.Strings(KdocStringTable.Iw()));
        obj.IdmlInfo = info;
    }

    private static void WriteNonEmptyString(Utf8JsonWriter writer, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            writer.WriteString(name, value);
        }
    }

    /// <summary>
    /// An iterator, so node.Items and Capped run only when the caller enumerates the result, and
    /// again on each new enumeration.
    /// </summary>
    private static IEnumerable<KdocJson> CappedItems(KdocJson node, string key)
    {
        foreach (KdocJson item in Capped(node, node.Items(key), key))
        {
            yield return item;
        }
    }

    /// <summary>
    /// The strings are skipped only when null. The highlight color is written only when it has at
    /// least one component, under the same key string the bevel uses for its highlight color.
    /// </summary>
    private static void WriteRunExtras(Utf8JsonWriter writer, KdocRun run)
    {
        WriteOptionalString(writer, KdocStringTable.fp(), run.LinkUrl);
        WriteOptionalString(writer, KdocStringTable.fQ(), run.LinkTarget);
        WriteOptionalString(writer, KdocStringTable.fq(), run.Anchor);
        WriteOptionalString(writer, KdocStringTable.IX(), run.Language);
        WriteOptionalString(writer, KdocStringTable.fv(), run.CrossReferenceName);
        WriteOptionalString(writer, KdocStringTable.Ix(), run.ColorSchemeRef);
        if (run.HighlightColor is { Count: > 0 } highlight)
        {
            KdocStyleJson.WriteColor(writer, KdocStringTable.hV(), highlight);
        }
    }

    /// <summary>
    /// Uses a record with-expression, so it returns a modified copy and run itself is not changed.
    /// Every listed property is overwritten, so absent keys set null even when run had values.
    /// </summary>
    private static KdocRun ReadRunExtras(KdocRun run, KdocJson node)
    {
        return run with
        {
            LinkUrl = node.String(KdocStringTable.fp()),
            LinkTarget = node.String(KdocStringTable.fQ()),
            Anchor = node.String(KdocStringTable.fq()),
            Language = node.String(KdocStringTable.IX()),
            CrossReferenceName = node.String(KdocStringTable.fv()),
            ColorSchemeRef = node.String(KdocStringTable.Ix()),
            HighlightColor = node.Has(KdocStringTable.hV()) ? node.Numbers(KdocStringTable.hV()) : null,
        };
    }
}
