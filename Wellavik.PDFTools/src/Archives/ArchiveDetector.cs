using System.IO.Compression;
using Wellavik.PDFTools.Archives.Apple;
using Wellavik.PDFTools.Archives.Iso;
using Wellavik.PDFTools.Archives.Legacy;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Sieht einer Byteliste an, was fuer ein Behaelter das ist.
/// </summary>
public static class ArchiveDetector
{
    /// <summary>
    /// A TAR header is 512 bytes, and its "ustar" magic starts at offset 257.
    /// </summary>
    private const int TarKopf = 512;
    private const int UstarVersatz = 257;

    /// <summary>
    /// Was die Liste ist. Das Ende des Behaelters spielt keine Rolle: ein abgebrochener Teil sagt hier genau das
    /// Gleiche wie ein lesbares Archiv, das Oeffnen hat die Sache spaeter.
    /// </summary>
    public static ArchiveFormat Detect(ReadOnlySpan<byte> daten, string? dateiname = null)
    {
        // The checks run in order and the first match wins, so moving a check changes which format
        // ambiguous data is reported as.
        if (AppleDiskImage.IstAppleAbbild(daten)) return ArchiveFormat.Dmg;

        // The ZIP check needs more than three bytes, although only the first three are inspected.
        bool zip = Beginnt(daten, [0x50, 0x4B]) && daten.Length > 3 &&
                   daten[2] is 0x03 or 0x05 or 0x07;
        if (zip) return ArchiveFormat.Zip;

        if (Beginnt(daten, [0x1F, 0x8B]))
        {
            if (!IstTarDarunter(daten, ArchiveFormat.GZip)) return ArchiveFormat.GZip;
            return ArchiveFormat.TarGZip;
        }

        // Nach "BZh" folgt die Blockgroesse als Ziffer 1 bis 9, also nach der Ziffer pruefen,
        // nicht nach einem festen vierten Byte.
        if (Beginnt(daten, "BZh"u8) && daten.Length > 3 && daten[3] is >= (byte)'1' and <= (byte)'9')
        {
            if (!IstTarDarunter(daten, ArchiveFormat.BZip2)) return ArchiveFormat.BZip2;
            return ArchiveFormat.TarBZip2;
        }

        if (Beginnt(daten, [0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00]))
        {
            if (!IstTarDarunter(daten, ArchiveFormat.Xz)) return ArchiveFormat.Xz;
            return ArchiveFormat.TarXz;
        }

        if (Beginnt(daten, [0x28, 0xB5, 0x2F, 0xFD]))
        {
            if (!IstTarDarunter(daten, ArchiveFormat.Zstandard)) return ArchiveFormat.Zstandard;
            return ArchiveFormat.TarZstandard;
        }

        // LZ4 is not probed for an inner TAR, so it is always reported as plain Lz4.
        if (Beginnt(daten, [0x04, 0x22, 0x4D, 0x18])) return ArchiveFormat.Lz4;

        if (Beginnt(daten, [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C])) return ArchiveFormat.SevenZip;
        if (Beginnt(daten, "Rar!"u8)) return ArchiveFormat.Rar;
        if (Beginnt(daten, "MSCF"u8)) return ArchiveFormat.Cab;
        if (AppleArchiveReader.IstAppleArchive(daten)) return ArchiveFormat.AppleArchive;

        // Plain TAR is only recognised by its "ustar" magic, so headers without that magic are not
        // detected as TAR.
        if (IstTar(daten)) return ArchiveFormat.Tar;

        // UDF vor ISO: eine UDF-Scheibe kann zusaetzlich eine 9660-Struktur tragen; gemeldet wird UDF.
        if (IsoDetector.IsUdf(daten)) return ArchiveFormat.Udf;
        if (IsoDetector.IsIso9660(daten)) return ArchiveFormat.Iso9660;

        if (CompressLzwCodec.IsCompressStream(daten)) return ArchiveFormat.Compress;
        if (ArReader.IstAr(daten)) return ArchiveFormat.Ar;
        if (StuffItReader.IstStuffIt(daten) || StuffItReader.IstStuffItX(daten)) return ArchiveFormat.StuffIt;
        if (CpioReader.ErkenneFormat(daten) is not null) return ArchiveFormat.Cpio;

        // Roher LZMA-Strom hat keine Kennung; hier bleibt nur der Dateiname.
        if (dateiname is not null && dateiname.EndsWith(".lzma", StringComparison.OrdinalIgnoreCase))
            return ArchiveFormat.Lzma;

        // When no check matches, the result is Unknown rather than an exception.
        return ArchiveFormat.Unknown;
    }

    /// <summary>Ob die Einleitung nach TAR aussieht: in der ustar-Kennung.</summary>
    internal static bool IstTar(ReadOnlySpan<byte> block) =>
        block.Length >= UstarVersatz + 5 && block.Slice(UstarVersatz, 5).SequenceEqual("ustar"u8);

    /// <summary>
    /// For the formats shown, only InvalidDataException, NotSupportedException and IOException are
    /// caught; any other exception from a decoder reaches the caller.
    /// </summary>
    private static bool IstTarDarunter(ReadOnlySpan<byte> daten, ArchiveFormat mantel)
    {
        try
        {
            // Jedes Mantel-Format entpackt nur den ersten TAR-Kopf mit seinem eigenen Decoder.
            if (mantel == ArchiveFormat.BZip2)
                return IstTar(Bzip2Decoder.Decode(daten, TarKopf));
            if (mantel == ArchiveFormat.Zstandard)
                return IstTar(ZstdDecoder.Decode(daten, TarKopf));
            if (mantel == ArchiveFormat.Xz)
                return IstTar(XzDecoder.Decode(daten, TarKopf, true));

            // Gzip: .NET-GZipStream.
            using MemoryStream eingabe = new(daten.ToArray(), writable: false);
            using GZipStream gz = new(eingabe, CompressionMode.Decompress);
            byte[] kopf = new byte[TarKopf];
            int gelesen = 0;
            // Read may return fewer bytes than requested, so reading repeats until a full header
            // arrives or the stream ends. Truncated data just ends the loop early.
            while (gelesen < TarKopf)
            {
                int mehr = gz.Read(kopf, gelesen, TarKopf - gelesen);
                if (mehr <= 0) break;
                gelesen += mehr;
            }
            // The magic must have been decompressed for real, not just left as the zero-filled end
            // of the buffer.
            return gelesen >= UstarVersatz + 5 && IstTar(kopf);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException)
        {
            // Der Mantel laesst sich nicht entpacken: dann liegt darunter kein TAR.
            return false;
        }
    }

    /// <summary>
    /// Data shorter than the signature never matches.
    /// </summary>
    private static bool Beginnt(ReadOnlySpan<byte> daten, ReadOnlySpan<byte> kennung) =>
        daten.Length >= kennung.Length && daten[..kennung.Length].SequenceEqual(kennung);
}
