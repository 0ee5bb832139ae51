namespace Wellavik.PDFTools.Archives.Zip;

/// <summary>How an entry's data was protected.</summary>
public enum ZipEncryptionMethod
{
    /// <summary>No encryption (data stored as ordinary bytes).</summary>
    None,

    /// <summary>Traditional PKWARE (ZipCrypto) — a weak stream cipher.</summary>
    ZipCrypto,

    /// <summary>WinZip-AES with a 128-bit key — authenticated, integrity + confidentiality.</summary>
    WinZipAes128,

    /// <summary>WinZip-AES with a 192-bit key — authenticated, integrity + confidentiality.</summary>
    WinZipAes192,

    /// <summary>WinZip-AES with a 256-bit key — authenticated, integrity + confidentiality.</summary>
    WinZipAes256,
}
