using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Renders simple variable-text appearances (text fields, free text) as a clipped
/// <c>/Tx BMC … EMC</c> text block, with automatic font sizing, comb and multiline layout.
/// </summary>
public static class TextAppearanceRenderer
{
    // Auto size is capped at 12 points.
    private const double AutoMax = 12.0;
    // Auto size never shrinks below 4 points.
    private const double AutoMin = 4.0;

    /// <summary>Render with the PDF Standard font (Helvetica), new resources and the default geometry.</summary>
    public static byte[] Render(TextAppearanceRequest request)
    {
        var font = new ResolvedFont(PhysicalFont.Standard(StandardFont.Helvetica), fallback: null, FallbackMode.None);
        var allocator = new FontResourceAllocator(startIndex: 0);
        return Render(request, font, allocator).ToBytes();
    }

    /// <summary>
    /// Compose a text appearance into a deferred content stream. A <c>Tf</c> is emitted only
    /// where the font resource changes. A missing <paramref name="geometry"/> uses the
    /// annotation geometry.
    /// </summary>
    public static RenderedAppearance Render(TextAppearanceRequest request,
        ResolvedFont font, FontResourceAllocator allocator,
        ColorSpaceResourceAllocator? colorSpaces = null,
        AppearanceTextGeometry? geometry = null)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(allocator);
        geometry ??= AppearanceTextGeometry.Annotation;
        var deferred = new DeferredAppearanceContent();
        Paint(deferred.Builder, request, colorSpaces);

        // Without a border colour the width is treated as 0, so the insets ignore it.
        var borderWidth = !request.BorderColor.IsEmpty ? request.BorderWidth : 0;
        var inset = geometry.HorizontalInset(borderWidth);
        var vInset = geometry.VerticalInset(borderWidth);
        // Clamped so the clip rectangle never has a negative size.
        var innerW = Math.Max(0, request.Width - 2 * inset);
        var innerH = Math.Max(0, request.Height - 2 * vInset);

        var text = request.Text ?? string.Empty;
        // With innerH 10, byHeight is 8.5. With a unit width of 5 and innerW 100, byWidth is 20,
        // so the size is 8.5. With a unit width of 50, byWidth is 2, which is clamped up to 4.
        var size = ResolveSize(request.FontSize, text, innerW, innerH, font.Measure);
        var lineWidth = font.Measure(text, size);

        // Quadding 1 centres the text and 2 right-aligns it. Overlong text starts at the inset.
        // This value is used only for single-line layout.
        var leftX = request.Quadding switch
        {
            1 => inset + Math.Max(0, (innerW - lineWidth) / 2),
            2 => inset + Math.Max(0, innerW - lineWidth),
            _ => inset
        };
        var primary = font.Primary;
        var baseline = geometry.SingleLineBaseline(request.Height, size, primary);

        // The clip lives inside the saved state, so RestoreState removes it.
        deferred.Builder.BeginMarkedContent("Tx").SaveState();
        deferred.Builder.Rectangle(inset, vInset, innerW, innerH).Clip();
        deferred.Builder.BeginText();

        var showState = new FontShowState();
        // The first font is set up front and recorded, so ShowRuns does not emit a Tf again for
        // the first run. Empty text emits no Tf.
        if (text.Length > 0)
        {
            var firstRun = font.Resolve(text).Runs[0];
            var firstName = allocator.NameFor(firstRun.Font);
            showState.Set(firstName);
            deferred.Builder.SetFont(firstName, size);
        }
        AppearanceColors.ApplyTextFill(deferred.Builder, request.TextColor, colorSpaces);

        // Comb takes precedence over multiline. Comb without a positive MaxLength falls through to
        // the other layouts.
        if (request.Comb && request.MaxLength is { } comb && comb > 0)
            ShowComb(deferred, text, comb, size, inset, innerW, baseline, font, allocator, showState);
        else if (request.Multiline)
            ShowMultiline(deferred, text, size, inset, borderWidth, innerW, request.Height,
                font, allocator, primary, showState, geometry);
        else
        {
            deferred.Builder.MoveText(leftX, baseline);
            ShowRuns(deferred, text, size, font, allocator, showState);
        }

        deferred.Builder.EndText();
        deferred.Builder.RestoreState().EndMarkedContent();
        // showState.First reports the first font name that was used.
        return new RenderedAppearance(deferred.Finish(), allocator, size, showState.First);
    }

    // ------------------------------------------------------------------
    // Painting and sizing
    // ------------------------------------------------------------------

    private static void Paint(ContentStreamBuilder b, TextAppearanceRequest request,
        ColorSpaceResourceAllocator? colorSpaces)
    {
        if (!request.BackgroundColor.IsEmpty)
        {
            AppearanceColors.ApplyFill(b, request.BackgroundColor, colorSpaces);
            // The background is painted first so the border is drawn over it.
            b.Rectangle(0, 0, request.Width, request.Height).Fill();
        }
        if (!request.BorderColor.IsEmpty && request.BorderWidth > 0)
        {
            AppearanceColors.ApplyStroke(b, request.BorderColor, colorSpaces);
            b.SetLineWidth(request.BorderWidth);
            // The stroke is centred on its path. Insetting by half the width keeps it inside the
            // box, so width 2 gives a rectangle at 1,1 of size W-2 by H-2.
            var half = request.BorderWidth / 2;
            b.Rectangle(half, half, request.Width - request.BorderWidth, request.Height - request.BorderWidth).Stroke();
        }
    }

    // Auto size: the smaller of 85% of the inner height and the size at which the text fills
    // the inner width, clamped to [4, 12]; a missing height or width falls back to 12.
    private static double ResolveSize(double requested, string text, double innerW, double innerH,
        Func<string, double, double> measure)
    {
        // An explicit positive size is used as given and is not clamped.
        if (requested > 0) return requested;
        var byHeight = innerH > 0 ? innerH * 0.85 : AutoMax;
        var unitWidth = measure(text, 1.0);
        // Empty text measures 0, so only the height and the cap limit the size.
        var byWidth = unitWidth > 0 && innerW > 0 ? innerW / unitWidth : AutoMax;
        return Math.Clamp(Math.Min(byHeight, byWidth), AutoMin, AutoMax);
    }

    // ------------------------------------------------------------------
    // Show operators: split text into runs; switch Tf only at run boundaries
    // ------------------------------------------------------------------

    private static void ShowRuns(DeferredAppearanceContent b, string text, double size,
        ResolvedFont font, FontResourceAllocator allocator, FontShowState state)
    {
        foreach (var run in font.Resolve(text).Runs)
        {
            var name = allocator.NameFor(run.Font);
            if (!string.Equals(state.Current, name, StringComparison.Ordinal))
            {
                b.Builder.SetFont(name, size);
                state.Set(name);
            }
            b.ShowRun(allocator, run.Font, run.Text);
        }
    }

    /// <summary>Comb fields place each character in a fixed slot; indexing is by <c>char</c>
    /// position (a surrogate pair occupies two slots), not by code point.</summary>
    private static void ShowComb(DeferredAppearanceContent b, string text, int maximum, double size,
        double inset, double innerW, double baseline, ResolvedFont font,
        FontResourceAllocator allocator, FontShowState state)
    {
        // The caller guarantees maximum > 0. With innerW 100 and maximum 10, each cell is 10 wide.
        var cell = innerW / maximum;
        // Characters beyond the maximum are not drawn.
        var count = Math.Min(text.Length, maximum);
        double previousX = 0;
        for (var index = 0; index < count; index++)
        {
            var one = text[index].ToString();                 // one UTF-16 character per cell
            var glyphWidth = font.Measure(one, size);
            var slotX = inset + index * cell;
            // A glyph wider than its cell starts at the slot's left edge instead of shifting left
            // into the previous slot.
            var x = slotX + Math.Max(0, (cell - glyphWidth) / 2);
            // Text positioning moves are relative to the previous cell's start, so only the
            // difference is applied, and the baseline drop is applied once on the first cell. With
            // inset 2, cell 10 and a 6-wide glyph, the first x is 4, and the next cell moves by 12
            // if its glyph is also 6 wide.
            b.Builder.MoveText(x - previousX, index == 0 ? baseline : 0);
            ShowRuns(b, one, size, font, allocator, state);
            previousX = x;
        }
    }

    private static void ShowMultiline(DeferredAppearanceContent b, string text, double size,
        double inset, double borderWidth, double innerW, double height,
        ResolvedFont font, FontResourceAllocator allocator, PhysicalFont primary, FontShowState state,
        AppearanceTextGeometry geometry)
    {
        var leading = geometry.Leading(size, primary);
        var start = geometry.FirstLineBaseline(height, borderWidth, size, primary);

        var first = true;
        foreach (var line in Wrap(text, size, innerW, font.Measure))
        {
            // The first row moves to its start; each later row moves down by the leading.
            b.Builder.MoveText(first ? inset : 0, first ? start : -leading);
            ShowRuns(b, line, size, font, allocator, state);
            first = false;
        }
    }

    /// <summary>Split into paragraphs at explicit breaks and wrap each one; a paragraph
    /// without content still supplies a blank row.</summary>
    private static IEnumerable<string> Wrap(string text, double size, double width,
        Func<string, double, double> measure)
    {
        // "\r\n" is listed before "\r" so that a CRLF pair counts as one break, not two.
        foreach (var paragraph in text.Split(["\r\n", "\r", ""], StringSplitOptions.None))
        {
            var any = false;
            foreach (var line in WrapParagraph(paragraph, size, width, measure))
            {
                any = true;
                yield return line;
            }
            // An empty paragraph still produces a blank row, so consecutive breaks keep their
            // vertical spacing.
            if (!any) yield return string.Empty;
        }
    }

    /// <summary>Wrap one paragraph on spaces, preserving runs of spaces exactly; a word wider
    /// than the row stays whole.</summary>
    private static IEnumerable<string> WrapParagraph(string paragraph, double size, double width,
        Func<string, double, double> measure)
    {
        var builder = new StringBuilder();
        foreach (var token in Tokens(paragraph))
        {
            // Space runs never start a new row; only a word that overflows does.
            if (token[0] != ' ' && builder.Length > 0 && measure($"{builder}{token}", size) > width)
            {
                yield return builder.ToString();
                builder.Clear();
            }
            // Trailing space runs stay on the current row. A word that is too wide for an empty
            // row is kept whole.
            builder.Append(token);
        }
        if (builder.Length > 0) yield return builder.ToString();
    }

    /// <summary>Split keeping space runs as their own tokens so nothing is collapsed away.</summary>
    private static IEnumerable<string> Tokens(string line)
    {
        var start = 0;
        while (start < line.Length)
        {
            // Tokens alternate between space runs and non-space runs and are never empty, so
            // WrapParagraph can test token[0].
            var space = line[start] == ' ';
            var end = start;
            while (end < line.Length && (line[end] == ' ') == space) end++;
            yield return line[start..end];
            start = end;
        }
    }
}
