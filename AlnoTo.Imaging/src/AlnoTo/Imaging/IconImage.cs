namespace AlnoTo.Imaging;

/// <summary>One icon/cursor image with its hotspot.</summary>
public sealed record IconImage(
    RgbaImage Image,
    int HotspotX = 0,
    int HotspotY = 0);
