/*
 * Builds AV1 intra predictions as flat row-major sample arrays, either through the recursive
 * filter-intra path or through Predict, which dispatches on the base mode. Predict first turns the
 * caller's above and left spans into padded EdgeBuffer copies of width plus height samples. It
 * substitutes a neighbour or mid-range value when an edge is missing and writes the shared corner
 * at index -1 of both. DC, smooth and the gradient selector read those buffers directly. The
 * directional path may first filter the corner and edges and upsample them in place, so it relies
 * on the buffers being private copies; the static tables supply taps, weights, base angles and
 * projection steps.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
/// Pixel-domain AV1 intra predictors using DC, smooth, vertical, horizontal, and directional modes.
/// </summary>
public static class Av1IntraPrediction
{
    /// <summary>
    /// Used only as the sum FilterIntraType + 2, which splits the seven support slots into the five
    /// top-row slots and the two left-column slots.
    /// </summary>
    private const int FilterIntraType = 3;
    /// <summary>
    /// Indexed by filter mode, then by output position twoIndex * 4 + fourIndex within a 4x2
    /// subblock; each entry holds seven weights that line up with the support order: corner, four
    /// above samples, two left samples.
    /// </summary>
    private static readonly int[][][] FilterIntraTaps =
    [
        [
            [-6, 10, 0, 0, 0, 12, 0], [-5, 2, 10, 0, 0, 9, 0], [-3, 1, 1, 10, 0, 7, 0], [-3, 1, 1, 2, 10, 5, 0],
            [-4, 6, 0, 0, 0, 2, 12], [-3, 2, 6, 0, 0, 2, 9], [-3, 2, 2, 6, 0, 2, 7], [-3, 1, 2, 2, 6, 3, 5],
        ],
        [
            [-10, 16, 0, 0, 0, 10, 0], [-6, 0, 16, 0, 0, 6, 0], [-4, 0, 0, 16, 0, 4, 0], [-2, 0, 0, 0, 16, 2, 0],
            [-10, 16, 0, 0, 0, 0, 10], [-6, 0, 16, 0, 0, 0, 6], [-4, 0, 0, 16, 0, 0, 4], [-2, 0, 0, 0, 16, 0, 2],
        ],
        [
            [-8, 8, 0, 0, 0, 16, 0], [-8, 0, 8, 0, 0, 16, 0], [-8, 0, 0, 8, 0, 16, 0], [-8, 0, 0, 0, 8, 16, 0],
            [-4, 4, 0, 0, 0, 0, 16], [-4, 0, 4, 0, 0, 0, 16], [-4, 0, 0, 4, 0, 0, 16], [-4, 0, 0, 0, 4, 0, 16],
        ],
        [
            [-2, 8, 0, 0, 0, 10, 0], [-1, 3, 8, 0, 0, 6, 0], [-1, 2, 3, 8, 0, 4, 0], [0, 1, 2, 3, 8, 2, 0],
            [-1, 4, 0, 0, 0, 3, 10], [-1, 3, 4, 0, 0, 4, 6], [-1, 2, 3, 4, 0, 4, 4], [-1, 2, 2, 3, 4, 3, 3],
        ],
        [
            [-12, 14, 0, 0, 0, 14, 0], [-10, 0, 14, 0, 0, 12, 0], [-9, 0, 0, 14, 0, 11, 0], [-8, 0, 0, 0, 14, 10, 0],
            [-10, 12, 0, 0, 0, 0, 14], [-9, 1, 12, 0, 0, 0, 12], [-8, 0, 0, 12, 0, 1, 11], [-7, 0, 0, 1, 12, 1, 9],
        ],
    ];
    /// <summary>
    /// Row k holds one weight per position for a dimension of 4 &lt;&lt; k, so Log2_(size) - 2
    /// selects it; a weight w is paired with 256 - w for the opposite edge.
    /// </summary>
    private static readonly int[][] SmartWeights =
    [
        [255, 149, 85, 64],
        [255, 197, 146, 105, 73, 50, 37, 32],
        [255, 225, 196, 170, 145, 123, 102, 84, 68, 54, 43, 33, 26, 20, 17, 16],
        [255, 240, 225, 210, 196, 182, 169, 157, 145, 133, 122, 111, 101, 92, 83, 74, 66, 59, 52, 45, 39, 34, 29, 25, 21, 17, 14, 12, 10, 9, 8, 8],
        [255, 248, 240, 233, 225, 218, 210, 203, 196, 189, 182, 176, 169, 163, 156, 150, 144, 138, 133, 127, 121, 116, 111, 106, 101, 96, 91, 86, 82, 77, 73, 69, 65, 61, 57, 54, 50, 47, 44, 41, 38, 35, 32, 29, 27, 25, 22, 20, 18, 16, 15, 13, 12, 10, 9, 8, 7, 6, 6, 5, 5, 4, 4, 4],
    ];
    /// <summary>
    /// Base angle in degrees, indexed by the integer value of the mode; angleDelta then adds
    /// multiples of three.
    /// </summary>
    private static readonly int[] DirectionalMode = [0, 90, 180, 45, 135, 113, 157, 203, 67, 0, 0, 0, 0];
    /// <summary>
    /// Indexed by an angle offset (the angle itself, 180 - angle, angle - 90 or 270 - angle, by
    /// zone), giving the step per row or column in 1/64-sample units.
    /// </summary>
    private static readonly int[] DrInterval =
    [
        0, 0, 0, 1023, 0, 0, 547, 0, 0, 372, 0, 0, 0, 0, 273, 0, 0, 215, 0, 0, 178, 0, 0, 151, 0, 0, 132, 0, 0, 116,
        0, 0, 102, 0, 0, 0, 90, 0, 0, 80, 0, 0, 71, 0, 0, 64, 0, 0, 57, 0, 0, 51, 0, 0, 45, 0, 0, 0, 40, 0, 0, 35, 0,
        0, 31, 0, 0, 27, 0, 0, 23, 0, 0, 19, 0, 0, 15, 0, 0, 0, 0, 11, 0, 0, 7, 0, 0, 3, 0, 0,
    ];
    /// <summary>
    /// Five-tap smoothing kernels for edge strengths 1 through 3, selected as strength - 1; each
    /// row sums to 16, matching the &gt;&gt; 4 in EdgeFilter_.
    /// </summary>
    private static readonly int[][] DirectionalEdgeStrengthFilter =
    [
        [0, 4, 8, 4, 0],
        [0, 5, 6, 5, 0],
        [2, 4, 4, 4, 2],
    ];

    /// <summary>
    /// Returns whether this component implements the requested AV1 intra mode.
    /// </summary>
    public static bool IsImplemented(Av1IntraMode mode) => Enum.IsDefined(mode);

    /// <summary>
    /// Predicts a luma block of up to 32-by-32 samples with one of AV1's five recursive filter-intra modes.
    /// </summary>
    /// <param name="filterMode">AV1 filter-intra mode in the 0 through 4 range.</param>
    /// <param name="width">Block width, which must be a multiple of four and no larger than 32.</param>
    /// <param name="height">Block height, which must be an even value and no larger than 32.</param>
    /// <param name="above">Two-times-width above row including above-right support.</param>
    /// <param name="left">Left column with at least height plus two samples.</param>
    /// <param name="aboveLeft">Above-left sample.</param>
    /// <param name="bitDepth">Sample depth for the i64_aom_dsp C model.</param>
    public static int[] PredictFilterIntra(int filterMode, int width, int height, ReadOnlySpan<int> above, ReadOnlySpan<int> left, int aboveLeft, int bitDepth = 8)
    {
        if (filterMode is < 0 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(filterMode), filterMode, "Filter-intra mode must use the range 0 through 4.");
        }

        if (width is < 4 or > 32 || height is < 2 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(width), $"Filter-intra size {width}x{height} is outside AV1's 4-by-2 through 32-by-32 range.");
        }

        if (bitDepth is not (8 or 10 or 12))
        {
            throw new ArgumentOutOfRangeException(nameof(bitDepth), bitDepth, "AV1 sample depth must be 8, 10, or 12 bits.");
        }

        int[][] taps = FilterIntraTaps[filterMode];
        // Largest sample value at this depth, e.g. 255 for 8 bits; every output is clamped to 0
        // through maximum.
        int maximum = (1 << bitDepth) - 1;
        int[] destination = new int[width * height];
        // The block is walked as bands of two rows, each band split into four-column subblocks, in
        // raster order. Each subblock reads its neighbours' finished output, so this order must be
        // kept.
        int fourBlockCount = width >> 2;
        int twoLineCount = height >> 1;
        // Reused for every subblock: slot 0 is the above-left corner, slots 1 to 4 the four
        // samples above, slots 5 and 6 the two samples to the left.
        var support = new int[7];
        for (int twoLine = 0; twoLine < twoLineCount; twoLine++)
        {
            for (int fourBlock = 0; fourBlock < fourBlockCount; fourBlock++)
            {
                for (int index = 0; index < 7; index++)
                {
                    if (index < FilterIntraType + 2)
                    {
                        // Column of the above sample, starting one column left of the subblock, so
                        // slot 0 of the first subblock gets x = -1.
                        int x = (fourBlock << 2) + index - 1;
                        if (twoLine == 0)
                        {
                            // The first band reads the caller's above row, with aboveLeft standing
                            // in at x = -1; SampleClamped repeats the last entry past the span's
                            // end.
                            support[index] = x < 0 ? aboveLeft : SampleClamped(above, x);
                        }
                        else if (fourBlock == 0 && index == 0)
                        {
                            // The corner of a later band's first subblock is the left sample
                            // beside the previous band's bottom row.
                            support[index] = SampleClamped(left, (twoLine << 1) - 1);
                        }
                        else
                        {
                            // Otherwise the above samples come from the bottom row of the band
                            // just computed.
                            support[index] = destination[((twoLine << 1) - 1) * width + x];
                        }
                    }
                    else if (fourBlock == 0)
                    {
                        // Left slots 5 and 6 map to the band's two rows in the caller's left
                        // column.
                        support[index] = SampleClamped(left, (twoLine << 1) + index - (FilterIntraType + 2));
                    }
                    else
                    {
                        // Inner subblocks take their left samples from the rightmost column of the
                        // subblock just finished in this band.
                        support[index] = destination[((twoLine << 1) + index - (FilterIntraType + 2)) * width + (fourBlock << 2) - 1];
                    }
                }

                for (int twoIndex = 0; twoIndex < 2; twoIndex++)
                {
                    for (int fourIndex = 0; fourIndex < 4; fourIndex++)
                    {
                        int[] currentTaps = taps[(twoIndex << 2) + fourIndex];
                        int sum = 0;
                        for (int srcIndex = 0; srcIndex < 7; srcIndex++)
                        {
                            sum += currentTaps[srcIndex] * support[srcIndex];
                        }

                        // Rounds the 4-bit fixed-point sum half away from zero, e.g. 100 gives 108
                        // >> 4 = 6 and -20 gives -(28 >> 4) = -1, which the clamp then lifts to 0.
                        int rounded = sum >= 0 ? sum + 8 >> 4 : -(-sum + 8 >> 4);
                        destination[((twoLine << 1) + twoIndex) * width + (fourBlock << 2) + fourIndex] = Math.Clamp(rounded, 0, maximum);
                    }
                }
            }
        }

        return destination;
    }

    /// <summary>
    /// Predicts an AV1 intra block.
    /// </summary>
    /// <param name="mode">Base intra mode.</param>
    /// <param name="width">Prediction width from 1 through 128; smooth modes require powers of two from 4 through 64.</param>
    /// <param name="height">Prediction height from 1 through 128; smooth modes require powers of two from 4 through 64.</param>
    /// <param name="above">Reconstructed row starting above the first column and extending to above-right as present; last available sample is reused.</param>
    /// <param name="left">Reconstructed column starting left of the first row and extending downward as present; last available sample is reused.</param>
    /// <param name="aboveLeft">Above-left reference sample.</param>
    /// <param name="haveAbove">Whether a real above row is available.</param>
    /// <param name="haveLeft">Whether a real left column is available.</param>
    /// <param name="bitDepth">Sample depth for the i64_aom_dsp C model.</param>
    /// <param name="angleDelta">Directional angle delta from -3 through 3 steps of three degrees.</param>
    /// <param name="enableIntraEdgeFilter">Whether sequence-level intra-edge filtering is enabled.</param>
    /// <param name="filterType">Intra edge filter type from the current block frame context, not the sequence smooth mode.</param>
    /// <param name="availableWidth">Maximum usable above row width, including above-right extension; zero uses <paramref name="width"/>.</param>
    /// <param name="availableHeight">Maximum usable left column height, including below-left extension; zero uses <paramref name="height"/>.</param>
    public static int[] Predict(
        Av1IntraMode mode,
        int width,
        int height,
        ReadOnlySpan<int> above,
        ReadOnlySpan<int> left,
        int aboveLeft,
        bool haveAbove,
        bool haveLeft,
        int bitDepth = 8,
        int angleDelta = 0,
        bool enableIntraEdgeFilter = false,
        int filterType = 0,
        int availableWidth = 0,
        int availableHeight = 0)
    {
        if (width is <= 0 or > 128)
        {
            throw new ArgumentOutOfRangeException(nameof(width), width, "AV1 intra block dimensions must be in the range 1 through 128.");
        }

        if (height is <= 0 or > 128)
        {
            throw new ArgumentOutOfRangeException(nameof(height), height, "AV1 intra block dimensions must be in the range 1 through 128.");
        }

        if (bitDepth is not (8 or 10 or 12))
        {
            throw new ArgumentOutOfRangeException(nameof(bitDepth), bitDepth, "AV1 sample depth must be 8, 10, or 12 bits.");
        }

        if (angleDelta is < -3 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(angleDelta), angleDelta, "Directional angle delta must be in the range -3 through 3.");
        }

        // Checked before any edge work because PredictSmooth_ indexes SmartWeights by Log2_, and
        // that table has rows only for sizes 4 through 64.
        if (mode is Av1IntraMode.Smooth or Av1IntraMode.SmoothVertical or Av1IntraMode.SmoothHorizontal)
        {
            if (!IsPowerOfTwo_(width) || !IsPowerOfTwo_(height))
            {
                throw new ArgumentOutOfRangeException(nameof(width), $"AV1 smooth prediction requires power-of-two width and height, received {width}x{height}.");
            }
        }

        // Each edge buffer holds width + height samples so directional projections can reach past
        // the block into above-right or below-left.
        int reconstructedSampleCount = width + height;
        // Subtraction binds before the shift, so this is 1 << (bitDepth - 1), e.g. 128 at 8 bits;
        // a missing above edge falls back to 127 and a missing left edge to 129.
        int middle = 1 << bitDepth - 1;
        int referenceMaximum = middle - 1;
        var effectiveAbove = BuildEdgeBuffer_(above, haveAbove, haveLeft, left, reconstructedSampleCount, referenceMaximum);
        var effectiveLeft = BuildEdgeBuffer_(left, haveLeft, haveAbove, above, reconstructedSampleCount, referenceMaximum + 2);
        // With both edges the given corner is used; with one, that edge's first sample; with
        // neither, the mid value.
        int effectiveAboveLeft = haveAbove ? (haveLeft ? aboveLeft : above[0]) : haveLeft ? left[0] : middle;
        // The two buffers are separate arrays, so the corner is written to each; directional code
        // reads both above[-1] and left[-1].
        effectiveAbove[-1] = effectiveAboveLeft;
        effectiveLeft[-1] = effectiveAboveLeft;
        var destination = new int[width * height];
        switch (mode)
        {
            case Av1IntraMode.Dc:
                // Every sample gets the same rounded average.
                Array.Fill(destination, DcValue_(effectiveAbove, effectiveLeft, width, height, haveAbove, haveLeft, middle));
                break;
            case Av1IntraMode.Vertical or Av1IntraMode.Horizontal or Av1IntraMode.Directional45 or Av1IntraMode.Directional135 or Av1IntraMode.Directional113 or Av1IntraMode.Directional157 or Av1IntraMode.Directional203 or Av1IntraMode.Directional67:
                PredictDirectional_(
                    mode,
                    destination,
                    effectiveAbove,
                    effectiveLeft,
                    width,
                    height,
                    angleDelta,
                    haveAbove,
                    haveLeft,
                    enableIntraEdgeFilter,
                    filterType,
                    availableWidth <= 0 ? width : availableWidth,
                    availableHeight <= 0 ? height : availableHeight,
                    bitDepth);
                break;
            case Av1IntraMode.Smooth or Av1IntraMode.SmoothVertical or Av1IntraMode.SmoothHorizontal:
                PredictSmooth_(mode, destination, effectiveAbove, effectiveLeft, width, height);
                break;
            // Any mode without its own case, defined or not, uses this gradient selector.
            default:
                for (int row = 0; row < height; row++)
                {
                    for (int column = 0; column < width; column++)
                    {
                        // The base estimate is above + left - corner, and whichever of left, above
                        // or corner lies nearest to it is copied, with ties going to left, then
                        // above. E.g. above 100, left 80, corner 90: base 90, distances 10, 10 and
                        // 0, so 90 is chosen.
                        int gradient = effectiveAbove[column] + effectiveLeft[row] - effectiveAboveLeft;
                        int aboveError = Math.Abs(gradient - effectiveLeft[row]);
                        int leftError = Math.Abs(gradient - effectiveAbove[column]);
                        int aboveLeftError = Math.Abs(gradient - effectiveAboveLeft);
                        destination[row * width + column] = aboveError <= leftError && aboveError <= aboveLeftError
                            ? effectiveLeft[row]
                            : leftError <= aboveLeftError
                                ? effectiveAbove[column]
                                : effectiveAboveLeft;
                    }
                }

                break;
        }

        return destination;
    }

    /// <summary>
    /// Returns 0 for an empty span; otherwise clamps the index into range, so -1 reads row[0] and
    /// any index past the end repeats the last entry.
    /// </summary>
    internal static int SampleClamped(ReadOnlySpan<int> row, int index)
        => row.IsEmpty ? 0 : row[Math.Clamp(index, 0, row.Length - 1)];

    /// <summary>
    /// Builds a fresh buffer, so later in-place filtering and upsampling leave the caller's spans
    /// untouched.
    /// </summary>
    private static EdgeBuffer BuildEdgeBuffer_(ReadOnlySpan<int> primary, bool havePrimary, bool haveSecondary, ReadOnlySpan<int> secondary, int samples, int fallback)
    {
        // The two slots before index 0 hold the corner and upsampled position -2; 2 * samples plus
        // slack leaves room for an upsampled edge.
        var destination = new EdgeBuffer(new int[2 + 2 * samples + 8]);
        if (havePrimary && !primary.IsEmpty)
        {
            for (int index = 0; index < samples; index++)
            {
                // Short spans repeat their last sample, e.g. six entries with width + height of 8
                // make indices 6 and 7 copies of primary[5].
                destination[index] = primary[Math.Min(index, primary.Length - 1)];
            }

            return destination;
        }

        // A missing edge is flat: the other edge's first sample when that edge exists, otherwise
        // the depth-based fallback.
        int constant = haveSecondary && !secondary.IsEmpty ? secondary[0] : fallback;
        for (int index = 0; index < samples; index++)
        {
            destination[index] = constant;
        }

        return destination;
    }

    private static int DcValue_(EdgeBuffer above, EdgeBuffer left, int width, int height, bool haveAbove, bool haveLeft, int fallback)
    {
        // With both edges the divisor is width + height, which need not be a power of two, so
        // integer division is used; e.g. a 4x8 block of all 100 gives (1200 + 6) / 12 = 100.
        if (haveAbove && haveLeft)
        {
            int sum = 0;
            for (int column = 0; column < width; column++)
            {
                sum += above[column];
            }

            for (int row = 0; row < height; row++)
            {
                sum += left[row];
            }

            return (sum + (width + height >> 1)) / (width + height);
        }

        if (haveLeft)
        {
            int sum = 0;
            for (int row = 0; row < height; row++)
            {
                sum += left[row];
            }

            // Single-edge averages shift by Log2_, the floor of log2; e.g. height 8 of value 10
            // gives (80 + 4) >> 3 = 10.
            return sum + (height >> 1) >> Log2_(height);
        }

        if (haveAbove)
        {
            int sum = 0;
            for (int column = 0; column < width; column++)
            {
                sum += above[column];
            }

            return sum + (width >> 1) >> Log2_(width);
        }

        // With no edges the result is the mid value passed in by Predict.
        return fallback;
    }

    private static void PredictSmooth_(Av1IntraMode mode, int[] destination, EdgeBuffer above, EdgeBuffer left, int width, int height)
    {
        // Sizes 4 through 64 map to rows 0 through 4.
        int[] horizontalWeights = SmartWeights[Log2_(width) - 2];
        int[] verticalWeights = SmartWeights[Log2_(height) - 2];
        // The bottom-left and top-right samples act as the far edges the weights blend toward.
        int bottom = left[height - 1];
        int right = above[width - 1];
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                // The weights of each directional blend sum to 256, so a single direction shifts
                // by 8 and Smooth, which adds two blends, shifts by 9. E.g. SmoothVertical with
                // weight 255, above 100 and bottom 200 gives (25500 + 200 + 128) >> 8 = 100.
                destination[row * width + column] = mode switch
                {
                    Av1IntraMode.Smooth => RightShiftRound_(verticalWeights[row] * above[column] + (256 - verticalWeights[row]) * bottom + horizontalWeights[column] * left[row] + (256 - horizontalWeights[column]) * right, 9),
                    Av1IntraMode.SmoothVertical => RightShiftRound_(verticalWeights[row] * above[column] + (256 - verticalWeights[row]) * bottom, 8),
                    _ => RightShiftRound_(horizontalWeights[column] * left[row] + (256 - horizontalWeights[column]) * right, 8)
                };
            }
        }
    }

    /// <summary>
    /// Accepts only 4, 8, 16, 32 and 64, the sizes SmartWeights covers.
    /// </summary>
    private static bool IsPowerOfTwo_(int value) => value is 4 or 8 or 16 or 32 or 64;

    private static void PredictDirectional_(Av1IntraMode mode, int[] destination, EdgeBuffer above, EdgeBuffer left, int width, int height, int angleDelta, bool haveAbove, bool haveLeft, bool enableIntraEdgeFilter, int filterType, int availableWidth, int availableHeight, int bitDepth)
    {
        // E.g. a mode value of 3 (45 degrees) with angleDelta 1 gives 48.
        int angle = DirectionalMode[(int)mode] + angleDelta * 3;
        int upsampleAbove = 0;
        int upsampleLeft = 0;
        // Pure vertical and horizontal copy the edges directly and skip all edge processing.
        if (enableIntraEdgeFilter && angle != 90 && angle != 180)
        {
            // For angles that read both edges on larger blocks, the corner is smoothed from its
            // two neighbours with weights 5, 6 and 5 over 16. It is stored in both buffers before
            // the edges are filtered.
            if (angle is > 90 and < 180 && width + height >= 24)
            {
                int corner = RightShiftRound_(left[0] * 5 + above[-1] * 6 + above[0] * 5, 4);
                left[-1] = corner;
                above[-1] = corner;
            }

            if (haveAbove)
            {
                // The length covers the block span, plus above-right when the angle points there,
                // plus one for the corner at index -1 that filtering starts from; strength depends
                // on the angle's distance from vertical.
                EdgeFilter_(above, Math.Min(width, availableWidth) + (angle < 90 ? height : 0) + 1, EdgeStrength_(width, height, filterType, angle - 90));
            }

            if (haveLeft)
            {
                EdgeFilter_(left, Math.Min(height, availableHeight) + (angle > 180 ? width : 0) + 1, EdgeStrength_(width, height, filterType, angle - 180));
            }

            // Upsampling doubles the edge resolution, so the projections below use one fewer
            // fraction bit (shift 5) and doubled column offsets.
            if (UseUpsample_(width, height, filterType, angle - 90))
            {
                upsampleAbove = 1;
                Upsample_(above, width + (angle < 90 ? height : 0), bitDepth);
            }

            if (UseUpsample_(width, height, filterType, angle - 180))
            {
                upsampleLeft = 1;
                Upsample_(left, height + (angle > 180 ? width : 0), bitDepth);
            }
        }

        // Step per row (dx) or per column (dy) in 1/64 samples; zone 1 needs only dx, zone 3 only
        // dy, and zone 2 both.
        int dx = angle < 90 ? DrInterval[angle] : angle is > 90 and < 180 ? DrInterval[180 - angle] : 0;
        int dy = angle is > 90 and < 180 ? DrInterval[angle - 90] : angle > 180 ? DrInterval[270 - angle] : 0;
        int shift = 6 - upsampleAbove;
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                int value;
                if (angle < 90)
                {
                    // E.g. with no upsampling, dx 100, row 0 and column 2: projection 100, index 1
                    // + 2 = 3, weight (100 >> 1) & 31 = 18, so above[3] and above[4] are blended
                    // 14:18 over 32.
                    int projection = (row + 1) * dx;
                    int index = (projection >> shift) + (column << upsampleAbove);
                    int weight = (projection << upsampleAbove >> 1) & 31;
                    // Projections at or past the last edge sample return that sample.
                    int limit = width + height - 1 << upsampleAbove;
                    value = index < limit
                        ? RightShiftRound_(above[index] * (32 - weight) + above[index + 1] * weight, 5)
                        : above[limit];
                }
                else if (angle is > 90 and < 180)
                {
                    // Position along the above row in 1/64 units. When it falls left of the corner
                    // (index below -1, or below -2 when upsampled), the sample is projected onto
                    // the left column instead.
                    int horizontal = (column << 6) - (row + 1) * dx;
                    int horizontalIndex = horizontal >> shift;
                    if (horizontalIndex >= -(1 << upsampleAbove))
                    {
                        int weight = (horizontal << upsampleAbove >> 1) & 31;
                        value = RightShiftRound_(above[horizontalIndex] * (32 - weight) + above[horizontalIndex + 1] * weight, 5);
                    }
                    else
                    {
                        int vertical = (row << 6) - (column + 1) * dy;
                        int verticalIndex = vertical >> 6 - upsampleLeft;
                        int weight = (vertical << upsampleLeft >> 1) & 31;
                        value = RightShiftRound_(left[verticalIndex] * (32 - weight) + left[verticalIndex + 1] * weight, 5);
                    }
                }
                else if (angle > 180)
                {
                    // Mirrors the zone-1 path along the left column, using dy and row offsets.
                    int projection = (column + 1) * dy;
                    int index = (projection >> 6 - upsampleLeft) + (row << upsampleLeft);
                    int weight = projection << upsampleLeft >> 1 & 31;
                    int limit = width + height - 1 << upsampleLeft;
                    value = index < limit
                        ? RightShiftRound_(left[index] * (32 - weight) + left[index + 1] * weight, 5)
                        : left[limit];
                }
                else
                {
                    // Exactly 90 copies the above sample of the column; exactly 180 copies the
                    // left sample of the row.
                    value = angle == 90 ? above[column] : left[row];
                }

                destination[row * width + column] = value;
            }
        }
    }

    /// <summary>
    /// Maps block size (width + height) and the angle's distance from the edge's axis to a kernel
    /// strength from 0 to 3, with filterType picking one of two threshold sets. E.g. type 0, an 8x8
    /// block and angle 45 give total 16 and magnitude 45 &gt;= 40, so strength 1.
    /// </summary>
    private static int EdgeStrength_(int blockWidth, int blockHeight, int filterType, int delta)
    {
        int magnitude = Math.Abs(delta);
        int total = blockWidth + blockHeight;
        int strength = 0;
        if (filterType == 0)
        {
            if (total <= 8)
            {
                if (magnitude >= 56) strength = 1;
            }
            else if (total <= 16)
            {
                if (magnitude >= 40) strength = 1;
            }
            else if (total <= 24)
            {
                if (magnitude >= 8) strength = 1;
                if (magnitude >= 16) strength = 2;
                if (magnitude >= 32) strength = 3;
            }
            else if (total <= 32)
            {
                strength = 1;
                if (magnitude >= 4) strength = 2;
                if (magnitude >= 32) strength = 3;
            }
            else
            {
                strength = 3;
            }
        }
        else if (total <= 8)
        {
            if (magnitude >= 40) strength = 1;
            if (magnitude >= 64) strength = 2;
        }
        else if (total <= 16)
        {
            if (magnitude >= 20) strength = 1;
            if (magnitude >= 48) strength = 2;
        }
        else if (total <= 24)
        {
            if (magnitude >= 4) strength = 3;
        }
        else
        {
            strength = 3;
        }

        return strength;
    }

    /// <summary>
    /// True for distances 1 through 39 on small blocks: width + height up to 16 for type 0, up to 8
    /// otherwise. E.g. a 4x4 block at angle 67 upsamples the above edge (delta -23) but not the
    /// left (delta -113).
    /// </summary>
    private static bool UseUpsample_(int blockWidth, int blockHeight, int filterType, int delta)
    {
        int magnitude = Math.Abs(delta);
        return magnitude is > 0 and < 40
               && (filterType != 0 ? blockWidth + blockHeight <= 8 : blockWidth + blockHeight <= 16);
    }

    private static void EdgeFilter_(EdgeBuffer destination, int samples, int strength)
    {
        if (strength == 0 || samples <= 0)
        {
            return;
        }

        // Snapshot of indices -1 through samples - 2, so every tap reads unfiltered input.
        Span<int> source = new int[samples];
        for (int index = 0; index < samples; index++)
        {
            source[index] = destination[index - 1];
        }

        // Output covers indices 0 through samples - 2. The corner slot -1 is read but not
        // rewritten, and taps past either end clamp to the ends of the snapshot.
        for (int index = 1; index < samples; index++)
        {
            int value = 0;
            for (int tap = 0; tap < 5; tap++)
            {
                int sampleIndex = Math.Clamp(index - 2 + tap, 0, samples - 1);
                value += DirectionalEdgeStrengthFilter[strength - 1][tap] * source[sampleIndex];
            }

            // Each kernel sums to 16, so adding 8 and shifting by 4 rounds to nearest.
            destination[index - 1] = value + 8 >> 4;
        }
    }

    private static void Upsample_(EdgeBuffer destination, int samples, int bitDepth)
    {
        if (samples <= 0)
        {
            return;
        }

        // Snapshot starting at index -1 with both ends padded: the corner is duplicated in front
        // and the last sample repeated after.
        Span<int> source = new int[samples + 3];
        source[0] = destination[-1];
        for (int index = -1; index < samples; index++)
        {
            source[index + 2] = destination[index];
        }

        source[samples + 2] = destination[samples - 1];
        int maximum = (1 << bitDepth) - 1;
        // Afterwards -2 holds the corner, even indices hold the original samples and odd indices
        // hold interpolated midpoints, -1 being the one between corner and sample 0.
        destination[-2] = source[0];
        for (int index = 0; index < samples; index++)
        {
            // Four-tap half-sample interpolation with -1, 9, 9, -1 (sum 16) between original
            // samples index - 1 and index. The result is clamped because the negative taps can
            // overshoot the sample range.
            int value = -source[index] + 9 * source[index + 1] + 9 * source[index + 2] - source[index + 3];
            destination[2 * index - 1] = Math.Clamp(RightShiftRound_(value, 4), 0, maximum);
            destination[2 * index] = source[index + 2];
        }
    }

    /// <summary>
    /// Adds half of 2^bits before shifting, e.g. 25 with 4 bits gives 33 &gt;&gt; 4 = 2; the
    /// arithmetic shift makes negative values round to nearest with ties upward too.
    /// </summary>
    private static int RightShiftRound_(int value, int bits) => value + (1 << bits - 1) >> bits;

    /// <summary>
    /// Floor of log2 for positive values and 0 for 1 or less, e.g. 48 gives 5.
    /// </summary>
    private static int Log2_(int value)
    {
        int result = 0;
        while (value > 1)
        {
            value >>= 1;
            result++;
        }

        return result;
    }

    /// <summary>
    /// Wraps an array with a fixed offset of two so callers can index -2 and -1. Copies of the
    /// struct share the same array, so writes through any copy are seen by all.
    /// </summary>
    private readonly struct EdgeBuffer(int[] values)
    {
        internal const int Offset = 2;

        public int this[int index]
        {
            get => values[index + Offset];
            set => values[index + Offset] = value;
        }
    }
}
