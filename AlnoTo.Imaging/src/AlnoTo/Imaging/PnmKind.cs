namespace AlnoTo.Imaging;

/// <summary>
/// Each kind covers both its ASCII and its binary magic number.
/// </summary>
public enum PnmKind
{
    /// <summary>Pixel map (colour): P3 (ASCII) or P6 (binary).</summary>
    Pixmap,

    /// <summary>Grey map: P2 (ASCII) or P5 (binary).</summary>
    Graymap,

    /// <summary>Bitmap: P1 (ASCII) or P4 (binary); 1 = black (ink on).</summary>
    Bitmap,
}
