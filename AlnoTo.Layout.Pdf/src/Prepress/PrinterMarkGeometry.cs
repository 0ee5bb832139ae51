/*
 * Turns a trim size, uniform bleed and pasteboard margins, and a set of enabled mark features into
 * a styleless drawing of crop lines, registration targets, color-bar patches and a
 * page-information line. Coordinates are page points measured from the lower-left corner of the
 * full canvas, which is pasteboard plus bleed plus trim on each axis. Compute checks bleed and
 * pasteboard space first, then builds each enabled feature in a fixed order; the color bar and the
 * text line carry their own space checks. Text width and encoding coverage come from caller
 * callbacks, so font metrics stay outside this class.
 */
using AlnoTo.Pdf.Colors;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Provides deterministic, device-independent printer-mark geometry.
/// </summary>
public static class PrinterMarkGeometry
{
    /// <summary>
    /// Approximates a quarter circle as a cubic Bezier curve.
    /// </summary>
    public const double CircleKappa = 0.5522847498307936;

    /// <summary>
    /// Computes printer-mark geometry around one prepared trim rectangle.
    /// </summary>
    /// <param name="marks">Enabled printer-mark features and geometry values.</param>
    /// <param name="trimWidth">Trim width in PDF page points.</param>
    /// <param name="trimHeight">Trim height in PDF page points.</param>
    /// <param name="bleed">Uniform trim-to-media margins in PDF page points.</param>
    /// <param name="pasteboard">Peripheral marks extent around the media.</param>
    /// <param name="pageIndex">Zero-based page index used in validation diagnostics.</param>
    /// <param name="spotColorSpaces">Resource-resolved Separation and DeviceN color spaces, in resource order.</param>
    /// <param name="measureText">Caller callback returning the Standard 14 Helvetica Bold width in PDF text units.</param>
    /// <param name="isTextRepresentable">Caller callback reporting whether the callback-owned Standard 14 encoding can represent text.</param>
    /// <returns>Immutable styleless geometry in first-added layered order.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="marks"/>, <paramref name="spotColorSpaces"/>, <paramref name="measureText"/>, or <paramref name="isTextRepresentable"/> is null.</exception>
    /// <exception cref="InvalidOperationException">An enabled feature requires bleed or canvas space that violates the configured margins.</exception>
    public static PrinterMarkDrawing Compute(
        PrinterMarks marks,
        double trimWidth,
        double trimHeight,
        PageBleed bleed,
        PageBleed pasteboard,
        int pageIndex,
        IReadOnlyList<PdfColorSpace> spotColorSpaces,
        Func<string, double, double> measureText,
        Func<string, bool> isTextRepresentable)
    {
        ArgumentNullException.ThrowIfNull(marks);
        ArgumentNullException.ThrowIfNull(spotColorSpaces);
        ArgumentNullException.ThrowIfNull(measureText);
        ArgumentNullException.ThrowIfNull(isTextRepresentable);

        double markLength = marks.MarkLengthPoints;
        double markOffset = marks.MarkOffsetPoints;
        double lineWidth = marks.LineWidthPoints;
        // mediaLeft and mediaBottom are the lower-left corner of the trim, which begins after the
        // pasteboard and bleed bands: with pasteboard 36 and bleed 9 on the left, the trim starts
        // at x = 45.
        double mediaLeft = pasteboard.Left + bleed.Left;
        double mediaBottom = pasteboard.Bottom + bleed.Bottom;
        double trimRight = mediaLeft + trimWidth;
        double trimTop = mediaBottom + trimHeight;
        // Validation runs before any list is filled, so a space violation throws without a partial
        // drawing.
        ValidateRequiredSpace(
            marks,
            bleed,
            pasteboard,
            markLength,
            markOffset,
            pageIndex);

        List<MarkLine> lines = [];
        List<MarkCircle> circles = [];
        if (marks.CropMarks)
        {
            // Each tuple is a trim corner with the outward signs along x and y; every corner adds
            // one horizontal and one vertical line, eight in all.
            foreach ((double cornerX, double cornerY, double xDirection, double yDirection) in
                     (ReadOnlySpan<(double, double, double, double)>)[
                         (mediaLeft, mediaBottom, -1, -1),
                         (trimRight, mediaBottom, 1, -1),
                         (mediaLeft, trimTop, -1, 1),
                         (trimRight, trimTop, 1, 1)])
            {
                // The horizontal line lies on the corner's y and runs outward from the offset to
                // offset plus length; at the lower-left corner with offset 9 and length 18 it
                // spans x − 9 to x − 27.
                lines.Add(new MarkLine(
                    cornerX + (xDirection * markOffset),
                    cornerY,
                    cornerX + (xDirection * (markOffset + markLength)),
                    cornerY));
                lines.Add(new MarkLine(
                    cornerX,
                    cornerY + (yDirection * markOffset),
                    cornerX,
                    cornerY + (yDirection * (markOffset + markLength))));
            }
        }

        if (marks.RegistrationMarks)
        {
            double centerX = (mediaLeft + trimRight) / 2;
            double centerY = (mediaBottom + trimTop) / 2;
            // Targets sit at the middle of each pasteboard band, for example half the bottom
            // pasteboard above the canvas bottom, and are centered on the trim along the other
            // axis.
            foreach ((double x, double y) in (ReadOnlySpan<(double, double)>)[
                         (centerX, pasteboard.Bottom / 2),
                         (centerX, trimTop + bleed.Top + (pasteboard.Top / 2)),
                         (pasteboard.Left / 2, centerY),
                         (trimRight + bleed.Right + (pasteboard.Right / 2), centerY)])
            {
                // A crosshair of markLength centered in a band at least markLength wide, as
                // ValidateRequiredSpace enforces, stays inside that band; the circle radius is
                // half of one crosshair arm.
                double half = markLength / 2;
                circles.Add(new MarkCircle(x, y, markLength / 4));
                // Crosshair lines follow all crop lines in the same list, so Lines holds crop
                // marks first when both features are on.
                lines.Add(new MarkLine(x - half, y, x + half, y));
                lines.Add(new MarkLine(x, y - half, x, y + half));
            }
        }

        // Full canvas extent; it is the right limit for the color bar and text, and the top from
        // which the text baseline is placed.
        double totalWidth = pasteboard.Left + bleed.Left + trimWidth + bleed.Right + pasteboard.Right;
        double totalHeight = trimTop + bleed.Top + pasteboard.Top;
        List<MarkPatch> patches = marks.ColorBar
            ? CreateColorBar(mediaLeft, markLength, totalWidth, pasteboard, spotColorSpaces, pageIndex)
            : [];
        MarkText? pageInformation = marks.PageInformation
            ? CreatePageInformation(marks, mediaLeft, totalWidth, totalHeight, pasteboard, pageIndex, measureText, isTextRepresentable)
            : null;

        // lineWidth passes through unchanged; none of the geometry above depends on it.
        return new PrinterMarkDrawing(lines, circles, lineWidth, patches, pageInformation);
    }

    private static List<MarkPatch> CreateColorBar(
        double left,
        double size,
        double totalWidth,
        PageBleed pasteboard,
        IReadOnlyList<PdfColorSpace> spotColorSpaces,
        int pageIndex)
    {
        // Patches hang from the top of the lower pasteboard band, so that band must be at least
        // one patch tall; the 1e-9 tolerance keeps an exactly equal value from failing on
        // rounding.
        if (pasteboard.Bottom < size - 0.000000001)
        {
            throw new InvalidOperationException(
                $"Page {pageIndex} requires lower pasteboard {size:0.###}pt to place gray/CMY/RGB color patches, but only {pasteboard.Bottom:0.###}pt is available.");
        }

        // Bottom edge of each patch; its top edge lands at pasteboard.Bottom, where the bottom
        // bleed begins.
        double y = pasteboard.Bottom - size;
        List<MarkPatch> patches = [];
        double x = left;
        // Sixteen process patches: for each of the four component slots, tints 1, 0.75, 0.5 and
        // 0.25 with the other three slots zero.
        foreach (int component in (ReadOnlySpan<int>)[0, 1, 2, 3])
        {
            foreach (double tint in (ReadOnlySpan<double>)[1, 0.75, 0.5, 0.25])
            {
                // A new array per patch keeps each patch's components separate, since the record
                // holds the array reference.
                double[] components = new double[4];
                components[component] = tint;
                patches.Add(new MarkPatch(x, y, size, null, components));
                x += size;
            }
        }

        // Each spot space adds one full-tint patch sized to its component count, after the process
        // patches and in resource order; an empty list adds nothing.
        foreach (PdfColorSpace space in spotColorSpaces)
        {
            double[] components = new double[space.ComponentCount];
            Array.Fill(components, 1);
            patches.Add(new MarkPatch(x, y, size, space, components));
            x += size;
        }

        // Overflow is found only after every patch is placed: left 45, size 10 and two spot spaces
        // give 18 patches ending at x = 225, which must not exceed totalWidth.
        if (x > totalWidth + 0.000000001)
        {
            throw new InvalidOperationException(
                $"Page {pageIndex} color bar starting at {left:0.###}pt ({patches.Count} patches at {size:0.###}pt) ends at {x:0.###}pt, but only {totalWidth:0.###}pt is available.");
        }

        return patches;
    }

    private static MarkText CreatePageInformation(
        PrinterMarks marks,
        double left,
        double totalWidth,
        double totalHeight,
        PageBleed pasteboard,
        int pageIndex,
        Func<string, double, double> measureText,
        Func<string, bool> isTextRepresentable)
    {
        double fontSize = marks.PageInformationFontSizePoints;
        // The text sits in the upper pasteboard band, which must be at least one font size tall.
        if (pasteboard.Top < fontSize - 0.000000001)
        {
            throw new InvalidOperationException(
                $"Page {pageIndex} requires upper pasteboard {fontSize:0.###}pt to place page-information text, but only {pasteboard.Top:0.###}pt is available.");
        }

        // Enabled optional source fields are joined in fixed order:
        // content headline before the publication/export date, and that timestamp before the page ordinal.
        List<string> segments = [];
        // A blank or whitespace-only headline is dropped rather than leaving an empty segment
        // between separators.
        if (!string.IsNullOrWhiteSpace(marks.PageInformationText))
        {
            segments.Add(marks.PageInformationText.Trim());
        }

        // Without a configured date the current clock time is used, so the same inputs can yield
        // different text and width across runs.
        DateTimeOffset date = marks.PageInformationDate ?? DateTimeOffset.Now;
        segments.Add(date.ToString("yyyy-MM-dd HH:mm zzz", System.Globalization.CultureInfo.InvariantCulture));
        // pageIndex is zero-based, so index 0 prints as "Page 1".
        segments.Add(string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "Page {0}",
            pageIndex + 1));
        string textRun = string.Join(" · ", segments);
        // Coverage is checked before measuring, so measureText only receives text the caller's
        // encoding accepts.
        if (!isTextRepresentable(textRun))
        {
            throw new InvalidOperationException(
                $"Page {pageIndex} page-information text contains characters outside printable WinAnsi/Edge-backend coverage.");
        }

        double textWidth = measureText(textRun, fontSize);
        // The text starts at the trim's left edge and must end within the canvas width, with the
        // same tolerance as the color bar.
        if (left + textWidth > totalWidth + 0.000000001)
        {
            throw new InvalidOperationException(
                $"Page {pageIndex} page-information text starting at {left:0.###}pt needs {textWidth:0.###}pt and ends at {left + textWidth:0.###}pt, but only {totalWidth:0.###}pt is available.");
        }

        // The baseline is one font size below the canvas top, raised by a quarter font size:
        // height 800 and size 8 give 794.
        return new MarkText(left, totalHeight - fontSize + (fontSize / 4), fontSize, textRun);
    }

    /// <summary>
    /// Checks each edge in bottom, top, left, right order and throws on the first one that fails.
    /// </summary>
    private static void ValidateRequiredSpace(
        PrinterMarks marks,
        PageBleed bleed,
        PageBleed pasteboard,
        double markLength,
        double markOffset,
        int pageIndex)
    {
        (string Edge, double Bleed, double Pasteboard)[] edges =
        [
            ("bottom", bleed.Bottom, pasteboard.Bottom),
            ("top", bleed.Top, pasteboard.Top),
            ("left", bleed.Left, pasteboard.Left),
            ("right", bleed.Right, pasteboard.Right),
        ];
        foreach ((string edge, double available, double peripheral) in edges)
        {
            if (marks.CropMarks)
            {
                // A crop mark must start at or beyond the bleed edge; an offset equal to the bleed
                // passes.
                if (markOffset < available - 0.000000001)
                {
                    throw new InvalidOperationException(
                        $"Page {pageIndex} {edge} crop-mark offset {markOffset:0.###}pt is inside the bleed {available:0.###}pt. Increase the bleed or lower trim size.");
                }

                // The mark's far end must fit inside bleed plus pasteboard: bleed 9, pasteboard
                // 18, offset 9 and length 18 need 27 and pass exactly.
                if (available + peripheral < markOffset + markLength - 0.000000001)
                {
                    throw new InvalidOperationException(
                        $"Page {pageIndex} {edge} canvas requires {markOffset + markLength:0.###}pt for crop marks, but only {available + peripheral:0.###}pt is available.");
                }
            }

            // Registration targets are centered in the pasteboard alone, so that band must hold
            // the full crosshair length.
            if (marks.RegistrationMarks && peripheral < markLength - 0.000000001)
            {
                throw new InvalidOperationException(
                    $"Page {pageIndex} {edge} canvas requires {markLength:0.###}pt for registration marks, but only {peripheral:0.###}pt is available.");
            }
        }
    }
}
