using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Sammelt Tabellenkanten als Segmente, führt gleiche Segmente nach Priorität zusammen
/// und zeichnet sie in Einfügereihenfolge.
/// </summary>
public sealed class TableLinePainter
{
    /// <summary>
    /// Rounding lets segments that differ only by floating-point noise share a key. Direction still
    /// matters: (a to b) and (b to a) are separate segments.
    /// </summary>
    private const int KeyDigits = 6;

    private readonly Dictionary<(double, double, double, double), (int, TableLineStyle)> _segments = new();
    private readonly List<(double, double, double, double)> _insertionOrder = new();

    /// <summary>
    /// Fügt ein Segment hinzu; gleiche Segmente werden zusammengeführt und
    /// die höhere Priorität gewinnt (erste Einfügung gewinnt bei gleicher Priorität).
    /// </summary>
    public void Add(double x1, double y1, double x2, double y2, int specificity, TableLineStyle style)
    {
        // Segments with a null style or non-finite coordinates are dropped silently.
        if (style is null) return;
        if (!double.IsFinite(x1) || !double.IsFinite(y1) || !double.IsFinite(x2) || !double.IsFinite(y2)) return;

        var key = (Math.Round(x1, KeyDigits), Math.Round(y1, KeyDigits), Math.Round(x2, KeyDigits), Math.Round(y2, KeyDigits));
        if (_segments.TryGetValue(key, out var existing))
        {
            // On equal priority the first style stays. A replaced segment keeps its original
            // drawing position.
            if (specificity <= existing.Item1) return;
            _segments[key] = (specificity, style);
        }
        else
        {
            _segments[key] = (specificity, style);
            _insertionOrder.Add(key);
        }
    }

    /// <summary>
    /// Zeichnet alle sichtbaren Segmente in Einfügereihenfolge; Strichfarbe, -breite und
    /// -muster werden nur gesetzt, wenn sich der Stil gegenüber dem zuletzt gesetzten ändert.
    /// </summary>
    public void Paint(IZeichenflaeche canvas)
    {
        TableLineStyle? emitted = null;
        var emittedArmsDash = false;
        foreach (var key in _insertionOrder)
        {
            var style = _segments[key].Item2;
            // An invisible style that wins on priority suppresses the line, because it replaced
            // the visible one under the same key.
            if (!style.IsVisible) continue;

            // Stroke state is reissued only when the style differs from the last one set.
            // Invisible segments never change that state.
            if (emitted is null || !SameGeometry(emitted, style))
            {
                if (style.ColorSpace is not null)
                {
                    canvas.SetStrokeColor(style.ColorSpace,
                        (style.Tints ?? Array.Empty<double>()).ToArray());
                }
                else
                {
                    // Without a color space or color, a single component 0 is used.
                    canvas.SetStrokeColor(style.Color ?? new double[] { 0 });
                }
                canvas.SetLineWidth(style.Width);
                var dash = style.DashPattern();
                canvas.SetDashPattern(dash, 0);
                emittedArmsDash = dash.Count > 0;
                emitted = style;
            }

            canvas.DrawLine(key.Item1, key.Item2, key.Item3, key.Item4);
        }

        // A later solid style already set an empty pattern, so only a dashed last style needs the
        // reset.
        if (emittedArmsDash)
        {
            // Strichmuster zurücksetzen, damit nachfolgende Linien durchgezogen sind.
            canvas.SetDashPattern(Array.Empty<double>(), 0);
        }
    }

    /// <summary>
    /// Colors are compared element by element because record equality compares lists by reference.
    /// The color space is compared by identity.
    /// </summary>
    private static bool SameGeometry(TableLineStyle a, TableLineStyle b)
        => a.Width.Equals(b.Width) && a.Dash == b.Dash
            && ReferenceEquals(a.ColorSpace, b.ColorSpace)
            && ColorMeansMatch(a.Tints, b.Tints)
            && ColorMeansMatch(a.Color, b.Color);

    private static bool ColorMeansMatch(IReadOnlyList<double>? a, IReadOnlyList<double>? b)
    {
        // Null matches only null.
        if (a is null || b is null) return a is null && b is null;
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (!a[i].Equals(b[i])) return false;
        return true;
    }
}
