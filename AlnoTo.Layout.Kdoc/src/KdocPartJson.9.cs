/*
 * Turns KDoc parts to and from JSON. One side reads a spreadsheet sheet description from a
 * KdocJson node into an XlsxSheetInfo, reporting bad values on the node and falling back to
 * defaults instead of throwing. The other side writes the document, styles, masters and page parts
 * as indented JSON strings. Each writer opens its own MemoryStream and Utf8JsonWriter with the
 * shared WriterOptions and emits properties in a fixed order. Many optional properties are written
 * only when they differ from their default, so a part with default settings produces short output.
 * Small helpers pair up: WriteSizes with ReadSizes, and WriteStrings for string arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AlnoTo.Fonts;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Serializes and reads KDoc content parts.
/// </summary>
public static partial class KdocPartJson
{
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Builds the sheet in one pass: scalar settings first, then cells, images, pivots and charts,
    /// then sizes, headers, protection, merges, validations and the four rule kinds. Problems are
    /// recorded on the offending node and reading continues, so one bad entry never stops the rest
    /// of the sheet.
    /// </summary>
    private static XlsxSheetInfo ReadXlsxSheetContent(KdocJson node)
    {
        // Frozen counts are cast to int, which truncates (2.9 becomes 2), and negatives are
        // clamped to 0, so -3 frozen rows reads as 0. A missing name becomes an empty string.
        XlsxSheetInfo sheet = new(node.String(KdocJsonName.Name) ?? string.Empty)
        {
            FrozenRows = Math.Max(0, (int)node.Number(KdocJsonName.FrozenRows)),
            FrozenColumns = Math.Max(0, (int)node.Number(KdocJsonName.FrozenColumns)),
            AutoFilterRange = node.String(KdocJsonName.AutoFilter)
        };
        foreach (KdocJson cell in EnumerateChildren(node, KdocJsonName.Cells))
        {
            int row = (int)cell.Number(KdocJsonName.Row);
            int column = (int)cell.Number(KdocJsonName.Column);
            // Cell coordinates are 1-based; a cell at row 0 or column -1 is reported through Error
            // and left out of the sheet, while the remaining cells are still read.
            if (row < 1 || column < 1)
            {
                cell.Error(KdocProblemMessages.InvalidXlsxCell());
                continue;
            }

            // A missing type keeps Text and a missing alignment keeps Inherit, both through
            // LiesAufzaehlung. Each border is null unless its property is present. The value text
            // defaults to an empty string, while formula and formats may stay null.
            sheet.Cells.Add(new XlsxCellInfo(row, column, cell.String(KdocJsonName.Value) ?? string.Empty, KdocPartJson.LiesAufzaehlung(cell, KdocJsonName.Type, XlsxCellTypeInfo.Text))
            {
                Formula = cell.String(KdocJsonName.Formula),
                NumberFormat = cell.String(KdocJsonName.NumberFormatType),
                Bold = cell.Boolean(KdocJsonName.Bold),
                BackgroundHex = cell.String(KdocJsonName.BackgroundHex),
                TextColorHex = cell.String(KdocJsonName.TextColorHex),
                BorderLeft = KdocPartJson.ReadBorder(cell, KdocJsonName.BorderLeft),
                BorderRight = KdocPartJson.ReadBorder(cell, KdocJsonName.BorderRight),
                BorderTop = KdocPartJson.ReadBorder(cell, KdocJsonName.BorderTop),
                BorderBottom = KdocPartJson.ReadBorder(cell, KdocJsonName.BorderBottom),
                HorizontalAlign = KdocPartJson.LiesAufzaehlung(cell, KdocJsonName.HorizontalAlign, XlsxAlignInfo.Inherit),
                VerticalAlign = KdocPartJson.LiesAufzaehlung(cell, KdocJsonName.VerticalAlign, XlsxAlignInfo.Inherit)
            });
        }
        foreach (KdocJson image in EnumerateChildren(node, KdocJsonName.Images))
        {
            // Images are created with empty byte memory and only the source path; their row and
            // column are cast straight to int, without the range check applied to cells.
            sheet.Images.Add(new XlsxImageInfo(default(ReadOnlyMemory<byte>), (int)image.Number(KdocJsonName.Row), (int)image.Number(KdocJsonName.Column))
            {
                SourcePath = image.String(KdocJsonName.Source) ?? string.Empty
            });
        }
        foreach (KdocJson pivot in EnumerateChildren(node, KdocJsonName.PivotTables))
        {
            List<XlsxPivotDataFieldInfo> dataFields = [];
            foreach (KdocJson field in EnumerateChildren(pivot, KdocJsonName.DataFields))
            {
                // The aggregation stays text: when it is missing, the member name of
                // XlsxPivotAggregateFunction.Sum is stored, so the value is not parsed into the
                // enum here.
                dataFields.Add(new XlsxPivotDataFieldInfo(field.String(KdocJsonName.Field) ?? string.Empty, field.String(KdocJsonName.Aggregation) ?? nameof(XlsxPivotAggregateFunction.Sum)));
            }

            // Row and Column are read with 1 passed as the second argument of Number, the same
            // form the merge corners use below, unlike the cell coordinates above.
            sheet.PivotTables.Add(new XlsxPivotInfo(pivot.String(KdocJsonName.PivotName) ?? string.Empty, pivot.String(KdocJsonName.SourceRange) ?? string.Empty, pivot.Strings(KdocJsonName.RowFields), pivot.Strings(KdocJsonName.ColumnFields), dataFields, (int)pivot.Number(KdocJsonName.Row, 1), (int)pivot.Number(KdocJsonName.Column, 1)));
        }
        foreach (KdocJson chart in EnumerateChildren(node, KdocJsonName.Charts))
        {
            List<XlsxChartSeriesInfo> series = [];
            foreach (KdocJson item in EnumerateChildren(chart, KdocJsonName.Series))
            {
                series.Add(new XlsxChartSeriesInfo(item.String(KdocJsonName.Name), item.Numbers(KdocJsonName.Values) ?? [], item.String(KdocJsonName.Stroke), item.String(KdocJsonName.Fill)));
            }

            // The chart kind also stays text, falling back to the name of XlsxChartKind.Line. A
            // chart without series gets null for Series, not an empty list, and missing values
            // become an empty array.
            sheet.Charts.Add(new XlsxChartInfo(chart.String(KdocJsonName.Type) ?? nameof(XlsxChartKind.Line), chart.String(KdocJsonName.ChartTitle), chart.Numbers(KdocJsonName.Values) ?? [], chart.Strings(KdocJsonName.Labels), chart.String(KdocJsonName.Stroke), chart.String(KdocJsonName.Fill), chart.String(KdocJsonName.DataRange))
            {
                Series = series.Count > 0 ? series : null
            });
        }

        // Column widths and row heights go into the sheet's existing dictionaries, so entries are
        // added to whatever they already hold.
        ReadSizes(node, KdocJsonName.ColumnWidths, sheet.ColumnWidths);
        ReadSizes(node, KdocJsonName.RowHeights, sheet.RowHeights);
        sheet.Protected = node.Boolean(KdocJsonName.SheetProtected);
        sheet.OddHeader = node.String(KdocJsonName.OddHeader);
        sheet.OddFooter = node.String(KdocJsonName.OddFooter);
        sheet.EvenHeader = node.String(KdocJsonName.EvenHeader);
        sheet.EvenFooter = node.String(KdocJsonName.EvenFooter);
        sheet.FirstHeader = node.String(KdocJsonName.FirstHeader);
        sheet.FirstFooter = node.String(KdocJsonName.FirstFooter);
        sheet.DifferentOddEven = node.Boolean(KdocJsonName.DifferentOddEven);
        sheet.DifferentFirst = node.Boolean(KdocJsonName.DifferentFirst);
        // Null when the protection object has no string properties, which keeps an empty
        // protection block from becoming an empty dictionary.
        sheet.Protection = ReadProtection(node);
        foreach (KdocJson merge in EnumerateChildren(node, KdocJsonName.Merges))
        {
            // Each merge corner is cast to int as given; first and last positions are not
            // reordered or compared.
            sheet.MergedRanges.Add(new XlsxMergeInfo((int)merge.Number(KdocJsonName.FirstRow, 1), (int)merge.Number(KdocJsonName.FirstColumn, 1), (int)merge.Number(KdocJsonName.LastRow, 1), (int)merge.Number(KdocJsonName.LastColumn, 1)));
        }

        foreach (KdocJson validation in EnumerateChildren(node, KdocJsonName.Validations))
        {
            sheet.Validations.Add(new XlsxValidationInfo(validation.String(KdocJsonName.Range) ?? string.Empty, validation.Strings(KdocJsonName.ListValues), KdocPartJson.LiesAufzaehlung(validation, KdocJsonName.ValidationType, XlsxValidationTypeInfo.List), KdocPartJson.LiesAufzaehlung(validation, KdocJsonName.Operator, XlsxCompareInfo.Between), validation.String(KdocJsonName.Message), validation.String(KdocJsonName.ErrorText)));
        }
        foreach (KdocJson rule in EnumerateChildren(node, KdocJsonName.ConditionalFormats))
        {
            // The second value is read only when the property exists, so a rule with just Value
            // gets null as its second bound. Both values pass through Endlich.
            sheet.ConditionalRules.Add(new XlsxConditionalInfo(rule.String(KdocJsonName.Range) ?? string.Empty, KdocPartJson.LiesAufzaehlung(rule, KdocJsonName.Operator, XlsxCompareInfo.GreaterThan), Endlich(rule.Number(KdocJsonName.Value)), rule.Has(KdocJsonName.SecondValue) ? Endlich(rule.Number(KdocJsonName.SecondValue)) : null));
        }
        foreach (KdocJson rule in EnumerateChildren(node, KdocJsonName.ColorScales))
        {
            // Missing minimum and maximum colours fall back to the White and Green names; the
            // midpoint stays null when absent.
            sheet.ColorScaleRules.Add(new XlsxColorScaleInfo(rule.String(KdocJsonName.Range) ?? string.Empty, rule.String(KdocJsonName.Minimum) ?? KdocValueNames.White, rule.String(KdocJsonName.Maximum) ?? KdocValueNames.Green, rule.String(KdocJsonName.Midpoint)));
        }
        foreach (KdocJson rule in EnumerateChildren(node, KdocJsonName.DataBars))
        {
            sheet.DataBarRules.Add(new XlsxDataBarInfo(rule.String(KdocJsonName.Range) ?? string.Empty, rule.String(KdocJsonName.Color) ?? KdocValueNames.Blue));
        }
        foreach (KdocJson rule in EnumerateChildren(node, KdocJsonName.IconSets))
        {
            sheet.IconSetRules.Add(new XlsxIconSetInfo(rule.String(KdocJsonName.Range) ?? string.Empty, rule.String(KdocJsonName.IconSetType) ?? KdocValueNames.ThreeTrafficLights));
        }
        return sheet;
    }

    /// <summary>
    /// Returns null when the property is missing, so an absent border and a border with style None
    /// remain different after reading.
    /// </summary>
    private static XlsxBorderInfo? ReadBorder(KdocJson node, string name)
    {
        if (!node.Has(name))
        {
            return null;
        }

        KdocJson border = node.Child(name);
        return new XlsxBorderInfo(KdocPartJson.LiesAufzaehlung(border, KdocJsonName.Style, XlsxBorderStyleInfo.None), border.String(KdocJsonName.Color));
    }

    // Reads an enum value stored as text. A missing property — or an empty string — keeps the
    // supplied default, whereas an unrecognised spelling is recorded as a problem instead of
    // being silently ignored.
    public static TEnum LiesAufzaehlung<TEnum>(KdocJson node, string name, TEnum vorgabe) where TEnum : struct, Enum
    {
        string? text = node.String(name);
        if (text is null or { Length: 0 })
        {
            return vorgabe;
        }

        // Enum.TryParse also accepts numeric text and comma-joined names, and IsDefined then
        // rejects values that match no single member: "7" on a three-member enum fails. With
        // ignoreCase false, "bold" does not match a member named Bold.
        if (Enum.TryParse(text, ignoreCase: false, out TEnum value) && Enum.IsDefined(value))
        {
            return value;
        }

        // The message is formatted with the invariant culture from the bad text, the enum type
        // name and the default, and it is attached to the property name rather than to the whole
        // node.
        node.Error(name, string.Format(CultureInfo.InvariantCulture, KdocProblemMessages.InvalidEnumValue(), text, typeof(TEnum).Name, vorgabe));
        return vorgabe;
    }

    /// <summary>
    /// An iterator: nothing is read from the node until the caller's foreach starts, and each child
    /// is handed over as Children yields it.
    /// </summary>
    private static IEnumerable<KdocJson> EnumerateChildren(KdocJson node, string name)
    {
        foreach (KdocJson child in node.Children(name))
        {
            yield return child;
        }
    }

    /// <summary>
    /// Writes nothing for an empty dictionary, so the property is left out entirely. Entries are
    /// sorted by key, so {5: 20, 2: 12} is written as index 2 and then index 5, giving the same
    /// output whatever order the entries were inserted in.
    /// </summary>
    private static void WriteSizes(Utf8JsonWriter writer, string name, IDictionary<int, double> values)
    {
        if (values.Count == 0)
        {
            return;
        }

        writer.WriteStartArray(name);
        foreach ((int position, double size) in values.OrderBy(pair => pair.Key))
        {
            writer.WriteStartObject();
            writer.WriteNumber(KdocJsonName.Index, position);
            writer.WriteNumber(KdocJsonName.Value, size);
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Counterpart of WriteSizes, reading the same Index and Value names. Entries with a position
    /// or size of 0 or less are dropped without a problem report, and a repeated index overwrites
    /// the earlier one: indexes 3, 3 with sizes 10, 14 leave 14.
    /// </summary>
    private static void ReadSizes(KdocJson node, string name, IDictionary<int, double> target)
    {
        foreach (KdocJson child in EnumerateChildren(node, name))
        {
            int position = (int)child.Number(KdocJsonName.Index);
            double size = child.Number(KdocJsonName.Value);
            if (position > 0 && size > 0)
            {
                target[position] = size;
            }
        }
    }

    /// <summary>
    /// An empty list omits the property; otherwise the strings are written in list order.
    /// </summary>
    private static void WriteStrings(Utf8JsonWriter writer, string name, IReadOnlyList<string> values)
    {
        if (values.Count == 0)
        {
            return;
        }

        writer.WriteStartArray(name);
        foreach (string value in values)
        {
            writer.WriteStringValue(value);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Copies the string properties into an ordinal, case-sensitive dictionary, so "Sheet" and
    /// "sheet" remain separate keys; a repeated key keeps its last value.
    /// </summary>
    private static IDictionary<string, string>? ReadProtection(KdocJson node)
    {
        List<KeyValuePair<string, string>> properties = node.StringProperties(KdocJsonName.Protection);
        if (properties.Count == 0)
        {
            return null;
        }

        Dictionary<string, string> protection = new(StringComparer.Ordinal);
        foreach ((string key, string value) in properties)
        {
            protection[key] = value;
        }

        return protection;
    }

    // Reads a numeric array that must hold exactly four entries; fewer or more is a problem and
    // the fallback is returned in its place. A missing array yields the fallback too.
    internal static IReadOnlyList<double> ReadFourNumbers(KdocJson node, string name, double[] fallback)
    {
        IReadOnlyList<double>? values = node.Numbers(name);
        if (values is null)
        {
            return fallback;
        }

        if (values.Count != 4)
        {
            node.Error(name, KdocProblemMessages.InvalidBlockNumbers());
            return fallback;
        }

        return values;
    }

    /// <summary>
    /// Every number is rounded through KdocStyleJson.Round before writing. The shadow opacity is
    /// stored under the plain Opacity name, and the stop list goes through WriteNumberList between
    /// the fill opacity and the shadow values.
    /// </summary>
    internal static void WriteFillSettings(Utf8JsonWriter writer, double opacity, double fillOpacity, IReadOnlyList<double> fillOpacityStops, double shadowOpacity, double shadowBlur)
    {
        writer.WriteNumber(KdocJsonName.ObjectOpacity, KdocStyleJson.Round(opacity));
        writer.WriteNumber(KdocJsonName.FillOpacity, KdocStyleJson.Round(fillOpacity));
        WriteNumberList(writer, KdocJsonName.FillOpacityStops, fillOpacityStops);
        writer.WriteNumber(KdocJsonName.Opacity, KdocStyleJson.Round(shadowOpacity));
        writer.WriteNumber(KdocJsonName.ShadowBlur, KdocStyleJson.Round(shadowBlur));
    }

    private static readonly string[] Labels =
    [
        KdocJsonName.Text,
        KdocJsonName.Content,
        KdocJsonName.ParagraphStyle,
        KdocJsonName.CharacterStyle,
        KdocJsonName.Alignment,
        KdocJsonName.Padding,
        KdocJsonName.VerticalAlignment,
        KdocJsonName.Overflow,
        KdocJsonName.AutoFit,
        KdocJsonName.LineSpacing,
        KdocJsonName.Indent,
        KdocJsonName.TabStops,
        KdocJsonName.Direction,
        KdocJsonName.Columns,
        KdocJsonName.ColumnGap,
        KdocJsonName.Inset,
        KdocJsonName.Baseline,
        KdocJsonName.Wrap,
        KdocJsonName.Chain
    ];

    /// <summary>
    /// Writes the document-level part. Metadata comes first, then navigation, viewer and print
    /// settings, fonts, original parts, blocks, stories and shapes, layers, flow regions, page map
    /// and endnotes, with the page list last. Most sections are skipped when empty or at their
    /// default value.
    /// </summary>
    public static string WriteDocumentPartJson(KdocDocumentPart part)
    {
        using System.IO.MemoryStream stream = new();
        // The writer sits in its own using block so that disposing it flushes buffered output into
        // the stream before ToArray below; reading the stream inside the block could return
        // incomplete JSON.
        using (Utf8JsonWriter writer = new(stream, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteNumber(KdocJsonName.FormatVersion, part.FormatVersion);
            WriteOptionalString(writer, KdocJsonName.Title, part.Title);
            WriteOptionalString(writer, KdocJsonName.Author, part.Author);
            WriteOptionalString(writer, KdocJsonName.Subject, part.Subject);
            WriteOptionalString(writer, KdocJsonName.Creator, part.Creator);
            WriteOptionalString(writer, KdocJsonName.Keywords, part.Keywords);
            // Written only when true; a false flag produces no property at all.
            if (part.IncludeXmpMetadata)
            {
                writer.WriteBoolean(KdocJsonName.XmpMetadata, true);
            }

            // Trapped is tri-state: null leaves the property out, while false is written
            // explicitly.
            if (part.Trapped is bool trapped)
            {
                writer.WriteBoolean(KdocJsonName.Trapped, trapped);
            }
            if (part.Outline.Count > 0)
            {
                writer.WriteStartArray(KdocJsonName.Outline);
                foreach (KdocOutlineItem item in part.Outline)
                {
                    KdocPartJson.WriteOutlineItemJson(writer, item);
                }

                writer.WriteEndArray();
            }
            if (part.PageLabels.Count > 0)
            {
                writer.WriteStartArray(KdocJsonName.PageLabels);
                foreach (KdocPageLabel label in part.PageLabels)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber(KdocJsonName.Page, label.Page);
                    writer.WriteString(KdocJsonName.Style, label.Style.ToString());
                    WriteOptionalString(writer, KdocJsonName.Prefix, label.Prefix);
                    // A start number of 1 is left out, so only labels that restart at another
                    // number carry the property.
                    if (label.StartNumber != 1)
                    {
                        writer.WriteNumber(KdocJsonName.StartNumber, label.StartNumber);
                    }

                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }
            // Called at three places with different KdocDokumentStelle values, so whatever it
            // writes lands at that fixed point among the surrounding properties.
            KdocDokumentErweiterungen.Schreibe(writer, part, KdocDokumentStelle.Anzeigemodus);
            if (part.OpenAction is KdocOpenAction open)
            {
                writer.WriteStartObject(KdocJsonName.OpenAction);
                writer.WriteNumber(KdocJsonName.Page, open.Page);
                writer.WriteNumber(KdocJsonName.X, KdocStyleJson.Round(open.X));
                writer.WriteNumber(KdocJsonName.Y, KdocStyleJson.Round(open.Y));
                writer.WriteEndObject();
            }
            WriteOptionalString(writer, KdocJsonName.TaggingLanguage, part.TaggingLanguage);
            KdocDokumentErweiterungen.Schreibe(writer, part, KdocDokumentStelle.Betrachter);
            // A rotation of 0 is omitted here, whereas a page's own rotation is written whenever
            // it is set, even when it is 0.
            if (part.DefaultPageRotation != 0)
            {
                writer.WriteNumber(KdocJsonName.DefaultPageRotation, part.DefaultPageRotation);
            }
            WriteMarginCore(writer, KdocJsonName.DefaultBleed, part.DefaultBleed);
            WriteMarginCore(writer, KdocJsonName.DefaultPasteboard, part.DefaultPasteboard);
            // Null and empty language strings are both skipped; hyphenation on or off is written
            // only when it has been set.
            if (part.HyphenationLanguage is { Length: > 0 } language)
            {
                writer.WriteString(KdocJsonName.HyphenationLanguage, language);
            }

            if (part.HyphenationEnabled is bool hyphenate)
            {
                writer.WriteBoolean(KdocJsonName.Hyphenate, hyphenate);
            }
            if (part.EditorPasteboardMargin > 0)
            {
                writer.WriteNumber(KdocJsonName.EditorMargin, part.EditorPasteboardMargin);
            }
            WriteOptionalString(writer, KdocJsonName.DefaultMasterPage, part.DefaultMasterPage);
            WriteOptionalString(writer, KdocJsonName.OutputConditionIdentifier, part.OutputIntentCondition);
            if (part.MasterData.Count > 0)
            {
                writer.WriteStartArray(KdocJsonName.MasterData);
                // Master data is sorted by key with ordinal comparison, so the same dictionary
                // always serializes in the same order regardless of insertion order.
                foreach ((string key, string value) in part.MasterData.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
                {
                    writer.WriteStartObject();
                    writer.WriteString(KdocJsonName.Key, key);
                    writer.WriteString(KdocJsonName.Value, value);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }
            if (part.Watermark is KdocWatermark watermark)
            {
                writer.WriteStartObject(KdocJsonName.Watermark);
                writer.WriteString(KdocJsonName.Text, watermark.Text);
                writer.WriteNumber(KdocJsonName.FontSize, watermark.FontSize);
                writer.WriteNumber(KdocJsonName.Opacity, watermark.Opacity);
                writer.WriteNumber(KdocJsonName.Rotation, watermark.RotationDegrees);
                writer.WriteNumber(KdocJsonName.Gray, watermark.Gray);
                writer.WriteEndObject();
            }
            if (part.PrintMarks is KdocPrintMarks printMarks)
            {
                writer.WriteStartObject(KdocJsonName.PrintMarks);
                writer.WriteBoolean(KdocJsonName.CropMarks, printMarks.CropMarks);
                writer.WriteBoolean(KdocJsonName.RegistrationMarks, printMarks.RegistrationMarks);
                writer.WriteBoolean(KdocJsonName.ColorBar, printMarks.ColorBar);
                writer.WriteBoolean(KdocJsonName.PageInformation, printMarks.PageInformation);
                writer.WriteEndObject();
            }
            WriteOptionalString(writer, KdocJsonName.EmbeddedFormFieldFont, part.EmbeddedFormFieldFont);
            if (part.FormFieldFont is StandardFont formFieldFont)
            {
                writer.WriteString(KdocJsonName.FormFieldFont, formFieldFont.ToString());
            }
            if (part.EmbeddedFonts.Count > 0)
            {
                writer.WriteStartArray(KdocJsonName.EmbeddedFonts);
                foreach (KdocEmbeddedFont font in part.EmbeddedFonts)
                {
                    writer.WriteStartObject();
                    writer.WriteString(KdocJsonName.Name, font.Name);
                    writer.WriteString(KdocJsonName.Source, font.Source);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }
            // The format string is written only alongside a non-empty list of original parts, so
            // it never appears on its own.
            if (part.OriginalParts.Count > 0)
            {
                writer.WriteString(KdocJsonName.OriginalPartsFormat, part.OriginalPartsFormat);
                writer.WriteStartArray(KdocJsonName.OriginalParts);
                foreach (string content in part.OriginalParts)
                {
                    writer.WriteStringValue(content);
                }

                writer.WriteEndArray();
            }
            // Blocks, stories and shapes each go through their own writer at this point; their
            // position in the output follows this call order.
            KdocPartJson.WriteBlocksJson(writer, part);
            KdocPartJson.WriteStoriesJson(writer, part);
            KdocPartJson.WriteShapesJson(writer, part);
            KdocDokumentErweiterungen.Schreibe(writer, part, KdocDokumentStelle.Noten);
            if (part.Layers.Count > 0)
            {
                writer.WriteStartArray(KdocJsonName.Layers);
                foreach (KdocLayer layer in part.Layers)
                {
                    writer.WriteStartObject();
                    writer.WriteString(KdocJsonName.Name, layer.Name);
                    // Visible is always written, while Printable appears only when false and
                    // Locked only when true, so a default layer carries just its name and
                    // visibility.
                    writer.WriteBoolean(KdocJsonName.Visible, layer.Visible);
                    if (!layer.Printable)
                    {
                        writer.WriteBoolean(KdocJsonName.Printable, false);
                    }
                    if (layer.Locked)
                    {
                        writer.WriteBoolean(KdocJsonName.Locked, true);
                    }
                    WriteOptionalString(writer, KdocJsonName.Parent, layer.ParentName);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }
            if (part.FlowRegions.Count > 0)
            {
                writer.WriteStartArray(KdocJsonName.FlowRegions);
                foreach (KdocFlowRegion region in part.FlowRegions)
                {
                    writer.WriteStartObject();
                    KdocPartJson.WritePageSize(writer, KdocJsonName.Size, region.PageSize);
                    writer.WriteNumber(KdocJsonName.X, KdocStyleJson.Round(region.X));
                    writer.WriteNumber(KdocJsonName.Y, KdocStyleJson.Round(region.Y));
                    writer.WriteNumber(KdocJsonName.Width, KdocStyleJson.Round(region.Width));
                    writer.WriteNumber(KdocJsonName.Height, KdocStyleJson.Round(region.Height));
                    // Zero spacing is omitted. The column count, gutter and fill mode are written
                    // together only for more than one column, so a single-column region carries
                    // none of the three.
                    if (region.Spacing != 0)
                    {
                        writer.WriteNumber(KdocJsonName.Spacing, KdocStyleJson.Round(region.Spacing));
                    }
                    if (region.MirrorOnEvenPages)
                    {
                        writer.WriteBoolean(KdocJsonName.MirrorOnEvenPages, true);
                    }
                    if (region.InsertBeforePage is int insertBefore)
                    {
                        writer.WriteNumber(KdocJsonName.InsertBeforePage, insertBefore);
                    }
                    if (region.PageFootnotes)
                    {
                        writer.WriteBoolean(KdocJsonName.PageFootnotes, true);
                    }
                    if (region.ColumnCount > 1)
                    {
                        writer.WriteNumber(KdocJsonName.Columns, region.ColumnCount);
                        writer.WriteNumber(KdocJsonName.Gutter, KdocStyleJson.Round(region.Gutter));
                        writer.WriteString(KdocJsonName.ColumnFill, region.Fill.ToString());
                    }
                    // The objects array is written even when the region holds no objects, and each
                    // object is wrapped in its own JSON object around WriteObjectCore.
                    writer.WriteStartArray(KdocJsonName.Objects);
                    foreach (KdocObject item in region.Objects)
                    {
                        writer.WriteStartObject();
                        KdocPartJson.WriteObjectCore(writer, item);
                        writer.WriteEndObject();
                    }

                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }
            KdocPartJson.WritePageMap(writer, part);
            KdocPartJson.WriteEndnotes(writer, part);
            // The page list is always written, even when empty, and it closes the root object.
            writer.WriteStartArray(KdocJsonName.Pages);
            foreach (string page in part.Pages)
            {
                writer.WriteStringValue(page);
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // The stream holds UTF-8 bytes, so decoding them as UTF-8 gives the returned JSON text.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Writes the base style, then the paragraph and character style arrays, which are always
    /// present even when empty, then the colours.
    /// </summary>
    public static string WriteStylesPartJson(KdocStylesPart part)
    {
        using System.IO.MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream, WriterOptions))
        {
            writer.WriteStartObject();
            KdocStyleJson.WriteTextStyle(writer, KdocJsonName.BaseStyle, part.BaseStyle);
            writer.WriteStartArray(KdocJsonName.ParagraphStyles);
            foreach (KdocNamedParagraphStyle named in part.ParagraphStyles)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocJsonName.Name, named.Name);
                // BasedOn and NextStyle are written only when set; character styles have no
                // next-style property.
                if (named.Style.BasedOn is string basedOn)
                {
                    writer.WriteString(KdocJsonName.BasedOn, basedOn);
                }
                if (named.Style.NextStyle is string next)
                {
                    writer.WriteString(KdocJsonName.NextStyle, next);
                }

                KdocStyleJson.WriteParagraphProperties(writer, named.Style);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteStartArray(KdocJsonName.CharacterStyles);
            foreach (KdocNamedCharacterStyle named in part.CharacterStyles)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocJsonName.Name, named.Name);
                if (named.Style.BasedOn is string basedOn)
                {
                    writer.WriteString(KdocJsonName.BasedOn, basedOn);
                }

                KdocStyleJson.WriteCharacterProperties(writer, named.Style);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            KdocPartJson.WriteColors(writer, part);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Writes every master page with its name and size, a spread flag only when true, an optional
    /// base master and an items array that is always present. Each item places its name beside the
    /// object properties from WriteObjectCore.
    /// </summary>
    public static string WriteMastersPartJson(KdocMastersPart part)
    {
        using System.IO.MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteStartArray(KdocJsonName.MasterPages);
            foreach (KdocMasterPage master in part.MasterPages)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocJsonName.Name, master.Name);
                KdocPartJson.WritePageSize(writer, KdocJsonName.Size, master.Size);
                if (master.Spread)
                {
                    writer.WriteBoolean(KdocJsonName.Spread, true);
                }
                if (master.BasedOn is { } basedOn)
                {
                    writer.WriteString(KdocJsonName.BasedOn, basedOn);
                }

                writer.WriteStartArray(KdocJsonName.Items);
                foreach (KdocMasterItem item in master.Items)
                {
                    writer.WriteStartObject();
                    writer.WriteString(KdocJsonName.Name, item.Name);
                    KdocPartJson.WriteObjectCore(writer, item.Object);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Writes one page part: size and optional page settings, guides, page map, blocks, shapes,
    /// master overrides, objects and endnotes, in that order.
    /// </summary>
    public static string WritePagePartJson(KdocPage part)
    {
        using System.IO.MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream, WriterOptions))
        {
            writer.WriteStartObject();
            KdocPartJson.WritePageSize(writer, KdocJsonName.Size, part.Size);
            if (part.Spread)
            {
                writer.WriteBoolean(KdocJsonName.Spread, true);
            }
            // Rotation is nullable: any value that has been set is written, including 0, and only
            // null leaves it out.
            if (part.Rotation is int rotation)
            {
                writer.WriteNumber(KdocJsonName.Rotation, rotation);
            }
            WriteMarginCore(writer, KdocJsonName.Bleed, part.Bleed);
            WriteMarginCore(writer, KdocJsonName.Pasteboard, part.Pasteboard);
            WriteOptionalString(writer, KdocJsonName.MasterPage, part.MasterPage);
            if (part.HiddenMasterItems.Count > 0)
            {
                writer.WriteStartArray(KdocJsonName.HiddenMasterItems);
                foreach (string hidden in part.HiddenMasterItems)
                {
                    writer.WriteStringValue(hidden);
                }

                writer.WriteEndArray();
            }
            if (part.Guides.Count > 0)
            {
                writer.WriteStartArray(KdocJsonName.Guides);
                foreach (KdocGuide guide in part.Guides)
                {
                    writer.WriteStartObject();
                    writer.WriteString(KdocJsonName.Orientation, guide.Orientation.ToString());
                    writer.WriteNumber(KdocJsonName.Position, guide.Position);
                    KdocPartJson.WriteOptionalString(writer, KdocJsonName.Name, guide.Name);
                    if (guide.Liquid)
                    {
                        writer.WriteBoolean(KdocJsonName.Liquid, true);
                    }

                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }
            KdocPartJson.WritePageMap(writer, part);
            KdocPartJson.WriteBlocksJson(writer, part);
            KdocPartJson.WriteShapesJson(writer, part);
            // Overrides use the same layout as master items, so each entry holds the item name
            // together with the replacement object's properties.
            if (part.MasterItemOverrides.Count > 0)
            {
                writer.WriteStartArray(KdocJsonName.MasterOverrides);
                foreach (KdocMasterItem item in part.MasterItemOverrides)
                {
                    writer.WriteStartObject();
                    writer.WriteString(KdocJsonName.Name, item.Name);
                    KdocPartJson.WriteObjectCore(writer, item.Object);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }
            // Always written, even for a page without objects, so readers find an objects array on
            // every page part.
            writer.WriteStartArray(KdocJsonName.Objects);
            foreach (KdocObject item in part.Objects)
            {
                writer.WriteStartObject();
                KdocPartJson.WriteObjectCore(writer, item);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            KdocPartJson.WriteEndnotes(writer, part);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
