namespace Wellavik.PDFTools.Archives.Iso;

/// <summary>Welcher verfügbare Namensraum realer Verzeichniseinträge verwendet wird.</summary>
public enum IsoNamensquelle
{
    /// <summary>Höchster verfügbarer Namensraum: Rock Ridge, sonst Joliet, sonst Primary Volume Descriptor.</summary>
    Automatisch,

    /// <summary>POSIX-Namen aus Rock Ridge.</summary>
    RockRidge,

    /// <summary>UCS-2-Namen aus einem Joliet Supplementary Volume Descriptor.</summary>
    Joliet,

    /// <summary>ISO-9660-Namen aus dem Primary Volume Descriptor.</summary>
    Primaer,
}

/// <summary>Media-Emulationsart des El Torito Boot Entry.</summary>
public enum IsoBootMedia
{
    /// <summary>
    /// Ordinals 0 to 4 equal the El Torito boot media type codes.
    /// </summary>
    NoEmulation,
    Floppy12,
    Floppy144,
    Floppy288,
    HardDisk,
}

/// <summary>Plattformabsicht im El Torito Validation Entry bzw. Section Header.</summary>
public enum IsoBootPlatform
{
    /// <summary>
    /// Explicit values are the platform ID byte as stored, so they must stay unchanged.
    /// </summary>
    X86 = 0x00,
    PowerPc = 0x01,
    Mac = 0x02,
    Efi = 0xEF,
}
