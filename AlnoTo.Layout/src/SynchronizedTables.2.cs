namespace AlnoTo.Layout;

/// <summary>
/// Gleicht die Zeilenhoehen mehrerer Sprachvarianten einer Tabelle einander an.
/// </summary>
/// <remarks>
/// Jede Variante wird ohne Mindesthoehen auf die gemeinsame Breite gelegt. Danach
/// erhaelt jede Zeile in allen Varianten die groesste Hoehe, die sie in einer der
/// Varianten hatte, als Mindesthoehe.
/// </remarks>
public static class SynchronizedTables
{
    /// <summary>
    /// Richtet alle Rahmen auf gleiche Zeilenhoehen aus.
    /// </summary>
    /// <param name="variants">Die Sprachvarianten; gleich viele Zeilen in gleicher Reihenfolge.</param>
    /// <param name="width">Die gemeinsame Breite.</param>
    public static void Synchronize(IReadOnlyList<TableFrame> variants, double width)
    {
        ArgumentNullException.ThrowIfNull(variants);
        if (!double.IsFinite(width) || width <= 0)
            throw new ArgumentException("Die Breite muss positiv und endlich sein.", nameof(width));
        // With fewer than two variants nothing is aligned, and their minimum heights stay as they
        // are.
        if (variants.Count < 2)
            return;

        // The row count is checked before any layout, so a mismatch throws without clearing
        // minimum heights.
        int rows = RequireSameRowCount(variants);
        var heights = new double[variants.Count][];
        for (int i = 0; i < variants.Count; i++)
        {
            // Minima are cleared first so that earlier minima do not inflate the natural heights.
            variants[i].ClearMinRowHeights();
            // An unbounded height lets each row take its natural height at the shared width.
            variants[i].Layout(new Size(width, double.PositiveInfinity));
            heights[i] = variants[i].LastRowHeights.ToArray();
        }

        // Each row takes the largest height across variants. For example, 12, 18 and 15 give 18 in
        // every variant.
        var target = new double[rows];
        for (int row = 0; row < rows; row++)
            for (int variant = 0; variant < variants.Count; variant++)
                target[row] = Math.Max(target[row], heights[variant][row]);

        // Minima are set only after every variant has been measured.
        foreach (var variant in variants)
            for (int row = 0; row < rows; row++)
                variant.SetMinRowHeight(row, target[row]);
    }

    private static int RequireSameRowCount(IReadOnlyList<TableFrame> variants)
    {
        // The caller guarantees at least two variants. The first one's row count is the reference.
        int rows = (variants[0] ?? throw new ArgumentNullException(nameof(variants), "Eine Variante ist null.")).RowCount;
        foreach (var variant in variants)
        {
            ArgumentNullException.ThrowIfNull(variant, nameof(variants));
            if (variant.RowCount != rows)
                throw new ArgumentException(
                    $"Alle Sprachvarianten muessen gleich viele Zeilen haben ({rows} erwartet, {variant.RowCount} gefunden).",
                    nameof(variants));
        }

        return rows;
    }
}
