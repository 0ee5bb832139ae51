using System;

namespace AlnoTo.Imaging;

/// <summary>
/// Symbol-ID decoder for JBIG2 (T.88 Figure 12).
///
/// Symbol IDs are fixed-length values of exactly <c>SYMCODELEN</c> bits.
/// The context array has <c>1 &lt;&lt; (SYMCODELEN + 1)</c> elements.
/// Decoding walks <c>SYMCODELEN</c> bits MSB-first, each bit decoded in the
/// context formed by the bits read so far (with a leading 1).
/// </summary>
public sealed class Jbig2ArithIaidDecoder
{
    /// <summary>Per-bit decode context array.</summary>
    private readonly int[] _contexts;

    /// <summary>Number of bits per decoded symbol ID (SYMCODELEN; at most 30).</summary>
    private readonly int _symCodeLen;

    /// <summary>
    /// Creates a new IAID decoder pre-sized for <paramref name="symCodeLen"/> bits.
    /// </summary>
    public Jbig2ArithIaidDecoder(int symCodeLen)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(symCodeLen);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(symCodeLen, 30);
        _symCodeLen = symCodeLen;
        // With the leading 1, the context grows to 2^(symCodeLen+1) − 1. For example, symCodeLen 3
        // needs 16 slots and prev ranges over 1..15.
        _contexts = new int[1 << (symCodeLen + 1)];
    }

    /// <summary>
    /// Decodes one symbol ID using the configured code length.
    /// </summary>
    public int Decode(MqDecoder decoder)
    {
        ArgumentNullException.ThrowIfNull(decoder);

        // MSB-first reading: PREV ← (PREV &lt;&lt; 1) | DECODE(IAID, PREV).
        // Removing the leading 1 yields the symbol ID.
        int prev = 1;
        for (int i = _symCodeLen - 1; i >= 0; i--)
        {
            int bit = decoder.Decode(_contexts, prev);
            prev = (prev << 1) | bit;
        }

        // Example: symCodeLen 3 reading bits 1, 0, 1 gives prev 0b1101 = 13, and 13 − 8 = 5. With
        // symCodeLen 0 no bits are read and the result is 0.
        return prev - (1 << _symCodeLen);
    }
}
