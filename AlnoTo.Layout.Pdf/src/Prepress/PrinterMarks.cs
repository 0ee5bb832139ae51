using AlnoTo.Pdf.Colors;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// One flat colour patch of the colour control strip, in page
/// coordinates.
/// </summary>
/// <param name="X">The lower-left X coordinate in points.</param>
/// <param name="Y">The lower-left Y coordinate in points, inside the
/// pasteboard so the patch never interferes with print artwork.</param>
/// <param name="Size">The edge length of the square patch in points.</param>
/// <param name="Space">The colour space the patch is painted in, or
/// <see langword="null"/> for a process patch in the job's own device
/// colour space.</param>
/// <param name="Components">The patch's colour components in the coordinate range of
/// <paramref name="Space"/> (0.0 to 1.0 for process spaces, tints for spot spaces).</param>
public readonly record struct MarkPatch(
    double X,
    double Y,
    double Size,
    PdfColorSpace? Space,
    IReadOnlyList<double> Components);

/// <summary>
/// A line of printed text marking, used for the page information text, in
/// page coordinates.
/// </summary>
/// <param name="X">The lower-left X coordinate of the text baseline in
/// points.</param>
/// <param name="BaselineY">The baseline Y coordinate in points.</param>
/// <param name="FontSize">The font size in points.</param>
/// <param name="Text">The text to print, representable in WinAnsi.</param>
public readonly record struct MarkText(double X, double BaselineY, double FontSize, string Text);

/// <summary>
/// Everything that decorates one side of a sheet: crop/registration marks,
/// the colour control strip and the page information.
/// </summary>
/// <param name="Lines">Straight marks such as crop marks and registration
/// crosses.</param>
/// <param name="Circles">Filled round marks such as registration targets.</param>
/// <param name="LineWidthPoints">The stroke width of the line marks in points.</param>
/// <param name="Patches">The colour control strip.</param>
/// <param name="PageInformation">The page information text, if enabled.</param>
public sealed record PrinterMarkDrawing(
    IReadOnlyList<MarkLine> Lines,
    IReadOnlyList<MarkCircle> Circles,
    double LineWidthPoints,
    IReadOnlyList<MarkPatch> Patches,
    MarkText? PageInformation);

/// <summary>
/// Computes the printer's-mark geometry of one output page in pure PDF
/// user-space geometry, independent of any rendering backend.
/// </summary>
/// <remarks>
/// The colour control strip holds one patch each of 100 %, 75 %, 50 % and
/// 25 % for cyan, magenta, yellow and black, followed by one 100 % patch per
/// spot colour. It is placed in the pasteboard below the lower sheet edge,
/// starting at the left trim edge; the edge length of every patch equals
/// <see cref="PrinterMarks.MarkLengthPoints"/>.
/// </remarks>
public static class PrinterMarkGeometry
{
    /// <summary>The ellipse magic number: the distance of a cubic Bezier
    /// control point from an end point, as a fraction of the radius, that
    /// best approximates a quarter circle.</summary>
    public const double CircleKappa = 0.5522847498307936;

    /// <summary>
    /// Computes the marks of one output page.
    /// </summary>
    /// <param name="marks">The page's printer's-mark configuration.</param>
    /// <param name="trimWidth">The trimmed page width in points.</param>
    /// <param name="trimHeight">The trimmed page height in points.</param>
    /// <param name="bleed">The per-edge bleed.</param>
    /// <param name="pasteboard">The per-edge pasteboard available for
    /// printer's marks.</param>
    /// <param name="pageIndex">The zero-based sheet index used in diagnostics.</param>
    /// <param name="spotColorSpaces">The job's spot colour spaces, first-used
    /// order, leftmost first on the strip.</param>
    /// <param name="measureText">Measures a string at a font size in
    /// points (standard 14-font metrics).</param>
    /// <param name="isTextRepresentable">Reports whether every character of a
    /// string can be printed in the standard 14 fonts (WinAnsi).</param>
    /// <returns>The page marks.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="marks"/>,
    /// <paramref name="spotColorSpaces"/> or the functions are
    /// <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">A pasteboard area is too
    /// narrow for the requested marks or the mark does not fit the sheet
    /// beside the trimmed area — raised, never clamped.</exception>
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

        var mark = marks.MarkLengthPoints;
        var offset = marks.MarkOffsetPoints;
        var lineWidth = marks.LineWidthPoints;
        // The origin is the lower-left sheet corner, so the trim box starts after the pasteboard
        // and the bleed. For example, pasteboard 36 and bleed 9 put the left trim edge at 45 pt.
        var left = pasteboard.Left + bleed.Left;
        var bottom = pasteboard.Bottom + bleed.Bottom;
        var right = left + trimWidth;
        var top = bottom + trimHeight;

        // Validation runs before any mark is built, so a layout that fails on any edge throws and
        // returns no partial drawing.
        Validate(marks, bleed, pasteboard, mark, offset, pageIndex);

        var lines = new List<MarkLine>();
        var circles = new List<MarkCircle>();

        if (marks.CropMarks)
        {
            // Four L-shaped marks: each arm starts at the mark offset from the
            // trim corner (outside the bleed) and extends the full mark length
            // outwards (into the pasteboard).
            foreach (var (cornerX, cornerY, signX, signY) in new[]
            {
                (left, bottom, -1.0, -1.0),
                (right, bottom, 1.0, -1.0),
                (left, top, -1.0, 1.0),
                (right, top, 1.0, 1.0),
            })
            {
                // Horizontal arm on the trim edge's Y. At the lower-left corner, offset 9 and
                // length 18 give an arm from left − 9 to left − 27.
                lines.Add(new MarkLine(
                    cornerX + (signX * offset),
                    cornerY,
                    cornerX + (signX * (offset + mark)),
                    cornerY));
                // Vertical arm, mirrored along Y with the same offset and length.
                lines.Add(new MarkLine(
                    cornerX,
                    cornerY + (signY * offset),
                    cornerX,
                    cornerY + (signY * (offset + mark))));
            }
        }

        if (marks.RegistrationMarks)
        {
            // A cross of two through-lines and a circle, centred on the page
            // median, one per edge: below the bottom edge, above the top edge,
            // left of the left edge and right of the right edge.
            var centerX = (left + right) / 2;
            var centerY = (bottom + top) / 2;
            foreach (var (x, y) in new[]
            {
                // Below the bottom edge.
                (centerX, pasteboard.Bottom / 2),
                // Above the top edge.
                (centerX, top + bleed.Top + (pasteboard.Top / 2)),
                // Left of the left edge.
                (pasteboard.Left / 2, centerY),
                // Right of the right edge.
                (right + bleed.Right + (pasteboard.Right / 2), centerY),
            })
            {
                // Validate requires pasteboard ≥ mark on every edge, so the cross stays inside the
                // strip. Pasteboard 20 and mark 18 give a cross from 1 to 19. The circle radius is
                // half an arm.
                var half = mark / 2;
                circles.Add(new MarkCircle(x, y, mark / 4));
                lines.Add(new MarkLine(x - half, y, x + half, y));
                lines.Add(new MarkLine(x, y - half, x, y + half));
            }
        }

        // The full sheet width is left pasteboard, left bleed, trim, right bleed and right
        // pasteboard. Only the strip and the page information are checked against it.
        var mediaWidth = pasteboard.Left + bleed.Left + trimWidth + bleed.Right + pasteboard.Right;
        var mediaTop = top + bleed.Top + pasteboard.Top;
        // An empty list rather than null when the strip is off, so callers can always enumerate
        // the patches.
        var patches = marks.ColorBar
            ? ComputeColorBar(left, mark, mediaWidth, pasteboard, spotColorSpaces, pageIndex)
            : new List<MarkPatch>();
        MarkText? pageInformation = null;
        if (marks.PageInformation)
        {
            pageInformation = ComputePageInformation(
                marks,
                left,
                mediaWidth,
                mediaTop,
                pasteboard,
                pageIndex,
                measureText,
                isTextRepresentable);
        }

        return new PrinterMarkDrawing(lines, circles, lineWidth, patches, pageInformation);
    }

    private static List<MarkPatch> ComputeColorBar(
        double trimLeft,
        double length,
        double mediaWidth,
        PageBleed pasteboard,
        IReadOnlyList<PdfColorSpace> spotColorSpaces,
        int pageIndex)
    {
        // The strip lies in the pasteboard below the lower sheet edge,
        // adjoining it and starting at the left trim edge. Process patches
        // carry no colour space and are painted in the job's device colour
        // space; spot patches carry their own colour space.
        if (pasteboard.Bottom < (length - 1e-9))
        {
            // Patches are never shrunk to fit. The 1e-9 tolerance still accepts a pasteboard equal
            // to the patch size after rounding.
            throw new InvalidOperationException(
                $"Seite {pageIndex}: die Hilfsflaeche an der Kante 'unten' ist zu schmal fuer den " +
                $"Farbstreifen. Benoetigt werden {length:0.###} pt (MarkLength = Feldkantenlaenge), " +
                $"vorhanden sind {pasteboard.Bottom:0.###} pt.");
        }

        // The patch tops meet the top of the bottom pasteboard, at the bleed edge. Pasteboard 36
        // and length 18 give patches from Y 18 to 36.
        var bottom = pasteboard.Bottom - length;
        var patches = new List<MarkPatch>();
        var cursor = trimLeft;

        // Four groups of 100/75/50/25 % patches for C, M, Y and K,
        // each patch printing a single colorant.
        for (var channel = 0; channel < 4; channel++)
        {
            foreach (var tint in new[] { 1.0, 0.75, 0.50, 0.25 })
            {
                // A fresh array per patch in C, M, Y, K order. Only the current channel is
                // non-zero, so each patch prints one colorant.
                var components = new double[4];
                components[channel] = tint;
                // A null space marks a process patch, painted in the job's device colour space.
                patches.Add(new MarkPatch(cursor, bottom, length, null, components));
                cursor += length;
            }
        }

        // One 100 % patch per spot colour.
        foreach (var space in spotColorSpaces)
        {
            var components = new double[space.ComponentCount];
            // Every component is set to 1.0, so a spot space with several components gets a full
            // tint in each.
            Array.Fill(components, 1.0);
            patches.Add(new MarkPatch(cursor, bottom, length, space, components));
            cursor += length;
        }

        // The strip holds 16 process patches plus one per spot colour, and its length is checked
        // only after all patches are placed. Length 18, two spots and trimLeft 45 end at 45 + 18 ×
        // 18 = 369 pt.
        if (cursor > mediaWidth + 1e-9)
        {
            throw new InvalidOperationException(
                $"Seite {pageIndex}: der Farbstreifen ist zu lang fuer das Papier. Er beginnt bei " +
                $"{trimLeft:0.###} pt und braucht {patches.Count} Felder a {length:0.###} pt " +
                $"(bis {cursor:0.###} pt); das Papier ist nur {mediaWidth:0.###} pt breit.");
        }

        return patches;
    }

    private static MarkText ComputePageInformation(
        PrinterMarks marks,
        double trimLeft,
        double mediaWidth,
        double mediaTop,
        PageBleed pasteboard,
        int pageIndex,
        Func<string, double, double> measureText,
        Func<string, bool> isTextRepresentable)
    {
        var size = marks.PageInformationFontSizePoints;
        // The top pasteboard must be at least one font size high to hold the text line.
        if (pasteboard.Top < (size - 1e-9))
        {
            throw new InvalidOperationException(
                $"Seite {pageIndex}: die Hilfsflaeche an der Kante 'oben' ist zu schmal fuer die " +
                $"Seiteninformation. Benoetigt werden {size:0.###} pt " +
                $"(PageInformationFontSize), vorhanden sind {pasteboard.Top:0.###} pt.");
        }

        // Optional text, then date and time, then the page number.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(marks.PageInformationText))
        {
            parts.Add(marks.PageInformationText.Trim());
        }

        // Without PageInformationDate the current local time is used, so repeated runs give
        // different text. The invariant culture keeps the format independent of the machine's
        // culture.
        var timestamp = marks.PageInformationDate ?? DateTimeOffset.Now;
        parts.Add(timestamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        // The printed page number is one-based, while the diagnostics use the zero-based
        // pageIndex.
        parts.Add(string.Format(CultureInfo.InvariantCulture, "Seite {0}", pageIndex + 1));

        var text = string.Join(" - ", parts);
        // Checked on the joined string before measuring, because the widths come from standard 14
        // font metrics.
        if (!isTextRepresentable(text))
        {
            throw new InvalidOperationException(
                $"Seite {pageIndex}: die Seiteninformation enthaelt Zeichen, die die Standard-14-Schrift " +
                $"der Marken nicht darstellen kann (nur WinAnsi). Betroffen ist ueblicherweise " +
                $"PrinterMarks.PageInformationText.");
        }

        var width = measureText(text, size);
        // Only the right sheet edge is checked, since the text always starts at the left trim
        // edge.
        if (trimLeft + width > mediaWidth + 1e-9)
        {
            throw new InvalidOperationException(
                $"Seite {pageIndex}: die Seiteninformation ist zu breit fuer das Papier. Sie beginnt " +
                $"bei {trimLeft:0.###} pt und ist {width:0.###} pt breit (bis {trimLeft + width:0.###} pt); " +
                $"das Papier ist nur {mediaWidth:0.###} pt breit.");
        }

        // The baseline is mediaTop − 0.75 × size, keeping a quarter size below it inside the top
        // pasteboard. Size 8 and mediaTop 800 give a baseline at 794, with the text box reaching
        // down to 792.
        return new MarkText(trimLeft, mediaTop - size + (0.25 * size), size, text);
    }

    private static void Validate(
        PrinterMarks marks,
        PageBleed bleed,
        PageBleed pasteboard,
        double length,
        double offset,
        int pageIndex)
    {
        // Crop and registration marks must stay inside the sheet with
        // margins — never clamped into the trimmed area, which would mark
        // the print itself. (The colour strip has its own pasteboard-width
        // guard in ComputeColorBar.)
        foreach (var (edge, edgeBleed, edgePasteboard) in new[]
        {
            ("unten", bleed.Bottom, pasteboard.Bottom),
            ("oben", bleed.Top, pasteboard.Top),
            ("links", bleed.Left, pasteboard.Left),
            ("rechts", bleed.Right, pasteboard.Right),
        })
        {
            if (marks.CropMarks)
            {
                // The arm must not start inside the bleed. An offset equal to the bleed is
                // allowed.
                if (offset < edgeBleed - 1e-9)
                {
                    throw new InvalidOperationException(
                        $"Seite {pageIndex}: die Schnittmarke an der Kante '{edge}' saesse im " +
                        $"Anschnitt. PrinterMarks.MarkOffset entspricht {offset:0.###} pt, der " +
                        $"Anschnitt dieser Kante ist aber {edgeBleed:0.###} pt breit. Der Versatz " +
                        $"muss mindestens so gross sein wie der Anschnitt.");
                }

                // Bleed plus pasteboard is the distance from the trim edge to the sheet edge.
                // Bleed 9, pasteboard 27, offset 9 and length 18 fit exactly in 36 pt.
                if ((edgeBleed + edgePasteboard) < (offset + length - 1e-9))
                {
                    throw new InvalidOperationException(
                        $"Seite {pageIndex}: die Hilfsflaeche an der Kante '{edge}' ist zu schmal fuer die " +
                        $"Schnittmarken. Benoetigt werden {offset + length:0.###} pt (MarkOffset + " +
                        $"MarkLength), vorhanden sind {edgeBleed + edgePasteboard:0.###} pt " +
                        $"(Anschnitt + Hilfsflaeche).");
                }
            }

            // Registration marks sit in the pasteboard alone, so bleed does not count here, unlike
            // for crop marks.
            if (marks.RegistrationMarks && (edgePasteboard < (length - 1e-9)))
            {
                throw new InvalidOperationException(
                    $"Seite {pageIndex}: die Hilfsflaeche an der Kante '{edge}' ist zu schmal fuer die " +
                    $"Passmarke. Benoetigt werden {length:0.###} pt (MarkLength), vorhanden sind {edgePasteboard:0.###} pt.");
            }
        }
    }
}
