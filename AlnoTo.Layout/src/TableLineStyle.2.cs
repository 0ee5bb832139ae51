namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;
using AlnoTo.Grafik;

/// <summary>Lineatur eines Tabellenrandes/Innenrandes: Staerke in pt, Farbe und Art.</summary>
public sealed record TableLineStyle
{
    /// <summary>
    /// No checks here. A negative, zero or non-finite width is kept and only makes the line
    /// invisible.
    /// </summary>
    public TableLineStyle(
        double width,
        IReadOnlyList<double>? color = null,
        TableLineDash dash = TableLineDash.Solid)
    {
        Width = width;
        Color = color;
        Dash = dash;
    }

    /// <summary>Keine Lineatur (0-pt-Linie wird nicht gezeichnet).</summary>
    public static TableLineStyle None { get; } = new TableLineStyle(0.0);

    /// <summary>Tabellenlinie in einem benannten Farbraum.</summary>
    public static TableLineStyle Spot(double width, Farbraum colorSpace, params double[] tints)
    {
        ArgumentNullException.ThrowIfNull(colorSpace);
        ArgumentNullException.ThrowIfNull(tints);
        // Color stays null, and a tints array passed explicitly is stored as it is, not copied.
        return new TableLineStyle(width) { ColorSpace = colorSpace, Tints = tints };
    }

    /// <summary>Spot-Linie mit Art.</summary>
    public static TableLineStyle Spot(double width, Farbraum colorSpace, TableLineDash dash, params double[] tints)
    {
        ArgumentNullException.ThrowIfNull(colorSpace);
        ArgumentNullException.ThrowIfNull(tints);
        return new TableLineStyle(width, null, dash) { ColorSpace = colorSpace, Tints = tints };
    }

    /// <summary>Linienstaerke in pt.</summary>
    public double Width { get; }

    /// <summary>Farbkomponenten der Linie, sofern kein <see cref="ColorSpace"/> gesetzt ist.</summary>
    public IReadOnlyList<double>? Color { get; }

    /// <summary>Linienart.</summary>
    public TableLineDash Dash { get; }

    /// <summary>Benannter Farbraum der Linie; null traegt <see cref="Color"/>.</summary>
    public Farbraum? ColorSpace { get; init; }

    /// <summary>Tonwerte im <see cref="ColorSpace"/>.</summary>
    public IReadOnlyList<double>? Tints { get; init; }

    /// <summary>Sichtbar ist eine Linie mit endlicher Staerke > 0.</summary>
    public bool IsVisible => double.IsFinite(Width) && Width > 0;

    /// <summary>Strichmuster proportional zur Linienstaerke; leer fuer durchgezogene oder unsichtbare Linien.</summary>
    public IReadOnlyList<double> DashPattern()
    {
        // An invisible line gets no pattern, even when Dash is Dashed or Dotted.
        if (!IsVisible)
        {
            return Array.Empty<double>();
        }

        // Dash and gap scale with the width. A 0.5 pt line gives [1.5, 1.0] when dashed and [0.5,
        // 1.0] when dotted.
        return Dash switch
        {
            TableLineDash.Dashed => new[] { 3.0 * Width, 2.0 * Width },
            TableLineDash.Dotted => new[] { Width, 2.0 * Width },
            _ => Array.Empty<double>(),
        };
    }
}
