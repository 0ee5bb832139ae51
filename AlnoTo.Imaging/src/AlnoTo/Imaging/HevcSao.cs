namespace AlnoTo.Imaging;

/// <summary>
/// HEVC sample adaptive offset filters (spec sec. 8.7.3) applied to a
/// reconstructed plane: band offset and edge offset. Operates on raw int
/// sample arrays and returns a filtered copy, with every changed sample
/// clipped to [0, 2^bitDepth - 1].
/// </summary>
public static class HevcSao
{
    /// <summary>
    /// SAO band offset: classifies each sample by
    /// <c>(sample >> (bitDepth - 5)) - bandPosition &amp; 31</c> and adds
    /// <paramref name="offsets" />[class] when that class is in [0, 3].
    /// </summary>
    public static int[] ApplyBandOffset(
        int[] samples,
        int width,
        int height,
        int bandPosition,
        int[] offsets,
        int bitDepth = 8)
    {
        System.ArgumentNullException.ThrowIfNull(samples);
        System.ArgumentNullException.ThrowIfNull(offsets);
        if (samples.Length != width * height)
        {
            throw new System.ArgumentException(
                "The sample array length does not match width * height.",
                nameof(samples));
        }

        if (offsets.Length != 4)
        {
            throw new System.ArgumentException(
                "Band offset holds exactly 4 amplitudes.",
                nameof(offsets));
        }

        int maxVal = (1 << bitDepth) - 1;
        // bitDepth − 5 leaves 32 bands, so 8-bit samples form bands 8 values wide.
        int shift = bitDepth - 5;
        int[] result = (int[])samples.Clone();
        for (int i = 0; i < result.Length; i++)
        {
            // The & 0x1F wraps around. With bandPosition 30, bands 30, 31, 0 and 1 become classes
            // 0..3, so an 8-bit sample of 10 (band 1) takes offsets[3].
            int diff = ((result[i] >> shift) - bandPosition) & 0x1F;
            // Only four consecutive bands are shifted; samples in the other 28 pass through
            // unchanged.
            if (diff < 4)
            {
                result[i] = System.Math.Clamp(result[i] + offsets[diff], 0, maxVal);
            }
        }

        return result;
    }

    /// <summary>
    /// SAO edge offset: compares each sample with its two neighbours along
    /// the <paramref name="eoClass"/> direction, takes
    /// <c>edgeIdx = 2 + sign(cur − a) + sign(cur − b)</c> and adds
    /// <paramref name="offsets" />[edgeIdx] when it is non-zero. Neighbours are
    /// read from the unfiltered input; samples with a neighbour outside the
    /// plane stay unchanged.
    /// </summary>
    /// <param name="samples">A width x height row-major plane of reconstructed samples.</param>
    /// <param name="width">Plane width in samples.</param>
    /// <param name="height">Plane height in samples.</param>
    /// <param name="eoClass">Direction: 0 horizontal, 1 vertical, 2 and 3 the diagonals.</param>
    /// <param name="offsets">Five corrections indexed by edgeIdx.</param>
    /// <param name="bitDepth">Sample bit depth.</param>
    /// <returns>The filtered copy of the plane.</returns>
    public static int[] ApplyEdgeOffset(
        int[] samples,
        int width,
        int height,
        int eoClass,
        int[] offsets,
        int bitDepth = 8)
    {
        System.ArgumentNullException.ThrowIfNull(samples);
        System.ArgumentNullException.ThrowIfNull(offsets);
        if (samples.Length != width * height)
        {
            throw new System.ArgumentException(
                "The sample array length does not match width * height.",
                nameof(samples));
        }

        if (offsets.Length != 5)
        {
            throw new System.ArgumentException(
                "Edge offset holds 5 offsets indexed by edgeIdx.",
                nameof(offsets));
        }

        (int Dx, int Dy) neighbours;
        switch (eoClass)
        {
            case 0:
                neighbours = (1, 0);
                break;
            case 1:
                neighbours = (0, 1);
                break;
            case 2:
                neighbours = (1, 1);
                break;
            case 3:
                // Class 3 pairs the neighbour at (i − 1, j + 1) with the one at (i + 1, j − 1).
                neighbours = (1, -1);
                break;
            default:
                throw new System.ArgumentException(
                    $"Edge offset class {eoClass} is not in 0..3.",
                    nameof(eoClass));
        }

        (int dx, int dy) = neighbours;
        int maxVal = (1 << bitDepth) - 1;
        // Reads come from samples and writes go to result, so every comparison uses unfiltered
        // neighbours whatever the loop order.
        int[] result = (int[])samples.Clone();
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                int px = i - dx;
                int py = j - dy;
                int nx = i + dx;
                int ny = j + dy;
                // Class 0 skips only the first and last column, class 1 only the first and last
                // row, and classes 2 and 3 skip the whole border.
                if (px < 0 || py < 0 || px >= width || py >= height ||
                    nx < 0 || ny < 0 || nx >= width || ny >= height)
                {
                    continue;
                }

                int cur = samples[(j * width) + i];
                int left = samples[(py * width) + px];
                int right = samples[(ny * width) + nx];
                // edgeIdx runs from 0 to 4: a sample below both neighbours gives 0, above both
                // gives 4, and level with both gives 2. For example, 10 between 12 and 12 gives 0.
                int edgeIdx = 2 + Sign(cur - left) + Sign(cur - right);
                // A zero offset leaves the sample exactly as it was, without clamping.
                if (offsets[edgeIdx] != 0)
                {
                    result[(j * width) + i] = System.Math.Clamp(cur + offsets[edgeIdx], 0, maxVal);
                }
            }
        }

        return result;
    }

    private static int Sign(int v)
    {
        if (v > 0)
        {
            return 1;
        }

        if (v < 0)
        {
            return -1;
        }

        return 0;
    }
}

/// <summary>
/// Per-CTU SAO parameters (spec sec. 7.3.8.3 / 7.4.9.3).
/// </summary>
/// <param name="Type">SAO type: 0 off, 1 band offset, 2 edge offset.</param>
/// <param name="EoClass">Edge-offset direction, 0..3.</param>
/// <param name="BandPosition">First of the 32 band classes, 0..31.</param>
/// <param name="Offsets">Signed sample corrections: four for band offset, five for edge offset.</param>
public readonly record struct HevcSaoChoice(
    int Type,
    int EoClass,
    int BandPosition,
    int[] Offsets)
{
    /// <summary>
    /// SAO switched off: type 0 with four zero offsets.
    /// </summary>
    public static HevcSaoChoice Disabled => disabled;

    /// <summary>
    /// Spreads four edge-offset amplitudes over the five edgeIdx bins: the
    /// first two as given, 0 at edgeIdx 2, the last two negated.
    /// </summary>
    public static int[] KantenOffsets(int[] betraege)
    {
        System.ArgumentNullException.ThrowIfNull(betraege);
        if (betraege.Length != 4)
        {
            throw new System.ArgumentException(
                "An HEVC edge offset takes 4 amplitudes against the positive edgeIdx 2-4.",
                nameof(betraege));
        }

        // Amplitudes 3, 1, 1, 3 become [3, 1, 0, −1, −3]: the bins below the neighbours add and
        // the bins above subtract.
        return [betraege[0], betraege[1], 0, -betraege[2], -betraege[3]];
    }

    /// <summary>
    /// Disabled returns this single instance, so every caller shares the same four-element Offsets
    /// array.
    /// </summary>
    private static readonly HevcSaoChoice disabled = new(0, 0, 0, new int[4]);
}
