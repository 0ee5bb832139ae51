namespace AlnoTo.Fonts;

using System;
using System.IO;

/// <summary>
/// Dependency-free converter between the two physical Type&nbsp;1 font-program
/// containers:
/// <list type="bullet">
///   <item><description><b>PFB (binary)</b> — <c>80 01 len32-LE</c> ASCII segment,
///   <c>80 02 len32-LE</c> binary segment (the <c>eexec</c>-encrypted bytes), repeat,
///   terminated by <c>80 03</c>.</description></item>
///   <item><description><b>PFA (ASCII)</b> — the whole font is 7-bit ASCII: a
///   <c>%!PS-AdobeFont-1.0</c> or <c>%!FontType1-1.0</c> header, a clear-text dictionary,
///   <c>currentfile eexec</c>, then the encrypted part as ASCII-hex digits (whitespace
///   ignored), followed by zero rows and <c>cleartomark</c>.</description></item>
/// </list>
/// Only the container changes; the charstrings themselves are untouched.
/// </summary>
public static class Type1FontConverter
{
    /// <summary>Pack a Type&nbsp;1 program (clear part, binary part and trailer of the given
    /// lengths) into PFB segments — an ASCII segment, a binary segment and an ASCII
    /// segment — closed by the <c>80 03</c> EOF marker.</summary>
    public static byte[] ToPfb(byte[] program, int length1, int length2, int length3)
    {
        ArgumentNullException.ThrowIfNull(program);
        (length1, length2, length3) = Resolve(program, length1, length2, length3);
        using var ms = new MemoryStream();
        WriteSegment(ms, 1, program, 0, length1);
        WriteSegment(ms, 2, program, length1, length2);
        WriteSegment(ms, 1, program, length1 + length2, length3);
        ms.WriteByte(0x80);          // PFB EOF marker: 80 03
        ms.WriteByte(0x03);
        return ms.ToArray();
    }

    /// <summary>Pack a Type&nbsp;1 program into a PFA container: the clear part as is, the
    /// binary part as ASCII-hex (32 bytes a row), then the trailer as is.</summary>
    public static byte[] ToPfa(byte[] program, int length1, int length2, int length3)
    {
        ArgumentNullException.ThrowIfNull(program);
        (length1, length2, length3) = Resolve(program, length1, length2, length3);
        using var ms = new MemoryStream();
        ms.Write(program, 0, length1);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < length2; i++)
        {
            sb.Append(HexDigit(program[length1 + i] >> 4));
            sb.Append(HexDigit(program[length1 + i] & 0xF));
            if ((i + 1) % 32 == 0) sb.Append('\n');
        }
        if (length2 % 32 != 0) sb.Append('\n');
        byte[] hex = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
        ms.Write(hex, 0, hex.Length);
        ms.Write(program, length1 + length2, length3);
        return ms.ToArray();
    }

    /// <summary>True when the bytes are the PFB binary container (<c>80 01</c> lead).</summary>
    public static bool IsPfb(ReadOnlySpan<byte> data) => data.Length >= 6 && data[0] == 0x80 && data[1] == 0x01;

    /// <summary>True when the bytes are the PFA/ASCII container
    /// (<c>%!PS-AdobeFont</c> / <c>%!FontType1</c> lead).</summary>
    public static bool IsPfa(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2 || data[0] != (byte)'%' || data[1] != (byte)'!') return false;
        ReadOnlySpan<byte> head = data[..Math.Min(data.Length, 256)];
        return head.IndexOf("PS-AdobeFont"u8) >= 0 || head.IndexOf("FontType1"u8) >= 0;
    }

    /// <summary>Unpack a PFB-wrapped Type&nbsp;1 program: concatenates the <c>80 01</c>
    /// ASCII-segment and <c>80 02</c> binary-segment payloads in order, stops at
    /// <c>80 03</c>. Returns the program bytes and the lengths of its clear part, binary
    /// part and trailer.</summary>
    public static (byte[] Program, int Length1, int Length2, int Length3) FromPfb(byte[] pfb)
    {
        ArgumentNullException.ThrowIfNull(pfb);
        using var ms = new MemoryStream();
        var segments = new System.Collections.Generic.List<(byte Type, int Len)>();
        int i = 0;
        while (i + 2 <= pfb.Length && pfb[i] == 0x80)
        {
            byte type = pfb[i + 1];
            if (type == 3) break;                              // EOF marker
            if (type is not (1 or 2) || i + 6 > pfb.Length)
                throw new InvalidDataException("malformed PFB segment header");
            int len = pfb[i + 2] | (pfb[i + 3] << 8) | (pfb[i + 4] << 16) | (pfb[i + 5] << 24);
            if (len < 0 || (long)(i + 6) + len > pfb.Length)
                throw new InvalidDataException("PFB segment length exceeds data");
            ms.Write(pfb, i + 6, len);
            segments.Add((type, len));
            i += 6 + len;
        }
        if (segments.Count == 0) throw new InvalidDataException("no PFB segments found");
        // ASCII segments before the first binary segment form Length1, the binary segments
        // Length2, and any segments after them Length3.
        int len1 = 0, len2 = 0, len3 = 0;
        int phase = 0;                                        // 0=ascii, 1=binary, 2=trailer
        foreach (var (type, len) in segments)
        {
            if (phase == 0 && type == 2) phase = 1;
            else if (phase == 1 && type == 1) phase = 2;
            if (phase == 0) len1 += len;
            else if (phase == 1) len2 += len;
            else len3 += len;
        }
        return (ms.ToArray(), len1, len2, len3);
    }

    /// <summary>Unpack a PFA (ASCII) Type&nbsp;1 program: the clear part up to and
    /// including <c>eexec</c> and the whitespace after it is Length1; the ASCII-hex run up
    /// to the zero rows before <c>cleartomark</c> (or EOF), unhexed, is Length2; the rest is
    /// Length3.</summary>
    public static (byte[] Program, int Length1, int Length2, int Length3) FromPfa(byte[] pfa)
    {
        ArgumentNullException.ThrowIfNull(pfa);
        int e = IndexOf(pfa, "eexec"u8);
        if (e < 0) throw new InvalidDataException("PFA has no eexec section (Type 1 PROGRAM format)");
        int hexStart = SkipWhitespace(pfa, e + 5);            // whitespace after eexec
        int clear = LastIndexOf(pfa, "cleartomark"u8);
        int end = clear >= 0 ? LastIndexOfNonWhitespace(pfa, clear, wholeRows: true) : pfa.Length;
        end = Math.Clamp(end, hexStart, pfa.Length);
        end = SkipWhitespace(pfa, end);                       // the trailer starts at the zero rows
        using var hex = new MemoryStream();
        int pending = -1;
        for (int k = hexStart; k < end; k++)
        {
            int d = HexValue(pfa[k]);
            if (d < 0) continue;                              // IGNORE every non-hex byte (spec)
            if (pending < 0) pending = d;
            else { hex.WriteByte((byte)((pending << 4) | d)); pending = -1; }
        }
        byte[] binary = hex.ToArray();
        byte[] plain1 = pfa[..hexStart];
        byte[] plain3 = pfa[end..];
        byte[] result = new byte[plain1.Length + binary.Length + plain3.Length];
        plain1.CopyTo(result, 0);
        binary.CopyTo(result, plain1.Length);
        plain3.CopyTo(result, plain1.Length + binary.Length);
        return (result, plain1.Length, binary.Length, plain3.Length);
    }

    private static int HexValue(byte c) => c switch
    {
        >= (byte)'0' and <= (byte)'9' => c - '0',
        >= (byte)'a' and <= (byte)'f' => c - 'a' + 10,
        >= (byte)'A' and <= (byte)'F' => c - 'A' + 10,
        _ => -1,
    };

    private static void WriteSegment(MemoryStream ms, byte type, byte[] data, int offset, int length)
    {
        ms.WriteByte(0x80);
        ms.WriteByte(type);
        ms.WriteByte((byte)(length & 0xFF));                  // segment length, little-endian
        ms.WriteByte((byte)((length >> 8) & 0xFF));
        ms.WriteByte((byte)((length >> 16) & 0xFF));
        ms.WriteByte((byte)((length >> 24) & 0xFF));
        if (length > 0) ms.Write(data, offset, length);
    }

    /// <summary>Use the given lengths when they are non-negative and fit the program
    /// (Length3 then takes the rest); otherwise find the <c>eexec</c> section and the
    /// <c>cleartomark</c> trailer by scanning the bytes.</summary>
    private static (int Length1, int Length2, int Length3) Resolve(byte[] program, int length1, int length2, int length3)
    {
        int total = program.Length;
        if (length1 >= 0 && length2 >= 0 && length3 >= 0
            && (long)length1 + length2 + length3 <= total && length1 + length2 + length3 > 0)
        {
            length3 = total - length1 - length2;   // the physical container defines the true split
            return (length1, length2, length3);
        }
        int eexec = IndexOf(program, "eexec"u8);
        int l1 = eexec >= 0 ? SkipWhitespace(program, eexec + 5) : total;
        int clear = LastIndexOf(program, "cleartomark"u8);
        int end = clear >= 0 ? LastIndexOfNonWhitespace(program, clear, wholeRows: false) : total;
        l1 = Math.Clamp(l1, 0, total);
        end = Math.Clamp(end, l1, total);
        return (l1, end - l1, total - end);
    }

    private static int SkipWhitespace(byte[] b, int i)
    {
        while (i < b.Length && b[i] is 13 or 10 or 9 or 32) i++;
        return i;
    }

    private static int LastIndexOfNonWhitespace(byte[] b, int i, bool wholeRows)
    {
        while (i > 0)
        {
            while (i > 0 && b[i - 1] is 13 or 10 or 9 or 32) i--;
            int k = i;
            while (k > 0 && b[k - 1] is (byte)'0' or 9 or 32) k--;
            // In hex text only whole rows of zeros are trailer; binary data runs straight into them.
            if (k == i || (wholeRows && k > 0 && b[k - 1] is not (13 or 10))) return i;
            i = k;
        }
        return i;
    }

    private static int IndexOf(byte[] haystack, ReadOnlySpan<byte> needle)
    {
        return haystack.AsSpan().IndexOf(needle);
    }

    private static int LastIndexOf(byte[] haystack, ReadOnlySpan<byte> needle)
    {
        return haystack.AsSpan().LastIndexOf(needle);
    }

    private static char HexDigit(int nibble) => (char)(nibble < 10 ? '0' + nibble : 'A' + nibble - 10);
}
