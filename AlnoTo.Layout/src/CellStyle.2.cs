using System;
using System.Collections.Generic;
using AlnoTo.Text;

namespace AlnoTo.Layout;
/// <summary>
/// Gestaltungswerte für Tabellenzellen wie Füllung, Innenabstand, Rahmenlinienarten und Schatten.
/// </summary>
public sealed class CellStyle
{
    /// <summary>
    /// Name des Stils, auf dem dieser Stil aufbaut.
    /// </summary>
    public string? BasedOn { get; set; }

    /// <summary>
    /// Hintergrundfarbe der Zelle als Farbkomponenten.
    /// </summary>
    public StyleValue<IReadOnlyList<double>> Background { get; set; } = StyleValue<IReadOnlyList<double>>.Unset;

    /// <summary>
    /// Wie weit der Textkasten von dem Zellenkasten nach innen reduziert ist.
    /// </summary>
    public StyleValue<double> Padding { get; set; } = StyleValue<double>.Unset;

    public StyleValue<double> Spacing { get; set; } = StyleValue<double>.Unset;

    public StyleValue<VerticalAlignment> VerticalAlignment { get; set; } = StyleValue<VerticalAlignment>.Unset;

    public StyleValue<TableLineStyle> BorderTop { get; set; } = StyleValue<TableLineStyle>.Unset;
    
    public StyleValue<TableLineStyle> BorderRight { get; set; } = StyleValue<TableLineStyle>.Unset;
    
    public StyleValue<TableLineStyle> BorderBottom { get; set; } = StyleValue<TableLineStyle>.Unset;

    public StyleValue<TableLineStyle> BorderLeft { get; set; } = StyleValue<TableLineStyle>.Unset;

    public StyleValue<TableShadow> Shadow { get; set; } = StyleValue<TableShadow>.Unset;

    // Einen zusammengeführten Stil erstellen:
    // gesetzte Werte von "other" ersetzen die eigenen Werte.
    public CellStyle MergedWith(CellStyle other)
    {
        // BasedOn is not copied, so the merged style always has BasedOn null. In
        // a.MergedWith(b).MergedWith(c), c wins over b and b over a for each value. other must not
        // be null.
        var merged = new CellStyle();

        // A value that is unset in both styles stays unset in the result.
        merged.Background = other.Background.IsSet ? other.Background : this.Background;
        merged.Padding = other.Padding.IsSet ? other.Padding : this.Padding;
        merged.Spacing = other.Spacing.IsSet ? other.Spacing : this.Spacing;
        merged.VerticalAlignment = other.VerticalAlignment.IsSet ? other.VerticalAlignment : this.VerticalAlignment;
        merged.BorderTop = other.BorderTop.IsSet ? other.BorderTop : this.BorderTop;
        merged.BorderRight = other.BorderRight.IsSet ? other.BorderRight : this.BorderRight;
        merged.BorderBottom = other.BorderBottom.IsSet ? other.BorderBottom : this.BorderBottom;
        merged.BorderLeft = other.BorderLeft.IsSet ? other.BorderLeft : this.BorderLeft;
        merged.Shadow = other.Shadow.IsSet ? other.Shadow : this.Shadow;

        return merged;
    }

    // Alle gesetzten Gestaltungswerte auf die Zelle übertragen.
    public void ApplyTo(TableCell cell)
    {
        ArgumentNullException.ThrowIfNull(cell);

        // Unset values leave the cell's current value untouched. Applying a base style and then a
        // more specific one therefore layers them the same way MergedWith does.
        if (Background.TryGet(out var bg)) cell.Background = bg;
        if (Padding.TryGet(out var padding)) cell.Padding = padding;
        if (Spacing.TryGet(out var spacing)) cell.Spacing = spacing;
        if (VerticalAlignment.TryGet(out var verAlign)) cell.VerticalAlignment = verAlign;
        if (BorderTop.TryGet(out var top)) cell.BorderTop = top;
        if (BorderRight.TryGet(out var right)) cell.BorderRight = right;
        if (BorderBottom.TryGet(out var bottom)) cell.BorderBottom = bottom;
        if (BorderLeft.TryGet(out var left)) cell.BorderLeft = left;
        if (Shadow.TryGet(out var shadow)) cell.Shadow = shadow;
    }
}
