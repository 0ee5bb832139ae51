namespace AlnoTo.Imaging;

/// <summary>
/// Eine dekodierte APNG-Animation: Bild-Abmessungen, Einzelbilder und Wiederholungsanzahl.
/// </summary>
/// <param name="Width">Breite der Animationsleinwand in Pixeln.</param>
/// <param name="Height">Höhe der Animationsleinwand in Pixeln.</param>
/// <param name="Frames">Liste der Animations-Einzelbilder in Abspielreihenfolge.</param>
/// <param name="LoopCount">Anzahl der Wiederholungen der Animation; <see langword="0"/> bedeutet unendlich.</param>
public sealed record ApngAnimation(int Width, int Height, IReadOnlyList<AnimationFrame> Frames, int LoopCount);
