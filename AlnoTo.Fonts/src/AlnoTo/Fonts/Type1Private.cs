namespace AlnoTo.Fonts;

using System;
using System.Collections.Generic;

/// <summary>Private-dictionary data for one Type 1 font: glyph charstrings plus subroutines.</summary>
public sealed record Type1Private(IReadOnlyDictionary<string, byte[]> CharStrings, IReadOnlyList<byte[]> Subrs);

/// <summary>Parser for the private section of a Type 1 font program: tokenizes the
/// program, decrypts every <c>RD</c>/<c>-|</c> string with the charstring key (honouring
/// <c>/lenIV</c>), and collects <c>/Subrs</c> and the <c>CharStrings</c> dictionary.
/// </summary>
public static class Type1PrivateParser
{
    /// <summary>Extract the decrypted Private-section charstrings and Subrs from an
    /// uncompressed Type 1 font program.</summary>
    public static Type1Private Parse(byte[] data)
    {
        int lenIV = 4;
        Dictionary<int, byte[]> subrs = [];
        Dictionary<string, byte[]> charStrings = new(StringComparer.Ordinal);
        string? prev = null, prevPrev = null;
        int i = 0, guard = 0;
        while (i < data.Length)
        {
            if (++guard > 1_000_000) break;                    // runaway guard (total)
            while (i < data.Length && IsSpace(data[i])) i++;   // whitespace
            if (i >= data.Length) break;
            int start = i;
            while (i < data.Length && !IsSpace(data[i]) && !IsDelim(data[i])) i++;
            if (i == start) { i++; if (data[start] == (byte)'/') { int ns = i;
                while (i < data.Length && !IsSpace(data[i]) && !IsDelim(data[i])) i++;
                string nm = "/" + Ascii(data, ns, i - ns); prevPrev = prev; prev = nm; } continue; }
            string tok = Ascii(data, start, i - start);
            if (tok is "RD" or "-|")
            {
                if (prev is not null && int.TryParse(prev, out int ln) && ln >= 0 && i < data.Length
                    && ln <= data.Length - (i + 1))
                {
                    i++;                                        // one space after the RD token
                    var enc = new byte[ln];
                    Array.Copy(data, i, enc, 0, ln);
                    i += ln;
                    byte[] plain = lenIV < 0 ? enc : Type1Crypt.Decrypt(enc, 4330, lenIV);
                    if (prevPrev is { Length: > 1 } p && p[0] == '/') charStrings[p[1..]] = plain;
                    else if (prevPrev is not null && int.TryParse(prevPrev, out int idx) && idx >= 0)
                        subrs[idx] = plain;
                }
                prev = null; prevPrev = null;
                continue;
            }
            if (tok == "/lenIV") { prevPrev = prev; prev = tok; continue; }   // its value arrives next
            if (prev == "/lenIV" && int.TryParse(tok, out int lenIvVal) && lenIvVal is >= -1 and <= 32) lenIV = lenIvVal;
            prevPrev = prev; prev = tok;
        }
        int maxIdx = -1;
        foreach (int k in subrs.Keys) if (k > maxIdx) maxIdx = k;
        var arr = new byte[maxIdx + 1][];
        for (int index = 0; index <= maxIdx; index++) arr[index] = subrs.TryGetValue(index, out var s) ? s : [];
        return new Type1Private(charStrings, arr);
    }

    private static bool IsSpace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    private static bool IsDelim(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>'
                                            or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    private static string Ascii(byte[] d, int o, int n)
    {
        var c = new char[n];
        for (int k = 0; k < n; k++) c[k] = (char)d[o + k];
        return new string(c);
    }
}
