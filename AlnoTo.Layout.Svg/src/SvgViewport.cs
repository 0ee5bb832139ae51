/*
 * Computes how the root svg element maps onto a PDF box. NaturalSize derives a point size from the
 * root's width and height attributes or from its viewBox, and ParseViewBox reads the four viewBox
 * numbers. Create combines a box size, an optional viewBox and preserveAspectRatio into a matrix
 * that scales, aligns and negates Y, placing user-space Y = 0 at the box's top edge. It then
 * inverts that matrix to report the box's corners in user space. Invalid input throws
 * InvalidDataException.
 */
using System.IO;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// The root <c>svg</c> element's coordinate mapping: the matrix taking SVG
/// user space (X right, Y down) onto the PDF page plus the transformed user-space
/// corners of the element's own viewport.
/// </summary>
public readonly record struct SvgViewport(
    SvgMatrix Matrix, double BBoxX0, double BBoxY0, double BBoxX1, double BBoxY1)
{
    /// <summary>
    /// Builds the viewport for a <paramref name="widthPoints"/> × <paramref name="heightPoints"/>
    /// PDF-point box. A null <paramref name="viewBox"/> maps user units to points with
    /// the Y axis flipped; otherwise <paramref name="preserveAspectRatio"/> (blank = default)
    /// decides alignment and slice exactly as the SVG specification defines.
    /// </summary>
    public static SvgViewport Create(
        double widthPoints, double heightPoints, double[]? viewBox, string? preserveAspectRatio)
    {
        if (viewBox == null)
        {
            // scale is the point size of one user unit. For a 200×100 pt box the corners run from
            // (0,0) to (200/scale, 100/scale), and user (0,0) lands at (0,100), the box's
            // top-left.
            double scale = SvgLength.UserUnitsToPoints(1.0);
            double bboxX1 = widthPoints / scale;
            double bboxY1 = heightPoints / scale;
            return new SvgViewport(
                new SvgMatrix(scale, 0.0, 0.0, -scale, 0.0, heightPoints), 0.0, 0.0, bboxX1, bboxY1);
        }
        double minX = viewBox[0];
        double minY = viewBox[1];
        double vbWidth = viewBox[2];
        double vbHeight = viewBox[3];
        // Rejects zero or negative sizes before they are used as divisors below.
        if (vbWidth <= 0 || vbHeight <= 0)
        {
            throw new InvalidDataException("SVG 的 viewBox 宽度和高度必须为正数。");
        }
        (AspectRatioAlign alignment, bool slice) = ParsePreserveAspectRatio(preserveAspectRatio);
        // Example: a 200×100 box with viewBox "0 0 50 50" gives scaleX 4 and scaleY 2. Meet takes
        // 2, slice takes 4, and "none" keeps both.
        double scaleX = widthPoints / vbWidth;
        double scaleY = heightPoints / vbHeight;
        if (alignment != AspectRatioAlign.None)
        {
            double uniform = slice ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
            scaleX = uniform;
            scaleY = uniform;
        }
        // Free space is the box size minus the scaled content. With meet at scale 2, X has 200-100
        // = 100 free and xMid offsets by 50. Under slice, free space is negative and the content
        // overhangs the box.
        double offsetX = Align(widthPoints - vbWidth * scaleX, alignment, isXAxis: true);
        double offsetY = Align(heightPoints - vbHeight * scaleY, alignment, isXAxis: false);
        // X maps minX to offsetX. Y maps minY to heightPoints - offsetY, the top of the aligned
        // area, and larger user Y moves down the box.
        SvgMatrix userToPoints = new(
            scaleX, 0.0, 0.0, -scaleY,
            offsetX - minX * scaleX, heightPoints - offsetY + minY * scaleY);
        // A zero-width or zero-height box gives a zero scale and fails here. The || stops before
        // inverting a non-finite matrix.
        if (!userToPoints.IsFinite || !userToPoints.TryInvert(out SvgMatrix pointsToUser))
        {
            throw new InvalidDataException("SVG 的坐标映射含无穷大或零缩放。");
        }
        (double x0, double y0) = pointsToUser.Apply(0.0, 0.0);
        (double x1, double y1) = pointsToUser.Apply(widthPoints, heightPoints);
        return new SvgViewport(
            userToPoints, Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
    }

    /// <summary>
    /// Expects space-separated, case-sensitive tokens: an optional "defer", an alignment keyword,
    /// then an optional meet or slice. A blank value, or "defer" alone, gives xMidYMid meet. Any
    /// third token other than "slice" means meet, and further tokens are ignored.
    /// </summary>
    private static (AspectRatioAlign Alignment, bool Slice) ParsePreserveAspectRatio(string? value)
    {
        string text = value?.Trim() ?? "";
        if (text.Length == 0)
        {
            return (AspectRatioAlign.XMidYMid, false);
        }
        string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        int index = parts.Length > 0 && parts[0].Equals("defer", StringComparison.Ordinal) ? 1 : 0;
        if (index >= parts.Length)
        {
            return (AspectRatioAlign.XMidYMid, false);
        }
        AspectRatioAlign alignment = parts[index] switch
        {
            "none" => AspectRatioAlign.None,
            "xMinYMin" => AspectRatioAlign.XMinYMin,
            "xMidYMin" => AspectRatioAlign.XMidYMin,
            "xMaxYMin" => AspectRatioAlign.XMaxYMin,
            "xMinYMid" => AspectRatioAlign.XMinYMid,
            "xMidYMid" => AspectRatioAlign.XMidYMid,
            "xMaxYMid" => AspectRatioAlign.XMaxYMid,
            "xMinYMax" => AspectRatioAlign.XMinYMax,
            "xMidYMax" => AspectRatioAlign.XMidYMax,
            "xMaxYMax" => AspectRatioAlign.XMaxYMax,
            _ => throw new InvalidDataException($"无效的 preserveAspectRatio 值 \"{parts[index]}\"。"),
        };
        return (alignment, index + 1 < parts.Length && parts[index + 1].Equals("slice", StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the content offset within the free space: 0 for Min, half for Mid, all of it for
    /// Max. X reads the first half of the keyword and Y the second. With None both scales fill the
    /// box, so free space is already 0.
    /// </summary>
    private static double Align(double free, AspectRatioAlign alignment, bool isXAxis)
    {
        if (alignment == AspectRatioAlign.None)
        {
            return 0.0;
        }
        bool middle = isXAxis
            ? alignment is AspectRatioAlign.XMidYMin or AspectRatioAlign.XMidYMid or AspectRatioAlign.XMidYMax
            : alignment is AspectRatioAlign.XMinYMid or AspectRatioAlign.XMidYMid or AspectRatioAlign.XMaxYMid;
        bool last = isXAxis
            ? alignment is AspectRatioAlign.XMaxYMin or AspectRatioAlign.XMaxYMid or AspectRatioAlign.XMaxYMax
            : alignment is AspectRatioAlign.XMinYMax or AspectRatioAlign.XMidYMax or AspectRatioAlign.XMaxYMax;
        return middle ? free / 2.0 : last ? free : 0.0;
    }

    /// <summary>
    /// The root's natural size in PDF points: the authored <c>width</c>/<c>height</c>
    /// lengths when both are non-percentage; when only one is, the other follows from the
    /// <c>viewBox</c> aspect ratio; otherwise the <c>viewBox</c> dimensions. The resulting
    /// size must be finite and positive.
    /// </summary>
    public static (double Width, double Height) NaturalSize(SvgElement root, double[]? viewBox)
    {
        string? width = root.Attribute("width");
        string? height = root.Attribute("height");
        // Blank or percentage lengths are treated as absent, which makes the size fall back to the
        // viewBox.
        bool widthIsAbsolute = !string.IsNullOrWhiteSpace(width) && !width!.TrimEnd().EndsWith('%');
        bool heightIsAbsolute = !string.IsNullOrWhiteSpace(height) && !height!.TrimEnd().EndsWith('%');
        double widthPoints;
        double heightPoints;
        if (widthIsAbsolute && heightIsAbsolute)
        {
            // Despite the names, these hold user units. Conversion to points happens only in the
            // return statement.
            widthPoints = SvgLength.ParseUserUnits(width!);
            heightPoints = SvgLength.ParseUserUnits(height!);
        }
        else if (viewBox != null)
        {
            // Height-over-width ratio. Example: width "300" with viewBox "0 0 400 200" gives
            // aspect 0.5, so the height is 150. A zero viewBox width yields infinity or NaN, and a
            // zero aspect yields width 0; the check below rejects both.
            double aspect = viewBox[3] / viewBox[2];
            if (widthIsAbsolute)
            {
                widthPoints = SvgLength.ParseUserUnits(width!);
                heightPoints = widthPoints * aspect;
            }
            else if (heightIsAbsolute)
            {
                heightPoints = SvgLength.ParseUserUnits(height!);
                widthPoints = aspect == 0.0 ? 0.0 : heightPoints / aspect;
            }
            else
            {
                // With neither dimension absolute, the viewBox size itself becomes the size in
                // user units.
                widthPoints = viewBox[2];
                heightPoints = viewBox[3];
            }
        }
        else
        {
            throw new InvalidDataException("SVG 根元素既没有 width/height 也没有可解析的 viewBox。");
        }
        if (widthPoints <= 0 || heightPoints <= 0 || !double.IsFinite(widthPoints) || !double.IsFinite(heightPoints))
        {
            throw new InvalidDataException("SVG 根元素的自然宽高必须为有限正数。");
        }
        return (SvgLength.UserUnitsToPoints(widthPoints), SvgLength.UserUnitsToPoints(heightPoints));
    }

    /// <summary>Parses a four-number <c>viewBox</c>, or returns null when the attribute is absent.</summary>
    public static double[]? ParseViewBox(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Requires exactly four numbers, using the scanner's separator rules, with nothing after
        // them. Signs are not checked here; Create rejects non-positive sizes.
        SvgNumberScanner scanner = new(value.AsSpan());
        double[] result = new double[4];
        for (int i = 0; i < 4; i++)
        {
            if (!scanner.TryReadNumber(out result[i]))
            {
                throw new InvalidDataException($"无效的 viewBox 值 \"{value}\"。");
            }
        }
        if (!scanner.AtEnd)
        {
            throw new InvalidDataException($"无效的 viewBox 值 \"{value}\"。");
        }
        return result;
    }

    private enum AspectRatioAlign
    {
        /// <summary>
        /// Stretches each axis independently, ignoring the aspect ratio.
        /// </summary>
        None,
        XMinYMin,
        XMidYMin,
        XMaxYMin,
        XMinYMid,
        XMidYMid,
        XMaxYMid,
        XMinYMax,
        XMidYMax,
        XMaxYMax,
    }
}
