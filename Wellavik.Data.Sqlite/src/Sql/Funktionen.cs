/*
 * Builds, once per type, two case-insensitive name tables: one of scalar functions and one of
 * aggregate functions. It also builds a set of names that are recognized but have no
 * implementation. Finde resolves a call by name and argument count and tries the aggregate entry
 * first. This lets min and max act as aggregates with one argument and as scalars with two or
 * more. Like and Glob serve both the table entries and outside callers: they check the pattern
 * length, then NULL inputs, and then pass UTF-8 byte arrays to Muster. ZeichenBisNul counts
 * characters up to a NUL byte for the ESCAPE check and for length().
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>
/// Die SQL-Funktionen der Engine — skalare und Aggregate — samt LIKE und GLOB.
/// </summary>
internal static partial class Funktionen
{
    /// <summary>
    /// Die größte Anzahl der Argumente einer Funktion.
    /// </summary>
    internal const int HoechstArgumente = 1000;

    /// <summary>
    /// Keys compare case-insensitively, so LENGTH and length find the same entry; ifnull and
    /// coalesce share one implementation but have different argument ranges.
    /// </summary>
    private static readonly Dictionary<string, Funktionsdefinition> Skalare;
    private static readonly Dictionary<string, Funktionsdefinition> Aggregate;
    /// <summary>
    /// Only IstNichtUnterstuetzt reads this set, and Finde never looks at it, so none of its names
    /// can be called.
    /// </summary>
    private static readonly HashSet<string> NichtUnterstuetzt;

    static Funktionen()
    {
        Skalare = new Dictionary<string, Funktionsdefinition>(StringComparer.OrdinalIgnoreCase);
        Aggregate = new Dictionary<string, Funktionsdefinition>(StringComparer.OrdinalIgnoreCase);

        // Datum und Zeit, Formatierung, Zufall, Mathematik, Fensterfunktionen, JSON, Suche und die
        // Erweiterungen — alles, was diese Engine kennt, aber nicht mitliefert.
        NichtUnterstuetzt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "date", "time", "datetime", "julianday", "strftime", "unixepoch", "timediff",
            "printf", "format", "random", "randomblob", "changes", "total_changes",
            "last_insert_rowid", "likelihood", "likely", "unlikely", "load_extension", "soundex",
            "concat", "concat_ws", "sqlite_compileoption_get", "sqlite_compileoption_used",
            "sqlite_offset", "sqlite_source_id", "sqlite_log", "string_agg",
            "acos", "acosh", "asin", "asinh", "atan", "atan2", "atanh", "ceil", "ceiling", "cos", "cosh",
            "degrees", "exp", "floor", "ln", "log", "log10", "log2", "mod", "pi", "pow", "power",
            "radians", "sin", "sinh", "sqrt", "tan", "tanh", "trunc",
            "median", "percentile", "percentile_cont", "percentile_disc",
            "row_number", "rank", "dense_rank", "percent_rank", "cume_dist", "ntile", "lag",
            "lead", "first_value", "last_value", "nth_value",
            "json", "jsonb", "json_array", "json_object", "json_extract", "json_group_array",
            "json_group_object", "json_valid", "json_type", "json_quote", "json_insert",
            "json_replace", "json_set", "json_remove", "json_patch", "json_array_length",
            "json_each", "json_tree", "json_error_position", "json_pretty",
            "match", "regexp", "fts5", "highlight", "snippet", "bm25", "rtreecheck",
            "sqlite_rename_table", "unistr", "unistr_quote"
        };

        // Each entry stores an inclusive argument range that Finde checks; the delegate receives
        // the arguments as a span together with the collation.
        Skalar("abs", 1, 1, Abs);
        Skalar("char", 0, HoechstArgumente, Zeichen);
        Skalar("coalesce", 2, HoechstArgumente, Coalesce);
        // The first SQL argument is the pattern and the second the text, so glob(p, t) matches t
        // against p.
        Skalar("glob", 2, 2, (a, _) => Glob(a[0], a[1]));
        Skalar("hex", 1, 1, Hex);
        Skalar("ifnull", 2, 2, Coalesce);
        Skalar("iif", 2, HoechstArgumente, Wenn);
        Skalar("if", 2, HoechstArgumente, Wenn);
        Skalar("instr", 2, 2, Instr);
        Skalar("length", 1, 1, Laenge);
        // With three arguments mitFlucht is true, so a NULL third argument gives NULL; with two,
        // no escape value is passed at all.
        Skalar("like", 2, 3, (a, _) => Like(a[0], a[1], a.Length == 3 ? a[2] : null, a.Length == 3));
        Skalar("lower", 1, 1, (a, _) => Fall(a[0], gross: false));
        Skalar("upper", 1, 1, (a, _) => Fall(a[0], gross: true));
        Skalar("ltrim", 1, 2, (a, _) => Trim(a, links: true, rechts: false));
        Skalar("rtrim", 1, 2, (a, _) => Trim(a, links: false, rechts: true));
        Skalar("trim", 1, 2, (a, _) => Trim(a, links: true, rechts: true));
        // min and max also exist as aggregates with exactly one argument, so the scalar forms
        // start at two and the two ranges never overlap.
        Skalar("max", 2, HoechstArgumente, (a, k) => MinMax(a, k, groesste: true));
        Skalar("min", 2, HoechstArgumente, (a, k) => MinMax(a, k, groesste: false));
        Skalar("nullif", 2, 2, (a, k) => Nullif(a, k));
        Skalar("octet_length", 1, 1, (a, _) => OctetLength(a));
        Skalar("quote", 1, 1, Quote);
        Skalar("replace", 3, 3, Ersetze);
        Skalar("round", 1, 2, Runde);
        Skalar("sign", 1, 1, Vorzeichen);
        Skalar("substr", 2, 3, Teil);
        Skalar("substring", 2, 3, Teil);
        Skalar("typeof", 1, 1, (a, _) => TypeOf(a));
        Skalar("unhex", 1, 2, Unhex);
        Skalar("unicode", 1, 1, Unicode);
        Skalar("zeroblob", 1, 1, Nullblob);
        Skalar("sqlite_version", 0, 0, (_, _) => Wert.Text("3.50.4"));

        // Aggregates are stored as factories, so every evaluation gets a fresh state object
        // instead of a shared one.
        Aggregat("count", 0, 1, () => new Zaehlung());
        Aggregat("sum", 1, 1, () => new Summe(Summenart.Sum));
        Aggregat("total", 1, 1, () => new Summe(Summenart.Total));
        Aggregat("avg", 1, 1, () => new Summe(Summenart.Avg));
        Aggregat("min", 1, 1, () => new Extrem(groesste: false));
        Aggregat("max", 1, 1, () => new Extrem(groesste: true));
        Aggregat("group_concat", 1, 2, () => new Verkettung());
    }

    /// <summary>
    /// Die Funktion zu einem Namen und einer Argumentanzahl — samt der Auskunft, ob der Name
    /// bekannt ist: ein bekannter Name mit der falschen Anzahl ist eine andere Meldung als ein
    /// unbekannter Name.
    /// </summary>
    internal static Funktionsdefinition? Finde(string name, int anzahl, out bool nameBekannt)
    {
        // Both tables are queried before any arity check, so nameBekannt is true even when no
        // entry accepts the given count, e.g. max() with zero arguments.
        Funktionsdefinition? aggregat = Aggregate.GetValueOrDefault(name);
        Funktionsdefinition? skalar = Skalare.GetValueOrDefault(name);
        nameBekannt = aggregat != null || skalar != null;
        // The aggregate is tried first: max(x) has 1 argument and fits the aggregate's 1..1 range;
        // max(x, y) fails it and falls through to the scalar's 2..1000 range.
        if (aggregat != null && anzahl >= aggregat.MinArgumente && anzahl <= aggregat.MaxArgumente)
        {
            return aggregat;
        }

        if (skalar != null && anzahl >= skalar.MinArgumente && anzahl <= skalar.MaxArgumente)
        {
            return skalar;
        }

        return null;
    }

    /// <summary>
    /// Ob der Name eine Funktion ist, die diese Engine kennt, aber nicht mitliefert.
    /// </summary>
    internal static bool IstNichtUnterstuetzt(string name)
    {
        return NichtUnterstuetzt.Contains(name);
    }

    /// <summary>
    /// Alle Funktionen der Engine — erst die skalaren, dann die Aggregate.
    /// </summary>
    internal static IEnumerable<Funktionsdefinition> Alle
    {
        // The getter is an iterator, so the tables are read lazily during enumeration; min and max
        // are yielded twice, once from each table.
        get
        {
            foreach (Funktionsdefinition d in Skalare.Values)
            {
                yield return d;
            }

            foreach (Funktionsdefinition d in Aggregate.Values)
            {
                yield return d;
            }
        }
    }

    /// <summary>Der Name einer Speicherklasse, wie <c>typeof</c> ihn liefert.</summary>
    internal static string Typname(Speicherklasse k)
    {
        // Every class other than the four named ones, i.e. Blob, maps to "blob".
        return k switch
        {
            Speicherklasse.Null => "null",
            Speicherklasse.Ganzzahl => "integer",
            Speicherklasse.Real => "real",
            Speicherklasse.Text => "text",
            _ => "blob"
        };
    }

    /// <summary>
    /// Ein LIKE-Vergleich mit optionalem ESCAPE-Zeichen. Ein zu langes Muster ist ein Fehler; ist
    /// Muster, Text oder ESCAPE-Ausdruck NULL, ist das Ergebnis NULL.
    /// </summary>
    internal static Wert Like(Wert muster, Wert text, Wert? flucht, bool mitFlucht)
    {
        // The pattern length is checked first, so an oversized pattern throws even when the text
        // or the escape is NULL.
        byte[] muster_text = Umwandlung.TextBytes(muster);
        if (muster_text.Length > 50000)
        {
            throw new SqliteException("Das LIKE- oder GLOB-Muster ist zu lang.");
        }

        // Stays 0 when no ESCAPE argument was given; only then is that value passed on to
        // Muster.Like.
        uint flucht_zeichen = 0;
        if (mitFlucht)
        {
            // A NULL escape yields NULL before the pattern and text are checked for NULL.
            if (flucht == null || flucht.Value.IstNull)
            {
                return Wert.Null;
            }

            byte[] f = Umwandlung.TextBytes(flucht.Value);
            // Counting stops at NUL, so an escape of 'a' followed by NUL and more bytes counts as
            // 1 and passes, while an empty string counts 0 and throws.
            if (ZeichenBisNul(f) != 1)
            {
                throw new SqliteException("Der ESCAPE-Ausdruck muss genau ein Zeichen sein.");
            }

            int stelle = 0;
            // Decodes the single character from offset 0 as a code point.
            flucht_zeichen = Muster.LiesZeichen(f, ref stelle);
        }

        // This check runs after the escape checks, so an escape of two characters still throws
        // even when the text is NULL.
        if (muster.IstNull || text.IstNull)
        {
            return Wert.Null;
        }

        // Merkmal turns the boolean match result into the engine's truth value.
        return Wert.Merkmal(Muster.Like(muster_text, Umwandlung.TextBytes(text), flucht_zeichen));
    }

    /// <summary>Ein GLOB-Vergleich. Wie bei LIKE ist das Ergebnis NULL, wenn Muster oder Text NULL ist.</summary>
    internal static Wert Glob(Wert muster, Wert text)
    {
        // Uses the same limit and message as LIKE, so both report an overlong pattern the same
        // way.
        byte[] muster_text = Umwandlung.TextBytes(muster);
        if (muster_text.Length > 50000)
        {
            throw new SqliteException("Das LIKE- oder GLOB-Muster ist zu lang.");
        }

        if (muster.IstNull || text.IstNull)
        {
            return Wert.Null;
        }

        return Wert.Merkmal(Muster.Glob(muster_text, Umwandlung.TextBytes(text)));
    }

    /// <summary>
    /// Die Zeichenzahl eines UTF-8-Textes bis zum ersten NUL-Byte — so prüft der ESCAPE-Ausdruck,
    /// ob er genau ein Zeichen hat.
    /// </summary>
    internal static int ZeichenBisNul(ReadOnlySpan<byte> s)
    {
        // Each pass advances i by one whole UTF-8 sequence; e.g. the bytes 'a', 0xC3 0xA4, 0x00,
        // 'b' give 2, because the loop stops at the NUL byte.
        int zahl = 0;
        int i = 0;
        while (i < s.Length && s[i] != 0)
        {
            Muster.UeberspringeZeichen(s, ref i);
            zahl++;
        }

        return zahl;
    }

    /// <summary>
    /// Assigning through the indexer means a second registration under the same name replaces the
    /// first.
    /// </summary>
    private static void Skalar(string name, int min, int max, Skalarfunktion f)
    {
        Skalare[name] = new Funktionsdefinition(name, min, max, f, null);
    }

    /// <summary>
    /// An aggregate entry has no scalar delegate, and a scalar entry has no factory.
    /// </summary>
    private static void Aggregat(string name, int min, int max, Func<Aggregatzustand> f)
    {
        Aggregate[name] = new Funktionsdefinition(name, min, max, null, f);
    }

    private static Wert Abs(ReadOnlySpan<Wert> a, Kollation _)
    {
        Wert w = a[0];
        switch (w.Klasse)
        {
            case Speicherklasse.Null:
                return w;

            case Speicherklasse.Ganzzahl:
                // long.MinValue has no positive counterpart in a long, so abs of it would
                // overflow; it raises an error instead.
                if (w.AlsGanzzahl == long.MinValue)
                {
                    throw new SqliteException("Ganzzahlüberlauf.");
                }

                return Wert.Ganzzahl(long.Abs(w.AlsGanzzahl));

            default:
                // Real, Text and Blob all go through AlsReal, so the result is always Real, e.g.
                // abs('-5') gives Real 5.0 rather than an integer.
                double d = Umwandlung.AlsReal(w);
                return Wert.Real(d < 0 ? -d : d);
        }
    }

    private static Wert Zeichen(ReadOnlySpan<Wert> a, Kollation _)
    {
        // Starts with room for two bytes per argument; the list grows for longer sequences, and
        // char() with no arguments returns empty text.
        List<byte> erg = new(a.Length * 2);
        Span<byte> puffer = stackalloc byte[4];
        foreach (Wert w in a)
        {
            long v = Umwandlung.AlsGanzzahl(w);

            // Negative Werte und Werte jenseits von U+10FFFF geben U+FFFD.
            uint c = v < 0 || v > 0x10FFFF ? 0xFFFDu : (uint)v;
            int n;
            // Manual UTF-8 encoding by range; e.g. c = 0xE4 is below 0x800, giving 0xC0 + 3 = 0xC3
            // and 0x80 + 0x24 = 0xA4.
            if (c < 0x80)
            {
                puffer[0] = (byte)c;
                n = 1;
            }
            else if (c < 0x800)
            {
                puffer[0] = (byte)(0xC0 + ((c >> 6) & 0x1F));
                puffer[1] = (byte)(0x80 + (c & 0x3F));
                n = 2;
            }
            else if (c < 0x10000)
            {
                puffer[0] = (byte)(0xE0 + ((c >> 12) & 0x0F));
                puffer[1] = (byte)(0x80 + ((c >> 6) & 0x3F));
                puffer[2] = (byte)(0x80 + (c & 0x3F));
                n = 3;
            }
            else
            {
                puffer[0] = (byte)(0xF0 + ((c >> 18) & 0x07));
                puffer[1] = (byte)(0x80 + ((c >> 12) & 0x3F));
                puffer[2] = (byte)(0x80 + ((c >> 6) & 0x3F));
                puffer[3] = (byte)(0x80 + (c & 0x3F));
                n = 4;
            }

            for (int i = 0; i < n; i++)
            {
                erg.Add(puffer[i]);
            }
        }

        return Wert.TextUtf8(erg.ToArray());
    }

    /// <summary>
    /// Returns the first non-NULL argument unchanged and NULL if every argument is NULL; ifnull
    /// reuses this with exactly two arguments.
    /// </summary>
    private static Wert Coalesce(ReadOnlySpan<Wert> a, Kollation _)
    {
        foreach (Wert w in a)
        {
            if (!w.IstNull)
            {
                return w;
            }
        }

        return Wert.Null;
    }

    private static Wert Laenge(ReadOnlySpan<Wert> a, Kollation _)
    {
        Wert w = a[0];
        if (w.IstNull)
        {
            return w;
        }

        // Blobs count bytes, text counts characters up to the first NUL, and numbers count the
        // bytes of their text form.
        return w.Klasse switch
        {
            Speicherklasse.Blob => Wert.Ganzzahl(w.AlsBlob.Length),

            // Die Zeichenzählung endet an einem NUL-Byte.
            Speicherklasse.Text => Wert.Ganzzahl(ZeichenBisNul(w.AlsUtf8)),
            _ => Wert.Ganzzahl(Umwandlung.TextBytes(w).Length)
        };
    }

    private static Wert Fall(Wert w, bool gross)
    {
        if (w.IstNull)
        {
            return w;
        }

        // Works on a clone, so the array that TextBytes returned is not changed in place.
        byte[] b = (byte[])Umwandlung.TextBytes(w).Clone();
        for (int i = 0; i < b.Length; i++)
        {
            // Nur ASCII, ohne Rücksicht auf eine länderspezifische Schreibart.
            if (gross && b[i] is >= (byte)'a' and <= (byte)'z')
            {
                // ASCII upper and lower case differ by 32 ('a' 97 becomes 'A' 65); bytes of
                // multi-byte UTF-8 sequences are 0x80 or above, so they stay untouched.
                b[i] -= 32;
            }
            else if (!gross && b[i] is >= (byte)'A' and <= (byte)'Z')
            {
                b[i] += 32;
            }
        }

        return Wert.TextUtf8(b);
    }

    private static Wert Quote(ReadOnlySpan<Wert> a, Kollation _)
    {
        Wert w = a[0];
        switch (w.Klasse)
        {
            case Speicherklasse.Null:
                return Wert.Text("NULL");

            case Speicherklasse.Ganzzahl:
                // The invariant culture keeps the digits and the minus sign the same on every
                // system locale.
                return Wert.Text(w.AlsGanzzahl.ToString(CultureInfo.InvariantCulture));

            case Speicherklasse.Real:
                return Wert.Text(Umwandlung.RealQuote(w.AlsReal));

            case Speicherklasse.Blob:
                // ToHexString writes uppercase hex digits, so a blob of 0x0A 0xFF becomes X'0AFF'.
                return Wert.Text("X'" + Convert.ToHexString(w.AlsBlob) + "'");

            default:
                // Text is cut at the first NUL, then wrapped in single quotes with each inner
                // quote doubled: it's becomes 'it''s'.
                ReadOnlySpan<byte> z = w.AlsUtf8.AsSpan();
                int nul = z.IndexOf((byte)0);
                if (nul >= 0)
                {
                    z = z[..nul];
                }

                List<byte> erg = new(z.Length + 2);
                erg.Add((byte)'\'');
                foreach (byte c in z)
                {
                    erg.Add(c);
                    if (c == (byte)'\'')
                    {
                        erg.Add(c);
                    }
                }

                erg.Add((byte)'\'');
                return Wert.TextUtf8(erg.ToArray());
        }
    }

    private static Wert Vorzeichen(ReadOnlySpan<Wert> a, Kollation _)
    {
        Wert w = a[0];
        // Text first gets numeric affinity: '-3.5' becomes a number and yields -1, while 'abc'
        // stays text and yields NULL, as does a blob.
        if (w.Klasse == Speicherklasse.Text)
        {
            w = Umwandlung.NumerischeAffinitaet(w);
        }

        if (w.Klasse != Speicherklasse.Ganzzahl && w.Klasse != Speicherklasse.Real)
        {
            return Wert.Null;
        }

        double x = Umwandlung.AlsReal(w);
        // The comparison is done as a double, so both 0.0 and -0.0 give 0.
        return Wert.Ganzzahl(x < 0 ? -1 : x > 0 ? 1 : 0);
    }

    /// <summary>
    /// Decodes one code point at a time from the set until its end or a NUL byte and reports
    /// whether any of them equals zeichen.
    /// </summary>
    private static bool Enthaelt(ReadOnlySpan<byte> menge, uint zeichen)
    {
        int i = 0;
        while (i < menge.Length && menge[i] != 0)
        {
            if (Muster.LiesZeichen(menge, ref i) == zeichen)
            {
                return true;
            }
        }

        return false;
    }

    private static int HexWert(byte c)
    {
        // Expects an ASCII hex digit; for letters, OR-ing 32 lowercases them, so 'F' (0x46)
        // becomes 'f' and gives 15.
        if (c <= (byte)'9')
        {
            return c - '0';
        }

        return (c | 32) - 'a' + 10;
    }

    /// <summary>Die Darstellung einer Argumentstelle in einer Fehlermeldung.</summary>
    internal static string Zeige(in Wert w)
    {
        // Text is decoded from its UTF-8 bytes so it reads as written; every other class uses
        // Wert.ToString.
        return w.Klasse == Speicherklasse.Text ? Encoding.UTF8.GetString(w.AlsUtf8) : w.ToString();
    }
}
