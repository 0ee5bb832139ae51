/*
 * Converts table, list, run, anchor, line-end, gradient, colour-space and image-fill data between
 * KdocJson input and Utf8JsonWriter output. Most writers add properties to an object the caller
 * has already opened. They leave out any value that equals its default, so each reader must fall
 * back to that same default for a round trip to hold. Readers report bad input through Error on
 * the offending node and then continue with a fallback value or a null result. Nested objects
 * recurse through WriteObject and ReadObject, and reading carries a depth count that stops at
 * twelve levels.
 */
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

public static partial class KdocPartJson
{
    /// <summary>
    /// Returns null when the node is absent or JSON null, so callers can pass a child node without
    /// checking it first. A present node with no fields still yields a space of kind Device named
    /// K.Separation.
    /// </summary>
    private static KdocColorSpace? ReadColorSpace(KdocJson json)
    {
        if (!json.Exists || json.IsNull)
        {
            return null;
        }
        var space = new KdocColorSpace
        {
            Kind = json.Enum(K.Kind, KdocColorSpaceKind.Device),
            Name = json.String(K.Name) ?? K.Separation
        };
        // A null or non-string colorant becomes an empty string instead of being skipped, so each
        // colorant keeps its position in the list.
        foreach (KdocJson item in json.Items(K.Colorants))
        {
            space.Colorants.Add(item.SelfString() ?? string.Empty);
        }
        // Each solid is read as a nested array of numbers, and every element is converted with
        // SelfDouble.
        foreach (KdocJson stop in json.Items(K.Solids))
        {
            space.Solids.Add([.. stop.SelfItems().Select(color => color.SelfDouble())]);
        }
        return space;
    }

    /// <summary>
    /// Absent or null nodes give null, so a cell or fill without a gradient keeps no gradient
    /// object. Both Extend flags default to true when missing, while Radial defaults to the Boolean
    /// reader's own fallback.
    /// </summary>
    private static KdocGradient? ReadGradient(KdocJson json)
    {
        if (!json.Exists || json.IsNull)
        {
            return null;
        }
        var gradient = new KdocGradient
        {
            Radial = json.Boolean(K.Radial), StartX = json.Number(K.StartX), StartY = json.Number(K.StartY),
            EndX = json.Number(K.EndX), EndY = json.Number(K.EndY), Radius = json.Number(K.Radius),
            ColorSpace = ReadColorSpace(json.Child(K.ColorSpace)),
            ExtendStart = json.Boolean(K.ExtendStart, true),
            ExtendEnd = json.Boolean(K.ExtendEnd, true)
        };
        foreach (KdocJson stop in json.Items(K.Stops))
        {
            // A stop without a readable colour gets the one-component colour [0], which keeps the
            // stop in the list.
            gradient.Stops.Add(new KdocColorStop(stop.Number(K.Position), stop.Color(K.Color) ?? [0]));
        }
        ReadImageFill(json, gradient);
        return gradient;
    }

    /// <summary>
    /// Appends to target without clearing it first, so calling twice with the same list adds the
    /// entries twice. Entries with no gradient child get a null gradient from ReadGradient.
    /// </summary>
    private static void ReadAreaFills(KdocJson json, string name, List<KdocAreaFill> target)
    {
        foreach (KdocJson item in json.Items(name))
        {
            target.Add(new KdocAreaFill(item.Integer(K.Index), item.Color(K.Color), ReadGradient(item.Child(K.Gradient))));
        }
    }

    /// <summary>
    /// Writes table fields into an object the caller has already opened. Column widths and rows are
    /// always written. Other fields appear only when they differ from their defaults: border width
    /// 0.75, spacing 0, HasHeader false and RepeatHeader true.
    /// </summary>
    private static void WriteTable(Utf8JsonWriter writer, KdocTable table)
    {
        writer.WriteStartArray(K.Columns);
        foreach (double column in table.Columns)
        {
            writer.WriteNumberValue(KdocStyleJson.Round(column));
        }
        writer.WriteEndArray();
        // The comparison uses the unrounded value, so a width that only rounds to 0.75 is still
        // written out.
        if (table.BorderWidth != .75)
        {
            writer.WriteNumber(K.BorderWidth, KdocStyleJson.Round(table.BorderWidth));
        }
        if (table.BorderColor is IReadOnlyList<double> tableBorderColor)
        {
            KdocStyleJson.WriteColor(writer, K.BorderColor, tableBorderColor);
        }
        if (table.HasHeader)
        {
            writer.WriteBoolean(K.HasHeader, true);
        }
        if (table.BorderSpacing != 0)
        {
            writer.WriteNumber(K.BorderSpacing, KdocStyleJson.Round(table.BorderSpacing));
        }
        if (table.HeaderColumnBackground is IReadOnlyList<double> headerBackground)
        {
            KdocStyleJson.WriteColor(writer, K.HeaderColumnBackground, headerBackground);
        }
        if (table.HyphenationEnabled is {} hyphenEnabled)
        {
            writer.WriteBoolean(K.HyphenationEnabled, hyphenEnabled);
        }
        if (table.HyphenationLanguage is { Length: > 0 } tableLanguage)
        {
            writer.WriteString(K.HyphenationLanguage, tableLanguage);
        }
        if (table.ColumnHyphenation.Count > 0)
        {
            writer.WriteStartArray(K.ColumnHyphenation);
            foreach (KdocColumnHyphenation setting in table.ColumnHyphenation)
            {
                writer.WriteStartObject();
                writer.WriteNumber(K.Column, setting.Column);
                if (setting.Enabled is {} columnHyphenEnabled)
                {
                    writer.WriteBoolean(K.HyphenationEnabled, columnHyphenEnabled);
                }
                if (setting.Language is { Length: > 0 } columnLanguage)
                {
                    writer.WriteString(K.HyphenationLanguage, columnLanguage);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // A negative count means unset and is left out. Zero is still written, so an explicit zero
        // header rows survives a round trip.
        if (table.HeaderRows >= 0)
        {
            writer.WriteNumber(K.HeaderRows, table.HeaderRows);
        }
        if (table.HeaderColumns >= 0)
        {
            writer.WriteNumber(K.HeaderColumns, table.HeaderColumns);
        }
        if (table.HasHeaderColumn)
        {
            writer.WriteBoolean(K.HasHeaderColumn, true);
        }
        if (table.HeaderBackground is IReadOnlyList<double> rowHeaderBackground)
        {
            KdocStyleJson.WriteColor(writer, K.HeaderBackground, rowHeaderBackground);
        }
        // RepeatHeader defaults to true, so only false is ever written.
        if (!table.RepeatHeader)
        {
            writer.WriteBoolean(K.RepeatHeader, false);
        }
        WriteLine(writer, K.OuterTop, table.OuterTop);
        WriteLine(writer, K.OuterRight, table.OuterRight);
        WriteLine(writer, K.OuterBottom, table.OuterBottom);
        WriteLine(writer, K.OuterLeft, table.OuterLeft);
        WriteLine(writer, K.InnerHorizontal, table.InnerHorizontal);
        WriteLine(writer, K.InnerVertical, table.InnerVertical);
        // Row bottom lines are keyed by K.Row and column right lines by K.Column. WriteEdgeLines
        // writes nothing for empty lists.
        WriteEdgeLines(writer, K.RowBottomLines, K.Row, table.RowBottomLines);
        WriteEdgeLines(writer, K.ColumnRightLines, K.Column, table.ColumnRightLines);
        WriteShadedEdges(writer, K.RowBackgrounds, table.RowBackgrounds);
        WriteShadedEdges(writer, K.ColumnBackgrounds, table.ColumnBackgrounds);
        // Each merge is written as its two corner coordinates. The values are written as stored,
        // without any ordering or range check.
        if (table.Merges.Count > 0)
        {
            writer.WriteStartArray(K.Merges);
            foreach (KdocMerge merge in table.Merges)
            {
                writer.WriteStartObject();
                writer.WriteNumber(K.Row1, merge.Row1);
                writer.WriteNumber(K.Col1, merge.Col1);
                writer.WriteNumber(K.Row2, merge.Row2);
                writer.WriteNumber(K.Col2, merge.Col2);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Rows become an array of arrays, one inner array per row with one object per cell. Ragged
        // rows are written exactly as they are.
        writer.WriteStartArray(K.Rows);
        foreach (List<KdocTableCell> row in table.Rows)
        {
            writer.WriteStartArray();
            foreach (KdocTableCell cell in row)
            {
                writer.WriteStartObject();
                WriteCell(writer, cell);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Writes into the cell object WriteTable has opened. Padding defaults to 4, spacing to 0 and
    /// vertical alignment to Top, and each is written only when it differs from that default.
    /// </summary>
    private static void WriteCell(Utf8JsonWriter writer, KdocTableCell cell)
    {
        if (cell.Background is IReadOnlyList<double> cellBackground)
        {
            KdocStyleJson.WriteColor(writer, K.Background, cellBackground);
        }
        WriteGradient(writer, K.BackgroundGradient, cell.BackgroundGradient);
        // The fit mode only matters with an image, so it is written only when a non-empty source
        // is present and the fit is not Fill.
        if (cell.BackgroundImageSource is { Length: > 0 } imageSource)
        {
            writer.WriteString(K.BackgroundImageSource, imageSource);
            if (cell.BackgroundImageFit != ImageFit.Fill)
            {
                writer.WriteString(K.BackgroundImageFit, cell.BackgroundImageFit.ToString());
            }
        }
        if (cell.HyphenationEnabled is {} hyphenEnabled)
        {
            writer.WriteBoolean(K.HyphenationEnabled, hyphenEnabled);
        }
        if (cell.HyphenationLanguage is { Length: > 0 } cellLanguage)
        {
            writer.WriteString(K.HyphenationLanguage, cellLanguage);
        }
        if (cell.Padding != 4)
        {
            writer.WriteNumber(K.Padding, KdocStyleJson.Round(cell.Padding));
        }
        if (cell.Spacing != 0)
        {
            writer.WriteNumber(K.Spacing, KdocStyleJson.Round(cell.Spacing));
        }
        if (cell.VerticalAlignment != VerticalAlignment.Top)
        {
            writer.WriteString(K.VerticalAlignment, cell.VerticalAlignment.ToString());
        }
        WriteLine(writer, K.BorderTop, cell.BorderTop);
        WriteLine(writer, K.BorderRight, cell.BorderRight);
        WriteLine(writer, K.BorderBottom, cell.BorderBottom);
        WriteLine(writer, K.BorderLeft, cell.BorderLeft);
        // The objects array is always written, even when empty. Each item goes through
        // WriteObject, which may itself recurse back into tables.
        writer.WriteStartArray(K.Objects);
        foreach (KdocObject item in cell.Objects)
        {
            writer.WriteStartObject();
            WriteObject(writer, item);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Each entry puts the index under rangeName and the line fields beside it in the same flat
    /// object. Example: a row entry with index 2 writes K.Row: 2 next to the width and colour.
    /// </summary>
    private static void WriteEdgeLines(Utf8JsonWriter writer, string name, string rangeName,
        List<KdocEdgeLine> lines)
    {
        if (lines.Count == 0)
        {
            return;
        }
        writer.WriteStartArray(name);
        foreach (KdocEdgeLine item in lines)
        {
            writer.WriteStartObject();
            writer.WriteNumber(rangeName, item.Index);
            WriteLineValue(writer, item.Line);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// A null line writes nothing at all. Otherwise its fields are wrapped in an object named after
    /// the edge.
    /// </summary>
    private static void WriteLine(Utf8JsonWriter writer, string name, KdocLine? line)
    {
        if (line == null)
        {
            return;
        }
        writer.WriteStartObject(name);
        WriteLineValue(writer, line);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Width is always written. Colour, dash, colour space and tints are written only when they are
    /// set or differ from Solid, so readers must default the dash to Solid.
    /// </summary>
    private static void WriteLineValue(Utf8JsonWriter writer, KdocLine line)
    {
        writer.WriteNumber(K.Width, KdocStyleJson.Round(line.Width));
        if (line.Color is IReadOnlyList<double> lineColor)
        {
            KdocStyleJson.WriteColor(writer, K.Color, lineColor);
        }
        if (line.Dash != TableLineDash.Solid)
        {
            writer.WriteString(K.Dash, line.Dash.ToString());
        }
        WriteColorSpace(writer, K.ColorSpace, line.ColorSpace);
        // Tints are written with the colour writer, as a list of numbers.
        if (line.Tints is { Count: > 0 } lineTints)
        {
            KdocStyleJson.WriteColor(writer, K.Tints, lineTints);
        }
    }

    /// <summary>
    /// The list-level defaults are a Bullet marker, marker width 18, indent 0, item spacing 4,
    /// start number 1 and level indent step 18. Values equal to these defaults are left out.
    /// </summary>
    private static void WriteList(Utf8JsonWriter writer, KdocList list)
    {
        if (list.Marker != ListMarker.Bullet)
        {
            writer.WriteString(K.Marker, list.Marker.ToString());
        }
        if (list.MarkerWidth != 18)
        {
            writer.WriteNumber(K.MarkerWidth, KdocStyleJson.Round(list.MarkerWidth));
        }
        if (list.Indent != 0)
        {
            writer.WriteNumber(K.Indent, KdocStyleJson.Round(list.Indent));
        }
        if (list.ItemSpacing != 4)
        {
            writer.WriteNumber(K.ItemSpacing, KdocStyleJson.Round(list.ItemSpacing));
        }
        if (list.StartNumber != 1)
        {
            writer.WriteNumber(K.StartNumber, list.StartNumber);
        }
        KdocStyleJson.WriteTextStyle(writer, K.TextStyle, list.Style);
        if (list.Levels.Count > 0)
        {
            writer.WriteStartArray(K.Levels);
            foreach (KdocListLevel level in list.Levels)
            {
                writer.WriteStartObject();
                // Unlike the list-level marker, a level's marker is always written, even when it
                // is Bullet.
                writer.WriteString(K.Marker, level.Marker.ToString());

                // A null level indent is left out, so the level inherits the list's indent
                // stepping instead of getting an explicit zero.
                if (level.Indent is {} levelIndent)
                {
                    writer.WriteNumber(K.Indent, KdocStyleJson.Round(levelIndent));
                }
                if (level.StartNumber != 1)
                {
                    writer.WriteNumber(K.StartNumber, level.StartNumber);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (list.LevelIndentStep != 18)
        {
            writer.WriteNumber(K.LevelIndentStep, KdocStyleJson.Round(list.LevelIndentStep));
        }
        // Item text is always written, even when empty. Level 0 is omitted, and runs are written
        // only when at least one is present.
        writer.WriteStartArray(K.Items);
        foreach (KdocListItem item in list.Items)
        {
            writer.WriteStartObject();
            writer.WriteString(K.Text, item.Text);
            if (item.Style is {} style)
            {
                KdocStyleJson.WriteTextStyle(writer, K.TextStyle, style);
            }
            if (item.Level != 0)
            {
                writer.WriteNumber(K.Level, item.Level);
            }
            if (item.Runs is { Count: > 0 } itemRuns)
            {
                WriteRuns(writer, itemRuns);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Adds the property only when it is true, for flags that default to false.
    /// </summary>
    public static void WriteIfTrue(Utf8JsonWriter writer, string name, bool value)
    {
        if (value)
        {
            writer.WriteBoolean(name, true);
        }
    }

    /// <summary>
    /// Writes the rounded number only when the raw value differs from fallback. A NaN value is
    /// always written, because NaN never compares equal.
    /// </summary>
    public static void WriteIfNot(Utf8JsonWriter writer, string name, double value, double fallback)
    {
        if (value != fallback)
        {
            writer.WriteNumber(name, KdocStyleJson.Round(value));
        }
    }

    /// <summary>
    /// Builds a fresh string on every access by joining alj and KdocObjektarten.Namen in that order
    /// with K.NameSeparator.
    /// </summary>
    private static string KnownKinds
    {
        get
        {
            var names = new List<string>();
            names.AddRange(alj);
            names.AddRange(KdocObjektarten.Namen);
            return string.Join(K.NameSeparator, names);
        }
    }

    /// <summary>
    /// Opens and closes its own K.Runs array, so it must be called inside an open object. Each run
    /// always writes its text.
    /// </summary>
    public static void WriteRuns(Utf8JsonWriter writer, IReadOnlyList<KdocRun> runs)
    {
        writer.WriteStartArray(K.Runs);
        foreach (KdocRun run in runs)
        {
            writer.WriteStartObject();
            writer.WriteString(K.Text, run.Text);
            if (run.Style is {} style)
            {
                KdocStyleJson.WriteTextStyle(writer, K.TextStyle, style);
            }
            // Hyphenate is nullable. Null omits the key, which is different from writing false.
            if (run.Hyphenate is {} hyphenate)
            {
                writer.WriteBoolean(K.HyphenationEnabled, hyphenate);
            }
            if (run.HyphenationLanguage is { Length: > 0 } runLanguage)
            {
                writer.WriteString(K.HyphenationLanguage, runLanguage);
            }
            if (run.ParagraphStyle is {} paragraph)
            {
                KdocStyleJson.WriteTextStyle(writer, K.ParagraphStyle, paragraph);
            }
            WriteRunColors(writer, run);
            // An inline object is wrapped twice: the outer K.InlineObject object holds the
            // metrics, and the inner K.InlineObjekt object holds the object itself. ReadRuns
            // expects this same nesting.
            if (run.InlineObject is {} inline)
            {
                writer.WriteStartObject(K.InlineObject);
                // Width and ascent are always written, while descent is left out when it is zero.
                writer.WriteNumber(K.InlineWidth, KdocStyleJson.Round(run.InlineWidth));
                writer.WriteNumber(K.InlineAscent, KdocStyleJson.Round(run.InlineAscent));
                if (run.InlineDescent != 0)
                {
                    writer.WriteNumber(K.InlineDescent, KdocStyleJson.Round(run.InlineDescent));
                }
                writer.WriteStartObject(K.InlineObjekt);
                WriteObject(writer, inline);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// depth is the nesting level of the object that owns these runs. ReadObject(node) starts it at
    /// 1, and each inline object adds one.
    /// </summary>
    public static List<KdocRun> ReadRuns(KdocJson node, int depth)
    {
        var runs = new List<KdocRun>();
        foreach (KdocJson item in Capped(node, node.Items(K.Runs), K.Runs))
        {
            // Missing text becomes an empty string. Style and hyphenation stay null unless their
            // keys are present, so an absent key reads back differently from an explicit false.
            var run = new KdocRun(item.String(K.Text) ?? string.Empty,
                item.Has(K.TextStyle) ? KdocStyleJson.ReadTextStyle(item.Child(K.TextStyle)) : null,
                item.Has(K.HyphenationEnabled) ? item.Boolean(K.HyphenationEnabled) : null,
                item.String(K.HyphenationLanguage))
            {
                ParagraphStyle = item.Has(K.ParagraphStyle)
                    ? KdocStyleJson.ReadTextStyle(item.Child(K.ParagraphStyle)) : null
            };
            // ReadRunColors returns the run to keep, which replaces the local variable, so its
            // result must not be dropped.
            run = ReadRunColors(item, run);
            if (item.Has(K.InlineObject))
            {
                KdocJson inline = item.Child(K.InlineObject);
                // When the inner object is missing or too deep, an error is reported and the run
                // is still added, just without its inline object or metrics.
                if (!inline.Has(K.InlineObjekt))
                {
                    inline.Error(K.InlineObjektFehlt);
                }
                else if (depth + 1 > 12)
                {
                    inline.Error($"{K.Zu_tief_verschachtelt}{12}{K.Verschachtelung}");
                }
                else
                {
                    // The metrics are read only together with a valid inline object, so a rejected
                    // object leaves the width, ascent and descent at the run's defaults.
                    run = run with
                    {
                        InlineObject = ReadObject(inline.Child(K.InlineObjekt), depth + 1),
                        InlineWidth = inline.Number(K.InlineWidth),
                        InlineAscent = inline.Number(K.InlineAscent),
                        InlineDescent = inline.Number(K.InlineDescent)
                    };
                }
            }
            runs.Add(run);
        }
        return runs;
    }

    /// <summary>
    /// Writes nothing for a null anchor. Otherwise the references, offsets and size are always
    /// written, while the alignments, percentages, BehindText, StackOrder and LargestSide appear
    /// only when they differ from Start, null, false or 0.
    /// </summary>
    private static void WriteAnchor(Utf8JsonWriter writer, KdocAnchor? anchor)
    {
        if (anchor is null)
        {
            return;
        }
        writer.WriteStartObject(K.Anchor);
        writer.WriteString(K.AnchorReferenceX, anchor.HorizontalReference.ToString());
        if (anchor.HorizontalAlign != AnchorAlignment.Start)
        {
            writer.WriteString(K.AnchorAlignX, anchor.HorizontalAlign.ToString());
        }
        writer.WriteNumber(K.XOffset, KdocStyleJson.Round(anchor.HorizontalOffset));
        if (anchor.HorizontalPercent is { } horizontalPercent)
        {
            writer.WriteNumber(K.AnchorX, KdocStyleJson.Round(horizontalPercent));
        }
        writer.WriteString(K.AnchorReferenceY, anchor.VerticalReference.ToString());
        if (anchor.VerticalAlign != AnchorAlignment.Start)
        {
            writer.WriteString(K.AnchorAlignY, anchor.VerticalAlign.ToString());
        }
        writer.WriteNumber(K.AnchorYOffset, KdocStyleJson.Round(anchor.VerticalOffset));
        if (anchor.VerticalPercent is { } verticalPercent)
        {
            writer.WriteNumber(K.AnchorY, KdocStyleJson.Round(verticalPercent));
        }
        writer.WriteNumber(K.Width, KdocStyleJson.Round(anchor.Width));
        writer.WriteNumber(K.Height, KdocStyleJson.Round(anchor.Height));
        if (anchor.BehindText)
        {
            writer.WriteBoolean(K.BehindText, true);
        }
        if (anchor.StackOrder != 0)
        {
            writer.WriteNumber(K.StackOrder, anchor.StackOrder);
        }
        if (anchor.LargestSide)
        {
            writer.WriteBoolean(K.LargestSide, true);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Reads references with a default of Page and alignments with a default of Start, which
    /// matches what WriteAnchor leaves out.
    /// </summary>
    private static KdocAnchor? ReadAnchor(KdocJson anchor)
    {
        double stackOrder = anchor.Number(K.StackOrder);
        // The stack order must be a whole number from 0 to uint.MaxValue. Negative values,
        // fractions such as 2.5, infinities and NaN fail this test, so they report an error and
        // become 0 before the cast to long.
        if (stackOrder is < 0 or > uint.MaxValue || stackOrder != Math.Floor(stackOrder))
        {
            anchor.Error(K.StackOrder, K.StackOrderUngültig);
            stackOrder = 0;
        }
        return new KdocAnchor(anchor.Enum(K.AnchorReferenceX, AnchorHorizontalReference.Page),
            anchor.Enum(K.AnchorAlignX, AnchorAlignment.Start),
            anchor.Number(K.XOffset), anchor.OptionalNumber(K.AnchorX),
            anchor.Enum(K.AnchorReferenceY, AnchorVerticalReference.Page),
            anchor.Enum(K.AnchorAlignY, AnchorAlignment.Start),
            anchor.Number(K.AnchorYOffset), anchor.OptionalNumber(K.AnchorY),
            anchor.Number(K.Width), anchor.Number(K.Height),
            anchor.Boolean(K.BehindText), (long)stackOrder, anchor.Boolean(K.LargestSide));
    }

    /// <summary>
    /// Behaves the same as WriteIfNot: it writes the rounded value only when it differs from
    /// fallback.
    /// </summary>
    public static void WriteOptionalNumber(Utf8JsonWriter writer, string name, double value, double fallback)
    {
        if (value != fallback)
        {
            writer.WriteNumber(name, KdocStyleJson.Round(value));
        }
    }

    /// <summary>
    /// A null end writes nothing. Otherwise kind, length and width are all written, even when they
    /// equal the kind's defaults.
    /// </summary>
    private static void WriteLineEnd(Utf8JsonWriter writer, string name, LineEnd? lineEnd)
    {
        if (lineEnd is not { } end)
        {
            return;
        }
        writer.WriteStartObject(name);
        writer.WriteString(K.Kind, end.Kind.ToString());
        writer.WriteNumber(K.Length, KdocStyleJson.Round(end.Length));
        writer.WriteNumber(K.Width, KdocStyleJson.Round(end.Width));
        writer.WriteEndObject();
    }

    /// <summary>
    /// Returns null when the key is absent or the kind is None. A None end is therefore never kept,
    /// and WriteLineEnd never sees one.
    /// </summary>
    private static LineEnd? ReadLineEnd(KdocJson json, string name)
    {
        if (!json.Has(name))
        {
            return null;
        }
        KdocJson item = json.Child(name);
        LineEndKind kind = item.Enum(K.Kind, LineEndKind.None);
        if (kind == LineEndKind.None)
        {
            return null;
        }
        // Missing sizes take the kind's defaults. Values that are negative or not finite also fall
        // back to those defaults, and larger values are capped at 1000. Example: a length of 2500
        // becomes 1000, and -3 becomes DefaultLength(kind).
        double length = item.Number(K.Length, LineEnd.DefaultLength(kind));
        double width = item.Number(K.Width, LineEnd.DefaultWidth(kind));
        return new LineEnd(kind,
            double.IsFinite(length) && length >= 0 ? Math.Min(length, 1_000) : LineEnd.DefaultLength(kind),
            double.IsFinite(width) && width >= 0 ? Math.Min(width, 1_000) : LineEnd.DefaultWidth(kind));
    }

    /// <summary>
    /// Returns null when K.Image is absent. An error is reported instead when the bytes are not
    /// valid base64, when they are empty, or when they exceed MaxImageFillBytes.
    /// </summary>
    public static ShapeImageFill? ReadImageFill(KdocJson d)
    {
        if (!d.Has(K.Image))
        {
            return null;
        }
        KdocJson image = d.Child(K.Image);
        byte[] bytes;
        try
        {
            // A missing ImageBytes string decodes to zero bytes, so it falls through to the size
            // check below rather than to the FormatException handler.
            bytes = Convert.FromBase64String(image.String(K.ImageBytes) ?? string.Empty);
        }
        catch (FormatException)
        {
            image.Error(K.ImageBytes, K.DataUngültig);
            return null;
        }
        if (bytes.Length is 0 or > MaxImageFillBytes)
        {
            image.Error(K.ImageBytes, $"{K.DateiGrenze}{MaxImageFillBytes}{K.Bytes}");
            return null;
        }
        // Crop and fill rectangle default to zero insets. The tile defaults to offset 0,0 and
        // scale 1,1. Four entries are indexed from each list.
        IReadOnlyList<double> crop = ReadNumbers(image, K.SourceCrop, [0, 0, 0, 0]);
        IReadOnlyList<double> rect = ReadNumbers(image, K.FillRectangle, [0, 0, 0, 0]);
        IReadOnlyList<double> tile = ReadNumbers(image, K.TileOffset, [0, 0, 1, 1]);
        return new ShapeImageFill(bytes)
        {
            Mode = image.Enum(K.FillMode, ShapeImageFillMode.Clip),
            SourceCrop = new FractionalInsets(crop[0], crop[1], crop[2], crop[3]),
            FillRect = new FractionalInsets(rect[0], rect[1], rect[2], rect[3]),
            TileOffsetX = tile[0], TileOffsetY = tile[1], TileScaleX = tile[2], TileScaleY = tile[3]
        };
    }

    /// <summary>
    /// The wrap mode is read from the K.FillMode key and defaults to None, the side defaults to
    /// Both, and the four insets are read as plain numbers.
    /// </summary>
    private static KdocTextWrap ReadWrap(KdocJson json) =>
        new(json.Enum(K.FillMode, TextWrapMode.None), json.Enum(K.WrapSide, TextWrapSide.Both),
            json.Number(K.InsetLeft), json.Number(K.InsetRight), json.Number(K.InsetTop), json.Number(K.InsetBottom));

    /// <summary>
    /// Starts the nesting count at 1 for a top-level object, which is the count ReadRuns compares
    /// against its limit of twelve.
    /// </summary>
    private static KdocObject ReadObject(KdocJson node) => ReadObject(node, 1);
}
