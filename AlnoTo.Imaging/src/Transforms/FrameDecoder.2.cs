/*
 * Holds one transform block's placement from Region: availability, plane position, 4x4-unit
 * positions, size and plane extent.
 */
namespace Transforms;

internal sealed partial class FrameDecoder
{
    private readonly record struct BlockRegion(
        bool Available,
        int X,
        int Y,
        int Row4,
        int Column4,
        int SuperblockRow4,
        int SuperblockColumn4,
        int Width4,
        int Height4,
        int PlaneWidth,
        int PlaneHeight);
}
