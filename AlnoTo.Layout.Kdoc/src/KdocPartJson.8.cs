/*
 * Converts parts of a layout document between object form and JSON: it reads the document header
 * from a KdocJson node, and it writes and reads box geometry and an XLSX workbook description
 * through a Utf8JsonWriter. The writers leave out values that equal their defaults (zero, false,
 * null or empty strings, empty collections), and the readers supply those same defaults when a key
 * is missing, so a value left out on writing comes back unchanged on reading. Reading fills
 * objects the caller passes in, so absent keys either reset a field to its default or leave it as
 * it was, depending on whether the code guards with Has. Nested objects are written as named JSON
 * objects and lists as arrays, in a fixed key order.
 */
using System.Globalization;
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

public static partial class KdocPartJson
{
    // === Dokumentkopf =================================================

    private static void ReadDocument(KdocJson json, KdocDocumentPart part)
    {
        // json.String can yield null (other reads below fall back with ?? string.Empty), so these
        // four properties end up null when their keys are absent.
        part.XmpMetadata = json.String(KdocJsonKeys.XmpMetadata);
        part.PdfAPart = json.String(KdocJsonKeys.PdfAPart);
        part.PdfAConformance = json.String(KdocJsonKeys.PdfAConformance);
        part.PdfUaPart = json.String(KdocJsonKeys.PdfUaPart);
        // The extension hook runs at this point in the sequence, after the conformance strings and
        // before the image limits. It runs again further down with a different KdocDokumentStelle
        // value, so moving either call changes which fields are already filled when it runs.
        KdocDokumentErweiterungen.Lies(json, part, KdocDokumentStelle.Normkennung);
        // Used only when the key is missing: a document without image limits gets 300 as minimum
        // and 450 as maximum.
        part.MinimumImageDpi = json.Number(KdocJsonKeys.MinimumImageDpi, 300);
        part.MaximumImageDpi = json.Number(KdocJsonKeys.MaximumImageDpi, 450);
        // Compression is the one header flag here that defaults to true, so a missing key means
        // compressed streams, while the outline and appearance flags default to false.
        part.CompressStreams = json.Boolean(KdocJsonKeys.CompressStreams, true);
        part.FormFieldsNeedAppearances =
            json.Boolean(KdocJsonKeys.FormFieldsNeedAppearances, false);
        // The items pass through Capped together with their key. Names are appended to the
        // existing list, so entries already present stay in front; duplicates are kept in input
        // order, and null or empty names are skipped.
        foreach (var nameItem in Capped(json, json.Items(KdocJsonKeys.FieldCalculationOrder),
                     KdocJsonKeys.FieldCalculationOrder))
        {
            var name = ReadStringValue(nameItem);
            if (name != null && name.Length > 0)
            {
                part.FieldCalculationOrder.Add(name);
            }
        }
        part.GenerateOutline = json.Boolean(KdocJsonKeys.GenerateOutline, false);
        KdocDokumentErweiterungen.Lies(json, part, KdocDokumentStelle.Seitenanordnung);
        // A missing or empty timestamp leaves part.Modified as it was; only non-empty text is
        // parsed.
        var modifiedText = json.String(KdocJsonKeys.Modified);
        if (modifiedText != null && modifiedText.Length > 0)
        {
            // InvariantCulture keeps parsing independent of the machine's locale, and
            // RoundtripKind keeps the offset or UTC marker given in the text instead of converting
            // to local time.
            if (DateTimeOffset.TryParse(modifiedText, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var modified))
            {
                part.Modified = modified;
            }
            else
            {
                // A bad timestamp is reported against the key and reading goes on; part.Modified
                // keeps its previous value.
                json.Error(KdocJsonKeys.Modified,
                    "'{0}' ist kein ISO-8601-Zeitpunkt.");
            }
        }
        // Tab stops are replaced only when the key exists; otherwise any tab stops already on the
        // part survive.
        if (json.Has(KdocJsonKeys.DefaultTabStops))
        {
            part.DefaultTabStops = KdocStyleJson.ReadTabStops(json.Child(KdocJsonKeys.DefaultTabStops));
        }

        // Only ConditionIdentifier falls back to an empty string; the other strings may stay null.
        if (json.Has(KdocJsonKeys.OutputIntentFull))
        {
            var intent = json.Child(KdocJsonKeys.OutputIntentFull);
            // IccComponents is null when the key is absent, which separates "not given" from an
            // explicit number; the default of 0 is only used by Integer when the key is there.
            part.OutputIntentFull = new KdocOutputIntent
            {
                ConditionIdentifier = intent.String(KdocJsonKeys.ConditionIdentifier) ?? string.Empty,
                Condition = intent.String(KdocJsonKeys.Condition),
                RegistryName = intent.String(KdocJsonKeys.RegistryName),
                Info = intent.String(KdocJsonKeys.Info),
                IccComponents =
                    intent.Has(KdocJsonKeys.IccComponents) ? intent.Integer(KdocJsonKeys.IccComponents, 0) : null,
                IccProfile = intent.String(KdocJsonKeys.IccProfile),
                ExternalUrl = intent.String(KdocJsonKeys.ExternalUrl),
                ExternalChecksum = intent.String(KdocJsonKeys.ExternalChecksum),
                ExternalProfileName = intent.String(KdocJsonKeys.ExternalProfileName),
            };
        }

        // Each item appends one die line, and unlike the calculation order these items are not
        // passed through Capped. Points falls back to an empty array so later code never sees null
        // there, while DashPattern and PreviewCmyk can stay null. Missing keys give kind
        // StanzLinie, unit Mm, width 0.25 and overprint on.
        foreach (var lineItem in json.Items(KdocJsonKeys.DieLines))
        {
            part.DieLines.Add(new KdocDieLine
            {
                Kind = lineItem.Enum(KdocJsonKeys.M, DieLineKind.StanzLinie),
                ColorantName =
                    lineItem.String(KdocJsonKeys.ColorantName) ?? string.Empty,
                DashPattern = lineItem.Numbers(KdocJsonKeys.DashPattern),
                Unit = lineItem.Enum(KdocJsonKeys.Unit, LengthUnit.Mm),
                LineWidth = lineItem.Number(KdocJsonKeys.LineWidth, 0.25),
                Overprint = lineItem.Boolean(KdocJsonKeys.Overprint, true),
                PreviewCmyk = lineItem.Numbers(KdocJsonKeys.PreviewCmyk),
                LayerName = lineItem.String(KdocJsonKeys.LayerName),
                Points = lineItem.Numbers(KdocJsonKeys.Points) ?? Array.Empty<double>(),
                Close = lineItem.Boolean(KdocJsonKeys.Close, false),
                IsRectangle = lineItem.Boolean(KdocJsonKeys.IsRectangle, false),
            });
        }

        // Variables go into a keyed collection through the indexer, so a repeated name overwrites
        // the earlier one: two items both named "x" leave only the second value. Items without a
        // name are dropped, and a missing value becomes an empty string.
        foreach (var variableItem in json.Items(KdocJsonKeys.TextVariables))
        {
            var name = variableItem.String(KdocJsonKeys.Name);
            if (name != null && name.Length > 0)
            {
                part.TextVariables[name] = variableItem.String(KdocJsonKeys.Value) ?? string.Empty;
            }
        }

        // Conditions are appended as a list, so repeated names are all kept; a condition without
        // an Active key counts as active.
        foreach (var conditionItem in json.Items(KdocJsonKeys.TextConditions))
        {
            var name = conditionItem.String(KdocJsonKeys.Name);
            if (name != null && name.Length > 0)
            {
                part.TextConditions.Add(new KdocTextCondition(
                    name, conditionItem.Boolean(KdocJsonKeys.Active, true)));
            }
        }

        // Line numbering exists only when its key is present. Missing inner keys give start 1,
        // interval 1 and gutter 8; the style stays null unless given.
        if (json.Has(KdocJsonKeys.LineNumbering))
        {
            var ln = json.Child(KdocJsonKeys.LineNumbering);
            part.LineNumbering = new KdocLineNumbering
            {
                Start = ln.Integer(KdocJsonKeys.Start, 1),
                Interval = ln.Integer(KdocJsonKeys.Interval, 1),
                RestartEachPage = ln.Boolean(KdocJsonKeys.RestartEachPage, false),
                Gutter = ln.Number(KdocJsonKeys.Gutter, 8),
                Style = ln.Has(KdocJsonKeys.Style)
                    ? KdocStyleJson.ReadTextStyle(ln.Child(KdocJsonKeys.Style))
                    : null,
            };
        }
    }

    // === Boxen ========================================================

    private static void WriteBox(Utf8JsonWriter writer, KdocBox box)
    {
        // Mirror of ReadBox: each value is written only when it differs from the default ReadBox
        // falls back to, so reading the output restores the same box.
        var shape = box.ClipPathShape;
        if (shape != null)
        {
            WriteClipShape(writer, KdocJsonKeys.ClipPathShape, shape);
        }
        WriteIfTrue(writer, KdocJsonKeys.ClipOverflow, box.ClipOverflow);
        // A zero radius writes nothing; ReadBox then reads the missing key as 0 again.
        WriteIfNot(writer, KdocJsonKeys.CornerRadius, box.CornerRadius, 0);
        WritePairs(writer, KdocJsonKeys.CornerRadiiPoints, box.CornerRadiiPoints);
        WritePairs(writer, KdocJsonKeys.CornerRadiiPercent, box.CornerRadiiPercent);
        WriteIfNot(writer, KdocJsonKeys.MinimumWidth, box.MinWidth, 0);
        WriteIfNot(writer, KdocJsonKeys.MaximumWidth, box.MaxWidth, 0);
        WriteIfNot(writer, KdocJsonKeys.MinimumHeight, box.MinHeight, 0);
        WriteIfNot(writer, KdocJsonKeys.HeightAttr, box.Height, 0);
        WriteIfNot(writer, KdocJsonKeys.MaximumHeight, box.MaxHeight, 0);
        // WriteOutline is called without a null check of its own, so deciding whether anything is
        // written is left to that helper.
        WriteOutline(writer, KdocJsonKeys.Outline, box.Outline);
        WriteIfNot(writer, KdocJsonKeys.OutlineOffset, box.OutlineOffset, 0);
        // All six matrix coefficients are always written once a transform exists, rounded through
        // KdocStyleJson.Round, so the reader's identity defaults only matter for JSON written by
        // hand. The four percent terms appear only when non-zero.
        if (box.Transform is { } t)
        {
            writer.WriteStartObject(KdocJsonKeys.Transform);
            writer.WriteNumber(KdocJsonKeys.TransformA, KdocStyleJson.Round(t.A));
            writer.WriteNumber(KdocJsonKeys.TransformB, KdocStyleJson.Round(t.B));
            writer.WriteNumber(KdocJsonKeys.TransformC, KdocStyleJson.Round(t.C));
            writer.WriteNumber(KdocJsonKeys.TransformD, KdocStyleJson.Round(t.D));
            writer.WriteNumber(KdocJsonKeys.TransformE, KdocStyleJson.Round(t.E));
            writer.WriteNumber(KdocJsonKeys.TransformF, KdocStyleJson.Round(t.F));
            WriteIfNot(writer, KdocJsonKeys.TransformPercentE, t.PercentE, 0);
            WriteIfNot(writer, KdocJsonKeys.TransformPercentF, t.PercentF, 0);
            WriteIfNot(writer, KdocJsonKeys.TransformPercentHeightE, t.PercentHeightE, 0);
            WriteIfNot(writer, KdocJsonKeys.TransformPercentWidthF, t.PercentWidthF, 0);
            writer.WriteEndObject();
        }
        // The origin is omitted only when both coordinates are 0.5; if one differs, both are
        // written. For example X = 0.5 and Y = 0 writes both numbers.
        if (box.TransformOriginX != 0.5 || box.TransformOriginY != 0.5)
        {
            writer.WriteStartObject(KdocJsonKeys.TransformOrigin);
            writer.WriteNumber(KdocJsonKeys.X, KdocStyleJson.Round(box.TransformOriginX));
            writer.WriteNumber(KdocJsonKeys.Y, KdocStyleJson.Round(box.TransformOriginY));
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// The kind is written as its enum name, and ReadClipShape parses it back with Enum. Values and
    /// flags are two parallel arrays written in collection order.
    /// </summary>
    private static void WriteClipShape(Utf8JsonWriter writer, string key, ClipShape shape)
    {
        writer.WriteStartObject(key);
        writer.WriteString(KdocJsonKeys.M, shape.Kind.ToString());
        writer.WriteStartArray(KdocJsonKeys.Values);
        foreach (var value in shape.Values)
        {
            writer.WriteNumberValue(KdocStyleJson.Round(value));
        }
        writer.WriteEndArray();
        writer.WriteStartArray(KdocJsonKeys.IsPercent);
        foreach (var flag in shape.IsPercent)
        {
            writer.WriteBooleanValue(flag);
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Both lists are read independently, each in the order of its JSON array, and handed to the
    /// constructor as they are; a missing kind becomes Rect.
    /// </summary>
    private static ClipShape ReadClipShape(KdocJson json)
    {
        var values = new List<double>();
        foreach (var item in json.Items(KdocJsonKeys.Values))
        {
            values.Add(item.SelfNumber());
        }
        var isPercent = new List<bool>();
        foreach (var item in json.Items(KdocJsonKeys.IsPercent))
        {
            isPercent.Add(item.SelfBoolean());
        }
        return new ClipShape(
            json.Enum(KdocJsonKeys.M, ClipShapeKind.Rect), values, isPercent);
    }

    /// <summary>
    /// Fills and returns the box that was passed in rather than a new one. Fields read without a
    /// Has check are reset to their defaults when the key is absent, while the clip shape,
    /// transform and origin keep their previous values in that case.
    /// </summary>
    private static KdocBox ReadBox(KdocJson json, KdocBox box)
    {
        if (json.Has(KdocJsonKeys.ClipPathShape))
        {
            box.ClipPathShape = ReadClipShape(json.Child(KdocJsonKeys.ClipPathShape));
        }
        box.ClipOverflow = json.Boolean(KdocJsonKeys.ClipOverflow, false);
        box.CornerRadius = json.Number(KdocJsonKeys.CornerRadius, 0);
        box.CornerRadiiPoints = json.Numbers(KdocJsonKeys.CornerRadiiPoints);
        box.CornerRadiiPercent = json.Numbers(KdocJsonKeys.CornerRadiiPercent);
        box.MinWidth = json.Number(KdocJsonKeys.MinimumWidth, 0);
        box.MaxWidth = json.Number(KdocJsonKeys.MaximumWidth, 0);
        box.MinHeight = json.Number(KdocJsonKeys.MinimumHeight, 0);
        box.Height = json.Number(KdocJsonKeys.HeightAttr, 0);
        box.MaxHeight = json.Number(KdocJsonKeys.MaximumHeight, 0);
        // ReadOutline is called whether or not the key exists, so it decides what a missing
        // outline turns into.
        box.Outline = ReadOutline(json.Child(KdocJsonKeys.Outline));
        box.OutlineOffset = json.Number(KdocJsonKeys.OutlineOffset, 0);
        if (json.Has(KdocJsonKeys.Transform))
        {
            var t = json.Child(KdocJsonKeys.Transform);
            box.Transform = new BoxTransform(
                t.Number(KdocJsonKeys.TransformA, 1),
                t.Number(KdocJsonKeys.TransformB, 0),
                t.Number(KdocJsonKeys.TransformC, 0),
                t.Number(KdocJsonKeys.TransformD, 1),
                t.Number(KdocJsonKeys.TransformE, 0),
                t.Number(KdocJsonKeys.TransformF, 0))
            {
                PercentE = t.Number(KdocJsonKeys.TransformPercentE, 0),
                PercentF = t.Number(KdocJsonKeys.TransformPercentF, 0),
                PercentHeightE = t.Number(KdocJsonKeys.TransformPercentHeightE, 0),
                PercentWidthF = t.Number(KdocJsonKeys.TransformPercentWidthF, 0),
            };
        }
        // The origin is only touched when the key exists; inside it each coordinate that is
        // missing falls back to 0.5, matching what WriteBox leaves out.
        if (json.Has(KdocJsonKeys.TransformOrigin))
        {
            var origin = json.Child(KdocJsonKeys.TransformOrigin);
            box.TransformOriginX = origin.Number(KdocJsonKeys.X, 0.5);
            box.TransformOriginY = origin.Number(KdocJsonKeys.Y, 0.5);
        }
        return box;
    }

    // === XLSX-Arbeitsmappe im Dokumentkopf ============================

    private static void WriteWorkbook(Utf8JsonWriter writer, KdocDocumentPart part)
    {
        // Null and empty workbooks write no key at all, and ReadWorkbook turns an empty result
        // back into null, so both cases round-trip to the same state.
        var workbook = part.XlsxWorkbook;
        if (workbook == null || workbook.IsEmpty)
        {
            return;
        }
        writer.WriteStartObject(KdocJsonKeys.XlsxWorkbook);
        // The sheet and defined-name arrays appear only when they hold entries; ReadWorkbook skips
        // whatever is missing.
        if (workbook.Sheets.Count > 0)
        {
            writer.WriteStartArray(KdocJsonKeys.Sheets);
            foreach (var sheet in workbook.Sheets)
            {
                WriteSheet(writer, sheet);
            }
            writer.WriteEndArray();
        }
        if (workbook.DefinedNames.Count > 0)
        {
            writer.WriteStartArray(KdocJsonKeys.DefinedNames);
            foreach (var definedName in workbook.DefinedNames)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocJsonKeys.Name, definedName.Name);
                writer.WriteString(KdocJsonKeys.Reference, definedName.Reference);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes one sheet as a JSON object. Only the name is unconditional; every other entry is left
    /// out when it is zero, false, null, empty or an empty collection. Keys come out in this fixed
    /// order, which is not grouped by topic, so readers must look them up by key.
    /// </summary>
    private static void WriteSheet(Utf8JsonWriter writer, XlsxSheetInfo sheet)
    {
        writer.WriteStartObject();
        writer.WriteString(KdocJsonKeys.Name, sheet.Name);
        // Only positive counts are written; zero and negative values both produce no key.
        if (sheet.FrozenRows > 0)
        {
            writer.WriteNumber(KdocJsonKeys.FrozenRows, sheet.FrozenRows);
        }
        if (sheet.FrozenColumns > 0)
        {
            writer.WriteNumber(KdocJsonKeys.FrozenColumns, sheet.FrozenColumns);
        }
        // Null and empty ranges are treated alike and omitted.
        var autoFilter = sheet.AutoFilterRange;
        if (autoFilter != null && autoFilter.Length > 0)
        {
            writer.WriteString(KdocJsonKeys.AutoFilter, autoFilter);
        }
        if (sheet.Cells.Count > 0)
        {
            writer.WriteStartArray(KdocJsonKeys.Cells);
            foreach (var cell in sheet.Cells)
            {
                WriteCell(writer, cell);
            }
            writer.WriteEndArray();
        }
        if (sheet.Images.Count > 0)
        {
            // Each image records its source path and the cell it is anchored to.
            writer.WriteStartArray(KdocJsonKeys.Images);
            foreach (var image in sheet.Images)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocJsonKeys.SourcePath, image.SourcePath);
                writer.WriteNumber(KdocJsonKeys.AnchorRow, image.AnchorRow);
                writer.WriteNumber(KdocJsonKeys.AnchorColumn, image.AnchorColumn);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        var evenHeader = sheet.EvenHeader;
        if (evenHeader != null && evenHeader.Length > 0)
        {
            writer.WriteString(KdocJsonKeys.EvenHeader, sheet.EvenHeader);
        }
        var evenFooter = sheet.EvenFooter;
        if (evenFooter != null && evenFooter.Length > 0)
        {
            writer.WriteString(KdocJsonKeys.EvenFooter, sheet.EvenFooter);
        }
        var firstHeader = sheet.FirstHeader;
        if (firstHeader != null && firstHeader.Length > 0)
        {
            writer.WriteString(KdocJsonKeys.FirstHeader, sheet.FirstHeader);
        }
        var firstFooter = sheet.FirstFooter;
        if (firstFooter != null && firstFooter.Length > 0)
        {
            writer.WriteString(KdocJsonKeys.FirstFooter, sheet.FirstFooter);
        }
        if (sheet.DifferentOddEven)
        {
            writer.WriteBoolean(KdocJsonKeys.DifferentOddEven, true);
        }
        if (sheet.DifferentFirst)
        {
            writer.WriteBoolean(KdocJsonKeys.DifferentFirst, true);
        }
        // Entries are sorted by key with ordinal comparison so the output does not depend on the
        // dictionary's enumeration order: keys "b" and "a" always come out as "a" then "b". The
        // dictionary keys become JSON property names directly.
        var protection = sheet.Protection;
        if (protection != null && protection.Count > 0)
        {
            writer.WriteStartObject(KdocJsonKeys.Protection);
            foreach (var (key, value) in sheet.Protection.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                writer.WriteString(key, value);
            }
            writer.WriteEndObject();
        }
        // Pivot targets reuse the AnchorRow and AnchorColumn keys that images and cells use. The
        // value-field array is always written, even when empty, while the field lists go through
        // WriteStrings.
        if (sheet.PivotTables.Count > 0)
        {
            writer.WriteStartArray(KdocJsonKeys.Pivots);
            foreach (var pivot in sheet.PivotTables)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocJsonKeys.SourceSheet, pivot.SourceSheet);
                writer.WriteString(KdocJsonKeys.SourceRange, pivot.SourceRange);
                writer.WriteNumber(KdocJsonKeys.AnchorRow, pivot.TargetRow);
                writer.WriteNumber(KdocJsonKeys.AnchorColumn, pivot.TargetColumn);
                WriteStrings(writer, KdocJsonKeys.RowFields, pivot.RowFields);
                WriteStrings(writer, KdocJsonKeys.ColumnFields, pivot.ColumnFields);
                writer.WriteStartArray(KdocJsonKeys.ValueFields);
                foreach (var data in pivot.DataFields)
                {
                    writer.WriteStartObject();
                    writer.WriteString(KdocJsonKeys.Field, data.FieldName);
                    writer.WriteString(KdocJsonKeys.Aggregation, data.Aggregation);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (sheet.Charts.Count > 0)
        {
            writer.WriteStartArray(KdocJsonKeys.Charts);
            foreach (var chart in sheet.Charts)
            {
                writer.WriteStartObject();
                // Type and the values array are always written, even when there are no values;
                // categories appear only when present.
                writer.WriteString(KdocJsonKeys.Type, chart.Type);
                var seriesName = chart.SeriesName;
                if (seriesName != null && seriesName.Length > 0)
                {
                    writer.WriteString(KdocJsonKeys.SeriesName, chart.SeriesName);
                }
                writer.WriteStartArray(KdocJsonKeys.Values);
                foreach (var number in chart.Values)
                {
                    writer.WriteNumberValue(number);
                }
                writer.WriteEndArray();
                if (chart.Categories.Count > 0)
                {
                    writer.WriteStartArray(KdocJsonKeys.Categories);
                    foreach (var text in chart.Categories)
                    {
                        writer.WriteStringValue(text);
                    }
                    writer.WriteEndArray();
                }
                // The series list is written only for more than one effective series. With exactly
                // one, the chart-level name and values above carry the data, so one series gives
                // no list and two give a list with both.
                if (chart.EffectiveSeries.Count > 1)
                {
                    writer.WriteStartArray(KdocJsonKeys.SeriesList);
                    foreach (var serie in chart.EffectiveSeries)
                    {
                        writer.WriteStartObject();
                        var serieName = serie.Name;
                        if (serieName != null && serieName.Length > 0)
                        {
                            writer.WriteString(KdocJsonKeys.Name, serie.Name);
                        }
                        writer.WriteStartArray(KdocJsonKeys.Values);
                        foreach (var number in serie.Values)
                        {
                            writer.WriteNumberValue(number);
                        }
                        writer.WriteEndArray();
                        var serieNameRef = serie.NameRef;
                        if (serieNameRef != null && serieNameRef.Length > 0)
                        {
                            writer.WriteString(KdocJsonKeys.NameRef, serie.NameRef);
                        }
                        var serieValuesRef = serie.ValuesRef;
                        if (serieValuesRef != null && serieValuesRef.Length > 0)
                        {
                            writer.WriteString(KdocJsonKeys.ValuesRef, serie.ValuesRef);
                        }
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                // Chart-level references follow the series list and, like every string here, are
                // omitted when null or empty.
                var nameRef = chart.NameRef;
                if (nameRef != null && nameRef.Length > 0)
                {
                    writer.WriteString(KdocJsonKeys.NameRef, chart.NameRef);
                }
                var valuesRef = chart.ValuesRef;
                if (valuesRef != null && valuesRef.Length > 0)
                {
                    writer.WriteString(KdocJsonKeys.ValuesRef, chart.ValuesRef);
                }
                var categoriesRef = chart.CategoriesRef;
                if (categoriesRef != null && categoriesRef.Length > 0)
                {
                    writer.WriteString(KdocJsonKeys.CategoriesRef, chart.CategoriesRef);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Column widths and row heights go through WriteNumbers.
        WriteNumbers(writer, KdocJsonKeys.ColumnWidths, sheet.ColumnWidths);
        WriteNumbers(writer, KdocJsonKeys.RowHeights, sheet.RowHeights);
        if (sheet.Protected)
        {
            writer.WriteBoolean(KdocJsonKeys.ProtectedSheet, true);
        }
        var oddHeader = sheet.OddHeader;
        if (oddHeader != null && oddHeader.Length > 0)
        {
            writer.WriteString(KdocJsonKeys.OddHeader, sheet.OddHeader);
        }
        var oddFooter = sheet.OddFooter;
        if (oddFooter != null && oddFooter.Length > 0)
        {
            writer.WriteString(KdocJsonKeys.OddFooter, sheet.OddFooter);
        }
        // Each merged range is written as its two corner coordinates, row and column for each
        // corner.
        if (sheet.MergedRanges.Count > 0)
        {
            writer.WriteStartArray(KdocJsonKeys.Merges);
            foreach (var merge in sheet.MergedRanges)
            {
                writer.WriteStartObject();
                writer.WriteNumber(KdocJsonKeys.Row1, merge.Row1);
                writer.WriteNumber(KdocJsonKeys.Column1, merge.Column1);
                writer.WriteNumber(KdocJsonKeys.Row2, merge.Row2);
                writer.WriteNumber(KdocJsonKeys.Column2, merge.Column2);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Type and comparison are written as enum names; options appear only when present, and
        // each formula only when WriteOptionalString writes it.
        if (sheet.Validations.Count > 0)
        {
            writer.WriteStartArray(KdocJsonKeys.Validations);
            foreach (var validation in sheet.Validations)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocJsonKeys.SqRef, validation.SqRef);
                writer.WriteString(KdocJsonKeys.M, validation.ValidationType.ToString());
                writer.WriteString(KdocJsonKeys.Compare, validation.Compare.ToString());
                if (validation.Options.Count > 0)
                {
                    writer.WriteStartArray(KdocJsonKeys.Options);
                    foreach (var text in validation.Options)
                    {
                        writer.WriteStringValue(text);
                    }
                    writer.WriteEndArray();
                }
                WriteOptionalString(writer, KdocJsonKeys.Formula1, validation.Formula1);
                WriteOptionalString(writer, KdocJsonKeys.Formula2, validation.Formula2);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Utf8JsonWriter throws on NaN or infinity when writing a number, and each rule value here
        // reaches the writer as the result of Endlich. Value2 is written only when it has a value.
        if (sheet.ConditionalRules.Count > 0)
        {
            writer.WriteStartArray(KdocJsonKeys.ConditionalRules);
            foreach (var rule in sheet.ConditionalRules)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocJsonKeys.SqRef, rule.SqRef);
                writer.WriteString(KdocJsonKeys.Compare, rule.Compare.ToString());
                writer.WriteNumber(KdocJsonKeys.Value, Endlich(rule.Value));
                if (rule.Value2 is { } value2)
                {
                    writer.WriteNumber(KdocJsonKeys.Value2, Endlich(value2));
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Min and max colours are always written; the middle colour is optional.
        if (sheet.ColorScaleRules.Count > 0)
        {
            writer.WriteStartArray(KdocJsonKeys.ColorScaleRules);
            foreach (var rule in sheet.ColorScaleRules)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocJsonKeys.SqRef, rule.SqRef);
                writer.WriteString(KdocJsonKeys.Min, rule.MinHex);
                writer.WriteString(KdocJsonKeys.Max, rule.MaxHex);
                WriteOptionalString(writer, KdocJsonKeys.Mid, rule.MidHex);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Each data bar rule carries its range and one colour.
        if (sheet.DataBarRules.Count > 0)
        {
            writer.WriteStartArray(KdocJsonKeys.DataBarRules);
            foreach (var rule in sheet.DataBarRules)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocJsonKeys.SqRef, rule.SqRef);
                writer.WriteString(KdocJsonKeys.Color, rule.ColorHex);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Each icon set rule carries its range and the name of the icon set.
        if (sheet.IconSetRules.Count > 0)
        {
            writer.WriteStartArray(KdocJsonKeys.IconSetRules);
            foreach (var rule in sheet.IconSetRules)
            {
                writer.WriteStartObject();
                writer.WriteString(KdocJsonKeys.SqRef, rule.SqRef);
                writer.WriteString(KdocJsonKeys.IconSetName, rule.IconSetName);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Position, value and type are always written; the formula, format, colours and borders are
    /// optional, and bold appears only when true.
    /// </summary>
    private static void WriteCell(Utf8JsonWriter writer, XlsxCellInfo cell)
    {
        writer.WriteStartObject();
        writer.WriteNumber(KdocJsonKeys.AnchorRow, cell.Row);
        writer.WriteNumber(KdocJsonKeys.AnchorColumn, cell.Column);
        writer.WriteString(KdocJsonKeys.Value, cell.Value);
        writer.WriteString(KdocJsonKeys.Type, cell.Type.ToString());
        WriteOptionalString(writer, KdocJsonKeys.Formula, cell.Formula);
        WriteOptionalString(writer, KdocJsonKeys.NumberFormat, cell.NumberFormat);
        if (cell.Bold)
        {
            writer.WriteBoolean(KdocJsonKeys.Bold, true);
        }
        WriteOptionalString(writer, KdocJsonKeys.Background, cell.BackgroundHex);
        WriteOptionalString(writer, KdocJsonKeys.TextColor, cell.TextColorHex);
        WriteBorder(writer, KdocJsonKeys.BorderLeft, cell.BorderLeft);
        WriteBorder(writer, KdocJsonKeys.BorderRight, cell.BorderRight);
        WriteBorder(writer, KdocJsonKeys.BorderTop, cell.BorderTop);
        WriteBorder(writer, KdocJsonKeys.BorderBottom, cell.BorderBottom);
        // Distribute is treated as "not set" here: any other alignment is written as its enum
        // name, while Distribute produces no key.
        if (cell.HorizontalAlign != XlsxAlignInfo.Distribute)
        {
            writer.WriteString(KdocJsonKeys.Align, cell.HorizontalAlign.ToString());
        }
        if (cell.VerticalAlign != XlsxAlignInfo.Distribute)
        {
            writer.WriteString(KdocJsonKeys.VerticalAlign, cell.VerticalAlign.ToString());
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// A null border writes nothing, so only the sides that exist show up in the cell object.
    /// </summary>
    private static void WriteBorder(Utf8JsonWriter writer, string key, XlsxBorderInfo? border)
    {
        if (border == null)
        {
            return;
        }
        writer.WriteStartObject(key);
        writer.WriteString(KdocJsonKeys.Style, border.Style.ToString());
        WriteOptionalString(writer, KdocJsonKeys.Color, border.ColorHex);
        writer.WriteEndObject();
    }

    /// <summary>
    /// A missing workbook key leaves part.XlsxWorkbook as it was. Otherwise a new workbook replaces
    /// it, and each sheet is read by ReadSheet from the items CappedItems yields.
    /// </summary>
    private static void ReadWorkbook(KdocJson json, KdocDocumentPart part)
    {
        if (!json.Has(KdocJsonKeys.XlsxWorkbook))
        {
            return;
        }
        var node = json.Child(KdocJsonKeys.XlsxWorkbook);
        var workbook = new XlsxWorkbookInfo();
        foreach (var sheetItem in CappedItems(node, KdocJsonKeys.Sheets))
        {
            workbook.Sheets.Add(ReadSheet(sheetItem));
        }
        foreach (var nameItem in CappedItems(node, KdocJsonKeys.DefinedNames))
        {
            var name = nameItem.String(KdocJsonKeys.Name);
            var reference = nameItem.String(KdocJsonKeys.Reference);
            // A defined name is kept only when both its name and its reference are non-empty; an
            // item missing either is dropped.
            if (name != null && name.Length > 0 && reference != null && reference.Length > 0)
            {
                workbook.DefinedNames.Add(new XlsxDefinedNameInfo(name, reference));
            }
        }
        // An empty result is stored as null, matching WriteWorkbook, which writes nothing for null
        // or empty workbooks.
        part.XlsxWorkbook = workbook.IsEmpty ? null : workbook;
    }
}
