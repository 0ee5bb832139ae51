namespace AlnoTo.Fonts;


/// <summary>
/// MathKern table: a staircase of height boundaries and offsets that controls a script
/// attachment corner depending on the vertical position of its base glyph.
/// </summary>
public sealed class MathKernTable
{
    private readonly IReadOnlyList<MathValueRecord> _correctionHeights;
    private readonly IReadOnlyList<MathValueRecord> _kernValues;

    private MathKernTable(
        IReadOnlyList<MathValueRecord> correctionHeights,
        IReadOnlyList<MathValueRecord> kernValues)
    {
        _correctionHeights = correctionHeights;
        _kernValues = kernValues;
    }

    public IReadOnlyList<MathValueRecord> CorrectionHeights => _correctionHeights;

    public IReadOnlyList<MathValueRecord> KernValues => _kernValues;

    /// <summary>
    /// The kerning offset applying at a given glyph height. Kerning values have one more entry
    /// than the heights; the last entry applies from the highest boundary upward.
    /// </summary>
    public short KernAt(int height)
    {
        // Heights are expected in ascending order. The first boundary above the height selects the
        // kern. With heights 100 and 200 and kerns a, b, c: height 150 gives b, while 200 and 250
        // give c.
        for (var i = 0; i < _correctionHeights.Count; i++)
        {
            if (height < _correctionHeights[i].Value)
            {
                return _kernValues[i].Value;
            }
        }

        // With no heights, this single value applies at every height. The kern array always holds
        // one more entry than the heights, so it is never empty.
        return _kernValues[^1].Value;
    }

    internal static MathKernTable Read(MathReader r, int offset)
    {
        var at = r.Require(offset);
        var count = r.RequireCount(at + 2, r.U16(at), 4);
        // Checks that both arrays fit back to back. For count 2, that is 2 heights plus 3 kerns,
        // or 20 bytes.
        r.RequireCount(at + 2, count * 2 + 1, 4);
        var heights = new MathValueRecord[count];
        for (var i = 0; i < count; i++)
        {
            heights[i] = r.ValueRecord(at + 2 + (i * 4));
        }

        var kerns = new MathValueRecord[count + 1];
        var kernAt = at + 2 + (count * 4);
        for (var i = 0; i <= count; i++)
        {
            kerns[i] = r.ValueRecord(kernAt + (i * 4));
        }

        return new MathKernTable(heights, kerns);
    }
}
