using System;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>
/// Die Kollation, der Wertvergleich nach der Speicherklasse-Rang-Ordnung
/// und die Wahl der Vergleichsaffinität.
/// </summary>
internal static class Vergleich
{
    /// <summary>Die Kollation nach ihrem Namen.</summary>
    internal static Kollation Kollation(string name, int stelle = -1)
    {
        if (Sql.Namen.Gleich(name, "BINARY"))
            return Sql.Kollation.Binary;
        if (Sql.Namen.Gleich(name, "NOCASE"))
            return Sql.Kollation.Nocase;
        if (Sql.Namen.Gleich(name, "RTRIM"))
            return Sql.Kollation.Rtrim;
        // Any other name raises an error with code 1 at the given position.
        throw new SqliteException("Unbekannte Kollation: " + name + ".", Sqlitecode.Error, stelle: stelle);
    }

    #region Vergleich
    /// <summary>Der Vergleich zweier Werte nach der Ordnungsregel.</summary>
    internal static int Vergleiche(in Schema.Wert a, in Schema.Wert b, Kollation kollation)
    {
        // Values of different groups order by group alone: NULL, then numbers, then text, then
        // blob. Two NULLs are equal.
        var ra = Rang(a.Klasse);
        var rb = Rang(b.Klasse);
        if (ra != rb)
            return ra.CompareTo(rb) < 0 ? -1 : 1;
        switch (ra)
        {
            case 0:
                return 0;
            case 1:
                return Numerisch(in a, in b);
            case 2:
                return Text(a.AlsUtf8, b.AlsUtf8, kollation);
            default:
                return Bytes(a.AlsBlob, b.AlsBlob);
        }
    }

    /// <summary>Der numerische Vergleich zweier Zahlenwerte, genau zwischen Ganzzahl und gleitkommazahl.</summary>
    internal static int Numerisch(in Schema.Wert a, in Schema.Wert b)
    {
        if (a.Klasse == BBaum.Speicherklasse.Ganzzahl && b.Klasse == BBaum.Speicherklasse.Ganzzahl)
            return a.AlsGanzzahl.CompareTo(b.AlsGanzzahl);
        if (a.Klasse == BBaum.Speicherklasse.Real && b.Klasse == BBaum.Speicherklasse.Real)
        {
            var ra = a.AlsReal;
            var rb = b.AlsReal;
            // When neither < nor > holds, as with NaN, two reals count as equal.
            return ra < rb ? -1 : (ra > rb ? 1 : 0);
        }
        // The mixed case always passes the integer first, so the sign flips when the real is on
        // the left.
        return a.Klasse == BBaum.Speicherklasse.Ganzzahl
            ? GanzReal(a.AlsGanzzahl, b.AlsReal)
            : -GanzReal(b.AlsGanzzahl, a.AlsReal);
    }

    /// <summary>Der Vergleich einer Ganzzahl mit einer Gleitkommazahl, ohne Rundung.</summary>
    private static int GanzReal(long i, double r)
    {
        // Reals outside the long range are decided by sign. Inside it, the whole part converts to
        // long exactly, so the integer is never rounded to a double; 9007199254740993 is greater
        // than 9007199254740992.0.
        if (r < -9.223372036854776e18)
            return 1;
        if (r >= 9.223372036854776e18)
            return -1;
        var ganzzahlig = System.Math.Truncate(r);
        var gr = (long)ganzzahlig;
        if (i != gr)
            return i < gr ? -1 : 1;
        // With equal whole parts the sign of the fraction decides, so 3 < 3.5 and -3 > -3.5.
        var rest = r - ganzzahlig;
        return rest > 0.0 ? -1 : (rest < 0.0 ? 1 : 0);
    }

    /// <summary>Der Textvergleich nach der Kollation.</summary>
    internal static int Text(System.ReadOnlySpan<byte> a, System.ReadOnlySpan<byte> b, Kollation kollation)
    {
        switch (kollation)
        {
            case Sql.Kollation.Nocase:
            {
                var n = System.Math.Min(a.Length, b.Length);
                for (var i = 0; i < n; i++)
                {
                    // At a NUL byte in the first text, only that byte is still compared; after it
                    // the lengths decide.
                    if (a[i] == 0)
                    {
                        var ende = Klein(a[i]) - Klein(b[i]);
                        if (ende != 0)
                            return ende < 0 ? -1 : 1;
                        break;
                    }
                    // Only ASCII A to Z are folded; other bytes, including UTF-8 sequences,
                    // compare as they are.
                    var vergleich = Klein(a[i]) - Klein(b[i]);
                    if (vergleich != 0)
                        return vergleich < 0 ? -1 : 1;
                }
                var laenge = a.Length.CompareTo(b.Length);
                return laenge < 0 ? -1 : (laenge > 0 ? 1 : 0);
            }
            case Sql.Kollation.Rtrim:
                // Only trailing spaces are ignored, not tabs, so "a " equals "a" but "a\t" does
                // not.
                return Bytes(OhneLeerzeichen(a), OhneLeerzeichen(b));
            default:
                return Bytes(a, b);
        }
    }

    /// <summary>Der Bytevergleich, das kürzere vor dem längeren.</summary>
    internal static int Bytes(System.ReadOnlySpan<byte> a, System.ReadOnlySpan<byte> b)
    {
        // Unsigned byte order; when one is a prefix of the other, the shorter sorts first.
        var v = a.SequenceCompareTo(b);
        return v < 0 ? -1 : (v > 0 ? 1 : 0);
    }

    /// <summary>Der kleine ASCII-Buchstabe zum Byte, die anderen unverändert.</summary>
    internal static int Klein(byte b) => b is >= (byte)'A' and <= (byte)'Z' ? b + 32 : b;

    /// <summary>Der Textteil ohne anhängende Leerzeichen, des RTRIM-Vergleichs.</summary>
    private static System.ReadOnlySpan<byte> OhneLeerzeichen(System.ReadOnlySpan<byte> s)
    {
        var n = s.Length;
        while (n > 0 && s[n - 1] == (byte)' ')
            n--;
        return s.Slice(0, n);
    }
    #endregion

    #region Vergleichsaffinität
    /// <summary>Die Gruppe der Speicherklasse.</summary>
    private static int Rang(BBaum.Speicherklasse k) => k switch
    {
        BBaum.Speicherklasse.Null => 0,
        BBaum.Speicherklasse.Ganzzahl or BBaum.Speicherklasse.Real => 1,
        BBaum.Speicherklasse.Text => 2,
        _ => 3,
    };

    /// <summary>
    /// Die Vergleichsaffinität zweier Seiten: haben beide eine, gilt NUMERIC,
    /// sobald eine numerisch ist, sonst BLOB; hat nur eine eine, gilt diese.
    /// </summary>
    internal static Schema.Affinitaetsart? Vergleichsaffinitaet(Schema.Affinitaetsart? a, Schema.Affinitaetsart? b)
    {
        if (a.HasValue && b.HasValue)
            return IstNumerisch(a.Value) || IstNumerisch(b.Value) ? Schema.Affinitaetsart.Numeric : Schema.Affinitaetsart.Blob;
        return a ?? b;
    }

    /// <summary>Die Vergleichsanwendung der Ablage auf dem Wert einer Seite.</summary>
    internal static Schema.Wert Wende(in Schema.Wert w, Schema.Affinitaetsart? affinitaet)
    {
        if (affinitaet.HasValue)
        {
            // INTEGER, REAL and NUMERIC all apply the same numeric conversion, so a comparison
            // never forces integer or real form.
            switch (affinitaet.Value)
            {
                case Schema.Affinitaetsart.Text:
                    return Umwandlung.TextAffinitaet(in w);
                case Schema.Affinitaetsart.Integer:
                case Schema.Affinitaetsart.Real:
                case Schema.Affinitaetsart.Numeric:
                    return Umwandlung.NumerischeAffinitaet(in w);
            }
        }
        return w;
    }

    /// <summary>Ob die Affinität eine numerische oder ganzzahlige des Vergleichs ist.</summary>
    private static bool IstNumerisch(Schema.Affinitaetsart a) => a is
        Schema.Affinitaetsart.Integer or Schema.Affinitaetsart.Real or Schema.Affinitaetsart.Numeric;
    #endregion
}
