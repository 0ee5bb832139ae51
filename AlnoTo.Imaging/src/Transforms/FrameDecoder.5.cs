/*
 * Lists the intra modes that BestYMode and ChooseUvMode try, in order; both keep the first lowest
 * cost, so an earlier mode wins ties, with DC first. Cfl is not listed.
 */
namespace Transforms;

internal sealed partial class FrameDecoder
{
    private static readonly AlnoTo.Imaging.Av1IntraMode[] candidateModes =
    [
        AlnoTo.Imaging.Av1IntraMode.Dc, AlnoTo.Imaging.Av1IntraMode.Vertical,
        AlnoTo.Imaging.Av1IntraMode.Horizontal,
        AlnoTo.Imaging.Av1IntraMode.Directional45, AlnoTo.Imaging.Av1IntraMode.Directional135,
        AlnoTo.Imaging.Av1IntraMode.Directional113, AlnoTo.Imaging.Av1IntraMode.Directional157,
        AlnoTo.Imaging.Av1IntraMode.Directional203, AlnoTo.Imaging.Av1IntraMode.Directional67,
        AlnoTo.Imaging.Av1IntraMode.Smooth, AlnoTo.Imaging.Av1IntraMode.SmoothVertical,
        AlnoTo.Imaging.Av1IntraMode.SmoothHorizontal,
        AlnoTo.Imaging.Av1IntraMode.Paeth
    ];
}
