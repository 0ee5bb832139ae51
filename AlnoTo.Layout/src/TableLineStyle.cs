using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Stil einer Tabellenkante: Breite, Farbe bzw. Sonderfarbe und Linienart.
/// </summary>
public sealed record TableLineStyle
{
    /// <summary>Keine Kante (Breite 0).</summary>
    public static TableLineStyle None { get; } =
        new(0d, null);

    /// <summary>
    /// Values are not validated. NaN, zero or negative widths only make the style invisible.
    /// </summary>
    public TableLineStyle(double width, IReadOnlyList<double>? color = null, TableLineDash dash = TableLineDash.Solid)
    {
        Width = width;
        Color = color;
        Dash = dash;
    }

    /// <summary>Strichbreite in Punkt; 0 oder negativ = keine Kante.</summary>
    public double Width { get; }
    /// <summary>Strichfarbe als Farbkomponenten.</summary>
    public IReadOnlyList<double>? Color { get; }
    /// <summary>Linienart.</summary>
    public TableLineDash Dash { get; }

    /// <summary>Sonderfarbraum; wenn gesetzt, wird er statt <see cref="Color"/> verwendet.</summary>
    public Farbraum? ColorSpace { get; init; }
    /// <summary>Farbwerte zum <see cref="ColorSpace"/>.</summary>
    public IReadOnlyList<double>? Tints { get; init; }

    /// <summary>Sichtbar bei endlicher, positiver Breite.</summary>
    public bool IsVisible => double.IsFinite(Width) && Width > 0;

    public static TableLineStyle Spot(double width, Farbraum colorSpace, params double[] tints)
    {
        ArgumentNullException.ThrowIfNull(colorSpace);
        ArgumentNullException.ThrowIfNull(tints);
        // Color stays null, so the painter uses ColorSpace and Tints instead.
        return new TableLineStyle(width, null, TableLineDash.Solid) { ColorSpace = colorSpace, Tints = tints };
    }

    public static TableLineStyle Spot(double width, Farbraum colorSpace, TableLineDash dash, params double[] tints)
    {
        ArgumentNullException.ThrowIfNull(colorSpace);
        ArgumentNullException.ThrowIfNull(tints);
        return new TableLineStyle(width, null, dash) { ColorSpace = colorSpace, Tints = tints };
    }

    /// <summary>
    /// Strichmuster für die Ausgabe: gestrichelt 3·Breite/2·Breite, gepunktet Breite/2·Breite,
    /// sonst leer (durchgezogen oder unsichtbare Kante).
    /// </summary>
    public IReadOnlyList<double> DashPattern()
    {
        // Invisible styles always yield an empty pattern, whatever Dash says.
        if (!IsVisible) return Array.Empty<double>();
        // The pattern scales with the width: Dashed at width 0.5 gives {1.5, 1}, Dotted gives
        // {0.5, 1}.
        return Dash switch
        {
            TableLineDash.Dashed => new double[] { 3 * Width, 2 * Width },   
            TableLineDash.Dotted => new double[] { Width, 2 * Width },       
            _ => Array.Empty<double>(),
        };
    }
}
