using System.Collections.Generic;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Office;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>Result of DrawingML chart generation.</summary>
/// <param name="Chart">Generated chart frame.</param>
/// <param name="PlotNames">Display names of generated plot types.</param>
/// <param name="Approximations">Approximation notes for plot types that were not converted exactly.</param>
/// <param name="Unsupported">Unsupported source plot diagnostics.</param>
public sealed record DrawingMlChartBuildResult(
    ChartFrame Chart,
    string PlotNames,
    IReadOnlyList<string> Approximations,
    IReadOnlyList<string> Unsupported);
