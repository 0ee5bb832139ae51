using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Wandelt das volle Type-1-Programm (zwischen <c>/Length1</c>..<c>/Length3</c>) in den
/// Bytestrom einer Schriftdatei: PFB-Segmente bzw. PFA-Text.
/// </summary>
public static class Type1FontConverter
{
    /// <summary>
    /// Baut ein PFB: Segmente mit Marker-Byte 0x80 und Typ-Byte
    /// (1 = ASCII-Text, 2 = binäre Daten), gefolgt von einem 32-Bit-LE-Längenfeld.
    /// </summary>
    public static byte[] ToPfb(byte[] program, int length1, int length2, int length3)
    {
        ArgumentNullException.ThrowIfNull(program);
        (length1, length2, length3) = NormalizeLengths(program, length1, length2, length3);

        using var ms = new MemoryStream();
        // All three segments are written even when a length is 0, each with its six-byte header.
        WriteSegment(ms, 1, program, 0, length1);
        WriteSegment(ms, 2, program, length1, length2);
        WriteSegment(ms, 1, program, length1 + length2, length3);
        // The EOF marker carries no length field.
        ms.WriteByte(0x80);
        ms.WriteByte(3); // EOF-Segment
        return ms.ToArray();
    }

    /// <summary>
    /// Baut ein PFA: Klartext, danach das verschlüsselte Teil als Hex (64er Zeilen).
    /// </summary>
    public static byte[] ToPfa(byte[] program, int length1, int length2, int length3)
    {
        ArgumentNullException.ThrowIfNull(program);
        (length1, length2, length3) = NormalizeLengths(program, length1, length2, length3);

        using var ms = new MemoryStream();
        ms.Write(program, 0, length1);

        var hex = new StringBuilder();
        // 32 bytes per line give 64 uppercase hex digits. A partial last line also gets a newline,
        // and length2 = 0 writes no hex at all.
        for (var i = 0; i < length2; i++)
        {
            hex.Append(HexChar(program[length1 + i] >> 4));
            hex.Append(HexChar(program[length1 + i] & 0xF));
            if ((i + 1) % 32 == 0) hex.Append('\n');
        }
        if (length2 % 32 != 0) hex.Append('\n');
        var hexBytes = Encoding.ASCII.GetBytes(hex.ToString());
        ms.Write(hexBytes, 0, hexBytes.Length);

        ms.Write(program, length1 + length2, length3);
        return ms.ToArray();
    }

    // ---- Importrichtung: eingebettete Datei -> Programm --------------

    /// <summary>Am Inhalt erkennt: PFB beginnt mit dem Marker eines Klartextsegments (<c>0x80 0x01</c>).</summary>
    public static bool IsPfb(ReadOnlySpan<byte> data) =>
        data.Length >= 6 && data[0] == 0x80 && data[1] == 1;

    /// <summary>Am Inhalt erkennt: PFA beginnt mit <c>%!</c> und nennt im Kopf die Schriftart.</summary>
    public static bool IsPfa(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2 || data[0] != (byte)'%' || data[1] != (byte)'!') return false;
        // Only the first 256 bytes are searched for the font type.
        var head = data.Slice(0, Math.Min(data.Length, 256));
        return head.IndexOf("PS-AdobeFont"u8) >= 0 || head.IndexOf("FontType1"u8) >= 0;
    }

    /// <summary>
    /// Wandelt ein PFB in das zusammenhängende Programm der Einbettung
    /// (<c>/FontFile</c>: Length1/Length2 des Programms). Defekte Segmente gelten nicht.
    /// </summary>
    public static (byte[] Program, int Length1, int Length2, int Length3) FromPfb(byte[] pfb)
    {
        ArgumentNullException.ThrowIfNull(pfb);
        using var ms = new MemoryStream();
        var segments = new List<(byte Type, int Length)>();
        var p = 0;
        // Reading stops at the first byte that is not a segment marker, so data after the last
        // segment is ignored.
        while (p + 2 <= pfb.Length && pfb[p] == 0x80)
        {
            var type = pfb[p + 1];
            if (type == 3) break; // EOF-Segment
            if (type is not (1 or 2) || p + 6 > pfb.Length)
                throw new InvalidDataException("PFB: unbekannter Segmenttyp.");
            // The little-endian length is read as a signed int, so a set top bit gives a negative
            // value, which is rejected below. The long sum guards against overflow.
            var length = pfb[p + 2] | (pfb[p + 3] << 8) | (pfb[p + 4] << 16) | (pfb[p + 5] << 24);
            if (length < 0 || (long)p + 6 + length > pfb.Length)
                throw new InvalidDataException("PFB: Segment abgeschnitten.");
            ms.Write(pfb, p + 6, length);
            segments.Add((type, length));
            p += 6 + length;
        }

        if (segments.Count == 0) throw new InvalidDataException("PFB: keine Segmente gefunden.");

        int length1 = 0, length2 = 0, length3 = 0, phase = 0;
        foreach (var (type, length) in segments)
        {
            // Text segments before the first binary one count as length1. Binary segments up to
            // the next text segment count as length2. Everything after, binary or not, counts as
            // length3. Types 1,2,2,1 with lengths 100,50,60,20 give 100, 110, 20.
            if (phase == 0 && type == 2) phase = 1;
            else if (phase == 1 && type == 1) phase = 2;
            if (phase == 0) length1 += length;
            else if (phase == 1) length2 += length;
            else length3 += length;
        }

        return (ms.ToArray(), length1, length2, length3);
    }

    /// <summary>
    /// Wandelt ein PFA in das zusammenhängende Programm: <c>eexec</c> und die
    /// nachfolgenden Ziffern als Hex, den Rest (Klartext und <c>cleartomark</c>) binär.
    /// </summary>
    public static (byte[] Program, int Length1, int Length2, int Length3) FromPfa(byte[] pfa)
    {
        ArgumentNullException.ThrowIfNull(pfa);

        var marker = IndexOf(pfa, "eexec"u8);
        if (marker < 0) throw new InvalidDataException("PFA: der eexec-Abschnitt fehlt.");

        // Length1 includes "eexec" and the whitespace after it.
        var hexStart = SkipWhitespace(pfa, marker + 5);
        var cleartoMark = LastIndexOf(pfa, "cleartomark"u8);
        // The hex part ends at the line break before the zeros and whitespace that precede the
        // last cleartomark. Without cleartomark it runs to the end.
        var hexEnd = cleartoMark >= 0 ? ToLineBreak(pfa, BackToZeros(pfa, cleartoMark), cleartoMark) : pfa.Length;
        // Keeps the end from falling before the start, for example when cleartomark precedes
        // eexec.
        hexEnd = Math.Clamp(hexEnd, hexStart, pfa.Length);
        hexEnd = SkipWhitespace(pfa, hexEnd);

        using var ms = new MemoryStream();
        int nibble = -1;
        // Non-hex bytes such as line breaks are skipped, and an odd final digit is dropped.
        for (var i = hexStart; i < hexEnd; i++)
        {
            var v = HexValue(pfa[i]);
            if (v < 0) continue;
            if (nibble < 0) { nibble = v; continue; }
            ms.WriteByte((byte)((nibble << 4) | v));
            nibble = -1;
        }

        var clear = pfa[..hexStart];
        var tail = pfa[hexEnd..];
        var result = new byte[clear.Length + ms.Length + tail.Length];
        clear.CopyTo(result, 0);
        ms.ToArray().CopyTo(result, clear.Length);
        tail.CopyTo(result, clear.Length + (int)ms.Length);
        return (result, clear.Length, (int)ms.Length, tail.Length);
    }

    private static int HexValue(byte c) => c switch
    {
        >= (byte)'0' and <= (byte)'9' => c - (byte)'0',
        >= (byte)'a' and <= (byte)'f' => c - (byte)'a' + 10,
        >= (byte)'A' and <= (byte)'F' => c - (byte)'A' + 10,
        _ => -1,
    };

    private static char HexChar(int nibble) => (char)(nibble < 10 ? '0' + nibble : 'A' + nibble - 10);

    private static void WriteSegment(MemoryStream ms, byte type, byte[] data, int offset, int length)
    {
        ms.WriteByte(0x80);
        ms.WriteByte(type);
        ms.WriteByte((byte)(length & 0xFF));
        ms.WriteByte((byte)((length >> 8) & 0xFF));
        ms.WriteByte((byte)((length >> 16) & 0xFF));
        ms.WriteByte((byte)((length >> 24) & 0xFF));
        if (length > 0) ms.Write(data, offset, length);
    }

    /// <summary>
    /// Lengths absichern: gültige Werte werden übernommen (length3 deckt den Rest ab);
    /// ungültige Werte fallen auf die Suche der Programmgrenzen zurück.
    /// </summary>
    private static (int, int, int) NormalizeLengths(byte[] program, int length1, int length2, int length3)
    {
        var total = program.Length;
        // Valid lengths must be non-negative, with a sum above 0 and at most the program length.
        // Length3 is then stretched to cover the rest: 300, 600, 50 in 1000 bytes give 300, 600,
        // 100. The long sum avoids overflow.
        if (length1 >= 0 && length2 >= 0 && length3 >= 0 &&
            (long)length1 + length2 + length3 <= total && length1 + length2 + length3 > 0)
        {
            length3 = total - length1 - length2;
            return (length1, length2, length3);
        }
        var eexec = IndexOf(program, "eexec"u8);
        // Without eexec, the whole program counts as clear text.
        var hexStart = eexec >= 0 ? SkipWhitespace(program, eexec + 5) : total;
        var cleartomark = LastIndexOf(program, "cleartomark"u8);
        var hexEnd = cleartomark >= 0 ? BackToZeros(program, cleartomark) : total;
        hexStart = Math.Clamp(hexStart, 0, total);
        hexEnd = Math.Clamp(hexEnd, hexStart, total);
        return (hexStart, hexEnd - hexStart, total - hexEnd);
    }

    private static int SkipWhitespace(byte[] b, int p)
    {
        while (p < b.Length && b[p] is 32 or 9 or 10 or 13) p++;
        return p;
    }

    /// <summary>Rückwärts über Nullen und Leerraum vor <c>cleartomark</c>.</summary>
    private static int BackToZeros(byte[] b, int cleartomark)
    {
        // Returns the start of the run of zeros and whitespace, or cleartomark itself when none
        // precede it.
        var i = cleartomark - 1;
        while (i >= 0 && b[i] is 32 or 9 or 10 or 13 or (byte)'0') i--;
        return i + 1;
    }

    /// <summary>Erster Zeilenumbruch ab <paramref name="start"/> vor <paramref name="end"/>, sonst <paramref name="start"/>.</summary>
    private static int ToLineBreak(byte[] b, int start, int end)
    {
        for (var i = start; i < end; i++)
            if (b[i] is 10 or 13) return i;
        return start;
    }

    private static int IndexOf(byte[] haystack, ReadOnlySpan<byte> needle) =>
        ((ReadOnlySpan<byte>)haystack).IndexOf(needle);

    private static int LastIndexOf(byte[] haystack, ReadOnlySpan<byte> needle) =>
        ((ReadOnlySpan<byte>)haystack).LastIndexOf(needle);
}
