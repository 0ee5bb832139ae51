using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>Chart kind.</summary>
public enum ChartKind {
    /// <summary>
    /// Bar is 0, so default(ChartKind) is Bar. A series whose Kind is unset stays null and takes
    /// the chart's kind, not Bar.
    /// </summary>
    Bar,
    /// <summary>
    /// Column and Line are the only kinds whose series may use the Secondary axis.
    /// </summary>
    Column,
    StackedBar,
    StackedColumn,
    /// <summary>
    /// The 100 variants are separate members, not a flag on the stacked kinds. A test for stacking
    /// has to match all four stacked members.
    /// </summary>
    StackedBar100,
    StackedColumn100,
    /// <summary>
    /// Smooth applies only to Line series. Marker, NoLine and LineWidth apply to line and scatter
    /// series.
    /// </summary>
    Line,
    /// <summary>Radar / spider. <c>Labels</c> are the axes, <c>Series</c> one polygon each.</summary>
    Radar,
}

/// <summary>One data series.</summary>
public sealed record ChartSeries(
    string Name, IReadOnlyList<double> Values, IReadOnlyList<double>? Color = null) {
    /// <summary>Per-series chart kind; <c>null</c> = the chart's kind.</summary>
    public ChartKind? Kind { get; init; }
    /// <summary>Secondary value axis. Line/column only.</summary>
    public bool Secondary { get; init; }
    /// <summary>Numeric x positions — when set, the chart becomes an XY scatter on two value axes.</summary>
    public IReadOnlyList<double>? XValues { get; init; }
    /// <summary>Per-point bubble sizes (value units). With <c>XValues</c> this is a bubble chart.</summary>
    public IReadOnlyList<double>? BubbleSizes { get; init; }
    /// <summary>Line/scatter marker.</summary>
    public ChartMarker? Marker { get; init; }
    /// <summary>Smooth a line.</summary>
    public bool Smooth { get; init; }
    /// <summary>No connecting line (scatter data points).</summary>
    public bool NoLine { get; init; }
    /// <summary>Line weight override.</summary>
    public double? LineWidth { get; init; }
    /// <summary>Data-point outline colour — a one-entry list applies to all points.</summary>
    public IReadOnlyList<double>? OutlineColor { get; init; }
    /// <summary>Per-point colours as a sparse override map (point index → colour), falling back to
    /// <c>Color</c> for missing points. <c>Color</c> remains the whole-series colour.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<double>>? PointColors { get; init; }
    /// <summary>Pie/doughnut slice explosion, 0..1 of the radius.</summary>
    public double Explosion { get; init; }
    /// <summary>Per-point explosion — point index → 0..1, overriding <c>Explosion</c> where set.</summary>
    public IReadOnlyDictionary<int, double>? PointExplosions { get; init; }
    /// <summary>Per-point data labels.</summary>
    public ChartDataLabels? DataLabels { get; init; }
    /// <summary>Trendline over the series.</summary>
    public ChartTrendline? Trendline { get; init; }
    /// <summary>Error bars.</summary>
    public ChartErrorBars? ErrorBars { get; init; }

    /// <summary>True when any extended attribute is set.</summary>
    public bool HasExtensions => Kind != null || Secondary || XValues != null || BubbleSizes != null
        || Marker != null || Smooth || NoLine || LineWidth != null || OutlineColor != null
        || PointColors != null || Explosion != 0 || PointExplosions != null
        || DataLabels != null || Trendline != null || ErrorBars != null;
}

/// <summary>Line/scatter marker.</summary>
/// <param name="Symbol">Symbol.</param>
/// <param name="Size">Size (pt).</param>
/// <param name="Fill">Fill.</param>
/// <param name="Stroke">Stroke.</param>
public sealed record ChartMarker(
    ChartMarkerSymbol Symbol, double Size = 5,
    IReadOnlyList<double>? Fill = null, IReadOnlyList<double>? Stroke = null);

/// <summary>Per-point data labels — what shows, drawn next to each point.</summary>
/// <param name="ShowValue">Values.</param>
/// <param name="ShowPercent">Percentages.</param>
/// <param name="ShowCategory">Category names.</param>
/// <param name="ShowSeriesName">Series names.</param>
/// <param name="Position">Where they sit relative to the point.</param>
/// <param name="NumberFormat">Number format for the value, e.g. <c>#,##0</c> or <c>0.0&#8239;%</c>; null = natural.</param>
public sealed record ChartDataLabels(
    bool ShowValue = false, bool ShowPercent = false,
    bool ShowCategory = false, bool ShowSeriesName = false,
    ChartLabelPosition Position = ChartLabelPosition.Auto, string? NumberFormat = null) {
    /// <summary>True when at least one field shows.</summary>
    public bool ShowsAnything => ShowValue || ShowPercent || ShowCategory || ShowSeriesName;
}
