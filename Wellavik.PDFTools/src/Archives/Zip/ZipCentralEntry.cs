using System;

namespace Wellavik.PDFTools.Archives.Zip;

/// <summary>Ein Eintrag aus dem zentralen Verzeichnis eines ZIP-Archivs.</summary>
internal sealed class ZipCentralEntry
{
    public required string Name { get; init; }

    /// <summary>rohes "version made by".</summary>
    public required ushort VersionMadeBy { get; init; }

    /// <summary>Mindestversion zum Entpacken.</summary>
    public required ushort VersionNeeded { get; init; }

    /// <summary>allgemeine Bitflags des Eintrags.</summary>
    public required ushort Flags { get; init; }

    /// <summary>rohe Komprimierungsmethode (0 Store, 8 Deflate, 12 BZIP2, 14 LZMA, 93 Zstandard, 99 WinZip-AES).</summary>
    public required ushort CompressionMethod { get; init; }

    public required ushort LastModTime { get; init; }

    public required ushort LastModDate { get; init; }

    public required uint Crc32 { get; init; }

    public required long CompressedSize { get; init; }

    public required long UncompressedSize { get; init; }

    /// <summary>
    /// This is the raw attribute word. IsDirectory tests 0x10, the MS-DOS directory bit in its low
    /// byte.
    /// </summary>
    public required uint ExternalAttributes { get; init; }

    public required long LocalHeaderOffset { get; init; }

    public string? Comment { get; init; }

    /// <summary>Aenderungszeitpunkt des Eintrags.</summary>
    public DateTimeOffset ModifiedTime { get; init; }

    /// <summary>Liegt eine WinZip-AES-Verschluesselung vor (Methode 99)?</summary>
    public bool IsWinZipAes => CompressionMethod == 99;

    /// <summary>AES-Staerke laut 0x9901-Extra-Feld (1 = 128, 2 = 192, 3 = 256 Bit).</summary>
    public byte AesStrength { get; init; }

    /// <summary>Versionsnummer des WinZip-AES-Formats: 1 fuer AE-1, 2 fuer AE-2.</summary>
    public ushort AesVersion { get; init; }

    /// <summary>Die eigentliche Komprimierung hinter einer WinZip-AES-Methode 99 (0 Store, 8 Deflate, 93 Zstandard).</summary>
    public ushort ActualCompressionMethod { get; init; }

    /// <summary>Ist der Eintrag verschluesselt?</summary>
    public bool IsEncrypted => (Flags & 1) != 0;

    /// <summary>Verzeichniseintrag: endet auf einen Schraegstrich oder ist als leeres Verzeichnis gekennzeichnet.</summary>
    public bool IsDirectory =>
        Name.EndsWith('/') ||
        ((ExternalAttributes & 0x10u) != 0 && UncompressedSize == 0);

    /// <summary>Eingesetztes Verschluesselungsverfahren, soweit eines aus dem Eintrag erkennbar ist.</summary>
    public ZipEncryptionMethod EncryptionMethod
    {
        get
        {
            // Flag bit 0 decides first, so a method-99 entry without that bit counts as
            // unencrypted.
            if (!IsEncrypted)
            {
                return ZipEncryptionMethod.None;
            }
            // Method 99 alone selects AES here. A strength outside 1 to 3 then yields None even
            // though the entry is encrypted.
            if (IsWinZipAes)
            {
                return AesStrength switch
                {
                    1 => ZipEncryptionMethod.WinZipAes128,
                    2 => ZipEncryptionMethod.WinZipAes192,
                    3 => ZipEncryptionMethod.WinZipAes256,
                    _ => ZipEncryptionMethod.None,
                };
            }
            // Every other encrypted entry is reported as ZipCrypto; no further field is consulted.
            return ZipEncryptionMethod.ZipCrypto;
        }
    }

    /// <summary>Lesbare Bezeichnung des Verschluesselungsverfahrens.</summary>
    public string EncryptionMethodName
    {
        get
        {
            if (!IsEncrypted)
            {
                return "Keine";
            }
            if (IsWinZipAes)
            {
                // Unknown strengths show as ???, and the AE version is printed as stored.
                var staerke = AesStrength switch
                {
                    1 => "128",
                    2 => "192",
                    3 => "256",
                    _ => "???",
                };
                return $"WinZip AES-{staerke} (AE-{AesVersion})";
            }
            return "ZipCrypto (PKWARE)";
        }
    }

    /// <summary>Lesbare Bezeichnung der rohen Komprimierungsmethode.</summary>
    public string CompressionMethodName
    {
        get
        {
            // AES entries always carry the raw method 99, so the method behind the encryption is
            // named instead.
            var methode = IsWinZipAes ? ActualCompressionMethod : CompressionMethod;
            return methode switch
            {
                0 => "Store",
                8 => "Deflate",
                12 => "BZIP2",
                14 => "LZMA",
                93 => "Zstandard",
                _ => $"Methode {methode}",
            };
        }
    }
}
