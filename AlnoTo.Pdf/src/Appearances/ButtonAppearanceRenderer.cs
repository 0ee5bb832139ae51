using System;

using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// Renders the on/off appearance streams for checkboxes and radio buttons. The glyph is vector-drawn
    /// from lines and Bézier curves, so no glyph font is needed.
    /// </summary>
    public static class ButtonAppearanceRenderer
    {
        /// <summary>
        /// The standard magic constant that approximates a quarter circle with a cubic Bézier curve.
        /// </summary>
        private const double BezierCircleFactor = 0.5523;

        /// <summary>
        /// Renders the appearance shown while the field is checked.
        /// </summary>
        /// <param name="request">The geometry and colours to render with.</param>
        /// <param name="colorSpaces">The <c>/ColorSpace</c> allocator to use for the request's colours,
        /// or <see langword="null"/>.</param>
        /// <returns>The content-stream bytes.</returns>
        public static byte[] RenderOn(ButtonAppearanceRequest request, ColorSpaceResourceAllocator? colorSpaces = null)
        {
            ContentStreamBuilder builder = new ContentStreamBuilder();
            // The frame is drawn first so the glyph paints over the background fill.
            AppendFrame(builder, request, colorSpaces);
            if (request.Radio)
            {
                AppendDot(builder, request);
            }
            else
            {
                AppendCheckMark(builder, request);
            }
            return builder.ToBytes();
        }

        /// <summary>
        /// Renders the appearance shown while the field is unchecked: only its background and border.
        /// </summary>
        /// <param name="request">The geometry and colours to render with.</param>
        /// <param name="colorSpaces">The <c>/ColorSpace</c> allocator to use; see
        /// <see cref="RenderOn"/>.</param>
        /// <returns>The content-stream bytes.</returns>
        public static byte[] RenderOff(ButtonAppearanceRequest request, ColorSpaceResourceAllocator? colorSpaces = null)
        {
            ContentStreamBuilder builder = new ContentStreamBuilder();
            AppendFrame(builder, request, colorSpaces);
            return builder.ToBytes();
        }

        private static void AppendCheckMark(ContentStreamBuilder builder, ButtonAppearanceRequest request)
        {
            // The glyph is always black, whatever colours the request carries.
            builder.SetStrokeGray(0.0);
            // The stroke is 8% of the shorter side, never under 1 unit: a 20×20 field gets 1.6,
            // and a 10×10 field gets 1.0 rather than 0.8.
            builder.SetLineWidth(Math.Max(1.0, Math.Min(request.Width, request.Height) * 0.08));
            // Points are fractions of the rectangle, so the mark scales with the field; on 20×20
            // it runs (4,10) → (8.4,6) → (15.6,14.4).
            builder.MoveTo(0.20 * request.Width, 0.50 * request.Height)
                   .LineTo(0.42 * request.Width, 0.30 * request.Height)
                   .LineTo(0.78 * request.Width, 0.72 * request.Height)
                   .Stroke();
        }

        private static void AppendDot(ContentStreamBuilder builder, ButtonAppearanceRequest request)
        {
            builder.SetFillGray(0.0);

            double cx = 0.5 * request.Width;
            double cy = 0.5 * request.Height;
            // The dot's diameter is 60% of the shorter side; a 20×10 field gets radius 3 and kappa
            // about 1.657.
            double radius = Math.Min(request.Width, request.Height) * 0.30;
            double kappa = radius * BezierCircleFactor;

            // Four quarter arcs run counter-clockwise from the rightmost point back to it.
            builder.MoveTo(cx + radius, cy)
                   .CurveTo(cx + radius, cy + kappa, cx + kappa, cy + radius, cx, cy + radius)
                   .CurveTo(cx - kappa, cy + radius, cx - radius, cy + kappa, cx - radius, cy)
                   .CurveTo(cx - radius, cy - kappa, cx - kappa, cy - radius, cx, cy - radius)
                   .CurveTo(cx + kappa, cy - radius, cx + radius, cy - kappa, cx + radius, cy)
                   .ClosePath()
                   .Fill();
        }

        private static void AppendFrame(ContentStreamBuilder builder, ButtonAppearanceRequest request, ColorSpaceResourceAllocator? colorSpaces)
        {
            if (!request.BackgroundColor.IsEmpty)
            {
                AppearanceColors.ApplyFill(builder, request.BackgroundColor, colorSpaces);
                builder.Rectangle(0.0, 0.0, request.Width, request.Height).Fill();
            }

            if (!request.BorderColor.IsEmpty && request.BorderWidth > 0.0)
            {
                AppearanceColors.ApplyStroke(builder, request.BorderColor, colorSpaces);
                builder.SetLineWidth(request.BorderWidth);

                // A stroke straddles its path, so insetting by half the width keeps the whole
                // border inside the rectangle; width 2 gives a rectangle at (1,1) of size Width−2
                // by Height−2.
                double inset = request.BorderWidth / 2.0;
                builder.Rectangle(inset, inset, request.Width - request.BorderWidth, request.Height - request.BorderWidth).Stroke();
            }
        }
    }
}
