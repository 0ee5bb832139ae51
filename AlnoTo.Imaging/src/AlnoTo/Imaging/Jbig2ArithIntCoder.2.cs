using System;

namespace AlnoTo.Imaging;

/// <summary>
/// JBIG2-Integer-arithmetisches Kodieren und Dekodieren (T.88 Anhang A.2) ueber den <see cref="MqEncoder"/>/
/// <see cref="MqDecoder"/>.
/// </summary>
/// <remarks>
/// <para>
/// Der Aufrufer stellt je Integer-Art einen eigenen Kontextspeicher; der Dekodierer haelt ihn in
/// <see cref="Jbig2ArithIntDecoder"/>, Symbolidentifizierungen (IAID) nutzen <see cref="Jbig2ArithIaidDecoder"/>.
/// </para>
/// <para>
/// Kodierung eines Integer-Wertes: ein Vorzeichenbit, ein Praefix, der einen von sechs Wertbereichen waehlt, und
/// anschliessend die Bits des Betrags abzueglich des Bereichsversatzes.
/// </para>
/// </remarks>
public static class Jbig2ArithIntCoder
{
    /// <summary>
    /// Naechster Kontextwert PREV: unterhalb von 256 wird das Bit angehaengt, danach bleibt PREV im Bereich 256 bis 511.
    /// </summary>
    internal static int NextPrev(int prev, int bit)
    {
        // Example: prev 300 and bit 1 give 601, which masked to 9 bits is 89, or 345 with bit 8
        // set again. The index therefore never exceeds 511, so a 512-entry context array suffices.
        return prev < 256 ? prev << 1 | bit : (prev << 1 | bit) & 0x1FF | 0x100;
    }

    /// <summary>
    /// Kodiert einen Integer-Wert. <c>null</c> kodiert OOB („kein Wert").
    /// </summary>
    public static void Encode(MqEncoder encoder, int[] contexts, int? value)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(contexts);

        // null kodiert OOB: Vorzeichen 1, Betrag 0.
        int prev = 1;
        int sign;
        long magnitude;
        if (value == null)
        {
            sign = 1;
            magnitude = 0;
        }
        else if (value >= 0)
        {
            sign = 0;
            magnitude = value.Value;
        }
        else
        {
            sign = 1;
            // The negation is done in long, so int.MinValue becomes 2147483648 without wrapping.
            magnitude = -(long)value;
        }

        // contexts must hold at least 512 entries, since prev reaches 511.
        encoder.Encode(contexts, prev, sign);
        prev = NextPrev(prev, sign);

        // Example: magnitude 25 lies in 20..83, so the prefix is 1, 1, 0, followed by 25 - 20 = 5
        // in six bits. OOB (magnitude 0) becomes sign 1, prefix 0 and bits 00.
        int rangeSelector = magnitude < 4 ? 0 : magnitude < 20 ? 1 : magnitude < 84 ? 2 : magnitude < 340 ? 3
                          : magnitude < 4436 ? 4 : 5;
        (int[] bits, int numBits, int offset) = Ranges[rangeSelector];
        foreach (int bit in bits)
        {
            encoder.Encode(contexts, prev, bit);
            prev = NextPrev(prev, bit);
        }

        // The remainder always fits the range's bit count, because the top range covers 4436 plus
        // 32 bits.
        long remainder = magnitude - offset;
        for (int bit = numBits - 1; bit >= 0; bit--)
        {
            int b = (int)(remainder >> bit & 1);
            encoder.Encode(contexts, prev, b);
            prev = NextPrev(prev, b);
        }
    }

    /// <summary>
    /// IAID-Prozedur (A.3): kodiert <c>symCodeLen</c> Bits der Symbolidentifizierung, hoechstwertiges Bit zuerst.
    /// </summary>
    public static void EncodeIaid(MqEncoder encoder, int[] contexts, int symCodeLen, int id)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(contexts);

        int prev = 1;
        // Unlike NextPrev, prev is not capped here. Indices reach (1 << symCodeLen) - 1, so
        // contexts needs at least 1 << symCodeLen entries.
        for (int bit = symCodeLen - 1; bit >= 0; bit--)
        {
            int b = id >> bit & 1;
            encoder.Encode(contexts, prev, b);
            prev = prev << 1 | b;
        }
    }

    // Wertbereiche: Praefixbits, Anzahl der Wertbits und Versatz.
    private static readonly (int[] PrefixBits, int NumBits, int Offset)[] Ranges =
    [
        ([0], 2, 0), ([1, 0], 4, 4), ([1, 1, 0], 6, 20), ([1, 1, 1, 0], 8, 84),
        ([1, 1, 1, 1, 0], 12, 340), ([1, 1, 1, 1, 1], 32, 4436),
    ];
}

/// <summary>
/// JBIG2-Integer-arithmetisches Dekodieren: zustandsbehaftet, da der Kontextspeicher ueber alle Dekodierungen
/// derselben Integer-Art geteilt wird.
/// </summary>
public sealed class Jbig2ArithIntDecoder
{
    /// <summary>
    /// 512 entries cover every index NextPrev yields; the array is shared by all Decode calls on
    /// this instance.
    /// </summary>
    private readonly int[] _cx = new int[512];

    /// <summary>
    /// Dekodiert einen Integer-Wert; <c>null</c> bedeutet OOB („kein Wert").
    /// </summary>
    public int? Decode(MqDecoder decoder)
    {
        ArgumentNullException.ThrowIfNull(decoder);

        int prev = 1;
        int sign = decoder.Decode(_cx, prev);
        prev = Jbig2ArithIntCoder.NextPrev(prev, sign);

        int numBits;
        int offset;
        int d = decoder.Decode(_cx, prev);
        prev = Jbig2ArithIntCoder.NextPrev(prev, d);
        // These nested decisions mirror the Ranges table of the encoder; both must agree on bit
        // counts and offsets.
        if (d == 0)
        {
            numBits = 2;
            offset = 0;
        }
        else
        {
            d = decoder.Decode(_cx, prev);
            prev = Jbig2ArithIntCoder.NextPrev(prev, d);
            if (d == 0)
            {
                numBits = 4;
                offset = 4;
            }
            else
            {
                d = decoder.Decode(_cx, prev);
                prev = Jbig2ArithIntCoder.NextPrev(prev, d);
                if (d == 0)
                {
                    numBits = 6;
                    offset = 20;
                }
                else
                {
                    d = decoder.Decode(_cx, prev);
                    prev = Jbig2ArithIntCoder.NextPrev(prev, d);
                    if (d == 0)
                    {
                        numBits = 8;
                        offset = 84;
                    }
                    else
                    {
                        d = decoder.Decode(_cx, prev);
                        prev = Jbig2ArithIntCoder.NextPrev(prev, d);
                        if (d == 0)
                        {
                            numBits = 12;
                            offset = 340;
                        }
                        else
                        {
                            numBits = 32;
                            offset = 4436;
                        }
                    }
                }
            }
        }

        long magnitude = 0;
        for (int i = 0; i < numBits; i++)
        {
            d = decoder.Decode(_cx, prev);
            prev = Jbig2ArithIntCoder.NextPrev(prev, d);
            // Bits arrive most significant first, matching the encoder.
            magnitude = magnitude << 1 | (uint)d;
        }

        magnitude += offset;

        if (sign == 0)
        {
            return (int)magnitude;
        }

        // Sign 1 with magnitude 0 is the OOB code; a plain 0 always arrives with sign 0.
        return magnitude > 0 ? (int)-magnitude : null; // S=1 & V=0 bedeutet OOB.
    }
}

/// <summary>
/// JBIG2-IAID-Prozedur: ein Symbolidentifizierungs-Dekodierer; liest <c>symCodeLen</c> Bits mit einem Kontextspeicher
/// der Groesse <c>1 shl (symCodeLen + 1)</c>.
/// </summary>
public sealed class Jbig2ArithIaidDecoder
{
    private readonly int[] _cx;
    private readonly int _len;

    public Jbig2ArithIaidDecoder(int symCodeLen)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(symCodeLen);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(symCodeLen, 30);
        _len = symCodeLen;
        _cx = new int[1 << (symCodeLen + 1)];
    }

    /// <summary>
    /// Dekodiert einen IAID-Wert mit <c>symCodeLen</c> Bits, hoechstwertiges Bit zuerst.
    /// </summary>
    public int Decode(MqDecoder decoder)
    {
        ArgumentNullException.ThrowIfNull(decoder);

        int prev = 1;
        for (int i = 0; i < _len; i++)
        {
            int bit = decoder.Decode(_cx, prev);
            prev = prev << 1 | bit;
        }

        // After symCodeLen bits, prev carries a leading 1 at bit symCodeLen; subtracting it leaves
        // the ID. Example: length 3 and bits 1, 0, 1 give prev 13, minus 8 is 5. Length 0 reads
        // nothing and returns 0.
        return prev - (1 << _len);
    }
}
