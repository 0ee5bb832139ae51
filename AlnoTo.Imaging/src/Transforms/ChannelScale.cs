/*
 * Holds per-axis shifts; ScaleX turns the X shift into a factor.
 */
namespace Transforms;

internal readonly record struct ChannelScale(int ShiftX, int ShiftY, int ShiftZ) {
    public int ScaleX => 1 << ShiftX;
}
