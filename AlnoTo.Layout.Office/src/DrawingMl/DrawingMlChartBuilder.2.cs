/*
 * Turns a DrawingML chart part into a ChartFrame model for drawing, and reports what it could only
 * approximate or could not draw. Build finds the chart element, its plotArea and the plot elements
 * whose names end in "Chart", then hands them to BuildCore. BuildCore takes kind, plot settings,
 * 3D view and axes from the first drawable plot. It converts the series of every drawable plot
 * through BuildSeries, takes categories from the first series, and finally reads title and legend.
 * The approximations and unsupported lists are passed down through every helper that records
 * notes, and Build returns both.
 */
using System.Globalization;
using System.Xml.Linq;

using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Layout.Kdoc;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Baut aus einem <c>c:chartSpace</c>-Teil ein Wellavik-Diagramm.
/// </summary>
public static class DrawingMlChartBuilder
{
    // Ab hier nicht mehr einzeln gezeichnet zu werden lohnt — auch eine
    // verfuelschte Anzahl kann die Uebergabe nicht zur Endlosschleife machen
    private const int MaxPoints = 10_000;

    /// <summary>
    /// Baut das Diagramm aus einem Diagrammteil. Erwartet den <c>c:chartSpace</c>.
    /// </summary>
    public static DrawingMlChartBuildResult Build(XElement? chartSpace, DrawingMlTheme? theme, Func<string, string>? sanitize = null)
    {
        // Both lists collect human-readable notes from every helper. On success they are
        // deduplicated. On the catch path they are returned as gathered.
        var approximations = new List<string>();
        var unsupported = new List<string>();
        theme ??= DrawingMlTheme.Office;
        sanitize ??= DefaultSanitize;

        // Matching is by local name only, so any namespace prefix works. An element that is itself
        // "chart" is used directly. Otherwise a chart directly under a chartSpace is preferred,
        // then any chart descendant. A null input leaves chartElement null.
        var chartElement = chartSpace is null ? null
            : (chartSpace.Name.LocalName == "chart"
                ? chartSpace
                : (chartSpace.Descendants().FirstOrDefault(e => e.Name.LocalName == "chart" && e.Parent?.Name.LocalName == "chartSpace")
                    ?? chartSpace.Descendants().FirstOrDefault(e => e.Name.LocalName == "chart")));
        // When no chart element is found, the whole input is searched for the plotArea instead.
        var plotArea = (chartElement ?? chartSpace)?.Descendants().FirstOrDefault(e => e.Name.LocalName == "plotArea");
        // Takes every child whose name ends in "Chart", drawable or not, so BuildCore can report
        // the rest. Without a plotArea the list is empty.
        var plots = plotArea?.Elements().Where(e => e.Name.LocalName.EndsWith("Chart", StringComparison.Ordinal)).ToList() ?? new List<XElement>();
        // Computed before the try block so the failure result can still name the chart types.
        var chartTypes = plots.Count == 0 ? "ohne erkennbare Art" : string.Join(", ", plots.Select(p => p.Name.LocalName));

        try
        {
            // Child and Val accept a null parent, so a missing chart element yields no 3D view,
            // title or legend rather than an exception.
            var frame = BuildCore(plotArea, chartElement!, plots, theme, sanitize, approximations, unsupported);
            return new DrawingMlChartBuildResult(frame, chartTypes, [.. approximations.Distinct()], [.. unsupported.Distinct()]);
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidOperationException)
        {
            // Only these four exception types become an "unreadable" result with a null frame. Any
            // other exception propagates to the caller.
            unsupported.Add("unlesbarer Diagrammteil");
            return new DrawingMlChartBuildResult(null, chartTypes, approximations, unsupported);
        }
    }

    /// <summary>
    /// Text that is fully representable in WinAnsi is returned unchanged. Otherwise each character
    /// that cannot be encoded is dropped and the rest keep their order.
    /// </summary>
    private static string DefaultSanitize(string text) => WinAnsiEncoding.IsRepresentable(text) ? text : new string(text.Where(c => WinAnsiEncoding.TryEncode(c, out _)).ToArray());

    /// <summary>
    /// Returns null when there is no plotArea or no drawable plot. Returns a frame without title
    /// and legend when no series were read.
    /// </summary>
    private static ChartFrame? BuildCore(XElement? plotArea, XElement chartElement, List<XElement> plots, DrawingMlTheme theme, Func<string, string> sanitize, List<string> approximations, List<string> unsupported)
    {
        // Each undrawable plot is reported once by its element name, for example a surface chart.
        foreach (var plot in plots.Where(p => !Drawable.Contains(p.Name.LocalName)))
        {
            unsupported.Add(plot.Name.LocalName + " wird nicht gezeichnet");
        }

        var series = plots.Where(p => Drawable.Contains(p.Name.LocalName)).ToList();
        if (plotArea is null || series.Count == 0)
        {
            return null;
        }

        // The first drawable plot decides the frame kind, grouping, gap and label settings, 3D
        // view and primary axes. Later plots only add series.
        var first = series[0];
        var kind = KindOf(first.Name.LocalName);
        var frame = new ChartFrame(kind);

        // Axes are keyed by their axId value. A duplicate id keeps the first element, and an axis
        // without axId is stored under the empty string.
        var axes = plotArea.Elements()
            .Where(e => e.Name.LocalName is "catAx" or "valAx" or "dateAx" or "serAx")
            .GroupBy(e => Val(e, "axId") ?? string.Empty).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // The first plot's axis ids are kept so later plots can be compared against its value axis
        // id.
        var axisIds = AxisIds(first);

        ApplyPlotSettings(frame, first, approximations);

        // An of-pie chart has no own rendering and is drawn as a plain pie.
        if (first.Name.LocalName == "ofPieChart")
        {
            approximations.Add("Kreis aus Kreis als Kreis");
        }

        if (first.Name.LocalName.Contains("3D", StringComparison.Ordinal))
        {
            var view = Child(chartElement, "view3D");
            // Missing view3D values fall back to a rotX of 30 for pie and doughnut or 15
            // otherwise, a rotY of 20 and a depth of 100 percent.
            frame.View3D = new ChartView3D(Number(Val(view, "rotX")) ?? (kind is ChartKind.Pie or ChartKind.Doughnut ? 30 : 15), Number(Val(view, "rotY")) ?? 20,
                Number(Val(view, "depthPercent")) ?? 100);
            var shape = Val(first, "shape");
            // A missing shape or "box" needs no note. Cylinder, cone and other shapes are recorded
            // as drawn as boxes.
            if (shape is not null and not "box")
            {
                approximations.Add("3D-Form " + shape + " als Quader");
            }
        }

        var (categoryXml, valueXml) = ResolveAxes(axisIds, axes, kind);
        // Pie and doughnut frames get no axes at all, even when axis elements exist.
        if (kind != ChartKind.Pie && kind != ChartKind.Doughnut)
        {
            // Each axis is read with the opposite axis as "other", because its crossing settings
            // are taken from that element.
            frame.CategoryAxis = ReadAxis(categoryXml, valueXml, theme, sanitize, approximations, isCategory: true);
            frame.ValueAxis = ReadAxis(valueXml, categoryXml, theme, sanitize, approximations, isCategory: false);
        }

        // Counts series across all plots. It supplies the fallback colour slot and marker
        // position, and caps the total at 255 series.
        var index = 0;
        foreach (var plotXml in series)
        {
            var plotKind = KindOf(plotXml.Name.LocalName);
            // Every plot after the first counts as secondary: it keeps its own kind and is checked
            // for a second value axis.
            var secondary = plotXml != first;

            // A pie or doughnut cannot share a frame with other plots. In such a mix every plot
            // after the first is skipped with a note.
            if (secondary && (plotKind == ChartKind.Pie || kind == ChartKind.Pie || plotKind == ChartKind.Doughnut || kind == ChartKind.Doughnut))
            {
                approximations.Add(plotXml.Name.LocalName + " in einer Kreis-Kombination uebergangen");
                continue;
            }
            var plotAxisIds = AxisIds(plotXml);
            // A plot goes on the secondary value axis when both plots list at least two axis ids
            // and their second ids differ. Example: first plot [10, 20], line plot [30, 40]; 40
            // differs from 20, so the line uses the secondary axis.
            var plotSecondary = secondary && plotAxisIds.Count >= 2 && axisIds.Count >= 2 && plotAxisIds[1] != axisIds[1];
            // Only the first plot found on a secondary axis defines that axis. Later ones share
            // it.
            if (plotSecondary && frame.SecondaryValueAxis is null)
            {
                var (secondCategory, secondValue) = ResolveAxes(plotAxisIds, axes, plotKind);
                frame.SecondaryValueAxis = ReadAxis(secondValue, secondCategory, theme, sanitize, approximations, isCategory: false);
            }
            // Only secondary plots are checked. A stacked secondary plot over a non-stacked first
            // plot is drawn side by side, because grouping comes from the first plot alone.
            var grouping = secondary ? Child(plotXml, "grouping") : null;
            if (grouping is not null && (Val(grouping) is "stacked" or "percentStacked") && Val(first, "grouping") is not ("stacked" or "percentStacked"))
            {
                approximations.Add(plotXml.Name.LocalName + " gestapelt als nebeneinander");
            }
            if (Child(plotXml, "upDownBars") is not null)
            {
                approximations.Add("Gewinn-/Verlustbalken nicht gezeichnet");
            }
            if (Child(plotXml, "hiLowLines") is not null)
            {
                // Once any plot carries hiLowLines, the whole frame draws high-low lines.
                frame.HighLowLines = true;
            }
            var raw = DrawingMlChartReader.ReadPlot(plotXml);
            // Markers count as on unless the plot's marker element says "0". A missing element
            // yields null, which is not "0".
            var plotMarker = Val(plotXml, "marker") != "0";
            var scatterStyle = Val(plotXml, "scatterStyle");
            var vary = Val(plotXml, "varyColors") == "1";
            foreach (var rawSeries in raw.Series)
            {
                // The break only leaves this plot's loop. Later plots still run their checks and
                // notes but add no further series.
                if (index >= 255)
                {
                    break;
                }
                // Only series of secondary plots get a kind override. Series of the first plot
                // follow the frame kind.
                frame.Series.Add(BuildSeries(rawSeries, plotXml, plotKind, secondary ? plotKind : null, plotSecondary, index, theme, sanitize, plotMarker, scatterStyle,
                    vary, plotSeriesCount: raw.Series.Count, approximations: approximations));

                // Die Rubriken der ersten Reihe nehmen die aller weiteren
                if (frame.Categories.Count == 0 && index == 0)
                {
                    // Categories are read once, from the very first series added, and sanitized
                    // like all visible text.
                    foreach (var category in Categories(rawSeries.Element, plotKind))
                    {
                        frame.Categories.Add(sanitize(category));
                    }
                }
                index++;
            }
        }

        if (frame.Series.Count == 0)
        {
            // A frame with no series is returned without reading title or legend.
            return frame;
        }

        ReadTitle(frame, chartElement, theme, sanitize);
        var legend = Child(chartElement, "legend");
        if (legend is not null && Val(legend, "delete") != "1")
        {
            // A legend without legendPos defaults to "r". Any unlisted position also falls back to
            // Right.
            frame.Legend = (Val(legend, "legendPos") ?? "r") switch { "b" => ChartLegendPosition.Bottom, "t" => ChartLegendPosition.Top, "l" => ChartLegendPosition.Left, "tr" => ChartLegendPosition.TopRight,
                _ => ChartLegendPosition.Right
            };
        }
        return frame;
    }

    /// <summary>
    /// Names not listed map to Bar, which covers barChart and bar3DChart from the drawable set.
    /// </summary>
    private static ChartKind KindOf(string plot) => plot switch
    {
        "lineChart" or "line3DChart" => ChartKind.Line,
        "pieChart" or "pie3DChart" or "ofPieChart" => ChartKind.Pie,
        "doughnutChart" => ChartKind.Doughnut,
        "areaChart" or "area3DChart" => ChartKind.Area,
        "scatterChart" => ChartKind.Scatter,
        "bubbleChart" => ChartKind.Bubble,
        "radarChart" => ChartKind.Radar,
        "stockChart" => ChartKind.Stock,
        _ => ChartKind.Bar
    };

    /// <summary>
    /// Called for the first plot only. Numeric settings overwrite the frame's defaults only when
    /// they parse to a finite number.
    /// </summary>
    private static void ApplyPlotSettings(ChartFrame frame, XElement plot, List<string> approximations)
    {
        if (Val(plot, "barDir") == "bar")
        {
            frame.BarDirection = ChartBarDirection.Bar;
        }
        // A missing or "standard" grouping is drawn as clustered.
        frame.Grouping = Val(plot, "grouping") switch { "stacked" => ChartGrouping.Stacked, "percentStacked" => ChartGrouping.PercentStacked, _ => ChartGrouping.Clustered };
        frame.VaryColors = Val(plot, "varyColors") == "1";
        if (Number(Val(plot, "gapWidth")) is { } gap)
        {
            frame.GapWidth = gap;
        }
        if (Number(Val(plot, "overlap")) is { } overlap)
        {
            frame.Overlap = overlap;
        }
        if (Number(Val(plot, "holeSize")) is { } hole)
        {
            frame.HoleSize = hole;
        }
        if (Number(Val(plot, "firstSliceAng")) is { } angle)
        {
            frame.FirstSliceAngle = angle;
        }
        if (Number(Val(plot, "bubbleScale")) is { } scale)
        {
            frame.BubbleScale = scale;
        }
        // Unlisted or missing radar styles are drawn as standard.
        frame.RadarStyle = Val(plot, "radarStyle") switch { "filled" => ChartRadarStyle.Filled, "marker" => ChartRadarStyle.Marker, _ => ChartRadarStyle.Standard };

        var labels = Child(plot, "dLbls");
        // Labels that are deleted or show nothing leave the frame's labels untouched.
        if (labels is not null)
        {
            var read = ReadLabels(labels, approximations);
            if (read is not null)
            {
                frame.DataLabels = read;
            }
        }
    }

    /// <summary>
    /// Keeps document order and duplicates. An axId without a val becomes the empty string, which
    /// matches an axis stored without id.
    /// </summary>
    private static List<string> AxisIds(XElement plot) => plot.Elements().Where(e => e.Name.LocalName == "axId").Select(e => Val(e) ?? string.Empty).ToList();

    /// <summary>
    /// Returns the category-like and value axis for one plot from its axis ids. Ids that name no
    /// known axis are dropped.
    /// </summary>
    private static (XElement? Category, XElement? Value) ResolveAxes(List<string> ids, Dictionary<string, XElement> axes, ChartKind kind)
    {
        var resolved = ids.Select(id => axes.TryGetValue(id, out var a) ? a : null).Where(a => a is not null).Select(a => a!).ToList();
        // Scatter and bubble charts use two value axes. The horizontal one, placed bottom or top,
        // serves as category axis, otherwise the first. Example: ids [1, 2], axis 1 at "l", axis 2
        // at "b": axis 2 is category, axis 1 value.
        if (kind is ChartKind.Scatter or ChartKind.Bubble)
        {
            var category = resolved.FirstOrDefault(a => Val(a, "axPos") is "b" or "t") ?? resolved.FirstOrDefault();
            return (category, resolved.FirstOrDefault(a => !ReferenceEquals(a, category)));
        }
        // Other kinds take the first catAx or dateAx and the first valAx. A serAx is never chosen.
        return (resolved.FirstOrDefault(a => a.Name.LocalName is "catAx" or "dateAx"), resolved.FirstOrDefault(a => a.Name.LocalName == "valAx"));
    }

    /// <summary>
    /// Returns null for a missing axis. Scaling, ticks, gridlines and format come from the axis
    /// itself, and the crossing settings from the other axis.
    /// </summary>
    private static ChartAxis? ReadAxis(XElement? axis, XElement? other, DrawingMlTheme theme, Func<string, string> sanitize, List<string> approximations, bool isCategory)
    {
        if (axis is null)
        {
            return null;
        }
        var scaling = Child(axis, "scaling");
        var numberFormat = Child(axis, "numFmt");
        string? formatCode = null;
        // A source-linked format is ignored in favour of the data's own format. An unsupported
        // code is still stored but noted as drawn in the default format.
        if (numberFormat is not null && Attr(numberFormat, "sourceLinked") != "1")
        {
            formatCode = Attr(numberFormat, "formatCode");
            if (formatCode is not null && !ChartNumberFormat.IsSupported(formatCode))
            {
                approximations.Add("Zahlenformat " + formatCode + " als Standard");
            }
        }
        if (Child(axis, "dispUnits") is not null)
        {
            approximations.Add("Anzeigeeinheit der Achse nicht angewandt");
        }

        // Crossing point and mode are read from the opposite axis. An unparsable crossesAt is
        // null, and an unknown crosses value means AutoZero.
        var crossesAt = Number(Val(other, "crossesAt"));
        var crosses = Val(other, "crosses") switch { "min" => ChartAxisCrosses.Min, "max" => ChartAxisCrosses.Max, _ => ChartAxisCrosses.AutoZero };
        var title = Child(axis, "title");
        var shapeProperties = Child(axis, "spPr");
        var line = Child(shapeProperties, "ln");

        // An absent or unknown majorTickMark counts as none. Hidden tick labels count as a deleted
        // axis. The line is hidden only by an explicit noFill. A category axis always crosses at
        // AutoZero without CrossesAt, and lies between categories unless the other axis says
        // midCat.
        return new ChartAxis
        {
            Title = title is null ? null : TitleText(title, theme, sanitize),
            Min = Number(Val(scaling, "min")),
            Max = Number(Val(scaling, "max")),
            Reversed = Val(scaling, "orientation") == "maxMin",
            LogBase = Number(Val(scaling, "logBase")),
            MajorUnit = Number(Val(axis, "majorUnit")),
            MinorUnit = Number(Val(axis, "minorUnit")),
            MajorGridlines = Child(axis, "majorGridlines") is not null,
            MinorGridlines = Child(axis, "minorGridlines") is not null,
            MajorTickMark = Val(axis, "majorTickMark") switch { "none" => ChartTickMark.None, "in" => ChartTickMark.Inside, "cross" => ChartTickMark.Cross, "out" => ChartTickMark.Outside, _ => ChartTickMark.None },
            NumberFormat = formatCode,
            Deleted = Val(axis, "delete") == "1" || Val(axis, "tickLblPos") == "none",
            LineVisible = Child(line, "noFill") is null,
            Crosses = isCategory ? ChartAxisCrosses.AutoZero : crosses,
            CrossesAt = isCategory ? null : crossesAt,
            BetweenCategories = !isCategory || Val(other, "crossBetween") != "midCat"
        };
    }

    /// <summary>
    /// Only rich text titles are read. A title without tx/rich, or whose trimmed runs are empty,
    /// yields null.
    /// </summary>
    private static string? TitleText(XElement title, DrawingMlTheme theme, Func<string, string> sanitize)
    {
        var body = Child(Child(title, "tx"), "rich");
        if (body is null)
        {
            return null;
        }
        var text = string.Concat(DrawingMlTextReader.ReadTextBody(body, style: null, theme, sanitize).Runs.Select(r => r.Text)).Trim();
        return text.Length == 0 ? null : text;
    }

    private static void ReadTitle(ChartFrame frame, XElement chartElement, DrawingMlTheme theme, Func<string, string> sanitize)
    {
        var title = Child(chartElement, "title");
        // An explicit autoTitleDeleted of "1" suppresses any title, even one present in the chart
        // element.
        if (title is null || Val(chartElement, "autoTitleDeleted") == "1")
        {
            return;
        }
        var body = Child(Child(title, "tx"), "rich");
        if (body is not null)
        {
            var read = DrawingMlTextReader.ReadTextBody(body, style: null, theme, sanitize);
            if (read.Runs.Count > 0)
            {
                frame.TitleRuns = read.Runs;
                // The title size is the largest run size, with 14 used for any run that has no own
                // size.
                frame.TitleSize = read.Runs.Max(r => r.Style?.FontSize ?? 14);
            }
            // Returns even when the rich body has no runs, so such a title does not fall back to
            // the series name.
            return;
        }
        // Ohne eigenen Titel gilt der der einzigen Reihe
        if (frame.Series.Count == 1 && !string.IsNullOrEmpty(frame.Series[0].Name))
        {
            frame.Title = frame.Series[0].Name;
        }
    }

    /// <summary>
    /// Builds one drawable series from its ser element. It resolves colours, line, markers,
    /// per-point colours and explosions, labels, trendline, error bars and, for scatter or bubble,
    /// x values and sizes.
    /// </summary>
    private static ChartSeries BuildSeries(DrawingMlChartSeries raw, XElement plot, ChartKind plotKind, ChartKind? kindOverride, bool secondary, int position, DrawingMlTheme theme,
        Func<string, string> sanitize, bool plotMarkers, string? scatterStyle, bool vary, int plotSeriesCount, List<string> approximations)
    {
        var ser = raw.Element;
        // Scatter and bubble series keep their y values under yVal, the others under val.
        // Unparsable points become NaN but keep their position.
        var values = Indexed(Child(ser, plotKind is ChartKind.Scatter or ChartKind.Bubble ? "yVal" : "val"));
        var shapeProperties = raw.ShapeProperties;
        var line = Child(shapeProperties, "ln");

        // For these kinds the stroke is the visible part, so line colour and width take precedence
        // over the area fill.
        bool preferLine            = plotKind is ChartKind.Line or ChartKind.Scatter or ChartKind.Radar or ChartKind.Stock;

        if (Child(shapeProperties, "gradFill") is not null)
        {
            approximations.Add("Verlaufsfuellung als erste Farbe");
        }
        if (Child(shapeProperties, "blipFill") is not null || Child(shapeProperties, "pattFill") is not null)
        {
            approximations.Add("Bild-/Musterfuellung als Themenfarbe");
        }

        // Die Strichfarbe herrscht bei Linien, weit die Flaeche unsichtbar
        // ist — nicht umgekehrt
        XElement? fill = preferLine
            ? Child(line, "solidFill") ?? FirstFill(shapeProperties)
            : FirstFill(shapeProperties) ?? Child(line, "solidFill");
        // Without an explicit fill, the colour comes from the theme accents by the series' own
        // idx, or by its position in the frame. Example: idx 7 maps to slot 1, accent2.
        IReadOnlyList<double>? color = ResolveColor(fill, theme) ?? Accent(theme, raw.Index ?? position);

        // Bei Linien ist die Strichfarbe die Reihenfarbe, bei Saeulen die
        // Randfarbe — daher sind beide vorgesehen
        IReadOnlyList<double>? outline = preferLine
            ? null
            : ResolveColor(Child(line, "solidFill"), theme);

        // DrawingML line widths are in EMU, 12700 per point. A w of 28575 gives 2.25 points. The
        // width is only passed on for line-like kinds.
        double? lineWidth = Number(Attr(line, "w")) is { } width ? width / 12700d : null;
        // A stroke noFill hides the line only for line-like kinds. A marker-only scatter style
        // hides it regardless.
        var noLine = Child(line, "noFill") is not null && preferLine;
        if (plotKind == ChartKind.Scatter && scatterStyle == "marker")
        {
            noLine = true; // Ohne Strich nur Markierungen
        }

        // Marker order: an explicit series marker, then a default marker for line plots that carry
        // a marker element not set to "0", then an explicit no-symbol marker for scatter line
        // styles. The default size is 5.
        ChartMarker? marker = null;
        var markerXml = Child(ser, "marker");
        if (markerXml is not null)
        {
            var symbol = Val(markerXml, "symbol");
            var props = Child(markerXml, "spPr");
            marker = new ChartMarker(Symbol(symbol, position), Number(Val(markerXml, "size")) ?? 5, ResolveColor(FirstFill(props), theme),
                ResolveColor(Child(Child(props, "ln"), "solidFill"), theme));
        }
        else if (plotKind == ChartKind.Line && plotMarkers && Child(plot, "marker") is not null)
        {
            marker = new ChartMarker(Symbol(null, position), 5, null, null);
        }
        else if (plotKind == ChartKind.Scatter && scatterStyle is "line" or "smooth")
        {
            marker = new ChartMarker(ChartMarkerSymbol.None, 5, null, null);
        }

        Dictionary<int, IReadOnlyList<double>>? pointColors = null;
        Dictionary<int, double>? explosions = null;
        // Caps the per-point colour table at MaxPoints, however many values are cached.
        var pointCount = Math.Min(MaxPoints, values.Count);

        // Varied colours apply only to a plot's sole series, or to pie and doughnut. Each point
        // then takes the accent for its index, cycling every six points.
        if (vary && (plotSeriesCount == 1 || plotKind is ChartKind.Pie or ChartKind.Doughnut))
        {
            pointColors = Enumerable.Range(0, pointCount).ToDictionary(i => i, i => Accent(theme, i));
        }
        // Data point overrides replace varied accents point by point. An idx must parse and lie in
        // 0 to MaxPoints - 1. A fractional idx such as 2.7 is truncated to 2 by the cast.
        foreach (var point in ser?.Elements().Where(e => e.Name.LocalName == "dPt") ?? Enumerable.Empty<XElement>())
        {
            if (Number(Val(point, "idx")) is not { } pointIndex || pointIndex < 0 || pointIndex >= MaxPoints)
            {
                continue;
            }
            var idx = (int)pointIndex;
            if (ResolveColor(FirstFill(Child(point, "spPr")), theme) is { } c)
            {
                pointColors ??= new Dictionary<int, IReadOnlyList<double>>();
                pointColors[idx] = c;
            }
            if (Number(Val(point, "explosion")) is { } explosion)
            {
                explosions ??= new Dictionary<int, double>();
                explosions[idx] = explosion;
            }
        }

        ChartDataLabels? dataLabels = null;
        var labels = Child(ser, "dLbls");
        if (labels is not null)
        {
            // A present but deleted or empty dLbls yields an explicit all-off label set, not null,
            // so the series states that it shows no labels.
            dataLabels = ReadLabels(labels, approximations) ?? new ChartDataLabels(false, false, false, false, ChartLabelPosition.Auto, null);
        }

        ChartTrendline? trendline = null;
        var trend = Child(ser, "trendline");
        if (trend is not null)
        {
            var kindValue = Val(trend, "trendlineType") switch { "exp" => ChartTrendlineKind.Exponential, "log" => ChartTrendlineKind.Logarithmic, "poly" => ChartTrendlineKind.Polynomial, "power" => ChartTrendlineKind.Power, "movingAvg" => ChartTrendlineKind.MovingAverage, _ => ChartTrendlineKind.Linear };
            // A polynomial order is kept between 2 and 6 and a moving-average period between 2 and
            // 255, both defaulting to 2.
            var order = (int)Math.Clamp(Number(Val(trend, "order")) ?? 2, 2, 6);
            var period = (int)Math.Clamp(Number(Val(trend, "period")) ?? 2, 2, 255);
            var nameText = Child(trend, "name")?.Value;
            trendline = new ChartTrendline(kindValue, order, period, nameText is { Length: > 0 } ? sanitize(nameText) : null);
        }

        ChartErrorBars? errorBars = null;
        // Each errBars element that is neither x-direction nor custom replaces the previous one,
        // so the last accepted one is kept.
        foreach (var bars in ser?.Elements().Where(e => e.Name.LocalName == "errBars") ?? Enumerable.Empty<XElement>())
        {
            if (Val(bars, "errDir") == "x")
            {
                approximations.Add("Fehlerbalken in X-Richtung nicht gezeichnet");
                continue;
            }
            var valueType = Val(bars, "errValType");
            if (valueType == "cust")
            {
                approximations.Add("Fehlerbalken mit eigenen Werten nicht gezeichnet");
                continue;
            }
            var kindValue = valueType switch { "percentage" => ChartErrorBarKind.Percentage, "stdDev" => ChartErrorBarKind.StandardDeviation, "stdErr" => ChartErrorBarKind.StandardError, _ => ChartErrorBarKind.FixedValue };
            // A missing or unparsable amount defaults to 1, for example one unit for a fixed
            // value.
            var amount = Number(Val(bars, "val")) ?? 1;
            var direction = Val(bars, "errBarType") switch { "plus" => ChartErrorBarDirection.Plus, "minus" => ChartErrorBarDirection.Minus, _ => ChartErrorBarDirection.Both };
            errorBars = new ChartErrorBars(kindValue, amount, direction, Val(bars, "noEndCap") == "1");
        }

        IReadOnlyList<double>? xValues = null;
        IReadOnlyList<double>? bubbleSizes = null;
        if (plotKind is ChartKind.Scatter or ChartKind.Bubble)
        {
            var xml = Child(ser, "xVal");
            // X values are kept only when the xVal has a numeric cache or literal. Text x values
            // stay null and appear as categories instead.
            if (xml?.Descendants().Any(e => e.Name.LocalName is "numCache" or "numLit") == true)
            {
                xValues = Indexed(xml);
            }
            if (plotKind == ChartKind.Bubble)
            {
                bubbleSizes = Indexed(Child(ser, "bubbleSize"));
            }
        }

        // Pie and doughnut series get no series colour, because their slices are coloured per
        // point. A missing name becomes empty before sanitizing.
        return new ChartSeries(sanitize(raw.Name ?? string.Empty), values, plotKind is ChartKind.Pie or ChartKind.Doughnut ? null : color)
        {
            Kind = kindOverride,
            Secondary = secondary,
            XValues = xValues,
            BubbleSizes = bubbleSizes,
            Smooth = Val(ser, "smooth") == "1" || (plotKind == ChartKind.Scatter && scatterStyle is "smooth" or "smoothMarker"),
            NoLine = noLine,
            LineWidth = preferLine ? lineWidth : null,
            OutlineColor = outline,
            Marker = marker,
            PointColors = pointColors,
            Explosion = Number(Val(ser, "explosion")) ?? 0,
            PointExplosions = explosions,
            DataLabels = dataLabels,
            Trendline = trendline,
            ErrorBars = errorBars
        };
    }

    /// <summary>
    /// Die eingetragenen Datenbeschriftungen, oder <c>null</c>, wenn sie
    /// geloescht sind oder nichts zeigen.
    /// </summary>
    private static ChartDataLabels? ReadLabels(XElement dLbls, List<string> approximations)
    {
        // Returns null when the labels are deleted or, as judged by ShowsAnything, show nothing.
        // Any dLbl overrides are noted but not applied individually.
        if (Val(dLbls, "delete") == "1")
        {
            return null;
        }
        if (dLbls.Elements().Any(e => e.Name.LocalName == "dLbl"))
        {
            approximations.Add("einzelne Datenbeschriftungen wie die der Reihe");
        }

        var numberFormat = Child(dLbls, "numFmt");
        // As on axes, a source-linked number format is ignored.
        var formatCode = numberFormat is not null && Attr(numberFormat, "sourceLinked") != "1" ? Attr(numberFormat, "formatCode") : null;
        var labels = new ChartDataLabels(
            Val(dLbls, "showVal") == "1", Val(dLbls, "showPercent") == "1", Val(dLbls, "showCatName") == "1", Val(dLbls, "showSerName") == "1",
            Val(dLbls, "dLblPos") switch { "ctr" => ChartLabelPosition.Center, "inEnd" => ChartLabelPosition.InsideEnd, "inBase" => ChartLabelPosition.InsideBase, "outEnd" => ChartLabelPosition.OutsideEnd, "t" => ChartLabelPosition.Above, "b" => ChartLabelPosition.Below, "l" => ChartLabelPosition.Left, "r" => ChartLabelPosition.Right, _ => ChartLabelPosition.Auto },
            formatCode);
        return labels.ShowsAnything ? labels : null;
    }

    /// <summary>
    /// A missing or unknown symbol cycles by series position: 0 diamond, 1 square, 2 triangle, 3 X.
    /// Position 5 therefore gets a square.
    /// </summary>
    private static ChartMarkerSymbol Symbol(string? symbol, int position) => symbol switch
    {
        "none" => ChartMarkerSymbol.None,
        "circle" => ChartMarkerSymbol.Circle,
        "square" => ChartMarkerSymbol.Square,
        "diamond" => ChartMarkerSymbol.Diamond,
        "triangle" => ChartMarkerSymbol.Triangle,
        "x" => ChartMarkerSymbol.X,
        "star" => ChartMarkerSymbol.Star,
        "dash" => ChartMarkerSymbol.Dash,
        "dot" => ChartMarkerSymbol.Dot,
        "plus" => ChartMarkerSymbol.Plus,
        _ => (position % 4) switch { 0 => ChartMarkerSymbol.Diamond, 1 => ChartMarkerSymbol.Square, 2 => ChartMarkerSymbol.Triangle, _ => ChartMarkerSymbol.X }
    };

    /// <summary>
    /// Reads category labels from cat, or from xVal for scatter and bubble. A multi-level cache
    /// uses its first lvl, with the point count taken from the cache itself.
    /// </summary>
    private static IEnumerable<string> Categories(XElement? ser, ChartKind kind)
    {
        var categoryXml = Child(ser, kind is ChartKind.Scatter or ChartKind.Bubble ? "xVal" : "cat");
        if (categoryXml is null)
        {
            return Array.Empty<string>();
        }
        // Mehrstufige Rubriken nehmen die obere Ebene
        var multiLevel = categoryXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "multiLvlStrCache");
        if (multiLevel is not null)
        {
            return IndexedText(multiLevel.Elements().FirstOrDefault(e => e.Name.LocalName == "lvl"), multiLevel);
        }
        var text = categoryXml.Descendants().FirstOrDefault(e => e.Name.LocalName is "strCache" or "strLit");
        if (text is not null)
        {
            return IndexedText(text, text);
        }
        // Scatter and bubble x values that are numeric are not used as category text, since
        // BuildSeries keeps them as XValues.
        if (kind == ChartKind.Scatter || kind == ChartKind.Bubble)
        {
            return Array.Empty<string>();
        }
        var numbers = categoryXml.Descendants().FirstOrDefault(e => e.Name.LocalName is "numCache" or "numLit");
        if (numbers is null)
        {
            return Array.Empty<string>();
        }
        var code = numbers.Elements().FirstOrDefault(e => e.Name.LocalName == "formatCode")?.Value;
        // Numeric categories are formatted with the cache's own formatCode. A NaN point becomes an
        // empty label.
        return Indexed(numbers).Select(v => double.IsFinite(v) ? ChartNumberFormat.Format(v, code) : string.Empty).ToList();
    }

    /// <summary>
    /// Places each pt at its idx, filling gaps with empty strings and padding to ptCount. Example:
    /// ptCount 4 with points at idx 0 and 2 gives ["a", "", "c", ""]. A pt without idx is appended
    /// at the end, a repeated idx keeps the last value, and idx and ptCount are clamped to
    /// MaxPoints.
    /// </summary>
    private static List<string> IndexedText(XElement? points, XElement countSource)
    {
        var count = (int)Math.Clamp(Number(Val(countSource, "ptCount")) ?? 0, 0, MaxPoints);
        var result = new List<string>();
        foreach (var point in points?.Elements().Where(e => e.Name.LocalName == "pt") ?? Enumerable.Empty<XElement>())
        {
            var i = (int)Math.Clamp(Number(Attr(point, "idx")) ?? result.Count, 0, MaxPoints - 1);
            while (result.Count <= i)
            {
                result.Add(string.Empty);
            }
            result[i] = point.Elements().FirstOrDefault(e => e.Name.LocalName == "v")?.Value ?? string.Empty;
        }
        while (result.Count < count)
        {
            result.Add(string.Empty);
        }
        return result;
    }

    /// <summary>
    /// Uses the first cache or literal below the container, string caches included, so numbers
    /// stored as text still parse. Empty, unparsable or infinite entries become NaN, keeping each
    /// value at its index.
    /// </summary>
    private static List<double> Indexed(XElement? container)
    {
        var cache = container?.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName is "numCache" or "numLit" or "strCache" or "strLit");
        return (cache is null ? new List<string>() : IndexedText(cache, cache))
            .Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : double.NaN).ToList();
    }

    /// <summary>
    /// A solid fill wins, and an explicit noFill yields null so the caller falls back to the theme.
    /// A gradient yields its first stop.
    /// </summary>
    private static XElement? FirstFill(XElement? spPr)
    {
        var solid = Child(spPr, "solidFill");
        if (solid is not null)
        {
            return solid;
        }
        if (Child(spPr, "noFill") is not null)
        {
            return null;
        }
        var gradient = Child(Child(spPr, "gradFill"), "gsLst");
        return gradient?.Elements().FirstOrDefault();
    }

    private static IReadOnlyList<double>? ResolveColor(XElement? fill, DrawingMlTheme theme) => fill is null ? null : DrawingMlColors.ToRgb(DrawingMlColors.ReadColor(fill, theme.Colors));

    private static IReadOnlyList<double> Accent(DrawingMlTheme theme, int index)
    {
        // The double modulo keeps the slot non-negative, so -1 maps to slot 5 (accent6) and 6
        // wraps to accent1.
        var slot = ((index % 6) + 6) % 6;
        // When the theme cannot resolve the accent, a fixed blue-grey RGB triple in the 0 to 1
        // range is used.
        return DrawingMlColors.ToRgb(theme.Colors.Resolve("accent" + (slot + 1).ToString(CultureInfo.InvariantCulture))) ?? new[] { 0.2, 0.4, 0.7 };
    }

    /// <summary>
    /// Parses with the invariant culture and accepts only finite numbers, so "NaN", "Infinity" and
    /// null all yield null.
    /// </summary>
    private static double? Number(string? text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null;
    /// <summary>
    /// Child, Attr and Val match by local name, ignore namespaces, take the first match and return
    /// null for a null parent or element.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
    private static string? Attr(XElement? element, string localName) => element?.Attributes().FirstOrDefault(a => a.Name.LocalName == localName)?.Value;
    private static string? Val(XElement? element) => Attr(element, "val");
    private static string? Val(XElement? parent, string localName) => Attr(Child(parent, localName), "val");

    /// <summary>Kartesische Arten, Kreis-Arten und Aktien-Arten werden dargestellt.</summary>
    private static readonly HashSet<string> Drawable = new(StringComparer.Ordinal)
    {
        "barChart", "bar3DChart", "lineChart", "line3DChart", "pieChart", "pie3DChart", "ofPieChart", "doughnutChart", "areaChart", "area3DChart", "scatterChart", "bubbleChart", "radarChart", "stockChart"
    };
}
