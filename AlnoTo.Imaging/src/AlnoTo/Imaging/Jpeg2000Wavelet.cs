namespace AlnoTo.Imaging;

/// <summary>
/// Reversible 5/3-Wavelet-Transformation (T.800, F.4.8.1) mit Ganzzahl-Lifting, verlustfrei.
/// Die Koeffizienten bleiben verschachtelt im Feld: Tiefpass an geraden,
/// Hochpass an ungeraden Indizes.
/// </summary>
public static class Jpeg2000Wavelet
{
    /// <summary>Symmetrische Spiegelung des Index <paramref name="i"/> an den Rändern eines Signals der Länge <paramref name="n"/>.</summary>
    private static int Mirror(int i, int n)
    {
        // With n = 1 the period would be 0 and `%` would divide by zero.
        if (n == 1) return 0;
        // Whole-sample symmetric extension with period 2(n − 1). Example: n = 4 maps −1 to 1 and 4
        // to 2.
        int period = 2 * (n - 1);
        i %= period;
        if (i < 0) i += period;
        return i >= n ? period - i : i;
    }

    /// <summary>
    /// Vorwärts-Lifting eines Signals: erst die ungeraden Indizes (Hochpass),
    /// dann die geraden (Tiefpass).
    /// </summary>
    public static void Forward1D(int[] a, int n)
    {
        // Signals of length 0 or 1 are left unchanged.
        if (n <= 1) return;
        // The odd step must run first, because the even update reads the finished high-pass
        // neighbours.
        for (int i = 1; i < n; i += 2)
            a[i] -= (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)]) >> 1;
        for (int i = 0; i < n; i += 2)
            a[i] += (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)] + 2) >> 2;
    }

    /// <summary>Umkehrung von Forward1D.</summary>
    public static void Inverse1D(int[] a, int n)
    {
        if (n <= 1) return;
        // Undoing the even step first works because it reads the odd values, which are still
        // unchanged here.
        for (int i = 0; i < n; i += 2)
            a[i] -= (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)] + 2) >> 2;
        for (int i = 1; i < n; i += 2)
            a[i] += (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)]) >> 1;
    }

    /// <summary>Vorwärtstransformation einer Stufe, erst spaltenweise, dann zeilenweise, direkt in <paramref name="pixels"/>.</summary>
    public static void Forward2D(int[] pixels, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        // This is one level in place. Inverse2D must get the same width and height and undo rows
        // before columns.
        var col = new int[height];
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++) col[y] = pixels[y * width + x];
            Forward1D(col, height);
            for (int y = 0; y < height; y++) pixels[y * width + x] = col[y];
        }
        var row = new int[width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++) row[x] = pixels[y * width + x];
            Forward1D(row, width);
            for (int x = 0; x < width; x++) pixels[y * width + x] = row[x];
        }
    }

    /// <summary>Umkehrung von Forward2D: erst zeilenweise, dann spaltenweise.</summary>
    public static void Inverse2D(int[] pixels, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        var row = new int[width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++) row[x] = pixels[y * width + x];
            Inverse1D(row, width);
            for (int x = 0; x < width; x++) pixels[y * width + x] = row[x];
        }
        var col = new int[height];
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++) col[y] = pixels[y * width + x];
            Inverse1D(col, height);
            for (int y = 0; y < height; y++) pixels[y * width + x] = col[y];
        }
    }
}
