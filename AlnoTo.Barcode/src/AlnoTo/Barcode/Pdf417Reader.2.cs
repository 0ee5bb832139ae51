using System.Numerics;
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Liest eine PDF417-Modulmatrix, wie sie <see cref="Pdf417Symbol.ToModules"/> liefert,
/// zurueck und dekodiert den enthaltenen Datenstrom. Die Fehlerstufe wird durch
/// Probieren ermittelt, die Reed-Solomon-Decodierung laeuft ueber GF(929).
/// Unterstuetzt werden Text-, Byte- und Zahlenmodus, die Einzelbyte-Umschaltung,
/// ECI-Angaben und Makro-Bloecke.
/// </summary>
public static class Pdf417Reader
{
    /// <summary>
    /// Every codeword pattern, the start pattern and each row indicator are 17 modules wide; only
    /// the stop pattern has 18.
    /// </summary>
    private const int ModuleWidth = 17;
    private const int Modulus = 929;
    /// <summary>
    /// Indexed by mixed-set text value 0 to 24; values 25 to 29 are switches or space and never
    /// index this string.
    /// </summary>
    private const string MixedZeichen = "0123456789&\r\t,:#-.$/+%*=^";
    /// <summary>
    /// Indexed by punctuation-set text value 0 to 28; value 29 switches back to upper case.
    /// </summary>
    private const string PunctZeichen = ";<>@[\\]_`~!\r\t,:\n-.$/\"|*()?{}'";

    /// <summary>
    /// Versucht, eine Modulmatrix als PDF417-Symbol zu lesen und den enthaltenen
    /// Datenstrom zu dekodieren. <c>false</c> bedeutet, dass die Matrix nicht in die
    /// Zellgeometrie passt oder die Codewoerter zu viele Fehler tragen.
    /// </summary>
    public static bool TryDecode(bool[,] modules, out string? text)
    {
        text = null;

        if (modules is null) return false;

        // Dimension 0 is the x position within a row and dimension 1 the symbol row, as ToModules
        // writes them. So height counts modules across and width counts symbol rows.
        int height = modules.GetLength(0);
        int width = modules.GetLength(1);

        // Full symbols are 17 * (Columns + 4) + 1 modules across and compact ones 17 * (Columns +
        // 2) + 1, so the x extent minus one must be a multiple of 17. At least three symbol rows
        // are required.
        if (width < 3 || (height - 1) % ModuleWidth != 0) return false;

        // Stopp-Muster am Ende der ersten Zeile: fehlt es, ist das Symbol kompakt.
        int stopp = 0;
        // The last 18 modules of the first row are read most significant bit first, the order
        // WritePattern uses. They equal 0x3FA29 only where a stop pattern was written.
        for (int i = 0; i < 18 && height >= 18; i++)
            stopp = (stopp << 1) | (modules[height - 18 + i, 0] ? 1 : 0);
        bool kompakt = stopp != 0x3FA29;

        // Leaves only the data columns by removing start pattern and left indicator (compact),
        // plus right indicator and stop pattern (full). Example: 2 columns, full form: 103
        // modules, 102 / 17 - 4 = 2.
        int rows = (height - 1) / ModuleWidth - (kompakt ? 2 : 4);
        if (rows < 1) return false;

        var codewords = new int[width * rows];
        // Der Cluster einer Zeile ist ihre Nummer modulo 3.
        for (int col = 0; col < width; col++)
        {
            int cluster = col % 3;
            for (int row = 0; row < rows; row++)
            {
                // Skips the start pattern and the left row indicator, 17 modules each.
                int startX = ModuleWidth * (row + 2);
                int pattern = 0;
                for (int i = 0; i < ModuleWidth; i++)
                    pattern = (pattern << 1) | (modules[startX + i, col] ? 1 : 0);

                // A pattern found in no table leaves codeword 0, which the Reed-Solomon step then
                // has to correct like any other error.
                PatternToCodeword[cluster].TryGetValue(pattern, out int codeword);
                // Stored as symbol row * data columns + data column, the order Pdf417Symbol keeps
                // in its codeword array.
                codewords[col * rows + row] = codeword;
            }
        }
        return TryDecodeCodewords(codewords, out text);
    }

    /// <summary>
    /// One reverse table per cluster, from a 17-bit pattern back to its codeword.
    /// </summary>
    private static readonly Dictionary<int, int>[] PatternToCodeword = BuildReverse();

    /// <summary>
    /// Dekodiert ein bereits gelesenes Codewort-Array aus Laengenangabe, Daten und Paritaet.
    /// </summary>
    internal static bool TryDecodeCodewords(int[] codewords, out string? text)
    {
        // details.Text is null when every level fails, so text is null exactly when false is
        // returned.
        bool ok = TryDecodeDetails(codewords, out var details);
        text = details.Text;
        return ok;
    }

    /// <summary>
    /// Probiert die Fehlerstufen der Reihe nach (2, 4, 8, ... Paritaetscodewoerter);
    /// gueltig ist die erste Stufe, deren Korrektur gelingt und deren Laengenangabe
    /// zur Paritaet passt.
    /// </summary>
    internal static bool TryDecodeDetails(int[] codewords, out Dekodiert details)
    {
        details = default;
        int anzahl = codewords.Length;
        int stufe = 0;
        // Levels start at 2 parity codewords and double. The loop ends once parity would fill the
        // whole array, and stufe counts levels from 0.
        for (int ecCount = 2; ecCount < anzahl; ecCount <<= 1, stufe++)
        {
            // RsDecode corrects in place, so each level works on a fresh copy and a failed level
            // leaves nothing behind for the next.
            var kopie = (int[])codewords.Clone();
            if (!RsDecode(kopie, ecCount, out int korrigiert)) continue;

            // The first codeword gives the data length including itself, so it must equal the
            // total minus the parity count. Example: 10 codewords at level 1 carry 4 parity
            // codewords and must start with 6.
            int dataCount = kopie[0];
            if (dataCount == anzahl - ecCount && dataCount >= 1 && dataCount <= anzahl
                && TryDecompact(kopie, 1, dataCount, out string? text, out int? eci, out Pdf417Makro? makro))
            {
                details = new Dekodiert(text!, stufe, eci, makro, korrigiert);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Das Ergebnis einer Dekodierung: Text, Fehlerstufe, ECI-Angabe, Makro-Block und
    /// die Zahl der korrigierten Codewoerter.
    /// </summary>
    internal readonly record struct Dekodiert(string Text, int Stufe, int? Eci, Pdf417Makro? Makro, int Korrigiert);

    /// <summary>
    /// Sucht das Pattern in allen drei Clustern; nach einem Treffer ist
    /// <paramref name="cluster"/> der Cluster, in dem es gefunden wurde.
    /// </summary>
    internal static bool TryPattern(int pattern, out int cluster, out int codeword)
    {
        cluster = 0;
        // Clusters are searched 0, 1, 2 and the first hit wins; on a miss both outputs are -1.
        while (cluster < 3)
        {
            if (PatternToCodeword[cluster].TryGetValue(pattern, out codeword))
                return true;
            cluster++;
        }
        cluster = -1;
        codeword = -1;
        return false;
    }

    // --- Reed-Solomon-Decodierung ueber GF(929), Erzeuger 3 ---------------------------

    private static int Pow(int b, int e)
    {
        // Square and multiply modulo 929; operands stay below 929, so each product fits in an int.
        int r = 1;
        b %= Modulus;
        for (; e > 0; e >>= 1)
        {
            if ((e & 1) == 1) r = r * b % Modulus;
            b = b * b % Modulus;
        }
        return r;
    }

    /// <summary>
    /// Inverse by Fermat's little theorem, since 929 is prime; Inv(0) yields 0 rather than failing.
    /// </summary>
    private static int Inv(int a) => Pow(a, Modulus - 2);

    /// <summary>
    /// Keeps the result in 0 to 928 even for negative input, which plain % would not.
    /// </summary>
    private static int Mod(long v) => (int)(((v % Modulus) + Modulus) % Modulus);

    // Polynome sind Arrays höchstgradiger Koeffizient zuerst.
    private static int[] Normal(int[] p)
    {
        // Strips leading zero coefficients but always keeps one, so the zero polynomial is { 0 }.
        // With nothing to strip, the same array is returned, not a copy.
        int i = 0;
        while (i < p.Length - 1 && p[i] == 0) i++;
        return i == 0 ? p : p[i..];
    }

    /// <summary>
    /// { 0 } also has degree 0, so callers test Null separately.
    /// </summary>
    private static int Grad(int[] p) => p.Length - 1;

    private static bool Null(int[] p) => p.Length == 1 && p[0] == 0;

    /// <summary>
    /// Coefficient of x^grad, counted from the end of the array.
    /// </summary>
    private static int Koeff(int[] p, int grad) => p[p.Length - 1 - grad];

    // Horner-Wert p(x) über der PDF417-Primzahl.
    private static int Wert(int[] p, int x)
    {
        long v = 0;
        foreach (var k in p) v = (v * x + k) % Modulus;
        return (int)v;
    }

    private static int[] Plus(int[] a, int[] b, int faktorB = 1)
    {
        int n = Math.Max(a.Length, b.Length);
        var r = new int[n];
        for (int i = 0; i < n; i++)
        {
            // Operands are aligned at their lowest-degree end and a missing coefficient counts as
            // 0; faktorB -1 turns the sum into a difference.
            int ai = i - (n - a.Length);
            int bi = i - (n - b.Length);
            long s = (ai >= 0 ? a[ai] : 0) + (long)faktorB * (bi >= 0 ? b[bi] : 0);
            r[i] = Mod(s);
        }
        return Normal(r);
    }

    private static int[] Mal(int[] a, int[] b)
    {
        if (Null(a) || Null(b)) return new int[] { 0 };
        // Each entry is reduced after every addition, so the long accumulator stays below 929 +
        // 928 * 928.
        var r = new long[a.Length + b.Length - 1];
        for (int i = 0; i < a.Length; i++)
            for (int j = 0; j < b.Length; j++)
                r[i + j] = (r[i + j] + (long)a[i] * b[j]) % Modulus;
        return Normal(r.Select(v => (int)v).ToArray());
    }

    private static int[] Skalar(int[] a, int k) => Normal(a.Select(c => Mod((long)c * k)).ToArray());

    private static int[] Monom(int grad, int koeff)
    {
        // A zero coefficient yields the zero polynomial rather than one with a leading zero.
        if (koeff == 0) return new int[] { 0 };
        var r = new int[grad + 1];
        r[0] = koeff;
        return r;
    }

    /// <summary>
    /// Decodiert einen RS-Block mit <paramref name="ecCount"/> Prüfstellen und korrigiert
    /// bis zu <c>ecCount / 2</c> Fehler direkt in <paramref name="received"/>. Der
    /// euklidische Algorithmus liefert die Polynome, die Fehlerwerte folgen aus Forney.
    /// </summary>
    private static bool RsDecode(int[] received, int ecCount, out int korrigiert)
    {
        korrigiert = 0;

        // Syndrom s_j = r(3^j): alle null, wenn die Nachricht ein gültiges Codewort ist.
        var synd = new int[ecCount];
        bool fehler = false;
        // s_j becomes the coefficient of x^(j-1) in the syndrome polynomial, so synd[0] holds
        // s_ecCount.
        for (int j = ecCount; j > 0; j--)
        {
            int s = Wert(received, Pow(3, j));
            synd[ecCount - j] = s;
            fehler |= s != 0;
        }
        // With all syndromes zero nothing is changed and korrigiert stays 0.
        if (!fehler) return true;

        // Euklidischer Algorithmus mit x^e und dem Syndrompolynom, bis der Rest unter
        // Grad e/2 fällt: liefert das Fehlerstellenpolynom Λ(x) und das
        // Fehlerwertpolynom Ω(x).
        var aktuell = Monom(ecCount, 1);
        var letztes = Normal(synd);
        var locuz = new int[] { 0 };
        var letztesLoc = new int[] { 1 };

        // Each pass divides the previous remainder by the current one. altLoc collects the
        // quotient q, and the locator follows t_new = t_before - q * t_current; Skalar with 928
        // supplies the minus sign.
        while (Grad(letztes) >= ecCount / 2)
        {
            var vorher = aktuell;
            var locVorher = locuz;

            aktuell = letztes;
            locuz = letztesLoc;
            // A zero divisor means no locator can be found; this also keeps Inv from receiving 0.
            if (Null(aktuell)) return false;

            var alt = vorher;
            var altLoc = new int[] { 0 };

            int inv = Inv(Koeff(aktuell, Grad(aktuell)));
            // Long division: each step cancels the leading term of alt.
            while (Grad(alt) >= Grad(aktuell) && !Null(alt))
            {
                int d = Grad(alt) - Grad(aktuell);
                int schritt = (int)((long)Koeff(alt, Grad(alt)) * inv % Modulus);

                altLoc = Plus(altLoc, Monom(d, schritt), 1);
                alt = Plus(alt, Mal(aktuell, Monom(d, schritt)), -1);
            }
            letztes = alt;

            letztesLoc = Skalar(Plus(Mal(altLoc, locuz), locVorher, -1), Modulus - 1);
        }

        // Dividing by Λ(0) makes the locator's constant term 1; Ω is scaled by the same factor.
        int locuzHalbWert = Koeff(letztesLoc, 0);
        if (locuzHalbWert == 0) return false; // Λ(0) = 0 => zu viele Fehlerstellen.

        int hi = Inv(locuzHalbWert);
        var sigmaSkaliert = Skalar(letztesLoc, hi);
        var omegaSkaliert = Skalar(letztes, hi);

        int anzahlFehler = Grad(sigmaSkaliert);
        // More errors than ecCount / 2 exceed what ecCount parity codewords can correct.
        if (anzahlFehler > ecCount / 2) return false;

        // Nullstellen von Λ(x): die Fehlerstellen.
        var wurzeln = new List<int>();
        // Tries every nonzero field element and stops once all roots are found; a root x marks
        // error location 1/x.
        for (int x = 1; x < Modulus && wurzeln.Count < anzahlFehler; x++)
            if (Wert(sigmaSkaliert, x) == 0) wurzeln.Add(Inv(x));
        // Fewer roots than the locator degree means the errors cannot be placed.
        if (wurzeln.Count != anzahlFehler) return false;

        // Fehlerwerte nach Forney: -Ω(X) / Λ'(X) an jeder Nullstelle X von Λ.
        var dSigma = new int[Math.Max(1, anzahlFehler)];
        for (int i = 1; i <= anzahlFehler; i++)
            dSigma[anzahlFehler - i] = Mod((long)i * Koeff(sigmaSkaliert, i));
        var dSigmaNormal = Normal(dSigma);

        // Diskreter Logarithmus zur Basis 3.
        var pow2Stelle = new Dictionary<int, int>(Modulus);
        // Maps 3^i to i for i from 0 to 927; TryAdd keeps the smallest exponent should a power
        // repeat.
        for (int i = 0, pow2 = 1; i < Modulus - 1; i++, pow2 = pow2 * 3 % Modulus) pow2Stelle.TryAdd(pow2, i);

        foreach (int wurzel in wurzeln)
        {
            // Inverting again gives back the root x itself.
            int ai = Inv(wurzel);
            int zaehler = Mod(-(long)Wert(omegaSkaliert, ai));
            int nenner = Wert(dSigmaNormal, ai);

            if (nenner == 0 || !pow2Stelle.TryGetValue(wurzel, out int potenz)) return false;

            // Die Potenz zählt vom letzten Codewort aus, weil das Array mit dem
            // höchsten Grad beginnt.
            int codeword = received.Length - 1 - potenz;
            // An exponent at or beyond the array length points outside the block and counts as
            // failure.
            if (codeword < 0) return false;

            int delta = (int)((long)zaehler * Inv(nenner) % Modulus);
            received[codeword] = Mod(received[codeword] - delta);
            korrigiert++;
        }

        // Zur Sicherheit bestätigen: Syndrom jetzt null?
        for (int j = 1; j <= ecCount; j++)
            if (Wert(received, Pow(3, j)) != 0) return false;

        return true;
    }

    private static bool TryDecompact(int[] codewords, int start, int dataCount, out string? ganz, out int? eci, out Pdf417Makro? makro)
    {
        // Local mode labels; 6 marks the byte mode entered by 924.
        const int ModText = 0, ModByte = 1, ModZahl = 2, ModByteSechser = 6;

        ganz = null;
        eci = null;
        makro = null;
        var sb = new StringBuilder();
        int i = start;
        int modus = ModText;
        // The text submode carries from one text run to the next and resets to upper case only at
        // 900.
        var submodus = TextSubmode.Upper;
        // dataCount is an exclusive end index; start skips the length codeword at index 0.
        while (i < dataCount)
        {
            int code = codewords[i];
            if (code < 900)
            {
                // Ein Datenteil: bis zum naechsten Codewort >= 900.
                int ende = i;
                while (ende < dataCount && codewords[ende] < 900) ende++;
                // Never empty, since codewords[i] is below 900.
                var teil = codewords[i..ende];
                switch (modus)
                {
                    case ModText:
                        submodus = DecodeText(teil, sb, submodus);
                        break;
                    case ModByte:
                    case ModByteSechser:
                        // Byte runs are told whether further data codewords follow, which decides
                        // how a final group of five is read.
                        DecodeBytes(teil, sb, modus == ModByteSechser,
                            ende < dataCount && codewords[ende] < 900);
                        break;
                    default:
                        if (!DecodeNumeric(teil, sb)) return false;
                        break;
                }
                i = ende;
                continue;
            }

            switch (code)
            {
                case 900: modus = ModText; submodus = TextSubmode.Upper; i++; break;
                case 901: modus = ModByte; i++; break;
                case 924: modus = ModByteSechser; i++; break;
                case 902: modus = ModZahl; i++; break;
                case 913: // ein einzelnes Latin-1-Zeichen.
                    // The value is dropped when it is 256 or more or lies past the data, but two
                    // codewords are consumed either way.
                    if (i + 1 < dataCount && codewords[i + 1] < 256)
                        sb.Append((char)codewords[i + 1]);
                    i += 2;
                    break;
                case 927:
                    // Only the first ECI is kept; later ones are skipped without effect.
                    eci ??= i + 1 < dataCount ? codewords[i + 1] : null;
                    i += 2;
                    break;
                case 926:
                    // Example: arguments 1 and 5 give (1 + 1) * 900 + 5 = 1805.
                    eci ??= i + 2 < dataCount ? (codewords[i + 1] + 1) * 900 + codewords[i + 2] : null;
                    i += 3;
                    break;
                // 925 and its one argument are skipped without output.
                case 925: i += 2; break;
                case 928:
                    // The macro block runs to the end of the data, so nothing after it is read as
                    // text. Its text fields start in upper case.
                    makro = Pdf417MakroCodierung.Lesen(codewords, i, dataCount, feld =>
                    {
                        var zw = new StringBuilder();
                        DecodeText(feld, zw, TextSubmode.Upper);
                        return zw.ToString();
                    });
                    i = dataCount;
                    break;
                case 922:
                case 923:
                    // Ab hier folgen keine Nutzdaten mehr.
                    i = dataCount;
                    break;
                // Any other codeword of 900 or more, such as 903 to 912 or 914 to 921, fails the
                // decode.
                default:
                    return false;
            }
        }
        // Every char collected so far lies in 0 to 255, one per byte.
        ganz = AlsUtf8(sb.ToString());
        return true;
    }

    // Enthaelt der Text Zeichen ueber 127 und keine ueber 255, wird er als UTF-8
    // gelesen, sofern die Bytes gueltiges UTF-8 sind.
    private static string AlsUtf8(string latin1)
    {
        // Pure ASCII is returned unchanged. Example: chars 0xC3 0xA4 read as UTF-8 become the
        // single character ä.
        if (!latin1.Any(c => c > 127) || latin1.Any(c => c > 255)) return latin1;

        byte[] bytes = Encoding.Latin1.GetBytes(latin1);
        try
        {
            // The decoder throws on invalid sequences instead of substituting, so invalid input
            // falls back to the Latin-1 reading.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException _)
        {
            return latin1;
        }
    }

    private enum TextSubmode { Upper, Lower, Mixed, Punct, UpperShift, PunctShift }

    // Dekodiert eine Textmodus-Folge: je Codewort zwei Werte zur Basis 30.
    private static TextSubmode DecodeText(int[] run, StringBuilder sb, TextSubmode submode)
    {
        // back remembers the latched submode so a one-character shift can return to it.
        var back = submode; // Rueckkehr nach einem Shift.
        foreach (int cw in run)
        {
            // Example: codeword 61 gives values 2 and 1, in upper case "CB".
            foreach (int v in new[] { cw / 30, cw % 30 })
            {
                switch (submode)
                {
                    // In upper case 27 latches lower case; in lower case 27 shifts one character
                    // to upper case. 29 shifts one character to punctuation.
                    case TextSubmode.Upper:
                    case TextSubmode.Lower:
                        if (v < 26) sb.Append((char)((submode == TextSubmode.Upper ? 'A' : 'a') + v));
                        else if (v == 26) sb.Append(' ');
                        else if (v == 27 && submode == TextSubmode.Upper) submode = TextSubmode.Lower;
                        else if (v == 27) { back = submode; submode = TextSubmode.UpperShift; }
                        else if (v == 28) submode = TextSubmode.Mixed;
                        else { back = submode; submode = TextSubmode.PunctShift; }
                        break;
                    case TextSubmode.Mixed:
                        // 25 latches punctuation, 27 lower case, 28 upper case; 29 shifts one
                        // character to punctuation.
                        if (v < 25) sb.Append(MixedZeichen[v]);
                        else if (v == 25) submode = TextSubmode.Punct;
                        else if (v == 26) sb.Append(' ');
                        else if (v == 27) submode = TextSubmode.Lower;
                        else if (v == 28) submode = TextSubmode.Upper;
                        else { back = submode; submode = TextSubmode.PunctShift; }
                        break;
                    case TextSubmode.Punct:
                        // 29 leaves punctuation for upper case, not for the previous set.
                        if (v < 29) sb.Append(PunctZeichen[v]);
                        else submode = TextSubmode.Upper;
                        break;
                    case TextSubmode.UpperShift:
                        // Returns to the latched set before the character; values 27 to 29 after
                        // an upper-case shift produce nothing.
                        submode = back;
                        if (v < 26) sb.Append((char)('A' + v));
                        else if (v == 26) sb.Append(' ');
                        break;
                    default: // PunctShift
                        submode = back;
                        // After a punctuation shift, 29 latches upper case instead of returning.
                        if (v < 29) sb.Append(PunctZeichen[v]);
                        else submode = TextSubmode.Upper;
                        break;
                }
            }
        }
        // A shift still pending at the end of the run (padding) is dropped; the next text run
        // resumes in the set that was shifted from.
        return submode is TextSubmode.UpperShift or TextSubmode.PunctShift ? back : submode;
    }

    // Bytemodus: je fuenf Codewoerter zur Basis 900 ergeben sechs Bytes, der Rest
    // steht Byte fuer Byte.
    private static void DecodeBytes(int[] run, StringBuilder sb, bool sechserModus, bool nochMehr)
    {
        int i = 0;
        while (i < run.Length)
        {
            // 924 always reads groups of five. 901 reads one only when more than five remain or
            // further data follows; otherwise a final group of exactly five is read byte by byte.
            if (run.Length - i >= 5 && (sechserModus || run.Length - i > 5 || nochMehr))
            {
                long zahl = 0;
                // Five base-900 digits stay below 900^5, about 5.9e14, which fits a long; the six
                // bytes are taken most significant first.
                for (int j = 0; j < 5; j++) zahl = zahl * 900 + run[i + j];
                for (int j = 5; j >= 0; j--) sb.Append((char)(zahl >> 8 * j & 0xFF));
                i += 5;
            }
            else
            {
                // A single codeword keeps only its low 8 bits.
                sb.Append((char)(byte)run[i]);
                i++;
            }
        }
    }

    // Zahlenmodus: je bis zu 15 Codewoerter zur Basis 900 ergeben eine Zahl mit
    // fuehrender 1, die nicht zum Text gehoert.
    private static bool DecodeNumeric(int[] run, StringBuilder sb)
    {
        const int größte = 15;
        for (int i = 0; i < run.Length; i += größte)
        {
            // The last group may be shorter than 15.
            int n = Math.Min(größte, run.Length - i);
            BigInteger zahl = 0;
            for (int j = 0; j < n; j++) zahl = zahl * 900 + run[i + j];
            string s = zahl.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Example: codewords 1 and 234 give 1 * 900 + 234 = 1134, which appends "134". A group
            // worth 0 or lacking the leading 1 fails the whole decode.
            if (s.Length < 1 || s[0] != '1') return false; // fuehrende 1 fehlt
            sb.Append(s.AsSpan(1));
        }
        return true;
    }

    private static Dictionary<int, int>[] BuildReverse()
    {
        var rueck = new Dictionary<int, int>[3];
        for (int cl = 0; cl < 3; cl++)
        {
            // Should two codewords share a pattern within a cluster, the later one wins.
            rueck[cl] = new Dictionary<int, int>(Modulus);
            for (int cw = 0; cw < Modulus; cw++)
                rueck[cl][Pdf417PatternTable.GetPattern(cl, cw)] = cw;
        }
        return rueck;
    }
}
