using System;

namespace AlnoTo.Imaging;

/// <summary>Optional JP2 container colour and resolution metadata.</summary>
/// <param name="HorizontalResolutionPerMetre">Optional horizontal resolution in samples per metre (0 means not set).</param>
/// <param name="VerticalResolutionPerMetre">Optional vertical resolution in samples per metre (0 means not set).</param>
/// <param name="IccProfile">Optional ICC colour profile bytes.</param>
public sealed record Jpeg2000ContainerOptions(double HorizontalResolutionPerMetre = 0.0, double VerticalResolutionPerMetre = 0.0, ReadOnlyMemory<byte> IccProfile = default);
