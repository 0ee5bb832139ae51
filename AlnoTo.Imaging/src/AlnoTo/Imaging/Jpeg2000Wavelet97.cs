namespace AlnoTo.Imaging;

/// <summary>
/// Irreversible Daubechies-9/7-Transformation (T.800, F.4.8.2) in Gleitkomma.
/// <see cref="Forward1D"/>/<see cref="Inverse1D"/> verändern das Feld an Ort und Stelle.
/// </summary>
public static class Jpeg2000Wavelet97
{
    /// <summary>
    /// Alpha and Gamma update odd samples, Beta and Delta update even samples, and K scales the
    /// result.
    /// </summary>
    private const double Alpha = -1.586134342059924;   // Lifting-Schritt 1 (ungerade)
    private const double Beta = -0.052980118572961;   // Lifting-Schritt 2 (gerade)
    private const double Gamma = 0.882911075530934;   // Lifting-Schritt 3 (ungerade)
    private const double Delta = 0.443506852043971;   // Lifting-Schritt 4 (gerade)
    private const double K = 1.230174104914001;       // Skalierungsfaktor

    /// <summary>Symmetrische Spiegelung des Index <paramref name="i"/> an den Rändern eines Signals der Länge n.</summary>
    private static int Mirror(int i, int n)
    {
        // Same extension as in Jpeg2000Wavelet, and n = 1 again avoids a zero period.
        if (n == 1) return 0;
        int period = 2 * (n - 1);
        i %= period;
        if (i < 0) i += period;
        return i >= n ? period - i : i;
    }

    /// <summary>
    /// Vorwärts-Lifting eines Signals: vier Lifting-Schritte, danach Skalierung
    /// der ungeraden mit K und der geraden durch K.
    /// </summary>
    public static void Forward1D(double[] a, int n)
    {
        if (n <= 1) return;
        // Each step reads the neighbours just produced by the previous step, so the four steps
        // cannot be reordered.
        for (int i = 1; i < n; i += 2) a[i] += Alpha * (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)]);
        for (int i = 0; i < n; i += 2) a[i] += Beta * (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)]);
        for (int i = 1; i < n; i += 2) a[i] += Gamma * (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)]);
        for (int i = 0; i < n; i += 2) a[i] += Delta * (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)]);
        // Odd samples are multiplied by K and even samples divided by K. Inverse1D swaps both
        // operations.
        for (int i = 1; i < n; i += 2) a[i] *= K;
        for (int i = 0; i < n; i += 2) a[i] /= K;
    }

    /// <summary>Umkehrung von Forward1D.</summary>
    public static void Inverse1D(double[] a, int n)
    {
        if (n <= 1) return;
        // The scaling is undone first, then the lifting steps in reverse order. The round trip is
        // exact only up to floating-point rounding.
        for (int i = 0; i < n; i += 2) a[i] *= K;
        for (int i = 1; i < n; i += 2) a[i] /= K;
        // Each step subtracts the same term the forward step added, since the neighbours of the
        // other parity are still in their forward state.
        for (int i = 0; i < n; i += 2) a[i] -= Delta * (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)]);
        for (int i = 1; i < n; i += 2) a[i] -= Gamma * (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)]);
        for (int i = 0; i < n; i += 2) a[i] -= Beta * (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)]);
        for (int i = 1; i < n; i += 2) a[i] -= Alpha * (a[Mirror(i - 1, n)] + a[Mirror(i + 1, n)]);
    }

    /// <summary>Vorwärtstransformation einer Stufe, erst spaltenweise, dann zeilenweise, direkt in <paramref name="pixels"/>.</summary>
    public static void Forward2D(double[] pixels, int width, int height)
    {
        // Columns come first and rows second, and Inverse2D reverses this order.
        ArgumentNullException.ThrowIfNull(pixels);
        var col = new double[height];
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++) col[y] = pixels[y * width + x];
            Forward1D(col, height);
            for (int y = 0; y < height; y++) pixels[y * width + x] = col[y];
        }
        var row = new double[width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++) row[x] = pixels[y * width + x];
            Forward1D(row, width);
            for (int x = 0; x < width; x++) pixels[y * width + x] = row[x];
        }
    }

    /// <summary>Umkehrung von Forward2D: erst zeilenweise, dann spaltenweise.</summary>
    public static void Inverse2D(double[] pixels, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        var row = new double[width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++) row[x] = pixels[y * width + x];
            Inverse1D(row, width);
            for (int x = 0; x < width; x++) pixels[y * width + x] = row[x];
        }
        var col = new double[height];
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++) col[y] = pixels[y * width + x];
            Inverse1D(col, height);
            for (int y = 0; y < height; y++) pixels[y * width + x] = col[y];
        }
    }
}
