namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// The fifty-four named hatch glyphs from <c>ST_PresetPatternVal</c>. Each is an
/// <em>8&#215;8 one-bit</em> glyph: bit 7 is the <em>leftmost</em> column, the row
/// order is top-to-bottom.
/// </summary>
/// <remarks>
/// <para>
/// A hatch is a <b>colour fill</b>, never an image: <c>pattFill</c> carries two
/// colours and the glyph is evaluated per cell over the shape's extent. Lit bits
/// paint the foreground colour; unlit bits show the background colour.
/// </para>
/// <para>
/// <c>Rectangle</c> calls <b>accumulate</b> into one path, so each tile is filled
/// with a single <c>f</c> instead of one fill per bit.
/// </para>
/// </remarks>
public static class DrawingMlPatterns
{
    /// <summary>
    /// The dot size in points: the side of one glyph bit, an eighth of
    /// <see cref="CellSize"/>.
    /// </summary>
    public const double DotSize = 0.75;

    /// <summary>
    /// The tile's cell size in points: the 8&#215;8 one-bit glyph's period.
    /// </summary>
    public const double CellSize = 6.0;

    /// <summary>
    /// Keys use ordinal comparison, so preset names must match in case exactly.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Bits = new(StringComparer.Ordinal)
    {
        ["cross"] = [0xFF, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80],
        ["dashDnDiag"] = [0x00, 0x00, 0x88, 0x44, 0x22, 0x11, 0x00, 0x00],
        ["dashHorz"] = [0xF0, 0x00, 0x00, 0x00, 0x0F, 0x00, 0x00, 0x00],
        ["dashUpDiag"] = [0x00, 0x00, 0x11, 0x22, 0x44, 0x88, 0x00, 0x00],
        ["dashVert"] = [0x80, 0x80, 0x80, 0x80, 0x08, 0x08, 0x08, 0x08],
        ["diagBrick"] = [0x01, 0x02, 0x04, 0x08, 0x18, 0x24, 0x42, 0x81],
        ["diagCross"] = [0x81, 0x42, 0x24, 0x18, 0x18, 0x24, 0x42, 0x81],
        ["divot"] = [0x00, 0x10, 0x08, 0x10, 0x00, 0x80, 0x01, 0x80],
        ["dkDnDiag"] = [0xCC, 0x66, 0x33, 0x99, 0xCC, 0x66, 0x33, 0x99],
        ["dkHorz"] = [0xFF, 0xFF, 0x00, 0x00, 0xFF, 0xFF, 0x00, 0x00],
        ["dkUpDiag"] = [0x33, 0x66, 0xCC, 0x99, 0x33, 0x66, 0xCC, 0x99],
        ["dkVert"] = [0xCC, 0xCC, 0xCC, 0xCC, 0xCC, 0xCC, 0xCC, 0xCC],
        ["dnDiag"] = [0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01],
        ["dotDmnd"] = [0x80, 0x00, 0x22, 0x00, 0x08, 0x00, 0x22, 0x00],
        ["dotGrid"] = [0xAA, 0x00, 0x80, 0x00, 0x80, 0x00, 0x80, 0x00],
        ["horz"] = [0xFF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00],
        ["horzBrick"] = [0xFF, 0x80, 0x80, 0x80, 0xFF, 0x08, 0x08, 0x08],
        ["lgCheck"] = [0xF0, 0xF0, 0xF0, 0xF0, 0x0F, 0x0F, 0x0F, 0x0F],
        ["lgConfetti"] = [0xB1, 0x30, 0x03, 0x1B, 0xD8, 0xC0, 0x0C, 0x8D],
        ["lgGrid"] = [0xFF, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80],
        ["ltDnDiag"] = [0x88, 0x44, 0x22, 0x11, 0x88, 0x44, 0x22, 0x11],
        ["ltHorz"] = [0xFF, 0x00, 0x00, 0x00, 0xFF, 0x00, 0x00, 0x00],
        ["ltUpDiag"] = [0x11, 0x22, 0x44, 0x88, 0x11, 0x22, 0x44, 0x88],
        ["ltVert"] = [0x88, 0x88, 0x88, 0x88, 0x88, 0x88, 0x88, 0x88],
        ["narHorz"] = [0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00],
        ["narVert"] = [0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55],
        ["openDmnd"] = [0x82, 0x44, 0x28, 0x10, 0x28, 0x44, 0x82, 0x01],
        ["pct10"] = [0x80, 0x00, 0x08, 0x00, 0x80, 0x00, 0x08, 0x00],
        ["pct20"] = [0x88, 0x00, 0x22, 0x00, 0x88, 0x00, 0x22, 0x00],
        ["pct25"] = [0x88, 0x22, 0x88, 0x22, 0x88, 0x22, 0x88, 0x22],
        ["pct30"] = [0xAA, 0x44, 0xAA, 0x11, 0xAA, 0x44, 0xAA, 0x11],
        ["pct40"] = [0xAA, 0x55, 0xAA, 0x51, 0xAA, 0x55, 0xAA, 0x15],
        ["pct5"] = [0x80, 0x00, 0x00, 0x00, 0x08, 0x00, 0x00, 0x00],
        ["pct50"] = [0xAA, 0x55, 0xAA, 0x55, 0xAA, 0x55, 0xAA, 0x55],
        ["pct60"] = [0xEE, 0x55, 0xBB, 0x55, 0xEE, 0x55, 0xBB, 0x55],
        ["pct70"] = [0x77, 0xDD, 0x77, 0xDD, 0x77, 0xDD, 0x77, 0xDD],
        ["pct75"] = [0x77, 0xFF, 0xDD, 0xFF, 0x77, 0xFF, 0xDD, 0xFF],
        ["pct80"] = [0xEF, 0xFF, 0xFE, 0xFF, 0xEF, 0xFF, 0xFE, 0xFF],
        ["pct90"] = [0xFF, 0xFF, 0xFF, 0xF7, 0xFF, 0xFF, 0xFF, 0x7F],
        ["plaid"] = [0xAA, 0x55, 0xAA, 0x55, 0xF0, 0xF0, 0xF0, 0xF0],
        ["shingle"] = [0x03, 0x84, 0x48, 0x30, 0x0C, 0x02, 0x01, 0x01],
        ["smCheck"] = [0x99, 0x66, 0x66, 0x99, 0x99, 0x66, 0x66, 0x99],
        ["smConfetti"] = [0x80, 0x08, 0x40, 0x02, 0x10, 0x01, 0x20, 0x04],
        ["smGrid"] = [0xFF, 0x88, 0x88, 0x88, 0xFF, 0x88, 0x88, 0x88],
        ["solidDmnd"] = [0x10, 0x38, 0x7C, 0xFE, 0x7C, 0x38, 0x10, 0x00],
        ["sphere"] = [0x77, 0x89, 0x8F, 0x8F, 0x77, 0x98, 0xF8, 0xF8],
        ["trellis"] = [0xFF, 0x66, 0xFF, 0x99, 0xFF, 0x66, 0xFF, 0x99],
        ["upDiag"] = [0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80],
        ["vert"] = [0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80],
        ["wave"] = [0x00, 0x18, 0x25, 0xC0, 0x00, 0x18, 0x25, 0xC0],
        ["wdDnDiag"] = [0xC1, 0xE0, 0x70, 0x38, 0x1C, 0x0E, 0x07, 0x83],
        ["wdUpDiag"] = [0x83, 0x07, 0x0E, 0x1C, 0x38, 0x70, 0xE0, 0xC1],
        ["weave"] = [0x88, 0x54, 0x22, 0x45, 0x88, 0x14, 0x22, 0x51],
        ["zigZag"] = [0x81, 0x42, 0x24, 0x18, 0x81, 0x42, 0x24, 0x18],
    };

    /// <summary>The preset a pattFill without prst uses.</summary>
    public const string DefaultPreset = "pct5";

    /// <summary>Every preset this class will build.</summary>
    public static IReadOnlyCollection<string> Names => Bits.Keys;

    /// <summary>
    /// The eight raw octets of one preset (a copy — callers may not mutate the
    /// table), or <see langword="null"/> for an unknown name.
    /// </summary>
    public static byte[]? Rows(string preset)
    {
        // The table is returned as a copy so that callers cannot change the shared glyphs.
        return preset is not null && Bits.TryGetValue(preset, out byte[]? rows)
            ? (byte[])rows.Clone()
            : null;
    }

    /// <summary>
    /// Builds the tiling pattern for <paramref name="preset"/> in
    /// <paramref name="foreground"/> over <paramref name="background"/> (each a 3-element
    /// 0–1 RGB), or <see langword="null"/> for an unknown name or a foreground with
    /// fewer than three components.
    /// </summary>
    /// <remarks>
    /// Each tile is first filled with <paramref name="background"/> across
    /// <see cref="CellSize"/>², when one is given, then every lit bit is added as a
    /// rectangle in <paramref name="foreground"/> and all of them are filled at once.
    /// </remarks>
    /// <param name="preset">The preset name.</param>
    /// <param name="foreground">The colour of the lit bits.</param>
    /// <param name="background">The colour of the unlit bits, or <see langword="null"/>.</param>
    /// <param name="pageHeight">
    /// The page height; its remainder modulo <see cref="CellSize"/> shifts the glyph
    /// rows so the grid is anchored to the page. A non-finite value means no shift.
    /// </param>
    public static TilingPattern? Create(string preset,
        IReadOnlyList<double> foreground,
        IReadOnlyList<double>? background,
        double pageHeight)
    {
        // A null foreground throws, while an unknown preset or a short foreground returns null.
        ArgumentNullException.ThrowIfNull(foreground);
        if (preset is null || !Bits.TryGetValue(preset, out byte[]? rows) || foreground.Count < 3)
        {
            return null;
        }

        // The vertical phase of the glyph is the page height modulo the cell size.
        double shift = double.IsFinite(pageHeight) ? pageHeight % CellSize : 0;
        // The C# remainder keeps the sign of the dividend, so a negative height gives a negative
        // shift. Adding one cell moves it into [0, CellSize); for example, -1 becomes 5.
        if (shift < 0)
        {
            shift += CellSize;
        }

        // The tile is one CellSize square, so the glyph repeats every 6 points in both directions.
        return TilingPattern.Create(
            CellSize,
            CellSize,
            cell =>
            {
                // A background with fewer than three components is treated as none, so unlit bits
                // stay unpainted.
                if (background is not null && background.Count >= 3)
                {
                    // The background gets its own Fill before any dot rectangle is added.
                    // Otherwise the dots would join this path and be painted in the background
                    // colour.
                    cell
                        .SetFillRgb(background[0], background[1], background[2])
                        .Rectangle(0, 0, CellSize, CellSize)
                        .Fill();
                }

                // The colour is set once; every rectangle added below is painted in it by the
                // single Fill.
                cell.SetFillRgb(foreground[0], foreground[1], foreground[2]);
                bool lit = false;

                for (int row = 0; row < 8; row++)
                {
                    for (int col = 0; col < 8; col++)
                    {
                        // Column 0 tests 0x80, so bit 7 is the leftmost dot, as the table expects.
                        if ((rows[row] & (0x80 >> col)) != 0)
                        {
                            // Top-to-bottom row index -> PDF's bottom-up y, plus
                            // the page-height phase, wrapped into the cell.
                            double y = ((CellSize - ((row + 1) * DotSize)) + shift) % CellSize;
                            // Only the vertical position takes the page phase; columns always
                            // start at x = 0.
                            double x = col * DotSize;
                            // y is already wrapped into [0, CellSize), so only the top edge can be
                            // crossed. The epsilon keeps a dot that ends exactly at CellSize from
                            // being split into a zero-height sliver by rounding error. For
                            // example, with pageHeight 841.89 the shift is 1.89, and row 2 gives y
                            // = 5.64, which crosses the edge.
                            if (y + DotSize > CellSize + 1e-9)
                            {
                                // The dot crosses the top edge of the cell: draw the
                                // part that fits, and the rest wrapped to the bottom.
                                cell.Rectangle(x, y, DotSize, CellSize - y);
                                // The lower piece is the height left over, so both pieces add up
                                // to DotSize. In the example that is 0.36 at the top and 0.39 at
                                // the bottom.
                                cell.Rectangle(x, 0, DotSize, DotSize - (CellSize - y));
                            }
                            else
                            {
                                cell.Rectangle(x, y, DotSize, DotSize);
                            }

                            lit = true;
                        }
                    }
                }

                // No rectangle was added when no bit is lit, so the Fill is skipped.
                if (lit)
                {
                    cell.Fill();
                }
            });
    }
}
