/*
 * Builds the normal appearance stream for a text form field. It paints an optional background and
 * border, then picks a font size, either fixed or fitted to the box. It clips to the inset box and
 * shows the text as one aligned line, as comb cells, or as wrapped lines. Every path ends in
 * ShowRuns, which splits text into runs by the physical font covering each character. A shared
 * FontShowState records the current resource so that a Tf is written only when the resource name
 * changes. Insets, baselines and leading come from an AppearanceTextGeometry, which defaults to
 * the annotation geometry.
 */
using System.Collections.Generic;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Fonts;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// Renders text-field appearance streams (AcroForm widget /AP /N) with embedded-font glyph
    /// substitution: each character is shown in whichever physical font of a <see cref="ResolvedFont"/>
    /// chain covers it (PDF 32000-1:2008, 12.7.3.3, Tables 225-228).
    /// </summary>
    public static class TextAppearanceRenderer
    {
        /// <summary>
        /// Bounds that auto-sized text is clamped to in ResolveFontSize; they do not apply to a
        /// positive requested size.
        /// </summary>
        private const double MaxAutoSize = 12d;
        private const double MinAutoSize = 4d;

        /// <summary>Standard-14 convenience overload (single physical font, no subset).</summary>
        public static byte[] Render(TextAppearanceRequest request)
        {
            // Uses Helvetica with strict fallback, a new allocator starting at 0, and no
            // colour-space allocator or custom geometry.
            ResolvedFont font = new ResolvedFont(PhysicalFont.Standard(StandardFont.Helvetica), null, FallbackMode.Strict);
            FontResourceAllocator allocator = new FontResourceAllocator(0);
            return Render(request, font, allocator, null, null).ToBytes();
        }

        /// <summary>
        /// Returns the deferred content together with the allocator, the chosen size and the first
        /// font resource recorded in the shared show state.
        /// </summary>
        public static RenderedAppearance Render(
            TextAppearanceRequest request,
            ResolvedFont font,
            FontResourceAllocator allocator,
            ColorSpaceResourceAllocator colorSpaces = null,
            AppearanceTextGeometry geometry = null)
        {
            System.ArgumentNullException.ThrowIfNull(font);
            System.ArgumentNullException.ThrowIfNull(allocator);
            if (geometry == null)
            {
                geometry = AppearanceTextGeometry.Annotation;
            }
            DeferredAppearanceContent content = new DeferredAppearanceContent();
            DrawBackgroundAndBorder(content.Builder, request, colorSpaces);

            // A border width only widens the inset when a border colour is set, which matches
            // DrawBackgroundAndBorder, because it strokes nothing without a colour.
            double border = request.BorderColor.IsEmpty ? 0d : request.BorderWidth;
            double padX = geometry.HorizontalInset(border);
            double padY = geometry.VerticalInset(border);
            // The Max keeps the inner box from going negative when the insets exceed the field:
            // width 4 with padX 3 gives 0, not -2.
            double innerWidth = System.Math.Max(0d, request.Width - 2 * padX);
            double innerHeight = System.Math.Max(0d, request.Height - 2 * padY);
            string text = request.Text ?? "";

            // Auto-fitting measures the whole text as one line, even for multiline and comb
            // fields.
            double size = ResolveFontSize(request.FontSize, text, innerWidth, innerHeight, font.Measure);
            double textWidth = font.Measure(text, size);
            double lineX;
            switch (request.Quadding)
            {
                case 1: // centered
                    // Centred example: innerWidth 100 and textWidth 40 give lineX = padX + 30.
                    // Text wider than the box clamps to padX and overflows to the right, where the
                    // clip cuts it off.
                    lineX = padX + System.Math.Max(0d, (innerWidth - textWidth) / 2d);
                    break;
                case 2: // right
                    lineX = padX + System.Math.Max(0d, innerWidth - textWidth);
                    break;
                default: // left
                    lineX = padX;
                    break;
            }

            PhysicalFont primary = font.Primary;
            // The baseline is derived from the full field height, not from innerHeight.
            double baseline = geometry.SingleLineBaseline(request.Height, size, primary);

            // The state is saved inside the Tx marked content so that the clip below is undone by
            // the restore before EMC.
            content.Builder.BeginMarkedContent("Tx").SaveState();
            content.Builder.Rectangle(padX, padY, innerWidth, innerHeight).Clip();
            content.Builder.BeginText();
            FontShowState fonts = new FontShowState();
            if (text.Length > 0)
            {
                // A Tf is set before the text colour and before any showing branch. It uses the
                // first run's resource, so ShowRuns finds it already current and skips a duplicate
                // Tf. Empty text gets no Tf at all.
                string initialResource = allocator.NameFor(font.Resolve(text).Runs[0].Font);
                fonts.Set(initialResource);
                content.Builder.SetFont(initialResource, size);
            }
            AppearanceColors.ApplyTextFill(content.Builder, request.TextColor, colorSpaces);

            // Comb takes precedence over Multiline but needs a positive MaxLength; otherwise
            // control falls through to the other branches.
            if (request.Comb && request.MaxLength is int cells && cells > 0)
            {
                ShowCombRuns(content, text, cells, size, padX, innerWidth, baseline, font, allocator, fonts);
            }
            else if (request.Multiline)
            {
                ShowMultilineRuns(content, text, size, padX, border, innerWidth, request.Height, font, allocator, primary, fonts, geometry);
            }
            else
            {
                content.Builder.MoveText(lineX, baseline);
                ShowRuns(content, text, size, font, allocator, fonts);
            }

            content.Builder.EndText();
            content.Builder.RestoreState().EndMarkedContent();
            return new RenderedAppearance(content.Finish(), allocator, size, fonts.First);
        }

        /// <summary>
        /// The background fills the whole field. The border rectangle is inset by half the line
        /// width so the stroke stays inside: width 2 on a 100x20 field strokes (1, 1, 98, 18).
        /// </summary>
        private static void DrawBackgroundAndBorder(ContentStreamBuilder builder, TextAppearanceRequest request, ColorSpaceResourceAllocator colorSpaces)
        {
            if (!request.BackgroundColor.IsEmpty)
            {
                AppearanceColors.ApplyFill(builder, request.BackgroundColor, colorSpaces);
                builder.Rectangle(0, 0, request.Width, request.Height).Fill();
            }
            if (!request.BorderColor.IsEmpty && request.BorderWidth > 0d)
            {
                AppearanceColors.ApplyStroke(builder, request.BorderColor, colorSpaces);
                builder.SetLineWidth(request.BorderWidth);
                double half = request.BorderWidth / 2d;
                builder.Rectangle(half, half, request.Width - request.BorderWidth, request.Height - request.BorderWidth).Stroke();
            }
        }

        /// <summary>
        /// A size of 0 or less means auto. Example: innerHeight 20 gives byHeight 17; text
        /// measuring 50 at size 1 in innerWidth 100 gives byWidth 2; the minimum, 2, is clamped up
        /// to 4.
        /// </summary>
        private static double ResolveFontSize(double requested, string text, double innerWidth, double innerHeight, System.Func<string, double, double> measure)
        {
            if (requested > 0d)
            {
                return requested;
            }
            double byHeight = innerHeight > 0d ? innerHeight * 0.85d : MaxAutoSize;
            double atSizeOne = measure(text, 1d);
            // When the text measures 0 at size 1, or there is no width, the width limit falls back
            // to the maximum, so only height and the clamp decide.
            double byWidth = atSizeOne > 0d && innerWidth > 0d ? innerWidth / atSizeOne : MaxAutoSize;
            return System.Math.Clamp(System.Math.Min(byHeight, byWidth), MinAutoSize, MaxAutoSize);
        }

        private static IEnumerable<string> WrapLines(string text, double size, double innerWidth, System.Func<string, double, double> measure)
        {
            // "\r\n" is listed first so a CRLF counts as one break rather than two.
            foreach (string paragraph in text.Split(new[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None))
            {
                bool any = false;
                foreach (string line in WrapParagraph(paragraph, size, innerWidth, measure))
                {
                    any = true;
                    yield return line;
                }
                // An empty paragraph still yields an empty line, so blank lines keep their
                // vertical space.
                if (!any)
                {
                    yield return "";
                }
            }
        }

        /// <summary>
        /// Greedy wrapping, one paragraph at a time, using the space and word blocks from
        /// SplitIntoSpaceAndWordBlocks.
        /// </summary>
        private static IEnumerable<string> WrapParagraph(string paragraph, double size, double innerWidth, System.Func<string, double, double> measure)
        {
            StringBuilder current = new StringBuilder();
            foreach (string block in SplitIntoSpaceAndWordBlocks(paragraph))
            {
                // Only a word block can start a new line, and only when appending it to a
                // non-empty line would exceed innerWidth. Spaces therefore stay at the end of the
                // line. A single word wider than the box is emitted whole, not split.
                if (block[0] != ' ' && current.Length > 0 && measure(current + block, size) > innerWidth)
                {
                    yield return current.ToString();
                    current.Clear();
                }
                current.Append(block);
            }
            if (current.Length > 0)
            {
                yield return current.ToString();
            }
        }

        /// <summary>Splits a paragraph into alternating runs of spaces and non-space characters.</summary>
        private static IEnumerable<string> SplitIntoSpaceAndWordBlocks(string paragraph)
        {
            // Example: "a  b" yields "a", "  ", "b". Blocks are never empty, so block[0] in
            // WrapParagraph is always valid.
            int i = 0;
            while (i < paragraph.Length)
            {
                bool isSpace = paragraph[i] == ' ';
                int end = i;
                while (end < paragraph.Length && (paragraph[end] == ' ') == isSpace)
                {
                    end++;
                }
                yield return paragraph.Substring(i, end - i);
                i = end;
            }
        }

        /// <summary>
        /// Shows text by segmenting it into font runs, emitting a Tf only when the resource name
        /// changes between runs.
        /// </summary>
        private static void ShowRuns(
            DeferredAppearanceContent content,
            string text,
            double size,
            ResolvedFont font,
            FontResourceAllocator allocator,
            FontShowState fonts)
        {
            // Font state is shared across calls, so successive comb cells or lines in the same
            // font reuse one Tf.
            foreach (FontRun run in font.Resolve(text).Runs)
            {
                string resource = allocator.NameFor(run.Font);
                if (!string.Equals(fonts.Current, resource, System.StringComparison.Ordinal))
                {
                    content.Builder.SetFont(resource, size);
                    fonts.Set(resource);
                }
                content.ShowRun(allocator, run.Font, run.Text);
            }
        }

        private static void ShowCombRuns(
            DeferredAppearanceContent content,
            string text,
            int cells,
            double size,
            double padX,
            double innerWidth,
            double y,
            ResolvedFont font,
            FontResourceAllocator allocator,
            FontShowState fonts)
        {
            // Characters beyond the cell count are not shown.
            double cellWidth = cells > 0 ? innerWidth / cells : innerWidth;
            int count = System.Math.Min(text.Length, cells);
            double previousX = 0d;
            for (int i = 0; i < count; i++)
            {
                string source = text[i].ToString();
                double glyphWidth = font.Measure(source, size);
                // Each glyph is centred in its cell. For example, innerWidth 100 and 5 cells give
                // 20-wide cells, and an 8-wide glyph at index 2 lands at padX + 40 + 6.
                double thisX = padX + i * cellWidth + System.Math.Max(0d, (cellWidth - glyphWidth) / 2d);
                // Td offsets are relative to the start of the previous line, so x is passed as the
                // difference from the prior cell. Only the first move carries the baseline y.
                content.Builder.MoveText(thisX - previousX, i == 0 ? y : 0d);
                ShowRuns(content, source, size, font, allocator, fonts);
                previousX = thisX;
            }
        }

        private static void ShowMultilineRuns(
            DeferredAppearanceContent content,
            string text,
            double size,
            double padX,
            double borderWidth,
            double innerWidth,
            double height,
            ResolvedFont font,
            FontResourceAllocator allocator,
            PhysicalFont primary,
            FontShowState fonts,
            AppearanceTextGeometry geometry)
        {
            double leading = geometry.Leading(size, primary);
            double nextY = geometry.FirstLineBaseline(height, borderWidth, size, primary);
            bool first = true;
            foreach (string rawLine in WrapLines(text, size, innerWidth, font.Measure))
            {
                // The first move places the line at padX and the first baseline. Each later move
                // goes down by the leading with no x change, so every line starts at padX whatever
                // the quadding.
                content.Builder.MoveText(first ? padX : 0d, first ? nextY : -leading);
                ShowRuns(content, rawLine, size, font, allocator, fonts);
                first = false;
            }
        }
    }
}
