/*
 * Groups entropy decoding data: constants, a ProbabilityState created with the context and never
 * replaced, and arrays that start empty instead of null.
 */
using App.Vp8Codec;

namespace Transforms;

internal sealed class DecodingContext {
    public const int ProbabilityBits = 12;
    public const int ProbabilityScale = 1 << 12;
    public const uint RangeBits = 19;

    private readonly ProbabilityState state = new();
    public ProbabilityState State => state;
    public bool IsBypass { get; set; }
    public int Depth { get; set; }
    public ChannelScale[] Scales { get; set; } = [];
    public ContextTag[] Tags { get; set; } = [];
    public HuffmanTable[] Entries { get; set; } = [];
    public byte[] Bytes { get; set; } = [];
    public int[] Indices { get; set; } = [];
}
