/*
 * Builds and parses the PDF417 macro control block. EncodeSegment writes 928, the offset segment
 * index as two codewords, the file ID in three-digit groups, then optional fields each led by 923
 * and a field number, and 922 for the last segment. DecodeMacro reverses this from a codeword
 * array, decoding numeric fields with WertBitweise and text fields with the caller's delegate.
 */
namespace CharsetSupport;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using AlnoTo.Barcode;

internal static class Pdf417SegmentEncoder {
    internal const int MacroStartCodeword = 928;
    internal const int MacroOptionCodeword = 923;
    internal const int MacroEndCodeword = 922;

    /// <summary>
    /// Throws BarcodeEncodingException for a segment outside 0..99999, or a file ID that is empty,
    /// not all ASCII digits, of a length not divisible by 3, or with a group above 899.
    /// </summary>
    internal static List<int> EncodeSegment(Pdf417Makro makro) {
        if (makro.Segment < 0 || makro.Segment > 99999)
            throw new BarcodeEncodingException($"Makro-Segmentindex {makro.Segment} außerhalb 0..99999.");
        string datei = makro.DateiKennung ?? string.Empty;
        if (datei.Length == 0 || datei.Length % 3 != 0 || !datei.All(char.IsAsciiDigit))
            throw new BarcodeEncodingException($"Makro-Dateikennung \"{datei}\" muss nicht-leer sein und ausschließlich aus ASCII-Ziffern bestehen. Länge muss ein Vielfaches von 3 sein.");
        List<int> result = new List<int> { MacroStartCodeword };
        // The offset keeps both codewords below 900: segment 5 gives 100005 = 111*900 + 105, so
        // 111 and 105; even 199999 only yields 222 and 199.
        int segment = makro.Segment + 100000;
        result.Add(segment / 900);
        result.Add(segment % 900);
        // Each group becomes one codeword, so "012345" gives 12 and 345; values of 900 and up are
        // reserved for control codewords such as 922, 923 and 928.
        for (int i = 0; i < datei.Length; i += 3) {
            int gruppe = int.Parse(datei.AsSpan(i, 3), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
            if (gruppe > 899)
                throw new BarcodeEncodingException($"Dateikennungsgruppe \"{datei.Substring(i, 3)}\" überschreitet 899.");
            result.Add(gruppe);
        }
        // Fields go out in fixed order 0..6, and null fields are skipped.
        Felder(0, makro.Dateiname, ref result);
        Felder(1, makro.SegmentAnzahl, ref result);
        Felder(2, makro.Zeitstempel, ref result);
        Felder(3, makro.Absender, ref result);
        Felder(4, makro.Empfaenger, ref result);
        Felder(5, makro.Dateigroesse, ref result);
        Felder(6, makro.Pruefsumme, ref result);
        if (makro.LetztesSegment == true)
            result.Add(MacroEndCodeword);
        return result;
    }

    /// <summary>
    /// sequenzEnde is the index of the start codeword and endeBegrenzung the exclusive end; returns
    /// null unless two segment codewords follow.
    /// </summary>
    internal static Pdf417Makro? DecodeMacro(int[] sequence, int sequenzEnde, int endeBegrenzung, Func<int[], string> zeichenDekodieren) {
        if (sequenzEnde + 2 >= endeBegrenzung)
            return null;
        int segment = sequence[sequenzEnde + 1] * 900 + sequence[sequenzEnde + 2];
        // The offset is removed only when reached, so smaller raw values pass through unchanged.
        segment = segment >= 100000 ? segment - 100000 : segment;
        int idx = sequenzEnde + 3;
        System.Text.StringBuilder datei = new System.Text.StringBuilder();
        // File ID codewords end at the first value of 900 or more; D3 turns 12 back into "012".
        while (idx < endeBegrenzung && sequence[idx] < 900) {
            datei.Append(sequence[idx].ToString("D3", System.Globalization.CultureInfo.InvariantCulture));
            idx++;
        }
        Pdf417Makro result = new Pdf417Makro(segment, datei.ToString(), false);
        // Codewords other than 922 and 923 are skipped, as is a 923 at the very end; each field's
        // data runs to the next codeword of 900 or more, and unknown field numbers leave the
        // result unchanged.
        while (idx < endeBegrenzung) {
            if (sequence[idx] == MacroEndCodeword) {
                result = result with { LetztesSegment = true };
                idx++;
                continue;
            }
            if (sequence[idx] != MacroOptionCodeword || idx + 1 >= endeBegrenzung) {
                idx++;
                continue;
            }
            int feldkennung = sequence[idx + 1];
            int wertStart = idx + 2;
            idx = wertStart;
            while (idx < endeBegrenzung && sequence[idx] < 900)
                idx++;
            int[] felddaten = sequence[new System.Range(wertStart, idx)];
            result = feldkennung switch {
                0 => result with { Dateiname = zeichenDekodieren(felddaten) },
                1 => result with { SegmentAnzahl = (int?)WertBitweise(felddaten) },
                2 => result with { Zeitstempel = WertBitweise(felddaten) },
                3 => result with { Absender = zeichenDekodieren(felddaten) },
                4 => result with { Empfaenger = zeichenDekodieren(felddaten) },
                5 => result with { Dateigroesse = WertBitweise(felddaten) },
                6 => result with { Pruefsumme = (int?)WertBitweise(felddaten) },
                _ => result
            };
        }
        return result;
    }

    /// <summary>
    /// Reads the groups as base-900 digits and drops a leading decimal 1: [1, 234] gives 1134, then
    /// 134. Yields null if the value has one digit, starts otherwise or overflows long; an empty
    /// array gives 0 and null.
    /// </summary>
    private static long? WertBitweise(int[] gruppen) {
        BigInteger wert = BigInteger.Zero;
        foreach (int gruppe in gruppen)
            wert = wert * 900 + gruppe;
        string ziffern = wert.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (ziffern.Length <= 1 || ziffern[0] != '1' || !long.TryParse(ziffern.AsSpan(1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long ergebnis))
            return null;
        return ergebnis;
    }

    private static void Felder(int code, string? wert, ref List<int> fertig) {
        if (wert == null)
            return;
        fertig.Add(MacroOptionCodeword);
        fertig.Add(code);
        Pdf417Compaction.AppendText(fertig, wert);
    }

    /// <summary>
    /// A negative value throws before anything is appended, leaving the list unchanged.
    /// </summary>
    private static void Felder(int code, long? wert, ref List<int> fertig) {
        if (wert == null)
            return;
        long v = wert.Value;
        if (v < 0)
            throw new BarcodeEncodingException($"Makro-Feld {code} muss nicht-negativ sein.");
        fertig.Add(MacroOptionCodeword);
        fertig.Add(code);
        Pdf417Compaction.AppendDecimal(fertig, v);
    }
}
