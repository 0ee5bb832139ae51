using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>A chart on a slide: its kind, series and categories, plus the built frame and the source plot element.</summary>
public sealed record PptxChartData(ChartKind Kind, IReadOnlyList<PptxChartSeries> Series, IReadOnlyList<string> Categories)
{
    public ChartFrame? Frame { get; init; }

    public string? SourcePlotElement { get; init; }
}

/// <summary>One series of a <see cref="PptxChartData"/>.</summary>
public sealed record PptxChartSeries(string Name, IReadOnlyList<double> Values);
