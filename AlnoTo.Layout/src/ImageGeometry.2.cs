/*
 * Resolves where a picture is drawn relative to its frame rectangle. Compute picks the drawn width
 * and height: from the crop scale when one is set, otherwise from the fit mode and the picture's
 * aspect ratio. HorizontalPosition and VerticalPosition then place that size inside the frame
 * according to the anchor. The resulting rectangle may be larger or smaller than the frame.
 */
namespace AlnoTo.Layout;

/// <summary>
/// SPEC §4.6 image geometry — <see cref="ImageFit"/> + <see cref="ImageAnchor"/> + crop
/// resolved over a frame rectangle into the rectangle the picture is drawn into.
/// </summary>
public static class ImageGeometry
{
    /// <summary>Computes the drawn rectangle for an image in its frame.</summary>
    /// <param name="placement">Frame + fit + anchor + crop.</param>
    /// <param name="aspect">Intrinsic picture aspect ratio (width ÷ height).</param>
    /// <returns>The drawn rectangle (may lie outside the frame — the consumer clips to it).</returns>
    /// <example><code>var (x, y, w, h) = ImageGeometry.Compute(placement, aspect);</code></example>
    public static (double X, double Y, double Width, double Height) Compute(ImagePlacement placement, double aspect)
    {
        // A positive crop scale bypasses both the fit mode and the anchor. The picture is sized
        // from the frame width and moved by the crop offsets from the frame origin.
        if (placement.CropScale > 0d)
        {
            double width = placement.FrameWidth * placement.CropScale;
            // Frame width 200 with scale 1.5 gives width 300; with aspect 2 the height is 150.
            double height = width / aspect;
            return (placement.FrameX + placement.OffsetX, placement.FrameY + placement.OffsetY, width, height);
        }

        switch (placement.Fit)
        {
            case ImageFit.Stretch:
                return (placement.FrameX, placement.FrameY, placement.FrameWidth, placement.FrameHeight);
            // FitWidth keeps the left edge at FrameX, so only the vertical position follows the
            // anchor.
            case ImageFit.FitWidth:
            {
                double width = placement.FrameWidth;
                double height = width / aspect;
                return (placement.FrameX, VerticalPosition(placement, height), width, height);
            }
            case ImageFit.FitHeight:
            {
                double height = placement.FrameHeight;
                double width = height * aspect;
                return (HorizontalPosition(placement, width), placement.FrameY, width, height);
            }
            case ImageFit.Cover:
            {
                double width, height;
                // Cover uses whichever scale fills both dimensions. For a 200×100 frame and aspect
                // 1.5, 200/1.5 ≈ 133.3 ≥ 100, so width 200 and height 133.3. The 33.3 overflow is
                // split by the anchor.
                if (placement.FrameWidth / aspect >= placement.FrameHeight)
                {
                    width = placement.FrameWidth; height = width / aspect;
                }
                else
                {
                    height = placement.FrameHeight; width = height * aspect;
                }

                return (HorizontalPosition(placement, width), VerticalPosition(placement, height), width, height);
            }
            // Contain and any other unmatched fit value use the smaller scale. For a 200×100 frame
            // and aspect 4: width 200, height 50, and with a Center anchor Y is FrameY + 25.
            default: // Contain
            {
                double width, height;
                if (placement.FrameWidth / aspect <= placement.FrameHeight)
                {
                    width = placement.FrameWidth; height = width / aspect;
                }
                else
                {
                    height = placement.FrameHeight; width = height * aspect;
                }

                return (HorizontalPosition(placement, width), VerticalPosition(placement, height), width, height);
            }
        }
    }

    private static double HorizontalPosition(ImagePlacement placement, double drawnWidth) =>
        placement.Anchor switch
        {
            ImageAnchor.TopLeft or ImageAnchor.MiddleLeft or ImageAnchor.BottomLeft => placement.FrameX,
            ImageAnchor.TopRight or ImageAnchor.MiddleRight or ImageAnchor.BottomRight => placement.FrameX + placement.FrameWidth - drawnWidth,
            _ => placement.FrameX + (placement.FrameWidth - drawnWidth) / 2d,
        };

    /// <summary>
    /// Top anchors give FrameY + FrameHeight − height. This treats FrameY as the frame's bottom
    /// edge, with y growing upward.
    /// </summary>
    private static double VerticalPosition(ImagePlacement placement, double drawnHeight) =>
        placement.Anchor switch
        {
            ImageAnchor.TopLeft or ImageAnchor.TopCenter or ImageAnchor.TopRight => placement.FrameY + placement.FrameHeight - drawnHeight,
            ImageAnchor.BottomLeft or ImageAnchor.BottomCenter or ImageAnchor.BottomRight => placement.FrameY,
            _ => placement.FrameY + (placement.FrameHeight - drawnHeight) / 2d,
        };
}
