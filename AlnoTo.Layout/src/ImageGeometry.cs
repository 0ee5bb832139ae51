/*
 * Turns a frame, fit mode, anchor and optional crop into the rectangle an image is drawn at.
 * ImagePlacement is an immutable record that callers build with Frame and then adjust with the
 * With, Crop and Reset copies. ImageGeometry.Compute reads it together with the image's
 * width-to-height aspect. Compute picks the size from the crop or fit rule, then uses OffsetX and
 * OffsetY to position that size within the frame according to the anchor.
 */
namespace AlnoTo.Layout;


public static class ImageGeometry
{
    public static (double X, double Y, double Width, double Height) Compute(ImagePlacement placement, double aspect)
    {
        // A positive CropScale overrides both Fit and Anchor. The width is a multiple of the frame
        // width, the height follows the aspect, and the origin is the frame corner shifted by the
        // crop offsets.
        if (placement.CropScale > 0)
        {
            double width = placement.FrameWidth * placement.CropScale;
            double height = width / aspect;
            return (placement.FrameX + placement.OffsetX, placement.FrameY + placement.OffsetY, width, height);
        }
        switch (placement.Fit)
        {
            // Stretch ignores the aspect and fills the frame exactly.
            case ImageFit.Stretch:
                return (placement.FrameX, placement.FrameY, placement.FrameWidth, placement.FrameHeight);
            // FitWidth ignores the horizontal part of the anchor: X stays at FrameX and only the
            // vertical position follows the anchor.
            case ImageFit.FitWidth:
            {
                double width = placement.FrameWidth;
                double height = width / aspect;
                return (placement.FrameX, OffsetY(placement, height), width, height);
            }
            case ImageFit.FitHeight:
            {
                double height = placement.FrameHeight;
                double width = height * aspect;
                return (OffsetX(placement, width), placement.FrameY, width, height);
            }
            // Cover scales up until both frame sides are covered. For example, a 200x100 frame
            // with aspect 4: 200/4=50 < 100, so height=100 and width=400, centered at FrameX-100.
            case ImageFit.Cover:
            {
                double width, height;
                if (placement.FrameWidth / aspect >= placement.FrameHeight)
                {
                    width = placement.FrameWidth;
                    height = width / aspect;
                }
                else
                {
                    height = placement.FrameHeight;
                    width = height * aspect;
                }
                return (OffsetX(placement, width), OffsetY(placement, height), width, height);
            }
            // Contain, the default, fits the image inside the frame. For the same 200x100 frame
            // and aspect 4: 50 <= 100, so the size is 200x50, centered vertically at FrameY+25.
            default:
            {
                double width, height;
                if (placement.FrameWidth / aspect <= placement.FrameHeight)
                {
                    width = placement.FrameWidth;
                    height = width / aspect;
                }
                else
                {
                    height = placement.FrameHeight;
                    width = height * aspect;
                }
                return (OffsetX(placement, width), OffsetY(placement, height), width, height);
            }
        }
    }

    /// <summary>
    /// Left anchors align the left edges, right anchors align the right edges, and the centre
    /// column splits the spare width evenly. A negative spare width pushes the image past both
    /// frame edges.
    /// </summary>
    private static double OffsetX(ImagePlacement placement, double width)
    {
        switch (placement.Anchor)
        {
            case ImageAnchor.TopLeft:
            case ImageAnchor.MiddleLeft:
            case ImageAnchor.BottomLeft:
                return placement.FrameX;
            case ImageAnchor.TopRight:
            case ImageAnchor.MiddleRight:
            case ImageAnchor.BottomRight:
                return placement.FrameX + placement.FrameWidth - width;
            default:
                return placement.FrameX + (placement.FrameWidth - width) / 2;
        }
    }

    private static double OffsetY(ImagePlacement placement, double height)
    {
        switch (placement.Anchor)
        {
            case ImageAnchor.TopLeft:
            case ImageAnchor.TopCenter:
            case ImageAnchor.TopRight:
                // Top anchors align the image's upper edge with FrameY + FrameHeight, while bottom
                // anchors use FrameY. FrameY is therefore the frame's lower edge, with y growing
                // upward.
                return placement.FrameY + placement.FrameHeight - height;
            case ImageAnchor.BottomLeft:
            case ImageAnchor.BottomCenter:
            case ImageAnchor.BottomRight:
                return placement.FrameY;
            default:
                return placement.FrameY + (placement.FrameHeight - height) / 2;
        }
    }
}

/// <summary>
/// Placement of an image inside a frame: fit policy, anchor and optional crop view.
/// </summary>
public sealed record ImagePlacement
{
    public double FrameX { get; init; }

    public double FrameY { get; init; }

    public double FrameWidth { get; init; }

    public double FrameHeight { get; init; }

    public ImageFit Fit { get; init; } = ImageFit.Contain;

    public ImageAnchor Anchor { get; init; } = ImageAnchor.Center;

    /// <summary>
    /// Zero means no crop. Only values above zero switch Compute into crop mode.
    /// </summary>
    public double CropScale { get; init; }

    public double OffsetX { get; init; }

    public double OffsetY { get; init; }

    public static ImagePlacement Frame(double x, double y, double width, double height)
    {
        return new ImagePlacement { FrameX = x, FrameY = y, FrameWidth = width, FrameHeight = height };
    }

    public ImagePlacement WithFit(ImageFit fit)
    {
        return this with { Fit = fit };
    }

    public ImagePlacement WithAnchor(ImageAnchor anchor)
    {
        return this with { Anchor = anchor };
    }

    public ImagePlacement Crop(double scale, double offsetX, double offsetY)
    {
        return this with { CropScale = scale, OffsetX = offsetX, OffsetY = offsetY };
    }

    /// <summary>
    /// Restores the Fit and Anchor defaults and clears the crop but keeps the frame. Like the other
    /// modifiers, it returns a copy through a with-expression.
    /// </summary>
    public ImagePlacement Reset()
    {
        return this with { Fit = ImageFit.Contain, Anchor = ImageAnchor.Center, CropScale = 0, OffsetX = 0, OffsetY = 0 };
    }
}
