/*
 * Finds the three finder patterns of a QR code in an 8-bit grayscale buffer, maps a module grid
 * onto the photo, and hands sampled bool matrices to QrCodeReader.TryDecode until one decodes.
 * TryDecode first thresholds at the mid-range grey level, falling back to a Sauvola-style adaptive
 * map. It orders the three best-voted finder candidates and tries each plausible grid size, first
 * with an affine grid and, from size 25 up, with a four-point homography anchored on a located
 * alignment pattern. If every size fails, a fallback pass re-detects with Otsu thresholds, tries
 * every triple of the top candidates, and sweeps threshold offsets and sampling radii. Binarized
 * images travel as (x, y) predicates that read points off the image as light, and TrySampleMatrix
 * exposes the first stage alone without decoding.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using App.Text;
using System.Text;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Detects and decodes a QR code in a grayscale photo of a shown code.
    /// </summary>
    public static class QrPhotoReader
    {
        private const int MaxCandidates = 10;

        /// <summary>
        /// Tries to locate and decode a QR code.
        /// </summary>
        /// <param name="gray">8-bit grayscale bytes (row-major, width * height)</param>
        /// <param name="width">image width in pixels</param>
        /// <param name="height">image height in pixels</param>
        public static bool TryDecode(byte[] gray, int width, int height, out string text)
        {
            // Cleared first so the early return below leaves it null.
            text = null;
            QrPhotoReader.PatternCenter topLeft, topRight, bottomLeft;
            System.Func<int, int, bool> isDark;
            double moduleSize;
            // Yields the finder centres already ordered as top-left, top-right and bottom-left,
            // the predicate that found them, and their mean module size in pixels. A failure here
            // returns false at once, so such a photo never reaches TryDecodeFallback.
            if (!QrPhotoReader.TryLocateFinderPatterns(gray, width, height, out topLeft, out topRight, out bottomLeft, out isDark, out moduleSize))
            {
                return false;
            }
            // Finder centres are size - 7 modules apart along each edge, so the mean of the two
            // edge lengths feeds the size estimate.
            double spacing = (QrPhotoReader.Distance(topLeft, topRight) + QrPhotoReader.Distance(topLeft, bottomLeft)) / 2.0;
            // Sizes come in ascending order, so smaller symbols are tried first.
            System.Collections.Generic.IEnumerable<int> sizes = QrPhotoReader.CandidateSizes(spacing, moduleSize);
            foreach (int size in sizes)
            {
                // Plain affine sampling from the three finders; for size 21 this is the only
                // attempt, since a symbol of that size has no alignment pattern.
                if (QrCodeReader.TryDecode(QrPhotoReader.SampleGrid(isDark, topLeft, topRight, bottomLeft, size), out text))
                {
                    return true;
                }
                // From size 25 up the symbol carries an alignment pattern near its bottom-right
                // corner, so a homography through it can correct perspective that the affine grid
                // misses.
                if (size >= 25 && QrPhotoReader.TryDecodeWithAlignmentSearch(isDark, width, height, topLeft, topRight, bottomLeft, size, moduleSize, out text))
                {
                    return true;
                }
            }
            // Reached only when every candidate size failed; it detects everything again from the
            // raw pixels.
            return QrPhotoReader.TryDecodeFallback(gray, width, height, out text);
        }

        /// <summary>
        /// Added to the local Otsu threshold in TryDecodeTriple, nearest first: 0, then alternately
        /// 10 to 40 levels higher and lower, giving nine binarizations per accepted ordering.
        /// </summary>
        private static System.ReadOnlySpan<int> ThresholdOffsets => new int[] { 0, 10, -10, 20, -20, 30, -30, 40, -40 };

        /// <summary>
        /// Sample spread for TryDecodeWithAlignment: 0 reads the single nearest pixel, 1.5 takes a
        /// 3x3 majority vote with samples 1.5 pixels apart.
        /// </summary>
        private static System.ReadOnlySpan<double> SampleRadii => new double[] { 0.0, 1.5 };

        /// <summary>
        /// Second-chance search. It binarizes with a global Otsu threshold, or with the adaptive
        /// map when that finds fewer than three patterns, keeps the best-voted finder candidates,
        /// and tries every unordered triple of them, so a false candidate among the top three need
        /// not block decoding.
        /// </summary>
        private static bool TryDecodeFallback(byte[] gray, int width, int height, out string text)
        {
            QrPhotoReader.MinVotesFilter filter = new QrPhotoReader.MinVotesFilter();
            text = null;
            // Same input check as TryLocateFinderPatterns; this path reads gray directly for its
            // histograms.
            if (gray == null || width <= 0 || height <= 0 || gray.Length < width * height)
            {
                return false;
            }
            // Otsu over the whole image, from (0, 0) to (width - 1, height - 1) inclusive, with
            // the width as row stride.
            int threshold = QrPhotoReader.ComputeOtsuThreshold(gray, 0, 0, width - 1, height - 1, width);
            // When the Otsu-binarized image yields fewer than three candidates, the adaptive map
            // is searched instead.
            System.Collections.Generic.List<QrPhotoReader.PatternCenter> list = QrPhotoReader.FindFinderPatterns(QrPhotoReader.CreateThresholdPredicate(gray, width, height, threshold), width, height);
            if (list.Count < 3)
            {
                list = QrPhotoReader.FindFinderPatterns(QrPhotoReader.CreateBitmapPredicate(QrPhotoReader.AdaptiveThreshold(gray, width, height), width, height), width, height);
            }
            if (list.Count < 3)
            {
                return false;
            }
            // Votes are the hit counts from merging per-row detections; a finder crossed by many
            // rows collects many.
            int maxVotes = Enumerable.Max<QrPhotoReader.PatternCenter>(list, QrPhotoReader.DelegateCache.MaxCountSelector ?? (QrPhotoReader.DelegateCache.MaxCountSelector = new System.Func<QrPhotoReader.PatternCenter, int>(QrPhotoReader.DelegateCache.Instance.GetCount)));
            // Candidates need at least a quarter of the strongest vote and never fewer than three:
            // a best of 40 votes sets the floor at 10, a best of 8 leaves it at 3.
            filter.MinVotes = Math.Max(3, maxVotes / 4);
            // Filters by MinVotes, sorts by votes descending and keeps at most ten. ToList runs
            // the query at once, so filter.MinVotes must be set before this line.
            System.Collections.Generic.List<QrPhotoReader.PatternCenter> candidates = Enumerable.ToList<QrPhotoReader.PatternCenter>(Enumerable.Take<QrPhotoReader.PatternCenter>(Enumerable.OrderByDescending<QrPhotoReader.PatternCenter, int>(Enumerable.Where<QrPhotoReader.PatternCenter>(list, new System.Func<QrPhotoReader.PatternCenter, bool>(filter.HasMinVotes)), QrPhotoReader.DelegateCache.OrderCountSelector ?? (QrPhotoReader.DelegateCache.OrderCountSelector = new System.Func<QrPhotoReader.PatternCenter, int>(QrPhotoReader.DelegateCache.Instance.GetVoteCount))), 10));
            // Ten candidates give 120 triples; with fewer than three left after filtering, the
            // loops do nothing and the method returns false.
            for (int i = 0; i < candidates.Count; i++)
            {
                for (int j = i + 1; j < candidates.Count; j++)
                {
                    for (int k = j + 1; k < candidates.Count; k++)
                    {
                        if (QrPhotoReader.TryDecodeTriple(gray, width, height, candidates[i], candidates[j], candidates[k], out text))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks whether three candidates can form the corner of a QR symbol, decides which one is
        /// top-left, top-right and bottom-left, and then sweeps thresholds, refined and raw
        /// centres, and sizes, each attempt going through TryDecodeWithAlignment. Returns on the
        /// first decode.
        /// </summary>
        private static bool TryDecodeTriple(byte[] gray, int width, int height, QrPhotoReader.PatternCenter first, QrPhotoReader.PatternCenter second, QrPhotoReader.PatternCenter third, out string text)
        {
            text = null;
            // Each ordering makes a different candidate the pivot, the right-angle corner; which
            // arm is right or down is settled later by the cross product, so the arm order here
            // does not matter.
            System.Runtime.CompilerServices.InlineArray3<System.ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>> orderings = default(System.Runtime.CompilerServices.InlineArray3<System.ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>>);
            orderings[new System.Index(0)] = new System.ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>(first, second, third);
            orderings[new System.Index(1)] = new System.ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>(second, first, third);
            orderings[new System.Index(2)] = new System.ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>(third, first, second);
            System.ReadOnlySpan<System.ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>> orderingSpan = orderings[new System.Range(0, 3)];
            for (int i = 0; i < orderingSpan.Length; i++)
            {
                ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter> ordering = orderingSpan[i];
                QrPhotoReader.PatternCenter pivot = ordering.Item1;
                QrPhotoReader.PatternCenter armA = ordering.Item2;
                QrPhotoReader.PatternCenter armB = ordering.Item3;
                double sideA = QrPhotoReader.Distance(pivot, armA);
                double sideB = QrPhotoReader.Distance(pivot, armB);
                // Both arms must be at least 4 pixels long and differ by at most 25% of the
                // longer: arms of 100 and 80 give 0.2 and pass, 100 and 70 give 0.3 and fail.
                if (sideA >= 4.0 && sideB >= 4.0 && Math.Abs(sideA - sideB) / Math.Max(sideA, sideB) <= 0.25)
                {
                    double dxA = armA.CenterX() - pivot.CenterX();
                    double dyA = armA.CenterY() - pivot.CenterY();
                    double dxB = armB.CenterX() - pivot.CenterX();
                    double dyB = armB.CenterY() - pivot.CenterY();
                    // The normalized dot product is the cosine of the angle at the pivot; a bound
                    // of 0.3 accepts angles from about 72.5 to 107.5 degrees.
                    if (Math.Abs((dxA * dxB + dyA * dyB) / (sideA * sideB)) <= 0.3)
                    {
                        // With y pointing down, a positive cross product means arm A turns
                        // clockwise on screen to arm B, as right turns to down. With right (1, 0)
                        // and down (0, 1) the cross is 1, so A stays the right arm.
                        double cross = dxA * dyB - dyA * dxB;
                        QrPhotoReader.PatternCenter corner = pivot;
                        QrPhotoReader.PatternCenter right = ((cross < 0.0) ? armB : armA);
                        QrPhotoReader.PatternCenter down = ((cross < 0.0) ? armA : armB);
                        int minX = (int)Math.Min(corner.CenterX(), Math.Min(right.CenterX(), down.CenterX()));
                        int maxX = (int)Math.Max(corner.CenterX(), Math.Max(right.CenterX(), down.CenterX()));
                        int minY = (int)Math.Min(corner.CenterY(), Math.Min(right.CenterY(), down.CenterY()));
                        int maxY = (int)Math.Max(corner.CenterY(), Math.Max(right.CenterY(), down.CenterY()));
                        // The box around the three centres is padded by 35% of its width plus 10
                        // pixels, on both axes, and clamped to the image: a box 200 pixels wide
                        // gets a margin of 80.
                        int margin = (int)((double)(maxX - minX) * 0.35) + 10;
                        int left = Math.Max(0, minX - margin);
                        int rightEdge = Math.Min(width - 1, maxX + margin);
                        int top = Math.Max(0, minY - margin);
                        int bottom = Math.Min(height - 1, maxY + margin);
                        // Otsu runs only over that box, so lighting elsewhere in the photo does
                        // not shift the threshold.
                        int localThreshold = QrPhotoReader.ComputeOtsuThreshold(gray, left, top, rightEdge, bottom, width);
                        double spacing = (sideA + sideB) / 2.0;
                        // Module size is the mean of the three candidates' run measurements and,
                        // with the arm spacing, bounds the sizes tried.
                        double moduleSize = (corner.ModuleSize() + right.ModuleSize() + down.ModuleSize()) / 3.0;
                        System.ReadOnlySpan<int> offsets = QrPhotoReader.ThresholdOffsets;
                        for (int j = 0; j < offsets.Length; j++)
                        {
                            int offset = offsets[j];
                            int threshold = localThreshold + offset;
                            // A fresh predicate per offset. The centres are refined against it
                            // because a different threshold can move run edges.
                            System.Func<int, int, bool> isDark = QrPhotoReader.CreateThresholdPredicate(gray, width, height, threshold);
                            QrPhotoReader.PatternCenter refinedCorner = QrPhotoReader.RefineCenter(isDark, width, height, corner);
                            QrPhotoReader.PatternCenter refinedRight = QrPhotoReader.RefineCenter(isDark, width, height, right);
                            QrPhotoReader.PatternCenter refinedDown = QrPhotoReader.RefineCenter(isDark, width, height, down);
                            System.Runtime.CompilerServices.InlineArray2<System.ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>> variants = default(System.Runtime.CompilerServices.InlineArray2<System.ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>>);
                            variants[new System.Index(0)] = new System.ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>(refinedCorner, refinedRight, refinedDown);
                            // The unrefined centres are tried second, in case refinement under
                            // this threshold moved a centre off its pattern.
                            variants[new System.Index(1)] = new System.ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>(corner, right, down);
                            System.ReadOnlySpan<System.ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>> variantSpan = variants[new System.Range(0, 2)];
                            for (int k = 0; k < variantSpan.Length; k++)
                            {
                                ValueTuple<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter> variant = variantSpan[k];
                                QrPhotoReader.PatternCenter topLeft = variant.Item1;
                                QrPhotoReader.PatternCenter topRight = variant.Item2;
                                QrPhotoReader.PatternCenter bottomLeft = variant.Item3;
                                foreach (int size in QrPhotoReader.CandidateSizes(spacing, moduleSize))
                                {
                                    // Only sizes from 25 up are tried here, since the homography
                                    // needs the alignment pattern as its fourth point.
                                    if (size >= 25 && QrPhotoReader.TryDecodeWithAlignment(isDark, width, height, topLeft, topRight, bottomLeft, size, out text))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a perspective map from four grid points to the photo: the three finder centres
        /// and the alignment centre, searched near its affine guess. It samples every module centre
        /// through that map, first with single pixels and then with 3x3 majority votes, and returns
        /// the first matrix QrCodeReader.TryDecode accepts.
        /// </summary>
        private static bool TryDecodeWithAlignment(System.Func<int, int, bool> isDark, int width, int height, QrPhotoReader.PatternCenter topLeft, QrPhotoReader.PatternCenter topRight, QrPhotoReader.PatternCenter bottomLeft, int size, out string text)
        {
            text = null;
            // Finder centres sit at grid 3.5 and size - 3.5, so they are size - 7 modules apart;
            // dividing by that gives the pixel vector of one module along each edge. For size 25,
            // finders 180 pixels apart give 10 pixels per module.
            double span = (double)size - 7.0;
            double rightStepX = (topRight.CenterX() - topLeft.CenterX()) / span;
            double rightStepY = (topRight.CenterY() - topLeft.CenterY()) / span;
            double downStepX = (bottomLeft.CenterX() - topLeft.CenterX()) / span;
            double downStepY = (bottomLeft.CenterY() - topLeft.CenterY()) / span;
            double step = Math.Sqrt(rightStepX * rightStepX + rightStepY * rightStepY);
            // Sizes giving less than one pixel per module along the top edge are rejected before
            // the alignment search, whose window is measured in modules.
            if (step < 1.0)
            {
                return false;
            }
            double alignmentGrid = (double)size - 6.5;
            // The guess is measured from the top-left finder centre at 3.5, so it lands on grid
            // coordinate size - 6.5 on both axes. That is the same point given as the fourth
            // correspondence in gridX and gridY.
            double alignmentOffset = alignmentGrid - 3.5;
            double guessX = topLeft.CenterX() + alignmentOffset * rightStepX + alignmentOffset * downStepX;
            double guessY = topLeft.CenterY() + alignmentOffset * rightStepY + alignmentOffset * downStepY;
            double alignX;
            double alignY;
            // Without a full score the affine guess itself becomes the fourth point; it lies
            // exactly where the affine map puts it, so the homography reduces to that affine map
            // and this size is still tried.
            if (!QrPhotoReader.TryFindAlignmentCenter(isDark, guessX, guessY, step, out alignX, out alignY))
            {
                alignX = guessX;
                alignY = guessY;
            }
            double finderGrid = 3.5;
            // Grid coordinates of the four correspondences in module units: top-left, top-right,
            // bottom-left, alignment centre. They pair index by index with imageX and imageY, so
            // the orders must match.
            double[] gridX = new double[]
            {
                finderGrid,
                (double)size - 3.5,
                3.5,
                alignmentGrid
            };
            double[] gridY = new double[]
            {
                3.5,
                3.5,
                (double)size - 3.5,
                alignmentGrid
            };
            double[] imageX = new double[] { topLeft.CenterX(), topRight.CenterX(), bottomLeft.CenterX(), alignX };
            double[] imageY = new double[] { topLeft.CenterY(), topRight.CenterY(), bottomLeft.CenterY(), alignY };
            double[] homography;
            // Fails when the four points leave the linear system singular, for instance with three
            // of them in a line.
            if (!QrPhotoReader.TrySolveHomography(gridX, gridY, imageX, imageY, out homography))
            {
                return false;
            }
            System.ReadOnlySpan<double> radii = QrPhotoReader.SampleRadii;
            for (int i = 0; i < radii.Length; i++)
            {
                double radius = radii[i];
                bool[,] matrix = new bool[size, size];
                for (int j = 0; j < size; j++)
                {
                    for (int k = 0; k < size; k++)
                    {
                        double sourceX;
                        double sourceY;
                        // Module (j, k) is read at its centre (j + 0.5, k + 0.5); the first matrix
                        // index runs along the top edge, as in SampleGrid.
                        QrPhotoReader.ApplyHomography(homography, (double)j + 0.5, (double)k + 0.5, out sourceX, out sourceY);
                        // Radius 0 reads the rounded single pixel; otherwise a 3x3 vote spaced by
                        // the radius decides.
                        matrix[j, k] = ((radius < 0.1) ? isDark((int)Math.Round(sourceX), (int)Math.Round(sourceY)) : QrPhotoReader.IsMajorityDark(isDark, sourceX, sourceY, radius));
                    }
                }
                if (QrCodeReader.TryDecode(matrix, out text))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries every pixel offset within three modules of the guess and scores each point by
        /// three tests of the alignment shape: centre dark, all four points one module away light,
        /// all four points two modules away dark. The highest score wins, the first point in row
        /// order on ties, and only a full score of 3 counts as found. centerX and centerY hold the
        /// best point even on failure.
        /// </summary>
        private static bool TryFindAlignmentCenter(System.Func<int, int, bool> isDark, double guessX, double guessY, double moduleSize, out double centerX, out double centerY)
        {
            double bestScore = -1.0;
            centerX = guessX;
            centerY = guessY;
            // The window spans 6 modules plus one pixel: at 10 pixels per module that is 61 by 61
            // points, each costing up to nine predicate calls.
            for (double dy = -3.0 * moduleSize; dy <= 3.0 * moduleSize; dy += 1.0)
            {
                for (double dx = -3.0 * moduleSize; dx <= 3.0 * moduleSize; dx += 1.0)
                {
                    double x = guessX + dx;
                    double y = guessY + dy;
                    int ix = (int)Math.Round(x);
                    int iy = (int)Math.Round(y);
                    int score = (isDark(ix, iy) ? 1 : 0) + ((isDark((int)Math.Round(x + moduleSize), iy) || isDark((int)Math.Round(x - moduleSize), iy) || isDark(ix, (int)Math.Round(y + moduleSize)) || isDark(ix, (int)Math.Round(y - moduleSize))) ? 0 : 1) + ((isDark((int)Math.Round(x + 2.0 * moduleSize), iy) && isDark((int)Math.Round(x - 2.0 * moduleSize), iy) && isDark(ix, (int)Math.Round(y + 2.0 * moduleSize)) && isDark(ix, (int)Math.Round(y - 2.0 * moduleSize))) ? 1 : 0);
                    if ((double)score > bestScore)
                    {
                        bestScore = (double)score;
                        centerX = x;
                        centerY = y;
                    }
                }
            }
            // Below 3 no point passed all three tests, and the caller falls back to the guess.
            return bestScore >= 3.0;
        }

        /// <summary>
        /// Takes nine samples on a 3x3 lattice with spacing radius around (x, y), each rounded to a
        /// pixel.
        /// </summary>
        private static bool IsMajorityDark(System.Func<int, int, bool> isDark, double x, double y, double radius)
        {
            int darkCount = 0;
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    if (isDark((int)Math.Round(x + (double)j * radius), (int)Math.Round(y + (double)i * radius)))
                    {
                        darkCount++;
                    }
                }
            }
            // darkCount * 2 > 9 holds from five dark samples up.
            return darkCount * 2 > 9;
        }

        /// <summary>
        /// Wraps the buffer in a ThresholdImage so the returned delegate reads pixels on demand: a
        /// pixel is dark when its value is below threshold, and any point off the image reads as
        /// light.
        /// </summary>
        private static System.Func<int, int, bool> CreateThresholdPredicate(byte[] gray, int width, int height, int threshold)
        {
            QrPhotoReader.ThresholdImage image = new QrPhotoReader.ThresholdImage();
            image.Width = width;
            image.Height = height;
            image.Pixels = gray;
            image.Threshold = threshold;
            return image.IsDarkAt;
        }

        /// <summary>
        /// Same shape for a precomputed row-major bool map such as AdaptiveThreshold's output;
        /// points off the image read as light.
        /// </summary>
        private static System.Func<int, int, bool> CreateBitmapPredicate(bool[] cells, int width, int height)
        {
            QrPhotoReader.BoolBitmap bitmap = new QrPhotoReader.BoolBitmap();
            bitmap.Width = width;
            bitmap.Height = height;
            bitmap.Cells = cells;
            return bitmap.IsSet;
        }

        /// <summary>
        /// Otsu's method on the inclusive rectangle [left, right] x [top, bottom] of a buffer whose
        /// rows are stride bytes apart. It picks the level whose split into that level and below
        /// versus above maximises between-class variance, keeping the lowest level on ties. An
        /// empty rectangle, or one holding a single grey level, returns 128.
        /// </summary>
        private static int ComputeOtsuThreshold(byte[] gray, int left, int top, int right, int bottom, int stride)
        {
            // One bin per byte value, on the stack; each byte value indexes its own bin.
            System.Span<int> histogram = stackalloc int[256];
            long total = 0L;
            for (int i = top; i <= bottom; i++)
            {
                int rowStart = i * stride;
                for (int j = left; j <= right; j++)
                {
                    ref int bin = ref histogram[(int)gray[rowStart + j]];
                    bin++;
                    total += 1L;
                }
            }
            if (total == 0L)
            {
                return 128;
            }
            double sumAll = 0.0;
            for (int level = 0; level < 256; level++)
            {
                sumAll += (double)level * (double)histogram[level];
            }
            double sumBelow = 0.0;
            long countBelow = 0L;
            double bestVariance = 0.0;
            int bestThreshold = 128;
            for (int level = 0; level < 256; level++)
            {
                countBelow += histogram[level];
                // Levels below the first occupied one are skipped; once every pixel is below, no
                // split is left and the loop ends.
                if (countBelow != 0L)
                {
                    long countAbove = total - countBelow;
                    if (countAbove == 0L)
                    {
                        break;
                    }
                    sumBelow += (double)level * (double)histogram[level];
                    double meanBelow = sumBelow / (double)countBelow;
                    double meanAbove = (sumAll - sumBelow) / (double)countAbove;
                    // countBelow * countAbove * (mean difference)^2 is the between-class variance
                    // times the squared total, so it ranks levels in the same order without
                    // dividing.
                    double variance = (double)countBelow * (double)countAbove * (meanBelow - meanAbove) * (meanBelow - meanAbove);
                    if (variance > bestVariance)
                    {
                        bestVariance = variance;
                        bestThreshold = level;
                    }
                }
            }
            return bestThreshold;
        }

        /// <summary>
        /// Used by TryDecode for sizes from 25 up. Instead of one window search it gathers up to
        /// eight alignment candidates from run scans, nearest the affine guess first, and builds
        /// one homography per candidate. Sampling reads single rounded pixels only, and the first
        /// matrix that decodes wins.
        /// </summary>
        private static bool TryDecodeWithAlignmentSearch(System.Func<int, int, bool> isDark, int width, int height, QrPhotoReader.PatternCenter topLeft, QrPhotoReader.PatternCenter topRight, QrPhotoReader.PatternCenter bottomLeft, int size, double moduleSize, out string text)
        {
            text = null;
            double span = (double)size - 7.0;
            double rightStepX = (topRight.CenterX() - topLeft.CenterX()) / span;
            double rightStepY = (topRight.CenterY() - topLeft.CenterY()) / span;
            double downStepX = (bottomLeft.CenterX() - topLeft.CenterX()) / span;
            double downStepY = (bottomLeft.CenterY() - topLeft.CenterY()) / span;
            // The alignment centre's grid position, size - 6.5, minus the top-left finder centre
            // at 3.5, in modules along each edge.
            double alignmentOffset = (double)size - 6.5 - 3.5;
            double guessX = topLeft.CenterX() + alignmentOffset * rightStepX + alignmentOffset * downStepX;
            double guessY = topLeft.CenterY() + alignmentOffset * rightStepY + alignmentOffset * downStepY;
            double step = Math.Sqrt(rightStepX * rightStepX + rightStepY * rightStepY);
            double[] gridX = new double[]
            {
                3.5,
                (double)size - 3.5,
                3.5,
                (double)size - 6.5
            };
            double[] gridY = new double[]
            {
                3.5,
                3.5,
                (double)size - 3.5,
                (double)size - 6.5
            };
            // Candidates whose homography cannot be solved are skipped; with no candidates at all,
            // nothing is sampled and the method returns false.
            foreach (ValueTuple<double, double> candidate in QrPhotoReader.FindAlignmentCandidates(isDark, width, height, guessX, guessY, step))
            {
                double alignX = candidate.Item1;
                double alignY = candidate.Item2;
                double[] imageX = new double[] { topLeft.CenterX(), topRight.CenterX(), bottomLeft.CenterX(), alignX };
                double[] imageY = new double[] { topLeft.CenterY(), topRight.CenterY(), bottomLeft.CenterY(), alignY };
                double[] homography;
                if (QrPhotoReader.TrySolveHomography(gridX, gridY, imageX, imageY, out homography))
                {
                    bool[,] matrix = new bool[size, size];
                    for (int i = 0; i < size; i++)
                    {
                        for (int j = 0; j < size; j++)
                        {
                            double sourceX;
                            double sourceY;
                            QrPhotoReader.ApplyHomography(homography, (double)i + 0.5, (double)j + 0.5, out sourceX, out sourceY);
                            matrix[i, j] = isDark((int)Math.Round(sourceX), (int)Math.Round(sourceY));
                        }
                    }
                    if (QrCodeReader.TryDecode(matrix, out text))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the finder stage of TryDecode and returns the affine-sampled matrix for one
        /// estimated size, without decoding. Returns false when three finders are not found or the
        /// estimate falls outside 21 to 177.
        /// </summary>
        public static bool TrySampleMatrix(byte[] gray, int width, int height, out bool[,] matrix)
        {
            matrix = null;
            QrPhotoReader.PatternCenter topLeft;
            QrPhotoReader.PatternCenter topRight;
            QrPhotoReader.PatternCenter bottomLeft;
            System.Func<int, int, bool> isDark;
            double moduleSize;
            if (!QrPhotoReader.TryLocateFinderPatterns(gray, width, height, out topLeft, out topRight, out bottomLeft, out isDark, out moduleSize))
            {
                return false;
            }
            double spacing = (QrPhotoReader.Distance(topLeft, topRight) + QrPhotoReader.Distance(topLeft, bottomLeft)) / 2.0;
            // The estimate spacing / moduleSize + 7 is snapped to the nearest 21 + 4k: spacing 180
            // and module 10 give 25 exactly. Math.Round rounds halves to even, so an estimate of
            // 23 becomes 21 and one of 27 becomes 29.
            int size = (int)Math.Round(((spacing / moduleSize + 7.0 - 21.0) / 4.0)) * 4 + 21;
            if (size < 21 || size > 177)
            {
                return false;
            }
            matrix = QrPhotoReader.SampleGrid(isDark, topLeft, topRight, bottomLeft, size);
            return true;
        }

        /// <summary>
        /// Locates three finder patterns and orders them. It first thresholds at the midpoint of
        /// the darkest and brightest pixel and switches to the adaptive map when that finds fewer
        /// than three. The three candidates with the most votes are re-centred with RefineCenter,
        /// ordered by TryOrderPatterns, and returned with the predicate that found them and their
        /// mean module size.
        /// </summary>
        private static bool TryLocateFinderPatterns(byte[] gray, int width, int height, out QrPhotoReader.PatternCenter topLeft, out QrPhotoReader.PatternCenter topRight, out QrPhotoReader.PatternCenter bottomLeft, out System.Func<int, int, bool> isDark, out double moduleSize)
        {
            QrPhotoReader.ThresholdSampler sampler = new QrPhotoReader.ThresholdSampler();
            sampler.SourceWidth = width;
            sampler.SourceHeight = height;
            // Every out parameter gets a value before any check; NeverDark reads every point as
            // light.
            topLeft = default(QrPhotoReader.PatternCenter);
            topRight = default(QrPhotoReader.PatternCenter);
            bottomLeft = default(QrPhotoReader.PatternCenter);
            isDark = QrPhotoReader.DelegateCache.NeverDark ?? (QrPhotoReader.DelegateCache.NeverDark = new System.Func<int, int, bool>(QrPhotoReader.DelegateCache.Instance.IsNeverDark));
            moduleSize = 0.0;
            if (gray == null || sampler.SourceWidth <= 0 || sampler.SourceHeight <= 0 || gray.Length < sampler.SourceWidth * sampler.SourceHeight)
            {
                return false;
            }
            byte min = byte.MaxValue;
            byte max = 0;
            for (int i = 0; i < sampler.SourceWidth * sampler.SourceHeight; i++)
            {
                min = Math.Min(min, gray[i]);
                max = Math.Max(max, gray[i]);
            }
            // Fewer than 32 grey levels between the darkest and brightest pixel is rejected as too
            // flat.
            if ((int)(max - min) < 32)
            {
                return false;
            }
            // Mid-range threshold: min 20 and max 220 give a cut at 120, and pixels below it are
            // dark.
            sampler.Threshold = (int)(min + max) / 2;
            sampler.Pixels = gray;
            sampler.Width = sampler.SourceWidth;
            sampler.Height = sampler.SourceHeight;
            isDark = new System.Func<int, int, bool>(sampler.IsDark);
            System.Collections.Generic.List<QrPhotoReader.PatternCenter> list = QrPhotoReader.FindFinderPatterns(isDark, sampler.SourceWidth, sampler.SourceHeight);
            if (list.Count < 3)
            {
                QrPhotoReader.BinarizedMap map = new QrPhotoReader.BinarizedMap();
                map.Source = sampler;
                map.Cells = QrPhotoReader.AdaptiveThreshold(map.Source.Pixels, map.Source.Width, map.Source.Height);
                isDark = new System.Func<int, int, bool>(map.IsDarkCell);
                list = QrPhotoReader.FindFinderPatterns(isDark, map.Source.SourceWidth, map.Source.SourceHeight);
            }
            // MapToSource calls RefineCenter through Sampler, so Sampler must hold the final
            // predicate before the Select below runs. Setting it after the fallback makes
            // refinement use the same binarization that found the patterns.
            sampler.Sampler = isDark;
            if (list.Count < 3)
            {
                return false;
            }
            // Highest hit count first. Only the top three go on, so a false candidate with more
            // votes than a real finder displaces it.
            list.Sort(QrPhotoReader.DelegateCache.CountDescendingComparer ?? (QrPhotoReader.DelegateCache.CountDescendingComparer = new System.Comparison<QrPhotoReader.PatternCenter>(QrPhotoReader.DelegateCache.Instance.CompareByCountDesc)));
            // ToList forces the refinement now, while Sampler is set.
            list = Enumerable.ToList<QrPhotoReader.PatternCenter>(Enumerable.Select<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>(Enumerable.Take<QrPhotoReader.PatternCenter>(list, 3), new System.Func<QrPhotoReader.PatternCenter, QrPhotoReader.PatternCenter>(sampler.MapToSource)));
            if (!QrPhotoReader.TryOrderPatterns(list, out topLeft, out topRight, out bottomLeft))
            {
                return false;
            }
            // Refinement keeps each pattern's module size from detection; a non-positive mean
            // fails the call.
            moduleSize = (topLeft.ModuleSize() + topRight.ModuleSize() + bottomLeft.ModuleSize()) / 3.0;
            return moduleSize > 0.0;
        }

        /// <summary>
        /// Sauvola-style local threshold. Integral images of values and squared values give each
        /// pixel the mean and standard deviation of a square window around it in constant time. A
        /// pixel is dark when it is below mean * (1 + 0.15 * (deviation / 128 - 1)). Returns a
        /// row-major map, true for dark.
        /// </summary>
        private static bool[] AdaptiveThreshold(byte[] gray, int width, int height)
        {
            // Both tables are (width + 1) by (height + 1) with a zero first row and column, so
            // rectangle sums need no edge cases; entry (x + 1, y + 1) holds the total over pixels
            // 0..x by 0..y.
            long[] sums = new long[(width + 1) * (height + 1)];
            long[] squares = new long[(width + 1) * (height + 1)];
            int stride = width + 1;
            for (int y = 0; y < height; y++)
            {
                long rowSum = 0L;
                long rowSquares = 0L;
                for (int x = 0; x < width; x++)
                {
                    long value = (long)gray[y * width + x];
                    rowSum += value;
                    rowSquares += value * value;
                    sums[(y + 1) * stride + x + 1] = sums[y * stride + x + 1] + rowSum;
                    squares[(y + 1) * stride + x + 1] = squares[y * stride + x + 1] + rowSquares;
                }
            }
            // A twelfth of the shorter side, forced odd by | 1 and clamped to 21..81 pixels: a 640
            // by 480 image gives 40 | 1 = 41, so the radius is 20.
            int windowSize = Math.Clamp(Math.Min(width, height) / 12 | 1, 21, 81);
            int radius = windowSize / 2;
            bool[] dark = new bool[width * height];
            for (int y = 0; y < height; y++)
            {
                // Near the border the window is clipped to the image and its area shrinks with it,
                // so the mean stays a true mean.
                int top = Math.Max(0, y - radius);
                int bottom = Math.Min(height - 1, y + radius);
                for (int x = 0; x < width; x++)
                {
                    int left = Math.Max(0, x - radius);
                    int right = Math.Min(width - 1, x + radius);
                    long area = (long)(bottom - top + 1) * (long)(right - left + 1);
                    // Inclusion-exclusion over the four integral corners gives the window total.
                    long sum = sums[(bottom + 1) * stride + right + 1] - sums[top * stride + right + 1] - sums[(bottom + 1) * stride + left] + sums[top * stride + left];
                    long sumSquares = squares[(bottom + 1) * stride + right + 1] - squares[top * stride + right + 1] - squares[(bottom + 1) * stride + left] + squares[top * stride + left];
                    double mean = (double)sum / (double)area;
                    double variance = (double)sumSquares / (double)area - mean * mean;
                    double deviation = ((variance > 0.0) ? Math.Sqrt(variance) : 0.0);
                    // Mean 150 and deviation 64 give 150 * (1 + 0.15 * (0.5 - 1)) = 138.75. A flat
                    // region with deviation near 0 gets 0.85 of its mean, so small dips stay
                    // light.
                    double threshold = mean * (1.0 + 0.15 * (deviation / 128.0 - 1.0));
                    dark[y * width + x] = (double)gray[y * width + x] < threshold;
                }
            }
            return dark;
        }

        /// <summary>
        /// Lazily yields the sizes 21 + 4k up to 177 that fall in a window around the measured
        /// grid. The lower bound spacing / moduleSize + 5 trusts the module size; the upper bound
        /// lets the module be 30% smaller and adds 9. Spacing 180 and module 10 give 23 to about
        /// 34.7, so 25, 29 and 33.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<int> CandidateSizes(double spacing, double moduleSize)
        {
            double lower = spacing / moduleSize + 7.0 - 2.0;
            double upper = spacing / (0.7 * moduleSize) + 7.0 + 2.0;
            for (int size = 21; size <= 177; size += 4)
            {
                if ((double)size >= lower && (double)size <= upper)
                {
                    yield return size;
                }
            }
        }

        /// <summary>
        /// Affine sampling: the top-left finder centre is grid point 3.5, and the per-module
        /// vectors come from the other two centres. Module (i, j) is read at the pixel nearest its
        /// centre, with i running toward top-right and j toward bottom-left; points off the image
        /// read as light through the predicates built here.
        /// </summary>
        private static bool[,] SampleGrid(System.Func<int, int, bool> isDark, QrPhotoReader.PatternCenter topLeft, QrPhotoReader.PatternCenter topRight, QrPhotoReader.PatternCenter bottomLeft, int size)
        {
            double span = (double)size - 7.0;
            double rightStepX = (topRight.CenterX() - topLeft.CenterX()) / span;
            double rightStepY = (topRight.CenterY() - topLeft.CenterY()) / span;
            double downStepX = (bottomLeft.CenterX() - topLeft.CenterX()) / span;
            double downStepY = (bottomLeft.CenterY() - topLeft.CenterY()) / span;
            bool[,] matrix = new bool[size, size];
            for (int i = 0; i < size; i++)
            {
                for (int j = 0; j < size; j++)
                {
                    // Offsets are measured from the finder centre: module centre i + 0.5 minus 3.5
                    // is i - 3.
                    double offsetI = (double)i - 3.0;
                    double offsetJ = (double)j - 3.0;
                    int x = (int)Math.Round(topLeft.CenterX() + offsetI * rightStepX + offsetJ * downStepX);
                    int y = (int)Math.Round(topLeft.CenterY() + offsetI * rightStepY + offsetJ * downStepY);
                    matrix[i, j] = isDark(x, y);
                }
            }
            return matrix;
        }

        /// <summary>
        /// Looks for alignment centres in a box reaching 14 modules on each side of the guess. Each
        /// row is split into runs; a dark run about one module long with light neighbours is tested
        /// against the 5x5 template and, at 20 or more matches, merged with nearby hits. Centres
        /// hit at least twice are returned nearest the guess first, at most eight.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<ValueTuple<double, double>> FindAlignmentCandidates(System.Func<int, int, bool> isDark, int width, int height, double centerX, double centerY, double moduleSize)
        {
            QrPhotoReader.CenterDistance distance = new QrPhotoReader.CenterDistance();
            distance.CenterX = centerX;
            distance.CenterY = centerY;
            // At 10 pixels per module the box is up to 281 pixels square before clamping to the
            // image.
            int reach = (int)Math.Ceiling(moduleSize * 14.0);
            int left = Math.Max(0, (int)distance.CenterX - reach);
            int right = Math.Min(width - 1, (int)distance.CenterX + reach);
            int top = Math.Max(0, (int)distance.CenterY - reach);
            int bottom = Math.Min(height - 1, (int)distance.CenterY + reach);
            System.Collections.Generic.List<QrPhotoReader.PatternCenter> list = new System.Collections.Generic.List<QrPhotoReader.PatternCenter>();
            for (int y = top; y <= bottom; y++)
            {
                System.Collections.Generic.List<ValueTuple<bool, int, int>> runs = new System.Collections.Generic.List<ValueTuple<bool, int, int>>();
                // Runs are (dark, start, length); stepping to right + 1 closes the last run at the
                // box edge.
                bool runDark = isDark(left, y);
                int runStart = left;
                for (int x = left + 1; x <= right + 1; x++)
                {
                    bool pixelDark = x <= right && isDark(x, y);
                    if (x > right || pixelDark != runDark)
                    {
                        runs.Add(new ValueTuple<bool, int, int>(runDark, runStart, x - runStart));
                        runDark = pixelDark;
                        runStart = x;
                    }
                }
                for (int k = 1; k + 1 < runs.Count; k++)
                {
                    if (!runs[k - 1].Item1 && runs[k].Item1 && !runs[k + 1].Item1)
                    {
                        int runLength = runs[k].Item3;
                        // The dark run must lie within 80% of the module size either way, and each
                        // light neighbour must be at least 40% of it: with a module of 10, runs of
                        // 2 to 18 pixels pass.
                        if (runLength >= 1 && Math.Abs((double)runLength - moduleSize) <= moduleSize * 0.8 && (double)runs[k - 1].Item3 >= (double)runLength * 0.4 && (double)runs[k + 1].Item3 >= (double)runLength * 0.4)
                        {
                            double candidateX = (double)runs[k].Item2 + (double)runLength / 2.0;
                            // The measured run length serves as the template spacing; 20 of 25
                            // samples must match.
                            if (QrPhotoReader.ScoreAlignmentPattern(isDark, candidateX, (double)y, (double)runLength) >= 20)
                            {
                                // Hits within 0.7 modules on both axes are averaged into one
                                // entry.
                                QrPhotoReader.MergeAlignmentCandidate(list, candidateX, (double)y, (double)runLength, moduleSize * 0.7);
                            }
                        }
                    }
                }
            }
            // Single hits are dropped, the rest sorted by squared distance to the guess and cut to
            // eight, then reduced to (x, y) pairs. The query is deferred, but the list it reads is
            // already complete.
            return Enumerable.Select<QrPhotoReader.PatternCenter, ValueTuple<double, double>>(Enumerable.Take<QrPhotoReader.PatternCenter>(Enumerable.OrderBy<QrPhotoReader.PatternCenter, double>(Enumerable.Where<QrPhotoReader.PatternCenter>(list, QrPhotoReader.DelegateCache.HasTwoVotesPredicate ?? (QrPhotoReader.DelegateCache.HasTwoVotesPredicate = new System.Func<QrPhotoReader.PatternCenter, bool>(QrPhotoReader.DelegateCache.Instance.HasTwoVotes))), new System.Func<QrPhotoReader.PatternCenter, double>(distance.SquaredDistance)), 8), QrPhotoReader.DelegateCache.PositionSelector ?? (QrPhotoReader.DelegateCache.PositionSelector = new System.Func<QrPhotoReader.PatternCenter, ValueTuple<double, double>>(QrPhotoReader.DelegateCache.Instance.ToPositionTuple)));
        }

        /// <summary>
        /// Folds a hit into the first entry within tolerance on both axes as a running mean
        /// weighted by hit count, or adds a new entry with one hit. An entry at (10, 10) with one
        /// hit and a new hit at (12, 10) become (11, 10) with two. The entry is replaced because
        /// PatternCenter is a struct stored by value.
        /// </summary>
        private static void MergeAlignmentCandidate(System.Collections.Generic.List<QrPhotoReader.PatternCenter> list, double x, double y, double size, double tolerance)
        {
            for (int i = 0; i < list.Count; i++)
            {
                QrPhotoReader.PatternCenter existing = list[i];
                if (Math.Abs(existing.CenterX() - x) <= tolerance && Math.Abs(existing.CenterY() - y) <= tolerance)
                {
                    int count = existing.HitCount() + 1;
                    list[i] = new QrPhotoReader.PatternCenter((existing.CenterX() * (double)existing.HitCount() + x) / (double)count, (existing.CenterY() * (double)existing.HitCount() + y) / (double)count, (existing.ModuleSize() * (double)existing.HitCount() + size) / (double)count, count);
                    return;
                }
            }
            list.Add(new QrPhotoReader.PatternCenter(x, y, size, 1));
        }

        /// <summary>
        /// Counts how many of 25 samples, one module apart on a 5x5 lattice centred at (x, y),
        /// agree with AlignmentPattern; a perfect match scores 25.
        /// </summary>
        private static int ScoreAlignmentPattern(System.Func<int, int, bool> isDark, double x, double y, double moduleSize)
        {
            int matches = 0;
            for (int i = -2; i <= 2; i++)
            {
                for (int j = -2; j <= 2; j++)
                {
                    int sampleX = (int)Math.Round(x + (double)j * moduleSize);
                    int sampleY = (int)Math.Round(y + (double)i * moduleSize);
                    bool expectedDark = QrPhotoReader.AlignmentPattern[i + 2, j + 2] == 1;
                    if (isDark(sampleX, sampleY) == expectedDark)
                    {
                        matches++;
                    }
                }
            }
            return matches;
        }

        /// <summary>
        /// Solves for the eight coefficients of the projective map taking each source point to its
        /// target, with the ninth fixed at 1. Each correspondence gives two linear rows, eight in
        /// all, solved by Gauss-Jordan elimination with partial pivoting. Returns false when a
        /// pivot falls below 1e-9, leaving coefficients all zero.
        /// </summary>
        private static bool TrySolveHomography(double[] sourceX, double[] sourceY, double[] targetX, double[] targetY, out double[] coefficients)
        {
            coefficients = new double[8];
            double[,] system = new double[8, 9];
            for (int i = 0; i < 4; i++)
            {
                double x = sourceX[i];
                double y = sourceY[i];
                double u = targetX[i];
                double v = targetY[i];
                // From u = (h0 x + h1 y + h2) / (h6 x + h7 y + 1), multiplying out gives h0 x + h1
                // y + h2 - h6 u x - h7 u y = u; the v row is the same with h3 to h5. Column 8
                // holds the right-hand side.
                system[2 * i, 0] = x;
                system[2 * i, 1] = y;
                system[2 * i, 2] = 1.0;
                system[2 * i, 6] = -u * x;
                system[2 * i, 7] = -u * y;
                system[2 * i, 8] = u;
                system[2 * i + 1, 3] = x;
                system[2 * i + 1, 4] = y;
                system[2 * i + 1, 5] = 1.0;
                system[2 * i + 1, 6] = -v * x;
                system[2 * i + 1, 7] = -v * y;
                system[2 * i + 1, 8] = v;
            }
            for (int column = 0; column < 8; column++)
            {
                // Partial pivoting: the row with the largest entry in this column, among those not
                // yet used, is swapped up.
                int pivot = column;
                for (int row = column + 1; row < 8; row++)
                {
                    if (Math.Abs(system[row, column]) > Math.Abs(system[pivot, column]))
                    {
                        pivot = row;
                    }
                }
                if (Math.Abs(system[pivot, column]) < 1E-09)
                {
                    return false;
                }
                for (int k = 0; k < 9; k++)
                {
                    double swap = system[column, k];
                    system[column, k] = system[pivot, k];
                    system[pivot, k] = swap;
                }
                // Every other row, above and below, is cleared in this column, so the left side
                // ends diagonal; starting at k = column suffices because the pivot row's earlier
                // columns are already zero.
                for (int row = 0; row < 8; row++)
                {
                    if (row != column)
                    {
                        double factor = system[row, column] / system[column, column];
                        for (int k = column; k < 9; k++)
                        {
                            ref double cell = ref system[row, k];
                            cell -= factor * system[column, k];
                        }
                    }
                }
            }
            for (int i = 0; i < 8; i++)
            {
                // With a diagonal left side, each unknown is its right-hand side over its diagonal
                // entry.
                coefficients[i] = system[i, 8] / system[i, i];
            }
            return true;
        }

        /// <summary>
        /// Maps (x, y) through the coefficients from TrySolveHomography; here grid coordinates in
        /// modules go to pixel coordinates.
        /// </summary>
        private static void ApplyHomography(double[] coefficients, double x, double y, out double mappedX, out double mappedY)
        {
            double denominator = coefficients[6] * x + coefficients[7] * y + 1.0;
            mappedX = (coefficients[0] * x + coefficients[1] * y + coefficients[2]) / denominator;
            mappedY = (coefficients[3] * x + coefficients[4] * y + coefficients[5]) / denominator;
        }

        /// <summary>
        /// Scans every row for the 1:1:3:1:1 dark-light-dark-light-dark run sequence of a finder
        /// pattern, confirms each hit with a vertical check through the centre column, and merges
        /// confirmed hits into vote-counted centres. The module size comes from the row runs, the
        /// vertical centre from the column.
        /// </summary>
        private static System.Collections.Generic.List<QrPhotoReader.PatternCenter> FindFinderPatterns(System.Func<int, int, bool> isDark, int width, int height)
        {
            System.Collections.Generic.List<QrPhotoReader.PatternCenter> list = new System.Collections.Generic.List<QrPhotoReader.PatternCenter>();
            for (int y = 0; y < height; y++)
            {
                System.Collections.Generic.List<ValueTuple<bool, int, int>> runs = new System.Collections.Generic.List<ValueTuple<bool, int, int>>();
                // Same run encoding as in FindAlignmentCandidates, over the full row; x = width
                // closes the last run.
                bool runDark = isDark(0, y);
                int runStart = 0;
                for (int x = 1; x <= width; x++)
                {
                    bool pixelDark = x < width && isDark(x, y);
                    if (x == width || pixelDark != runDark)
                    {
                        runs.Add(new ValueTuple<bool, int, int>(runDark, runStart, x - runStart));
                        runDark = pixelDark;
                        runStart = x;
                    }
                }
                for (int k = 0; k + 4 < runs.Count; k++)
                {
                    double moduleSize;
                    // Runs alternate in colour, so the colour test fixes the window on a dark run;
                    // every start position is tried.
                    if (runs[k].Item1 && !runs[k + 1].Item1 && runs[k + 2].Item1 && !runs[k + 3].Item1 && runs[k + 4].Item1 && QrPhotoReader.IsFinderRatio(new int[]
                    {
                        runs[k].Item3,
                        runs[k + 1].Item3,
                        runs[k + 2].Item3,
                        runs[k + 3].Item3,
                        runs[k + 4].Item3
                    }, out moduleSize))
                    {
                        // Horizontal centre of the middle dark run, truncated to a column for the
                        // vertical check.
                        double centerX = (double)runs[k + 2].Item2 + (double)runs[k + 2].Item3 / 2.0;
                        double centerY;
                        if (QrPhotoReader.CrossCheckVertical(isDark, (int)centerX, y, moduleSize, height, out centerY))
                        {
                            QrPhotoReader.MergeFinderCandidate(list, centerX, centerY, moduleSize);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Walks the column from a dark pixel: the centre dark run, then one light and one dark run
        /// on each side. It accepts when those five runs fit the finder ratio and the centre run is
        /// near three horizontal modules, and then sets centerY to the middle of the centre run.
        /// </summary>
        private static bool CrossCheckVertical(System.Func<int, int, bool> isDark, int x, int y, double moduleSize, int height, out double centerY)
        {
            centerY = (double)y;
            if (!isDark(x, y))
            {
                return false;
            }
            int top = y;
            while (top > 0 && isDark(x, top - 1))
            {
                top--;
            }
            int bottom = y;
            while (bottom < height - 1 && isDark(x, bottom + 1))
            {
                bottom++;
            }
            int centerRun = bottom - top + 1;
            int lightAbove = 0;
            int darkAbove = 0;
            int lightBelow = 0;
            int darkBelow = 0;
            // Each outer count stops at the first colour change or at the image edge; an outer
            // dark run cut by the edge counts only up to it.
            int position = top - 1;
            for (; position >= 0 && !isDark(x, position); position--)
            {
                lightAbove++;
            }
            for (; position >= 0 && isDark(x, position); position--)
            {
                darkAbove++;
            }
            position = bottom + 1;
            for (; position < height && !isDark(x, position); position++)
            {
                lightBelow++;
            }
            for (; position < height && isDark(x, position); position++)
            {
                darkBelow++;
            }
            // A missing ring on either side, as at the image border, rejects the hit.
            if (lightAbove == 0 || darkAbove == 0 || lightBelow == 0 || darkBelow == 0)
            {
                return false;
            }
            double runModuleSize;
            if (!QrPhotoReader.IsFinderRatio(new int[] { darkAbove, lightAbove, centerRun, lightBelow, darkBelow }, out runModuleSize))
            {
                return false;
            }
            centerY = ((double)top + (double)bottom) / 2.0;
            double tolerance = moduleSize * 2.0;
            // The centre run must be within 6 modules of 3 modules: with a horizontal module of 4,
            // runs shorter than 36 pixels pass.
            return Math.Abs((double)centerRun - 3.0 * moduleSize) < 3.0 * tolerance;
        }

        /// <summary>
        /// Tests five run lengths against 1:1:3:1:1. The unit is the total over 7; each outer run
        /// must be within half a unit of one unit and the centre within 1.5 units of three. Runs 4,
        /// 4, 12, 4, 4 give unit 4 and pass; five runs of 4 fail, the centre being 4.57 from 8.57
        /// against 4.29 allowed. Under 7 pixels in all is rejected, and moduleSize holds the unit
        /// even when the test fails.
        /// </summary>
        private static bool IsFinderRatio(int[] runs, out double moduleSize)
        {
            moduleSize = 0.0;
            int total = runs[0] + runs[1] + runs[2] + runs[3] + runs[4];
            if (total < 7)
            {
                return false;
            }
            double unit = (double)total / 7.0;
            double tolerance = unit / 2.0;
            moduleSize = unit;
            return Math.Abs(unit - (double)runs[0]) < tolerance && Math.Abs(unit - (double)runs[1]) < tolerance && Math.Abs(3.0 * unit - (double)runs[2]) < 3.0 * tolerance && Math.Abs(unit - (double)runs[3]) < tolerance && Math.Abs(unit - (double)runs[4]) < tolerance;
        }

        /// <summary>
        /// Adds a confirmed hit to the first entry within two of the new hit's modules on both
        /// axes, as a hit-weighted running mean of position and module size; otherwise it starts an
        /// entry with one vote.
        /// </summary>
        private static void MergeFinderCandidate(System.Collections.Generic.List<QrPhotoReader.PatternCenter> list, double x, double y, double moduleSize)
        {
            for (int i = 0; i < list.Count; i++)
            {
                QrPhotoReader.PatternCenter existing = list[i];
                if (Math.Abs(existing.CenterX() - x) <= moduleSize * 2.0 && Math.Abs(existing.CenterY() - y) <= moduleSize * 2.0)
                {
                    int count = existing.HitCount() + 1;
                    list[i] = new QrPhotoReader.PatternCenter((existing.CenterX() * (double)existing.HitCount() + x) / (double)count, (existing.CenterY() * (double)existing.HitCount() + y) / (double)count, (existing.ModuleSize() * (double)existing.HitCount() + moduleSize) / (double)count, count);
                    return;
                }
            }
            list.Add(new QrPhotoReader.PatternCenter(x, y, moduleSize, 1));
        }

        /// <summary>
        /// Takes the top-left finder as the one opposite the longest side, the right angle of the
        /// triangle. The cross product of its two arms then picks top-right: with y down, finders
        /// at (0, 0), (10, 0) and (0, 10) give 10 * 10 - 0 * 0 = 100, so (10, 0) is top-right. Only
        /// the first three list entries are used.
        /// </summary>
        private static bool TryOrderPatterns(System.Collections.Generic.List<QrPhotoReader.PatternCenter> patterns, out QrPhotoReader.PatternCenter topLeft, out QrPhotoReader.PatternCenter topRight, out QrPhotoReader.PatternCenter bottomLeft)
        {
            topLeft = default(QrPhotoReader.PatternCenter);
            topRight = default(QrPhotoReader.PatternCenter);
            bottomLeft = default(QrPhotoReader.PatternCenter);
            if (patterns.Count < 3)
            {
                return false;
            }
            double distance01 = QrPhotoReader.Distance(patterns[0], patterns[1]);
            double distance02 = QrPhotoReader.Distance(patterns[0], patterns[2]);
            double distance12 = QrPhotoReader.Distance(patterns[1], patterns[2]);
            int cornerIndex;
            int firstIndex;
            int secondIndex;
            // Ties go to the earlier branch.
            if (distance12 >= distance01 && distance12 >= distance02)
            {
                cornerIndex = 0;
                firstIndex = 1;
                secondIndex = 2;
            }
            else if (distance02 >= distance01 && distance02 >= distance12)
            {
                cornerIndex = 1;
                firstIndex = 0;
                secondIndex = 2;
            }
            else
            {
                cornerIndex = 2;
                firstIndex = 0;
                secondIndex = 1;
            }
            topLeft = patterns[cornerIndex];
            if ((patterns[firstIndex].CenterX() - topLeft.CenterX()) * (patterns[secondIndex].CenterY() - topLeft.CenterY()) - (patterns[firstIndex].CenterY() - topLeft.CenterY()) * (patterns[secondIndex].CenterX() - topLeft.CenterX()) > 0.0)
            {
                topRight = patterns[firstIndex];
                bottomLeft = patterns[secondIndex];
            }
            else
            {
                topRight = patterns[secondIndex];
                bottomLeft = patterns[firstIndex];
            }
            return true;
        }

        /// <summary>
        /// Re-centres a pattern by measuring the horizontal extent through (x, y), then the
        /// vertical extent through the new x, for four rounds, moving to the midpoint each time. A
        /// failed measurement leaves that coordinate unchanged; module size and hit count are kept.
        /// </summary>
        private static QrPhotoReader.PatternCenter RefineCenter(System.Func<int, int, bool> isDark, int width, int height, QrPhotoReader.PatternCenter center)
        {
            double x = center.CenterX();
            double y = center.CenterY();
            for (int i = 0; i < 4; i++)
            {
                double start;
                double end;
                if (QrPhotoReader.TryMeasureRun(isDark, (int)Math.Round(x), (int)Math.Round(y), width, height, true, out start, out end))
                {
                    x = (start + end) / 2.0;
                }
                if (QrPhotoReader.TryMeasureRun(isDark, (int)Math.Round(x), (int)Math.Round(y), width, height, false, out start, out end))
                {
                    y = (start + end) / 2.0;
                }
            }
            return new QrPhotoReader.PatternCenter(x, y, center.ModuleSize(), center.HitCount());
        }

        /// <summary>
        /// Measures the span that ScanEdge walks in both directions along one row or column through
        /// (x, y). Returns false when the start pixel is off the image or light.
        /// </summary>
        private static bool TryMeasureRun(System.Func<int, int, bool> isDark, int x, int y, int width, int height, bool horizontal, out double start, out double end)
        {
            QrPhotoReader.ScanState state = default(QrPhotoReader.ScanState);
            state.Horizontal = horizontal;
            state.Predicate = isDark;
            state.FixedCoordinate = y;
            state.StartX = x;
            start = 0.0;
            end = 0.0;
            // The uint casts fold the negative check into the upper bound: -1 becomes a large
            // value and fails the comparison.
            if ((uint)state.StartX >= (uint)width || (uint)state.FixedCoordinate >= (uint)height || !state.Predicate(state.StartX, state.FixedCoordinate))
            {
                return false;
            }
            // Limit and Cursor follow the scan axis: width and x when horizontal, height and y
            // otherwise.
            state.Limit = (state.Horizontal ? width : height);
            state.Cursor = (state.Horizontal ? state.StartX : state.FixedCoordinate);
            // ScanEdge does not move Cursor, so both directions start from the same pixel.
            start = QrPhotoReader.ScanEdge(-1, ref state);
            end = QrPhotoReader.ScanEdge(1, ref state);
            return end > start;
        }

        private static double Distance(QrPhotoReader.PatternCenter first, QrPhotoReader.PatternCenter second)
        {
            double dx = first.CenterX() - second.CenterX();
            double dy = first.CenterY() - second.CenterY();
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// The 5x5 alignment pattern, 1 for dark: an outer dark ring, a light ring and a dark
        /// centre, indexed by row then column.
        /// </summary>
        private static readonly int[,] AlignmentPattern = new int[,]
        {
            { 1, 1, 1, 1, 1 },
            { 1, 0, 0, 0, 1 },
            { 1, 0, 1, 0, 1 },
            { 1, 0, 0, 0, 1 },
            { 1, 1, 1, 1, 1 }
        };

        /// <summary>
        /// Arguments for one run measurement, passed by ref to ScanEdge and IsDarkAlong.
        /// FixedCoordinate is the row in horizontal scans; StartX is the column in vertical ones.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ScanState
        {
            public bool Horizontal;
            public System.Func<int, int, bool> Predicate;
            public int FixedCoordinate;
            public int StartX;
            public int Cursor;
            public int Limit;
        }

        /// <summary>
        /// Reads the pixel at position along the scan axis, holding the other coordinate fixed.
        /// </summary>
        private static bool IsDarkAlong(int position, ref QrPhotoReader.ScanState state)
        {
            if (!state.Horizontal)
            {
                return state.Predicate(state.StartX, position);
            }
            return state.Predicate(position, state.FixedCoordinate);
        }

        /// <summary>
        /// From Cursor, steps through the current dark run, the next light run and the next dark
        /// run, stopping before the first pixel that breaks the last run or at the image edge.
        /// Started in a finder's centre block, it stops on the last pixel of the outer dark ring,
        /// so start and end bracket the whole pattern.
        /// </summary>
        private static int ScanEdge(int direction, ref QrPhotoReader.ScanState state)
        {
            int position = state.Cursor;
            while (position + direction >= 0 && position + direction < state.Limit && QrPhotoReader.IsDarkAlong(position + direction, ref state))
            {
                position += direction;
            }
            while (position + direction >= 0 && position + direction < state.Limit && !QrPhotoReader.IsDarkAlong(position + direction, ref state))
            {
                position += direction;
            }
            while (position + direction >= 0 && position + direction < state.Limit && QrPhotoReader.IsDarkAlong(position + direction, ref state))
            {
                position += direction;
            }
            return position;
        }

        /// <summary>
        /// Predicate over the raw buffer at a fixed threshold, built by CreateThresholdPredicate.
        /// </summary>
        private sealed class ThresholdImage
        {
            public int Width;
            public int Height;
            public byte[] Pixels;
            public int Threshold;

            internal bool IsDarkAt(int x, int y)
            {
                return x >= 0 && x < this.Width && y >= 0 && y < this.Height && (int)this.Pixels[y * this.Width + x] < this.Threshold;
            }
        }

        /// <summary>
        /// Predicate over a row-major bool map, built by CreateBitmapPredicate.
        /// </summary>
        private sealed class BoolBitmap
        {
            public int Width;
            public int Height;
            public bool[] Cells;

            internal bool IsSet(int x, int y)
            {
                return x >= 0 && x < this.Width && y >= 0 && y < this.Height && this.Cells[y * this.Width + x];
            }
        }

        /// <summary>
        /// Carries the mid-range threshold predicate for TryLocateFinderPatterns and, through
        /// Sampler, whichever predicate that method ends up using; BinarizedMap reads its
        /// dimensions.
        /// </summary>
        private sealed class ThresholdSampler
        {
            public int Width;
            public int Height;
            public byte[] Pixels;
            public int Threshold;
            /// <summary>
            /// Must be assigned before MapToSource is called.
            /// </summary>
            public System.Func<int, int, bool> Sampler;
            public int SourceWidth;
            public int SourceHeight;

            internal bool IsDark(int x, int y)
            {
                return x >= 0 && x < this.Width && y >= 0 && y < this.Height && (int)this.Pixels[y * this.Width + x] < this.Threshold;
            }

            /// <summary>
            /// Re-centres a detected pattern with RefineCenter under Sampler; the result stays in
            /// the same pixel coordinates.
            /// </summary>
            internal QrPhotoReader.PatternCenter MapToSource(QrPhotoReader.PatternCenter center)
            {
                return QrPhotoReader.RefineCenter(this.Sampler, this.SourceWidth, this.SourceHeight, center);
            }
        }

        /// <summary>
        /// Predicate over the adaptive map, taking its dimensions from the ThresholdSampler it
        /// wraps.
        /// </summary>
        private sealed class BinarizedMap
        {
            public bool[] Cells;
            public QrPhotoReader.ThresholdSampler Source;

            internal bool IsDarkCell(int x, int y)
            {
                return x >= 0 && x < this.Source.Width && y >= 0 && y < this.Source.Height && this.Cells[y * this.Source.Width + x];
            }
        }

        /// <summary>
        /// A detected pattern: centre and module size in pixels, and the number of hits merged into
        /// it. Being a value type, a list entry changes only when a new value is stored, as the
        /// merge methods do.
        /// </summary>
        private struct PatternCenter : System.IEquatable<QrPhotoReader.PatternCenter>
        {
            private double centerX;
            private double centerY;
            private double moduleSize;
            private int hitCount;

            public PatternCenter(double centerX, double centerY, double moduleSize, int hitCount)
            {
                this.centerX = centerX;
                this.centerY = centerY;
                this.moduleSize = moduleSize;
                this.hitCount = hitCount;
            }

            /// <summary>
            /// Builds a record-style description from StringTable entries and the four members
            /// written by PrintMembers, closed by a brace.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(StringTable.TextAt1316());
                sb.Append(StringTable.GetString30());
                if (this.PrintMembers(sb))
                {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();
            }

            public double CenterX()
            {
                return this.centerX;
            }

            /// <summary>
            /// Setters act on the copy they are called on; a value read from a list must be stored
            /// back for a change to stick.
            /// </summary>
            public void SetCenterX(double value)
            {
                this.centerX = value;
            }

            public double CenterY()
            {
                return this.centerY;
            }

            public void SetCenterY(double value)
            {
                this.centerY = value;
            }

            public double ModuleSize()
            {
                return this.moduleSize;
            }

            public void SetModuleSize(double value)
            {
                this.moduleSize = value;
            }

            public int HitCount()
            {
                return this.hitCount;
            }

            public void SetHitCount(int value)
            {
                this.hitCount = value;
            }

            private bool PrintMembers(StringBuilder builder)
            {
                builder.Append(StringTable.GetString31());
                builder.Append(this.CenterX().ToString());
                builder.Append(StringTable.GetString32());
                builder.Append(this.CenterY().ToString());
                builder.Append(StringTable.TextAt1317());
                builder.Append(this.ModuleSize().ToString());
                builder.Append(StringTable.TextAt1318());
                builder.Append(this.HitCount().ToString());
                return true;
            }

            public static bool operator !=(QrPhotoReader.PatternCenter left, QrPhotoReader.PatternCenter right)
            {
                return !(left == right);
            }

            public static bool operator ==(QrPhotoReader.PatternCenter left, QrPhotoReader.PatternCenter right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// Combines the hashes of all four fields in field order, matching Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return ((System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(this.centerX) * -1521134295 + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(this.centerY)) * -1521134295 + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(this.moduleSize)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.hitCount);
            }

            public override bool Equals(object obj)
            {
                return obj is QrPhotoReader.PatternCenter && this.Equals((QrPhotoReader.PatternCenter)obj);
            }

            /// <summary>
            /// Equal only when all four fields match, hit count included.
            /// </summary>
            public bool Equals(QrPhotoReader.PatternCenter other)
            {
                return System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.centerX, other.centerX) && System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.centerY, other.centerY) && System.Collections.Generic.EqualityComparer<double>.Default.Equals(this.moduleSize, other.moduleSize) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.hitCount, other.hitCount);
            }

            /// <summary>
            /// Deconstructs into centre x, centre y, module size and hit count, in that order.
            /// </summary>
            public void Deconstruct(out double centerX, out double centerY, out double moduleSize, out int hitCount)
            {
                centerX = this.CenterX();
                centerY = this.CenterY();
                moduleSize = this.ModuleSize();
                hitCount = this.HitCount();
            }
        }

        /// <summary>
        /// Holds delegates created on first use and reused afterwards, with Instance as their
        /// target; GetCount and GetVoteCount both return the hit count.
        /// </summary>
        [System.Serializable]
        private sealed class DelegateCache
        {
            public static readonly QrPhotoReader.DelegateCache Instance = new QrPhotoReader.DelegateCache();

            public static System.Func<QrPhotoReader.PatternCenter, int> MaxCountSelector;

            public static System.Func<QrPhotoReader.PatternCenter, int> OrderCountSelector;

            /// <summary>
            /// Default predicate given out by TryLocateFinderPatterns before it has a real one; it
            /// reads every point as light.
            /// </summary>
            public static System.Func<int, int, bool> NeverDark;

            public static System.Comparison<QrPhotoReader.PatternCenter> CountDescendingComparer;

            public static System.Func<QrPhotoReader.PatternCenter, bool> HasTwoVotesPredicate;

            public static System.Func<QrPhotoReader.PatternCenter, ValueTuple<double, double>> PositionSelector;

            internal int GetCount(QrPhotoReader.PatternCenter center)
            {
                return center.HitCount();
            }

            internal int GetVoteCount(QrPhotoReader.PatternCenter center)
            {
                return center.HitCount();
            }

            internal bool IsNeverDark(int x, int y)
            {
                return false;
            }

            /// <summary>
            /// Reversed comparison, so List.Sort puts the highest hit count first.
            /// </summary>
            internal int CompareByCountDesc(QrPhotoReader.PatternCenter first, QrPhotoReader.PatternCenter second)
            {
                return second.HitCount().CompareTo(first.HitCount());
            }

            internal bool HasTwoVotes(QrPhotoReader.PatternCenter center)
            {
                return center.HitCount() >= 2;
            }

            internal ValueTuple<double, double> ToPositionTuple(QrPhotoReader.PatternCenter center)
            {
                return new ValueTuple<double, double>(center.CenterX(), center.CenterY());
            }
        }

        /// <summary>
        /// Captures the affine guess so FindAlignmentCandidates can order candidates by squared
        /// distance to it; squaring keeps the order without a square root.
        /// </summary>
        private sealed class CenterDistance
        {
            public double CenterX;
            public double CenterY;

            internal double SquaredDistance(QrPhotoReader.PatternCenter center)
            {
                return (center.CenterX() - this.CenterX) * (center.CenterX() - this.CenterX) + (center.CenterY() - this.CenterY) * (center.CenterY() - this.CenterY);
            }
        }

        /// <summary>
        /// Holds the vote floor for the filter in TryDecodeFallback; the value is read when the
        /// query runs.
        /// </summary>
        private sealed class MinVotesFilter
        {
            public int MinVotes;

            internal bool HasMinVotes(QrPhotoReader.PatternCenter center)
            {
                return center.HitCount() >= this.MinVotes;
            }
        }
    }
}
