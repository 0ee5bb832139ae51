using System;
using System.Collections.Generic;
using System.Linq;
using ColorSpace;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Repairs one small location by blending it with a nearby source area.</summary>
/// <remarks>
/// <para>
/// The edit is local by design. Only source and destination rectangles expanded by one
/// pixel containing pixels that actually matter to the repair are decoded. For example,
/// a 512 pixel radius on a 6000 pixel photo processes about 1024 by 1024 pixels instead
/// of the whole frame, while a zero opacity or zero mask result returns the original
/// RGBA image with the same reference.
/// </para>
/// <para>
/// <see cref="WithAutomaticSource"/> scans candidate positions around the mask and
/// selects the one that most closely matches the surrounding destination pixels. It is
/// convenient for spots with visually close material; choose an explicit source for
/// precise control, ideally outside the circular gradient.
/// </para>
/// <para>
/// Overlapping spots are applied in their list order. Changing opacity or mode gives a
/// different composite repair result; the content of a nearby source area still comes
/// from the immutable input image and not from a previous repaired spot.
/// </para>
/// </remarks>
/// <example>
/// <snippet file="PhotoEditingSnippets.cs" region="SpotRemovalFromTouch">public static RgbaImage RemoveTouchedDust(RgbaImage photo, double x, double y, double radius, double sourceX, double sourceY)
/// {
///     var spot = new SpotRemoval(
///         centerX: x,
///         centerY: y,
///         radius: radius,
///         sourceX: sourceX,
///         sourceY: sourceY)
///     {
///         Mode = SpotMode.Texture,
///         Feather = 70,
///         Opacity = 0.9,
///     };
///
///     return spot.Apply(photo);
/// }</snippet>
/// </example>
public sealed record SpotRemoval
{
    /// <summary>
    /// Twenty-four rays times five distance factors give at most 120 candidates. The factors are
    /// multiples of the effective radius, so the nearest candidate sits 2.25 radii from the
    /// reference.
    /// </summary>
    private const int SourceSearchRays = 24;
    private static readonly double[] SourceSearchFactors = [2.25, 2.75, 3.5, 4.5, 6];

    private readonly double sourceX;
    private readonly double sourceY;
    private readonly double feather;
    /// <summary>
    /// Opacity stays at 1 unless an initializer lowers it.
    /// </summary>
    private readonly double opacity = 1d;
    private readonly SpotMode mode;
    private readonly double centerX;
    private readonly double centerY;
    private readonly double radius;
    private readonly IReadOnlyList<BrushStroke>? strokes;
    private readonly bool automaticSource;

    /// <summary>Creates a circular spot from a normalized centre and radius.</summary>
    /// <param name="centerX">The normalized center x.</param>
    /// <param name="centerY">The normalized center y.</param>
    /// <param name="radius">The radius coordinate.</param>
    /// <param name="sourceX">The source x in the same unit.</param>
    /// <param name="sourceY">The source y in the same unit.</param>
    /// <remarks>
    /// <paramref name="radius"/> uses the same normalized unit as the center. With a
    /// 1000 pixel image, a radius of <c>0.05</c> covers a 50 pixel radius. Positive and
    /// negative overflow of the radius in x and y is considered without processing the
    /// entire image.
    /// </remarks>
    /// <exception cref="ArgumentOutOfRangeException">When an argument is invalid.</exception>
    public SpotRemoval(double centerX, double centerY, double radius, double sourceX, double sourceY)
    {
        this.centerX = PhotoMask.RequireFinite(centerX, Localization.ExceptionMessages.CenterXParameterName());
        this.centerY = PhotoMask.RequireFinite(centerY, Localization.ExceptionMessages.CenterYParameterName());

        if (!double.IsFinite(radius) || radius <= 0)
        {
            throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.RadiusParameterName(), radius,
                Localization.ExceptionMessages.SpotRemovalRadiusMustBeGreaterThanZero());
        }

        this.radius = radius;

        this.sourceX = PhotoMask.RequireFinite(sourceX, Localization.ExceptionMessages.SourceXParameterName());
        this.sourceY = PhotoMask.RequireFinite(sourceY, Localization.ExceptionMessages.SourceYParameterName());
    }

    /// <summary>The first point still defines the reference so that existing stroke consumers remain consistently defined.</summary>
    /// <param name="strokes">The strokes to repair.</param>
    /// <param name="sourceX">The source x in the same unit.</param>
    /// <param name="sourceY">The source y in the same unit.</param>
    /// <exception cref="ArgumentNullException">When <paramref name="strokes"/> is null or contains null elements.</exception>
    /// <exception cref="ArgumentException">When <paramref name="strokes"/> is empty.</exception>
    public SpotRemoval(IReadOnlyList<BrushStroke> strokes, double sourceX, double sourceY)
    {
        ArgumentNullException.ThrowIfNull(strokes, Localization.ExceptionMessages.StrokesParameterName());

        if (strokes.Count == 0)
        {
            throw new ArgumentException(Localization.ExceptionMessages.SpotRemovalBrushStrokesMustContainAtLeastOneStroke(),
                Localization.ExceptionMessages.StrokesParameterName());
        }

        foreach (var stroke in strokes)
        {
            ArgumentNullException.ThrowIfNull(stroke, Localization.ExceptionMessages.StrokesParameterName());
        }

        // The copy keeps later changes to the caller's list out of this instance.
        this.strokes = new ReadOnlyArrayWrapper<BrushStroke>(strokes.ToArray());
        // The first point of the first stroke is the reference that source coordinates are
        // measured from, so every stroke shifts by the same pixel offset.
        centerX = strokes[0].Points[0].X;
        centerY = strokes[0].Points[0].Y;
        this.sourceX = PhotoMask.RequireFinite(sourceX, Localization.ExceptionMessages.SourceXParameterName());
        this.sourceY = PhotoMask.RequireFinite(sourceY, Localization.ExceptionMessages.SourceYParameterName());
    }

    /// <summary>The standard mode copies texture and lets the tonal shift follow
    /// immediately; local adjustment matches the whole local luminosity.</summary>
    public SpotMode Mode
    {
        get => mode;
        init
        {
            mode = value;
        }
    }

    /// <summary>Gets the reference x.</summary>
    public double CenterX => centerX;

    /// <summary>Gets the reference y.</summary>
    public double CenterY => centerY;

    /// <summary>Gets the mask coverage radius.</summary>
    public double Radius => radius;

    /// <summary>The brush strokes to repair, or null for the stroke-independent circular spot.</summary>
    /// <value>The repair strokes.</value>
    public IReadOnlyList<BrushStroke>? Strokes => strokes;

    /// <summary>Reference x, transparently linked to <see cref="CenterX"/>.</summary>
    /// <value>The value.</value>
    public double ReferenceX => CenterX;

    /// <summary>Reference y, transparently linked to <see cref="CenterY"/>.</summary>
    /// <value>The value.</value>
    public double ReferenceY => CenterY;

    /// <summary>The horizontal source position in the same normalized unit as the reference.</summary>
    public double SourceX
    {
        get => sourceX;
        init
        {
            sourceX = PhotoMask.RequireFinite(value, Localization.ExceptionMessages.SourceXPropertyName());
        }
    }

    /// <summary>The vertical source position in the same normalized unit as the reference.</summary>
    public double SourceY
    {
        get => sourceY;
        init
        {
            sourceY = PhotoMask.RequireFinite(value, Localization.ExceptionMessages.SourceYPropertyName());
        }
    }

    /// <summary>True once source coordinates have been selected automatically; ordinary explicit source coordinates remain false.</summary>
    public bool SourceAutomatic
    {
        get => automaticSource;
        init
        {
            automaticSource = value;
        }
    }

    /// <summary>The zero-to-100 feather passed to the circular mask.</summary>
    public double Feather
    {
        get => feather;
        init
        {
            if (!double.IsFinite(value) || value < 0 || value > 100)
            {
                throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.FeatherPropertyName(), value,
                    Localization.ExceptionMessages.ArgumentMustBeInRange0100());
            }

            feather = value;
        }
    }

    /// <summary>The zero-to-one opacity scales only the existing coverage mask, and zero is an exact no-op.</summary>
    public double Opacity
    {
        get => opacity;
        init
        {
            if (!double.IsFinite(value) || value < 0 || value > 1)
            {
                throw new ArgumentOutOfRangeException(Localization.ExceptionMessages.OpacityPropertyName(), value,
                    Localization.ExceptionMessages.ArgumentMustBeInRange01());
            }

            opacity = value;
        }
    }

    /// <summary>Returns the per-pixel opacity-scaled coverage mask on the target grid.</summary>
    /// <returns>An array with width times height elements, each in [0, 1].</returns>
    public double[] Coverage(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width, Localization.ExceptionMessages.WidthParameterName());
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height, Localization.ExceptionMessages.HeightParameterName());

        // Checked multiplication throws when the element count overflows int. Pixels outside the
        // bounds stay at zero coverage.
        var result = new double[checked(width * height)];
        var (left, top, right, bottom) = Bounds(width, height);
        var photoMask = SelectPhotoMask((double)width / height);

        for (var y = top; y <= bottom; y++)
        {
            for (var x = left; x <= right; x++)
            {
                result[y * width + x] = SelectCoverage(photoMask, x, y, width, height);
            }
        }

        return result;
    }

    /// <summary>Repairs the immutable input image and returns a new image; the original RGBA value is unchanged.</summary>
    /// <param name="image">The image to repair.</param>
    /// <returns>The repaired photo.</returns>
    /// <exception cref="ArgumentNullException">When <paramref name="image"/> is null.</exception>
    public RgbaImage Apply(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image, Localization.ExceptionMessages.ImageParameterName());

        var width = image.Width;
        var height = image.Height;
        var (offsetX, offsetY) = Offset(width, height);

        // An offset that rounds to zero copies every pixel onto itself, and zero opacity gives
        // zero coverage. Both return the same instance without allocating.
        if ((offsetX == 0 && offsetY == 0) || Opacity == 0)
        {
            return image;
        }

        var (left, top, right, bottom) = Bounds(width, height);
        // Bounds is empty when the spot lies wholly outside the image. For example, a circle
        // centred at x = -0.2 with radius 0.05 on 1000 pixels has its right edge mapped to -1.
        if (left > right || top > bottom)
        {
            return image;
        }

        // The region extends one pixel past the coverage bounds where the image allows. Those
        // margin pixels keep zero coverage, so the blend sees unrepaired destination pixels around
        // the mask except at the image border.
        var xStart = Math.Max(0, left - 1);
        var yStart = Math.Max(0, top - 1);
        var xEnd = Math.Min(width - 1, right + 1);
        var yEnd = Math.Min(height - 1, bottom + 1);
        var roiWidth = xEnd - xStart + 1;
        var roiHeight = yEnd - yStart + 1;
        var photoMask = SelectPhotoMask((double)width / height);
        // Indexed relative to the region origin. Cells outside the bounds, including the margin,
        // stay zero.
        var coverage = new double[roiWidth * roiHeight];
        var hasRepairArea = false;

        for (var y = top; y <= bottom; y++)
        {
            for (var x = left; x <= right; x++)
            {
                var value = SelectCoverage(photoMask, x, y, width, height);
                coverage[(y - yStart) * roiWidth + (x - xStart)] = value;
                hasRepairArea |= value > 0;
            }
        }

        // A mask can still produce zero everywhere inside its bounds, so this skips decoding and
        // blending for a repair that changes nothing.
        if (!hasRepairArea)
        {
            return image;
        }

        var input = image.Pixels;
        var destination = new byte[roiWidth * roiHeight * 4];
        var source = new byte[roiWidth * roiHeight * 4];

        for (var y = 0; y < roiHeight; y++)
        {
            for (var x = 0; x < roiWidth; x++)
            {
                var destinationIndex = (y * roiWidth + x) * 4;
                // Both the full image and the region use row-major RGBA with four bytes per pixel.
                var absoluteDestinationIndex = ((y + yStart) * width + x + xStart) * 4;
                // A source that falls outside the image is pinned to its nearest edge pixel, so a
                // far-off source repeats border colours instead of reading out of range.
                var sourceX = Math.Clamp(x + xStart + offsetX, 0, width - 1);
                var sourceY = Math.Clamp(y + yStart + offsetY, 0, height - 1);
                var absoluteSourceIndex = (sourceY * width + sourceX) * 4;

                for (var channel = 0; channel < 4; channel++)
                {
                    destination[destinationIndex + channel] = input[absoluteDestinationIndex + channel];
                    source[destinationIndex + channel] = input[absoluteSourceIndex + channel];
                }

                // Poisson only transfers the gradient. The actual destination alpha
                // remains unchanged, so a semitransparent image is not made opaque.
                source[destinationIndex + 3] = input[absoluteDestinationIndex + 3];
            }
        }

        var destinationRoi = new RgbaImage(roiWidth, roiHeight, destination);
        var sourceRoi = new RgbaImage(roiWidth, roiHeight, source);
        // Texture mode uses the Poisson blend; every other mode uses the mask blend.
        var repairedRoi = Mode == SpotMode.Texture
            ? PoissonHealing.Blend(destinationRoi, sourceRoi, coverage)
            : LocalAdjustment.BlendByMask(destinationRoi, sourceRoi, coverage);
        // The whole input is copied so only region rows are overwritten and the input image keeps
        // its pixels.
        var result = input.ToArray();
        var repairedPixels = repairedRoi.Pixels;

        for (var y = 0; y < roiHeight; y++)
        {
            // Copies row by row because a region row is shorter than an image row.
            repairedPixels.Slice(y * roiWidth * 4, roiWidth * 4)
                .CopyTo(result.AsSpan(((y + yStart) * width + xStart) * 4, roiWidth * 4));
        }

        return new RgbaImage(width, height, result);
    }

    /// <summary>Finds a destination-minimizing integer source offset on rays around the spot.</summary>
    /// <param name="image">The image to search against. The returned value does not change its pixels.</param>
    /// <returns>A spot whose <see cref="SourceX" /> and <see cref="SourceY" /> are selected. The other properties remain unchanged.</returns>
    /// <remarks>
    /// Candidate patches are compared only on the ring of pixels surrounding the repair area.
    /// </remarks>
    /// <exception cref="ArgumentNullException">When <paramref name="image" /> is null.</exception>
    /// <exception cref="InvalidOperationException">When a candidate patch cannot be calculated.</exception>
    public SpotRemoval WithAutomaticSource(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image, Localization.ExceptionMessages.ImageParameterName());

        var width = image.Width;
        var height = image.Height;
        // The ring is half the effective radius but at least two pixels wide, so a 50 pixel radius
        // compares a 25 pixel band around the mask.
        var ringWidth = Math.Max(2, (int)Math.Round(EffectiveRadius(width, height) / 2d,
            MidpointRounding.AwayFromZero));
        var (left, top, right, bottom) = Bounds(width, height);
        if (left > right || top > bottom)
        {
            throw new InvalidOperationException(Localization.ExceptionMessages.ArgumentMaskProducesNoCoverage());
        }

        var patchLeft = Math.Max(0, left - ringWidth);
        var patchTop = Math.Max(0, top - ringWidth);
        var patchRight = Math.Min(width - 1, right + ringWidth);
        var patchBottom = Math.Min(height - 1, bottom + ringWidth);
        var patchWidth = patchRight - patchLeft + 1;
        var patchHeight = patchBottom - patchTop + 1;
        var photoMask = SelectPhotoMask((double)width / height);
        var repairable = new bool[patchWidth * patchHeight];

        for (var y = top; y <= bottom; y++)
        {
            for (var x = left; x <= right; x++)
            {
                // Only pixels inside the bounds can be repairable; the rest of the patch stays
                // false.
                repairable[(y - patchTop) * patchWidth + x - patchLeft] =
                    SelectCoverage(photoMask, x, y, width, height) > 0;
            }
        }

        var ringPixels = new List<int>();
        for (var y = 0; y < patchHeight; y++)
        {
            for (var x = 0; x < patchWidth; x++)
            {
                // A ring pixel is any unrepaired pixel with a repairable one within ringWidth in
                // both x and y; the inner search stops at the first hit. Ring pixels are stored as
                // absolute pixel indices in the full image.
                if (!repairable[y * patchWidth + x])
                {
                    var adjacent = false;
                    for (var neighborY = Math.Max(0, y - ringWidth);
                         neighborY <= Math.Min(patchHeight - 1, y + ringWidth) && !adjacent;
                         neighborY++)
                    {
                        for (var neighborX = Math.Max(0, x - ringWidth);
                             neighborX <= Math.Min(patchWidth - 1, x + ringWidth) && !adjacent;
                             neighborX++)
                        {
                            adjacent = repairable[neighborY * patchWidth + neighborX];
                        }
                    }

                    if (adjacent)
                    {
                        ringPixels.Add((y + patchTop) * width + x + patchLeft);
                    }
                }
            }
        }

        // Reached when the repair area fills the whole patch, for example when it covers the
        // entire image.
        if (ringPixels.Count == 0)
        {
            throw new InvalidOperationException(Localization.ExceptionMessages.SpotRemovalAutomaticSourceHasNoSurroundingPixels());
        }

        var pixels = image.Pixels;
        var bestDifference = double.PositiveInfinity;
        (int OffsetX, int OffsetY)? bestSolution = null;
        var tested = new HashSet<(int OffsetX, int OffsetY)>();

        foreach (var factor in SourceSearchFactors)
        {
            for (var ray = 0; ray < SourceSearchRays; ray++)
            {
                // Twenty-four rays at 15 degree steps cover the full circle.
                var angle = ray * 15d * Math.PI / 180d;
                // Offsets are whole pixels. A 50 pixel radius at factor 2.25 on the 0 degree ray
                // gives 112.5, which rounds away from zero to 113.
                var offsetX = (int)Math.Round(factor * EffectiveRadius(width, height) * Math.Cos(angle),
                    MidpointRounding.AwayFromZero);
                var offsetY = (int)Math.Round(factor * EffectiveRadius(width, height) * Math.Sin(angle),
                    MidpointRounding.AwayFromZero);

                // Skips the zero offset and any offset already produced by rounding at another ray
                // or factor. It also skips any offset that would move part of the patch outside
                // the image. Because the whole shifted patch stays inside, every ring pixel plus
                // the offset is a valid index and never wraps into another row.
                if (offsetX == 0 && offsetY == 0 || !tested.Add((offsetX, offsetY)) ||
                    patchLeft + offsetX < 0 || patchTop + offsetY < 0 ||
                    patchRight + offsetX >= width || patchBottom + offsetY >= height)
                {
                    continue;
                }

                // This is the byte distance from a ring pixel to its shifted partner; a single
                // addition works because the shifted patch lies inside the image.
                var targetOffset = (offsetY * width + offsetX) * 4;
                var difference = 0d;
                foreach (var ringPixel in ringPixels)
                {
                    var destinationIndex = ringPixel * 4;
                    // Only RGB is compared; alpha does not affect the choice.
                    for (var channel = 0; channel < 3; channel++)
                    {
                        var delta = pixels[destinationIndex + channel] - pixels[destinationIndex + targetOffset + channel];
                        difference += delta * delta;
                    }
                }
                // Averaging gives a per-pixel score; the ring is the same for every candidate, so
                // it does not change which one wins.
                difference /= ringPixels.Count;

                // Only a strictly smaller score wins, so on a tie the earlier candidate stays: the
                // smaller factor first, then the lower angle.
                if (difference < bestDifference)
                {
                    bestDifference = difference;
                    bestSolution = (offsetX, offsetY);
                }
            }
        }

        // Reached when every candidate was skipped, such as when no shifted patch fits inside the
        // image.
        if (bestSolution is not { } solution)
        {
            throw new InvalidOperationException(Localization.ExceptionMessages.SpotRemovalAutomaticSourceHasNoCandidate());
        }

        // Converts the pixel offset back to normalized units per axis, and the init setters check
        // the new coordinates again. The copy shares the stroke list with this instance.
        var result = this with
        {
            SourceX = ReferenceX + (double)solution.OffsetX / width,
            SourceY = ReferenceY + (double)solution.OffsetY / height,
            SourceAutomatic = true,
        };
        return result;
    }

    /// <summary>
    /// Pixel offset from reference to source, with x scaled by the width and y by the height. It is
    /// the inverse of the conversion in WithAutomaticSource.
    /// </summary>
    private (int OffsetX, int OffsetY) Offset(int width, int height)
        => (
            Rounded((SourceX - ReferenceX) * width),
            Rounded((SourceY - ReferenceY) * height));

    /// <summary>
    /// Clamping to plus or minus one billion before the cast keeps huge but finite coordinates
    /// within int range. The clamps in Apply then pin the shifted pixel to the image.
    /// </summary>
    private static int Rounded(double value)
        => (int)Math.Round(Math.Clamp(value, -1e9, 1e9), MidpointRounding.AwayFromZero);

    private PhotoMask SelectPhotoMask(double imageAspect)
    {
        if (strokes is not null)
        {
            return new BrushMask(strokes);
        }

        // The vertical radius is scaled by the aspect in the same way as in Bounds, so the circle
        // is round in pixels.
        return new RadialGradientMask(
            CenterX,
            CenterY,
            Radius,
            Radius * imageAspect,
            angle: 0,
            feather: Feather);
    }

    /// <summary>
    /// Samples at pixel centres, so pixel 0 of 1000 is tested at 0.0005 and not at the edge.
    /// </summary>
    private double SelectCoverage(PhotoMask photoMask, int x, int y, int width, int height)
        => photoMask.CoverageAt((x + .5) / width, (y + .5) / height, (double)width / height) * Opacity;

    /// <summary>
    /// Extent in pixels along the width. For strokes it is the farthest point from the reference
    /// plus that stroke's radius. A point 0.1 away horizontally with radius 0.02 on a 1000 pixel
    /// wide image gives 120.
    /// </summary>
    private double EffectiveRadius(int width, int height)
    {
        if (strokes is null)
        {
            return Radius * width;
        }

        var result = 0d;
        foreach (var stroke in strokes)
        {
            foreach (var point in stroke.Points)
            {
                var pointDistance = Math.Sqrt(
                    Math.Pow((point.X - ReferenceX) * width, 2) +
                    Math.Pow((point.Y - ReferenceY) * height, 2));
                result = Math.Max(result, pointDistance + stroke.Radius * width);
            }
        }

        return result;
    }

    private (int Left, int Top, int Right, int Bottom) Bounds(int width, int height)
    {
        double left;
        double right;
        double top;
        double bottom;

        if (strokes is null)
        {
            left = CenterX - Radius;
            right = CenterX + Radius;
            // Radius is in width units. On 6000 by 4000, a radius of 0.05 spans 0.075 of the
            // height, which is 300 pixels either way.
            var verticalRadius = Radius * width / height;
            top = CenterY - verticalRadius;
            bottom = CenterY + verticalRadius;
        }
        else
        {
            // Starting at the opposite infinities lets the first stroke point set every edge.
            left = top = double.PositiveInfinity;
            right = bottom = double.NegativeInfinity;
            foreach (var stroke in strokes)
            {
                var verticalRadius = stroke.Radius * width / height;
                foreach (var point in stroke.Points)
                {
                    left = Math.Min(left, point.X - stroke.Radius);
                    right = Math.Max(right, point.X + stroke.Radius);
                    top = Math.Min(top, point.Y - verticalRadius);
                    bottom = Math.Max(bottom, point.Y + verticalRadius);
                }
            }
        }

        return (
            FloorToPixel(left, width),
            FloorToPixel(top, height),
            CeilToPixel(right, width),
            CeilToPixel(bottom, height));
    }

    /// <summary>
    /// With 1000 pixels, 0.1 gives floor(99.5) = 99. The upper clamp to maximum, one past the last
    /// pixel, marks a range that starts beyond the image.
    /// </summary>
    internal static int FloorToPixel(double value, int maximum)
        => (int)Math.Clamp(Math.Floor(value * maximum - .5), 0, maximum);

    /// <summary>
    /// Pixel i has its centre at (i + 0.5) / maximum, so with 1000 pixels 0.1 gives ceiling(99.5) =
    /// 100. The lower clamp to -1 marks a range that ends before the image, so Left greater than
    /// Right then means no pixels at all.
    /// </summary>
    internal static int CeilToPixel(double value, int maximum)
        => (int)Math.Clamp(Math.Ceiling(value * maximum - .5), -1, maximum - 1);
}
