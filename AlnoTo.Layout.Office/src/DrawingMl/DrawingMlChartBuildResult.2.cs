/*
 * Holds a ChartFrame together with a PlotNames string and two read-only string lists.
 */
using System.Collections.Generic;
namespace AlnoTo.Layout.Office.DrawingMl;
public sealed record DrawingMlChartBuildResult(ChartFrame Chart, string PlotNames, IReadOnlyList<string> Approximations, IReadOnlyList<string> Unsupported)
{
}
