namespace AlnoTo.Imaging;

/// <summary>
/// The values 0–13 follow declaration order, and Dc is the default.
/// </summary>
public enum Av1IntraMode
{
    Dc,
    Vertical,
    Horizontal,
    Directional45,
    Directional135,
    Directional113,
    Directional157,
    Directional203,
    Directional67,
    Smooth,
    SmoothVertical,
    SmoothHorizontal,
    Paeth,
    Invalid,
}
