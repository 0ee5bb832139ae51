namespace AlnoTo.Imaging.Farbe;

/// <summary>Die Farbraum-Signaturen des ICC-Kopfes.</summary>

public enum IccColorSpace
{
    /// <summary>XYZ D50 — relativer PCS.</summary>
    Xyz = 0,

    /// <summary>L*a*b* D50 — relativer PCS.</summary>
    Lab = 1,

    /// <summary>
    /// These numbers are positions in this enum only, not the four-character signatures a profile
    /// header stores.
    /// </summary>
    Luv = 2,
    YCbCr = 3,
    Yxy = 4,

    /// <summary>Gerätefarbraum RGB.</summary>
    Rgb = 5,

    /// <summary>Gerätefarbraum Graustufen.</summary>
    Gray = 6,

    Hsv = 7,
    Hls = 8,

    /// <summary>Gerätefarbraum CMYK.</summary>
    Cmyk = 9,

    Cmy = 10,
    /// <summary>
    /// Color2 to Color15 stand for the generic n-channel spaces of the ICC header.
    /// </summary>
    Color2 = 11,
    Color3 = 12,
    Color4 = 13,
    Color5 = 14,
    Color6 = 15,
    Color7 = 16,
    Color8 = 17,
    Color9 = 18,
    Color10 = 19,
    Color11 = 20,
    Color12 = 21,
    Color13 = 22,
    Color14 = 23,
    Color15 = 24
}

/// <summary>
/// Die Geraeteklasse eines ICC-Profils.
/// </summary>
public enum IccDeviceClass
{
    /// <summary>Eingabegeräte.</summary>
    Input = 0,

    /// <summary>Wiedergabegeräte.</summary>
    Display = 1,

    /// <summary>Ausgabegeräte (Drucker).</summary>
    Output = 2,

    /// <summary>
    /// These numbers are local too and differ from header signatures such as "mntr" or "prtr".
    /// </summary>
    DeviceLink = 3,
    ColorSpace = 4,
    Abstract = 5,
    NamedColor = 6
}

/// <summary>
/// Die ICC-Farbhandlungsabsichten. Die numerischen Werte entsprechen dem ICC-Profil.
/// </summary>
public enum IccRenderingIntent
{
    Perceptual = 0,
    MediaRelativeColorimetric = 1,
    Saturation = 2,
    IccAbsoluteColorimetric = 3
}
