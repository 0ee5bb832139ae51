/*
 * Init-only settings: required frame planes and scale, weight and bias defaulting to 0.5, and a
 * block size.
 */
using AlnoTo.Imaging;

namespace Transforms;

internal sealed class PredictionOptions
{
    internal required Av1FramePlane[] FramePlanes { get; init; }

    internal required double Scale { get; init; }

    internal double Weight { get; init; } = .5d;

    internal double Bias { get; init; } = .5d;

    internal Av1BlockSize BlockSize { get; init; }
}
