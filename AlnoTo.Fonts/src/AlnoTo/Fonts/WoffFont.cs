/*
 * Expands a WOFF 1.0 file back into a plain sfnt font. Unpack validates the header and every
 * directory entry before allocating, sizes the output from the original lengths, writes the sfnt
 * header with the binary-search fields from SearchParams, then copies or inflates each table into
 * 4-byte-aligned slots in directory order. The limits on table count and output size bound the
 * allocation a header can request.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace AlnoTo.Fonts;

/// <summary>
/// Entpackt eine WOFF-1.0-Datei (W3C WOFF File Format 1.0 Recommendation) in das flavor-tragende sfnt-Abbild —
/// jede Tabelle, deren komprimierte Länge kleiner als die Originallänge ist, wird per zlib entpackt,
/// alle anderen werden unverändert übernommen.
/// </summary>
internal static class WoffFont
{
    private const uint WoffSignature = 0x774F4646;
    private const int MaxTables = 4096;
    private const long MaxSfntBytes = 128L * 1024 * 1024;

    /// <summary>true, wenn der Datenstrom mit der WOFF-1.0-Signatur beginnt.</summary>
    public static bool IsWoff(ReadOnlySpan<byte> data) => data.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(data) == WoffSignature;

    /// <summary>Entpackt ein WOFF-1.0-Abbild in die zugrunde liegende sfnt-Datei.</summary>
    public static byte[] Unpack(ReadOnlySpan<byte> woff)
    {
        if (woff.Length < 44 || BinaryPrimitives.ReadUInt32BigEndian(woff) != WoffSignature)
        {
            throw new InvalidDataException("Keine WOFF-1.0-Datei (Signatur fehlt).");
        }
        uint flavor = U32(woff, 4);
        int numTables = U16(woff, 12);
        // Zero tables is rejected as well, which keeps SearchParams from seeing a count below 1.
        if (numTables == 0 || numTables > MaxTables)
        {
            throw new InvalidDataException($"WOFF: ungueltige Tabellenzahl {numTables}.");
        }
        int entriesEnd = 44;
        if (entriesEnd + (long)numTables * 20 > woff.Length)
        {
            throw new InvalidDataException("WOFF: Tabellenverzeichnis abgeschnitten.");
        }

        var entries = new (uint Tag, int Off, int Comp, int Orig, uint Sum)[numTables];
        long dataTotal = 0;
        for (int i = 0; i < numTables; i++)
        {
            int e = entriesEnd + i * 20;
            uint tag = U32(woff, e);
            // Offsets and lengths read as uint and cast to int turn values of 2^31 and above
            // negative, which the check below rejects; the end is summed in long so it cannot
            // wrap.
            int offset = (int)U32(woff, e + 4);
            int compLength = (int)U32(woff, e + 8);
            int origLength = (int)U32(woff, e + 12);
            uint sum = U32(woff, e + 16);
            // compLength may not exceed origLength; equality marks a table stored as is.
            if (offset < 0 || compLength < 0 || origLength < 0 || offset + (long)compLength > woff.Length || compLength > origLength)
            {
                throw new InvalidDataException("WOFF: ungueltiger Tabelleneintrag.");
            }
            dataTotal += Align4(origLength);
            entries[i] = (tag, offset, compLength, origLength, sum);
        }

        // The sfnt gets a 12-byte header and 16 bytes per table record before the data, so 10
        // tables give 172 bytes.
        int header = 12 + numTables * 16;
        long totalLength = header + dataTotal;
        if (totalLength > MaxSfntBytes)
        {
            throw new InvalidDataException("WOFF: entpackte sfnt-Datei zu gross.");
        }

        // Zero-initialized, so the padding after each table needs no explicit write.
        var sfnt = new byte[totalLength];
        BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(0), flavor);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(4), (ushort)numTables);
        var (search, entryPower, rangeShift) = SearchParams(numTables);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(6), search);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(8), entryPower);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(10), rangeShift);

        int dataOffset = header;
        for (int i = 0; i < numTables; i++)
        {
            var (tag, offset, compLength, origLength, sum) = entries[i];
            var destination = sfnt.AsSpan(dataOffset, origLength);
            var source = woff.Slice(offset, compLength);
            // Equal lengths mean the table was stored uncompressed; a smaller stored length goes
            // through zlib.
            if (compLength == origLength)
            {
                source.CopyTo(destination);
            }
            else
            {
                Inflate(source, destination);
            }
            int e = 12 + i * 16;
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(e), tag);
            // The checksum is copied from the WOFF entry as is, not recomputed from the unpacked
            // bytes.
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(e + 4), sum);
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(e + 8), (uint)dataOffset);
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(e + 12), (uint)origLength);
            dataOffset += Align4(origLength);
        }
        return sfnt;
    }

    private static void Inflate(ReadOnlySpan<byte> compressed, Span<byte> target)
    {
        try
        {
            // ZLibStream needs a Stream, so the span is copied into a MemoryStream, and the output
            // goes to an array of the target's length that is copied back at the end.
            using var input = new MemoryStream(compressed.ToArray());
            using var deflate = new ZLibStream(input, CompressionMode.Decompress);
            int filled = 0;
            byte[] buffer = target.ToArray();
            int read;
            // A single Read may return fewer bytes than asked, so reading repeats until the buffer
            // is full or the stream ends.
            while (filled < buffer.Length && (read = deflate.Read(buffer, filled, buffer.Length - filled)) > 0)
            {
                filled += read;
            }
            if (filled != target.Length)
            {
                throw new InvalidDataException("WOFF: dekomprimierte Tabelle hat die falsche Laenge.");
            }
            buffer.AsSpan(0, target.Length).CopyTo(target);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            // Decoder and stream errors surface as one InvalidDataException carrying no inner
            // exception.
            throw new InvalidDataException("WOFF: Tabelle liess sich nicht dekomprimieren.");
        }
    }

    /// <summary>Binary-Search-Felder des sfnt-Kopfes für die gegebene Tabellenzahl.</summary>
    private static (ushort Search, ushort EntrySelector, ushort RangeShift) SearchParams(int numTables)
    {
        // Finds the largest power of two not above numTables: for 10 tables that is 8, giving
        // searchRange 128, entrySelector 3 and rangeShift 160 - 128 = 32.
        int power = 0;
        int powerOfTwo = 1;
        while (powerOfTwo * 2 <= numTables)
        {
            powerOfTwo *= 2;
            power++;
        }
        int search = powerOfTwo * 16;
        int rangeShift = numTables * 16 - search;
        return ((ushort)search, (ushort)power, (ushort)rangeShift);
    }

    private static int Align4(int value) => (value + 3) & ~3;
    private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);
    private static uint U32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32BigEndian(s[at..]);
}
