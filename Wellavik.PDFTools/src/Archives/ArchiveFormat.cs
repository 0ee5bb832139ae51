namespace Wellavik.PDFTools.Archives;

/// <summary>
/// The archive container formats this reader recognises.
/// </summary>
public enum ArchiveFormat
{
    /// <summary>Container-Format nicht erkannt.</summary>
    Unknown,

    /// <summary>PKZIP / Info-ZIP Container.</summary>
    Zip,

    /// <summary>POSIX/GNU TAR Container.</summary>
    Tar,

    /// <summary>Gzip-komprimierter Einzelstrom.</summary>
    GZip,

    /// <summary>Gzip-komprimierter TAR-Stream.</summary>
    TarGZip,

    /// <summary>Bzip2-komprimierter Einzelstrom.</summary>
    BZip2,

    /// <summary>Bzip2-komprimierter TAR-Stream.</summary>
    TarBZip2,

    /// <summary>XZ-komprimierter Einzelstrom.</summary>
    Xz,

    /// <summary>XZ-komprimierter TAR-Stream.</summary>
    TarXz,

    /// <summary>Zstandard-komprimierter Einzelstrom.</summary>
    Zstandard,

    /// <summary>Zstandard-komprimierter TAR-Stream.</summary>
    TarZstandard,

    /// <summary>Lz4-Frame-komprimierter Einzelstrom.</summary>
    Lz4,

    /// <summary>7-Zip-Archiv.</summary>
    SevenZip,

    /// <summary>WinRAR-Archiv.</summary>
    Rar,

    /// <summary>Windows-Cabinet-Archiv.</summary>
    Cab,

    /// <summary>LZMA-kodierter Einzelstrom im klassischen <c>.lzma</c>-Gerüst.</summary>
    Lzma,

    /// <summary>LZW-komprimierter Einzelstrom (Unix <c>compress</c>).</summary>
    Compress,

    /// <summary>CPIO-Archiv.</summary>
    Cpio,

    /// <summary>Unix-<c>ar</c>-Archiv.</summary>
    Ar,

    /// <summary>StuffIt-Archiv.</summary>
    StuffIt,

    /// <summary>ISO-9660-Disc-Image.</summary>
    Iso9660,

    /// <summary>UDF-Disc-Image.</summary>
    Udf,

    /// <summary>Apple-Disk-Image (UDIF).</summary>
    Dmg,

    /// <summary>Apple-Archiv.</summary>
    AppleArchive,
}
