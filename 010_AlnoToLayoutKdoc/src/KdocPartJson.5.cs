using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlnoTo.Layout.Hlp;
using nd;

namespace AlnoTo.Layout.Kdoc;

public static partial class KdocPartJson
{
    /// <summary>
    /// Writes nothing when every effect is null, so an object without effects gets no empty effects
    /// object. Unlike the shadow writer, each present effect always writes all of its fields. Any
    /// default in ReadEffects therefore applies only when a field is missing from the input.
    /// </summary>
    private static void WriteEffects(Utf8JsonWriter writer, KdocObject obj)
    {
        if (obj.InnerShadow is null
            && obj.Glow is null
            && obj.Bevel is null
            && obj.Satin is null
            && obj.Feather is null)
        {
            return;
        }

        writer.WriteStartObject(nz.ho());
        if (obj.InnerShadow is { } inner)
        {
            writer.WriteStartObject(nz.hS());
            Write(writer, inner.OffsetX, inner.OffsetY, inner.Color, inner.Opacity, inner.Blur);
            writer.WriteEndObject();
        }
        if (obj.Glow is { } glow)
        {
            writer.WriteStartObject(nz.hs());
            writer.WriteBoolean(nz.hT(), glow.Inner);
            KdocStyleJson.WriteColor(writer, nz.t(), glow.Color);
            writer.WriteNumber(nz.Fc(), KdocStyleJson.Round(glow.Opacity));
            writer.WriteNumber(nz.gn(), KdocStyleJson.Round(glow.Radius));
            writer.WriteEndObject();
        }
        if (obj.Bevel is { } bevel)
        {
            writer.WriteStartObject(nz.ht());
            writer.WriteNumber(nz.hU(), KdocStyleJson.Round(bevel.Depth));
            writer.WriteNumber(nz.hu(), KdocStyleJson.Round(bevel.Angle));
            KdocStyleJson.WriteColor(writer, nz.hV(), bevel.HighlightColor);
            KdocStyleJson.WriteColor(writer, nz.hv(), bevel.ShadowColor);
            writer.WriteNumber(nz.Fc(), KdocStyleJson.Round(bevel.Opacity));
            writer.WriteNumber(nz.hW(), KdocStyleJson.Round(bevel.Blur));
            writer.WriteEndObject();
        }
        if (obj.Satin is { } satin)
        {
            writer.WriteStartObject(nz.hw());
            Write(writer, satin.OffsetX, satin.OffsetY, satin.Color, satin.Opacity, satin.Blur);
            writer.WriteEndObject();
        }
        if (obj.Feather is { } feather)
        {
            writer.WriteStartObject(nz.hX());
            writer.WriteNumber(nz.gn(), KdocStyleJson.Round(feather.Radius));
            writer.WriteNumber(nz.CU(), feather.Steps);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// The fallbacks differ per effect and must stay as they are for input that leaves fields out:
    /// inner shadow opacity 0.5, glow and bevel opacity 0.6, bevel angle 135, satin opacity 0.4,
    /// feather steps 24. Effects missing from the input leave the existing values on obj unchanged.
    /// </summary>
    private static void ReadEffects(KdocJson node, KdocObject obj)
    {
        if (!node.Exists || node.IsNull)
        {
            return;
        }
        KdocJson inner = node.Child(nz.hS());
        if (inner.Exists && !inner.IsNull)
        {
            obj.InnerShadow = new InnerShadowEffect(
                inner.Number(nz.hx(), 0), inner.Number(nz.hY(), 0),
                inner.Color(nz.t(), required: true),
                inner.Number(nz.Fc(), 0.5), inner.Number(nz.hW(), 0));
        }
        KdocJson glow = node.Child(nz.hs());
        if (glow.Exists && !glow.IsNull)
        {
            obj.Glow = new GlowEffect(
                glow.Boolean(nz.hT(), false), glow.Color(nz.t(), required: true),
                glow.Number(nz.Fc(), 0.6), glow.Number(nz.gn(), 0));
        }
        KdocJson bevel = node.Child(nz.ht());
        if (bevel.Exists && !bevel.IsNull)
        {
            obj.Bevel = new BevelEmbossEffect(
                bevel.Number(nz.hU(), 0), bevel.Number(nz.hu(), 135),
                bevel.Color(nz.hV(), required: true), bevel.Color(nz.hv(), required: true),
                bevel.Number(nz.Fc(), 0.6), bevel.Number(nz.hW(), 0));
        }
        KdocJson satin = node.Child(nz.hw());
        if (satin.Exists && !satin.IsNull)
        {
            obj.Satin = new SatinEffect(
                satin.Number(nz.hx(), 0), satin.Number(nz.hY(), 0),
                satin.Color(nz.t(), required: true),
                satin.Number(nz.Fc(), 0.4), satin.Number(nz.hW(), 0));
        }
        KdocJson feather = node.Child(nz.hX());
        if (feather.Exists && !feather.IsNull)
        {
            obj.Feather = new FeatherEffect(
                feather.Number(nz.gn(), 0), feather.Integer(nz.CU(), 24));
        }
    }

    /// <summary>
    /// The opacity fallback of 0.35 and the blur fallback of 0 must match the values WriteShadow
    /// leaves out. If they differ, a shadow written with those values reads back with different
    /// ones.
    /// </summary>
    private static KdocShadow? ReadShadow(KdocJson node)
    {
        if (!node.Exists || node.IsNull)
        {
            return null;
        }
        return new KdocShadow
        {
            OffsetX = node.Number(nz.hx(), 0),
            OffsetY = node.Number(nz.hY(), 0),
            Color = node.Color(nz.t(), required: false) ?? [0d],
            Opacity = node.Number(nz.Fc(), 0.35),
            Blur = node.Number(nz.hW(), 0),
        };
    }

    private static void WriteShadow(Utf8JsonWriter writer, string name, KdocShadow? shadow)
    {
        if (shadow is null)
        {
            return;
        }
        writer.WriteStartObject(name);
        writer.WriteNumber(nz.hx(), KdocStyleJson.Round(shadow.OffsetX));
        writer.WriteNumber(nz.hY(), KdocStyleJson.Round(shadow.OffsetY));
        KdocStyleJson.WriteColor(writer, nz.t(), shadow.Color);
        // Opacity is left out only when it equals 0.35 exactly, and blur only when it is 0.
        // ReadShadow restores both through its fallbacks.
        if (shadow.Opacity != 0.35)
        {
            writer.WriteNumber(nz.Fc(), KdocStyleJson.Round(shadow.Opacity));
        }
        if (shadow.Blur != 0)
        {
            writer.WriteNumber(nz.hW(), KdocStyleJson.Round(shadow.Blur));
        }
        writer.WriteEndObject();
    }

    private static KdocFlex ReadFlex(KdocJson node) => new()
    {
        Direction = node.Enum(nz.Y(), FlexDirection.Row),
        Justify = node.Enum(nz.gi(), FlexJustify.Start),
        AlignItems = node.Enum(nz.gJ(), FlexAlign.Stretch),
        Gap = node.Number(nz.Gq(), 0),
    };

    /// <summary>
    /// Each column track defaults to a non-fraction track with the value 0 when its fields are
    /// missing.
    /// </summary>
    private static KdocGrid ReadGrid(KdocJson node)
    {
        KdocGrid grid = new() { ColumnGap = node.Number(nz.GW(), 0), RowGap = node.Number(nz.gK(), 0) };
        foreach (KdocJson item in Capped(node, node.Items(nz.Fp()), nz.Fp()))
        {
            grid.Columns.Add(new KdocGridTrack
            {
                IsFraction = item.Boolean(nz.gj(), false),
                Value = item.Number(nz.V(), 0),
            });
        }
        return grid;
    }

    /// <summary>
    /// A missing text becomes an empty string. The line count defaults to 3 and the character count
    /// to 1. InitialColor stays null when absent.
    /// </summary>
    private static KdocDropCap ReadDropCap(KdocJson node) => new()
    {
        Text = node.String(nz.B()) ?? string.Empty,
        LineCount = node.Integer(nz.gk(), 3),
        CharacterCount = node.Integer(nz.gL(), 1),
        Style = KdocStyleJson.ReadTextStyle(node.Child(nz.b())),
        InitialColor = node.Color(nz.gl(), required: false),
    };

    private static KdocList ReadList(KdocJson node, int depth)
    {
        // Fallbacks for missing fields: marker width 18, item spacing 4, start number 1, level
        // indent step 18.
        KdocList list = new()
        {
            Marker = node.Enum(nz.O(), ListMarker.Bullet),
            MarkerWidth = node.Number(nz.HO(), 18),
            Indent = node.Number(nz.Ho(), 0),
            ItemSpacing = node.Number(nz.HP(), 4),
            StartNumber = node.Integer(nz.Fh(), 1),
            LevelIndentStep = node.Number(nz.HQ(), 18),
            Style = KdocStyleJson.ReadTextStyle(node.Child(nz.b())),
        };

        foreach (KdocJson levelNode in Capped(node, node.Items(nz.Hp()), nz.Hp()))
        {
            list.Levels.Add(new KdocListLevel(
                levelNode.Enum(nz.O(), ListMarker.Bullet),
                levelNode.Has(nz.Ho()) ? levelNode.Number(nz.Ho(), 0) : null,
                levelNode.Integer(nz.Fh(), 1)));
        }

        foreach (KdocJson itemNode in Capped(node, node.Items(nz.FW()), nz.FW()))
        {
            // An item style is read only when its key is present, so items without one keep a null
            // style.
            KdocListItem item = new(
                itemNode.String(nz.B()) ?? string.Empty,
                itemNode.Has(nz.b()) ? KdocStyleJson.ReadTextStyle(itemNode.Child(nz.b())) : null)
            {
                Level = itemNode.Integer(nz.Hq(), 0),
                Runs = itemNode.Has(nz.HR()) ? ReadRuns(itemNode, depth) : null,
            };
            list.Items.Add(item);
        }
        return list;
    }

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
    /// Kinds not listed fall back to the name from KdocObjektarten.ZuObjekt, and then to nz.hK()
    /// when that gives null. Columns uses the same name string as the grid column array key.
    /// </summary>
    public static string TypeName(KdocObject obj)
    {
        return obj.Kind switch
        {
            KdocObjectKind.Text => nz.B(),
            KdocObjectKind.Shape => nz.GG(),
            KdocObjectKind.Connector => nz.hJ(),
            KdocObjectKind.Image => nz.hH(),
            KdocObjectKind.Table => nz.hh(),
            KdocObjectKind.List => nz.hf(),
            KdocObjectKind.Group => nz.hI(),
            KdocObjectKind.Box => nz.hk(),
            KdocObjectKind.Flex => nz.hG(),
            KdocObjectKind.Grid => nz.hg(),
            KdocObjectKind.DropCap => nz.hL(),
            KdocObjectKind.Partial => nz.hl(),
            KdocObjectKind.Conditional => nz.hM(),
            KdocObjectKind.Columns => nz.Fp(),
            KdocObjectKind.RotatedText => nz.hm(),
            KdocObjectKind.Chart => nz.hi(),
            KdocObjectKind.TextPath => nz.hN(),
            KdocObjectKind.FloatClear => nz.hj(),
            _ => KdocObjektarten.ZuObjekt(obj)?.Name ?? nz.hK(),
        };
    }

    /// <summary>
    /// Only null is left out. An empty string is written, so it reads back as empty rather than
    /// null. WriteNonEmptyString leaves out both.
    /// </summary>
    public static void WriteOptionalString(Utf8JsonWriter writer, string name, string? value)
    {
        if (value != null)
        {
            writer.WriteString(name, value);
        }
    }

    public static void WriteOptionalBool(Utf8JsonWriter writer, string name, bool? value)
    {
        if (value is { } b)
        {
            writer.WriteBoolean(name, b);
        }
    }

    /// <summary>
    /// Returns null when the key is absent, so absent stays distinct from false.
    /// </summary>
    public static bool? OptionalBool(KdocJson node, string name) =>
        node.Has(name) ? node.Boolean(name, false) : null;

    /// <summary>
    /// Returns null when absent. When the key is present, default(TEnum), the zero value of the
    /// enum, is the fallback.
    /// </summary>
    public static TEnum? OptionalEnum<TEnum>(KdocJson node, string name) where TEnum : struct, Enum =>
        node.Has(name) ? node.Enum(name, default(TEnum)) : null;

    private static void WritePageSize(Utf8JsonWriter writer, string name, PageSize size)
    {
        writer.WriteStartObject(name);
        writer.WriteNumber(nz.Fn(), KdocStyleJson.Round(size.WidthPoints));
        writer.WriteNumber(nz.FO(), KdocStyleJson.Round(size.HeightPoints));
        writer.WriteEndObject();
    }

    /// <summary>
    /// A missing or null node gives A4. A missing width or height falls back separately to the
    /// matching A4 side. For example, a width of 300 alone gives 300 by the A4 height. A zero or
    /// negative side reports an error and returns A4 as a whole.
    /// </summary>
    private static PageSize ReadPageSize(KdocJson node)
    {
        if (!node.Exists || node.IsNull)
        {
            return PageSize.A4;
        }
        double width = node.Number(nz.Fn(), PageSize.A4.WidthPoints);
        double height = node.Number(nz.FO(), PageSize.A4.HeightPoints);
        if (width <= 0 || height <= 0)
        {
            node.Error(nz.hy());
            return PageSize.A4;
        }
        return new PageSize(width, height);
    }

    private static void WriteBleed(Utf8JsonWriter writer, string name, KdocBleed? bleed)
    {
        if (bleed is null)
        {
            return;
        }
        writer.WriteStartObject(name);
        writer.WriteNumber(nz.hZ(), KdocStyleJson.Round(bleed.Top));
        writer.WriteNumber(nz.hz(), KdocStyleJson.Round(bleed.Right));
        writer.WriteNumber(nz.IA(), KdocStyleJson.Round(bleed.Bottom));
        writer.WriteNumber(nz.Ia(), KdocStyleJson.Round(bleed.Left));
        writer.WriteEndObject();
    }

    /// <summary>
    /// A value that is not an object reports an error and gives no bleed. Missing sides default to
    /// 0.
    /// </summary>
    private static KdocBleed? ReadBleed(KdocJson node)
    {
        if (!node.Exists || node.IsNull)
        {
            return null;
        }
        if (!node.IsObject)
        {
            node.Error(nz.IB());
            return null;
        }
        return new KdocBleed(
            node.Number(nz.hZ(), 0),
            node.Number(nz.hz(), 0),
            node.Number(nz.IA(), 0),
            node.Number(nz.Ia(), 0));
    }

    public static string? ReadStringValue(KdocJson item)
    {
        return item.SelfString();
    }

    private static void WriteFlowOptions(Utf8JsonWriter writer, KdocObject obj)
    {
        // Flags are written only when true, and ReadFlowOptions reads a missing flag as false, so
        // leaving them out loses nothing.
        if (obj.KeepTogether)
        {
            writer.WriteBoolean(nz.Ib(), true);
        }
        if (obj.KeepWithNext)
        {
            writer.WriteBoolean(nz.IC(), true);
        }
        if (obj.BreakBefore)
        {
            writer.WriteBoolean(nz.Ic(), true);
        }
        if (obj.BreakAfter)
        {
            writer.WriteBoolean(nz.ID(), true);
        }
        // A MinLinesTogether of 0 is left out, and the reader's fallback is 0.
        if (obj.MinLinesTogether > 0)
        {
            writer.WriteNumber(nz.Id(), obj.MinLinesTogether);
        }
        if (obj.LineSpacing is { } spacing)
        {
            writer.WriteStartObject(nz.IE());
            // The rule is stored by its enum member name, so the JSON depends on LineSpacingRule
            // member names.
            writer.WriteString(nz.Ie(), spacing.Rule.ToString());
            writer.WriteNumber(nz.V(), KdocStyleJson.Round(spacing.Value));
            writer.WriteEndObject();
        }
    }

    private static void ReadFlowOptions(KdocJson node, KdocObject obj)
    {
        obj.KeepTogether = node.Boolean(nz.Ib(), false);
        obj.KeepWithNext = node.Boolean(nz.IC(), false);
        obj.BreakBefore = node.Boolean(nz.Ic(), false);
        obj.BreakAfter = node.Boolean(nz.ID(), false);
        // A negative count is reported and then stored as 0, so MinLinesTogether is never negative
        // after reading.
        int minLines = node.Integer(nz.Id(), 0);
        if (minLines < 0)
        {
            node.Error(nz.Id(), nz.IF());
            minLines = 0;
        }
        obj.MinLinesTogether = minLines;

        if (!node.Has(nz.IE()))
        {
            return;
        }
        KdocJson spacingNode = node.Child(nz.IE());
        LineSpacingRule rule = spacingNode.Enum(nz.Ie(), LineSpacingRule.Fixed);
        double value = spacingNode.Number(nz.V(), 0);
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
            spacingNode.Error(nz.V(), nz.If());
            return;
        }
        obj.LineSpacing = new LineSpacing(rule, value);
    }

    private static void WriteIdmlResources(Utf8JsonWriter writer, KdocDocumentPart part)
    {
        IdmlResourcesInfo? info = part.IdmlResources;
        // Nothing is written for empty resources, which matches ReadIdmlResources keeping only
        // non-empty info.
        if (info is null || info.IsEmpty)
        {
            return;
        }

        writer.WriteStartObject(nz.IG());
        if (info.Swatches.Count > 0)
        {
            writer.WriteStartArray(nz.Ig());
            foreach (IdmlSwatchInfo swatch in info.Swatches)
            {
                writer.WriteStartObject();
                writer.WriteString(nz.IH(), swatch.Self);
                writer.WriteString(nz.X(), swatch.Name);
                writer.WriteString(nz.Ih(), swatch.Space);
                writer.WriteString(nz.II(), swatch.Model);
                writer.WriteStartArray(nz.Gz());
                foreach (double component in swatch.Values)
                {
                    // Utf8JsonWriter throws on NaN and infinity, so non-finite components are
                    // written as 0. The reader maps them to 0 as well.
                    writer.WriteNumberValue(double.IsFinite(component) ? component : 0);
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (info.Styles.Count > 0)
        {
            writer.WriteStartArray(nz.Ii());
            foreach (IdmlStyleInfo style in info.Styles)
            {
                writer.WriteStartObject();
                writer.WriteString(nz.IH(), style.Self);
                writer.WriteString(nz.X(), style.Name);
                if (style.Character)
                {
                    writer.WriteBoolean(nz.IJ(), true);
                }
                if (!string.IsNullOrEmpty(style.BasedOn))
                {
                    writer.WriteString(nz.Fv(), style.BasedOn);
                }
                if (!string.IsNullOrEmpty(style.NextStyle))
                {
                    writer.WriteString(nz.Ij(), style.NextStyle);
                }
                if (style.Attributes.Count > 0)
                {
                    writer.WriteStartArray(nz.IK());
                    // Attributes are sorted by ordinal key so the output does not depend on
                    // dictionary order.
                    foreach ((string name, string value) in style.Attributes.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                    {
                        writer.WriteStartObject();
                        writer.WriteString(nz.X(), name);
                        writer.WriteString(nz.V(), value);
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
            writer.WriteStartArray(nz.Ik());
            foreach (IdmlConditionInfo condition in info.Conditions)
            {
                writer.WriteStartObject();
                writer.WriteString(nz.IH(), condition.Self);
                writer.WriteString(nz.X(), condition.Name);
                writer.WriteBoolean(nz.Fl(), condition.Visible);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (info.Masters.Count > 0)
        {
            writer.WriteStartArray(nz.IL());
            foreach (IdmlMasterInfo master in info.Masters)
            {
                writer.WriteStartObject();
                writer.WriteString(nz.IH(), master.Self);
                writer.WriteString(nz.X(), master.Name);
                writer.WriteNumber(nz.EY(), master.PageCount);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        WriteIdmlXml(writer, info);
        writer.WriteEndObject();
    }

    private static void WriteIdmlXml(Utf8JsonWriter writer, IdmlResourcesInfo info)
    {
        if (info.XmlTags.Count > 0)
        {
            writer.WriteStartArray(nz.Il());
            foreach (IdmlXmlTagInfo tag in info.XmlTags)
            {
                writer.WriteStartObject();
                writer.WriteString(nz.X(), tag.Name);
                WriteNonEmptyString(writer, nz.t(), tag.Color);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (info.XmlElements.Count == 0)
        {
            return;
        }
        writer.WriteStartArray(nz.IM());
        foreach (IdmlXmlElementInfo element in info.XmlElements)
        {
            writer.WriteStartObject();
            writer.WriteString(nz.IH(), element.Self);
            writer.WriteString(nz.Im(), element.Tag);
            WriteNonEmptyString(writer, nz.FN(), element.Parent);
            // None is left out, and any kind other than Element or RectangleFrame is written with
            // the Other token. On reading, an unknown or missing token becomes None.
            if (element.ContentKind != IdmlXmlContentKind.None)
            {
                writer.WriteString(nz.Io(), element.ContentKind switch
                {
                    IdmlXmlContentKind.Element => nz.IN(),
                    IdmlXmlContentKind.RectangleFrame => nz.In(),
                    _ => nz.IO(),
                });
            }
            WriteNonEmptyString(writer, nz.IP(), element.ContentFrame);
            WriteNonEmptyString(writer, nz.Ip(), element.HostFrame);
            // Offset and Length are written only when not 0, and the reader's fallback for both is
            // 0.
            if (element.Offset != 0)
            {
                writer.WriteNumber(nz.eQ(), element.Offset);
            }
            if (element.Length != 0)
            {
                writer.WriteNumber(nz.eq(), element.Length);
            }
            if (element.Attributes.Count > 0)
            {
                writer.WriteStartArray(nz.IK());
                foreach (IdmlXmlAttributeInfo attribute in element.Attributes)
                {
                    writer.WriteStartObject();
                    writer.WriteString(nz.X(), attribute.Name);
                    writer.WriteString(nz.V(), attribute.Value);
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
        if (!root.Has(nz.IG()))
        {
            return;
        }
        KdocJson node = root.Child(nz.IG());
        IdmlResourcesInfo info = new();
        // Sections that are missing yield no items. Swatch space and model have their own
        // fallbacks, and name and self fall back to empty strings.
        foreach (KdocJson swatch in CappedItems(node, nz.Ig()))
        {
            List<double> values = new();
            foreach (double component in swatch.Numbers(nz.Gz()) ?? Array.Empty<double>())
            {
                values.Add(double.IsFinite(component) ? component : 0);
            }
            info.Swatches.Add(new IdmlSwatchInfo(
                swatch.String(nz.IH()) ?? string.Empty,
                swatch.String(nz.X()) ?? string.Empty,
                swatch.String(nz.Ih()) ?? nz.IQ(),
                swatch.String(nz.II()) ?? nz.Iq(),
                values));
        }
        foreach (KdocJson style in CappedItems(node, nz.Ii()))
        {
            // Attributes with a missing or empty name are dropped. A repeated name keeps its last
            // value.
            Dictionary<string, string> attributes = new(StringComparer.Ordinal);
            foreach (KdocJson attribute in CappedItems(style, nz.IK()))
            {
                string? attrName = attribute.String(nz.X());
                if (!string.IsNullOrEmpty(attrName))
                {
                    attributes[attrName] = attribute.String(nz.V()) ?? string.Empty;
                }
            }
            info.Styles.Add(new IdmlStyleInfo(
                style.String(nz.IH()) ?? string.Empty,
                style.String(nz.X()) ?? string.Empty,
                style.Boolean(nz.IJ(), false),
                style.String(nz.Fv()),
                style.String(nz.Ij()),
                attributes));
        }
        foreach (KdocJson condition in CappedItems(node, nz.Ik()))
        {
            info.Conditions.Add(new IdmlConditionInfo(
                condition.String(nz.IH()) ?? string.Empty,
                condition.String(nz.X()) ?? string.Empty,
                condition.Boolean(nz.Fl(), true)));
        }
        foreach (KdocJson master in CappedItems(node, nz.IL()))
        {
            info.Masters.Add(new IdmlMasterInfo(
                master.String(nz.IH()) ?? string.Empty,
                master.String(nz.X()) ?? string.Empty,
                (int)Math.Clamp(master.Number(nz.EY(), 1), 0, 65536)));
        }
        // Tags without a name are skipped.
        foreach (KdocJson tagNode in CappedItems(node, nz.Il()))
        {
            string? tagName = tagNode.String(nz.X());
            if (!string.IsNullOrEmpty(tagName))
            {
                info.XmlTags.Add(new IdmlXmlTagInfo(tagName, tagNode.String(nz.t())));
            }
        }
        foreach (KdocJson elementNode in CappedItems(node, nz.IM()))
        {
            IdmlXmlElementInfo element = new()
            {
                Self = elementNode.String(nz.IH()) ?? string.Empty,
                Tag = elementNode.String(nz.Im()) ?? string.Empty,
                Parent = elementNode.String(nz.FN()),
                ContentKind = elementNode.String(nz.Io()) switch
                {
                    var kind when kind == nz.IN() => IdmlXmlContentKind.Element,
                    var kind when kind == nz.In() => IdmlXmlContentKind.RectangleFrame,
                    var kind when kind == nz.IO() => IdmlXmlContentKind.Other,
                    _ => IdmlXmlContentKind.None,
                },
                ContentFrame = elementNode.String(nz.IP()),
                HostFrame = elementNode.String(nz.Ip()),
                Offset = (int)Math.Clamp(elementNode.Number(nz.eQ(), 0), 0, int.MaxValue),
                Length = (int)Math.Clamp(elementNode.Number(nz.eq(), 0), 0, int.MaxValue),
            };
            // Unlike style attributes, element attributes stay a list. Duplicates and input order
            // are kept, and only entries without a name are dropped.
            foreach (KdocJson attribute in CappedItems(elementNode, nz.IK()))
            {
                string? attrName = attribute.String(nz.X());
                if (!string.IsNullOrEmpty(attrName))
                {
                    element.Attributes.Add(new IdmlXmlAttributeInfo(attrName, attribute.String(nz.V()) ?? string.Empty));
                }
            }
            info.XmlElements.Add(element);
        }
        // IdmlResources is assigned only when something was read, so an empty section leaves the
        // part unchanged.
        if (!info.IsEmpty)
        {
            part.IdmlResources = info;
        }
    }

    private static void WriteIdmlPageInfo(Utf8JsonWriter writer, KdocPage page)
    {
        KdocIdmlPageInfo? info = page.IdmlInfo;
        if (info is null)
        {
            return;
        }
        // Page info and object info use the same key, nz.IR().
        writer.WriteStartObject(nz.IR());
        WriteNonEmptyString(writer, nz.IH(), info.Self);
        WriteNonEmptyString(writer, nz.Ir(), info.SpreadId);
        WriteNonEmptyString(writer, nz.X(), info.Name);
        WriteNonEmptyString(writer, nz.IS(), info.AppliedMaster);
        writer.WriteEndObject();
    }

    private static void ReadIdmlPageInfo(KdocJson node, KdocPage page)
    {
        if (!node.Has(nz.IR()))
        {
            return;
        }
        KdocJson child = node.Child(nz.IR());
        page.IdmlInfo = new KdocIdmlPageInfo
        {
            Self = child.String(nz.IH()),
            SpreadId = child.String(nz.Ir()),
            Name = child.String(nz.X()),
            AppliedMaster = child.String(nz.IS()),
        };
    }

    private static void WriteIdmlObjectInfo(Utf8JsonWriter writer, KdocObject obj)
    {
        KdocIdmlObjectInfo? info = obj.IdmlInfo;
        if (info is null)
        {
            return;
        }
        writer.WriteStartObject(nz.IR());
        WriteNonEmptyString(writer, nz.IH(), info.Self);
        WriteNonEmptyString(writer, nz.Is(), info.StoryId);
        WriteNonEmptyString(writer, nz.IT(), info.PreviousTextFrame);
        WriteNonEmptyString(writer, nz.It(), info.NextTextFrame);
        WriteNonEmptyString(writer, nz.Hr(), info.ParagraphStyle);
        WriteNonEmptyString(writer, nz.IU(), info.ObjectStyle);
        WriteNonEmptyString(writer, nz.Iu(), info.TextWrapModeName);
        WriteNonEmptyString(writer, nz.IV(), info.TextWrapSideName);
        WriteNonEmptyString(writer, nz.Iv(), info.LinkUri);
        // The column count is written only when above 1, and the reader's fallback is 1.
        if (info.TextColumnCount > 1)
        {
            writer.WriteNumber(nz.IW(), info.TextColumnCount);
        }
        if (info.AppliedConditions.Count > 0)
        {
            writer.WriteStartArray(nz.Iw());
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
        if (!node.Has(nz.IR()))
        {
            return;
        }
        KdocJson child = node.Child(nz.IR());
        KdocIdmlObjectInfo info = new()
        {
            Self = child.String(nz.IH()),
            StoryId = child.String(nz.Is()),
            PreviousTextFrame = child.String(nz.IT()),
            NextTextFrame = child.String(nz.It()),
            ParagraphStyle = child.String(nz.Hr()),
            TextColumnCount = (int)Math.Clamp(child.Number(nz.IW(), 1), 1, 1000),
            ObjectStyle = child.String(nz.IU()),
            TextWrapModeName = child.String(nz.Iu()),
            TextWrapSideName = child.String(nz.IV()),
            LinkUri = child.String(nz.Iv()),
        };
        info.AppliedConditions.AddRange(child.Strings(nz.Iw()));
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
    /// As an iterator, this calls Capped only when the result is enumerated, not when CappedItems
    /// is called.
    /// </summary>
    private static IEnumerable<KdocJson> CappedItems(KdocJson node, string key)
    {
        foreach (KdocJson item in Capped(node, node.Items(key), key))
        {
            yield return item;
        }
    }

    private static void WriteRunExtras(Utf8JsonWriter writer, KdocRun run)
    {
        WriteOptionalString(writer, nz.fp(), run.LinkUrl);
        WriteOptionalString(writer, nz.fQ(), run.LinkTarget);
        WriteOptionalString(writer, nz.fq(), run.Anchor);
        WriteOptionalString(writer, nz.IX(), run.Language);
        WriteOptionalString(writer, nz.fv(), run.CrossReferenceName);
        WriteOptionalString(writer, nz.Ix(), run.ColorSchemeRef);
        // A null or empty highlight list is left out, so an empty one reads back as null.
        if (run.HighlightColor is { Count: > 0 } highlight)
        {
            KdocStyleJson.WriteColor(writer, nz.hV(), highlight);
        }
    }

    /// <summary>
    /// Returns a copy of run in which each of these fields is replaced. A key missing from node
    /// therefore clears the field on the copy. It does not keep the value from run.
    /// </summary>
    private static KdocRun ReadRunExtras(KdocRun run, KdocJson node)
    {
        return run with
        {
            LinkUrl = node.String(nz.fp()),
            LinkTarget = node.String(nz.fQ()),
            Anchor = node.String(nz.fq()),
            Language = node.String(nz.IX()),
            CrossReferenceName = node.String(nz.fv()),
            ColorSchemeRef = node.String(nz.Ix()),
            HighlightColor = node.Has(nz.hV()) ? node.Numbers(nz.hV()) : null,
        };
    }
}
