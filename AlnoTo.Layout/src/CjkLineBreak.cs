/*
 * Looks up per-code-point line-break flags in a sorted table of ranges and uses them to decide
 * where a line may break between two characters. The static constructor reads the table once from
 * a Base64 string: a count, then delta-encoded range starts, then one flag byte per range. ClassOf
 * binary-searches the starts to find a code point's flags. IsCjk and CanBreakBetween both read
 * those flags. The arrays are filled once and only read afterwards.
 */
namespace AlnoTo.Layout;

public static class CjkLineBreak
{
    private const string EncodedTable = "zQsACgQSAQEBAQEBAQEBAQEBBAoCAwEbAgEdAQIBBgEaAQEBAwUBAQECAQECAQYBAwGIBAEDARIBIE8BDAcNDgGEAgf/AQIEAQEvAQIBBEEFAhArFQoBBQFjAQEHAgYCAgEEIwEeG1sLOgkEAgMBAhYEAQkBAwEFKwM7CSoYASE2AwESAQcKBBsDOAEBBwICAgMJAQoCDgIFAQEBAgECAzgBAQUEAgIDAwEeAgMBCwM4AQEIAQMBAxQCDQEIBgEDOAEBBwICAgMHAwoCHgE7BQMDAQQJASEBBgU3AQEHAQMBBAcCCwITAQkDATcBAQcBAwEEBwILAg8BDAQ3AgEHAQMBBAkBCgIVAQcDRgEEBgEBAQgSAksBGgKlAQQBAgECAQEFAQEBAwIaAgEBAQEBAQEDMRcFCwEkAQIGAQkCAQEFAm8CtAGAAt0CAwEBngEB/wQBGgEBTgMkBBwFGwIeAmADAQEBAQEmBAEBAgEDAQF1AiIBdgwEDAgC0QEFYwEwHzEFLxAKAgoCAQQKCQkGHg04DDIUAwU+AlADARUEAQYBAgPGAQ0BLgED/QMBAgcBAwEBAQMBAwMCAQMBAQQEAgUBCAECAQIGAQEEDAYBAwEFCg0BAQ4BAREHAQ4BBAECAQEBDyESAQUBDAH7AQLbAQEYAQEBAQ4CDQEBxQEEjAQEEAICAQEDAQIZAywBFgE9DAQBAQMBAgMCAgECAwgBBgUBAgEBAggDAlEGAQIBAwEBAQEBAQEBAQEBAQEBTwEBHwEBAQEBAQEBAQGTAwEBAQEBAQEBAQEBAQEBAQEBAQEBAQE/AQEBASABAfEFAwcEAQJwAQ4BYCAOCAEBAQECAgICAQEBAQEBAQYBAgECBQUBAgEIAQEBAgMCAQEBAQEBAQIiGgFZDNYBGhADAgECAQEBAQEBAQEBAQIBAQEBAQEBAgECCgYFAQUCAwEBAQEBAQEBAQEZAR8BAQEBAQYBBgICBgEBAQEBAQEBAQEBGQEfAQEBAQEGAQYCBAEBAgEFKwFeAVYJARAfASgI8DZAlaQBAfcIAzc3Ao0CA18EAQogAlACAQWKAgEDAQQBFwUEAQsBOwICCAIyEggCEBIKAQIBJgoXDQwdAwQvDQEGAwQBAQ4CSQ4JDg4BA4sBBwMC7AELEqRXDBcEMYRCgAQeAZ8EAQG8AQEDFwECBgEBAQEBAQIBAQEBAQIBBQEBAQEBAQEBAQEBAQEBAQECAQEHAQEBAQQBAQEBAQEBCAEBAQEBkwEBAQECAQECAQECAQEBCwIDARsBAQEdAQEBAQECAQMBCi0CHwMGAgYCBgIDAwEBAwISA4QCA/oBAeIBAZUBBSQBMAGGCQHHAQHhAQMBAgUEKAMEARAIjQECCQdCB+QDBEEGvAIDTgRGCzEEegM1DgECBQQUCgECAgoBAy0LAwU9AyQOCwQBAiwBAQEKAzAOBAIBBQECCwEBA0wOAQIBAQIBZwE1DBUENwoCAgICCgEFAQQCAgcDBUIBCQEBAgEBBAEEAgEDAQIIAlISBAQLAgIBURTrAQcCCQEEAw8EAlITHQ0+DYQBA+0BD/UBBgECAgMCAQEFigEHAgcBAQEBHAooBwEEAQEEAQEBCQsuEwEDAl0KpQIIAQgBBSoBASAWAQ56BgMBAQIBBwEBQgUBAgEF2gIHBwIBATAHAwQBAgsKAYIBBB4B8AgF4xsDAyQBAwEBAQHvAQECswEBBwEBAwEBAQIGD/giAQHONhK+EgKAAQY6CgoBqQQCpwICtgEBATcHBE0EAQsCDvgvCIAGgAQJ90WjAg8BHQMCAQ4ECIwDoRMH3CQuAheeBAUDFgIHHgSUAQO7DzcEMggBDgECBBAFAQ/QCgcBEQIHAQIBBWQBoAEH9wIBPQQPAewDBP4BAuAFB20HEwLMBgEDAc8GgAKuATgahQMBFgIXAgUBBQMCAQIDLgVCAgILFRMDAQQDAQMHAQEBDgEBAQEBBQEEAQECTQcQDg0YKgIEARUBBAI9CBgGSwMDKwMDBCMBEAMJAQsBM3QMVSuNAgIBCAgGAQkKAgM4AT0CAQIBAREDAQ0iVG8DKgkHgAL+BwL+/wMC/v8Dg4AoAR5ggAHwAQIAAgACBgAEAgAGBAIABAIAAgACAAQCAAQCAAIAAgYEAgQABgACAAIEAAQABgAEAAQABAAEAAIGAgYCAAIAAgACAAQAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgQAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIABAACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgAEAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIABAACAAIAAgACAAIAAgACAAQAAgQAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIABAACAAQABAYEAgYCBgACAAIAAgACAAIEAgQCAAIAAgACAAIAAgAEAgQABgACAAEAAgACAAIAAgAEAgACAAIAAgACAAIAAgACAAIEAAIEAAIAAgYCAAIAAgACAAIAAgACAAIAAgACAAIAAgACAQIBAgECAAIAAgACAAIAAgACAAIAAgACAAIAAgYCBgIABAACBgIAAgYCBgIABgQGBAYAAgACBgIABgACAAIEAgACAAIGAAIABAIABAIABAIEAgQCBAIEAgQCAAIAAgAEAAQAAgAEAgQCAAEABAIAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQAGAAIBAAQCBAIEAgQCBAIEAgQCAAQCAAQCBAIEAgQCBAIABAIEAgQCBAIEAgQCBAIEAgQCBAIEAgAEAgQCAAQCAAIAAgACAAIAAgACBgIAAgQCAAYABgQCBAIEAgQCAAIAAgACAAIEAgACAAIAAgQCBAIEAgQCAAEAAQABAAECAQIBBAIEAgQCBAIEAgEEAgQCBAIEAgQCAQIBAgECAQADAQMBAwEDAQMBAwEDAQMBAwEDAQMAAgECAwEDAQMBAwEDAQMBAwEDAQMBAwEDAQIDAgEAAQABAAEAAQMBAAEAAQABAgEAAQACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAQCAAIAAgACAAIABAACAAIAAgABAAIAAgABAgEAAgABAAIAAgABAgACAAIAAgABAAEAAQABAAIAAgQAAgACBAIABgIGAgYCBgIGAgYCBgIBBAIEAgQCBAIEAgQCBAIEAgEEAgECAQIAAgEEAgQCBAIBAAEEAgEABgACAQQCAQQCAQIBAgECAQIBBAECAQQBAgEEAgQCAQMBAgEAAQABAAEAAQACBAEEAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAQABAAIAAgAGAgACAAIAAgACAAIAAgACAAQAAgACAAIAAgACAAQAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgABAgACAAIAAgACAAIBAAEAAgACAAIAAgACAAIAAgACBAIAAgACAAIABAACAAIAAgACAAIAAgACAAIAAgACAAQAAgACAAIAAgQAAgQAAgACAAIABAIABAACAAIAAgAEAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAQACAAIAAgACAAQCAAIABAIEAgAEAgAEBgQCBgQCBAIAAgAEAgACAAIAAgACAAIAAgACAAIAAgACAAIGAAIAAQABAAEAAQADAAMAAwADAAEAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIAAgACAAIABAACAAIAAgACAAQAAgACAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQAGAgABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAEAAQABAAIAAgACAA==";

    // Range starts in ascending order; RangeClasses[i] applies from RangeStarts[i] up to the next start.
    // Bit0 CJK, bit1 no break before, bit2 no break after.
    // Decoded in the static constructor.
    private static readonly int[] RangeStarts;
    private static readonly byte[] RangeClasses;

    /// <summary>
    /// The byte layout is a varint count N, then N varint deltas, then N raw flag bytes. The order
    /// of reads must match that layout, because each read advances the same position.
    /// </summary>
    static CjkLineBreak()
    {
        byte[] bytes = System.Convert.FromBase64String(LayoutStringTable.jc());
        int position = 0;
        // The count sizes both arrays. A malformed count or truncated input makes the later reads
        // run past the end and throw.
        int count = ReadVarInt(bytes, ref position);
        RangeStarts = new int[count];
        RangeClasses = new byte[count];
        int start = 0;
        for (int i = 0; i < count; i++)
        {
            // Each range start is stored as its distance from the previous start. For example,
            // deltas 0, 0x3000 and 0x40 give starts 0, 0x3000 and 0x3040, which keeps the starts
            // ascending as long as no delta is negative.
            start += ReadVarInt(bytes, ref position);
            RangeStarts[i] = start;
        }
        for (int i = 0; i < count; i++)
        {
            // Flag bytes are plain single bytes, not varints. They sit right after the last delta.
            RangeClasses[i] = bytes[position++];
        }
    }

    /// <summary>
    /// Reads a little-endian base-128 varint. Each byte adds its low 7 bits at the next 7-bit
    /// shift, and a set high bit means another byte follows. For example, 0x81 0x01 gives 1 + (1
    /// &lt;&lt; 7) = 129.
    /// </summary>
    private static int ReadVarInt(byte[] bytes, ref int position)
    {
        int value = 0;
        int shift = 0;
        while (true)
        {
            byte b = bytes[position++];
            value |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                break;
            }
            shift += 7;
        }
        return value;
    }

    /// <summary>
    /// Returns the flags of the last range whose start is at or below the code point. Values
    /// outside 0..0x10FFFF get 0, which means not CJK and no break restrictions. A code point below
    /// the first start gets index 0's flags.
    /// </summary>
    private static byte ClassOf(int code)
    {
        if (code < 0 || code > 0x10FFFF)
        {
            return 0;
        }
        int lo = 0;
        int hi = RangeStarts.Length - 1;
        // The midpoint rounds up so that lo always moves when lo + 1 == hi. For example, with
        // starts [0, 0x3000, 0x3040] and code 0x3020: mid=1 gives lo=1, then mid=2 gives hi=1, and
        // the result is index 1.
        while (lo < hi)
        {
            int mid = (lo + hi + 1) >> 1;
            if (RangeStarts[mid] <= code)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return RangeClasses[lo];
    }

    public static bool IsCjk(int codepoint)
    {
        return (ClassOf(codepoint) & 1) != 0;
    }

    /// <summary>
    /// The no-break rules win over CJK. A break is refused if prev forbids a break after it (value
    /// 4) or next forbids a break before it (value 2).
    /// </summary>
    public static bool CanBreakBetween(int prev, int next)
    {
        byte prevClass = ClassOf(prev);
        byte nextClass = ClassOf(next);
        if ((prevClass & 4) != 0)
        {
            return false;
        }
        if ((nextClass & 2) != 0)
        {
            return false;
        }
        // With neither restriction, a break is allowed only when at least one side is CJK. Two
        // non-CJK characters always return false here.
        return (prevClass & 1) != 0 || (nextClass & 1) != 0;
    }
}
