/*
 * Restoration coding bounds: midpoints seed each tile's references, and minimum, maximum and
 * subexponential k bound each Wiener tap or projection value.
 */
namespace Transforms;

internal sealed partial class FrameDecoder
{
    private static readonly int[] wienerTapsMid = [3, -7, 15];
    private static readonly int[] sgrprojXqdMid = [-32, 31];
    private static readonly int[] wienerTapsMin = [-5, -23, -17];
    private static readonly int[] wienerTapsMax = [10, 8, 46];
    private static readonly int[] wienerTapsK = [1, 2, 3];
    private static readonly int[] sgrprojXqdMin = [-96, -32];
    private static readonly int[] sgrprojXqdMax = [31, 95];
}
