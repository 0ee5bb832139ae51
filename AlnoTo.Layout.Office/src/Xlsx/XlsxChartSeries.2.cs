using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>One data series of an <see cref="XlsxChart"/>. <see cref="XlsxChart.Categories"/> are
/// chart-wide, shared by every series of the chart. <see cref="NameRef"/>/<see cref="ValuesRef"/>
/// optionally hold an A1 range such as <c>Sheet1!$B$2:$B$5</c>.</summary>
public sealed record XlsxChartSeries(
    string Name,
    IReadOnlyList<double> Values)
{
    /// <summary>Optional A1 workbook reference for the series NAME, e.g.
    /// <c>Sheet1!$B$1</c>.</summary>
    public string? NameRef { get; init; }

    /// <summary>Optional A1 workbook reference for the series VALUES, e.g.
    /// <c>Sheet1!$B$2:$B$5</c>.</summary>
    public string? ValuesRef { get; init; }
}
