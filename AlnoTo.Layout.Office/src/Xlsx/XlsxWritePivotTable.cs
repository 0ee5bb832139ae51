namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Split-Design-Pipe-Escape 2.1 (Sektion 13 → Erkenntnisse → Escape): ein
/// zu schreibender <see cref="XlsxPivotTable"/>-Baustein — der
/// Split-Design-Modell-Schnitt (Sektion 13.A.4L, die intentional kleinste Enge)
/// für die <strong>schreibbare Teilmenge</strong> (<c>Pivot</c>-Domänen-Slug),
/// idealer Verbraucher bei einem Groupierungs-Bericht nach ADR 16 (Quell-Kern-
/// Pivot). Pivot-Vertrag (ADR 06 §6.6, Erkenntnisse → A1, zweite Realprobe):
/// <see cref="SourceSheet"/> und <see cref="SourceRange"/> sind Pflicht (eine
/// Arbeitsmappe setzt so viele eigene Datenwürfel, wie Pivots vorliegen),
/// <see cref="XlsxPackage.AppendPivotTable"/> wirft bei nicht schreibbarem
/// Modell (Invariant Factory, <see cref="XlsxPivotWriteSupport.IstSchreibbar"/>) —
/// die übrigen pivotCacheDefinition-/-Records-Formen wandern erst nach dem
/// Mikro-Experiment in den Schreiber (Erkenntnisse → A4, Sektion 14).
/// </summary>
public sealed record XlsxWritePivotTable(
    string SourceSheet,
    string SourceRange,
    System.Collections.Generic.IReadOnlyList<string> RowFields,
    System.Collections.Generic.IReadOnlyList<XlsxPivotDataField> DataFields,
    int TargetRow = 1,
    int TargetColumn = 1,
    System.Collections.Generic.IReadOnlyList<string>? ColumnFields = null);
