/*
 * Turns the tokens of a column default into one constant and then applies the column's affinity to
 * it. Werte strips outer parentheses and one leading sign, maps the single remaining token to a
 * Konstante, and negates it if a minus was seen. MitAffinitaet then converts that constant for
 * TEXT, NUMERIC, INTEGER or REAL columns. Text becomes a number through TextAlsZahl, which needs
 * the whole trimmed text to be a number. Negiere uses the same prefix scan (Zahlenlaenge) to give
 * a text or BLOB operand its leading numeric part. A REAL read from the SQL keeps its written
 * form, so TEXT affinity can reproduce it exactly.
 */
using Wellavik.Data.Sqlite.BBaum;
using System.Globalization;
using System.Text;

namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Eine Konstante aus einer Spaltenvorgabe: der Wert und, bei einer als REAL gelesenen Zahl,
/// ihre ursprüngliche Schreibweise.
/// </summary>
/// <param name="Wert">Der Wert.</param>
/// <param name="RealText">Die ursprüngliche Schreibweise einer REAL-Zahl, sonst <c>null</c>.</param>
internal readonly record struct Konstante(Wert Wert, string? RealText);

/// <summary>
/// Liest die Token einer Spaltenvorgabe als Konstante, auch hinter Klammern und mit
/// führendem + oder −, und wendet die Spaltenaffinität auf sie an.
/// </summary>
internal static class Vorgabewert
{
    /// Die Konstante der Token <c>t[von..bis)</c>, oder <c>null</c>, wenn der Ausdruck keine
    /// einzelne Konstante ist.
    internal static Konstante? Werte(List<Sql.Token> t, int von, int bis)
    {
        // The loop returns on its first pass, so each recursion removes one pair of outer
        // parentheses. Only the outer tokens are checked: (1)+(2) loses its first and last token
        // but still has several tokens left and yields null.
        while (bis - von >= 3 && t[von].IstZeichen("(") && t[bis - 1].IstZeichen(")"))
            return Werte(t, von + 1, bis - 1);

        // A sign is accepted only when exactly two tokens remain, so "- -1" (three tokens) and
        // "-(1)" (four tokens) give null.
        bool negativ = false;
        if (bis - von == 2 && (t[von].IstZeichen("-") || t[von].IstZeichen("+")))
        {
            negativ = t[von].IstZeichen("-");
            von++;
        }
        if (bis - von != 1)
            return null;

        Sql.Token tok = t[von];
        // 9223372036854775808 is one above long.MaxValue, so Ganzzahl would turn it into a REAL.
        // With a minus in front it is exactly long.MinValue and stays an integer. Leading zeros
        // are trimmed first, so -009223372036854775808 matches too.
        if (negativ && tok.Art == Sql.Tokenart.Ganzzahl
            && Sql.Lexer.OhneTrenner(tok.Wert).TrimStart('0') == "9223372036854775808")
            return new Konstante(Wert.Ganzzahl(long.MinValue), null);

        // A REAL keeps its written text as RealText. CURRENT_TIME, CURRENT_DATE and
        // CURRENT_TIMESTAMP yield null because their value is not fixed. Any other bare word or
        // identifier is taken as text.
        Konstante? wert = tok.Art switch
        {
            Sql.Tokenart.Ganzzahl => Ganzzahl(Sql.Lexer.OhneTrenner(tok.Wert)),
            Sql.Tokenart.Realzahl => ((Func<string, Konstante>)(s
                => new Konstante(Wert.Real(double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)), s)))(Sql.Lexer.OhneTrenner(tok.Wert)),
            Sql.Tokenart.Zeichenkette => new Konstante(Wert.Text(tok.Wert), null),
            Sql.Tokenart.Blob => new Konstante(Wert.Blob(Convert.FromHexString(tok.Wert)), null),
            Sql.Tokenart.Bezeichner => new Konstante(Wert.Text(tok.Wert), null),
            Sql.Tokenart.Wort => tok.Ist("NULL") ? new Konstante(Wert.Null, null)
                : tok.Ist("TRUE") ? new Konstante(Wert.Ganzzahl(1), null)
                : tok.Ist("FALSE") ? new Konstante(Wert.Ganzzahl(0), null)
                : tok.Ist("CURRENT_TIME") || tok.Ist("CURRENT_DATE") || tok.Ist("CURRENT_TIMESTAMP") ? null
                : new Konstante(Wert.Text(tok.Wert), null),
            _ => null,
        };
        // The sign is applied after the token is read. For example, -'12abc' goes through Negiere
        // and gives the integer -12.
        return wert is null ? null : negativ ? Negiere(wert.Value) : wert;
    }

    /// Wendet die Spaltenaffinität auf die Konstante <paramref name="k"/> an;
    /// <paramref name="fehler"/> meldet eine Umwandlung, die noch nicht unterstützt wird.
    internal static Wert MitAffinitaet(Konstante k, Affinitaetsart affinitaet, out string? fehler)
    {
        fehler = null;
        Wert wert = k.Wert;
        switch (affinitaet)
        {
            case Affinitaetsart.Text:
                if (wert.Klasse == Speicherklasse.Ganzzahl)
                    return Wert.Text(wert.AlsGanzzahl.ToString(CultureInfo.InvariantCulture));
                if (wert.Klasse == Speicherklasse.Real)
                {
                    // A REAL has no written form when Negiere computed it. For example,
                    // -0x8000000000000000 gives long.MinValue, which negates to the REAL
                    // 9223372036854775808.0, so TEXT affinity sets fehler and returns NULL.
                    if (k.RealText is null)
                    {
                        fehler = "die Umwandlung einer berechneten REAL-Vorgabe in TEXT wird in Stufe 1 nicht unterstützt";
                        return Wert.Null;
                    }
                    return Wert.Text(k.RealText);
                }
                return wert;

            case Affinitaetsart.Numeric:
            case Affinitaetsart.Integer:
                return Numerisch(wert);

            case Affinitaetsart.Real:
                // Numerisch runs first, so the text '3' becomes the integer 3 and then the REAL
                // 3.0. Text that is no number stays text.
                Wert zahl = Numerisch(wert);
                if (zahl.Klasse != Speicherklasse.Ganzzahl)
                    return zahl;
                return Wert.Real(zahl.AlsGanzzahl);

            default:
                return wert;
        }
    }

    /// <summary>
    /// Wandelt eine Gleitkommazahl oder einen Zahltext für die Numeric- und Integer-Affinität
    /// um; ein genau darstellbarer ganzzahliger Gleitkommawert wird zur Ganzzahl.
    /// </summary>
    internal static Wert Numerisch(Wert w) => w.Klasse switch
    {
        Speicherklasse.Real => AlsGanzzahlWennGenau(w.AlsReal) is { } g ? Wert.Ganzzahl(g) : w,

        Speicherklasse.Text when TextAlsZahl(w.AlsText, out long ganz, out double real, out bool istGanz)
            => istGanz ? Wert.Ganzzahl(ganz) : AlsGanzzahlWennGenau(real) is { } g ? Wert.Ganzzahl(g) : Wert.Real(real),

        _ => w,
    };

    /// <summary>Die Ganzzahl, die den Gleitkommawert unverändert wiedergibt.</summary>
    internal static long? AlsGanzzahlWennGenau(double d) =>
        double.IsFinite(d) && d == Math.Floor(d) && d >= -9_223_372_036_854_775_808.0 && d < 9_223_372_036_854_775_808.0
            ? (long)d : null;

    /// <summary>
    /// Succeeds only if the whole text, after trimming ASCII whitespace, is one number. For
    /// example, " 42 " gives ganz 42, "12abc" gives false, and "1e2" gives real 100. Digits that
    /// overflow long, such as "99999999999999999999", fall through to the double parse.
    /// </summary>
    internal static bool TextAlsZahl(string text, out long ganz, out double real, out bool istGanz)
    {
        ganz = 0;
        real = 0;
        istGanz = false;
        ReadOnlySpan<char> s = text.AsSpan().Trim(" \t\n\f\r\v");
        int laenge = Zahlenlaenge(s, out bool nurZiffern);
        if (laenge == 0 || laenge != s.Length)
            return false;
        if (nurZiffern && long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out ganz))
        {
            istGanz = true;
            return true;
        }
        real = double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        return true;
    }

    /// Länge des Zahlenpräfixes (Vorzeichen, Ziffern, Punkt und Exponent); <c>0</c>, wenn vor dem
    /// Exponenten keine Ziffer steht. <paramref name="nurZiffern"/> ist <c>false</c>, sobald ein
    /// Punkt oder ein Exponent dazugehört.
    private static int Zahlenlaenge(ReadOnlySpan<char> s, out bool nurZiffern)
    {
        // Digits before and after the point are counted together, so ".5" and "5." both count,
        // while "." alone gives 0.
        nurZiffern = true;
        int i = 0;
        if (i < s.Length && s[i] is '+' or '-')
            i++;
        int ziffern = 0;
        while (i < s.Length && char.IsAsciiDigit(s[i]))
        {
            i++;
            ziffern++;
        }
        if (i < s.Length && s[i] == '.')
        {
            nurZiffern = false;
            i++;
            while (i < s.Length && char.IsAsciiDigit(s[i]))
            {
                i++;
                ziffern++;
            }
        }
        if (ziffern == 0)
            return 0;
        // An E with no digit after it, or after its sign, is not part of the prefix. "1e" and
        // "1e+" both return 1, so TextAlsZahl rejects them.
        if (i < s.Length && s[i] is 'E' or 'e')
        {
            int exponent = i + 1;
            if (exponent < s.Length && s[exponent] is '+' or '-')
                exponent++;
            if (exponent < s.Length && char.IsAsciiDigit(s[exponent]))
            {
                nurZiffern = false;
                while (exponent < s.Length && char.IsAsciiDigit(s[exponent]))
                    exponent++;
                i = exponent;
            }
        }
        return i;
    }

    /// <summary>
    /// Negating long.MinValue would overflow, so it becomes the REAL 2^63. NULL stays NULL, and
    /// text or BLOB (read as UTF-8) go to NegiereText.
    /// </summary>
    private static Konstante Negiere(Konstante k)
    {
        Wert wert = k.Wert;
        return wert.Klasse switch
        {
            Speicherklasse.Ganzzahl => wert.AlsGanzzahl == long.MinValue
                ? new Konstante(Wert.Real(9_223_372_036_854_775_808.0), null)
                : new Konstante(Wert.Ganzzahl(-wert.AlsGanzzahl), null),
            Speicherklasse.Real => new Konstante(Wert.Real(-wert.AlsReal), k.RealText is null ? null : "-" + k.RealText),
            Speicherklasse.Null => k,
            _ => NegiereText(wert.Klasse == Speicherklasse.Text ? wert.AlsText : Encoding.UTF8.GetString(wert.AlsBlob)),
        };

        // Only leading whitespace is trimmed, and the trailing rest is ignored. "abc" gives 0,
        // "1.5x" gives -1.5, and "-9223372036854775808" parses as long.MinValue, which Negiere
        // then turns into the REAL 2^63.
        Konstante NegiereText(string text)
        {
            // CAST: führender Zahlenteil, sonst 0.
            ReadOnlySpan<char> s = text.AsSpan().TrimStart(" \t\n\f\r\v");
            int laenge = Zahlenlaenge(s, out bool nurZiffern);
            if (laenge == 0)
                return new Konstante(Wert.Ganzzahl(0), null);
            ReadOnlySpan<char> zahl = s[..laenge];
            return nurZiffern && long.TryParse(zahl, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long g)
                ? Negiere(new Konstante(Wert.Ganzzahl(g), null))
                : new Konstante(Wert.Real(-double.Parse(zahl, NumberStyles.Float, CultureInfo.InvariantCulture)), null);
        }
    }

    /// <summary>
    /// NumberStyles.None allows no sign here, because Werte has already removed it. A decimal too
    /// large for long becomes a REAL that keeps its written form.
    /// </summary>
    private static Konstante? Ganzzahl(string s)
    {
        // Hexadezimal: die Bits als Zweierkomplement in acht Byte; mehr als 16 Ziffern ergeben
        // keine Konstante.
        if (s.Length > 2 && s[0] == '0' && s[1] is 'X' or 'x')
        {
            // Leading zeros are dropped before counting, so 0x00000000000000000001 is still
            // accepted. 0xFFFFFFFFFFFFFFFF gives -1.
            string ziffern = s[2..].TrimStart('0');
            if (ziffern.Length > 16)
                return null;
            ulong wert = ziffern.Length == 0 ? 0UL : ulong.Parse(ziffern, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            return new Konstante(Wert.Ganzzahl(unchecked((long)wert)), null);
        }
        if (long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out long ganz))
            return new Konstante(Wert.Ganzzahl(ganz), null);
        return new Konstante(Wert.Real(double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)), s);
    }
}
