/*
 * Probability state table for the MQ arithmetic coder, with 47 states each giving Qe, the next
 * state after an MPS, the next state after an LPS, and a switch flag. The static constructor
 * expands them into 94-slot arrays indexed by 2·state + MPS, so one context int holds both, with
 * the MPS in its low bit.
 */
namespace App.Vp8Codec;

internal static class StateTable
{
    private static readonly (ushort Qe, byte NMPS, byte NLPS, byte Switch)[] Entries =
    [
        (0x5601, 1, 1, 1),
        (0x3401, 2, 6, 0),
        (0x1801, 3, 9, 0),
        (0x0AC1, 4, 12, 0),
        (0x0521, 5, 29, 0),
        (0x0221, 38, 33, 0),
        (0x5601, 7, 6, 1),
        (0x5401, 8, 14, 0),
        (0x4801, 9, 14, 0),
        (0x3801, 10, 14, 0),
        (0x3001, 11, 17, 0),
        (0x2401, 12, 18, 0),
        (0x1C01, 13, 20, 0),
        (0x1601, 29, 21, 0),
        (0x5601, 15, 14, 1),
        (0x5401, 16, 14, 0),
        (0x5101, 17, 15, 0),
        (0x4801, 18, 16, 0),
        (0x3801, 19, 17, 0),
        (0x3401, 20, 18, 0),
        (0x3001, 21, 19, 0),
        (0x2801, 22, 19, 0),
        (0x2401, 23, 20, 0),
        (0x2201, 24, 21, 0),
        (0x1C01, 25, 22, 0),
        (0x1801, 26, 23, 0),
        (0x1601, 27, 24, 0),
        (0x1401, 28, 25, 0),
        (0x1201, 29, 26, 0),
        (0x1101, 30, 27, 0),
        (0x0AC1, 31, 28, 0),
        (0x09C1, 32, 29, 0),
        (0x08A1, 33, 30, 0),
        (0x0521, 34, 31, 0),
        (0x0441, 35, 32, 0),
        (0x02A1, 36, 33, 0),
        (0x0221, 37, 34, 0),
        (0x0141, 38, 35, 0),
        (0x0111, 39, 36, 0),
        (0x0085, 40, 37, 0),
        (0x0049, 41, 38, 0),
        (0x0025, 42, 39, 0),
        (0x0015, 43, 40, 0),
        (0x0009, 44, 41, 0),
        (0x0005, 45, 42, 0),
        (0x0001, 45, 43, 0),
        (0x5601, 46, 46, 0),
    ];

    internal static readonly ushort[] Qe;
    internal static readonly int[] NextIndexMps;
    internal static readonly int[] NextIndexLps;

    static StateTable()
    {
        Qe = new ushort[94];
        NextIndexMps = new int[94];
        NextIndexLps = new int[94];
        for (int i = 0; i < 47; i++)
        {
            (ushort q, byte n, byte l, byte s) = Entries[i];
            // Both MPS values of a state share the same Qe.
            Qe[2 * i] = q;
            Qe[(2 * i) + 1] = q;
            // MPS transitions keep the current MPS bit.
            NextIndexMps[2 * i] = 2 * n;
            NextIndexMps[(2 * i) + 1] = (2 * n) + 1;
            // With the switch flag set, an LPS flips the MPS: index 0 (state 0, MPS 0) moves on an
            // LPS to 2·1 + 1 = 3, which is state 1 with MPS 1.
            NextIndexLps[2 * i] = s == 1 ? (2 * l) + 1 : 2 * l;
            NextIndexLps[(2 * i) + 1] = s == 1 ? 2 * l : (2 * l) + 1;
        }
    }
}
