namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Split-Design-Pipe-Escape 2.1 (Sektion 13 → Erkenntnisse → Escape): ausbaubarer
/// Pivot-Schreibpfad — stabilisiert eine <strong>schreibbare Teilmenge</strong>
/// (<c>Pivot</c>-Domänen-Slug), die übrigen pivotCacheDefinition-/-Records-Formen
/// bleiben bis Roundtrip ohne Macken unverändert. Schreibpfad nach ADR 10 als
/// Invariant Factory: <see cref="IstSchreibbar"/> prüft fachlich, und
/// <see cref="XlsxPackage.AppendPivotTable"/> wirft bei nicht schreibbarem
/// Modell (Pivot-Vertrag, Erkenntnisse → A1).
/// </summary>
public static class XlsxPivotWriteSupport
{
    /// <summary>
    /// <see langword="true"/>, wenn die Modell-Form in diesem Versuch ohne Macke
    /// Excel öffnet: mindestens ein Zeilenfeld und genau ein Datenfeld, keine Spalten-
    /// felder (Mehrfelder-/Spaltenform unklar, Mikro-Experiment ausstehend) und
    /// gesetzte Quellreferenzen. Fehlgrund in <paramref name="grund"/>.
    /// </summary>
    public static bool IstSchreibbar(XlsxWritePivotTable pivot, out string? grund)
    {
        ArgumentNullException.ThrowIfNull(pivot);

        // The checks run in a fixed order, so grund names only the first rule that fails.
        if (pivot.RowFields.Count == 0)
        {
            grund = "Pivot ohne Zeilenfelder nicht schreibbar.";
            return false;
        }

        // Zero and two or more data fields both fail. The message carries the given count,
        // formatted independently of culture.
        if (pivot.DataFields.Count != 1)
        {
            grund = "Pivot-Datenschreiber unterstützt genau ein Datenfeld (" + pivot.DataFields.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " angegeben).";
            return false;
        }

        // ColumnFields is optional. Null and an empty list both pass, and only a non-empty list is
        // rejected.
        if (pivot.ColumnFields is { Count: > 0 })
        {
            grund = "Pivot mit Spaltenfeldern nicht schreibbar (unterstützt Spaltenform-Mikro-Experiment pending).";
            return false;
        }

        // A sheet or range that is only whitespace also fails.
        if (string.IsNullOrWhiteSpace(pivot.SourceSheet) || string.IsNullOrWhiteSpace(pivot.SourceRange))
        {
            grund = "Pivot-Quellreferenz (Sheet und Bereich) muss gesetzt sein.";
            return false;
        }

        grund = null;
        return true;
    }
}
