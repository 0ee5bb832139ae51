using System;
using System.Linq;
using AlnoTo.Fonts;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Renderer producing a /AP /N form XObject for a list-box widget annotation.
/// </summary>
/// <remarks>
/// Options are drawn as plain, unwrapped lines from the field's top padding inside a
/// clipping Tx marked-content sequence; a selected index within the drawn lines is
/// highlighted behind its text.
/// </remarks>
public static class ChoiceAppearanceRenderer
{
    private const int MaxLines = 256;

    private const double DefaultFontSize = 12.0;

    private static readonly double[] HighlightRgb = { 0.6, 0.75, 0.9 };

    /// <summary>
    /// Builds an appearance with the standard 14 Helvetica font.
    /// </summary>
    public static byte[] Render(ChoiceAppearanceRequest request)
    {
        ResolvedFont font = new(PhysicalFont.Standard(StandardFont.Helvetica));
        FontResourceAllocator allocator = new(0);
        RenderedAppearance rendered = Render(request, font, allocator);
        return rendered.ToBytes();
    }

    /// <summary>
    /// Builds an appearance form XObject whose text is shown through <paramref name="font"/>.
    /// </summary>
    public static RenderedAppearance Render(ChoiceAppearanceRequest request, ResolvedFont font, FontResourceAllocator allocator, ColorSpaceResourceAllocator? colorSpaces = null)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(allocator);

        DeferredAppearanceContent content = new();
        if (!request.BackgroundColor.IsEmpty)
        {
            AppearanceColors.ApplyFill(content.Builder, request.BackgroundColor, colorSpaces);
            content.Builder.Rectangle(0.0, 0.0, request.Width, request.Height).Fill();
        }

        if (!request.BorderColor.IsEmpty && request.BorderWidth > 0.0)
        {
            AppearanceColors.ApplyStroke(content.Builder, request.BorderColor, colorSpaces);
            content.Builder.SetLineWidth(request.BorderWidth);
            double half = request.BorderWidth / 2.0;
            content.Builder.Rectangle(half, half, request.Width - request.BorderWidth, request.Height - request.BorderWidth).Stroke();
        }

        AppearanceTextGeometry geometry = AppearanceTextGeometry.FormField;
        // When no border was drawn, it counts as zero width so the text insets match what was
        // painted.
        double borderWidth = request.BorderColor.IsEmpty || request.BorderWidth <= 0.0 ? 0.0 : request.BorderWidth;
        double horizontalInset = geometry.HorizontalInset(borderWidth);
        double verticalInset = geometry.VerticalInset(borderWidth);
        // Clamped so a very narrow widget never produces a negative-width clip or highlight.
        double innerWidth = Math.Max(0.0, request.Width - 2.0 * horizontalInset);

        // A zero or negative size falls back to 12.
        double size = request.FontSize > 0.0 ? request.FontSize : DefaultFontSize;
        double leading = geometry.Leading(size, font.Primary);
        double boxTop = request.Height - verticalInset;

        // Options past 256 are not drawn, and a selection past the cap gets no highlight.
        int lineCount = Math.Min(request.Options.Count, MaxLines);

        // The clip sits inside save/restore so it ends with the Tx sequence and does not affect
        // later content.
        content.Builder.BeginMarkedContent("Tx").SaveState();
        content.Builder.Rectangle(horizontalInset, verticalInset, innerWidth, Math.Max(0.0, request.Height - 2.0 * verticalInset)).Clip();

        // The highlight is filled before the text so the text paints over it. A negative or
        // out-of-range index draws none.
        if (request.SelectedIndex >= 0 && request.SelectedIndex < lineCount)
        {
            // Row i spans from boxTop - (i+1)*leading up to boxTop - i*leading. With boxTop 98,
            // leading 14 and index 1, the bottom is 70.
            double highlightBottom = boxTop - ((request.SelectedIndex + 1) * leading);
            content.Builder.SetFillRgb(HighlightRgb[0], HighlightRgb[1], HighlightRgb[2]);
            content.Builder.Rectangle(horizontalInset, highlightBottom, innerWidth, leading).Fill();
        }

        content.Builder.BeginText();
        AppearanceColors.ApplyTextFill(content.Builder, request.TextColor, colorSpaces);
        FontShowState fonts = new();
        double firstBaseline = geometry.FirstLineBaseline(request.Height, borderWidth, size, font.Primary);
        for (int line = 0; line < lineCount; line++)
        {
            double baseline = firstBaseline - (line * leading);
            // Only the first move places the first baseline directly. Each later move is relative
            // and steps down one leading.
            content.Builder.MoveText(line == 0 ? horizontalInset : 0.0, line == 0 ? baseline : -leading);
            ShowRuns(content, request.Options[line], size, font, allocator, fonts);
        }

        content.Builder.EndText();
        content.Builder.RestoreState().EndMarkedContent();
        return new RenderedAppearance(content.Finish(), allocator, size, fonts.First);
    }

    /// <summary>
    /// Emits one text segment run by run so the /Tf switch points <paramref name="fonts"/> tracks
    /// match the actual run boundaries.
    /// </summary>
    private static void ShowRuns(DeferredAppearanceContent content, string text, double size, ResolvedFont font, FontResourceAllocator allocator, FontShowState fonts)
    {
        foreach (FontRun run in font.Resolve(text).Runs)
        {
            string name = allocator.NameFor(run.Font);
            // A font operator is emitted only when the run's font differs from the current one, so
            // runs in the same font share one switch.
            if (!string.Equals(fonts.Current, name, StringComparison.Ordinal))
            {
                content.Builder.SetFont(name, size);
                fonts.Set(name);
            }

            content.ShowRun(allocator, run.Font, run.Text);
        }
    }
}
