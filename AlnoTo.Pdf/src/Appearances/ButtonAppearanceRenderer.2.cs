using System;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Renderer for button appearance streams: the "On" state shows a black check
/// mark for checkboxes or a filled dot for radio buttons, the "Off" state
/// shows only the optional background and border.
/// </summary>
public static class ButtonAppearanceRenderer
{
    /// <summary>
    /// Four cubic curves with control points this fraction of the radius along each tangent
    /// approximate a circle.
    /// </summary>
    private const double BezierK = 0.5523; // (4/3)*(sqrt(2)-1)

    /// <summary>
    /// Builds the content stream for the "On" appearance state.
    /// </summary>
    public static byte[] RenderOn(ButtonAppearanceRequest request, ColorSpaceResourceAllocator? colorSpaces = null)
    {
        ContentStreamBuilder builder = new();
        // The background and border go first so the check mark or dot paints over them.
        DrawBackgroundAndBorder(builder, request, colorSpaces);
        if (request.Radio)
        {
            DrawDot(builder, request);
        }
        else
        {
            DrawCheckmark(builder, request);
        }

        return builder.ToBytes();
    }

    /// <summary>
    /// Builds the content stream for the "Off" appearance state.
    /// </summary>
    public static byte[] RenderOff(ButtonAppearanceRequest request, ColorSpaceResourceAllocator? colorSpaces = null)
    {
        ContentStreamBuilder builder = new();
        DrawBackgroundAndBorder(builder, request, colorSpaces);
        return builder.ToBytes();
    }

    private static void DrawCheckmark(ContentStreamBuilder builder, ButtonAppearanceRequest r)
    {
        builder.SetStrokeGray(0.0);
        // The stroke is 8% of the shorter side, but never thinner than 1. A 10x10 box gives 0.8,
        // raised to 1.0; a 20x30 box gives 1.6.
        builder.SetLineWidth(Math.Max(1.0, Math.Min(r.Width, r.Height) * 0.08));
        // The points are fractions of the box, so the mark scales with the widget.
        builder.MoveTo(0.2 * r.Width, 0.5 * r.Height)
            .LineTo(0.42 * r.Width, 0.30 * r.Height)
            .LineTo(0.78 * r.Width, 0.72 * r.Height)
            .Stroke();
    }

    private static void DrawDot(ContentStreamBuilder builder, ButtonAppearanceRequest r)
    {
        builder.SetFillGray(0.0);
        double cx = 0.5 * r.Width;
        double cy = 0.5 * r.Height;
        double rad = Math.Min(r.Width, r.Height) * 0.30;
        // For a 20x20 box, rad = 6 and k ≈ 3.31.
        double k = rad * BezierK;
        builder.MoveTo(cx + rad, cy)
            .CurveTo(cx + rad, cy + k, cx + k, cy + rad, cx, cy + rad)
            .CurveTo(cx - k, cy + rad, cx - rad, cy + k, cx - rad, cy)
            .CurveTo(cx - rad, cy - k, cx - k, cy - rad, cx, cy - rad)
            .CurveTo(cx + k, cy - rad, cx + rad, cy - k, cx + rad, cy)
            .ClosePath()
            .Fill();
    }

    private static void DrawBackgroundAndBorder(ContentStreamBuilder builder, ButtonAppearanceRequest r, ColorSpaceResourceAllocator? colorSpaces)
    {
        if (!r.BackgroundColor.IsEmpty)
        {
            AppearanceColors.ApplyFill(builder, r.BackgroundColor, colorSpaces);
            builder.Rectangle(0.0, 0.0, r.Width, r.Height).Fill();
        }

        if (!r.BorderColor.IsEmpty && r.BorderWidth > 0.0)
        {
            AppearanceColors.ApplyStroke(builder, r.BorderColor, colorSpaces);
            builder.SetLineWidth(r.BorderWidth);
            // A stroke is centred on its path, so insetting by half the width keeps the border
            // inside the box. Width 2 on 20x20 strokes the rectangle (1, 1, 18, 18).
            double half = r.BorderWidth / 2.0;
            builder.Rectangle(half, half, r.Width - r.BorderWidth, r.Height - r.BorderWidth).Stroke();
        }
    }
}
