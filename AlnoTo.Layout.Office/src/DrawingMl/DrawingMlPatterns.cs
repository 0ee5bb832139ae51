/*
 * Maps preset names to eight row bytes and turns one preset into a repeating square cell. Each set
 * bit becomes a DotSize square in the foreground colour, drawn over an optional background that
 * covers the whole cell. Rows and Names read the shared static table, which nothing here writes to
 * after initialisation. Create looks up the same table and shifts the dots vertically by the page
 * height modulo CellSize, so tiles keep one phase with the page. It returns null for an unknown
 * name or a foreground with fewer than three components.
 */
#nullable enable

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// ECMA-376 '<c>a:pattFill</c>' presets as 8-row stipples (opaque
/// foreground over an optional opaque background).
/// Bit 7 of each row byte is the far-left pixel.
/// </summary>
public static class DrawingMlPatterns {
    /// <summary>
    /// The millimetre side of one dot of every preset cell — an absolute
    /// production constant, so fills stipple at one density regardless of
    /// the figure's size.
    /// </summary>
    public const double DotSize = 0.75;

    /// <summary>The millimetre side of the 8×8-dot preset cell.</summary>
    public const double CellSize = DotSize * 8;

    /// <summary>
    /// Ordinal comparison makes lookups exact and case-sensitive. Create indexes rows 0 to 7
    /// without checking, so every entry must hold at least eight bytes, and bytes past the eighth
    /// are ignored. Because the initializer uses indexer assignment, a repeated key silently
    /// replaces the earlier entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, byte[]> presets = new(StringComparer.Ordinal) {
        [DrawingMlTextVocabulary.PatternPercent90] = [0xFF, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80],
        [DrawingMlTextVocabulary.PatternBackwardDiagonal] = [0x00, 0x00, 0x88, 0x44, 0x22, 0x11, 0x00, 0x00],
        [DrawingMlTextVocabulary.PatternNarrowVerticalLine] = [0xF0, 0x00, 0x00, 0x00, 0x0F, 0x00, 0x00, 0x00],
        [DrawingMlTextVocabulary.PatternForwardDiagonal] = [0x00, 0x00, 0x11, 0x22, 0x44, 0x88, 0x00, 0x00],
        [DrawingMlTextVocabulary.PatternNarrowHorizontal] = [0x80, 0x80, 0x80, 0x80, 0x08, 0x08, 0x08, 0x08],
        [DrawingMlTextVocabulary.PatternDarkDownwardDiagonal] = [0x01, 0x02, 0x04, 0x08, 0x18, 0x24, 0x42, 0x81],
        [DrawingMlTextVocabulary.PatternSmallCheckerBoard] = [0x81, 0x42, 0x24, 0x18, 0x18, 0x24, 0x42, 0x81],
        [DrawingMlTextVocabulary.PatternTrellis] = [0x00, 0x10, 0x08, 0x10, 0x00, 0x80, 0x01, 0x80],
        [DrawingMlTextVocabulary.PatternSolidMediumGrid] = [0xCC, 0x66, 0x33, 0x99, 0xCC, 0x66, 0x33, 0x99],
        [DrawingMlTextVocabulary.PatternWideUpwardDiagonal] = [0xFF, 0xFF, 0x00, 0x00, 0xFF, 0xFF, 0x00, 0x00],
        [DrawingMlTextVocabulary.PatternWideDownwardDiagonal] = [0x33, 0x66, 0xCC, 0x99, 0x33, 0x66, 0xCC, 0x99],
        [DrawingMlTextVocabulary.PatternSolidMagenta] = [0xCC, 0xCC, 0xCC, 0xCC, 0xCC, 0xCC, 0xCC, 0xCC],
        [DrawingMlTextVocabulary.PatternForwardDiagonal2] = [0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01],
        [DrawingMlTextVocabulary.PatternBackwardDiagonalLight] = [0x80, 0x00, 0x22, 0x00, 0x08, 0x00, 0x22, 0x00],
        [DrawingMlTextVocabulary.PatternUpwardDiagonalL] = [0xAA, 0x00, 0x80, 0x00, 0x80, 0x00, 0x80, 0x00],
        [DrawingMlTextVocabulary.PatternSolidWhite] = [0xFF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00],
        [DrawingMlTextVocabulary.PatternLargeGrid] = [0xFF, 0x80, 0x80, 0x80, 0xFF, 0x08, 0x08, 0x08],
        [DrawingMlTextVocabulary.PatternHorizontalBrick] = [0xF0, 0xF0, 0xF0, 0xF0, 0x0F, 0x0F, 0x0F, 0x0F],
        [DrawingMlTextVocabulary.PatternWideDownwardDiagonal2] = [0xB1, 0x30, 0x03, 0x1B, 0xD8, 0xC0, 0x0C, 0x8D],
        [DrawingMlTextVocabulary.PatternVerticalBrick] = [0xFF, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80],
        [DrawingMlTextVocabulary.PatternSmallConfetti] = [0x88, 0x44, 0x22, 0x11, 0x88, 0x44, 0x22, 0x11],
        [DrawingMlTextVocabulary.PatternCross] = [0xFF, 0x00, 0x00, 0x00, 0xFF, 0x00, 0x00, 0x00],
        [DrawingMlTextVocabulary.PatternDottedGrid] = [0x11, 0x22, 0x44, 0x88, 0x11, 0x22, 0x44, 0x88],
        [DrawingMlTextVocabulary.PatternDotsVertical] = [0x88, 0x88, 0x88, 0x88, 0x88, 0x88, 0x88, 0x88],
        [DrawingMlTextVocabulary.PatternPercent50] = [0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00],
        [DrawingMlTextVocabulary.PatternSmallGrid] = [0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55],
        [DrawingMlTextVocabulary.PatternOutlinedDiamond] = [0x82, 0x44, 0x28, 0x10, 0x28, 0x44, 0x82, 0x01],
        [DrawingMlTextVocabulary.PatternHorizontal] = [0x80, 0x00, 0x08, 0x00, 0x80, 0x00, 0x08, 0x00],
        [DrawingMlTextVocabulary.PatternWideUpwardDiagonalDark] = [0x88, 0x00, 0x22, 0x00, 0x88, 0x00, 0x22, 0x00],
        [DrawingMlTextVocabulary.PatternDarkHorizontal] = [0x88, 0x22, 0x88, 0x22, 0x88, 0x22, 0x88, 0x22],
        [DrawingMlTextVocabulary.PatternDarkUpwardDiagonal] = [0xAA, 0x44, 0xAA, 0x11, 0xAA, 0x44, 0xAA, 0x11],
        [DrawingMlTextVocabulary.PatternDarkUpwardDiagonalDotted] = [0xAA, 0x55, 0xAA, 0x51, 0xAA, 0x55, 0xAA, 0x15],
        [DrawingMlTextVocabulary.PatternDashedUpwardDiagonal] = [0x80, 0x00, 0x00, 0x00, 0x08, 0x00, 0x00, 0x00],
        [DrawingMlTextVocabulary.PatternSolidUpwardDiagonal] = [0xAA, 0x55, 0xAA, 0x55, 0xAA, 0x55, 0xAA, 0x55],
        [DrawingMlTextVocabulary.PatternDarkDownwardDiagonalA] = [0xEE, 0x55, 0xBB, 0x55, 0xEE, 0x55, 0xBB, 0x55],
        [DrawingMlTextVocabulary.PatternSolidDownwardDiagonal] = [0x77, 0xDD, 0x77, 0xDD, 0x77, 0xDD, 0x77, 0xDD],
        [DrawingMlTextVocabulary.PatternSolidDarkDiagonal] = [0x77, 0xFF, 0xDD, 0xFF, 0x77, 0xFF, 0xDD, 0xFF],
        [DrawingMlTextVocabulary.PatternDotGridDense] = [0xEF, 0xFF, 0xFE, 0xFF, 0xEF, 0xFF, 0xFE, 0xFF],
        [DrawingMlTextVocabulary.PatternBackedBrick] = [0xFF, 0xFF, 0xFF, 0xF7, 0xFF, 0xFF, 0xFF, 0x7F],
        [DrawingMlTextVocabulary.PatternDarkVerticalLine] = [0xAA, 0x55, 0xAA, 0x55, 0xF0, 0xF0, 0xF0, 0xF0],
        [DrawingMlTextVocabulary.PatternSolidFirebrick] = [0x03, 0x84, 0x48, 0x30, 0x0C, 0x02, 0x01, 0x01],
        [DrawingMlTextVocabulary.PatternSolidDarkDownwardDiagonal] = [0x99, 0x66, 0x66, 0x99, 0x99, 0x66, 0x66, 0x99],
        [DrawingMlTextVocabulary.PatternBoldDiamond] = [0x80, 0x08, 0x40, 0x02, 0x10, 0x01, 0x20, 0x04],
        [DrawingMlTextVocabulary.PatternSolidCross] = [0xFF, 0x88, 0x88, 0x88, 0xFF, 0x88, 0x88, 0x88],
        [DrawingMlTextVocabulary.PatternWhiteDotDiamond] = [0x10, 0x38, 0x7C, 0xFE, 0x7C, 0x38, 0x10, 0x00],
        [DrawingMlTextVocabulary.PatternSmallSquare] = [0x77, 0x89, 0x8F, 0x8F, 0x77, 0x98, 0xF8, 0xF8],
        [DrawingMlTextVocabulary.PatternSolidDarkWide] = [0xFF, 0x66, 0xFF, 0x99, 0xFF, 0x66, 0xFF, 0x99],
        [DrawingMlTextVocabulary.PatternBackwardDiagonalDottedLight] = [0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80],
        [DrawingMlTextVocabulary.PatternForwardDiagonalDark] = [0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80],
        [DrawingMlTextVocabulary.PatternForwardDiagonalDashed] = [0x00, 0x18, 0x25, 0xC0, 0x00, 0x18, 0x25, 0xC0],
        [DrawingMlTextVocabulary.PatternForwardDiagonalLight] = [0xC1, 0xE0, 0x70, 0x38, 0x1C, 0x0E, 0x07, 0x83],
        [DrawingMlTextVocabulary.PatternBackwardDiagonalLight2] = [0x83, 0x07, 0x0E, 0x1C, 0x38, 0x70, 0xE0, 0xC1],
        [DrawingMlTextVocabulary.PatternNarrowHorizontalDark] = [0x88, 0x54, 0x22, 0x45, 0x88, 0x14, 0x22, 0x51],
        [DrawingMlTextVocabulary.PatternLightHorizontal] = [0x81, 0x42, 0x24, 0x18, 0x81, 0x42, 0x24, 0x18],
    };

    /// <summary>
    /// Every preset name this table answers. Treat as read-only.
    /// </summary>
    public static IReadOnlyCollection<string> Names => presets.Keys;

    /// <summary>The eight stipple rows of a preset (a fresh copy), or '<see langword="null"/>' when unknown.</summary>
    public static byte[]? Rows(string preset) => preset is not null && presets.TryGetValue(preset, out var rows) ? (byte[])rows.Clone() : null;

    /// <summary>
    /// The stipple rendered over '<paramref name="background"/>' as a page-coordinate
    /// tiling cell, its phase offset by '<paramref name="pageHeight"/>' so the
    /// pattern lines up with the page.
    /// '<see langword="null"/>' for an unknown preset.
    /// </summary>
    public static TilingPattern? Create(string preset, IReadOnlyList<double> foreground, IReadOnlyList<double>? background, double pageHeight) {
        // A null foreground throws here, before the preset is checked, while a null or unknown
        // preset only yields null below.
        ArgumentNullException.ThrowIfNull(foreground);
        // Only components 0 to 2 are ever read, so extra colour components are ignored.
        if (preset is null || !presets.TryGetValue(preset, out var rows) || foreground.Count < 3)
            return null;
        // The offset is the page height modulo the 6 mm cell: 297 gives 3, and 13 gives 1. NaN or
        // infinite heights give no shift.
        var offset = double.IsFinite(pageHeight) ? pageHeight % CellSize : 0d;
        // C# keeps the sign of the dividend in %, so a height of -4 gives -4, and adding 6 turns
        // it into 2. This keeps the offset within [0, CellSize).
        if (offset < 0d)
            offset += CellSize;
        // The callback draws one CellSize by CellSize cell, and the TilingPattern returned by
        // TilingPattern.Create repeats it.
        return TilingPattern.Create(CellSize, CellSize, cell => {
            // A background with fewer than three components counts as none, so no rectangle is
            // painted under the dots.
            if (background is not null && background.Count >= 3)
                cell.SetFillRgb(background[0], background[1], background[2]).Rectangle(0d, 0d, CellSize, CellSize).Fill();
            // The foreground colour is set only after the background Fill, so every dot rectangle
            // added below takes the foreground colour.
            cell.SetFillRgb(foreground[0], foreground[1], foreground[2]);
            // This records whether any rectangle was added. A preset with no set bits therefore
            // never reaches Fill.
            var inked = false;
            for (var row = 0; row < 8; row++)
                for (var bit = 0; bit < 8; bit++)
                    if ((rows[row] & (0x80 >> bit)) != 0) {
                        // Before the shift, row 0 gets the largest y (5.25) and row 7 gets y = 0.
                        // The offset is then added and wrapped into the cell. With offset 1, row 0
                        // becomes 6.25 % 6 = 0.25, and row 1 becomes 5.5.
                        var y = ((CellSize - (row + 1) * DotSize) + offset) % CellSize;
                        // Mask 0x80 (bit 0) maps to x = 0 and the last bit to x = 5.25. Only the
                        // vertical phase moves, never the horizontal one.
                        var x = bit * DotSize;
                        // The 1e-9 tolerance keeps a dot that ends exactly on the top edge, such
                        // as y = 5.25, from being split into a near-zero sliver by floating-point
                        // error.
                        if (y + DotSize > CellSize + 0.000000001d) {
                            // The dot straddles the cell edge: its overflow wraps to the opposite side.
                            var inside = CellSize - y;
                            // With offset 1, row 1 sits at y = 5.5. Its inside part is 0.5 high
                            // and runs from 5.5 to 6, and the remaining 0.25 is drawn from y = 0
                            // on the next line.
                            cell.Rectangle(x, y, DotSize, inside);
                            // The wrapped part keeps the same x, so the dot stays in its column
                            // across the seam between tiles.
                            cell.Rectangle(x, 0d, DotSize, DotSize - inside);
                        } else
                            cell.Rectangle(x, y, DotSize, DotSize);
                        inked = true;
                    }
            // All rectangles go into one path, and a single Fill paints every dot of the cell at
            // once.
            if (inked)
                cell.Fill();
        });
    }
}
