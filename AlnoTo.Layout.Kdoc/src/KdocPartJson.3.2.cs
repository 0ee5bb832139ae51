/*
 * Converts layout parts to and from JSON: boxes, flex and grid containers, drop caps, gradients
 * with their color spaces and shape forms, tables with cells and edge lines, lists, text runs,
 * anchors and frame line ends. The writers emit into an already open object of a Utf8JsonWriter.
 * Helpers that take a property name, such as WriteGradient, WriteLine and WriteColorSpace, open
 * and close their own named object and write nothing for null. Most properties are left out while
 * they hold their default value, and the readers shown here fall back to that same default, so an
 * omitted key round-trips; for example extendStart is written only when false and ReadGradient
 * defaults it to true. The readers take KdocJson nodes and fall back to defaults or drop values
 * that are missing or not finite. ReadRuns and ReadAnchor report problems through the node's Error
 * method, and ReadRuns caps nested inline objects at a depth of 12.
 */
using System.Text.Json;
using AlnoTo.Layout;
using AlnoTo.Grafik;
using AlnoTo.Text;

namespace AlnoTo.Layout.Kdoc;

/// <summary>Diese Datei schreibt und liest Boxen, Flex- und Rasterbehälter, Verläufe, Tabellen und Listen.</summary>
public static partial class KdocPartJson
{
    /// <summary>
    /// Writes the box's properties into the object the caller has already opened. The four borders
    /// are skipped when null. Width and spacing are left out at zero, and alignment is left out at
    /// the enum's default member; everything else is handed to the helper writers in the order
    /// shown.
    /// </summary>
    private static void WriteBox(Utf8JsonWriter writer, KdocBox box)
    {
        WriteInsets(writer, "padding", box.Padding);
        WriteInsets(writer, "margin", box.Margin);
        WriteLine(writer, "borderTop", box.BorderTop);
        WriteLine(writer, "borderRight", box.BorderRight);
        WriteLine(writer, "borderBottom", box.BorderBottom);
        WriteLine(writer, "borderLeft", box.BorderLeft);
        // The background color is written only when it has a value, so an absent key means no
        // background color.
        if (box.BackgroundColor is { } background) KdocStyleJson.WriteColor(writer, "backgroundColor", background);
        WriteGradient(writer, "backgroundGradient", box.BackgroundGradient);
        WriteShadow(writer, "shadow", box.Shadow);
        if (box.CollapseChildMargins) writer.WriteBoolean("collapseChildMargins", true);
        // A width of zero counts as unset and is omitted. Any other width is rounded through
        // KdocStyleJson.Round before it is written.
        if (box.Width != 0) writer.WriteNumber("boxWidth", KdocStyleJson.Round(box.Width));
        if (box.Alignment != default) writer.WriteString("alignment", box.Alignment.ToString());
        if (box.Spacing != 0) writer.WriteNumber("spacing", KdocStyleJson.Round(box.Spacing));
        WriteBoxExtras(writer, box);
    }

    /// <summary>
    /// Each of the four flex properties is omitted at its default. Enums are written by their
    /// member name via ToString, so renaming an enum member changes the JSON text.
    /// </summary>
    private static void WriteFlex(Utf8JsonWriter writer, KdocFlex flex)
    {
        if (flex.Direction != default) writer.WriteString("direction", flex.Direction.ToString());
        if (flex.Justify != default) writer.WriteString("justify", flex.Justify.ToString());
        if (flex.AlignItems != default) writer.WriteString("alignItems", flex.AlignItems.ToString());
        if (flex.Gap != 0) writer.WriteNumber("gap", KdocStyleJson.Round(flex.Gap));
    }

    /// <summary>
    /// The columns array is always written, even when it is empty. Each track object carries "fr":
    /// true only for fraction tracks, so a 2fr track becomes {"fr":true,"value":2} and a fixed 120
    /// track becomes {"value":120}.
    /// </summary>
    private static void WriteGrid(Utf8JsonWriter writer, KdocGrid grid)
    {
        writer.WriteStartArray("columns");
        foreach (KdocGridTrack track in grid.Columns)
        {
            writer.WriteStartObject();
            if (track.IsFraction) writer.WriteBoolean("fr", true);
            writer.WriteNumber("value", KdocStyleJson.Round(track.Value));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        if (grid.ColumnGap != 0) writer.WriteNumber("columnGap", KdocStyleJson.Round(grid.ColumnGap));
        if (grid.RowGap != 0) writer.WriteNumber("rowGap", KdocStyleJson.Round(grid.RowGap));
    }

    /// <summary>
    /// The text and lineCount are always written. characterCount is left out when it is 1, so 1 is
    /// the implied value when the key is absent.
    /// </summary>
    private static void WriteDropCap(Utf8JsonWriter writer, KdocDropCap drop)
    {
        writer.WriteString("text", drop.Text);
        writer.WriteNumber("lineCount", drop.LineCount);
        if (drop.CharacterCount != 1) writer.WriteNumber("characterCount", drop.CharacterCount);
        KdocStyleJson.WriteTextStyle(writer, "style", drop.Style);
        if (drop.InitialColor is { } initial) KdocStyleJson.WriteColor(writer, "initialColor", initial);
    }

    /// <summary>
    /// Writes nothing for a null space. A Device space is written with only its name; any other
    /// kind writes the colorants as strings and the solids as an array of arrays of rounded
    /// numbers. This differs from ReadColorSpace, which reads the name and both lists whatever the
    /// kind is.
    /// </summary>
    private static void WriteColorSpace(Utf8JsonWriter writer, string name, KdocColorSpace? space)
    {
        if (space is null) return;
        writer.WriteStartObject(name);
        writer.WriteString("kind", space.Kind.ToString());
        if (space.Kind == KdocColorSpaceKind.Device)
        {
            writer.WriteString("name", space.Name);
        }
        else
        {
            writer.WriteStartArray("colorants");
            foreach (string colorant in space.Colorants) writer.WriteStringValue(colorant);
            writer.WriteEndArray();
            writer.WriteStartArray("solids");
            foreach (IReadOnlyList<double> solid in space.Solids)
            {
                writer.WriteStartArray();
                foreach (double value in solid) writer.WriteNumberValue(KdocStyleJson.Round(value));
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// A null gradient writes nothing. For a radial gradient the radius replaces startX and startY,
    /// and ReadGradient then leaves the start point at its default of 0. The end point, the color
    /// space and the stops are written for both kinds, and the form properties are appended last
    /// inside the same object.
    /// </summary>
    private static void WriteGradient(Utf8JsonWriter writer, string name, KdocGradient? gradient)
    {
        if (gradient is null) return;
        writer.WriteStartObject(name);
        if (gradient.Radial)
        {
            writer.WriteBoolean("radial", true);
            writer.WriteNumber("radius", KdocStyleJson.Round(gradient.Radius));
        }
        else
        {
            writer.WriteNumber("startX", KdocStyleJson.Round(gradient.StartX));
            writer.WriteNumber("startY", KdocStyleJson.Round(gradient.StartY));
        }
        writer.WriteNumber("endX", KdocStyleJson.Round(gradient.EndX));
        writer.WriteNumber("endY", KdocStyleJson.Round(gradient.EndY));
        WriteColorSpace(writer, "colorSpace", gradient.ColorSpace);
        writer.WriteStartArray("stops");
        foreach (KdocColorStop stop in gradient.Stops)
        {
            writer.WriteStartObject();
            writer.WriteNumber("at", KdocStyleJson.Round(stop.Position));
            // A stop's color is written from its component list, so the number of components
            // follows the gradient's color space and is not fixed.
            KdocStyleJson.WriteColor(writer, "color", stop.Components);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        // The extend flags are written only when false, which matches ReadGradient's default of
        // true.
        if (!gradient.ExtendStart) writer.WriteBoolean("extendStart", false);
        if (!gradient.ExtendEnd) writer.WriteBoolean("extendEnd", false);
        WriteGradientForm(writer, gradient);
        writer.WriteEndObject();
    }

    /// <summary>Der an eine Form geheftete Verlauf. Nur Gesetztes wird geschrieben – so bleibt ein einfacher Verlauf <em>byteidentisch</em> zu der Fassung vor der erweiterten Form.</summary>
    private static void WriteGradientForm(Utf8JsonWriter writer, KdocGradient gradient)
    {
        // linearLight, pathRotation and ringsRotate are written only when a path is set.
        // ReadGradientForm reads them whether or not a path is present, with defaults of true, 0
        // and true.
        if (gradient.Path is { } path)
        {
            writer.WriteString("path", path);
            if (!gradient.LinearLight) writer.WriteBoolean("linearLight", false);
            if (gradient.PathRotation != 0) writer.WriteNumber("pathRotation", KdocStyleJson.Round(gradient.PathRotation));
            if (!gradient.RingsRotate) writer.WriteBoolean("ringsRotate", false);
        }
        // Only a non-empty list is written. On reading, a list with fewer than two usable stops is
        // discarded.
        if (gradient.OpacityStops is { Count: > 0 } stops)
        {
            writer.WriteStartArray("opacityStops");
            foreach (OpacityStop stop in stops)
            {
                writer.WriteStartObject();
                writer.WriteNumber("at", KdocStyleJson.Round(stop.Position));
                writer.WriteNumber("opacity", KdocStyleJson.Round(stop.Opacity));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // The center and size are always written. Rotation is written only when it is non-zero,
        // and mirrored only when it is true.
        if (gradient.Placement is { } placement)
        {
            writer.WriteStartObject("placement");
            writer.WriteNumber("centerX", KdocStyleJson.Round(placement.CenterX));
            writer.WriteNumber("centerY", KdocStyleJson.Round(placement.CenterY));
            writer.WriteNumber("width", KdocStyleJson.Round(placement.Width));
            writer.WriteNumber("height", KdocStyleJson.Round(placement.Height));
            if (placement.RotationDegrees != 0) writer.WriteNumber("rotation", KdocStyleJson.Round(placement.RotationDegrees));
            if (placement.Mirrored) writer.WriteBoolean("mirrored", true);
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Fills the form properties of a gradient that ReadGradient has already built. Unknown or
    /// broken values are reset rather than reported, so a file with a bad form still loads as a
    /// plain gradient.
    /// </summary>
    private static void ReadGradientForm(KdocJson node, KdocGradient gradient)
    {
        string? path = node.String("path", null);
        // Only the three listed shape names are kept, so "path": "star" or a missing key leaves
        // Path null.
        gradient.Path = path is "rect" or "circle" or "outline" ? node.String("path", null) : null;
        gradient.LinearLight = node.Boolean("linearLight", true);
        double pathRotation = node.Number("pathRotation", 0d);
        // A rotation that is not finite is replaced by 0 rather than being stored.
        gradient.PathRotation = double.IsFinite(pathRotation) ? pathRotation : 0d;
        gradient.RingsRotate = node.Boolean("ringsRotate", true);

        // A stop with a missing "at" gets 0 and one with a missing opacity gets 1. A stop whose
        // position or opacity is not finite is dropped.
        List<OpacityStop> stops = node.Items("opacityStops")
            .Select(item => new OpacityStop(item.Number("at", 0), item.Number("opacity", 1)))
            .Where(stop => double.IsFinite(stop.Position) && double.IsFinite(stop.Opacity))
            .ToList();
        // Fewer than two usable stops yield null. For example, if one of two stops is dropped, the
        // single stop left over is discarded as well.
        gradient.OpacityStops = stops.Count >= 2 ? stops : null;

        KdocJson placementNode = node.Child("placement");
        // Both a missing key and an explicit JSON null leave Placement as it already was.
        if (placementNode.Exists && !placementNode.IsNull)
        {
            GradientPlacement placement = new(
                placementNode.Number("centerX", 0.5), placementNode.Number("centerY", 0.5),
                placementNode.Number("width", 1), placementNode.Number("height", 1),
                placementNode.Number("rotation", 0),
                placementNode.Boolean("mirrored", false));
            // The placement defaults to a centered unit rectangle (0.5, 0.5, 1 × 1) with no
            // rotation. It is kept only when all five numbers are finite and both sizes are
            // positive, so width 0 or height -1 sets Placement to null.
            bool ok = double.IsFinite(placement.CenterX) && double.IsFinite(placement.CenterY)
                && double.IsFinite(placement.RotationDegrees) && double.IsFinite(placement.Width) && double.IsFinite(placement.Height);
            gradient.Placement = ok && placement.Width > 0 && placement.Height > 0 ? placement : null;
        }
    }

    /// <summary>
    /// An empty list writes nothing, not even an empty array. Each entry holds its index, an
    /// optional color and an optional gradient object.
    /// </summary>
    private static void WriteAreaFills(Utf8JsonWriter writer, string name, List<KdocAreaFill> fills)
    {
        if (fills.Count == 0) return;
        writer.WriteStartArray(name);
        foreach (KdocAreaFill fill in fills)
        {
            writer.WriteStartObject();
            writer.WriteNumber("index", fill.Index);
            if (fill.Color is { } color) KdocStyleJson.WriteColor(writer, "color", color);
            WriteGradient(writer, "gradient", fill.Gradient);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Returns null for a missing or null node. Kind defaults to Device and name defaults to
    /// "DeviceRGB".
    /// </summary>
    private static KdocColorSpace? ReadColorSpace(KdocJson node)
    {
        if (!node.Exists || node.IsNull) return null;
        KdocColorSpace space = new()
        {
            Kind = node.Enum<KdocColorSpaceKind>("kind", KdocColorSpaceKind.Device),
            Name = node.String("name", null) ?? "DeviceRGB",
        };
        // A colorant that is not a string becomes an empty string, so the count of colorants is
        // kept.
        foreach (KdocJson colorant in node.Items("colorants")) space.Colorants.Add(colorant.SelfString() ?? string.Empty);
        // Each solid is read as the numeric values of its nested array, in their original order.
        foreach (KdocJson solid in node.Items("solids")) space.Solids.Add([.. solid.SelfItems().Select(item => item.SelfNumber())]);
        return space;
    }

    /// <summary>
    /// Returns null for a missing or null node. Missing coordinates and radius default to 0, and
    /// missing extend flags default to true.
    /// </summary>
    private static KdocGradient? ReadGradient(KdocJson node)
    {
        if (!node.Exists || node.IsNull) return null;
        KdocGradient gradient = new()
        {
            Radial = node.Boolean("radial", false),
            StartX = node.Number("startX", 0),
            StartY = node.Number("startY", 0),
            EndX = node.Number("endX", 0),
            EndY = node.Number("endY", 0),
            Radius = node.Number("radius", 0),
            ColorSpace = ReadColorSpace(node.Child("colorSpace")),
            ExtendStart = node.Boolean("extendStart", true),
            ExtendEnd = node.Boolean("extendEnd", true),
        };
        foreach (KdocJson stop in node.Items("stops"))
            gradient.Stops.Add(new KdocColorStop(stop.Number("at", 0), stop.Color("color", anyCount: true) ?? [0d]));
        // The form properties must be read after the stops, because they are stored on the same
        // gradient instance that is returned here.
        ReadGradientForm(node, gradient);
        return gradient;
    }

    /// <summary>
    /// Appends to target without clearing it, so calling this twice with the same list doubles its
    /// entries. A missing index reads as 0.
    /// </summary>
    private static void ReadAreaFills(KdocJson node, string name, List<KdocAreaFill> target)
    {
        foreach (KdocJson item in node.Items(name))
            target.Add(new KdocAreaFill(
                item.Integer("index", 0),
                item.Color("color", anyCount: true),
                ReadGradient(item.Child("gradient"))));
    }

    /// <summary>
    /// The columns and rows arrays are always written. Most other table properties are written only
    /// when they differ from their defaults: borderWidth 0.75, repeatHeader true, empty lists, null
    /// colors and null lines.
    /// </summary>
    private static void WriteTable(Utf8JsonWriter writer, KdocTable table)
    {
        writer.WriteStartArray("columns");
        foreach (double column in table.Columns) writer.WriteNumberValue(KdocStyleJson.Round(column));
        writer.WriteEndArray();
        // 0.75 is the implied border width when the key is absent.
        if (table.BorderWidth != 0.75) writer.WriteNumber("borderWidth", KdocStyleJson.Round(table.BorderWidth));
        if (table.BorderColor is { } border) KdocStyleJson.WriteColor(writer, "borderColor", border);
        if (table.HasHeader) writer.WriteBoolean("hasHeader", true);
        if (table.BorderSpacing != 0) writer.WriteNumber("borderSpacing", KdocStyleJson.Round(table.BorderSpacing));
        if (table.HeaderColumnBackground is { } kopfspaltenFarbe) KdocStyleJson.WriteColor(writer, "headerColumnBackground", kopfspaltenFarbe);
        // The hyphenation flag is nullable. Null omits the key, so "not set" stays distinct from
        // an explicit false.
        if (table.HyphenationEnabled is { } tableHyphenate) writer.WriteBoolean("hyphenate", tableHyphenate);
        if (!string.IsNullOrEmpty(table.HyphenationLanguage)) writer.WriteString("hyphenationLanguage", table.HyphenationLanguage);
        // Each column rule writes its column index, plus its flag and language only when they are
        // set.
        if (table.ColumnHyphenation.Count > 0)
        {
            writer.WriteStartArray("columnHyphenation");
            foreach (KdocColumnHyphenation rule in table.ColumnHyphenation)
            {
                writer.WriteStartObject();
                writer.WriteNumber("column", rule.Column);
                if (rule.Enabled is { } ruleEnabled) writer.WriteBoolean("hyphenate", ruleEnabled);
                if (!string.IsNullOrEmpty(rule.Language)) writer.WriteString("hyphenationLanguage", rule.Language);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // A negative header row or column count is treated as unset and omitted, while 0 is
        // written.
        if (table.HeaderRows >= 0) writer.WriteNumber("headerRows", table.HeaderRows);
        if (table.HeaderColumns >= 0) writer.WriteNumber("headerColumns", table.HeaderColumns);
        if (table.HasHeaderColumn) writer.WriteBoolean("hasHeaderColumn", true);
        if (table.HeaderBackground is { } kopfZeilenFarbe) KdocStyleJson.WriteColor(writer, "headerBackground", kopfZeilenFarbe);
        if (!table.RepeatHeader) writer.WriteBoolean("repeatHeader", false);
        WriteLine(writer, "outerTop", table.OuterTop);
        WriteLine(writer, "outerRight", table.OuterRight);
        WriteLine(writer, "outerBottom", table.OuterBottom);
        WriteLine(writer, "outerLeft", table.OuterLeft);
        WriteLine(writer, "innerHorizontal", table.InnerHorizontal);
        WriteLine(writer, "innerVertical", table.InnerVertical);
        WriteEdgeLines(writer, "rowBottomLines", "row", table.RowBottomLines);
        WriteEdgeLines(writer, "columnRightLines", "column", table.ColumnRightLines);
        WriteAreaFills(writer, "rowBackgrounds", table.RowBackgrounds);
        WriteAreaFills(writer, "columnBackgrounds", table.ColumnBackgrounds);
        // Each merge is written as its two corner cells, (row1, col1) and (row2, col2).
        if (table.Merges.Count > 0)
        {
            writer.WriteStartArray("merges");
            foreach (KdocMerge merge in table.Merges)
            {
                writer.WriteStartObject();
                writer.WriteNumber("row1", merge.Row1);
                writer.WriteNumber("col1", merge.Col1);
                writer.WriteNumber("row2", merge.Row2);
                writer.WriteNumber("col2", merge.Col2);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Rows become an array of arrays. This loop opens the object for each cell, and WriteCell
        // fills in its properties.
        writer.WriteStartArray("rows");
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
    /// Padding is left out at 4 and spacing at 0. backgroundImageFit is considered only when an
    /// image source is present, and only a fit other than Cover is written. The objects array is
    /// always written, and each object is written through WriteObjectBody inside its own JSON
    /// object.
    /// </summary>
    private static void WriteCell(Utf8JsonWriter writer, KdocTableCell cell)
    {
        if (cell.Background is { } background) KdocStyleJson.WriteColor(writer, "background", background);
        WriteGradient(writer, "backgroundGradient", cell.BackgroundGradient);
        if (!string.IsNullOrEmpty(cell.BackgroundImageSource))
        {
            writer.WriteString("backgroundImageSource", cell.BackgroundImageSource);
            if (cell.BackgroundImageFit != ImageFit.Cover) writer.WriteString("backgroundImageFit", cell.BackgroundImageFit.ToString());
        }
        if (cell.HyphenationEnabled is { } hyphenate) writer.WriteBoolean("hyphenate", hyphenate);
        if (!string.IsNullOrEmpty(cell.HyphenationLanguage)) writer.WriteString("hyphenationLanguage", cell.HyphenationLanguage);
        if (cell.Padding != 4) writer.WriteNumber("padding", KdocStyleJson.Round(cell.Padding));
        if (cell.Spacing != 0) writer.WriteNumber("spacing", KdocStyleJson.Round(cell.Spacing));
        if (cell.VerticalAlignment != default)
            writer.WriteString("verticalAlignment", cell.VerticalAlignment.ToString());
        WriteLine(writer, "borderTop", cell.BorderTop); WriteLine(writer, "borderRight", cell.BorderRight);
        WriteLine(writer, "borderBottom", cell.BorderBottom); WriteLine(writer, "borderLeft", cell.BorderLeft);
        writer.WriteStartArray("objects");
        foreach (KdocObject obj in cell.Objects)
        {
            writer.WriteStartObject();
            WriteObjectBody(writer, obj);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// indexName lets row lines use a "row" key and column lines a "column" key. The line's
    /// properties are written flat into the same object as the index, not nested under their own
    /// name.
    /// </summary>
    private static void WriteEdgeLines(Utf8JsonWriter writer, string name, string indexName, List<KdocEdgeLine> lines)
    {
        if (lines.Count == 0) return;
        writer.WriteStartArray(name);
        foreach (KdocEdgeLine edge in lines)
        {
            writer.WriteStartObject();
            writer.WriteNumber(indexName, edge.Index);
            WriteLineBody(writer, edge.Line);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Wraps WriteLineBody in a named object and skips null lines. Edge lines use WriteLineBody
    /// directly instead.
    /// </summary>
    private static void WriteLine(Utf8JsonWriter writer, string name, KdocLine? line)
    {
        if (line is null) return;
        writer.WriteStartObject(name);
        WriteLineBody(writer, line);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Width is always written. Dash is written only when it is not the default member, and tints
    /// only when the list is non-empty; tints go through the same WriteColor helper used for color
    /// components.
    /// </summary>
    private static void WriteLineBody(Utf8JsonWriter writer, KdocLine line)
    {
        writer.WriteNumber("width", KdocStyleJson.Round(line.Width));
        if (line.Color is { } color) KdocStyleJson.WriteColor(writer, "color", color);
        if (line.Dash != default) writer.WriteString("dash", line.Dash.ToString());
        WriteColorSpace(writer, "colorSpace", line.ColorSpace);
        if (line.Tints is { Count: > 0 } tints) KdocStyleJson.WriteColor(writer, "tints", tints);
    }

    /// <summary>
    /// The list-level defaults are a default marker, markerWidth 18, indent 0, itemSpacing 4,
    /// startNumber 1 and levelIndentStep 18. Only values that differ from these are written, while
    /// the style is always written.
    /// </summary>
    private static void WriteList(Utf8JsonWriter writer, KdocList list)
    {
        if (list.Marker != default) writer.WriteString("marker", list.Marker.ToString());
        if (list.MarkerWidth != 18) writer.WriteNumber("markerWidth", KdocStyleJson.Round(list.MarkerWidth));
        if (list.Indent != 0) writer.WriteNumber("indent", KdocStyleJson.Round(list.Indent));
        if (list.ItemSpacing != 4) writer.WriteNumber("itemSpacing", KdocStyleJson.Round(list.ItemSpacing));
        if (list.StartNumber != 1) writer.WriteNumber("startNumber", list.StartNumber);
        KdocStyleJson.WriteTextStyle(writer, "style", list.Style);
        if (list.Levels.Count > 0)
        {
            writer.WriteStartArray("levels");
            foreach (KdocListLevel level in list.Levels)
            {
                writer.WriteStartObject();
                // Within a level the marker is always written, unlike the top-level marker. The
                // indent is written only when it is set, and startNumber only when it is not 1.
                writer.WriteString("marker", level.Marker.ToString());
                if (level.Indent is { } einzug) writer.WriteNumber("indent", KdocStyleJson.Round(einzug));
                if (level.StartNumber != 1) writer.WriteNumber("startNumber", level.StartNumber);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (list.LevelIndentStep != 18) writer.WriteNumber("levelIndentStep", KdocStyleJson.Round(list.LevelIndentStep));
        writer.WriteStartArray("items");
        // Item text is always written. Level 0 is omitted, and runs are written only when the list
        // is non-empty.
        foreach (KdocListItem listItem in list.Items)
        {
            writer.WriteStartObject();
            writer.WriteString("text", listItem.Text);
            if (listItem.Style is { } itemStyle) KdocStyleJson.WriteTextStyle(writer, "style", itemStyle);
            if (listItem.Level != 0) writer.WriteNumber("level", listItem.Level);
            if (listItem.Runs is { Count: > 0 } itemRuns) WriteRuns(writer, itemRuns);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
    #region Runs и якоря

    /// <summary>Пишет флаг, только когда он равен <c>true</c>.</summary>
    public static void WriteIfTrue(Utf8JsonWriter writer, string name, bool value)
    {
        if (value) writer.WriteBoolean(name, true);
    }

    /// <summary>Записывает число, только когда оно отличается от значения по умолчанию.</summary>
    public static void WriteIfNot(Utf8JsonWriter writer, string name, double value, double fallback)
    {
        // The exact comparison happens before rounding. A value that differs from fallback by a
        // tiny amount is therefore still written, and it may round to the same number as the
        // fallback.
        if (value != fallback) writer.WriteNumber(name, KdocStyleJson.Round(value));
    }

    /// <summary>
    /// Rebuilt on every access by joining NeutralTypeNames and KdocObjektarten.Namen with ", ".
    /// </summary>
    private static string KnownTypeNamesText =>
        string.Join(", ", NeutralTypeNames.Concat(KdocObjektarten.Namen));

    /// <summary>
    /// Writes a "runs" array property, so the caller must be inside an object. For an inline
    /// object, advance and ascent are always written and descent only when non-zero, and the object
    /// itself is nested under "inline"."object" through WriteObjectBody.
    /// </summary>
    public static void WriteRuns(Utf8JsonWriter writer, IReadOnlyList<KdocRun> runs)
    {
        writer.WriteStartArray("runs");
        foreach (KdocRun run in runs)
        {
            writer.WriteStartObject();
            writer.WriteString("text", run.Text);
            if (run.Style is { } runStyle) KdocStyleJson.WriteTextStyle(writer, "style", runStyle);
            if (run.Hyphenate is { } hyphenateRun) writer.WriteBoolean("hyphenate", hyphenateRun);
            if (!string.IsNullOrEmpty(run.HyphenationLanguage))
                writer.WriteString("hyphenationLanguage", run.HyphenationLanguage);
            if (run.ParagraphStyle is { } absatzStil) KdocStyleJson.WriteTextStyle(writer, "paragraphStyle", absatzStil);
            // The extra run properties come between the paragraph style and the inline block. They
            // share the run's own object, so their keys must not collide with the keys written
            // here.
            WriteRunLaufmerkmale(writer, run);
            if (run.InlineObject is { } io)
            {
                writer.WriteStartObject("inline");
                writer.WriteNumber("advance", KdocStyleJson.Round(run.InlineWidth));
                writer.WriteNumber("ascent", KdocStyleJson.Round(run.InlineAscent));
                if (run.InlineDescent != 0) writer.WriteNumber("descent", KdocStyleJson.Round(run.InlineDescent));
                writer.WriteStartObject("object");
                WriteObjectBody(writer, io);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// depth is the nesting level of the caller. Each inline object is read one level deeper, so a
    /// run inside an inline object inside a run counts toward the limit of 12.
    /// </summary>
    public static List<KdocRun> ReadRuns(KdocJson node, int depth)
    {
        List<KdocRun> runs = [];
        foreach (KdocJson item in Capped(node, node.Items("runs"), "runs"))
        {
            // A missing text becomes an empty string. Style and hyphenate stay null unless their
            // key is present, which keeps "not given" distinct from false.
            string text = item.String("text", null) ?? string.Empty;
            KdocRun run = new(text,
                item.Has("style") ? KdocStyleJson.ReadTextStyle(item.Child("style")) : null,
                item.Has("hyphenate") ? item.Boolean("hyphenate", false) : null,
                item.String("hyphenationLanguage", null))
            {
                ParagraphStyle = item.Has("paragraphStyle") ? KdocStyleJson.ReadTextStyle(item.Child("paragraphStyle")) : null,
            };
            // The result is assigned back because ReadRunLaufmerkmale returns the run rather than
            // changing it in place.
            run = ReadRunLaufmerkmale(run, item);
            if (item.Has("inline"))
            {
                KdocJson inline = item.Child("inline");
                if (!inline.Has("object"))
                {
                    // The error is reported and the run is still added below, with plain text and
                    // no inline object.
                    inline.Error("Ein mitfliessendes Objekt braucht 'object'.");
                }
                else if (depth + 1 > 12)
                {
                    // Called with depth 11, the check sees 12 and passes; called with depth 12, it
                    // sees 13 and reports this error.
                    inline.Error("Die Verschachtelung ist tiefer als 12 Ebenen.");
                }
                else
                {
                    // The with expression makes a copy of the run that carries the inline object
                    // and its metrics. Missing metrics default to 0.
                    run = run with
                    {
                        InlineObject = ReadObject(inline.Child("object"), depth + 1), InlineWidth = inline.Number("advance", 0),
                        InlineAscent = inline.Number("ascent", 0),
                        InlineDescent = inline.Number("descent", 0),
                    };
                }
            }
            runs.Add(run);
        }
        return runs;
    }
    /// <summary>
    /// A null anchor writes nothing. The references, offsets, width and height are always written;
    /// the alignments, percents, flags and stack order are written only when they differ from their
    /// defaults.
    /// </summary>
    private static void WriteAnchor(Utf8JsonWriter writer, KdocAnchor? anchor)
    {
        if (anchor is null) return;
        writer.WriteStartObject("anchorPlacement");
        writer.WriteString("horizontalReference", anchor.HorizontalReference.ToString());
        if (anchor.HorizontalAlign != default) writer.WriteString("horizontalAlign", anchor.HorizontalAlign.ToString());
        writer.WriteNumber("horizontalOffset", KdocStyleJson.Round(anchor.HorizontalOffset));
        if (anchor.HorizontalPercent is { } horizontalPercent) writer.WriteNumber("horizontalPercent", KdocStyleJson.Round(horizontalPercent));
        writer.WriteString("verticalReference", anchor.VerticalReference.ToString());
        if (anchor.VerticalAlign != default) writer.WriteString("verticalAlign", anchor.VerticalAlign.ToString());
        writer.WriteNumber("verticalOffset", KdocStyleJson.Round(anchor.VerticalOffset));
        if (anchor.VerticalPercent is { } verticalPercent) writer.WriteNumber("verticalPercent", KdocStyleJson.Round(verticalPercent));
        writer.WriteNumber("width", KdocStyleJson.Round(anchor.Width));
        writer.WriteNumber("height", KdocStyleJson.Round(anchor.Height));
        if (anchor.BehindText) writer.WriteBoolean("behindText", true);
        if (anchor.StackOrder != 0) writer.WriteNumber("stackOrder", anchor.StackOrder);
        if (anchor.LargestSide) writer.WriteBoolean("largestSide", true);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The defaults are a Page horizontal reference, a Paragraph vertical reference, no alignment,
    /// zero offsets and sizes, and no flags.
    /// </summary>
    private static KdocAnchor ReadAnchor(KdocJson node)
    {
        double stackOrder = node.Number("stackOrder", 0);
        // stackOrder is read as a double and must be a whole number from 0 to MaxStackOrder. For
        // example, 2.5 fails the Floor test, -1 and infinity fail the range test, and NaN fails
        // because NaN != Math.Floor(NaN); each of these reports an error and uses 0.
        if (stackOrder is < 0 or > MaxStackOrder || stackOrder != Math.Floor(stackOrder))
        {
            node.Error("stackOrder",
                "'stackOrder' muss eine ganze Zahl von 0 bis 4294967295 sein.");
            stackOrder = 0;
        }
        return new KdocAnchor(
            node.Enum("horizontalReference", AnchorHorizontalReference.Page),
            node.Enum("horizontalAlign", AnchorAlignment.None),
            node.Number("horizontalOffset", 0),
            node.OptionalNumber("horizontalPercent"),
            node.Enum("verticalReference", AnchorVerticalReference.Paragraph),
            node.Enum("verticalAlign", AnchorAlignment.None),
            node.Number("verticalOffset", 0),
            node.OptionalNumber("verticalPercent"),
            node.Number("width", 0),
            node.Number("height", 0),
            node.Boolean("behindText", false),
            (long)stackOrder,
            node.Boolean("largestSide", false));
    }

    /// <summary>
    /// Writes the number only when it differs exactly from fallback, and rounds it only after that
    /// test.
    /// </summary>
    public static void WriteOptionalNumber(Utf8JsonWriter writer, string name, double value, double fallback)
    {
        if (value != fallback) writer.WriteNumber(name, KdocStyleJson.Round(value));
    }
    #endregion

    #region Ränder

    /// <summary>
    /// A null end writes nothing. Otherwise kind, length and width are always written.
    /// </summary>
    private static void WriteFrameLineEnd(Utf8JsonWriter writer, string name, LineEnd? end)
    {
        if (end is not { } lineEnd) return;
        writer.WriteStartObject(name);
        writer.WriteString("kind", lineEnd.Kind.ToString());
        writer.WriteNumber("length", KdocStyleJson.Round(lineEnd.Length));
        writer.WriteNumber("width",  KdocStyleJson.Round(lineEnd.Width));
        writer.WriteEndObject();
    }

    /// <summary>
    /// A missing key or a kind of None yields null, so None is never stored.
    /// </summary>
    private static LineEnd? ReadFrameLineEnd(KdocJson d, string name)
    {
        if (!d.Has(name)) return null;
        KdocJson n = d.Child(name);
        LineEndKind kind = n.Enum<LineEndKind>("kind", LineEndKind.None);
        if (kind == LineEndKind.None) return null;
        // Missing sizes take the kind's own default. A value that is negative or not finite also
        // falls back to that default, and larger values are capped at 1000, so a length of 2500
        // becomes 1000 and a length of -3 becomes LineEnd.DefaultLength(kind).
        double length = n.Number("length", LineEnd.DefaultLength(kind));
        double width = n.Number("width", LineEnd.DefaultWidth(kind));
        return new LineEnd(kind,
            double.IsFinite(length) && length >= 0 ? Math.Min(length, 1000) : LineEnd.DefaultLength(kind),
            double.IsFinite(width) && width >= 0 ? Math.Min(width, 1000) : LineEnd.DefaultWidth(kind));
    }

    #endregion

}
