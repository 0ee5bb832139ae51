/*
 * Describes a GIF animation's size, frames and loop count as an immutable record.
 */
namespace AlnoTo.Imaging;
using System.Collections.Generic;
public sealed record GifAnimation(int Width, int Height, System.Collections.Generic.IReadOnlyList<AnimationFrame> Frames, int LoopCount){
    /// <summary>
    /// Settable only during initialization and false unless set.
    /// </summary>
    public bool HasLoopExtension { get; init => field = value; }
}
