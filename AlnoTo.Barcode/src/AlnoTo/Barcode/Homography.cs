using System;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Projektivtransformation (Einheitsquadrat auf vier Ziel-Ecken) — die Perspektivabbildung einer
    /// rechteckigen Codeflaeche aus der Kameraansicht.
    /// </summary>
    internal static class Homography
    {
        /// <summary>
        /// Loest die vier Punktzuordnungen (gx,gy) -&gt; (ix,iy) nach den acht Parametern der
        /// Projektivtransformation. Gibt <c>false</c>, wenn die Punkte degeneriert sind.
        /// </summary>
        public static bool TrySolve(double[] gx, double[] gy, double[] ix, double[] iy, out double[] h)
        {
            // Assigned before any return because it is an out parameter; on false it stays all
            // zeros.
            h = new double[8];
            // Eight equations in the eight unknowns h0..h7, with column 8 as the right-hand side.
            // The ninth coefficient is fixed at 1, which is why Map divides by h6·x + h7·y + 1.
            var a = new double[8, 9];
            for (var i = 0; i < 4; i++)
            {
                double x = gx[i], y = gy[i], u = ix[i], v = iy[i];
                // From u = (h0·x + h1·y + h2) / (h6·x + h7·y + 1), multiplied out: h0·x + h1·y +
                // h2 − h6·u·x − h7·u·y = u.
                a[2 * i, 0] = x; a[2 * i, 1] = y; a[2 * i, 2] = 1;
                a[2 * i, 6] = -u * x; a[2 * i, 7] = -u * y; a[2 * i, 8] = u;
                a[2 * i + 1, 3] = x; a[2 * i + 1, 4] = y; a[2 * i + 1, 5] = 1;
                a[2 * i + 1, 6] = -v * x; a[2 * i + 1, 7] = -v * y; a[2 * i + 1, 8] = v;
            }
            for (var col = 0; col < 8; col++)
            {
                var pivot = col;
                // Partial pivoting takes the row with the largest magnitude to limit rounding
                // error.
                for (var r = col + 1; r < 8; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                // No usable pivot means the system is singular, for example when two reference
                // points coincide.
                if (Math.Abs(a[pivot, col]) < 1e-9) return false;
                for (var c = 0; c < 9; c++) (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
                for (var r = 0; r < 8; r++)
                {
                    if (r == col) continue;
                    var f = a[r, col] / a[col, col];
                    for (var c = col; c < 9; c++) a[r, c] -= f * a[col, c];
                }
            }
            for (var i = 0; i < 8; i++) h[i] = a[i, 8] / a[i, i];
            return true;
        }

        /// <summary>Bildet den Referenzpunkt auf den Bildpunkt ab.</summary>
        public static void Map(double[] h, double x, double y, out double u, out double v)
        {
            var d = h[6] * x + h[7] * y + 1.0;
            u = (h[0] * x + h[1] * y + h[2]) / d;
            v = (h[3] * x + h[4] * y + h[5]) / d;
        }
    }
}
