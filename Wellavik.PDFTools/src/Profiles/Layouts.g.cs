using System.Collections.Generic;

namespace Profiles;

internal sealed record HelixProfile(double Angle, double Pitch, double Depth, double Height, double Offset, IReadOnlyList<double> Samples) : ProfileBase;

internal sealed record PanelProfile(double Width, double Height, double Depth, double Thickness, bool Flipped, bool Mirrored, double Weight, IReadOnlyList<double> Samples) : ProfileBase;

internal sealed record PlateProfile(double Radius, double Span, double Rise, double Run, bool Closed, bool Filled, double Mass, IReadOnlyList<double> Vertices) : ProfileBase;

internal sealed record PointSetProfile(IReadOnlyList<(double, double)> Points, bool Smooth, bool Looped, double Tension, IReadOnlyList<double> Weights) : ProfileBase;
