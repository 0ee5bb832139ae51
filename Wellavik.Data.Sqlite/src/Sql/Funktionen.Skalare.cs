using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Die Körper der skalaren Funktionen, die im statischen Konstruktor eingetragen werden.</summary>
internal static partial class Funktionen
{
    /// <summary><c>hex(X)</c>: die Bytes des Textes oder BLOBs in grossen Hexziffern; NULL gibt den leeren Text.</summary>
    private static Wert Hex(ReadOnlySpan<Wert> a, Kollation _)
        => Wert.Text(Convert.ToHexString(Umwandlung.TextBytes(a[0])));

    /// <summary>
    /// <c>iif(B1, W1, B2, W2, …, [Sonst])</c>: der Wert zur ersten wahren Bedingung, sonst der letzte
    /// ungerade Wert oder NULL.
    /// </summary>
    private static Wert Wenn(ReadOnlySpan<Wert> a, Kollation _)
    {
        int i = 0;
        for (; i + 1 < a.Length; i += 2)
        {
            if (Ausdruck.Wahrheit(a[i]) == true)
            {
                return a[i + 1];
            }
        }

        return i < a.Length ? a[i] : Wert.Null;
    }

    /// <summary>
    /// <c>instr(X, Y)</c>: die Stelle (ab 1) des ersten Vorkommens von Y in X, in Zeichen; bei zwei
    /// BLOBs in Bytes. 0, wenn Y nicht vorkommt; NULL, wenn eines NULL ist.
    /// </summary>
    private static Wert Instr(ReadOnlySpan<Wert> a, Kollation _)
    {
        if (a[0].IstNull || a[1].IstNull)
        {
            return Wert.Null;
        }

        byte[] heu = Umwandlung.TextBytes(a[0]);
        byte[] nadel = Umwandlung.TextBytes(a[1]);
        int stelle = heu.AsSpan().IndexOf(nadel);
        if (stelle < 0)
        {
            return Wert.Ganzzahl(0);
        }

        if (a[0].Klasse == Speicherklasse.Blob && a[1].Klasse == Speicherklasse.Blob)
        {
            return Wert.Ganzzahl(stelle + 1);
        }

        // Die Bytes vor dem Fund werden als Zeichen gezählt.
        int zeichen = 0;
        int i = 0;
        while (i < stelle)
        {
            Muster.UeberspringeZeichen(heu, ref i);
            zeichen++;
        }

        return Wert.Ganzzahl(zeichen + 1);
    }

    /// <summary>
    /// <c>min(X, Y, …)</c> und <c>max(X, Y, …)</c> als skalare Funktion: NULL, sobald ein Argument
    /// NULL ist, sonst das kleinste oder grösste nach der Kollation; bei Gleichstand das erste.
    /// </summary>
    private static Wert MinMax(ReadOnlySpan<Wert> a, Kollation k, bool groesste)
    {
        int beste = 0;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i].IstNull)
            {
                return Wert.Null;
            }

            int v = Vergleich.Vergleiche(a[i], a[beste], k);
            if (groesste ? v > 0 : v < 0)
            {
                beste = i;
            }
        }

        return a[beste];
    }

    /// <summary><c>zeroblob(N)</c>: ein BLOB aus N Nullbytes; ein negatives N gibt den leeren BLOB.</summary>
    private static Wert Nullblob(ReadOnlySpan<Wert> a, Kollation _)
    {
        long n = Umwandlung.AlsGanzzahl(a[0]);
        if (n > Umwandlung.HoechstLaenge)
        {
            throw new SqliteException("Der Text oder BLOB ist zu gross.", Sqlitecode.Toobig);
        }

        return Wert.Blob(new byte[Math.Max(0, n)]);
    }

    /// <summary><c>nullif(X, Y)</c>: NULL, wenn X und Y nach der Kollation gleich sind, sonst X.</summary>
    private static Wert Nullif(ReadOnlySpan<Wert> a, Kollation k)
        => Vergleich.Vergleiche(a[0], a[1], k) == 0 ? Wert.Null : a[0];

    /// <summary><c>octet_length(X)</c>: die Zahl der Bytes der Textform oder des BLOBs.</summary>
    private static Wert OctetLength(ReadOnlySpan<Wert> a)
        => a[0].IstNull ? Wert.Null : Wert.Ganzzahl(Umwandlung.TextBytes(a[0]).Length);

    /// <summary>
    /// <c>replace(X, Y, Z)</c>: jedes Vorkommen von Y in X durch Z ersetzt; ein leeres Y lässt X,
    /// wie es ist. NULL, wenn eines der Argumente NULL ist.
    /// </summary>
    private static Wert Ersetze(ReadOnlySpan<Wert> a, Kollation _)
    {
        if (a[0].IstNull || a[1].IstNull)
        {
            return Wert.Null;
        }

        byte[] text = Umwandlung.TextBytes(a[0]);
        byte[] alt = Umwandlung.TextBytes(a[1]);
        if (alt.Length == 0)
        {
            return a[0];
        }

        if (a[2].IstNull)
        {
            return Wert.Null;
        }

        byte[] neu = Umwandlung.TextBytes(a[2]);
        List<byte> erg = new(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (i + alt.Length <= text.Length && text.AsSpan(i, alt.Length).SequenceEqual(alt))
            {
                erg.AddRange(neu);
                i += alt.Length;
            }
            else
            {
                erg.Add(text[i++]);
            }
        }

        if (erg.Count > Umwandlung.HoechstLaenge)
        {
            throw new SqliteException("Der Text oder BLOB ist zu gross.", Sqlitecode.Toobig);
        }

        return Wert.TextUtf8(erg.ToArray());
    }

    /// <summary>
    /// <c>round(X, N)</c>: X auf N Nachkommastellen gerundet (0 bis 30, Vorgabe 0), immer als
    /// Gleitkommazahl; die Hälfte wird vom Nullpunkt weg gerundet.
    /// </summary>
    private static Wert Runde(ReadOnlySpan<Wert> a, Kollation _)
    {
        long n = 0;
        if (a.Length == 2)
        {
            if (a[1].IstNull)
            {
                return Wert.Null;
            }

            n = Math.Clamp(Umwandlung.AlsGanzzahl(a[1]), 0, 30);
        }

        if (a[0].IstNull)
        {
            return Wert.Null;
        }

        double r = Umwandlung.AlsReal(a[0]);
        // Beyond 2^52 a double has no fractional digits left to round.
        if (r is < -4503599627370496.0 or > 4503599627370496.0)
        {
            return Wert.Real(r);
        }

        if (n == 0)
        {
            return Wert.Real((long)(r + (r < 0 ? -0.5 : 0.5)));
        }

        if (r == 0.0)
        {
            return Wert.Real(r);
        }

        string ziffern = Umwandlung.Zerlege(Math.Abs(r), -(int)n, 26, out int komma);
        double betrag = double.Parse("0." + ziffern + "e" + komma.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return Wert.Real(r < 0 ? -betrag : betrag);
    }

    /// <summary>
    /// <c>substr(X, Y, Z)</c>: Z Zeichen (bei einem BLOB Bytes) ab der Stelle Y (ab 1); ein
    /// negatives Y zählt vom Ende, ein negatives Z nimmt die Zeichen vor Y.
    /// </summary>
    private static Wert Teil(ReadOnlySpan<Wert> a, Kollation _)
    {
        if (a[0].IstNull || a[1].IstNull || (a.Length == 3 && a[2].IstNull))
        {
            return Wert.Null;
        }

        bool blob = a[0].Klasse == Speicherklasse.Blob;
        byte[] bytes = Umwandlung.TextBytes(a[0]);
        // Die Anfänge der Zeichen; bei einem BLOB ist jedes Byte eines.
        List<int> anfang = new(bytes.Length + 1);
        int i = 0;
        while (i < bytes.Length)
        {
            anfang.Add(i);
            if (blob)
            {
                i++;
            }
            else
            {
                Muster.UeberspringeZeichen(bytes, ref i);
            }
        }

        anfang.Add(bytes.Length);
        long laenge = anfang.Count - 1;
        long p1 = Umwandlung.AlsGanzzahl(a[1]);
        long p2 = long.MaxValue / 4;
        bool negativ = false;
        if (a.Length == 3)
        {
            p2 = Umwandlung.AlsGanzzahl(a[2]);
            if (p2 < 0)
            {
                p2 = p2 == long.MinValue ? long.MaxValue / 4 : -p2;
                negativ = true;
            }
        }

        if (p1 < 0)
        {
            p1 += laenge;
            if (p1 < 0)
            {
                p2 += p1;
                if (p2 < 0)
                {
                    p2 = 0;
                }

                p1 = 0;
            }
        }
        else if (p1 > 0)
        {
            p1--;
        }
        else if (p2 > 0)
        {
            p2--;
        }

        if (negativ)
        {
            p1 -= p2;
            if (p1 < 0)
            {
                p2 += p1;
                p1 = 0;
            }
        }

        long von = Math.Min(p1, laenge);
        long bis = Math.Min(laenge, von + Math.Max(0, p2));
        byte[] teil = bytes[anfang[(int)von]..anfang[(int)bis]];
        return blob ? Wert.Blob(teil) : Wert.TextUtf8(teil);
    }

    /// <summary>
    /// <c>trim(X, Y)</c>, <c>ltrim</c>, <c>rtrim</c>: die Zeichen aus Y (Vorgabe das Leerzeichen) an
    /// den gewählten Enden von X entfernt; NULL, wenn X oder Y NULL ist.
    /// </summary>
    private static Wert Trim(ReadOnlySpan<Wert> a, bool links, bool rechts)
    {
        if (a[0].IstNull || (a.Length == 2 && a[1].IstNull))
        {
            return Wert.Null;
        }

        byte[] text = Umwandlung.TextBytes(a[0]);
        byte[] menge = a.Length == 2 ? Umwandlung.TextBytes(a[1]) : [(byte)' '];
        List<int> anfang = new(text.Length + 1);
        int i = 0;
        while (i < text.Length)
        {
            anfang.Add(i);
            Muster.UeberspringeZeichen(text, ref i);
        }

        anfang.Add(text.Length);
        int von = 0;
        int bis = anfang.Count - 1;
        while (links && von < bis && Enthaelt(menge, Zeichen(text, anfang[von])))
        {
            von++;
        }

        while (rechts && bis > von && Enthaelt(menge, Zeichen(text, anfang[bis - 1])))
        {
            bis--;
        }

        return Wert.TextUtf8(text[anfang[von]..anfang[bis]]);

        static uint Zeichen(byte[] s, int stelle) => Muster.LiesZeichen(s, ref stelle);
    }

    /// <summary><c>typeof(X)</c>: der Name der Speicherklasse.</summary>
    private static Wert TypeOf(ReadOnlySpan<Wert> a) => Wert.Text(Typname(a[0].Klasse));

    /// <summary>
    /// <c>unhex(X, Y)</c>: der BLOB zu den Hexziffern in X; Zeichen aus Y dürfen zwischen den
    /// Ziffernpaaren stehen. NULL bei einem anderen Zeichen, einer halben Ziffer oder einem NULL.
    /// </summary>
    private static Wert Unhex(ReadOnlySpan<Wert> a, Kollation _)
    {
        if (a[0].IstNull || (a.Length == 2 && a[1].IstNull))
        {
            return Wert.Null;
        }

        byte[] text = Umwandlung.TextBytes(a[0]);
        byte[] erlaubt = a.Length == 2 ? Umwandlung.TextBytes(a[1]) : [];
        List<byte> erg = new(text.Length / 2);
        int i = 0;
        while (i < text.Length)
        {
            if (Uri.IsHexDigit((char)text[i]))
            {
                if (i + 1 >= text.Length || !Uri.IsHexDigit((char)text[i + 1]))
                {
                    return Wert.Null;
                }

                erg.Add((byte)((HexWert(text[i]) << 4) | HexWert(text[i + 1])));
                i += 2;
                continue;
            }

            int stelle = i;
            uint zeichen = Muster.LiesZeichen(text, ref stelle);
            if (!Enthaelt(erlaubt, zeichen))
            {
                return Wert.Null;
            }

            i = stelle;
        }

        return Wert.Blob(erg.ToArray());
    }

    /// <summary><c>unicode(X)</c>: der Codepunkt des ersten Zeichens; NULL bei NULL oder leerem Text.</summary>
    private static Wert Unicode(ReadOnlySpan<Wert> a, Kollation _)
    {
        if (a[0].IstNull)
        {
            return Wert.Null;
        }

        byte[] text = Umwandlung.TextBytes(a[0]);
        if (text.Length == 0)
        {
            return Wert.Null;
        }

        int i = 0;
        return Wert.Ganzzahl(Muster.LiesZeichen(text, ref i));
    }
}
