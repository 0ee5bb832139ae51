using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>
/// Die Umwandlungen zwischen Textform und Zahlenform, wie sie die SQL-Operatoren,
/// CAST und die Spaltenaffinität verlangen.
/// </summary>
internal static class Umwandlung
{
    /// <summary>Die Grenze SQLITE_MAX_LENGTH; größere Ergebnisse sind ein Überlauf.</summary>
    internal const int HoechstLaenge = 1000000000;

    /// <summary>Die Grenze, ab der die nächste Ziffer die Zehnerpotenz ändert.</summary>
    private const ulong Mantissengrenze = 922337203685477579UL;

    /// <summary>Die Textdekodierung ohne Bytereihenfolgemarke, ungültige Folgen werden ersetzt.</summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, false);

    #region Umformung nach Speicherklasse

    /// <summary>Der Textanteil des Werts, ohne Verwandlung.</summary>
    internal static byte[] TextBytes(in Schema.Wert w)
    {
        // Integers and reals become ASCII text under the invariant culture, so the current locale
        // never changes the result. Text and blob give their bytes as they are.
        switch (w.Klasse)
        {
            case BBaum.Speicherklasse.Null:
                return System.Array.Empty<byte>();
            case BBaum.Speicherklasse.Ganzzahl:
                return System.Text.Encoding.ASCII.GetBytes(w.AlsGanzzahl.ToString(System.Globalization.CultureInfo.InvariantCulture));
            case BBaum.Speicherklasse.Real:
                return System.Text.Encoding.ASCII.GetBytes(RealText(w.AlsReal));
            default:
                return w.Bytes;
        }
    }

    /// <summary>Der Wert als Text.</summary>
    internal static Schema.Wert AlsText(in Schema.Wert w)
    {
        switch (w.Klasse)
        {
            case BBaum.Speicherklasse.Null:
            case BBaum.Speicherklasse.Text:
                return w;
            default:
                return Schema.Wert.TextUtf8(TextBytes(in w));
        }
    }

    /// <summary>Der Wert als Blob.</summary>
    internal static Schema.Wert AlsBlob(in Schema.Wert w)
    {
        switch (w.Klasse)
        {
            case BBaum.Speicherklasse.Null:
            case BBaum.Speicherklasse.Blob:
                return w;
            default:
                return Schema.Wert.Blob(TextBytes(in w));
        }
    }

    /// <summary>
    /// Der Wert als Zahl, so weit er eine ist: ein Text- oder Blobwert wird gelesen,
    /// so weit ein Zahlenanfang reicht.
    /// </summary>
    internal static Schema.Wert AlsZahl(in Schema.Wert w)
    {
        // Numbers pass through unchanged. A text or blob without a leading number becomes the
        // integer 0, not NULL.
        if (w.Klasse is BBaum.Speicherklasse.Null or BBaum.Speicherklasse.Ganzzahl or BBaum.Speicherklasse.Real)
            return w;
        return ZahlAusText(w.Bytes);
    }

    /// <summary>Der Wert als Ganzzahl nach der CAST-Regel.</summary>
    internal static long AlsGanzzahl(in Schema.Wert w)
    {
        switch (w.Klasse)
        {
            case BBaum.Speicherklasse.Null:
                return 0;
            case BBaum.Speicherklasse.Ganzzahl:
                return w.AlsGanzzahl;
            case BBaum.Speicherklasse.Real:
                return RealZuGanzzahl(w.AlsReal);
            default:
                // Text and blob take only their leading integer, so "12.9abc" gives 12 and "abc"
                // gives 0.
                return GanzzahlAusText(w.Bytes);
        }
    }

    /// <summary>Der Wert als Gleitkommazahl nach der CAST-Regel.</summary>
    internal static double AlsReal(in Schema.Wert w)
    {
        switch (w.Klasse)
        {
            case BBaum.Speicherklasse.Null:
                return 0.0;
            case BBaum.Speicherklasse.Ganzzahl:
                return w.AlsGanzzahl;
            case BBaum.Speicherklasse.Real:
                return w.AlsReal;
            default:
                return RealAusText(w.Bytes);
        }
    }

    /// <summary>
    /// Der Wert als Zahl für Plus, Minus, Mal: der Zahlenanfang eines Textes
    /// oder Blobs; eine ganzzahlige Gleitkommazahl im genau darstellbaren Bereich
    /// wird zur Ganzzahl; alles weitere bleibt, wie es ist.
    /// </summary>
    internal static Schema.Wert AlsNumerisch(in Schema.Wert w)
    {
        // Only text and blob are parsed. A real value stays real here even when it is whole.
        if (w.Klasse is not (BBaum.Speicherklasse.Text or BBaum.Speicherklasse.Blob))
            return w;
        var z = ZahlAusText(w.Bytes);
        if (z.Klasse == BBaum.Speicherklasse.Real)
        {
            var d = z.AlsReal;
            // A whole real becomes an integer only within plus or minus 2^51, where every whole
            // number is exact in a double. So "1e3" gives the integer 1000, while "1e20" stays
            // real.
            if (d == System.Math.Floor(d) && d >= -2.251799813685248e15 && d < 2.251799813685248e15)
                return Schema.Wert.Ganzzahl((long)d);
        }
        return z;
    }

    /// <summary>
    /// Die NUMERIC-Ablage: nur Text wird passend gemacht; alles andere bleibt,
    /// so wie es ist.
    /// </summary>
    internal static Schema.Wert NumerischeAffinitaet(in Schema.Wert w)
    {
        // Only text is converted. A blob keeps its bytes even if they spell a number.
        return w.Klasse != BBaum.Speicherklasse.Text ? w : Schema.Vorgabewert.Numerisch(w);
    }

    /// <summary>
    /// Die TEXT-Ablage: jeder Zahlenwert als Text, jeder andere so, wie er ist.
    /// </summary>
    internal static Schema.Wert TextAffinitaet(in Schema.Wert w)
    {
        return w.Klasse is not (BBaum.Speicherklasse.Ganzzahl or BBaum.Speicherklasse.Real)
            ? w
            : AlsText(in w);
    }

    /// <summary>
    /// Die Ablage des festgelegten Beiwerts einer Spalte: jede Art nur für ihren
    /// Speicherklassenteil, so bleibt der Blobteil unangerührt.
    /// </summary>
    internal static Schema.Wert Spaltenaffinitaet(in Schema.Wert w, Schema.Affinitaetsart art)
    {
        switch (art)
        {
            case Schema.Affinitaetsart.Text:
                return TextAffinitaet(in w);
            case Schema.Affinitaetsart.Numeric:
            case Schema.Affinitaetsart.Integer:
                // INTEGER and NUMERIC share this path. After the numeric conversion, a real that
                // AlsGanzzahlWennGenau accepts is stored as an integer.
                var gepasst = NumerischeAffinitaet(in w);
                return gepasst.Klasse == BBaum.Speicherklasse.Real
                    && Schema.Vorgabewert.AlsGanzzahlWennGenau(gepasst.AlsReal) is { } g
                        ? Schema.Wert.Ganzzahl(g)
                        : gepasst;
            case Schema.Affinitaetsart.Real:
                var n = NumerischeAffinitaet(in w);
                // REAL affinity stores an integer as a real, so 5 becomes 5.0.
                return n.Klasse == BBaum.Speicherklasse.Ganzzahl
                    ? Schema.Wert.Real(n.AlsGanzzahl)
                    : n;
            // BLOB affinity and any other kind leave the value untouched.
            default:
                return w;
        }
    }

    /// <summary>Die Umwandlung nach einer Affinitätsart, wie CAST sie verlangt.</summary>
    internal static Schema.Wert Cast(in Schema.Wert w, Schema.Affinitaetsart art)
    {
        // NULL stays NULL under every CAST target.
        if (w.IstNull)
            return w;
        switch (art)
        {
            case Schema.Affinitaetsart.Text:
                return AlsText(in w);
            case Schema.Affinitaetsart.Blob:
                return AlsBlob(in w);
            case Schema.Affinitaetsart.Integer:
                return Schema.Wert.Ganzzahl(AlsGanzzahl(in w));
            case Schema.Affinitaetsart.Real:
                return Schema.Wert.Real(AlsReal(in w));
            default:
                // NUMERIC, and any kind not named above, follows the arithmetic rule, so '3.0'
                // gives the integer 3.
                return AlsNumerisch(in w);
        }
    }

    /// <summary>Die gleitkommazahl in die Ganzzahl nach der CAST-Regel: die Einschränkung, Überlauf ergibt das nahe Ende.</summary>
    internal static long RealZuGanzzahl(double d)
    {
        // NaN gives 0. At or beyond plus or minus 2^63 (9.223372036854776e18, the first double
        // above long.MaxValue) the result saturates. Everything else truncates toward zero, so
        // -2.7 gives -2.
        if (double.IsNaN(d))
            return 0;
        if (d >= 9.223372036854776e18)
            return long.MaxValue;
        if (d <= -9.223372036854776e18)
            return long.MinValue;
        return (long)d;
    }
    #endregion

    /// <summary>Ob das Byte einer der ASCII-Leerräume ist, die die Zahlenumwandlung überliest.</summary>
    internal static bool IstLeer(byte b) => b == 0x20 || (b >= 9 && b <= 13);

    #region Textumwandlungen
    /// <summary>
    /// Der ganzzahlige Anfang des Textes nach der CAST-Regel: Vorzeichen und Ziffern,
    /// ein Überlauf ergibt das nahe Ende.
    /// </summary>
    internal static long GanzzahlAusText(ReadOnlySpan<byte> s)
    {
        var i = 0;
        while (i < s.Length && IstLeer(s[i]))
            i++;
        var negativ = false;
        if (i < s.Length && (s[i] == (byte)'+' || s[i] == (byte)'-'))
        {
            negativ = s[i] == (byte)'-';
            i++;
        }
        // The magnitude may reach 2^63 so that "-9223372036854775808" still gives long.MinValue.
        // On the positive side that magnitude clamps to long.MaxValue.
        ulong betrag = 0;
        var ueberlauf = false;
        while (i < s.Length && s[i] is >= (byte)'0' and <= (byte)'9')
        {
            if (!ueberlauf)
            {
                var neu = betrag * 10 + (ulong)(s[i] - (byte)'0');
                // Neither test lets the magnitude pass 2^63. Above 922337203685477580 even a 0
                // digit overflows; at exactly that value only digits up to 8 still fit. The ulong
                // has room for the product, so the check itself cannot wrap.
                if (betrag > 922337203685477580UL || neu > 9223372036854775808UL)
                    ueberlauf = true;
                else
                    betrag = neu;
            }
            // Digits after an overflow are still consumed but no longer change the magnitude.
            i++;
        }
        // Overflow saturates by sign: "99999999999999999999" gives long.MaxValue and its negative
        // gives long.MinValue.
        if (ueberlauf)
            return negativ ? long.MinValue : long.MaxValue;
        if (negativ)
            return betrag == 9223372036854775808UL ? long.MinValue : -(long)betrag;
        return betrag < 9223372036854775808UL ? (long)betrag : long.MaxValue;
    }

    /// <summary>Der Zahlenanfang des Textes als Gleitkommazahl, ohne Ziffern 0.</summary>
    internal static double RealAusText(ReadOnlySpan<byte> s)
    {
        var z = Lies(s);
        // Text without a single digit, such as "" or "-.", yields 0.0.
        return z.Ziffern ? z.AlsDouble() : 0.0;
    }

    /// <summary>
    /// Der Zahlenanfang des Textes: eine Ganzzahl, wenn er ganz ist und passt,
    /// sonst eine Gleitkommazahl; ohne Ziffern die Ganzzahl 0.
    /// </summary>
    internal static Schema.Wert ZahlAusText(ReadOnlySpan<byte> s)
    {
        var z = Lies(s);
        if (!z.Ziffern)
            return Schema.Wert.Ganzzahl(0);
        // Only text without a point or exponent can become an integer. "9223372036854775808" does
        // not fit and becomes a real, while "-9223372036854775808" gives long.MinValue.
        if (!z.IstReal && z.GanzzahlPasst(out var g))
            return Schema.Wert.Ganzzahl(g);
        return Schema.Wert.Real(z.AlsDouble());
    }

    /// <summary>Die Textform einer Gleitkommazahl mit 15 gültigen Stellen.</summary>
    internal static string RealText(double d) => RealText(d, 15);

    /// <summary>
    /// Die Textform einer Gleitkommazahl, die beim Zurücklesen denselben Wert ergibt:
    /// 15 Stellen, wenn sie reichen, sonst 21 in Exponentenschreibweise.
    /// </summary>
    internal static string RealQuote(double d)
    {
        // Infinity is written as a literal too large for a double, so reading it back gives
        // infinity again; "Inf" would not read back as a number.
        if (double.IsInfinity(d))
            return d > 0.0 ? "9.0e+999" : "-9.0e+999";
        var kurz = RealText(d, 15);
        // The 15-digit form is kept only if it reads back to exactly the same double. Otherwise 21
        // significant digits are written in exponent form.
        if (RealAusText(Encoding.ASCII.GetBytes(kurz)) == d)
            return kurz;
        var ziffern = Zerlege(Math.Abs(d), 21, 26, out var komma);
        var text = new StringBuilder(32);
        if (d < 0.0)
            text.Append('-');
        text.Append(ziffern[0]).Append('.').Append(ziffern.Length > 1 ? ziffern.Substring(1) : "0");
        var exponent = komma - 1;
        text.Append('e').Append(exponent < 0 ? '-' : '+').Append(Math.Abs(exponent).ToString("00", CultureInfo.InvariantCulture));
        return text.ToString();
    }

    /// <summary>
    /// Die Multiplikation der doppelt genauen Zahl (x0 + x1) mit (y + yy) nach Dekker,
    /// das Ergebnis wieder als Hoch- und Tiefteil.
    /// </summary>
    private static void Dekker(ref double x0, ref double x1, double y, double yy)
    {
        // The mask clears the low 26 mantissa bits. This splits each factor into a high part and a
        // remainder, so the rounding error of the product can be recovered in fehler.
        var xHoch = BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(x0) & -67108864L);
        var xTief = x0 - xHoch;
        var yHoch = BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(y) & -67108864L);
        var yTief = y - yHoch;
        var produkt = xHoch * yHoch;
        var mitte = xHoch * yTief + xTief * yHoch;
        var summe = produkt + mitte;
        var fehler = produkt - summe + mitte + xTief * yTief;
        // The low parts of both operands enter only here, in plain precision, since they are small
        // against x0 times y.
        fehler = x0 * yy + x1 * y + fehler;
        x0 = summe + fehler;
        // x1 takes whatever x0 could not hold of summe plus fehler, so x1 stays far smaller than
        // x0.
        x1 = summe - x0;
        x1 += fehler;
    }

    /// <summary>
    /// Die Dezimalziffern einer positiven Gleitkommazahl, gerundet auf
    /// <paramref name="runden"/> Stellen (bei 0 oder weniger: Nachkommastellen),
    /// höchstens <paramref name="hoechst"/>, ohne anhängende Nullen;
    /// <paramref name="komma"/> ist die Stelle des Dezimalpunkts.
    /// </summary>
    internal static string Zerlege(double r, int runden, int hoechst, out int komma)
    {
        // The value is scaled by powers of ten into the range of 19-digit integers, and exponent
        // counts the steps. Each Dekker step passes the constant's rounding error as its second
        // part. Example: 123.0 becomes 1.23e18 with exponent -16, giving the digits 123 and komma
        // 3.
        var exponent = 0;
        var hoch = r;
        var tief = 0.0;
        if (hoch > 9.223372036854775e18)
        {
            while (hoch > 9.223372036854774e118)
            {
                exponent += 100;
                Dekker(ref hoch, ref tief, 1e-100, -1.9991899802602883e-117);
            }
            while (hoch > 9.223372036854774e28)
            {
                exponent += 10;
                Dekker(ref hoch, ref tief, 1e-10, -3.643219731549774e-27);
            }
            while (hoch > 9.223372036854775e18)
            {
                exponent++;
                Dekker(ref hoch, ref tief, 0.1, -5.551115123125783e-18);
            }
        }
        else
        {
            // For r equal to 0 these loops never end, so r must be above zero.
            while (hoch < 9.223372036854775e-83)
            {
                exponent -= 100;
                Dekker(ref hoch, ref tief, 1e100, -1.5902891109759918e83);
            }
            while (hoch < 9.223372036854775e7)
            {
                exponent -= 10;
                Dekker(ref hoch, ref tief, 1e10, 0.0);
            }
            while (hoch < 9.223372036854775e17)
            {
                exponent--;
                Dekker(ref hoch, ref tief, 10.0, 0.0);
            }
        }
        // The remainder in tief is folded into the integer mantissa, so the digits go beyond one
        // double's precision.
        var mantisse = tief < 0.0 ? (ulong)hoch - (ulong)(-tief) : (ulong)hoch + (ulong)tief;
        var ziffern = new List<char>(mantisse.ToString(CultureInfo.InvariantCulture));
        var anzahl = ziffern.Count;
        komma = anzahl + exponent;
        if (runden <= 0)
        {
            // A non-positive runden counts places after the point, and komma minus runden turns it
            // into significant digits. For 3.14159 with runden -2, komma is 1, giving 3 digits,
            // that is 3.14.
            runden = komma - runden;
            // If no digit is kept but the first one is 5 or more, a leading 0 lets the rounding
            // carry into it. So 0.6 with no places gives "1" with komma 1.
            if (runden == 0 && ziffern[0] >= '5')
            {
                runden = 1;
                ziffern.Insert(0, '0');
                anzahl++;
                komma++;
            }
        }
        // Digits are cut only when there are more than requested or more than hoechst; hoechst
        // then also caps the requested count.
        if (runden > 0 && (runden < anzahl || anzahl > hoechst))
        {
            if (runden > hoechst)
                runden = hoechst;
            // Rounding is half up, decided by the first dropped digit alone.
            var aufrunden = runden < ziffern.Count && ziffern[runden] >= '5';
            anzahl = runden;
            if (aufrunden)
            {
                // The carry runs leftward. Past the first digit a new leading 1 is inserted and
                // the point moves right, so 9.99 at 2 digits gives "1" with komma 2, which is 10.
                for (var i = runden - 1; ; i--)
                {
                    ziffern[i]++;
                    if (ziffern[i] <= '9')
                        break;
                    ziffern[i] = '0';
                    if (i == 0)
                    {
                        ziffern.Insert(0, '1');
                        anzahl++;
                        komma++;
                        break;
                    }
                }
            }
        }
        // Trailing zeros are dropped, but one digit always remains, which RealText reads as the
        // first digit.
        while (anzahl > 1 && ziffern[anzahl - 1] == '0')
            anzahl--;
        var ergebnis = new char[anzahl];
        ziffern.CopyTo(0, ergebnis, 0, anzahl);
        return new string(ergebnis);
    }

    /// <summary>
    /// Die Gleitkommazahl aus Mantisse und Zehnerpotenz, doppelt genau gerechnet
    /// und erst am Ende gerundet; ein ungültiges Ergebnis wird unendlich.
    /// </summary>
    private static double Zusammensetzen(ulong s, int e)
    {
        // Positive exponents move into the integer while s times 10 still fits a ulong, since
        // integer multiplication is exact. 1844674407370954955 times 10 is still below
        // ulong.MaxValue.
        while (e > 0 && s < 1844674407370954956UL)
        {
            s *= 10;
            e--;
        }
        // Trailing zeros cancel negative exponents exactly: 1500 with e -2 becomes 15 with e 0,
        // needing no inexact step.
        while (e < 0 && s % 10 == 0)
        {
            s /= 10;
            e++;
        }
        // hoch is s rounded to a double and tief the exact difference, so together they equal s
        // before any scaling.
        double hoch = s;
        var gerundet = (ulong)hoch;
        var tief = s >= gerundet ? (double)(s - gerundet) : -(double)(gerundet - s);
        if (e > 0)
        {
            // Large steps first keep the number of inexact multiplications small.
            while (e >= 100)
            {
                e -= 100;
                Dekker(ref hoch, ref tief, 1e100, -1.5902891109759918e83);
            }
            while (e >= 10)
            {
                e -= 10;
                Dekker(ref hoch, ref tief, 1e10, 0.0);
            }
            while (e >= 1)
            {
                e--;
                Dekker(ref hoch, ref tief, 10.0, 0.0);
            }
        }
        else
        {
            while (e <= -100)
            {
                e += 100;
                Dekker(ref hoch, ref tief, 1e-100, -1.9991899802602883e-117);
            }
            while (e <= -10)
            {
                e += 10;
                Dekker(ref hoch, ref tief, 1e-10, -3.643219731549774e-27);
            }
            while (e <= -1)
            {
                e++;
                Dekker(ref hoch, ref tief, 0.1, -5.551115123125783e-18);
            }
        }
        var d = hoch + tief;
        // Infinite parts during scaling can produce NaN. It is reported as positive infinity, and
        // AlsDouble applies the sign.
        return double.IsNaN(d) ? double.PositiveInfinity : d;
    }

    /// <summary>
    /// Die Textform einer Gleitkommazahl mit der gegebenen Stellenzahl: Punktschreibweise
    /// für mittlere Größen, sonst Exponentenschreibweise; Unendlich als Inf.
    /// </summary>
    private static string RealText(double d, int stellen)
    {
        if (double.IsPositiveInfinity(d))
            return "Inf";
        if (double.IsNegativeInfinity(d))
            return "-Inf";
        // Both 0.0 and -0.0 are written "0.0", without sign. This also keeps zero away from
        // Zerlege.
        if (d == 0.0)
            return "0.0";
        var ziffern = Zerlege(Math.Abs(d), stellen, 26, out var komma).AsSpan();
        var exponent = komma - 1;
        var n = ziffern.Length;
        var text = new StringBuilder(32);
        if (d < 0.0)
            text.Append('-');
        // Exponent form is used below 1e-4 and from 10^stellen on. So 1e15 gives "1.0e+15" and
        // 0.00001 gives "1.0e-05", while 0.0001 stays "0.0001".
        if (exponent < -4 || exponent >= stellen)
        {
            text.Append(ziffern[0]).Append('.');
            if (n > 1)
                text.Append(ziffern.Slice(1, n - 1));
            else
                text.Append('0');
            text.Append('e').Append(exponent < 0 ? '-' : '+')
                .Append(Math.Abs(exponent).ToString("00", CultureInfo.InvariantCulture));
        }
        else if (exponent >= 0)
        {
            // Missing integer digits are padded with zeros: digits "12" with exponent 3 give
            // "1200.0".
            for (var i = 0; i <= exponent; i++)
                text.Append(i < n ? ziffern[i] : '0');
            text.Append('.');
            if (n > exponent + 1)
                text.Append(ziffern.Slice(exponent + 1, n - exponent - 1));
            else
                text.Append('0');
        }
        else
        {
            // Below 1, -exponent-1 zeros follow the point: 0.00123 has exponent -3 and gives
            // "0.00123".
            text.Append("0.");
            text.Append('0', -exponent - 1);
            text.Append(ziffern);
        }
        return text.ToString();
    }

    /// <summary>
    /// Der Zahlenanfang des Textes: die Vorzeichen, Ziffern, Punkt und das E-Teil,
    /// beim ersten anderen Byte endet das Lesen; die Mantisse wird bis auf den
    /// letzten Genauigkeitsschritt gesammelt, der Rest als Exponent gezählt.
    /// </summary>
    private static Zahlanfang Lies(System.ReadOnlySpan<byte> s)
    {
        var z = default(Zahlanfang);
        var i = 0;
        while (i < s.Length && IstLeer(s[i]))
            i++;
        if (i < s.Length && (s[i] == (byte)'+' || s[i] == (byte)'-'))
        {
            z.Negativ = s[i] == (byte)'-';
            i++;
        }
        // Integer digits beyond the mantissa limit raise the exponent instead, keeping the
        // magnitude. Ganz keeps the exact integer part alongside.
        while (i < s.Length && s[i] is >= (byte)'0' and <= (byte)'9')
        {
            z.Ziffern = true;
            z.Ganz = z.Ganz.Anhaengen(s[i]);
            // The limit keeps Mantisse times 10 plus 9 below long.MaxValue: 922337203685477578
            // times 10 plus 9 is 9223372036854775789.
            if (z.Mantisse < Mantissengrenze)
                z.Mantisse = z.Mantisse * 10 + (ulong)(s[i] - (byte)'0');
            else
                z.Exponent++;
            i++;
        }
        if (i < s.Length && s[i] == (byte)'.')
        {
            i++;
            while (i < s.Length && s[i] is >= (byte)'0' and <= (byte)'9')
            {
                z.Ziffern = true;
                z.IstReal = true;
                // Fraction digits beyond the limit are dropped; they lie below the mantissa's last
                // collected place.
                if (z.Mantisse < Mantissengrenze)
                {
                    z.Mantisse = z.Mantisse * 10 + (ulong)(s[i] - (byte)'0');
                    z.Exponent--;
                }
                i++;
            }
            // A point after some digit makes the number real, so "5." is real. A lone "." leaves
            // no digits at all.
            if (z.Ziffern)
                z.IstReal = true;
        }
        // An exponent counts only after a digit and needs a digit of its own. So "1e" and "1e+"
        // read as the integer 1.
        if (z.Ziffern && i < s.Length && (s[i] == (byte)'E' || s[i] == (byte)'e'))
        {
            var j = i + 1;
            var negativ = false;
            if (j < s.Length && (s[j] == (byte)'+' || s[j] == (byte)'-'))
            {
                negativ = s[j] == (byte)'-';
                j++;
            }
            if (j < s.Length && s[j] is >= (byte)'0' and <= (byte)'9')
            {
                z.IstReal = true;
                var expo = 0;
                while (j < s.Length && s[j] is >= (byte)'0' and <= (byte)'9')
                {
                    // Further exponent digits are ignored, keeping the int from overflowing;
                    // AlsDouble later clamps the total to plus or minus 5000.
                    if (expo < 100000)
                        expo = expo * 10 + (s[j] - (byte)'0');
                    j++;
                }
                z.Exponent += negativ ? -expo : expo;
            }
        }
        return z;
    }

    /// <summary>Die Bytes als UTF-8-Text.</summary>
    internal static string Dekodiere(ReadOnlySpan<byte> bytes) => Utf8.GetString(bytes);

    /// <summary>
    /// Der Zahlenanfang: das Vorzeichen, die Ziffernfolge, das Vorkommazeichen
    /// als Änderung der Zehnerpotenz, der Ganzanteil genau.
    /// </summary>
    private struct Zahlanfang
    {
        public bool Negativ { get; set; }
        public bool Ziffern { get; set; }
        /// <summary>Ob der Zahlenteil einen Punkt oder einen E-Teil hat.</summary>
        public bool IstReal { get; set; }
        /// <summary>Die bis auf den letzten Genauigkeitsschritt gesammelte Mantisse.</summary>
        public ulong Mantisse { get; set; }
        /// <summary>Die dezimale Änderung der Zehnerpotenz: überzählige Ganzstellen minus gesammelte Kommastellen plus E-Teil.</summary>
        public int Exponent { get; set; }
        /// <summary>Der Ganzanteil genau, zur Passung, Überlauf löst die Gleitkommazahl aus.</summary>
        public Ganzteil Ganz { get; set; }

        /// <summary>Ob der Ganzanteil als Ganzzahl passt, des Vorzeichens.</summary>
        public readonly bool GanzzahlPasst(out long g)
        {
            // A negative integer part may be 2^63, the magnitude of long.MinValue; a positive one
            // only up to long.MaxValue.
            g = 0;
            if (Ganz.Ueberlauf)
                return false;
            if (Negativ)
            {
                if (Ganz.Wert > 9223372036854775808UL)
                    return false;
                g = Ganz.Wert == 9223372036854775808UL ? long.MinValue : -(long)Ganz.Wert;
                return true;
            }
            if (Ganz.Wert > 9223372036854775807UL)
                return false;
            g = (long)Ganz.Wert;
            return true;
        }

        /// <summary>
        /// Die Gleitkommazahl: die Mantisse mit ihrer Zehnerpotenz gerundet
        /// zusammengesetzt, des Vorzeichens.
        /// </summary>
        public readonly double AlsDouble()
        {
            // The clamp bounds the scaling loops. With at most 19 mantissa digits, exponents
            // beyond plus or minus 5000 give infinity or 0 anyway.
            var d = Mantisse == 0 ? 0.0 : Zusammensetzen(Mantisse, System.Math.Clamp(Exponent, -5000, 5000));
            return Negativ ? -d : d;
        }
    }

    /// <summary>Der Ganzanteil, der einen Überlauf vermerkt.</summary>
    private struct Ganzteil
    {
        public ulong Wert { get; set; }
        public bool Ueberlauf { get; set; }

        public readonly Ganzteil Anhaengen(byte ziffer)
        {
            if (Ueberlauf)
                return this;
            var z = (ulong)(ziffer - (byte)'0');
            // The check keeps Wert times 10 plus z within a ulong. Once set, the overflow mark
            // stays for every further digit.
            return Wert > (ulong.MaxValue - z) / 10
                ? new Ganzteil { Ueberlauf = true }
                : new Ganzteil { Wert = Wert * 10 + z };
        }
    }
    #endregion
}
