namespace AlnoTo.Layout.Kdoc;

/// <summary>One chart series: a name, the numeric values and an
/// optional series color.</summary>
public sealed class KdocChartSeries
{
  /// <summary>
  /// Starts as an empty string rather than null.
  /// </summary>
  public string Name { get; set; } = string.Empty;
  public List<double> Values { get; } = new();
  /// <summary>
  /// Never null, so a series without its own colour has an empty list rather than a missing one.
  /// </summary>
  public List<double> Color { get; } = new();

  /// <summary>Cached bubble sizes, aligned with the Values points.
  /// Null when absent.</summary>
  public List<double>? BubbleSizes { get; set; }
  public ChartMarker Marker { get; set; }
  public bool Smooth { get; set; }
  public bool NoLine { get; set; }
  public double? LineWidth { get; set; }
  public List<double>? OutlineColor { get; set; }
  /// <summary>
  /// A SortedDictionary enumerates in ascending key order, so the overrides are visited in index
  /// order no matter how they were added.
  /// </summary>
  public SortedDictionary<int, IReadOnlyList<double>>? PointColors { get; set; }

  /// <summary>Pie/doughnut slice explosion percent for the whole slice set.</summary>
  public double Explosion { get; set; }
  /// <summary>Per-point explosion percent overrides.</summary>
  public SortedDictionary<int, double>? PointExplosions { get; set; }
  public ChartDataLabels? DataLabels { get; set; }
  public ChartTrendline? Trendline { get; set; }
  public ChartErrorBars? ErrorBars { get; set; }

  /// <summary>The family this series belongs to in a combo chart.
  /// Null when the chart kind alone applies.</summary>
  public ChartKind? Kind { get; set; }

  /// <summary>True when this series belongs to the secondary value axis.</summary>
  public bool Secondary { get; set; }

  /// <summary>Scatter X values aligned with Values. Null when the
  /// series has no numeric X.</summary>
  public List<double>? XValues { get; set; }
}
