/*
 * Computes prediction values for a pixel of a modular channel from its already decoded neighbours.
 * Nachbarn gathers seven neighbours and fills in missing ones at the edges from neighbours that
 * exist. PredictOne turns them into the value of one predictor, and PredictAt combines both. The
 * caller computes the weighted predictor's value and passes it in.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Die Vorhersager des modularen JPEG-XL-Modus und die Nachbarwerte eines Bildpunkts.
/// </summary>
internal static class JpegXlPredictors
{
    /// <summary>Der begrenzte Gradient aus oben, links und oben links.</summary>
    public static int ClampedGradient(int n, int w, int l)
    {
        int min = System.Math.Min(n, w);
        int max = System.Math.Max(n, w);
        // The gradient n + w - l is clamped into the range of n and w: with n = 10 and w = 4, l =
        // 2 gives 10, l = 12 gives 4 and l = 6 gives 8.
        int grad = n + w - l;
        int gradClampMax = l < min ? max : grad;
        return l > max ? min : gradClampMax;
    }

    /// <summary>Der Select-Vorhersager.</summary>
    public static long Select(long a, long b, long c)
    {
        // Returns whichever of a and b lies closer to a + b - c, and b on a tie: a = 10, b = 4, c
        // = 6 give 8 and so 10.
        long p = a + b - c;
        return System.Math.Abs(p - a) < System.Math.Abs(p - b) ? a : b;
    }

    /// <summary>
    /// Ein Vorhersagewert; den des gewichteten Vorhersagers liefert der Aufrufer in <paramref name="weighted"/>.
    /// </summary>
    public static long PredictOne(
        JpegXlPredictor p,
        long left,
        long top,
        long topTop,
        long topLeft,
        long topRight,
        long leftLeft,
        long topRightRight,
        long weighted) => p switch
        {
            JpegXlPredictor.Zero => 0L,
            JpegXlPredictor.Left => left,
            JpegXlPredictor.Top => top,
            JpegXlPredictor.Select => Select(left, top, topLeft),
            JpegXlPredictor.Weighted => weighted,
            JpegXlPredictor.Gradient => ClampedGradient((int)left, (int)top, (int)topLeft),
            JpegXlPredictor.TopLeft => topLeft,
            JpegXlPredictor.TopRight => topRight,
            JpegXlPredictor.LeftLeft => leftLeft,
            JpegXlPredictor.Average0 => (left + top) / 2L,
            JpegXlPredictor.Average1 => (left + topLeft) / 2L,
            JpegXlPredictor.Average2 => (topLeft + top) / 2L,
            JpegXlPredictor.Average3 => (top + topRight) / 2L,
            JpegXlPredictor.Average4 => (6L * top - 2L * topTop + 7L * left + leftLeft + topRightRight
                                         + 3L * topRight + 8L) / 16L,
            _ => 0L
        };

    /// <summary>
    /// Der Vorhersagewert an einer Stelle eines Kanals.
    /// </summary>
    public static long PredictAt(
        JpegXlModularChannel kanal,
        int x,
        int y,
        JpegXlPredictor p,
        long weighted)
    {
        (long links, long oben, long obenOben, long oLinks, long oRechts, long lLinks, long oRechtsRechts) =
            Nachbarn(kanal, x, y);
        // The weighted value is used only when p is the weighted predictor.
        return PredictOne(
            p,
            left: links,
            top: oben,
            topTop: obenOben,
            topLeft: oLinks,
            topRight: oRechts,
            leftLeft: lLinks,
            topRightRight: oRechtsRechts,
            weighted: weighted);
    }

    /// <summary>
    /// Die Nachbarwerte eines Bildpunkts; fehlende Nachbarn am Rand werden aus den vorhandenen ergänzt.
    /// </summary>
    public static (long Left, long Top, long TopTop, long TopLeft, long TopRight, long LeftLeft, long TopRightRight)
        Nachbarn(JpegXlModularChannel kanal, int x, int y)
    {
        int breite = kanal.W;
        int[] pix = kanal.Pixel;
        int zeile = y * breite;
        // Start of the previous row; it is negative on row 0 but only read when y > 0.
        int oben = zeile - breite;
        // On the first column, left falls back to the pixel above, and at the origin to 0. Every
        // other missing neighbour copies a nearer one, so at (0, 0) all seven values are 0.
        long left = x > 0 ? pix[zeile + x - 1] : (y > 0 ? pix[oben + x] : 0L);
        long top = y > 0 ? pix[oben + x] : left;
        long topLeft = x > 0 && y > 0 ? pix[oben + x - 1] : left;
        long topRight = x + 1 < breite && y > 0 ? pix[oben + x + 1] : top;
        long leftLeft = x > 1 ? pix[zeile + x - 2] : left;
        long topTop = y > 1 ? pix[oben - breite + x] : top;
        long topRightRight = x + 2 < breite && y > 0 ? pix[oben + x + 2] : topRight;
        return (left, top, topTop, topLeft, topRight, leftLeft, topRightRight);
    }
}
