/*
 * Holds a chart's type, one inline series, its categories and optional reference strings, plus an
 * optional list of series; EffectiveSeries returns that list when it has entries and otherwise
 * wraps the inline series.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

public sealed record XlsxChartInfo(
    string Type,
    string SeriesName,
    IReadOnlyList<double> Values,
    IReadOnlyList<string> Categories,
    string NameRef = null,
    string ValuesRef = null,
    string CategoriesRef = null) {

    public IReadOnlyList<XlsxChartSeriesInfo> Series { get; init; }

    public IReadOnlyList<XlsxChartSeriesInfo> EffectiveSeries {
        get {
            IReadOnlyList<XlsxChartSeriesInfo> series = Series;
            // A null or empty Series both fall back, and each get builds a new one-element list.
            if (series == null || series.Count <= 0)
                return [new XlsxChartSeriesInfo(SeriesName, Values, NameRef, ValuesRef)];
            return Series;
        }
    }
}
