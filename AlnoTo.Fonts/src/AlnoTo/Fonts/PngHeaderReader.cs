using System;
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>Mindestgueltiger PNG-Kopf: liest nur Breite und Hoehe aus dem IHDR-Block.</summary>
internal static class PngHeaderReader
{
    public static (int Width, int Height) ReadSize(ReadOnlySpan<byte> data)
    {
        // 24 bytes cover the signature (8), the chunk length (4), the "IHDR" type (4), the width
        // (4) and the height (4).
        if (data.Length < 24)
            throw new ArgumentException("Zu kurz fuer einen gueltigen PNG-Kopf.", nameof(data));
        ReadOnlySpan<byte> sig = [137, 80, 78, 71, 13, 10, 26, 10];
        if (!data.Slice(0, 8).SequenceEqual(sig) || !data.Slice(12, 4).SequenceEqual("IHDR"u8))
            throw new ArgumentException("Keine gueltige PNG-Signatur/IHDR.", nameof(data));
        var w = (int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(16, 4));
        // Werte ab 2^31 werden als Vorzeichenzahl negativ und damit abgelehnt.
        var h = (int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(20, 4));
        // Zero is rejected as well as negative values.
        if (w <= 0 || h <= 0)
            throw new ArgumentException("Ungueltige PNG-Masse.", nameof(data));
        return (w, h);
    }
}
