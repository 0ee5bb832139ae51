/*
 * Lookup tables for block and transform geometry and for transform type coding, each indexed by an
 * enum's integer value or a coded symbol.
 */
namespace Transforms;

internal sealed partial class FrameDecoder
{
    /// <summary>
    /// Per block size, the chroma block size for subsampling index ssx·2 + ssy; −1 means none,
    /// which SubsampledSize returns as null.
    /// </summary>
    private static readonly int[][] subsampledSizes =
    [
        [0, 0, 0, 0],
        [1, 0, -1, 0],
        [2, -1, 0, 0],
        [3, 2, 1, 0],
        [4, 3, -1, 1],
        [5, -1, 3, 2],
        [6, 5, 4, 3],
        [7, 6, -1, 4],
        [8, -1, 6, 5],
        [9, 8, 7, 6],
        [10, 9, -1, 7],
        [11, -1, 9, 8],
        [12, 11, 10, 9],
        [13, 12, -1, 10],
        [14, -1, 12, 11],
        [15, 14, 13, 12],
        [16, 1, -1, 1],
        [17, -1, 2, 2],
        [18, 4, -1, 16],
        [19, -1, 5, 17],
        [20, 7, -1, 18],
        [21, -1, 8, 19]
    ];

    /// <summary>
    /// Largest transform per block size: ReadTxSize's starting size, EvaluateBlock's choice and
    /// PlaneTxSize's chroma base.
    /// </summary>
    private static readonly TransformSize[] maxTxSizes =
    [
        TransformSize.Tx4x4, TransformSize.Tx4x8, TransformSize.Tx8x4, TransformSize.Tx8x8, TransformSize.Tx8x16,
        TransformSize.Tx16x8, TransformSize.Tx16x16, TransformSize.Tx16x32, TransformSize.Tx32x16, TransformSize.Tx32x32,
        TransformSize.Tx32x64, TransformSize.Tx64x32, TransformSize.Tx64x64, TransformSize.Tx64x64, TransformSize.Tx64x64, TransformSize.Tx64x64,
        TransformSize.Tx4x16, TransformSize.Tx16x4, TransformSize.Tx8x32, TransformSize.Tx32x8, TransformSize.Tx16x64, TransformSize.Tx64x16
    ];

    /// <summary>
    /// ReadTxSize clamps this to 1–4 and subtracts 1 to pick the TxSize CDF category.
    /// </summary>
    private static readonly int[] maxTxDepths = [0, 1, 1, 1, 2, 2, 2, 3, 3, 3, 4, 4, 4, 4, 4, 4, 2, 2, 3, 3, 4, 4];

    /// <summary>
    /// Per transform size, the size after one split; ReadTxSize applies it once per coded depth
    /// step.
    /// </summary>
    private static readonly TransformSize[] splitTxSizes =
    [
        TransformSize.Tx4x4, TransformSize.Tx4x4, TransformSize.Tx8x8, TransformSize.Tx16x16, TransformSize.Tx32x32,
        TransformSize.Tx4x4, TransformSize.Tx4x4, TransformSize.Tx8x8, TransformSize.Tx8x8, TransformSize.Tx16x16,
        TransformSize.Tx16x16, TransformSize.Tx32x32, TransformSize.Tx32x32, TransformSize.Tx4x8, TransformSize.Tx8x4,
        TransformSize.Tx8x16, TransformSize.Tx16x8, TransformSize.Tx16x32, TransformSize.Tx32x16
    ];

    /// <summary>
    /// Transform kind per intra mode, Cfl included, that ComputeTxType uses for chroma.
    /// </summary>
    private static readonly TransformKind[] modeToTxType =
    [
        TransformKind.DctDct, TransformKind.AdstDct, TransformKind.DctAdst, TransformKind.DctDct, TransformKind.AdstAdst,
        TransformKind.AdstDct, TransformKind.DctAdst, TransformKind.DctAdst, TransformKind.AdstDct, TransformKind.AdstAdst,
        TransformKind.AdstDct, TransformKind.DctAdst, TransformKind.AdstAdst, TransformKind.DctDct
    ];

    /// <summary>
    /// Per transform set, whether a kind (by enum value) is allowed; otherwise ComputeTxType falls
    /// back to DctDct.
    /// </summary>
    private static readonly bool[][] txTypeInSet =
    [
        [
            true, false, false, false, false, false, false, false, false,
            false, false, false, false, false, false, false
        ],
        [
            true, true, true, true, false, false, false, false, false,
            true, true, true, false, false, false, false
        ],
        [
            true, true, true, true, false, false, false, false, false,
            true, false, false, false, false, false, false
        ]
    ];

    /// <summary>
    /// Symbol-to-kind order for set 1; DecodeTxType also finds the preferred kind's symbol here.
    /// </summary>
    private static readonly TransformKind[] txTypeSet1 =
    [
        TransformKind.Idtx, TransformKind.DctDct, TransformKind.VDct, TransformKind.HDct, TransformKind.AdstAdst,
        TransformKind.AdstDct, TransformKind.DctAdst
    ];

    private static readonly TransformKind[] txTypeSet2 =
    [
        TransformKind.Idtx, TransformKind.DctDct, TransformKind.AdstAdst, TransformKind.AdstDct, TransformKind.DctAdst
    ];

    /// <summary>
    /// Maps a neighbour's luma mode to the above or left context index of the intra-frame Y mode
    /// CDF.
    /// </summary>
    private static readonly int[] intraModeContext = [0, 1, 2, 3, 4, 4, 4, 4, 3, 0, 1, 2, 0];

    /// <summary>
    /// Intra direction used for a filter intra mode when DecodeTxType selects the transform type
    /// CDF.
    /// </summary>
    private static readonly AlnoTo.Imaging.Av1IntraMode[] filterIntraModeToIntraMode =
    [
        AlnoTo.Imaging.Av1IntraMode.Dc, AlnoTo.Imaging.Av1IntraMode.Vertical,
        AlnoTo.Imaging.Av1IntraMode.Horizontal, AlnoTo.Imaging.Av1IntraMode.Directional157,
        AlnoTo.Imaging.Av1IntraMode.Dc
    ];
}
