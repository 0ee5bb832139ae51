using System.IO;

namespace Transforms;

/// <summary>
/// Decodes a block's coefficients with adaptive binary contexts: first-pass values and
/// refinement bits over a range of coefficient positions.
/// </summary>
internal sealed class CodeBlockDecoder {
    private const int ContextCount = 245;
    private const int LowCategoryContexts = 189;
    private const int HighCategoryContexts = 217;
    private const int MagnitudeBitOffset = 14;

    private readonly byte[] _contexts = new byte[ContextCount];

    /// <summary>Positions up to this one use the low magnitude-category statistics.</summary>
    internal int CategoryThreshold { get; set; } = 5;

    internal void ResetContexts() {
        Array.Clear(_contexts);
    }

    /// <summary>Decodes positions 1 to 63 without scaling.</summary>
    internal void DecodeAllPasses(ArithmeticDecoder decoder, Span<int> coefficients) {
        DecodeRange(decoder, coefficients, 1, 63, 0);
    }

    /// <summary>
    /// Decodes the values at positions <paramref name="start"/> to <paramref name="end"/>,
    /// each shifted left by <paramref name="shift"/>, stopping at an end-of-block decision.
    /// </summary>
    internal void DecodeRange(ArithmeticDecoder decoder, Span<int> coefficients, int start, int end, int shift) {
        for (int k = start; k <= end; k++) {
            // There are three contexts per position from 1 to 63: end-of-block, zero or non-zero,
            // and magnitude. 63 × 3 = 189 is where the low category contexts begin.
            int index = 3 * (k - 1);
            if (decoder.DecodeDecision(_contexts, index) != 0) {
                // At end of block, later positions keep whatever the span already holds; nothing
                // is cleared.
                return;
            }

            // Each 0 skips a position, which is likewise left unchanged. Running past end is
            // treated as corrupt data.
            while (decoder.DecodeDecision(_contexts, index + 1) == 0) {
                index += 3;
                k++;
                if (k > end) {
                    throw new InvalidDataException(Resources.Messages.LH());
                }
            }

            int sign = decoder.DecodeBit();
            index += 2;
            int magnitude = decoder.DecodeDecision(_contexts, index);
            // Magnitudes 0 and 1 give ±1 and ±2; larger ones pick a power-of-two category and then
            // its lower bits. Low categories use contexts 189 to 202 with bits at 203 to 216, and
            // high ones use 217 to 230 with bits at 231 to 244, the last of the 245.
            if (magnitude != 0 && decoder.DecodeDecision(_contexts, index) != 0) {
                magnitude <<= 1;
                index = k <= CategoryThreshold ? LowCategoryContexts : HighCategoryContexts;
                while (decoder.DecodeDecision(_contexts, index) != 0) {
                    magnitude <<= 1;
                    if (magnitude == 0x8000) {
                        throw new InvalidDataException(Resources.Messages.Lh());
                    }

                    index++;
                }
            }

            int value = magnitude;
            index += MagnitudeBitOffset;
            while ((magnitude >>= 1) != 0) {
                if (decoder.DecodeDecision(_contexts, index) != 0) {
                    value |= magnitude;
                }
            }

            value++;
            coefficients[k] = (sign != 0 ? -value : value) << shift;
        }
    }

    /// <summary>
    /// Decodes a refinement pass over positions <paramref name="start"/> to
    /// <paramref name="end"/>: already non-zero values may gain one bit at
    /// <paramref name="shift"/>, and zero values may become ±1 at that bit.
    /// </summary>
    internal void DecodeRefinementRange(ArithmeticDecoder decoder, Span<int> coefficients, int start, int end, int shift) {
        int plusOne = 1 << shift;
        int minusOne = -1 << shift;
        int lastNonZero = end;
        // The scan stops at 1, so position 0 never counts. No end-of-block decision is read until
        // past the last already non-zero position.
        while (lastNonZero > 0 && coefficients[lastNonZero] == 0) {
            lastNonZero--;
        }

        for (int k = start; k <= end; k++) {
            int index = 3 * (k - 1);
            if (k > lastNonZero && decoder.DecodeDecision(_contexts, index) != 0) {
                break;
            }

            // Non-zero positions take one correction bit that moves them away from zero: with
            // shift 2, −8 becomes −12. A zero position either becomes ±(1 << shift), with its sign
            // from a raw bit, or is skipped without an end-of-block check.
            while (true) {
                if (coefficients[k] != 0) {
                    if (decoder.DecodeDecision(_contexts, index + 2) != 0) {
                        coefficients[k] += coefficients[k] < 0 ? minusOne : plusOne;
                    }

                    break;
                }

                if (decoder.DecodeDecision(_contexts, index + 1) != 0) {
                    coefficients[k] = decoder.DecodeBit() != 0 ? minusOne : plusOne;
                    break;
                }

                index += 3;
                k++;
                if (k > end) {
                    throw new InvalidDataException(Resources.Messages.LI());
                }
            }
        }
    }
}
