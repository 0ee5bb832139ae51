namespace AlnoTo.Layout;

/// <summary>
/// Describes a trendline added to a data series.
///
/// Example:
/// ```cs
/// _ = new ChartTrendline(Kind: ChartTrendlineKind.Linear);
/// ```
/// </summary>
/// <param name="Kind">Trendline kind.</param>
/// <param name="Order">Polynomial order; only used for <see cref="ChartTrendlineKind.Polynomial"/>.</param>
/// <param name="Period">Moving-average period; only used for <see cref="ChartTrendlineKind.MovingAverage"/>.</param>
/// <param name="Name">Optional display name.</param>
public sealed record class ChartTrendline(
    ChartTrendlineKind Kind,
    int Order = 2,
    int Period = 2,
    string? Name = null
);

/// <summary>
/// Describes error bars added to a data series.
///
/// Example:
/// ```cs
/// _ = new ChartErrorBars(Kind: ChartErrorBarKind.Percentage, Value: 5);
/// ```
/// </summary>
/// <param name="Kind">The error amount mode.</param>
/// <param name="Value">The error amount value (units depend on <paramref name="Kind"/>).</param>
/// <param name="Direction">Display direction of the bars.</param>
/// <param name="NoEndCap">When <see langword="true" />, suppresses the bar end caps.</param>
public sealed record class ChartErrorBars(
    ChartErrorBarKind Kind,
    double Value,
    ChartErrorBarDirection Direction = ChartErrorBarDirection.Both,
    bool NoEndCap = false
);

/// <summary>
/// Describes the 3D view rotation of a 3D chart.
///
/// Example:
/// ```cs
/// _ = new ChartView3D();
/// ```
/// </summary>
/// <param name="RotationX">Rotation around the X axis, in degrees.</param>
/// <param name="RotationY">Rotation around the Y axis, in degrees.</param>
/// <param name="DepthPercent">Depth of the 3D plot expressed as a percentage.</param>
public sealed record class ChartView3D(
    double RotationX = 15.0,
    double RotationY = 20.0,
    double DepthPercent = 100.0
);

/// <summary>
/// Describes a value or category axis of a chart.
///
/// Example:
/// ```cs
/// _ = new ChartAxis { Title = "Revenue" };
/// ```
/// </summary>
public sealed record class ChartAxis
{
    /// <summary>The axis title, or <see langword="null" /> to hide it.</summary>
    public string? Title { get; init; }

    /// <summary>Minimum axis value, or <see langword="null" /> for automatic.</summary>
    public double? Min { get; init; }

    /// <summary>Maximum axis value, or <see langword="null" /> for automatic.</summary>
    public double? Max { get; init; }

    /// <summary>When <see langword="true" />, the axis values are reversed.</summary>
    public bool Reversed { get; init; }

    /// <summary>Logarithm base, or <see langword="null" /> for a linear scale.</summary>
    public double? LogBase { get; init; }

    /// <summary>Major tick interval, or <see langword="null" /> for automatic.</summary>
    public double? MajorUnit { get; init; }

    /// <summary>Minor tick interval, or <see langword="null" /> for automatic.</summary>
    public double? MinorUnit { get; init; }

    /// <summary>When <see langword="true" />, draws major gridlines from the axis.</summary>
    public bool MajorGridlines { get; init; }

    /// <summary>When <see langword="true" />, draws minor gridlines from the axis.</summary>
    public bool MinorGridlines { get; init; }

    /// <summary>Placement of the major tick marks.</summary>
    public ChartTickMark MajorTickMark { get; init; } = ChartTickMark.Outside;

    /// <summary>Display format code for the tick labels, or <see langword="null" /> for the default.</summary>
    public string? NumberFormat { get; init; }

    /// <summary>When <see langword="true" />, the axis is not drawn.</summary>
    public bool Deleted { get; init; }

    /// <summary>When <see langword="true" />, the axis line is drawn.</summary>
    public bool LineVisible { get; init; } = true;

    /// <summary>Where the opposite axis crosses this axis.</summary>
    public ChartAxisCrosses Crosses { get; init; } = ChartAxisCrosses.Auto;

    /// <summary>The value at which the opposite axis crosses, used when <see cref="Crosses"/> is custom.</summary>
    public double? CrossesAt { get; init; }

    /// <summary>Whether, on a category axis, points sit between category labels.</summary>
    public bool BetweenCategories { get; init; } = true;
}
