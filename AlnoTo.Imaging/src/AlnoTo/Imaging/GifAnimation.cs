using System.Collections.Generic;

namespace AlnoTo.Imaging;

/// <summary>Represents an animated GIF containing multiple frames.</summary>
public sealed record GifAnimation(
    int Width,
    int Height,
    IReadOnlyList<AnimationFrame> Frames,
    int LoopCount)
{
    /// <summary>Logical screen width (pixels).</summary>
    public int Width { get; init; } = Width;

    /// <summary>Logical screen height (pixels).</summary>
    public int Height { get; init; } = Height;

    /// <summary>All animation frames.</summary>
    public IReadOnlyList<AnimationFrame> Frames { get; init; } = Frames;

    /// <summary>Number of loop iterations.</summary>
    public int LoopCount { get; init; } = LoopCount;

    /// <summary>Whether the GIF contained a loop extension.</summary>
    public bool HasLoopExtension { get; init; }
}
