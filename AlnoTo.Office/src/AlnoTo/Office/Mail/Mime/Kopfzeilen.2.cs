using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AlnoTo.Office.Mail.Mime;

/// <summary>
/// <para>
/// Liest und schreibt Kopfzeilen von Nachrichten:
/// kodierte Wörter nach RFC 2047 (<c>=?ISO-8859-1?Q?Gr=FC=DFe?=</c>), Adresszeilen und Datumsangaben.
/// Unbekannte und korrupte kodierte Wörter bleiben unverändert.
/// Leerzeichen zwischen zwei ausgewerteten Wörtern entfallen
/// wie bei RFC 2047 verlangt.
/// </para>
/// </summary>
public static partial class Kopfzeilen
{
    /// <summary>
    /// 39 bytes give 52 Base64 characters; with "=?utf-8?B?" and "?=" that is 64, within the RFC
    /// 2047 limit of 75 per encoded word.
    /// </summary>
    private const int BytesJeWort = 39;

    /// <summary>
    /// Groups: charset, B or Q, encoded text; neither charset nor text may contain '?' or
    /// whitespace.
    /// </summary>
    [GeneratedRegex("=\\?([^?\\s]+)\\?([BbQq])\\?([^?\\s]*)\\?=")]
    private static partial Regex KodiertesWort();

    [GeneratedRegex(@"\?=\s+=\?")]
    private static partial Regex ZwischenWoertern();

    /// <summary>Wertet die kodierten Wörter in <paramref name="wert"/> aus.</summary>
    public static string Dekodiere(string wert)
    {
        ArgumentNullException.ThrowIfNull(wert);
        if (!wert.Contains("=?", StringComparison.Ordinal))
            return wert;		//Schnellweg ohne kodierte Wörter

        var ausgabe = new StringBuilder();
        int bis = 0;
        Match? vorher = null;
        foreach (Match w in KodiertesWort().Matches(wert))
        {
            // Whitespace is only dropped when it lies between two words that both decode; text
            // before the first word is always kept.
            var zwischenraum = wert[bis..w.Index];
            var nachher = Wort(w);
            if (vorher is null || !zwischenraum.All(char.IsWhiteSpace) || Wort(vorher) is null || nachher is null)
                ausgabe.Append(zwischenraum);			//Leerraum zwischen zwei ausgewerteten Wörtern entfällt nach RFC 2047
            // A word with an unknown charset stays in its raw form.
            ausgabe.Append(nachher ?? w.Value);
            bis = w.Index + w.Length;
            vorher = w;
        }
        return ausgabe.Append(wert[bis..]).ToString();
    }

    /// <summary>
    /// Dekodiert ein kodiertes Wort;
    /// <c>null</c> bei unbekanntem Zeichensatz.
    /// </summary>
    private static string? Wort(Match m)
    {
        var kodierung = Kodierung.Zeichensatz(m.Groups[1].Value);
        if (kodierung is null)
            return null;
        var z = Encoding.ASCII.GetBytes(m.Groups[3].Value);
        z = m.Groups[2].Value is "B" or "b"
            ? Kodierung.Base64(z)
            : Kodierung.QuotedPrintable(z, kopf: true);
        return kodierung.GetString(z);
    }

    /// <summary>
    /// Kodiert bei Bedarf eine Kopfzeile als encoded-word (UTF-8, Base64) nach RFC 2047.
    /// Reiner druckbarer ASCII-Text bleibt unverändert.
    /// </summary>
    public static string Kodiere(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Text containing "=?" is encoded too, so a decoder cannot take it for an encoded word.
        if (text.All(c => c is >= (char)32 and <= (char)126) && !text.Contains("=?", StringComparison.Ordinal))
            return text;

        string Wort(string s) => "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";

        var wörter = new List<string>();
        var stück = new StringBuilder();
        int bytes = 0;
        for (int i = 0; i < text.Length; i++)
        {
            // A surrogate pair stays in one word so that each word is valid UTF-8; a lone high
            // surrogate at the end counts as one character.
            int länge = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1;   //Ersatzpaare nicht trennen
            int nBytes = Encoding.UTF8.GetByteCount(text.AsSpan(i, länge));
            // A non-empty piece is required, so a single character never yields an empty word.
            if (bytes + nBytes > BytesJeWort && stück.Length > 0)
            {
                wörter.Add(Wort(stück.ToString()));
                stück.Clear();
                bytes = 0;
            }
            stück.Append(text[i..(i + länge)]);
            bytes += nBytes;
            i += länge - 1;
        }
        if (stück.Length > 0)
            wörter.Add(Wort(stück.ToString()));
        // The space between words is removed again by Dekodiere.
        return string.Join(' ', wörter);
    }

    /// <summary>
    /// <para>
    /// Zerlegt <paramref name="wert"/> in Anzeige&#x2011;Namen und Zustelladressen.
    /// Adressen werden an <c>,</c> und <c>;</c> getrennt,
    /// Kommentare in Klammern übergangen und Gruppennamen vor <c>:</c> verworfen;
    /// kodierte Namen werden ausgewertet.
    /// </para>
    /// </summary>
    public static IReadOnlyList<MimeAdresse> Adressen(string wert)
    {
        ArgumentNullException.ThrowIfNull(wert);
        var adressen = new List<MimeAdresse>();

        void Hinzu(string text)
        {
            text = text.Trim();
            if (text.Length == 0)
                return;

            // The last '<' and '>' are used, so a '<' earlier in the name does not affect the
            // address.
            int spitze = text.LastIndexOf('<'), ende = text.LastIndexOf('>');
            if (spitze >= 0 && ende > spitze)
            {
                var name = text[..spitze].Trim();
                if (name.Length >= 2 && name[0] == '"' && name[^1] == '"')
                    name = name[1..^1].Replace("\\\"", "\"", StringComparison.Ordinal).Replace("\\\\", "\\", StringComparison.Ordinal);
                adressen.Add(new MimeAdresse(Dekodiere(name).Trim(), text[(spitze + 1)..ende].Trim()));
            }
            else if (text.Contains('@', StringComparison.Ordinal))
                adressen.Add(new MimeAdresse("", text.Trim('"')));
        }

        var puffer = new StringBuilder();
        bool text = false, spitze = false;
        int gosub = 0;
        for (int i = 0; i < wert.Length; i++)
        {
            char c = wert[i];
            if (text)			//in Anführungszeichen
            {
                // Inside quotes, a backslash and the next character are both kept for Hinzu to
                // unescape; separators inside quotes do not split.
                if (c == '\\' && i + 1 < wert.Length)
                    puffer.Append(c).Append(wert[++i]);
                else { text = c != '"'; puffer.Append(c); }
                continue;
            }
            // Comments are dropped entirely, nested ones too; quotes inside a comment do not start
            // a quoted string.
            if (gosub > 0)
            {
                gosub += c == '(' ? 1 : c == ')' ? -1 : 0;	//Kommentar, auch verschachtelt
                continue;
            }
            switch (c)
            {
                case '"': text = true; puffer.Append(c); break;
                case '(': gosub = 1; break;
                case '<': spitze = true; puffer.Append(c); break;
                case '>': spitze = false; puffer.Append(c); break;
                // ':' outside angle brackets discards the group name collected so far.
                case ':' when !spitze:
                    puffer.Clear();	//Gruppenname
                    break;
                // ';' also ends a group list; separators inside angle brackets do not split.
                case ',' or ';' when !spitze:
                    Hinzu(puffer.ToString());
                    puffer.Clear();
                    break;
                default:
                    puffer.Append(c);
                    break;
            }
        }
        // The last entry has no separator after it and is added here.
        Hinzu(puffer.ToString());
        return adressen;
    }

    /// <summary>
    /// <para>
    /// Formt <paramref name="a"/> für eine Kopfzeile.
    /// Namen mit Sonderzeichen werden in Anführungszeichen gesetzt, Namen mit Nicht&#x2011;ASCII&#x2011;Zeichen kodiert.
    /// </para>
    /// </summary>
    public static string Adresse(MimeAdresse a)
    {
        ArgumentNullException.ThrowIfNull(a);
        // No name or an empty name gives the bare address without angle brackets.
        if (a.Name is not { Length: > 0 } name)
            return a.Mail;
        // Example: the name "Doe, John" becomes "\"Doe, John\" <mail>"; names with non-ASCII
        // characters go through Kodiere instead.
        return (name.All(c => c is >= (char)32 and <= (char)126) ? name.IndexOfAny(new[] { ',', ';', '<', '>', '@', '(', ')', '"', ':', '.', '[', ']', '\\' }) >= 0
                ? "\"" + name.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\""
                : name : Kodiere(name)) + " <" + a.Mail + ">";
    }

    /// <summary>
    /// <para>
    /// Wertet ein Datum einer Kopfzeile nach RFC 5322 aus,
    /// Kommentare in Klammern und ein vorangestellter Wochentag werden übergangen;
    /// <c>null</c> wenn das Datum nicht lesbar ist.
    /// </para>
    /// </summary>
    public static DateTimeOffset? Datum(string wert)
    {
        ArgumentNullException.ThrowIfNull(wert);
        // Comments are removed without nesting, and commas become blanks; a regex timeout after
        // one second throws.
        var teile = Regex.Replace(wert, @"\([^)]*\)", " ", RegexOptions.None, TimeSpan.FromSeconds(1)).Replace(',', ' ')
            .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Example "Tue, 1 Jul 2003 10:52:37 +0200" gives [Tue, 1, Jul, 2003, 10:52:37, +0200] and
        // i = 1.
        int i = teile.Length > 0 && teile[0].Length >= 3 && char.IsLetter(teile[0][0]) ? 1 : 0;	//Wochentag
        if (teile.Length >= i + 4 && int.TryParse(teile[i], NumberStyles.None, CultureInfo.InvariantCulture, out int tag))
        {
            // Only the first three letters are compared, so "July" is read as well; an unknown
            // month gives -1.
            int monat = Array.IndexOf(Monate, teile[i + 1].ToLowerInvariant()[..Math.Min(3, teile[i + 1].Length)]);
            if (monat >= 0 && int.TryParse(teile[i + 2], NumberStyles.None, CultureInfo.InvariantCulture, out int jahr))
            {
                // 0–49 map to 2000–2049 and 50–99 to 1900–1999, e.g. 03 → 2003 and 97 → 1997.
                if (jahr < 100) jahr += jahr < 50 ? 2000 : 1900;	//zweistellige Jahre

                var zeit = teile[i + 3].Split(':');
                if (zeit.Length < 2 || !int.TryParse(zeit[0], NumberStyles.None, CultureInfo.InvariantCulture, out int std)
                                    || !int.TryParse(zeit[1], NumberStyles.None, CultureInfo.InvariantCulture, out int min))
                    return null;
                // Seconds are optional; a leap second 60 is clamped to 59.
                int sek = zeit.Length > 2 && int.TryParse(zeit[2], NumberStyles.None, CultureInfo.InvariantCulture, out int s) ? s : 0;
                var zone = teile.Length > i + 4 ? Zone(teile[i + 4]) : TimeSpan.Zero;
                // An invalid day or hour, or an offset beyond ±14 hours, throws and gives null.
                try { return new DateTimeOffset(jahr, monat + 1, tag, std, min, Math.Min(sek, 59), zone ?? default); }	//Schaltsekunde auf 59
                catch (ArgumentOutOfRangeException) { }
            }
        }
        return null;
    }

    /// <summary>Liest eine Zeitzone als <c>+hhmm</c>/<c>-hhmm</c> oder nordamerikanisches Kürzel; unbekannte gelten als UTC.</summary>
    private static TimeSpan? Zone(string t)
    {
        // Example "+0530" → 5:30 and "-0800" → -8:00; NumberStyles.None rejects a second sign.
        if (t.Length == 5 && t[0] is '+' or '-' && int.TryParse(t.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int zahl))
        {
            var d = new TimeSpan(zahl / 100, zahl % 100, 0);
            return t[0] == '-' ? -d : d;
        }
        return t.ToUpperInvariant() switch
        {
            "EDT" => TimeSpan.FromHours(-4),
            "EST" or "CDT" => TimeSpan.FromHours(-5),
            "CST" or "MDT" => TimeSpan.FromHours(-6),
            "MST" or "PDT" => TimeSpan.FromHours(-7),
            "PST" => TimeSpan.FromHours(-8),
            _ => TimeSpan.Zero,
        };
    }

    private static readonly string[] Monate = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

    /// <summary>
    /// <para>
    /// Formt ein Datum nach RFC 5322;
    /// <see cref="DateTimeOffset.Offset">Offset</see> wird immer mit angegeben.
    /// </para>
    /// </summary>
    public static string Datum(DateTimeOffset datum)
    {
        string[] tage = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        var zone = datum.Offset;
        // Hours and minutes are taken as absolute values with the sign from the offset, e.g.
        // -05:30 → "-0530" and zero → "+0000".
        string zoneText = (zone < TimeSpan.Zero ? "-" : "+") + Math.Abs(zone.Hours).ToString("00", CultureInfo.InvariantCulture)
                        + Math.Abs(zone.Minutes).ToString("00", CultureInfo.InvariantCulture);
        var monat = char.ToUpperInvariant(Monate[datum.Month - 1][0]) + Monate[datum.Month - 1][1..];
        // DayOfWeek counts from Sunday = 0, matching the order of tage.
        return tage[(int)datum.DayOfWeek] + ", " + datum.Day.ToString(CultureInfo.InvariantCulture) + " " + monat + " "
            + datum.ToString("yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " " + zoneText;
    }
}
