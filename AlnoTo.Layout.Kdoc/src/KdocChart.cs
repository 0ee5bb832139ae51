/*
 * Mutable chart description: kind, series, category labels, title, legend, axes, and options for
 * bars, pies, radar and bubbles. Series, Categories and AxisColor are get-only lists that start
 * empty and can only be filled, not replaced. LabelSize starts at 8, TitleSize at 14, HoleSize at
 * 50 and BubbleScale at 100.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed class KdocChart
{
  public ChartKind Kind { get; set; }

  public List<KdocChartSeries> Series { get; } = new();

  public List<string> Categories { get; } = new();

  public string? Title { get; set; }

  public List<KdocRun>? TitleRuns { get; set; }
  public ChartLegendPosition? Legend { get; set; }
  public ChartBarDirection BarDirection { get; set; }
  public ChartGrouping Grouping { get; set; }
  public ChartRadarStyle RadarStyle { get; set; }
  public double FirstSliceAngle { get; set; }
  public double? GapWidth { get; set; }
  public double? Overlap { get; set; }
  public ChartView3D View3D { get; set; }
  public bool VaryColors { get; set; }
  public ChartDataLabels? DataLabels { get; set; }
  public ChartAxis? ValueAxis { get; set; }
  public ChartAxis? CategoryAxis { get; set; }
  public ChartAxis? SecondaryValueAxis { get; set; }
  public bool HighLowLines { get; set; }
  public List<double> AxisColor { get; } = new();
  public double LabelSize { get; set; } = 8;
  public double TitleSize { get; set; } = 14;
  public double HoleSize { get; set; } = 50;
  public double BubbleScale { get; set; } = 100;
}
