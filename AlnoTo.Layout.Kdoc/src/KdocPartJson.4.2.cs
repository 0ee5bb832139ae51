/*
 * Turns KdocJson nodes into KdocObject models and writes two object parts, frame insets and object
 * effects, back through a Utf8JsonWriter. ReadObject is the hub: it maps the 'type' string to a
 * KdocObjectKind, fills the fields that every object shares, runs the format-specific readers,
 * then switches on the kind to per-kind readers. Those readers recurse back into ReadObject with a
 * growing depth through group items, ReadChildren, ReadCell and conditional content. Input size is
 * bounded three ways: nesting by KdocFormat.MaxObjectDepth, children per container by Capped, and
 * cells per table by KdocFormat.MaxTableCells. Missing values take defaults, and invalid ones are
 * reported through the node's Error before a default or null is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Kdoc;

/// <summary>Lesen und Schreiben der Objekte.</summary>
public static partial class KdocPartJson
{
    /// <summary>Liest die Bildfuellung eines Knotens.</summary>
    /// <param name="d">Ihr Woerterbuch.</param>
    /// <returns>Die Fuellung, <c>null</c> ohne die Angabe oder bei ungueltigen Daten.</returns>
    public static ShapeImageFill? ReadImageFill(KdocJson d)
    {
        // A missing 'imageFill' key is not an error; the object simply has no image fill.
        if (!d.Has("imageFill"))
        {
            return null;
        }

        KdocJson im = d.Child("imageFill");
        byte[] bytes;

        // A missing 'data' field becomes the empty string, which decodes to zero bytes and is
        // rejected by the size check below. Malformed Base64 is reported here and yields null.
        try { bytes = Convert.FromBase64String(im.String("data") ?? ""); }
        catch (FormatException) { im.Error("data", "Die Bildfuellung ist kein gueltiges Base64."); return null; }

        // The bound applies to the decoded byte count, not the Base64 text, and is inclusive: 1 to
        // MaxImageFillBytes bytes pass.
        if (bytes.Length == 0 || bytes.Length > MaxImageFillBytes) { im.Error("data", $"Eine Bildfuellung braucht zwischen 1 und {MaxImageFillBytes} Bytes."); return null; }

        // Reads a four-number array. An absent field silently gives the fallback, while a present
        // field with another count is reported and also gives the fallback, so the indexing below
        // always sees four entries.
        IReadOnlyList<double> Four(KdocJson l, string name, double[] fallback)
        {
            IReadOnlyList<double>? m = l.Numbers(name);

            if (m == null)
            {
                return fallback;
            }

            if (m.Count != 4)
            {
                l.Error(name, "Erwartet werden vier Zahlen.");
                return fallback;
            }

            return m;
        }

        // Defaults are zero insets for crop and fill rectangle, and tile offset 0,0 with scale
        // 1,1. For example "tile": [0.5, 0, 2, 2] gives TileOffsetX 0.5, TileOffsetY 0 and both
        // scales 2.
        IReadOnlyList<double> c = Four(im, "crop", [0, 0, 0, 0]);
        IReadOnlyList<double> e = Four(im, "fillRect", [0, 0, 0, 0]);
        IReadOnlyList<double> t = Four(im, "tile", [0, 0, 1, 1]);

        return new ShapeImageFill(bytes)
        {
            Mode = im.Enum("mode", ShapeImageFillMode.Stretch),
            SourceCrop = new FractionalInsets(c[0], c[1], c[2], c[3]),
            FillRect = new FractionalInsets(e[0], e[1], e[2], e[3]),
            TileOffsetX = t[0],
            TileOffsetY = t[1],
            TileScaleX = t[2],
            TileScaleY = t[3]
        };
    }

    /// <summary>
    /// Without fields the wrap has mode None, side BothSides and four zero insets.
    /// </summary>
    private static KdocTextWrap ReadTextWrap(KdocJson node) =>
        new(node.Enum("mode", TextWrapMode.None),
            node.Enum("side", TextWrapSide.BothSides),
            node.Number("insetLeft", 0),
            node.Number("insetRight", 0),
            node.Number("insetTop", 0),
            node.Number("insetBottom", 0));

    /// <summary>
    /// Top-level objects start at depth 1; every nested read goes through the overload below with
    /// depth + 1.
    /// </summary>
    private static KdocObject ReadObject(KdocJson node) => ReadObject(node, depth: 1);

    /// <summary>
    /// Reads one object in fixed phases: resolve the kind, fill the shared fields, run the
    /// format-specific readers and effects, read index markers, stop early for containers nested
    /// too deep, and finally read the kind-specific fields.
    /// </summary>
    private static KdocObject ReadObject(KdocJson node, int depth)
    {
        string? typeName = node.String("type");
        // The listed names map directly. A name that is unlisted but known to
        // KdocObjektarten.ZuName becomes the extension kind Erweiterung. Any other name falls back
        // to Text, so an object with an unknown type is still read as text after the error below.
        KdocObjectKind kind = typeName switch
        {
            "text" => KdocObjectKind.Text,
            "shape" => KdocObjectKind.Shape,
            "connector" => KdocObjectKind.Connector,
            "floatClear" => KdocObjectKind.FloatClear,
            "image" => KdocObjectKind.Image,
            "pageNumber" => KdocObjectKind.PageNumber,
            "table" => KdocObjectKind.Table,
            "list" => KdocObjectKind.List,
            "group" => KdocObjectKind.Group,
            "box" => KdocObjectKind.Box,
            "flex" => KdocObjectKind.Flex,
            "grid" => KdocObjectKind.Grid,
            "dropCap" => KdocObjectKind.DropCap,
            "partial" => KdocObjectKind.Partial,
            "conditional" => KdocObjectKind.Conditional,
            "columns" => KdocObjectKind.Columns,
            "rotatedText" => KdocObjectKind.RotatedText,
            "chart" => KdocObjectKind.Chart,
            "textPath" => KdocObjectKind.TextPath,
            _ when KdocObjektarten.ZuName(typeName) is not null => KdocObjectKind.Erweiterung,
            _ => KdocObjectKind.Text
        };

        // The error only reports the problem; the object is still built with the kind chosen
        // above.
        if (typeName is null)
        {
            node.Error("type", "Ein Objekt braucht ein 'type'-Feld. Erlaubt sind: " + KnownTypeNamesText + ".");
        }
        else if (!NeutralTypeNames.Contains(typeName, StringComparer.Ordinal) && KdocObjektarten.ZuName(typeName) is null)
        {
            node.Error("type", "'" + typeName + "' ist keine bekannte Objektart. Erlaubt sind: " + KnownTypeNamesText + ".");
        }

        // ArtName keeps the raw type string only for extension objects, since their kind alone
        // does not say which registered type they are. 'role' and 'textWrap' are read only when
        // present, so an absent key leaves null rather than a default value.
        KdocObject obj = new()
        {
            Kind = kind,
            ArtName = kind == KdocObjectKind.Erweiterung ? typeName : null,
            X = node.Number("x", 0),
            Y = node.Number("y", 0),
            Width = node.Number("width", 0),
            Height = node.Number("height", 0),
            Sizing = node.Enum("sizing", SizingMode.Fixed),
            Rotation = node.Number("rotation", 0),
            FlipH = node.Boolean("flipH", false),
            FlipV = node.Boolean("flipV", false),
            Opacity = node.Number("opacity", 1),
            BlendMode = node.String("blendMode"),
            GroupResize = ReadGroupResize(node.Child("groupResize")) ?? default,
            DropShadow = ReadShadow(node.Child("dropShadow")),
            LinkUrl = node.String("linkUrl"),
            LinkTarget = node.String("linkTarget"),
            Anchor = node.String("anchor"),
            Name = node.String("frameName"),
            LinkNext = node.String("linkNext"),
            StyleName = node.String("styleName"),
            CharacterStyleName = node.String("characterStyleName"),
            StructureRole = node.Has("role") ? node.Enum("role", StructureTag.Document) : null,
            AltText = node.String("altText"),
            ActualText = node.String("actualText"),
            TextWrap = node.Has("textWrap") ? ReadTextWrap(node.Child("textWrap")) : null,
            AnchorPlacement = node.Has("anchorPlacement") ? ReadAnchor(node.Child("anchorPlacement")) : null,
            WrapPolygon = node.Numbers("wrapPolygon"),
            OutlineTitle = node.String("outlineTitle"),
            OutlineLevel = node.Integer("outlineLevel", 1),
            CrossReferenceName = node.String("crossReferenceName"),
            Float = node.Enum("float", FloatSide.None)
        };

        if (node.Has("footnotes"))
        {
            // Each footnote becomes a (number, text) pair; a missing number reads as 0 and missing
            // text as the empty string.
            obj.Footnotes = node.Items("footnotes").Select(f => (f.Integer("number", 0), f.String("text") ?? "")).ToList();
        }
        obj.LayerNames.AddRange(node.Strings("layers"));

        // These readers run before the depth check, so even a container that is cut off below
        // keeps its shared and format-specific fields.
        ReadVisio(node, obj);
        ReadIdml(node, obj);
        ReadPptxObject(node, obj);
        ReadFliesstextA(node, obj);
        ReadObjectEffects(node.Child("objectEffects"), obj);
        if (node.Has("indexMarkers"))
        {
            List<KdocIndexMarker> markers = [];

            // Each marker needs a term and gets the empty string if it has none; 'seeAlso' entries
            // that are not plain strings are dropped rather than reported.
            foreach (KdocJson m in node.Items("indexMarkers"))
            {
                List<string> seeAlso = [];

                foreach (KdocJson s in m.Items("seeAlso"))
                {
                    string? v = s.SelfString();

                    if (v is not null)
                    {
                        seeAlso.Add(v);
                    }
                }

                markers.Add(new KdocIndexMarker(m.String("term") ?? "", m.String("subTerm"), m.String("sortKey"), m.String("subSortKey"), m.String("see"), seeAlso));
            }

            obj.IndexMarkers = markers;
        }

        // Only the container kinds are cut off past the limit. A container at depth MaxObjectDepth
        // + 1 is kept, but none of its children are read.
        if (depth > KdocFormat.MaxObjectDepth && kind is KdocObjectKind.Table or KdocObjectKind.List or KdocObjectKind.Group or KdocObjectKind.Box or KdocObjectKind.Flex or KdocObjectKind.Grid or KdocObjectKind.Columns or KdocObjectKind.Conditional)
        {
            node.Error("Die Verschachtelung ist tiefer als " + KdocFormat.MaxObjectDepth + " Ebenen. Tiefer wird nicht gelesen — eine .kdoc kann aus fremder Hand kommen.");

            obj.Kind = kind;
            // A capped table gets an empty KdocTable and a capped group an empty item list. Box,
            // Flex, Grid, Columns, List and Conditional keep their kind but leave their container
            // properties unset.
            obj.Table = kind == KdocObjectKind.Table ? new KdocTable() : null;
            obj.Items = kind == KdocObjectKind.Group ? [] : null;
            return obj;
        }

        switch (kind)
        {
            case KdocObjectKind.Text:
                obj.Style = KdocStyleJson.ReadTextStyle(node.Child("style"));
                // When 'runs' is present it takes precedence and 'text' is ignored.
                if (node.Has("runs"))
                {
                    obj.Runs = ReadRuns(node, depth);
                }
                else
                {
                    obj.Text = node.String("text") ?? "";
                }
                // Hyphenation, like vertical alignment below, is set only when its key exists, so
                // absence leaves the property at its own default instead of forcing false or Top.
                if (node.Has("hyphenate"))
                {
                    obj.HyphenationEnabled = node.Boolean("hyphenate", false);
                }
                obj.HyphenationLanguage = node.String("hyphenationLanguage");
                obj.TextPadding = node.Numbers("padding");
                obj.LineNumbered = node.Boolean("lineNumbered", false);
                if (node.Has("verticalAlignment"))
                {
                    obj.TextVerticalAlignment = node.Enum("verticalAlignment", VerticalAlignment.Top);
                }
                break;
            case KdocObjectKind.Shape:
                obj.Shape = node.Enum("shape", ShapeKind.Rectangle);
                obj.Points = node.Numbers("points");
                // An absent 'closed' means closed; only an explicit false opens the shape.
                obj.ShapeClosed = !node.Has("closed") || node.Boolean("closed", false);
                ReadPath(node, obj);
                // The second argument of Color is true exactly when a matching color space is
                // present. Tints always pass true.
                obj.FillColor = node.Color("fillColor", node.Has("fillColorSpace"));
                obj.FillColorSpace = ReadColorSpace(node.Child("fillColorSpace"));
                obj.FillTints = node.Color("fillTints", true);
                obj.FillGradient = ReadGradient(node.Child("fillGradient"));
                obj.DropShadowOutline = node.Boolean("dropShadowOutline", false);
                obj.StrokeColor = node.Color("strokeColor", node.Has("strokeColorSpace"));
                obj.StrokeColorSpace = ReadColorSpace(node.Child("strokeColorSpace"));
                obj.StrokeTints = node.Color("strokeTints", true);
                obj.LineWidth = node.Number("lineWidth", 1);
                obj.Dash = node.Enum("dash", TableLineDash.Solid);
                obj.LineCap = node.Enum("lineCap", Grafik.LineCap.Butt);
                obj.LineJoin = node.Enum("lineJoin", Grafik.LineJoin.Miter);
                // Dash lengths are kept only if non-empty and all finite and non-negative. For
                // example [3, 2] is kept, while [3, -1] or [] give null.
                obj.DashLengths = node.Numbers("dashLengths") is { Count: > 0 } dl && dl.All(l => double.IsFinite(l) && l >= 0) ? dl : null;
                obj.StartLineEnd = ReadFrameLineEnd(node, "startLineEnd");
                obj.EndLineEnd = ReadFrameLineEnd(node, "endLineEnd");
                ReadShapeExtras(node, obj);
                break;
            case KdocObjectKind.Connector:
                obj.SourceName = node.String("sourceName");
                obj.TargetName = node.String("targetName");
                obj.SourceGlue = node.Enum("sourceGlue", GluePoint.Auto);
                obj.TargetGlue = node.Enum("targetGlue", GluePoint.Auto);
                // Connectors reuse StrokeColor, LineWidth and Dash from shapes but read no fill.
                obj.Routing = node.Enum("routing", ConnectorRouting.Straight);
                obj.Gap = node.Number("gap", 0);
                obj.StrokeColor = node.Color("strokeColor", false);
                obj.LineWidth = node.Number("lineWidth", 1);
                obj.Dash = node.Enum("dash", TableLineDash.Solid);
                // The arrow at the target is on unless explicitly false; the arrow at the source
                // is off unless explicitly true.
                obj.ArrowAtTarget = !node.Has("arrowAtTarget") || node.Boolean("arrowAtTarget", false);
                obj.ArrowAtSource = node.Has("arrowAtSource") && node.Boolean("arrowAtSource", false);
                obj.ArrowSize = node.Number("arrowSize", 8);
                // Connector line ends use the keys 'sourceEnd' and 'targetEnd', not the
                // 'startLineEnd' and 'endLineEnd' keys that shapes use.
                obj.StartLineEnd = ReadFrameLineEnd(node, "sourceEnd");
                obj.EndLineEnd = ReadFrameLineEnd(node, "targetEnd");
                break;
            case KdocObjectKind.Image:
                obj.Source = node.String("source");
                obj.Fit = node.Enum("fit", ImageFit.Contain);
                obj.Alignment = node.Enum("alignment", ImageAnchor.Center);
                obj.CropScale = node.Number("cropScale", 0);
                obj.CropOffsetX = node.Number("cropOffsetX", 0);
                obj.CropOffsetY = node.Number("cropOffsetY", 0);
                break;
            case KdocObjectKind.Table:
                // The table reader receives the current depth, and ReadCell adds one for objects
                // inside cells.
                obj.Table = ReadTable(node, depth);
                break;
            case KdocObjectKind.List:
                obj.List = ReadList(node, depth);
                break;
            case KdocObjectKind.Group:
                List<KdocObject> items = [];

                // Group items share the per-container cap and are read one level deeper.
                foreach (KdocJson child in Capped(node, node.Items("items"), "items"))
                {
                    items.Add(ReadObject(child, depth + 1));
                }
                obj.Items = items;
                break;
            case KdocObjectKind.Box:
                obj.Box = ReadBox(node);
                obj.Items = ReadChildren(node, depth);
                break;
            case KdocObjectKind.Flex:
                obj.Flex = ReadFlex(node);
                obj.Items = ReadChildren(node, depth);
                break;
            case KdocObjectKind.Grid:
                obj.Grid = ReadGrid(node);
                obj.Items = ReadChildren(node, depth);
                break;
            case KdocObjectKind.DropCap:
                obj.DropCap = ReadDropCap(node);
                break;
            case KdocObjectKind.Columns:
                // The column count is truncated toward zero by the cast, so 2.9 becomes 2.
                obj.Columns = new KdocColumns
                {
                    Count = (int)node.Number("columnCount", 0),
                    Gap = node.Number("columnGap", 0)
                };
                obj.Items = ReadChildren(node, depth);
                break;
            case KdocObjectKind.RotatedText:
                obj.Text = node.String("text");
                obj.Style = KdocStyleJson.ReadTextStyle(node.Child("style"));
                obj.Clockwise = node.Boolean("clockwise", false);
                break;
            case KdocObjectKind.Chart:
                KdocChart chart = new()
                {
                    Kind = node.Enum("chartKind", ChartKind.Bar),
                    LabelSize = node.Number("labelSize", 0)
                };

                // The color lists stay empty when their field is absent; values are only appended
                // when present.
                IReadOnlyList<double>? axis = node.Color("axisColor", false);

                if (axis != null)
                {
                    chart.AxisColor.AddRange(axis);
                }

                foreach (KdocJson category in node.Items("categories"))
                {
                    chart.Categories.Add(category.String("text") ?? "");
                }

                // Generic series fields (name, values, color) are read here, and
                // KdocChartJson.ReadSeries reads the rest before the series is added.
                foreach (KdocJson series in node.Items("series"))
                {
                    KdocChartSeries dataSeries = new() { Name = series.String("name") ?? "" };
                    IReadOnlyList<double>? values = series.Numbers("values");

                    if (values != null)
                    {
                        dataSeries.Values.AddRange(values);
                    }

                    IReadOnlyList<double>? color = series.Color("color", false);

                    if (color != null)
                    {
                        dataSeries.Color.AddRange(color);
                    }

                    KdocChartJson.ReadSeries(series, dataSeries);
                    chart.Series.Add(dataSeries);
                }

                // Chart-wide extras are read only after all categories and series are in place.
                KdocChartJson.ReadChart(node, chart);
                obj.Chart = chart;
                break;
            case KdocObjectKind.TextPath:
                KdocTextPath textPath = new()
                {
                    Text = node.String("text") ?? "",
                    Font = node.Enum("font", StandardFont.Helvetica),
                    FontSize = node.Number("fontSize", 0)
                };

                IReadOnlyList<double>? path = node.Numbers("path");

                if (path != null)
                {
                    textPath.Path.AddRange(path);
                }

                IReadOnlyList<double>? tcolor = node.Color("color", false);

                if (tcolor != null)
                {
                    textPath.Color.AddRange(tcolor);
                }
                obj.TextPath = textPath;
                break;
            case KdocObjectKind.Partial:
                obj.TemplateName = node.String("templateName");
                // Argument names compare ordinally. A later entry with the same name overwrites an
                // earlier one, and entries without a name are skipped.
                Dictionary<string, string> arguments = new(StringComparer.Ordinal);

                foreach (KdocJson arg in node.Items("arguments"))
                {
                    string? argName = arg.String("name");
                    if (argName is not null)
                    {
                        arguments[argName] = arg.String("value") ?? "";
                    }
                }

                obj.Arguments = arguments;
                break;
            case KdocObjectKind.Conditional:
                // An absent 'visible' means visible.
                obj.Visible = node.Has("visible") ? node.Boolean("visible", true) : true;
                obj.LayerName = node.String("layerName");
                // Conditional content is a single object read one level deeper, so it also counts
                // toward the depth limit.
                obj.Content = node.Has("content") ? ReadObject(node.Child("content"), depth + 1) : null;
                break;
            // A float clear carries only the shared fields.
            case KdocObjectKind.FloatClear:
                break;
            default:
                // The kinds that reach this branch are PageNumber and Erweiterung. A registered
                // extension reads its own fields; otherwise the object is read as a page number
                // with format "{page}" by default and a text style.
                KdocObjektart? erweiterung = KdocObjektarten.ZuObjekt(obj);

                if (erweiterung is not null)
                {
                    erweiterung.Lies(node, obj, depth);
                }
                else
                {
                    obj.Format = node.String("format", "{page}");
                    obj.Style = KdocStyleJson.ReadTextStyle(node.Child("style"));
                }
                break;
        }

        return obj;
    }

    /// <summary>Liest einen Betrag als Dezimalzahl.</summary>
    /// <param name="node">Der Knoten mit dem Feld.</param>
    /// <param name="name">Das Feld.</param>
    /// <returns>Der Betrag, <c>null</c> wo keiner stand.</returns>
    public static decimal? ReadDecimal(KdocJson node, string name)
    {
        // A missing or empty field yields null without an error; only non-empty text that fails to
        // parse is reported.
        string? text = node.String(name);

        if (text is null or { Length: 0 })
        {
            return null;
        }

        // Invariant culture with NumberStyles.Number accepts a sign, surrounding whitespace, a
        // point as the decimal separator and a comma as the group separator. For example "1,000.5"
        // gives 1000.5, while an exponent such as "1e3" is rejected.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d))
        {
            return d;
        }

        node.Error(name, "'" + text + "' ist kein gueltiger Betrag. Erwartet wird eine Dezimalzahl mit Punkt als Trennzeichen, z. B. \"2630.23\".");
        return null;
    }

    /// <summary>
    /// Liefert die Kinder bis zum Deckel, meldet das Ueberschreiten und hoert dann auf.
    /// </summary>
    public static IEnumerable<KdocJson> Capped(KdocJson owner, IEnumerable<KdocJson> items, string name)
    {
        // The filter is lazy, so the error fires during the caller's enumeration, and only once an
        // item beyond the limit is reached. At most MaxObjectsPerContainer items are yielded, and
        // a list of exactly that length raises no error.
        int count = 0;

        foreach (KdocJson item in items)
        {
            if (++count > KdocFormat.MaxObjectsPerContainer)
            {
                owner.Error(name, "Ein Behaelter traegt hoechstens " + KdocFormat.MaxObjectsPerContainer.ToString(CultureInfo.InvariantCulture) + " Objekte. Der Rest wird nicht gelesen.");
                yield break;
            }
            yield return item;
        }
    }

    /// <summary>
    /// Reads table-wide settings, column widths, edge lines, area fills, column hyphenation and
    /// merges, then the rows cell by cell under one cell limit for the whole table.
    /// </summary>
    private static KdocTable ReadTable(KdocJson node, int depth)
    {
        // Defaults when absent: border width 0.75, header rows and header columns -1, repeated
        // header on. Hyphenation is null when 'hyphenate' is absent.
        KdocTable table = new()
        {
            BorderWidth = node.Number("borderWidth", 0.75),
            BorderColor = node.Color("borderColor", false),
            HasHeader = node.Boolean("hasHeader", false),
            HyphenationEnabled = node.Has("hyphenate") ? node.Boolean("hyphenate", false) : null,
            HyphenationLanguage = node.String("hyphenationLanguage"),
            HeaderRows = node.Integer("headerRows", -1),
            HeaderColumns = node.Integer("headerColumns", -1),
            HasHeaderColumn = node.Boolean("hasHeaderColumn", false),
            HeaderBackground = node.Color("headerBackground", false),
            RepeatHeader = node.Boolean("repeatHeader", true),
            BorderSpacing = node.Number("borderSpacing", 0),
            HeaderColumnBackground = node.Color("headerColumnBackground", false),
            OuterTop = ReadLine(node.Child("outerTop")),
            OuterRight = ReadLine(node.Child("outerRight")),
            OuterBottom = ReadLine(node.Child("outerBottom")),
            OuterLeft = ReadLine(node.Child("outerLeft")),
            InnerHorizontal = ReadLine(node.Child("innerHorizontal")),
            InnerVertical = ReadLine(node.Child("innerVertical"))
        };

        foreach (KdocJson col in node.Items("columns"))
        {
            // Each entry of 'columns' must itself be a number and is read through SelfNumber.
            table.Columns.Add(col.SelfNumber());
        }

        // Row lines take their index from each entry's 'row' field and column lines from its
        // 'column' field.
        ReadEdgeLines(node, "rowBottomLines", "row", table.RowBottomLines);
        ReadEdgeLines(node, "columnRightLines", "column", table.ColumnRightLines);
        ReadAreaFills(node, "rowBackgrounds", table.RowBackgrounds);
        ReadAreaFills(node, "columnBackgrounds", table.ColumnBackgrounds);

        foreach (KdocJson f in node.Items("columnHyphenation"))
        {
            table.ColumnHyphenation.Add(new KdocColumnHyphenation(
                f.Integer("column"), f.Has("hyphenate") ? f.Boolean("hyphenate", false) : null, f.String("hyphenationLanguage")));
        }

        // Merges are read before the rows and are not checked against the number of rows or
        // columns read.
        foreach (KdocJson merge in node.Items("merges"))
        {
            table.Merges.Add(new KdocMerge(merge.Integer("row1"), merge.Integer("col1"), merge.Integer("row2"), merge.Integer("col2")));
        }

        // The counter runs across all rows, not per row.
        int cellCount = 0;
        foreach (KdocJson row in node.Items("rows"))
        {
            List<KdocTableCell> cells = [];
            foreach (KdocJson cellNode in row.SelfItems())
            {
                // On overflow the cells read so far in the current row are still added, and no
                // later rows are read. For example, with a limit of 4, rows [[a,b,c],[d,e]] end up
                // as [[a,b,c],[d]].
                if (++cellCount > KdocFormat.MaxTableCells)
                {
                    node.Error("rows", "Eine Tabelle hat hoechstens " + KdocFormat.MaxTableCells.ToString(CultureInfo.InvariantCulture) + " Zellen. Der Rest wird nicht gelesen.");
                    table.Rows.Add(cells);
                    return table;
                }
                cells.Add(ReadCell(cellNode, depth));
            }
            table.Rows.Add(cells);
        }

        return table;
    }

    /// <summary>
    /// Cell defaults: padding 4, spacing 0, top alignment, and Cover fit for a background image.
    /// Cell objects share the per-container cap and are read one level deeper than the table.
    /// </summary>
    private static KdocTableCell ReadCell(KdocJson node, int depth)
    {
        KdocTableCell cell = new()
        {
            Background = node.Color("background", false),
            BackgroundGradient = ReadGradient(node.Child("backgroundGradient")),
            HyphenationEnabled = node.Has("hyphenate") ? node.Boolean("hyphenate", false) : null,
            HyphenationLanguage = node.String("hyphenationLanguage"),
            Padding = node.Number("padding", 4),
            Spacing = node.Number("spacing", 0),
            VerticalAlignment = node.Enum("verticalAlignment", VerticalAlignment.Top),
            BorderTop = ReadLine(node.Child("borderTop")),
            BorderRight = ReadLine(node.Child("borderRight")),
            BorderBottom = ReadLine(node.Child("borderBottom")),
            BorderLeft = ReadLine(node.Child("borderLeft")),
            BackgroundImageSource = node.String("backgroundImageSource"),
            BackgroundImageFit = node.Enum("backgroundImageFit", ImageFit.Cover)
        };

        foreach (KdocJson child in Capped(node, node.Items("objects"), "objects"))
        {
            cell.Objects.Add(ReadObject(child, depth + 1));
        }
        return cell;
    }

    private static void ReadEdgeLines(KdocJson node, string name, string indexName, List<KdocEdgeLine> target)
    {
        foreach (KdocJson line in node.Items(name))
        {
            // Entries whose line style reads as null, whether absent or not an object, are
            // skipped, so the index and the style are always kept together.
            KdocLine? style = ReadLine(line);

            if (style is not null)
            {
                target.Add(new KdocEdgeLine(line.Integer(indexName), style));
            }
        }
    }

    private static KdocLine? ReadLine(KdocJson node)
    {
        // An absent or explicit null line means no line and raises no error.
        if (!node.Exists || node.IsNull)
        {
            return null;
        }

        // Any other non-object value, such as a bare number, is reported and treated as no line.
        if (!node.IsObject)
        {
            node.Error("Ein Linienstil muss ein Woerterbuch mit 'width' sein.");
            return null;
        }

        // Only 'width' is named in the error text, but every field here is optional; width
        // defaults to 0 and dash to Solid.
        return new KdocLine
        {
            Width = node.Number("width", 0),
            Color = node.Color("color", false),
            Dash = node.Enum("dash", TableLineDash.Solid),
            ColorSpace = ReadColorSpace(node.Child("colorSpace")),
            Tints = node.Color("tints", true)
        };
    }

    /// <summary>
    /// Box, Flex, Grid and Columns all read their children this way, with the same cap on 'items'
    /// and depth + 1 that groups use.
    /// </summary>
    private static List<KdocObject> ReadChildren(KdocJson node, int depth)
    {
        List<KdocObject> children = [];

        foreach (KdocJson child in Capped(node, node.Items("items"), "items"))
        {
            children.Add(ReadObject(child, depth + 1));
        }
        return children;
    }

    private static void WriteInsets(Utf8JsonWriter writer, string name, IReadOnlyList<double>? insets)
    {
        // Only a list of exactly four values is written; null or any other count writes nothing,
        // so the key is left out.
        if (insets is not { Count: 4 })
        {
            return;
        }

        writer.WriteStartArray(name);

        foreach (double inset in insets)
        {
            // Every inset goes through KdocStyleJson.Round before it is written.
            writer.WriteNumberValue(KdocStyleJson.Round(inset));
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// The box is built from the standard fields and then handed to ReadBoxExtras, whose return
    /// value is the result. Its width comes from 'boxWidth' because 'width' on the same node is
    /// already read as the object's own width.
    /// </summary>
    private static KdocBox? ReadBox(KdocJson node) =>
        ReadBoxExtras(node, new KdocBox
        {
            Padding = node.Numbers("padding"),
            Margin = node.Numbers("margin"),
            BorderTop = ReadLine(node.Child("borderTop")),
            BorderRight = ReadLine(node.Child("borderRight")),
            BorderBottom = ReadLine(node.Child("borderBottom")),
            BorderLeft = ReadLine(node.Child("borderLeft")),
            BackgroundColor = node.Color("backgroundColor", false),
            BackgroundGradient = ReadGradient(node.Child("backgroundGradient")),
            Shadow = ReadShadow(node.Child("shadow")),
            CollapseChildMargins = node.Boolean("collapseChildMargins", false),
            Width = node.Number("boxWidth", 0),
            Alignment = node.Enum("alignment", BoxAlignment.Left),
            Spacing = node.Number("spacing", 0)
        });

    /// <summary>
    /// Returns null for an absent or null node, and ReadObject then substitutes default. A present
    /// node defaults to Stretch on both axes.
    /// </summary>
    private static GroupResizeBehavior? ReadGroupResize(KdocJson node)
    {
        if (!node.Exists || node.IsNull)
        {
            return null;
        }

        return new GroupResizeBehavior(
            node.Enum("horizontal", GroupResizeMode.Stretch),
            node.Enum("vertical", GroupResizeMode.Stretch));
    }

    private static void WriteObjectEffects(Utf8JsonWriter writer, KdocObject obj)
    {
        // When none of the five effects is set, the 'objectEffects' key is left out entirely.
        if (obj.InnerShadow is null && obj.Glow is null && obj.Bevel is null && obj.Satin is null && obj.Feather is null)
        {
            return;
        }

        // The key matches the child that ReadObject hands to ReadObjectEffects, and each present
        // effect gets its own nested object in a fixed order: innerShadow, glow, bevel, satin,
        // feather.
        writer.WriteStartObject("objectEffects");

        InnerShadowEffect? innerShadow = obj.InnerShadow;
        if (innerShadow is not null)
        {
            writer.WriteStartObject("innerShadow");
            // Inner shadow and satin use the same layout of offsets, color, opacity and blur,
            // written by WriteOffsetEffect.
            WriteOffsetEffect(writer, innerShadow.OffsetX, innerShadow.OffsetY, innerShadow.Color, innerShadow.Opacity, innerShadow.Blur);
            writer.WriteEndObject();
        }

        GlowEffect? glow = obj.Glow;
        if (glow is not null)
        {
            writer.WriteStartObject("glow");
            writer.WriteBoolean("inner", glow.Inner);
            KdocStyleJson.WriteColor(writer, "color", glow.Color);
            writer.WriteNumber("opacity", KdocStyleJson.Round(glow.Opacity));
            writer.WriteNumber("radius", KdocStyleJson.Round(glow.Radius));
            writer.WriteEndObject();
        }

        BevelEmbossEffect? bevel = obj.Bevel;
        if (bevel is not null)
        {
            writer.WriteStartObject("bevel");
            writer.WriteNumber("depth", KdocStyleJson.Round(bevel.Depth));
            writer.WriteNumber("angle", KdocStyleJson.Round(bevel.Angle));
            KdocStyleJson.WriteColor(writer, "highlightColor", bevel.HighlightColor);
            KdocStyleJson.WriteColor(writer, "shadowColor", bevel.ShadowColor);
            writer.WriteNumber("opacity", KdocStyleJson.Round(bevel.Opacity));
            writer.WriteNumber("blur", KdocStyleJson.Round(bevel.Blur));
            writer.WriteEndObject();
        }

        SatinEffect? satin = obj.Satin;
        if (satin is not null)
        {
            writer.WriteStartObject("satin");
            WriteOffsetEffect(writer, satin.OffsetX, satin.OffsetY, satin.Color, satin.Opacity, satin.Blur);
            writer.WriteEndObject();
        }

        FeatherEffect? feather = obj.Feather;
        if (feather is not null)
        {
            writer.WriteStartObject("feather");
            writer.WriteNumber("radius", KdocStyleJson.Round(feather.Radius));
            // The step count is written without rounding, unlike the other numbers here.
            writer.WriteNumber("steps", feather.Steps);
            writer.WriteEndObject();
        }

        writer.WriteEndObject();

        // Writes into the effect object that the caller has already opened; the caller writes its
        // name and closes it.
        static void WriteOffsetEffect(Utf8JsonWriter w, double dx, double dy, IReadOnlyList<double> color, double opacity, double blur)
        {
            w.WriteNumber("offsetX", KdocStyleJson.Round(dx));
            w.WriteNumber("offsetY", KdocStyleJson.Round(dy));
            KdocStyleJson.WriteColor(w, "color", color);
            w.WriteNumber("opacity", KdocStyleJson.Round(opacity));
            w.WriteNumber("blur", KdocStyleJson.Round(blur));
        }
    }
}
