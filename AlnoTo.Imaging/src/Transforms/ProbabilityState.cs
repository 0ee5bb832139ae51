/*
 * Mutable holder for range, value, bounds and position; Range starts at 1 << 20.
 */
namespace Transforms;

internal sealed class ProbabilityState {
    public bool IsReady { get; set; }
    public uint Range { get; set; } = 1u << 20;
    public uint Value { get; set; }
    public ChannelScale Bounds { get; set; }
    public int Position { get; set; }
}
