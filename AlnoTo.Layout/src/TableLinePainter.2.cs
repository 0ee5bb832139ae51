namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Grafik;

/// <summary>
/// Zeichnet gemessene Tabellenkanten auf eine <see cref="IZeichenflaeche"/>.
/// Kanten werden vorab gesammelt und nach gerundeten Endpunkten zusammengefasst: je Kante
/// genau eine Streichoperation – keine Doppelung, deshalb auch halbtransparent zeichnungssicher.
/// Strichstaerke, -farbe und -art werden nur bei Wechsel neu gesetzt.
/// </summary>
public sealed class TableLinePainter
{
    /// <summary>
    /// Nanometer-Granularitaet (0.000001 pt): faengt Gleitkommafehler aus unterschiedlichen
    /// Summationsreihenfolgen ab, unterscheidet sichtbar verschiedene Linien aber nicht.
    /// </summary>
    private const int CoordinateDigits = 6;

    /// <summary>Traegt eine Kante ein; Duplikate gelten als eine Linie.</summary>
    /// <param name="specificity">Rand-Gewicht der Kante: ein niedrigerer oder gleicher Wert überschreibt einen vorhandenen NICHT.</param>
    public void Add(double x1, double y1, double x2, double y2, int specificity, TableLineStyle? style)
    {
        // Ohne Linienart entsteht keine Kante.
        if (style == null)
        {
            // A null style registers nothing. TableLineStyle.None with higher specificity still
            // occupies the edge and so hides a weaker visible line.
            return;
        }

        if (!double.IsFinite(x1) || !double.IsFinite(y1) || !double.IsFinite(x2) || !double.IsFinite(y2))
        {
            return;
        }

        // Endpoint order is part of the key, so a segment merges only when it is given in the same
        // direction each time.
        var edge = (Math.Round(x1, CoordinateDigits), Math.Round(y1, CoordinateDigits), Math.Round(x2, CoordinateDigits), Math.Round(y2, CoordinateDigits));
        if (_edges.TryGetValue(edge, out var existing))
        {
            // Mehrfachzeichnung traegt die staerkste Attributgewichtung.
            if (specificity <= existing.Specificity)
            {
                // On equal specificity the first style added stays.
                return;
            }

            // The edge keeps its place in _order from its first insertion.
            _edges[edge] = (specificity, style);
        }
        else
        {
            _edges[edge] = (specificity, style);
            _order.Add(edge);
        }
    }

    /// <summary>Zeichnet die gesammelten Kanten in Einfuegereihenfolge.</summary>
    public void Paint(IZeichenflaeche canvas)
    {
        TableLineStyle? current = null;
        var pattern = false;
        foreach (var edge in _order)
        {
            var (_, style) = _edges[edge];
            if (!style.IsVisible)
            {
                // Unsichtbare Linien laesst der Streichdurchlauf aus.
                continue;
            }

            // The first visible edge always sets colour, width and dash. After that, only a change
            // of stroke does.
            if (current == null || !SameStroke(current, style))
            {
                if (style.ColorSpace != null)
                {
                    canvas.SetStrokeColor(style.ColorSpace, (style.Tints ?? Array.Empty<double>()).ToArray());
                }
                else
                {
                    // Without colour space or colour, the one-component value 0.0 is used.
                    canvas.SetStrokeColor(style.Color ?? new[] { 0.0 });
                }

                canvas.SetLineWidth(style.Width);
                var dash = style.DashPattern();
                canvas.SetDashPattern(dash, 0.0);
                // Only the last stroke set decides whether the reset below is needed.
                pattern = dash.Count > 0;
                current = style;
            }

            canvas.DrawLine(edge.X1, edge.Y1, edge.X2, edge.Y2);
        }

        if (pattern)
        {
            // Leaves the canvas solid for later drawing. Colour and width stay as last set.
            canvas.SetDashPattern(Array.Empty<double>(), 0.0);
        }
    }

    private static bool SameStroke(TableLineStyle a, TableLineStyle b)
    {
        // Colour spaces count as equal only when they are the same instance.
        return a.Width.Equals(b.Width)
               && a.Dash == b.Dash
               && ReferenceEquals(a.ColorSpace, b.ColorSpace)
               && SameComponents(a.Tints, b.Tints)
               && SameComponents(a.Color, b.Color);
    }

    private static bool SameComponents(IReadOnlyList<double>? a, IReadOnlyList<double>? b)
    {
        // Null equals only null, so an empty list differs from null.
        if (a == null || b == null)
        {
            return a == null && b == null;
        }

        if (a.Count != b.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (!a[i].Equals(b[i]))
            {
                return false;
            }
        }

        return true;
    }

    private readonly Dictionary<(double X1, double Y1, double X2, double Y2), (int Specificity, TableLineStyle Style)>
        _edges = new Dictionary<(double, double, double, double), (int, TableLineStyle)>();
    private readonly List<(double X1, double Y1, double X2, double Y2)> _order =
        new List<(double, double, double, double)>();
}
