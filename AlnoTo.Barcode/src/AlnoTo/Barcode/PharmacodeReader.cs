using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>
/// Decodes Pharmacode barcodes reconstructed as module sample line.
/// </summary>
/// <remarks>
/// The narrowest run of modules is taken as one module width; bars must measure 1 or 3 module
/// widths and the spaces between them 1 module width.
/// </remarks>
public static class PharmacodeReader
{
    /// <summary>
    /// Smallest valid value.
    /// </summary>
    private const int MinimumValue = 3;

    /// <summary>
    /// Largest valid value.
    /// </summary>
    private const int MaximumValue = 131070;

    /// <summary>
    /// Shortest bar of Pharmacode in module widths.
    /// </summary>
    private const int ShortBarModuleWidth = 1;

    /// <summary>
    /// Longest bar of Pharmacode in module widths.
    /// </summary>
    private const int LongBarModuleWidth = 3;

    /// <summary>
    /// Tries to decode the value of the Pharmacode reconstructed as the module sample line, read
    /// from left to right: Dark module is <see langword="true"/>, light module is <see
    /// langword="false"/>. The line must begin and end with a dark module.
    /// </summary>
    /// <param name="modules">Module sample line.</param>
    /// <param name="value">Decoded value; 0 when decoding failed.</param>
    /// <returns><see langword="true"/> when a plausible Pharmacode could be decoded; <see langword="false"/> otherwise.</returns>
    public static bool TryDecode(
        IReadOnlyList<bool> modules,
        out int value)
    {
        value = 0;

        // Light margins are not trimmed, so the line must be cut to the bars.
        if (modules == null || modules.Count == 0 || !modules[0] || !modules[modules.Count - 1])
        {
            return false;
        }

        List<int> moduleWidths = RunLengthEncoder.Encode(modules);

        // Bars and spaces alternate and the line starts and ends with a bar. A valid run count is
        // therefore odd and at least 3, that is two bars.
        if (moduleWidths.Count < 3 || moduleWidths.Count % 2 == 0)
        {
            return false;
        }

        // The narrowest run sets the unit, so any whole-number scale reads alike. Example: runs 6,
        // 2, 2 read as long bar, space, short bar, giving 5.
        int shortBarModuleWidth = moduleWidths.Min();

        if (shortBarModuleWidth <= 0)
        {
            return false;
        }

        long value1 = 0;

        for (int i = 0; i < moduleWidths.Count; i++)
        {
            // Math.Round rounds midpoints to even, so a run of 2.5 units becomes 2 and fails.
            int modules1 = (int)Math.Round((double)moduleWidths[i] / shortBarModuleWidth);

            if (i % 2 == 0)
            {
                if (modules1 != ShortBarModuleWidth && modules1 != LongBarModuleWidth)
                {
                    return false;
                }

                // This inverts the encoder: after doubling, a long bar adds 2 and a short bar adds
                // 1.
                value1 = value1 * 2 + (modules1 == LongBarModuleWidth ? 2 : 1);

                // Checking after each bar stops an overlong line before the value keeps doubling.
                if (value1 > MaximumValue)
                {
                    return false;
                }
            }
            else if (modules1 != ShortBarModuleWidth)
            {
                return false;
            }
        }

        if (value1 < MinimumValue || value1 > MaximumValue)
        {
            return false;
        }

        value = (int)value1;

        return true;
    }
}
