namespace AlnoTo.Imaging;

/// <summary>Farbtiefen fuer <see cref="Av1EncodeOptions.BitDepth"/>.</summary>
public static class Av1BitDepth
{
    public const int Ten = 10;
}
