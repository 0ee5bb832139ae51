/*
 * Converts Ksql values between the text form the server sends and .NET objects, in both
 * directions. Reading starts at Wert: rows are split by Zeilenteile and arrays or multisets by
 * Feldteile, and the parts go to the Ksql wrapper constructors. Element parses scalar text and
 * sends nested composites back through Wert one level deeper. Writing goes the other way:
 * Elementtext renders each scalar, and Feld and Zeile quote and join the pieces. TypVon and
 * Elementtyp pick a type descriptor for a value, with decimal precision worked out by Dezimaltyp
 * and Stellen. The only shared state is read-only static tables.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace Wellavik.Data.Ksql.Profil;

/// <summary>Die Textform der Ksql-Werte: der Wert, wie ihn der Server als Text liefert, und der Text, der für einen Wert geschrieben wird.</summary>
internal static class Textform
{
    /// <summary>
    /// ParseExact accepts any of these three forms. FFFFFFF allows zero to seven fraction digits,
    /// so a value with a whole number of seconds and no fraction still matches the first form.
    /// </summary>
    private static readonly string[] Zeitformen =
    {
        "yyyy-MM-dd HH:mm:ss.FFFFFFF",
        "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
    };

    /// <summary>
    /// A non-null array element containing any of these characters must be written in double
    /// quotes, or it would be read back split or with changed whitespace.
    /// </summary>
    private static readonly SearchValues<char> Feldzeichen = SearchValues.Create(@"{}"",\ " + "\t\r\n\f\v");
    /// <summary>
    /// This is the row counterpart of the array set, with parentheses in place of braces.
    /// </summary>
    private static readonly SearchValues<char> Zeilenzeichen = SearchValues.Create(@"(),""\ " + "\t\r\n\f\v");

    /// <summary>Der Wert einer Spalte vom Typ <paramref name="typ"/>: Zeilen, Felder und Multimengen aus ihren Teilen, sonst das Element.</summary>
    public static object? Wert(string text, Typangabe typ, int tiefe = 0) => typ.Art switch
    {
        Wertart.Zeile => new KsqlRow(typ, Zeilenteile(text), tiefe),
        Wertart.Feld => new KsqlArray(typ, Feldteile(text), tiefe),
        Wertart.Multimenge => new KsqlMultiset(typ, Feldteile(text), tiefe),
        _ => Element(text, typ, tiefe),
    };

    /// <summary>Ein Element nach seinem Typ; geschachtelte Zeilen, Felder und Multimengen eine Stufe tiefer, unbekannte Typen als Text.</summary>
    public static object? Element(string text, Typangabe typ, int tiefe)
    {
        // Each nested row, array or multiset reaches here with tiefe raised by one, so this caps
        // the recursion between Element and Wert at 32 levels of nesting.
        if (tiefe > 32) throw new FormatException("Die Werte sind zu tief geschachtelt.");

        // Byte uses NumberStyles.None, so a sign or surrounding whitespace throws. The other
        // integer types allow only a leading sign. Bytes with a \x prefix are hex, so "\x0aff"
        // gives {0x0A, 0xFF}; any other text becomes its UTF-8 bytes. Unknown kinds are returned
        // as the raw string.
        return typ.Art switch
        {
            Wertart.Wahr => text switch
            {
                "true" or "TRUE" or "1" or "t" => true,
                "false" or "FALSE" or "0" or "f" => false,
                _ => throw new FormatException($"„{text}“ ist kein Wahrheitswert."),
            },
            Wertart.Byte => byte.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture),
            Wertart.Kurz => short.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture),
            Wertart.Ganz => int.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture),
            Wertart.Lang => long.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture),
            Wertart.Einfach => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture),
            Wertart.Doppelt => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture),
            Wertart.Dezimal => decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture),
            Wertart.Zeitpunkt => DateTime.ParseExact(text, Zeitformen, CultureInfo.InvariantCulture, DateTimeStyles.None),
            Wertart.MitVersatz => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None),
            Wertart.Uhrzeit => TimeSpan.Parse(text, CultureInfo.InvariantCulture),
            Wertart.Kennung => Guid.Parse(text, CultureInfo.InvariantCulture),
            Wertart.Bytes => text.StartsWith(@"\x", StringComparison.Ordinal)
                ? Convert.FromHexString(text.AsSpan(2))
                : Encoding.UTF8.GetBytes(text),
            Wertart.Intervall => KsqlInterval.Parse(text),
            Wertart.Dezimalgleitkomma => KsqlDecfloat.Parse(text),
            Wertart.Zeile or Wertart.Feld or Wertart.Multimenge => Wert(text, typ, tiefe + 1),
            _ => text,
        };
    }

    /// <summary>Die Textform eines Wertes, null bei keinem Wert.</summary>
    public static string? Elementtext(object? wert) => wert switch
    {
        null or DBNull => null,
        string text => text,
        bool wahrheitswert => wahrheitswert ? "t" : "f",
        byte[] bytes => @"\x" + Convert.ToHexStringLower(bytes),
        DateTime zeitpunkt => zeitpunkt.ToString(zeitpunkt.TimeOfDay == TimeSpan.Zero && zeitpunkt.Kind != DateTimeKind.Local ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        DateTimeOffset versatz => versatz.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", CultureInfo.InvariantCulture),
        TimeSpan zeit => new DateTime(zeit.Ticks).ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        double gleitzahl => gleitzahl.ToString("R", CultureInfo.InvariantCulture),
        float gleitzahl => gleitzahl.ToString("R", CultureInfo.InvariantCulture),
        Guid kennung => kennung.ToString("D"),
        IFormattable zahl => zahl.ToString(null, CultureInfo.InvariantCulture),
        _ => wert.ToString(),
    };

    /// <summary>Die Textform eines Feldes oder einer Multimenge.</summary>
    public static string Feld(IReadOnlyList<object?> elemente)
    {
        // The capacity is a rough guess of two characters per element plus the braces, so three
        // elements start at 8.
        var text = new StringBuilder(2 * (elemente.Count + 1));
        text.Append('{');
        for (var i = 0; i < elemente.Count; i++)
        {
            if (i > 0) text.Append(',');
            var element = Elementtext(elemente[i]);
            // A null element is written as bare NULL. The literal text NULL (any case) and the
            // empty string are quoted, so Feldteile reads them back as strings and not as null.
            // Backslashes are doubled before quotes are escaped, so the escape backslashes are not
            // doubled again. Example: ["a b", null, "NULL"] gives {"a b",NULL,"NULL"}.
            if (element is null) text.Append("NULL");
            else if (element.Length == 0 || element.Equals("NULL", StringComparison.OrdinalIgnoreCase) || element.AsSpan().IndexOfAny(Feldzeichen) >= 0)
                text.Append('"').Append(element.Replace(@"\", @"\\", StringComparison.Ordinal).Replace("\"", @"\""", StringComparison.Ordinal)).Append('"');
            else text.Append(element);
        }
        return text.Append('}').ToString();
    }

    /// <summary>Die Textform einer Zeile: leere Felder für fehlende Werte, Anführungen gedoppelt.</summary>
    public static string Zeile(IReadOnlyList<object?> felder)
    {
        var text = new StringBuilder(felder.Count + 2);
        text.Append('(');
        for (var i = 0; i < felder.Count; i++)
        {
            if (i > 0) text.Append(',');
            // A null field is written as nothing between the commas, so [1, null, "x y"] gives
            // (1,,"x y").
            var feld = Elementtext(felder[i]);
            if (feld is not null)
            {
                // The empty string is quoted as "" so that it stays distinct from a null field.
                // Inside the quotes, a quote character is doubled, as row syntax requires, rather
                // than backslash-escaped.
                if (feld.Length == 0 || feld.AsSpan().IndexOfAny(Zeilenzeichen) >= 0)
                    text.Append('"').Append(feld.Replace(@"\", @"\\", StringComparison.Ordinal).Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
                else
                    text.Append(feld);
            }
        }
        return text.Append(')').ToString();
    }

    /// <summary>Die Elementtexte der Textform eines Feldes, <c>null</c> das Leerelement: ein führender Bereichskopf bis „=“, geschweifte Klammern, Anführungen mit Backslash, geschachtelte Felder als ihr Text.</summary>
    public static List<string?> Feldteile(string text)
    {
        var i = 0;
        // An optional leading bounds header up to the first '=' is skipped. A '[' with no '='
        // after it throws.
        if (text.StartsWith('['))
        {
            i = text.IndexOf('=', StringComparison.Ordinal) + 1;
            if (i == 0) throw Kaputt(text);
        }
        if (i >= text.Length || text[i] != '{') throw Kaputt(text);
        var teile = new List<string?>();
        // "{}" gives an empty list, but only if nothing follows the closing brace.
        if (++i < text.Length && text[i] == '}')
            return i + 1 == text.Length ? teile : throw Kaputt(text);
        var teil = new StringBuilder();
        while (i < text.Length)
        {
            teil.Clear();
            var quoted = false;
            // In a quoted element, a backslash makes the next character literal. If the end of the
            // text comes before the closing quote, the check after the loop throws. Otherwise i++
            // steps past the closing quote.
            if (text[i] == '"')
            {
                quoted = true;
                for (i++; i < text.Length && text[i] != '"'; i++)
                {
                    if (text[i] == '\\' && ++i >= text.Length) break;
                    teil.Append(text[i]);
                }
                if (i++ >= text.Length) throw Kaputt(text);
            }
            else if (text[i] == '{')
            {
                // A nested array is kept as its exact source text, braces included, so that its
                // own Feldteile call can parse it later. Example: "{1,{2,3}}" yields "1" and
                // "{2,3}".
                var auf = i;
                i = Klammerende(text, i, '{', '}');
                teil.Append(text, auf, i - auf);
            }
            else
                while (i < text.Length && text[i] is not (',' or '}'))
                {
                    if (text[i] == '\\' && ++i >= text.Length) break;
                    teil.Append(text[i++]);
                }
            // Only unquoted elements are trimmed and can mean null. So {a,"NULL",NULL} gives ["a",
            // "NULL", null].
            var wert = quoted ? teil.ToString() : teil.ToString().Trim();
            teile.Add(!quoted && wert.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : wert);
            // After each element, only a comma or a closing brace that is the last character may
            // follow. Anything else, including running out of text, ends in the throw below.
            if (i >= text.Length) break;
            if (text[i] == '}')
                return i + 1 == text.Length ? teile : throw Kaputt(text);
            if (text[i++] != ',') break;
        }
        throw Kaputt(text);
    }

    /// <summary>Die Feldtexte der Textform einer Zeile: Anführung mit gedoppeltem "" oder Backslash, ein leeres Feld ist <c>null</c>.</summary>
    public static List<string?> Zeilenteile(string text)
    {
        // The closing parenthesis at text.Length - 1 is never part of a field, so every loop stops
        // there.
        if (text.Length < 2 || text[0] != '(' || text[^1] != ')') throw Kaputt(text);
        var teile = new List<string?>();
        var teil = new StringBuilder();
        for (var i = 1; ;)
        {
            teil.Clear();
            // vorhanden marks a field that has at least one character, so "" becomes an empty
            // string while nothing between commas becomes null. "(1,,\"\")" gives ["1", null, ""],
            // and "()" gives a single null field.
            var vorhanden = false;
            while (i < text.Length - 1 && text[i] != ',')
            {
                vorhanden = true;
                if (text[i] == '"')
                {
                    for (i++; ; i++)
                    {
                        // A quote with no closing quote before the final parenthesis throws.
                        if (i >= text.Length - 1) throw Kaputt(text);
                        // Eine gedoppelte Anführung ist eine; eine einfache endet den Text.
                        if (text[i] == '"') if (i + 1 < text.Length && text[i + 1] == '"') i++; else break;
                        if (text[i] == '\\' && ++i >= text.Length - 1) throw Kaputt(text);
                        teil.Append(text[i]);
                    }
                }
                else if (text[i] == '\\')
                {
                    if (++i >= text.Length - 1) throw Kaputt(text);
                    teil.Append(text[i]);
                }
                else teil.Append(text[i]);
                i++;
            }
            teile.Add(vorhanden ? teil.ToString() : null);
            // Reaching the closing parenthesis ends the row; otherwise i is on a comma, and i++
            // skips it.
            if (i >= text.Length - 1) return teile;
            i++;
        }
    }

    /// <summary>
    /// The scan starts at an opening brace and counts depth. It skips quoted sections, honouring
    /// backslash escapes, so braces inside quotes are not counted. It returns the index just past
    /// the matching brace: in "{1,{2,3}}", starting at index 3 it returns 8. Unbalanced braces
    /// throw.
    /// </summary>
    private static int Klammerende(string text, int i, char auf, char zu)
    {
        for (var tiefe = 0; i < text.Length; i++)
        {
            var zeichen = text[i];
            if (zeichen == '"')
            {
                while (++i < text.Length)
                {
                    if (text[i] == '\\') i++;
                    else if (text[i] == '"') break;
                }
            }
            else if (zeichen == auf) tiefe++;
            else if (zeichen == zu && --tiefe == 0) return i + 1;
        }
        throw Kaputt(text);
    }

    /// <summary>
    /// The message quotes at most the first 60 characters and adds an ellipsis when the text is
    /// cut.
    /// </summary>
    private static FormatException Kaputt(string text) => new($"Der Wert „{(text.Length > 60 ? text[..60] + "…" : text)}“ hat nicht die Textform seines Typs.");

    /// <summary>Der Typ, der zum Wert <i>wert</i> passt: bei den Ksql-Werten ihr eigener, sonst ein Grundtyp; null bei keinem Wert.</summary>
    public static Typangabe? TypVon(object? wert) => wert switch
    {
        null or DBNull => null,
        KsqlRow zeile => zeile.Typ,
        KsqlCollection hülle => hülle.Typ,
        KsqlInterval intervall => Typangabe.Grund(intervall.Months == 0 ? "INTERVAL DAY(8) TO SECOND(6)" : intervall.Time == TimeSpan.Zero ? "INTERVAL YEAR(8) TO MONTH" : "interval"),
        KsqlDecfloat => Typangabe.Grund("DECFLOAT(34)"),
        bool => Typangabe.Grund("BOOLEAN"),
        byte => Typangabe.Grund("tinyint"),
        short => Typangabe.Grund("smallint"),
        int => Typangabe.Grund("int"),
        long => Typangabe.Grund("bigint"),
        float => Typangabe.Grund("real"),
        double => Typangabe.Grund("float"),
        decimal dezimal => Typangabe.Grund(Dezimaltyp(dezimal, dezimal)),
        System.DateTime => Typangabe.Grund("datetime2(7)"),
        System.DateTimeOffset => Typangabe.Grund("datetimeoffset(7)"),
        System.TimeSpan => Typangabe.Grund("time(7)"),
        System.Guid => Typangabe.Grund("uniqueidentifier"),
        byte[] => Typangabe.Grund("varbinary(max)"),
        _ => Typangabe.Grund("nvarchar(max)"),
    };

    /// <summary>Der Typ der Elemente einer Wertmenge: bei Dezimalzahlen einer, der alle fasst, sonst der des ersten Elements mit einem Typ, ohne einen solchen Freitext.</summary>
    public static Typangabe Elementtyp(IReadOnlyList<object?> elemente)
    {
        // If any element is a decimal, the result is a decimal type that fits the smallest and
        // largest decimals, even when an earlier element of another type set erster. An empty
        // list, or one holding only null and DBNull, falls back to Freitext.
        decimal? niedrigster = null, höchster = null;
        Typangabe? erster = null;
        foreach (var element in elemente)
        {
            if (element is decimal zahl)
            {
                niedrigster = Math.Min(niedrigster ?? zahl, zahl);
                höchster = Math.Max(höchster ?? zahl, zahl);
            }
            erster ??= TypVon(element);
        }

        if (niedrigster is { } unten && höchster is { } oben)
            return Typangabe.Grund(Dezimaltyp(unten, oben, elemente));
        return erster ?? Typangabe.Freitext;
    }

    /// <summary>
    /// For a single value, TypVon passes it as both bounds and the scale is its own. For a list,
    /// the scale is the largest scale of all its decimals. Example: 12.5 and -3.125 give scale 3
    /// and 2 integer digits, so decimal(5,3). Precision is kept between 1 and 38, and the scale
    /// never exceeds it.
    /// </summary>
    private static string Dezimaltyp(decimal niedrigster, decimal höchster, IReadOnlyList<object?>? alleElemente = null)
    {
        var skala = 0;
        if (alleElemente is null) skala = niedrigster.Scale;
        else foreach (var zahl in alleElemente.OfType<decimal>()) skala = Math.Max(skala, zahl.Scale);

        // Stellen links des Kommas (ohne führende Nullen).
        var stellen = Math.Max(Stellen(niedrigster), Stellen(höchster));
        var präzision = Math.Min(38, Math.Max(1, stellen + skala));
        return string.Create(CultureInfo.InvariantCulture, $"decimal({präzision},{Math.Min(skala, präzision)})");
    }

    /// <summary>
    /// Counts integer digits of the absolute value, with zero counted as one. Example: 999.9
    /// truncates to 999, floor(log10 999) = 2, so 3 digits; 0.05 gives 1.
    /// </summary>
    private static int Stellen(decimal d)
    {
        var ganzteil = decimal.Truncate(Math.Abs(d));
        return ganzteil == decimal.Zero ? 1 : (int)Math.Floor(Math.Log10((double)ganzteil)) + 1;
    }
}
