/*
 * Maps extra JSON properties onto existing document objects and back: drawn-shape fills and
 * clipping, the named object, table and cell style catalogs, document-wide settings, box geometry
 * and the spreadsheet workbook block. Each Write method emits properties into an object the caller
 * has already opened on the Utf8JsonWriter; it does not open or close that object itself. Each
 * Read method takes a KdocJson node and sets properties on, or appends entries to, the target it
 * is given. Most writers omit a value equal to a fixed default, and the matching reader passes
 * that same default, so omitted keys read back to the same value. Style properties go through
 * StyleValue<T>, which keeps "not set" (key absent) apart from "set", including set to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Verteilt die Bloecke der Schnittstelle auf die bestehenden Dokumentteile.
/// Sie schreibt in die Teile und liest bestehende Felder; jede Klasse
/// serialisiert weiterhin genau ihre eigenen Eigenschaften.
/// </summary>
public static partial class KdocPartJson
{
    // ---------------------------------------------------------------
    // Gezeichnete Formen: Umriss, Schraffur, Muster, Bild, Verlauf
    // ---------------------------------------------------------------

    /// <summary>Liest die zusaetzlichen Eigenschaften einer gezeichneten Form.</summary>
    private static void ReadShapeExtras(KdocJson node, KdocObject obj)
    {
        // Contours are replaced only when the key exists, so a shape read without "contours" keeps
        // whatever Contours value it already had.
        if (node.Has("contours"))
        {
            List<IReadOnlyList<double>> contours = [];
            foreach (KdocJson contour in node.Items("contours"))
            {
                // Each contour is itself a JSON array; its items are read one by one as numbers
                // into a new list, giving one inner list per contour.
                contours.Add([.. contour.SelfItems().Select(v => v.SelfNumber())]);
            }
            obj.Contours = contours;
        }

        // Unlike the guarded blocks, this is assigned on every call, so any earlier StrokeBands
        // value is replaced by whatever Numbers returns for the key.
        obj.StrokeBands = node.Numbers("strokeBands");

        if (node.Has("fillPattern"))
        {
            KdocJson pattern = node.Child("fillPattern");
            // Content travels as a string and becomes bytes through Latin1, one byte per
            // character. A missing content string becomes an empty byte array, not null.
            obj.FillPattern = new KdocTilingPattern
            {
                Width = pattern.Number("width"),
                Height = pattern.Number("height"),
                XStep = pattern.Number("xStep"),
                YStep = pattern.Number("yStep"),
                Content = System.Text.Encoding.Latin1.GetBytes(
                    pattern.String("content") ?? string.Empty)
            };
        }

        if (node.Has("fillImage"))
        {
            KdocJson image = node.Child("fillImage");
            // Mode falls back to Tile. Both tile scales are given an explicit fallback of 1, so a
            // fill that states no scale is unscaled rather than collapsed to zero size.
            obj.FillImage = new KdocImageFill
            {
                Source = image.String("source"),
                Mode = image.Enum("mode", ShapeImageFillMode.Tile),
                SourceCrop = image.Numbers("sourceCrop"),
                FillRect = image.Numbers("fillRect"),
                TileOffsetX = image.Number("tileOffsetX"),
                TileOffsetY = image.Number("tileOffsetY"),
                TileScaleX = image.Number("tileScaleX", 1),
                TileScaleY = image.Number("tileScaleY", 1)
            };
        }

        if (node.Has("shapeClipPath"))
        {
            // The shape clip uses the same kind/values/percent layout that ReadClipShape also
            // reads for a box's clipPath.
            obj.ShapeClipPath = ReadClipShape(node.Child("shapeClipPath"));
        }

        if (node.Has("fillMesh"))
        {
            KdocJson mesh = node.Child("fillMesh");
            // VerticesPerRow stays null when the key is absent, so "not given" differs from 0.
            // Decode falls back to an empty array. The packed vertex data is turned into bytes
            // through Latin1, as the pattern content is.
            obj.FillMeshShading = new AlnoTo.Layout.Kdoc.KdocMeshShading
            {
                ShadingType = mesh.Integer("shadingType"),
                ColorSpaceKind = mesh.Enum("colorSpace", MeshColorSpaceKind.Rgb),
                BitsPerCoordinate = mesh.Integer("bitsPerCoordinate"),
                BitsPerComponent = mesh.Integer("bitsPerComponent"),
                BitsPerFlag = mesh.Integer("bitsPerFlag"),
                Decode = mesh.Numbers("decode") ?? [],
                VerticesPerRow = mesh.Has("verticesPerRow") ? mesh.Integer("verticesPerRow") : null,
                Data = System.Text.Encoding.Latin1.GetBytes(mesh.String("data") ?? string.Empty)
            };
        }
        // Both overprint flags are read without a presence check and are set on every call.
        obj.FillOverprint = node.Boolean("fillOverprint");
        obj.StrokeOverprint = node.Boolean("strokeOverprint");
    }

    // ---------------------------------------------------------------
    // Stilkatalog
    // ---------------------------------------------------------------

    /// <summary>Schreibt objectStyles / tableStyles / cellStyles.</summary>
    private static void WriteStyleCatalogExtras(Utf8JsonWriter writer, KdocStylesPart part)
    {
        // Each catalog array is written only when it has entries, so an empty catalog adds no key
        // at all.
        if (part.ObjectStyles.Count > 0)
        {
            writer.WriteStartArray("objectStyles");
            foreach (KdocNamedObjectStyle named in part.ObjectStyles)
            {
                writer.WriteStartObject();
                // The name is always written. Every other property passes through a helper that
                // writes nothing for an unset StyleValue, so an entry holds only its name, its
                // basedOn and the properties that were actually set.
                writer.WriteString("name", named.Name);
                WriteOptionalString(writer, "basedOn", named.Style.BasedOn);
                WriteStyleNumber(writer, "rotation", named.Style.Rotation);
                WriteStyleNumber(writer, "opacity", named.Style.Opacity);
                WriteStyleEnum(writer, "sizing", named.Style.Sizing);
                WriteStyleEnum(writer, "wrapMode", named.Style.WrapMode);
                WriteStyleEnum(writer, "wrapSide", named.Style.WrapSide);
                WriteStyleNumber(writer, "wrapInset", named.Style.WrapInset);
                WriteStyleBool(writer, "overflowShow", named.Style.OverflowShow);
                WriteStyleString(writer, "blendMode", named.Style.BlendMode);
                WriteStyleShadow(writer, "dropShadow", named.Style.DropShadow);
                WriteStyleColor(writer, "fillColor", named.Style.FillColor);
                WriteStyleColor(writer, "strokeColor", named.Style.StrokeColor);
                WriteStyleNumber(writer, "strokeWidth", named.Style.StrokeWidth);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        // Table styles follow the same pattern: name first, then only the set properties. The six
        // border lines go through WriteStyleLine.
        if (part.TableStyles.Count > 0)
        {
            writer.WriteStartArray("tableStyles");
            foreach (KdocNamedTableStyle named in part.TableStyles)
            {
                writer.WriteStartObject();
                writer.WriteString("name", named.Name);
                WriteOptionalString(writer, "basedOn", named.Style.BasedOn);
                WriteStyleNumber(writer, "borderWidth", named.Style.BorderWidth);
                WriteStyleColor(writer, "borderColor", named.Style.BorderColor);
                WriteStyleBool(writer, "hasHeader", named.Style.HasHeader);
                WriteStyleBool(writer, "hasHeaderColumn", named.Style.HasHeaderColumn);
                WriteStyleColor(writer, "headerBackground", named.Style.HeaderBackground);
                WriteStyleBool(writer, "repeatHeader", named.Style.RepeatHeader);
                WriteStyleLine(writer, "outerTop", named.Style.OuterTop);
                WriteStyleLine(writer, "outerRight", named.Style.OuterRight);
                WriteStyleLine(writer, "outerBottom", named.Style.OuterBottom);
                WriteStyleLine(writer, "outerLeft", named.Style.OuterLeft);
                WriteStyleLine(writer, "innerHorizontal", named.Style.InnerHorizontal);
                WriteStyleLine(writer, "innerVertical", named.Style.InnerVertical);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        // Cell styles follow the same pattern; their four borders and their shadow use the same
        // line and shadow helpers as table styles.
        if (part.CellStyles.Count > 0)
        {
            writer.WriteStartArray("cellStyles");
            foreach (KdocNamedCellStyle named in part.CellStyles)
            {
                writer.WriteStartObject();
                writer.WriteString("name", named.Name);
                WriteOptionalString(writer, "basedOn", named.Style.BasedOn);
                WriteStyleColor(writer, "background", named.Style.Background);
                WriteStyleNumber(writer, "padding", named.Style.Padding);
                WriteStyleNumber(writer, "spacing", named.Style.Spacing);
                WriteStyleEnum(writer, "verticalAlignment", named.Style.VerticalAlignment);
                WriteStyleLine(writer, "borderTop", named.Style.BorderTop);
                WriteStyleLine(writer, "borderRight", named.Style.BorderRight);
                WriteStyleLine(writer, "borderBottom", named.Style.BorderBottom);
                WriteStyleLine(writer, "borderLeft", named.Style.BorderLeft);
                WriteStyleShadow(writer, "shadow", named.Style.Shadow);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>Liest objectStyles / tableStyles / cellStyles.</summary>
    private static void ReadStyleCatalogExtras(KdocJson node, KdocStylesPart part)
    {
        // Entries are appended to the existing list and are not merged by name, so duplicate names
        // stay as separate entries. A missing name becomes an empty string.
        foreach (KdocJson entry in node.Items("objectStyles"))
        {
            // Each Read helper returns an unset StyleValue when its key is absent. Only keys
            // present in the JSON become set properties, mirroring what the writer emitted.
            part.ObjectStyles.Add(new KdocNamedObjectStyle(
                entry.String("name") ?? string.Empty,
                new ObjectStyle
                {
                    BasedOn = entry.String("basedOn"),
                    Rotation = ReadStyleNumber(entry, "rotation"),
                    Opacity = ReadStyleNumber(entry, "opacity"),
                    Sizing = ReadStyleEnum<SizingMode>(entry, "sizing"),
                    WrapMode = ReadStyleEnum<TextWrapMode>(entry, "wrapMode"),
                    WrapSide = ReadStyleEnum<TextWrapSide>(entry, "wrapSide"),
                    WrapInset = ReadStyleNumber(entry, "wrapInset"),
                    OverflowShow = ReadStyleBool(entry, "overflowShow"),
                    BlendMode = ReadStyleString(entry, "blendMode"),
                    DropShadow = ReadStyleShadow(entry, "dropShadow"),
                    FillColor = ReadStyleColor(entry, "fillColor"),
                    StrokeColor = ReadStyleColor(entry, "strokeColor"),
                    StrokeWidth = ReadStyleNumber(entry, "strokeWidth")
                }));
        }

        // Table styles are read in the same way. Each border key becomes a set line, a set null or
        // stays unset, according to ReadStyleLine.
        foreach (KdocJson entry in node.Items("tableStyles"))
        {
            part.TableStyles.Add(new KdocNamedTableStyle(
                entry.String("name") ?? string.Empty,
                new TableStyle
                {
                    BasedOn = entry.String("basedOn"),
                    BorderWidth = ReadStyleNumber(entry, "borderWidth"),
                    BorderColor = ReadStyleColor(entry, "borderColor"),
                    HasHeader = ReadStyleBool(entry, "hasHeader"),
                    HasHeaderColumn = ReadStyleBool(entry, "hasHeaderColumn"),
                    HeaderBackground = ReadStyleColor(entry, "headerBackground"),
                    RepeatHeader = ReadStyleBool(entry, "repeatHeader"),
                    OuterTop = ReadStyleLine(entry, "outerTop"),
                    OuterRight = ReadStyleLine(entry, "outerRight"),
                    OuterBottom = ReadStyleLine(entry, "outerBottom"),
                    OuterLeft = ReadStyleLine(entry, "outerLeft"),
                    InnerHorizontal = ReadStyleLine(entry, "innerHorizontal"),
                    InnerVertical = ReadStyleLine(entry, "innerVertical")
                }));
        }

        // Cell styles are read in the same way and appended after any cell styles already in the
        // part.
        foreach (KdocJson entry in node.Items("cellStyles"))
        {
            part.CellStyles.Add(new KdocNamedCellStyle(
                entry.String("name") ?? string.Empty,
                new CellStyle
                {
                    BasedOn = entry.String("basedOn"),
                    Background = ReadStyleColor(entry, "background"),
                    Padding = ReadStyleNumber(entry, "padding"),
                    Spacing = ReadStyleNumber(entry, "spacing"),
                    VerticalAlignment = ReadStyleEnum<VerticalAlignment>(entry, "verticalAlignment"),
                    BorderTop = ReadStyleLine(entry, "borderTop"),
                    BorderRight = ReadStyleLine(entry, "borderRight"),
                    BorderBottom = ReadStyleLine(entry, "borderBottom"),
                    BorderLeft = ReadStyleLine(entry, "borderLeft"),
                    Shadow = ReadStyleShadow(entry, "shadow")
                }));
        }
    }

    /// <summary>Schreibt einen als gesetzt erkannten Zahlenwert gerundet.</summary>
    private static void WriteStyleNumber(Utf8JsonWriter writer, string name, StyleValue<double> value)
    {
        // When TryGet reports the value as unset, no key is written. Set numbers pass through
        // KdocStyleJson.Round before they are written.
        if (value.TryGet(out double number))
        {
            writer.WriteNumber(name, KdocStyleJson.Round(number));
        }
    }

    /// <summary>Schreibt einen als gesetzt erkannten logischen Wert.</summary>
    private static void WriteStyleBool(Utf8JsonWriter writer, string name, StyleValue<bool> value)
    {
        // Only a set flag is written, so a set false still appears as false and stays apart from
        // an unset flag.
        if (value.TryGet(out bool flag))
        {
            writer.WriteBoolean(name, flag);
        }
    }

    /// <summary>Schreibt einen als gesetzten Listenwert mit seinem Namen.</summary>
    private static void WriteStyleEnum<TEnum>(Utf8JsonWriter writer, string name, StyleValue<TEnum> value)
        where TEnum : struct, Enum
    {
        // The enum is stored by its member name via ToString; ReadStyleEnum parses it back by
        // name.
        if (value.TryGet(out TEnum item))
        {
            writer.WriteString(name, item.ToString());
        }
    }

    /// <summary>Schreibt einen als gesetzten Textwert.</summary>
    private static void WriteStyleString(Utf8JsonWriter writer, string name, StyleValue<string> value)
    {
        // There are three outcomes. An unset value writes nothing, a value set to null writes a
        // JSON null, and a set text writes a string. Writing null rather than skipping keeps the
        // key present, so ReadStyleString, which checks only Has, returns a set value instead of
        // an unset one.
        if (!value.TryGet(out string? text))
        {
            return;
        }

        if (text is null)
        {
            writer.WriteNull(name);
            return;
        }
        writer.WriteString(name, text);
    }

    /// <summary>Schreibt eine Farbe als Zahlenreihe.</summary>
    private static void WriteStyleColor(
        Utf8JsonWriter writer, string name, StyleValue<IReadOnlyList<double>?> value)
    {
        // Same three outcomes as for text. An explicit null keeps the key present so the reader
        // sees the color as set.
        if (!value.TryGet(out IReadOnlyList<double>? color))
        {
            return;
        }

        if (color is null)
        {
            writer.WriteNull(name);
            return;
        }
        KdocStyleJson.WriteColor(writer, name, color);
    }

    /// <summary>Schreibt einen Schlagschatten.</summary>
    private static void WriteStyleShadow(Utf8JsonWriter writer, string name, StyleValue<TableShadow?> value)
    {
        if (!value.TryGet(out TableShadow? shadow))
        {
            return;
        }

        if (shadow is null)
        {
            writer.WriteNull(name);
            return;
        }

        // The TableShadow is copied field by field into a KdocShadow so the shared WriteShadow can
        // write it. ReadStyleShadow does the reverse conversion.
        WriteShadow(writer, name, new KdocShadow
        {
            OffsetX = shadow.OffsetX,
            OffsetY = shadow.OffsetY,
            Color = shadow.Color,
            Opacity = shadow.Opacity,
            Blur = shadow.Blur
        });
    }

    /// <summary>Schreibt einen Linienstil.</summary>
    private static void WriteStyleLine(Utf8JsonWriter writer, string name, StyleValue<TableLineStyle?> value)
    {
        // Unset lines are skipped. A line set to null is written as JSON null, which ReadStyleLine
        // turns back into a set null because that value is not an object.
        if (!value.TryGet(out TableLineStyle? line))
        {
            return;
        }

        if (line is null)
        {
            writer.WriteNull(name);
            return;
        }

        // Width is always written, rounded. Color is written only when present, and dash only when
        // it is not Solid, which is also the reader's fallback for dash.
        writer.WriteStartObject(name);
        writer.WriteNumber("width", KdocStyleJson.Round(line.Width));
        if (line.Color is { } color)
        {
            KdocStyleJson.WriteColor(writer, "color", color);
        }
        if (line.Dash != TableLineDash.Solid)
        {
            writer.WriteString("dash", line.Dash.ToString());
        }
        writer.WriteEndObject();
    }

    /// <summary>Liest einen als gesetzt erkannten Zahlenwert.</summary>
    private static StyleValue<double> ReadStyleNumber(KdocJson node, string name) =>
        node.Has(name)
            ? StyleValue<double>.Set(node.Number(name))
            : default;

    /// <summary>Liest einen als gesetzt erkannten logischen Wert.</summary>
    private static StyleValue<bool> ReadStyleBool(KdocJson node, string name) =>
        node.Has(name)
            ? StyleValue<bool>.Set(node.Boolean(name))
            : default;

    /// <summary>Liest einen als gesetzten Listenwert.</summary>
    private static StyleValue<TEnum> ReadStyleEnum<TEnum>(KdocJson node, string name)
        where TEnum : struct, Enum =>
        node.Has(name)
            ? StyleValue<TEnum>.Set(node.Enum<TEnum>(name, default))
            : default;

    /// <summary>Liest einen als gesetzten Textwert.</summary>
    private static StyleValue<string?> ReadStyleString(KdocJson node, string name) =>
        node.Has(name)
            ? StyleValue<string?>.Set(node.String(name))
            : default;

    /// <summary>Liest eine als gesetzt erkannte Farbe.</summary>
    private static StyleValue<IReadOnlyList<double>?> ReadStyleColor(KdocJson node, string name) =>
        node.Has(name)
            ? StyleValue<IReadOnlyList<double>?>.Set(node.Color(name))
            : default;

    /// <summary>Liest einen als gesetzten Schlagschatten.</summary>
    private static StyleValue<TableShadow?> ReadStyleShadow(KdocJson node, string name)
    {
        // An absent key gives an unset value. A present key is parsed by ReadShadow, and a null
        // result is kept as "set to null", not as unset.
        if (!node.Has(name))
        {
            return default;
        }

        KdocShadow? shadow = ReadShadow(node.Child(name));
        // The KdocShadow fields are copied into a TableShadow in the order offset X, offset Y,
        // color, opacity, blur.
        return StyleValue<TableShadow?>.Set(shadow is null
            ? null
            : new TableShadow(shadow.OffsetX, shadow.OffsetY, shadow.Color, shadow.Opacity, shadow.Blur));
    }

    /// <summary>Liest einen als gesetzten Linienstil.</summary>
    private static StyleValue<TableLineStyle?> ReadStyleLine(KdocJson node, string name)
    {
        if (!node.Has(name))
        {
            return default;
        }

        KdocJson value = node.Child(name);
        // Any value that is not an object, such as the null written by WriteStyleLine, reads back
        // as a line explicitly set to null.
        if (!value.IsObject)
        {
            return StyleValue<TableLineStyle?>.Set(null);
        }

        // When width is missing from the object it falls back to 0.75, and dash falls back to
        // Solid. Color is taken as the JSON gives it.
        return StyleValue<TableLineStyle?>.Set(new TableLineStyle(
            value.Number("width", 0.75),
            value.Color("color"),
            value.Enum("dash", TableLineDash.Solid)));
    }

    /// <summary>Schreibt die Bloecke des Dokumentteils.</summary>
    private static void WriteDocumentExtras(Utf8JsonWriter writer, KdocDocumentPart part)
    {
        // The write order here matches the read order in ReadDocumentExtras. The extension hook
        // KdocDokumentErweiterungen.Schreibe is called at two fixed points, Normkennung and
        // Seitenanordnung, and the reader calls Lies at the same two points.
        WriteOptionalString(writer, "xmpMetadata", part.XmpMetadata);
        WriteOptionalString(writer, "pdfAPart", part.PdfAPart);
        WriteOptionalString(writer, "pdfAConformance", part.PdfAConformance);
        WriteOptionalString(writer, "pdfUaPart", part.PdfUaPart);
        KdocDokumentErweiterungen.Schreibe(writer, part, KdocDokumentStelle.Normkennung);
        // The resolution limits are compared against 300 and 450, the same fallbacks
        // ReadDocumentExtras passes for these keys.
        WriteIfNot(writer, "minimumImageDpi", part.MinimumImageDpi, 300);
        WriteIfNot(writer, "maximumImageDpi", part.MaximumImageDpi, 450);
        // Stream compression is written only when it is off. The reader falls back to true, so an
        // absent key means compression on.
        if (!part.CompressStreams)
        {
            writer.WriteBoolean("compressStreams", false);
        }
        WriteIfTrue(writer, "formFieldsNeedAppearances", part.FormFieldsNeedAppearances);
        // Calculation order is written as a plain array of field names, and only when the list has
        // entries.
        if (part.FieldCalculationOrder.Count > 0)
        {
            writer.WriteStartArray("fieldCalculationOrder");
            foreach (string name in part.FieldCalculationOrder)
            {
                writer.WriteStringValue(name);
            }
            writer.WriteEndArray();
        }
        WriteIfTrue(writer, "generateOutline", part.GenerateOutline);
        KdocDokumentErweiterungen.Schreibe(writer, part, KdocDokumentStelle.Seitenanordnung);

        // The "o" round-trip format with the invariant culture keeps the offset and full
        // precision, which the reader's RoundtripKind parse expects.
        if (part.Modified is { } modified)
        {
            writer.WriteString("modified", modified.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        }
        if (part.DefaultTabStops is { } defaultTabStops)
        {
            KdocStyleJson.WriteTabStops(writer, "defaultTabStops", defaultTabStops);
        }
        // conditionIdentifier is always written. iccComponents appears only when it has a value,
        // and the reader leaves it null when the key is absent.
        if (part.OutputIntentFull is { } intent)
        {
            writer.WriteStartObject("outputIntentFull");
            writer.WriteString("conditionIdentifier", intent.ConditionIdentifier);
            WriteOptionalString(writer, "condition", intent.Condition);
            WriteOptionalString(writer, "registryName", intent.RegistryName);
            WriteOptionalString(writer, "info", intent.Info);
            if (intent.IccComponents is { } components)
            {
                writer.WriteNumber("iccComponents", components);
            }
            WriteOptionalString(writer, "iccProfile", intent.IccProfile);
            WriteOptionalString(writer, "externalUrl", intent.ExternalUrl);
            WriteOptionalString(writer, "externalChecksum", intent.ExternalChecksum);
            WriteOptionalString(writer, "externalProfileName", intent.ExternalProfileName);
            writer.WriteEndObject();
        }
        // Kind, colorant name, unit and points are always written. lineWidth is compared with
        // 0.25, and overprint is written only when false, matching the reader's fallbacks of 0.25
        // and true.
        if (part.DieLines.Count > 0)
        {
            writer.WriteStartArray("dieLines");
            foreach (KdocDieLine line in part.DieLines)
            {
                writer.WriteStartObject();
                writer.WriteString("kind", line.Kind.ToString());
                writer.WriteString("colorantName", line.ColorantName);
                // An empty dash pattern is treated like a missing one and no key is written.
                // KdocStyleJson.WriteColor is reused here for every plain list of numbers.
                if (line.DashPattern is { Count: > 0 } dash)
                {
                    KdocStyleJson.WriteColor(writer, "dashPattern", dash);
                }
                writer.WriteString("unit", line.Unit.ToString());
                WriteIfNot(writer, "lineWidth", line.LineWidth, 0.25);
                if (!line.Overprint)
                {
                    writer.WriteBoolean("overprint", false);
                }
                if (line.PreviewCmyk is { Count: > 0 } preview)
                {
                    KdocStyleJson.WriteColor(writer, "previewCmyk", preview);
                }
                WriteOptionalString(writer, "layerName", line.LayerName);
                KdocStyleJson.WriteColor(writer, "points", line.Points);
                WriteIfTrue(writer, "close", line.Close);
                WriteIfTrue(writer, "rectangle", line.IsRectangle);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Each variable becomes an object holding its name and its value, produced by
        // deconstructing the collection's pairs.
        if (part.TextVariables.Count > 0)
        {
            writer.WriteStartArray("textVariables");
            foreach (var (name, value) in part.TextVariables)
            {
                writer.WriteStartObject();
                writer.WriteString("name", name);
                writer.WriteString("value", value);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // visible is always written, even when true, although the reader would also fall back to
        // true.
        if (part.TextConditions.Count > 0)
        {
            writer.WriteStartArray("textConditions");
            foreach (KdocTextCondition condition in part.TextConditions)
            {
                writer.WriteStartObject();
                writer.WriteString("name", condition.Name);
                writer.WriteBoolean("visible", condition.Visible);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // start and interval are compared with 1 and gutter with 8, the same fallbacks the reader
        // uses, so a default numbering writes an empty object.
        if (part.LineNumbering is { } numbering)
        {
            writer.WriteStartObject("lineNumbering");
            WriteIfNot(writer, "start", numbering.Start, 1);
            WriteIfNot(writer, "interval", numbering.Interval, 1);
            WriteIfTrue(writer, "restartEachPage", numbering.RestartEachPage);
            WriteIfNot(writer, "gutter", numbering.Gutter, 8.0);
            if (numbering.Style is { } numberingStyle)
            {
                KdocStyleJson.WriteTextStyle(writer, "style", numberingStyle);
            }
            writer.WriteEndObject();
        }
    }

    /// <summary>Liest die Bloecke des Dokumentteils.</summary>
    private static void ReadDocumentExtras(KdocJson node, KdocDocumentPart part)
    {
        // These four texts are assigned without presence checks and are set on every call.
        part.XmpMetadata = node.String("xmpMetadata");
        part.PdfAPart = node.String("pdfAPart");
        part.PdfAConformance = node.String("pdfAConformance");
        part.PdfUaPart = node.String("pdfUaPart");
        KdocDokumentErweiterungen.Lies(node, part, KdocDokumentStelle.Normkennung);
        // The fallbacks 300, 450 and true match the values the writer leaves out.
        part.MinimumImageDpi = node.Number("minimumImageDpi", 300);
        part.MaximumImageDpi = node.Number("maximumImageDpi", 450);
        part.CompressStreams = node.Boolean("compressStreams", true);
        part.FormFieldsNeedAppearances = node.Boolean("formFieldsNeedAppearances");
        // Entries are read through Capped, which is given the node, the items and the key. Null or
        // empty names are dropped instead of being added.
        foreach (KdocJson name in Capped(node, node.Items("fieldCalculationOrder"), "fieldCalculationOrder"))
        {
            string? value = ReadStringValue(name);
            if (value is { Length: > 0 })
            {
                part.FieldCalculationOrder.Add(value);
            }
        }
        part.GenerateOutline = node.Boolean("generateOutline");
        KdocDokumentErweiterungen.Lies(node, part, KdocDokumentStelle.Seitenanordnung);

        string? modifiedText = node.String("modified");
        // An empty or missing text leaves Modified unchanged without any error. Only a non-empty
        // text that fails to parse is reported.
        if (modifiedText is { Length: > 0 })
        {
            if (DateTimeOffset.TryParse(modifiedText, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset modified))
            {
                // RoundtripKind together with the invariant culture accepts the "o" form that
                // WriteDocumentExtras writes.
                part.Modified = modified;
            }
            else
            {
                // A parse failure is reported through node.Error on the "modified" key, and
                // Modified keeps its previous value.
                node.Error("modified", "Das Aenderungsdatum muss nach ISO 8601 geschrieben sein (z. B. 2026-09-19T12:30:00+02:00).");
            }
        }
        if (node.Has("defaultTabStops"))
        {
            part.DefaultTabStops = KdocStyleJson.ReadTabStops(node.Child("defaultTabStops"));
        }
        if (node.Has("outputIntentFull"))
        {
            KdocJson intent = node.Child("outputIntentFull");
            // A missing conditionIdentifier becomes an empty string because the writer always
            // writes that key. The other texts stay null when missing.
            part.OutputIntentFull = new KdocOutputIntent
            {
                ConditionIdentifier = intent.String("conditionIdentifier") ?? string.Empty,
                Condition = intent.String("condition"),
                RegistryName = intent.String("registryName"),
                Info = intent.String("info"),
                IccComponents = intent.Has("iccComponents") ? intent.Integer("iccComponents") : null,
                IccProfile = intent.String("iccProfile"),
                ExternalUrl = intent.String("externalUrl"),
                ExternalChecksum = intent.String("externalChecksum"),
                ExternalProfileName = intent.String("externalProfileName")
            };
        }
        // Die lines are appended to the existing list. The fallbacks mirror the writer: kind Cut,
        // unit Points, width 0.25, overprint true. Missing points become an empty array.
        foreach (KdocJson line in node.Items("dieLines"))
        {
            part.DieLines.Add(new KdocDieLine
            {
                Kind = line.Enum("kind", DieLineKind.Cut),
                ColorantName = line.String("colorantName") ?? string.Empty,
                DashPattern = line.Numbers("dashPattern"),
                Unit = line.Enum("unit", LengthUnit.Points),
                LineWidth = line.Number("lineWidth", 0.25),
                Overprint = line.Boolean("overprint", true),
                PreviewCmyk = line.Numbers("previewCmyk"),
                LayerName = line.String("layerName"),
                Points = line.Numbers("points") ?? [],
                Close = line.Boolean("close"),
                IsRectangle = line.Boolean("rectangle")
            });
        }
        foreach (KdocJson variable in node.Items("textVariables"))
        {
            string? name = variable.String("name");
            if (name is { Length: > 0 })
            {
                // The dictionary indexer is used, so a later entry with the same name replaces an
                // earlier one instead of throwing. Entries with an empty or missing name are
                // ignored.
                part.TextVariables[name] = variable.String("value") ?? string.Empty;
            }
        }
        foreach (KdocJson condition in node.Items("textConditions"))
        {
            string? name = condition.String("name");
            if (name is { Length: > 0 })
            {
                // visible falls back to true when missing, and entries without a name are skipped.
                part.TextConditions.Add(new KdocTextCondition(name, condition.Boolean("visible", true)));
            }
        }
        if (node.Has("lineNumbering"))
        {
            KdocJson numbering = node.Child("lineNumbering");
            // Style is read only when its key exists and otherwise stays null, matching the
            // writer, which writes it only when it is present.
            part.LineNumbering = new KdocLineNumbering
            {
                Start = numbering.Integer("start", 1),
                Interval = numbering.Integer("interval", 1),
                RestartEachPage = numbering.Boolean("restartEachPage"),
                Gutter = numbering.Number("gutter", 8),
                Style = numbering.Has("style") ? KdocStyleJson.ReadTextStyle(numbering.Child("style")) : null
            };
        }
    }

    /// <summary>Schreibt eine festgelegte Umrandungsform.</summary>
    private static void WriteClipShape(Utf8JsonWriter writer, string propertyName, ClipShape clip)
    {
        // The kind is written by enum name, the values are written rounded, and the percent flags
        // are written as a separate boolean array. Each flag belongs to the value at the same
        // position.
        writer.WriteStartObject(propertyName);
        writer.WriteString("kind", clip.Kind.ToString());
        writer.WriteStartArray("values");
        foreach (double value in clip.Values)
        {
            writer.WriteNumberValue(KdocStyleJson.Round(value));
        }
        writer.WriteEndArray();
        writer.WriteStartArray("percent");
        foreach (bool percent in clip.IsPercent)
        {
            writer.WriteBooleanValue(percent);
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>Liest eine festgelegte Umrandungsform.</summary>
    private static ClipShape ReadClipShape(KdocJson node)
    {
        // Values and percent flags are read into independent lists. Their lengths are not compared
        // here.
        List<double> values = [];
        foreach (KdocJson value in node.Items("values"))
        {
            values.Add(value.SelfNumber());
        }
        List<bool> percent = [];
        foreach (KdocJson item in node.Items("percent"))
        {
            percent.Add(item.SelfBoolean());
        }
        // A missing kind reads back as Inset.
        return new ClipShape(node.Enum("kind", ClipShapeKind.Inset), values, percent);
    }

    /// <summary>Schreibt die von den Boxen genutzten Eigenschaften, die noch nicht geschrieben werden.</summary>
    private static void WriteBoxExtras(Utf8JsonWriter writer, KdocBox box)
    {
        // The clip shape uses the shared kind/values/percent layout from WriteClipShape.
        if (box.ClipPathShape is { } clip)
        {
            WriteClipShape(writer, "clipPath", clip);
        }
        WriteIfTrue(writer, "clipOverflow", box.ClipOverflow);
        // Each size and radius is compared with 0, so unset box dimensions add no keys.
        WriteIfNot(writer, "cornerRadius", box.CornerRadius, 0);
        WriteInsets(writer, "cornerRadiiPoints", box.CornerRadiiPoints);
        WriteInsets(writer, "cornerRadiiPercent", box.CornerRadiiPercent);
        WriteIfNot(writer, "minWidth", box.MinWidth, 0);
        WriteIfNot(writer, "maxWidth", box.MaxWidth, 0);
        WriteIfNot(writer, "minHeight", box.MinHeight, 0);
        // The key is "boxHeight", not "height", and ReadBoxExtras reads it back into box.Height.
        WriteIfNot(writer, "boxHeight", box.Height, 0);
        WriteIfNot(writer, "maxHeight", box.MaxHeight, 0);
        WriteLine(writer, "outline", box.Outline);
        WriteIfNot(writer, "outlineOffset", box.OutlineOffset, 0);
        // All six coefficients are always written, rounded. The four percent terms are written
        // only when they are nonzero.
        if (box.Transform is { } transform)
        {
            writer.WriteStartObject("transform");
            writer.WriteNumber("a", KdocStyleJson.Round(transform.A));
            writer.WriteNumber("b", KdocStyleJson.Round(transform.B));
            writer.WriteNumber("c", KdocStyleJson.Round(transform.C));
            writer.WriteNumber("d", KdocStyleJson.Round(transform.D));
            writer.WriteNumber("e", KdocStyleJson.Round(transform.E));
            writer.WriteNumber("f", KdocStyleJson.Round(transform.F));
            WriteIfNot(writer, "percentE", transform.PercentE, 0);
            WriteIfNot(writer, "percentF", transform.PercentF, 0);
            WriteIfNot(writer, "percentHeightE", transform.PercentHeightE, 0);
            WriteIfNot(writer, "percentWidthF", transform.PercentWidthF, 0);
            writer.WriteEndObject();
        }
        // The origin is written only when it differs from the center, 0.5/0.5. Then both
        // coordinates are written. For example, an origin of (0, 0.5) writes x 0 and y 0.5.
        if (box.TransformOriginX != 0.5 || box.TransformOriginY != 0.5)
        {
            writer.WriteStartObject("transformOrigin");
            writer.WriteNumber("x", KdocStyleJson.Round(box.TransformOriginX));
            writer.WriteNumber("y", KdocStyleJson.Round(box.TransformOriginY));
            writer.WriteEndObject();
        }
    }

    /// <summary>Liest die von den Boxen genutzten zusaetzlichen Eigenschaften.</summary>
    private static KdocBox ReadBoxExtras(KdocJson node, KdocBox box)
    {
        // ClipPathShape is replaced only when clipPath exists. The scalar properties below are
        // assigned on every call.
        if (node.Has("clipPath"))
        {
            box.ClipPathShape = ReadClipShape(node.Child("clipPath"));
        }
        box.ClipOverflow = node.Boolean("clipOverflow");
        box.CornerRadius = node.Number("cornerRadius");
        box.CornerRadiiPoints = node.Numbers("cornerRadiiPoints");
        box.CornerRadiiPercent = node.Numbers("cornerRadiiPercent");
        box.MinWidth = node.Number("minWidth");
        box.MaxWidth = node.Number("maxWidth");
        box.MinHeight = node.Number("minHeight");
        box.Height = node.Number("boxHeight");
        box.MaxHeight = node.Number("maxHeight");
        // The outline is read from the child without a presence check and is assigned on every
        // call.
        box.Outline = ReadLine(node.Child("outline"));
        box.OutlineOffset = node.Number("outlineOffset");
        if (node.Has("transform"))
        {
            KdocJson transform = node.Child("transform");
            // a and d fall back to 1 while the other coefficients are read without a given
            // fallback. A transform object holding only e 10 therefore keeps a and d at 1 and
            // moves by 10.
            box.Transform = new BoxTransform(
                transform.Number("a", 1),
                transform.Number("b"),
                transform.Number("c"),
                transform.Number("d", 1),
                transform.Number("e"),
                transform.Number("f"))
            {
                PercentE = transform.Number("percentE"),
                PercentF = transform.Number("percentF"),
                PercentHeightE = transform.Number("percentHeightE"),
                PercentWidthF = transform.Number("percentWidthF")
            };
        }
        if (node.Has("transformOrigin"))
        {
            KdocJson origin = node.Child("transformOrigin");
            // Each origin coordinate falls back to 0.5 on its own, matching the center that
            // WriteBoxExtras leaves out.
            box.TransformOriginX = origin.Number("x", 0.5);
            box.TransformOriginY = origin.Number("y", 0.5);
        }
        // The same box instance is returned after it has been filled in, so the call can be used
        // inline.
        return box;
    }

    /// <summary>
    /// Schreibt die Arbeitsmappen-Angaben eines Tabellendokuments: die Blaetter,
    /// ihren Zustand und die benannten Bereiche. Die zugehoerige Flaeche wird
    /// nicht geschrieben: Sie ergibt sich beim Erzeugen des Tabellendokuments.
    /// </summary>
    private static void WriteXlsxDocument(Utf8JsonWriter writer, KdocDocumentPart part)
    {
        // No "xlsxWorkbook" key is written when the workbook is null or IsEmpty.
        if (part.XlsxWorkbook is not { } workbook || workbook.IsEmpty)
        {
            return;
        }
        writer.WriteStartObject("xlsxWorkbook");
        // Sheets are written through WriteXlsxSheet, one object per sheet, and only when there are
        // any.
        if (workbook.Sheets.Count > 0)
        {
            writer.WriteStartArray("sheets");
            foreach (XlsxSheetInfo sheet in workbook.Sheets)
            {
                WriteXlsxSheet(writer, sheet);
            }
            writer.WriteEndArray();
        }
        // Each defined name is written as a name and reference pair, and only when the list has
        // entries.
        if (workbook.DefinedNames.Count > 0)
        {
            writer.WriteStartArray("definedNames");
            foreach (XlsxDefinedNameInfo definedName in workbook.DefinedNames)
            {
                writer.WriteStartObject();
                writer.WriteString("name", definedName.Name);
                writer.WriteString("reference", definedName.Reference);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

}
