using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// HasExtensions tests presence, not content: an empty PointColors map, DataLabels whose
/// ShowsAnything is false, or Secondary without a Kind still count as set, so exporters treat such
/// a series as needing the full description. Explosion is compared with 0, so a negative or NaN
/// value also counts. Name, Values and Color are not checked; they are what a simple description
/// carries. Any new optional member must be added to HasExtensions, or a series using only that
/// member reads as plain and the member is dropped. Record equality compares the list and
/// dictionary members by reference, so two series with equal values held in separate collections
/// are not equal.
/// </summary>
public sealed record ChartSeries(
    string Name,
    IReadOnlyList<double> Values,
    IReadOnlyList<double>? Color = null)
{
    /// <summary>Optional per-series chart type.  When null, the host chart's
    ///  single <see cref="ChartKind"/> applies.  Setting this lets the author
    ///  build combo charts.</summary>
    public ChartKind? Kind { get; init; }

    /// <summary>True if this series should be drawn on the secondary value
    ///  axis ("right axis") of a combo chart.</summary>
    public bool Secondary { get; init; }

    // ── Rich per-series rendering ─────────────────
    //
    // Every member below is optional and defaults to "the chart draws it
    // itself".

    /// <summary>Explicit X coordinates, one per value.  When null the X axis
    ///  is the point index (0, 1, 2, …).</summary>
    public IReadOnlyList<double>? XValues { get; init; }

    /// <summary>Per-point bubble diameters (data units), one per value.</summary>
    public IReadOnlyList<double>? BubbleSizes { get; init; }

    /// <summary>Line/marker chart marker, or null for the renderer default.</summary>
    public ChartMarker? Marker { get; init; }

    /// <summary>Draw a curved (smoothed) line instead of straight segments.</summary>
    public bool Smooth { get; init; }

    /// <summary>Suppress the connecting line entirely (markers / bubbles only).</summary>
    public bool NoLine { get; init; }

    /// <summary>Line stroke width in points.  Null = renderer default.</summary>
    public double? LineWidth { get; init; }

    /// <summary>RGB 0-1 outline colour for bar / column / bubble shapes.  Null = no outline.</summary>
    public IReadOnlyList<double>? OutlineColor { get; init; }

    /// <summary>Per-point fill colours, keyed by zero-based point index — a pie
    ///  slice, a column, a scatter dot, or a bubble.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<double>>? PointColors { get; init; }

    /// <summary>Pie cut-out pull-out distance, as a fraction of the pie radius
    ///  (0 = whole pie), applied to every slice.</summary>
    public double Explosion { get; init; }

    /// <summary>Per-point pull-out, keyed by zero-based point index.</summary>
    public IReadOnlyDictionary<int, double>? PointExplosions { get; init; }

    /// <summary>Data labels for this series.</summary>
    public ChartDataLabels? DataLabels { get; init; }

    /// <summary>Analytic trend line over the series.</summary>
    public ChartTrendline? Trendline { get; init; }

    /// <summary>Optional error bars around each point.</summary>
    public ChartErrorBars? ErrorBars { get; init; }

    /// <summary>True when any of the <see cref="Kind"/>-override or rich-rendering
    ///  members above are set.</summary>
    public bool HasExtensions =>
        Kind is not null || Secondary || XValues is not null || BubbleSizes is not null
        || Marker is not null || Smooth || NoLine || LineWidth is not null
        || OutlineColor is not null || PointColors is not null
        || Explosion != 0 || PointExplosions is not null
        || DataLabels is not null
        || Trendline is not null || ErrorBars is not null;
}

/// <summary>A line/scatter marker: symbol + size + optional fill / stroke
///  colours.</summary>
public sealed record ChartMarker(
    ChartMarkerSymbol Symbol,
    double Size = 5,
    IReadOnlyList<double>? Fill = null,
    IReadOnlyList<double>? Stroke = null);

/// <summary>Per-series data-label display settings.  Which parts to show
///  (value / percent / category / series name), where to put them, and an
///  optional number format.</summary>
public sealed record ChartDataLabels(
    bool ShowValue = false,
    bool ShowPercent = false,
    bool ShowCategory = false,
    bool ShowSeriesName = false,
    ChartLabelPosition Position = ChartLabelPosition.Auto,
    string? NumberFormat = null)
{
    /// <summary>True if at least one component is shown.</summary>
    public bool ShowsAnything =>
        ShowValue || ShowPercent || ShowCategory || ShowSeriesName;
}

/// <summary>An analytic trend line drawn over a series.</summary>
public sealed record ChartTrendline(
    ChartTrendlineKind Kind,
    int Order = 2,
    int Period = 2,
    string? Name = null);
