/*
 * Writes the optional chart and series settings as JSON properties and reads them back through
 * matching writer and reader pairs, one pair for a series and one for the whole chart, plus
 * private helpers for number arrays, data labels and axes. The writers emit properties, so the
 * caller must already have an object open on the Utf8JsonWriter; writing a named property outside
 * an object makes the writer throw. Most values are written only when set or not at their default,
 * and the reader falls back to that same default when the key is absent, so a round trip keeps the
 * value. Fields whose read default is true or non-zero are written every time, because leaving
 * them out would bring back the default instead. Key names must be spelt identically in each
 * writer and its reader.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// The chart fields beyond kind, label size, axis colour, categories and the name, values and
/// colour of each series, which <see cref="KdocPartJson"/> writes and reads itself.
/// </summary>
public static class KdocChartJson
{
    /// <summary>Writes the fields of one series that are set.</summary>
    public static void WriteSeries(Utf8JsonWriter writer, KdocChartSeries series)
    {
        // Kind is written only when set, and ReadSeries touches Kind only when the key is present,
        // so an unset kind stays unset after a round trip instead of turning into Bar.
        if (series.Kind is { } kind) writer.WriteString("kind", kind.ToString());
        // Only true is written; ReadSeries reads a missing key as false, so false needs no
        // property.
        if (series.Secondary) writer.WriteBoolean("secondary", true);
        if (series.XValues is { } xValues) WriteNumbers(writer, "xValues", xValues);
        if (series.BubbleSizes is { } bubbleSizes) WriteNumbers(writer, "bubbleSizes", bubbleSizes);
        if (series.Marker is { } marker)
        {
            writer.WriteStartObject("marker");
            writer.WriteString("symbol", marker.Symbol.ToString());
            // Size is always written inside the marker object, so the reader's fallback of 5
            // applies only to a marker object that lacks a size.
            writer.WriteNumber("size", KdocStyleJson.Round(marker.Size));
            if (marker.Fill is { } fill) KdocStyleJson.WriteColor(writer, "fill", fill);
            if (marker.Stroke is { } stroke) KdocStyleJson.WriteColor(writer, "stroke", stroke);
            writer.WriteEndObject();
        }
        if (series.Smooth) writer.WriteBoolean("smooth", true);
        if (series.NoLine) writer.WriteBoolean("noLine", true);
        if (series.LineWidth is { } lineWidth) writer.WriteNumber("lineWidth", KdocStyleJson.Round(lineWidth));
        if (series.OutlineColor is { } outline) KdocStyleJson.WriteColor(writer, "outlineColor", outline);
        if (series.PointColors is { } pointColors)
        {
            writer.WriteStartArray("pointColors");
            // Each entry becomes its own object such as {"index": 3, "color": ...}; ReadSeries
            // puts these back into a SortedDictionary, so a second write lists them in ascending
            // index order.
            foreach (var (index, color) in pointColors)
            {
                writer.WriteStartObject();
                writer.WriteNumber("index", index);
                KdocStyleJson.WriteColor(writer, "color", color);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // Zero is skipped because ReadSeries reads a missing key as 0. For example, 0 writes
        // nothing and reads back as 0, while 12.5 is written through Round.
        if (series.Explosion != 0) writer.WriteNumber("explosion", KdocStyleJson.Round(series.Explosion));
        if (series.PointExplosions is { } pointExplosions)
        {
            writer.WriteStartArray("pointExplosions");
            foreach (var (index, explosion) in pointExplosions)
            {
                writer.WriteStartObject();
                writer.WriteNumber("index", index);
                writer.WriteNumber("explosion", KdocStyleJson.Round(explosion));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (series.DataLabels is { } labels) WriteDataLabels(writer, labels);
        if (series.Trendline is { } trendline)
        {
            writer.WriteStartObject("trendline");
            writer.WriteString("kind", trendline.Kind.ToString());
            // Order and period are always written, so the reader's fallback of 2 applies only to a
            // trendline object that lacks them.
            writer.WriteNumber("order", trendline.Order);
            writer.WriteNumber("period", trendline.Period);
            if (trendline.Name is { } name) writer.WriteString("name", name);
            writer.WriteEndObject();
        }
        if (series.ErrorBars is { } errorBars)
        {
            writer.WriteStartObject("errorBars");
            writer.WriteString("kind", errorBars.Kind.ToString());
            writer.WriteNumber("value", KdocStyleJson.Round(errorBars.Value));
            writer.WriteString("direction", errorBars.Direction.ToString());
            if (errorBars.NoEndCap) writer.WriteBoolean("noEndCap", true);
            writer.WriteEndObject();
        }
    }

    /// <summary>Reads what <see cref="WriteSeries"/> writes.</summary>
    public static void ReadSeries(KdocJson node, KdocChartSeries series)
    {
        // Bar is only the fallback handed to Enum; when the key is absent, Kind is not assigned at
        // all.
        if (node.Has("kind")) series.Kind = node.Enum("kind", ChartKind.Bar);
        // Unlike Kind, XValues and Marker, this flag is assigned unconditionally, so reading into
        // a series that already holds values resets it to false when the key is absent; reading
        // replaces values rather than merging them.
        series.Secondary = node.Boolean("secondary", false);
        // The spread copies the numbers into a new collection, so the series does not share the
        // list returned by Numbers.
        if (node.Numbers("xValues") is { } xValues) series.XValues = [.. xValues];
        if (node.Numbers("bubbleSizes") is { } bubbleSizes) series.BubbleSizes = [.. bubbleSizes];
        if (node.Has("marker"))
        {
            KdocJson marker = node.Child("marker");
            // The symbol falls back to the enum's default value and the size to 5. Fill and stroke
            // take whatever Color returns for their keys.
            series.Marker = new ChartMarker(marker.Enum("symbol", default(ChartMarkerSymbol)), marker.Number("size", 5),
                marker.Color("fill"), marker.Color("stroke"));
        }
        series.Smooth = node.Boolean("smooth", false);
        series.NoLine = node.Boolean("noLine", false);
        series.LineWidth = node.OptionalNumber("lineWidth");
        // The outline is set to null when the key is absent, so an outline colour the series
        // already had is dropped.
        series.OutlineColor = node.Color("outlineColor") is { } outline ? [.. outline] : null;
        if (node.Has("pointColors"))
        {
            series.PointColors = new SortedDictionary<int, IReadOnlyList<double>>();
            foreach (KdocJson item in node.Items("pointColors"))
                if (item.Color("color") is { } color) series.PointColors[item.Integer("index", 0)] = color;
        }
        series.Explosion = node.Number("explosion", 0);
        if (node.Has("pointExplosions"))
        {
            series.PointExplosions = new SortedDictionary<int, double>();
            foreach (KdocJson item in node.Items("pointExplosions"))
                series.PointExplosions[item.Integer("index", 0)] = item.Number("explosion", 0);
        }
        if (node.Has("dataLabels")) series.DataLabels = ReadDataLabels(node.Child("dataLabels"));
        if (node.Has("trendline"))
        {
            KdocJson trendline = node.Child("trendline");
            series.Trendline = new ChartTrendline(trendline.Enum("kind", default(ChartTrendlineKind)),
                trendline.Integer("order", 2), trendline.Integer("period", 2), trendline.String("name"));
        }
        if (node.Has("errorBars"))
        {
            KdocJson errorBars = node.Child("errorBars");
            // The direction falls back to Both and noEndCap to false, which matches the writer
            // leaving out a false noEndCap.
            series.ErrorBars = new ChartErrorBars(errorBars.Enum("kind", default(ChartErrorBarKind)), errorBars.Number("value", 0),
                errorBars.Enum("direction", ChartErrorBarDirection.Both), errorBars.Boolean("noEndCap", false));
        }
    }

    /// <summary>Writes the chart-wide fields.</summary>
    public static void WriteChart(Utf8JsonWriter writer, KdocChart chart)
    {
        if (chart.Title is { } title) writer.WriteString("title", title);
        // A null or empty run list writes nothing, so reading leaves TitleRuns as it was rather
        // than creating an empty list.
        if (chart.TitleRuns is { Count: > 0 } titleRuns)
        {
            writer.WriteStartObject("titleRuns");
            KdocPartJson.WriteRuns(writer, titleRuns);
            writer.WriteEndObject();
        }
        if (chart.Legend is { } legend) writer.WriteString("legend", legend.ToString());
        // These three enums are always written by name, so the reader's default(...) fallbacks
        // apply only to JSON that lacks them.
        writer.WriteString("barDirection", chart.BarDirection.ToString());
        writer.WriteString("grouping", chart.Grouping.ToString());
        writer.WriteString("radarStyle", chart.RadarStyle.ToString());
        if (chart.FirstSliceAngle != 0) writer.WriteNumber("firstSliceAngle", KdocStyleJson.Round(chart.FirstSliceAngle));
        // GapWidth and Overlap are written only when set, and OptionalNumber on the read side
        // restores the unset state when the key is absent.
        if (chart.GapWidth is { } gapWidth) writer.WriteNumber("gapWidth", KdocStyleJson.Round(gapWidth));
        if (chart.Overlap is { } overlap) writer.WriteNumber("overlap", KdocStyleJson.Round(overlap));
        if (chart.View3D is { } view)
        {
            writer.WriteStartObject("view3D");
            writer.WriteNumber("rotationX", KdocStyleJson.Round(view.RotationX));
            writer.WriteNumber("rotationY", KdocStyleJson.Round(view.RotationY));
            writer.WriteNumber("depthPercent", KdocStyleJson.Round(view.DepthPercent));
            writer.WriteEndObject();
        }
        if (chart.VaryColors) writer.WriteBoolean("varyColors", true);
        if (chart.DataLabels is { } labels) WriteDataLabels(writer, labels);
        if (chart.ValueAxis is { } valueAxis) WriteAxis(writer, "valueAxis", valueAxis);
        if (chart.CategoryAxis is { } categoryAxis) WriteAxis(writer, "categoryAxis", categoryAxis);
        if (chart.SecondaryValueAxis is { } secondaryAxis) WriteAxis(writer, "secondaryValueAxis", secondaryAxis);
        if (chart.HighLowLines) writer.WriteBoolean("highLowLines", true);
        // These three are always written because their read defaults are 14, 50 and 100. If a hole
        // size of 0 were left out, it would read back as 50.
        writer.WriteNumber("titleSize", KdocStyleJson.Round(chart.TitleSize));
        writer.WriteNumber("holeSize", KdocStyleJson.Round(chart.HoleSize));
        writer.WriteNumber("bubbleScale", KdocStyleJson.Round(chart.BubbleScale));
    }

    /// <summary>Reads what <see cref="WriteChart"/> writes.</summary>
    public static void ReadChart(KdocJson node, KdocChart chart)
    {
        // Title is assigned even when the key is absent, replacing any title the chart already
        // had.
        chart.Title = node.String("title");
        if (node.Has("titleRuns")) chart.TitleRuns = KdocPartJson.ReadRuns(node.Child("titleRuns"), 1);
        if (node.Has("legend")) chart.Legend = node.Enum("legend", default(ChartLegendPosition));
        chart.BarDirection = node.Enum("barDirection", default(ChartBarDirection));
        chart.Grouping = node.Enum("grouping", default(ChartGrouping));
        chart.RadarStyle = node.Enum("radarStyle", default(ChartRadarStyle));
        chart.FirstSliceAngle = node.Number("firstSliceAngle", 0);
        chart.GapWidth = node.OptionalNumber("gapWidth");
        chart.Overlap = node.OptionalNumber("overlap");
        if (node.Has("view3D"))
        {
            KdocJson view = node.Child("view3D");
            // The writer always writes all three numbers, so the 15, 20 and 100 fallbacks fill in
            // only fields missing from a view3D object that is present.
            chart.View3D = new ChartView3D(view.Number("rotationX", 15), view.Number("rotationY", 20), view.Number("depthPercent", 100));
        }
        chart.VaryColors = node.Boolean("varyColors", false);
        if (node.Has("dataLabels")) chart.DataLabels = ReadDataLabels(node.Child("dataLabels"));
        if (node.Has("valueAxis")) chart.ValueAxis = ReadAxis(node.Child("valueAxis"));
        if (node.Has("categoryAxis")) chart.CategoryAxis = ReadAxis(node.Child("categoryAxis"));
        if (node.Has("secondaryValueAxis")) chart.SecondaryValueAxis = ReadAxis(node.Child("secondaryValueAxis"));
        chart.HighLowLines = node.Boolean("highLowLines", false);
        chart.TitleSize = node.Number("titleSize", 14);
        chart.HoleSize = node.Number("holeSize", 50);
        chart.BubbleScale = node.Number("bubbleScale", 100);
    }

    private static void WriteNumbers(Utf8JsonWriter writer, string name, IReadOnlyList<double> values)
    {
        // Each value passes through Round before it is written. An empty list still produces an
        // empty array property.
        writer.WriteStartArray(name);
        foreach (double value in values)
            writer.WriteNumberValue(KdocStyleJson.Round(value));
        writer.WriteEndArray();
    }

    /// <summary>
    /// Series and chart labels share this property name. Position is always written, and the reader
    /// falls back to Auto.
    /// </summary>
    private static void WriteDataLabels(Utf8JsonWriter writer, ChartDataLabels labels)
    {
        writer.WriteStartObject("dataLabels");
        if (labels.ShowValue) writer.WriteBoolean("showValue", true);
        if (labels.ShowPercent) writer.WriteBoolean("showPercent", true);
        if (labels.ShowCategory) writer.WriteBoolean("showCategory", true);
        if (labels.ShowSeriesName) writer.WriteBoolean("showSeriesName", true);
        writer.WriteString("position", labels.Position.ToString());
        if (labels.NumberFormat is { } format) writer.WriteString("numberFormat", format);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Every Show flag reads as false when absent, which matches the writer leaving out false
    /// flags.
    /// </summary>
    private static ChartDataLabels ReadDataLabels(KdocJson node) =>
        new(node.Boolean("showValue", false), node.Boolean("showPercent", false), node.Boolean("showCategory", false),
            node.Boolean("showSeriesName", false), node.Enum("position", ChartLabelPosition.Auto), node.String("numberFormat"));

    /// <summary>
    /// lineVisible and betweenCategories are always written because ReadAxis defaults them to true;
    /// leaving out a false value would turn it back into true.
    /// </summary>
    private static void WriteAxis(Utf8JsonWriter writer, string name, ChartAxis axis)
    {
        writer.WriteStartObject(name);
        if (axis.Title is { } title) writer.WriteString("title", title);
        if (axis.Min is { } min) writer.WriteNumber("min", KdocStyleJson.Round(min));
        if (axis.Max is { } max) writer.WriteNumber("max", KdocStyleJson.Round(max));
        if (axis.Reversed) writer.WriteBoolean("reversed", true);
        if (axis.LogBase is { } logBase) writer.WriteNumber("logBase", KdocStyleJson.Round(logBase));
        if (axis.MajorUnit is { } majorUnit) writer.WriteNumber("majorUnit", KdocStyleJson.Round(majorUnit));
        if (axis.MinorUnit is { } minorUnit) writer.WriteNumber("minorUnit", KdocStyleJson.Round(minorUnit));
        if (axis.MajorGridlines) writer.WriteBoolean("majorGridlines", true);
        if (axis.MinorGridlines) writer.WriteBoolean("minorGridlines", true);
        // The tick mark and crosses are always written, and ReadAxis falls back to Outside and
        // AutoZero.
        writer.WriteString("majorTickMark", axis.MajorTickMark.ToString());
        if (axis.NumberFormat is { } format) writer.WriteString("numberFormat", format);
        if (axis.Deleted) writer.WriteBoolean("deleted", true);
        writer.WriteBoolean("lineVisible", axis.LineVisible);
        writer.WriteString("crosses", axis.Crosses.ToString());
        if (axis.CrossesAt is { } crossesAt) writer.WriteNumber("crossesAt", KdocStyleJson.Round(crossesAt));
        writer.WriteBoolean("betweenCategories", axis.BetweenCategories);
        writer.WriteEndObject();
    }

    /// <summary>
    /// A new ChartAxis is built on each call, so reading an axis replaces the old axis completely.
    /// Optional numbers come back unset when their keys are absent.
    /// </summary>
    private static ChartAxis ReadAxis(KdocJson node) => new()
    {
        Title = node.String("title"),
        Min = node.OptionalNumber("min"),
        Max = node.OptionalNumber("max"),
        Reversed = node.Boolean("reversed", false),
        LogBase = node.OptionalNumber("logBase"),
        MajorUnit = node.OptionalNumber("majorUnit"),
        MinorUnit = node.OptionalNumber("minorUnit"),
        MajorGridlines = node.Boolean("majorGridlines", false),
        MinorGridlines = node.Boolean("minorGridlines", false),
        MajorTickMark = node.Enum("majorTickMark", ChartTickMark.Outside),
        NumberFormat = node.String("numberFormat"),
        Deleted = node.Boolean("deleted", false),
        LineVisible = node.Boolean("lineVisible", true),
        Crosses = node.Enum("crosses", ChartAxisCrosses.AutoZero),
        CrossesAt = node.OptionalNumber("crossesAt"),
        BetweenCategories = node.Boolean("betweenCategories", true),
    };
}
