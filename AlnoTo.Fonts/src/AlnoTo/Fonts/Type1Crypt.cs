/*
 * Decrypts Type 1 font bytes: each plain byte is the cipher byte XOR the key's high byte, and the
 * 16-bit key then advances using that cipher byte.
 */
namespace AlnoTo.Fonts;

public static class Type1Crypt
{
    public const ushort EexecR = 55665;

    public const ushort CharStringR = 4330;

    private const ushort C1 = 52845;

    private const ushort C2 = 22719;

    public static byte[] Decrypt(ReadOnlySpan<byte> cipher, ushort r, int skip)
    {
        var plain = new byte[cipher.Length];
        var state = r;

        for (var i = 0; i < cipher.Length; i++)
        {
            var c = cipher[i];
            plain[i] = (byte)(c ^ (state >> 8));
            state = unchecked((ushort)((c + state) * C1 + C2));
        }

        if (skip <= 0)
        {
            return plain;
        }

        // skip drops leading plain bytes; a skip of at least the length returns an empty array.
        return skip >= plain.Length ? Array.Empty<byte>() : plain[skip..];
    }
}
