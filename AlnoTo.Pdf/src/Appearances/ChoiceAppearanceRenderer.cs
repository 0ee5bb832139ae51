using System;

using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// Renders list box and combo box normal appearance streams, with one font fallback chain shared by
    /// every option, so option text is shown with the fonts that can draw it.
    /// </summary>
    public static class ChoiceAppearanceRenderer
    {
        /// <summary>
        /// The most options drawn in one appearance.
        /// </summary>
        private const int MaximumDrawnOptions = 256;

        /// <summary>
        /// The point size used when <see cref="ChoiceAppearanceRequest.FontSize"/> is not positive.
        /// </summary>
        private const double DefaultFontSize = 12.0;

        /// <summary>
        /// Renders an appearance with a standard font and no colour-space allocator.
        /// </summary>
        /// <param name="request">The geometry, style, and option texts to render.</param>
        /// <returns>The content-stream bytes.</returns>
        public static byte[] Render(ChoiceAppearanceRequest request)
        {
            // Only the bytes are returned, so the allocator's names are discarded with it.
            ResolvedFont inter = new ResolvedFont(PhysicalFont.Standard(StandardFont.HelveticaBold));
            FontResourceAllocator allocator = new FontResourceAllocator(0);
            return Render(request, inter, allocator).ToBytes();
        }

        /// <summary>
        /// Renders a shared-font appearance.
        /// </summary>
        /// <param name="request">The geometry, style, and option texts to render.</param>
        /// <param name="font">The resolved font chain every option may fall back through.</param>
        /// <param name="allocator">The font allocator that names the fonts used.</param>
        /// <param name="colorSpaces">The allocator for <paramref name="request"/>'s colour spaces, or
        /// <see langword="null"/>.</param>
        public static RenderedAppearance Render(
            ChoiceAppearanceRequest request, ResolvedFont font, FontResourceAllocator allocator, ColorSpaceResourceAllocator? colorSpaces = null)
        {
            ArgumentNullException.ThrowIfNull(font);
            ArgumentNullException.ThrowIfNull(allocator);

            DeferredAppearanceContent content = new DeferredAppearanceContent();

            if (!request.BackgroundColor.IsEmpty)
            {
                AppearanceColors.ApplyFill(content.Builder, request.BackgroundColor, colorSpaces);
                content.Builder.Rectangle(0.0, 0.0, request.Width, request.Height).Fill();
            }

            if (!request.BorderColor.IsEmpty && request.BorderWidth > 0.0)
            {
                AppearanceColors.ApplyStroke(content.Builder, request.BorderColor, colorSpaces);
                content.Builder.SetLineWidth(request.BorderWidth);

                double inset = request.BorderWidth / 2.0;
                content.Builder.Rectangle(inset, inset, request.Width - request.BorderWidth, request.Height - request.BorderWidth).Stroke();
            }

            AppearanceTextGeometry geometry = AppearanceTextGeometry.FormField;
            // The border counts toward the insets only when it is actually drawn; this must match
            // the condition above.
            double border = !request.BorderColor.IsEmpty && request.BorderWidth > 0.0 ? request.BorderWidth : 0.0;
            double horizontalInset = geometry.HorizontalInset(border);
            double verticalInset = geometry.VerticalInset(border);
            // Clamped so a field narrower than both insets gets an empty clip instead of a
            // negative width.
            double contentWidth = Math.Max(0.0, request.Width - 2.0 * horizontalInset);
            double fontSize = request.FontSize > 0.0 ? request.FontSize : DefaultFontSize;
            double leading = geometry.Leading(fontSize, font.Primary);
            double contentTop = request.Height - verticalInset;
            // Options past 256 are never drawn, and a selection among them gets no highlight.
            int drawn = Math.Min(request.Options.Count, MaximumDrawnOptions);

            // The clip lives inside save/restore so it ends with this appearance; the state is
            // restored before the marked content closes to keep the nesting balanced.
            content.Builder.BeginMarkedContent("Tx").SaveState();
            content.Builder.Rectangle(horizontalInset, verticalInset, contentWidth, Math.Max(0.0, request.Height - 2.0 * verticalInset)).Clip();

            // A SelectedIndex of -1 or past the drawn options draws no highlight.
            if (request.SelectedIndex >= 0 && request.SelectedIndex < drawn)
            {
                // Highlight only the selected option's line.
                double selectedBottom = contentTop - (request.SelectedIndex + 1) * leading;
                content.Builder.SetFillRgb(SelectionShade[0], SelectionShade[1], SelectionShade[2]);
                // The band spans one leading below the top of the content; with contentTop 98 and
                // leading 14, option 1 covers 70 to 84. It is filled before the text so the text
                // paints over it.
                content.Builder.Rectangle(horizontalInset, selectedBottom, contentWidth, leading).Fill();
            }

            content.Builder.BeginText();
            // The text colour is set after the highlight, so the shade does not tint the option
            // text.
            AppearanceColors.ApplyTextFill(content.Builder, request.TextColor, colorSpaces);

            // One state spans every option, so a font operator is written only when the run's font
            // changes, even across lines.
            FontShowState state = new FontShowState();
            double firstBaseline = geometry.FirstLineBaseline(request.Height, border, fontSize, font.Primary);
            for (int index = 0; index < drawn; index++)
            {
                double baseline = firstBaseline - index * leading;
                // Text moves are relative to the previous line start: the first move sets the left
                // inset and first baseline, and each later one steps down a leading at the same x.
                content.Builder.MoveText(index == 0 ? horizontalInset : 0.0, index == 0 ? baseline : -leading);
                ShowRuns(content, request.Options[index], fontSize, font, allocator, state);
            }

            content.Builder.EndText();
            content.Builder.RestoreState().EndMarkedContent();
            return new RenderedAppearance(content.Finish(), allocator, fontSize, state.First);
        }

        private static void ShowRuns(
            DeferredAppearanceContent content, string text, double fontSize, ResolvedFont font, FontResourceAllocator allocator, FontShowState state)
        {
            foreach (FontRun run in font.Resolve(text).Runs)
            {
                string resourceName = allocator.NameFor(run.Font);
                // Resource names are compared ordinally; an unchanged name skips a redundant font
                // operator.
                if (!string.Equals(state.Current, resourceName, StringComparison.Ordinal))
                {
                    content.Builder.SetFont(resourceName, fontSize);
                    state.Set(resourceName);
                }

                content.ShowRun(allocator, run.Font, run.Text);
            }
        }

        // The light-blue shade behind the selected option.
        private static readonly double[] SelectionShade = [0.6, 0.75, 0.9];
    }
}
