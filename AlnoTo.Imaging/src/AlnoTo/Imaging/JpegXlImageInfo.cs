namespace AlnoTo.Imaging;

/// <summary>
/// Einer der zusaetzlichen Kanaele des JPEG-XL-Bildkopfes.
/// </summary>
/// <param name="Type"> Die Art des Kanals. </param>
/// <param name="BitsPerSample"> Die signifikanten Bits je Bildpunkt. </param>
/// <param name="DimensionShift"> Um wie viele Stufen der Kanal unter der Bildgroesse liegt. </param>
/// <param name="Name"> Der Name des Kanals; leer, wenn keiner gesetzt ist. </param>
/// <param name="AlphaAssociated">
/// Nur bei <see cref="JpegXlExtraChannelType.Alpha"/>: ob die Farbkanaele schon mit der
/// Durchsichtigkeit vervielfacht sind.
/// </param>
public sealed record JpegXlExtraChannel(JpegXlExtraChannelType Type, int BitsPerSample,
    int DimensionShift, string Name, bool AlphaAssociated);

/// <summary>
/// Der Bildkopf einer JPEG-XL-Bytefolge: die Abmessungen, die Bittiefe, das Farbsystem, die
/// Ausrichtung und die Nebenangaben des Bildes.
/// </summary>
/// <param name="Width"> Die Breite in Bildpunkten. </param>
/// <param name="Height"> Die Hoehe in Bildpunkten. </param>
/// <param name="ColourChannels">
/// Die Anzahl der Farbkanaele: drei oder, bei Graustufen, eins.
/// </param>
/// <param name="BitsPerSample"> Die signifikanten Bits je Bildpunkt. </param>
/// <param name="ExponentBitsPerSample">
/// Bei Gleitkommakanaelen die Bits des Exponenten; null, wo der Bildpunkt ein Ganzzahlwert ist.
/// </param>
/// <param name="ColourSpace"> Das Farbsystem der Bildpunkte. </param>
/// <param name="Orientation"> Die Ausrichtung des dargestellten Bildes. </param>
/// <param name="XybEncoded">
/// <see langword="true"/>, wo die Farbkanaele im XYB-System liegen.
/// </param>
/// <param name="WantsIccProfile">
/// <see langword="true"/>, wo ein eingebettetes Farbprofil folgt.
/// </param>
/// <param name="HasPreview"> <see langword="true"/>, wo ein Vorschaubild beiliegt. </param>
/// <param name="HasAnimation"> <see langword="true"/>, wo das Bild ein Bewegtbild ist. </param>
/// <param name="ExtraChannelList"> Die Zusatzkanaele, in Folge. </param>
public sealed record JpegXlImageInfo(int Width, int Height, int ColourChannels, int BitsPerSample,
    int ExponentBitsPerSample, JpegXlColourSpace ColourSpace, int Orientation, bool XybEncoded,
    bool WantsIccProfile, bool HasPreview, bool HasAnimation,
    IReadOnlyList<JpegXlExtraChannel> ExtraChannelList)
{
    /// <summary>
    /// Die Anzahl der Zusatzkanaele.
    /// </summary>
    public int ExtraChannels => ExtraChannelList.Count;

    /// <summary>
    /// <see langword="true"/>, wo unter den Zusatzkanaelen ein Alphakanal ist.
    /// </summary>
    public bool HasAlpha => ExtraChannelList.Any(k => k.Type == JpegXlExtraChannelType.Alpha);

    /// <summary>
    /// Die Anzahl aller Kanaele: Farbe und Zusatz.
    /// </summary>
    public int TotalChannels => ColourChannels + ExtraChannels;

    /// <summary>
    /// <see langword="true"/>, wo jeder Rahmen einen Zeitstempel traegt.
    /// </summary>
    public bool HasTimecodes { get; init; }
}
