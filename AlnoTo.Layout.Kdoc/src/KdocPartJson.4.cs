/*
 * Turns a JSON node into a KdocObject. It maps the node's kind string to a KdocObjectKind, reads
 * the fields every object shares, then fills the members for that kind. Container kinds re-enter
 * ReadObject with depth + 1, directly or through ReadTable/ReadCell and ReadChildren, so depth
 * counts nesting across all of them. Past a fixed depth, the kinds named in the depth guard are
 * returned with empty bodies. Problems are reported through the node's Error method and reading
 * goes on with defaults, so the caller always gets an object back. WriteInsets is the one writer
 * here and emits a four-number array.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

/// <summary>Reads and writes KDOC objects, tables and boxes in their JSON form.</summary>
public static partial class KdocPartJson
{
    /// <summary>
    /// Reads one object whose nesting level is depth; every nested object is read with depth + 1.
    /// The object is returned even when errors were reported on n.
    /// </summary>
    private static KdocObject ReadObject(KdocJson n, int depth)
    {
        // Only the kinds named in the depth guard below are cut off. For example, a group at depth
        // 12 still reads its children at depth 13, and any of those children that is a table,
        // group or other guarded kind comes back empty.
        const int MaxDepth = 12;
        var kind = n.String(KdocJsonC.Kind);
        // Known kind names map to their own kind. A name that KdocObjektarten.ZuName recognises
        // becomes Erweiterung, and anything else falls to the enum's default value, which the
        // default case of the switch below then handles.
        KdocObjectKind kindValue = kind switch
        {
            KdocObjektarten.Absatz => KdocObjectKind.Text,
            KdocObjektarten.FliessendeForm => KdocObjectKind.Shape,
            KdocObjektarten.Verbindung => KdocObjectKind.Connector,
            KdocObjektarten.FliessFreigabe => KdocObjectKind.FloatClear,
            KdocObjektarten.Bild => KdocObjectKind.Image,
            KdocObjektarten.Seitenzahl => KdocObjectKind.PageNumber,
            KdocObjektarten.Tabelle => KdocObjectKind.Table,
            KdocObjektarten.Aufzaehlung => KdocObjectKind.List,
            KdocObjektarten.Gruppe => KdocObjectKind.Group,
            KdocObjektarten.Boxenfluss => KdocObjectKind.Box,
            KdocObjektarten.Line => KdocObjectKind.Flex,
            KdocObjektarten.Reihung => KdocObjectKind.Grid,
            KdocObjektarten.Initiale => KdocObjectKind.DropCap,
            KdocObjektarten.Teildokument => KdocObjectKind.Partial,
            KdocObjektarten.Bedingung => KdocObjectKind.Conditional,
            KdocObjektarten.Spalten => KdocObjectKind.Columns,
            KdocObjektarten.UmgebrochenerText => KdocObjectKind.RotatedText,
            KdocObjektarten.Diagramm => KdocObjectKind.Chart,
            KdocObjektarten.TextAufPfad => KdocObjectKind.TextPath,
            _ when KdocObjektarten.ZuName(kind) is not null => KdocObjectKind.Erweiterung,
            _ => default,
        };
        // Validation happens after the mapping, so an unknown or missing kind is reported but the
        // object is still built. A kind is accepted when alj contains it (ordinal comparison) or
        // ZuName knows it.
        if (kind is null)
            n.Error(KdocJsonC.Kind, KdocMeldungen.Erwartet + KnownKinds() + KdocMeldungen.Schluss);
        else if (!alj.Contains(kind, StringComparer.Ordinal) && KdocObjektarten.ZuName(kind) is null)
            n.Error(KdocJsonC.Kind, KdocMeldungen.Wert + kind + KdocMeldungen.UnbekannteObjektart + KnownKinds() + KdocMeldungen.Schluss);
        // Shared fields come first for every kind. ArtName keeps the raw kind string only for
        // extensions. Opacity and OutlineLevel default to 1. StructureRole, TextWrap and
        // AnchorPlacement stay null unless their key is present.
        var part = new KdocObject { Kind = kindValue, ArtName = kindValue == KdocObjectKind.Erweiterung ? kind : null,
                                    X = n.Number(KdocJsonC.X), Y = n.Number(KdocJsonC.Y),
                                    Width = n.Number(KdocJsonC.Width), Height = n.Number(KdocJsonC.Height),
                                    Sizing = n.Enum(KdocJsonC.Sizing, SizingMode.Preferred),
                                    Rotation = n.Number(KdocJsonC.Rotation), FlipH = n.Boolean(KdocJsonC.FlipH),
                                    FlipV = n.Boolean(KdocJsonC.FlipV), Opacity = n.Number(KdocJsonC.Opacity, 1),
                                    BlendMode = n.String(KdocJsonC.BlendMode),
                                    GroupResize = ReadGroupResize(n.Child(KdocJsonC.GroupResize)),
                                    DropShadow = ReadShadow(n.Child(KdocJsonC.DropShadow)),
                                    LinkUrl = n.String(KdocJsonC.LinkUrl), LinkTarget = n.String(KdocJsonC.LinkTarget),
                                    Anchor = n.String(KdocJsonC.Anchor), Name = n.String(KdocJsonC.ObjectName),
                                    LinkNext = n.String(KdocJsonC.LinkNext), StyleName = n.String(KdocJsonC.StyleName),
                                    CharacterStyleName = n.String(KdocJsonC.CharacterStyleName),
                                    StructureRole = n.Has(KdocJsonC.StructureRole) ? n.Enum(KdocJsonC.StructureRole, StructureTag.Paragraph) : null,
                                    AltText = n.String(KdocJsonC.AltText), ActualText = n.String(KdocJsonC.ActualText),
                                    TextWrap = n.Has(KdocJsonC.TextWrap) ? ReadTextWrap(n.Child(KdocJsonC.TextWrap)) : null,
                                    AnchorPlacement = n.Has(KdocJsonC.AnchorPlacement) ? ReadAnchorPlacement(n.Child(KdocJsonC.AnchorPlacement)) : null,
                                    WrapPolygon = n.Numbers(KdocJsonC.WrapPolygon), OutlineTitle = n.String(KdocJsonC.OutlineTitle),
                                    OutlineLevel = n.Integer(KdocJsonC.OutlineLevel, 1), CrossReferenceName = n.String(KdocJsonC.CrossReferenceName),
                                    Float = n.Enum(KdocJsonC.Float, FloatSide.None) };
        // Each footnote becomes a pair of content index (0 if missing) and text (empty string if
        // missing or null). Footnotes are only assigned when the key exists.
        if (n.Has(KdocJsonC.Fussnoten))
            part.Footnotes = n.Items(KdocJsonC.Fussnoten).Select(f => (f.Integer(KdocJsonC.Inhaltsindex, 0), f.String(KdocJsonC.Text, "") ?? "")).ToList();
        part.LayerNames.AddRange(n.Strings(KdocJsonC.LayerNames));
        // These helpers write straight into part; they take the node and the object rather than
        // returning values.
        ReadSizingModes(n, part);
        ReadWrap(n, part);
        ReadColumnSpans(n, part);
        ReadAttachment(n, part);
        ReadConditions(n.Child(KdocJsonC.BedingungenAttr), part);
        // Index markers are built only when the key exists, so IndexMarkers keeps its initial
        // value otherwise.
        if (n.Has(KdocJsonC.IndexMarkers))
        {
            var markers = new List<KdocIndexMarker>();
            foreach (var marker in n.Items(KdocJsonC.IndexMarkers))
            {
                // Portion items that do not read as a string are skipped rather than stored as
                // empty entries.
                var portions = new List<string>();
                foreach (var p in marker.Items(KdocJsonC.Portions))
                    if (p.SelfString() is { } pv) portions.Add(pv);
                // A missing marker name becomes an empty string, while lemma, letter, range and
                // see stay null when absent.
                markers.Add(new KdocIndexMarker(marker.String(KdocJsonC.MarkerName, null) ?? string.Empty,
                    marker.String(KdocJsonC.Lemma), marker.String(KdocJsonC.Letter), marker.String(KdocJsonC.Range),
                    marker.String(KdocJsonC.See), portions));
            }
            part.IndexMarkers = markers;
        }
        // The depth check comes after the shared fields, so an over-deep container still keeps its
        // position, links and markers. Only its body is dropped: a table gets an empty KdocTable,
        // a group an empty list, and the other guarded kinds get no Items at all.
        if (depth > MaxDepth && kindValue is KdocObjectKind.Table or KdocObjectKind.Group or KdocObjectKind.Box
                or KdocObjectKind.Flex or KdocObjectKind.Grid or KdocObjectKind.Conditional or KdocObjectKind.Columns)
        {
            n.Error($"{KdocMeldungen.VerschachtelungsTiefe}{MaxDepth}{KdocMeldungen.UeberschritteBlock}" + KdocMeldungen.BlockLeer);
            part.Kind = kindValue;
            part.Table = kindValue == KdocObjectKind.Table ? new KdocTable() : null;
            part.Items = kindValue == KdocObjectKind.Group ? new List<KdocObject>() : null;
            return part;
        }
        switch (kindValue)
        {
            // When runs are present they take the place of plain text. Without them, Text is the
            // string value or an empty string.
            case KdocObjectKind.Text:
                part.Style = KdocStyleJson.ReadTextStyle(n.Child(KdocJsonC.Style));
                if (n.Has(KdocJsonC.Runs))
                    part.Runs = ReadRuns(n, depth);
                else
                    part.Text = n.String(KdocJsonC.Text) ?? string.Empty;
                // HyphenationEnabled and TextVerticalAlignment are only assigned when their keys
                // exist, so an absent key leaves them at their initial values instead of forcing
                // false or Top.
                if (n.Has(KdocJsonC.HyphenationEnabled))
                    part.HyphenationEnabled = n.Boolean(KdocJsonC.HyphenationEnabled, false);
                part.HyphenationLanguage = n.String(KdocJsonC.HyphenationLanguage);
                part.TextPadding = n.Numbers(KdocJsonC.Padding);
                part.LineNumbered = n.Boolean(KdocJsonC.LineNumbered, false);
                if (n.Has(KdocJsonC.VerticalAlignment))
                    part.TextVerticalAlignment = n.Enum(KdocJsonC.VerticalAlignment, VerticalAlignment.Top);
                break;
            case KdocObjectKind.Shape:
                part.Shape = n.Enum(KdocJsonC.FormelementeForm, ShapeKind.Rectangle);
                part.Points = n.Numbers(KdocJsonC.Punkte);
                // A shape is closed when the key is absent. When the key is present, its boolean
                // value decides.
                part.ShapeClosed = !n.Has(KdocJsonC.ShapeClosed) || n.Boolean(KdocJsonC.ShapeClosed, false);
                ReadSpecialGeometry(n, part);
                part.FillColor = n.Color(KdocJsonC.FillColor, n.Has(KdocJsonC.FillColorSpace));
                part.FillColorSpace = ColorSpaceName(n.Child(KdocJsonC.FillColorSpace));
                part.FillTints = n.Color(KdocJsonC.FillTints, true);
                part.FillGradient = ReadGradient(n.Child(KdocJsonC.FillGradient));
                part.DropShadowOutline = n.Boolean(KdocJsonC.DropShadowOutline, false);
                part.StrokeColor = n.Color(KdocJsonC.StrokeColor, n.Has(KdocJsonC.StrokeColorSpace));
                part.StrokeColorSpace = ColorSpaceName(n.Child(KdocJsonC.StrokeColorSpace));
                part.StrokeTints = n.Color(KdocJsonC.StrokeTints, true);
                part.LineWidth = n.Number(KdocJsonC.LineWidth, 1);
                part.Dash = n.Enum(KdocJsonC.Strichmuster, TableLineDash.Solid);
                part.LineCap = n.Enum(KdocJsonC.LineCap, LineCap.Butt);
                part.LineJoin = n.Enum(KdocJsonC.LineJoin, LineJoin.Miter);
                // Dash lengths are kept only when there is at least one value and all values are
                // positive. For example, [3, 2] is kept, while [3, 0] or [] gives null.
                part.DashLengths = n.Numbers(KdocJsonC.DashLengths) is { Count: > 0 } lengths && lengths.All(v => v > 0) ? lengths : null;
                part.StartLineEnd = ReadLineEnd(n, KdocJsonC.StartLineEnd);
                part.EndLineEnd = ReadLineEnd(n, KdocJsonC.EndLineEnd);
                ReadPattern(n, part);
                break;
            // A connector names the objects it joins and how it attaches to them; it does not hold
            // coordinates for its ends here.
            case KdocObjectKind.Connector:
                part.SourceName = n.String(KdocJsonC.Quellname);
                part.TargetName = n.String(KdocJsonC.Zielname);
                part.SourceGlue = n.Enum(KdocJsonC.Quellhaftpunkt, GluePoint.Automatic);
                part.TargetGlue = n.Enum(KdocJsonC.Zielhaftpunkt, GluePoint.Automatic);
                part.Routing = n.Enum(KdocJsonC.Leitweg, ConnectorRouting.Straight);
                part.Gap = n.Number(KdocJsonC.Abstand, 0);
                part.StrokeColor = n.Color(KdocJsonC.StrokeColor, false);
                part.LineWidth = n.Number(KdocJsonC.LineWidth, 1);
                part.Dash = n.Enum(KdocJsonC.Strichmuster, TableLineDash.Solid);
                // The arrow at the target is on unless the key says otherwise. The arrow at the
                // source is off unless the key is present and true. The arrow size defaults to 8.
                part.ArrowAtTarget = !n.Has(KdocJsonC.ArrowAtTarget) || n.Boolean(KdocJsonC.ArrowAtTarget, false);
                part.ArrowAtSource = n.Has(KdocJsonC.ArrowAtSource) && n.Boolean(KdocJsonC.ArrowAtSource, false);
                part.ArrowSize = n.Number(KdocJsonC.ArrowSize, 8);
                part.StartLineEnd = ReadLineEnd(n, KdocJsonC.ConnectorStartLineEnd);
                part.EndLineEnd = ReadLineEnd(n, KdocJsonC.ConnectorEndLineEnd);
                break;
            case KdocObjectKind.Image:
                part.Source = n.String(KdocJsonC.ImageSource);
                part.Fit = n.Enum(KdocJsonC.ImageFit, ImageFit.Cover);
                part.Alignment = n.Enum(KdocJsonC.Alignment, ImageAnchor.Center);
                // A crop scale and offsets of 0 are the defaults when the keys are absent.
                part.CropScale = n.Number(KdocJsonC.ImageCropScale, 0);
                part.CropOffsetX = n.Number(KdocJsonC.ImageCropOffsetX, 0);
                part.CropOffsetY = n.Number(KdocJsonC.ImageCropOffsetY, 0);
                break;
            case KdocObjectKind.Table: part.Table = ReadTable(n, depth); break;
            case KdocObjectKind.List: part.List = ReadList(n, depth); break;
            // Group children are passed through Capped with the parent node and key, then each is
            // read one level deeper.
            case KdocObjectKind.Group: part.Items = [.. Capped(n, n.Items(KdocJsonC.Kinder), KdocJsonC.Kinder).Select(c => ReadObject(c, depth + 1))]; break;
            // Box, flex and grid containers read their own layout settings, then share
            // ReadChildren for their children.
            case KdocObjectKind.Box: part.Box = ReadBox(n); part.Items = ReadChildren(n, depth); break;
            case KdocObjectKind.Flex: part.Flex = ReadFlexContainer(n); part.Items = ReadChildren(n, depth); break;
            case KdocObjectKind.Grid: part.Grid = ReadGridContainer(n); part.Items = ReadChildren(n, depth); break;
            case KdocObjectKind.DropCap: part.DropCap = ReadDropCap(n); break;
            case KdocObjectKind.Columns:
                // The column count is read as a number and cast to int, which truncates toward
                // zero. For example, 2.9 gives 2.
                part.Columns = new KdocColumns { Count = (int)n.Number(KdocJsonC.ColumnCount), Gap = n.Number(KdocJsonC.Gutter) };
                part.Items = ReadChildren(n, depth);
                break;
            case KdocObjectKind.RotatedText:
                part.Text = n.String(KdocJsonC.Text);
                part.Style = KdocStyleJson.ReadTextStyle(n.Child(KdocJsonC.Style));
                part.Clockwise = n.Boolean(KdocJsonC.Clockwise, false);
                break;
            case KdocObjectKind.Chart:
                // Axis colour, categories and series are copied into the chart's own collections.
                // Each category is its text or an empty string, and each series is named or given
                // an empty name.
                var chart = new KdocChart { Kind = n.Enum(KdocJsonC.ChartKind, ChartKind.Column), LabelSize = n.Number(KdocJsonC.LabelSize) };
                var chartAxisColor = n.Color(KdocJsonC.AxisColor, false);
                if (chartAxisColor is not null) chart.AxisColor.AddRange(chartAxisColor);
                foreach (var c in n.Items(KdocJsonC.Categories))
                    chart.Categories.Add(c.String(KdocJsonC.Text) ?? string.Empty);
                foreach (var s in n.Items(KdocJsonC.Series))
                {
                    var series = new KdocChartSeries { Name = s.String(KdocJsonC.Name) ?? string.Empty };
                    var chartSeriesValues = s.Numbers(KdocJsonC.SeriesValues);
                    if (chartSeriesValues is not null) series.Values.AddRange(chartSeriesValues);
                    var chartSeriesColor = s.Color(KdocJsonC.Color, false);
                    if (chartSeriesColor is not null) series.Color.AddRange(chartSeriesColor);
                    // ReadSeries runs after the base series fields are set, and ReadChart runs
                    // after all series have been added.
                    KdocChartJson.ReadSeries(s, series);
                    chart.Series.Add(series);
                }
                KdocChartJson.ReadChart(n, chart);
                part.Chart = chart;
                break;
            case KdocObjectKind.TextPath:
                // Text defaults to empty and the font to Helvetica. The path coordinates and
                // colour are only copied when present.
                var textPath = new KdocTextPath { Text = n.String(KdocJsonC.Text) ?? string.Empty, Font = n.Enum(KdocJsonC.Font, StandardFont.Helvetica), FontSize = n.Number(KdocJsonC.FontSize) };
                var textPathPath = n.Numbers(KdocJsonC.TextPath);
                if (textPathPath is not null) textPath.Path.AddRange(textPathPath);
                var textPathColor = n.Color(KdocJsonC.Color, false);
                if (textPathColor is not null) textPath.Color.AddRange(textPathColor);
                part.TextPath = textPath;
                break;
            case KdocObjectKind.Partial:
                part.TemplateName = n.String(KdocJsonC.Teilname);
                // Arguments are keyed ordinally, so case matters. An argument without a name is
                // skipped, a missing value becomes an empty string, and a repeated name keeps its
                // last value.
                var arguments = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var arg in n.Items(KdocJsonC.Argumente))
                {
                    var argumentName = arg.String(KdocJsonC.Name);
                    if (argumentName is not null) arguments[argumentName] = arg.String(KdocJsonC.Value) ?? string.Empty;
                }
                part.Arguments = arguments;
                break;
            case KdocObjectKind.Conditional:
                // A conditional is visible unless the key says otherwise. Its single content
                // object is read one level deeper, or left null when absent.
                part.Visible = n.Has(KdocJsonC.BedingungSichtbar) ? n.Boolean(KdocJsonC.BedingungSichtbar, true) : true;
                part.LayerName = n.String(KdocJsonC.LayerName);
                part.Content = n.Has(KdocJsonC.Content) ? ReadObject(n.Child(KdocJsonC.Content), depth + 1) : null;
                break;
            // A float clear carries only the shared fields read above.
            case KdocObjectKind.FloatClear:
                break;
            // Kinds without their own case, such as PageNumber, extensions and unknown kinds, land
            // here. A handler returned by ZuObjekt reads the rest itself, given the same depth.
            // Without a handler, a format string (defaulting to StandardFormat) and a text style
            // are read.
            default:
                var extension = KdocObjektarten.ZuObjekt(part);
                if (extension is not null)
                    extension.Lies(n, part, depth);
                else
                {
                    part.Format = n.String(KdocJsonC.Format, KdocJsonC.StandardFormat);
                    part.Style = KdocStyleJson.ReadTextStyle(n.Child(KdocJsonC.Style));
                }
                break;
        }
        return part;
    }

    /// <summary>Reads a decimal written as an invariant-culture string; an unparsable value is reported and read as missing.</summary>
    public static decimal? ReadDecimal(KdocJson node, string name)
    {
        // A missing or empty string gives null with no error. Only a non-empty string that fails
        // to parse is reported. Parsing uses the invariant culture with NumberStyles.Number, so
        // "1,234.50" reads as 1234.50, while "abc" is reported and gives null.
        var text = node.String(name, null);
        if (text is null || text.Length <= 0) return null;
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            return value;
        node.Error(name, KdocMeldungen.Wert + text + KdocMeldungen.KeineDezimalzahl);
        return null;
    }

    /// <summary>
    /// Reads table settings, column widths, edge lines, backgrounds, merges and rows. Cell objects
    /// are read one level deeper than the table itself.
    /// </summary>
    private static KdocTable ReadTable(KdocJson n, int depth)
    {
        // The limit counts cells across all rows together, not per row.
        const int MaxCells = 100000;
        // Border width defaults to 0.75 and RepeatHeader to true. HeaderRows and HeaderColumns
        // default to -1 when absent.
        var table = new KdocTable
        {
            BorderWidth = n.Number(KdocJsonC.TableBorderWidth, 0.75),
            BorderColor = n.Color(KdocJsonC.BorderColor, false),
            HasHeader = n.Boolean(KdocJsonC.HasHeader, false),
            HyphenationEnabled = n.Has(KdocJsonC.HyphenationEnabled) ? n.Boolean(KdocJsonC.HyphenationEnabled, false) : (bool?)null,
            HyphenationLanguage = n.String(KdocJsonC.HyphenationLanguage),
            HeaderRows = n.Integer(KdocJsonC.HeaderRows, -1),
            HeaderColumns = n.Integer(KdocJsonC.HeaderColumns, -1),
            HasHeaderColumn = n.Boolean(KdocJsonC.HasHeaderColumn, false),
            HeaderBackground = n.Color(KdocJsonC.HeaderBackground, false),
            RepeatHeader = n.Boolean(KdocJsonC.RepeatHeader, true),
            BorderSpacing = n.Number(KdocJsonC.BorderSpacing, 0),
            HeaderColumnBackground = n.Color(KdocJsonC.HeaderColumnBackground, false),
            OuterTop = ReadLine(n.Child(KdocJsonC.OuterTop)),
            OuterRight = ReadLine(n.Child(KdocJsonC.OuterRight)),
            OuterBottom = ReadLine(n.Child(KdocJsonC.OuterBottom)),
            OuterLeft = ReadLine(n.Child(KdocJsonC.OuterLeft)),
            InnerHorizontal = ReadLine(n.Child(KdocJsonC.InnerHorizontal)),
            InnerVertical = ReadLine(n.Child(KdocJsonC.InnerVertical)),
        };
        // Each column item is read as a bare number, in order.
        foreach (var column in n.Items(KdocJsonC.Columns))
            table.Columns.Add(column.SelfNumber());
        ReadEdgeLines(n, KdocJsonC.RowBottomLines, KdocJsonC.Row, table.RowBottomLines);
        ReadEdgeLines(n, KdocJsonC.ColumnRightLines, KdocJsonC.Column, table.ColumnRightLines);
        ReadBackgrounds(n, KdocJsonC.RowBackgrounds, table.RowBackgrounds);
        ReadBackgrounds(n, KdocJsonC.ColumnBackgrounds, table.ColumnBackgrounds);
        foreach (var hyphenation in n.Items(KdocJsonC.ColumnHyphenation))
        {
            table.ColumnHyphenation.Add(new KdocColumnHyphenation(
                hyphenation.Integer(KdocJsonC.Column, 0),
                hyphenation.Has(KdocJsonC.HyphenationEnabled) ? hyphenation.Boolean(KdocJsonC.HyphenationEnabled, false) : (bool?)null,
                hyphenation.String(KdocJsonC.HyphenationLanguage, null)));
        }
        // Each merge reads row, column and both spans, with 0 for any missing value.
        foreach (var merge in n.Items(KdocJsonC.Merges))
            table.Merges.Add(new KdocMerge(merge.Integer(KdocJsonC.MergeRow, 0), merge.Integer(KdocJsonC.MergeColumn, 0),
                merge.Integer(KdocJsonC.MergeRowSpan, 0), merge.Integer(KdocJsonC.MergeColumnSpan, 0)));
        var cellCount = 0;
        foreach (var row in n.Items(KdocJsonC.Rows))
        {
            var cells = new List<KdocTableCell>();
            foreach (var cell in row.SelfItems())
            {
                // The counter is incremented before the check. With MaxCells at 100000, cells 1 to
                // 100000 are read and the 100001st triggers the error.
                if (++cellCount > MaxCells)
                {
                    n.Error(KdocJsonC.Rows, KdocMeldungen.ZuVieleZellen + MaxCells.ToString(CultureInfo.InvariantCulture) + KdocMeldungen.ZellenAbgeschnitten);
                    // The partly filled row is still added, then the method returns. Any later
                    // cells and rows are dropped.
                    table.Rows.Add(cells);
                    return table;
                }
                cells.Add(ReadCell(cell, depth));
            }
            table.Rows.Add(cells);
        }
        return table;
    }

    /// <summary>
    /// A missing padding defaults to 4 and a missing background image fit to Stretch. The cell's
    /// objects go through Capped and are read one level deeper.
    /// </summary>
    private static KdocTableCell ReadCell(KdocJson n, int depth)
    {
        var cell = new KdocTableCell
        {
            Background = n.Color(KdocJsonC.CellBackground, false),
            BackgroundGradient = ReadGradient(n.Child(KdocJsonC.BackgroundGradient)),
            HyphenationEnabled = n.Has(KdocJsonC.HyphenationEnabled) ? n.Boolean(KdocJsonC.HyphenationEnabled, false) : (bool?)null,
            HyphenationLanguage = n.String(KdocJsonC.HyphenationLanguage),
            Padding = n.Number(KdocJsonC.Padding, 4),
            Spacing = n.Number(KdocJsonC.Spacing, 0),
            VerticalAlignment = n.Enum(KdocJsonC.VerticalAlignment, VerticalAlignment.Top),
            BorderTop = ReadLine(n.Child(KdocJsonC.BorderTop)),
            BorderRight = ReadLine(n.Child(KdocJsonC.BorderRight)),
            BorderBottom = ReadLine(n.Child(KdocJsonC.BorderBottom)),
            BorderLeft = ReadLine(n.Child(KdocJsonC.BorderLeft)),
            BackgroundImageSource = n.String(KdocJsonC.BackgroundImageSource),
            BackgroundImageFit = n.Enum(KdocJsonC.BackgroundImageFit, ImageFit.Stretch),
        };
        foreach (var item in Capped(n, n.Items(KdocJsonC.Objects), KdocJsonC.Objects))
            cell.Objects.Add(ReadObject(item, depth + 1));
        return cell;
    }

    /// <summary>
    /// Each item is both the line and the holder of its index, which defaults to 0. Items whose
    /// line reads as null are skipped, so lines only ever holds entries with a real line.
    /// </summary>
    private static void ReadEdgeLines(KdocJson n, string key, string indexKey, List<KdocEdgeLine> lines)
    {
        foreach (var item in n.Items(key))
        {
            var line = ReadLine(item);
            if (line is not null)
                lines.Add(new KdocEdgeLine(item.Integer(indexKey, 0), line));
        }
    }

    private static KdocLine? ReadLine(KdocJson n)
    {
        // An absent or JSON-null line means "no line" and is not an error.
        if (!n.Exists || n.IsNull) return null;
        // Any other non-object value is reported and also treated as no line.
        if (!n.IsObject)
        {
            n.Error(KdocMeldungen.LinieErwartet);
            return null;
        }
        // Width has no explicit default, and the dash pattern defaults to Solid.
        return new KdocLine
        {
            Width = n.Number(KdocJsonC.Width),
            Color = n.Color(KdocJsonC.Color, false),
            Dash = n.Enum(KdocJsonC.Strichmuster, TableLineDash.Solid),
            ColorSpace = ColorSpaceName(n.Child(KdocJsonC.ColorSpace)),
            Tints = n.Color(KdocJsonC.Tints, true),
        };
    }

    /// <summary>
    /// Shared by box, flex, grid and columns. Children go through Capped and are each read one
    /// level deeper, and the list is empty when there are none.
    /// </summary>
    private static List<KdocObject> ReadChildren(KdocJson n, int depth)
    {
        var children = new List<KdocObject>();
        foreach (var child in Capped(n, n.Items(KdocJsonC.Kinder), KdocJsonC.Kinder))
            children.Add(ReadObject(child, depth + 1));
        return children;
    }

    private static void WriteInsets(Utf8JsonWriter writer, string name, IReadOnlyList<double>? insets)
    {
        // Nothing is written, not even the property name, unless there are exactly four values.
        // For example, three insets leave the key out entirely.
        if (insets is null || insets.Count != 4) return;
        writer.WriteStartArray(name);
        foreach (var inset in insets)
            writer.WriteNumberValue(KdocStyleJson.Round(inset));
        writer.WriteEndArray();
    }

    /// <summary>
    /// Fills the common box fields, then passes the box to ReadBoxDetails, whose result is
    /// returned. Width and spacing default to 0 and alignment to Start.
    /// </summary>
    private static KdocBox ReadBox(KdocJson n)
        => ReadBoxDetails(n, new KdocBox
        {
            Padding = n.Numbers(KdocJsonC.Padding),
            Margin = n.Numbers(KdocJsonC.Margin),
            BorderTop = ReadLine(n.Child(KdocJsonC.BorderTop)),
            BorderRight = ReadLine(n.Child(KdocJsonC.BorderRight)),
            BorderBottom = ReadLine(n.Child(KdocJsonC.BorderBottom)),
            BorderLeft = ReadLine(n.Child(KdocJsonC.BorderLeft)),
            BackgroundColor = n.Color(KdocJsonC.BackgroundColor, false),
            BackgroundGradient = ReadGradient(n.Child(KdocJsonC.BackgroundGradient)),
            Shadow = ReadShadow(n.Child(KdocJsonC.Shadow)),
            CollapseChildMargins = n.Boolean(KdocJsonC.CollapseChildMargins, false),
            Width = n.Number(KdocJsonC.BoxWidth, 0),
            Alignment = n.Enum(KdocJsonC.Alignment, BoxAlignment.Start),
            Spacing = n.Number(KdocJsonC.Spacing, 0),
        });

    private static GroupResizeBehavior ReadGroupResize(KdocJson n)
    {
        // An absent or JSON-null node gives the type's default value. A present node reads each
        // axis separately, and each falls back to Scale.
        if (!n.Exists || n.IsNull) return default;
        return new GroupResizeBehavior(n.Enum(KdocJsonC.HorizontalResize, GroupResizeMode.Scale),
            n.Enum(KdocJsonC.VerticalResize, GroupResizeMode.Scale));
    }
}
