/*
 * Lists a tile's packets as (layer, resolution, component, precinct) tuples in one of five nesting
 * orders; the decoder reads packets strictly in this sequence. The first three orders loop over
 * precinct indices directly. The two position-led orders walk the precinct corners of all
 * resolutions from Stellen and let TryBereich decide which resolution has a precinct there.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Progression sequences of T.800 B.12: the packets of a tile are stored
/// in an order that follows the chosen axis — quality layers, resolution,
/// component, or position.
/// </summary>
/// <remarks>
/// The position and component orders advance over the spatial position of
/// the precincts; these are enumerated in scanning order.
/// </remarks>
internal static class Jpeg2000Progression
{
    public const int MaxKennwert = 0b100;

    /// <summary>
    /// Accepts exactly the codes 0 to 4 that Order handles. Order is a lazy iterator, so an unknown
    /// code would only throw once enumerated.
    /// </summary>
    public static bool IstBekannt(int kennwert) => kennwert >= 0 && kennwert <= MaxKennwert;

    /// <summary>
    /// Packet sequence of a tile.
    /// </summary>
    public static IEnumerable<(int Layer, int R, int Component, int Precinct)> Order(
        int progression, int layers, int levels, int components,
        int[] precinctsX, int[] precinctsY, int[] ppx, int[] ppy)
    {
        switch (progression)
        {
            case 0: // LRCP
                for (var l = 0; l < layers; l++)
                    for (var r = 0; r <= levels; r++)
                        for (var c = 0; c < components; c++)
                            for (var p = 0; p < precinctsX[r] * precinctsY[r]; p++)
                                yield return (l, r, c, p);
                break;
            case 1: // RLCP
                for (var r = 0; r <= levels; r++)
                    for (var l = 0; l < layers; l++)
                        for (var c = 0; c < components; c++)
                            for (var p = 0; p < precinctsX[r] * precinctsY[r]; p++)
                                yield return (l, r, c, p);
                break;
            case 2: // RPCL
                for (var r = 0; r <= levels; r++)
                    for (var p = 0; p < precinctsX[r] * precinctsY[r]; p++)
                        for (var c = 0; c < components; c++)
                            for (var l = 0; l < layers; l++)
                                yield return (l, r, c, p);
                break;
            case 3: // PCRL
                // Within a position, components come first, then resolutions. A resolution with no
                // precinct corner at this position yields nothing here.
                foreach (var (x, y) in Stellen(levels, precinctsX, precinctsY, ppx, ppy))
                    for (var c = 0; c < components; c++)
                        for (var r = 0; r <= levels; r++)
                            if (TryBereich(r, x, y, levels, precinctsX, precinctsY, ppx, ppy, out var precinct))
                                for (var l = 0; l < layers; l++)
                                    yield return (l, r, c, precinct);
                break;
            case 4: // CPRL
                for (var c = 0; c < components; c++)
                    foreach (var (x, y) in Stellen(levels, precinctsX, precinctsY, ppx, ppy))
                        for (var r = 0; r <= levels; r++)
                            if (TryBereich(r, x, y, levels, precinctsX, precinctsY, ppx, ppy, out var precinct))
                                for (var l = 0; l < layers; l++)
                                    yield return (l, r, c, precinct);
                break;
            default:
                throw new NotSupportedException($"JPEG 2000: unbekannter Progressionsverlauf {progression}.");
        }
    }

    /// <summary>
    /// All spatial positions on the finest grid, in scanning order.
    /// </summary>
    private static IEnumerable<(int X, int Y)> Stellen(int levels, int[] precinctsX, int[] precinctsY,
        int[] ppx, int[] ppy)
    {
        // Sorted sets merge corners shared by several resolutions, so each position is visited
        // once, with y outer and x inner.
        var xs = new SortedSet<int>();
        var ys = new SortedSet<int>();
        for (var r = 0; r <= levels; r++)
        {
            var (schrittX, schrittY) = Schritt(r, levels, ppx, ppy);
            for (var px = 0; px < precinctsX[r]; px++) xs.Add(px * schrittX);
            for (var py = 0; py < precinctsY[r]; py++) ys.Add(py * schrittY);
        }
        foreach (var y in ys)
            foreach (var x in xs)
                yield return (x, y);
    }

    /// <summary>
    /// Grid step of a resolution given in the finest image coordinates.
    /// </summary>
    private static (int SchrittX, int SchrittY) Schritt(int r, int levels, int[] ppx, int[] ppy)
    {
        // The step is 2^(pp + levels - r), so at levels 2, r 1 and ppx 6 a precinct spans 128
        // finest-grid pixels. The exponent is capped at 30 so the shift stays inside int.
        var shift = levels - r;
        var schrittX = Math.Min(30, ppx[r] + shift);
        var schrittY = Math.Min(30, ppy[r] + shift);
        return (1 << schrittX, 1 << schrittY);
    }

    private static bool TryBereich(int r, int x, int y, int levels, int[] precinctsX, int[] precinctsY,
        int[] ppx, int[] ppy, out int precinct)
    {
        precinct = 0;
        var (schrittX, schrittY) = Schritt(r, levels, ppx, ppy);
        // A position belongs to resolution r only if it is a multiple of that step and falls
        // within its precinct count. Its index is then raster order, py * precinctsX + px.
        if (x % schrittX != 0 || y % schrittY != 0) return false;
        var px = x / schrittX;
        var py = y / schrittY;
        if (px >= precinctsX[r] || py >= precinctsY[r]) return false;
        precinct = py * precinctsX[r] + px;
        return true;
    }
}
