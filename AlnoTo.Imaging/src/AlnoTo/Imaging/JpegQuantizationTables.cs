namespace AlnoTo.Imaging;

/// <summary>
/// The example quantization tables of ITU-T T.81 Annex K.1 in natural (row) order, and their
/// scaling by a quality of 1 to 100 (quality 50 keeps the tables as they are).
/// </summary>
internal static class JpegQuantizationTables
{
    public static readonly int[] Luminance =
    [
        16, 11, 10, 16, 24, 40, 51, 61,
        12, 12, 14, 19, 26, 58, 60, 55,
        14, 13, 16, 24, 40, 57, 69, 56,
        14, 17, 22, 29, 51, 87, 80, 62,
        18, 22, 37, 56, 68, 109, 103, 77,
        24, 35, 55, 64, 81, 104, 113, 92,
        49, 64, 78, 87, 103, 121, 120, 101,
        72, 92, 95, 98, 112, 100, 103, 99,
    ];

    public static readonly int[] Chrominance =
    [
        17, 18, 24, 47, 99, 99, 99, 99,
        18, 21, 26, 66, 99, 99, 99, 99,
        24, 26, 56, 99, 99, 99, 99, 99,
        47, 66, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
    ];

    /// <summary>
    /// Scales a table for a quality: below 50 by 5000/quality percent, from 50 on by
    /// 200 - 2*quality percent; entries are rounded and kept within 1 to 255.
    /// </summary>
    public static int[] Scale(int[] table, int quality)
    {
        quality = Math.Clamp(quality, 1, 100);
        int percent = quality < 50 ? 5000 / quality : 200 - 2 * quality;
        var scaled = new int[64];
        for (int i = 0; i < 64; i++)
        {
            scaled[i] = Math.Clamp((table[i] * percent + 50) / 100, 1, 255);
        }

        return scaled;
    }
}
