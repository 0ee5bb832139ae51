/*
 * Holds one chart series: its name, its values and optional reference strings.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

public sealed record XlsxChartSeriesInfo(
    string Name,
    IReadOnlyList<double> Values,
    string NameRef = null,
    string ValuesRef = null);
