/*
 * Builds a complete single-stream .xz file that holds one LZMA2 block. Encode compresses the whole
 * input in one call, then builds the stream header, block header, padding, check, index and footer
 * as separate arrays and copies them back to back into one exactly sized result. Lengths flow from
 * earlier pieces into later ones: the compressed length goes into the block header and index, the
 * header and check lengths into the index's unpadded size, and the index length into the footer's
 * backward size.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using AlnoTo.Kompression;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Optionen für den XZ-Encoder.
/// </summary>
public sealed class XzOptionen
{
    /// <summary>
    /// XZ-Prüfsummenart. Keine verzichtet auf das eigentliche Prüfsummenfeld, schreibt aber
    /// weiterhin die obligatorischen Kopf-, Index- und Stromfußprüfsummen. Voreingestellt ist CRC64.
    /// </summary>
    public XzPruefsummenart Pruefsumme { get; init; } = XzPruefsummenart.Crc64;
    /// <summary>
    /// When null, Encode uses a default LzmaOptionen.
    /// </summary>
    public LzmaOptionen? Lzma { get; init; }
}

/// <summary>
/// Erzeugt einstromige .xz-Dateien mit LZMA2 und einer der vier von XzDecoder
/// unterstützten Prüfsummenarten.
/// </summary>
public static class XzEncoder
{
    private static readonly byte[] MagicHeader = [0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00];
    private static readonly byte[] MagicFooter = [0x59, 0x5A];
    private const ulong FilterLzma2 = 0x21;

    public static byte[] Encode(ReadOnlySpan<byte> daten, XzOptionen? optionen = null)
    {
        optionen ??= new XzOptionen();
        LzmaOptionen lzmaOptionen = optionen.Lzma ?? new LzmaOptionen();
        byte[] entpackt = daten.ToArray();
        // The dictionary size is derived separately because the block header must record it in its
        // one LZMA2 property byte.
        int woerterbuch = LzmaCodec.WoerterbuchFuer(lzmaOptionen, entpackt.Length);
        byte[] komprimiert = Lzma2Encoder.Encode(entpackt, lzmaOptionen);
        byte[] streamHeader = BaueStreamHeader(optionen.Pruefsumme);
        byte[] blockHeader = BaueBlockHeader(komprimiert.Length, entpackt.Length, woerterbuch);
        // Pads the compressed data to a multiple of four, matching the padding rule in XzDecoder.
        byte[] blockPad = new byte[(4 - komprimiert.Length % 4) % 4];
        byte[] check = BerechneCheck(entpackt, optionen.Pruefsumme);
        // The check is an empty array for Keine, so both the layout and the index's unpadded size
        // leave it out.
        byte[] index = BaueIndex(blockHeader.Length, komprimiert.Length, check.Length, entpackt.Length);
        byte[] footer = BaueStreamFooter(index.Length, optionen.Pruefsumme);
        byte[] xz = new byte[
            streamHeader.Length + blockHeader.Length + komprimiert.Length + blockPad.Length
            + check.Length + index.Length + footer.Length];
        int position = 0;
        position = Kopiere(streamHeader, xz, position);
        position = Kopiere(blockHeader, xz, position);
        position = Kopiere(komprimiert, xz, position);
        position = Kopiere(blockPad, xz, position);
        position = Kopiere(check, xz, position);
        position = Kopiere(index, xz, position);
        Kopiere(footer, xz, position);
        return xz;
    }

    private static int Kopiere(byte[] quelle, byte[] ziel, int at)
    {
        quelle.CopyTo(ziel, at);
        return at + quelle.Length;
    }

    private static byte[] BaueStreamHeader(XzPruefsummenart pruefsumme)
    {
        byte[] header = new byte[12];
        MagicHeader.CopyTo(header, 0);
        header[6] = 0;
        // The enum's numeric value is written directly as the check ID, which the decoder reads
        // from the low nibble of this byte.
        header[7] = (byte)pruefsumme;
        uint crc = Crc32.Compute(header.AsSpan(6, 2));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8, 4), crc);
        return header;
    }

    /// <summary>
    /// Byte 0 is a placeholder until the total length is known. 0xC0 marks both sizes as present
    /// with one filter, followed by LZMA2 with one property byte. For example, sizes of 100 and 200
    /// give 8 raw bytes, no padding and a 12-byte header whose first byte is 2.
    /// </summary>
    private static byte[] BaueBlockHeader(int komprimierteLaenge, int entpackteLaenge, int woerterbuch)
    {
        using var block = new MemoryStream();
        block.WriteByte(0);
        block.WriteByte(0xC0);
        SchreibeVli(block, (ulong)komprimierteLaenge);
        SchreibeVli(block, (ulong)entpackteLaenge);
        SchreibeVli(block, FilterLzma2);
        SchreibeVli(block, 1);
        block.WriteByte(KodiereWoerterbuchGroesse(woerterbuch));
        byte[] raw = block.ToArray();
        int pad = (4 - raw.Length % 4) % 4;
        int paddedLength = raw.Length + pad;
        var header = new byte[paddedLength + 4];
        raw.CopyTo(header, 0);
        // The size byte is written before the CRC is computed, because the CRC covers it along
        // with the zero padding.
        header[0] = (byte)(header.Length / 4 - 1);
        uint crc = Crc32.Compute(header.AsSpan(0, paddedLength));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(paddedLength, 4), crc);
        return header;
    }

    /// <summary>
    /// Returns the smallest LZMA2 dictionary code whose size, alternating 2 or 3 times a power of
    /// two starting at 4096, is at least woerterbuch; for example 5000 gives code 1, which is 6144.
    /// </summary>
    private static byte KodiereWoerterbuchGroesse(int woerterbuch)
    {
        for (byte prop = 0; prop < 40; prop++)
        {
            uint size = (uint)((2 | (prop & 1)) << (prop / 2 + 11));
            if (size >= (uint)woerterbuch) return prop;
        }
        return 40;
    }

    /// <summary>
    /// A zero indicator, a record count of 1, then the one record; padding to four bytes and a
    /// CRC32 follow, the layout XzDecoder checks.
    /// </summary>
    private static byte[] BaueIndex(int blockHeaderLaenge, int komprimierteLaenge, int checkLaenge, int entpackteLaenge)
    {
        using var entries = new MemoryStream();
        entries.WriteByte(0);
        SchreibeVli(entries, 1);
        // The unpadded size counts the block header, compressed data and check but not the block
        // padding.
        ulong unpaddedSize = (ulong)(blockHeaderLaenge + komprimierteLaenge + checkLaenge);
        SchreibeVli(entries, unpaddedSize);
        SchreibeVli(entries, (ulong)entpackteLaenge);
        byte[] raw = entries.ToArray();
        int pad = (4 - raw.Length % 4) % 4;
        int paddedLength = raw.Length + pad;
        var index = new byte[paddedLength + 4];
        raw.CopyTo(index, 0);
        uint crc = Crc32.Compute(index.AsSpan(0, paddedLength));
        BinaryPrimitives.WriteUInt32LittleEndian(index.AsSpan(paddedLength, 4), crc);
        return index;
    }

    private static byte[] BaueStreamFooter(int indexLaenge, XzPruefsummenart pruefsumme)
    {
        // The backward size stores the index length in 4-byte units minus one; for example a
        // 12-byte index gives 2.
        uint backward = (uint)(indexLaenge / 4 - 1);
        Span<byte> data = stackalloc byte[6];
        BinaryPrimitives.WriteUInt32LittleEndian(data[..4], backward);
        data[4] = 0;
        data[5] = (byte)pruefsumme;
        uint crc = Crc32.Compute(data);
        var footer = new byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(footer.AsSpan(0, 4), crc);
        // The flags repeat those of the stream header, and the CRC written in front covers them
        // together with the backward size.
        data.CopyTo(footer.AsSpan(4, 6));
        MagicFooter.CopyTo(footer, 10);
        return footer;
    }

    private static byte[] BerechneCheck(byte[] daten, XzPruefsummenart art)
    {
        switch (art)
        {
            case XzPruefsummenart.Keine:
                return [];
            case XzPruefsummenart.Crc32:
            {
                var check = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(check, Crc32.Compute(daten));
                return check;
            }
            case XzPruefsummenart.Crc64:
            {
                var check = new byte[8];
                BinaryPrimitives.WriteUInt64LittleEndian(check, Crc64.Compute(daten));
                return check;
            }
            case XzPruefsummenart.Sha256:
                return SHA256.HashData(daten);
            default:
                // Reached only for a numeric value outside the four defined check kinds.
                throw new ArgumentOutOfRangeException(nameof(art), art, "Unbekannte XZ-Pruefsummenart.");
        }
    }

    /// <summary>
    /// Writes the inverse of LiesVli, 7 bits per byte with low bits first; zero becomes a single
    /// 0x00 byte, and 300 becomes 0xAC 0x02.
    /// </summary>
    private static void SchreibeVli(Stream ausgabe, ulong wert)
    {
        do
        {
            byte bits = (byte)(wert & 0x7F);
            wert >>= 7;
            if (wert != 0) bits |= 0x80;
            ausgabe.WriteByte(bits);
        }
        while (wert != 0);
    }
}
