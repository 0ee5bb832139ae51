/*
 * Converts kdoc part data to and from JSON. The data covers an object's extra fill and stroke
 * data, named object, table and cell styles, inherited theme references and document-wide
 * settings. The write methods stream into a Utf8JsonWriter and mostly leave out keys whose value
 * is absent or equals a default. The read methods take a KdocJson node and usually check Has
 * before reading, so an omitted key comes back as the fallback given to the reader. Each writer
 * and its reader must agree on key names and on those defaults: if one side's default changes
 * alone, values change silently on a round trip. Style values have three states, each with its own
 * JSON form: unset (key missing), set (a value) and explicitly set to null (JSON null).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Liest und schreibt die Part-Daten eines <c>.kdoc</c>-Baums.
/// </summary>
public static partial class KdocPartJson
{
    /// <summary>Geerbter Visio-Stil; transparent fuer <c>null</c>.</summary>
    private static void WriteTheme(Utf8JsonWriter writer, VisioThemeReference? theme)
    {
        // A null theme writes no key at all, which is exactly what makes ReadTheme return null
        // again.
        if (theme == null) return;
        // Every member inside the ML object is optional; a theme whose members are all null still
        // writes an empty object here.
        writer.WriteStartObject(ML);
        WriteOptionalNumber(writer, FillColor, theme.FillColor);
        WriteOptionalNumber(writer, LineColor, theme.LineColor);
        WriteOptionalNumber(writer, FontColor, theme.FontColor);
        WriteOptionalNumber(writer, ShadowColor, theme.ShadowColor);
        WriteOptionalNumber(writer, FillMatrix, theme.FillMatrix);
        WriteOptionalNumber(writer, LineMatrix, theme.LineMatrix);
        WriteOptionalNumber(writer, EffectsMatrix, theme.EffectsMatrix);
        WriteOptionalNumber(writer, TypeAttribute, theme.Type);
        WriteOptionalNumber(writer, VariationAttribute, theme.Variation);
        writer.WriteEndObject();
    }

    /// <inheritdoc cref="WriteTheme(Utf8JsonWriter, VisioThemeReference?)"/>
    private static VisioThemeReference? ReadTheme(KdocJson node)
    {
        // A missing ML key is the only case that yields null; an empty ML object gives a theme
        // with every member null.
        if (!node.Has(ML)) return null;
        KdocJson theme = node.Child(ML);
        // Each member goes through OptInt, so a missing key stays null rather than becoming 0, and
        // a stored 0 stays 0.
        return new VisioThemeReference
        {
            FillColor = OptInt(theme, FillColor),
            LineColor = OptInt(theme, LineColor),
            FontColor = OptInt(theme, FontColor),
            ShadowColor = OptInt(theme, ShadowColor),
            FillMatrix = OptInt(theme, FillMatrix),
            LineMatrix = OptInt(theme, LineMatrix),
            EffectsMatrix = OptInt(theme, EffectsMatrix),
            Type = OptInt(theme, TypeAttribute),
            Variation = OptInt(theme, VariationAttribute),
        };
    }
    /// <summary>Schreibt eine optionale ganze Zahl nur, wenn sie belegt ist.</summary>
    public static void WriteOptionalNumber(Utf8JsonWriter writer, string name, int? wert)
    {
        // Only a null is skipped; a value of 0 is still written, for example FillColor 0 gives the
        // key with the number 0.
        if (wert is int c) writer.WriteNumber(name, c);
    }

    /// <summary>Lies eine optionale ganze Zahl; fehlend ist absent.</summary>
    private static int? OptInt(KdocJson node, string name) =>
     node.Has(name) ? (int)node.Number(name, 0) : null;

    /// <summary>
    /// Liefert die Kinder des Feldes <paramref name="name"/>.
    /// </summary>
    public static IEnumerable<KdocJson> Gedeckelt(KdocJson node, string name) => node.Items(name);

    /// <summary>
    /// Macht einen gelesenen Wert endlich: <c>NaN</c> und <c>Unendlich</c> werden zu <c>0</c>.
    /// </summary>
    public static double Endlich(double wert) => double.IsFinite(wert) ? wert : 0;

    /// <summary>Schreibt die Zusatzdaten eines Objekts.</summary>
    private static void WriteObject(Utf8JsonWriter writer, KdocObject o)
    {
        // An empty contour list is treated like a missing one and writes nothing, so ReadObject
        // leaves Contours untouched instead of restoring an empty list.
        if (o.Contours is { Count: > 0 } contours)
        {
            // Writes an array of arrays: one inner array per contour, each coordinate passed
            // through KdocStyleJson.Round.
            writer.WriteStartArray(SpaltenkonturenNode);
            foreach (IReadOnlyList<double> contour in contours)
            {
                writer.WriteStartArray();
                foreach (double v in contour)
                    writer.WriteNumberValue(KdocStyleJson.Round(v));

                writer.WriteEndArray();
            }

            writer.WriteEndArray();
        }

        // WriteColor serves here as a plain number-array writer; ReadObject reads the key back
        // with Numbers. An empty band list is not written.
        if (o.StrokeBands is { Count: > 0 } bands)
            KdocStyleJson.WriteColor(writer, StrichbaenderNode, bands);

        // The tiling pattern's four sizes are always written, rounded; ReadObject falls back to 0
        // for any that are missing.
        if (o.FillPattern is { } pattern)
        {
            writer.WriteStartObject(FuellmusterNode);
            writer.WriteNumber(WidthAttribute, KdocStyleJson.Round(pattern.Width));
            writer.WriteNumber(HeightAttribute, KdocStyleJson.Round(pattern.Height));
            writer.WriteNumber(XStepAttribute, KdocStyleJson.Round(pattern.XStep));
            writer.WriteNumber(YStepAttribute, KdocStyleJson.Round(pattern.YStep));
            // Content bytes are stored as a Latin-1 string, where each byte 0 to 255 maps to
            // exactly one character, so Encoding.Latin1.GetBytes in ReadObject restores the same
            // bytes.
            writer.WriteString(content, Encoding.Latin1.GetString(pattern.Content));
            writer.WriteEndObject();
        }

        // Every member of the image fill is optional except the enclosing object itself, whose
        // presence alone makes ReadObject create a KdocImageFill.
        if (o.FillImage is { } fill)
        {
            writer.WriteStartObject(FuellbildNode);
            WriteOptionalString(writer, SourceAttribute, fill.Source);
            // Die Voreinstellung <c>Rect</c> wird nicht geschrieben.
            if (fill.Mode != default)
                writer.WriteString(ModeAttribute, fill.Mode.ToString());

            // Source crop and fill rectangle are written as number arrays via WriteColor and read
            // back with Numbers.
            if (fill.SourceCrop is { } srcRect)
                KdocStyleJson.WriteColor(writer, SrcRectNode, srcRect);

            if (fill.FillRect is { } dstRect)
                KdocStyleJson.WriteColor(writer, DstRectNode, dstRect);

            // Offsets are skipped at 0 and scales at 1; these are the same fallbacks ReadObject
            // passes to Number, so a scale of 1 omitted here reads back as 1.
            WriteIfNot(writer, TileOffsetXAttribute, fill.TileOffsetX, 0);
            WriteIfNot(writer, TileOffsetYAttribute, fill.TileOffsetY, 0);
            WriteIfNot(writer, TileScaleXAttribute, fill.TileScaleX, 1);
            WriteIfNot(writer, TileScaleYAttribute, fill.TileScaleY, 1);
            writer.WriteEndObject();
        }

        // The clip path is written by WriteNamedClip and read back by ReadNamedClip; the two must
        // stay paired.
        if (o.ShapeClipPath is { } clip)
            WriteNamedClip(writer, ShapeClipPathNode, clip);

        // Shading type, colour space and the three bit depths are always written; VerticesPerRow
        // is written only when set.
        if (o.FillMeshShading is { } mesh)
        {
            writer.WriteStartObject(ShadingNode);
            writer.WriteNumber(ShadingTypeAttribute, mesh.ShadingType);
            writer.WriteString(ColorSpaceAttribute, mesh.ColorSpaceKind.ToString());
            writer.WriteNumber(BitsPerCoordinateAttribute, mesh.BitsPerCoordinate);
            writer.WriteNumber(BitsPerComponentAttribute, mesh.BitsPerComponent);
            writer.WriteNumber(BitsPerFlagAttribute, mesh.BitsPerFlag);
            writer.WriteStartArray(DecodeNode);
            // Decode values are written unrounded, unlike contours and pattern sizes, so they
            // round-trip with full double precision.
            foreach (double d in mesh.Decode)
                writer.WriteNumberValue(d);

            writer.WriteEndArray();
            // ReadObject checks for this key and leaves VerticesPerRow null when it is missing.
            if (mesh.VerticesPerRow is { } vrow)
                writer.WriteNumber(VerticesPerRowAttribute, vrow);

            // Mesh data uses the same Latin-1 byte-to-character mapping as the pattern content.
            writer.WriteString(DataAttribute, Encoding.Latin1.GetString(mesh.Data));
            writer.WriteEndObject();
        }

        // Both overprint flags appear only when true; ReadObject uses false for a missing key.
        WriteIfTrue(writer, FillOverprintAttribute, o.FillOverprint);
        WriteIfTrue(writer, StrokeOverprintAttribute, o.StrokeOverprint);
    }

    /// <summary>
    /// Mirrors WriteObject by filling the given object in place. Most members are assigned only
    /// when their key exists, so earlier values survive. StrokeBands and both overprint flags are
    /// assigned on every call, so any previous values there are replaced.
    /// </summary>
    private static void ReadObject(KdocJson node, KdocObject o)
    {
        if (node.Has(SpaltenkonturenNode))
        {
            var contours = new List<IReadOnlyList<double>>();
            foreach (KdocJson contourJson in node.Items(SpaltenkonturenNode))
            {
                var contour = new List<double>();
                // Each element of the inner array is read with AsNumber, and the list is wrapped
                // in EintragsFolge before being stored.
                contour.AddRange(contourJson.SelfItems().Select(v => v.AsNumber()));
                contours.Add(new EintragsFolge<double>(contour));
            }

            o.Contours = contours;
        }

        // Assigned unconditionally: whatever Numbers returns for a missing key replaces any bands
        // already on the object.
        o.StrokeBands = node.Numbers(StrichbaenderNode);

        if (node.Has(FuellmusterNode))
        {
            KdocJson f = node.Child(FuellmusterNode);
            // Missing sizes fall back to 0, and a missing content string becomes an empty byte
            // array rather than null.
            o.FillPattern = new KdocTilingPattern
            {
                Width = f.Number(WidthAttribute, 0),
                Height = f.Number(HeightAttribute, 0),
                XStep = f.Number(XStepAttribute, 0),
                YStep = f.Number(YStepAttribute, 0),
                Content = Encoding.Latin1.GetBytes(f.String(content, null) ?? string.Empty),
            };
        }

        if (node.Has(FuellbildNode))
        {
            KdocJson b = node.Child(FuellbildNode);
            // A missing mode reads as Rect, offsets as 0 and scales as 1, matching what
            // WriteObject omits.
            o.FillImage = new KdocImageFill
            {
                Source = b.String(SourceAttribute, null),
                Mode = b.Enum(ModeAttribute, ShapeImageFillMode.Rect),
                SourceCrop = b.Numbers(SrcRectNode),
                FillRect = b.Numbers(DstRectNode),
                TileOffsetX = b.Number(TileOffsetXAttribute, 0),
                TileOffsetY = b.Number(TileOffsetYAttribute, 0),
                TileScaleX = b.Number(TileScaleXAttribute, 1),
                TileScaleY = b.Number(TileScaleYAttribute, 1),
            };
        }

        if (node.Has(ShapeClipPathNode))
            o.ShapeClipPath = ReadNamedClip(node.Child(ShapeClipPathNode));

        if (node.Has(ShadingNode))
        {
            KdocJson sh = node.Child(ShadingNode);
            // Missing integers fall back to 0 and a missing colour space to DeviceRGB. Missing
            // Decode becomes an empty array and missing Data an empty byte array, so neither is
            // ever null after reading.
            o.FillMeshShading = new KdocMeshShading
            {
                ShadingType = sh.Integer(ShadingTypeAttribute, 0),
                ColorSpaceKind = sh.Enum(ColorSpaceAttribute, MeshColorSpaceKind.DeviceRGB),
                BitsPerCoordinate = sh.Integer(BitsPerCoordinateAttribute, 0),
                BitsPerComponent = sh.Integer(BitsPerComponentAttribute, 0),
                BitsPerFlag = sh.Integer(BitsPerFlagAttribute, 0),
                Decode = sh.Numbers(DecodeNode) ?? Array.Empty<double>(),
                VerticesPerRow = sh.Has(VerticesPerRowAttribute) ? sh.Integer(VerticesPerRowAttribute, 0) : null,
                Data = Encoding.Latin1.GetBytes(sh.String(DataAttribute, null) ?? string.Empty),
            };
        }

        // Missing flags mean false, the counterpart of the writer emitting them only when true.
        o.FillOverprint = node.Boolean(FillOverprintAttribute, false);
        o.StrokeOverprint = node.Boolean(StrokeOverprintAttribute, false);
    }

    /// <summary>Schreibt die benannten Objekt-, Tabellen- und Zellstile. Jeder
    /// <see cref="StyleValue{T}"/>-Wert ist ein eigenes benanntes Element; nicht gesetzte
    /// Werte werden ausgelassen.</summary>
    private static void WriteStyles(Utf8JsonWriter writer, KdocStylesPart source)
    {
        // Each of the three style arrays is written only when its list has entries. Each
        // WriteValue call picks its overload from the property's StyleValue type: enums become
        // names, doubles rounded numbers, colours number arrays.
        if (source.ObjectStyles.Count > 0)
        {
            writer.WriteStartArray(ObjectStylesNode);
            foreach (KdocNamedObjectStyle named in source.ObjectStyles)
            {
                var style = named.Style;
                writer.WriteStartObject();
                // The name is always written; ReadStyles substitutes an empty string if it is
                // missing.
                writer.WriteString(NameAttribute, named.Name);
                WriteOptionalString(writer, BasedOnAttribute, style.BasedOn);
                WriteValue(writer, RotationAttribute, style.Rotation);
                WriteValue(writer, OpacityAttribute, style.Opacity);
                WriteValue(writer, SizingAttribute, style.Sizing);
                WriteValue(writer, WrapModeAttribute, style.WrapMode);
                WriteValue(writer, WrapSideAttribute, style.WrapSide);
                WriteValue(writer, WrapInsetAttribute, style.WrapInset);
                WriteValue(writer, OverflowShowAttribute, style.OverflowShow);
                WriteValue(writer, BlendModeAttribute, style.BlendMode);
                WriteValue(writer, DropShadowAttribute, style.DropShadow);
                WriteValue(writer, FillColorAttribute, style.FillColor);
                WriteValue(writer, StrokeColorAttribute, style.StrokeColor);
                WriteValue(writer, StrokeWidthAttribute, style.StrokeWidth);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        // Table styles follow the same pattern; their Outer and Inner members use the
        // TableLineStyle overload and can therefore be written as JSON null.
        if (source.TableStyles.Count > 0)
        {
            writer.WriteStartArray(TableStylesNode);
            foreach (KdocNamedTableStyle named in source.TableStyles)
            {
                var style = named.Style;
                writer.WriteStartObject();
                writer.WriteString(NameAttribute, named.Name);
                WriteOptionalString(writer, BasedOnAttribute, style.BasedOn);
                WriteValue(writer, BorderWidthAttribute, style.BorderWidth);
                WriteValue(writer, BorderColorAttribute, style.BorderColor);
                WriteValue(writer, HasHeaderAttribute, style.HasHeader);
                WriteValue(writer, HasHeaderColumnAttribute, style.HasHeaderColumn);
                WriteValue(writer, HeaderBackgroundAttribute, style.HeaderBackground);
                WriteValue(writer, RepeatHeaderAttribute, style.RepeatHeader);
                WriteValue(writer, OuterTopAttribute, style.OuterTop);
                WriteValue(writer, OuterRightAttribute, style.OuterRight);
                WriteValue(writer, OuterBottomAttribute, style.OuterBottom);
                WriteValue(writer, OuterLeftAttribute, style.OuterLeft);
                WriteValue(writer, InnerHorizontalAttribute, style.InnerHorizontal);
                WriteValue(writer, InnerVerticalAttribute, style.InnerVertical);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        // Cell borders also use the line overload, and Shadow uses the TableShadow overload.
        if (source.CellStyles.Count > 0)
        {
            writer.WriteStartArray(CellStylesNode);
            foreach (KdocNamedCellStyle named in source.CellStyles)
            {
                var style = named.Style;
                writer.WriteStartObject();
                writer.WriteString(NameAttribute, named.Name);
                WriteOptionalString(writer, BasedOnAttribute, style.BasedOn);
                WriteValue(writer, BackgroundAttribute, style.Background);
                WriteValue(writer, PaddingAttribute, style.Padding);
                WriteValue(writer, SpacingAttribute, style.Spacing);
                WriteValue(writer, VerticalAlignmentAttribute, style.VerticalAlignment);
                WriteValue(writer, BorderTopAttribute, style.BorderTop);
                WriteValue(writer, BorderRightAttribute, style.BorderRight);
                WriteValue(writer, BorderBottomAttribute, style.BorderBottom);
                WriteValue(writer, BorderLeftAttribute, style.BorderLeft);
                WriteValue(writer, ShadowAttribute, style.Shadow);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }
    }

    /// <summary>Liest die benannten Objekt-, Tabellen- und Zellstile.</summary>
    private static void ReadStyles(KdocJson node, KdocStylesPart target)
    {
        // Entries are appended to the target lists in file order; nothing is cleared first and
        // duplicate names are not merged.
        foreach (KdocJson s in node.Items(ObjectStylesNode))
        {
            var style = new ObjectStyle
            {
                BasedOn = s.String(BasedOnAttribute, null),
                Rotation = ObjectValue(s, RotationAttribute),
                Opacity = ObjectValue(s, OpacityAttribute),
                Sizing = Value<SizingMode>(s, SizingAttribute),
                WrapMode = Value<TextWrapMode>(s, WrapModeAttribute),
                WrapSide = Value<TextWrapSide>(s, WrapSideAttribute),
                WrapInset = ObjectValue(s, WrapInsetAttribute),
                OverflowShow = Boolean(s, OverflowShowAttribute),
                BlendMode = Text(s, BlendModeAttribute),
                DropShadow = Shadow(s, DropShadowAttribute),
                FillColor = Color(s, FillColorAttribute),
                StrokeColor = Color(s, StrokeColorAttribute),
                StrokeWidth = ObjectValue(s, StrokeWidthAttribute),
            };
            // A style without a name is still added, under the empty string.
            target.ObjectStyles.Add(new KdocNamedObjectStyle(
                s.String(NameAttribute, null) ?? string.Empty, style));
        }
        // Table line members go through LineValue, which can distinguish missing, explicitly null
        // and set.
        foreach (KdocJson s in node.Items(TableStylesNode))
        {
            var style = new TableStyle
            {
                BasedOn = s.String(BasedOnAttribute, null),
                BorderWidth = ObjectValue(s, BorderWidthAttribute),
                BorderColor = Color(s, BorderColorAttribute),
                HasHeader = Boolean(s, HasHeaderAttribute),
                HasHeaderColumn = Boolean(s, HasHeaderColumnAttribute),
                HeaderBackground = Color(s, HeaderBackgroundAttribute),
                RepeatHeader = Boolean(s, RepeatHeaderAttribute),
                OuterTop = LineValue(s, OuterTopAttribute),
                OuterRight = LineValue(s, OuterRightAttribute),
                OuterBottom = LineValue(s, OuterBottomAttribute),
                OuterLeft = LineValue(s, OuterLeftAttribute),
                InnerHorizontal = LineValue(s, InnerHorizontalAttribute),
                InnerVertical = LineValue(s, InnerVerticalAttribute),
            };
            // As with object styles, a missing name becomes the empty string.
            target.TableStyles.Add(new KdocNamedTableStyle(s.String(NameAttribute, null) ?? string.Empty, style));
        }
        // Cell styles mirror the writer's cell block member for member.
        foreach (KdocJson s in node.Items(CellStylesNode))
        {
            var style = new CellStyle
            {
                BasedOn = s.String(BasedOnAttribute, null),
                Background = Color(s, BackgroundAttribute),
                Padding = ObjectValue(s, PaddingAttribute),
                Spacing = ObjectValue(s, SpacingAttribute),
                VerticalAlignment = Value<VerticalAlignment>(s, VerticalAlignmentAttribute),
                BorderTop = LineValue(s, BorderTopAttribute),
                BorderRight = LineValue(s, BorderRightAttribute),
                BorderBottom = LineValue(s, BorderBottomAttribute),
                BorderLeft = LineValue(s, BorderLeftAttribute),
                Shadow = Shadow(s, ShadowAttribute),
            };
            // Appended like the other two kinds; an existing entry with the same name is not
            // replaced.
            target.CellStyles.Add(new KdocNamedCellStyle(s.String(NameAttribute, null) ?? string.Empty, style));
        }
    }

    /// <summary>Schreibt eine optionale Gleitkommazahl.</summary>
    private static void WriteValue(Utf8JsonWriter writer, string name, StyleValue<double> value)
    {
        // An unset value writes nothing; a set value is rounded with KdocStyleJson.Round before
        // writing.
        if (value.TryGet(out double number))
            writer.WriteNumber(name, KdocStyleJson.Round(number));
    }

    /// <summary>Schreibt einen optionalen booleschen Wert; ein <c>null</c> wird ausgelassen.</summary>
    private static void WriteValue(Utf8JsonWriter writer, string name, StyleValue<bool> value)
    {
        // Both true and false are written when set; only an unset value is left out.
        if (value.TryGet(out bool flag)) writer.WriteBoolean(name, flag);
    }

    /// <summary>Schreibt einen optionalen Aufzaehlungswert als sein Namenswort.</summary>
    private static void WriteValue<TEnum>(Utf8JsonWriter writer, string name, StyleValue<TEnum> value)
        where TEnum : struct, Enum
    {
        // The enum's name is written, and the reader parses it back with Enum, using
        // default(TEnum) as fallback.
        if (value.TryGet(out TEnum mode)) writer.WriteString(name, mode.ToString());
    }

    /// <summary>Schreibt einen optionalen Text; ein explizites <c>null</c> ist JSON-<c>null</c>.</summary>
    private static void WriteValue(Utf8JsonWriter writer, string name, StyleValue<string?> value)
    {
        // An unset value writes no key, which keeps "not set" distinct from "set to null".
        if (!value.TryGet(out string? text)) return;

        if (text is null) writer.WriteNull(name);
        else writer.WriteString(name, text);
    }

    /// <summary>Schreibt eine optionale Folge Gleitkommazahlen; ein <c>null</c> ist JSON-<c>null</c>.</summary>
    private static void WriteValue(Utf8JsonWriter writer, string name,
        StyleValue<IReadOnlyList<double>?> value)
    {
        // A set non-null list is written as a number array through WriteColor.
        if (!value.TryGet(out IReadOnlyList<double>? numbers)) return;

        if (numbers is null) writer.WriteNull(name);
        else KdocStyleJson.WriteColor(writer, name, numbers);
    }

    /// <summary>Schreibt einen optionalen Schatten; ist er ein explizites <c>null</c>, steht JSON-<c>null</c> an der Stelle.</summary>
    private static void WriteValue(Utf8JsonWriter writer, string name, StyleValue<TableShadow?> value)
    {
        // TableShadow is copied member by member into a KdocShadow so the shared WriteShadow can
        // be reused; Shadow on the read side converts back the same way.
        if (!value.TryGet(out TableShadow? shadow)) return;

        if (shadow is null) writer.WriteNull(name);
        else WriteShadow(writer, name, new KdocShadow
        {
            OffsetX = shadow.OffsetX,
            OffsetY = shadow.OffsetY,
            Color = shadow.Color,
            Opacity = shadow.Opacity,
            Blur = shadow.Blur,
        });
    }

    /// <summary>
    /// Schreibt eine optionale Linie mit Breite, optionaler Farbe und Strichart.
    /// Ein <c>null</c> ist JSON-<c>null</c>.
    /// </summary>
    private static void WriteValue(Utf8JsonWriter writer, string name,
        StyleValue<TableLineStyle?> value)
    {
        if (!value.TryGet(out TableLineStyle? line)) return;

        // The early return stops an object from being started after JSON null has already been
        // written under the same name.
        if (line is null) { writer.WriteNull(name); return; }

        writer.WriteStartObject(name);
        // Width is always written, rounded, so LineValue's fallback of 0.75 applies only when the
        // key is missing from the input.
        writer.WriteNumber(WidthAttribute, KdocStyleJson.Round(line.Width));
        if (line.Color is { } col)
            KdocStyleJson.WriteColor(writer, ColourAttribute, col);

        // Dash is omitted when it equals default(TableLineDash); a missing key reads back as
        // Solid.
        if (line.Dash != default)
            writer.WriteString(DashAttribute, line.Dash.ToString());

        writer.WriteEndObject();
    }

    /// <summary>Lies den optionalen Zahlenwert. Fehlt er, ist es ein <c>null</c>.</summary>
    private static StyleValue<double> ObjectValue(KdocJson node, string name) =>
        node.Has(name) ? StyleValue<double>.Set(node.Number(name, 0)) : default;

    /// <summary>Lies den optionalen booleschen Wert. Fehlt er, ist es ein <c>null</c>.</summary>
    private static StyleValue<bool> Boolean(KdocJson node, string name) =>
        node.Has(name) ? StyleValue<bool>.Set(node.Boolean(name, false)) : default;

    /// <summary>Lies den optionalen Aufzaehlungswert. Fehlt er, ist es ein <c>null</c>.</summary>
    private static StyleValue<TEnum> Value<TEnum>(KdocJson node, string name)
        where TEnum : struct, Enum =>
        node.Has(name) ? StyleValue<TEnum>.Set(node.Enum<TEnum>(name, default)) : default;

    /// <summary>Lies einen optionalen Text. Fehlt er, ist es ein <c>null</c>.</summary>
    private static StyleValue<string?> Text(KdocJson node, string name) =>
        node.Has(name) ? StyleValue<string?>.Set(node.String(name, null)) : default;

    /// <summary>Lies eine optionale Farbe als Zahlenfolge. Fehlt sie, ist es ein <c>null</c>.</summary>
    private static StyleValue<IReadOnlyList<double>?> Color(KdocJson node, string name) =>
        node.Has(name) ? StyleValue<IReadOnlyList<double>?>.Set(node.Color(name, false)) : default;

    /// <summary>Lies einen optionalen Schatten. Fehlt er, ist es ein <c>null</c>;
    /// steht er als JSON-<c>null</c>, der ausdrueckliche Schattenverzicht (<c>null</c>
    /// als Wert).</summary>
    private static StyleValue<TableShadow?> Shadow(KdocJson node, string name)
    {
        // A missing key gives an unset value, which the writer in turn leaves out.
        if (!node.Has(name)) return default;

        // When ReadShadow returns null, the result is a set value holding null, the explicit
        // opt-out, not an unset value.
        KdocShadow? shadow = ReadShadow(node.Child(name));
        return shadow is null
            ? StyleValue<TableShadow?>.Set(null)
            : StyleValue<TableShadow?>.Set(new TableShadow(
                shadow.OffsetX, shadow.OffsetY, shadow.Color, shadow.Opacity, shadow.Blur));
    }

    /// <summary>
    /// Lies eine optionale Linie. Fehlt sie, ist es ein <c>null</c>; ist sie kein Objekt,
    /// der ausdrueckliche Verzicht (<c>null</c> als Wert).
    /// </summary>
    private static StyleValue<TableLineStyle?> LineValue(KdocJson node, string name)
    {
        // A missing key means unset; a present key always yields a set value, either null or a
        // line.
        if (!node.Has(name)) return default;

        KdocJson child = node.Child(name);
        // Any non-object child, JSON null included, counts as the explicit opt-out, the form the
        // writer produces for a null line.
        if (!child.IsObject) return StyleValue<TableLineStyle?>.Set(null);

        // Missing width falls back to 0.75, a missing colour to whatever Color returns, and a
        // missing dash to Solid.
        return StyleValue<TableLineStyle?>.Set(new TableLineStyle(
            child.Number(WidthAttribute, 0.75),
            child.Color(ColourAttribute, false),
            child.Enum(DashAttribute, TableLineDash.Solid)));
    }
    /// <summary>Schreibt die Dokumentwerte.</summary>
    private static void WriteDocument(Utf8JsonWriter writer, KdocDocumentPart p)
    {
        // The order of the write calls fixes the key order in the output; the two Schreibe calls
        // insert extension values at the positions named by their KdocDokumentStelle argument.
        WriteOptionalString(writer, XmpMetadataAttribute, p.XmpMetadata);
        WriteOptionalString(writer, PdfAPartAttribute, p.PdfAPart);
        WriteOptionalString(writer, PdfAConformanceAttribute, p.PdfAConformance);
        WriteOptionalString(writer, PdfUaPartAttribute, p.PdfUaPart);
        KdocDokumentErweiterungen.Schreibe(writer, p, KdocDokumentStelle.Normkennung);
        // DPI limits are left out when they equal 300 and 450, so whatever reads this part must
        // treat a missing key as those values to keep them.
        WriteIfNot(writer, MinimumImageDpiAttribute, p.MinimumImageDpi, 300);
        WriteIfNot(writer, MaximumImageDpiAttribute, p.MaximumImageDpi, 450);
        // Stream compression counts as on when the key is absent; only the off state is written.
        if (!p.CompressStreams) writer.WriteBoolean(CompressStreamsAttribute, false);
        WriteIfTrue(writer, NeedsAppearancesAttribute, p.FormFieldsNeedAppearances);
        // Field names are written in list order, which preserves the calculation sequence.
        if (p.FieldCalculationOrder.Count > 0)
        {
            writer.WriteStartArray(FieldCalculationOrderNode);
            foreach (string name in p.FieldCalculationOrder)
                writer.WriteStringValue(name);

            writer.WriteEndArray();
        }

        WriteIfTrue(writer, GenerateOutlineAttribute, p.GenerateOutline);
        KdocDokumentErweiterungen.Schreibe(writer, p, KdocDokumentStelle.Seitenanordnung);
        // The format keeps whole seconds and the offset; fractional seconds are dropped and do not
        // survive a round trip.
        if (p.Modified is DateTimeOffset modified)
            writer.WriteString(ModifiedAttribute,
                modified.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture));
        if (p.DefaultTabStops is { } tabstops)
            KdocStyleJson.WriteTabStops(writer, DefaultTabStopsNode, tabstops);
        // Only the condition identifier is always written; every other output-intent member is
        // written only when set.
        if (p.OutputIntentFull is { } intent)
        {
            writer.WriteStartObject(OutputIntentNode);
            writer.WriteString(ConditionIdentifierAttribute, intent.ConditionIdentifier);
            WriteOptionalString(writer, ConditionAttribute, intent.Condition);
            WriteOptionalString(writer, RegistryNameAttribute, intent.RegistryName);
            WriteOptionalString(writer, InfoAttribute, intent.Info);
            if (intent.IccComponents is { } n) writer.WriteNumber(IccComponentsAttribute, n);
            WriteOptionalString(writer, IccProfileAttribute, intent.IccProfile);
            WriteOptionalString(writer, ExternalUrlAttribute, intent.ExternalUrl);
            WriteOptionalString(writer, ExternalChecksumAttribute, intent.ExternalChecksum);
            WriteOptionalString(writer, ExternalProfileNameAttribute, intent.ExternalProfileName);
            writer.WriteEndObject();
        }
        // Each die line writes its kind and unit as enum names, its colorant name and its points
        // every time. The other members are written only when they differ from their default.
        if (p.DieLines.Count > 0)
        {
            writer.WriteStartArray(DieLinesNode);
            foreach (KdocDieLine line in p.DieLines)
            {
                writer.WriteStartObject();
                writer.WriteString(KindAttribute, line.Kind.ToString());
                writer.WriteString(ColorantNameAttribute, line.ColorantName);
                if (line.DashPattern is { Count: > 0 } dash)
                    KdocStyleJson.WriteColor(writer, DashPatternAttribute, dash);

                writer.WriteString(UnitAttribute, line.Unit.ToString());
                // A width of 0.25 is omitted; overprint is written only when false, so true is the
                // default when the key is absent.
                WriteIfNot(writer, LineWidthAttribute, line.LineWidth, 0.25);
                if (!line.Overprint) writer.WriteBoolean(OverprintAttribute, false);
                if (line.PreviewCmyk is { Count: > 0 } cmyk)
                    KdocStyleJson.WriteColor(writer, PreviewCmykAttribute, cmyk);

                WriteOptionalString(writer, LayerNameAttribute, line.LayerName);
                // Points are written even when the list is empty, unlike dash pattern and preview
                // colour.
                KdocStyleJson.WriteColor(writer, PointsNode, line.Points);
                WriteIfTrue(writer, CloseAttribute, line.Close);
                WriteIfTrue(writer, IsRectangleAttribute, line.IsRectangle);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        if (p.TextVariables.Count > 0)
        {
            writer.WriteStartArray(TextVariablesNode);
            // Each variable becomes an object with name and value, in the collection's enumeration
            // order.
            foreach ((string name, string wert) in p.TextVariables)
            {
                writer.WriteStartObject();
                writer.WriteString(NameAttribute, name);
                writer.WriteString(ValueAttribute, wert);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        if (p.TextConditions.Count > 0)
        {
            writer.WriteStartArray(TextConditionsNode);
            foreach (KdocTextCondition condition in p.TextConditions)
            {
                writer.WriteStartObject();
                writer.WriteString(NameAttribute, condition.Name);
                // Visible is written in both states, so a reader never has to guess a default for
                // it.
                writer.WriteBoolean(VisibleAttribute, condition.Visible);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        // Start and interval are omitted at 1, gutter at 8, restart only when true, and the text
        // style only when set.
        if (p.LineNumbering is { } numbers)
        {
            writer.WriteStartObject(LineNumberingNode);
            WriteIfNot(writer, StartAttribute, numbers.Start, 1);
            WriteIfNot(writer, IntervalAttribute, numbers.Interval, 1);
            WriteIfTrue(writer, RestartEachPageAttribute, numbers.RestartEachPage);
            WriteIfNot(writer, GutterAttribute, numbers.Gutter, 8);
            if (numbers.Style is { } style)
                KdocStyleJson.WriteTextStyle(writer, StyleNode, style);

            writer.WriteEndObject();
        }

    }
}
