using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Tabellendescriptor – Spaltenbreiten + Zeilen von Zellen.
/// </summary>
/// <param name="ColumnWidthsPt">Breite jeder Spalte in Punkt.</param>
/// <param name="Rows">Zeilen von Tabellenzellen.</param>
public sealed record PptxTable(
    IReadOnlyList<double> ColumnWidthsPt,
    IReadOnlyList<IReadOnlyList<PptxTableCell>> Rows);
