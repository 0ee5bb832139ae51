/*
 * Answers line-break questions about codepoints from a compressed range table. The static
 * constructor decodes that table once into two parallel arrays, one of range starts and one of
 * flag bytes. Of finds the flags for a codepoint's range by binary search, and IsCjk and
 * CanBreakBetween test bits of those flags. Neither needs any setup beyond the type's first use.
 */
using System;

namespace AlnoTo.Layout;

/// <summary>Line-break flags for codepoints, packed as a range table:
/// a varint count, the varint deltas between range starts, then one
/// flag byte per range, in the same order as the range starts:
///   bit0 (1) = CJK char
///   bit1 (2) = no-start (no break before it)
///   bit2 (4) = no-end (no break after it)</summary>
public static class CjkLineBreak {
    /// <summary>
    /// Base64 text whose decoded bytes follow the layout described above; the constructor reads it
    /// front to back without a length check, so the count must match the bytes that follow.
    /// </summary>
    private const string Packed = "zQsACgQSAQEBAQEBAQEBAQEBBAoCAwEbAgEdAQIBBgEaAQEBAwUBAQECAQECAQYBAwGIBAEDARIBIE8BDAcNDgGEAgf/AQIEAQEvAQIBBEEFAhArFQoBBQFjAQEHAgYCAgEEIwEeG1sLOgkEAgMBAhYEAQkBAwEFKwM7CSoYASE2AwESAQcKBBsDOAEBBwICAgMJAQoCDgIFAQEBAgECAzgBAQUEAgIDAwEeAgMBCwM4AQEIAQMBAxQCDQEIBgEDOAEBBwICAgMHAwoCHgE7BQMDAQQJASEBBgU3AQEHAQMBBAcCCwITAQkDATcBAQcBAwEEBwILAg8BDAQ3AgEHAQMBBAkBCgIVAQcDRgEEBgEBAQgSAksBGgKlAQQBAgECAQEFAQEBAwIaAgEBAQEBAQEDMRcFCwEkAQIGAQkCAQEFAm8CtAGAAt0CAwEBngEB/wQBGgEBTgMkBBwFGwIeAmADAQEBAQEmBAEBAgEDAQF1AiIBdgwEDAgC0QEFYwEwHzEFLxAKAgoCAQQKCQkGHg04DDIUAwU+AlADARUEAQYBAgPGAQ0BLgED/QMBAgcBAwEBAQMBAwMCAQMBAQQEAgUBCAECAQIGAQEEDAYBAwEFCg0BAQ4BAREHAQ4BBAECAQEBDyESAQUBDAH7AQLbAQEYAQEBAQ4CDQEBxQEEjAQEEAICAQEDAQIZAywBFgE9DAQBAQMBAgMCAgECAwgBBgUBAgEBAggDAlEGAQIBAwEBAQEBAQEBAQEBAQEBTwEBHwEBAQEBAQEBAQGTAwEBAQEBAQEBAQEBAQEBAQEBAQEBAQE/AQEBASABAfEFAwcEAQJwAQ4BYCAOCAEBAQECAgICAQEBAQEBAQYBAgECBQUBAgEIAQEBAgMCAQEBAQEBAQIiGgFZDNYBGhADAgECAQEBAQEBAQEBAQIBAQEBAQEBAgECCgYFAQUCAwEBAQEBAQEBAQEZAR8BAQEBAQYBBgICBgEBAQEBAQEBAQEBGQEfAQEBAQEGAQYCBAEBAgEFKwFeAVYJARAfASgI8DZAlaQBAfcIAzc3Ao0CA18EAQogAlACAQWKAgEDAQQBFwUEAQsBOwICCAIyEggCEBIKAQIBJgoXDQwdAwQvDQEGAwQBAQ4CSQ4JDg4BA4sBBwMC7AELEqRXDBcEMYRCgAQeAZ8EAQG8AQEDFwECBgEBAQEBAQIBAQEBAQIBBQEBAQEBAQEBAQEBAQEBAQECAQEHAQEBAQQBAQEBAQEBCAEBAQEBkwEBAQECAQECAQECAQEBCwIDARsBAQEdAQEBAQECAQMBCi0CHwMGAgYCBgIDAwEBAwISA4QCA/oBAeIBAZUBBSQBMAGGCQHHAQHhAQMBAgUEKAMEARAIjQECCQdCB+QDBEEGvAIDTgRGCzEEegM1DgECBQQUCgECAgoBAy0LAwU9AyQOCwQBAiwBAQEKAzAOBAIBBQECCwEBA0wOAQIBAQIBZwE1DBUENwoCAgICCgEFAQQCAgcDBUIBCQEBAgEBBAEEAgEDAQIIAlISBAQLAgIBURTrAQcCCQEEAw8EAlITHQ0+DYQBA+0BD/UBBgECAgMCAQEFigEHAgcBAQEBHAooBwEEAQEEAQEBCQsuEwEDAl0KpQIIAQgBBSoBASAWAQ56BgMBAQIBBwEBQgUBAgEF2gIHBwIBATAHAwQBAgsKAYIBBB4B8AgF4xsDAyQBAwEBAQHvAQECswEBBwEBAwEBAQIGD/giAQHONhK+EgKAAQY6CgoBqQQCpwICtgEBATcHBE0EAQsCDvgvCIAGgAQJ90WjAg8BHQMCAQ4ECIwDoRMH3CQuAheeBAUDFgIHHgSUAQO7DzcEMggBDgECBBAFAQ/QCgcBEQIHAQIBBWQBoAEH9wIBPQQPAewDBP4BAuAFB20HEwLMBgEDAc8GgAKuATgahQMBFgIXAgUBBQMCAQIDLgVCAgILFRMDAQQDAQMHAQEBDgEBAQEBBQEEAQECTQcQDg0YKgIEARUBBAI9CBgGSwMDKwMDBCMBEAMJAQsBM3QMVSuNAgIBCAgGAQkKAgM4AT0CAQIBAREDAQ0iVG8DKgkHgAL+BwL+/wMC/v8Dg4AoAR5ggAHwAQIAAgACBgAEAgAGBAIABAIAAgACAAQCAAQCAAIAAgYEAgQABgACAAIEAAQABgAEAAQABAAEAAIGAgYCAAIAAgACAAQAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgQAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIABAACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgAEAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIABAACAAIAAgACAAIAAgACAAQAAgQAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIABAACAAQABAYEAgYCBgACAAIAAgACAAIEAgQCAAIAAgACAAIAAgAEAgQABgACAAEAAgACAAIAAgAEAgACAAIAAgACAAIAAgACAAIEAAIEAAIAAgYCAAIAAgACAAIAAgACAAIAAgACAAIAAgACAQIBAgECAAIAAgACAAIAAgACAAIAAgACAAIAAgYCBgIABAACBgIAAgYCBgIABgQGBAYAAgACBgIABgACAAIEAgACAAIGAAIABAIABAIABAIEAgQCBAIEAgQCAAIAAgAEAAQAAgAEAgQCAAEABAIAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQAGAAIBAAQCBAIEAgQCBAIEAgQCAAQCAAQCBAIEAgQCBAIABAIEAgQCBAIEAgQCBAIEAgQCBAIEAgAEAgQCAAQCAAIAAgACAAIAAgACBgIAAgQCAAYABgQCBAIEAgQCAAIAAgACAAIEAgACAAIAAgQCBAIEAgQCAAEAAQABAAECAQIBBAIEAgQCBAIEAgEEAgQCBAIEAgQCAQIBAgECAQADAQMBAwEDAQMBAwEDAQMBAwEDAQMAAgECAwEDAQMBAwEDAQMBAwEDAQMBAwEDAQIDAgEAAQABAAEAAQMBAAEAAQABAgEAAQACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAQCAAIAAgACAAIABAACAAIAAgABAAIAAgABAgEAAgABAAIAAgABAgACAAIAAgABAAEAAQABAAIAAgQAAgACBAIABgIGAgYCBgIGAgYCBgIBBAIEAgQCBAIEAgQCBAIEAgEEAgECAQIAAgEEAgQCBAIBAAEEAgEABgACAQQCAQQCAQIBAgECAQIBBAECAQQBAgEEAgQCAQMBAgEAAQABAAEAAQACBAEEAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAQABAAIAAgAGAgACAAIAAgACAAIAAgACAAQAAgACAAIAAgACAAQAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgABAgACAAIAAgACAAIBAAEAAgACAAIAAgACAAIAAgACBAIAAgACAAIABAACAAIAAgACAAIAAgACAAIAAgACAAQAAgACAAIAAgQAAgQAAgACAAIABAIABAACAAIAAgAEAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAQACAAIAAgACAAQCAAIABAIEAgAEAgAEBgQCBgQCBAIAAgAEAgACAAIAAgACAAIAAgACAAIAAgACAAIGAAIAAQABAAEAAQADAAMAAwADAAEAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIABAACAAIAAgACAAQAAgACAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQAGAgABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAIAAgACAA==";

    /// <summary>
    /// Absolute range starts, ascending because each is a running sum of non-negative deltas; a
    /// range covers codepoints from its start up to just before the next start, and the last range
    /// runs to the top.
    /// </summary>
    private static readonly int[] Starts;
    /// <summary>
    /// Flags[i] belongs to the range that begins at Starts[i].
    /// </summary>
    private static readonly byte[] Flags;

    /// <summary>
    /// Runs once before first use; every delta must be read before any flag byte, since the flag
    /// bytes start only after the last delta.
    /// </summary>
    static CjkLineBreak() {
        byte[] data = Convert.FromBase64String(Packed);
        int p = 0;
        int n = (int) ReadVarint(data, ref p);
        Starts = new int[n];
        Flags = new byte[n];
        int acc = 0;
        for (int i = 0; i < n; i++) {
            // Deltas accumulate into absolute starts, so deltas 0, 5, 3 give starts 0, 5, 8.
            acc += (int) ReadVarint(data, ref p);
            Starts[i] = acc;
        }
        for (int i = 0; i < n; i++)
            Flags[i] = data[p++];
    }

    /// <summary>
    /// Decodes an unsigned base-128 varint, least significant 7-bit group first, and moves pos just
    /// past its last byte.
    /// </summary>
    private static uint ReadVarint(byte[] data, ref int pos) {
        uint result = 0;
        int shift = 0;
        while (true) {
            byte b = data[pos++];
            result |= (uint) (b & 0x7F) << shift;
            // A clear high bit ends the number: bytes 0x96 0x01 give 0x16 plus 1 shifted left by
            // 7, which is 150.
            if ((b & 0x80) == 0)
                break;
            shift += 7;
        }
        return result;
    }

    /// <summary>
    /// Returns the flag byte of the range that holds codepoint, or 0 (no flags) for values outside
    /// the Unicode range.
    /// </summary>
    private static byte Of(int codepoint) {
        if (codepoint < 0 || codepoint > 0x10FFFF)
            return 0;
        int lo = 0, hi = Starts.Length - 1;
        while (lo < hi) {
            // Rounding mid up keeps the search moving when lo equals mid, and it ends with lo at
            // the last start not above codepoint. With starts 0, 5, 8 and codepoint 6, mid 1 sets
            // lo to 1, then mid 2 sets hi to 1, so range 1 is used.
            int mid = (lo + hi + 1) >> 1;
            if (Starts[mid] <= codepoint)
                lo = mid;
            else
                hi = mid - 1;
        }
        return Flags[lo];
    }

    /// <summary>CJK codepoints (bit0).</summary>
    public static bool IsCjk(int codepoint) => (Of(codepoint) & 0b001) != 0;

    /// <summary>Whether a break between prev..next codepoint is permitted:
    /// never after a no-end or before a no-start codepoint, otherwise
    /// only when one side is a CJK codepoint.</summary>
    public static bool CanBreakBetween(int prev, int next) {
        byte p = Of(prev), n = Of(next);
        if ((p & 0b100) != 0)
            return false; // no break after prev
        if ((n & 0b010) != 0)
            return false; // no break before next
        // With neither veto set, a break needs a CJK character on at least one side, so two
        // non-CJK letters never get a break here.
        return (p & 0b001) != 0 || (n & 0b001) != 0;
    }
}
