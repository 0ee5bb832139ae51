using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Beschreibt eine Pivot-Tabelle mit Quellblatt, Quellbereich, Zeilen-, Spalten- und Datenfeldern
/// sowie der Zielposition.
/// </summary>
public sealed record XlsxPivotInfo(string SourceSheet,
    string SourceRange,
    IReadOnlyList<string> RowFields,
    IReadOnlyList<string> ColumnFields,
    IReadOnlyList<XlsxPivotDataFieldInfo> DataFields,
    int TargetRow = 1, // 1-basierte Ziel-Spalte/Zeile
    int TargetColumn = 1);

/// <summary>
/// Beschreibt eine Datenreihe eines Diagramms.
/// </summary>
public sealed record XlsxChartSeriesInfo(
	string Name,
	IReadOnlyList<double> Values,
	string NameRef = null,
	string ValuesRef = null);

/// <summary>
/// Beschreibt ein Diagramm.
/// </summary>
public sealed record XlsxChartInfo(
    string Type,
    string SeriesName,
    IReadOnlyList<double> Values,
    IReadOnlyList<string> Categories,
	string NameRef = null,
	string ValuesRef = null,
	string CategoriesRef = null)
{
	/// <summary>
	/// Optional series collection. When no series collection is provided the legacy single-series
	/// properties are converted into one implicit series.
	/// </summary>
	public IReadOnlyList<XlsxChartSeriesInfo> Series
	{
		get;
		// Series is not a constructor parameter; set it with an object initializer or a
		// with-expression.
		init;
	}

	/// <summary>
	/// An empty Series list is treated like null, so it falls back to one series built from the
	/// positional properties. The fallback list is new on every read, while Categories and
	/// CategoriesRef stay on the chart.
	/// </summary>
	public IReadOnlyList<XlsxChartSeriesInfo> EffectiveSeries
		=> Series != null && Series.Count > 0
			? Series
			: [new XlsxChartSeriesInfo(SeriesName, Values, NameRef, ValuesRef)];
}
