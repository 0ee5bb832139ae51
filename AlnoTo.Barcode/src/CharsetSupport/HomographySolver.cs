namespace CharsetSupport;

/// <summary>
/// Perspective-transformation (homography) helpers. A homography maps four source points onto
/// four destination points. The eight parameters are packed
/// <c>[a, b, c, d, e, f, g, h]</c> such that<br/>
/// <c>x' = (a·x + b·y + c) / (g·x + h·y + 1),   y' = (d·x + e·y + f) / (g·x + h·y + 1)</c>.
/// </summary>
internal static class HomographySolver
{
    /// <summary>
    /// Solves for the homography that maps the four source points to the four destination points,
    /// pair for pair, via Gauss-Jordan elimination on the standard 8×9 augmented system. Returns
    /// <see langword="false"/> if the points are (nearly) degenerate and a unique solution does not
    /// exist, in which case <paramref name="h"/> is left zero-filled.
    /// </summary>
    /// <param name="sx">Source x-coordinates (for example the unit-square corners).</param>
    /// <param name="sy">Source y-coordinates.</param>
    /// <param name="dx">Destination x-coordinates (for example the quadrilateral corners).</param>
    /// <param name="dy">Destination y-coordinates.</param>
    /// <param name="h">When this method returns <see langword="true"/>, holds
    /// <c>[a, b, c, d, e, f, g, h]</c>; otherwise all zeros.</param>
    /// <returns><see langword="true"/> if a unique mapping was found; otherwise <see langword="false"/>.</returns>
    public static bool SolveHomography(double[] sx, double[] sy, double[] dx, double[] dy, out double[] h)
    {
        // Allocated before any early return, so a degenerate result still hands back an all-zero
        // array rather than null.
        h = new double[8];

        // Each correspondence i contributes two equations (one for x, one for y):
        //   x': (a·x + b·y + c) - g·x·x' - h·y·x' = x'
        //   y': (d·x + e·y + f) - g·x·y' - h·y·y' = y'
        double[,] M = new double[8, 9];

        // Reads indices 0 to 3 of each array, so shorter arrays throw. Row 2i is the x' equation
        // for pair i and row 2i+1 the y' equation; column 8 holds the right-hand side.
        for (int i = 0; i < 4; i++)
        {
            double x = sx[i], y = sy[i];
            double u = dx[i], v = dy[i];
            M[2 * i, 0] = x; M[2 * i, 1] = y; M[2 * i, 2] = 1;
            M[2 * i, 6] = -u * x; M[2 * i, 7] = -u * y; M[2 * i, 8] = u;
            M[2 * i + 1, 3] = x; M[2 * i + 1, 4] = y; M[2 * i + 1, 5] = 1;
            M[2 * i + 1, 6] = -v * x; M[2 * i + 1, 7] = -v * y; M[2 * i + 1, 8] = v;
        }

        // Gauss-Jordan elimination with partial pivoting. Reduces the left 8x8 block to identity;
        // the right column then holds the solution.
        for (int col = 0; col < 8; col++)
        {
            int pivot = col;
            for (int row = col + 1; row < 8; row++)
                if (System.Math.Abs(M[row, col]) > System.Math.Abs(M[pivot, col]))
                    pivot = row;

            // A best remaining pivot below 1e-9 is treated as zero, for example with three
            // collinear or two coincident source points.
            if (System.Math.Abs(M[pivot, col]) < 1e-9)
                return false; // degenerate

            // The whole row is swapped, right-hand column included, so the equation stays intact.
            for (int j = 0; j < 9; j++)
                (M[col, j], M[pivot, j]) = (M[pivot, j], M[col, j]);

            for (int row = 0; row < 8; row++)
            {
                if (row == col)
                    continue;
                // Rows are never scaled to a unit pivot, so each parameter is divided out after
                // elimination.
                double factor = M[row, col] / M[col, col];
                // Columns left of col are already zero in the pivot row, so starting at col loses
                // nothing.
                for (int j = col; j < 9; j++)
                    M[row, j] -= factor * M[col, j];
            }
        }

        for (int i = 0; i < 8; i++)
        {
            // The left block ends up diagonal rather than identity, so dividing by the pivot
            // yields each parameter.
            h[i] = M[i, 8] / M[i, i];
        }

        return true;
    }

    /// <summary>
    /// Applies the homography to a single source point, performing the rational divide by the
    /// projective component.
    /// </summary>
    /// <param name="h">The 8-element homography from <see cref="SolveHomography(double[], double[], double[], double[], out double[])"/>.</param>
    /// <param name="x">Source x-coordinate.</param>
    /// <param name="y">Source y-coordinate.</param>
    /// <param name="x2">Receives the transformed x-coordinate.</param>
    /// <param name="y2">Receives the transformed y-coordinate.</param>
    public static void ApplyHomography(double[] h, double x, double y, out double x2, out double y2)
    {
        // A point mapped to infinity gives w = 0; double division then yields infinity or NaN
        // rather than throwing.
        double w = h[6] * x + h[7] * y + 1.0;
        x2 = (h[0] * x + h[1] * y + h[2]) / w;
        y2 = (h[3] * x + h[4] * y + h[5]) / w;
    }
}
