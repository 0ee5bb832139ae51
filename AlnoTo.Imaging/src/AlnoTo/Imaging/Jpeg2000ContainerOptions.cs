using System;

namespace AlnoTo.Imaging
{
    /// <summary>Options for JP2 container density metadata and ICC color profile embedding.</summary>
    public sealed record Jpeg2000ContainerOptions(
        double HorizontalResolutionPerMetre = 0.0,
        double VerticalResolutionPerMetre = 0.0,
        ReadOnlyMemory<byte> IccProfile = default);
}
