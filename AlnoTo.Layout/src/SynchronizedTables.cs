using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Synchronizes the row heights of tables that are composed in several variants of the same
/// content: every variant is laid out at the given width first, and each row then gets the
/// largest height any variant needs as its minimum height. Every variant must have the same
/// row count.
/// </summary>
public static class SynchronizedTables
{
    /// <summary>Computes every row's natural height across the variants and sets it as each variant's minimum row height.</summary>
    public static void Synchronize(IReadOnlyList<TableFrame> variants, double width)
    {
        ArgumentNullException.ThrowIfNull(variants);
        if (!double.IsFinite(width) || width <= 0)
            throw new ArgumentException("The width has to be a positive, finite number.", nameof(width));
        // A single variant, or none, has nothing to match and keeps its row heights.
        if (variants.Count < 2)
            return;

        // The first variant's row count is the reference all others must share.
        int rows = (variants[0] ?? throw new ArgumentNullException(nameof(variants))).RowCount;
        foreach (var variant in variants)
        {
            ArgumentNullException.ThrowIfNull(variant);
            if (variant.RowCount != rows)
                throw new ArgumentException($"Variants of the same table have to share the row count (first {rows}, one has {variant.RowCount}).", nameof(variants));
        }

        var heights = new double[variants.Count][];
        for (int v = 0; v < variants.Count; v++)
        {
            // Cleared first so minimums from an earlier synchronization don't raise the natural
            // heights measured now.
            variants[v].ClearMinRowHeights();
            variants[v].Layout(new Size(width, double.PositiveInfinity)); // Just the cells: their natural grid.
            // Copied right after this variant's layout, before the next layout runs.
            heights[v] = variants[v].LastRowHeights.ToArray();
        }

        var maxima = new double[rows];
        for (int row = 0; row < rows; row++)
            for (int v = 0; v < variants.Count; v++)
                maxima[row] = Math.Max(maxima[row], heights[v][row]);

        // Every variant gets the same minimums, so matching rows line up across variants.
        foreach (var variant in variants)
            for (int row = 0; row < rows; row++)
                variant.SetMinRowHeight(row, maxima[row]);
    }
}
