namespace AlnoTo.Imaging;

/// <summary>
/// Ein Animations-Einzelbild mit seiner Anzeigedauer.
/// </summary>
/// <param name="Image">Das vollständige Einzelbild als RGBA-Bild.</param>
/// <param name="DelayMilliseconds">Anzeigedauer des Bildes in Millisekunden.</param>
public sealed record AnimationFrame(RgbaImage Image, int DelayMilliseconds);
