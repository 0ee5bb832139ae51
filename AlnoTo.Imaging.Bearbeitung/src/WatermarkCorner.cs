namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Die Bildecke, in die das Wasserzeichen gesetzt wird.</summary>
public enum WatermarkCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}
