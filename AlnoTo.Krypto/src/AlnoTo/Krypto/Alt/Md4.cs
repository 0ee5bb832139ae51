/*
 * Computes an MD4 digest in one pass. The whole input is copied into a padded buffer, and each
 * 64-byte block is read as sixteen little-endian words. Three rounds of sixteen steps mix those
 * words into four running registers, which are written out little-endian as the 16-byte result. No
 * state is kept between calls.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace AlnoTo.Krypto.Alt;

/// <summary>MD4 nach RFC 1320; nur für Altkompatibilität.</summary>
public static class Md4
{
    /// <summary>MD4 produziert 16 Hashbytes.</summary>
    public const int HashLaenge = 16;

    /// <summary>Berechnet den MD4-Hash der übergebenen Bytes.</summary>
    public static byte[] Hash(ReadOnlySpan<byte> daten)
    {
        // Rounds the input length, plus the 0x80 marker and the 8-byte length field, up to a
        // multiple of 64. For example, 55 bytes give (55+9+63)/64*64 = 64, while 56 bytes no
        // longer fit and give 128.
        int paddedLength = ((daten.Length + 9 + 64 - 1) / 64) * 64;
        byte[] padded = new byte[paddedLength];
        daten.CopyTo(padded);
        // The new array is already zero-filled, so only the marker right after the data needs
        // writing; the zeros before the length field complete the padding.
        padded[daten.Length] = 0x80;
        // The last 8 bytes of the final block hold the message length in bits, little-endian; for
        // example, 3 bytes become 24.
        BinaryPrimitives.WriteUInt64LittleEndian(padded.AsSpan(paddedLength - 8), (ulong)daten.Length * 8);

        uint a = 0x67452301, b = 0xEFCDAB89, c = 0x98BADCFE, d = 0x10325476;
        Span<uint> words = stackalloc uint[16];
        for (int offset = 0; offset < paddedLength; offset += 64)
        {
            for (int i = 0; i < 16; i++)
            {
                words[i] = BinaryPrimitives.ReadUInt32LittleEndian(padded.AsSpan(offset + i * 4));
            }

            // Working copies for this block; their result is added back into a–d at the end of the
            // block.
            uint aa = a, bb = b, cc = c, dd = d;
            // Rotation amounts, four per round: round r uses entries 4r to 4r+3, selected
            // cyclically by i & 3.
            ReadOnlySpan<int> constants = [3, 7, 11, 19, 3, 5, 9, 13, 3, 9, 11, 15];
            ReadOnlySpan<int> thirdRoundOrder = [0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15];
            for (int i = 0; i < 16; i++)
            {
                uint f = (bb & cc) | (~bb & dd);
                uint old = dd;
                uint t = BitOperations.RotateLeft(aa + f + words[i], constants[i & 3]);
                // Registers shift one place per step (new a = old d, new b = result, new c = old
                // b, new d = old c), so the next step's function sees this result. After 16 steps
                // the roles line up with a–d again.
                dd = cc; cc = bb; bb = t; aa = old;
            }
            for (int i = 0; i < 16; i++)
            {
                uint g = (bb & cc) | (bb & dd) | (cc & dd);
                uint old = dd;
                // Visits the words column-wise: i = 0, 1, 2, 3, 4 selects words 0, 4, 8, 12, 1.
                uint t = BitOperations.RotateLeft(aa + g + words[(i & 3) * 4 + i / 4] + 0x5A827999, constants[4 + (i & 3)]);
                dd = cc; cc = bb; bb = t; aa = old;
            }
            for (int i = 0; i < 16; i++)
            {
                uint h = bb ^ cc ^ dd;
                uint old = dd;
                // The third round takes words in the fixed order of thirdRoundOrder.
                uint t = BitOperations.RotateLeft(aa + h + words[thirdRoundOrder[i]] + 0x6ED9EBA1, constants[8 + (i & 3)]);
                dd = cc; cc = bb; bb = t; aa = old;
            }
            a += aa; b += bb; c += cc; d += dd;
        }

        // The digest is a, b, c, d in that order, each little-endian.
        byte[] erg = new byte[HashLaenge];
        BinaryPrimitives.WriteUInt32LittleEndian(erg, a);
        BinaryPrimitives.WriteUInt32LittleEndian(erg.AsSpan(4), b);
        BinaryPrimitives.WriteUInt32LittleEndian(erg.AsSpan(8), c);
        BinaryPrimitives.WriteUInt32LittleEndian(erg.AsSpan(12), d);
        return erg;
    }
}
