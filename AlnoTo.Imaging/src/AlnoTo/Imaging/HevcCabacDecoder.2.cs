/*
 * Decodes H.265 CABAC bins from a byte array, using a per-context probability state
 * (HevcCabacContext) and a 9-bit range/offset arithmetic decoder. Initialize turns a table init
 * value and the slice QP into a starting state. DecodeDecision reads a context-coded bin and
 * updates that context in place through its ref argument, while DecodeBypass and DecodeTerminate
 * use no context. All reads advance one MSB-first bit cursor, so calls must follow exactly the
 * syntax order the encoder used. The two static tables are shared with HevcCabacEncoder through
 * the ForTest properties.
 */
namespace AlnoTo.Imaging;

/// <summary>
///     Ein H.265-Verteilungszustand eines kontextadaptiven Symbols.
/// </summary>
public struct HevcCabacContext
{
    /// <summary>
    ///     Die Verteilungszahl 63 (nahezu gewiss) bis 0 (gerade gleich wahrscheinlich).
    /// </summary>
    public int StateIndex;

    /// <summary>
    ///     Der wahrscheinlichere Wert des Falles.
    /// </summary>
    public int ValMps;

    /// <summary>
    ///     Kontext aus der Startzahl eines Tabellenvermerks (ITU‑T H.265, 9.3.2.2).
    /// </summary>
    /// <param name="initValue">Die Startzahl als (slopeIdx&lt;&lt;4)+offsetIdx.</param>
    /// <param name="sliceQpY">Der Slice-Quantisierer.</param>
    public static HevcCabacContext Initialize(int initValue, int sliceQpY)
    {
        // QPs outside 0..51 are clamped first, so any slice QP yields a valid state.
        var qp = Math.Clamp(sliceQpY, 0, 51);
        var mPrfx = initValue >> 4;
        var mPfxt = initValue & 0xF;
        // The high nibble gives the slope and the low nibble the offset; e.g. init value 154 gives
        // mPrfx 9 and mPfxt 10, so m = 0 and n = 64, and the state does not depend on QP.
        var m = (mPrfx * 5) - 45;
        var n = (mPfxt << 3) - 16;
        // The preliminary state is clamped to 1..126; values up to 63 map to MPS 0 with StateIndex
        // 63 − v, higher ones to MPS 1 with v − 64, so StateIndex lies in 0..62. For 154 above, v
        // = 64 gives StateIndex 0 and ValMps 1.
        var vorVM = Math.Clamp(((m * qp) >> 4) + n, 1, 126);
        return vorVM <= 63
            ? new HevcCabacContext { StateIndex = 63 - vorVM, ValMps = 0 }
            : new HevcCabacContext { StateIndex = vorVM - 64, ValMps = 1 };
    }
}

/// <summary>
///     CABAC-Decoder für H.265 (ITU‑T H.265, 9.3.4.3).
/// </summary>
public sealed class HevcCabacDecoder
{
    /// <summary>
    /// _bitPosition counts bits from the start of _data; _range and _offset are the arithmetic
    /// decoder registers.
    /// </summary>
    private readonly byte[] _data;
    private int _bitPosition;
    private int _range;
    private int _offset;

    /// <summary>
    ///     Legt einen Decoder über die CABAC-Daten eines Slice-Segments.
    /// </summary>
    /// <param name="sliceData">
    ///     Die logische Bytefolge ab den CABAC-Daten (emulationsverhüngte Sequenzen sind
    ///     vorher entfernt).
    /// </param>
    public HevcCabacDecoder(byte[] sliceData)
    {
        ArgumentNullException.ThrowIfNull(sliceData);
        _data = sliceData;
        // Range starts at 510 and the offset takes the first 9 bits, in this order, since ReadBits
        // advances the shared cursor.
        _range = 510;
        _offset = (int)ReadBits(9);
    }

    /// <summary>
    ///     Der aktuelle Bereich.
    /// </summary>
    public int CurrentRange => _range;

    /// <summary>
    ///     Entscheidet ein kontextadaptives Symbol.
    /// </summary>
    public int DecodeDecision(ref HevcCabacContext context)
    {
        // After renormalization the range lies in 256..510, so bits 6 and 7 select one of four
        // table columns; e.g. 510 >> 6 = 7, and 7 & 3 = 3.
        var qIdx = (_range >> 6) & 3;
        var rangeLps = RangeTabLps[context.StateIndex, qIdx];
        _range -= rangeLps;
        int bin;
        // An offset at or above the reduced range means the less probable bin: the interval
        // shrinks to rangeLps and the state falls via TransIdxLps, with the MPS value flipped
        // first when the state is 0.
        if (_offset >= _range)
        {
            // unwahrscheinlichster Fall
            bin = 1 - context.ValMps;
            _offset -= _range;
            _range = rangeLps;
            if (context.StateIndex == 0)
            {
                context.ValMps = 1 - context.ValMps;
            }

            context.StateIndex = TransIdxLps[context.StateIndex];
        }
        else
        {
            bin = context.ValMps;
            // The MPS path caps StateIndex at 62, so together with Initialize these updates never
            // reach state 63.
            if (context.StateIndex < 62)
            {
                context.StateIndex++;
            }
        }

        // Both paths renormalize; after an LPS several doublings may be needed, since rangeLps can
        // be as small as 6.
        Renormalize();
        return bin;
    }

    /// <summary>
    ///     Entscheidet ein Symbol mit gleicher Wahrscheinlichkeit.
    /// </summary>
    public int DecodeBypass()
    {
        // Bypass leaves the range unchanged and shifts one new bit into the offset, then compares
        // against the full range.
        _offset = (_offset << 1) | (int)ReadBit();
        if (_offset >= _range)
        {
            _offset -= _range;
            return 1;
        }

        return 0;
    }

    /// <summary>
    ///     Entscheidet den Endvermerk.
    /// </summary>
    public int DecodeTerminate()
    {
        // A terminate bin of 1 returns without renormalizing, so no further bits are read after
        // the end marker.
        _range -= 2;
        if (_offset >= _range)
        {
            return 1;
        }

        Renormalize();
        return 0;
    }

    private void Renormalize()
    {
        // Doubles the range until it is at least 256, shifting one input bit into the offset per
        // doubling.
        while (_range < 256)
        {
            _range <<= 1;
            _offset = (_offset << 1) | (int)ReadBit();
        }
    }

    private uint ReadBits(int count)
    {
        var result = 0u;
        for (var i = 0; i < count; i++)
        {
            result = (result << 1) | ReadBit();
        }

        return result;
    }

    private uint ReadBit()
    {
        var octett = _bitPosition >> 3;
        // Past the end of the data, reads return 0 and still advance the cursor instead of
        // throwing.
        if (octett >= _data.Length)
        {
            _bitPosition++;
            return 0;
        }

        // Bits are taken most significant first within each byte.
        var bit = (_data[octett] >> (7 - (_bitPosition & 7))) & 1;
        _bitPosition++;
        return (uint)bit;
    }

    /// <summary>
    /// Returns the same array instance DecodeDecision reads, so the encoder works from the
    /// identical table.
    /// </summary>
    internal static int[,] RangeTabLpsForTest => RangeTabLps;

    internal static int[] TransIdxLpsForTest => TransIdxLps;

    /// <summary>
    /// Copies the 64 rows of four values into a rectangular array indexed [state, range quarter].
    /// </summary>
    private static int[,] BuildRangeTabLps()
    {
        int[][] zeilen =
        [
            [128, 176, 208, 240], [128, 167, 197, 227], [128, 158, 187, 216],
            [123, 150, 178, 205], [116, 142, 169, 195], [111, 135, 160, 185],
            [105, 128, 152, 175], [100, 122, 144, 166], [95, 116, 137, 158],
            [90, 110, 130, 150], [85, 104, 123, 142], [81, 99, 117, 135],
            [77, 94, 111, 128], [73, 89, 105, 122], [69, 85, 100, 116],
            [66, 80, 95, 110], [62, 76, 90, 104], [59, 72, 86, 99],
            [56, 69, 81, 94], [53, 65, 77, 89], [51, 62, 73, 85],
            [48, 59, 69, 80], [46, 56, 66, 76], [43, 53, 63, 72],
            [41, 50, 59, 69], [39, 48, 56, 65], [37, 45, 54, 62],
            [35, 43, 51, 59], [33, 41, 48, 56], [32, 39, 46, 53],
            [30, 37, 43, 50], [29, 35, 41, 48], [27, 33, 39, 45],
            [26, 31, 37, 43], [24, 30, 35, 41], [23, 28, 33, 39],
            [22, 27, 32, 37], [21, 26, 30, 35], [20, 24, 29, 33],
            [19, 23, 27, 31], [18, 22, 26, 30], [17, 21, 25, 28],
            [16, 20, 23, 27], [15, 19, 22, 25], [14, 18, 21, 24],
            [14, 17, 20, 23], [13, 16, 19, 22], [12, 15, 18, 21],
            [12, 14, 17, 20], [11, 14, 16, 19], [11, 13, 15, 18],
            [10, 12, 15, 17], [10, 12, 14, 16], [9, 11, 13, 15],
            [9, 11, 12, 14], [8, 10, 12, 14], [8, 9, 11, 13],
            [7, 9, 11, 12], [7, 9, 10, 12], [7, 8, 10, 11],
            [6, 8, 9, 11], [6, 7, 9, 10], [6, 7, 8, 9],
            [2, 2, 2, 2]
        ];
        var tab = new int[64, 4];
        for (var s = 0; s < 64; s++)
        {
            for (var q = 0; q < 4; q++)
            {
                tab[s, q] = zeilen[s][q];
            }
        }

        return tab;
    }

    /// <summary>
    /// Next state after a less probable bin, indexed by the current state.
    /// </summary>
    private static int[] BuildTransIdxLps() =>
    [
        0, 0, 1, 2, 2, 4, 4, 5, 6, 7, 8, 9, 9, 11, 11, 12, 13, 13, 15, 15, 16, 16, 18, 18,
        19, 19, 21, 21, 22, 22, 23, 24, 24, 25, 26, 26, 27, 27, 28, 29, 29, 30, 30, 30,
        31, 32, 32, 33, 33, 33, 34, 34, 35, 35, 35, 36, 36, 36, 37, 37, 37, 38, 38, 63
    ];

    /// <summary>
    /// Built once and shared by every decoder instance and, through the ForTest properties, the
    /// encoder.
    /// </summary>
    private static readonly int[,] RangeTabLps = BuildRangeTabLps();
    private static readonly int[] TransIdxLps = BuildTransIdxLps();
}
