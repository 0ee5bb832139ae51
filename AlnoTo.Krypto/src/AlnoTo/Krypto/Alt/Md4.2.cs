/*
 * Computes the MD4 digest of a byte span in one static call. It pads the input into whole 64-byte
 * blocks, runs three 16-step rounds per block over four 32-bit words, and writes the final words
 * little-endian into 16 bytes.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace AlnoTo.Krypto.Alt;

/// <summary>
/// MD4 (RFC 1320).
/// Kein Gegenstück im .NET-Framework; daher hier als kleine eigene Implementierung.
/// </summary>
public static class Md4
{
    public const int HashLaenge = 16;

    public static byte[] Hash(ReadOnlySpan<byte> daten)
    {
        // Padding wie bei MD5: 0x80, Nullen bis 56 mod 64, dann die Bitlänge (8 Byte little-endian).
        var gesamt = (daten.Length + 9 + 63) / 64 * 64;
        var puffer = new byte[gesamt];
        daten.CopyTo(puffer);
        puffer[daten.Length] = 0x80;
        // The cast to ulong comes before the multiplication so the bit count does not overflow
        // int.
        BinaryPrimitives.WriteUInt64LittleEndian(puffer.AsSpan(gesamt - 8), (ulong)daten.Length * 8);

        uint a = 0x67452301, b = 0xEFCDAB89, c = 0x98BADCFE, d = 0x10325476;
        Span<uint> x = stackalloc uint[16];

        for (var block = 0; block < gesamt; block += 64)
        {
            for (var i = 0; i < 16; i++)
                x[i] = BinaryPrimitives.ReadUInt32LittleEndian(puffer.AsSpan(block + i * 4));

            var a0 = a;
            var b0 = b;
            var c0 = c;
            var d0 = d;

            // Runde 1: F(x,y,z) = (x & y) | (~x & z)
            ReadOnlySpan<int> r1 = [3, 7, 11, 19];
            for (var i = 0; i < 16; i++)
            {
                var f = (b & c) | (~b & d);
                var t = a;
                a = d;
                d = c;
                c = b;
                // Shifting the words by one place each step lets one expression serve every step;
                // only b receives the newly computed value.
                b = BitOperations.RotateLeft(t + f + x[i], r1[i % 4]);
            }

            // Runde 2: G(x,y,z) = (x & y) | (x & z) | (y & z)
            ReadOnlySpan<int> r2 = [3, 5, 9, 13];
            for (var i = 0; i < 16; i++)
            {
                var g = (b & c) | (b & d) | (c & d);
                var t = a;
                a = d;
                d = c;
                c = b;
                // The index walks the block column-wise: i = 0..3 reads words 0, 4, 8, 12, then i
                // = 4 reads word 1.
                b = BitOperations.RotateLeft(t + g + x[i % 4 * 4 + i / 4] + 0x5A827999u, r2[i % 4]);
            }

            // Runde 3: H(x,y,z) = x ^ y ^ z
            ReadOnlySpan<int> r3 = [3, 9, 11, 15];
            ReadOnlySpan<int> order = [
                0, 8, 4, 12, 2, 10, 6, 14,
                1, 9, 5, 13, 3, 11, 7, 15
            ];
            for (var i = 0; i < 16; i++)
            {
                var h = b ^ c ^ d;
                var t = a;
                a = d;
                d = c;
                c = b;
                b = BitOperations.RotateLeft(t + h + x[order[i]] + 0x6ED9EBA1u, r3[i % 4]);
            }

            // Adding the saved values back chains each block onto the result of the previous one.
            a += a0;
            b += b0;
            c += c0;
            d += d0;
        }

        var digest = new byte[HashLaenge];
        BinaryPrimitives.WriteUInt32LittleEndian(digest, a);
        BinaryPrimitives.WriteUInt32LittleEndian(digest.AsSpan(4), b);
        BinaryPrimitives.WriteUInt32LittleEndian(digest.AsSpan(8), c);
        BinaryPrimitives.WriteUInt32LittleEndian(digest.AsSpan(12), d);
        return digest;
    }
}
