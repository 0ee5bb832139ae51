namespace Wellavik.PDFTools.Archives.Legacy;

/// <summary>
/// CPIO header variants.
/// </summary>
public enum CpioFormat
{
    /// <summary>"New" portable ASCII format (magic "070701").</summary>
    NewAscii,

    /// <summary>"New" portable ASCII format with checksum (magic "070702"); same header as <see cref="NewAscii"/>.</summary>
    NewCrc,

    /// <summary>"Old" portable ASCII format (magic "070707").</summary>
    OldAscii,

    /// <summary>Binary format (26-byte header).</summary>
    Binary,
}
