using System;

namespace AlnoTo.Imaging;

/// <summary>
/// Integer-family arithmetic decoder for JBIG2 (T.88 Annex A.2).
///
/// Owns a 512-element context array and decodes a sign bit, a run prefix
/// selecting a value range, and the range's body bits, using the same
/// per-bit context evolution as <see cref="Jbig2ArithIntCoder"/>.
/// </summary>
/// <remarks>
/// <code>
/// prefix 0      → 2 body bits,  offset 0
/// prefix 10     → 4 body bits,  offset 4
/// prefix 110    → 6 body bits,  offset 20
/// prefix 1110   → 8 body bits,  offset 84
/// prefix 11110  → 12 body bits, offset 340
/// prefix 11111  → 32 body bits, offset 4436
/// </code>
/// A negative sign with a zero magnitude is out-of-band.
/// </remarks>
public sealed class Jbig2ArithIntDecoder
{
    /// <summary>Context slots used by the integer decode.</summary>
    private readonly int[] _contexts = new int[512];

    /// <summary>
    /// Decodes a 32-bit signed integer through the JBIG2 integer-context family.
    /// </summary>
    /// <returns>
    /// <c>null</c> on out-of-band (negative sign with zero magnitude),
    /// otherwise the signed value.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="decoder"/> is null.</exception>
    public int? Decode(MqDecoder decoder)
    {
        // The context array lives with the instance, so any state the MQ decoder keeps in it
        // carries from one Decode call to the next.
        ArgumentNullException.ThrowIfNull(decoder);

        // Must start at 1, as the encoder does, or the contexts would not line up.
        int prev = 1;
        int sign = decoder.Decode(_contexts, prev);
        prev = Jbig2ArithIntCoder.NextContext(prev, sign);

        int bodyBits;
        int offset;

        // Prefix bits are read until a 0 or five 1s. The widths and offsets below repeat
        // Jbig2ArithIntCoder's table, so a change to one needs the other.
        int run = decoder.Decode(_contexts, prev);
        prev = Jbig2ArithIntCoder.NextContext(prev, run);
        if (run == 0)
        {
            bodyBits = 2;
            offset = 0;
        }
        else
        {
            run = decoder.Decode(_contexts, prev);
            prev = Jbig2ArithIntCoder.NextContext(prev, run);
            if (run == 0)
            {
                bodyBits = 4;
                offset = 4;
            }
            else
            {
                run = decoder.Decode(_contexts, prev);
                prev = Jbig2ArithIntCoder.NextContext(prev, run);
                if (run == 0)
                {
                    bodyBits = 6;
                    offset = 20;
                }
                else
                {
                    run = decoder.Decode(_contexts, prev);
                    prev = Jbig2ArithIntCoder.NextContext(prev, run);
                    if (run == 0)
                    {
                        bodyBits = 8;
                        offset = 84;
                    }
                    else
                    {
                        run = decoder.Decode(_contexts, prev);
                        prev = Jbig2ArithIntCoder.NextContext(prev, run);
                        if (run == 0)
                        {
                            bodyBits = 12;
                            offset = 340;
                        }
                        else
                        {
                            bodyBits = 32;
                            offset = 4436;
                        }
                    }
                }
            }
        }

        long magnitude = 0L;
        for (int i = 0; i < bodyBits; i++)
        {
            run = decoder.Decode(_contexts, prev);
            prev = Jbig2ArithIntCoder.NextContext(prev, run);
            // Bits arrive MSB-first; after the loop, magnitude holds the body, and the offset is
            // added next.
            magnitude = (magnitude << 1) | (uint)run;
        }
        magnitude += offset;

        if (sign == 0) return (int)magnitude;
        if (magnitude > 0L) return (int)(-magnitude);
        // Sign 1 with magnitude 0 is how the encoder writes null, so −0 never stands for a value.
        return null;
    }
}
