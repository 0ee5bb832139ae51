using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>One chart to be embedded on a worksheet: its <paramref name="Type"/>, its
/// <paramref name="Series"/> and the <paramref name="Categories"/> (the axis labels), which
/// are chart-wide and shared by every series.</summary>
public sealed record XlsxChart(
    XlsxChartType Type,
    IReadOnlyList<XlsxChartSeries> Series,
    IReadOnlyList<string> Categories)
{
    /// <summary>Optional A1 workbook reference for the category AXIS values, e.g.
    /// <c>Sheet1!$A$2:$A$5</c>.</summary>
    public string? CategoriesRef { get; init; }

    /// <summary>The chart's frame, or null (the default) for no frame.</summary>
    public ChartFrame? Frame { get; init; }
}
