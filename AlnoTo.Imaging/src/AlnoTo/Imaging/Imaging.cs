using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging
{
    /// <summary>Locates a JPEG 2000 subband (band) within the wavelet decomposition.</summary>
    /// <param name="Resolution">Resolution level (0 = lowest-frequency LL).</param>
    /// <param name="Orientation">LL, HL, LH or HH.</param>
    /// <param name="OffsetX">Horizontal offset of the subband in the transformed image.</param>
    /// <param name="OffsetY">Vertical offset of the subband in the transformed image.</param>
    /// <param name="Width">Subband width.</param>
    /// <param name="Height">Subband height.</param>
    public sealed record Jpeg2000Band(int Resolution, Jpeg2000Subband Orientation, int OffsetX, int OffsetY, int Width, int Height);

    /// <summary>The geometry of a JPEG 2000 wavelet decomposition (ISO/IEC 15444-1 conventions).</summary>
    public static class Jpeg2000Geometry
    {
        /// <summary>
        /// Returns the size of resolution level <paramref name="r"/> (0 = coarsest) for a dimension of
        /// <paramref name="size"/> samples with <paramref name="levels"/> decomposition levels, using the
        /// standard ceiling downsampling.
        /// </summary>
        /// <param name="size">Image dimension in samples (width or height).</param>
        /// <param name="levels">Number of decomposition levels (<c>NL</c>) in the transform.</param>
        /// <param name="r">Resolution level, 0..<paramref name="levels"/>.</param>
        public static int ResolutionSize(int size, int levels, int r)
        {
            // b is the number of halvings between level r and full size, so r must stay within
            // 0..levels to keep b non-negative.
            int b = levels - r;

            // This is the ceiling of size / 2^b. For size 100 and b 2, (100 + 3) >> 2 gives 25,
            // and at b 0 the result is size itself.
            return ((size + (1 << b)) - 1) >> b;
        }

        /// <summary>Returns the subbands of a <paramref name="levels"/>-level decomposition, coarsest (LL) first.</summary>
        /// <param name="width">Image width in samples.</param>
        /// <param name="height">Image height in samples.</param>
        /// <param name="levels">Number of decomposition levels (<c>NL</c>).</param>
        public static IReadOnlyList<Jpeg2000Band> Subbands(int width, int height, int levels)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException("The image must be non-empty.");
            }

            if (levels < 0)
            {
                throw new ArgumentOutOfRangeException("The number of levels must be non-negative.");
            }

            // The LL band always comes first, at the origin. With zero levels it covers the whole
            // image and is the only entry.
            var bands = new List<Jpeg2000Band>
            {
                new(0, Jpeg2000Subband.LL, 0, 0, ResolutionSize(width, levels, 0), ResolutionSize(height, levels, 0)),
            };

            for (int r = 1; r <= levels; r++)
            {
                int previousWidth = ResolutionSize(width, levels, r - 1);
                int previousHeight = ResolutionSize(height, levels, r - 1);
                int currentWidth = ResolutionSize(width, levels, r);
                int currentHeight = ResolutionSize(height, levels, r);

                // The detail size is what the previous halving rounded away: width 5 at one level
                // gives LL 3 and detail 2. For very small images it can be 0, which yields empty
                // bands.
                int detailWidth = currentWidth - previousWidth;
                int detailHeight = currentHeight - previousHeight;

                // Each level adds HL, LH and HH in that order. HL sits right of the previous
                // extent, LH below it and HH diagonally, so together they tile currentWidth by
                // currentHeight.
                bands.Add(new Jpeg2000Band(r, Jpeg2000Subband.HL, previousWidth, 0, detailWidth, previousHeight));
                bands.Add(new Jpeg2000Band(r, Jpeg2000Subband.LH, 0, previousHeight, previousWidth, detailHeight));
                bands.Add(new Jpeg2000Band(r, Jpeg2000Subband.HH, previousWidth, previousHeight, detailWidth, detailHeight));
            }

            return bands;
        }
    }

    /// <summary>Precinct geometry for a JPEG 2000 code-stream (ISO/IEC 15444-1 Annex B).</summary>
    public static class Jpeg2000Precincts
    {
        /// <summary>
        /// The largest precinct-exponent a code-stream may signal.
        /// </summary>
        public const int MaxExponent = 15;

        /// <summary>Returns the size of a sub-band whose precinct has size <c>2^exponent</c>.</summary>
        /// <param name="resolution">Sub-band resolution level (0 = lowest resolution).</param>
        /// <param name="exponent">Precinct-size exponent <c>PPx</c> or <c>PPy</c>.</param>
        public static int BandSize(int resolution, int exponent)
        {
            // Above resolution 0 the exponent drops by one, and the clamp keeps exponent 0 at size
            // 1. Exponent 15 at resolution 2 gives 16384.
            return 1 << (resolution == 0 ? exponent : Math.Max(0, exponent - 1));
        }

        /// <summary>Returns the effective code-block size in a direction, <c>min(codeBlock, BandSize)</c>.</summary>
        /// <param name="codeBlock">Code-block size in a direction.</param>
        /// <param name="resolution">Sub-band resolution level.</param>
        /// <param name="exponent">Precinct-size exponent.</param>
        public static int CodeBlockSize(int codeBlock, int resolution, int exponent)
        {
            return Math.Min(codeBlock, BandSize(resolution, exponent));
        }

        /// <summary>Returns the extent of a resolution level, the union of its sub-bands (which vary in size).</summary>
        /// <param name="bands">The code-stream sub-bands.</param>
        /// <param name="resolution">The resolution level.</param>
        public static (int Width, int Height) ResolutionExtent(IReadOnlyList<Jpeg2000Band> bands, int resolution)
        {
            ArgumentNullException.ThrowIfNull(bands);

            int width = 0;
            int height = 0;

            // With no band at this resolution the result is (0, 0). For levels above 0 the HH band
            // reaches the full level size.
            foreach (Jpeg2000Band band in bands)
            {
                if (band.Resolution == resolution)
                {
                    width = Math.Max(width, band.OffsetX + band.Width);
                    height = Math.Max(height, band.OffsetY + band.Height);
                }
            }

            return (width, height);
        }

        /// <summary>Returns the number of precincts of a resolution level along a direction.</summary>
        /// <param name="resolutionSize">The resolution-level size in that direction.</param>
        /// <param name="exponent">Precinct-size exponent.</param>
        public static int Count(int resolutionSize, int exponent)
        {
            int size = 1 << exponent;

            // This is ceiling division that never returns less than 1, so an empty level still
            // counts one precinct. 100 samples with exponent 5 give (100 + 31) / 32 = 4.
            return Math.Max(1, (resolutionSize + size - 1) / size);
        }
    }

    /// <summary>Sampled image data: one grid of samples per component.</summary>
    public sealed record Jpeg2000Image(int Width, int Height, int Components, int[][] Samples);
}
