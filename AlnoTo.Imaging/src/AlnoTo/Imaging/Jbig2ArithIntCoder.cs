using System;
using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
/// Encoder-side counterpart to <see cref="Jbig2ArithIntDecoder"/> for the
/// arithmetic-coded integer contexts of JBIG2 (T.88 Annex A.2). A value is
/// encoded as a sign bit, a run prefix selecting a range, and a fixed number
/// of body bits holding the value minus the range's offset.
/// </summary>
/// <remarks>
/// <para>
/// <b>Encoding plan</b> (per value):
/// </para>
/// <list type="number">
///   <item>Sign bit: 0 for non-negative, 1 for negative values and for
///         out-of-band (null).</item>
///   <item>Run level: pick the first range with <c>vAbs &lt; limit</c>
///         and emit its prefix bits.</item>
///   <item>Body bits: emit the binary expansion of
///         <c>vAbs - offset</c> MSB-first.</item>
/// </list>
/// <para>
/// Every bit goes through the caller-supplied context array with the same
/// context evolution (<see cref="NextContext"/>) the decoder applies on read.
/// </para>
/// </remarks>
public static class Jbig2ArithIntCoder
{
    /// <summary>
    /// Per-bit context index evolution: append the bit to the previous
    /// context; once the context reaches 256 it is kept within 256..511.
    /// Shared with <see cref="Jbig2ArithIntDecoder.Decode"/> so a caller's
    /// context array evolves identically across encoder + decoder.
    /// </summary>
    internal static int NextContext(int prev, int bit)
    {
        // Examples: bits 1, 1 from the start give 3; from 300, bit 1 gives (601 & 511) | 256 =
        // 345. Contexts stay below 512, matching the decoder's 512-slot array.
        return prev >= 256
            ? (((prev << 1) | bit) & 511) | 256
            : (prev << 1) | bit;
    }

    /// <summary>
    /// Encodes a value (signed 32-bit range, or out-of-band null) through the
    /// same arithmetic-integer contexts the symmetric
    /// <see cref="Jbig2ArithIntDecoder"/> reads.
    /// </summary>
    /// <param name="encoder">MQ-Encoder to push bits through.</param>
    /// <param name="contexts">
    /// Context array (caller-owned) used for every emitted bit.
    /// </param>
    /// <param name="value">
    /// <c>null</c> = out-of-band (sign 1 with magnitude 0). Otherwise a
    /// 32-bit signed integer.
    /// </param>
    public static void Encode(MqEncoder encoder, int[] contexts, int? value)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(contexts);

        // The leading 1 keeps apart the contexts of prefixes that differ only in leading zeros.
        int prev = 1;

        int sign;
        long vAbs;
        if (value is null)
        {
            sign = 1;
            vAbs = 0L;
        }
        else if (value.Value >= 0)
        {
            sign = 0;
            vAbs = value.Value;
        }
        else
        {
            sign = 1;
            // Promote to long BEFORE negating so int.MinValue has a positive
            // representation.
            vAbs = -(long)value.Value;
        }

        // The order sign, prefix, body must match the decoder's read order, because each bit's
        // context depends on every bit before it.
        encoder.Encode(contexts, prev, sign);
        prev = NextContext(prev, sign);

        // Pick a run level: vAbs < 4 → 0, < 20 → 1, < 84 → 2, < 340 → 3,
        // < 4436 → 4, else 5.
        int runLevel;
        // Each threshold is the previous offset plus 2^bodyBits: 4 = 0 + 2², 20 = 4 + 2⁴, 84 = 20
        // + 2⁶, 340 = 84 + 2⁸, 4436 = 340 + 2¹².
        if (vAbs < 4)        runLevel = 0;
        else if (vAbs < 20)  runLevel = 1;
        else if (vAbs < 84)  runLevel = 2;
        else if (vAbs < 340) runLevel = 3;
        else if (vAbs < 4436) runLevel = 4;
        else                 runLevel = 5;

        // Pull the per-level run-prefix bits + body-bit width + body-bit
        // offset (added back by the decoder).
        var prefixes = Prefixes;
        var (runBits, bodyBits, offset) = prefixes[runLevel];

        foreach (var b in runBits)
        {
            encoder.Encode(contexts, prev, b);
            prev = NextContext(prev, b);
        }

        // Emit the body bits (MSB first).
        long body = vAbs - offset;
        for (int i = bodyBits - 1; i >= 0; i--)
        {
            int bit = (int)((body >> i) & 1L);
            encoder.Encode(contexts, prev, bit);
            prev = NextContext(prev, bit);
        }
    }

    /// <summary>
    /// Encodes a symbol ID of <paramref name="symCodeLen"/> bits MSB-first
    /// through the IAID context array; the counterpart of
    /// <see cref="Jbig2ArithIaidDecoder.Decode"/>.
    /// </summary>
    public static void EncodeIaid(MqEncoder encoder, int[] contexts, int symCodeLen, int id)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(contexts);

        // Contexts are not folded here, so prev reaches 2^(symCodeLen+1) − 1 and contexts needs at
        // least 1 << (symCodeLen + 1) slots. Only the low symCodeLen bits of id are sent, and
        // symCodeLen 0 sends nothing.
        int prev = 1;
        for (int i = symCodeLen - 1; i >= 0; i--)
        {
            int bit = (id >> i) & 1;
            encoder.Encode(contexts, prev, bit);
            prev = (prev << 1) | bit;
        }
    }

    /// <summary>
    /// Run-level table: per-level run-prefix bits to emit, body-bit width,
    /// and value offset. Index = run level (0..5).
    /// </summary>
    private static readonly (int[] RunPrefix, int BodyBits, int Offset)[] Prefixes =
    [
        // v = 0..3
        ([0],          2,  0),
        // v = 4..19
        ([1, 0],       4,  4),
        // v = 20..83
        ([1, 1, 0],    6,  20),
        // v = 84..339
        ([1, 1, 1, 0], 8,  84),
        // v = 340..4435
        ([1, 1, 1, 1, 0], 12, 340),
        // v >= 4436
        ([1, 1, 1, 1, 1], 32, 4436),
    ];
}
