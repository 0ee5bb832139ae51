using System.Collections.Generic;

using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>
/// Kerning value lookup keyed by correction height.
/// </summary>
public sealed class MathKernTable {
    private readonly IReadOnlyList<MathValueRecord> correctionHeights;
    private readonly IReadOnlyList<MathValueRecord> kernValues;

    private MathKernTable(IReadOnlyList<MathValueRecord> heights,
                          IReadOnlyList<MathValueRecord> kerns) {
        this.correctionHeights = heights;
        this.kernValues = kerns;
    }

    /// <summary>
    /// Correction heights, in the order stored in the font.
    /// </summary>
    public IReadOnlyList<MathValueRecord> CorrectionHeights { get => this.correctionHeights; }
    /// <summary>
    /// Kerning value for each correction-height slot, plus the trailing value
    /// (<c>kern_count + 1</c> entries).
    /// </summary>
    public IReadOnlyList<MathValueRecord> KernValues { get => this.kernValues; }
    /// <summary>
    /// Returns the kerning for a height: the kern of the first <see cref="CorrectionHeights"/> entry
    /// that exceeds <paramref name="height"/>, or the trailing <see cref="KernValues"/> entry if none does.
    /// </summary>
    public short KernAt(int height) {
        // Strict less-than, first match in stored order: for heights 100, 200 and kerns k0, k1,
        // k2, height 99 gives k0, 100 gives k1, 250 gives k2.
        for (int i = 0; i < this.correctionHeights.Count; i++) {
            if (height < this.correctionHeights[i].Value) {
                return this.kernValues[i].Value;
            }
        }
        // With no heights this returns the single trailing kern; Read always builds count + 1
        // kerns, so the index is never negative.
        IReadOnlyList<MathValueRecord> values = this.kernValues;
        return values[values.Count - 1].Value;
    }

    internal static MathKernTable Read(ByteReader table, int kernInfoOffset) {
        int p = table.CheckOffset(kernInfoOffset);
        int count = table.CheckCount(p + 2, (int)table.ReadUInt16(p), 4);
        // Covers heights and kerns together, 2 * count + 1 records of 4 bytes; e.g. 28 bytes for
        // count 3.
        table.CheckCount(p + 2, count * 2 + 1, 4);
        var heights = new MathValueRecord[count];
        for (int i = 0; i < count; i++) {
            heights[i] = table.ReadValueRecord(p + 2 + i * 4);
        }

        var kerns = new MathValueRecord[count + 1];
        // Kerns follow the heights directly; for count 3 they start at p + 14.
        int kernsStart = p + 2 + count * 4;
        for (int i = 0; i <= count; i++) {
            kerns[i] = table.ReadValueRecord(kernsStart + i * 4);
        }
        return new MathKernTable(heights, kerns);
    }
}
