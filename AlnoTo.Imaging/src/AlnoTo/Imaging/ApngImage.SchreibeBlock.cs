/*
 * Serializes one PNG chunk onto the stream in order; the length field counts only the payload, so
 * a 13-byte IHDR payload is written as length 13 and 25 bytes in total.
 */
using System.Buffers.Binary;
using System.Text;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

public static partial class ApngImage
{
    /// <summary>Schreibt einen PNG-Block: Laenge, Typ, Inhalt und die CRC32 ueber Typ und Inhalt.</summary>
    private static void SchreibeBlock(Stream ziel, string typ, ReadOnlySpan<byte> inhalt)
    {
        Span<byte> vier = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(vier, (uint)inhalt.Length);
        ziel.Write(vier);
        byte[] kennung = Encoding.ASCII.GetBytes(typ);
        ziel.Write(kennung);
        ziel.Write(inhalt);
        // The CRC covers the type bytes and then the payload, but not the length field.
        uint crc = Crc32.Finish(Crc32.Update(Crc32.Update(Crc32.Start(), kennung), inhalt));
        BinaryPrimitives.WriteUInt32BigEndian(vier, crc);
        ziel.Write(vier);
    }
}
