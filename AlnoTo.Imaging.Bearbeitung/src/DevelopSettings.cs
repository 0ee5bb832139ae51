namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Die Gruppen von Entwicklungswerten, die <see cref="DevelopSync"/> überträgt.</summary>
[Flags]
public enum DevelopSettings
{
    /// <summary>Farbtemperatur und Tönung.</summary>
    WhiteBalance = 1,
    Exposure = 1 << 1,
    Contrast = 1 << 2,
    /// <summary>Lichter, Tiefen, Weiß und Schwarz.</summary>
    ToneRegions = 1 << 3,
    Clarity = 1 << 4,
    Dehaze = 1 << 5,
    /// <summary>Dynamik und Sättigung.</summary>
    Color = 1 << 6,
    /// <summary>Die Gradationskurven.</summary>
    Curves = 1 << 7,
    ColorMixer = 1 << 8,
    LocalAdjustments = 1 << 9,
    SpotRemoval = 1 << 10,
    /// <summary>Alle globalen Gruppen, ohne die ortsgebundenen lokalen Korrekturen und Reparaturen.</summary>
    Global = WhiteBalance | Exposure | Contrast | ToneRegions | Clarity | Dehaze | Color | Curves | ColorMixer,
}
