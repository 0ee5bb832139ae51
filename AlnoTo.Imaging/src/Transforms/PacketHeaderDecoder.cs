using System.IO;

namespace Transforms;

/// <summary>
/// Decodes signed values with adaptive binary contexts: a zero flag, a sign, a magnitude
/// category and the magnitude bits, each with their own statistics. The context for the
/// next value is conditioned on the size of the previous one.
/// </summary>
internal sealed class PacketHeaderDecoder {
    private const int ContextCount = 64;
    private const int CategoryContexts = 20;
    private const int MagnitudeBitOffset = 14;

    private readonly byte[] _contexts = new byte[ContextCount];

    /// <summary>Conditioning bound: magnitudes below half of 2^value count as small.</summary>
    internal int LowerBound { get; set; }

    /// <summary>Conditioning bound: magnitudes above half of 2^value count as large.</summary>
    internal int UpperBound { get; set; } = 1;

    internal void ResetContexts() {
        Array.Clear(_contexts);
    }

    /// <summary>
    /// Decodes one value using the statistics selected by <paramref name="context"/>, and
    /// stores in it the context to use for the next value.
    /// </summary>
    internal int DecodeLength(ArithmeticDecoder decoder, ref int context) {
        // Layout: context + 0 is the zero flag, + 1 the sign, + 2 + sign the first magnitude
        // decision. The context is always 0, 4, 8, 12 or 16, so these indexes stay below the
        // shared category contexts at 20.
        int index = context;
        if (decoder.DecodeDecision(_contexts, index) == 0) {
            context = 0;
            return 0;
        }

        int sign = decoder.DecodeDecision(_contexts, index + 1);
        index += 2 + sign;
        int magnitude = decoder.DecodeDecision(_contexts, index);
        if (magnitude != 0) {
            index = CategoryContexts;
            while (decoder.DecodeDecision(_contexts, index) != 0) {
                magnitude <<= 1;
                // Throwing at 2^15 caps the category contexts at 20 to 34 and the bit contexts at
                // 48.
                if (magnitude == 0x8000) {
                    throw new InvalidDataException(Resources.Messages.Lg());
                }

                index++;
            }
        }

        // This compares the category's power of two, not the final value. With LowerBound 0 the
        // limit is 0, so no value counts as small.
        if (magnitude < (1 << LowerBound) >> 1) {
            context = 0;
        }
        else if (magnitude > (1 << UpperBound) >> 1) {
            context = 12 + sign * 4;
        }
        else {
            context = 4 + sign * 4;
        }

        int value = magnitude;
        index += MagnitudeBitOffset;
        while ((magnitude >>= 1) != 0) {
            if (decoder.DecodeDecision(_contexts, index) != 0) {
                value |= magnitude;
            }
        }

        // Magnitudes are stored minus one. Example: category decisions 1, 1, 0 give 4, then bits
        // 1, 0 give 6, so the result is ±7.
        value++;
        return sign == 0 ? value : -value;
    }
}
