/*
 * Decides whether a pivot-table description can be written, before any writing starts. The record
 * holds the source sheet and range, the row fields, the value fields, the optional column fields
 * and the target anchor, which defaults to 1,1. IstSchreibbar runs its checks in a fixed order and
 * returns false with the first failing reason in grund.
 */
namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>Eine zu schreibende Pivot-Tabelle: Quelle, Zeilenfelder, Wertfeld(er), Anker.</summary>
public sealed record XlsxWritePivotTable(
    string SourceSheet,
    string SourceRange,
    System.Collections.Generic.IReadOnlyList<string> RowFields,
    System.Collections.Generic.IReadOnlyList<XlsxPivotDataField> DataFields,
    int TargetRow = 1,
    int TargetColumn = 1,
    System.Collections.Generic.IReadOnlyList<string>? ColumnFields = null);

/// <summary>Schreibfähigkeit für Pivot-Tabellen.</summary>
public static class XlsxPivotWriteSupport
{
    /// <summary>
    /// Ob eine Pivot-Tabelle wirklich schreibbar ist. Mehrere Wertfelder (unsere erzeugte
    /// &quot;Dateneinträge&quot;-Achse) und Spaltenfelder fallen raus, samt benanntem Grund.
    /// </summary>
    public static bool IstSchreibbar(XlsxWritePivotTable pivot, out string? grund)
    {
        ArgumentNullException.ThrowIfNull(pivot);
        // Row fields are checked first, so a pivot with no row fields and three value fields
        // reports only the missing row field.
        if (pivot.RowFields.Count == 0)
        {
            grund = "Eine Pivot-Tabelle ohne Zeilenfeld wird nicht geschrieben.";
            return false;
        }

        // Zero value fields also fail here; the invariant-culture count gives, for example, "hat
        // 2."
        if (pivot.DataFields.Count != 1)
        {
            grund = "Nur genau EIN Wertfeld ist schreibbar; diese Pivot-Tabelle hat "
                    + pivot.DataFields.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";
            return false;
        }

        // Both a null list and an empty list of column fields pass.
        if (pivot.ColumnFields is { Count: > 0 })
        {
            grund = "Spaltenfelder sind nicht schreibbar (die Werte-Achse samt Kreuzkodierung der colItems fehlt).";
            return false;
        }

        if (string.IsNullOrWhiteSpace(pivot.SourceSheet) || string.IsNullOrWhiteSpace(pivot.SourceRange))
        {
            grund = "Quellblatt oder Quellbereich fehlt.";
            return false;
        }

        // grund is null only on success.
        grund = null;
        return true;
    }
}
