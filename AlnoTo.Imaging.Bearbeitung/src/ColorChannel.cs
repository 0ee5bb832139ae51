namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Der Kanal, auf den eine Gradationskurve wirkt.</summary>
public enum ColorChannel
{
    /// <summary>Alle drei Farbkanäle.</summary>
    Rgb,
    Red,
    Green,
    Blue,
}
